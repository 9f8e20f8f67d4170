/*
 * Joins a second host process as the client Visitor. Its script direct-messages the local player
 * and quits while this host runs frames. Both outputs must then show the connection, matching mods
 * and the delivered message.
 */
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
        /// <summary>
        /// xUnit hands every test in the "host" collection the same Booted and runs those tests one
        /// at a time.
        /// </summary>
        public HostWorldTests(Booted b) { _b = b; }

        [Fact]
        public void ASecondHostJoinsOverLoopbackAndItsDirectMessageArrives()
        {
            Player me = _b.InWorld();
            int mark = _b.Mark;
            var client = new List<string>();
            string dir;
            // dir is the client's own data folder, deleted once the process has ended.
            using (Process proc = _b.StartClient("Visitor", ":wait 6\n/dm " + me.GetPlayerName() + " hi from the client\n:wait 1\n:quit\n", client, out dir))
            {
                // The in-test server runs its frames at about real time while the client plays its script.
                _b.RunUntil(() => proc.HasExited, 90);
                // The client is killed if it is still running at the 90 bound. WaitForExit then
                // makes sure it has ended before its folder is deleted.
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
