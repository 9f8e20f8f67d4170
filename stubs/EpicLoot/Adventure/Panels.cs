// Stands in for Epic Loot's merchant lists and their rows (secret stash, gamble, treasure map and bounty elements).
using System;
using System.Collections.Generic;
using System.Linq;
using EpicLoot.Crafting;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLoot.Adventure
{
    public partial class SecretStashItemInfo
    {
        public ItemDrop.ItemData Item;
        public Currencies Cost;
        public bool IsGamble;
        public bool GuaranteedRarity;
        public ItemRarity Rarity;
    }

    public partial class BuyListElement : MonoBehaviour
    {
        public SecretStashItemInfo ItemInfo;
        public Image Icon;
        public TMP_Text NameText;
        public TMP_Text CostText;
        public Image MagicBG;

        public bool CanAfford(Currencies currencies)
        {
            return currencies != null && ItemInfo != null && currencies.Covers(ItemInfo.Cost);
        }

        internal void Fill(SecretStashItemInfo info)
        {
            ItemInfo = info;
            Icon = UiBuild.Node<Image>("Icon", transform);
            Icon.sprite = info.Item.GetIcon();
            string name = UiBuild.Loc(info.Item.m_shared.m_name);
            NameText = UiBuild.Label(transform, "NameText", info.IsGamble ? name + " ?" : (info.Item.m_stack > 1 ? info.Item.m_stack + " × " + name : name));
            CostText = UiBuild.Label(transform, "CostText", info.Cost.ToString());
            MagicBG = UiBuild.Node<Image>("MagicBG", transform);
            Color c = default(Color);
            bool shown = info.GuaranteedRarity && ColorUtility.TryParseHtmlString(MagicItem.RarityColors[(int)info.Rarity], out c);
            MagicBG.enabled = shown;
            MagicBG.color = shown ? c : new Color(0f, 0f, 0f, 0f);
        }
    }

    /// <summary>A list of items for sale in rows of BuyListElement: the stock, its rows and the afford check.</summary>
    public abstract partial class BuyListPanel : MerchantListPanel
    {
        protected readonly List<SecretStashItemInfo> _stock = new List<SecretStashItemInfo>();

        protected override Type RowType { get { return typeof(BuyListElement); } }

        internal override void RefreshItems(Currencies currencies)
        {
            SetRows(_stock.Select(s => (Action<BuyListElement>)(row => row.Fill(s))));
        }

        protected override string Blocker(Component row, Currencies currencies)
        {
            var e = (BuyListElement)row;
            return e.CanAfford(currencies) ? null : "You can't afford " + e.ItemInfo.Cost + ".";
        }
    }

    /// <summary>Materials for coins, picked from the item catalogue at each restock.</summary>
    public partial class SecretStashListPanel : BuyListPanel
    {
        internal override void Restock()
        {
            _stock.Clear();
            if (ObjectDB.instance == null) return;
            var pool = ObjectDB.instance.m_items.Select(g => g != null ? g.GetComponent<ItemDrop>() : null)
                .Where(d => d != null && d.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Material
                         && !d.m_itemData.m_shared.m_name.StartsWith("$mod_epicloot") && d.m_itemData.m_shared.m_name != Currencies.CoinsName)
                .ToList();
            for (int i = 0; i < 5 && pool.Count > 0; i++)
            {
                var d = pool[Rng.Next(pool.Count)];
                pool.Remove(d);
                var it = UiBuild.NewItem(d.gameObject.name, Math.Max(1, Math.Min(10, d.m_itemData.m_shared.m_maxStackSize)));
                if (it == null) continue;
                int price = it.m_stack * Math.Max(3, d.m_itemData.m_shared.m_value);
                _stock.Add(new SecretStashItemInfo { Item = it, Cost = new Currencies { Coins = price } });
            }
        }

        protected override void Act(Component row, Inventory inv)
        {
            var e = (BuyListElement)row;
            e.ItemInfo.Cost.Pay(inv);
            inv.AddItem(e.ItemInfo.Item.Clone());
            _stock.Remove(e.ItemInfo);
            EpicLoot.Log.LogInfo("Merchant: bought " + e.ItemInfo.Item.m_stack + " " + e.ItemInfo.Item.m_shared.m_name + " for " + e.ItemInfo.Cost + ".");
        }
    }

    /// <summary>Gambles: a random magic version of a weapon or armour piece; some offers guarantee at least a rarity.</summary>
    public partial class GambleListPanel : BuyListPanel
    {
        internal override void Restock()
        {
            _stock.Clear();
            if (ObjectDB.instance == null) return;
            var pool = ObjectDB.instance.m_items.Select(g => g != null ? g.GetComponent<ItemDrop>() : null)
                .Where(d => d != null && MagicItem.CanBeMagic(d.m_itemData) && ObjectDB.instance.m_recipes.Any(r => r != null && r.m_item == d)).ToList();
            for (int i = 0; i < 4 && pool.Count > 0; i++)
            {
                var d = pool[Rng.Next(pool.Count)];
                pool.Remove(d);
                var it = UiBuild.NewItem(d.gameObject.name, 1);
                if (it == null) continue;
                bool sure = i == 0;
                var rarity = sure ? (ItemRarity)(1 + Rng.Next(3)) : ItemRarity.Magic;
                int cost = EpicLoot.GambleCost.Value * (sure ? 3 : 1);
                _stock.Add(new SecretStashItemInfo { Item = it, IsGamble = true, GuaranteedRarity = sure, Rarity = rarity,
                    Cost = new Currencies { Coins = cost, ForestTokens = sure ? 1 : 0 } });
            }
        }

        protected override void Act(Component row, Inventory inv)
        {
            var e = (BuyListElement)row;
            e.ItemInfo.Cost.Pay(inv);
            var item = e.ItemInfo.Item.Clone();
            var rarity = MagicItem.RollRarity(Rng, e.ItemInfo.GuaranteedRarity ? e.ItemInfo.Rarity : ItemRarity.Magic);
            var m = MagicItem.Enchant(item, rarity, Rng);
            inv.AddItem(item);
            EpicLoot.Log.LogInfo("Merchant: gamble on " + item.m_shared.m_name + " gave " + m.Rarity + " " + m.DisplayName(item) + ".");
            if (MerchantPanel.Instance.ResultDialog != null) MerchantPanel.Instance.ResultDialog.Show(item);
        }
    }

    public partial class TreasureMapItemInfo
    {
        public string Biome;
        public int Cost;
        public Vector3 Position;
    }

    public partial class TreasureMapListElement : MonoBehaviour
    {
        public TreasureMapItemInfo ItemInfo;
        public Image Icon;
        public TMP_Text NameText;
        public UITooltip Tooltip;
        public bool AlreadyPurchased;
        public bool CanAfford;
    }

    /// <summary>Treasure maps, one per biome: buying one reveals where its treasure lies.</summary>
    public partial class TreasureMapListPanel : MerchantListPanel
    {
        static readonly string[] Biomes = { "Meadows", "Black Forest", "Swamp", "Mountain", "Plains" };
        readonly List<TreasureMapItemInfo> _stock = new List<TreasureMapItemInfo>();
        readonly HashSet<TreasureMapItemInfo> _bought = new HashSet<TreasureMapItemInfo>();

        protected override Type RowType { get { return typeof(TreasureMapListElement); } }

        internal override void Restock()
        {
            _stock.Clear();
            _bought.Clear();
            for (int i = 0; i < Biomes.Length; i++)
            {
                // Farther biomes lie in wider rings around the world centre and cost more.
                float dist = 500f + 1000f * i + (float)Rng.NextDouble() * 800f;
                // These positions are drawn on rings around the world centre without checking
                // which biome lies there. Epic Loot instead looks for a spot inside the named
                // biome.
                float ang = (float)(Rng.NextDouble() * Math.PI * 2);
                _stock.Add(new TreasureMapItemInfo { Biome = Biomes[i], Cost = 50 * (i + 1),
                    Position = new Vector3(Mathf.Cos(ang) * dist, 0f, Mathf.Sin(ang) * dist) });
            }
        }

        internal override void RefreshItems(Currencies currencies)
        {
            SetRows(_stock.Select(s => (Action<TreasureMapListElement>)(row =>
            {
                row.ItemInfo = s;
                row.Icon = UiBuild.Node<Image>("Icon", row.transform);
                row.NameText = RowText(row, "NameText", "Treasure map: " + s.Biome);
                row.Tooltip = row.gameObject.AddComponent<UITooltip>();
                row.AlreadyPurchased = _bought.Contains(s);
                row.CanAfford = currencies.Coins >= s.Cost;
                row.Tooltip.m_text = row.AlreadyPurchased
                    ? "Treasure in the " + s.Biome + " at " + Mathf.RoundToInt(s.Position.x) + ", " + Mathf.RoundToInt(s.Position.z) + "\nDig it up there."
                    : "A treasure somewhere in the " + s.Biome + "\nCosts " + s.Cost + " coins.";
            })));
        }

        protected override string Blocker(Component row, Currencies currencies)
        {
            var e = (TreasureMapListElement)row;
            if (e.AlreadyPurchased) return "You already have this map.";
            return currencies.Coins >= e.ItemInfo.Cost ? null : "You need " + e.ItemInfo.Cost + " coins.";
        }

        protected override void Act(Component row, Inventory inv)
        {
            var e = (TreasureMapListElement)row;
            // Buying a map here only shows the position in a message. Epic Loot instead marks the
            // search area on the map and places a buried treasure chest there to dig up.
            new Currencies { Coins = e.ItemInfo.Cost }.Pay(inv);
            _bought.Add(e.ItemInfo);
            string where = Mathf.RoundToInt(e.ItemInfo.Position.x) + ", " + Mathf.RoundToInt(e.ItemInfo.Position.z);
            UiBuild.Message("Treasure map: the " + e.ItemInfo.Biome + " treasure lies at " + where + ".");
            EpicLoot.Log.LogInfo("Merchant: bought the " + e.ItemInfo.Biome + " treasure map (" + where + ").");
        }
    }

    public partial class BountyListElement : MonoBehaviour
    {
        public BountyInfo BountyInfo;
        public Image Icon;
        public TMP_Text NameText;
        public UITooltip Tooltip;

        internal void Fill(BountyInfo b)
        {
            BountyInfo = b;
            Icon = UiBuild.Node<Image>("Icon", transform);
            NameText = UiBuild.Label(transform, "NameText", "Bounty: " + UiBuild.Loc(b.TargetName) + (b.TargetCount > 1 ? " × " + b.TargetCount : ""));
            Tooltip = gameObject.AddComponent<UITooltip>();
            Tooltip.m_text = (b.State == BountyState.InProgress ? "Killed " + b.Killed + " of " + b.TargetCount
                    : b.State == BountyState.Complete ? "Done: claim the reward" : "Hunt " + b.TargetCount + " " + UiBuild.Loc(b.TargetName))
                + "\nReward: " + b.Reward();
        }
    }

    public partial class AvailableBountiesListPanel : MerchantListPanel
    {
        protected override Type RowType { get { return typeof(BountyListElement); } }

        internal override void Restock() { }

        internal override void RefreshItems(Currencies currencies)
        {
            SetRows(AdventureDataManager.Bounties.Available.Select(b => (Action<BountyListElement>)(row => row.Fill(b))));
        }

        protected override string Blocker(Component row, Currencies currencies)
        {
            var b = ((BountyListElement)row).BountyInfo;
            if (b.State != BountyState.Available) return "This bounty is taken.";
            return AdventureDataManager.Bounties.Accepted.Count >= BountiesAdventureFeature.MaxAccepted
                ? "You already hunt " + BountiesAdventureFeature.MaxAccepted + " bounties." : null;
        }

        protected override void Act(Component row, Inventory inv)
        {
            AdventureDataManager.Bounties.Accept(((BountyListElement)row).BountyInfo);
        }
    }

    public partial class ClaimableBountiesListPanel : MerchantListPanel
    {
        internal override bool Restocks { get { return false; } }
        protected override Type RowType { get { return typeof(BountyListElement); } }

        internal override void Restock() { }

        internal override void RefreshItems(Currencies currencies)
        {
            SetRows(AdventureDataManager.Bounties.Accepted.Select(b => (Action<BountyListElement>)(row => row.Fill(b))));
        }

        protected override string Blocker(Component row, Currencies currencies)
        {
            return ((BountyListElement)row).BountyInfo.State == BountyState.Complete ? null : "This bounty isn't done yet.";
        }

        protected override void Act(Component row, Inventory inv)
        {
            AdventureDataManager.Bounties.Claim(((BountyListElement)row).BountyInfo, inv);
        }
    }

    /// <summary>Gamepad handling of the merchant window: keeps each list's selection on an existing row.</summary>
    public partial class MerchantPanelGamepad : MonoBehaviour
    {
        void Update()
        {
            var merchant = GetComponent<MerchantPanel>();
            if (merchant == null) return;
            foreach (var p in merchant.Panels)
                if (p.SelectedIndex >= p.List.childCount) p.OnItemSelected(p.List.childCount - 1);
        }
    }

    public partial class MerchantListPanel
    {
        public int SelectedIndex { get { return _selected; } }
    }
}

namespace EpicLoot.Crafting
{
    /// <summary>The dialog that shows what a gamble (or craft) produced.</summary>
    public partial class CraftSuccessDialog : MonoBehaviour
    {
        public Image Icon;
        public TMP_Text NameText;
        public TMP_Text Description;
        public Image MagicBG;

        internal static CraftSuccessDialog Create(Transform parent)
        {
            var d = UiBuild.Node<CraftSuccessDialog>("CraftSuccessDialog", parent);
            d.Icon = UiBuild.Node<Image>("Icon", d.transform);
            d.NameText = UiBuild.Label(d.transform, "NameText", "");
            d.Description = UiBuild.Label(d.transform, "Description", "");
            d.MagicBG = UiBuild.Node<Image>("MagicBG", d.transform);
            d.gameObject.SetActive(false);
            return d;
        }

        public void Show(ItemDrop.ItemData item)
        {
            var m = MagicItem.Get(item);
            Icon.sprite = item.GetIcon();
            string color = m != null ? MagicItem.RarityColors[(int)m.Rarity] : null;
            NameText.text = (color != null ? "<color=" + color + ">" : "") + UiBuild.Loc(m != null ? m.DisplayName(item) : item.m_shared.m_name)
                + (color != null ? "</color>" : "");
            Description.text = m != null ? m.Rarity + ": " + string.Join(", ", m.Effects.Select(m.Describe)) : UiBuild.Loc(item.m_shared.m_description);
            Color c = default(Color);
            bool shown = color != null && ColorUtility.TryParseHtmlString(color, out c);
            MagicBG.enabled = shown;
            MagicBG.color = shown ? c : new Color(0f, 0f, 0f, 0f);
            gameObject.SetActive(true);
        }

        public void Close()
        {
            gameObject.SetActive(false);
        }
    }
}
