/*
 * Boots the mod at plugin load: it binds configuration, applies Harmony patch classes in groups,
 * and attaches runtime components to the plugin's GameObject. Scaling and tweak patches are
 * applied first. The guild, UI, compatibility, social and combat groups follow, each found by
 * reflection as types carrying a class-level HarmonyPatch attribute in one namespace. Each group's
 * Bind runs before its patches, so patch code can read config values. Every patch class is applied
 * in its own try/catch, so one failure is only logged and the other patches still load.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;

namespace GalbeBex
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.galbebex";
        public const string Name = "Ravenview";
        public const string Version = "1.5.1";

        public static BepInEx.Logging.ManualLogSource Log;
        Harmony _harmony;

        void Awake()
        {
            // Assigned first because ScalePlugin, Tweaks and the patch classes all log through
            // Plugin.Log, which is null until this line.
            Log = Logger;
            // Added to BepInEx's global listener list before any patching, so it receives every
            // log event raised from here on, including the patch errors below.
            BepInEx.Logging.Logger.Listeners.Add(new Guilds.ErrorCounter());
            // One Harmony instance, keyed by Guid, is shared by ScalePlugin and every patch group
            // below.
            _harmony = new Harmony(Guid);
            ScalePlugin.Init(Config, _harmony);
            Tweaks.Bind(Config);
            // Tweaks is a single class holding several patches; if it throws, the error is logged
            // and loading continues.
            try { _harmony.CreateClassProcessor(typeof(Tweaks)).Patch(); } catch (Exception e) { Log.LogError("Tweaks failed: " + e); }

            // --- Guild system -------------------------------------------------
            Guilds.GuildConfig.Bind(Config);
            UI.UiConfig.Bind(Config);
            UI.PadDebug.Bind(Config);
            // Read only after Bind above. When it is false, no guild patch types are applied and
            // no config reload watcher is started.
            if (Guilds.GuildConfig.Enabled)
            {
                int applied = 0, broken = 0;
                // The namespace must match exactly, so types in deeper namespaces are skipped.
                // GetCustomAttributes with inherit false sees only attributes declared on the
                // class itself, so classes that put HarmonyPatch only on their methods are not
                // picked up.
                foreach (var t in typeof(Plugin).Assembly.GetTypes()
                            .Where(t => t.Namespace == "GalbeBex.Guilds"
                                     && t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0))
                {
                    // applied and broken count whole patch classes, not individual patched
                    // methods.
                    try { _harmony.CreateClassProcessor(t).Patch(); applied++; }
                    catch (Exception e) { broken++; Log.LogError("Guild patch " + t.Name + " failed: " + e); }
                }
                // Started only after the guild patches, and only when guilds are enabled.
                Guilds.ConfigReload.Watch(Config);
                Log.LogInfo("Guilds: " + applied + " patch group(s) applied" + (broken > 0 ? ", " + broken + " FAILED" : "") + ".");
            }
            else Log.LogInfo("Guilds are turned off in the config.");
            // GuildRuntime also hosts every other screen's OnGUI, so it runs with guilds off too.
            gameObject.AddComponent<Guilds.GuildRuntime>();

            // Added regardless of any config switch, and before the UI patches are applied.
            gameObject.AddComponent<UI.ProgressionRuntime>();
            foreach (var t in typeof(Plugin).Assembly.GetTypes()
                        .Where(t => t.Namespace == "GalbeBex.UI"
                                 && t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0))
            {
                try { _harmony.CreateClassProcessor(t).Patch(); }
                catch (Exception e) { Log.LogError("UI patch " + t.Name + " failed: " + e); }
            }

            // Compatibility settings are bound before the compatibility patches, which may read
            // them.
            Compat.ModCompat.Bind(Config);
            foreach (var t in typeof(Plugin).Assembly.GetTypes()
                        .Where(t => t.Namespace == "GalbeBex.Compat"
                                 && t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0))
            {
                try { _harmony.CreateClassProcessor(t).Patch(); }
                catch (Exception e) { Log.LogError("Mod compat patch " + t.Name + " failed: " + e); }
            }

            // Bind runs before AddComponent, so the component already sees bound config entries
            // when it starts.
            Social.SocialRuntime.Bind(Config);
            gameObject.AddComponent<Social.SocialRuntime>();
            foreach (var t in typeof(Plugin).Assembly.GetTypes()
                        .Where(t => t.Namespace == "GalbeBex.Social"
                                 && t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0))
            {
                try { _harmony.CreateClassProcessor(t).Patch(); }
                catch (Exception e) { Log.LogError("Social patch " + t.Name + " failed: " + e); }
            }

            Combat.Combat.Bind(Config);
            // When GcoPresent is true, neither the combat patches nor CombatRuntime are installed.
            if (Combat.Combat.GcoPresent)
                Log.LogWarning("Combat: Goo's Combat Overhaul is installed, so Ravenview's combat stays off (both change the same things).");
            else
            {
                int applied = 0, broken = 0;
                foreach (var t in typeof(Plugin).Assembly.GetTypes()
                            .Where(t => t.Namespace == "GalbeBex.Combat"
                                     && t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0))
                {
                    try { _harmony.CreateClassProcessor(t).Patch(); applied++; }
                    catch (Exception e) { broken++; Log.LogError("Combat patch " + t.Name + " failed: " + e); }
                }
                gameObject.AddComponent<Combat.CombatRuntime>();
                Log.LogInfo("Combat: " + applied + " patch group(s) applied" + (broken > 0 ? ", " + broken + " FAILED" : "") + ".");
            }

            // Logged last, after every group has been attempted, even if some patches failed.
            Log.LogInfo(Name + " " + Version + " loaded.");
        }
    }
}
