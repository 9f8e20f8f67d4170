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
            MessageHud.HostOut = (kind, s) => Out((kind == MessageHud.MessageType.Center ? "[center] " : "[topleft] ") + s);
            FejdStartup.HostLoadMainScene = profile => EnterWorld();
            Game.m_onLogout = () => { EngineHost.UnloadScene(); _netGo = null; GuiScenes.CreateStartScene(); };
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
            Game.SetProfile((Opt.Character ?? "Player").ToLowerInvariant());
            if (Opt.Server)
            {
                string name = Opt.World ?? "Ravenview";
                ZNet.SetServer(true, true, false, name, "", World.GetCreateWorld(name));
            }
            else
            {
                string[] hp = Opt.Connect.Split(':');
                ZNet.SetServer(false, false, false, "", "", null);
                ZNet.SetServerHost(hp[0], hp.Length > 1 ? int.Parse(hp[1]) : Opt.Port);
            }
            EnterWorld();
        }

        /// <summary>The world scene: object database, network, scene objects, the game's screens; Game spawns the player once connected.</summary>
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

        /// <summary>World actions (host lines that act in the world); false when the line is none of them.</summary>
        bool WorldLine(string[] a)
        {
            switch (a[0].ToLowerInvariant())
            {
                case "save":
                    if (ZNet.instance == null) { Out("[host] no world"); return true; }
                    ZNet.instance.Save(true);
                    return true;
                case "pause":
                    if (Menu.instance == null) { Out("[host] no pause menu in this scene"); return true; }
                    Menu.instance.Show();
                    Frames(1);
                    return true;
            }
            return false;
        }

        /// <summary>Leaves the game as quitting does: the world closes (and saves) before the process ends.</summary>
        public int Stop()
        {
            if (_netGo != null) { UnityEngine.Object.Destroy(_netGo); Frames(1); }
            return 0;
        }
    }
}
