using UnityEngine;

namespace GalbeBex.Guilds
{
    public class Invite
    {
        public int GuildId;
        public long PlayerId;
        public string PlayerName = "";
        public bool IsApplication;   // guild -> leader (they asked), false is leader -> player
        public string InvitedBy = "";
        public long Ticks;

        public void Write(ZPackage p)
        {
            p.Write(GuildId);
            p.Write(PlayerId);
            p.Write(PlayerName);
            // Ticks is written before InvitedBy, and Read takes them in the same order; the two
            // methods must change together.
            p.Write(IsApplication);
            p.Write(Ticks);
            p.Write(InvitedBy);
        }

        public static Invite Read(ZPackage p)
        {
            var i = new Invite();
            i.GuildId = p.ReadInt();
            i.PlayerId = p.ReadLong();
            i.PlayerName = p.ReadString();
            i.IsApplication = p.ReadBool();
            i.Ticks = p.ReadLong();
            i.InvitedBy = p.ReadString();
            return i;
        }
    }

    /// <summary>How a pair of guilds stands. Neutral is the baseline.</summary>
    public enum Relation : byte { Neutral = 0, Alliance = 1, War = 2, Rivalry = 3, Peace = 4 }

    /// <summary>A proposal one side has laid on the table.</summary>
    public enum OfferKind : byte { None = 0, Alliance = 1, Peace = 2 }

    public enum DiploAction { ProposeAlliance, BreakAlliance, DeclareWar, OfferPeace, AcceptOffer, DeclineOffer, WithdrawOffer }

    /// <summary>Client to server requests, sent as an int in VO_G_Op.</summary>
    public enum Op
    {
        RequestSync, Create, Apply, WithdrawApplication, AcceptInvite, DeclineInvite, BossKill, Admin, BannerRemoved,
        Invite, AcceptApplication, DeclineApplication, Leave, Disband, Kick, Promote, Demote, TransferLeader,
        SetInfo, Rename, RankAdd, RankEdit, RankMove, RankRemove, VaultDeposit, VaultWithdraw, CoinDeposit,
        CoinWithdraw, Donate, Diplomacy, BuyUpgrade, ToggleBannerRespawn, Chat, PinAdd, PinRemove, BannerPlaced,
        StatReport, Intruder,
    }

    /// <summary>One relation between two guilds, keyed from the lower guild id to the higher one so there is only ever one record per pair.</summary>
    public class Diplomacy
    {
        public int A, B;                  // A < B
        public Relation State = Relation.Neutral;
        public OfferKind Offer = OfferKind.None;
        public int OfferFrom;             // which guild is asking

        public static long Key(int a, int b)
        {
            // Swaps the ids so both argument orders give one key.
            if (a > b) { int t = a; a = b; b = t; }
            // The uint cast stops a negative b from sign-extending over a. For example, Key(7, 3)
            // gives (3 << 32) | 7 = 12884901895.
            return ((long)a << 32) | (uint)b;
        }

        public void Write(ZPackage p)
        {
            p.Write(A);
            p.Write(B);
            // Both enums are backed by byte, so each takes one byte on the wire.
            p.Write((byte)State);
            p.Write((byte)Offer);
            p.Write(OfferFrom);
        }

        public static Diplomacy Read(ZPackage p)
        {
            var d = new Diplomacy();
            d.A = p.ReadInt();
            d.B = p.ReadInt();
            d.State = (Relation)p.ReadByte();
            d.Offer = (OfferKind)p.ReadByte();
            d.OfferFrom = p.ReadInt();
            return d;
        }
    }

    /// <summary>A guild-mate with a live connection, for the online list.</summary>
    public class OnlineMember
    {
        public long PlayerId;
        public string Name = "";
        public Vector3 Pos;

        public void Write(ZPackage p)
        {
            p.Write(PlayerId);
            p.Write(Name);
            p.Write(Pos);
        }

        public static OnlineMember Read(ZPackage p)
        {
            var m = new OnlineMember();
            m.PlayerId = p.ReadLong();
            m.Name = p.ReadString();
            m.Pos = p.ReadVector3();
            return m;
        }
    }
}
