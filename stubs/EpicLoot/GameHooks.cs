// Stands in for Epic Loot's hooks into the game: its enchanting table piece (hammer list, scene prefabs), its merchant window with Haldor's store, magic lines in item tooltips, no swings while the table is open.
using EpicLoot.Adventure;
using EpicLoot_UnityLib;
using HarmonyLib;
using UnityEngine;

namespace EpicLoot
{
    internal static class GameHooks
    {
        public const string TablePrefab = "piece_enchantingtable";
        static GameObject s_root, s_table;

        public static void Apply(Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(ObjectDB), "Awake"), postfix: new HarmonyMethod(typeof(GameHooks), nameof(AfterObjectDB)));
            h.Patch(AccessTools.Method(typeof(ZNetScene), "Awake"), prefix: new HarmonyMethod(typeof(GameHooks), nameof(BeforeZNetScene)));
            h.Patch(AccessTools.Method(typeof(StoreGui), "Show"), postfix: new HarmonyMethod(typeof(GameHooks), nameof(AfterStoreShow)));
            h.Patch(AccessTools.Method(typeof(StoreGui), "Hide"), postfix: new HarmonyMethod(typeof(GameHooks), nameof(AfterStoreHide)));
            h.Patch(AccessTools.Method(typeof(PlayerController), "InInventoryEtc"), postfix: new HarmonyMethod(typeof(GameHooks), nameof(InTable)));
            h.Patch(AccessTools.Method(typeof(ItemDrop.ItemData), "GetTooltip", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) }),
                postfix: new HarmonyMethod(typeof(GameHooks), nameof(AfterTooltip)));
            Localization.instance.AddWord("piece_enchantingtable", "Enchanting table");
            Localization.instance.AddWord("mod_epicloot_forest_token", "Forest token");
            Localization.instance.AddWord("mod_epicloot_iron_token", "Iron bounty token");
            Localization.instance.AddWord("mod_epicloot_gold_token", "Gold bounty token");
            Localization.instance.AddWord("enemy_skeleton", "Skeleton");
            Localization.instance.AddWord("enemy_draugr", "Draugr");
            Localization.instance.AddWord("enemy_wolf", "Wolf");
        }

        /// <summary>The table piece, built once the item database is there (it costs wood and stone), and put in the hammer's list.</summary>
        static void AfterObjectDB(ObjectDB __instance)
        {
            if (s_table == null)
            {
                s_root = new GameObject("_EpicLootPrefabs");
                s_root.SetActive(false);
                Object.DontDestroyOnLoad(s_root);
                s_table = new GameObject(TablePrefab);
                s_table.transform.SetParent(s_root.transform, false);
                s_table.AddComponent<ZNetView>();
                var piece = s_table.AddComponent<Piece>();
                piece.m_name = "$piece_enchantingtable";
                piece.m_category = Piece.PieceCategory.Crafting;
                piece.m_resources = new[] { Req(__instance, "Wood", 10), Req(__instance, "Stone", 5) };
                s_table.AddComponent<EnchantingTable>();
            }
            var hammer = __instance.GetItemPrefab("Hammer");
            var table = hammer != null ? hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
            if (table != null && !table.m_pieces.Contains(s_table)) table.m_pieces.Add(s_table);
        }

        static Piece.Requirement Req(ObjectDB db, string item, int amount)
        {
            var go = db.GetItemPrefab(item);
            return new Piece.Requirement { m_resItem = go != null ? go.GetComponent<ItemDrop>() : null, m_amount = amount };
        }

        static void BeforeZNetScene(ZNetScene __instance)
        {
            if (s_table != null && !__instance.m_prefabs.Contains(s_table)) __instance.m_prefabs.Add(s_table);
        }

        /// <summary>While the table's window is open the controller treats the player as in a menu (no swings while picking items).</summary>
        static void InTable(ref bool __result)
        {
            if (EnchantingTableUI.IsVisible()) __result = true;
        }

        /// <summary>Set while the API asks for the game's own tooltip, without the magic lines.</summary>
        [System.ThreadStatic] internal static bool PlainTooltip;

        /// <summary>A magic item's tooltip gets its rarity and effects at the end.</summary>
        static void AfterTooltip(ItemDrop.ItemData item, ref string __result)
        {
            var m = PlainTooltip ? null : MagicItem.Get(item);
            if (m == null) return;
            __result += "\n<color=" + MagicItem.RarityColors[(int)m.Rarity] + ">" + m.Rarity + "</color>";
            foreach (var e in m.Effects) __result += "\n" + m.Describe(e);
        }

        /// <summary>Haldor's store comes with the merchant's window beside it.</summary>
        static void AfterStoreShow(StoreGui __instance, Trader trader)
        {
            if (trader != null && trader.m_name == "$npc_haldor") MerchantPanel.Show(__instance.transform);
        }

        static void AfterStoreHide()
        {
            MerchantPanel.Hide();
        }
    }

    /// <summary>The enchanting table piece: using it opens the table's window.</summary>
    public partial class EnchantingTable : MonoBehaviour, Hoverable, Interactable
    {
        public float m_useDistance = 5f;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || user != Player.m_localPlayer) return false;
            EnchantingTableUI.Show(this);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        public string GetHoverText() { return GetHoverName() + "\n[E] Use"; }

        public string GetHoverName() { return UiBuild.Loc("$piece_enchantingtable"); }
    }
}
