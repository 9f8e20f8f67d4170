// Stands in for BepInEx.Configuration.ConfigFile: settings bound to a real .cfg file that is saved and re-read.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public partial class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        static ManualLogSource _log;
        static ManualLogSource Log { get { return _log ?? (_log = Logger.CreateLogSource("BepInEx")); } }

        readonly object _ioLock = new object();
        readonly BepInPlugin _ownerMetadata;
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        bool _quiet;   // set while reading the file or applying a read value, so that no save happens then

        /// <summary>Values read from the file for keys nobody has bound yet; kept and written back on save.</summary>
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler ConfigReloaded;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            _ownerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        // ---- entries ----

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { lock (_ioLock) return _entries[key]; }
        }

        public ConfigEntryBase this[string section, string key]
        {
            get { return this[new ConfigDefinition(section, key)]; }
        }

        public ICollection<ConfigDefinition> Keys
        {
            get { lock (_ioLock) return _entries.Keys.ToList(); }
        }

        public ICollection<ConfigEntryBase> Values
        {
            get { lock (_ioLock) return _entries.Values.ToList(); }
        }

        public int Count
        {
            get { lock (_ioLock) return _entries.Count; }
        }

        public bool ContainsKey(ConfigDefinition key)
        {
            lock (_ioLock) return _entries.ContainsKey(key);
        }

        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
        {
            lock (_ioLock)
            {
                ConfigEntryBase found;
                entry = _entries.TryGetValue(configDefinition, out found) ? found as ConfigEntry<T> : null;
                return entry != null;
            }
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            return TryGetEntry(new ConfigDefinition(section, key), out entry);
        }

        public bool Remove(ConfigDefinition key)
        {
            lock (_ioLock) return _entries.Remove(key);
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            List<KeyValuePair<ConfigDefinition, ConfigEntryBase>> copy;
            lock (_ioLock) copy = _entries.ToList();
            return copy.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        // ---- binding ----

        /// <summary>
        /// Creates the setting, or returns the one already bound under that section and key. A value
        /// for it read from the file is applied; the file is then saved so the new entry appears in it.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            lock (_ioLock)
            {
                ConfigEntryBase existing;
                if (_entries.TryGetValue(configDefinition, out existing))
                    return (ConfigEntry<T>)existing;

                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                _entries[configDefinition] = entry;

                string stored;
                if (OrphanedEntries.TryGetValue(configDefinition, out stored))
                {
                    OrphanedEntries.Remove(configDefinition);
                    _quiet = true;
                    try { entry.SetSerializedValue(stored); }
                    catch (Exception e) { Log.LogWarning("Config value of " + configDefinition + " (\"" + stored + "\") can't be read, using the default: " + e.Message); }
                    finally { _quiet = false; }
                }

                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description ?? ""));
        }

        // ---- file ----

        /// <summary>Re-reads the file: bound entries take the file's values (raising SettingChanged where they change),
        /// unknown keys are kept as orphans, then ConfigReloaded is raised. Nothing is written.</summary>
        public void Reload()
        {
            lock (_ioLock)
            {
                OrphanedEntries.Clear();
                string section = "";
                bool wasQuiet = _quiet;
                _quiet = true;
                try
                {
                    foreach (var raw in File.ReadAllLines(ConfigFilePath))
                    {
                        string line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        if (line.StartsWith("[") && line.EndsWith("]"))
                        {
                            section = line.Substring(1, line.Length - 2).Trim();
                            continue;
                        }
                        int eq = line.IndexOf('=');
                        if (eq < 0) continue;
                        string key = line.Substring(0, eq).Trim();
                        string value = line.Substring(eq + 1).Trim();
                        ConfigDefinition def;
                        try { def = new ConfigDefinition(section, key); }
                        catch (ArgumentException) { continue; }

                        ConfigEntryBase entry;
                        if (_entries.TryGetValue(def, out entry))
                        {
                            try { entry.SetSerializedValue(value); }
                            catch (Exception e) { Log.LogWarning("Config value of " + def + " (\"" + value + "\") can't be read: " + e.Message); }
                        }
                        else OrphanedEntries[def] = value;
                    }
                }
                finally { _quiet = wasQuiet; }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Writes every section, each entry with its description, type, default and acceptable values.</summary>
        public void Save()
        {
            lock (_ioLock)
            {
                var ms = new MemoryStream();
                using (var w = new StreamWriter(ms, new UTF8Encoding(false)))
                {
                    if (_ownerMetadata != null)
                    {
                        w.WriteLine("## Settings file was created by plugin " + _ownerMetadata.Name + " v" + _ownerMetadata.Version);
                        w.WriteLine("## Plugin GUID: " + _ownerMetadata.GUID);
                        w.WriteLine();
                    }

                    var sections = _entries.Keys.Select(k => k.Section).Concat(OrphanedEntries.Keys.Select(k => k.Section))
                        .Distinct().OrderBy(s => s, StringComparer.Ordinal);
                    foreach (var section in sections)
                    {
                        w.WriteLine("[" + section + "]");
                        foreach (var entry in _entries.Values.Where(e => e.Definition.Section == section))
                        {
                            w.WriteLine();
                            entry.WriteDescription(w);
                            w.WriteLine(entry.Definition.Key + " = " + entry.GetSerializedValue());
                        }
                        foreach (var orphan in OrphanedEntries.Where(o => o.Key.Section == section))
                        {
                            w.WriteLine();
                            w.WriteLine(orphan.Key.Key + " = " + orphan.Value);
                        }
                        w.WriteLine();
                    }
                }
                byte[] bytes = ms.ToArray();
                // An unchanged file is left alone, so that a file watcher only sees real changes.
                if (File.Exists(ConfigFilePath) && File.ReadAllBytes(ConfigFilePath).AsSpan().SequenceEqual(bytes)) return;
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllBytes(ConfigFilePath, bytes);
            }
        }

        /// <summary>Called by an entry whose value changed: raises SettingChanged and saves when SaveOnConfigSet.</summary>
        protected internal void OnSettingChanged(object sender, ConfigEntryBase changedEntryBase)
        {
            if (changedEntryBase == null) throw new ArgumentNullException(nameof(changedEntryBase));
            // BepInEx saves before raising SettingChanged, and it catches and logs each handler's
            // exception; here the event comes first, and a handler's exception reaches the value
            // setter after the save in finally.
            try
            {
                SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntryBase));
            }
            finally
            {
                if (SaveOnConfigSet && !_quiet) Save();
            }
        }
    }
}
