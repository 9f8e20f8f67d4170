/*
 * Defines a guild's stored record and its parts: ranks, members, stored items, log lines, shared
 * pins and building anchors. Each part has a ZPackage binary layout. Every part has a Write and a
 * static Read that handle the same fields in the same order. Guild.Write and Guild.Read call them
 * in turn after a leading version number, so reordering or adding a field means editing both sides
 * together. Permissions are a bit flag set held on ranks, not on members. A member's rights come
 * from their rank id, the leader always gets every flag, and an unknown rank id falls back to the
 * last, lowest rank.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GalbeBex.Guilds
{
    /// <summary>
    /// What each rank is allowed to do. Stored as a bitmask so a rank is a
    /// single number on the wire.
    /// </summary>
    [Flags]
    public enum Perm
    {
        /// <summary>
        /// Zero means no rights. Has(pid, Perm.None) is true for anyone, because masking with zero
        /// always equals zero.
        /// </summary>
        None = 0,
        /// <summary>
        /// Each flag takes its own bit, 0 through 15, so any mix fits in the low 16 bits and
        /// survives the uint cast in Rank.Write and Rank.Read.
        /// </summary>
        Invite = 1 << 0,
        Kick = 1 << 1,
        Promote = 1 << 2,
        EditInfo = 1 << 3,
        ManageRanks = 1 << 4,
        ViewLog = 1 << 5,
        VaultDeposit = 1 << 6,
        VaultTakeItems = 1 << 7,
        VaultTakeCoins = 1 << 8,
        WardAccess = 1 << 9,
        BindWards = 1 << 10,
        GuildChat = 1 << 11,
        Banner = 1 << 12,
        MapPins = 1 << 13,
        Buildings = 1 << 14,
        Diplomacy = 1 << 15,
        /// <summary>
        /// All is the union of the sixteen flags, 0xFFFF, and it is what PermsOf returns for the
        /// leader. A new flag must be added here too, or the leader will not hold it.
        /// </summary>
        All = Invite | Kick | Promote | EditInfo | ManageRanks | ViewLog | VaultDeposit | VaultTakeItems
            | VaultTakeCoins | WardAccess | BindWards | GuildChat | Banner | MapPins | Buildings | Diplomacy,
    }

    public static class PermInfo
    {
        /// <summary>
        /// The sixteen single flags in bit order, giving a fixed sequence for walking them one by
        /// one. A new flag needs an entry here as well as in All.
        /// </summary>
        public static readonly Perm[] Order =
        {
            Perm.Invite, Perm.Kick, Perm.Promote, Perm.EditInfo, Perm.ManageRanks,
            Perm.ViewLog, Perm.VaultDeposit, Perm.VaultTakeItems, Perm.VaultTakeCoins,
            Perm.WardAccess, Perm.BindWards, Perm.GuildChat, Perm.Banner, Perm.MapPins,
            Perm.Buildings, Perm.Diplomacy,
        };

        public static string Label(Perm p)
        {
            switch (p)
            {
                case Perm.Invite: return "Invite / accept";
                case Perm.Kick: return "Kick";
                case Perm.Promote: return "Promote / demote";
                case Perm.EditInfo: return "Edit guild info";
                case Perm.ManageRanks: return "Manage ranks";
                case Perm.ViewLog: return "View the log";
                case Perm.VaultDeposit: return "Vault: deposit";
                case Perm.VaultTakeItems: return "Vault: take items";
                case Perm.VaultTakeCoins: return "Vault: take coins";
                case Perm.WardAccess: return "Ward & territory access";
                case Perm.BindWards: return "Bind wards";
                case Perm.GuildChat: return "Guild chat";
                case Perm.Banner: return "Banner and upgrades";
                case Perm.MapPins: return "Shared map pins";
                case Perm.Buildings: return "Guild buildings";
                case Perm.Diplomacy: return "Diplomacy";
            }
            // Any value without a case above, such as None or a combination, falls back to the
            // enum's own ToString. For a [Flags] enum, Invite | Kick gives "Invite, Kick".
            return p.ToString();
        }
    }

    /// <summary>
    /// Ranks run 0 (leader, implicitly all permissions) to N-1 (newest, lowest).
    /// Permissions live here, NOT on each member, so one edit re-skins the whole
    /// guild instantly.
    /// </summary>
    public class Rank
    {
        public int Id;             // stable identity; indices shift when ranks are reordered
        public string Name = "";
        public Perm Perms;
        public long DailyCoinLimit;

        /// <summary>
        /// Field order here is the wire order. Read must consume Id, Name, Perms and DailyCoinLimit
        /// in exactly this sequence, or every later field in the stream is misread.
        /// </summary>
        public void Write(ZPackage p)
        {
            p.Write(Id);
            p.Write(Name);
            // The sixteen flag bits fit in the uint, and Read casts the uint straight back to
            // Perm.
            p.Write((uint)Perms);
            p.Write(DailyCoinLimit);
        }

        public static Rank Read(ZPackage p)
        {
            var r = new Rank();
            r.Id = p.ReadInt();
            r.Name = p.ReadString();
            r.Perms = (Perm)p.ReadUInt();
            r.DailyCoinLimit = p.ReadLong();
            return r;
        }
    }

    public class Member
    {
        public long PlayerId;
        public string Name = "";   // last seen character name, for offline display
        public int RankId;         // Rank.Id, not an index
        public long JoinedTicks;
        public long LastSeenTicks;
        public long CoinsTakenToday;
        public int CoinDay;        // day bucket for CoinsTakenToday

        /// <summary>Personal spawn preferences.</summary>
        public bool BannerRespawn;
        public bool BarracksRespawn;
        public Vector3 BarracksPos;

        /// <summary>
        /// Ten fields in a fixed order that Member.Read mirrors one for one. A new field must be
        /// appended at the same position in both.
        /// </summary>
        public void Write(ZPackage p)
        {
            p.Write(PlayerId);
            p.Write(Name);
            p.Write(RankId);
            p.Write(JoinedTicks);
            p.Write(LastSeenTicks);
            p.Write(CoinsTakenToday);
            p.Write(CoinDay);
            p.Write(BannerRespawn);
            p.Write(BarracksRespawn);
            p.Write(BarracksPos);
        }

        public static Member Read(ZPackage p)
        {
            var m = new Member();
            m.PlayerId = p.ReadLong();
            m.Name = p.ReadString();
            m.RankId = p.ReadInt();
            m.JoinedTicks = p.ReadLong();
            m.LastSeenTicks = p.ReadLong();
            m.CoinsTakenToday = p.ReadLong();
            m.CoinDay = p.ReadInt();
            m.BannerRespawn = p.ReadBool();
            m.BarracksRespawn = p.ReadBool();
            m.BarracksPos = p.ReadVector3();
            return m;
        }
    }

    public class ItemRecord
    {
        public string Prefab = "";
        public int Stack;
        /// <summary>
        /// A freshly built record starts at quality 1; Read overwrites it with the stored value.
        /// </summary>
        public int Quality = 1;
        public int Variant;
        public float Durability;
        public long CrafterId;
        public string CrafterName = "";
        public int WorldLevel;

        /// <summary>Anything beyond these fields.</summary>
        public Dictionary<string, string> Custom = new Dictionary<string, string>();

        /// <summary>Two items may merge only when no identity field differs.</summary>
        public bool CanStackWith(ItemRecord o)
        {
            // Prefab, Quality, Variant, CrafterId and WorldLevel must all match. Stack, Durability
            // and CrafterName are not compared, so two stacks with different durability still
            // count as stackable.
            if (o.Prefab != Prefab || o.Quality != Quality || o.Variant != Variant) return false;
            if (o.CrafterId != CrafterId || o.WorldLevel != WorldLevel) return false;
            // Any Custom entry on either side blocks stacking outright, even when both
            // dictionaries hold the same pairs, because their contents are never compared.
            if (Custom.Count != 0 || o.Custom.Count != 0) return false;
            return true;
        }

        public void Write(ZPackage p)
        {
            p.Write(Prefab);
            p.Write(Stack);
            p.Write(Quality);
            p.Write(Variant);
            p.Write(Durability);
            p.Write(CrafterId);
            p.Write(CrafterName);
            p.Write(WorldLevel);
            // Custom goes out as a count followed by key/value pairs, in the dictionary's
            // enumeration order.
            p.Write(Custom.Count);
            foreach (KeyValuePair<string, string> kv in Custom)
            {
                p.Write(kv.Key);
                p.Write(kv.Value);
            }
        }

        public static ItemRecord Read(ZPackage p)
        {
            var r = new ItemRecord();
            r.Prefab = p.ReadString();
            r.Stack = p.ReadInt();
            r.Quality = p.ReadInt();
            r.Variant = p.ReadInt();
            r.Durability = p.ReadSingle();
            r.CrafterId = p.ReadLong();
            r.CrafterName = p.ReadString();
            r.WorldLevel = p.ReadInt();
            int n = p.ReadInt();
            // C# evaluates the indexer argument before the right-hand side, so the key is read
            // before the value, matching Write. A repeated key keeps its last value.
            for (int i = 0; i < n; i++) r.Custom[p.ReadString()] = p.ReadString();
            return r;
        }

        public ItemRecord Clone()
        {
            // MemberwiseClone copies every field shallowly. Strings can be shared because they
            // cannot change, but the Custom dictionary would be shared between both records, so
            // the next line gives the clone its own copy.
            var r = (ItemRecord)MemberwiseClone();
            r.Custom = new Dictionary<string, string>(Custom);
            return r;
        }
    }

    public class LogEntry
    {
        /// <summary>
        /// Set from DateTime.UtcNow.Ticks in Guild.AddLog: 100-nanosecond units since the start of
        /// year 1, UTC.
        /// </summary>
        public long Ticks;
        public string Text = "";

        public void Write(ZPackage p)
        {
            p.Write(Ticks);
            p.Write(Text);
        }

        public static LogEntry Read(ZPackage p)
        {
            var e = new LogEntry();
            e.Ticks = p.ReadLong();
            e.Text = p.ReadString();
            return e;
        }
    }

    /// <summary>
    /// A map pin shared by the whole guild.
    /// </summary>
    public class SharedPin
    {
        public int Id;
        public string Name = "";
        public Vector3 Pos;
        public int Icon;
        public long Author;

        /// <summary>
        /// Pins are written as Id, Name, Pos, Icon, Author, and Read takes them back in that same
        /// order.
        /// </summary>
        public void Write(ZPackage p)
        {
            p.Write(Id);
            p.Write(Name);
            p.Write(Pos);
            p.Write(Icon);
            p.Write(Author);
        }

        public static SharedPin Read(ZPackage p)
        {
            var s = new SharedPin();
            s.Id = p.ReadInt();
            s.Name = p.ReadString();
            s.Pos = p.ReadVector3();
            s.Icon = p.ReadInt();
            s.Author = p.ReadLong();
            return s;
        }
    }

    /// <summary>
    /// A guild building: its type, identity and anchor.
    /// </summary>
    public class BuildingRecord
    {
        public string Type = "";
        public string Uid = "";
        public Vector3 Pos;

        /// <summary>
        /// Type, Uid, then Pos. BuildingRecord.Read follows the same order, and Guild.Read relies
        /// on it to step over building records.
        /// </summary>
        public void Write(ZPackage p)
        {
            p.Write(Type);
            p.Write(Uid);
            p.Write(Pos);
        }

        public static BuildingRecord Read(ZPackage p)
        {
            var b = new BuildingRecord();
            b.Type = p.ReadString();
            b.Uid = p.ReadString();
            b.Pos = p.ReadVector3();
            return b;
        }
    }

    public class Guild
    {
        /// <summary>
        /// Written first by Write. Read rejects any larger number, so data from a newer layout
        /// fails at once rather than being misparsed.
        /// </summary>
        public const int Version = 1;

        public int Id;
        public string Name = "";
        public string Tag = "";
        /// <summary>
        /// Red, green and blue packed in the low 24 bits, one byte each. RgbToColor and ColorHex
        /// unpack it.
        /// </summary>
        public int ColorRgb = 0xD4AF37;   // banner/emblem tint
        public string Emblem = "TrophyEikthyr";
        public string Motd = "";
        public string Description = "";

        /// <summary>
        /// PermsOf compares this with a member's PlayerId, and a match gets Perm.All whatever that
        /// member's RankId points at.
        /// </summary>
        public long LeaderId;
        public long CreatedTicks;

        public List<Rank> Ranks = new List<Rank>();  // index 0 is always the leader
        public List<Member> Members = new List<Member>();

        /// <summary>Deposited gear.</summary>
        public List<ItemRecord> Armory = new List<ItemRecord>();
        /// <summary>Deposited materials.</summary>
        public List<ItemRecord> Warehouse = new List<ItemRecord>();
        public long Treasury;              // coins
        public List<LogEntry> Log = new List<LogEntry>();

        /// <summary>Guild level.</summary>
        public int Level = 1;
        /// <summary>Current XP toward the next level.</summary>
        public long Xp;
        /// <summary>Unspent guild-upgrade points.</summary>
        public int Points;

        public bool HasBanner;
        public Vector3 BannerPos;

        /// <summary>Level per upgrade id; missing means 0.</summary>
        public Dictionary<string, int> Upgrades = new Dictionary<string, int>();

        /// <summary>Lifetime count per achievement metric key.</summary>
        public Dictionary<string, long> AchCounts = new Dictionary<string, long>();
        /// <summary>Highest tier already granted per achievement id.</summary>
        public Dictionary<string, int> AchTiers = new Dictionary<string, int>();
        /// <summary>Boss prefabs already counted, so a guild kill happens once.</summary>
        public HashSet<string> BossesKilled = new HashSet<string>();

        public List<SharedPin> Pins = new List<SharedPin>();
        /// <summary>
        /// Starts at 1 and is saved and loaded with the guild, so the counter carries across a save
        /// and load.
        /// </summary>
        public int NextPinId = 1;

        public List<BuildingRecord> Buildings = new List<BuildingRecord>();

        /// <summary>
        /// An id never bought reads as level 0, and the lookup adds no key.
        /// </summary>
        public int UpgradeLevel(string id)
        {
            int v; return Upgrades.TryGetValue(id, out v) ? v : 0;
        }

        /// <summary>Separate so ranks can be added and reordered without ids colliding.</summary>
        public int NextRankId = 1;

        // ---- convenience ----

        public Color Color { get { return RgbToColor(ColorRgb); } }
        /// <summary>
        /// Six uppercase hex digits, e.g. 0xD4AF37 gives "D4AF37", which GuildHud places inside a
        /// rich-text color tag.
        /// </summary>
        public string ColorHex { get { return ColorRgb.ToString("X6"); } }

        public static Color RgbToColor(int rgb)
        {
            // Each byte is shifted down, masked and divided by 255. For 0xD4AF37: red 212/255 ≈
            // 0.83, green 175/255 ≈ 0.69, blue 55/255 ≈ 0.22. The three-argument Color constructor
            // sets alpha to 1.
            return new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f);
        }

        /// <summary>
        /// A linear scan by player id returns the first match, or null when the player is not in
        /// this guild.
        /// </summary>
        public Member GetMember(long pid)
        {
            for (int i = 0; i < Members.Count; i++)
                if (Members[i].PlayerId == pid) return Members[i];
            return null;
        }

        /// <summary>Unknown rank id is treated as the lowest rank, never as leader.</summary>
        public Rank GetRank(int rankId)
        {
            for (int i = 0; i < Ranks.Count; i++)
                if (Ranks[i].Id == rankId) return Ranks[i];
            // With an empty Ranks list the result is null, which PermsOf turns into Perm.None.
            return Ranks.Count > 0 ? Ranks[Ranks.Count - 1] : null;
        }

        /// <summary>
        /// Returns a list position, not an id. An unknown id maps to the last index, matching
        /// GetRank's fallback, and an empty list gives -1.
        /// </summary>
        public int RankIndex(int rankId)
        {
            for (int i = 0; i < Ranks.Count; i++)
                if (Ranks[i].Id == rankId) return i;
            return Ranks.Count - 1;
        }

        /// <summary>
        /// Non-members get None. The leader check comes before the rank lookup, so the leader keeps
        /// every flag even if their RankId is unknown or the rank's Perms have been narrowed.
        /// </summary>
        public Perm PermsOf(long pid)
        {
            Member m = GetMember(pid);
            if (m == null) return Perm.None;
            if (m.PlayerId == LeaderId) return Perm.All;
            Rank r = GetRank(m.RankId);
            return r != null ? r.Perms : Perm.None;
        }

        /// <summary>
        /// Every bit of p must be present, not just one. With a rank granting only Invite, Has(pid,
        /// Invite | Kick) is false.
        /// </summary>
        public bool Has(long pid, Perm p) { return (PermsOf(pid) & p) == p; }

        /// <summary>
        /// Counts exact, case-sensitive Type matches. On a guild produced by Read this is 0,
        /// because Read drops building records and leaves Buildings empty.
        /// </summary>
        public int CountBuildings(string type)
        {
            int n = 0;
            for (int i = 0; i < Buildings.Count; i++) if (Buildings[i].Type == type) n++;
            return n;
        }

        public void AddLog(string text)
        {
            Log.Add(new LogEntry { Ticks = DateTime.UtcNow.Ticks, Text = text });
            // Trims from the front, keeping the newest 200 entries. At 201 entries, RemoveRange(0,
            // 1) drops the oldest.
            if (Log.Count > 200) Log.RemoveRange(0, Log.Count - 200);
        }

        /// <summary>
        /// Each list or dictionary is written as a count followed by its items. Read consumes
        /// exactly the same sequence, so any change here needs the matching change in Read.
        /// </summary>
        public void Write(ZPackage p)
        {
            p.Write(Version);
            p.Write(Id);
            p.Write(Name);
            p.Write(Tag);
            p.Write(ColorRgb);
            p.Write(Emblem);
            p.Write(Motd);
            p.Write(Description);
            p.Write(LeaderId);
            p.Write(CreatedTicks);

            p.Write(Ranks.Count);
            foreach (Rank r in Ranks) r.Write(p);
            p.Write(Members.Count);
            foreach (Member m in Members) m.Write(p);
            p.Write(Armory.Count);
            foreach (ItemRecord it in Armory) it.Write(p);
            p.Write(Warehouse.Count);
            foreach (ItemRecord it in Warehouse) it.Write(p);
            p.Write(Treasury);
            p.Write(Log.Count);
            foreach (LogEntry e in Log) e.Write(p);

            p.Write(Level);
            p.Write(Xp);
            p.Write(Points);
            WriteDict(p, Upgrades);
            // AchCounts has long values, so it is written inline; WriteDict only handles int
            // values.
            p.Write(AchCounts.Count);
            foreach (KeyValuePair<string, long> kv in AchCounts) { p.Write(kv.Key); p.Write(kv.Value); }
            WriteDict(p, AchTiers);
            p.Write(BossesKilled.Count);
            foreach (string b in BossesKilled) p.Write(b);

            p.Write(HasBanner);
            p.Write(BannerPos);
            p.Write(Pins.Count);
            foreach (SharedPin sp in Pins) sp.Write(p);

            p.Write(NextPinId);
            p.Write(0);               // building count; buildings are not stored with the guild
            // Written after the building count, so Read reaches it only after stepping over
            // however many building records the count announces.
            p.Write(NextRankId);
        }

        public static Guild Read(ZPackage p)
        {
            int ver = p.ReadInt();
            // Any version up to Version is parsed with the current layout. A larger one throws
            // before any other field is read.
            if (ver > Version) throw new Exception("Guild data version " + ver + " is newer than this mod supports (" + Version + ")");

            var g = new Guild();
            g.Id = p.ReadInt();
            g.Name = p.ReadString();
            g.Tag = p.ReadString();
            g.ColorRgb = p.ReadInt();
            g.Emblem = p.ReadString();
            g.Motd = p.ReadString();
            g.Description = p.ReadString();
            g.LeaderId = p.ReadLong();
            g.CreatedTicks = p.ReadLong();

            int n = p.ReadInt();
            for (int i = 0; i < n; i++) g.Ranks.Add(Rank.Read(p));
            n = p.ReadInt();
            for (int i = 0; i < n; i++) g.Members.Add(Member.Read(p));
            n = p.ReadInt();
            for (int i = 0; i < n; i++) g.Armory.Add(ItemRecord.Read(p));
            n = p.ReadInt();
            for (int i = 0; i < n; i++) g.Warehouse.Add(ItemRecord.Read(p));
            g.Treasury = p.ReadLong();
            n = p.ReadInt();
            for (int i = 0; i < n; i++) g.Log.Add(LogEntry.Read(p));

            g.Level = p.ReadInt();
            g.Xp = p.ReadLong();
            g.Points = p.ReadInt();
            g.Upgrades = ReadDict(p);
            n = p.ReadInt();
            for (int i = 0; i < n; i++) g.AchCounts[p.ReadString()] = p.ReadLong();
            g.AchTiers = ReadDict(p);
            n = p.ReadInt();
            for (int i = 0; i < n; i++) g.BossesKilled.Add(p.ReadString());

            g.HasBanner = p.ReadBool();
            g.BannerPos = p.ReadVector3();
            n = p.ReadInt();
            for (int i = 0; i < n; i++) g.Pins.Add(SharedPin.Read(p));

            g.NextPinId = p.ReadInt();
            n = p.ReadInt();
            // Each building record is read and discarded to keep the stream aligned for
            // NextRankId; g.Buildings stays empty.
            for (int i = 0; i < n; i++) BuildingRecord.Read(p);
            g.NextRankId = p.ReadInt();
            return g;
        }

        /// <summary>
        /// Shared by Upgrades and AchTiers: a count, then key and int value pairs.
        /// </summary>
        static void WriteDict(ZPackage p, Dictionary<string, int> d)
        {
            p.Write(d.Count);
            foreach (KeyValuePair<string, int> kv in d) { p.Write(kv.Key); p.Write(kv.Value); }
        }

        static Dictionary<string, int> ReadDict(ZPackage p)
        {
            var d = new Dictionary<string, int>();
            int n = p.ReadInt();
            // A repeated key overwrites, so the last pair wins. The key is read before the value
            // because the indexer argument is evaluated first.
            for (int i = 0; i < n; i++) d[p.ReadString()] = p.ReadInt();
            return d;
        }
    }
}
