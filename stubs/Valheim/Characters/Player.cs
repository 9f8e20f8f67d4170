// Stand-in for the game's Player: the local or remote player character with stamina, eitr, food, skills, building, input, look, guardian power, teleporting, the grave with its map pin, shelter and rest, sleep and save data.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Player : Humanoid
{
    /// <summary>
    /// Tracks one player character: its stamina, eitr, food, dodge, building, teleporting, death
    /// and save data. Every live instance sits in the static s_players list, added in Awake and
    /// removed in OnDestroy. Update reads input only on the local player's owning machine.
    /// FixedUpdate ticks teleport, dodge, stats, food and rest on whichever machine owns the
    /// character. Other machines read the name, PvP and bed state from the character's ZDO. Save
    /// and Load must handle the fields in the same order, and the look fields are read only for
    /// save version 2 or later.
    /// </summary>
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public partial class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;

        public bool CanEatAgain() { return m_time < m_item.m_shared.m_foodBurnTime / 2f; }
    }

    const int SaveVersion = 2;

    public static Player m_localPlayer;
    static readonly List<Player> s_players = new List<Player>();

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public float m_maxCarryWeight = 300f;
    public float m_staminaRegen = 6f;
    public float m_staminaRegenDelay = 1f;
    public float m_eitrRegen = 2f;
    public float m_eitrRegenDelay = 1f;
    public float m_runStaminaDrain = 10f;
    public float m_jumpStaminaUsage = 10f;
    public float m_dodgeStaminaUsage = 10f;
    public float m_maxPlaceDistance = 5f;
    public float m_maxInteractDistance = 3f;
    public float m_autoPickupRange = 2f;
    public EffectList m_skillLevelupEffects = new EffectList();
    public EffectList m_placeEffect = new EffectList();
    public EffectList m_removeEffects = new EffectList();
    public EffectList m_buttonEffects = new EffectList();

    float m_stamina = 50f;
    float m_maxStamina = 50f;
    float m_eitr;
    float m_maxEitr;
    float m_staminaRegenTimer;
    float m_eitrRegenTimer;
    float m_healthRegenTimer;
    float m_queuedAttackTimer;
    float m_queuedSecondAttackTimer;
    float m_queuedDodgeTimer;
    Vector3 m_queuedDodgeDir = Vector3.zero;
    bool m_inDodge;
    bool m_dodgeInvincible;
    float m_dodgeTimer;
    bool m_crouchToggled;
    bool m_crouch;
    bool m_autoRun;
    bool m_pvp;
    long m_playerID;
    string m_playerName = "";
    bool m_teleporting;
    float m_teleportTimer;
    Vector3 m_teleportTargetPos;
    Quaternion m_teleportTargetRot;
    bool m_sleeping;
    float m_restTime;
    bool m_firstSpawn = true;
    bool m_noPlacementCost;
    float m_lookYaw;
    List<Food> m_foods = new List<Food>();
    HashSet<Heightmap.Biome> m_knownBiome = new HashSet<Heightmap.Biome>();
    HashSet<string> m_knownRecipes = new HashSet<string>();
    HashSet<string> m_knownStations = new HashSet<string>();
    Heightmap.Biome m_currentBiome = Heightmap.Biome.Meadows;
    Skills m_skills;
    PieceTable m_buildPieces;
    GameObject m_placementGhost;
    GameObject m_hovering;
    Piece m_hoveringPiece;
    int m_removeRayMask;
    int m_placeRotation;
    float m_placeRotationDegrees = 22.5f;
    StatusEffect m_guardianSE;
    float m_guardianPowerCooldown;
    // The look chosen in the character creator: body model, hair and beard items, skin and hair colour.
    int m_modelIndex;
    string m_hairItem = "";
    string m_beardItem = "";
    Vector3 m_skinColor = Vector3.one;
    Vector3 m_hairColor = Vector3.one;

    public bool PlacementCostDisabled => m_noPlacementCost;

    public override void Awake()
    {
        m_customData = new Dictionary<string, string>();
        m_foods = new List<Food>();
        m_knownBiome = new HashSet<Heightmap.Biome>();
        m_knownRecipes = new HashSet<string>();
        m_knownStations = new HashSet<string>();
        m_faction = Faction.Players;
        if (m_staggerDamageFactor <= 0f) m_staggerDamageFactor = 0.4f;
        m_skills = GetComponent<Skills>();
        if (m_skills == null) m_skills = gameObject.AddComponent<Skills>();
        m_removeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
        base.Awake();
        m_inventory.m_onChanged = OnInventoryChanged;
        if (!s_players.Contains(this)) s_players.Add(this);
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register<float>("UseStamina", RPC_UseStamina);
            m_nview.Register("RPC_PlayerKill", sender => { if (this == m_localPlayer && Game.instance != null) Game.instance.IncrementPlayerStat(PlayerStatType.PlayerKills); });
        }
        m_maxStamina = m_baseStamina;
        m_stamina = m_maxStamina;
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
        if (m_placementGhost != null) UnityEngine.Object.Destroy(m_placementGhost);
    }

    protected override void SetupMaxHealth() { SetMaxHealth(m_baseHP); }

    public void SetLocalPlayer()
    {
        m_localPlayer = this;
        if (ZNet.instance != null) ZNet.instance.SetReferencePosition(transform.position);
    }

    public static List<Player> GetAllPlayers() { return s_players; }

    public static Player GetPlayer(long playerID)
    {
        foreach (Player p in s_players) if (p.GetPlayerID() == playerID) return p;
        return null;
    }

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null;
        float bestD = maxRange;
        foreach (Player p in s_players)
        {
            float d = Vector3.Distance(p.transform.position, point);
            if (d < bestD) { bestD = d; best = p; }
        }
        return best;
    }

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        foreach (Player p in s_players) if (Vector3.Distance(p.transform.position, point) < range) players.Add(p);
    }

    public override bool IsPlayer() { return true; }

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name ?? "";
        ZDO z = GetZDO();
        if (z != null)
        {
            z.Set(ZDOVars.s_playerID, playerID);
            z.Set(ZDOVars.s_playerName, m_playerName);
        }
    }

    public long GetPlayerID()
    {
        ZDO z = GetZDO();
        if (z != null && !IsOwner()) return z.GetLong(ZDOVars.s_playerID, m_playerID);
        return m_playerID;
    }

    public string GetPlayerName()
    {
        ZDO z = GetZDO();
        if (z != null && !IsOwner()) return z.GetString(ZDOVars.s_playerName, m_playerName);
        return m_playerName;
    }

    public override string GetHoverText() { return GetPlayerName(); }

    public void SetPlayerModel(int index) { m_modelIndex = index; }

    public int GetPlayerModel() { return m_modelIndex; }

    public void SetHair(string hair) { m_hairItem = hair ?? ""; }

    public string GetHair() { return m_hairItem; }

    public void SetBeard(string beard) { m_beardItem = beard ?? ""; }

    public string GetBeard() { return m_beardItem; }

    public void SetSkinColor(Vector3 color) { m_skinColor = color; }

    public void SetHairColor(Vector3 color) { m_hairColor = color; }

    public override string GetHoverName() { return GetPlayerName(); }

    public Skills GetSkills() { return m_skills; }

    public override float GetSkillFactor(Skills.SkillType skill) { return m_skills != null ? m_skills.GetSkillFactor(skill) : 0f; }

    public override void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        if (m_skills == null || skill == Skills.SkillType.None) return;
        m_skills.RaiseSkill(skill, value);
    }

    /// <summary>
    /// The skill and level are ignored here, so only the level-up effect plays; Valheim also shows
    /// a level-up message naming the skill and its new level.
    /// </summary>
    public void OnSkillLevelup(Skills.SkillType skill, float level)
    {
        if (m_skillLevelupEffects != null) m_skillLevelupEffects.Create(GetHeadPoint(), transform.rotation, transform, 1f, -1, ZDOID.None);
    }

    public Vector3 GetHeadPoint() { return m_head != null ? m_head.position + Vector3.up * m_height : GetTopPoint(); }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this != m_localPlayer || MessageHud.instance == null) return;
        MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    // ---- frame ticks ----

    public override void Update()
    {
        if (this != m_localPlayer || !IsOwner()) return;
        if (ZNet.instance != null) ZNet.instance.SetReferencePosition(transform.position);
        UpdateBiome();
        UpdateDays();
        UpdateHover();
        if (m_sleeping && ZInput.GetButtonDown("Use")) SetSleeping(false);   // E gets a sleeper up
        else if (TakeInput())
        {
            if (ZInput.GetButtonDown("Use") && m_hovering != null && !InPlaceMode()) Interact(m_hovering, false, ZInput.GetButton("AltPlace"));
            for (int i = 1; i <= 8; i++)
                if (ZInput.GetButtonDown("Hotbar" + i)) UseHotbarItem(i);
            if (ZInput.GetButtonDown("GP")) ActivateGuardianPower();
            CheckKeyboardRadialPressed();
            if (InPlaceMode())
            {
                UpdateBuildGuiInput();
                UpdatePlacement();
            }
        }
        UpdatePlacementGhost();
        AutoPickup();
    }

    public override void FixedUpdate()
    {
        if (IsDead()) return;
        if (!IsOwner()) return;
        float dt = Time.fixedDeltaTime;
        UpdateTeleport(dt);
        if (m_guardianPowerCooldown > 0f) m_guardianPowerCooldown = Mathf.Max(0f, m_guardianPowerCooldown - dt);
        if (this == m_localPlayer) PlayerAttackInput(dt);
        UpdateDodge(dt);
        UpdateStats(dt);
        UpdateFood(dt, false);
        UpdateRest(dt);
        Vector3 from = transform.position;
        base.FixedUpdate();
        // The ground the player's own moves cover counts as distance travelled.
        if (this == m_localPlayer && Game.instance != null && m_moveDir.sqrMagnitude > 0.01f)
            Game.instance.IncrementPlayerStat(PlayerStatType.DistanceTraveled, Vector3.Distance(from, transform.position));
    }

    public bool TakeInput()
    {
        bool busy = (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() || TextInput.IsVisible()
            || Menu.IsVisible() || InventoryGui.IsVisible() || StoreGui.IsVisible() || Minimap.IsOpen();
        return !busy && !IsDead() && !m_teleporting && !m_sleeping;
    }

    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold,
        bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        if (IsDead() || m_teleporting) return;
        if (autoRun) m_autoRun = !m_autoRun;
        if (movedir.sqrMagnitude > 0.01f) m_autoRun = false;
        if (m_autoRun) movedir = Vector3.forward;
        Quaternion yaw = Quaternion.Euler(0f, m_lookYaw, 0f);
        m_moveDir = movedir.sqrMagnitude > 0.01f ? (yaw * movedir).normalized : Vector3.zero;
        m_run = run;
        if (crouch) SetCrouch(!m_crouchToggled);
        m_attack = attack;
        m_attackHold = attackHold;
        m_secondaryAttack = secondaryAttack;
        m_secondaryAttackHold = secondaryAttackHold;
        m_blocking = blockHold;
        if (jump) Jump();
        if (dodge && IsOnGround()) Dodge(m_moveDir.sqrMagnitude > 0.01f ? m_moveDir : -GetLookDir());
    }

    public void SetMouseLook(Vector2 mouseLook)
    {
        m_lookYaw = Mathf.Repeat(m_lookYaw + mouseLook.x, 360f);
        Vector3 dir = Quaternion.Euler(0f, m_lookYaw, 0f) * Vector3.forward;
        SetLookDir(dir);
    }

    void SetCrouch(bool crouch)
    {
        m_crouchToggled = crouch;
        m_crouch = crouch;
    }

    public bool IsCrouching() { return m_crouch; }

    void Jump()
    {
        if (!IsOnGround() || IsDead() || InAttack() || IsEncumbered()) return;
        float cost = m_jumpStaminaUsage;
        m_seman.ModifyJumpStaminaUsage(cost, ref cost);
        if (!HaveStamina(cost)) { if (this == m_localPlayer && Hud.instance != null) Hud.instance.StaminaBarEmptyFlash(); return; }
        UseStamina(cost);
        SetVelocity(new Vector3(GetVelocity().x, m_jumpForce, GetVelocity().z));
        transform.position = transform.position + Vector3.up * 0.02f;
        RaiseSkill(Skills.SkillType.Jump, 0.1f);
    }

    // Attack presses stay queued for a moment so a press during another action still lands.
    void PlayerAttackInput(float dt)
    {
        if (InPlaceMode()) { m_queuedAttackTimer = m_queuedSecondAttackTimer = 0f; return; }
        if (m_attack) { m_queuedAttackTimer = 0.5f; m_queuedSecondAttackTimer = 0f; }
        if (m_secondaryAttack) { m_queuedSecondAttackTimer = 0.5f; m_queuedAttackTimer = 0f; }
        m_attack = false;
        m_secondaryAttack = false;
        m_queuedAttackTimer -= dt;
        m_queuedSecondAttackTimer -= dt;
        if (m_queuedAttackTimer > 0f && StartAttack(null, false)) m_queuedAttackTimer = 0f;
        if (m_queuedSecondAttackTimer > 0f && StartAttack(null, true)) m_queuedSecondAttackTimer = 0f;
    }

    void Dodge(Vector3 dodgeDir)
    {
        m_queuedDodgeTimer = 0.5f;
        m_queuedDodgeDir = dodgeDir;
    }

    // A queued dodge starts when nothing else is going on; its first 0.4 s are invincible, the roll lasts 0.8 s.
    void UpdateDodge(float dt)
    {
        m_queuedDodgeTimer -= dt;
        if (m_queuedDodgeTimer > 0f && IsOnGround() && !IsDead() && !InAttack() && !IsEncumbered() && !InDodge() && !IsStaggering())
        {
            float cost = GetDodgeStaminaUse();
            if (HaveStamina(cost))
            {
                m_queuedDodgeTimer = 0f;
                m_inDodge = true;
                m_dodgeInvincible = true;
                m_dodgeTimer = 0f;
                Vector3 dir = m_queuedDodgeDir;
                dir.y = 0f;
                if (dir.sqrMagnitude > 0.001f) m_pushForce += dir.normalized * 6f;
                UseStamina(cost);
                RaiseSkill(Skills.SkillType.Dodge, 1f);
            }
            else if (this == m_localPlayer && Hud.instance != null) Hud.instance.StaminaBarEmptyFlash();
        }
        if (!m_inDodge) return;
        m_dodgeTimer += dt;
        if (m_dodgeTimer > 0.4f) m_dodgeInvincible = false;
        if (m_dodgeTimer > 0.8f) { m_inDodge = false; m_dodgeInvincible = false; }
    }

    public float GetDodgeStaminaUse() { return m_dodgeStaminaUsage * (1f - GetSkillFactor(Skills.SkillType.Dodge) * 0.33f); }

    public override bool InDodge() { return m_inDodge; }

    public override bool IsDodgeInvincible() { return m_dodgeInvincible; }

    public override bool InAttack() { return base.InAttack(); }

    // ---- stamina, eitr, health ----

    public override float GetStamina() { return m_stamina; }

    public override float GetMaxStamina() { return m_maxStamina; }

    public float GetStaminaPercentage() { return m_maxStamina > 0f ? m_stamina / m_maxStamina : 0f; }

    public override float GetEitr() { return m_eitr; }

    public override float GetMaxEitr() { return m_maxEitr; }

    /// <summary>
    /// flashBar is ignored in this stub; in Valheim a true value flashes the stamina bar on the HUD
    /// when the maximum rises.
    /// </summary>
    public void SetMaxStamina(float stamina, bool flashBar)
    {
        m_maxStamina = stamina;
        m_stamina = Mathf.Clamp(m_stamina, 0f, m_maxStamina);
    }

    public void SetMaxEitr(float eitr, bool flashBar)
    {
        m_maxEitr = eitr;
        m_eitr = Mathf.Clamp(m_eitr, 0f, m_maxEitr);
    }

    public override void UseStamina(float stamina)
    {
        if (stamina == 0f) return;
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) { m_nview.InvokeRPC("UseStamina", stamina); return; }
        RPC_UseStamina(0L, stamina);
    }

    void RPC_UseStamina(long sender, float v)
    {
        if (v == 0f) return;
        m_stamina = Mathf.Max(0f, m_stamina - v);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    public override bool HaveStamina(float amount = 0f)
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return m_nview.GetZDO().GetFloat("stamina", m_maxStamina) > amount;
        return m_stamina > amount;
    }

    public override void AddStamina(float v)
    {
        m_stamina = Mathf.Min(m_stamina + v, m_maxStamina);
    }

    public override void UseEitr(float eitr)
    {
        if (eitr == 0f) return;
        m_eitr = Mathf.Max(0f, m_eitr - eitr);
        m_eitrRegenTimer = m_eitrRegenDelay;
    }

    public override bool HaveEitr(float amount = 0f) { return m_eitr > amount; }

    public void AddEitr(float v) { m_eitr = Mathf.Min(m_eitr + v, m_maxEitr); }

    // Stamina and eitr come back after a short delay (not while running or in an action); health regenerates every 10 s.
    void UpdateStats(float dt)
    {
        if (InIntro() || IsDead()) return;
        if (IsRunning() && m_moveDir.sqrMagnitude > 0.01f)
        {
            float drain = m_runStaminaDrain * dt;
            if (HaveStamina(drain)) UseStamina(drain);
            else m_run = false;
        }
        m_staminaRegenTimer -= dt;
        if (m_staminaRegenTimer <= 0f && m_stamina < m_maxStamina && !InAttack() && !InDodge() && !IsRunning())
        {
            float mult = 1f;
            if (IsBlocking()) mult *= 0.8f;
            m_seman.ModifyStaminaRegen(ref mult);
            m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * mult * dt);
        }
        m_eitrRegenTimer -= dt;
        if (m_eitrRegenTimer <= 0f && m_eitr < m_maxEitr)
        {
            float mult = 1f;
            m_seman.ModifyEitrRegen(ref mult);
            m_eitr = Mathf.Min(m_maxEitr, m_eitr + m_eitrRegen * mult * dt);
        }
        m_healthRegenTimer += dt;
        if (m_healthRegenTimer >= 10f)
        {
            m_healthRegenTimer = 0f;
            float regen = 1f;
            foreach (Food f in m_foods) regen += f.m_item.m_shared.m_foodRegen;
            float mult = 1f;
            m_seman.ModifyHealthRegen(ref mult);
            if (GetHealth() < GetMaxHealth()) Heal(regen * mult, true);
        }
        ZDO z = GetZDO();
        if (z != null) z.Set("stamina", m_stamina);
    }

    /// <summary>
    /// Always false in this stub, so UpdateStats is never paused by it; in Valheim it is true while
    /// the arrival intro plays.
    /// </summary>
    bool InIntro() { return false; }

    // Max health/stamina/eitr follow the foods eaten: base values plus what each food still gives.
    void UpdateFood(float dt, bool forceUpdate)
    {
        for (int i = m_foods.Count - 1; i >= 0; i--)
        {
            m_foods[i].m_time -= dt;
            if (m_foods[i].m_time <= 0f)
            {
                Message(MessageHud.MessageType.Center, "$msg_food_done");
                m_foods.RemoveAt(i);
            }
        }
        float hp = m_baseHP, st = m_baseStamina, ei = 0f;
        foreach (Food f in m_foods)
        {
            float left = f.m_item.m_shared.m_foodBurnTime > 0f ? Mathf.Clamp01(f.m_time / f.m_item.m_shared.m_foodBurnTime) : 0f;
            float share = Mathf.Pow(left, 0.3f);
            hp += f.m_health * share;
            st += f.m_stamina * share;
            ei += f.m_eitr * share;
        }
        SetMaxHealth(hp);
        SetMaxStamina(st, true);
        SetMaxEitr(ei, true);
    }

    public List<Food> GetFoods() { return m_foods; }

    public bool CanEat(ItemDrop.ItemData item, bool showMessages)
    {
        foreach (Food f in m_foods)
            if (f.m_item.m_shared.m_name == item.m_shared.m_name)
            {
                if (f.CanEatAgain()) return true;
                if (showMessages) Message(MessageHud.MessageType.Center, "$msg_nomore " + item.m_shared.m_name);
                return false;
            }
        if (m_foods.Count >= 3)
        {
            if (showMessages) Message(MessageHud.MessageType.Center, "$msg_isfull");
            return false;
        }
        return true;
    }

    public bool EatFood(ItemDrop.ItemData item)
    {
        if (!CanEat(item, true)) return false;
        foreach (Food f in m_foods)
            if (f.m_item.m_shared.m_name == item.m_shared.m_name)
            {
                f.m_time = item.m_shared.m_foodBurnTime;
                return true;
            }
        m_foods.Add(new Food
        {
            m_name = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name,
            m_item = item.Clone(),
            m_time = item.m_shared.m_foodBurnTime,
            m_health = item.m_shared.m_food,
            m_stamina = item.m_shared.m_foodStamina,
            m_eitr = item.m_shared.m_foodEitr
        });
        UpdateFood(0f, true);
        return true;
    }

    protected override bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item)
    {
        if (item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f)
        {
            if (!EatFood(item)) return false;
            if (Game.instance != null) Game.instance.IncrementPlayerStat(PlayerStatType.FoodEaten);
        }
        return base.ConsumeItem(inventory, item);
    }

    public float GetMaxCarryWeight()
    {
        float limit = m_maxCarryWeight;
        m_seman.ModifyMaxCarryWeight(limit, ref limit);
        return limit;
    }

    public override bool IsEncumbered() { return m_inventory.GetTotalWeight() > GetMaxCarryWeight(); }

    public float GetEquipmentWeight()
    {
        float w = 0f;
        foreach (ItemDrop.ItemData item in GetEquippedItems()) w += item.m_shared.m_weight;
        return w;
    }

    public float GetJogSpeedFactor() { return 1f + GetEquipmentMovementModifier(); }

    public float GetRunSpeedFactor()
    {
        float skill = GetSkillFactor(Skills.SkillType.Run);
        return (1f + skill * 0.25f) * (1f + GetEquipmentMovementModifier() * 1.5f);
    }

    protected override float GetMoveSpeed()
    {
        float s = m_run ? m_runSpeed * GetRunSpeedFactor() : m_speed * GetJogSpeedFactor();
        if (m_crouch) s = m_walkSpeed * 0.6f;
        m_seman.ModifySpeed(s, ref s);
        if (IsEncumbered()) s = Mathf.Min(s, m_walkSpeed * 0.5f);
        return Mathf.Max(0f, s);
    }

    public void OnInventoryChanged()
    {
        if (m_buildPieces != null && (m_rightItem == null || m_rightItem.m_shared.m_buildPieces != m_buildPieces)) SetPlaceMode(null);
        if (m_rightItem != null && m_rightItem.m_shared.m_buildPieces != null && m_buildPieces == null) SetPlaceMode(m_rightItem.m_shared.m_buildPieces);
    }

    // ---- PvP, state ----

    // Not within 10 s of the last attack.
    public bool CanSwitchPVP() { return m_lastCombatTimer > 10f; }

    public void SetPVP(bool enabled)
    {
        m_pvp = enabled;
        ZDO z = GetZDO();
        if (z != null) z.Set("pvp", enabled);
        Message(MessageHud.MessageType.Center, enabled ? "$msg_pvpon" : "$msg_pvpoff");
    }

    public override bool IsPVPEnabled()
    {
        ZDO z = GetZDO();
        if (z != null && !IsOwner()) return z.GetBool("pvp", false);
        return m_pvp;
    }

    public override bool IsTeleporting() { return m_teleporting; }

    // The bed state is kept on the character's ZDO too, so the server sees who sleeps.
    public bool IsSleeping()
    {
        ZDO z = GetZDO();
        if (z != null && !IsOwner()) return z.GetBool("inBed", false);
        return m_sleeping;
    }

    public void SetSleeping(bool sleep)
    {
        m_sleeping = sleep;
        ZDO z = GetZDO();
        if (z != null) z.Set("inBed", sleep);
    }

    /// <summary>
    /// Always false here, unlike Valheim, where it is true while the player is attached to a seat,
    /// bed or ship.
    /// </summary>
    public override bool IsAttached() { return false; }

    /// <summary>
    /// Always false here, unlike Valheim, where it reports whether the player is attached to a
    /// ship.
    /// </summary>
    public bool IsAttachedToShip() { return false; }

    /// <summary>
    /// Always null here, unlike Valheim, which returns the ship the player is steering.
    /// </summary>
    public ShipControlls GetControlledShip() { return null; }

    /// <summary>
    /// Always false here; in Valheim it is true while an emote is playing.
    /// </summary>
    public bool InEmote() { return false; }

    /// <summary>
    /// Always false here; in Valheim it is true while the player sits, either attached to a seat or
    /// by the sit emote.
    /// </summary>
    public override bool IsSitting() { return false; }

    // In shelter when a piece covers the point above the head.
    public bool InShelter()
    {
        foreach (RaycastHit hit in Physics.RaycastAll(GetTopPoint() + Vector3.up * 0.5f, Vector3.up, 30f))
            if (hit.collider.GetComponentInParent<Piece>() != null) return true;
        return false;
    }

    // In shelter within 5 m of a burning fire the player rests; each 20 s of rest gives Rested anew, its time from the comfort here.
    void UpdateRest(float dt)
    {
        bool fire = false;
        foreach (Piece p in Piece.s_allPieces)
        {
            Fireplace f = p != null ? p.GetComponent<Fireplace>() : null;
            fire |= f != null && f.IsBurning() && Vector3.Distance(p.transform.position, transform.position) < 5f;
        }
        m_restTime = fire && InShelter() ? m_restTime + dt : 0f;
        if (m_restTime < 20f) return;
        m_restTime = 0f;
        int rested = "Rested".GetStableHashCode();
        m_seman.RemoveStatusEffect(rested, true);
        m_seman.AddStatusEffect(rested);
    }

    public Heightmap.Biome GetCurrentBiome() { return m_currentBiome; }

    void UpdateBiome()
    {
        m_currentBiome = Heightmap.FindBiome(transform.position);
        if (m_knownBiome.Add(m_currentBiome)) Message(MessageHud.MessageType.Center, "$biome_" + m_currentBiome.ToString().ToLowerInvariant());
    }

    int m_lastDay;

    // Each new day the living character sees counts: the day reached and the days in a row it has lived.
    void UpdateDays()
    {
        if (EnvMan.instance == null || Game.instance == null || IsDead()) return;
        int day = EnvMan.instance.GetDay();
        if (m_lastDay > 0 && day > m_lastDay)
        {
            PlayerProfile.PlayerStats stats = Game.instance.GetPlayerProfile().m_playerStats[1];
            Game.instance.IncrementPlayerStat(PlayerStatType.ConsecutiveDaysSurvived, day - m_lastDay);
            stats[PlayerStatType.ConsecutiveDaysSurvivedMax] = Mathf.Max(stats[PlayerStatType.ConsecutiveDaysSurvivedMax], stats[PlayerStatType.ConsecutiveDaysSurvived]);
            stats[PlayerStatType.DayReached] = Mathf.Max(stats[PlayerStatType.DayReached], day);
        }
        m_lastDay = day;
    }

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting()) return false;
        if (Game.instance != null && distantTeleport) Game.instance.IncrementPlayerStat(PlayerStatType.PortalsUsed);
        // A distant teleport out of the zones loaded around the player (two each way) waits while the area loads.
        Vector2i from = Heightmap.GetZone(transform.position), to = Heightmap.GetZone(pos);
        if (distantTeleport && Mathf.Max(Mathf.Abs(to.x - from.x), Mathf.Abs(to.y - from.y)) > 2)
        {
            m_teleporting = true;
            m_teleportTimer = 0f;
            m_teleportTargetPos = pos;
            m_teleportTargetRot = rot;
            return true;
        }
        MoveTo(pos, rot);
        return true;
    }

    void MoveTo(Vector3 pos, Quaternion rot)
    {
        transform.position = pos;
        transform.rotation = rot;
        if (m_body != null) { m_body.position = pos; m_body.velocity = Vector3.zero; }
        m_maxAirAltitude = pos.y;
        if (this == m_localPlayer && ZNet.instance != null) ZNet.instance.SetReferencePosition(pos);
    }

    // The player arrives once the area has loaded (a fixed 2 s here, as nothing really loads).
    void UpdateTeleport(float dt)
    {
        if (!m_teleporting || (m_teleportTimer += dt) < 2f) return;
        MoveTo(m_teleportTargetPos, m_teleportTargetRot);
        m_teleporting = false;
    }

    public void GetGuardianPowerHUD(out StatusEffect se, out float cooldown)
    {
        se = m_guardianSE;
        cooldown = m_guardianPowerCooldown;
    }

    public void SetGuardianPower(string name)
    {
        m_guardianSE = ObjectDB.instance != null && !string.IsNullOrEmpty(name) ? ObjectDB.instance.GetStatusEffect(name.GetStableHashCode()) : null;
    }

    // The power key: the power's effect for its time, then its cooldown before the next use.
    public bool ActivateGuardianPower()
    {
        if (m_guardianSE == null) return false;
        if (m_guardianPowerCooldown > 0f) { Message(MessageHud.MessageType.Center, "$hud_powernotready"); return false; }
        GetSEMan().AddStatusEffect(m_guardianSE.NameHash(), true);
        m_guardianPowerCooldown = m_guardianSE.m_cooldown;
        return true;
    }

    // ---- hover and interaction ----

    public GameObject GetHoverObject() { return m_hovering; }

    // The nearest thing in front of the player within reach that can be interacted with or shows hover text.
    void UpdateHover()
    {
        m_hovering = null;
        m_hoveringPiece = null;
        float best = m_maxInteractDistance;
        Vector3 pos = transform.position;
        Vector3 fwd = GetLookDir();
        foreach (GameObject go in Interactables.Candidates())
        {
            if (go == null || go == gameObject) continue;
            Vector3 d = go.transform.position - pos;
            d.y = 0f;
            float dist = d.magnitude;
            if (dist > best) continue;
            if (dist > 0.3f && Vector3.Angle(fwd, d.normalized) > 75f) continue;
            best = dist;
            m_hovering = go;
        }
        if (m_hovering != null) m_hoveringPiece = m_hovering.GetComponentInParent<Piece>();
    }

    public void SetHoverObject(GameObject go)
    {
        m_hovering = go;
        m_hoveringPiece = go != null ? go.GetComponentInParent<Piece>() : null;
    }

    public Piece GetHoveringPiece() { return m_hoveringPiece; }

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null || InAttack() || InDodge()) return false;
        foreach (Component c in go.GetComponents<Component>())
            if (c is Interactable i && i.Interact(this, hold, alt)) return true;
        return false;
    }

    public void UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null) UseItem(null, item, false);
    }

    public bool CheckKeyboardRadialPressed() { return ZInput.GetButtonDown("OpenRadial"); }

    void AutoPickup()
    {
        if (IsDead() || IsTeleporting()) return;
        foreach (ItemDrop drop in new List<ItemDrop>(ItemDrop.s_instances))
        {
            if (drop == null || !drop.m_autoPickup || !drop.CanPickup(true)) continue;
            if (Vector3.Distance(drop.transform.position, transform.position) > m_autoPickupRange) continue;
            if (!m_inventory.CanAddItem(drop.m_itemData)) continue;
            Pickup(drop.gameObject, true, true);
        }
    }

    public override void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        base.UseItem(inventory, item, fromInventoryGui);
        OnInventoryChanged();
    }

    CraftingStation m_currentStation;

    // The station the player is using, while still within its range.
    public CraftingStation GetCurrentCraftingStation()
    {
        if (m_currentStation != null && Vector3.Distance(m_currentStation.transform.position, transform.position) > m_currentStation.m_useDistance) m_currentStation = null;
        return m_currentStation;
    }

    public void SetCraftingStation(CraftingStation station) { m_currentStation = station; }

    /// <summary>
    /// Every material counts as known here, while Valheim checks the player's set of discovered
    /// materials.
    /// </summary>
    public bool IsKnownMaterial(string name) { return true; }

    /// <summary>
    /// Every recipe counts as known here, and the m_knownRecipes set filled by AddKnownRecipe is
    /// never checked; Valheim looks the name up in that set.
    /// </summary>
    public bool IsRecipeKnown(string name) { return true; }

    public void AddKnownRecipe(Recipe recipe) { if (recipe != null) m_knownRecipes.Add(recipe.name); }

    // ---- building ----

    public bool InPlaceMode() { return m_buildPieces != null; }

    public PieceTable GetBuildTool() { return m_buildPieces; }

    public void SetPlaceMode(PieceTable buildPieces)
    {
        m_buildPieces = buildPieces;
        if (m_buildPieces == null && m_placementGhost != null) { UnityEngine.Object.Destroy(m_placementGhost); m_placementGhost = null; }
    }

    public Piece GetSelectedPiece() { return m_buildPieces != null ? m_buildPieces.GetSelectedPiece() : null; }

    public bool SetSelectedPiece(Piece p)
    {
        if (m_buildPieces == null || p == null) return false;
        return m_buildPieces.SetSelectedPiece(p);
    }

    public void SetBuildCategory(int index)
    {
        if (m_buildPieces != null) m_buildPieces.SetCategory(index);
    }

    public int GetAvailableBuildPiecesInCategory(Piece.PieceCategory cat)
    {
        if (m_buildPieces == null) return 0;
        int n = 0;
        foreach (GameObject go in m_buildPieces.m_pieces)
        {
            Piece p = go != null ? go.GetComponent<Piece>() : null;
            if (p != null && (p.m_category == cat || cat == Piece.PieceCategory.All) && IsPieceAvailable(p)) n++;
        }
        return n;
    }

    public bool IsPieceAvailable(Piece piece) { return piece != null && piece.m_enabled; }

    public void PlayButtonSound() { if (m_buttonEffects != null) m_buttonEffects.Create(transform.position, Quaternion.identity, null, 1f, -1, ZDOID.None); }

    public void UpdateBuildGuiInput()
    {
        if ((ZInput.GetButtonDown("BuildMenu") || ZInput.GetButtonDown("JoyBuildMenu")) && Hud.instance != null) Hud.instance.TogglePieceSelection();
        if (ZInput.GetButtonDown("JoyRotate") || ZInput.GetButtonDown("Rotate")) m_placeRotation++;
    }

    void UpdatePlacement()
    {
        if (Hud.IsPieceSelectionVisible()) return;
        if (ZInput.GetButtonDown("Attack") || ZInput.GetButtonDown("JoyPlace"))
        {
            Piece selected = GetSelectedPiece();
            if (selected != null) TryPlacePiece(selected);
        }
        else if (ZInput.GetButtonDown("Remove") || ZInput.GetButtonDown("JoyRemove")) RemovePiece();
    }

    // The ghost sits on the ground two metres in front of the player, turned by the placement rotation.
    void UpdatePlacementGhost()
    {
        Piece selected = InPlaceMode() ? GetSelectedPiece() : null;
        if (selected == null)
        {
            if (m_placementGhost != null) { UnityEngine.Object.Destroy(m_placementGhost); m_placementGhost = null; }
            return;
        }
        if (m_placementGhost == null || m_placementGhost.name != selected.gameObject.name)
        {
            if (m_placementGhost != null) UnityEngine.Object.Destroy(m_placementGhost);
            m_placementGhost = new GameObject(selected.gameObject.name);
        }
        Vector3 fwd = GetLookDir(); fwd.y = 0f;
        if (fwd.sqrMagnitude < 0.001f) fwd = Vector3.forward;
        Vector3 pos = transform.position + fwd.normalized * 2f;
        pos.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(pos) : transform.position.y;
        m_placementGhost.transform.position = pos;
        m_placementGhost.transform.rotation = Quaternion.Euler(0f, m_lookYaw + m_placeRotation * m_placeRotationDegrees, 0f);
    }

    // Places the piece at the ghost: checks reach, ward access and the resources, then builds it and takes the resources.
    public bool TryPlacePiece(Piece piece)
    {
        if (piece == null) return false;
        UpdatePlacementGhost();
        Vector3 pos = m_placementGhost != null ? m_placementGhost.transform.position : transform.position + transform.forward * 2f;
        Quaternion rot = m_placementGhost != null ? m_placementGhost.transform.rotation : transform.rotation;
        if (Vector3.Distance(pos, transform.position) > m_maxPlaceDistance) { Message(MessageHud.MessageType.Center, "$msg_toofar"); return false; }
        if (!PrivateArea.CheckAccess(pos, 0f, true, false)) { Message(MessageHud.MessageType.Center, "$msg_privatezone"); return false; }
        if (piece.m_onlyInBiome != Heightmap.Biome.None && (Heightmap.FindBiome(pos) & piece.m_onlyInBiome) == 0) { Message(MessageHud.MessageType.Center, "$msg_wrongbiome"); return false; }
        if (!m_noPlacementCost && !HaveRequirements(piece, RequirementMode.CanBuild)) { Message(MessageHud.MessageType.Center, "$msg_missingrequirement"); return false; }
        GameObject go = UnityEngine.Object.Instantiate(piece.gameObject, pos, rot);
        Piece placed = go.GetComponent<Piece>();
        if (placed != null) placed.SetCreator(GetPlayerID(), default(Splatform.PlatformUserID));
        WearNTear wnt = go.GetComponent<WearNTear>();
        if (wnt != null) wnt.OnPlaced();
        if (!m_noPlacementCost) ConsumeResources(piece.m_resources, 1);
        DrainTool();
        if (m_placeEffect != null) m_placeEffect.Create(pos, rot, go.transform, 1f, -1, ZDOID.None);
        if (Game.instance != null)
        {
            Game.instance.IncrementPlayerStat(PlayerStatType.Builds);
            Game.instance.IncrementPlayerStat(PlayerStatType.BuiltPieces);
        }
        Message(MessageHud.MessageType.TopLeft, "$msg_placed " + piece.m_name);
        return true;
    }

    public bool CheckCanRemovePiece(Piece piece)
    {
        if (piece == null || !piece.m_canBeRemoved) return false;
        return PrivateArea.CheckAccess(piece.transform.position, 0f, true, false);
    }

    // Removes the hovered piece (when this player may) and gives its recoverable resources back.
    public bool RemovePiece()
    {
        Piece piece = m_hoveringPiece;
        if (piece == null || !CheckCanRemovePiece(piece)) return false;
        WearNTear wnt = piece.GetComponent<WearNTear>();
        if (wnt != null) wnt.Remove();
        else { piece.DropResources(); piece.DestroyPiece(); }
        if (m_removeEffects != null) m_removeEffects.Create(piece.transform.position, Quaternion.identity, null, 1f, -1, ZDOID.None);
        m_hoveringPiece = null;
        m_hovering = null;
        DrainTool();
        return true;
    }

    // Each placement or removal wears the building tool in hand.
    void DrainTool()
    {
        ItemDrop.ItemData tool = GetRightItem();
        if (InPlaceMode() && tool != null && tool.m_shared.m_useDurability) tool.m_durability -= tool.m_shared.m_useDurabilityDrain;
    }

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece == null) return false;
        if (piece.m_craftingStation != null && mode != RequirementMode.IsKnown
            && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) == null) return false;
        if (mode == RequirementMode.IsKnown) return true;
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req.m_resItem == null || req.m_amount <= 0) continue;
            int have = m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name);
            if (mode == RequirementMode.CanAlmostBuild ? have <= 0 : have < req.m_amount) return false;
        }
        return true;
    }

    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (recipe == null) return false;
        if (recipe.m_craftingStation != null && CraftingStation.HaveBuildStationInRange(recipe.m_craftingStation.m_name, transform.position) == null) return false;
        foreach (Piece.Requirement req in recipe.m_resources)
        {
            if (req.m_resItem == null) continue;
            int need = req.GetAmount(qualityLevel) * amount;
            if (need > 0 && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < need) return false;
        }
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement req in requirements)
        {
            if (req.m_resItem == null) continue;
            int n = req.GetAmount(qualityLevel) * multiplier;
            if (n > 0) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, n, itemQuality);
        }
    }

    // ---- death and respawn ----

    protected override void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        if (m_deathEffects != null) m_deathEffects.Create(transform.position, transform.rotation, transform, 1f, -1, ZDOID.None);
        if (m_skills != null) m_skills.OnDeath();
        m_foods.Clear();
        Message(MessageHud.MessageType.Center, "$msg_youdied");
        if (m_inventory.NrOfItems() > 0) CreateTombStone();
        // A killing blow from another player counts on the killer's machine.
        Player killer = m_lastHit != null ? m_lastHit.GetAttacker() as Player : null;
        if (killer != null && killer != this && killer.m_nview != null) killer.m_nview.InvokeRPC("RPC_PlayerKill");
        // The character is saved without what went into the grave, and comes back after a while.
        if (this == m_localPlayer && Game.instance != null)
        {
            Game.instance.IncrementPlayerStat(PlayerStatType.Deaths);
            Game.instance.GetPlayerProfile().m_playerStats[1][PlayerStatType.ConsecutiveDaysSurvived] = 0f;
            Game.instance.GetPlayerProfile().SetDeathPoint(transform.position);
            // saved alive; the body itself stays dead (and the local player) until it is destroyed
            float hp = GetHealth();
            SetHealth(GetMaxHealth());
            Game.instance.SavePlayerProfile(false);
            SetHealth(hp);
            Game.instance.RequestRespawn(10f, true);
        }
        if (m_nview != null && m_nview.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }

    // The carried items stay behind in a grave container at the place of death.
    void CreateTombStone()
    {
        UnequipAllItems();
        GameObject prefab = ObjectDB.instance != null ? Catalogue.GetPrefab("Player_tombstone") : null;
        GameObject go = prefab != null ? UnityEngine.Object.Instantiate(prefab, transform.position, transform.rotation) : null;
        Container c = go != null ? go.GetComponent<Container>() : null;
        if (c == null) return;
        c.GetInventory().MoveAll(m_inventory);
        c.m_name = GetPlayerName();
        if (this == m_localPlayer && Minimap.instance != null) Minimap.instance.AddPin(go.transform.position, Minimap.PinType.Death, "", true, false);
    }

    // ---- save data (inside the character file) ----

    public void Save(ZPackage pkg)
    {
        pkg.Write(SaveVersion);
        pkg.Write(GetMaxHealth());
        pkg.Write(GetHealth());
        pkg.Write(m_maxStamina);
        pkg.Write(m_stamina);
        pkg.Write(m_firstSpawn);
        pkg.Write(m_guardianSE != null ? m_guardianSE.name : "");
        m_inventory.Save(pkg);
        pkg.Write(m_knownRecipes.Count);
        foreach (string r in m_knownRecipes) pkg.Write(r);
        pkg.Write(m_knownBiome.Count);
        foreach (Heightmap.Biome b in m_knownBiome) pkg.Write((int)b);
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> kv in m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value ?? ""); }
        pkg.Write(m_foods.Count);
        foreach (Food f in m_foods) { pkg.Write(f.m_name); pkg.Write(f.m_time); }
        var skills = new ZPackage();
        if (m_skills != null) m_skills.Save(skills);
        pkg.Write(skills);
        pkg.Write(m_beardItem);
        pkg.Write(m_hairItem);
        pkg.Write(m_skinColor);
        pkg.Write(m_hairColor);
        pkg.Write(m_modelIndex);
    }

    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt();
        float maxHealth = pkg.ReadSingle();
        float health = pkg.ReadSingle();
        m_maxStamina = pkg.ReadSingle();
        m_stamina = pkg.ReadSingle();
        m_firstSpawn = pkg.ReadBool();
        SetGuardianPower(pkg.ReadString());
        m_inventory.Load(pkg);
        m_knownRecipes.Clear();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++) m_knownRecipes.Add(pkg.ReadString());
        m_knownBiome.Clear();
        n = pkg.ReadInt();
        for (int i = 0; i < n; i++) m_knownBiome.Add((Heightmap.Biome)pkg.ReadInt());
        m_customData.Clear();
        n = pkg.ReadInt();
        for (int i = 0; i < n; i++) { string k = pkg.ReadString(); m_customData[k] = pkg.ReadString(); }
        m_foods.Clear();
        n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
        {
            string name = pkg.ReadString();
            float time = pkg.ReadSingle();
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            m_foods.Add(new Food { m_name = name, m_item = drop.m_itemData.Clone(), m_time = time, m_health = drop.m_itemData.m_shared.m_food, m_stamina = drop.m_itemData.m_shared.m_foodStamina, m_eitr = drop.m_itemData.m_shared.m_foodEitr });
        }
        ZPackage skills = pkg.ReadPackage();
        if (m_skills != null) m_skills.Load(skills);
        if (version >= 2)
        {
            SetBeard(pkg.ReadString());
            SetHair(pkg.ReadString());
            SetSkinColor(pkg.ReadVector3());
            SetHairColor(pkg.ReadVector3());
            SetPlayerModel(pkg.ReadInt());
        }
        UpdateFood(0f, true);
        SetMaxHealth(Mathf.Max(maxHealth, m_baseHP));
        SetHealth(health > 0f ? health : GetMaxHealth());
        EquipInventoryItems();
    }

    void EquipInventoryItems()
    {
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(m_inventory.GetAllItems()))
            if (item.m_equipped) { item.m_equipped = false; EquipItem(item, false); }
        OnInventoryChanged();
    }

    public bool IsFirstSpawn() { return m_firstSpawn; }

    /// <summary>
    /// spawnValkyrie is ignored here, so a first spawn only hands out the default items; in Valheim
    /// a true value also brings the player in by the Valkyrie.
    /// </summary>
    public void OnSpawned(bool spawnValkyrie)
    {
        if (m_firstSpawn)
        {
            m_firstSpawn = false;
            GiveDefaultItems();
        }
    }
}
