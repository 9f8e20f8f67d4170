using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Host;
using Xunit;

namespace GalbeBex.Tests
{
    [Collection("host")]
    public class HostWorldTests
    {
        readonly Booted _b;
        public HostWorldTests(Booted b) { _b = b; }

        [Fact]
        public void ASecondHostJoinsOverLoopbackAndItsDirectMessageArrives()
        {
            Player me = _b.InWorld();
            int mark = _b.Mark;
            string dir = Path.Combine(Path.GetTempPath(), "ravenview-client-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string script = Path.Combine(dir, "client.txt");
            File.WriteAllText(script, ":wait 6\n/dm " + me.GetPlayerName() + " hi from the client\n:wait 1\n:quit\n");
            var psi = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, UseShellExecute = false
            };
            foreach (string arg in new[] { typeof(HostApp).Assembly.Location, "--dir", dir, "--connect", "127.0.0.1:" + _b.App.Opt.Port, "--character", "Visitor", "--script", script })
                psi.ArgumentList.Add(arg);
            psi.Environment["DOTNET_JitNoInline"] = "1";
            var client = new List<string>();
            using (Process proc = Process.Start(psi))
            {
                proc.OutputDataReceived += (s, e) => { if (e.Data != null) lock (client) client.Add(e.Data); };
                proc.BeginOutputReadLine();
                proc.StandardInput.Close();
                var clock = Stopwatch.StartNew();
                // The in-test server runs its frames at about real time while the client plays its script.
                while (!proc.HasExited && clock.Elapsed < TimeSpan.FromSeconds(90)) { _b.App.Frames(1); Thread.Sleep(15); }
                if (!proc.HasExited) proc.Kill(true);
                proc.WaitForExit();
            }
            _b.App.Frames(5);
            _b.App.Line(":screen");
            string[] log = _b.Since(mark);
            try { Directory.Delete(dir, true); } catch (IOException) { }

            Assert.Contains(client, l => l.Contains("ZNet: connected to the server"));
            Assert.Contains(client, l => l.Contains("Mod check: same mods as the host."));
            Assert.Contains(log, l => l.Contains("ZNet: peer") && l.Contains("joined from"));
            Assert.Contains(log, l => l.StartsWith("[screen]") && l.Contains("[From Visitor] hi from the client"));
        }
    }
}
