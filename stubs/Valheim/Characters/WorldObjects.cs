// Stand-in for the game's world objects: containers, traders, pickables, trees, logs, rocks, destructibles, plants, smelters, fermenters, fires, cooking stations, beds, drop tables, ships.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public partial interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

// What the player can look at and use, found by distance (there are no physics raycasts here).
public static partial class Interactables
{
    static readonly List<Component> s_all = new List<Component>();

    public static void Add(Component c) { if (!s_all.Contains(c)) s_all.Add(c); }

    public static void Remove(Component c) { s_all.Remove(c); }

    public static IEnumerable<GameObject> Candidates()
    {
        foreach (Component c in s_all.ToArray()) if (c != null) yield return c.gameObject;
        foreach (Piece p in Piece.s_allPieces.ToArray())
            if (p != null && (p.GetComponent<Interactable>() != null || p.GetComponent<Hoverable>() != null)) yield return p.gameObject;
    }
}

static partial class Loc
{
    public static string T(string s) { return Localization.instance != null ? Localization.instance.Localize(s) : s; }
}

[Serializable]
public partial class DropTable
{
    [Serializable]
    public partial struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    public List<GameObject> GetDropList()
    {
        var list = new List<GameObject>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) return list;
        int n = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < n; i++)
        {
            // Picks an entry uniformly and ignores m_weight and m_oneOfEach, unlike the game's
            // DropTable, which chooses entries by weight and, with m_oneOfEach, drops each entry
            // at most once.
            DropData d = m_drops[UnityEngine.Random.Range(0, m_drops.Count)];
            int stack = UnityEngine.Random.Range(Mathf.Max(1, d.m_stackMin), Mathf.Max(1, d.m_stackMax) + 1);
            for (int s = 0; s < stack; s++) list.Add(d.m_item);
        }
        return list;
    }

    // Each drop is made from its prefab as a world item lying there, for a player to pick up.
    public void DropAt(Vector3 position)
    {
        foreach (GameObject go in GetDropList())
            if (go != null && go.GetComponent<ItemDrop>() != null)
                UnityEngine.Object.Instantiate(go, position + new Vector3(UnityEngine.Random.Range(-0.5f, 0.5f), 0.3f, UnityEngine.Random.Range(-0.5f, 0.5f)), Quaternion.identity);
    }
}

public partial class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Chest";
    public int m_width = 5;
    public int m_height = 3;
    public bool m_checkGuardStone = true;

    Inventory m_inventory;
    ZNetView m_nview;
    bool m_loading;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        Load();
        Interactables.Add(this);
    }

    public void OnDestroy() { Interactables.Remove(this); }

    public Inventory GetInventory() { return m_inventory; }

    void Load()
    {
        ZDO z = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        byte[] data = z != null ? z.GetByteArray("items") : null;
        if (data == null || data.Length == 0) return;
        m_loading = true;
        m_inventory.Load(new ZPackage(data));
        m_loading = false;
    }

    void OnContainerChanged()
    {
        if (m_loading) return;
        ZDO z = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        if (z == null) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        z.Set("items", pkg.GetArray());
    }

    /// <summary>
    /// Always grants access in this stub, unlike the game's container, which refuses a private
    /// chest to anyone but its creator.
    /// </summary>
    public bool CheckAccess(long playerID) { return true; }

    public string GetHoverText() { return Loc.T(m_name) + (m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : "") + "\n[E] Open"; }

    public string GetHoverName() { return Loc.T(m_name); }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player player) || player != Player.m_localPlayer) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return false;
        // The one who opens it takes it over, with what the world has in it now.
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
        {
            m_nview.ClaimOwnership();
            Load();
        }
        if (InventoryGui.instance != null) InventoryGui.instance.Show(this, 1);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
}

public partial class Trader : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public partial class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
        public string m_name = "";
        public string m_tooltip = "";
        public Sprite m_icon;
    }

    public string m_name = "Haldor";
    public float m_standRange = 15f;
    public float m_greetRange = 5f;
    public float m_byeRange = 5f;
    public List<TradeItem> m_items = new List<TradeItem>();
    public List<string> m_randomTalk = new List<string>();
    public List<string> m_randomGreets = new List<string>();
    public List<string> m_randomGoodbye = new List<string>();
    public List<string> m_randomStartTrade = new List<string>();
    public List<string> m_randomBuy = new List<string>();
    public List<string> m_randomSell = new List<string>();

    public void Awake() { Interactables.Add(this); }

    public void OnDestroy() { Interactables.Remove(this); }

    public List<TradeItem> GetAvailableItems()
    {
        var list = new List<TradeItem>();
        foreach (TradeItem t in m_items)
            if (t.m_prefab != null && (string.IsNullOrEmpty(t.m_requiredGlobalKey) || (Game.instance != null && Game.instance.GetGlobalKey(t.m_requiredGlobalKey))))
                list.Add(t);
        return list;
    }

    void Say(List<string> texts)
    {
        if (texts.Count == 0 || Player.m_localPlayer == null) return;
        Player.m_localPlayer.Message(MessageHud.MessageType.Center, Loc.T(m_name) + ": " + Loc.T(texts[UnityEngine.Random.Range(0, texts.Count)]));
    }

    public void OnBought(TradeItem item) { Say(m_randomBuy); }

    public void OnSold() { Say(m_randomSell); }

    public string GetHoverText() { return Loc.T(m_name) + "\n[E] Trade"; }

    public string GetHoverName() { return Loc.T(m_name); }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player player) || player != Player.m_localPlayer) return false;
        Say(m_randomStartTrade);
        if (StoreGui.instance != null) StoreGui.instance.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
}

// A bush, mushroom or crop: E drops its item beside it (the player picks it up); it grows back after a while.
public partial class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public string m_overrideName = "";
    public float m_respawnTimeMinutes = 60f;
    public EffectList m_pickEffector = new EffectList();

    ZNetView m_nview;
    bool m_picked;
    double m_pickedTime;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid())
        {
            m_picked = m_nview.GetZDO().GetBool("picked", false);
            m_pickedTime = m_nview.GetZDO().GetLong("picked_time", 0L) / 1000.0;
        }
        Interactables.Add(this);
    }

    public void OnDestroy() { Interactables.Remove(this); }

    public void Update()
    {
        if (!m_picked || m_respawnTimeMinutes <= 0f || ZNet.instance == null) return;
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        if (ZNet.instance.GetTimeSeconds() - m_pickedTime > m_respawnTimeMinutes * 60.0) SetPicked(false);
    }

    void SetPicked(bool picked)
    {
        m_picked = picked;
        m_pickedTime = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("picked", picked);
        m_nview.GetZDO().Set("picked_time", (long)(m_pickedTime * 1000.0));
    }

    public bool CanBePicked() { return !m_picked && m_itemPrefab != null; }

    string ItemName()
    {
        if (!string.IsNullOrEmpty(m_overrideName)) return m_overrideName;
        ItemDrop d = m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>() : null;
        return d != null ? d.m_itemData.m_shared.m_name : "";
    }

    public string GetHoverText() { return m_picked ? "" : Loc.T(ItemName()) + "\n[E] Pick"; }

    public string GetHoverName() { return Loc.T(ItemName()); }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !CanBePicked() || character == null) return false;
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) m_nview.ClaimOwnership();
        if (m_itemPrefab.GetComponent<ItemDrop>() == null) return false;
        ItemDrop drop = UnityEngine.Object.Instantiate(m_itemPrefab, transform.position + Vector3.up * 0.2f, Quaternion.identity).GetComponent<ItemDrop>();
        drop.m_itemData.m_stack = m_amount;
        drop.Save();
        if (m_pickEffector != null) m_pickEffector.Create(transform.position, Quaternion.identity, null, 1f, -1, ZDOID.None);
        SetPicked(true);
        if (character == Player.m_localPlayer && Game.instance != null)
        {
            string n = m_itemPrefab.name.ToLowerInvariant();
            PlayerStatType stat = n.Contains("mushroom") ? PlayerStatType.HarvestMushroom
                : n.Contains("berr") ? PlayerStatType.HarvestBerry : PlayerStatType.HarvestCrop;
            Game.instance.IncrementPlayerStat(stat);
        }
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
}

// Shared plain behaviour of trees, logs and rocks: chop or pickaxe damage at or above the tool tier wears the health down; at zero the drops fall and the object goes.
public abstract partial class ResourceObject : MonoBehaviour, IDestructible
{
    public float m_health = 50f;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damageModifiers;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();

    protected ZNetView m_nview;
    float m_current = -1f;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        IDestructibleRegistry.All.Add((IDestructible)this);
    }

    public virtual void OnDestroy() { IDestructibleRegistry.All.Remove((IDestructible)this); }

    protected float GetHealth()
    {
        if (m_nview != null && m_nview.IsValid()) return m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health);
        return m_current < 0f ? m_health : m_current;
    }

    protected void SetHealth(float h)
    {
        m_current = h;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, h);
    }

    public abstract void Damage(HitData hit);

    protected abstract float ToolDamage(HitData hit);

    // Returns true when this blow finished the object.
    protected bool ApplyHit(HitData hit, Skills.SkillType skill, PlayerStatType hitStat, PlayerStatType doneStat)
    {
        if (GetHealth() <= 0f || hit.m_toolTier < m_minToolTier) return false;
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) m_nview.ClaimOwnership();
        hit.ApplyResistance(m_damageModifiers, out HitData.DamageModifier mod);
        float damage = ToolDamage(hit);
        if (damage <= 0f) return false;
        if (m_hitEffect != null) m_hitEffect.Create(hit.m_point, Quaternion.identity, transform, 1f, -1, ZDOID.None);
        Character attacker = hit.GetAttacker();
        bool local = attacker != null && attacker == Player.m_localPlayer;
        if (attacker != null) attacker.RaiseSkill(skill, 1f);
        if (local && Game.instance != null) Game.instance.IncrementPlayerStat(hitStat);
        float h = GetHealth() - damage;
        SetHealth(h);
        if (h > 0f) return false;
        if (local && Game.instance != null) Game.instance.IncrementPlayerStat(doneStat);
        if (m_destroyedEffect != null) m_destroyedEffect.Create(transform.position, transform.rotation, transform, 1f, -1, ZDOID.None);
        OnDestroyed();
        if (m_nview != null && m_nview.IsValid() && ZNetScene.instance != null)
        {
            if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
            ZNetScene.instance.Destroy(gameObject);
        }
        else Destroy(gameObject);
        return true;
    }

    protected virtual void OnDestroyed() { m_dropWhenDestroyed.DropAt(transform.position); }
}

public partial class TreeBase : ResourceObject
{
    public GameObject m_logPrefab;

    public override void Damage(HitData hit) { ApplyHit(hit, Skills.SkillType.WoodCutting, PlayerStatType.TreeChops, PlayerStatType.Tree); }

    protected override float ToolDamage(HitData hit) { return hit.m_damage.m_chop; }

    // A felled tree leaves its log (or, without one, its wood).
    protected override void OnDestroyed()
    {
        if (m_logPrefab != null) UnityEngine.Object.Instantiate(m_logPrefab, transform.position + Vector3.up, transform.rotation);
        else base.OnDestroyed();
    }
}

public partial class TreeLog : ResourceObject
{
    public GameObject m_subLogPrefab;

    public override void Damage(HitData hit) { ApplyHit(hit, Skills.SkillType.WoodCutting, PlayerStatType.LogChops, PlayerStatType.Logs); }

    protected override float ToolDamage(HitData hit) { return hit.m_damage.m_chop; }

    protected override void OnDestroyed()
    {
        if (m_subLogPrefab != null) UnityEngine.Object.Instantiate(m_subLogPrefab, transform.position, transform.rotation);
        base.OnDestroyed();
    }
}

public partial class MineRock : ResourceObject
{
    public string m_name = "Rock";

    public override void Damage(HitData hit) { ApplyHit(hit, Skills.SkillType.Pickaxes, PlayerStatType.MineHits, PlayerStatType.Mines); }

    protected override float ToolDamage(HitData hit) { return hit.m_damage.m_pickaxe; }
}

public partial class MineRock5 : ResourceObject
{
    public string m_name = "Rock";

    /// <summary>
    /// One health value covers the whole rock here, unlike the game's MineRock5, which keeps health
    /// per hit area and breaks the rock area by area.
    /// </summary>
    public override void Damage(HitData hit) { ApplyHit(hit, Skills.SkillType.Pickaxes, PlayerStatType.MineHits, PlayerStatType.Mines); }

    protected override float ToolDamage(HitData hit) { return hit.m_damage.m_pickaxe; }
}

public partial class Destructible : ResourceObject
{
    public override void Damage(HitData hit) { ApplyHit(hit, Skills.SkillType.None, PlayerStatType.EnemyHits, PlayerStatType.Mines); }

    protected override float ToolDamage(HitData hit) { return hit.GetTotalDamage(); }
}

// A sapling or crop: once grown it turns into its grown prefab (usually a Pickable).
public partial class Plant : MonoBehaviour
{
    public string m_name = "Plant";
    public float m_growTime = 3000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];

    ZNetView m_nview;
    /// <summary>
    /// Held only in memory and set on the first owner update, so growth starts over when the object
    /// is reloaded; the game's plant keeps its plant time in its ZDO.
    /// </summary>
    double m_plantTime = -1;

    public void Awake() { m_nview = GetComponent<ZNetView>(); }

    float GetGrowTime() { return m_growTime; }

    public void Update()
    {
        if (ZNet.instance == null || (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())) return;
        if (m_plantTime < 0) m_plantTime = ZNet.instance.GetTimeSeconds();
        // Grows on elapsed time alone and always into the first grown prefab, unlike the game's
        // plant, which also needs a suitable biome and free space and picks a random grown prefab.
        if (ZNet.instance.GetTimeSeconds() - m_plantTime < GetGrowTime() || m_grownPrefabs.Length == 0) return;
        UnityEngine.Object.Instantiate(m_grownPrefabs[0], transform.position, transform.rotation);
        if (m_nview != null && m_nview.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

// Turns ore into bars: each product needs fuel and time.
public partial class Smelter : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public partial class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "Smelter";
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 20;
    public int m_fuelPerProduct = 2;
    public float m_secPerProduct = 30f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    /// <summary>
    /// Queued ore, fuel and finished products live only in this object, unlike the game's smelter,
    /// which stores them in its ZDO so they survive reloads and are shared.
    /// </summary>
    Queue<ItemConversion> m_queue = new Queue<ItemConversion>();
    int m_fuel;
    double m_accumulator;
    double m_lastTime = -1;
    List<ItemConversion> m_done = new List<ItemConversion>();

    public void Awake()
    {
        m_queue = new Queue<ItemConversion>();
        m_done = new List<ItemConversion>();
        Interactables.Add(this);
    }

    public void OnDestroy() { Interactables.Remove(this); }

    double GetDeltaTime()
    {
        double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
        double dt = m_lastTime < 0 ? 0 : now - m_lastTime;
        m_lastTime = now;
        return dt;
    }

    public void Update()
    {
        m_accumulator += GetDeltaTime();
        while (m_queue.Count > 0 && m_fuel >= m_fuelPerProduct && m_accumulator >= m_secPerProduct)
        {
            m_accumulator -= m_secPerProduct;
            m_fuel -= m_fuelPerProduct;
            m_done.Add(m_queue.Dequeue());
        }
        if (m_queue.Count == 0 || m_fuel < m_fuelPerProduct) m_accumulator = Math.Min(m_accumulator, m_secPerProduct);
    }

    bool OnAddOre(Humanoid user, ItemDrop.ItemData item)
    {
        if (user == null || m_queue.Count >= m_maxOre) return false;
        foreach (ItemConversion c in m_conversion)
        {
            if (c.m_from == null) continue;
            string name = c.m_from.m_itemData.m_shared.m_name;
            if (item != null && item.m_shared.m_name != name) continue;
            if (user.GetInventory().CountItems(name) <= 0) continue;
            user.GetInventory().RemoveItem(name, 1);
            m_queue.Enqueue(c);
            return true;
        }
        return false;
    }

    bool OnAddFuel(Humanoid user, ItemDrop.ItemData item)
    {
        if (user == null || m_fuelItem == null || m_fuel >= m_maxFuel) return false;
        string name = m_fuelItem.m_itemData.m_shared.m_name;
        if (user.GetInventory().CountItems(name) <= 0) return false;
        user.GetInventory().RemoveItem(name, 1);
        m_fuel++;
        return true;
    }

    bool OnEmpty(Humanoid user)
    {
        if (m_done.Count == 0) return false;
        foreach (ItemConversion c in m_done)
        {
            if (c.m_to == null) continue;
            ItemDrop.ItemData item = c.m_to.m_itemData.Clone();
            item.m_dropPrefab = c.m_to.gameObject;
            ItemDrop.DropItem(item, 1, transform.position + transform.forward + Vector3.up * 0.5f, Quaternion.identity);
        }
        m_done.Clear();
        return true;
    }

    public string GetHoverText() { return Loc.T(m_name) + " (ore " + m_queue.Count + "/" + m_maxOre + ", fuel " + m_fuel + "/" + m_maxFuel + ", done " + m_done.Count + ")"; }

    public string GetHoverName() { return Loc.T(m_name); }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        if (OnEmpty(user)) return true;
        return alt ? OnAddFuel(user, null) : OnAddOre(user, null) || OnAddFuel(user, null);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return OnAddOre(user, item) || OnAddFuel(user, item); }
}

// Mead base in, mead out after the fermentation time.
public partial class Fermenter : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Fermenter";
    public float m_fermentationDuration = 2400f;
    public ItemDrop m_from;
    public ItemDrop m_to;
    public int m_toAmount = 6;

    /// <summary>
    /// The start time lives only in memory here, unlike the game's fermenter, which keeps its state
    /// in its ZDO.
    /// </summary>
    double m_startTime = -1;

    public void Awake() { Interactables.Add(this); }

    public void OnDestroy() { Interactables.Remove(this); }

    double GetFermentationTime() { return m_startTime < 0 || ZNet.instance == null ? 0 : ZNet.instance.GetTimeSeconds() - m_startTime; }

    public string GetHoverText() { return Loc.T(m_name) + (m_startTime < 0 ? " (empty)" : GetFermentationTime() >= m_fermentationDuration ? " (ready)" : " (fermenting)"); }

    public string GetHoverName() { return Loc.T(m_name); }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // E on an empty fermenter puts in a mead base from the inventory.
        if (!hold && user != null && m_startTime < 0 && m_from != null)
        {
            ItemDrop.ItemData mead = user.GetInventory().GetAllItems().Find(i => i.m_shared.m_name == m_from.m_itemData.m_shared.m_name);
            return mead != null && UseItem(user, mead);
        }
        if (hold || user == null || m_startTime < 0 || GetFermentationTime() < m_fermentationDuration || m_to == null) return false;
        ItemDrop.ItemData item = m_to.m_itemData.Clone();
        item.m_dropPrefab = m_to.gameObject;
        ItemDrop.DropItem(item, m_toAmount, transform.position + Vector3.up, Quaternion.identity);
        m_startTime = -1;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_startTime >= 0 || m_from == null || item == null || item.m_shared.m_name != m_from.m_itemData.m_shared.m_name) return false;
        user.GetInventory().RemoveOneItem(item);
        m_startTime = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0;
        return true;
    }
}

// A fire: fuel burns down over time; E adds fuel from the inventory.
public partial class Fireplace : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Campfire";
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3000f;
    public ItemDrop m_fuelItem;

    /// <summary>
    /// Fuel lives only in this field and is never written to network data, unlike the game's fire,
    /// which keeps fuel in its ZDO.
    /// </summary>
    float m_fuel = -1f;

    public void Awake()
    {
        if (m_fuel < 0f) m_fuel = m_startFuel;
        Interactables.Add(this);
    }

    public void OnDestroy() { Interactables.Remove(this); }

    /// <summary>
    /// Burns by frame time, so fuel drops only while the object updates; the game's fire burns by
    /// network time and catches up after its area was unloaded.
    /// </summary>
    public void Update() { if (m_fuel > 0f && m_secPerFuel > 0f) m_fuel = Mathf.Max(0f, m_fuel - Time.deltaTime / m_secPerFuel); }

    public bool IsBurning() { return m_fuel > 0f; }

    public string GetHoverText() { return Loc.T(m_name) + " (" + Mathf.CeilToInt(m_fuel) + "/" + m_maxFuel + ")\n[E] Add fuel"; }

    public string GetHoverName() { return Loc.T(m_name); }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user == null || m_fuelItem == null || m_fuel > m_maxFuel - 1f) return false;
        string name = m_fuelItem.m_itemData.m_shared.m_name;
        if (user.GetInventory().CountItems(name) <= 0) { user.Message(MessageHud.MessageType.Center, "$msg_outof " + name); return false; }
        user.GetInventory().RemoveItem(name, 1);
        m_fuel += 1f;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null || m_fuelItem == null || item.m_shared.m_name != m_fuelItem.m_itemData.m_shared.m_name || m_fuel > m_maxFuel - 1f) return false;
        user.GetInventory().RemoveOneItem(item);
        m_fuel += 1f;
        return true;
    }
}

// Raw food on the grill cooks over time and is taken off when done.
public partial class CookingStation : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public partial class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public string m_name = "Cooking station";
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public int m_slots = 2;

    /// <summary>
    /// Slots and cook progress live only in memory here, unlike the game's cooking station, which
    /// stores them in its ZDO.
    /// </summary>
    List<KeyValuePair<ItemConversion, float>> m_cooking = new List<KeyValuePair<ItemConversion, float>>();

    public void Awake()
    {
        m_cooking = new List<KeyValuePair<ItemConversion, float>>();
        Interactables.Add(this);
    }

    public void OnDestroy() { Interactables.Remove(this); }

    float GetDeltaTime() { return Time.deltaTime; }

    public void Update()
    {
        float dt = GetDeltaTime();
        for (int i = 0; i < m_cooking.Count; i++) m_cooking[i] = new KeyValuePair<ItemConversion, float>(m_cooking[i].Key, m_cooking[i].Value + dt);
    }

    bool OnAddFoodSwitch(Humanoid user, ItemDrop.ItemData item)
    {
        if (user == null || m_cooking.Count >= m_slots) return false;
        foreach (ItemConversion c in m_conversion)
        {
            if (c.m_from == null) continue;
            string name = c.m_from.m_itemData.m_shared.m_name;
            if ((item != null && item.m_shared.m_name != name) || user.GetInventory().CountItems(name) <= 0) continue;
            user.GetInventory().RemoveItem(name, 1);
            m_cooking.Add(new KeyValuePair<ItemConversion, float>(c, 0f));
            return true;
        }
        return false;
    }

    /// <summary>
    /// Always false in this stub, so no fuel is ever taken, whereas the game's fuelled cooking
    /// stations accept their fuel item.
    /// </summary>
    bool OnAddFuelSwitch(Humanoid user, ItemDrop.ItemData item) { return false; }

    bool OnInteract(Humanoid user)
    {
        for (int i = 0; i < m_cooking.Count; i++)
        {
            if (m_cooking[i].Value < m_cooking[i].Key.m_cookTime || m_cooking[i].Key.m_to == null) continue;
            ItemDrop.ItemData item = m_cooking[i].Key.m_to.m_itemData.Clone();
            item.m_dropPrefab = m_cooking[i].Key.m_to.gameObject;
            m_cooking.RemoveAt(i);
            if (!user.GetInventory().AddItem(item)) ItemDrop.DropItem(item, 1, transform.position + Vector3.up, Quaternion.identity);
            if (user == Player.m_localPlayer && Game.instance != null) Game.instance.IncrementPlayerStat(PlayerStatType.CraftGrill);
            return true;
        }
        return false;
    }

    public string GetHoverText() { return Loc.T(m_name) + " (" + m_cooking.Count + "/" + m_slots + ")"; }

    public string GetHoverName() { return Loc.T(m_name); }

    public bool Interact(Humanoid user, bool hold, bool alt) { return !hold && (OnInteract(user) || OnAddFoodSwitch(user, null)); }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return OnAddFoodSwitch(user, item); }
}

// E on your own bed sets your spawn point, and at night puts you to sleep; on an unowned bed it claims it.
public partial class Bed : MonoBehaviour, Hoverable, Interactable
{
    ZNetView m_nview;
    long m_owner;
    string m_ownerName = "";

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) { m_owner = m_nview.GetZDO().GetLong("owner", 0L); m_ownerName = m_nview.GetZDO().GetString("ownerName", ""); }
    }

    public long GetOwner() { return m_owner; }

    void SetOwner(long uid, string name)
    {
        m_owner = uid;
        m_ownerName = name;
        if (m_nview != null && m_nview.IsValid()) { m_nview.GetZDO().Set("owner", uid); m_nview.GetZDO().Set("ownerName", name); }
    }

    public string GetHoverText()
    {
        bool sleep = m_owner != 0L && Player.m_localPlayer != null && m_owner == Player.m_localPlayer.GetPlayerID() && EnvMan.instance != null && EnvMan.instance.IsNight();
        return (m_owner == 0L ? "$piece_bed_unclaimed" : m_ownerName) + (sleep ? "\n[E] Sleep" : "\n[E] Set spawn");
    }

    public string GetHoverName() { return "$piece_bed"; }

    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        if (repeat || !(human is Player player) || player != Player.m_localPlayer) return false;
        if (m_owner != 0L && m_owner != player.GetPlayerID()) return false;
        bool mine = m_owner != 0L;
        SetOwner(player.GetPlayerID(), player.GetPlayerName());
        if (Game.instance != null)
        {
            string world = ZNet.instance != null ? ZNet.instance.GetWorldName() : "";
            Game.instance.GetPlayerProfile().SetCustomSpawnPoint(world, transform.position + Vector3.up * 0.5f);
        }
        player.Message(MessageHud.MessageType.Center, "$msg_spawnpointset");
        if (mine && EnvMan.instance != null && EnvMan.instance.IsNight()) player.SetSleeping(true);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
}

// Ships are not simulated here; the type exists for the calls that ask whether a player steers one.
public partial class ShipControlls : MonoBehaviour { }

public partial class Ship : MonoBehaviour { }
