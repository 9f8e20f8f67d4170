// Stand-in host program (plays BepInEx and the game): command-line options.
using System;
using System.Collections.Generic;
using System.IO;

namespace Host
{
    public class Options
    {
        public string Dir = Path.Combine(Directory.GetCurrentDirectory(), "hostdata");
        public string Script;
        public bool Server;
        public string World;
        public string Character;
        public string Connect;
        /// <summary>The password a --server host asks joining players for ("" = none).</summary>
        public string Password = "";
        /// <summary>The server's port; 0 = a free one, picked when the world starts (the command line's default is the game's 2456).</summary>
        public int Port;
        public List<string> Mods = new List<string>();
        /// <summary>--no-ravenview: the game without the plug-in, as a host that doesn't run it.</summary>
        public bool NoRavenview;
        public bool Realtime = true;

        public static Options Parse(string[] args)
        {
            var o = new Options { Port = 2456 };
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                string Next() { if (i + 1 >= args.Length) throw new ArgumentException(a + " needs a value"); return args[++i]; }
                switch (a)
                {
                    case "--dir": o.Dir = Path.GetFullPath(Next()); break;
                    case "--script": o.Script = Next(); break;
                    case "--server": o.Server = true; break;
                    case "--world": o.World = Next(); break;
                    case "--character": o.Character = Next(); break;
                    case "--connect": o.Connect = Next(); break;
                    case "--port": o.Port = int.Parse(Next()); break;
                    case "--password": o.Password = Next(); break;
                    case "--mods": o.Mods.AddRange(Next().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)); break;
                    case "--fast": o.Realtime = false; break;
                    case "--no-ravenview": o.NoRavenview = true; break;
                    default: throw new ArgumentException("unknown option " + a);
                }
            }
            return o;
        }
    }
}
