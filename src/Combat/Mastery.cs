using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace GalbeBex.Combat;

/// <summary>
/// Per-weapon mastery: XP earned by landing hits with that weapon, each level
/// costing more than the last and giving a point to spend on abilities and
/// passive ranks. The state lives in the character file's custom data.
/// </summary>
public static class Mastery
{
    /// <summary>
    /// Need(1)=180, Need(2)=240 and Need(19)=1260. Reaching level 20 takes 13680 XP in total.
    /// </summary>
    public const int MaxLevel = 20;

    /// <summary>Strict increment: each level costs more than the last.</summary>
    public static int Need(int level) { return 120 + 60 * level; }

    // Totals in the character file's custom data.
    const string K_Xp = "vo_wmxp";
    const string K_Nodes = "vo_wmnodes";
    const string K_Cooldowns = "vo_wmcd";

    static Player _for;
    static readonly Dictionary<WeaponKind, int> _xp = new Dictionary<WeaponKind, int>();
    static readonly Dictionary<string, int> _nodes = new Dictionary<string, int>();   // ability id, or weapon + "." + passive id
    /// <summary>
    /// Values are absolute times on the Now() clock.
    /// </summary>
    static readonly Dictionary<string, double> _cooldowns = new Dictionary<string, double>(); // server now when usable

    // Cooldowns are stamped on the server's clock (Time.time without one).
    // Anything further off than any possible cooldown is stale and dropped.
    const double MaxCooldown = 600;

    /// <summary>True once the player's data is loaded; switches state when the player changes.</summary>
    public static bool Ready(Player p)
    {
        if (p == null || !GalbeBex.UI.Progression.Loaded(p)) return false;
        // A different player reloads everything from that player's data. The previous player's
        // state is not saved here.
        if (p != _for) Load(p);
        return true;
    }

    static void Load(Player p)
    {
        _for = p;
        _xp.Clear();
        _nodes.Clear();
        _cooldowns.Clear();
        Dictionary<string, string> data = p.m_customData;
        if (data == null) return;
        if (data.TryGetValue(K_Xp, out string raw))
            foreach (var kv in Pairs(raw))
                if (Enum.TryParse(kv.Key, out WeaponKind k)) _xp[k] = Int(kv.Value);
        if (data.TryGetValue(K_Nodes, out raw))
            foreach (var kv in Pairs(raw)) _nodes[kv.Key] = Int(kv.Value);
        if (data.TryGetValue(K_Cooldowns, out raw))
            foreach (var kv in Pairs(raw))
                if (double.TryParse(kv.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double until))
                    _cooldowns[kv.Key] = until;
    }

    static void Save(Player p)
    {
        if (p == null || p.m_customData == null) return;
        // The "key=value;..." format is the one Pairs reads back.
        p.m_customData[K_Xp] = string.Join(";", _xp.Select(kv => kv.Key + "=" + kv.Value));
        p.m_customData[K_Nodes] = string.Join(";", _nodes.Select(kv => kv.Key + "=" + kv.Value));
        double now = Now();
        // Expired cooldowns are left out of the save. The time is written with one decimal and
        // invariant culture so it parses on any locale.
        p.m_customData[K_Cooldowns] = string.Join(";", _cooldowns.Where(kv => kv.Value > now)
            .Select(kv => kv.Key + "=" + kv.Value.ToString("0.0", CultureInfo.InvariantCulture)));
    }

    static IEnumerable<KeyValuePair<string, string>> Pairs(string s)
    {
        foreach (string part in (s ?? "").Split(';'))
        {
            int eq = part.IndexOf('=');
            // eq > 0 skips empty parts, entries without '=' and entries with an empty key.
            if (eq > 0) yield return new KeyValuePair<string, string>(part.Substring(0, eq), part.Substring(eq + 1));
        }
    }

    static int Int(string s)
    {
        return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : 0;
    }

    public static double Now()
    {
        return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
    }

    public static int TotalXp(WeaponKind k) { return _xp.TryGetValue(k, out int v) ? v : 0; }

    /// <summary>Level (1..MaxLevel), leaving the XP spent inside it in <paramref name="into"/>.</summary>
    public static int Level(WeaponKind k, out int into, out int need)
    {
        int xp = TotalXp(k);
        int lv = 1;
        // For example, 300 XP becomes 300-180=120, which is less than 240, so level 2 with into
        // 120 and need 240. At MaxLevel all remaining XP stays in into and need is Need(20)=1320.
        while (lv < MaxLevel && xp >= Need(lv)) { xp -= Need(lv); lv++; }
        into = xp;
        need = Need(lv);
        return lv;
    }

    public static int Level(WeaponKind k) { return Level(k, out _, out _); }

    public static bool Has(string abilityId) { return _nodes.ContainsKey(abilityId); }
    public static int Rank(WeaponKind k, string passive)
    {
        return _nodes.TryGetValue(k + "." + passive, out int v) ? v : 0;
    }

    /// <summary>Points spent so far down a weapon's tree (abilities cost what their def says).</summary>
    public static int Spent(WeaponKind k)
    {
        int n = 0;
        AbilityDef[] tree = AbilityData.For(k);
        // Abilities are keyed by their own id, while passive ranks are keyed per weapon as
        // "Kind.id".
        if (tree != null) foreach (var d in tree) if (Has(d.Id)) n += d.Cost;
        foreach (var p in AbilityData.Passives) n += Rank(k, p.Id);
        return n;
    }

    /// <summary>
    /// One point per level, so level 1 already has 1 point.
    /// </summary>
    public static int Points(WeaponKind k) { return Level(k) - Spent(k); }

    /// <summary>Current bonus for a passive (ranks bought x per-rank value), gated by the option.</summary>
    public static float PassiveFor(Player p, string passive)
    {
        if (p == null || !CombatRules.Current.Abilities || !Ready(p)) return 0f;
        WeaponKind k = Movesets.KindOf(p.GetCurrentWeapon());
        var def = AbilityData.Passives.FirstOrDefault(x => x.Id == passive);
        // The bonus uses the currently held weapon's ranks. For example, 3 ranks at 0.05 give
        // 0.15.
        return def == null ? 0f : Rank(k, passive) * def.PerRank;
    }

    /// <summary>
    /// Spend a point on an ability or the next passive rank of a weapon. Null
    /// on success, otherwise the reason (the panel shows it).
    /// </summary>
    public static string Unlock(Player p, WeaponKind k, AbilityDef a)
    {
        if (!Ready(p)) return "Not loaded yet";
        if (Has(a.Id)) return "Already unlocked";
        if (Level(k) < a.Level) return "Needs mastery " + a.Level;
        if (Points(k) < a.Cost) return "Needs " + a.Cost + " point" + (a.Cost == 1 ? "" : "s");
        _nodes[a.Id] = 1;
        Save(p);
        return null;
    }

    public static string BuyRank(Player p, WeaponKind k, PassiveDef pd)
    {
        if (!Ready(p)) return "Not loaded yet";
        int rank = Rank(k, pd.Id);
        if (rank >= pd.MaxRank) return "Maxed";
        if (Points(k) < 1) return "No points";
        _nodes[k + "." + pd.Id] = rank + 1;
        Save(p);
        return null;
    }

    /// <summary>Forget a weapon's ability tree, refunding the points.</summary>
    public static void ResetTree(Player p, WeaponKind k)
    {
        if (!Ready(p)) return;
        AbilityDef[] tree = AbilityData.For(k);
        if (tree != null) foreach (var a in tree) _nodes.Remove(a.Id);
        foreach (var pd in AbilityData.Passives) _nodes.Remove(k + "." + pd.Id);
        Save(p);
    }

    /// <summary>Server-clock seconds until <paramref name="abilityId"/> is usable again (0 when ready).</summary>
    public static double ReadyIn(string abilityId)
    {
        if (!_cooldowns.TryGetValue(abilityId, out double until)) return 0;
        double left = until - Now();
        // A cooldown ending more than MaxCooldown from now is treated as stale: it is dropped and
        // the ability counts as ready.
        if (left > MaxCooldown) { _cooldowns.Remove(abilityId); return 0; }
        return Math.Max(0, left);
    }

    /// <summary>Put an ability on cooldown for <paramref name="seconds"/> server seconds (persisted).</summary>
    public static void StartCooldown(Player p, string abilityId, float seconds)
    {
        _cooldowns[abilityId] = Now() + seconds;
        Save(p);
    }

    // --- Admin testing ------------------------------------------------------

    /// <summary>Set a weapon's mastery level directly (testing). Returns a result line.</summary>
    public static string AdminSetLevel(Player p, WeaponKind k, int level)
    {
        if (!Ready(p)) return "Not loaded yet";
        if (AbilityData.For(k) == null) return k + " has no mastery";
        level = Mathf.Clamp(level, 1, MaxLevel);
        int xp = 0;
        // Sets XP to the exact start of the level. For example, level 5 gets 180+240+300+360=1080.
        for (int i = 1; i < level; i++) xp += Need(i);
        _xp[k] = xp;
        Save(p);
        return Pretty(k) + " mastery set to " + level + " (" + Points(k) + " points to spend).";
    }

    /// <summary>Credit XP for a landed hit (rate-limited, saved on every hit).</summary>
    public static void AddXp(Player p, WeaponKind k, int amount)
    {
        if (amount <= 0 || !Ready(p) || AbilityData.For(k) == null) return;   // no tree, no mastery
        int before = Level(k);
        _xp[k] = TotalXp(k) + amount;
        int after = Level(k);
        // Saves on every credited hit, so no XP is held only in memory.
        Save(p);
        if (after > before && MessageHud.instance != null)
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                Pretty(k) + " mastery " + after + " · a point to spend (K)");
    }

    public static string Pretty(this WeaponKind k)
    {
        switch (k)
        {
            case WeaponKind.GreatSword: return "Greatsword";
            case WeaponKind.BattleAxe: return "Battleaxe";
            default: return k.ToString();
        }
    }
}
