// Stand-in for the game's creature behaviour: BaseAI/MonsterAI (pick an enemy, walk to it, swing; else eat liked food lying near), Tameable (fed long enough, tamed), CharacterDrop (loot on death), SpawnSystem and RandEventSystem (raids).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class BaseAI : MonoBehaviour
{
    public float m_viewRange = 30f;
    public float m_alertRange = 10f;
    public bool m_passiveAggresive;

    protected Character m_character;
    protected ZNetView m_nview;

    public virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    // Players are enemies of monsters; players fight each other only when both have PvP on; tamed creatures side with players; animals fight no one.
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        if (a.IsPlayer() && b.IsPlayer()) return a.IsPVPEnabled() && b.IsPVPEnabled();
        Character.Faction fa = a.GetFaction(), fb = b.GetFaction();
        bool pa = a.IsPlayer() || a.IsTamed() || fa == Character.Faction.Players;
        bool pb = b.IsPlayer() || b.IsTamed() || fb == Character.Faction.Players;
        if (pa && pb) return false;
        if (fa == Character.Faction.AnimalsVeg || fb == Character.Faction.AnimalsVeg) return false;
        if (pa != pb) return true;
        return fa != fb;
    }

    public bool IsOwner() { return m_nview == null || !m_nview.IsValid() || m_nview.IsOwner(); }

    public virtual bool IsAlerted() { return false; }
}

public partial class MonsterAI : BaseAI
{
    public float m_attackInterval = 2f;
    public float m_minAttackRange = 0f;
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeRange = 1f;
    public float m_consumeSearchRange = 5f;

    Character m_targetCreature;
    float m_attackTimer;
    float m_updateTargetTimer;

    public Character GetTargetCreature() { return m_targetCreature; }

    public void SetTarget(Character target) { m_targetCreature = target; }

    public override bool IsAlerted() { return m_targetCreature != null; }

    public void FixedUpdate()
    {
        if (m_character == null || m_character.IsDead() || !IsOwner()) return;
        float dt = Time.fixedDeltaTime;
        m_updateTargetTimer -= dt;
        if (m_updateTargetTimer <= 0f)
        {
            m_updateTargetTimer = 1f;
            UpdateTarget();
        }
        m_attackTimer -= dt;
        if (m_targetCreature == null || m_targetCreature.IsDead())
        {
            m_targetCreature = null;
            m_character.SetMoveDir(Vector3.zero);
            UpdateConsumeItem();
            return;
        }
        Vector3 d = m_targetCreature.transform.position - transform.position;
        d.y = 0f;
        float dist = d.magnitude;
        if (dist > m_viewRange * 1.5f) { m_targetCreature = null; m_character.SetMoveDir(Vector3.zero); return; }
        if (d.sqrMagnitude > 0.001f) m_character.SetLookDir(d.normalized);
        Humanoid h = m_character as Humanoid;
        ItemDrop.ItemData weapon = h != null ? h.GetCurrentWeapon() : null;
        float reach = weapon != null && weapon.m_shared.m_attack != null ? weapon.m_shared.m_attack.m_attackRange : 1.5f;
        if (dist > reach * 0.9f)
        {
            m_character.SetRun(dist > m_alertRange);
            m_character.SetMoveDir(d.normalized);
            return;
        }
        m_character.SetMoveDir(Vector3.zero);
        if (h != null && m_attackTimer <= 0f && !h.InAttack() && h.StartAttack(m_targetCreature, false)) m_attackTimer = m_attackInterval;
    }

    // With no enemy about, a hungry creature walks to the nearest food it likes lying near it and eats one.
    void UpdateConsumeItem()
    {
        Tameable tameable = GetComponent<Tameable>();
        if (m_consumeItems.Count == 0 || (tameable != null && !tameable.IsHungry())) return;
        ItemDrop food = null;
        float best = m_consumeSearchRange;
        foreach (ItemDrop item in ItemDrop.s_instances)
        {
            float dist = item != null ? Vector3.Distance(item.transform.position, transform.position) : best;
            if (dist < best && m_consumeItems.Exists(c => c.m_itemData.m_shared.m_name == item.m_itemData.m_shared.m_name)) { best = dist; food = item; }
        }
        if (food == null) return;
        Vector3 d = food.transform.position - transform.position;
        d.y = 0f;
        if (d.magnitude > m_consumeRange) { m_character.SetLookDir(d.normalized); m_character.SetMoveDir(d.normalized); return; }
        if (food.m_itemData.m_stack > 1) { food.m_itemData.m_stack--; food.Save(); }
        else food.Destroy();
        if (tameable != null) tameable.OnConsumedItem(food);
    }

    // The nearest enemy in view (a sneaking player only at half the range), or the last one that hurt this creature.
    void UpdateTarget()
    {
        Character best = null;
        float bestD = m_viewRange;
        foreach (Character c in Character.GetAllCharacters())
        {
            // Any enemy within range counts here, even one behind a wall or outside the creature's
            // field of view. In the game, a target must also be within the creature's view angle
            // and in line of sight. The game also does not use the flat halving of range for a
            // crouching player.
            if (c == null || c.IsDead() || !IsEnemy(m_character, c)) continue;
            float dist = Vector3.Distance(c.transform.position, transform.position) * (c is Player p && p.IsCrouching() ? 2f : 1f);
            if (dist < bestD) { bestD = dist; best = c; }
        }
        HitData last = m_character.GetLastHit();
        Character attacker = last != null ? last.GetAttacker() : null;
        if (best == null && attacker != null && !attacker.IsDead() && m_character.GetFaction() != Character.Faction.AnimalsVeg) best = attacker;
        if (best != null) m_targetCreature = best;
    }
}

public partial class AnimalAI : BaseAI { }

// A creature that eats is fed for a while; while fed and not alerted its taming time runs down (kept in its ZDO), and at the end it is tamed.
public partial class Tameable : MonoBehaviour
{
    public float m_fedDuration = 600f;
    public float m_tamingTime = 1800f;

    Character m_character;
    BaseAI m_ai;
    ZNetView m_nview;

    public void Awake()
    {
        m_character = GetComponent<Character>();
        m_ai = GetComponent<BaseAI>();
        m_nview = GetComponent<ZNetView>();
    }

    ZDO Zdo() { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null; }

    public bool IsTamed() { return m_character != null && m_character.IsTamed(); }

    public bool IsHungry()
    {
        ZDO z = Zdo();
        return z == null || ZNet.instance == null || ZNet.instance.GetTimeSeconds() - z.GetLong("TameLastFeeding", long.MinValue / 2) / 1000.0 > m_fedDuration;
    }

    public void OnConsumedItem(ItemDrop item)
    {
        ZDO z = Zdo();
        if (z != null && ZNet.instance != null) z.Set("TameLastFeeding", (long)(ZNet.instance.GetTimeSeconds() * 1000.0));
    }

    public void Update()
    {
        ZDO z = Zdo();
        if (z == null || !m_nview.IsOwner() || IsTamed() || IsHungry() || (m_ai != null && m_ai.IsAlerted())) return;
        float left = z.GetFloat("TameTimeLeft", m_tamingTime) - Time.deltaTime;
        z.Set("TameTimeLeft", left);
        if (left <= 0f) Tame();
    }

    public void Tame()
    {
        if (m_character == null || m_character.IsTamed()) return;
        m_character.SetTamed(true);
        Player closest = Player.GetClosestPlayer(transform.position, 30f);
        if (closest != null) closest.Message(MessageHud.MessageType.Center, m_character.m_name + " $hud_tamedone");
        if (Game.instance != null && closest == Player.m_localPlayer) Game.instance.IncrementPlayerStat(PlayerStatType.CreatureTamed);
    }
}

// Loot a creature drops when it dies: each entry rolls its chance and amount (more per star), made from its prefab as world items to pick up.
public partial class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public partial class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
    }

    public List<Drop> m_drops = new List<Drop>();

    Character m_character;

    public void Start()
    {
        m_character = GetComponent<Character>();
        if (m_character != null) m_character.m_onDeath += OnDeath;
    }

    void OnDeath()
    {
        DropItems(GenerateDropList(), m_character.GetCenterPoint(), 0.5f);
    }

    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        int level = m_character != null ? Mathf.Max(1, m_character.GetLevel()) : 1;
        foreach (Drop d in m_drops)
        {
            if (d.m_prefab == null || UnityEngine.Random.value > d.m_chance) continue;
            // m_onePerPlayer is never read here. In the game, a drop with it set gives one item
            // per player in the world instead of a rolled amount.
            int n = UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax + 1);
            if (d.m_levelMultiplier) n *= level;
            if (n > 0) list.Add(new KeyValuePair<GameObject, int>(d.m_prefab, n));
        }
        return list;
    }

    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (KeyValuePair<GameObject, int> kv in drops)
        {
            ItemDrop d = kv.Key.GetComponent<ItemDrop>();
            if (d == null) continue;
            int left = kv.Value;
            while (left > 0)
            {
                int n = Mathf.Min(left, Mathf.Max(1, d.m_itemData.m_shared.m_maxStackSize));
                Vector3 p = centerPos + new Vector3(UnityEngine.Random.Range(-dropArea, dropArea), 0f, UnityEngine.Random.Range(-dropArea, dropArea));
                ItemDrop drop = UnityEngine.Object.Instantiate(kv.Key, p, Quaternion.identity).GetComponent<ItemDrop>();
                drop.m_itemData.m_stack = n;
                drop.Save();
                left -= n;
            }
        }
    }
}

// Spawns creatures around the players from time to time: each spawner, once its interval has passed, tries a point 40-80 m from each player in its biome.
public partial class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public partial class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
        public int m_maxSpawned = 2;
        public float m_spawnInterval = 120f;
        public float m_spawnChance = 50f;
        public float m_spawnDistance = 20f;
        public float m_spawnRadiusMin = 40f;
        public float m_spawnRadiusMax = 80f;
        public int m_minLevel = 1;
        public int m_maxLevel = 1;
        public float m_levelUpChance = 10f;
    }

    public List<SpawnData> m_spawners = new List<SpawnData>();

    readonly Dictionary<SpawnData, float> m_timers = new Dictionary<SpawnData, float>();

    public void Update()
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        foreach (SpawnData s in m_spawners)
        {
            if (!s.m_enabled || s.m_prefab == null) continue;
            m_timers.TryGetValue(s, out float t);
            t += Time.deltaTime;
            m_timers[s] = t;
            if (t < s.m_spawnInterval) continue;
            m_timers[s] = 0f;
            foreach (Player p in Player.GetAllPlayers()) TrySpawn(s, p.transform.position);
        }
    }

    void TrySpawn(SpawnData s, Vector3 around)
    {
        if (UnityEngine.Random.Range(0f, 100f) > s.m_spawnChance) return;
        int near = 0;
        foreach (Character c in Character.GetAllCharacters())
            if (c != null && c.gameObject.name.StartsWith(s.m_prefab.name, StringComparison.Ordinal) && Vector3.Distance(c.transform.position, around) < s.m_spawnRadiusMax * 2f) near++;
        if (near >= s.m_maxSpawned) return;
        float angle = UnityEngine.Random.Range(0f, 360f);
        float r = UnityEngine.Random.Range(s.m_spawnRadiusMin, s.m_spawnRadiusMax);
        Vector3 spawnPoint = around + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * r;
        spawnPoint.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(spawnPoint) : 0f;
        if (!IsSpawnPointGood(s, ref spawnPoint)) return;
        Spawn(s, spawnPoint);
    }

    // A creature of the spawner; each roll of its level-up chance adds a star, up to its top level.
    public static GameObject Spawn(SpawnData s, Vector3 at)
    {
        GameObject go = UnityEngine.Object.Instantiate(s.m_prefab, at, Quaternion.identity);
        int level = s.m_minLevel;
        while (level < s.m_maxLevel && UnityEngine.Random.Range(0f, 100f) <= s.m_levelUpChance) level++;
        Character c = go.GetComponent<Character>();
        if (c != null && level > 1) c.SetLevel(level);
        return go;
    }

    // Good when in the spawner's biome and not near a player or inside a ward.
    bool IsSpawnPointGood(SpawnData spawn, ref Vector3 spawnPoint)
    {
        if ((Heightmap.FindBiome(spawnPoint) & spawn.m_biome) == 0) return false;
        foreach (Player p in Player.GetAllPlayers())
            if (Vector3.Distance(p.transform.position, spawnPoint) < spawn.m_spawnDistance) return false;
        foreach (PrivateArea a in PrivateArea.m_allAreas)
            if (a != null && a.IsEnabled() && a.IsInside(spawnPoint, 0f)) return false;
        return true;
    }
}

// Raids: now and then an event picks a player's position and spawns its creatures there.
public partial class RandEventSystem : MonoBehaviour
{
    [Serializable]
    public partial class RandomEvent
    {
        public string m_name = "";
        public bool m_enabled = true;
        public float m_duration = 120f;
        public string m_startMessage = "";
        public List<SpawnSystem.SpawnData> m_spawn = new List<SpawnSystem.SpawnData>();
    }

    public static RandEventSystem instance;

    public float m_eventIntervalMin = 46f;
    public float m_eventChance = 20f;
    public List<RandomEvent> m_events = new List<RandomEvent>();

    float m_eventTimer;
    RandomEvent m_activeEvent;
    float m_activeTimer;

    public void Awake() { instance = this; }

    public void OnDestroy() { if (instance == this) instance = null; }

    public void Update()
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        float dt = Time.deltaTime;
        if (m_activeEvent != null)
        {
            m_activeTimer += dt;
            if (m_activeTimer > m_activeEvent.m_duration) m_activeEvent = null;
            return;
        }
        m_eventTimer += dt;
        if (m_eventTimer < m_eventIntervalMin * 60f) return;
        m_eventTimer = 0f;
        if (UnityEngine.Random.Range(0f, 100f) > m_eventChance || m_events.Count == 0) return;
        StartRandomEvent(m_events[UnityEngine.Random.Range(0, m_events.Count)]);
    }

    public bool StartRandomEvent(RandomEvent ev)
    {
        if (ev == null || !ev.m_enabled || ZNet.instance == null) return false;
        List<Vector3> points = GetValidEventPoints(ev, ZNet.instance.GetPeers());
        if (points.Count == 0) return false;
        Vector3 at = points[UnityEngine.Random.Range(0, points.Count)];
        m_activeEvent = ev;
        m_activeTimer = 0f;
        // Every creature of the event is made at once here: m_maxSpawned of each kind, within 20 m
        // of the point. In the game, an active event's spawners keep spawning over its duration.
        foreach (SpawnSystem.SpawnData s in ev.m_spawn)
            if (s.m_prefab != null)
                for (int i = 0; i < s.m_maxSpawned; i++)
                    SpawnSystem.Spawn(s, at + new Vector3(UnityEngine.Random.Range(-20f, 20f), 0f, UnityEngine.Random.Range(-20f, 20f)));
        if (Player.m_localPlayer != null && !string.IsNullOrEmpty(ev.m_startMessage)) Player.m_localPlayer.Message(MessageHud.MessageType.Center, ev.m_startMessage);
        return true;
    }

    public RandomEvent GetActiveEvent() { return m_activeEvent; }

    public RandomEvent GetEvent(string name) { return m_events.Find(e => string.Equals(e.m_name, name, StringComparison.OrdinalIgnoreCase)); }

    // Where an event may happen: at each player (the server's own and its peers'), when near something they built.
    List<Vector3> GetValidEventPoints(RandomEvent ev, List<ZNetPeer> characters)
    {
        var points = new List<Vector3>();
        var positions = new List<Vector3>();
        if (Player.m_localPlayer != null) positions.Add(Player.m_localPlayer.transform.position);
        foreach (ZNetPeer peer in characters) if (peer != null && peer.IsReady()) positions.Add(peer.m_refPos);
        foreach (Vector3 p in positions)
        {
            bool nearBase = false;
            foreach (Piece piece in Piece.s_allPieces)
                if (piece != null && piece.IsPlacedByPlayer() && Vector3.Distance(piece.transform.position, p) < 40f) { nearBase = true; break; }
            if (nearBase) points.Add(p);
        }
        return points;
    }
}
