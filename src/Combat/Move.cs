/*
 * Static data for weapon abilities and passives. Each AbilityDef starts with neutral multipliers
 * of 1 and zero movement. AbilityData.S fills the common fields and then applies a lambda that
 * sets only what an ability changes. Three then stamps unlock level and cost by position. The
 * table maps ten weapon kinds to three rungs each, and For looks them up. Passives is a flat list
 * of ranked percentages with a display template.
 */
using System;
using UnityEngine;

namespace GalbeBex.Combat;

/// <summary>
/// Swing is 0, so an AbilityDef whose lambda never sets Type is a swing.
/// </summary>
public enum AbilityType { Swing = 0, Buff }

/// <summary>
/// One ability rung: cooldown, stamina, movement, a scaled swing, an optional radial pulse and an armed buff.
/// </summary>
public class AbilityDef
{
    public string Id;
    public string Name;
    public string Desc;
    public string Icon;          // phosphor glyph name
    public AbilityType Type;
    public bool Secondary;       // AltAttack instead of a primary swing

    /// <summary>
    /// Defaults cover abilities whose lambda leaves them alone. Every Buff entry in the table
    /// passes 0 stamina explicitly.
    /// </summary>
    public float Cooldown = 12f;
    public float Stamina = 10f;
    /// <summary>
    /// Level and Cost are always overwritten by Three for table entries, so these defaults only
    /// hold for a def built outside it.
    /// </summary>
    public int Level = 1;
    public int Cost = 1;

    /// <summary>
    /// Zero Dash, Leap and Aoe mean no movement and no pulse. Dash and Leap are combined for
    /// leaping rungs; for example, Shattering Leap sets 7 m up and 6 m forward.
    /// </summary>
    public float Dash;           // metres along the hit direction (crosshair)
    public float Leap;           // metres straight up
    public float Aoe;            // post-swing pulse radius, 0 = none
    public bool IFrames;

    // scaled swing
    public float Damage = 1f;
    /// <summary>
    /// Swing multipliers default to 1, so an ability changes only the ones its lambda sets. For
    /// example, Cleave keeps Reach at 1 and scales Arc by 1.5.
    /// </summary>
    public float Poise = 1f;
    public float Reach = 1f;     // weapon max_range (spears)
    public float Arc = 1f;       // weapon attack angle
    /// <summary>
    /// AoeDamage scales only the pulse. Shockwave pairs Damage 1 with AoeDamage 0.8, so its pulse
    /// hits softer than its swing.
    /// </summary>
    public float AoeDamage = 1f; // the pulse is its own thing; Damage doesn't follow it

    // armed buff
    public float BuffSeconds;
    public float BuffDamage = 1f;
    /// <summary>
    /// Values below 1 cut cost: 0.6 matches "swings cost 40% less stamina".
    /// </summary>
    public float BuffStamina = 1f;
    public float BuffPoise = 1f;
    /// <summary>
    /// Read through Abilities.Buff in the block prefix, where the result multiplies the parry
    /// window. Values above 1 widen it, and Phalanx's 2 matches "twice the parry window".
    /// </summary>
    public float BuffParry = 1f;
    /// <summary>
    /// A flat stamina amount, separate from the timed multipliers. Second Wind sets 40 alongside a
    /// 10 s stamina buff.
    /// </summary>
    public float RestoreStamina;
}

/// <summary>
/// A ranked passive. The total at full rank is PerRank × MaxRank. For example, Edge reaches 0.04 ×
/// 3 = 0.12, and Focus reaches 0.08 × 2 = 0.16.
/// </summary>
public class PassiveDef
{
    public string Id, Name, Icon;
    /// <summary>
    /// Display template. The "+" or "−" sign is part of the text, so PerRank stays positive for
    /// both gains and reductions.
    /// </summary>
    public string Per;           // {0} = percent
    public int MaxRank;
    public float PerRank;        // 0.04 = 4% per rank, up to MaxRank
}

public static class AbilityData
{
    /// <summary>
    /// The lambda runs after Id, Name, Icon, Desc, Cooldown and Stamina are set, so it only needs
    /// to set the fields that differ from AbilityDef's defaults.
    /// </summary>
    static AbilityDef S(string id, string name, string icon, string desc, float cd, float st, Action<AbilityDef> set)
    {
        var a = new AbilityDef { Id = id, Name = name, Icon = icon, Desc = desc, Cooldown = cd, Stamina = st };
        set(a);
        return a;
    }

    // A family's three rungs, unlocked at levels 1/5/10.
    static AbilityDef[] Three(AbilityDef q, AbilityDef r, AbilityDef f)
    {
        // Level and cost follow array position, not the def. The first argument always becomes the
        // level 1, cost 1 rung, and the third the level 10, cost 3 rung.
        q.Level = 1; q.Cost = 1;
        r.Level = 5; r.Cost = 2;
        f.Level = 10; f.Cost = 3;
        return new[] { q, r, f };
    }

    /// <summary>
    /// Each entry lists its max rank and its per-rank fraction. Endurance and Focus are reductions,
    /// shown through the "−" in their Per text.
    /// </summary>
    public static readonly PassiveDef[] Passives =
    {
        new() { Id="edge",      Name="Edge",      Icon="ph-sword",        Per="+{0}% damage",                 MaxRank=3, PerRank=0.04f },
        new() { Id="endurance", Name="Endurance", Icon="ph-wind",         Per="−{0}% attack stamina",         MaxRank=3, PerRank=0.06f },
        new() { Id="footing",   Name="Footing",   Icon="ph-shield-chevron",Per="+{0}% poise",                 MaxRank=2, PerRank=0.10f },
        new() { Id="focus",     Name="Focus",     Icon="ph-hourglass-medium",Per="−{0}% ability cooldowns",   MaxRank=2, PerRank=0.08f },
    };

    /// <summary>Which three per weapon.</summary>
    static readonly System.Collections.Generic.Dictionary<WeaponKind, AbilityDef[]> _table = new()
    {
        [WeaponKind.Sword] = Three(
            S("sword_lunge",  "Lunge",       "ph-arrow-fat-right", "Dash forward into a piercing stab.", 10f, 14f, a => { a.Dash = 9f; a.Secondary = true; a.Damage = 1.5f; a.Poise = 1.4f; a.IFrames = true; }),
            S("sword_dance",  "Blade Dance", "ph-lightning",   "8 s: +20% damage, swings cost 40% less stamina.", 30f, 0f, a => { a.Type=AbilityType.Buff; a.BuffSeconds=8f; a.BuffDamage=1.2f; a.BuffStamina=0.6f; }),
            S("sword_whirl",  "Whirlwind",   "ph-arrows-clockwise","A spinning cut that hits everything around you.", 16f, 20f, a => { a.Damage = 1.2f; a.Aoe = 3f; a.AoeDamage = 1.1f; a.Arc = 2f; })),

        [WeaponKind.GreatSword] = Three(
            S("gs_charge",    "Rending Charge","ph-arrow-fat-lines-right","Charge in with a heavy cut.", 12f, 18f, a => { a.Dash = 8f; a.Secondary = true; a.Damage = 1.6f; a.Poise = 1.6f; }),
            S("gs_unyielding","Unyielding",  "ph-shield-check","6 s: much harder to stagger, +10% damage.", 28f, 0f, a => { a.Type=AbilityType.Buff; a.BuffSeconds=6f; a.BuffPoise=2.5f; a.BuffDamage=1.1f; }),
            S("gs_split",     "Earthsplitter","ph-mountains", "An overhead blow that shakes the ground around you.", 18f, 24f, a => { a.Secondary = true; a.Damage = 1.8f; a.Poise = 2f; a.Aoe = 4f; a.AoeDamage = 1f; })),

        [WeaponKind.Axe] = Three(
            S("axe_cleave",   "Cleave",       "ph-axe",           "A wide cut that hits harder.", 8f, 12f, a => { a.Damage = 1.6f; a.Poise = 1.3f; a.Arc = 1.5f; }),
            S("axe_berserk",  "Berserk",      "ph-fire",          "8 s: +30% damage.", 30f, 0f, a => { a.Type=AbilityType.Buff; a.BuffSeconds=8f; a.BuffDamage=1.3f; }),
            S("axe_rush",     "Feral Rush",   "ph-arrow-fat-right","Dash forward and chop.", 12f, 16f, a => { a.Dash = 10f; a.Damage = 1.4f; a.Poise = 1.3f; a.IFrames = true; })),

        [WeaponKind.BattleAxe] = Three(
            S("ba_maelstrom", "Maelstrom",    "ph-hurricane",     "A whirling sweep through everything around you.", 14f, 22f, a => { a.Secondary = true; a.Damage = 1.4f; a.Aoe = 3.5f; a.AoeDamage = 1.1f; }),
            S("ba_bloodlust", "Bloodlust",    "ph-drop",          "8 s: +25% damage and 25% more poise.", 30f, 0f, a => { a.Type=AbilityType.Buff; a.BuffSeconds=8f; a.BuffDamage=1.25f; a.BuffPoise=1.25f; }),
            S("ba_charge",    "Charge",       "ph-arrow-fat-lines-right","Charge in with a crushing swing.", 14f, 20f, a => { a.Dash = 9f; a.Damage = 1.6f; a.Poise = 1.6f; })),

        [WeaponKind.Mace] = Three(
            S("mace_crack",   "Skull Crack",  "ph-skull",         "A blow built to stagger.", 9f, 14f, a => { a.Damage = 1.3f; a.Poise = 3f; }),
            S("mace_bulwark", "Bulwark",      "ph-shield",        "8 s: twice the poise, a 50% wider parry window.", 28f, 0f, a => { a.Type=AbilityType.Buff; a.BuffSeconds=8f; a.BuffPoise=2f; a.BuffParry=1.5f; }),
            S("mace_shock",   "Shockwave",    "ph-waves",         "Slam the ground and stagger everything around you.", 18f, 22f, a => { a.Secondary = true; a.Damage = 1f; a.Poise = 2f; a.Aoe = 4f; a.AoeDamage = 0.8f; })),

        [WeaponKind.Sledge] = Three(
            S("sl_slam",      "Ground Slam",   "ph-hammer",       "A huge slam around you.", 14f, 24f, a => { a.Secondary = true; a.Damage = 1.6f; a.Poise = 2.5f; a.Aoe = 5f; a.AoeDamage = 1.1f; }),
            S("sl_iron",      "Iron Skin",     "ph-shield-chevron","8 s: three times the poise.", 30f, 0f, a => { a.Type=AbilityType.Buff; a.BuffSeconds=8f; a.BuffPoise=3f; }),
            S("sl_leap",      "Shattering Leap","ph-arrow-fat-up", "Leap forward and crash down.", 20f, 28f, a => { a.Leap = 7f; a.Dash = 6f; a.Secondary = true; a.Damage = 1.8f; a.Poise = 2.5f; a.Aoe = 4.5f; a.AoeDamage = 1.2f; })),

        [WeaponKind.Knife] = Three(
            S("kn_step",  "Shadowstep", "ph-ghost", "Dart forward, untouchable, and strike.", 8f, 12f, a => { a.Dash = 12f; a.IFrames = true; a.Damage = 1.8f; }),
            S("kn_venom", "Envenom",    "ph-flask", "10 s: +25% damage, swings cost 20% less stamina.", 28f, 0f, a => { a.Type=AbilityType.Buff; a.BuffSeconds=10f; a.BuffDamage=1.25f; a.BuffStamina=0.8f; }),
            S("kn_flurry","Flurry",     "ph-sparkle","A quick, vicious cut.", 7f, 10f, a => { a.Secondary = true; a.Damage = 1.6f; a.Poise = 1.2f; })),

        [WeaponKind.Spear] = Three(
            S("sp_impale","Impale",        "ph-arrow-up-right", "Lunge with a long thrust.", 10f, 14f, a => { a.Dash = 9f; a.Reach = 1.5f; a.Damage = 1.6f; a.Poise = 1.4f; }),
            S("sp_phalanx","Phalanx",      "ph-shield",         "8 s: twice the parry window, 50% more poise.", 28f, 0f, a => { a.Type=AbilityType.Buff; a.BuffSeconds=8f; a.BuffParry=2f; a.BuffPoise=1.5f; }),
            S("sp_sweep", "Spear Sweep",   "ph-arrows-out-line-horizontal","Sweep the spear around you.", 14f, 18f, a => { a.Damage = 1.3f; a.Arc = 2.5f; a.Aoe = 3f; a.AoeDamage = 0.9f; })),

        [WeaponKind.Atgeir] = Three(
            S("at_sweep", "Sweep",          "ph-arrows-clockwise","A wide sweep around you.", 12f, 18f, a => { a.Secondary = true; a.Damage = 1.4f; a.Aoe = 3.5f; a.AoeDamage = 1f; }),
            S("at_vault", "Vault",          "ph-arrow-fat-up",   "Vault forward and strike from above.", 14f, 18f, a => { a.Leap = 6f; a.Dash = 7f; a.Damage = 1.5f; a.Poise = 1.6f; }),
            S("at_pierce","Piercing Thrust","ph-arrow-up-right", "A thrust with twice the reach.", 10f, 16f, a => { a.Reach = 2f; a.Damage = 1.7f; a.Poise = 1.3f; })),

        [WeaponKind.Fists] = Three(
            S("fi_haymaker","Haymaker",  "ph-hand-fist",   "A punch built to stagger.", 8f, 12f, a => { a.Damage = 1.8f; a.Poise = 2f; }),
            S("fi_wind",  "Second Wind", "ph-heartbeat",   "Get 40 stamina back; 10 s: swings cost 30% less.", 40f, 0f, a => { a.Type=AbilityType.Buff; a.RestoreStamina=40f; a.BuffSeconds=10f; a.BuffStamina=0.7f; }),
            S("fi_kick",  "Flying Kick", "ph-sneaker-move","Fly in with a kick.", 12f, 14f, a => { a.Dash = 10f; a.Leap = 3f; a.Secondary = true; a.Damage = 1.5f; a.Poise = 1.8f; })),
    };

    /// <summary>
    /// Returns the three rungs in unlock order, or null for a WeaponKind with no entry, so callers
    /// must handle null.
    /// </summary>
    public static AbilityDef[] For(WeaponKind k) => _table.TryGetValue(k, out var v) ? v : null;
}
