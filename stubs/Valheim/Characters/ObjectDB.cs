// Stand-in for the game's ObjectDB (the item, recipe and status-effect database) and Recipe.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    public int GetRequiredStationLevel(int quality) { return Mathf.Max(1, m_minStationLevel) + Mathf.Max(0, quality - 1); }

    public CraftingStation GetRequiredStation(int quality) { return m_craftingStation != null ? m_craftingStation : m_repairStation; }
}

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<TerrainOp> m_terrainOps = new List<TerrainOp>();

    Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    public void Awake()
    {
        instance = this;
        // With an empty item list, this stub fills itself from Catalogue. The game's database has
        // its item, recipe and effect lists assigned on its prefab.
        if (m_items.Count == 0) Catalogue.FillObjectDB(this);
        UpdateRegisters();
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        m_terrainOps = new List<TerrainOp>(other.m_terrainOps);
        UpdateRegisters();
    }

    void UpdateRegisters()
    {
        m_itemByHash = new Dictionary<int, GameObject>();
        foreach (GameObject go in m_items)
            if (go != null) m_itemByHash[go.name.GetStableHashCode()] = go;
    }

    public GameObject GetItemPrefab(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        GameObject go = GetItemPrefab(name.GetStableHashCode());
        if (go != null) return go;
        // The scan by name runs only when the hash lookup misses. The game's lookup by name goes
        // through the hash table alone.
        foreach (GameObject item in m_items) if (item != null && item.name == name) return item;
        return null;
    }

    public GameObject GetItemPrefab(int hash) { return m_itemByHash.TryGetValue(hash, out GameObject go) ? go : null; }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_StatusEffects) if (se != null && se.NameHash() == nameHash) return se;
        return null;
    }

    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        foreach (Recipe r in m_recipes)
            if (r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name) return r;
        return null;
    }

    public List<ItemDrop> GetAllItems(ItemDrop.ItemData.ItemType type, string startWith)
    {
        var list = new List<ItemDrop>();
        foreach (GameObject go in m_items)
        {
            ItemDrop d = go != null ? go.GetComponent<ItemDrop>() : null;
            if (d != null && d.m_itemData.m_shared.m_itemType == type && go.name.StartsWith(startWith ?? "", StringComparison.Ordinal)) list.Add(d);
        }
        return list;
    }
}
