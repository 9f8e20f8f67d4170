using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace GalbeBex.Compat
{
    /// <summary>
    /// Epic Loot's Haldor, driven by its own controls. The panel it opens is their
    /// <b>MerchantPanel</b>: their panel list, in their count and order, is read as it
    /// stands, and each listing is pictured from that panel's own widgets. A click is
    /// answered through the panel's own <c>OnItemSelected</c> and main button, so their
    /// cost checks and confirms run unchanged. Abandoning a bounty goes through their
    /// own data manager and panel handler.
    /// </summary>
    public static class EpicLootMerchant
    {
        /// <summary>
        /// These are positions in their panel list. A position at or past its count yields no
        /// entries and no refresh text.
        /// </summary>
        public const int Stash = 0, Gamble = 1, Maps = 2, Available = 3, Claimable = 4;

        /// <summary>What one listing offers, pictured the way the game does it.</summary>
        public class Entry
        {
            public int Panel, Index;
            public Kind Kind;
            public Sprite Icon;
            public string Name, Desc;
            public Color? Rarity;
            public int Coins, Forest, Iron, Gold;
            public bool CanAct, Purchased;
            public string State;              // bounties: the name of their state
        }
        public enum Kind { Buy, Map, Bounty }

        static bool _init, _ok;
        static Type _tPanel, _tBuy, _tMap, _tBounty, _tDialog;
        static PropertyInfo _instance;
        static FieldInfo _panels, _bountiesMgr;
        static MethodInfo _getCur, _onAbandon, _abandon;

        public static bool Ready => _ok;

        internal static void Init(Assembly asm)
        {
            // The flag is set before anything can throw, so a failed or partial init is never
            // retried. _ok stays false and every reader returns empty.
            if (_init) return; _init = true;
            try
            {
                _tPanel = asm.GetType("EpicLoot.Adventure.MerchantPanel");
                _tBuy = asm.GetType("EpicLoot.Adventure.BuyListElement");
                _tMap = asm.GetType("EpicLoot.Adventure.TreasureMapListElement");
                _tBounty = asm.GetType("EpicLoot.Adventure.BountyListElement");
                _tDialog = asm.GetType("EpicLoot.Crafting.CraftSuccessDialog");
                var dm = asm.GetType("EpicLoot.Adventure.AdventureDataManager");
                _instance = AccessTools.Property(_tPanel, "Instance");
                _panels = AccessTools.Field(_tPanel, "Panels");
                _getCur = AccessTools.Method(_tPanel, "GetPlayerCurrencies");
                _onAbandon = AccessTools.Method(_tPanel, "OnAbandonBounty");
                _bountiesMgr = AccessTools.Field(dm, "Bounties");
                _abandon = _bountiesMgr != null ? AccessTools.Method(_bountiesMgr.FieldType, "AbandonBounty") : null;
                // Only what reading and acting needs is required. The result dialog, the gamepad
                // patch and abandoning are optional and simply do nothing when their members
                // aren't found.
                _ok = _tPanel != null && _tBuy != null && _tMap != null && _tBounty != null
                   && _instance != null && _panels != null && _getCur != null;
                if (!_ok)
                {
                    Plugin.Log.LogWarning("Epic Loot merchant: its window couldn't be read; Haldor shows Epic Loot's own panel.");
                    return;
                }
                var harmony = new Harmony("com.galbebex.epicloot.merchant");
                // Their gamepad handling is skipped while ours covers their panel.
                var gamepad = AccessTools.Method(asm.GetType("EpicLoot.Adventure.MerchantPanelGamepad"), "Update");
                if (gamepad != null)
                    harmony.Patch(gamepad, prefix: new HarmonyMethod(typeof(EpicLootMerchant),
                        nameof(SkipWhileOurs)));
                var show = _tDialog != null ? AccessTools.Method(_tDialog, "Show") : null;
                if (show != null)
                    harmony.Patch(show, postfix: new HarmonyMethod(typeof(EpicLootMerchant),
                        nameof(AfterResultShown)));
            }
            catch (Exception e) { _ok = false; Plugin.Log.LogWarning("Epic Loot merchant: " + e.Message); }
        }

        /// <summary>The panel, while open — visible, not just existing: a closed panel
        /// keeps its instance, so "not null" alone reads a closed panel as open.</summary>
        public static MonoBehaviour Panel
        {
            get
            {
                if (!_ok) return null;
                try
                {
                    var go = _instance.GetValue(null, null) as MonoBehaviour;
                    // The Unity null check also treats a destroyed panel as absent.
                    return go != null && go.gameObject.activeInHierarchy ? go : null;
                }
                catch { return null; }
            }
        }

        /// <summary>Is this Epic Loot's open panel? — for the handoff hooks.</summary>
        public static bool IsPanel(GameObject go)
        {
            var p = Panel;
            return p != null && go == p.gameObject;
        }

        /// <summary>
        /// As a Harmony prefix, returning false skips their Update. Their gamepad code runs only
        /// while our trader isn't covering the panel.
        /// </summary>
        static bool SkipWhileOurs() => !UI.RaldavexTrader.Covering();

        // -- field plumbing -------------------------------------------------

        static object Get(object o, string f)
        {
            if (o == null) return null;
            var fi = AccessTools.Field(o.GetType(), f);
            return fi != null ? fi.GetValue(o) : null;
        }
        /// <summary>
        /// A missing field, a null object or a value of another type all read as 0 (or false). An
        /// unreadable currency therefore shows as none.
        /// </summary>
        static int Int(object o, string f) { var v = Get(o, f); return v is int i ? i : 0; }
        static bool Bool(object o, string f) { var v = Get(o, f); return v is bool b && b; }
        /// <summary>Epic Loot's texts are TMP in some places and a Text in others —
        /// both are read, none assumed.</summary>
        static string Txt(object o)
        {
            var t = o as Text;
            if (t != null) return t.text;
            var m = o as TMPro.TMP_Text;
            return m != null ? m.text : null;
        }

        static IList Lists()
        {
            var p = Panel;
            return p != null ? _panels.GetValue(p) as IList : null;
        }

        /// <summary>Their wallet: coins, and the tokens they spend.</summary>
        static object Currencies()
        {
            var p = Panel;
            try { return p != null ? _getCur.Invoke(p, null) : null; } catch { return null; }
        }

        public static void Wallet(out int coins, out int forest, out int iron, out int gold)
        {
            var cur = Currencies();
            // Negative amounts are shown as 0.
            coins = Math.Max(0, Int(cur, "Coins"));
            forest = Math.Max(0, Int(cur, "ForestTokens"));
            iron = Math.Max(0, Int(cur, "IronBountyTokens"));
            gold = Math.Max(0, Int(cur, "GoldBountyTokens"));
        }

        /// <summary>A currency's own picture, off the game's item.</summary>
        static readonly Dictionary<string, Sprite> _icons = new Dictionary<string, Sprite>();
        public static Sprite CurrencyIcon(string prefab)
        {
            Sprite s;
            // A null sprite is cached but never returned from the cache. A lookup made before
            // ObjectDB had the item is tried again on the next call.
            if (_icons.TryGetValue(prefab, out s) && s != null) return s;
            var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            s = drop != null ? drop.m_itemData.GetIcon() : null;
            _icons[prefab] = s;
            return s;
        }

        public static string RefreshIn(int panel)
        {
            var lists = Lists();
            if (lists == null || panel >= lists.Count) return "";
            return Txt(Get(lists[panel], "RefreshTime")) ?? "";
        }

        /// <summary>What a tab holds right now, top to bottom, in the order of their
        /// panel's list — so the index kept on each entry is theirs.</summary>
        public static List<Entry> Entries(int panel)
        {
            var list = new List<Entry>();
            var lists = Lists();
            if (lists == null || panel >= lists.Count) return list;

            var rt = Get(lists[panel], "List") as RectTransform;
            if (rt == null) return list;
            var cur = Currencies();
            // Index is the child's position among all children, including any child without one of
            // the three list elements. So indices can have gaps, and Select and Abandon rely on
            // that exact position.
            for (int i = 0; i < rt.childCount; i++)
            {
                var child = rt.GetChild(i);
                Entry e = null;
                Component c;
                // The first matching component wins, in this order: buy, map, bounty. A child with
                // none of them is skipped.
                if ((c = child.GetComponent(_tBuy)) != null) e = BuyEntry(c, cur);
                else if ((c = child.GetComponent(_tMap)) != null) e = MapEntry(c);
                else if ((c = child.GetComponent(_tBounty)) != null) e = BountyEntry(c);
                if (e != null) { e.Panel = panel; e.Index = i; list.Add(e); }
            }
            return list;
        }

        /// <summary>Only the first line of a tooltip is kept.</summary>
        static string FirstLine(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            s = s.Trim();
            // Example: "  Forest map\nCosts 50  " gives "Forest map". The final Trim also drops a
            // trailing '\r'.
            int cut = s.IndexOf('\n');
            return (cut >= 0 ? s.Substring(0, cut) : s).Trim();
        }

        static Entry BuyEntry(Component c, object cur)
        {
            var it = Get(c, "ItemInfo");
            if (it == null) return null;
            var item = Get(it, "Item") as ItemDrop.ItemData;
            var cost = Get(it, "Cost");
            var e = new Entry { Kind = Kind.Buy };
            var img = Get(c, "Icon") as Image;
            e.Icon = img != null && img.sprite != null ? img.sprite : (item != null ? item.GetIcon() : null);
            e.Name = Txt(Get(c, "NameText")) ?? (item != null ? Localization.instance.Localize(item.m_shared.m_name) : "?");
            var bg = Get(c, "MagicBG") as Image;
            // A hidden or nearly transparent background (alpha 0.05 or less) means no rarity. The
            // colour is kept at full opacity.
            if (bg != null && bg.enabled && bg.color.a > 0.05f)
                e.Rarity = new Color(bg.color.r, bg.color.g, bg.color.b, 1f);
            // A gamble gets a short description of its odds.
            if (Bool(it, "IsGamble"))
                e.Desc = Bool(it, "GuaranteedRarity") ? "A gamble: the rarity is certain, the rest is luck" : "A gamble: could be anything";
            else e.Desc = item != null ? Localization.instance.Localize(item.m_shared.m_description) : "";
            e.Coins = Int(cost, "Coins");
            e.Forest = Int(cost, "ForestTokens");
            e.Iron = Int(cost, "IronBountyTokens");
            e.Gold = Int(cost, "GoldBountyTokens");
            // A missing CanAfford, or one that throws, leaves the entry not actionable rather than
            // failing the whole list.
            try { e.CanAct = (bool)AccessTools.Method(c.GetType(), "CanAfford").Invoke(c, new object[] { cur }); }
            catch { e.CanAct = false; }
            return e;
        }

        static Entry MapEntry(Component c)
        {
            var info = Get(c, "ItemInfo");
            if (info == null) return null;
            var e = new Entry { Kind = Kind.Map };
            var img = Get(c, "Icon") as Image;
            e.Icon = img != null ? img.sprite : null;
            e.Name = Txt(Get(c, "NameText")) ?? "Treasure map";
            var tip = Get(c, "Tooltip") as UITooltip;
            e.Desc = tip != null ? FirstLine(tip.m_text) : "";
            e.Coins = Int(info, "Cost");
            e.Purchased = Bool(c, "AlreadyPurchased");
            // A map already bought can't be bought again, whatever the wallet holds.
            e.CanAct = Bool(c, "CanAfford") && !e.Purchased;
            return e;
        }

        static Entry BountyEntry(Component c)
        {
            var info = Get(c, "BountyInfo");
            if (info == null) return null;
            var e = new Entry { Kind = Kind.Bounty };
            var img = Get(c, "Icon") as Image;
            e.Icon = img != null ? img.sprite : null;
            e.Name = Txt(Get(c, "NameText")) ?? "Bounty";
            var tip = Get(c, "Tooltip") as UITooltip;
            e.Desc = tip != null ? FirstLine(tip.m_text) : "";
            e.Iron = Int(info, "RewardIron");
            e.Gold = Int(info, "RewardGold");
            e.Coins = Int(info, "RewardCoins");
            var st = Get(info, "State");
            e.State = st != null ? st.ToString() : "";
            // Only these two state names allow an action. Any other state, or an unreadable one,
            // leaves the bounty shown but not actionable.
            e.CanAct = e.State == "Available" || e.State == "Complete";
            return e;
        }

        // -- acting, through their own handlers ------------------------------

        static object ListPanel(int panel)
        {
            var lists = Lists();
            return lists != null && panel < lists.Count ? lists[panel] : null;
        }

        static bool Select(object lp, int index)
        {
            var sel = AccessTools.Method(lp.GetType(), "OnItemSelected");
            if (sel == null) return false;
            sel.Invoke(lp, new object[] { index });   // their own selection
            var rb = AccessTools.Method(lp.GetType(), "RefreshButton");
            // The button is refreshed with the current wallet right after selecting, so the
            // interactable state read in Act matches this entry and these currencies rather than
            // the previous selection.
            if (rb != null) rb.Invoke(lp, new object[] { Currencies() });
            return true;
        }

        /// <summary>Buy/learn/accept/claim — a click on the panel's own main button.</summary>
        public static string Act(Entry e)
        {
            try
            {
                var lp = ListPanel(e.Panel);
                if (lp == null || !Select(lp, e.Index)) return "Epic Loot's merchant isn't ready.";
                var main = AccessTools.Method(lp.GetType(), "GetMainButton").Invoke(lp, null) as Button;
                if (main == null) return "Epic Loot's merchant isn't ready.";
                // The reason is taken from the tooltip first, then a legacy Text label, then a TMP
                // label. With none of them, a generic message is used.
                if (!main.interactable)   // why not: the button's tooltip, else its label
                {
                    var tip = main.GetComponent<UITooltip>();
                    string why = tip != null && !string.IsNullOrEmpty(tip.m_text) ? Localization.instance.Localize(tip.m_text) : null;
                    if (why == null) { var nt = main.GetComponentInChildren<Text>(true); why = nt != null ? nt.text : null; }
                    if (why == null) { var mt = main.GetComponentInChildren<TMPro.TMP_Text>(true); why = mt != null ? mt.text : null; }
                    return string.IsNullOrEmpty(why) ? "You can't do that right now." : why;
                }
                // UnityEvent.Invoke runs the listeners without looking at interactable, so the
                // interactable check above is the only thing standing in for a disabled button.
                // Their own onClick handler then does the purchase, confirm or claim.
                main.onClick.Invoke();
                Plugin.Log.LogInfo("Epic Loot merchant: " + e.Kind + " '" + Strip(e.Name) + "'.");
                // Null means the click went through. Any string is the message to show instead.
                return null;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Epic Loot merchant: " + (ex.InnerException ?? ex).Message); return "That didn't work (see the log)."; }
        }

        /// <summary>Their own abandon: the bounty out of their data first, then their
        /// panel's own handler.</summary>
        public static void Abandon(Entry e)
        {
            try
            {
                var lp = ListPanel(e.Panel);
                var rt = lp != null ? Get(lp, "List") as RectTransform : null;
                // The child is looked up again from the live list. If the list is now shorter than
                // the index, nothing is abandoned.
                if (rt == null || e.Index >= rt.childCount) return;
                var bi = Get(rt.GetChild(e.Index).GetComponent(_tBounty), "BountyInfo");
                // Bounties is read as a static field, so no data manager instance is needed.
                var mgr = _bountiesMgr != null ? _bountiesMgr.GetValue(null) : null;
                if (bi == null || mgr == null || _abandon == null) return;
                _abandon.Invoke(mgr, new object[] { bi });
                if (_onAbandon != null) _onAbandon.Invoke(Panel, null);
                Plugin.Log.LogInfo("Epic Loot merchant: abandoned '" + Strip(e.Name) + "'.");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Epic Loot merchant: abandon failed: " + (ex.InnerException ?? ex).Message); }
        }

        /// <summary>
        /// Non-greedy, so each tag is removed on its own. Example:
        /// "&lt;color=#fff&gt;Sword&lt;/color&gt;" gives "Sword".
        /// </summary>
        public static string Strip(string s) => string.IsNullOrEmpty(s) ? "" : System.Text.RegularExpressions.Regex.Replace(s, "<.*?>", "");

        // -- the gamble's own outcome ----------------------------------------

        /// <summary>What the game picked, pictured the way its own dialog would have —
        /// their rarity colour, their text — and their dialog closed, so ours is the one.</summary>
        public class Result { public Sprite Icon; public string Name, Desc; public Color Rarity; }
        public static Result LastResult;

        /// <summary>After their own Show: the outcome is read off its widgets, and the
        /// dialog is closed with its own Close.</summary>
        static void AfterResultShown(MonoBehaviour __instance)
        {
            try
            {
                // Their dialog is read and closed only while our trader covers their panel.
                // Otherwise it is left as the game shows it.
                if (!UI.RaldavexTrader.Covering()) return;   // the game's own dialog, untouched
                var r = new Result();
                var img = Get(__instance, "Icon") as Image;
                r.Icon = img != null ? img.sprite : null;
                r.Name = Txt(Get(__instance, "NameText")) ?? "";
                r.Desc = Txt(Get(__instance, "Description")) ?? "";
                var bg = Get(__instance, "MagicBG") as Image;
                // Without a visible background the result is shown in white.
                r.Rarity = bg != null && bg.enabled ? new Color(bg.color.r, bg.color.g, bg.color.b, 1f) : Color.white;
                // Each gamble result replaces the last one, and nothing here clears it.
                LastResult = r;
                var close = AccessTools.Method(__instance.GetType(), "Close");
                // Close runs only after every widget has been read.
                if (close != null) close.Invoke(__instance, null);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Epic Loot merchant: gamble result: " + ex.Message); }
        }
    }
}
