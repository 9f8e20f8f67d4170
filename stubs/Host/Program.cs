// Stand-in host program: loads the plug-in as BepInEx does, then runs the game's frames and the console.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace Host
{
    /// <summary>
    /// Parses options (exit code 2 on bad ones), loads plug-ins and runs two frames, then feeds
    /// script lines, then console lines, to the app, running one frame whenever no line waits,
    /// until quit.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            Options opt;
            try { opt = Options.Parse(args); }
            catch (Exception e) { System.Console.Error.WriteLine(e.Message); return 2; }

            var app = new HostApp(opt);
            app.LoadPlugins(HostApp.PluginAssemblies(opt));
            app.StartScene();
            app.Frames(2);

            if (opt.Script != null)
            {
                foreach (string line in File.ReadLines(opt.Script))
                {
                    System.Console.Out.WriteLine("> " + line);
                    if (!app.Line(line) || UnityEngine.Application.isQuitting) return app.Stop();
                }
                if (System.Console.IsInputRedirected && System.Console.In.Peek() < 0) return app.Stop();
            }

            var lines = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string l;
                while ((l = System.Console.In.ReadLine()) != null) lines.Add(l);
                lines.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();
            while (true)
            {
                if (lines.TryTake(out string line, 0))
                {
                    if (!app.Line(line) || UnityEngine.Application.isQuitting) break;
                }
                else if (lines.IsCompleted) break;
                else { app.Frames(1); if (UnityEngine.Application.isQuitting) break; }
            }
            return app.Stop();
        }
    }
}
