// Stand-in for the game's prefab data: a small catalogue of real-named items, creatures, pieces and world objects (as inactive prefab GameObjects), recipes, status effects, natural spawners and a raid, with English names for their tokens.
using System;
using System.Collections.Generic;
using UnityEngine;
using IT = ItemDrop.ItemData.ItemType;
using ST = Skills.SkillType;

public static partial class Catalogue
{
    static GameObject s_root;
    static readonly Dictionary<string, GameObject> s_prefabs = new Dictionary<string, GameObject>();
    static readonly List<GameObject> s_items = new List<GameObject>();
    static readonly List<GameObject> s_net = new List<GameObject>();
    static readonly List<Recipe> s_recipes = new List<Recipe>();
    static readonly List<StatusEffect> s_effects = new List<StatusEffect>();
    static readonly List<SpawnSystem.SpawnData> s_spawners = new List<SpawnSystem.SpawnData>();
    static readonly List<RandEventSystem.RandomEvent> s_events = new List<RandEventSystem.RandomEvent>();

    // English text for the catalogue's $tokens, for the localisation stand-in.
    public static readonly Dictionary<string, string> EnglishNames = new Dictionary<string, string>();

    public static GameObject GetPrefab(string name)
    {
        Build();
        return s_prefabs.TryGetValue(name, out GameObject go) ? go : null;
    }

    public static List<GameObject> GetItemPrefabs() { Build(); return new List<GameObject>(s_items); }

    // Every networked prefab (items, creatures, pieces, world objects, the player), for ZNetScene.m_prefabs.
    public static List<GameObject> GetNetPrefabs() { Build(); return new List<GameObject>(s_net); }

    // The world's natural spawners (creatures of each biome) and raids.
    public static List<SpawnSystem.SpawnData> GetSpawners() { Build(); return new List<SpawnSystem.SpawnData>(s_spawners); }

    public static List<RandEventSystem.RandomEvent> GetEvents() { Build(); return new List<RandEventSystem.RandomEvent>(s_events); }

    public static void FillObjectDB(ObjectDB db)
    {
        Build();
        db.m_items.AddRange(s_items);
        db.m_recipes.AddRange(s_recipes);
        db.m_StatusEffects.AddRange(s_effects);
    }

    static string Token(string kind, string name, string english)
    {
        string token = "$" + kind + "_" + name.ToLowerInvariant();
        EnglishNames[token] = english;
        return token;
    }

    static GameObject NewPrefab(string name, bool networked = true)
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_root.transform, false);
        if (networked) { go.AddComponent<ZNetView>(); s_net.Add(go); }
        s_prefabs[name] = go;
        return go;
    }

    // ---- items ----

    static ItemDrop Item(string name, string english, IT type, float weight, int stack = 1, int value = 0, string desc = "")
    {
        GameObject go = NewPrefab(name);
        ItemDrop d = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData s = d.m_itemData.m_shared;
        s.m_name = Token("item", name, english);
        s.m_description = desc;
        s.m_itemType = type;
        s.m_weight = weight;
        s.m_maxStackSize = stack;
        s.m_value = value;
        s.m_attack = new Attack { m_attackAnimation = "" };
        s.m_secondaryAttack = new Attack { m_attackAnimation = "" };
        s.m_skillType = ST.None;
        s.m_icons = new[] { BlankIcon(name) };
        d.m_itemData.m_dropPrefab = go;
        s_items.Add(go);
        return d;
    }

    // The game's icons are art that isn't here: a blank sprite stands in for one.
    static Sprite BlankIcon(string name)
    {
        var tex = new Texture2D(32, 32) { name = name };
        return Sprite.Create(tex, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
    }

    static HitData.DamageTypes Dmg(float blunt = 0, float slash = 0, float pierce = 0, float chop = 0, float pickaxe = 0, float fire = 0, float lightning = 0)
    {
        return new HitData.DamageTypes { m_blunt = blunt, m_slash = slash, m_pierce = pierce, m_chop = chop, m_pickaxe = pickaxe, m_fire = fire, m_lightning = lightning };
    }

    static ItemDrop Weapon(string name, string english, IT type, ST skill, HitData.DamageTypes dmg, float weight, float stamina, int chain, float range,
        float angle = 90f, string secondary = "", float block = 10f, int toolTier = 0, float force = 30f, string desc = "")
    {
        ItemDrop d = Item(name, english, type, weight, 1, 0, desc);
        ItemDrop.ItemData.SharedData s = d.m_itemData.m_shared;
        s.m_skillType = skill;
        s.m_damages = dmg;
        s.m_damagesPerLevel = new HitData.DamageTypes { m_blunt = dmg.m_blunt > 0 ? 6 : 0, m_slash = dmg.m_slash > 0 ? 6 : 0, m_pierce = dmg.m_pierce > 0 ? 6 : 0, m_chop = dmg.m_chop > 0 ? 5 : 0, m_pickaxe = dmg.m_pickaxe > 0 ? 5 : 0 };
        s.m_blockPower = block;
        s.m_blockPowerPerLevel = block > 0 ? 2f : 0f;
        s.m_toolTier = toolTier;
        s.m_attackForce = force;
        s.m_useDurability = true;
        s.m_maxDurability = 100f;
        s.m_maxQuality = 4;
        s.m_attack = new Attack { m_attackAnimation = name.ToLowerInvariant() + "_attack", m_attackStamina = stamina, m_attackChainLevels = chain, m_attackRange = range, m_attackAngle = angle };
        if (!string.IsNullOrEmpty(secondary))
            s.m_secondaryAttack = new Attack { m_attackAnimation = secondary, m_attackStamina = stamina * 2f, m_attackRange = range, m_attackAngle = angle, m_damageMultiplier = 1.5f, m_staggerMultiplier = 2f, m_triggerTime = 0.5f, m_attackDuration = 1.2f };
        return d;
    }

    static ItemDrop Food(string name, string english, float health, float stamina, float burnTime, float regen, float weight = 0.1f, int stack = 50)
    {
        ItemDrop d = Item(name, english, IT.Consumable, weight, stack);
        ItemDrop.ItemData.SharedData s = d.m_itemData.m_shared;
        s.m_food = health;
        s.m_foodStamina = stamina;
        s.m_foodBurnTime = burnTime;
        s.m_foodRegen = regen;
        return d;
    }

    static ItemDrop Armor(string name, string english, IT type, float armor, float weight, float movement = 0f)
    {
        ItemDrop d = Item(name, english, type, weight);
        ItemDrop.ItemData.SharedData s = d.m_itemData.m_shared;
        s.m_armor = armor;
        s.m_armorPerLevel = 2f;
        s.m_movementModifier = movement;
        s.m_useDurability = true;
        s.m_maxDurability = 1000f;
        s.m_maxQuality = 4;
        return d;
    }

    static ItemDrop Shield(string name, string english, float block, float parryBonus, float weight, float movement)
    {
        ItemDrop d = Item(name, english, IT.Shield, weight);
        ItemDrop.ItemData.SharedData s = d.m_itemData.m_shared;
        s.m_blockPower = block;
        s.m_blockPowerPerLevel = 5f;
        s.m_timedBlockBonus = parryBonus;
        s.m_movementModifier = movement;
        s.m_skillType = ST.Blocking;
        s.m_useDurability = true;
        s.m_maxDurability = 200f;
        s.m_maxQuality = 4;
        return d;
    }

    static Piece.Requirement Req(string item, int amount)
    {
        GameObject go = s_prefabs.TryGetValue(item, out GameObject g) ? g : null;
        return new Piece.Requirement { m_resItem = go != null ? go.GetComponent<ItemDrop>() : null, m_amount = amount, m_amountPerLevel = Mathf.Max(1, amount / 2), m_recover = true };
    }

    static void Recipe(string item, CraftingStation station, int amount, params Piece.Requirement[] reqs)
    {
        Recipe r = ScriptableObject.CreateInstance<Recipe>();
        r.name = "Recipe_" + item;
        r.m_item = s_prefabs[item].GetComponent<ItemDrop>();
        r.m_amount = amount;
        r.m_craftingStation = station;
        r.m_repairStation = station;
        r.m_resources = reqs;
        s_recipes.Add(r);
    }

    // ---- creatures ----

    static Character Creature(string name, string english, bool humanoid, Character.Faction faction, float health, float staggerFactor, string weapon, bool monster, float speed = 3f, float runSpeed = 6f)
    {
        GameObject go = NewPrefab(name);
        go.AddComponent<Rigidbody>();
        Character c = humanoid ? go.AddComponent<Humanoid>() : go.AddComponent<Character>();
        c.m_name = Token("enemy", name, english);
        c.m_faction = faction;
        c.m_health = health;
        c.m_staggerDamageFactor = staggerFactor;
        c.m_speed = speed;
        c.m_walkSpeed = speed * 0.5f;
        c.m_runSpeed = runSpeed;
        if (humanoid && weapon != null) ((Humanoid)c).m_defaultItems = new[] { s_prefabs[weapon] };
        if (monster) go.AddComponent<MonsterAI>();
        else go.AddComponent<AnimalAI>();
        go.AddComponent<CharacterDrop>();
        return c;
    }

    static SpawnSystem.SpawnData Spawner(string creature, Heightmap.Biome biome, float interval, float chance, int max)
    {
        return new SpawnSystem.SpawnData { m_name = creature, m_prefab = s_prefabs[creature], m_biome = biome, m_spawnInterval = interval, m_spawnChance = chance, m_maxSpawned = max, m_maxLevel = 3 };
    }

    static void Drops(Character c, params (string item, int min, int max, float chance)[] drops)
    {
        CharacterDrop cd = c.GetComponent<CharacterDrop>();
        foreach (var d in drops)
            cd.m_drops.Add(new CharacterDrop.Drop { m_prefab = s_prefabs[d.item], m_amountMin = d.min, m_amountMax = d.max, m_chance = d.chance });
    }

    // ---- pieces ----

    static Piece NewPiece(string name, string english, Piece.PieceCategory cat, CraftingStation station, float health, params Piece.Requirement[] reqs)
    {
        GameObject go = NewPrefab(name);
        Piece p = go.AddComponent<Piece>();
        p.m_name = Token("piece", name.Replace("piece_", ""), english);
        p.m_description = p.m_name + "_description";
        p.m_category = cat;
        p.m_craftingStation = station;
        p.m_resources = reqs;
        WearNTear w = go.AddComponent<WearNTear>();
        w.m_health = health;
        // Its shape for rays: a box 1 m wide and 2 m high standing on its place.
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 1f, 0f);
        box.size = new Vector3(1f, 2f, 1f);
        return p;
    }

    static DropTable Table(string item, int min, int max)
    {
        var t = new DropTable { m_dropMin = 1, m_dropMax = 1 };
        t.m_drops.Add(new DropTable.DropData { m_item = s_prefabs[item], m_stackMin = min, m_stackMax = max, m_weight = 1f });
        return t;
    }

    /// <summary>
    /// The game's prefabs are loaded assets with their models, animators and colliders; here each
    /// is a bare GameObject with only the components added below, made the first time any public
    /// method of this class is called and kept for the rest of the run.
    /// </summary>
    static void Build()
    {
        if (s_root != null) return;
        s_root = new GameObject("_Catalogue");
        foreach (var kv in new Dictionary<string, string>
        {
            { "$msg_added", "Added" }, { "$msg_youdied", "You died" }, { "$msg_skillup", "Skill improved" }, { "$msg_placed", "Placed" },
            { "$msg_toofar", "Too far away" }, { "$msg_privatezone", "Private zone" }, { "$msg_missingrequirement", "Missing requirements" },
            { "$msg_wrongbiome", "Can't build in this biome" }, { "$msg_food_done", "You feel less full" }, { "$msg_nomore", "You can't eat more" },
            { "$msg_isfull", "You are full" }, { "$msg_pvpon", "PvP on" }, { "$msg_pvpoff", "PvP off" }, { "$msg_spawnpointset", "Spawn point set" },
            { "$hud_powernotready", "Power not ready" },
            { "$msg_outof", "Out of" }, { "$piece_container_empty", "Empty" }, { "$piece_tombstone", "Grave" }, { "$piece_bed", "Bed" },
            { "$piece_bed_unclaimed", "Unclaimed bed" }, { "$piece_guardstone_active", "Active" }, { "$piece_guardstone_inactive", "Inactive" },
            { "$piece_deposit_copper", "Copper deposit" }, { "$hud_tamedone", "has been tamed" }
        }) EnglishNames[kv.Key] = kv.Value;
        foreach (Heightmap.Biome b in Enum.GetValues(typeof(Heightmap.Biome)))
            if (b != Heightmap.Biome.None && b != Heightmap.Biome.All) EnglishNames["$biome_" + b.ToString().ToLowerInvariant()] = b == Heightmap.Biome.BlackForest ? "Black Forest" : b.ToString();
        foreach (Skills.SkillType t in Enum.GetValues(typeof(Skills.SkillType)))
            if (t != Skills.SkillType.None && t != Skills.SkillType.All) EnglishNames["$skill_" + t.ToString().ToLowerInvariant()] = t == Skills.SkillType.WoodCutting ? "Wood cutting" : t == Skills.SkillType.ElementalMagic ? "Elemental magic" : t == Skills.SkillType.BloodMagic ? "Blood magic" : t.ToString();
        s_root.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(s_root);

        // Materials and loot.
        Item("Coins", "Coins", IT.Material, 0.01f, 999, 1);
        Item("Wood", "Wood", IT.Material, 2f, 50);
        Item("Stone", "Stone", IT.Material, 2f, 50);
        Item("Resin", "Resin", IT.Material, 0.3f, 50);
        Item("Flint", "Flint", IT.Material, 1f, 30);
        Item("LeatherScraps", "Leather scraps", IT.Material, 0.5f, 50);
        Item("DeerHide", "Deer hide", IT.Material, 1f, 50);
        Item("TrollHide", "Troll hide", IT.Material, 2f, 50, 5);
        Item("BoneFragments", "Bone fragments", IT.Material, 0.5f, 50);
        Item("HardAntler", "Hard antler", IT.Material, 1f, 50);
        Item("RawMeat", "Boar meat", IT.Material, 0.5f, 20);
        Item("NeckTail", "Neck tail", IT.Material, 0.5f, 20);
        Item("CopperOre", "Copper ore", IT.Material, 10f, 30);
        Item("Copper", "Copper", IT.Material, 12f, 30);
        Item("Tin", "Tin", IT.Material, 12f, 30);
        Item("FineWood", "Fine wood", IT.Material, 2f, 50);
        Item("Dandelion", "Dandelion", IT.Material, 0.1f, 50);
        Item("CarrotSeeds", "Carrot seeds", IT.Material, 0.1f, 100);
        Item("Iron", "Iron", IT.Material, 12f, 30);
        Item("SurtlingCore", "Surtling core", IT.Material, 1f, 50);
        Item("MeadBaseTasty", "Tasty mead base", IT.Material, 1f, 50);
        Item("MeadTasty", "Tasty mead", IT.Consumable, 1f, 10);
        Item("Bronze", "Bronze", IT.Material, 12f, 30);
        Item("Coal", "Coal", IT.Material, 2f, 50);
        Item("YmirRemains", "Ymir flesh", IT.Material, 0.3f, 50, 120);
        Item("FishingBait", "Fishing bait", IT.Material, 0.1f, 100);
        Item("Amber", "Amber", IT.Material, 0.1f, 50, 5);
        Item("Ruby", "Ruby", IT.Material, 0.1f, 50, 20);
        Item("TrophyBoar", "Boar trophy", IT.Trophy, 2f, 20);
        Item("TrophyDeer", "Deer trophy", IT.Trophy, 2f, 20);
        Item("TrophyNeck", "Neck trophy", IT.Trophy, 2f, 20);
        Item("TrophyGreydwarf", "Greydwarf trophy", IT.Trophy, 2f, 20);
        Item("TrophyTroll", "Troll trophy", IT.Trophy, 2f, 20);
        Item("TrophyEikthyr", "Eikthyr trophy", IT.Trophy, 2f, 20);
        Item("Ooze", "Ooze", IT.Material, 0.1f, 50);
        Item("FreezeGland", "Freeze gland", IT.Material, 0.1f, 50);

        // Food.
        Food("Raspberry", "Raspberries", 7, 20, 600, 1);
        Food("Blueberries", "Blueberries", 8, 25, 600, 1);
        Food("Mushroom", "Mushroom", 15, 15, 900, 1);
        Food("Carrot", "Carrot", 10, 32, 900, 1);
        Food("CookedMeat", "Cooked boar meat", 30, 10, 1200, 2, 0.5f, 20);
        Food("NeckTailGrilled", "Grilled neck tail", 25, 8, 1200, 2, 0.5f, 20);
        Food("QueensJam", "Queens jam", 14, 40, 1200, 2, 1f, 10);
        Food("MushroomMagecap", "Magecap", 25, 25, 900, 1).m_itemData.m_shared.m_foodEitr = 25;

        // Weapons, tools, shields, armour.
        Weapon("PlayerUnarmed", "Fists", IT.OneHandedWeapon, ST.Unarmed, Dmg(blunt: 6), 0f, 4f, 2, 1.4f, block: 4f, force: 20f);
        Weapon("Club", "Club", IT.OneHandedWeapon, ST.Clubs, Dmg(blunt: 12, chop: 6), 2f, 6f, 3, 1.6f, secondary: "club_secondary", block: 10f, force: 40f);
        Weapon("AxeStone", "Stone axe", IT.OneHandedWeapon, ST.Axes, Dmg(slash: 10, chop: 15), 2f, 6f, 3, 1.6f, secondary: "axe_secondary", block: 6f);
        Weapon("AxeFlint", "Flint axe", IT.OneHandedWeapon, ST.Axes, Dmg(slash: 16, chop: 20), 2f, 6f, 3, 1.6f, secondary: "axe_secondary", block: 8f, toolTier: 1);
        Weapon("SwordBronze", "Bronze sword", IT.OneHandedWeapon, ST.Swords, Dmg(slash: 35), 0.8f, 8f, 3, 1.8f, secondary: "sword_secondary", block: 15f, toolTier: 2);
        Weapon("MaceBronze", "Bronze mace", IT.OneHandedWeapon, ST.Clubs, Dmg(blunt: 35), 2.5f, 8f, 3, 1.6f, secondary: "mace_secondary", block: 15f, force: 70f);
        Weapon("SledgeStagbreaker", "Stagbreaker", IT.TwoHandedWeapon, ST.Clubs, Dmg(blunt: 20, pierce: 5), 4f, 18f, 1, 2.2f, 360f, block: 20f, force: 100f);
        Weapon("KnifeFlint", "Flint knife", IT.OneHandedWeapon, ST.Knives, Dmg(slash: 15), 0.3f, 5f, 3, 1.2f, secondary: "knife_secondary", block: 4f);
        Weapon("SpearFlint", "Flint spear", IT.OneHandedWeapon, ST.Spears, Dmg(pierce: 20), 1.5f, 8f, 1, 2.2f, 30f, secondary: "spear_throw", block: 10f);
        Weapon("AtgeirBronze", "Bronze atgeir", IT.TwoHandedWeapon, ST.Polearms, Dmg(pierce: 38), 3.5f, 10f, 3, 2.6f, 60f, secondary: "atgeir_secondary", block: 25f);
        Weapon("THSwordKrom", "Krom", IT.TwoHandedWeapon, ST.Swords, Dmg(slash: 100), 5f, 15f, 3, 2.4f, 120f, secondary: "greatsword_secondary", block: 48f, toolTier: 3);
        Weapon("Battleaxe", "Battleaxe", IT.TwoHandedWeapon, ST.Axes, Dmg(slash: 70, chop: 50), 4f, 16f, 3, 2.4f, 140f, secondary: "battleaxe_secondary", block: 30f, toolTier: 2);
        Weapon("PickaxeAntler", "Antler pickaxe", IT.TwoHandedWeapon, ST.Pickaxes, Dmg(pierce: 4, pickaxe: 20), 2f, 8f, 1, 1.6f, toolTier: 1);
        ItemDrop bow = Weapon("Bow", "Crude bow", IT.Bow, ST.Bows, Dmg(pierce: 22), 1f, 5f, 1, 30f, 20f, block: 0f, force: 10f);
        bow.m_itemData.m_shared.m_attack.m_attackType = Attack.AttackType.Projectile;
        ItemDrop torch = Weapon("Torch", "Torch", IT.Torch, ST.Clubs, Dmg(blunt: 4, fire: 4), 1f, 5f, 1, 1.4f, block: 4f);
        torch.m_itemData.m_shared.m_maxQuality = 1;
        // A staff casts at the nearest enemy ahead, paying eitr instead of stamina.
        Attack fireball = Weapon("StaffFireball", "Staff of embers", IT.TwoHandedWeapon, ST.ElementalMagic, Dmg(blunt: 20, fire: 60), 3f, 0f, 1, 30f, 20f, block: 0f, force: 20f).m_itemData.m_shared.m_attack;
        fireball.m_attackType = Attack.AttackType.Projectile;
        fireball.m_attackEitr = 35f;
        ItemDrop arrow = Item("ArrowWood", "Wood arrow", IT.Ammo, 0.1f, 100);
        arrow.m_itemData.m_shared.m_damages = Dmg(pierce: 22);
        Shield("ShieldWood", "Wood shield", 10f, 1.5f, 4f, -0.05f);
        Shield("ShieldBronzeBuckler", "Bronze buckler", 28f, 2.5f, 3f, 0f);
        Shield("ShieldWoodTower", "Wood tower shield", 40f, 1f, 10f, -0.1f);
        Armor("HelmetLeather", "Leather helmet", IT.Helmet, 2f, 1f);
        Armor("ArmorLeatherChest", "Leather tunic", IT.Chest, 2f, 5f);
        Armor("ArmorLeatherLegs", "Leather pants", IT.Legs, 2f, 5f);
        Armor("CapeDeerHide", "Deer hide cape", IT.Shoulder, 1f, 4f);
        ItemDrop belt = Armor("BeltStrength", "Megingjord", IT.Utility, 0f, 1f);
        belt.m_itemData.m_shared.m_useDurability = false;
        ItemDrop hammer = Item("Hammer", "Hammer", IT.Tool, 2f);
        hammer.m_itemData.m_shared.m_skillType = ST.None;
        hammer.m_itemData.m_shared.m_useDurability = true;
        ItemDrop cultivator = Item("Cultivator", "Cultivator", IT.Tool, 5f);
        cultivator.m_itemData.m_shared.m_useDurability = true;
        foreach (string hair in new[] { "HairNone", "Hair1", "Hair2", "Hair3", "BeardNone", "Beard1", "Beard2" })
            Item(hair, hair, IT.Customization, 0f);

        // Creature attacks (items the creatures carry).
        Weapon("Greyling_attack", "Greyling attack", IT.OneHandedWeapon, ST.Unarmed, Dmg(slash: 5), 0f, 0f, 1, 1.5f);
        Weapon("Greydwarf_attack", "Greydwarf attack", IT.OneHandedWeapon, ST.Unarmed, Dmg(blunt: 10), 0f, 0f, 1, 1.6f);
        Weapon("boar_base_attack", "Boar attack", IT.OneHandedWeapon, ST.Unarmed, Dmg(pierce: 10), 0f, 0f, 1, 1.4f);
        Weapon("Neck_BiteAttack", "Neck bite", IT.OneHandedWeapon, ST.Unarmed, Dmg(pierce: 8), 0f, 0f, 1, 1.4f);
        Weapon("troll_punch", "Troll punch", IT.OneHandedWeapon, ST.Unarmed, Dmg(blunt: 50), 0f, 0f, 1, 3f, force: 120f);
        Weapon("Eikthyr_antler", "Antler strike", IT.OneHandedWeapon, ST.Unarmed, Dmg(pierce: 20, lightning: 20), 0f, 0f, 1, 3f, force: 80f);
        Weapon("blob_attack_aoe", "Blob attack", IT.OneHandedWeapon, ST.Unarmed, new HitData.DamageTypes { m_blunt = 5, m_poison = 20 }, 0f, 0f, 1, 2f, 360f);
        Weapon("hatchling_spit_cold", "Hatchling spit", IT.OneHandedWeapon, ST.Unarmed, new HitData.DamageTypes { m_frost = 25 }, 0f, 0f, 1, 15f)
            .m_itemData.m_shared.m_attack.m_attackType = Attack.AttackType.Projectile;

        // Status effects.
        SE_Rested rested = ScriptableObject.CreateInstance<SE_Rested>();
        rested.name = "Rested";
        rested.m_name = Token("se", "rested_name", "Rested");
        rested.m_tooltip = "Health and stamina regenerate faster.";
        rested.m_staminaRegenMultiplier = 1.5f;
        rested.m_healthRegenMultiplier = 1.5f;
        rested.m_icon = BlankIcon(rested.name);
        s_effects.Add(rested);
        SE_Stats tared = ScriptableObject.CreateInstance<SE_Stats>();
        tared.name = "Tared";
        tared.m_name = Token("se", "tared_name", "Tarred");
        tared.m_ttl = 120f;
        tared.m_speedModifier = -0.2f;
        tared.m_icon = BlankIcon(tared.name);
        s_effects.Add(tared);
        SE_Stats strength = ScriptableObject.CreateInstance<SE_Stats>();
        strength.name = "BeltStrength";
        strength.m_name = Token("se", "beltstrength_name", "Megingjord");
        strength.m_addMaxCarryWeight = 150f;
        strength.m_icon = BlankIcon(strength.name);
        s_effects.Add(strength);
        belt.m_itemData.m_shared.m_equipStatusEffect = strength;
        SE_Stats power = ScriptableObject.CreateInstance<SE_Stats>();
        power.name = "GP_Eikthyr";
        power.m_name = Token("se", "eikthyr_name", "Eikthyr");
        power.m_ttl = 300f;
        power.m_cooldown = 1200f;
        power.m_jumpStaminaUseModifier = -0.6f;
        power.m_icon = BlankIcon(power.name);
        s_effects.Add(power);

        // Creatures.
        Character greyling = Creature("Greyling", "Greyling", true, Character.Faction.ForestMonsters, 20f, 0.5f, "Greyling_attack", true);
        Drops(greyling, ("Resin", 1, 1, 0.5f));
        Character greydwarf = Creature("Greydwarf", "Greydwarf", true, Character.Faction.ForestMonsters, 40f, 0.5f, "Greydwarf_attack", true);
        Drops(greydwarf, ("Resin", 1, 2, 0.5f), ("Stone", 1, 1, 0.5f), ("TrophyGreydwarf", 1, 1, 0.05f));
        Character boar = Creature("Boar", "Boar", true, Character.Faction.ForestMonsters, 10f, 0.5f, "boar_base_attack", true, 4f, 7f);
        Drops(boar, ("RawMeat", 1, 2, 1f), ("LeatherScraps", 1, 2, 1f), ("TrophyBoar", 1, 1, 0.15f));
        boar.gameObject.AddComponent<Tameable>();
        foreach (string food in new[] { "Raspberry", "Blueberries", "Mushroom", "Carrot" })
            boar.GetComponent<MonsterAI>().m_consumeItems.Add(s_prefabs[food].GetComponent<ItemDrop>());
        Character neck = Creature("Neck", "Neck", true, Character.Faction.ForestMonsters, 5f, 0.5f, "Neck_BiteAttack", true);
        Drops(neck, ("NeckTail", 1, 1, 1f), ("TrophyNeck", 1, 1, 0.1f));
        Character deer = Creature("Deer", "Deer", false, Character.Faction.AnimalsVeg, 10f, 0.5f, null, false, 5f, 9f);
        Drops(deer, ("RawMeat", 1, 2, 1f), ("DeerHide", 1, 2, 1f), ("TrophyDeer", 1, 1, 0.5f));
        Character troll = Creature("Troll", "Troll", true, Character.Faction.ForestMonsters, 600f, 0f, "troll_punch", true, 3f, 7f);
        Drops(troll, ("TrollHide", 5, 5, 1f), ("TrophyTroll", 1, 1, 0.5f), ("Coins", 20, 50, 1f));
        troll.m_height = 4f;
        Character eikthyr = Creature("Eikthyr", "Eikthyr", true, Character.Faction.Boss, 500f, 0f, "Eikthyr_antler", true, 3f, 6f);
        eikthyr.m_boss = true;
        eikthyr.m_defeatSetGlobalKey = "defeated_eikthyr";
        eikthyr.m_height = 3f;
        eikthyr.m_damageModifiers.m_lightning = HitData.DamageModifier.Immune;
        Drops(eikthyr, ("TrophyEikthyr", 1, 1, 1f), ("HardAntler", 3, 3, 1f));
        Character blob = Creature("Blob", "Blob", true, Character.Faction.Undead, 50f, 0.5f, "blob_attack_aoe", true, 2f, 2f);
        blob.m_damageModifiers.m_poison = HitData.DamageModifier.Immune;
        Drops(blob, ("Ooze", 1, 2, 1f));
        Character hatchling = Creature("Hatchling", "Drake", true, Character.Faction.MountainMonsters, 100f, 0.5f, "hatchling_spit_cold", true, 5f, 8f);
        hatchling.m_damageModifiers.m_frost = HitData.DamageModifier.Immune;
        Drops(hatchling, ("FreezeGland", 1, 2, 1f));

        // Natural spawns of each biome (sometimes with one or two stars), and Eikthyr's raid.
        s_spawners.AddRange(new[]
        {
            Spawner("Boar", Heightmap.Biome.Meadows, 120f, 40f, 2), Spawner("Deer", Heightmap.Biome.Meadows, 150f, 40f, 2),
            Spawner("Neck", Heightmap.Biome.Meadows, 200f, 30f, 2), Spawner("Greyling", Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest, 180f, 30f, 2),
            Spawner("Greydwarf", Heightmap.Biome.BlackForest, 120f, 50f, 3), Spawner("Troll", Heightmap.Biome.BlackForest, 1000f, 10f, 1),
            Spawner("Blob", Heightmap.Biome.Swamp, 120f, 50f, 3), Spawner("Hatchling", Heightmap.Biome.Mountain, 150f, 50f, 2),
        });
        var raid = new RandEventSystem.RandomEvent { m_name = "army_eikthyr", m_duration = 120f, m_startMessage = "Eikthyr rallies the creatures of the forest" };
        raid.m_spawn.Add(new SpawnSystem.SpawnData { m_name = "Boar", m_prefab = boar.gameObject, m_maxSpawned = 3, m_maxLevel = 2 });
        raid.m_spawn.Add(new SpawnSystem.SpawnData { m_name = "Neck", m_prefab = neck.gameObject, m_maxSpawned = 2, m_maxLevel = 2 });
        s_events.Add(raid);

        // The player.
        GameObject player = NewPrefab("Player");
        player.GetComponent<ZNetView>().m_persistent = false;   // players are not saved with the world
        player.AddComponent<Rigidbody>();
        player.AddComponent<Animator>();
        player.AddComponent<Skills>();
        Player pl = player.AddComponent<Player>();
        player.AddComponent<PlayerController>();
        pl.m_name = "Human";
        pl.m_unarmedWeapon = s_prefabs["PlayerUnarmed"].GetComponent<ItemDrop>();
        pl.m_defaultItems = new[] { s_prefabs["Club"], s_prefabs["Torch"] };
        pl.m_speed = 4f;
        pl.m_walkSpeed = 1.6f;
        pl.m_runSpeed = 7f;
        GameObject grave = NewPrefab("Player_tombstone");
        Container graveBox = grave.AddComponent<Container>();
        graveBox.m_name = "$piece_tombstone";
        graveBox.m_width = 8;
        graveBox.m_height = 4;
        graveBox.m_checkGuardStone = false;

        // Pieces and stations.
        Piece workbench = NewPiece("piece_workbench", "Workbench", Piece.PieceCategory.Crafting, null, 1000f, Req("Wood", 10));
        CraftingStation wb = workbench.gameObject.AddComponent<CraftingStation>();
        wb.m_name = workbench.m_name;
        Piece forge = NewPiece("forge", "Forge", Piece.PieceCategory.Crafting, wb, 1000f, Req("Stone", 4), Req("Coal", 4), Req("Wood", 10), Req("Copper", 6));
        CraftingStation fg = forge.gameObject.AddComponent<CraftingStation>();
        fg.m_name = forge.m_name;
        NewPiece("wood_wall", "Wood wall", Piece.PieceCategory.BuildingWorkbench, wb, 400f, Req("Wood", 2));
        NewPiece("wood_floor", "Wood floor 2x2", Piece.PieceCategory.BuildingWorkbench, wb, 400f, Req("Wood", 2));
        // A roof stands over the point where it is placed: a 5 m square, 2.5 to 3 m above the ground.
        BoxCollider roof = NewPiece("wood_roof", "Wood roof", Piece.PieceCategory.BuildingWorkbench, wb, 400f, Req("Wood", 2)).GetComponent<BoxCollider>();
        roof.center = new Vector3(0f, 2.75f, 0f);
        roof.size = new Vector3(5f, 0.5f, 5f);
        Piece ward = NewPiece("guard_stone", "Ward", Piece.PieceCategory.Misc, wb, 1000f, Req("Stone", 5), Req("Wood", 5), Req("Flint", 5));
        ward.gameObject.AddComponent<PrivateArea>().m_name = ward.m_name;
        Piece banner = NewPiece("piece_banner01", "Banner", Piece.PieceCategory.Furniture, wb, 100f, Req("Wood", 2), Req("LeatherScraps", 2));
        banner.m_comfort = 1;
        banner.m_comfortGroup = Piece.ComfortGroup.Banner;
        Piece banner2 = NewPiece("piece_banner02", "Blue banner", Piece.PieceCategory.Furniture, wb, 100f, Req("Wood", 2), Req("LeatherScraps", 2));
        banner2.m_comfort = 1;
        banner2.m_comfortGroup = Piece.ComfortGroup.Banner;
        Piece chest = NewPiece("piece_chest_wood", "Chest", Piece.PieceCategory.Furniture, wb, 200f, Req("Wood", 10));
        Container box = chest.gameObject.AddComponent<Container>();
        box.m_name = chest.m_name;
        box.m_width = 5;
        box.m_height = 2;
        Piece bed = NewPiece("bed", "Bed", Piece.PieceCategory.Furniture, wb, 200f, Req("Wood", 8));
        bed.m_comfort = 1;
        bed.m_comfortGroup = Piece.ComfortGroup.Bed;
        bed.gameObject.AddComponent<Bed>();
        Piece fire = NewPiece("fire_pit", "Campfire", Piece.PieceCategory.Misc, null, 100f, Req("Stone", 5), Req("Wood", 2));
        fire.m_comfort = 1;
        fire.m_comfortGroup = Piece.ComfortGroup.Fire;
        Fireplace fp = fire.gameObject.AddComponent<Fireplace>();
        fp.m_name = fire.m_name;
        fp.m_fuelItem = s_prefabs["Wood"].GetComponent<ItemDrop>();
        Piece cooking = NewPiece("piece_cookingstation", "Cooking station", Piece.PieceCategory.Misc, null, 100f, Req("Wood", 2));
        CookingStation cs = cooking.gameObject.AddComponent<CookingStation>();
        cs.m_name = cooking.m_name;
        cs.m_conversion.Add(new CookingStation.ItemConversion { m_from = s_prefabs["RawMeat"].GetComponent<ItemDrop>(), m_to = s_prefabs["CookedMeat"].GetComponent<ItemDrop>(), m_cookTime = 25f });
        cs.m_conversion.Add(new CookingStation.ItemConversion { m_from = s_prefabs["NeckTail"].GetComponent<ItemDrop>(), m_to = s_prefabs["NeckTailGrilled"].GetComponent<ItemDrop>(), m_cookTime = 20f });
        Piece cauldron = NewPiece("piece_cauldron", "Cauldron", Piece.PieceCategory.Crafting, null, 100f, Req("Tin", 10));
        CraftingStation cd = cauldron.gameObject.AddComponent<CraftingStation>();
        cd.m_name = cauldron.m_name;
        cd.m_craftingSkill = ST.Cooking;
        Piece smelter = NewPiece("smelter", "Smelter", Piece.PieceCategory.Crafting, wb, 1000f, Req("Stone", 20));
        Smelter sm = smelter.gameObject.AddComponent<Smelter>();
        sm.m_name = smelter.m_name;
        sm.m_fuelItem = s_prefabs["Coal"].GetComponent<ItemDrop>();
        sm.m_conversion.Add(new Smelter.ItemConversion { m_from = s_prefabs["CopperOre"].GetComponent<ItemDrop>(), m_to = s_prefabs["Copper"].GetComponent<ItemDrop>() });
        Piece fermenter = NewPiece("fermenter", "Fermenter", Piece.PieceCategory.Crafting, wb, 500f, Req("FineWood", 30), Req("Resin", 10));
        Fermenter fm = fermenter.gameObject.AddComponent<Fermenter>();
        fm.m_name = fermenter.m_name;
        fm.m_from = s_prefabs["MeadBaseTasty"].GetComponent<ItemDrop>();
        fm.m_to = s_prefabs["MeadTasty"].GetComponent<ItemDrop>();

        PieceTable table = hammer.gameObject.AddComponent<PieceTable>();
        table.m_categories.AddRange(new[] { Piece.PieceCategory.Misc, Piece.PieceCategory.Crafting, Piece.PieceCategory.BuildingWorkbench, Piece.PieceCategory.Furniture });
        table.m_categoryLabels.AddRange(new[] { "Misc", "Crafting", "Building", "Furniture" });
        foreach (string p in new[] { "piece_workbench", "forge", "wood_wall", "wood_floor", "wood_roof", "guard_stone", "piece_banner01", "piece_banner02", "piece_chest_wood", "bed", "fire_pit", "piece_cookingstation", "smelter", "fermenter" })
            table.m_pieces.Add(s_prefabs[p]);
        table.m_pieces.Add(cauldron.gameObject);
        hammer.m_itemData.m_shared.m_buildPieces = table;

        // Planting: the cultivator plants a carrot sapling from a seed; it grows into a carrot to pick.
        GameObject carrot = NewPrefab("Pickable_Carrot");
        Pickable crop = carrot.AddComponent<Pickable>();
        crop.m_itemPrefab = s_prefabs["Carrot"];
        crop.m_respawnTimeMinutes = 0f;
        Piece sapling = NewPiece("sapling_carrot", "Carrot sapling", Piece.PieceCategory.Misc, null, 5f, Req("CarrotSeeds", 1));
        Plant plant = sapling.gameObject.AddComponent<Plant>();
        plant.m_name = sapling.m_name;
        plant.m_growTime = 4000f;
        plant.m_grownPrefabs = new[] { carrot };
        PieceTable seeds = cultivator.gameObject.AddComponent<PieceTable>();
        seeds.m_categories.Add(Piece.PieceCategory.Misc);
        seeds.m_categoryLabels.Add("Misc");
        seeds.m_pieces.Add(sapling.gameObject);
        cultivator.m_itemData.m_shared.m_buildPieces = seeds;

        // Recipes.
        Recipe("Club", wb, 1, Req("Wood", 6));
        Recipe("AxeStone", wb, 1, Req("Wood", 5), Req("Stone", 4));
        Recipe("AxeFlint", wb, 1, Req("Wood", 4), Req("Flint", 6));
        Recipe("KnifeFlint", wb, 1, Req("Wood", 2), Req("Flint", 4));
        Recipe("SpearFlint", wb, 1, Req("Wood", 5), Req("Flint", 10), Req("LeatherScraps", 2));
        Recipe("PickaxeAntler", wb, 1, Req("Wood", 10), Req("HardAntler", 1));
        Recipe("Bow", wb, 1, Req("Wood", 10), Req("LeatherScraps", 8));
        Recipe("ArrowWood", wb, 20, Req("Wood", 8));
        Recipe("ShieldWood", wb, 1, Req("Wood", 10), Req("Resin", 4));
        Recipe("ShieldWoodTower", wb, 1, Req("Wood", 20), Req("LeatherScraps", 6));
        Recipe("HelmetLeather", wb, 1, Req("LeatherScraps", 6), Req("DeerHide", 2));
        Recipe("ArmorLeatherChest", wb, 1, Req("LeatherScraps", 6), Req("DeerHide", 2));
        Recipe("ArmorLeatherLegs", wb, 1, Req("LeatherScraps", 6), Req("DeerHide", 2));
        Recipe("CapeDeerHide", wb, 1, Req("DeerHide", 4), Req("BoneFragments", 5));
        Recipe("Torch", null, 1, Req("Wood", 1), Req("Resin", 1));
        Recipe("Hammer", null, 1, Req("Wood", 3), Req("Stone", 2));
        Recipe("SwordBronze", fg, 1, Req("Wood", 2), Req("Bronze", 8), Req("LeatherScraps", 2));
        Recipe("MaceBronze", fg, 1, Req("Wood", 4), Req("Bronze", 8), Req("LeatherScraps", 3));
        Recipe("AtgeirBronze", fg, 1, Req("Wood", 5), Req("Bronze", 8), Req("LeatherScraps", 3));
        Recipe("ShieldBronzeBuckler", fg, 1, Req("Bronze", 10), Req("Wood", 4));
        Recipe("Battleaxe", fg, 1, Req("Wood", 20), Req("Bronze", 10), Req("LeatherScraps", 4));
        Recipe("QueensJam", cd, 4, Req("Raspberry", 8), Req("Blueberries", 6));

        // World objects.
        GameObject raspberryBush = NewPrefab("RaspberryBush");
        Pickable rasp = raspberryBush.AddComponent<Pickable>();
        rasp.m_itemPrefab = s_prefabs["Raspberry"];
        GameObject blueberryBush = NewPrefab("BlueberryBush");
        blueberryBush.AddComponent<Pickable>().m_itemPrefab = s_prefabs["Blueberries"];
        GameObject mushroom = NewPrefab("Pickable_Mushroom");
        mushroom.AddComponent<Pickable>().m_itemPrefab = s_prefabs["Mushroom"];
        GameObject flint = NewPrefab("Pickable_Flint");
        Pickable pf = flint.AddComponent<Pickable>();
        pf.m_itemPrefab = s_prefabs["Flint"];
        pf.m_respawnTimeMinutes = 0f;
        GameObject log = NewPrefab("beech_log");
        TreeLog tl = log.AddComponent<TreeLog>();
        tl.m_health = 60f;
        tl.m_dropWhenDestroyed = Table("Wood", 8, 10);
        GameObject beech = NewPrefab("Beech1");
        TreeBase tb = beech.AddComponent<TreeBase>();
        tb.m_health = 60f;
        tb.m_logPrefab = log;
        tb.m_dropWhenDestroyed = Table("Wood", 10, 10);
        GameObject oak = NewPrefab("Oak1");
        TreeBase ob = oak.AddComponent<TreeBase>();
        ob.m_health = 400f;
        ob.m_minToolTier = 2;
        ob.m_dropWhenDestroyed = Table("Wood", 15, 20);
        GameObject rock = NewPrefab("Rock_3");
        MineRock mr = rock.AddComponent<MineRock>();
        mr.m_health = 50f;
        mr.m_dropWhenDestroyed = Table("Stone", 5, 8);
        GameObject copper = NewPrefab("rock4_copper");
        MineRock5 mr5 = copper.AddComponent<MineRock5>();
        mr5.m_name = "$piece_deposit_copper";
        mr5.m_health = 150f;
        mr5.m_minToolTier = 2;
        mr5.m_dropWhenDestroyed = Table("CopperOre", 3, 4);
        GameObject haldor = NewPrefab("Haldor");
        Trader trader = haldor.AddComponent<Trader>();
        trader.m_name = Token("npc", "Haldor", "Haldor");
        trader.m_randomTalk.AddRange(new[] { "Come closer, I have wares if you have coin.", "Don't be shy." });
        trader.m_randomStartTrade.Add("What do you want?");
        trader.m_randomBuy.Add("Fine choice.");
        trader.m_randomSell.Add("That's worth something.");
        trader.m_items.Add(new Trader.TradeItem { m_prefab = s_prefabs["BeltStrength"].GetComponent<ItemDrop>(), m_stack = 1, m_price = 950 });
        trader.m_items.Add(new Trader.TradeItem { m_prefab = s_prefabs["YmirRemains"].GetComponent<ItemDrop>(), m_stack = 1, m_price = 120, m_requiredGlobalKey = "defeated_gdking" });
        trader.m_items.Add(new Trader.TradeItem { m_prefab = s_prefabs["FishingBait"].GetComponent<ItemDrop>(), m_stack = 20, m_price = 10 });
        trader.m_items.Add(new Trader.TradeItem { m_prefab = s_prefabs["ArrowWood"].GetComponent<ItemDrop>(), m_stack = 50, m_price = 25 });
    }
}
