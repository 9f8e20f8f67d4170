// Stands in for BepInEx.Paths: the folders BepInEx lays out under the game folder.
using System.IO;

namespace BepInEx
{
    public static partial class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string CachePath { get; private set; }
        public static string PluginPath { get; private set; }
        public static string BepInExConfigPath { get; private set; }

        static Paths()
        {
            SetRoot(Directory.GetCurrentDirectory());
        }

        /// <summary>Host entry: lays the BepInEx folders out under the data folder given with --dir.</summary>
        public static void SetRoot(string dataDir)
        {
            GameRootPath = Path.GetFullPath(dataDir);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            CachePath = Path.Combine(BepInExRootPath, "cache");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            BepInExConfigPath = Path.Combine(ConfigPath, "BepInEx.cfg");
        }
    }
}
