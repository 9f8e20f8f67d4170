// Stands in for Epic Loot's enchanting table window (EpicLoot_UnityLib.EnchantingTableUI and its tab panels).
using System;
using System.Collections.Generic;
using System.Linq;
using EpicLoot;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLoot_UnityLib
{
    public partial class EnchantingTableUI : MonoBehaviour
    {
        public static EnchantingTableUI instance { get; private set; }

        public GameObject Root;
        public GameObject Scrim;
        public TabHandler TabHandler;

        /// <summary>Feature levels of the table: Enchant 1-4 (highest rarity it can make), Disenchant 0-1 (0 = locked).</summary>
        public static readonly Dictionary<string, int> FeatureLevels = new Dictionary<string, int> { { "Enchant", 1 }, { "Disenchant", 0 } };
        public static readonly Dictionary<string, int> FeatureMax = new Dictionary<string, int> { { "Enchant", 4 }, { "Disenchant", 1 } };

        public static bool IsVisible()
        {
            return instance != null && instance.Root != null && instance.Root.activeSelf;
        }

        /// <summary>The table piece the window was opened at; walking away from it closes the window.</summary>
        internal EnchantingTable Table;

        /// <summary>Opens the table window (what using the table piece does), building it the first time.</summary>
        public static void Show(EnchantingTable table)
        {
            if (instance == null) Create();
            instance.Table = table;
            instance.Scrim.SetActive(true);
            instance.Root.SetActive(true);
            instance.RefreshAll();
        }

        public static void Hide()
        {
            if (instance == null) return;
            foreach (var p in instance.Root.GetComponentsInChildren<EnchantingTableUIPanelBase>(true)) p.Cancel();
            instance.Root.SetActive(false);
            instance.Scrim.SetActive(false);
        }

        void Update()
        {
            if (!Root.activeSelf) return;
            var p = Player.m_localPlayer;
            if (p == null || p.IsDead() || Table == null
                || Vector3.Distance(Table.transform.position, p.transform.position) > Table.m_useDistance)
                Hide();
        }

        internal void RefreshAll()
        {
            foreach (var p in Root.GetComponentsInChildren<EnchantingTableUIPanelBase>(true)) p.Refresh();
            foreach (var t in TabHandler.m_tabs)
            {
                var fs = t.m_button.GetComponent<FeatureStatus>();
                if (fs != null) fs.LockedContainer.gameObject.SetActive(FeatureLevels[t.m_button.name] <= 0);
            }
        }

        static void Create()
        {
            var go = new GameObject("EnchantingTableUI", typeof(RectTransform));
            instance = go.AddComponent<EnchantingTableUI>();
            instance.Scrim = UiBuild.Node("Scrim", go.transform);
            instance.Scrim.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.5f);
            instance.Root = UiBuild.Node("Root", go.transform);
            var tabBar = UiBuild.Node("Tabs", instance.Root.transform);
            var pages = UiBuild.Node("Pages", instance.Root.transform);
            instance.TabHandler = tabBar.AddComponent<TabHandler>();
            AddTab<EnchantUI>(tabBar.transform, pages.transform, "Enchant", false);
            AddTab<DisenchantUI>(tabBar.transform, pages.transform, "Disenchant", true);
            AddTab<UpgradeTableUI>(tabBar.transform, pages.transform, "Upgrade", false);
            instance.Scrim.SetActive(false);
            instance.Root.SetActive(false);
            instance.TabHandler.SetActiveTab(0, false, true);
        }

        static void AddTab<T>(Transform bar, Transform pages, string name, bool lockable) where T : EnchantingTableUIPanelBase
        {
            var button = UiBuild.Button(bar, name, name, null);
            if (lockable)
            {
                var fs = button.gameObject.AddComponent<FeatureStatus>();
                fs.LockedContainer = UiBuild.Node("Locked", button.transform).transform;
            }
            var page = UiBuild.Node(name + "Page", pages);
            var panel = page.AddComponent<T>();
            panel.Build(name);
            instance.TabHandler.m_tabs.Add(new TabHandler.Tab { m_button = button, m_page = (RectTransform)page.transform });
        }
    }

    /// <summary>One page of the table: a list to pick from, what it costs, and the main button that
    /// runs the action after a short countdown (pressing it again cancels).</summary>
    public abstract partial class EnchantingTableUIPanelBase : MonoBehaviour
    {
        public const string CoinsPrefab = "Coins";
        public const string CoinsName = "$item_coins";

        public MultiSelectItemList AvailableItems;
        public Button MainButton;
        protected bool _inProgress;
        protected float _countdown;
        protected TMP_Text _buttonLabel;
        protected TMP_Text _info;
        protected MultiSelectItemList _costList;
        protected static readonly System.Random Rng = new System.Random();

        internal virtual void Build(string title)
        {
            UiBuild.Label(transform, "Title", title, 26f);
            _info = UiBuild.Label(transform, "Info", "", 16f);
            BuildContent();
            UiBuild.Label(transform, "CostLabel", "Cost:", 16f);
            _costList = MultiSelectItemList.Create(transform, "CostList", true, true, false);
            MainButton = UiBuild.Button(transform, "MainButton", title, OnMainButtonClicked);
            _buttonLabel = MainButton.GetComponentInChildren<TMP_Text>(true);
        }

        protected abstract void BuildContent();
        protected abstract string MainLabel { get; }
        /// <summary>Null when the action can run, else why not.</summary>
        protected abstract string Blocker();
        protected abstract int CoinCost();
        protected abstract void DoMainAction();
        internal abstract void Refresh();

        protected static Player LocalPlayer { get { return Player.m_localPlayer; } }
        protected static Inventory Inv { get { return Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null; } }

        void OnEnable()
        {
            if (MainButton != null) Refresh();
        }

        protected void OnMainButtonClicked()
        {
            if (_inProgress) { Cancel(); return; }
            if (Blocker() != null) return;
            _inProgress = true;
            _countdown = 0.8f;
            RefreshButton();
        }

        internal void Cancel()
        {
            _inProgress = false;
            _countdown = 0f;
            RefreshButton();
        }

        protected virtual void Update()
        {
            if (!_inProgress) return;
            _countdown -= Time.deltaTime;
            if (_countdown > 0f) return;
            _inProgress = false;
            string why = Blocker();
            if (why != null) UiBuild.Message(why);
            else
            {
                int cost = CoinCost();
                if (cost > 0) Inv.RemoveItem(CoinsName, cost, -1, true);
                DoMainAction();
            }
            EnchantingTableUI.instance.RefreshAll();
        }

        protected void RefreshCost()
        {
            if (_costList == null) return;   // still being built
            int cost = CoinCost();
            var coins = cost > 0 ? UiBuild.NewItem(CoinsPrefab, cost) : null;
            _costList.SetItems(coins != null ? new[] { coins } : new ItemDrop.ItemData[0]);
        }

        protected void RefreshButton()
        {
            if (MainButton == null) return;   // still being built
            string why = Blocker();
            MainButton.interactable = _inProgress || why == null;
            _buttonLabel.text = _inProgress ? "Cancel" : MainLabel;
            _info.text = why ?? "";
        }

        protected string CoinBlocker()
        {
            int cost = CoinCost();
            return Inv != null && Inv.CountItems(CoinsName) < cost ? "You need " + cost + " coins." : null;
        }
    }

    public partial class EnchantUI : EnchantingTableUIPanelBase
    {
        /// <summary>
        /// Here, enchanting costs only coins, scaled by rarity. In Epic Loot, enchanting consumes
        /// enchanting materials of the chosen rarity, such as essences and runestones.
        /// </summary>
        public static readonly int[] RarityCost = { 30, 60, 120, 240 };
        readonly List<Toggle> _rarity = new List<Toggle>();

        protected override string MainLabel { get { return "Enchant"; } }

        protected override void BuildContent()
        {
            AvailableItems = MultiSelectItemList.Create(transform, "AvailableItems", false, false, true);
            AvailableItems.OnSelectedItemsChanged += () => { RefreshCost(); RefreshButton(); };
            var group = UiBuild.Node<ToggleGroup>("RarityGroup", transform);
            group.allowSwitchOff = false;
            foreach (ItemRarity r in Enum.GetValues(typeof(ItemRarity)))
                _rarity.Add(UiBuild.Toggle(group.transform, r.ToString(), r.ToString(), group, on => { RefreshCost(); RefreshButton(); }));
            _rarity[0].isOn = true;
        }

        ItemRarity Chosen { get { int i = _rarity.FindIndex(t => t.isOn); return (ItemRarity)Math.Max(0, i); } }

        internal override void Refresh()
        {
            int level = EnchantingTableUI.FeatureLevels["Enchant"];
            for (int i = 0; i < _rarity.Count; i++) _rarity[i].interactable = i < level;
            if ((int)Chosen >= level) _rarity[0].isOn = true;
            AvailableItems.SetItems(Inv == null ? new List<ItemDrop.ItemData>()
                : Inv.GetAllItems().Where(it => MagicItem.CanBeMagic(it) && MagicItem.Get(it) == null).ToList());
            RefreshCost();
            RefreshButton();
        }

        protected override int CoinCost()
        {
            return AvailableItems.GetSelectedItems().Count > 0 ? RarityCost[(int)Chosen] : 0;
        }

        protected override string Blocker()
        {
            var sel = AvailableItems.GetSelectedItems();
            if (sel.Count == 0) return "Pick an item to enchant.";
            if (Inv == null || !Inv.GetAllItems().Contains(sel[0].Key)) return "That item is no longer in your inventory.";
            if ((int)Chosen >= EnchantingTableUI.FeatureLevels["Enchant"]) return "Upgrade the table to enchant at this rarity.";
            return CoinBlocker();
        }

        protected override void DoMainAction()
        {
            var item = AvailableItems.GetSelectedItems()[0].Key;
            var m = MagicItem.Enchant(item, Chosen, Rng);
            UiBuild.Message("Enchanted: " + UiBuild.Loc(m.DisplayName(item)) + " (" + m.Rarity + ")");
            EpicLoot.EpicLoot.Log.LogInfo("Enchanted " + item.m_shared.m_name + " as " + m.Rarity + ": "
                + string.Join(", ", m.Effects.Select(m.Describe)));
        }
    }

    public partial class DisenchantUI : EnchantingTableUIPanelBase
    {
        MultiSelectItemList _products;

        protected override string MainLabel { get { return "Disenchant"; } }

        protected override void BuildContent()
        {
            AvailableItems = MultiSelectItemList.Create(transform, "AvailableItems", false, true, true);
            AvailableItems.OnSelectedItemsChanged += () => { RefreshProducts(); RefreshButton(); };
            UiBuild.Label(transform, "ProductsLabel", "You get:", 16f);
            _products = MultiSelectItemList.Create(transform, "ProductsList", true, true, false);
        }

        int Refund()
        {
            return AvailableItems.GetSelectedItems().Sum(kv =>
            {
                var m = MagicItem.Get(kv.Key);
                return m != null ? EnchantUI.RarityCost[(int)m.Rarity] / 4 : 0;
            });
        }

        void RefreshProducts()
        {
            if (_products == null) return;
            int refund = Refund();
            var coins = refund > 0 ? UiBuild.NewItem(CoinsPrefab, refund) : null;
            _products.SetItems(coins != null ? new[] { coins } : new ItemDrop.ItemData[0]);
        }

        internal override void Refresh()
        {
            AvailableItems.SetItems(Inv == null ? new List<ItemDrop.ItemData>()
                : Inv.GetAllItems().Where(it => MagicItem.Get(it) != null).ToList());
            RefreshCost();
            RefreshProducts();
            RefreshButton();
        }

        protected override int CoinCost() { return 0; }

        protected override string Blocker()
        {
            if (EnchantingTableUI.FeatureLevels["Disenchant"] <= 0) return "Unlock disenchanting at the Upgrade tab.";
            if (AvailableItems.GetSelectedItems().Count == 0) return "Pick the items to disenchant.";
            return null;
        }

        protected override void DoMainAction()
        {
            int refund = Refund();
            foreach (var kv in AvailableItems.GetSelectedItems())
            {
                MagicItem.Remove(kv.Key);
                EpicLoot.EpicLoot.Log.LogInfo("Disenchanted " + kv.Key.m_shared.m_name + ".");
            }
            var coins = refund > 0 ? UiBuild.NewItem(CoinsPrefab, refund) : null;
            if (coins != null) Inv.AddItem(coins);
            AvailableItems.DeselectAll();
            UiBuild.Message("Disenchanted" + (refund > 0 ? ": " + refund + " coins back" : "."));
        }
    }

    /// <summary>The Upgrade page: one button per table feature, with its level as stars; the main button buys the next level.</summary>
    public partial class UpgradeTableUI : EnchantingTableUIPanelBase
    {
        protected List<MultiSelectItemListElement> _featureButtons = new List<MultiSelectItemListElement>();

        protected override string MainLabel { get { return "Upgrade"; } }

        protected override void BuildContent()
        {
            var box = UiBuild.Node("Features", transform);
            foreach (var f in EnchantingTableUI.FeatureLevels.Keys.ToList())
            {
                var e = MultiSelectItemListElement.CreateFeature(box.transform, f, EnchantingTableUI.FeatureMax[f]);
                e.MainButton.onClick.AddListener(() =>
                {
                    foreach (var o in _featureButtons) o.SetSelectedQuantity(o == e && !e.IsSelected() ? 1 : 0);
                    RefreshCost();
                    RefreshButton();
                });
                _featureButtons.Add(e);
            }
        }

        string Selected { get { var e = _featureButtons.FirstOrDefault(b => b.IsSelected()); return e != null ? e.name : null; } }

        internal override void Refresh()
        {
            foreach (var e in _featureButtons) e.ShowLevel(EnchantingTableUI.FeatureLevels[e.name]);
            RefreshCost();
            RefreshButton();
        }

        protected override int CoinCost()
        {
            var f = Selected;
            return f == null ? 0 : 100 * (EnchantingTableUI.FeatureLevels[f] + 1);
        }

        protected override string Blocker()
        {
            var f = Selected;
            if (f == null) return "Pick a feature to upgrade.";
            if (EnchantingTableUI.FeatureLevels[f] >= EnchantingTableUI.FeatureMax[f]) return "This feature is at its highest level.";
            return CoinBlocker();
        }

        protected override void DoMainAction()
        {
            var f = Selected;
            int level = ++EnchantingTableUI.FeatureLevels[f];
            UiBuild.Message(f + " upgraded to level " + level + ".");
            EpicLoot.EpicLoot.Log.LogInfo("Enchanting table: " + f + " upgraded to level " + level + ".");
        }
    }

    public partial class MultiSelectItemListElement
    {
        readonly List<Image> _stars = new List<Image>();
        FeatureStatus _status;

        /// <summary>An element that stands for a table feature (no item): name, stars for its level, a lock.</summary>
        internal static MultiSelectItemListElement CreateFeature(Transform parent, string feature, int maxLevel)
        {
            var e = UiBuild.Node<MultiSelectItemListElement>(feature, parent);
            e.MainButton = e.gameObject.AddComponent<Button>();
            e.Icon = UiBuild.Node<Image>("Icon", e.transform);
            e.ItemName = UiBuild.Label(e.transform, "ItemName", feature);
            for (int i = 0; i < maxLevel; i++) e._stars.Add(UiBuild.Node<Image>("Star" + (i + 1), e.transform));
            e._status = e.gameObject.AddComponent<FeatureStatus>();
            e._status.LockedContainer = UiBuild.Node("Locked", e.transform).transform;
            return e;
        }

        internal void ShowLevel(int level)
        {
            for (int i = 0; i < _stars.Count; i++) _stars[i].gameObject.SetActive(i < level);
            _status.LockedContainer.gameObject.SetActive(level <= 0);
        }
    }
}
