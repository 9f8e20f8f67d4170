// Stand-in for the game's InventoryGui (inventory, container, crafting and repair screen) and InventoryGrid.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class InventoryGui : MonoBehaviour
{
    /// <summary>A recipe the crafting list shows, with the item it would upgrade (null for a new craft).</summary>
    public class RecipeDataPair
    {
        public Recipe Recipe { get; }
        public ItemDrop.ItemData ItemData { get; }
        public bool CanCraft { get; }

        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData data, bool canCraft)
        {
            Recipe = recipe;
            ItemData = data;
            CanCraft = canCraft;
        }
    }

    private static InventoryGui m_instance;
    public static InventoryGui instance => m_instance;

    public float m_craftDuration = 2f;
    public float m_multiCraftDuration = 0.5f;
    public float m_craftDurationSkillMaxDecrease = 0.5f;
    public Toggle m_pvp;
    public TMP_Text m_armor;

    private RectTransform m_inventoryRoot;
    private InventoryGrid m_playerGrid;
    private InventoryGrid m_containerGrid;
    private Container m_currentContainer;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount = 1;
    private GameObject m_dragGo;
    private readonly List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    private RecipeDataPair m_selectedRecipe;
    private float m_craftTimer = -1f;
    private bool m_multiCrafting;
    private bool m_visible;
    private bool m_upgradeTab;
    private int m_showFrame;

    private void Awake()
    {
        m_instance = this;
        ZInput.Initialize();
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    /// <summary>Builds the inventory root, the two grids and the PvP toggle the screen code looks for.</summary>
    public void Setup()
    {
        var root = new GameObject("root", typeof(RectTransform));
        root.transform.SetParent(transform, false);
        m_inventoryRoot = (RectTransform)root.transform;
        m_playerGrid = Child("PlayerGrid").AddComponent<InventoryGrid>();
        m_containerGrid = Child("ContainerGrid").AddComponent<InventoryGrid>();
        m_pvp = Child("PVP").AddComponent<Toggle>();
        m_pvp.onValueChanged.AddListener(OnPvpChanged);
        m_armor = Child("Armor").AddComponent<TextMeshProUGUI>();
        m_dragGo = Child("Drag");
        m_dragGo.SetActive(false);
        root.SetActive(false);
    }

    private GameObject Child(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(m_inventoryRoot, false);
        return go;
    }

    public static bool IsVisible() => m_instance != null && m_instance.m_visible;

    public void Show(Container container, int activeGroup = 1)
    {
        Player p = Player.m_localPlayer;
        if (p == null || p.IsDead()) return;
        m_currentContainer = container;
        if (m_playerGrid != null) m_playerGrid.m_inventory = p.GetInventory();
        if (m_containerGrid != null) m_containerGrid.m_inventory = container != null ? container.GetInventory() : null;
        m_visible = true;
        m_showFrame = Time.frameCount;
        if (m_inventoryRoot != null) m_inventoryRoot.gameObject.SetActive(true);
        UpdateCraftingPanel();
    }

    public void Hide()
    {
        if (!m_visible) return;
        m_visible = false;
        m_currentContainer = null;
        m_craftTimer = -1f;
        SetupDragItem(null, null, 1);
        if (m_containerGrid != null) m_containerGrid.m_inventory = null;
        if (m_inventoryRoot != null) m_inventoryRoot.gameObject.SetActive(false);
    }

    public bool InUpradeTab() => m_upgradeTab;

    public void OnTabCraftPressed() { m_upgradeTab = false; UpdateCraftingPanel(); }

    public void OnTabUpgradePressed() { m_upgradeTab = true; UpdateCraftingPanel(); }

    private void Update()
    {
        Player p = Player.m_localPlayer;
        if (p == null || p.IsDead()) { Hide(); return; }
        bool typing = (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() || TextInput.IsVisible();
        if (m_visible)
        {
            if (Time.frameCount != m_showFrame && !typing
                && (ZInput.GetButtonDown("Inventory") || ZInput.GetButtonDown("JoyInventory") || ZInput.GetButtonDown("JoyButtonB")
                    || ZInput.GetKeyDown(KeyCode.Escape, true) || ZInput.GetButtonDown("Use")))
            {
                Menu.EscapeUsed();
                Hide();
                return;
            }
            UpdateCharacterStats(p);
            UpdateCrafting(p, Time.deltaTime);
        }
        else if (!typing && !Menu.IsVisible() && !Minimap.IsOpen() && !StoreGui.IsVisible()
                 && (ZInput.GetButtonDown("Inventory") || ZInput.GetButtonDown("JoyInventory")))
        {
            Show(null);
        }
    }

    private void UpdateCharacterStats(Player player)
    {
        if (m_armor != null) m_armor.text = Mathf.RoundToInt(player.GetBodyArmor()).ToString();
        if (m_pvp != null)
        {
            m_pvp.interactable = player.CanSwitchPVP();
            if (m_pvp.isOn != player.IsPVPEnabled()) m_pvp.isOn = player.IsPVPEnabled();
        }
    }

    private void OnPvpChanged(bool on)
    {
        Player p = Player.m_localPlayer;
        if (p != null && p.CanSwitchPVP() && p.IsPVPEnabled() != on) p.SetPVP(on);
    }

    // ---------- items ----------

    private Inventory OtherInventory(InventoryGrid grid)
    {
        if (grid == m_playerGrid) return m_currentContainer != null ? m_currentContainer.GetInventory() : null;
        return Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
    }

    private void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Player p = Player.m_localPlayer;
        if (p == null || grid == null || grid.m_inventory == null) return;
        if (m_dragItem != null)
        {
            // Drop what is dragged onto this slot (a swap or a stack when the slot is taken).
            if (!grid.m_inventory.ContainsItem(m_dragItem) || m_dragInventory == grid.m_inventory)
                grid.m_inventory.MoveItemToThis(m_dragInventory, m_dragItem, m_dragAmount, pos.x, pos.y);
            SetupDragItem(null, null, 1);
            return;
        }
        if (item == null) return;
        if (mod == InventoryGrid.Modifier.Move)
        {
            Inventory other = OtherInventory(grid);
            if (other == null) return;
            if (item.m_equipped) p.UnequipItem(item, false);
            if (other.CanAddItem(item) && other.AddItem(item)) grid.m_inventory.RemoveItem(item);
            return;
        }
        int amount = mod == InventoryGrid.Modifier.Split && item.m_stack > 1 ? Mathf.Max(1, item.m_stack / 2) : item.m_stack;
        SetupDragItem(item, grid.m_inventory, amount);
    }

    private void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        Player p = Player.m_localPlayer;
        if (p == null || item == null || grid == null) return;
        if (grid == m_playerGrid) p.UseItem(grid.m_inventory, item, true);
        else OnSelectedItem(grid, item, pos, InventoryGrid.Modifier.Move);
    }

    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
        if (m_dragGo != null) m_dragGo.SetActive(item != null);
    }

    private void OnTakeAll()
    {
        Player p = Player.m_localPlayer;
        if (p == null || m_currentContainer == null) return;
        SetupDragItem(null, null, 1);
        Inventory from = m_currentContainer.GetInventory();
        Inventory to = p.GetInventory();
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(from.GetAllItems()))
            if (to.CanAddItem(item) && to.AddItem(item)) from.RemoveItem(item);
    }

    private void OnStackAll()
    {
        Player p = Player.m_localPlayer;
        if (p == null || m_currentContainer == null) return;
        SetupDragItem(null, null, 1);
        Inventory to = m_currentContainer.GetInventory();
        Inventory from = p.GetInventory();
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(from.GetAllItems()))
        {
            if (item.m_equipped || to.CountItems(item.m_shared.m_name) == 0) continue;
            if (to.CanAddItem(item) && to.AddItem(item)) from.RemoveItem(item);
        }
    }

    private void OnOpenSkills()
    {
        // The skills dialog is not drawn here; the screen code shows skills itself.
    }

    // ---------- crafting ----------

    private void UpdateCraftingPanel()
    {
        m_availableRecipes.Clear();
        Player p = Player.m_localPlayer;
        if (p == null || ObjectDB.instance == null) return;
        CraftingStation station = p.GetCurrentCraftingStation();
        foreach (Recipe r in ObjectDB.instance.m_recipes)
        {
            if (r == null || r.m_item == null) continue;
            // Every recipe whose station name matches is listed, whether or not the player knows
            // it and whatever the station's level; the game lists only known recipes whose station
            // level is met.
            if (r.m_craftingStation != null && (station == null || station.m_name != r.m_craftingStation.m_name)) continue;
            if (m_upgradeTab)
            {
                foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                    if (it.m_shared.m_name == r.m_item.m_itemData.m_shared.m_name && it.m_quality < it.m_shared.m_maxQuality)
                        m_availableRecipes.Add(new RecipeDataPair(r, it, HaveRequirements(p, r, it.m_quality + 1)));
            }
            else
            {
                m_availableRecipes.Add(new RecipeDataPair(r, null, HaveRequirements(p, r, 1)));
            }
        }
        if (m_selectedRecipe != null && !m_availableRecipes.Exists(x => x.Recipe == m_selectedRecipe.Recipe && x.ItemData == m_selectedRecipe.ItemData))
            m_selectedRecipe = null;
        if (m_selectedRecipe != null)
            m_selectedRecipe = m_availableRecipes.Find(x => x.Recipe == m_selectedRecipe.Recipe && x.ItemData == m_selectedRecipe.ItemData);
    }

    private static bool HaveRequirements(Player p, Recipe r, int quality)
    {
        if (r.m_resources == null) return true;
        foreach (Piece.Requirement req in r.m_resources)
            if (req.m_resItem != null && p.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.GetAmount(quality))
                return false;
        return true;
    }

    private void SetRecipe(int index, bool center)
    {
        m_selectedRecipe = index >= 0 && index < m_availableRecipes.Count ? m_availableRecipes[index] : null;
    }

    private void OnCraftPressed()
    {
        Player p = Player.m_localPlayer;
        if (p == null || m_selectedRecipe == null || m_craftTimer >= 0f) return;
        UpdateCraftingPanel();
        if (m_selectedRecipe == null || !m_selectedRecipe.CanCraft) return;
        m_multiCrafting = false;
        m_craftTimer = 0f;
    }

    private void OnCraftCancelPressed()
    {
        m_craftTimer = -1f;
    }

    private void UpdateCrafting(Player p, float dt)
    {
        if (m_craftTimer < 0f) return;
        m_craftTimer += dt;
        float duration = m_multiCrafting ? m_multiCraftDuration : m_craftDuration;
        if (m_craftTimer < duration) return;
        m_craftTimer = -1f;
        DoCrafting(p);
        UpdateCraftingPanel();
    }

    private void DoCrafting(Player p)
    {
        if (m_selectedRecipe == null) return;
        Recipe r = m_selectedRecipe.Recipe;
        ItemDrop.ItemData upgrade = m_selectedRecipe.ItemData;
        int quality = upgrade != null ? upgrade.m_quality + 1 : 1;
        if (!HaveRequirements(p, r, quality)) return;
        Inventory inv = p.GetInventory();
        if (r.m_resources != null)
            foreach (Piece.Requirement req in r.m_resources)
                if (req.m_resItem != null) inv.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.GetAmount(quality), -1, true);
        if (upgrade != null)
        {
            upgrade.m_quality = quality;
            upgrade.m_durability = upgrade.GetMaxDurability();
        }
        else
        {
            inv.AddItem(r.m_item.gameObject.name, r.m_amount, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, true);
        }
        // An upgrade, a meal cooked (at the cauldron) or another item crafted.
        if (Game.instance == null) return;
        Game.instance.IncrementPlayerStat(PlayerStatType.CraftsOrUpgrades);
        ItemDrop.ItemData.SharedData made = r.m_item.m_itemData.m_shared;
        Game.instance.IncrementPlayerStat(upgrade != null ? PlayerStatType.Upgrades : made.m_food > 0f || made.m_foodStamina > 0f ? PlayerStatType.CraftFood : PlayerStatType.Crafts);
    }

    // ---------- repair ----------

    private bool CanRepair(ItemDrop.ItemData item)
    {
        // Any crafting station can repair any worn item here; the game also requires the station
        // to fit the item and be of high enough level.
        return item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability();
    }

    private bool HaveRepairableItems()
    {
        Player p = Player.m_localPlayer;
        if (p == null || p.GetCurrentCraftingStation() == null) return false;
        foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
            if (CanRepair(it)) return true;
        return false;
    }

    private void OnRepairPressed()
    {
        Player p = Player.m_localPlayer;
        if (p == null || p.GetCurrentCraftingStation() == null) return;
        foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
        {
            if (!CanRepair(it)) continue;
            it.m_durability = it.GetMaxDurability();
            p.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_repaired", it.m_shared.m_name));
            return;
        }
    }
}

/// <summary>Stand-in for the game's InventoryGrid: one inventory shown as a grid of slots.</summary>
public partial class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move }

    public Inventory m_inventory;

    public Inventory GetInventory() => m_inventory;

    private bool UpdateGamepad()
    {
        // Gamepad slot navigation is not driven here; the screen code handles the pad itself.
        return m_inventory != null;
    }

    private void Update()
    {
        if (InventoryGui.IsVisible() && ZInput.IsGamepadActive()) UpdateGamepad();
    }
}
