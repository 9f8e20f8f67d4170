using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using BepInEx.Logging;
using Host;
using Xunit;

namespace GalbeBex.Tests
{
    /// <summary>Boots the plug-in once, the way the host does, and keeps every log and host line.</summary>
    public sealed class Booted : ILogListener
    {
        public readonly HostApp App;
        public readonly List<string> Lines = new List<string>();

        public Booted()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ravenview-tests-" + Guid.NewGuid().ToString("N"));
            // A free port, so that test runs side by side don't meet.
            App = new HostApp(new Options { Dir = dir, Realtime = false, Port = FreePort() });
            App.Out = s => { lock (Lines) Lines.Add(s); };
            App.ConsoleLog = false;
            Logger.Listeners.Add(this);
            App.LoadPlugins(HostApp.PluginAssemblies(App.Opt));
            App.StartScene();
            App.Frames(2);
        }

        /// <summary>Puts the test in a quiet world as listen host with a spawned local player (once; later calls keep it).</summary>
        public Player InWorld()
        {
            if (ZNet.instance == null || Player.m_localPlayer == null)
            {
                App.StartServerWorld("Testworld", "Tester");
                for (int i = 0; i < 600 && Player.m_localPlayer == null; i++) App.Frames(1);
                App.Frames(5);
            }
            // Tests play in a quiet world: no natural spawns or random raids turn up beside what a test spawns itself.
            foreach (SpawnSystem s in UnityEngine.Object.FindObjectsOfType<SpawnSystem>()) s.m_spawners.Clear();
            if (RandEventSystem.instance != null) RandEventSystem.instance.m_eventChance = 0f;
            return Player.m_localPlayer;
        }

        /// <summary>Runs this host's frames at about real pace until COND holds, at most SECONDS; whether it holds.</summary>
        public bool RunUntil(Func<bool> cond, double seconds)
        {
            var clock = Stopwatch.StartNew();
            while (!cond() && clock.Elapsed.TotalSeconds < seconds) { App.Frames(1); System.Threading.Thread.Sleep(15); }
            return cond();
        }

        /// <summary>Starts a second host process that joins this test server as CHARACTER and runs SCRIPT's lines;
        /// its output lines go into OUTPUT, its data folder is DIR.</summary>
        public Process StartClient(string character, string script, List<string> output, out string dir)
        {
            dir = Path.Combine(Path.GetTempPath(), "ravenview-client-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "client.txt");
            File.WriteAllText(file, script);
            Process proc = StartHost(dir, output, "--connect", "127.0.0.1:" + App.Opt.Port, "--character", character, "--script", file);
            proc.StandardInput.Close();
            return proc;
        }

        /// <summary>Starts another host process with ARGS and data folder DIR; its output lines go into OUTPUT, its standard input stays open.</summary>
        public static Process StartHost(string dir, List<string> output, params string[] args)
        {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = true, UseShellExecute = false };
            psi.ArgumentList.Add(typeof(HostApp).Assembly.Location);
            psi.ArgumentList.Add("--dir");
            psi.ArgumentList.Add(dir);
            foreach (string arg in args) psi.ArgumentList.Add(arg);
            psi.Environment["DOTNET_JitNoInline"] = "1";
            Process proc = Process.Start(psi);
            proc.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
            proc.BeginOutputReadLine();
            return proc;
        }

        /// <summary>Runs another host process with ARGS to its end (input closed, killed after TIMEOUT ms); its output lines.</summary>
        public static List<string> RunHost(string dir, int timeout, params string[] args)
        {
            var output = new List<string>();
            using (Process proc = StartHost(dir, output, args))
            {
                proc.StandardInput.Close();
                if (!proc.WaitForExit(timeout)) proc.Kill(true);
                proc.WaitForExit();
            }
            lock (output) return new List<string>(output);
        }

        /// <summary>A loopback port nobody listens on now.</summary>
        public static int FreePort()
        {
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void LogEvent(object sender, LogEventArgs e) { lock (Lines) Lines.Add("[" + e.Level + ":" + e.Source.SourceName + "] " + e.Data); }
        public void Dispose() { }

        public string[] Since(int mark) { lock (Lines) return Lines.GetRange(mark, Lines.Count - mark).ToArray(); }
        public int Mark { get { lock (Lines) return Lines.Count; } }
    }

    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<Booted> { }
}
