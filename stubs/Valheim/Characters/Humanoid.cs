// Stand-in for the game's Humanoid: a character with an inventory, equipment, attacks and blocking.
using System.Collections.Generic;
using UnityEngine;

public partial class Humanoid : Character
{
    public ItemDrop m_unarmedWeapon;
    public GameObject[] m_defaultItems = new GameObject[0];
    public float m_blockStaminaDrain = 10f;
    public EffectList m_pickupEffects = new EffectList();
    public EffectList m_dropEffects = new EffectList();
    public EffectList m_equipEffects = new EffectList();

    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_ammoItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_shoulderItem;
    protected ItemDrop.ItemData m_utilityItem;
    protected ItemDrop.ItemData m_trinketItem;
    protected ItemDrop.ItemData m_hiddenRightItem;
    protected ItemDrop.ItemData m_hiddenLeftItem;
    protected Attack m_currentAttack;
    protected Attack m_previousAttack;
    protected bool m_currentAttackIsSecondary;
    protected float m_timeSinceLastAttack = 999f;
    protected float m_blockTimer = -1f;
    protected float m_lastCombatTimer = 999f;

    public override void Awake()
    {
        m_inventory = new Inventory("Inventory", null, 8, 4);
        base.Awake();
        if (m_unarmedWeapon == null && ObjectDB.instance != null)
        {
            GameObject fists = ObjectDB.instance.GetItemPrefab("PlayerUnarmed");
            if (fists != null) m_unarmedWeapon = fists.GetComponent<ItemDrop>();
        }
    }

    public override void Start()
    {
        base.Start();
        if (!IsPlayer() && IsOwner()) GiveDefaultItems();
    }

    // Creatures carry their weapons as default items and equip the first one.
    public void GiveDefaultItems()
    {
        foreach (GameObject go in m_defaultItems)
        {
            if (go == null) continue;
            ItemDrop.ItemData item = PickupPrefab(go, 1);
            if (item != null && item.IsEquipable() && GetCurrentWeapon() == GetUnarmed()) EquipItem(item, false);
        }
    }

    public ItemDrop.ItemData PickupPrefab(GameObject prefab, int stackSize = 1)
    {
        if (prefab == null || prefab.GetComponent<ItemDrop>() == null) return null;
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stackSize;
        return m_inventory.AddItem(item) ? item : null;
    }

    public Inventory GetInventory() { return m_inventory; }

    public override void CustomFixedUpdate(float dt)
    {
        base.CustomFixedUpdate(dt);
        if (!IsOwner() || IsDead()) return;
        m_timeSinceLastAttack += dt;
        m_lastCombatTimer += dt;
        UpdateAttack(dt);
        UpdateBlock(dt);
    }

    protected void UpdateAttack(float dt)
    {
        if (m_currentAttack == null) return;
        float speed = m_animator != null ? m_animator.speed : 1f;
        m_currentAttack.Update(dt * speed);
        if (m_currentAttack != null && m_currentAttack.IsDone())
        {
            m_previousAttack = m_currentAttack;
            m_currentAttack = null;
            m_timeSinceLastAttack = 0f;
        }
    }

    protected void UpdateBlock(float dt)
    {
        if (IsBlocking())
        {
            if (m_blockTimer < 0f) m_blockTimer = 0f;
            else m_blockTimer += dt;
        }
        else m_blockTimer = -1f;
    }

    public override bool InAttack() { return m_currentAttack != null; }

    public override bool IsBlocking()
    {
        return m_blocking && !InAttack() && !InDodge() && !IsStaggering() && !IsDead() && GetCurrentBlocker() != null;
    }

    protected override void OnStagger()
    {
        if (m_currentAttack != null) { m_currentAttack.Stop(); m_previousAttack = m_currentAttack; m_currentAttack = null; }
    }

    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if ((InAttack() && !HaveQueuedChain()) || InDodge() || IsStaggering() || IsDead()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        Attack source = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (source == null || string.IsNullOrEmpty(source.m_attackAnimation)) return false;
        if (m_currentAttack != null)
        {
            // A press after the hit chains on from the swing still running.
            m_currentAttack.Stop();
            m_previousAttack = m_currentAttack;
            m_currentAttack = null;
            m_timeSinceLastAttack = 0f;
        }
        Attack attack = source.Clone();
        if (!attack.Start(this, m_body, weapon, m_previousAttack, m_timeSinceLastAttack, target)) return false;
        m_currentAttack = attack;
        m_currentAttackIsSecondary = secondaryAttack;
        m_lastCombatTimer = 0f;
        return true;
    }

    bool HaveQueuedChain() { return m_currentAttack != null && m_currentAttack.CanChain(); }

    // The moment the swing connects (the game's animation event).
    public void OnAttackTrigger()
    {
        if (m_currentAttack != null) m_currentAttack.OnAttackTrigger();
    }

    public void OnStopMoving() { }

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon() && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch) return m_leftItem;
        if (m_rightItem != null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch) return m_rightItem;
        return GetUnarmed();
    }

    ItemDrop.ItemData GetUnarmed() { return m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null; }

    protected ItemDrop.ItemData GetCurrentBlocker()
    {
        if (m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) return m_leftItem;
        return GetCurrentWeapon();
    }

    public ItemDrop.ItemData GetRightItem() { return m_rightItem; }

    public ItemDrop.ItemData GetLeftItem() { return m_leftItem; }

    // A blow from the front is caught by the shield or weapon: its block power (more on a fresh block, a parry) comes off the damage and costs stamina.
    protected override bool BlockAttack(HitData hit, Character attacker)
    {
        if (Vector3.Dot(hit.m_dir, transform.forward) > 0f) return false;
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (blocker == null) return false;
        if (!HaveStamina()) return false;
        bool parry = blocker.m_shared.m_timedBlockBonus > 1f && m_blockTimer != -1f && m_blockTimer < 0.25f;
        float power = blocker.GetBlockPower(GetSkillFactor(Skills.SkillType.Blocking));
        if (parry) power *= blocker.m_shared.m_timedBlockBonus;
        float total = hit.m_damage.GetTotalPhysicalDamage() + hit.m_damage.GetTotalElementalDamage() + hit.m_damage.m_damage;
        float blocked = Mathf.Min(total, power);
        if (total > 0f)
        {
            float left = (total - blocked) / total;
            hit.m_damage.m_damage *= left; hit.m_damage.m_blunt *= left; hit.m_damage.m_slash *= left; hit.m_damage.m_pierce *= left;
            hit.m_damage.m_fire *= left; hit.m_damage.m_frost *= left; hit.m_damage.m_lightning *= left;
        }
        UseStamina(m_blockStaminaDrain * (power > 0f ? blocked / power : 1f) * (parry ? 0f : 1f));
        if (attacker != null && parry && attacker.m_staggerWhenBlocked)
            attacker.Stagger(-hit.m_dir);
        RaiseSkill(Skills.SkillType.Blocking, parry ? 2f : 1f);
        return true;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        return item != null && (item == m_rightItem || item == m_leftItem || item == m_ammoItem || item == m_helmetItem || item == m_chestItem
            || item == m_legItem || item == m_shoulderItem || item == m_utilityItem || item == m_trinketItem);
    }

    /// <summary>
    /// Equipping here changes only the slot, the item's equipped flag and its equip status effect;
    /// the game's Humanoid also refreshes the worn equipment models and its equipment status
    /// effects when an item goes on.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable() || IsItemEquiped(item)) return IsItemEquiped(item);
        if (m_inventory != null && !m_inventory.ContainsItem(item)) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                UnequipItem(m_rightItem, false);
                if (m_leftItem != null && IsTwoHanded(m_leftItem)) UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, false);
                if (m_rightItem != null && IsTwoHanded(m_rightItem)) UnequipItem(m_rightItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                UnequipItem(m_rightItem, false); UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_rightItem, false); UnequipItem(m_leftItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Ammo: UnequipItem(m_ammoItem, false); m_ammoItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: UnequipItem(m_trinketItem, false); m_trinketItem = item; break;
            default: return false;
        }
        item.m_equipped = true;
        if (item.m_shared.m_equipStatusEffect != null) m_seman.AddStatusEffect(item.m_shared.m_equipStatusEffect, true);
        if (triggerEquipEffects && m_equipEffects != null) m_equipEffects.Create(transform.position, Quaternion.identity, transform, 1f, -1, ZDOID.None);
        if (m_inventory != null) m_inventory.Changed();
        return true;
    }

    static bool IsTwoHanded(ItemDrop.ItemData item)
    {
        var t = item.m_shared.m_itemType;
        return t == ItemDrop.ItemData.ItemType.TwoHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
            || t == ItemDrop.ItemData.ItemType.Bow || t == ItemDrop.ItemData.ItemType.Attach_Atgeir;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        item.m_equipped = false;
        if (item.m_shared.m_equipStatusEffect != null) m_seman.RemoveStatusEffect(item.m_shared.m_equipStatusEffect, true);
        if (m_inventory != null) m_inventory.Changed();
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_ammoItem, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem, m_trinketItem })
            UnequipItem(item, false);
    }

    public float GetEquipmentArmor()
    {
        float armor = 0f;
        foreach (ItemDrop.ItemData item in new[] { m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem, m_trinketItem })
            if (item != null) armor += item.GetArmor();
        return armor;
    }

    public float GetEquipmentMovementModifier()
    {
        float mod = 0f;
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem, m_trinketItem })
            if (item != null) mod += item.m_shared.m_movementModifier;
        return mod;
    }

    // Equips or unequips an equipable item, eats a consumable.
    public virtual void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return;
        if (item.IsEquipable())
        {
            if (IsItemEquiped(item)) UnequipItem(item);
            else EquipItem(item);
            return;
        }
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && ConsumeItem(inventory, item))
            inventory.RemoveOneItem(item);
    }

    protected virtual bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item)
    {
        if (item.m_shared.m_consumeStatusEffect != null) m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
        return true;
    }

    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (inventory == null) inventory = m_inventory;
        if (item == null || amount <= 0 || !inventory.ContainsItem(item)) return false;
        if (IsItemEquiped(item)) UnequipItem(item, false);
        amount = Mathf.Min(amount, item.m_stack);
        ItemDrop.ItemData dropped = item.Clone();
        dropped.m_stack = amount;
        if (!inventory.RemoveItem(item, amount)) return false;
        ItemDrop drop = ItemDrop.DropItem(dropped, 0, transform.position + transform.forward * 0.7f + Vector3.up * 0.5f, transform.rotation);
        // What a player drops stays on the ground until picked up on purpose.
        if (drop != null && IsPlayer()) drop.m_autoPickup = false;
        if (m_dropEffects != null) m_dropEffects.Create(transform.position, Quaternion.identity, transform, 1f, -1, ZDOID.None);
        return true;
    }

    // Picks up an item lying in the world into the inventory; the object goes away when all of it fits.
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        if (go == null || IsDead()) return false;
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null || !drop.CanPickup(autoPickupDelay)) return false;
        if (m_inventory.ContainsItem(drop.m_itemData)) return false;
        ItemDrop.ItemData item = drop.m_itemData;
        if (!m_inventory.CanAddItem(item)) return false;
        int before = item.m_stack;
        ItemDrop.ItemData copy = item.Clone();
        bool added = m_inventory.AddItem(copy);
        if (!added) return false;
        drop.Destroy();
        if (autoequip && copy.IsWeapon() && GetCurrentWeapon() == GetUnarmed() && copy.IsEquipable()) EquipItem(copy);
        if (m_pickupEffects != null) m_pickupEffects.Create(transform.position, Quaternion.identity, transform, 1f, -1, ZDOID.None);
        if (IsPlayer()) Message(MessageHud.MessageType.TopLeft, "$msg_added " + copy.m_shared.m_name, before, copy.GetIcon());
        return true;
    }

    public bool IsPickupable(ItemDrop.ItemData item) { return m_inventory.CanAddItem(item); }

    public override float GetBodyArmor() { return GetEquipmentArmor(); }

    public List<ItemDrop.ItemData> GetEquippedItems()
    {
        var l = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_ammoItem, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem, m_trinketItem })
            if (item != null) l.Add(item);
        return l;
    }

    public Attack GetCurrentAttack() { return m_currentAttack; }
}
