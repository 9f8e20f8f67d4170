using System;
using System.IO;
using BepInEx.Configuration;

namespace GalbeBex.Guilds
{
    // Applies edits made to the config file at runtime, without a restart.
    // The watcher only flags the change; the game loop applies it, so the
    // rules are only ever read and written from one thread.
    public static class ConfigReload
    {
        private static ConfigFile _config;
        private static FileSystemWatcher _watcher;
        /// <summary>
        /// Set on the watcher's thread and read by the game loop, hence volatile.
        /// </summary>
        private static volatile bool _pending;
        private static DateTime _lastApply;

        public static bool Pending
        {
            get { return _pending; }
        }

        public static void Watch(ConfigFile config)
        {
            _config = config;
            try
            {
                string path = config.ConfigFilePath;
                _watcher = new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path));
                _watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size;
                // One save can raise several Changed events. They only set the flag, and Apply
                // throttles the result.
                _watcher.Changed += (s, e) => _pending = true;
                _watcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Config file watcher unavailable: " + ex.Message);
            }
        }

        public static void Apply()
        {
            // Within a second of the last reload the flag stays set, so repeated triggers from a
            // single save produce one reload, and a later change is applied once that second is up.
            if (_config == null || (DateTime.UtcNow - _lastApply).TotalSeconds < 1)
            {
                return;
            }

            _pending = false;
            _lastApply = DateTime.UtcNow;
            try
            {
                _config.Reload();
                // Rules are only re-derived where a GuildServer instance exists.
                if (GuildServer.Instance != null)
                {
                    GuildServer.Instance.ReloadRules();
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Config reload failed: " + ex.Message);
            }
        }
    }
}
