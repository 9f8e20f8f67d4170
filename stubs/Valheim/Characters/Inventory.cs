// Stand-in for the game's Inventory (a grid of item stacks with weight) and Vector2i.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[Serializable]
public partial struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public static readonly Vector2i zero = new Vector2i(0, 0);

    public Vector2i(int x, int y) { this.x = x; this.y = y; }

    public bool Equals(Vector2i o) { return x == o.x && y == o.y; }

    public override bool Equals(object o) { return o is Vector2i v && Equals(v); }

    public override int GetHashCode() { return x * 73856093 ^ y * 19349663; }

    public static bool operator ==(Vector2i a, Vector2i b) { return a.Equals(b); }

    public static bool operator !=(Vector2i a, Vector2i b) { return !a.Equals(b); }

    public override string ToString() { return "(" + x + ", " + y + ")"; }
}

public partial class Inventory
{
    const int Version = 1;

    public Action m_onChanged;

    string m_name;
    Sprite m_bkg;
    List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    int m_width;
    int m_height;
    float m_totalWeight;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public string GetName() { return m_name; }

    public Sprite GetBkg() { return m_bkg; }

    public int GetWidth() { return m_width; }

    public int GetHeight() { return m_height; }

    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }

    public void GetAllItems(string name, List<ItemDrop.ItemData> items)
    {
        foreach (var it in m_inventory) if (it.m_shared.m_name == name) items.Add(it);
    }

    public List<ItemDrop.ItemData> GetAllItemsInGridOrder()
    {
        return m_inventory.OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).ToList();
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (var it in m_inventory) if (it.m_gridPos.x == x && it.m_gridPos.y == y) return it;
        return null;
    }

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        foreach (var it in m_inventory)
            if ((isPrefabName ? (it.m_dropPrefab != null && it.m_dropPrefab.name == name) : it.m_shared.m_name == name) && (quality < 0 || it.m_quality == quality))
                return it;
        return null;
    }

    public bool ContainsItem(ItemDrop.ItemData item) { return item != null && m_inventory.Contains(item); }

    public bool ContainsItemByName(string name) { return m_inventory.Any(i => i.m_shared.m_name == name); }

    public int NrOfItems() { return m_inventory.Count; }

    public int GetEmptySlots() { return m_width * m_height - m_inventory.Count; }

    public bool HaveEmptySlot() { return m_inventory.Count < m_width * m_height; }

    public float GetTotalWeight() { return m_totalWeight; }

    /// <summary>
    /// The matchWorldLevel argument is ignored in this stub, so stacks of every world level are
    /// counted; the game's Inventory uses it to count only items matching the current world level.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (var it in m_inventory)
            if ((name == null || it.m_shared.m_name == name) && (quality < 0 || it.m_quality == quality)) n += it.m_stack;
        return n;
    }

    public void GetValuableItems(List<ItemDrop.ItemData> items)
    {
        foreach (var it in m_inventory) if (it.m_shared.m_value > 0) items.Add(it);
    }

    // Room left for this kind of item: the free part of matching stacks plus every empty slot.
    int FreeRoomFor(ItemDrop.ItemData item)
    {
        int room = 0;
        foreach (var it in m_inventory)
            if (Stacks(it, item)) room += it.m_shared.m_maxStackSize - it.m_stack;
        return room + (m_width * m_height - m_inventory.Count) * item.m_shared.m_maxStackSize;
    }

    static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        return a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_shared.m_maxStackSize > 1 && a.m_worldLevel == b.m_worldLevel;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (item == null) return false;
        if (stack <= 0) stack = item.m_stack;
        return FreeRoomFor(item) >= stack;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack < 0 ? drop.m_itemData.m_stack : stack);
    }

    // Adds the whole stack, topping up matching stacks first; false (and nothing added) when it does not all fit.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item)) return false;
        int left = item.m_stack;
        if (item.m_shared.m_maxStackSize > 1)
            foreach (var it in m_inventory)
            {
                if (left <= 0) break;
                if (!Stacks(it, item) || it == item) continue;
                int add = Mathf.Min(left, it.m_shared.m_maxStackSize - it.m_stack);
                it.m_stack += add;
                left -= add;
            }
        while (left > 0)
        {
            Vector2i slot = FindEmptySlot(true);
            if (slot.x < 0) break;
            ItemDrop.ItemData part = left == item.m_stack ? item : item.Clone();
            part.m_stack = Mathf.Min(left, item.m_shared.m_maxStackSize);
            part.m_gridPos = slot;
            m_inventory.Add(part);
            left -= part.m_stack;
        }
        Changed();
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (item == null || amount <= 0) return false;
        ItemDrop.ItemData at = GetItemAt(x, y);
        if (x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        if (at != null)
        {
            if (!Stacks(at, item)) return false;
            int add = Mathf.Min(amount, at.m_shared.m_maxStackSize - at.m_stack);
            if (add <= 0) return false;
            at.m_stack += add;
        }
        else
        {
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = Mathf.Min(amount, item.m_shared.m_maxStackSize);
            part.m_gridPos = new Vector2i(x, y);
            part.m_equipped = false;
            m_inventory.Add(part);
        }
        Changed();
        return true;
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }

    /// <summary>
    /// The worldLevelBased argument is ignored in this stub, so the new item keeps the world level
    /// of the prefab's data; the game's Inventory uses it to give the item the current world level.
    /// </summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, bool worldLevelBased = false)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(stack, item.m_shared.m_maxStackSize);
        item.m_quality = Mathf.Clamp(quality, 1, Mathf.Max(1, item.m_shared.m_maxQuality));
        item.m_variant = variant;
        item.m_durability = item.GetMaxDurability();
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName ?? "";
        item.m_pickedUp = pickedUp;
        return AddItem(item) ? item : null;
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (fromInventory == null || item == null || !fromInventory.ContainsItem(item)) return false;
        if (!CanAddItem(item)) return false;
        ItemDrop.ItemData copy = item.Clone();
        copy.m_equipped = false;
        fromInventory.RemoveItem(item);
        AddItem(copy);
        return true;
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (fromInventory == null || item == null || !fromInventory.ContainsItem(item) || amount <= 0) return false;
        amount = Mathf.Min(amount, item.m_stack);
        if (fromInventory == this && amount == item.m_stack && GetItemAt(x, y) == null)
        {
            if (x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
            item.m_gridPos = new Vector2i(x, y);
            Changed();
            return true;
        }
        ItemDrop.ItemData at = GetItemAt(x, y);
        if (at == item) return false;
        // A whole stack dropped on a different item trades places with it.
        if (at != null && !Stacks(at, item) && amount == item.m_stack)
        {
            Vector2i from = item.m_gridPos;
            if (fromInventory == this)
            {
                at.m_gridPos = from;
                item.m_gridPos = new Vector2i(x, y);
                Changed();
                return true;
            }
            if (at.m_equipped) return false;
            m_inventory.Remove(at);
            fromInventory.m_inventory.Remove(item);
            at.m_gridPos = from;
            item.m_gridPos = new Vector2i(x, y);
            item.m_equipped = false;
            fromInventory.m_inventory.Add(at);
            m_inventory.Add(item);
            fromInventory.Changed();
            Changed();
            return true;
        }
        if (!AddItem(item, amount, x, y)) return false;
        fromInventory.RemoveItem(item, amount);
        return true;
    }

    public void MoveAll(Inventory fromInventory)
    {
        foreach (var it in fromInventory.GetAllItems().ToList())
            if (AddItem(it.Clone())) fromInventory.RemoveItem(it);
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item) { return RemoveItem(item, 1); }

    /// <summary>
    /// The worldLevelBased argument is ignored in this stub, so stacks of any world level are
    /// taken; the game's Inventory uses it to remove only items of the current world level.
    /// </summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var it in m_inventory.OrderBy(i => i.m_stack).ToList())
        {
            if (amount <= 0) break;
            if (it.m_shared.m_name != name || (itemQuality >= 0 && it.m_quality != itemQuality)) continue;
            int take = Mathf.Min(amount, it.m_stack);
            it.m_stack -= take;
            amount -= take;
            if (it.m_stack <= 0) m_inventory.Remove(it);
        }
        Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    Vector2i FindEmptySlot(bool topFirst)
    {
        if (topFirst)
        {
            for (int y = 0; y < m_height; y++)
                for (int x = 0; x < m_width; x++)
                    if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        else
        {
            for (int y = m_height - 1; y >= 0; y--)
                for (int x = 0; x < m_width; x++)
                    if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }

    internal void Changed()
    {
        m_totalWeight = 0f;
        foreach (var it in m_inventory) m_totalWeight += it.GetWeight();
        m_onChanged?.Invoke();
    }

    // Each stack by its prefab name with stack, durability, grid place, equipped flag, quality, variant, crafter and custom data.
    public void Save(ZPackage pkg)
    {
        pkg.Write(Version);
        pkg.Write(m_inventory.Count);
        foreach (var it in m_inventory)
        {
            pkg.Write(it.m_dropPrefab != null ? it.m_dropPrefab.name : "");
            pkg.Write(it.m_stack);
            pkg.Write(it.m_durability);
            pkg.Write(it.m_gridPos.x);
            pkg.Write(it.m_gridPos.y);
            pkg.Write(it.m_equipped);
            pkg.Write(it.m_quality);
            pkg.Write(it.m_variant);
            pkg.Write(it.m_crafterID);
            pkg.Write(it.m_crafterName ?? "");
            pkg.Write(it.m_worldLevel);
            pkg.Write(it.m_pickedUp);
            pkg.Write(it.m_customData.Count);
            foreach (var kv in it.m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value ?? ""); }
        }
    }

    public void Load(ZPackage pkg)
    {
        // This stub reads the version but always expects its own field layout, while the game's
        // Inventory reads fields depending on the saved version so that older saves still load.
        int version = pkg.ReadInt();
        int n = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < n; i++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            int x = pkg.ReadInt(), y = pkg.ReadInt();
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            int worldLevel = pkg.ReadInt();
            bool pickedUp = pkg.ReadBool();
            int customCount = pkg.ReadInt();
            var custom = new Dictionary<string, string>();
            for (int c = 0; c < customCount; c++) { string k = pkg.ReadString(); custom[k] = pkg.ReadString(); }
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_durability = durability;
            item.m_gridPos = new Vector2i(x, y);
            item.m_equipped = equipped;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_crafterID = crafterID;
            item.m_crafterName = crafterName;
            item.m_worldLevel = worldLevel;
            item.m_pickedUp = pickedUp;
            item.m_customData = custom;
            m_inventory.Add(item);
        }
        Changed();
    }
}
