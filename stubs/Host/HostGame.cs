// Stand-in host program (plays the game): the start scene or a world, chat and console input, world actions.
using System;
using UnityEngine;

namespace Host
{
    public partial class HostApp
    {
        GameObject _netGo;

        /// <summary>The game's first scene: the main menu, or straight into a world with --server / --connect.</summary>
        public void StartScene()
        {
            World.SaveRoot = Opt.Dir;
            Terminal.HostOut = s => Out("[console] " + s);
            Chat.HostOut = s => Out("[chat] " + s);
            MessageHud.HostOut = (kind, s) => { if (kind == MessageHud.MessageType.Center) Out("[center] " + s); };
            WatchTopLeft();
            if (Opt.Port == 0) Opt.Port = FreePort();
            ZNet.m_hostPort = Opt.Port;
            // The start scene stays up over the world scene's loading (it ends itself once the world is in).
            FejdStartup.HostLoadMainScene = profile => { UnityEngine.Object.DontDestroyOnLoad(FejdStartup.instance.gameObject); EnterWorld(); };
            // Leaving a world saves it (the server's part) before the start scene comes back.
            Game.m_onLogout = () =>
            {
                if (ZNet.instance != null) ZNet.instance.Save(true);
                EngineHost.UnloadScene();
                if (FejdStartup.instance != null) UnityEngine.Object.DestroyImmediate(FejdStartup.instance.gameObject);
                _netGo = null;
                GuiScenes.CreateStartScene();
            };
            if (Opt.Server || Opt.Connect != null) StartWorld();
            else GuiScenes.CreateStartScene();
        }

        /// <summary>Straight into a world as listen host, as --server --world W --character C does.</summary>
        public void StartServerWorld(string world, string character)
        {
            Opt.Server = true; Opt.World = world; Opt.Character = character;
            StartWorld();
        }

        /// <summary>--server: listen host of world --world; --connect HOST:PORT: a client of that host.</summary>
        void StartWorld()
        {
            ZNet.m_hostPort = Opt.Port;
            // A character not yet in the data folder is created under its name, as the game's character creator does.
            string character = Opt.Character ?? "Player", file = character.ToLowerInvariant();
            if (!PlayerProfile.HaveProfileFile(file))
            {
                var profile = new PlayerProfile(file);
                profile.SetName(character);
                profile.SavePlayerToDisk();
            }
            Game.SetProfile(file);
            if (Opt.Server)
            {
                string name = Opt.World ?? "Ravenview";
                ZNet.SetServer(true, true, false, name, Opt.Password ?? "", World.GetCreateWorld(name));
            }
            else
            {
                string[] hp = Opt.Connect.Split(':');
                ZNet.SetServer(false, false, false, "", "", null);
                ZNet.SetServerHost(hp[0], hp.Length > 1 ? int.Parse(hp[1]) : Opt.Port);
            }
            EnterWorld();
        }

        /// <summary>The world scene: object database, network, scene objects, the game's screens, natural spawns and raids; Game spawns the player once connected.</summary>
        void EnterWorld()
        {
            EngineHost.UnloadScene();
            new GameObject("ObjectDB").AddComponent<ObjectDB>();
            _netGo = new GameObject("_ZNet");
            _netGo.AddComponent<ZNet>();
            var zs = new GameObject("_ZNetScene");
            zs.SetActive(false);
            zs.AddComponent<ZNetScene>().m_prefabs.AddRange(Catalogue.GetNetPrefabs());
            zs.SetActive(true);
            GuiScenes.CreateGameGui();
            var world = new GameObject("_World");
            world.AddComponent<ZoneSystem>();
            world.AddComponent<EnvMan>();
            world.AddComponent<SpawnSystem>().m_spawners.AddRange(Catalogue.GetSpawners());
            world.AddComponent<RandEventSystem>().m_events.AddRange(Catalogue.GetEvents());
            world.AddComponent<Game>();
        }

        void TypeIntoChat(string line)
        {
            if (Chat.instance == null) { Out("[host] there is no chat in this scene"); return; }
            Chat.instance.SubmitInput(line);
        }

        void TypeIntoConsole(string line)
        {
            GuiScenes.EnsureConsole().HostTypeLine(line);
        }

        /// <summary>Leaves the game as quitting does: the world closes (and saves) before the process ends.</summary>
        public int Stop()
        {
            EngineHost.Quit();
            if (ZNet.instance != null) ZNet.instance.Save(true);
            if (_netGo != null) { UnityEngine.Object.Destroy(_netGo); Frames(1); }
            return 0;
        }

        static HostApp s_watching;
        static bool s_watchPatched;

        /// <summary>Prints every top-left message as it is shown, also those the mod's HUD takes into its own feed (its prefix skips the game's method).</summary>
        void WatchTopLeft()
        {
            s_watching = this;
            if (s_watchPatched) return;
            s_watchPatched = true;
            new HarmonyLib.Harmony("host.messages").Patch(typeof(MessageHud).GetMethod(nameof(MessageHud.ShowMessage)),
                prefix: new HarmonyLib.HarmonyMethod(typeof(HostApp).GetMethod(nameof(TopLeftShown), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)) { priority = HarmonyLib.Priority.First });
        }

        static void TopLeftShown(MessageHud.MessageType type, string text, int amount, bool hideAmount, bool localize)
        {
            if (type != MessageHud.MessageType.TopLeft || string.IsNullOrEmpty(text) || s_watching == null) return;
            if (localize && Localization.instance != null) text = Localization.instance.Localize(text);
            s_watching.Out("[topleft] " + (amount > 1 && !hideAmount ? text + " x" + amount : text));
        }

        /// <summary>A TCP port nobody listens on now, for a server started without a port.</summary>
        static int FreePort()
        {
            var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            l.Start();
            int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
