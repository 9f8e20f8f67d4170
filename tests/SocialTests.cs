using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalbeBex.Social;
using UnityEngine;
using Xunit;

namespace GalbeBex.Tests
{
    [Collection("host")]
    public class SocialTests
    {
        readonly Booted _b;
        public SocialTests(Booted b) { _b = b; }

        /// <summary>A second player on the listen host: a ready peer whose socket the test reads and writes.</summary>
        sealed class Remote : ISocket
        {
            public readonly Queue<ZPackage> In = new Queue<ZPackage>();
            public readonly List<ZPackage> Out = new List<ZPackage>();
            public readonly ZNetPeer Peer;
            public long Pid => Peer.m_playerID;
            public Remote(string name, Vector3 at)
            {
                Peer = new ZNetPeer(this, false) { m_uid = 900000 + name.Length, m_playerID = 700000 + name.Length, m_playerName = name, m_refPos = at };
                ZNet.instance.GetPeers().Add(Peer);
                ZRoutedRpc.instance.AddPeer(Peer);
            }
            public void Leave() { ZRoutedRpc.instance.RemovePeer(Peer); ZNet.instance.GetPeers().Remove(Peer); }
            /// <summary>This player sends a social op to the server (routed, as SocialClient.Send does).</summary>
            public void Op(SOp op, Action<ZPackage> write = null)
            {
                var pay = new ZPackage(); write?.Invoke(pay);
                var data = new ZRoutedRpc.RoutedRPCData { m_msgID = 1, m_senderPeerID = Peer.m_uid, m_targetPeerID = ZNet.GetUID(), m_methodHash = "VO_S_Op".GetStableHashCode() };
                ZRpc.Serialize(new object[] { (int)op, pay }, data.m_parameters);
                var inner = new ZPackage(); data.Serialize(inner);
                var outer = new ZPackage(); outer.Write("RoutedRPC".GetStableHashCode()); outer.Write(inner);
                In.Enqueue(new ZPackage(outer.GetArray()));
            }
            /// <summary>The parameters of every routed call of that name this player received.</summary>
            public List<ZPackage> Got(string method)
            {
                var list = new List<ZPackage>();
                foreach (ZPackage raw in Out)
                {
                    var p = new ZPackage(raw.GetArray());
                    if (p.ReadInt() != "RoutedRPC".GetStableHashCode()) continue;
                    var d = new ZRoutedRpc.RoutedRPCData(); d.Deserialize(p.ReadPackage());
                    if (d.m_methodHash == method.GetStableHashCode()) list.Add(new ZPackage(d.m_parameters.GetArray()));
                }
                return list;
            }
            public List<string> Msgs() => Got("VO_S_Msg").Select(p => { p.ReadInt(); return p.ReadString(); }).ToList();
            public List<string> Lines() => Got("VO_S_Line").Select(p => { var q = p.ReadPackage(); q.ReadInt(); q.ReadLong(); return ChatLine.Read(q).Text; }).ToList();
            public bool IsConnected() => true;
            public void Send(ZPackage pkg) { Out.Add(new ZPackage(pkg.GetArray())); }
            public ZPackage Recv() => In.Count > 0 ? In.Dequeue() : null;
            public int GetSendQueueSize() => 0;
            public string GetHostName() => "test";
            public void Dispose() { }
        }

        Player Ready()
        {
            Player me = _b.InWorld();
            for (int i = 0; i < 400 && !(SocialClient.HasState && SocialServer.Instance != null); i++) _b.App.Frames(1);
            Assert.True(SocialClient.HasState);
            return me;
        }

        static bool Drawn(string text) => EngineHost.LastRepaint.Any(d => d.Text != null && d.Text.Contains(text));

        [Fact]
        public void O1_O5_O12_BioIsSavedToTheWorldFileAndBackAfterARestart()
        {
            Player me = Ready();
            SocialClient.Send(SOp.SetBio, w => w.Write("Hunter <b>of</b> boars"));
            _b.App.Frames(3);
            Assert.True(Drawn("Profile saved."));
            int mark = _b.Mark;
            _b.App.Line(":save");
            string file = Path.Combine(BepInEx.Paths.ConfigPath, "GalbeBex", "Social", "Testworld.dat");
            Assert.Equal("COSV", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(file), 0, 4));

            SocialServer.Stop();            // as leaving the world does; the runtime starts it again
            _b.App.Frames(2);
            Assert.Contains(_b.Since(mark), l => l.Contains("Social server started for world 'Testworld' ("));
            SocialClient.RequestProfile(me.GetPlayerID());
            _b.App.Frames(2);
            Assert.Equal("Hunter bof/b boars", SocialClient.Viewing.Bio);

            _b.App.Line("/vo_social");
            Assert.Contains(_b.Since(mark), l => l.StartsWith("[chat] Social server: ") && l.EndsWith(" online."));
            Assert.Contains(_b.Since(mark), l => l.StartsWith("[chat] Client: synced"));
        }

        [Fact]
        public void O2_O3_O4_O7_PartyChatDmsAndPvpWithASecondPlayer()
        {
            Player me = Ready();
            var bob = new Remote("Bobby", me.transform.position + Vector3.forward * 5f);
            try
            {
                _b.App.Wait(1.2f);
                Assert.Contains(SocialClient.Online, o => o.Pid == bob.Pid);

                // invite, accept: both see the party
                SocialClient.Send(SOp.Invite, w => w.Write(bob.Pid));
                _b.App.Frames(2);
                Assert.Contains(bob.Msgs(), m => m.Contains("invited you to a party"));
                int party = SocialServer.Instance.PartyIdOf(me.GetPlayerID());
                bob.Op(SOp.AcceptInvite, w => w.Write(party));
                _b.App.Wait(0.6f);
                Assert.Equal(2, SocialClient.Party.Members.Count);
                Assert.Contains("Bobby joined the party.", bob.Lines());

                // party chat both ways, with the rate limit
                _b.App.Line("/p hold the bridge");
                Assert.Contains(bob.Lines(), l => l == "hold the bridge");
                bob.Op(SOp.PartyChat, w => w.Write("on my way"));
                bob.Op(SOp.PartyChat, w => w.Write("again"));
                _b.App.Frames(2);
                Assert.Contains(SocialClient.PartyLog, l => l.Text == "on my way");
                Assert.DoesNotContain(SocialClient.PartyLog, l => l.Text == "again");
                Assert.Contains(bob.Msgs(), m => m == "Slow down a little.");

                // direct messages: delivered, unread counted, unknown names refused
                _b.App.Wait(0.6f);
                _b.App.Line("/dm bobby psst");
                Assert.Contains(bob.Lines(), l => l == "psst");
                bob.Op(SOp.Dm, w => { w.Write(me.GetPlayerID()); w.Write("hi back"); });
                _b.App.Wait(0.6f);
                Assert.Equal(1, SocialClient.Unread);
                _b.App.Line("/dm nobody hi");
                _b.App.Frames(2);
                Assert.True(Drawn("No player called nobody."));

                // PvP: Bobby dies to me: counted once, shown on the board
                bob.Op(SOp.PvpDeath, w => w.Write(me.GetPlayerID()));
                bob.Op(SOp.PvpDeath, w => w.Write(me.GetPlayerID()));
                _b.App.Frames(2);
                Assert.Contains(bob.Msgs(), m => m.StartsWith("Defeated by "));
                SocialClient.RequestBoard();
                _b.App.Frames(2);
                var row = SocialClient.Board.Single(r => r.Pid == me.GetPlayerID());
                Assert.Equal(1, row.Kills);

                bob.Op(SOp.Leave);
                _b.App.Wait(0.6f);
                Assert.Null(SocialClient.Party != null && SocialClient.Party.Members.Count > 1 ? SocialClient.Party : null);
            }
            finally { bob.Leave(); SocialClient.Send(SOp.Leave); _b.App.Wait(1.2f); }
        }
    }
}
