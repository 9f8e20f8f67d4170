/*
 * Checks the combat rules on a running game host by driving the local player directly: starting
 * attacks, calling private methods and writing private fields through Harmony's Traverse, then
 * stepping frames or seconds and reading the result. All tests share one world and player, so each
 * leaves them as it found them. Gear equips catalogue items and gives the old gear back on
 * Dispose, and NoInput holds the player's controller off while a test sets inputs itself. Idle
 * waits out any action and refills stamina, and config entries are reset in finally blocks. After
 * a config change the tests wait for the rules to be rebuilt before measuring anything.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using GalbeBex.Combat;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace GalbeBex.Tests
{
    /// <summary>
    /// xUnit never runs two classes of the same collection at the same time; GuildTests is in the
    /// host collection too, and both act on the same live world and player.
    /// </summary>
    [Collection("host")]
    public class CombatTests
    {
        readonly Booted _b;
        public CombatTests(Booted b) { _b = b; }

        /// <summary>
        /// Reads a private field by name through Traverse, e.g. F&lt;float&gt;(p, "m_stamina"); the
        /// name is a plain string, so the compiler doesn't check that the field exists or has type
        /// T.
        /// </summary>
        static T F<T>(object o, string field) => Traverse.Create(o).Field(field).GetValue<T>();
        /// <summary>
        /// Writes a private field the same way; the tests use it to put the player straight into a
        /// state (a stamina value, a block timer, a held button) instead of playing up to it.
        /// </summary>
        static void Set(object o, string field, object v) => Traverse.Create(o).Field(field).SetValue(v);

        /// <summary>
        /// Tests change Value on the returned entry and put the default back in a finally block,
        /// since the change stays in effect for the tests that run after.
        /// </summary>
        ConfigEntry<T> Cfg<T>(string section, string key) => StartJobTests.Cfg<T>(_b, section, key);

        /// <summary>Rules are rebuilt from the config at most once a second.</summary>
        void NewRules() => _b.App.Wait(1.1f);

        /// <summary>Equips a new item from the catalogue; Dispose puts the old gear back and drops it.</summary>
        sealed class Gear : IDisposable
        {
            /// <summary>
            /// The items in the hands before equipping, kept so Dispose can re-equip them; a hand
            /// that was empty (null) is left empty.
            /// </summary>
            readonly Player _p;
            readonly ItemDrop.ItemData _right, _left;
            readonly ItemDrop.ItemData[] _items;
            public Gear(Player p, params string[] prefabs)
            {
                _p = p; _right = p.GetRightItem(); _left = p.GetLeftItem();
                // Each prefab name is looked up in ObjectDB and passed to PickupPrefab; the item
                // it returns is what gets equipped now and removed in Dispose, so the player's own
                // gear is never taken out of the inventory.
                _items = prefabs.Select(n => p.PickupPrefab(ObjectDB.instance.GetItemPrefab(n))).ToArray();
                // An item that won't equip fails the test here, before any attack depends on it.
                foreach (var i in _items) Assert.True(p.EquipItem(i, false));
            }
            public void Dispose()
            {
                // Each item is unequipped before it is taken out of the inventory, so no hand is
                // left holding a removed item when the saved gear goes back on.
                foreach (var i in _items) { _p.UnequipItem(i, false); _p.GetInventory().RemoveItem(i); }
                if (_right != null) _p.EquipItem(_right, false);
                if (_left != null) _p.EquipItem(_left, false);
            }
        }

        /// <summary>Keyboard and mouse stay off the player while the test drives it.</summary>
        sealed class NoInput : IDisposable
        {
            readonly PlayerController _c;
            /// <summary>
            /// Disabling the component stops Unity from calling its Update, so real keys and mouse
            /// can't overwrite what the test sets; GetComponent gives null when the player has no
            /// controller, and then both ends do nothing.
            /// </summary>
            public NoInput(Player p) { _c = p.GetComponent<PlayerController>(); if (_c != null) _c.enabled = false; }
            public void Dispose() { if (_c != null) _c.enabled = true; }
        }

        void Idle(Player p)
        {
            // Steps one frame at a time, up to 300 frames, until the player is out of any attack,
            // dodge or stagger; after 300 frames it goes on anyway, so a stuck action fails a
            // later assert instead of hanging here.
            for (int i = 0; i < 300 && (p.InAttack() || p.InDodge() || p.IsStaggering()); i++) _b.App.Frames(1);
            // Full stamina is the baseline later steps measure from, e.g. the parry check that
            // stamina still equals the maximum.
            Set(p, "m_stamina", p.GetMaxStamina());
        }

        [Fact]
        public void RulesPacketCarriesTheServersConfig()
        {
            var dmg = Cfg<float>("Combat - PvP", "Damage");
            try
            {
                // 0.5 differs from the 0.75 the finally block restores, so reading 0.5 back shows
                // the packet carries the config as it is now rather than a default.
                dmg.Value = 0.5f;
                var pkg = new ZPackage();
                CombatRules.FromConfig().Write(pkg);
                // The read goes through a fresh package over the written bytes, starting at its
                // beginning, as a receiving peer would get it.
                var got = CombatRules.Read(new ZPackage(pkg.GetArray()));
                Assert.Equal(0.5f, got.PvPDamage);
                // These values are left alone by this test; the -30 floor is the same one the
                // stamina debt test expects.
                Assert.Equal(-30f, got.StaminaDebtFloor);
                Assert.Equal(0.35f, got.BucklerParryWindow);
            }
            finally { dmg.Value = 0.75f; }
            // The listen host broadcasts its rules over the routed RPC its runtime registered.
            _b.InWorld();
            // The routed RPC table is keyed by the name's stable hash, so the lookup hashes the
            // name with GetStableHashCode instead of searching for the string.
            Assert.True(Traverse.Create(ZRoutedRpc.instance).Field("m_functions").GetValue<System.Collections.IDictionary>()
                .Contains("VO_C_Rules".GetStableHashCode()));
        }

        [Fact]
        public void HeavyAttackCostsMoreAndStaminaGoesIntoDebt()
        {
            Player p = _b.InWorld();
            Idle(p);
            using (new Gear(p, "SledgeStagbreaker"))
            {
                Assert.True(p.StartAttack(null, false));
                Attack a = p.GetCurrentAttack();
                // The cost the attack would have without the rules: its base stamina cut by up to
                // a third by the Clubs skill. For a base of 20 at skill factor 0.5 that is 20 × (1
                // − 0.165) = 16.7, and the heavy attack must cost 1.15 times that, about 19.2, to
                // three decimals.
                float vanilla = a.m_attackStamina * (1f - p.GetSkillFactor(Skills.SkillType.Clubs) * 0.33f);
                Assert.Equal(vanilla * 1.15f, a.GetAttackStamina(), 3);
                Idle(p);
                // From 5 stamina a cost of 50 would reach −45; the assert expects −30, so the debt
                // stops at the floor from the rules.
                Set(p, "m_stamina", 5f);
                p.UseStamina(50f);
                Assert.Equal(-30f, p.GetStamina());
                // While in debt, even a cost of 1 is reported as more stamina than the player has.
                Assert.False(p.HaveStamina(1f));
                // The two waits bound the delay before regeneration: at 0.5 s stamina must still
                // sit at the floor, and by 1.5 s it must have started rising.
                _b.App.Wait(0.5f);
                Assert.Equal(-30f, p.GetStamina());
                _b.App.Wait(1f);
                Assert.True(p.GetStamina() > -30f);
            }
            Idle(p);
        }

        [Fact]
        public void BufferedDodgeCutsTheFollowThrough()
        {
            Player p = _b.InWorld();
            Idle(p);
            // Dodge is private, so it is called through Traverse; right after the call the
            // queued-dodge timer must read 0.3.
            Traverse.Create(p).Method("Dodge", Vector3.back).GetValue();
            Assert.Equal(0.3f, F<float>(p, "m_queuedDodgeTimer"), 3);
            // Idle lets that first dodge play out so it can't fire during the attack below.
            Idle(p);
            using var club = new Gear(p, "Club");
            using var input = new NoInput(p);
            float carry = F<float>(p, "m_maxCarryWeight");
            Set(p, "m_maxCarryWeight", 1e6f);   // what other tests left in the pack mustn't make it too heavy to dodge
            try
            {
                Assert.True(p.StartAttack(null, false));
                CombatState st = Combat.Combat.State(p);
                // Waits up to 120 frames for the combat state to record a hit time at or after
                // this attack's start; comparing with AttackStart stops a hit time left by an
                // earlier swing from ending the wait early. The 0.1 s after that puts the swing
                // past its hit.
                for (int i = 0; i < 120 && st.HitAt < st.AttackStart; i++) _b.App.Frames(1);
                _b.App.Wait(0.1f);
                Assert.True(p.InAttack());
                // A dodge asked for now must cancel the rest of the swing: two frames later the
                // player is dodging and no longer attacking.
                Traverse.Create(p).Method("Dodge", Vector3.back).GetValue();
                _b.App.Frames(2);
                Assert.False(p.InAttack());
                Assert.True(p.InDodge());
                Idle(p);
            }
            finally { Set(p, "m_maxCarryWeight", carry); }
        }

        [Fact]
        public void PoiseAndHeavyWindupHyperArmour()
        {
            Player p = _b.InWorld();
            Idle(p);
            using (new Gear(p, "SledgeStagbreaker"))
            {
                // The stagger threshold with no attack running, the base the windup is measured
                // against.
                float idle = p.GetStaggerTreshold();
                Assert.True(p.StartAttack(null, false));
                // Starting the sledge attack doubles the threshold while it winds up.
                Assert.Equal(idle * 2f, p.GetStaggerTreshold(), 3);
                var hit = new HitData();
                // 1.5 times the idle threshold is more than the idle threshold but stays under the
                // doubled one, so AddStaggerDamage reports no stagger and none starts.
                Assert.False(p.AddStaggerDamage(idle * 1.5f, Vector3.back, hit));
                Assert.False(p.IsStaggering());
                Idle(p);
            }
            // Clears the stagger damage added above so later tests don't start part of the way to
            // a stagger.
            Set(p, "m_staggerDamage", 0f);
        }

        /// <summary>
        /// Builds a blockable blunt hit travelling against the target's facing, so it arrives from
        /// the front.
        /// </summary>
        static HitData FrontHit(Character target, float blunt)
        {
            var hit = new HitData();
            hit.m_damage.m_blunt = blunt;
            hit.m_dir = -target.transform.forward;
            hit.m_blockable = true;
            return hit;
        }

        /// <summary>
        /// Calls the private BlockAttack(HitData, Character) with no attacker; the type array picks
        /// that overload, and true means the hit was blocked.
        /// </summary>
        bool Block(Player p, HitData hit) => Traverse.Create(p).Method("BlockAttack", new[] { typeof(HitData), typeof(Character) }, new object[] { hit, null }).GetValue<bool>();

        [Fact]
        public void BucklerParriesLaterAndAnEmptyGuardBreaks()
        {
            Player p = _b.InWorld();
            Idle(p);
            using (new Gear(p, "ShieldBronzeBuckler"))
            {
                // A block raised 0.3 s ago. The buckler's parry window is 0.35 (see the rules
                // test), so this counts as a parry; the same 0.3 with the wooden shield below is a
                // plain block that costs stamina, so its window must be shorter.
                Set(p, "m_blockTimer", 0.3f);
                Assert.True(Block(p, FrontHit(p, 5f)));
                Assert.Equal(p.GetMaxStamina(), p.GetStamina());   // a parry costs no stamina
                // The parry leaves the block timer where it was.
                Assert.Equal(0.3f, F<float>(p, "m_blockTimer"));
            }
            using (new Gear(p, "ShieldWood"))
            {
                Set(p, "m_blockTimer", 0.3f);
                Assert.True(Block(p, FrontHit(p, 5f)));
                Assert.True(p.GetStamina() < p.GetMaxStamina());
                // With no stamina left the block fails and the player is staggered: the guard
                // breaks.
                Set(p, "m_stamina", 0f);
                Assert.False(Block(p, FrontHit(p, 5f)));
                Assert.True(p.IsStaggering());
                // Puts the block timer at −1 so the raised block set above doesn't carry over.
                Set(p, "m_blockTimer", -1f);
            }
            Idle(p);
        }

        [Fact]
        public void HeavyHitStopAndFlankDamage()
        {
            Player p = _b.InWorld();
            Idle(p);
            using (new Gear(p, "SledgeStagbreaker"))
            {
                // With the sledge in hand a 0.15 s hit stop becomes 0.15 × 1.6 = 0.24 s.
                p.FreezeFrame(0.15f);
                Assert.Equal(0.15f * 1.6f, F<float>(p, "m_freezeTimer"), 3);
            }
            // Thirty frames let that freeze run out before the boar is spawned.
            _b.App.Frames(30);
            var boar = UnityEngine.Object.Instantiate(Catalogue.GetPrefab("Boar"), p.transform.position + new Vector3(0f, 0f, 30f), Quaternion.identity).GetComponent<Character>();
            try
            {
                // One frame lets Unity run the new object's Start before it is damaged.
                _b.App.Frames(1);
                // Deals 2 slash from the player in direction dir and returns the health the boar
                // lost. A direction against the boar's facing hits it from the front; one along
                // its facing hits it from behind.
                float lost(Vector3 dir)
                {
                    float before = boar.GetHealth();
                    var hit = new HitData { m_dir = dir };
                    hit.m_damage.m_slash = 2f;
                    hit.SetAttacker(p);
                    boar.Damage(hit);
                    return before - boar.GetHealth();
                }
                float front = lost(-boar.transform.forward);
                float back = lost(boar.transform.forward);
                // A hit from behind must do 15 % more: if the front hit took 2.00, the back hit
                // must take 2.30, to two decimals.
                Assert.Equal(front * 1.15f, back, 2);
            }
            finally { UnityEngine.Object.Destroy(boar.gameObject); _b.App.Frames(1); }
        }

        [Fact]
        public void ChargedHeavyHoldsAndReleasesWithMoreDamage()
        {
            Player p = _b.InWorld();
            Idle(p);
            using (new Gear(p, "Battleaxe"))
            {
                // StartAttack with true must give an attack the combat state records as Heavy.
                Assert.True(p.StartAttack(null, true));
                CombatState st = Combat.Combat.State(p);
                Assert.Equal(AttackKind.Heavy, st.Kind);
                using var input = new NoInput(p);   // the test holds the heavy attack button itself
                // Stands in for the held heavy-attack button, which NoInput keeps the controller
                // from resetting.
                Set(p, "m_secondaryAttackHold", true);
                // After 0.6 s of holding, the attack must be charging with its animation slowed to
                // speed 0.02, nearly frozen.
                _b.App.Wait(0.6f);
                Assert.True(st.Charging);
                Assert.Equal(0.02f, F<Animator>(p, "m_animator").speed, 3);
                // The charge bar's expected y: screen centre plus 34 px scaled from a 900-px-high
                // layout, e.g. 540 + 40.8 = 580.8 on a 1080-px screen. Some texture in the last
                // repaint must sit within half a pixel of it.
                float barY = Screen.height / 2f + 34f * Screen.height / 900f;
                Assert.Contains(UnityEngine.EngineHost.LastRepaint, d => d.Kind == "texture" && Mathf.Abs(d.Rect.y - barY) < 0.5f);
                // Releasing the button must turn the attack into a Charged one within two frames,
                // with a damage multiplier above 1.
                Set(p, "m_secondaryAttackHold", false);
                _b.App.Frames(2);
                Assert.Equal(AttackKind.Charged, st.Kind);
                Assert.True(st.ChargeDamage > 1f);
                var hit = new HitData();
                hit.m_damage.m_slash = 10f;
                float before = hit.GetTotalDamage();
                // ModifyDamage runs once with the charge and once with ChargeDamage forced to 1,
                // each on an identical 10-slash hit; the first total must be the second times the
                // charge, so the charge multiplies on top of everything else ModifyDamage applies.
                float charge = st.ChargeDamage;
                Attack a = p.GetCurrentAttack();
                Traverse.Create(a).Method("ModifyDamage", new[] { typeof(HitData), typeof(float) }, new object[] { hit, 1f }).GetValue();
                var plain = new HitData();
                plain.m_damage.m_slash = 10f;
                st.ChargeDamage = 1f;
                Traverse.Create(a).Method("ModifyDamage", new[] { typeof(HitData), typeof(float) }, new object[] { plain, 1f }).GetValue();
                Assert.Equal(plain.GetTotalDamage() * charge, hit.GetTotalDamage(), 2);
                Idle(p);
            }
        }

        [Fact]
        public void PvpHitsAreScaledAndCountedByVoPvp()
        {
            Player p = _b.InWorld();
            // A second player object, placed 30 m behind the local player, to take the hits.
            var other = UnityEngine.Object.Instantiate(Catalogue.GetPrefab("Player"), p.transform.position + new Vector3(0f, 0f, -30f), Quaternion.identity).GetComponent<Player>();
            try
            {
                _b.App.Frames(1);
                // Zeroes the PvP numbers so the report below counts only this test's hits.
                _b.App.Line("/vo_pvp reset");
                // Deals 20 slash from the local player and returns how much PvpStats.DamageDealt
                // rose.
                float dealt()
                {
                    float before = PvpStats.DamageDealt;
                    var hit = new HitData { m_dir = -other.transform.forward };
                    hit.m_damage.m_slash = 20f;
                    hit.SetAttacker(p);
                    other.Damage(hit);
                    return PvpStats.DamageDealt - before;
                }
                // Measured at the 0.75 damage setting every test restores.
                float atDefault = dealt();
                Cfg<float>("Combat - PvP", "Damage").Value = 1.5f;
                NewRules();
                // Raising the setting from 0.75 to 1.5 must double what lands once the rules are
                // rebuilt.
                Assert.Equal(atDefault * 2f, dealt(), 3);
                int mark = _b.Mark;
                _b.App.Line("/vo_pvp");
                // The two hits add up to atDefault + 2 × atDefault, e.g. 15 + 30 gives "dealt 2
                // hits / 45 damage".
                Assert.Contains(_b.Since(mark), l => l.Contains("dealt 2 hits / " + Mathf.RoundToInt(atDefault * 3f) + " damage"));
                _b.App.Line("/vo_pvp reset");
                Assert.Contains(_b.Since(mark), l => l.Contains("PvP numbers reset."));
            }
            finally { Cfg<float>("Combat - PvP", "Damage").Value = 0.75f; UnityEngine.Object.Destroy(other.gameObject); NewRules(); }
        }

        [Fact]
        public void AbilitiesAndMastery()
        {
            Player p = _b.InWorld();
            Idle(p);
            var on = Cfg<bool>("Combat - Abilities", "AbilitiesEnabled");
            // Both this and the abilities switch are put back in the finally block.
            bool cheat = Terminal.IsCheatsEnabled();
            try
            {
                on.Value = true;
                NewRules();
                using (new Gear(p, "SwordBronze"))
                {
                    // screens other tests left open take the key for themselves
                    if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
                    if (Minimap.IsOpen()) Minimap.instance.SetMapMode(Minimap.MapMode.Small);
                    int mark = _b.Mark;
                    // Q without the mastery the ability needs must give a [center] message saying
                    // it isn't unlocked; the whole output goes into the failure text.
                    _b.App.Line(":key press Q");
                    Assert.True(_b.Since(mark).Any(l => l.StartsWith("[center]") && l.Contains("isn't unlocked")), string.Join("\n", _b.Since(mark)));
                    // Turns cheats on for the mastery command below; the value saved earlier goes
                    // back in the finally block.
                    Traverse.Create(typeof(Terminal)).Field("m_cheat").SetValue(true);
                    mark = _b.Mark;
                    // A known weapon sets the level; an unknown one, spoon, must give the usage
                    // line.
                    _b.App.Line("/vo_mastery sword 5");
                    _b.App.Line("/vo_mastery spoon 5");
                    string[] lines = _b.Since(mark);
                    Assert.Contains(lines, l => l.Contains("Sword mastery set to 5"));
                    Assert.Contains(lines, l => l.Contains("Usage: vo_mastery <weapon> <level>"));
                    // Sword xp before the hits below; the 5-slash hit must add exactly 1.
                    int xp = Mastery.TotalXp(WeaponKind.Sword);
                    var boar = UnityEngine.Object.Instantiate(Catalogue.GetPrefab("Boar"), p.transform.position + new Vector3(30f, 0f, 0f), Quaternion.identity).GetComponent<Character>();
                    try
                    {
                        _b.App.Frames(1);
                        var hit = new HitData { m_dir = Vector3.forward };
                        hit.m_damage.m_slash = 5f;
                        hit.SetAttacker(p);
                        boar.Damage(hit);
                        Assert.Equal(xp + 1, Mastery.TotalXp(WeaponKind.Sword));
                        // a second, light hit soon after is saved with the character too
                        _b.App.Wait(0.2f);
                        hit = new HitData { m_dir = Vector3.forward };
                        hit.m_damage.m_slash = 1f;
                        hit.SetAttacker(p);
                        boar.Damage(hit);
                        // After the second hit the character's custom data must hold the new total
                        // as Sword=<total>.
                        Assert.Contains("Sword=" + (xp + 2), p.m_customData["vo_wmxp"]);
                    }
                    finally { UnityEngine.Object.Destroy(boar.gameObject); _b.App.Frames(1); }
                }
            }
            finally { on.Value = false; Traverse.Create(typeof(Terminal)).Field("m_cheat").SetValue(cheat); NewRules(); }
        }

        [Fact]
        public void CameraDistanceFollowsTheSetting()
        {
            _b.InWorld();
            var zoom = Cfg<CameraZoom>("Combat - Controls", "CameraDistance");
            try
            {
                _b.App.Frames(1);
                // 3.6 is the distance at the Medium setting that the finally block restores.
                Assert.Equal(3.6f, F<float>(GameCamera.instance, "m_distance"), 3);
                zoom.Value = CameraZoom.Close;
                // With the setting at Close, three scroll steps must still leave the distance at
                // exactly 2.2, so the setting, not the wheel, decides it.
                _b.App.Line(":mouse scroll 3");
                Assert.Equal(2.2f, F<float>(GameCamera.instance, "m_distance"), 3);
            }
            finally { zoom.Value = CameraZoom.Medium; _b.App.Frames(1); }
        }
    }
}
