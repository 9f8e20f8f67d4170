// Stand-in for the game's building pieces: Piece, PieceTable (a tool's build list), CraftingStation, StationExtension, WearNTear (piece health), PrivateArea (wards).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, Feasts = 5, Food = 6, Meads = 7, Max = 8, All = 100 }

    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Carpet }

    [Serializable]
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_extraAmountOnlyOneIngredient;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        public int GetAmount(int qualityLevel) { return qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel; }
    }

    public static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public PieceCategory m_category = PieceCategory.Misc;
    public int m_comfort;
    public ComfortGroup m_comfortGroup = ComfortGroup.None;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public bool m_repairPiece;
    public bool m_removePiece;
    public bool m_groundOnly;
    public bool m_groundPiece;
    public bool m_cultivatedGroundOnly;
    public bool m_waterPiece;
    public bool m_notOnWood;
    public bool m_canBeRemoved = true;
    public Heightmap.Biome m_onlyInBiome = Heightmap.Biome.None;
    public EffectList m_placeEffect = new EffectList();

    ZNetView m_nview;
    long m_creator;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_creator = m_nview.GetZDO().GetLong("creator", 0L);
        if (!s_allPieces.Contains(this)) s_allPieces.Add(this);
    }

    public void OnDestroy() { s_allPieces.Remove(this); }

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
            if (piece != null && Vector3.Distance(p, piece.transform.position) < radius) pieces.Add(piece);
    }

    public void SetCreator(long uid, Splatform.PlatformUserID platformUserID)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("creator", uid);
    }

    public long GetCreator()
    {
        if (m_nview != null && m_nview.IsValid()) return m_nview.GetZDO().GetLong("creator", m_creator);
        return m_creator;
    }

    public bool IsCreator() { return Player.m_localPlayer != null && GetCreator() == Player.m_localPlayer.GetPlayerID(); }

    public bool IsPlacedByPlayer() { return GetCreator() != 0L; }

    // Puts the recoverable resources on the ground where the piece stood.
    public void DropResources()
    {
        foreach (Requirement req in m_resources)
        {
            if (req.m_resItem == null || !req.m_recover || req.m_amount <= 0) continue;
            ItemDrop.ItemData item = req.m_resItem.m_itemData.Clone();
            item.m_dropPrefab = req.m_resItem.gameObject;
            ItemDrop.DropItem(item, req.m_amount, transform.position + Vector3.up * 0.5f, Quaternion.identity);
        }
    }

    public void DestroyPiece()
    {
        s_allPieces.Remove(this);
        if (m_nview != null && m_nview.IsValid() && ZNetScene.instance != null)
        {
            if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
            ZNetScene.instance.Destroy(gameObject);
        }
        else Destroy(gameObject);
    }
}

// A build tool's list of pieces, by category, with the current choice.
public partial class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
    public List<string> m_categoryLabels = new List<string>();
    public bool m_useCategories = true;
    public bool m_canRemovePieces = true;

    int m_selectedCategory;
    readonly Dictionary<Piece.PieceCategory, int> m_selected = new Dictionary<Piece.PieceCategory, int>();

    public Piece.PieceCategory GetSelectedCategory()
    {
        if (!m_useCategories || m_categories.Count == 0) return Piece.PieceCategory.All;
        return m_categories[Mathf.Clamp(m_selectedCategory, 0, m_categories.Count - 1)];
    }

    public void SetCategory(int index) { m_selectedCategory = Mathf.Clamp(index, 0, Mathf.Max(0, m_categories.Count - 1)); }

    public void NextCategory() { if (m_categories.Count > 0) m_selectedCategory = (m_selectedCategory + 1) % m_categories.Count; }

    public void PrevCategory() { if (m_categories.Count > 0) m_selectedCategory = (m_selectedCategory + m_categories.Count - 1) % m_categories.Count; }

    public List<Piece> GetPiecesInSelectedCategory() { return GetPiecesInCategory(GetSelectedCategory()); }

    List<Piece> GetPiecesInCategory(Piece.PieceCategory cat)
    {
        var list = new List<Piece>();
        foreach (GameObject go in m_pieces)
        {
            Piece p = go != null ? go.GetComponent<Piece>() : null;
            if (p != null && p.m_enabled && (cat == Piece.PieceCategory.All || p.m_category == cat)) list.Add(p);
        }
        return list;
    }

    public Piece GetSelectedPiece()
    {
        List<Piece> pieces = GetPiecesInSelectedCategory();
        if (pieces.Count == 0) return null;
        m_selected.TryGetValue(GetSelectedCategory(), out int i);
        return pieces[Mathf.Clamp(i, 0, pieces.Count - 1)];
    }

    public bool SetSelectedPiece(Piece p)
    {
        for (int c = 0; c < Mathf.Max(1, m_categories.Count); c++)
        {
            Piece.PieceCategory cat = m_categories.Count > 0 ? m_categories[c] : Piece.PieceCategory.All;
            List<Piece> pieces = GetPiecesInCategory(cat);
            for (int i = 0; i < pieces.Count; i++)
                if (pieces[i] == p || pieces[i].gameObject.name == p.gameObject.name)
                {
                    m_selectedCategory = c;
                    m_selected[cat] = i;
                    return true;
                }
        }
        return false;
    }
}

public partial class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    public static readonly List<CraftingStation> s_allStations = new List<CraftingStation>();

    public string m_name = "";
    public Sprite m_icon;
    public float m_discoverRange = 4f;
    public float m_rangeBuild = 20f;
    public float m_useDistance = 3f;
    public bool m_craftRequireRoof;
    public bool m_craftRequireFire;
    public Skills.SkillType m_craftingSkill = Skills.SkillType.Crafting;

    List<StationExtension> m_attachedExtensions = new List<StationExtension>();

    public void Awake()
    {
        m_attachedExtensions = new List<StationExtension>();
        if (!s_allStations.Contains(this)) s_allStations.Add(this);
    }

    public void OnDestroy() { s_allStations.Remove(this); }

    // The nearest station of that name (any name when null) whose build range covers the point.
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        CraftingStation best = null;
        float bestD = float.MaxValue;
        foreach (CraftingStation s in s_allStations)
        {
            if (s == null || (name != null && s.m_name != name)) continue;
            float d = Vector3.Distance(s.transform.position, point);
            if (d <= s.m_rangeBuild && d < bestD) { best = s; bestD = d; }
        }
        return best;
    }

    public int GetLevel(bool checkExtensions = true) { return 1 + (checkExtensions ? m_attachedExtensions.Count : 0); }

    internal void AddExtension(StationExtension e) { if (!m_attachedExtensions.Contains(e)) m_attachedExtensions.Add(e); }

    internal void RemoveExtension(StationExtension e) { m_attachedExtensions.Remove(e); }

    public string GetHoverText() { return Localize(m_name) + "\n[E] Use"; }

    public string GetHoverName() { return Localize(m_name); }

    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat || !(user is Player player) || player != Player.m_localPlayer) return false;
        if (Vector3.Distance(transform.position, user.transform.position) > m_useDistance) return false;
        player.SetCraftingStation(this);
        if (InventoryGui.instance != null) InventoryGui.instance.Show(null, 3);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

    static string Localize(string s) { return Localization.instance != null ? Localization.instance.Localize(s) : s; }
}

// An upgrade placed next to a station (e.g. a chopping block by the workbench): raises the station's level.
public partial class StationExtension : MonoBehaviour
{
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;

    CraftingStation m_attached;

    public void Start()
    {
        string name = m_craftingStation != null ? m_craftingStation.m_name : null;
        foreach (CraftingStation s in CraftingStation.s_allStations)
            if (s != null && s.m_name == name && Vector3.Distance(s.transform.position, transform.position) <= m_maxStationDistance)
            {
                m_attached = s;
                s.AddExtension(this);
                break;
            }
    }

    public void OnDestroy() { if (m_attached != null) m_attached.RemoveExtension(this); }
}

// A piece's health: blows wear it down, at zero it breaks and drops its resources.
public partial class WearNTear : MonoBehaviour, IDestructible
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient }

    public float m_health = 100f;
    public MaterialType m_materialType = MaterialType.Wood;
    public bool m_noRoofWear = true;
    /// <summary>
    /// Neither wear flag is ever read here, and no support or weather wear is applied, so a piece
    /// loses health only through Damage. The game's WearNTear also breaks unsupported pieces and
    /// wears down uncovered ones.
    /// </summary>
    public bool m_noSupportWear = true;
    public bool m_burnable = true;
    public HitData.DamageModifiers m_damages;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();

    ZNetView m_nview;
    Piece m_piece;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        IDestructibleRegistry.All.Add(this);
    }

    public void OnDestroy() { IDestructibleRegistry.All.Remove(this); }

    public float GetHealth()
    {
        if (m_nview != null && m_nview.IsValid()) return m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health);
        return m_currentHealth < 0f ? m_health : m_currentHealth;
    }

    float m_currentHealth = -1f;

    void SetHealth(float h)
    {
        m_currentHealth = h;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, h);
    }

    public float GetHealthPercentage() { return m_health > 0f ? Mathf.Clamp01(GetHealth() / m_health) : 0f; }

    public void OnPlaced() { SetHealth(m_health); }

    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
        {
            var pkg = new ZPackage();
            hit.Serialize(pkg);
            m_nview.InvokeRPC("RPC_WNTDamage", pkg);
            return;
        }
        RPC_Damage(0L, hit);
    }

    public void Start()
    {
        if (m_nview != null && m_nview.IsValid())
            m_nview.Register<ZPackage>("RPC_WNTDamage", (sender, pkg) => { var hit = new HitData(); hit.Deserialize(pkg); RPC_Damage(sender, hit); });
    }

    void RPC_Damage(long sender, HitData hit)
    {
        if (GetHealth() <= 0f) return;
        hit.ApplyResistance(m_damages, out HitData.DamageModifier mod);
        float damage = hit.GetTotalDamage();
        if (damage <= 0f) return;
        if (m_hitEffect != null) m_hitEffect.Create(hit.m_point, Quaternion.identity, transform, 1f, -1, ZDOID.None);
        float h = GetHealth() - damage;
        SetHealth(h);
        if (h <= 0f) Destroy(hit, false);
    }

    // Taking a piece down goes through Destroy, as a broken piece does.
    public void Remove(bool blockDrop = false) { Destroy(null, blockDrop); }

    public void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        if (m_destroyedEffect != null) m_destroyedEffect.Create(transform.position, transform.rotation, transform, 1f, -1, ZDOID.None);
        if (m_piece != null && !blockDrop) m_piece.DropResources();
        if (m_piece != null) m_piece.DestroyPiece();
        else UnityEngine.Object.Destroy(gameObject);
    }
}

// A ward: inside its radius only permitted players may build, open or use things.
public partial class PrivateArea : MonoBehaviour, Hoverable, Interactable
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public string m_name = "Guard stone";
    public float m_radius = 32f;
    public bool m_enabledByDefault = true;

    ZNetView m_nview;
    Piece m_piece;
    bool m_enabled;
    List<long> m_permitted = new List<long>();

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_enabled = m_enabledByDefault;
        m_permitted = new List<long>();
        if (m_nview != null && m_nview.IsValid())
        {
            ZDO z = m_nview.GetZDO();
            m_enabled = z.GetBool("enabled", m_enabledByDefault);
            int n = z.GetInt("permitted", 0);
            for (int i = 0; i < n; i++) m_permitted.Add(z.GetLong("pu_id" + i, 0L));
        }
        if (!m_allAreas.Contains(this)) m_allAreas.Add(this);
    }

    public void OnDestroy() { m_allAreas.Remove(this); }

    /// <summary>
    /// The flag is cached in Awake and changed only by a local toggle, so a change another client
    /// writes to the ZDO is not seen. The game reads the flag from the ZDO on each call.
    /// </summary>
    public bool IsEnabled() { return m_enabled; }

    void SetEnabled(bool enabled)
    {
        m_enabled = enabled;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("enabled", enabled);
    }

    /// <summary>
    /// Only the ids are stored, under "pu_id" plus the index. The game's ward also keeps each
    /// permitted player's name beside the id. The list is read once in Awake, so another client's
    /// edits are not picked up either.
    /// </summary>
    void SavePermitted()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO z = m_nview.GetZDO();
        z.Set("permitted", m_permitted.Count);
        for (int i = 0; i < m_permitted.Count; i++) z.Set("pu_id" + i, m_permitted[i]);
    }

    public bool IsPermitted(long playerID)
    {
        return (m_piece != null && m_piece.GetCreator() == playerID) || m_permitted.Contains(playerID);
    }

    public bool IsInside(Vector3 point, float radius) { return Vector3.Distance(transform.position, point) < m_radius + radius; }

    // False when the point lies inside an active ward the local player is not permitted in.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        Player p = Player.m_localPlayer;
        long id = p != null ? p.GetPlayerID() : 0L;
        foreach (PrivateArea area in m_allAreas)
        {
            if (area == null || !area.IsEnabled() || !area.IsInside(point, radius)) continue;
            if (area.IsPermitted(id)) continue;
            if (flash && p != null) p.Message(MessageHud.MessageType.Center, "$msg_privatezone");
            return false;
        }
        return true;
    }

    public string GetHoverText()
    {
        string state = m_enabled ? "$piece_guardstone_active" : "$piece_guardstone_inactive";
        return Localize(m_name) + " (" + Localize(state) + ")\n" + (m_piece != null && m_piece.IsCreator() ? "[E] Toggle" : "[E] Add/remove yourself");
    }

    public string GetHoverName() { return Localize(m_name); }

    // The owner switches the ward on and off; anyone else adds or removes themselves from the permitted list.
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold || !(human is Player player)) return false;
        if (m_piece != null && m_piece.GetCreator() == player.GetPlayerID()) { SetEnabled(!m_enabled); return true; }
        if (m_enabled) return false;
        long id = player.GetPlayerID();
        if (!m_permitted.Remove(id)) m_permitted.Add(id);
        SavePermitted();
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

    static string Localize(string s) { return Localization.instance != null ? Localization.instance.Localize(s) : s; }
}
