using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace GalbeBex.Compat
{
    /// <summary>A mod's un-modified rendering of one item.</summary>
    public class ItemLook
    {
        public string Label;
        public string Name;
        public Color Color;
    }

    /// <summary>One tooltip line, already split into a value column and a muted detail.</summary>
    public class ItemLine
    {
        public string Text, Value, Detail;
        public Color? Color;
        public bool Bullet;
        public bool Dim;
    }

    /// <summary>Extra tooltip content a mod contributes (a headed section drawn above its lines).</summary>
    public class ItemSection
    {
        public string Title;
        public readonly List<ItemLine> Lines = new List<ItemLine>();
    }

    /// <summary>
    /// Reads other mods' item data and shapes: UI-side only (rendering, tooltips), so it needs
    /// no host mod and never touches gameplay.
    /// </summary>
    public abstract class ModAdapter
    {
        public string Version { get; internal set; }
        public abstract string Guid { get; }
        public abstract string Name { get; }
        public abstract bool Activate(BaseUnityPlugin plugin);
        public virtual ItemLook Look(ItemDrop.ItemData it) => null;
        public virtual string Tooltip(ItemDrop.ItemData it) => null;
        /// <summary>Tooltip sections the mod owns (augments, on-equip effects…), drawn as
        /// Ravenview headed/dim/bullet lines.</summary>
        public virtual List<ItemSection> Sections(ItemDrop.ItemData it) => null;
        /// <summary>Hides this mod's always-on UI while one of Ravenview's own screens is
        /// open. True when something had to be hidden.</summary>
        public virtual bool StepAside(string screen) => false;
        /// <summary>Topmost mod windows (skinned by the restyler).</summary>
        public virtual IEnumerable<GameObject> Windows() { yield break; }
    }

    /// <summary>Other mods' item data and shapes, read for tooltips and rendering.</summary>
    public static class ModCompat
    {
        /// <summary>Mod UIs moved closer to Ravenview's palette (switchboard toggle).</summary>
        public static bool Restyle => RestyleCfg == null || RestyleCfg.Value;
        /// <summary>
        /// Null until Bind runs, and Restyle counts that as on.
        /// </summary>
        public static ConfigEntry<bool> RestyleCfg;

        public static void Bind(ConfigFile c)
        {
            RestyleCfg = c.Bind("UI - Mods", "RestyleModWindows", true,
                "Draw other mods' windows (Epic Loot's config, enchanting table, trader panels…) in "
                + "Ravenview's style. Takes effect for windows opened after the change.");
        }

        /// <summary>
        /// Only these adapters can be activated; every other plugin is just logged.
        /// </summary>
        static readonly ModAdapter[] Known = { new EpicLootAdapter() };
        static readonly List<ModAdapter> _active = new List<ModAdapter>();
        static bool _scanned;

        public static List<ModAdapter> Active
        {
            get { Scan(); return _active; }
        }

        static void Scan()
        {
            if (_scanned) return;
            // Set before activating adapters, so the scan runs once even if an adapter throws.
            _scanned = true;
            var known = new HashSet<string>(Known.Select(a => a.Guid));
            foreach (var a in Known)
                if (Chainloader.PluginInfos.TryGetValue(a.Guid, out var info) && info.Instance != null)
                {
                    // The version is recorded before Activate so that every log line below can
                    // show it.
                    a.Version = info.Metadata.Version.ToString();
                    try
                    {
                        if (a.Activate(info.Instance))
                        {
                            _active.Add(a);
                            Plugin.Log.LogInfo($"Mods: {a.Name} {a.Version} found · fitted to Ravenview's UI.");
                        }
                        else
                            Plugin.Log.LogWarning($"Mods: {a.Name} {a.Version} found, but its API didn't answer: shown as it is.");
                    }
                    catch (Exception e) { Plugin.Log.LogWarning($"Mods: {a.Name} adapter failed: {e.Message}"); }
                }
            // Everything else installed is listed too.
            foreach (var kv in Chainloader.PluginInfos)
                if (kv.Key != "com.galbebex" && !known.Contains(kv.Key))
                    Plugin.Log.LogInfo($"Mods: {kv.Value.Metadata.Name} {kv.Value.Metadata.Version} · no adapter (its own UI shows as it is).");
        }

        static readonly Dictionary<ItemDrop.ItemData, KeyValuePair<int, ItemLook>> _looks =
            new Dictionary<ItemDrop.ItemData, KeyValuePair<int, ItemLook>>();

        /// <summary>First active mod that restyles this item; null = stock look. Cached for 30 frames.</summary>
        public static ItemLook Look(ItemDrop.ItemData it)
        {
            if (it == null || Active.Count == 0) return null;
            // Null results are cached as well, so items no mod restyles aren't re-queried each
            // frame. Entries expire after 30 frames.
            if (_looks.TryGetValue(it, out var hit) && Time.frameCount - hit.Key < 30) return hit.Value;
            ItemLook look = null;
            // An adapter that throws is skipped and the next one is asked.
            foreach (var a in _active) { try { look = a.Look(it); } catch { } if (look != null) break; }
            // Past 400 items the whole cache is dropped rather than trimmed.
            if (_looks.Count > 400) _looks.Clear();
            _looks[it] = new KeyValuePair<int, ItemLook>(Time.frameCount, look);
            return look;
        }

        /// <summary>Config panels registered with Mod Quick Config's broker, by name, in its order.</summary>
        public static List<KeyValuePair<string, Action>> ConfigPanels()
        {
            var res = new List<KeyValuePair<string, Action>>();
            // While the broker is missing, the search runs at most once every 2 s; the -99 start
            // lets the first call search at once. Once found, it is never looked up again.
            if (_broker == null && Time.unscaledTime - _brokerAt > 2f)
            {
                _brokerAt = Time.unscaledTime;
                // Mod Quick Config's broker lives on a GameObject Find can locate directly; its
                // component is matched by type name.
                var go = GameObject.Find("ModQuickConfigLauncher");
                _broker = go == null ? null : go.GetComponents<MonoBehaviour>()
                    .FirstOrDefault(m => m != null && m.GetType().Name == "QuickConfigBroker");
                if (_broker != null)
                {
                    _entries = AccessTools.Field(_broker.GetType(), "entries");
                    _order = AccessTools.Field(_broker.GetType(), "order");
                }
            }
            if (_broker == null || _entries == null) return res;
            try
            {
                var entries = _entries.GetValue(_broker) as Dictionary<string, Action>;
                var order = _order != null ? _order.GetValue(_broker) as List<string> : null;
                if (entries == null) return res;
                // The broker's order list is used when present, otherwise the dictionary's own key
                // order. Keys without a non-null action are skipped.
                foreach (var key in (IEnumerable<string>)order ?? entries.Keys)
                    if (entries.TryGetValue(key, out var act) && act != null) res.Add(new KeyValuePair<string, Action>(key, act));
            }
            catch { }
            return res;
        }

        static MonoBehaviour _broker;
        static float _brokerAt = -99f;
        static FieldInfo _entries, _order;

        /// <summary>Opens the owning mod's real, complete config panel (its own UI, not ours).</summary>
        public static void OpenConfig(Action open, string name)
        {
            try { open(); Plugin.Log.LogInfo($"Mods: opened {name}'s config panel."); }
            catch (Exception e) { Plugin.Log.LogWarning($"Mods: {name}'s config panel failed to open: {e.Message}"); }
        }

        /// <summary>
        /// The children StoreGui had when it woke; anything else under it was put there by
        /// another mod and never belongs to the game's own store.
        /// </summary>
        static readonly HashSet<string> _storeChildren = new HashSet<string>();
        internal static void RememberStore(StoreGui g)
        {
            // Names, not instances, are kept, so a foreign child sharing a stock child's name
            // counts as the game's.
            _storeChildren.Clear();
            foreach (Transform child in g.transform) _storeChildren.Add(child.name);
        }

        internal static bool ForeignTraderPanel()
        {
            // Stops at the first foreign panel.
            foreach (var _ in ForeignTraderPanels()) return true;
            return false;
        }

        /// <summary>Active panels other mods put under StoreGui (never the game's own children).</summary>
        internal static IEnumerable<GameObject> ForeignTraderPanels()
        {
            var store = StoreGui.instance;
            // Nothing counts as foreign until StoreGui has woken and its children were recorded.
            if (store == null || _storeChildren.Count == 0) yield break;
            foreach (Transform child in store.transform)
                if (child.gameObject.activeSelf && !_storeChildren.Contains(child.name))
                    yield return child.gameObject;
        }

        /// <summary>Every active mod's tooltip sections for an item.</summary>
        public static List<ItemSection> Sections(ItemDrop.ItemData it)
        {
            var res = new List<ItemSection>();
            if (it == null) return res;
            foreach (var a in Active)
                try { var s = a.Sections(it); if (s != null) res.AddRange(s); }
                catch (Exception e) { Plugin.Log.LogWarning($"Mods: {a.Name} item sections: {e.Message}"); }
            return res;
        }

        /// <summary>Asks every mod to step out of the way of one of our screens. True when one
        /// did, or, for the trader screen, when another mod's store panel is open.</summary>
        public static bool StepAside(string screen, bool foreignPanels = true)
        {
            // The first adapter that hides something ends the loop; later adapters aren't asked.
            foreach (var a in Active)
                try { if (a.StepAside(screen)) return true; } catch { }
            if (foreignPanels && screen == "trader" && ForeignTraderPanel()) return true;
            return false;
        }

        public static string Tooltip(ItemDrop.ItemData it)
        {
            // The first adapter returning text wins; otherwise the game's own tooltip is used.
            foreach (var a in Active)
                try { var t = a.Tooltip(it); if (t != null) return t; }
                catch { }
            return it.GetTooltip(-1);
        }
    }

    /// <summary>
    /// Records what the game built under StoreGui, so later additions can be told apart.
    /// </summary>
    [HarmonyPatch]
    static class ModCompatPatches
    {
        [HarmonyPatch(typeof(StoreGui), "Awake"), HarmonyPostfix]
        static void StoreAwake(StoreGui __instance)
        {
            // Errors are swallowed so the store's Awake still completes.
            try { ModCompat.RememberStore(__instance); } catch { }
        }
    }
}
