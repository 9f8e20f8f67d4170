/*
 * Integration tests for the party, chat, profile, PvP, guild-war and mod-check features, run
 * against one shared booted listen host. Remote fakes a second player inside that host: it adds a
 * ZNetPeer whose socket is two in-memory queues. Op puts routed calls into In for the host to
 * read, and Got decodes the routed calls the host wrote to Out. Other tests start whole extra host
 * processes, send them console lines through standard input and search the text they print. Each
 * test undoes its party, PvP, guild or config changes in finally, because later tests reuse the
 * same host.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GalbeBex.Guilds;
using GalbeBex.Social;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace GalbeBex.Tests
{
    /// <summary>
    /// All classes in the "host" collection share the Booted fixture, and xUnit runs the tests of
    /// one collection one after another, so these tests never touch the host at the same time.
    /// </summary>
    [Collection("host")]
    public class SocialTests
    {
        /// <summary>
        /// The shared host: its app loop, its log marks and the local player.
        /// </summary>
        readonly Booted _b;
        public SocialTests(Booted b) { _b = b; }

        /// <summary>A second player on the listen host: a ready peer whose socket the test reads and writes.</summary>
        sealed class Remote : ISocket
        {
            /// <summary>
            /// The host's Recv takes one package from In per call and returns null when In is
            /// empty, so a queued op is read on a later host frame, not at once.
            /// </summary>
            public readonly Queue<ZPackage> In = new Queue<ZPackage>();
            /// <summary>
            /// Send stores a copy of every package the host sends to this player, so Got can read
            /// each one from the start as often as needed.
            /// </summary>
            public readonly List<ZPackage> Out = new List<ZPackage>();
            public readonly ZNetPeer Peer;
            public long Pid => Peer.m_playerID;
            /// <summary>
            /// A static counter, so every Remote made during the run gets its own uid and player
            /// id: the first gets 900001 and 700001, the second 900002 and 700002.
            /// </summary>
            static int _n;
            public Remote(string name, Vector3 at)
            {
                _n++;
                Peer = new ZNetPeer(this, false) { m_uid = 900000 + _n, m_playerID = 700000 + _n, m_playerName = name, m_refPos = at };
                // The peer is added both to ZNet's peer list and to the routed RPC peers, so the
                // server can see the player and also route calls to it; Leave removes it from
                // both.
                ZNet.instance.GetPeers().Add(Peer);
                ZRoutedRpc.instance.AddPeer(Peer);
            }
            public void Leave() { ZRoutedRpc.instance.RemovePeer(Peer); ZNet.instance.GetPeers().Remove(Peer); }
            /// <summary>This player sends a social op to the server (routed, as SocialClient.Send does).</summary>
            public void Op(SOp op, Action<ZPackage> write = null)
            {
                // The payload is written by the caller's delegate; with no delegate the op is sent
                // with an empty payload.
                var pay = new ZPackage(); write?.Invoke(pay);
                // The call is addressed from this peer's uid to the host's own uid, under the hash
                // of the server's op method, so the host handles it as a call made to the server.
                var data = new ZRoutedRpc.RoutedRPCData { m_msgID = 1, m_senderPeerID = Peer.m_uid, m_targetPeerID = ZNet.GetUID(), m_methodHash = "VO_S_Op".GetStableHashCode() };
                ZRpc.Serialize(new object[] { (int)op, pay }, data.m_parameters);
                var inner = new ZPackage(); data.Serialize(inner);
                // The routed data is wrapped once more, under the "RoutedRPC" hash, as one frame
                // on the wire.
                var outer = new ZPackage(); outer.Write("RoutedRPC".GetStableHashCode()); outer.Write(inner);
                // A new package is built from the bytes so that the host reads it from position
                // zero.
                In.Enqueue(new ZPackage(outer.GetArray()));
            }
            /// <summary>The parameters of every routed call of that name this player received.</summary>
            public List<ZPackage> Got(string method)
            {
                var list = new List<ZPackage>();
                foreach (ZPackage raw in Out)
                {
                    var p = new ZPackage(raw.GetArray());
                    // Packages for other RPCs are skipped; only routed calls are decoded.
                    if (p.ReadInt() != "RoutedRPC".GetStableHashCode()) continue;
                    var d = new ZRoutedRpc.RoutedRPCData(); d.Deserialize(p.ReadPackage());
                    // The parameters are copied into a fresh package, so each caller starts
                    // reading at the first value.
                    if (d.m_methodHash == method.GetStableHashCode()) list.Add(new ZPackage(d.m_parameters.GetArray()));
                }
                return list;
            }
            /// <summary>
            /// A message call holds an int and then the text; the int is read and discarded.
            /// </summary>
            public List<string> Msgs() => Got("VO_S_Msg").Select(p => { p.ReadInt(); return p.ReadString(); }).ToList();
            /// <summary>
            /// A chat line call holds a nested package: an int and a long come first and are
            /// skipped, then the ChatLine itself.
            /// </summary>
            public List<string> Lines() => Got("VO_S_Line").Select(p => { var q = p.ReadPackage(); q.ReadInt(); q.ReadLong(); return ChatLine.Read(q).Text; }).ToList();
            /// <summary>
            /// The transport members below are stubs: always connected, with an empty send queue.
            /// </summary>
            public bool IsConnected() => true;
            public void Send(ZPackage pkg) { Out.Add(new ZPackage(pkg.GetArray())); }
            public ZPackage Recv() => In.Count > 0 ? In.Dequeue() : null;
            public int GetSendQueueSize() => 0;
            public string GetHostName() => "test";
            public void Dispose() { }
        }

        /// <summary>
        /// Puts the local player in the world, then runs up to 400 single frames until the client
        /// has social state and the server exists; only the client state is asserted.
        /// </summary>
        Player Ready()
        {
            Player me = _b.InWorld();
            for (int i = 0; i < 400 && !(SocialClient.HasState && SocialServer.Instance != null); i++) _b.App.Frames(1);
            Assert.True(SocialClient.HasState);
            return me;
        }

        /// <summary>
        /// True when any text drawn in the last repaint contains TEXT; texts that are null are
        /// skipped.
        /// </summary>
        static bool Drawn(string text) => EngineHost.LastRepaint.Any(d => d.Text != null && d.Text.Contains(text));

        /// <summary>Starts another host process with ARGS (its own data folder); its output goes into OUTPUT and
        /// Type sends it console lines through standard input.</summary>
        static Process Start(List<string> output, out string dir, params string[] args)
        {
            // Each extra host gets a new folder under the temp path, so extra hosts never share
            // saves or settings with each other.
            dir = Path.Combine(Path.GetTempPath(), "ravenview-social-" + Guid.NewGuid().ToString("N"));
            return Booted.StartHost(dir, output, args);
        }

        static void Type(Process proc, params string[] lines) { foreach (string l in lines) proc.StandardInput.WriteLine(l); }

        /// <summary>Closes the other host's input (it then saves and ends), kills it if it doesn't, drops its folder.</summary>
        static void End(Process proc, string dir)
        {
            if (proc != null)
            {
                // Closing standard input is the signal to save and quit; an IOException here is
                // ignored.
                try { proc.StandardInput.Close(); } catch (IOException) { }
                // The host gets 20 seconds to quit; after that it is killed together with its
                // child processes.
                if (!proc.WaitForExit(20000)) proc.Kill(true);
                proc.Dispose();
            }
            // A folder that can't be deleted is left behind; the IOException is ignored.
            try { if (dir != null) Directory.Delete(dir, true); } catch (IOException) { }
        }

        /// <summary>
        /// The output list is read under a lock on the list itself, the same lock Screen takes
        /// before it copies lines.
        /// </summary>
        static int Count(List<string> output, string text) { lock (output) return output.Count(l => l.Contains(text)); }

        /// <summary>The lines of the other host's next :screen.</summary>
        List<string> Screen(Process proc, List<string> output)
        {
            // The number of screen headers is counted before :screen is typed, so the wait below
            // only ends when a new dump arrives, not on an old one.
            int n = Count(output, "[screen] windows:");
            Type(proc, ":screen");
            Assert.True(_b.RunUntil(() => Count(output, "[screen] windows:") > n, 30), "no :screen");
            lock (output)
            {
                // A dump ends with its "windows:" header, so the search walks back from the last
                // header over consecutive [screen] lines and stops at an earlier header: for
                // "[screen] a", "[screen] b", "[screen] windows:" it returns all three lines.
                int end = output.FindLastIndex(l => l.StartsWith("[screen] windows:")), start = end;
                while (start > 0 && output[start - 1].StartsWith("[screen]") && !output[start - 1].StartsWith("[screen] windows:")) start--;
                return output.GetRange(start, end - start + 1);
            }
        }

        [Fact]
        public void BioIsSavedToTheWorldFileAndBackAfterARestart()
        {
            Player me = Ready();
            // The bio is sent with markup; the assertion after the restart expects the angle
            // brackets removed and the rest of the text kept.
            SocialClient.Send(SOp.SetBio, w => w.Write("Hunter <b>of</b> boars"));
            _b.App.Frames(3);
            Assert.True(Drawn("Profile saved."));
            int mark = _b.Mark;
            _b.App.Line(":save");
            string file = Path.Combine(BepInEx.Paths.ConfigPath, "GalbeBex", "Social", "Testworld.dat");
            // The save file must start with the four ASCII bytes "COSV".
            Assert.Equal("COSV", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(file), 0, 4));

            // Stopping the server drops its state in memory, so the profile read afterwards can
            // only hold the bio if it was loaded back from the file.
            SocialServer.Stop();            // as leaving the world does; the runtime starts it again
            _b.App.Frames(2);
            // The restart is shown by the log line written since the mark, which names the world.
            Assert.Contains(_b.Since(mark), l => l.Contains("Social server started for world 'Testworld' ("));
            SocialClient.RequestProfile(me.GetPlayerID());
            _b.App.Frames(2);
            Assert.Equal("Hunter bof/b boars", SocialClient.Viewing.Bio);

            // The status command should print both a server line and a client line to chat.
            _b.App.Line("/vo_social");
            Assert.Contains(_b.Since(mark), l => l.StartsWith("[chat] Social server: ") && l.EndsWith(" online."));
            Assert.Contains(_b.Since(mark), l => l.StartsWith("[chat] Client: synced"));
        }

        [Fact]
        public void PartyChatDmsAndPvpWithASecondPlayer()
        {
            Player me = Ready();
            var bob = new Remote("Bobby", me.transform.position + Vector3.forward * 5f);
            try
            {
                // The wait covers at least one player scan and one sync, so the remote player is
                // in the online list before the first invite.
                _b.App.Wait(2f);   // the server looks for players each second and syncs each half second
                Assert.Contains(SocialClient.Online, o => o.Pid == bob.Pid);

                // invite, decline, invite again, accept: both see the party
                SocialClient.Send(SOp.Invite, w => w.Write(bob.Pid));
                _b.App.Frames(2);
                Assert.Contains(bob.Msgs(), m => m.Contains("invited you to a party"));
                // The remote player needs the party id to answer the invite, so it is read
                // straight from the server.
                int party = SocialServer.Instance.PartyIdOf(me.GetPlayerID());
                bob.Op(SOp.DeclineInvite, w => w.Write(party));
                _b.App.Frames(2);
                Assert.True(Drawn("Bobby declined your party invite."));
                SocialClient.Send(SOp.Invite, w => w.Write(bob.Pid));
                _b.App.Frames(2);
                bob.Op(SOp.AcceptInvite, w => w.Write(party));
                // The 0.6-second wait outlasts the half-second sync, so the two-member party has
                // reached the local client.
                _b.App.Wait(0.6f);
                Assert.Equal(2, SocialClient.Party.Members.Count);
                Assert.Contains("Bobby joined the party.", bob.Lines());

                // party chat both ways, with the rate limit
                _b.App.Line("/p hold the bridge");
                Assert.Contains(bob.Lines(), l => l == "hold the bridge");
                // The second party message is sent back to back with the first: the rate limit
                // drops it, and the sender is told to slow down.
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
                // The one reply from the remote player counts as one unread message.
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

                // the lead passes to Bobby, who removes me
                SocialClient.Send(SOp.MakeLeader, w => w.Write(bob.Pid));
                _b.App.Frames(2);
                Assert.Contains("Bobby leads the party now.", bob.Lines());
                bob.Op(SOp.Kick, w => w.Write(me.GetPlayerID()));
                _b.App.Wait(0.6f);
                Assert.Null(SocialClient.Party);
                Assert.Contains("Tester was removed from the party.", bob.Lines());
            }
            finally { bob.Leave(); SocialClient.Send(SOp.Leave); _b.App.Wait(1.2f); }
        }

        [Fact]
        public void StatReportsEarnAchievementsAndOnlyRise()
        {
            Player me = Ready();
            // The previous value of the Tree stat is kept and put back in finally.
            var stats = Game.instance.GetPlayerProfile().m_playerStats[1];
            float had = stats[PlayerStatType.Tree];
            var cara = new Remote("Cara", me.transform.position);
            try
            {
                // A value of 55 is expected to earn the Bronze tier once the runtime reports it,
                // within 30 seconds.
                stats[PlayerStatType.Tree] = 55f;           // reported within 30 s by the runtime
                // Up to 70 waits of half a second, about 35 seconds, which covers the 30-second
                // report.
                for (int i = 0; i < 70 && !Drawn("Achievement · Lumberjack"); i++) _b.App.Wait(0.5f);
                Assert.True(Drawn("Achievement · Lumberjack (Bronze)"));

                // A stat report is a list: an int, then the number of entries, then one name and
                // one long for each entry. The first report has 5000 and two entries, Mines 600
                // and Gold 9; the second has 3 and one entry, Mines 10.
                _b.App.Wait(1.2f);
                cara.Op(SOp.StatReport, w => { w.Write(5000); w.Write(2); w.Write("Mines"); w.Write(600L); w.Write("Gold"); w.Write(9L); });
                cara.Op(SOp.StatReport, w => { w.Write(3); w.Write(1); w.Write("Mines"); w.Write(10L); });
                _b.App.Frames(2);
                Assert.Contains("Achievement · Miner (Silver)", cara.Msgs());
                SocialClient.RequestProfile(cara.Pid);
                _b.App.Frames(2);
                // The profile keeps Mines at 600 after the lower report of 10, so the count only
                // rises. Gold, reported as 9, reads 0, and the level reads 3.
                Assert.Equal(3, SocialClient.Viewing.Level);
                Assert.Equal(600L, SocialClient.Viewing.Counter("Mines"));
                Assert.Equal(0L, SocialClient.Viewing.Counter("Gold"));
            }
            finally { stats[PlayerStatType.Tree] = had; cara.Leave(); _b.App.Wait(1.2f); }
        }

        [Fact]
        public void PartyMembersShowOnTheMapAndCantHurtEachOther()
        {
            Player me = Ready();
            var bob = new Remote("Bo", me.transform.position);
            // A player body is placed 30 units from the local player and given the remote player's
            // id, so the map pin and the attacker in a hit belong to that player.
            Player body = UnityEngine.Object.Instantiate(Catalogue.GetPrefab("Player"), me.transform.position + Vector3.right * 30f, Quaternion.identity).GetComponent<Player>();
            body.SetPlayerID(bob.Pid, "Bo");
            // The peer's character id points at that body, so the server can find where the remote
            // player is.
            bob.Peer.m_characterID = body.GetZDOID();
            try
            {
                _b.App.Wait(1.2f);
                SocialClient.Send(SOp.Invite, w => w.Write(bob.Pid));
                bob.Op(SOp.AcceptInvite, w => w.Write(SocialServer.Instance.PartyIdOf(me.GetPlayerID())));
                _b.App.Wait(1.5f);
                Assert.True(SocialClient.Positions.ContainsKey(bob.Pid));
                Assert.Contains(Minimap.instance.GetPins(), p => p.m_name == "Bo");

                me.SetPVP(true); body.SetPVP(true);
                // Each hit is 10 slash damage with the remote player's body as the attacker.
                HitData Blow() { var h = new HitData(); h.m_damage.m_slash = 10f; h.SetAttacker(body); return h; }
                float hp = me.GetHealth();
                // Both players have PvP on, yet a party member's hit leaves health unchanged.
                me.Damage(Blow());
                _b.App.Frames(2);
                Assert.Equal(hp, me.GetHealth());
                bob.Op(SOp.Leave);
                _b.App.Wait(0.6f);
                // After the remote player has left the party, the same hit lowers health.
                me.Damage(Blow());
                _b.App.Frames(2);
                Assert.True(me.GetHealth() < hp);
                // With no position report for more than 5 seconds, the pin for that player is
                // removed.
                _b.App.Wait(5.5f);                         // no report for 5 s: the pin goes
                Assert.DoesNotContain(Minimap.instance.GetPins(), p => p.m_name == "Bo");
            }
            finally
            {
                // PvP is switched off and the player healed, so the damage taken here does not
                // carry into later tests.
                me.SetPVP(false); me.Heal(1000f, false);
                UnityEngine.Object.Destroy(body.gameObject);
                bob.Leave(); SocialClient.Send(SOp.Leave); _b.App.Wait(1.2f);
            }
        }

        [Fact]
        public void ChatOverlayMirrorsWorldChatAndTheSocialWindowOpensOnItsTabs()
        {
            Player me = Ready();
            _b.App.Line("/s horns up");
            _b.App.Frames(2);
            Assert.True(Drawn("shouts: horns up"));
            // The overlay draws the shout while the vanilla chat window is kept at alpha 0.
            Assert.Equal(0f, Chat.instance.m_chatWindow.GetComponent<CanvasGroup>().alpha);   // vanilla chat hidden
            // After 16.5 seconds the overlay no longer draws the shout.
            _b.App.Wait(16.5f);
            Assert.False(Drawn("shouts: horns up"));

            // P opens the social window; each of the five tab names must be drawn.
            _b.App.Line(":key press P");
            _b.App.Frames(2);
            foreach (string tab in new[] { "My profile", "Party", "Players", "Messages", "Leaderboard" }) Assert.True(Drawn(tab), tab);
            _b.App.Line(":key press P");
            // After the second P, 30 frames pass before the window is checked as closed.
            _b.App.Frames(30);
            Assert.False(UI.RaldavexSocial.Visible);
            // P opens it a third time; Escape in finally closes it even if the click fails, and
            // the last assertion checks that Escape worked.
            _b.App.Line(":key press P");
            try
            {
                _b.App.Line(":click Players");
                Assert.True(Drawn("Search players"));
            }
            finally { _b.App.Line(":key press Escape"); }
            Assert.False(UI.RaldavexSocial.Visible);
        }

        [Fact]
        public void TheHostSendsItsModListAndTheClientNamesEveryDifference()
        {
            _b.InWorld();
            var peer = new Remote("Modder", Vector3.zero);
            // The fake peer is removed from the peer lists at once; it is only needed as a target
            // for the handshake.
            peer.Leave();
            // The private handler for new connections is called through reflection, so the host
            // sends its first packages to the fake socket.
            AccessTools.Method(typeof(ZNet), "OnNewConnection").Invoke(ZNet.instance, new object[] { peer.Peer });
            // The peer is taken out of the peer list again after the call, so it does not stay in
            // the host's list of peers.
            ZNet.instance.GetPeers().Remove(peer.Peer);
            // The single package whose first int is the mod-list hash holds the list as one
            // string: one mod per line, in the form id|name|version.
            var sent = peer.Out.Select(p => new ZPackage(p.GetArray())).Single(p => p.ReadInt() == "VO_Mods".GetStableHashCode()).ReadString();
            Assert.Contains("com.galbebex|Ravenview|1.5.1", sent);

            // Compare is private, so it is called through reflection, each time with the host's
            // list.
            var compare = AccessTools.Method(typeof(UI.ModCheck), "Compare");
            try
            {
                int mark = _b.Mark;
                compare.Invoke(null, new object[] { sent });
                Assert.Null(UI.ModCheck.Warning);
                Assert.Contains(_b.Since(mark), l => l.Contains("Mod check: same mods as the host."));
                // The host list is given a newer version of the mod and one extra mod; the warning
                // names both differences.
                compare.Invoke(null, new object[] { sent.Replace("Ravenview|1.5.1", "Ravenview|1.6.0") + "\nother.mod|Other|2.0" });
                Assert.Contains("The host has, you don't: Other 2.0", UI.ModCheck.Warning);
                Assert.Contains("Different versions: Ravenview (host 1.6.0, you 1.5.1)", UI.ModCheck.Warning);
                // An empty host list makes every local mod a mod the host doesn't have.
                compare.Invoke(null, new object[] { "" });
                Assert.Contains("You have, the host doesn't: Ravenview 1.5.1", UI.ModCheck.Warning);
            }
            finally { UI.ModCheck.Dismiss(); }
        }

        [Fact]
        public void TwoHostsWarnAClientWithOtherModsInGameAndInTheMenuAndOneWhoseHostLacksRavenview()
        {
            _b.InWorld();
            var cli = new List<string>(); var plain = new List<string>(); var plainCli = new List<string>();
            string d1 = null, d2 = null, d3 = null;
            Process c = null, ps = null, pc = null;
            // A listener on port 0 gets a free port from the system; it is stopped at once so the
            // extra host can bind that port.
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            string port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port.ToString();
            probe.Stop();
            try
            {
                // A client with Epic Loot joins the test host, which has only Ravenview; a host runs without Ravenview.
                c = Start(cli, out d1, "--connect", "127.0.0.1:" + _b.App.Opt.Port, "--character", "Modder", "--mods", "epicloot");
                ps = Start(plain, out d2, "--server", "--world", "Plain", "--character", "Vera", "--port", port, "--no-ravenview");
                // On a mismatch the client shows the warning in the center of the screen once and
                // names the mod it has.
                Assert.True(_b.RunUntil(() => Count(cli, "[center] Your mods don't match the host's. Check BepInEx/LogOutput.log") == 1, 60), string.Join("\n", cli));
                Assert.Equal(1, Count(cli, "You have, the host doesn't: Epic Loot 0.10.7"));

                // Back in the main menu (past the EULA of its new folder) the warning is a modal; OK dismisses it.
                Type(c, ":logout", ":wait 1", ":click Accept", ":wait 1");
                List<string> menu = Screen(c, cli);
                Assert.Contains(menu, l => l.Contains("\"Your mods don't match the host's\""));
                Assert.Contains(menu, l => l.Contains("\"You have, the host doesn't: Epic Loot 0.10.7\""));
                Type(c, ":click OK", ":wait 1");
                menu = Screen(c, cli);
                Assert.Contains(menu, l => l.Contains("\"Join game\""));
                Assert.DoesNotContain(menu, l => l.Contains("mods don't match"));

                // The plain host is ready once it prints its arrival shout.
                Assert.True(_b.RunUntil(() => Count(plain, "I HAVE ARRIVED!") > 0, 60), string.Join("\n", plain));
                pc = Start(plainCli, out d3, "--connect", "127.0.0.1:" + port, "--character", "Cid");
                Assert.True(_b.RunUntil(() => Count(plainCli, "ZNet: connected to the server") > 0, 60), string.Join("\n", plainCli));
                // The clock starts once the client is connected. The warning that the host lacks
                // the mod must come later than 15 seconds after that, so the client waits that
                // long before it decides.
                var clock = Stopwatch.StartNew();
                Assert.True(_b.RunUntil(() => Count(plainCli, "[center] The host isn't running Ravenview: levels, guilds and parties won't work here") == 1, 60), string.Join("\n", plainCli));
                Assert.True(clock.Elapsed.TotalSeconds > 15, "told after " + clock.Elapsed.TotalSeconds + " s");
                Assert.Equal(1, Count(plainCli, "Mod check: the host didn't send a mod list; it isn't running Ravenview."));
                // The plain host must never print the mod's name.
                Assert.Equal(0, Count(plain, "Ravenview"));
            }
            finally { End(c, d1); End(pc, d3); End(ps, d2); }
        }

        [Fact]
        public void ASecondHostDeclinesThenJoinsThePartyAndDrawsTheMemberCards()
        {
            Player me = Ready();
            var cli = new List<string>();
            string dir = null;
            Process c = null;
            int mark = _b.Mark;
            // The host invites from the Players tab: the player's row, then Invite on their profile card.
            void Invite()
            {
                _b.App.Line(":key press P");
                _b.App.Line(":click Players");
                _b.App.Line(":click Hilde");
                Assert.True(_b.RunUntil(() => SocialClient.Viewing != null && SocialClient.Viewing.Name == "Hilde", 10));
                _b.App.Frames(2);
                _b.App.Line(":click Invite");
                _b.App.Line(":key press Escape");
            }
            try
            {
                c = Start(cli, out dir, "--connect", "127.0.0.1:" + _b.App.Opt.Port, "--character", "Hilde");
                Assert.True(_b.RunUntil(() => SocialClient.Online.Any(o => o.Name == "Hilde") && Player.GetAllPlayers().Any(p => p.GetPlayerName() == "Hilde"), 60), string.Join("\n", cli));
                Assert.Equal(1, Count(cli, "Mod check: same mods as the host."));
                Player hilde = Player.GetAllPlayers().First(p => p.GetPlayerName() == "Hilde");
                // The host stands 6 m from the other player, so the distance on the client's card
                // is expected between 4 and 8 m.
                me.TeleportTo(hilde.transform.position + new Vector3(0f, 0f, -6f), Quaternion.identity, false);

                Invite();
                Assert.True(_b.RunUntil(() => Count(cli, "Tester invited you to a party · open Social (P) to join") > 0, 20), string.Join("\n", cli));
                // The client opens its Party tab and declines; the host should then show the
                // decline at the top left.
                Type(c, ":wait 1", ":key press P", ":click Party", ":wait 1", ":click Decline");
                Assert.True(_b.RunUntil(() => _b.Since(mark).Contains("[topleft] Hilde declined your party invite."), 20), string.Join("\n", _b.Since(mark)) + "\n----\n" + string.Join("\n", cli));
                Invite();
                Assert.True(_b.RunUntil(() => Count(cli, "Tester invited you to a party · open Social (P) to join") > 1, 20));
                // After joining, the client hurts itself by 10, so its health bar on the host's
                // card is below full.
                Type(c, ":wait 1", ":click Join", ":wait 1", ":key press Escape", ":hurt 10");
                Assert.True(_b.RunUntil(() => SocialClient.Party != null && SocialClient.Party.Members.Count == 2 && hilde.GetHealth() < hilde.GetMaxHealth() - 5f, 20));

                // The client's HUD card of the host: name and distance.
                List<string> screen = Screen(c, cli);
                // The card's position is taken from the "Tester" label; the distance label must be
                // drawn at the same position.
                string card = screen.Select(l => Regex.Match(l, "^\\[screen\\] label \"Tester\" @ (\\d+,\\d+) ")).Where(m => m.Success).Select(m => m.Groups[1].Value).FirstOrDefault();
                Assert.True(card != null, string.Join("\n", screen));
                Assert.Contains(screen, l => Regex.IsMatch(l, "^\\[screen\\] label \"[4-8] m\" @ " + card + " "));
                // The host's card of the client: its health bar is filled as far as the client is hurt.
                float Filled()
                {
                    var drawn = EngineHost.LastRepaint.ToList();
                    int at = drawn.FindLastIndex(d => d.Text == "Hilde");
                    // After the last "Hilde" text, the next two textures within 1 pixel of its x
                    // are the bar's background and its fill. If no such text is drawn, at is -1
                    // and the filter keeps nothing.
                    var bar = drawn.Skip(at + 1).Where(d => at >= 0 && d.Kind == "texture" && Math.Abs(d.Rect.x - drawn[at].Rect.x) < 1f).Take(2).ToList();
                    // Fill width over background width is the fraction drawn: a background 100
                    // wide and a fill 80 wide give 0.8, to match health 80 of 100; if the bar
                    // isn't found the result is -1.
                    return bar.Count == 2 ? bar[1].Rect.width / bar[0].Rect.width : -1f;
                }
                Assert.True(_b.RunUntil(() => hilde.GetHealth() < hilde.GetMaxHealth() - 5f && Math.Abs(Filled() - hilde.GetHealth() / hilde.GetMaxHealth()) < 0.01f, 10), Filled() + " " + hilde.GetHealth());
            }
            finally { End(c, dir); SocialClient.Send(SOp.Leave); _b.App.Wait(1.2f); }
        }

        [Fact]
        public void AGuildWarForcesPvpOnOnBothHostsAndTheOtherPlayerWearsTheBadge()
        {
            Player me = Ready();
            var cli = new List<string>();
            string dir = null;
            Process c = null;
            int mark = _b.Mark;
            GuildSummary theirs() => GuildClient.Summaries.Values.FirstOrDefault(x => x.Tag == "WB");
            // A guild is only founded here, and left again in finally, when the local player has
            // none.
            bool founded = GuildClient.Mine == null;
            try
            {
                if (founded)
                {
                    // Coins are added as two stacks of 500 to pay the founding cost.
                    me.GetInventory().AddItem("Coins", 500, 1, 0, 0, ""); me.GetInventory().AddItem("Coins", 500, 1, 0, 0, "");
                    GuildClient.Create("Test Guild", "TG", 0x3366CC, GuildClient.Rules.EmblemList[0]);
                    Assert.True(_b.RunUntil(() => GuildClient.Mine != null, 10));
                }
                // The other player founds a guild in its window.
                c = Start(cli, out dir, "--connect", "127.0.0.1:" + _b.App.Opt.Port, "--character", "Ulf");
                Assert.True(_b.RunUntil(() => Player.GetAllPlayers().Any(p => p.GetPlayerName() == "Ulf"), 60), string.Join("\n", cli));
                Player ulf = Player.GetAllPlayers().First(p => p.GetPlayerName() == "Ulf");
                me.TeleportTo(ulf.transform.position + new Vector3(0f, 0f, -5f), Quaternion.identity, false);
                // The other player founds a guild called "WB" through its guild window, by
                // clicking at fixed screen positions.
                Type(c, ":give Coins 2000", ":key press F9", ":wait 1", ":mouse click 320 368", ":type Wolf Band", ":mouse click 100 458", ":type WB", ":click Found guild", ":wait 1", ":key press Escape");
                Assert.True(_b.RunUntil(() => theirs() != null, 30), string.Join("\n", cli));
                _b.App.Frames(2);
                // No PvP badge is drawn before the war.
                Assert.False(Drawn("PvP"));

                GuildClient.Send(Op.Diplomacy, w => { w.Write(theirs().Id); w.Write((int)DiploAction.DeclareWar); });
                // Declaring war must switch PvP on for both players, on the host and on the
                // client.
                Assert.True(_b.RunUntil(() => me.IsPVPEnabled() && ulf.IsPVPEnabled(), 20));
                Assert.Contains("[center] Your guild is at war: PvP is on", _b.Since(mark));
                Assert.True(_b.RunUntil(() => Count(cli, "[center] Your guild is at war: PvP is on") == 1, 10));
                // Trying to switch PvP off while at war leaves it on and shows the "stays on"
                // message.
                UI.Pvp.Toggle(me);                                  // the shell header's switch
                Assert.True(me.IsPVPEnabled());
                Assert.Contains("[center] Your guild is at war: PvP stays on", _b.Since(mark));

                // Peace (their guild disbanded): mine goes off, the other player's stays on and wears the badge.
                _b.App.Line("/guildadmin disband WB");
                Assert.True(_b.RunUntil(() => theirs() == null, 10));
                me.SetPVP(false);
                _b.App.Frames(2);
                Assert.Single(EngineHost.LastRepaint, d => d.Text == "PvP");
            }
            finally
            {
                End(c, dir);
                if (theirs() != null) _b.App.Line("/guildadmin disband WB");
                me.SetPVP(false);
                if (founded && GuildClient.Mine != null)
                {
                    // The guild this test founded goes again, with no rejoin cooldown (as the guild tests leave).
                    var cd = Traverse.Create(typeof(GuildConfig)).Field("rejoinCooldown").GetValue<BepInEx.Configuration.ConfigEntry<int>>();
                    int old = cd.Value;
                    cd.Value = 0; GuildServer.Instance.ReloadRules();
                    GuildClient.Send(Op.Leave);
                    _b.RunUntil(() => GuildClient.Mine == null, 10);
                    cd.Value = old; GuildServer.Instance.ReloadRules();
                }
                _b.App.Wait(1.2f);
            }
        }

        [Fact]
        public void PvpSwitchIsRefusedInCombat()
        {
            Player me = Ready();
            int mark = _b.Mark;
            try
            {
                _b.App.Frames(1);
                Assert.False(Drawn("PvP"));
                // Outside combat the switch turns PvP on and the badge is drawn.
                UI.Pvp.Toggle(me);
                Assert.True(me.IsPVPEnabled());
                Assert.Contains(_b.Since(mark), l => l.StartsWith("[center] PvP on"));
                _b.App.Frames(2);
                Assert.True(Drawn("PvP"));
                // With the combat timer at 1 the player counts as in combat, so the switch is
                // refused and PvP stays on.
                Traverse.Create(me).Field("m_lastCombatTimer").SetValue(1f);
                UI.Pvp.Toggle(me);
                Assert.True(me.IsPVPEnabled());
                Assert.Contains(_b.Since(mark), l => l == "[center] You can't switch PvP during combat");
                // With the timer at 999 combat is long past, and the switch turns PvP off.
                Traverse.Create(me).Field("m_lastCombatTimer").SetValue(999f);
                UI.Pvp.Toggle(me);
                Assert.False(me.IsPVPEnabled());
            }
            finally { me.SetPVP(false); }
        }

        [Fact]
        public void APartyHoldsFourWithPendingInvitesAndInvitesExpire()
        {
            Player me = Ready();
            var others = new[] { "Ana", "Ben", "Cid", "Dag" }.Select(n => new Remote(n, me.transform.position)).ToList();
            try
            {
                _b.App.Wait(1.2f);
                // Pending invites count toward the size limit: the host and three invitees fill
                // the party, so the fourth invite is refused and the fourth player gets no
                // message.
                foreach (var o in others) { SocialClient.Send(SOp.Invite, w => w.Write(o.Pid)); _b.App.Frames(1); }
                Assert.True(Drawn("A party holds 4 players."));
                Assert.Empty(others[3].Msgs());
                // After 121 seconds the pending invites have expired, so accepting one is refused.
                _b.App.Wait(121f);
                others[0].Op(SOp.AcceptInvite, w => w.Write(SocialServer.Instance.PartyIdOf(me.GetPlayerID())));
                _b.App.Frames(2);
                Assert.Contains("That invite has expired.", others[0].Msgs());
            }
            finally { foreach (var o in others) o.Leave(); SocialClient.Send(SOp.Leave); _b.App.Wait(1.2f); }
        }
    }
}
