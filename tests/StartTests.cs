/*
 * Checks one boot of the plugin host, shared through the "host" collection: the full log must
 * report patch groups applied and no failure, the plugin's game object must carry four runtime
 * components, and the written config must hold four sections.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace GalbeBex.Tests
{
    [Collection("host")]
    public class StartTests
    {
        readonly Booted _b;
        public StartTests(Booted b) { _b = b; }

        [Fact]
        public void LoadAppliesEveryPatchGroupAndWritesTheConfig()
        {
            // Reading from index 0 includes the startup lines written before this test ran.
            string[] log = _b.Since(0);
            Assert.Contains(log, l => l.Contains("Guilds: ") && l.Contains("patch group(s) applied."));
            Assert.Contains(log, l => l.Contains("Combat: ") && l.Contains("patch group(s) applied."));
            Assert.Contains(log, l => l.EndsWith("Ravenview 1.5.1 loaded."));
            Assert.DoesNotContain(log, l => l.Contains("FAILED") || l.Contains(" failed: "));
            // Single throws unless exactly one loaded plugin is a Plugin.
            var go = _b.App.Plugins.Single(p => p is Plugin).gameObject;
            Assert.NotNull(go.GetComponent<Guilds.GuildRuntime>());
            Assert.NotNull(go.GetComponent<UI.ProgressionRuntime>());
            Assert.NotNull(go.GetComponent<Social.SocialRuntime>());
            Assert.NotNull(go.GetComponent<Combat.CombatRuntime>());
            string cfg = File.ReadAllText(Path.Combine(_b.App.Opt.Dir, "BepInEx", "config", "com.galbebex.cfg"));
            foreach (string section in new[] { "[0. Client]", "[1. Players]", "[Combat - Core]", "[Combat - PvP]" })
                Assert.Contains(section, cfg);
        }
    }
}
