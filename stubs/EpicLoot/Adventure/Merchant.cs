// Stands in for Epic Loot's merchant window (EpicLoot.Adventure.MerchantPanel): secret stash, gambles, treasure maps and bounties.
using System;
using System.Collections.Generic;
using System.Linq;
using EpicLoot.Crafting;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLoot.Adventure
{
    /// <summary>What the player can pay with: coins and the three kinds of tokens, counted in the inventory.</summary>
    public partial class Currencies
    {
        public int Coins;
        public int ForestTokens;
        public int IronBountyTokens;
        public int GoldBountyTokens;

        public const string CoinsName = "$item_coins";

        public static Currencies Of(Inventory inv)
        {
            var c = new Currencies();
            if (inv == null) return c;
            c.Coins = inv.CountItems(CoinsName);
            c.ForestTokens = inv.CountItems(Tokens.ForestName);
            c.IronBountyTokens = inv.CountItems(Tokens.IronName);
            c.GoldBountyTokens = inv.CountItems(Tokens.GoldName);
            return c;
        }

        public bool Covers(Currencies cost)
        {
            return Coins >= cost.Coins && ForestTokens >= cost.ForestTokens
                && IronBountyTokens >= cost.IronBountyTokens && GoldBountyTokens >= cost.GoldBountyTokens;
        }

        public void Pay(Inventory inv)
        {
            if (Coins > 0) inv.RemoveItem(CoinsName, Coins, -1, true);
            if (ForestTokens > 0) inv.RemoveItem(Tokens.ForestName, ForestTokens, -1, true);
            if (IronBountyTokens > 0) inv.RemoveItem(Tokens.IronName, IronBountyTokens, -1, true);
            if (GoldBountyTokens > 0) inv.RemoveItem(Tokens.GoldName, GoldBountyTokens, -1, true);
        }

        public override string ToString()
        {
            var parts = new List<string>();
            if (Coins > 0) parts.Add(Coins + " coins");
            if (ForestTokens > 0) parts.Add(ForestTokens + " forest tokens");
            if (IronBountyTokens > 0) parts.Add(IronBountyTokens + " iron tokens");
            if (GoldBountyTokens > 0) parts.Add(GoldBountyTokens + " gold tokens");
            return parts.Count == 0 ? "free" : string.Join(", ", parts);
        }
    }

    /// <summary>Epic Loot's token items (prefabs ForestToken, IronBountyToken, GoldBountyToken).</summary>
    public static partial class Tokens
    {
        public const string ForestName = "$mod_epicloot_forest_token";
        public const string IronName = "$mod_epicloot_iron_token";
        public const string GoldName = "$mod_epicloot_gold_token";
        static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

        static GameObject Prefab(string prefab, string name)
        {
            GameObject go;
            if (Prefabs.TryGetValue(prefab, out go) && go != null) return go;
            go = new GameObject(prefab);
            go.SetActive(false);
            var drop = go.AddComponent<ItemDrop>();
            if (drop.m_itemData == null) drop.m_itemData = new ItemDrop.ItemData();
            if (drop.m_itemData.m_shared == null) drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData();
            drop.m_itemData.m_shared.m_name = name;
            drop.m_itemData.m_shared.m_description = "Epic Loot currency.";
            drop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            drop.m_itemData.m_shared.m_maxStackSize = 999;
            drop.m_itemData.m_dropPrefab = go;
            if (ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(prefab) == null) ObjectDB.instance.m_items.Add(go);
            Prefabs[prefab] = go;
            return go;
        }

        public static void Give(Inventory inv, string prefab, string name, int amount)
        {
            if (amount <= 0 || inv == null) return;
            var it = Prefab(prefab, name).GetComponent<ItemDrop>().m_itemData.Clone();
            it.m_stack = amount;
            inv.AddItem(it);
        }
    }

    public partial class MerchantPanel : MonoBehaviour
    {
        public static MerchantPanel Instance { get; private set; }

        public List<MerchantListPanel> Panels = new List<MerchantListPanel>();
        public CraftSuccessDialog ResultDialog;
        float _nextRestock = -1f;

        /// <summary>Opens the merchant's window under the store (what talking to the merchant does), building it the first time.</summary>
        public static void Show(Transform store)
        {
            if (Instance == null) Create(store);
            Instance.gameObject.SetActive(true);
            if (_restockDue()) Instance.Restock();
            Instance.RefreshAll();
        }

        public static void Hide()
        {
            if (Instance != null) Instance.gameObject.SetActive(false);
        }

        static bool _restockDue() { return Instance._nextRestock < 0f || Time.time >= Instance._nextRestock; }

        static void Create(Transform store)
        {
            var go = UiBuild.Node("MerchantPanel", store);
            go.SetActive(false);
            Instance = go.AddComponent<MerchantPanel>();
            go.AddComponent<MerchantPanelGamepad>();
            Instance.Panels.Add(MerchantListPanel.Create<SecretStashListPanel>(go.transform, "SecretStash", "Buy"));
            Instance.Panels.Add(MerchantListPanel.Create<GambleListPanel>(go.transform, "Gamble", "Gamble"));
            Instance.Panels.Add(MerchantListPanel.Create<TreasureMapListPanel>(go.transform, "TreasureMaps", "Buy map"));
            Instance.Panels.Add(MerchantListPanel.Create<AvailableBountiesListPanel>(go.transform, "AvailableBounties", "Accept"));
            Instance.Panels.Add(MerchantListPanel.Create<ClaimableBountiesListPanel>(go.transform, "ClaimableBounties", "Claim"));
            Instance.ResultDialog = CraftSuccessDialog.Create(go.transform);
        }

        public Currencies GetPlayerCurrencies()
        {
            return Currencies.Of(Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null);
        }

        public void OnAbandonBounty()
        {
            RefreshAll();
        }

        internal void Restock()
        {
            _nextRestock = Time.time + EpicLoot.MerchantRefreshMinutes.Value * 60f;
            foreach (var p in Panels) p.Restock();
            AdventureDataManager.Bounties.Restock();
        }

        internal void RefreshAll()
        {
            var cur = GetPlayerCurrencies();
            foreach (var p in Panels)
            {
                p.RefreshItems(cur);
                p.RefreshButton(cur);
            }
        }

        void Update()
        {
            if (_nextRestock >= 0f && Time.time >= _nextRestock)
            {
                Restock();
                RefreshAll();
            }
            int left = Mathf.Max(0, Mathf.CeilToInt((_nextRestock - Time.time) / 60f));
            foreach (var p in Panels)
                if (p.RefreshTime != null && p.Restocks) p.RefreshTime.text = left + " min";
        }
    }

    /// <summary>One list of the merchant: rows under List, a selection, and the main button acting on the selected row.</summary>
    public abstract partial class MerchantListPanel : MonoBehaviour
    {
        public RectTransform List;
        public TMP_Text RefreshTime;
        public Button MainButton;
        protected int _selected = -1;
        protected string _mainLabel;
        UITooltip _tooltip;
        TMP_Text _buttonLabel;
        protected static readonly System.Random Rng = new System.Random();

        internal virtual bool Restocks { get { return true; } }

        internal static T Create<T>(Transform parent, string name, string mainLabel) where T : MerchantListPanel
        {
            var p = UiBuild.Node<T>(name, parent);
            p._mainLabel = mainLabel;
            p.RefreshTime = UiBuild.Label(p.transform, "RefreshTime", "");
            p.List = (RectTransform)UiBuild.Node("List", p.transform).transform;
            p.MainButton = UiBuild.Button(p.transform, "MainButton", mainLabel, p.OnMainButtonClicked);
            p._buttonLabel = p.MainButton.GetComponentInChildren<TMP_Text>(true);
            p._tooltip = p.MainButton.gameObject.AddComponent<UITooltip>();
            return p;
        }

        public Button GetMainButton() { return MainButton; }

        public void OnItemSelected(int index)
        {
            _selected = index;
        }

        protected Component SelectedRow()
        {
            return _selected >= 0 && _selected < List.childCount ? List.GetChild(_selected).GetComponent(RowType) : null;
        }

        /// <summary>The main button is usable only for a selected row that can be acted on now; its tooltip says why not.</summary>
        public void RefreshButton(Currencies currencies)
        {
            var row = SelectedRow();
            string why = row == null ? "Pick an entry first." : Blocker(row, currencies);
            MainButton.interactable = why == null;
            _tooltip.m_text = why ?? "";
            _buttonLabel.text = _mainLabel;
        }

        void OnMainButtonClicked()
        {
            var merchant = MerchantPanel.Instance;
            var cur = merchant.GetPlayerCurrencies();
            var row = SelectedRow();
            if (row == null || Blocker(row, cur) != null) return;
            Act(row, Player.m_localPlayer.GetInventory());
            merchant.RefreshAll();
        }

        /// <summary>Replaces the rows; the selection is cleared when its row is gone.</summary>
        protected void SetRows<TRow>(IEnumerable<Action<TRow>> fill) where TRow : Component
        {
            foreach (Transform t in List) { t.SetParent(null, false); Destroy(t.gameObject); }
            int i = 0;
            foreach (var f in fill)
            {
                int index = i++;
                var row = UiBuild.Node<TRow>("Row" + index, List);
                var b = row.gameObject.AddComponent<Button>();
                b.onClick.AddListener(() => OnItemSelected(index));
                f(row);
            }
            if (_selected >= List.childCount) _selected = -1;
        }

        protected static TMP_Text RowText(Component row, string name, string text)
        {
            return UiBuild.Label(row.transform, name, text);
        }

        protected static Player Local { get { return Player.m_localPlayer; } }

        protected abstract Type RowType { get; }
        internal abstract void Restock();
        internal abstract void RefreshItems(Currencies currencies);
        protected abstract string Blocker(Component row, Currencies currencies);
        protected abstract void Act(Component row, Inventory inv);
    }
}
