// Stands in for the Epic Loot mod's plug-in class (BepInEx GUID randyknapp.mods.epicloot).
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using EpicLoot.Adventure;
using UnityEngine;

namespace EpicLoot
{
    [BepInPlugin(PluginId, DisplayName, Version)]
    public partial class EpicLoot : BaseUnityPlugin
    {
        public const string PluginId = "randyknapp.mods.epicloot";
        public const string DisplayName = "Epic Loot";
        public const string Version = "0.10.7";

        public static ManualLogSource Log;
        public static ConfigEntry<int> MerchantRefreshMinutes;
        public static ConfigEntry<int> GambleCost;
        public static ConfigEntry<KeyCode> CloseQuickConfigKey;

        /// <summary>
        /// Only three settings are bound here. The real plug-in binds many more and also loads its
        /// item, effect and loot-table data from its JSON configuration files.
        /// </summary>
        void Awake()
        {
            Log = Logger;
            MerchantRefreshMinutes = Config.Bind("Merchant", "RefreshMinutes", 30,
                new ConfigDescription("Minutes between restocks of the merchant's stash, gambles and bounties.", new AcceptableValueRange<int>(1, 1440)));
            GambleCost = Config.Bind("Merchant", "GambleCost", 100,
                new ConfigDescription("Coins a gamble costs (a guaranteed rarity costs three times as much).", new AcceptableValueRange<int>(1, 10000)));
            CloseQuickConfigKey = Config.Bind("Quick Config", "CloseKey", KeyCode.Escape, "Key that closes the quick configuration tool.");
            gameObject.AddComponent<QuickConfig.QuickConfigureTool>();
            GameHooks.Apply(new HarmonyLib.Harmony(PluginId));
            Log.LogInfo("Epic Loot " + Version + " loaded.");
        }

        void Start()
        {
            // Offer the quick configuration tool in Mod Quick Config's list, when that mod is there.
            var launcher = GameObject.Find("ModQuickConfigLauncher");
            var broker = launcher != null ? launcher.GetComponent("QuickConfigBroker") : null;
            var register = broker != null ? broker.GetType().GetMethod("Register", new[] { typeof(string), typeof(Action) }) : null;
            if (register != null)
            {
                register.Invoke(broker, new object[] { DisplayName, new Action(QuickConfig.QuickConfigureTool.Open) });
                Log.LogInfo("Registered with Mod Quick Config.");
            }
        }

        void Update()
        {
            AdventureDataManager.Bounties.Tick();
        }
    }
}

namespace EpicLoot.QuickConfig
{
    /// <summary>Epic Loot's quick configuration tool: open until closed with its key.</summary>
    public partial class QuickConfigureTool : MonoBehaviour
    {
        public static bool IsOpen { get; private set; }

        public static void Open()
        {
            if (IsOpen) return;
            IsOpen = true;
            EpicLoot.Log.LogInfo("Quick configuration tool opened.");
        }

        public static void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;
            EpicLoot.Log.LogInfo("Quick configuration tool closed.");
        }

        void Update()
        {
            if (IsOpen && Input.GetKeyDown(EpicLoot.CloseQuickConfigKey.Value)) Close();
        }
    }
}
