// Stand-in for the game's ItemDrop (an item lying in the world) with ItemData (one stack) and SharedData (the item kind).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public bool m_autoPickup = true;
    public ItemData m_itemData = new ItemData();

    ZNetView m_nview;
    float m_spawnTime;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_spawnTime = Time.time;
        // The owner hands the item to whoever asks first.
        if (m_nview != null && m_nview.IsValid()) m_nview.Register("RPC_RequestOwn", (long sender) => { if (m_nview.IsOwner()) m_nview.GetZDO().SetOwner(sender); });
        // Each object gets its own stack, sharing the kind's SharedData.
        m_itemData = m_itemData.Clone();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
        ZDO z = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        if (z != null)
        {
            int stack = z.GetInt("stack", 0);
            if (stack > 0) m_itemData.m_stack = stack;
            int quality = z.GetInt("quality", 0);
            if (quality > 0) m_itemData.m_quality = quality;
        }
        if (!s_instances.Contains(this)) s_instances.Add(this);
    }

    public void OnDestroy() { s_instances.Remove(this); }

    public bool CanPickup(bool autoPickupDelay = true)
    {
        if (autoPickupDelay && Time.time - m_spawnTime <= 0.5f) return false;
        // Only the item's owner picks it up; anyone else asks for it and tries again.
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) { m_nview.InvokeRPC("RPC_RequestOwn"); return false; }
        return true;
    }

    public void Destroy()
    {
        s_instances.Remove(this);
        if (m_nview != null && m_nview.IsValid() && ZNetScene.instance != null)
        {
            if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
            ZNetScene.instance.Destroy(gameObject);
        }
        else UnityEngine.Object.Destroy(gameObject);
    }

    public void Save()
    {
        ZDO z = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        if (z == null) return;
        // Only stack and quality are written to the ZDO here, and Awake reads back only those two.
        // The game's ItemDrop also stores durability, variant, crafter and custom data, so in this
        // stub those values come from the prefab's item data on reload.
        z.Set("stack", m_itemData.m_stack);
        z.Set("quality", m_itemData.m_quality);
    }

    /// <summary>
    /// The prompt here is a fixed "[E] Pick up". The game builds it from the bound Use key and a
    /// localized pick-up token.
    /// </summary>
    public string GetHoverText() { return Localize(m_itemData.m_shared.m_name) + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "") + "\n[E] Pick up"; }

    public string GetHoverName() { return Localize(m_itemData.m_shared.m_name); }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || character == null) return false;
        return character.Pickup(gameObject, true, false);
    }

    public bool UseItem(Humanoid user, ItemData item) { return false; }

    static string Localize(string s) { return Localization.instance != null ? Localization.instance.Localize(s) : s; }

    // Puts a stack into the world as its own object at the position; amount 0 keeps the stack's size.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject go = item.m_dropPrefab != null
            ? UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation)
            : new GameObject(item.m_shared.m_name);
        if (item.m_dropPrefab == null) { go.transform.position = position; go.transform.rotation = rotation; }
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null) drop = go.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        drop.m_spawnTime = Time.time;
        if (!s_instances.Contains(drop)) s_instances.Add(drop);
        drop.Save();
        return drop;
    }

    [Serializable]
    public partial class ItemData
    {
        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7, Ammo = 9,
            Customization = 10, Legs = 11, Hands = 12, Trophy = 13, Trophie = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16, Shoulder = 17,
            Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23, Trinket = 24
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
        public bool m_equipped;
        public Vector2i m_gridPos = new Vector2i(0, 0);
        public GameObject m_dropPrefab;
        public bool m_pickedUp;

        public ItemData Clone()
        {
            var c = (ItemData)MemberwiseClone();
            c.m_customData = new Dictionary<string, string>(m_customData);
            return c;
        }

        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.OneHandedWeapon: case ItemType.Bow: case ItemType.Shield: case ItemType.Helmet: case ItemType.Chest:
                case ItemType.Ammo: case ItemType.Legs: case ItemType.TwoHandedWeapon: case ItemType.Torch: case ItemType.Shoulder:
                case ItemType.Utility: case ItemType.Tool: case ItemType.Attach_Atgeir: case ItemType.TwoHandedWeaponLeft: case ItemType.Trinket:
                    return true;
                default: return false;
            }
        }

        public bool IsWeapon()
        {
            var t = m_shared.m_itemType;
            return t == ItemType.OneHandedWeapon || t == ItemType.Bow || t == ItemType.TwoHandedWeapon || t == ItemType.TwoHandedWeaponLeft
                || t == ItemType.Torch || t == ItemType.Tool || t == ItemType.Attach_Atgeir;
        }

        public bool HavePrimaryAttack() { return m_shared.m_attack != null && !string.IsNullOrEmpty(m_shared.m_attack.m_attackAnimation); }

        public bool HaveSecondaryAttack() { return m_shared.m_secondaryAttack != null && !string.IsNullOrEmpty(m_shared.m_secondaryAttack.m_attackAnimation); }

        public Sprite GetIcon()
        {
            if (m_shared.m_icons == null || m_shared.m_icons.Length == 0) return null;
            return m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];
        }

        public float GetWeight() { return m_shared.m_weight * m_stack; }

        public float GetNonStackedWeight() { return m_shared.m_weight; }

        public float GetMaxDurability() { return GetMaxDurability(m_quality); }

        public float GetMaxDurability(int quality) { return m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel; }

        public float GetArmor() { return GetArmor(m_quality); }

        public float GetArmor(int quality) { return m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel; }

        public float GetBlockPower(float skillFactor) { return GetBaseBlockPower(m_quality) * (1f + skillFactor * 0.5f); }

        public float GetBaseBlockPower(int quality) { return m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel; }

        public HitData.DamageTypes GetDamage() { return GetDamage(m_quality); }

        public HitData.DamageTypes GetDamage(int quality)
        {
            HitData.DamageTypes d = m_shared.m_damages;
            if (quality > 1) d.Add(m_shared.m_damagesPerLevel, quality - 1);
            return d;
        }

        public int GetValue() { return m_shared.m_value * m_stack; }

        public string GetTooltip(int stackOverride = -1) { return GetTooltip(this, m_quality, false, m_worldLevel, stackOverride, false); }

        // The item's text card: description, then weight, value, durability and combat numbers.
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool shortText = false)
        {
            // Labels here are fixed English words with no color markup. The game's tooltip is
            // built from localization tokens and formatted rich text, so text compared against it
            // will not match.
            var s = item.m_shared;
            var sb = new StringBuilder();
            sb.Append(Localize(s.m_description));
            if (shortText) return sb.ToString();
            sb.Append("\n");
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            if (s.m_maxQuality > 1) sb.Append("\nQuality: ").Append(qualityLevel);
            if (s.m_maxStackSize > 1) sb.Append("\nStack: ").Append(stack).Append("/").Append(s.m_maxStackSize);
            sb.Append("\nWeight: ").Append((s.m_weight * Mathf.Max(1, stack)).ToString("0.0", CultureInfo.InvariantCulture));
            if (s.m_value > 0) sb.Append("\nValue: ").Append(s.m_value * Mathf.Max(1, stack));
            if (s.m_useDurability) sb.Append("\nDurability: ").Append(Mathf.RoundToInt(item.m_durability)).Append("/").Append(Mathf.RoundToInt(item.GetMaxDurability(qualityLevel)));
            var d = item.GetDamage(qualityLevel);
            if (d.m_blunt > 0f) sb.Append("\nBlunt: ").Append(Mathf.RoundToInt(d.m_blunt));
            if (d.m_slash > 0f) sb.Append("\nSlash: ").Append(Mathf.RoundToInt(d.m_slash));
            if (d.m_pierce > 0f) sb.Append("\nPierce: ").Append(Mathf.RoundToInt(d.m_pierce));
            if (d.m_chop > 0f) sb.Append("\nChop: ").Append(Mathf.RoundToInt(d.m_chop));
            if (d.m_pickaxe > 0f) sb.Append("\nPickaxe: ").Append(Mathf.RoundToInt(d.m_pickaxe));
            if (d.m_fire > 0f) sb.Append("\nFire: ").Append(Mathf.RoundToInt(d.m_fire));
            if (d.m_frost > 0f) sb.Append("\nFrost: ").Append(Mathf.RoundToInt(d.m_frost));
            if (d.m_lightning > 0f) sb.Append("\nLightning: ").Append(Mathf.RoundToInt(d.m_lightning));
            if (d.m_poison > 0f) sb.Append("\nPoison: ").Append(Mathf.RoundToInt(d.m_poison));
            if (d.m_spirit > 0f) sb.Append("\nSpirit: ").Append(Mathf.RoundToInt(d.m_spirit));
            if (s.m_blockPower > 0f) sb.Append("\nBlock: ").Append(Mathf.RoundToInt(item.GetBaseBlockPower(qualityLevel)));
            if (s.m_armor > 0f) sb.Append("\nArmor: ").Append(Mathf.RoundToInt(item.GetArmor(qualityLevel)));
            if (s.m_food > 0f) sb.Append("\nHealth: ").Append(Mathf.RoundToInt(s.m_food)).Append("\nStamina: ").Append(Mathf.RoundToInt(s.m_foodStamina))
                .Append("\nDuration: ").Append(Mathf.RoundToInt(s.m_foodBurnTime)).Append("s");
            if (s.m_movementModifier != 0f) sb.Append("\nMovement: ").Append(Mathf.RoundToInt(s.m_movementModifier * 100f)).Append("%");
            if (s.m_skillType != Skills.SkillType.None && item.IsWeapon()) sb.Append("\nSkill: ").Append(s.m_skillType);
            if (!string.IsNullOrEmpty(item.m_crafterName)) sb.Append("\nCrafted by: ").Append(item.m_crafterName);
            return sb.ToString();
        }

        [Serializable]
        public partial class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_questItem;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_useDurabilityDrain = 1f;
            public bool m_canBeReparied = true;
            public float m_armor;
            public float m_armorPerLevel;
            public float m_movementModifier;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public float m_backstabBonus = 4f;
            public bool m_dodgeable = true;
            public bool m_blockable = true;
            public float m_blockPower;
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public float m_timedBlockBonus = 1.5f;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public int m_toolTier;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public EffectList m_triggerEffect = new EffectList();
            public EffectList m_hitEffect = new EffectList();
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public StatusEffect m_consumeStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public PieceTable m_buildPieces;
            public string m_setName = "";
            public string m_ammoType = "";
        }
    }
}
