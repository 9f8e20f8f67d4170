using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace GalbeBex.UI;

/// <summary>
/// Everything that lives outside a character’s own level: the roll made when
/// one first spawns, the per-area mastery that pushes spawns upward, and the
/// evolution that lets a beast mature through its own fights.
/// </summary>
public static class CreatureLevels
{
    // Everything is stored as zdo ints on the creature, one key each.
    public const string Z_Level = "vo_clv";
    public const string Z_Aff = "vo_caff";
    public const string Z_Kind = "vo_ckind";       // 0 normal, 1 elite, 2 ascended
    public const string Z_Intent = "vo_ki";

    /// <summary>
    /// The most levels a single kill can add to a creature.
    /// </summary>
    public const int MaxEvolvePerKill = 50;

    /// <summary>
    /// Stored as one int in the ZDO, so each value must stay a single distinct bit.
    /// </summary>
    [System.Flags]
    public enum Aff
    {
        None = 0,
        Fire = 1, Frost = 2, Lightning = 4, Poison = 8, Spirit = 16,
        Quick = 32, Armored = 64, Regenerating = 128, Aggressive = 256,
        Vampiric = 512, Thorny = 1024, Blinking = 2048, Enraged = 4096, Mending = 8192,
    }
    private const Aff Infusions = Aff.Fire | Aff.Frost | Aff.Lightning | Aff.Poison | Aff.Spirit;
    static readonly Aff[] Traits = { Aff.Quick, Aff.Armored, Aff.Regenerating, Aff.Aggressive, Aff.Vampiric, Aff.Thorny };
    /// <summary>
    /// AffixText names bit 1 &lt;&lt; i with entry i, so this order must match the enum's bit order
    /// exactly.
    /// </summary>
    static readonly string[] AffNames = { "Fire", "Frost", "Lightning", "Poison", "Spirit", "Quick", "Armored", "Regenerating", "Aggressive", "Vampiric", "Thorny", "Blinking", "Enraged", "Mending" };
    static readonly AccessTools.FieldRef<Character, ZNetView> F_nview = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
    static readonly MethodInfo M_setupMax = AccessTools.Method(typeof(Character), "SetupMaxHealth");
    static ProgressionRules R { get { return ProgressionRules.Current; } }
    public static bool On { get { return R.CreatureLevels; } }

    const string R_Kill = "VO_CL_Kill";
    const string R_Sectors = "VO_CL_Sectors";
    const string R_Evolve = "VO_CL_Evolve";
    /// <summary>
    /// Kills are counted per 96 m square on the ground plane.
    /// </summary>
    const float SectorSize = 96f;

    // ============================================================ lifecycle
    internal static ZNetView View(Character c) { return c == null ? null : F_nview(c); }
    /// <summary>
    /// Null when the view is missing or invalid; every reader then falls back to level 0, no
    /// affixes, kind 0 and no intent.
    /// </summary>
    static ZDO Zdo(Character c) { var z = View(c); return z != null && z.IsValid() ? z.GetZDO() : null; }

    public static bool Eligible(Character c)
    {
        return c != null && !(c is Player) && c.GetComponent<BaseAI>() != null && !c.IsTamed();
    }

    public static int LevelOf(Character c)
    {
        var z = Zdo(c);
        return z == null ? 0 : Mathf.Min(Realms.MaxLevel, z.GetInt(Z_Level));
    }

    public static Aff AffixesOf(Character c)
    {
        var z = Zdo(c);
        return z == null ? Aff.None : (Aff)z.GetInt(Z_Aff);
    }

    public static int KindOf(Character c)
    {
        var z = Zdo(c);
        return z == null ? 0 : z.GetInt(Z_Kind);
    }

    public static int IntentOf(Character c)
    {
        var z = Zdo(c);
        return z == null ? 0 : z.GetInt(Z_Intent);
    }

    public static bool Has(Character c, Aff a) { return (AffixesOf(c) & a) != 0; }

    // Per-level multipliers, read from the realm bands.
    public static float HealthMult(int l) { return 1f + 2f * Realms.InnateVitals(l) / 100f; }
    public static float DamageMult(int l) { return 1f + Realms.InnateDamagePct(l) / 100f; }
    public static float SpeedMult(int l) { return 1f + Realms.InnateSpeedPct(l) / 200f; }
    /// <summary>
    /// Level 250 adds only about 0.042 here, so an ascended one tops out near 1.22.
    /// </summary>
    public static float SizeMult(int l, int kind) { return 1f + Mathf.Min(0.35f, l / 6000f) + (kind == 2 ? 0.18f : kind == 1 ? 0.08f : 0f); }
    /// <summary>
    /// Level 150 gives 2x before the configured cap; ascended doubles that.
    /// </summary>
    public static float LootMult(int l, int kind) { return Mathf.Min(R.CreatureLootMax, 1f + l / 150f) * (kind == 2 ? 2f : kind == 1 ? 1.5f : 1f); }

    /// <summary>The base level for a point, rising from the safe radius
    /// out to the edge radius along the configured curve.</summary>
    public static float RingLevel(Vector3 pos)
    {
        var r = R;
        float d = new Vector2(pos.x, pos.z).magnitude;
        // Distance is measured from the world origin. The Max(1) keeps the divisor positive when
        // the edge radius is not past the safe radius. Example: safe 1000, edge 5000, distance
        // 3000, curve 2, edge level 101 gives t 0.5, then 1 + 100 * 0.25 = 26.
        float t = Mathf.Clamp01((d - r.CreatureSafeRadius)
            / Mathf.Max(1f, r.CreatureEdgeRadius - r.CreatureSafeRadius));
        return 1f + (Mathf.Min(r.CreatureEdgeLevel, Realms.MaxLevel) - 1) * Mathf.Pow(t, r.CreatureCurve);
    }

    // ============================================================ server: roll
    /// <summary>The level a fresh spawn starts at: the ring it appears in, the
    /// kills its area has taken, and (never softer, usually harder) whoever is
    /// standing nearby.</summary>
    static void Roll(Character c, ZDO z)
    {
        var r = R;
        var p = c.transform.position;
        // Growth follows the square root of kills, so 100 kills in the square add 10 times the
        // per-kill setting.
        float lvl = RingLevel(p) + r.SectorLevelsPerSqrtKill * Mathf.Sqrt(SectorKills(p));

        float near = NearbyPlayerLevel(p);
        // Nearby players can only raise the roll, landing between 85% and 105% of their average.
        if (near > 1f) lvl = Mathf.Max(lvl, near * Random.Range(0.85f, 1.05f));

        int kind = 0;
        bool boss = c.IsBoss();
        if (!boss)
        {
            float roll = Random.value;
            // One draw decides the kind. Ascended turns 20 into 40; elite adds at least 5 or a
            // quarter, so 8 becomes 13 and 40 becomes 50.
            if (roll < r.AscendedChance) { kind = 2; lvl = lvl * 1.5f + 10f; }
            else if (roll < r.AscendedChance + r.EliteChance) { kind = 1; lvl += Mathf.Max(5f, lvl * 0.25f); }
            // Rolls at or below 1.5 skip the jitter and stay at level 1. Bosses skip both kind and
            // jitter.
            if (lvl > 1.5f) lvl *= Random.Range(0.9f, 1.1f);
        }

        // The clamp keeps a rolled level at least 1, because 0 is what OnStart reads as not yet
        // rolled.
        int level = Mathf.Clamp(Mathf.RoundToInt(lvl), 1, Realms.MaxLevel);
        int band = Realms.Of(level);

        // Infusion: the higher the realm, the likelier an element; elites and
        // ascended ones are likelier still.
        var aff = Aff.None;
        // Band indexes three-entry tables, so it has to be 0, 1 or 2. A band-1 elite gets 0.30 +
        // 0.25 = 0.55.
        float infusion = new[] { 0.15f, 0.30f, 0.50f }[band] + (kind > 0 ? 0.25f : 0f);
        if (level > 1 && Random.value < infusion)
            aff |= new[] { Aff.Fire, Aff.Frost, Aff.Lightning, Aff.Poison, Aff.Spirit }[Random.Range(0, 5)];

        // The number of traits grows with the realm.
        int count;
        switch (band)
        {
            case 1:  count = 1 + (Random.value < 0.3f ? 1 : 0); break;
            case 0:  count = (Random.value < 0.1f ? 1 : 0); break;
            default: count = 2 + (Random.value < 0.5f ? 1 : 0); break;
        }
        if (kind > 0) count++;
        // Level 1 also blocks infusion, so such a spawn carries no affixes except a boss's.
        if (level <= 1) count = 0;                   // a fresh area is vanilla

        // Picks come from a copy and are removed, so no trait repeats. When count exceeds the
        // pool, the loop ends early.
        var pool = Traits.ToList();
        if (band >= 1) pool.Add(Aff.Blinking);       // higher realms can blink
        for (int i = 0; i < count && pool.Count > 0; i++)
        {
            int j = Random.Range(0, pool.Count);
            aff |= pool[j];
            pool.RemoveAt(j);
        }

        // Bosses may also enrage or mend.
        if (boss)
        {
            // From band 1 upward every boss gets one of the two; in band 0 only 30% do.
            if (band >= 1 || Random.value < 0.3f)
                aff |= Random.value < 0.5f ? Aff.Enraged : Aff.Mending;
        }

        // Integer Random.Range excludes its maximum, giving 20 to 80 and 5 to 20. Kinds above
        // normal take half again, so 80 becomes 120.
        int intent = band == 2 ? Random.Range(20, 81) : band == 1 ? Random.Range(5, 21) : 0;
        if (kind > 0) intent = Mathf.RoundToInt(intent * 1.5f);

        z.Set(Z_Level, level);
        z.Set(Z_Aff, (int)aff);
        z.Set(Z_Kind, kind);
        z.Set(Z_Intent, intent);
    }

    static float NearbyPlayerLevel(Vector3 pos)
    {
        float sum = 0, n = 0;
        foreach (var pl in Player.GetAllPlayers())
        {
            // Players within 100 m are averaged. The local player counts at the progression level
            // once ready, others at their intent level. With no one near this returns 0, which
            // leaves the roll alone.
            if (pl == null || Vector3.Distance(pl.transform.position, pos) > 100f) continue;
            sum += pl == Player.m_localPlayer && Progression.Ready(pl) ? Progression.Level : KillingIntent.LevelOf(pl);
            n++;
        }
        return n > 0 ? sum / n : 0f;
    }

    /// <summary>Rebuilds health from the new level.</summary>
    static void RefreshHealth(Character c, bool fill)
    {
        // SetupMaxHealth is private, so it is reached by reflection and any failure is swallowed.
        // Fill is true only on spawn; an evolving creature keeps its current health.
        try
        {
            M_setupMax.Invoke(c, null);
            if (fill) c.SetHealth(c.GetMaxHealth());
        }
        catch { }
    }

    internal static void OnStart(Character c)
    {
        if (!On || !Eligible(c)) return;
        var nv = View(c);
        var z = Zdo(c);
        if (z == null) return;

        // Only the owner rolls: every client runs this, but the ZDO has one
        // writer, and the health calc must not run twice for one creature.
        if (nv.IsOwner() && z.GetInt(Z_Level) == 0)
        {
            Roll(c, z);
            RefreshHealth(c, true);
        }
        // Every client applies the stored level, so speed and size match on all of them.
        Apply(c);
    }

    // ============================================================ apply
    class Orig
    {
        public float Speed, Run, Walk;
        public Vector3 Scale;
        /// <summary>
        /// The captured originals keep the multipliers from compounding. -1 forces the first Apply
        /// through.
        /// </summary>
        public int Applied = -1;
    }
    static readonly Dictionary<Character, Orig> _orig = new Dictionary<Character, Orig>();

    internal static void Apply(Character c)
    {
        int level = LevelOf(c);
        if (level <= 0) return;
        Orig o;
        if (!_orig.TryGetValue(c, out o)) _orig[c] = o = new Orig { Speed = c.m_speed, Run = c.m_runSpeed, Walk = c.m_walkSpeed, Scale = c.transform.localScale };
        if (o.Applied == level) return;
        o.Applied = level;
        float m = SpeedMult(level) * (Has(c, Aff.Quick) ? 1.25f : 1f);
        c.m_speed = o.Speed * m;
        c.m_runSpeed = o.Run * m;
        c.m_walkSpeed = o.Walk * m;
        c.transform.localScale = o.Scale * SizeMult(level, KindOf(c));
    }

    public static string AffixText(Aff a)
    {
        var parts = new List<string>();
        for (int i = 0; i < AffNames.Length; i++)
            if ((a & (Aff)(1 << i)) != 0) parts.Add(AffNames[i]);
        return string.Join(", ", parts.ToArray());
    }

    internal static string Name(Character c, string vanilla)
    {
        int l = LevelOf(c);
        if (l <= 0) return vanilla;
        int kind = KindOf(c);
        var s = (kind == 2 ? "Ascended " : kind == 1 ? "Elite " : "") + vanilla + " · Lv " + l;
        var a = AffixesOf(c);
        return (int)a != 0 ? s + " · " + AffixText(a) : s;
    }

    // ============================================================ evolution
    /// <summary>
    /// Raises an owned creature's level and intent after a kill and
    /// rebuilds its health and size to match.
    /// </summary>
    internal static void Evolve(Character c, int gain)
    {
        var nv = View(c);
        var z = Zdo(c);
        if (z == null || nv == null || !nv.IsOwner() || gain <= 0) return;
        // One kill never adds more than the cap.
        gain = Mathf.Min(gain, MaxEvolvePerKill);
        // An unset level reads as 1 here. Intent gains half the levels but at least 1, so +7
        // levels gives +3 intent.
        int after = Mathf.Min(Realms.MaxLevel, z.GetInt(Z_Level, 1) + gain);
        z.Set(Z_Level, after);
        z.Set(Z_Intent, z.GetInt(Z_Intent) + Mathf.Max(1, gain / 2));
        RefreshHealth(c, false);
        Apply(c);
        Plugin.Log.LogInfo($"Creatures: {c.m_name} evolved +{gain} to level {after} (intent {z.GetInt(Z_Intent)}).");
    }

    /// <summary>
    /// Runs where the kill landed: a leveled creature that made the kill
    /// evolves by a share of its victim's level, and the kill is reported
    /// to the sector ledger.
    /// </summary>
    internal static void OnDeath(Character victim, Character killer)
    {
        if (!On) return;

        if (killer != null && Eligible(killer) && LevelOf(killer) > 0 && !ReferenceEquals(killer, victim))
        {
            int power = victim is Player v
                ? KillingIntent.LevelOf(v)
                : Mathf.Max(1, LevelOf(victim));
            // Players are worth a fifth of their level, creatures a twentieth,
            // never more than the per-kill cap.
            int g = Mathf.Clamp(Mathf.RoundToInt(power * (victim is Player ? 0.2f : 0.05f)), 1, MaxEvolvePerKill);
            var nv = View(killer);
            if (nv != null && nv.IsValid())
                nv.InvokeRPC(ZNetView.Everybody, R_Evolve, g);
        }

        // The sector ledger is world-wide knowledge, so every client with
        // the DLL reports and the count spreads everywhere in ~30 s.
        if (Eligible(victim) && ZRoutedRpc.instance != null)
            ZRoutedRpc.instance.InvokeRoutedRPC(R_Kill, victim.transform.position);
    }

    static long Key(Vector3 p)
    {
        long x = Mathf.FloorToInt(p.x / SectorSize), z = Mathf.FloorToInt(p.z / SectorSize);
        // X fills the high 32 bits. Z is masked so a negative value does not sign-extend over x.
        // For example, x -10, z 200 maps to cell (-1, 2).
        return (x << 32) ^ (z & 0xffffffffL);
    }

    static readonly Dictionary<long, int> _sectors = new Dictionary<long, int>();
    public static int SectorKills(Vector3 p) { int n; return _sectors.TryGetValue(Key(p), out n) ? n : 0; }

    static bool _dirty;
    static float _sendAt, _saveAt;
    static string _loadedFor;

    internal static void Register(ZRoutedRpc rpc)
    {
        rpc.Register<Vector3>(R_Kill, (long sender, Vector3 pos) =>
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            int n; _sectors.TryGetValue(Key(pos), out n);
            _sectors[Key(pos)] = n + 1;
            _dirty = true;
        });
        rpc.Register<ZPackage>(R_Sectors, (long sender, ZPackage p) =>
        {
            // Clients replace their whole table with the server's; the server ignores this. A
            // malformed package can leave the table partly filled.
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;
            try
            {
                _sectors.Clear();
                int n = p.ReadInt();
                for (int i = 0; i < n; i++) _sectors[p.ReadLong()] = p.ReadInt();
            }
            catch { }
        });
    }

    // The evolve RPC lives on the creature's own view; only its owner applies it.
    internal static void RegisterView(Character c)
    {
        var nv = View(c);
        if (nv == null) return;
        try { nv.Register<int>(R_Evolve, (long sender, int gain) => Evolve(c, gain)); } catch { }
    }

    static string FilePath()
    {
        return Path.Combine(Paths.ConfigPath, "GalbeBex", "Creatures", ZNet.instance.GetWorldName() + ".txt");
    }

    internal static void ServerTick()
    {
        // Clearing this makes a machine that becomes server again reload its world's file.
        if (ZNet.instance == null || !ZNet.instance.IsServer()) { _loadedFor = null; return; }
        var world = ZNet.instance.GetWorldName();
        // Loaded once per world as key=value lines. Lines that do not parse are skipped, and the
        // invariant culture matches the save format.
        if (_loadedFor != world)
        {
            _loadedFor = world; _sectors.Clear();
            try
            {
                if (File.Exists(FilePath()))
                    foreach (var line in File.ReadAllLines(FilePath()))
                    {
                        var kv = line.Split('=');
                        long k; int v;
                        if (kv.Length == 2 && long.TryParse(kv[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out k)
                            && int.TryParse(kv[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) _sectors[k] = v;
                    }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Creatures: load: " + e.Message); }
        }
        // Every 30 s the whole table goes to all peers. It is written as a count followed
        // by key/value pairs, the order the R_Sectors handler reads.
        if (Time.unscaledTime > _sendAt && ZRoutedRpc.instance != null)
        {
            _sendAt = Time.unscaledTime + 30f;
            var p = new ZPackage();
            p.Write(_sectors.Count);
            foreach (var kv in _sectors) { p.Write(kv.Key); p.Write(kv.Value); }
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, R_Sectors, p);
        }
        // Saving happens at most once a minute and only after a new kill.
        if (_dirty && Time.unscaledTime > _saveAt)
        {
            _saveAt = Time.unscaledTime + 60f; _dirty = false;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath()));
                File.WriteAllLines(FilePath(), _sectors.Select(kv => kv.Key.ToString(CultureInfo.InvariantCulture) + "=" + kv.Value.ToString(CultureInfo.InvariantCulture)).ToArray());
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Creatures: save: " + e.Message); }
        }
    }

    static float _tickAt;

    /// <summary>Once a second: keep the per-instance adjustments current and,
    /// where this client owns the creature, pay out affixes.</summary>
    internal static void OwnerTick()
    {
        if (!On || Time.time < _tickAt) return;
        _tickAt = Time.time + 1f;
        // Destroyed Unity objects compare equal to null, so their stale entries are purged here.
        foreach (var k in _orig.Keys.Where(k => k == null).ToList()) _orig.Remove(k);
        foreach (var k in _blinkAt.Keys.Where(k => k == null).ToList()) _blinkAt.Remove(k);

        foreach (var c in Character.GetAllCharacters())
        {
            if (!Eligible(c) || c.IsDead()) continue;
            int l = LevelOf(c);
            if (l <= 0) continue;
            Apply(c);

            var nv = View(c);
            if (nv == null || !nv.IsOwner()) continue;
            var a = AffixesOf(c);
            // This runs once a second: 2% of max health for Regenerating and 1% for Mending, so 3%
            // when both are present.
            if ((a & Aff.Regenerating) != 0) c.Heal(c.GetMaxHealth() * 0.02f, false);
            if ((a & Aff.Mending) != 0) c.Heal(c.GetMaxHealth() * 0.01f, false);

            var ai = c.GetComponent<MonsterAI>();
            var target = ai != null ? ai.GetTargetCreature() : null;
            if ((a & Aff.Blinking) != 0 && target != null) TryBlink(c, target);

            // High-level creatures press their intent on players nearby.
            if (l >= 100 && KillingIntent.Playable) Presence(c, l);
        }
    }

    static readonly Dictionary<Character, float> _blinkAt = new Dictionary<Character, float>();
    static readonly int BlinkMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

    /// <summary>A blinking creature jumps to just behind its target when the
    /// target is between 4 and 25 m off, at most once every 6 s.</summary>
    static void TryBlink(Character c, Character target)
    {
        // A missing entry reads as 0, so the first blink is always allowed. The cooldown starts
        // once the distance check passes.
        float at; _blinkAt.TryGetValue(c, out at);
        if (Time.time < at) return;
        float dist = Vector3.Distance(c.transform.position, target.transform.position);
        if (dist < 4f || dist > 25f) return;
        _blinkAt[c] = Time.time + 6f;

        var dest = target.transform.position - target.transform.forward * 2f;
        RaycastHit hit;
        // The cast starts 2 m above a point 2 m behind the target's facing and reaches down 5 m.
        // With no hit, the target's height is kept.
        if (Physics.Raycast(dest + Vector3.up * 2f, Vector3.down, out hit, 5f, BlinkMask)) dest.y = hit.point.y;
        var from = c.transform.position;
        PerkPatches.Afterimages(c, from, dest);
        c.transform.position = dest;
        var rb = c.GetComponent<Rigidbody>();
        // The rigidbody is moved as well so physics does not pull the creature back.
        if (rb != null) rb.position = dest;
    }


    static void Presence(Character c, int level)
    {
        int intent = IntentOf(c);
        // Without intent a creature presses nothing, whatever its level.
        if (intent <= 0) return;
        foreach (var pl in Player.GetAllPlayers())
        {
            if (pl == null || pl.IsDead() || Vector3.Distance(pl.transform.position, c.transform.position) > KillingIntent.Radius(intent)) continue;
            int raise = KillingIntent.TierOf(KillingIntent.Severity(level, intent, KillingIntent.LevelOf(pl), KillingIntent.IntentOf(pl), false));
            raise = Mathf.Min(raise, 5); // never above tier 5
            if (raise > 0) try { pl.GetSEMan().AddStatusEffect(KillingIntent.EffectHash(raise), true, 0, 0f, 0); } catch { }
        }
    }
}

/// <summary>
/// Joins creature levels to the game: the roll when a creature starts, its shown name, its max
/// health, the damage it deals, its loot, and evolution and the ledger when something dies.
/// </summary>
[HarmonyPatch]
internal static class CreatureLevelPatches
{
    [HarmonyPatch(typeof(Character), "Start"), HarmonyPostfix]
    private static void Spawned(Character __instance)
    {
        try { CreatureLevels.RegisterView(__instance); CreatureLevels.OnStart(__instance); }
        catch (System.Exception e) { Plugin.Log.LogWarning("Creatures: " + e.Message); }
    }

    [HarmonyPatch(typeof(Character), "GetHoverName"), HarmonyPostfix]
    private static void Name(Character __instance, ref string __result) { __result = CreatureLevels.Name(__instance, __result); }

    [HarmonyPatch(typeof(Character), "SetupMaxHealth"), HarmonyPostfix]
    private static void Health(Character __instance)
    {
        int l = CreatureLevels.LevelOf(__instance);
        if (l > 0 && CreatureLevels.Eligible(__instance)) __instance.SetMaxHealth(__instance.GetMaxHealth() * CreatureLevels.HealthMult(l));
    }

    [HarmonyPatch(typeof(Character), "Damage"), HarmonyPrefix]
    private static void Outgoing(HitData __0)
    {
        Character at = __0 != null ? __0.GetAttacker() : null;
        int l = CreatureLevels.LevelOf(at);
        if (l > 0 && CreatureLevels.Eligible(at)) __0.m_damage.Modify(CreatureLevels.DamageMult(l));
    }

    [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList"), HarmonyPostfix]
    private static void Loot(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
    {
        Character c = __instance.GetComponent<Character>();
        int l = CreatureLevels.LevelOf(c);
        if (l <= 0 || __result == null) return;
        float m = CreatureLevels.LootMult(l, CreatureLevels.KindOf(c));
        for (int i = 0; i < __result.Count; i++)
            __result[i] = new KeyValuePair<GameObject, int>(__result[i].Key, Mathf.Max(1, Mathf.RoundToInt(__result[i].Value * m)));
    }

    [HarmonyPatch(typeof(Character), "OnDeath"), HarmonyPrefix]
    private static void Died(Character __instance, HitData ___m_lastHit) { Death(__instance, ___m_lastHit); }

    [HarmonyPatch(typeof(Player), "OnDeath"), HarmonyPrefix]
    private static void PlayerDied(Player __instance, HitData ___m_lastHit) { Death(__instance, ___m_lastHit); }

    private static void Death(Character victim, HitData last)
    {
        if (victim.IsDead()) return;
        try { CreatureLevels.OnDeath(victim, last != null ? last.GetAttacker() : null); }
        catch (System.Exception e) { Plugin.Log.LogWarning("Creatures: " + e.Message); }
    }
}
