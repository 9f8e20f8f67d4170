using System;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace GalbeBex.Combat;

/// <summary>
/// Per-character combat state, kept in a conditional weak table.
/// </summary>
public class CombatState
{
    // Attack timing: when the current attack started and when it hit.
    public float AttackStart = -1f;
    /// <summary>
    /// HitAt earlier than AttackStart means the current attack has not hit yet. Both are -1 before
    /// any attack.
    /// </summary>
    public float HitAt = -1f;

    public float PoisePauseUntil;

    public bool CancelScope;

    // The current attack and the one queued after it.
    public AttackKind Kind;
    public int Step;
    public AttackKind NextKind;

    // Charge state.
    public bool Charging;
    public bool ChargeDone;
    public float Charge;
    public float ChargeDamage = 1f;
    public bool WasDodging;

    // Dodge timing.
    public float DodgeEndAt = -99f;
    /// <summary>
    /// Starting far in the past makes "time since" checks read as long ago at startup.
    /// </summary>
    public float LastIFramesAt = -99f;

    // Player hit bookkeeping: when the last landed player hit happened.
    public float LastPlayerHitAt = -99f;

    // Abilities.
    public AbilityDef PendingAbility;
    public AbilityDef CurrentAbility;

    // i-frames.
    public float IFramesUntil;

    // Temporary ability buff.
    public float BuffUntil;
    public string BuffName;
    public float BuffDamage = 1f;
    public float BuffStamina = 1f;
    public float BuffPoise = 1f;
    public float BuffParry = 1f;

    // A player landed on us recently: we cannot be staggered by them.
    public float PvpStaggerImmuneUntil;
}

public enum Weight { Light, Medium, Heavy }
public enum AttackKind { Generic = 0, Heavy, Charged, Running, Jump, Roll, Ability }

/// <summary>
/// Master switch, the optional combat overhaul conflict, and lookups shared
/// by the patches and the tick.
/// </summary>
public static class Combat
{
    internal static readonly AccessTools.FieldRef<Character, float> F_staggerDamage =
        AccessTools.FieldRefAccess<Character, float>("m_staggerDamage");

    // Per character state. Entries go away with the character.
    static readonly ConditionalWeakTable<Character, CombatState> _states =
        new ConditionalWeakTable<Character, CombatState>();

    public static ConfigEntry<bool> DebugOverlay;

    // Another combat overhaul replaces the same attack system. When it is loaded
    // we stay out of its way.
    internal static bool GcoPresent;

    public static void Bind(ConfigFile c)
    {
        CombatRules.Bind(c);
        CameraDistance.Bind(c);

        DebugOverlay = c.Bind("Combat - Core", "DebugOverlay", false,
            "Write extra combat details to the log (for troubleshooting).");

        GcoPresent = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("goo.valheim.gooscombatoverhaul");
    }

    /// <summary>True when the combat patches should do anything at all.</summary>
    public static bool On => !GcoPresent && CombatRules.Current.Enabled;

    public static CombatState State(Character c)
    {
        // The first lookup creates a default state, so this never returns null.
        return _states.GetOrCreateValue(c);
    }

    /// <summary>The weapon's weight, from its skill and handedness.</summary>
    public static Weight WeightOf(ItemDrop.ItemData w)
    {
        // No weapon, which includes unarmed, counts as light.
        if (w == null || w.m_shared == null) return Weight.Light;
        var d = w.m_shared;
        bool two = d.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
                   d.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;

        switch (d.m_skillType)
        {
            case Skills.SkillType.Swords:      return two ? Weight.Medium : Weight.Light;
            case Skills.SkillType.Axes:        return two ? Weight.Heavy  : Weight.Medium;
            case Skills.SkillType.Clubs:       return two ? Weight.Heavy  : Weight.Medium;
            case Skills.SkillType.Polearms:    return Weight.Medium;
            case Skills.SkillType.Pickaxes:    return Weight.Heavy;
            default:                           return Weight.Light;
        }
    }

    public static Weight WeightOf(Character c)
    {
        if (c is Humanoid h) return WeightOf(h.GetCurrentWeapon());
        // Characters that cannot hold a weapon count as medium.
        return Weight.Medium;
    }

    /// <summary>Attack started and no hit has been registered yet.</summary>
    public static bool InWindup(Humanoid h)
    {
        CombatState s = State(h);
        // The 4 s cap keeps a stale AttackStart from an interrupted attack from holding windup,
        // and the hyper armor tied to it, forever.
        return s.AttackStart >= 0f && s.HitAt < s.AttackStart &&
               h.InAttack() && Time.time - s.AttackStart < 4f;
    }

    public static bool InRecovery(Humanoid h)
    {
        CombatState s = State(h);
        // Recovery means the attack has hit, at least CancelAfterHit seconds have passed since,
        // and the attack animation is still running.
        return s.HitAt >= s.AttackStart && s.HitAt >= 0f &&
               Time.time - s.HitAt >= CombatRules.Current.CancelAfterHit &&
               h.InAttack();
    }

    /// <summary>Poise multiplier from gear/nodes and hyper-armor states.</summary>
    public static float PoiseMultiplier(Character c)
    {
        // Only players get a poise multiplier.
        if (c is not Player p) return 1f;

        CombatRules r = CombatRules.Current;
        // Armor poise is capped and negative armor counts as zero. For example, armor 40 at 0.5
        // per point gives 20, and a MaxArmorPoise of 15 brings that down to 15.
        float pt = r.PlayerPoise + Mathf.Min(r.MaxArmorPoise, Mathf.Max(0f, p.GetBodyArmor()) * r.PoisePerArmor);
        if (InWindup(p))
            pt *= r.HyperArmor(WeightOf(p.GetCurrentWeapon()));
        if (State(p).Charging) pt *= r.ChargingHyperArmor;
        // Mastery passives and ability buffs apply only to the local player, whose mastery state
        // is the one loaded.
        if (p == Player.m_localPlayer)
            pt *= (1f + Mastery.PassiveFor(p, "footing")) * Abilities.Buff(p, s => s.BuffPoise);
        return pt;
    }
}

/// <summary>
/// Small MonoBehaviour on the client for everything that needs Update():
/// the charge bar, ability ticks, and keeping the server's rules mirrored here.
/// </summary>
public class CombatRuntime : MonoBehaviour
{
    const string R_Rules = "VO_C_Rules";

    /// <summary>
    /// The RPC is registered once per ZRoutedRpc instance, so a new session registers it again.
    /// </summary>
    ZRoutedRpc _registeredOn;
    float _rulesTimer;
    float _lastLevel;
    float _releasedAt = -9f;

    void Update()
    {
        // Ability effects expire on their own.
        try { Abilities.Tick(); }
        catch (Exception e) { Plugin.Log.LogWarning("Combat: abilities: " + e.Message); }

        // The server sends its rules to the clients.
        if (ZRoutedRpc.instance != null && ZRoutedRpc.instance != _registeredOn)
        {
            _registeredOn = ZRoutedRpc.instance;
            ZRoutedRpc.instance.Register<ZPackage>(R_Rules, (sender, p) =>
            {
                // The server ignores its own broadcast and keeps its config rules.
                try { if (!ZNet.instance.IsServer()) CombatRules.SetSynced(CombatRules.Read(p)); }
                catch (Exception e) { Plugin.Log.LogWarning("Combat: rules: " + e.Message); }
            });
            // The first broadcast goes out 2 s after registration, then every 15 s.
            _rulesTimer = 2f;
        }

        if (ZNet.instance == null)
        {
            // With no network the synced rules are dropped, so nothing carries over from the last
            // server.
            CombatRules.ClearSynced();
            return;
        }

        if (ZNet.instance.IsServer() && ZRoutedRpc.instance != null)
        {
            // Unscaled time keeps broadcasts going while game time is scaled or paused.
            _rulesTimer -= Time.unscaledDeltaTime;
            if (_rulesTimer <= 0f)
            {
                _rulesTimer = 15f;
                var p = new ZPackage();
                CombatRules.FromConfig().Write(p);
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, R_Rules, p);
            }
        }
    }

    /// <summary>Charge level bar below the screen centre while charging.</summary>
    void ChargeBar()
    {
        var p = Player.m_localPlayer;
        if (p == null) return;
        CombatState s = Combat.State(p);
        CombatRules r = CombatRules.Current;

        // The bar stays up for 0.25 s after release, showing the last level.
        if (s.Charging) { _lastLevel = Mathf.Clamp01(s.Charge / r.ChargeMax); _releasedAt = Time.time; }
        else if (Time.time - _releasedAt > 0.25f) return;

        // Sized off the screen height so it reads the same across resolutions.
        float u = Screen.height / 900f;
        // At a screen height of 1080, u is 1.2, so the bar is 168 by 6 px and sits about 41 px
        // below centre.
        var bar = new Rect(Screen.width / 2f - 70f * u, Screen.height / 2f + 34f * u, 140f * u, 5f * u);
        Color prev = GUI.color;
        GUI.color = new Color(0f, 0f, 0f, 0.55f);
        GUI.DrawTexture(new Rect(bar.x - u, bar.y - u, bar.width + 2f * u, bar.height + 2f * u), Texture2D.whiteTexture);
        // The bar turns gold once the charge reaches ChargeMin. With ChargeMax 2 and ChargeMin
        // 0.5, that happens at a level of 0.25.
        GUI.color = _lastLevel * r.ChargeMax >= r.ChargeMin
            ? new Color(0.96f, 0.76f, 0.42f)
            : new Color(1f, 1f, 1f, 0.6f);
        GUI.DrawTexture(new Rect(bar.x, bar.y, bar.width * _lastLevel, bar.height), Texture2D.whiteTexture);
        GUI.color = prev;
    }

    void OnGUI()
    {
        // OnGUI runs for several events per frame, and drawing happens only on Repaint.
        if (!Combat.On || Event.current.type != EventType.Repaint) return;
        ChargeBar();
    }
}
