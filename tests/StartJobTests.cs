/*
 * Tests of the plugin's startup, connection and bandwidth patches on the shared host: the intro
 * cinematic, the dev console, the arrival shout, the player cap, the lobby size and send rate, and
 * the ZDO send queue and send loop. Each test reads its config entry through Cfg, sets it, checks
 * what the patched game code does, and puts it back in finally. QueueSocket stands in for a
 * transport whose send queue size the test chooses and whose sends it counts.
 */
using System.Collections;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace GalbeBex.Tests
{
    /// <summary>A transport socket whose send queue holds what the test says; counts the packages sent.</summary>
    sealed class QueueSocket : ISocket
    {
        /// <summary>
        /// Queued is what GetSendQueueSize returns; Sent is raised by one on every Send.
        /// </summary>
        public int Queued, Sent;
        public bool IsConnected() => true;
        public void Send(ZPackage pkg) { Sent++; }
        public ZPackage Recv() => null;
        public int GetSendQueueSize() => Queued;
        public string GetHostName() => "test";
        public void Dispose() { }
    }

    [Collection("host")]
    public class StartJobTests
    {
        readonly Booted _b;
        public StartJobTests(Booted b) { _b = b; }

        /// <summary>
        /// Finds the one loaded Plugin and casts its config entry for SECTION and KEY to the entry
        /// type.
        /// </summary>
        internal static ConfigEntry<T> Cfg<T>(Booted b, string section, string key)
            => (ConfigEntry<T>)b.App.Plugins.Single(p => p is Plugin).Config[new ConfigDefinition(section, key)];

        [Fact]
        public void SkipIntroRunsTheModsCoroutineAndOffPlaysTheIntro()
        {
            var skip = Cfg<bool>(_b, "0. Client", "SkipIntroCinematic");
            FejdStartup f = FejdStartup.instance;
            // When no start screen exists, one is made for the test and destroyed in finally;
            // otherwise only the menu's active state is put back.
            bool own = f == null;
            if (own) f = new GameObject("IntroTest").AddComponent<FejdStartup>();
            var menu = Traverse.Create(f).Field("m_mainMenu").GetValue<GameObject>();
            bool wasActive = menu.activeSelf;
            try
            {
                menu.SetActive(false);
                // With the skip on, the coroutine ends at once and the main menu is shown.
                var e = Traverse.Create(f).Method("TryPlayIntroCinematic").GetValue<IEnumerator>();
                Assert.False(e.MoveNext());
                Assert.True(menu.activeSelf);
                menu.SetActive(false);
                skip.Value = false;
                e = Traverse.Create(f).Method("TryPlayIntroCinematic").GetValue<IEnumerator>();
                // With the skip off, the coroutine first yields a WaitForSeconds and the menu
                // stays hidden.
                Assert.True(e.MoveNext());
                Assert.IsType<WaitForSeconds>(e.Current);
                Assert.False(menu.activeSelf);
            }
            finally
            {
                // The skip is set back to true, the value the first step of the test relies on.
                skip.Value = true;
                if (own) Object.DestroyImmediate(f.gameObject);
                else menu.SetActive(wasActive);
            }
        }

        [Fact]
        public void DevConsoleOnEnablesTypedCommandsOffKeepsItClosed()
        {
            var dev = Cfg<bool>(_b, "0. Client", "EnableDevConsole");
            Console console = GuiScenes.EnsureConsole();
            var enabled = Traverse.Create(typeof(Console)).Field("m_consoleEnabled");
            bool was = enabled.GetValue<bool>();
            try
            {
                // The console is switched off and Awake is run again, so the console reads the
                // setting anew.
                enabled.SetValue(false);
                Traverse.Create(console).Method("Awake").GetValue();
                int mark = _b.Mark;
                _b.App.Line("help");
                Assert.Contains(_b.Since(mark), l => l.Contains("the F5 console is off"));
                // With the setting on, a second Awake enables the console and typed commands run.
                dev.Value = true;
                Traverse.Create(console).Method("Awake").GetValue();
                mark = _b.Mark;
                _b.App.Line("help");
                Assert.Contains(_b.Since(mark), l => l.Contains("help - Shows the commands"));
            }
            finally { dev.Value = false; console.SetVisible(false); enabled.SetValue(was); }
        }

        [Fact]
        public void ArrivalShoutIsMutedUnlessAnnounceArrival()
        {
            // Mark 0 means the whole log since boot, so no arrival shout may have been sent while
            // joining.
            int boot = 0;
            _b.InWorld();
            Assert.DoesNotContain(_b.Since(boot), l => l.Contains("I HAVE ARRIVED!"));
            var announce = Cfg<bool>(_b, "0. Client", "AnnounceArrival");
            string text = Localization.instance.Localize("$text_player_arrived");
            try
            {
                int mark = _b.Mark;
                Chat.instance.SendText(Talker.Type.Shout, text);
                // With the setting off the shout is muted; the mark isn't moved, so the next check
                // covers both sends, and only the second one can match.
                Assert.DoesNotContain(_b.Since(mark), l => l.Contains("I HAVE ARRIVED!"));
                announce.Value = true;
                Chat.instance.SendText(Talker.Type.Shout, text);
                Assert.Contains(_b.Since(mark), l => l.Contains("I HAVE ARRIVED!"));
            }
            finally { announce.Value = false; }
        }

        [Fact]
        public void PeerOverTheCapIsRefusedWithErrorFull()
        {
            _b.InWorld();
            var max = Cfg<int>(_b, "1. Players", "MaxPlayers");
            Assert.Contains(_b.Since(0), l => l.Contains("Patched ZNet.RPC_PeerInfo player cap (1 site(s))."));
            try
            {
                // The cap is set equal to the players already in the world, so one more peer is
                // refused with ErrorFull.
                max.Value = ZNet.instance.GetNrOfPlayers();
                Assert.Equal(ZNet.ConnectionStatus.ErrorFull, Join());
                max.Value = 100;
                Assert.Equal(ZNet.ConnectionStatus.Connected, Join());
            }
            finally { max.Value = 100; }
        }

        /// <summary>A second machine's handshake over TCP to the listen host; what the server answers.</summary>
        ZNet.ConnectionStatus Join()
        {
            // Join makes a raw TCP connection to the host and answers as a new client would; the
            // Error and PeerInfo handlers record the server's reply.
            var socket = ZTcpSocket.Connect("127.0.0.1", ZNet.m_hostPort);
            Assert.NotNull(socket);
            var rpc = new ZRpc(socket);
            var answer = ZNet.ConnectionStatus.Connecting;
            rpc.Register<int>("Error", (r, status) => answer = (ZNet.ConnectionStatus)status);
            rpc.Register<ZPackage>("PeerInfo", (r, p) => answer = ZNet.ConnectionStatus.Connected);
            var pkg = new ZPackage();
            // The peer info holds a random positive uid, the net version, a position, a name, a
            // platform, an id and an empty final string.
            pkg.Write(System.Random.Shared.NextInt64(1, long.MaxValue));
            pkg.Write(ZNet.c_netVersion);
            pkg.Write(Vector3.zero);
            pkg.Write("Second");
            pkg.Write("Steam");
            pkg.Write("7656");
            pkg.Write("");
            rpc.Invoke("PeerInfo", pkg);
            // The rpc is pumped for up to 300 frames, sleeping 2 ms between them, until a reply
            // arrives; it stays Connecting if none does.
            for (int i = 0; i < 300 && answer == ZNet.ConnectionStatus.Connecting; i++)
            {
                _b.App.Frames(1);
                rpc.Update(Host.HostApp.FrameTime);
                if (answer == ZNet.ConnectionStatus.Connecting) System.Threading.Thread.Sleep(2);
            }
            socket.Dispose();
            _b.App.Frames(2);
            return answer;
        }

        [Fact]
        public void SteamLobbyAndSendRateUseTheSettings()
        {
            ZSteamMatchmaking.Initialize();
            ZSteamMatchmaking.instance.RegisterServer("S", false, true, "W");
            // The lobby is registered with 100 members and the send rate set to 1048576, which is
            // 1024 × 1024.
            Assert.Equal(100, Steamworks.SteamMatchmaking.LastLobbyMaxMembers);
            ZSteamSocket.RegisterGlobalCallbacks();
            Assert.Equal(1048576, Steamworks.SteamNetworkingUtils.GlobalConfig[Steamworks.ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMax]);
            Assert.Contains(_b.Since(0), l => l.Contains("Patched ZSteamMatchmaking.RegisterServer lobby size (1 site(s))."));
            Assert.Contains(_b.Since(0), l => l.Contains("Patched ZSteamSocket send rate (1 site(s))."));
        }

        [Fact]
        public void ZdoQueueLimitGatesSendZDOs()
        {
            _b.InWorld();
            var limit = Cfg<int>(_b, "2. Bandwidth", "ZdoSendQueueLimitBytes");
            // 20000 queued bytes are under the default limit of 32768, so SendZDOs runs; with the
            // limit at 10240 the same queue is over it and the send is refused.
            var socket = new QueueSocket { Queued = 20000 };
            var peer = new ZDOPeer { m_peer = new ZNetPeer(socket, false) };
            try
            {
                Assert.True(Traverse.Create(ZDOMan.instance).Method("SendZDOs", peer, false).GetValue<bool>());
                // The peer's ZDO list is cleared between the two calls.
                peer.m_zdos.Clear();
                limit.Value = 10240;
                Assert.False(Traverse.Create(ZDOMan.instance).Method("SendZDOs", peer, false).GetValue<bool>());
            }
            finally { limit.Value = 32768; }
        }

        [Fact]
        public void SendLoopRewriteServesEveryPeerWithinTheInterval()
        {
            _b.InWorld();
            var peers = Traverse.Create(ZDOMan.instance).Field("m_peers").GetValue<System.Collections.Generic.List<ZDOPeer>>();
            // Four peers with counting sockets are added next to the real ones.
            var added = Enumerable.Range(0, 4).Select(i => new ZDOPeer { m_peer = new ZNetPeer(new QueueSocket(), false) }).ToList();
            peers.AddRange(added);
            try
            {
                var send = Traverse.Create(ZDOMan.instance).Method("SendZDOToPeers2", 0.05f);
                // The loop is called twice with an interval of 0.05; each added peer must be sent
                // to exactly once, not skipped and not served twice.
                send.GetValue();
                send.GetValue();
                Assert.All(added, p => Assert.Equal(1, ((QueueSocket)p.m_peer.m_socket).Sent));
            }
            finally { peers.RemoveAll(added.Contains); }
        }
    }
}
