// Stands in for the Mod Quick Config mod: the "ModQuickConfigLauncher" object and its QuickConfigBroker, where mods register their config panels.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace ModQuickConfig
{
    [BepInPlugin(PluginId, DisplayName, Version)]
    public partial class ModQuickConfigPlugin : BaseUnityPlugin
    {
        public const string PluginId = "modquickconfig";
        public const string DisplayName = "Mod Quick Config";
        public const string Version = "1.2.0";

        internal static ManualLogSource Log;

        void Awake()
        {
            Log = Logger;
            var launcher = new GameObject("ModQuickConfigLauncher");
            DontDestroyOnLoad(launcher);
            launcher.AddComponent<QuickConfigBroker>();
            Log.LogInfo("Mod Quick Config ready.");
        }
    }

    /// <summary>Holds the config panels mods registered: a name and the action that opens that mod's panel, in registration order.</summary>
    public partial class QuickConfigBroker : MonoBehaviour
    {
        private Dictionary<string, Action> entries = new Dictionary<string, Action>();
        private List<string> order = new List<string>();

        public static QuickConfigBroker Instance { get; private set; }

        void Awake()
        {
            Instance = this;
        }

        /// <summary>Registers (or replaces) a mod's config panel under its display name.</summary>
        public void Register(string name, Action open)
        {
            if (string.IsNullOrEmpty(name) || open == null) throw new ArgumentException("A config panel needs a name and an action.");
            if (!entries.ContainsKey(name)) order.Add(name);
            entries[name] = open;
            ModQuickConfigPlugin.Log.LogInfo("Config panel registered: " + name + ".");
        }

        public bool Unregister(string name)
        {
            order.Remove(name);
            return entries.Remove(name);
        }

        /// <summary>Opens the named mod's panel; false when none is registered under that name.</summary>
        public bool Open(string name)
        {
            Action open;
            if (!entries.TryGetValue(name, out open)) return false;
            open();
            return true;
        }
    }
}
