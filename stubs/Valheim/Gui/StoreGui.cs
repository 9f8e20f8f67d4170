// Stand-in for the game's StoreGui (the trader screen): buy the selected item for coins, sell valuables.
using System.Collections.Generic;
using UnityEngine;

public partial class StoreGui : MonoBehaviour
{
    private static StoreGui m_instance;
    public static StoreGui instance => m_instance;

    public GameObject m_rootPanel;
    public ItemDrop m_coinPrefab;
    public EffectList m_sellEffects = new EffectList();
    public float m_hideDistance = 5f;

    private int m_hiddenFrames;
    private Trader.TradeItem m_selectedItem;
    private Trader m_trader;
    private int m_showFrame;

    private void Awake()
    {
        m_instance = this;
        if (m_rootPanel == null)
        {
            m_rootPanel = new GameObject("Store", typeof(RectTransform));
            m_rootPanel.transform.SetParent(transform, false);
        }
        m_rootPanel.SetActive(false);
        m_hiddenFrames = 2;
        ResolveCoins();
    }

    // The game's prefab has the coin prefab assigned; here it is looked up in the object database.
    private void ResolveCoins()
    {
        if (m_coinPrefab == null && ObjectDB.instance != null)
        {
            GameObject coins = ObjectDB.instance.GetItemPrefab("Coins");
            if (coins != null) m_coinPrefab = coins.GetComponent<ItemDrop>();
        }
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public static bool IsVisible() => m_instance != null && m_instance.m_hiddenFrames <= 1;

    public void Show(Trader trader)
    {
        if (trader == null) return;
        ResolveCoins();
        m_trader = trader;
        m_rootPanel.SetActive(true);
        m_showFrame = Time.frameCount;
        List<Trader.TradeItem> items = trader.GetAvailableItems();
        m_selectedItem = items.Count > 0 ? items[0] : null;
    }

    public void Hide()
    {
        m_trader = null;
        m_selectedItem = null;
        m_rootPanel.SetActive(false);
    }

    private void Update()
    {
        if (!m_rootPanel.activeSelf)
        {
            m_hiddenFrames++;
            return;
        }
        m_hiddenFrames = 0;
        Player p = Player.m_localPlayer;
        if (m_trader == null || p == null || p.IsDead()
            || Vector3.Distance(m_trader.transform.position, p.transform.position) > m_hideDistance)
        {
            Hide();
            return;
        }
        if (Time.frameCount != m_showFrame
            && (ZInput.GetKeyDown(KeyCode.Escape, true) || ZInput.GetButtonDown("JoyButtonB") || ZInput.GetButtonDown("Use")))
        {
            Menu.EscapeUsed();
            Hide();
        }
    }

    private int PlayerCoins()
    {
        Player p = Player.m_localPlayer;
        return p != null && m_coinPrefab != null ? p.GetInventory().CountItems(m_coinPrefab.m_itemData.m_shared.m_name) : 0;
    }

    /// <summary>Buys the selected item when the player has the coins and the room.</summary>
    public void OnBuyItem()
    {
        Player p = Player.m_localPlayer;
        Trader.TradeItem item = m_selectedItem;
        if (p == null || item == null || item.m_prefab == null || m_coinPrefab == null) return;
        if (PlayerCoins() < item.m_price) return;
        Inventory inv = p.GetInventory();
        ItemDrop.ItemData bought = inv.AddItem(item.m_prefab.gameObject.name, item.m_stack, item.m_prefab.m_itemData.m_quality, 0, 0L, "", false, true);
        if (bought == null) return;
        inv.RemoveItem(m_coinPrefab.m_itemData.m_shared.m_name, item.m_price, -1, true);
        string name = Localization.instance.Localize(item.m_prefab.m_itemData.m_shared.m_name);
        p.Message(MessageHud.MessageType.Center, "Bought " + name + (item.m_stack > 1 ? " x" + item.m_stack : ""));
    }

    private ItemDrop.ItemData GetSellableItem()
    {
        Player p = Player.m_localPlayer;
        if (p == null) return null;
        var valuables = new List<ItemDrop.ItemData>();
        p.GetInventory().GetValuableItems(valuables);
        // The trader's own currency is not for sale.
        valuables.RemoveAll(i => m_coinPrefab != null && i.m_shared.m_name == m_coinPrefab.m_itemData.m_shared.m_name);
        return valuables.Count > 0 ? valuables[0] : null;
    }

    private void SellItem()
    {
        Player p = Player.m_localPlayer;
        ItemDrop.ItemData item = GetSellableItem();
        if (p == null || item == null || m_coinPrefab == null) return;
        int value = item.m_shared.m_value * item.m_stack;
        Inventory inv = p.GetInventory();
        inv.RemoveItem(item);
        inv.AddItem(m_coinPrefab.gameObject.name, value, 1, 0, 0L, "", false, true);
        string name = Localization.instance.Localize(item.m_shared.m_name);
        p.Message(MessageHud.MessageType.Center, "Sold " + name + " for " + value + " coins");
        m_sellEffects.Create(transform.position, Quaternion.identity, null, 1f, -1, ZDOID.None);
        if (m_trader != null) m_trader.OnSold();
    }
}
