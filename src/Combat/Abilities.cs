using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

using GalbeBex.Guilds;
using GalbeBex.UI;

// Active combat abilities: one row of three keys (Q / R / F) per weapon family,
// unlocked through Mastery, each with its own cooldown and stamina cost.
//
// Buff abilities set a timed buff and may restore stamina. Attack abilities
// start the weapon's own attack (the secondary where the ability asks for it)
// and can add a dash, a leap or a short invincibility window. An ability with
// an area adds a blast around the wielder at the attack's trigger frame.
//
// While an ability can be used, its key press is taken from the game's own
// button (AutoRun, Hide, GP) by AbilityPatches.

namespace GalbeBex.Combat
{
    /// <summary>
    /// Every member is static, and the frame guard is shared, so only the local player is ever
    /// polled or cast for.
    /// </summary>
    public static class Abilities
    {
        // A menu, the chat or a window has the keyboard, so the keys mean the game's.
        static bool Menus()
        {
            // Any one of these open means a Q, R or F press is left to the game and no ability is
            // cast.
            if (InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen()
                || StoreGui.IsVisible() || TextInput.IsVisible()
                || Hud.IsPieceSelectionVisible() || Console.IsVisible()
                || (Chat.instance != null && Chat.instance.HasFocus())
                || GuildWindow.Visible || RaldavexWheel.IsOpen)
                return true;

            return false;
        }

        /// <summary>
        /// Private game fields and methods, looked up by name once when the class is first used.
        /// </summary>
        static readonly AccessTools.FieldRef<Character, Vector3> F_pushForce = AccessTools.FieldRefAccess<Character, Vector3>("m_pushForce");
        static readonly AccessTools.FieldRef<Character, Rigidbody> F_body = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
        static readonly AccessTools.FieldRef<Player, bool> F_dodgeInvincible = AccessTools.FieldRefAccess<Player, bool>("m_dodgeInvincible");
        static readonly AccessTools.FieldRef<Humanoid, Attack> F_currentAttack = AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
        /// <summary>
        /// The (Character, bool) overload; the bool chooses the secondary attack.
        /// </summary>
        static readonly Func<Humanoid, Character, bool, bool> StartAttack = AccessTools.MethodDelegate<Func<Humanoid, Character, bool, bool>>(
            AccessTools.Method(typeof(Humanoid), "StartAttack", new Type[] { typeof(Character), typeof(bool) }));

        // The three abilities of the weapon held right now, and its family;
        // null while abilities are off or can't be used.
        public static AbilityDef[] Usable(Player p, out WeaponKind kind)
        {
            kind = WeaponKind.None;
            // kind stays None whenever this returns null here.
            if (!Combat.On || !CombatRules.Current.Abilities || p == null || p.IsDead() || p.InPlaceMode())
                return null;
            kind = Movesets.KindOf(p.GetCurrentWeapon());
            return AbilityData.For(kind);
        }

        // Key labels of the three slots (0 Q, 1 R, 2 F).
        public static readonly string[] KeyNames = { "Q", "R", "F" };

        /// <summary>
        /// Frame of the last cast poll, so a second Tick in the same frame casts nothing.
        /// </summary>
        static int _polledFrame = -1;

        // Whether this frame's press of the slot's key belongs to an ability:
        // pressed on the keyboard, no menu open, and abilities usable now.
        public static bool Claims(int slot)
        {
            var k = UnityEngine.InputSystem.Keyboard.current;
            if (k == null) return false;
            if (Menus()) return false;
            // Any slot other than 0 or 1 reads the F key.
            bool pressed = slot == 0 ? k.qKey.wasPressedThisFrame : slot == 1 ? k.rKey.wasPressedThisFrame : k.fKey.wasPressedThisFrame;
            return pressed && Usable(Player.m_localPlayer, out _) != null;
        }

        // Per-frame: end an ability's invincibility window once it runs out,
        // and cast the ability whose key was pressed this frame.
        public static void Tick()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            var st = Combat.State(p);
            // This runs on every call, before the frame guard. If Tick stops being called, the
            // invincibility flag stays set.
            if (st.IFramesUntil > 0f && Time.time >= st.IFramesUntil) { st.IFramesUntil = 0f; F_dodgeInvincible(p) = false; }

            if (Time.frameCount == _polledFrame) return;
            _polledFrame = Time.frameCount;
            for (int slot = 0; slot < 3; slot++)
            {
                // Only the lowest claimed slot casts. Pressing two keys in one frame casts one
                // ability.
                if (!Claims(slot)) continue;
                var usable = Usable(p, out var kind);
                if (usable == null) break;
                Cast(p, kind, usable[slot]);
                break;
            }
        }

        // Centre-screen message, for a failed press or a buff going up.
        static void Say(string text)
        {
            if (MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text);
        }

        /// <summary>
        /// Example: 20 s base, rule 1.0, focus 0.25 gives 20 × 1 × 0.75 = 15 s. A focus of 1 or
        /// more gives no cooldown at all.
        /// </summary>
        public static float CooldownFor(Player p, AbilityDef a)
            => a.Cooldown * CombatRules.Current.AbilityCooldown * (1f - Mastery.PassiveFor(p, "focus"));

        static void Cast(Player p, WeaponKind k, AbilityDef a)
        {
            // Locked and cooling presses get a message. A press during an attack, dodge or stagger
            // is dropped silently. Missing stamina flashes the bar. None of these cost stamina or
            // start a cooldown.
            if (!Mastery.Ready(p)) return;
            if (!Mastery.Has(a.Id))
            { Say(a.Name + " isn't unlocked · " + Mastery.Pretty(k) + " mastery on the Character screen (K)"); return; }
            double cd = Mastery.ReadyIn(a.Id);
            if (cd > 0) { Say(a.Name + " is ready in " + Math.Ceiling(cd) + " s"); return; }
            if (p.InAttack() || p.InDodge() || p.IsStaggering()) return;
            if (a.Stamina > 0f && !p.HaveStamina(a.Stamina))
            { if (Hud.instance != null) Hud.instance.StaminaBarEmptyFlash(); return; }

            var st = Combat.State(p);
            var weapon = p.GetCurrentWeapon();

            if (a.Type == AbilityType.Buff)
            {
                if (a.BuffSeconds > 0f)
                {
                    // One buff at a time: a new one replaces every field of the old, timer
                    // included. With BuffSeconds 0, only the stamina restore and the effect
                    // happen.
                    st.BuffUntil = Time.time + a.BuffSeconds; st.BuffName = a.Name;
                    st.BuffDamage = a.BuffDamage; st.BuffStamina = a.BuffStamina; st.BuffPoise = a.BuffPoise; st.BuffParry = a.BuffParry;
                }
                if (a.RestoreStamina > 0f) p.AddStamina(a.RestoreStamina);
                // The weapon's trigger effect
                if (weapon != null && weapon.m_shared.m_triggerEffect != null)
                    weapon.m_shared.m_triggerEffect.Create(p.transform.position, p.transform.rotation, p.transform, 1f, -1, ZDOID.None);
                Say(a.Name);
            }
            else
            {
                // Falls back to the primary attack when the weapon has no secondary attack, or its
                // secondary has no animation.
                bool secondary = a.Secondary && weapon != null && weapon.m_shared.m_secondaryAttack != null
                                 && !string.IsNullOrEmpty(weapon.m_shared.m_secondaryAttack.m_attackAnimation);
                // Set before StartAttack so it is in place while the attack starts. Cleared again
                // if the attack doesn't start, and then nothing is charged.
                st.PendingAbility = a;
                if (!StartAttack(p, null, secondary)) { st.PendingAbility = null; return; }

                // Movement applied after StartAttack, on top of whatever the attack does
                Vector3 fwd = p.transform.forward; fwd.y = 0f; fwd.Normalize();
                // Forward is flattened, so the dash pushes along the ground only, added to any
                // push already there.
                if (a.Dash > 0f) F_pushForce(p) += fwd * a.Dash;
                // Only the vertical speed is replaced, so horizontal momentum carries through the
                // leap.
                if (a.Leap > 0f) { var body = F_body(p); if (body != null) body.velocity = new Vector3(body.velocity.x, a.Leap, body.velocity.z); }
                // A 0.35 s window; Tick clears the flag once it passes.
                if (a.IFrames) { F_dodgeInvincible(p) = true; st.IFramesUntil = Time.time + 0.35f; }
            }

            // Reached only after a buff was applied or an attack started, so every refusal above
            // costs nothing.
            if (a.Stamina > 0f) p.UseStamina(a.Stamina);
            Mastery.StartCooldown(p, a.Id, CooldownFor(p, a));
        }

        // An area ability's blast: every living enemy of the wielder within the
        // ability's radius takes the weapon's damage, scaled by the ability.
        public static void Blast(Player p, AbilityDef a)
        {
            var weapon = p.GetCurrentWeapon();
            if (weapon == null || a.Aoe <= 0f) return;
            Vector3 origin = p.transform.position;
            // Example: AoeDamage 1.5, rule 1.0, edge 0.2 gives 1.5 × 1 × 1.2 = 1.8 times the
            // weapon's damage.
            float dmg = a.AoeDamage * CombatRules.Current.AbilityDamage * (1f + Mastery.PassiveFor(p, "edge"));
            int hits = 0;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || ReferenceEquals(c, p) || c.IsDead()) continue;
                if (Vector3.Distance(c.transform.position, origin) > a.Aoe) continue;
                if (!BaseAI.IsEnemy(p, c)) continue;

                var hit = new HitData();
                hit.m_damage = weapon.GetDamage();
                hit.m_damage.Modify(dmg);
                hit.m_point = c.GetCenterPoint();
                Vector3 dir = c.transform.position - origin; dir.y = 0f;
                // A target standing on the wielder's spot would leave a near-zero direction, so
                // the wielder's facing is used instead.
                hit.m_dir = dir.sqrMagnitude > 0.001f ? dir.normalized : p.transform.forward;
                // Three quarters of the weapon's own knockback.
                hit.m_pushForce = weapon.m_shared.m_attackForce * 0.75f;
                hit.m_staggerMultiplier = a.Poise;
                hit.m_skill = weapon.m_shared.m_skillType;
                hit.m_blockable = true; hit.m_dodgeable = true;
                hit.SetAttacker(p);
                c.Damage(hit);
                hits++;
            }
            // The attack's hit effect, just in front of the wielder
            var atk = F_currentAttack(p);
            // One effect per blast, even when nothing was hit.
            if (atk != null && atk.m_hitEffect != null)
                atk.m_hitEffect.Create(origin + p.transform.forward * 1f, Quaternion.identity, null, 1f, -1, ZDOID.None);
            if (Combat.DebugOverlay != null && Combat.DebugOverlay.Value)
                Plugin.Log.LogInfo("Combat: " + a.Name + " blast hit " + hits + " target(s).");
        }

        // Value a buff ability is holding, or 1 while none is active
        public static float Buff(Player p, Func<CombatState, float> pick)
        {
            if (p == null) return 1f;
            // pick is only called while the buff is up; otherwise 1 leaves any multiplier
            // unchanged.
            var st = Combat.State(p); return Time.time < st.BuffUntil ? pick(st) : 1f;
        }
    }

    // Takes claimed ability presses away from the game's own buttons, and
    // fires the blast of an area ability.
    [HarmonyPatch]
    internal static class AbilityPatches
    {
        [HarmonyPatch(typeof(ZInput), "GetButtonDown", new Type[] { typeof(string) }), HarmonyPostfix]
        static void Buttons(string __0, ref bool __result)
        {
            if (!Combat.On || !CombatRules.Current.Abilities) return;
            // AutoRun maps to slot 0 (Q), Hide to slot 1 (R), GP to slot 2 (F).
            int slot = __0 == "AutoRun" ? 0 : __0 == "Hide" ? 1 : __0 == "GP" ? 2 : -1;
            if (slot < 0) return;
            // Claimed ability presses never reach the game.
            if (__result && Abilities.Claims(slot)) { __result = false; return; }
            // Otherwise the button also answers to its stand-in key, unless the
            // chat, the console or a text input has the keyboard.
            var k = Keyboard.current;
            // Only runs when the game saw no press. Unlike Claims, open menus and windows don't
            // block it.
            if (__result || k == null || (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() || TextInput.IsVisible()) return;
            // Y gives AutoRun, H gives Hide, Z gives GP.
            bool pressed = slot == 0 ? k.yKey.wasPressedThisFrame : slot == 1 ? k.hKey.wasPressedThisFrame : k.zKey.wasPressedThisFrame;
            if (pressed) __result = true;
        }

        // The blast lands at the attack's trigger frame
        [HarmonyPatch(typeof(Humanoid), "OnAttackTrigger"), HarmonyPostfix]
        static void Hit(Humanoid __instance)
        {
            var p = __instance as Player;
            // Only the local player's blasts are cast from this client.
            if (p == null || p != Player.m_localPlayer || !Combat.On) return;
            var st = Combat.State(p);
            if (st.Kind == AttackKind.Ability && st.CurrentAbility != null && st.CurrentAbility.Aoe > 0f)
            {
                // A failing blast is logged and swallowed, so the game's attack trigger still
                // runs.
                try { Abilities.Blast(p, st.CurrentAbility); }
                catch (Exception e) { Plugin.Log.LogWarning("Combat: ability blast: " + e.Message); }
            }
        }
    }
}
