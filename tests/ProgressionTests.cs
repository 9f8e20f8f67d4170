/*
 * Tests player progression against the shared booted host: levels and XP, stat points, attribute
 * spending and respec, daily quests, creature levels and evolution, kill, party and war XP, and
 * saving across restarts. Most tests act directly in the in-process host and then read
 * Progression's static state and log lines. They raise skills, damage characters, invoke routed
 * RPCs and run console commands. Some reach into the social and guild servers' private
 * dictionaries by reflection to set up parties, guilds and wars. A few start a second host
 * process, either as a client through WithClient or StartClient, or as a fresh host on the same
 * data folder through RunServerHost. The constructor saves the player's data and Dispose loads it
 * back, so each test starts from the same character.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalbeBex.Guilds;
using GalbeBex.Social;
using GalbeBex.UI;
using UnityEngine;
using Xunit;

namespace GalbeBex.Tests
{
    /// <summary>
    /// Shares the Booted fixture with the other "host" classes; xUnit runs them one after another,
    /// which is why each test restores what it changes.
    /// </summary>
    [Collection("host")]
    public class ProgressionTests : System.IDisposable
    {
        readonly Booted _b;

        // The character is put back as it was after each test (level, points, skills, inventory), so other tests see the player they expect.
        public ProgressionTests(Booted b) { _b = b; Game.instance?.GetPlayerProfile().SavePlayerData(b.InWorld()); }
        /// <summary>
        /// Dispose runs after every test. Loading the saved profile alone is not enough;
        /// Progression.Ready recomputes the static level, XP and points from the reloaded player.
        /// Nothing is done if there is no local player.
        /// </summary>
        public void Dispose() { if (Player.m_localPlayer != null) { Game.instance.GetPlayerProfile().LoadPlayerData(Player.m_localPlayer); Progression.Ready(Player.m_localPlayer); } }

        /// <summary>
        /// Places the prefab at an offset from the player and runs two frames before returning, so
        /// the creature's setup, including its level, has happened when callers read it.
        /// </summary>
        Character Spawn(string prefab, Vector3 offset)
        {
            Player p = _b.InWorld();
            var c = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), p.transform.position + offset, Quaternion.identity).GetComponent<Character>();
            _b.App.Frames(2);
            return c;
        }

        /// <summary>
        /// Deals up to 50 hits of 40 slash, one frame apart, and stops early once the creature is
        /// dead or destroyed (Unity's == null). Three more frames let death handling and kill
        /// messages run. Something that survives 50 hits is returned alive, and the caller's
        /// assertions then fail.
        /// </summary>
        void Kill(Character c, Character by)
        {
            for (int i = 0; i < 50 && c != null && !c.IsDead(); i++)
            {
                var hit = new HitData { m_point = c.transform.position };
                hit.m_damage.m_slash = 40f;
                hit.SetAttacker(by);
                c.Damage(hit);
                _b.App.Frames(1);
            }
            _b.App.Frames(3);
        }

        /// <summary>
        /// Runs one console command with cheats on and returns the log lines it produced, joined by
        /// newlines. devcommands toggles, so it is sent again afterwards only when cheats were off
        /// before, which restores the earlier state.
        /// </summary>
        string Console(string line)
        {
            var con = GuiScenes.EnsureConsole();
            bool cheats = Terminal.IsCheatsEnabled();
            if (!cheats) con.TryRunCommand("devcommands");
            int mark = _b.Mark;
            con.TryRunCommand(line);
            string said = string.Join("\n", _b.Since(mark));
            if (!cheats) con.TryRunCommand("devcommands");
            return said;
        }

        // a natural skill level pays XP, levels cross with their points, the 10th skill level gives a stat point.
        [Fact]
        public void SkillLevelUpPaysXpLevelsAndMilestonePoint()
        {
            Player p = _b.InWorld();
            // Ready must succeed before Level, Xp and Points mean anything for this player.
            Assert.True(Progression.Ready(p));
            var skills = p.GetSkills();
            var t = Skills.SkillType.Fishing;
            int start = (int)skills.GetSkillLevel(t);
            int lvl = Progression.Level, pts = Progression.Points;
            // Level and XP are folded into one number for comparison; for example, level 3 with 50
            // XP gives 300050. This ordering holds only while XP within a level stays below
            // 100000.
            long before = lvl * 100000L + Progression.Xp;
            while (skills.GetSkillLevel(t) < start + 10) skills.RaiseSkill(t, 1000f);
            Assert.True(Progression.Level * 100000L + Progression.Xp > before);
            // Points of every level crossed plus one per skill milestone crossed (10 levels cross exactly one).
            int expect = pts + 1;
            for (int l = lvl + 1; l <= Progression.Level; l++) expect += Progression.PointsAt(l);
            Assert.Equal(expect, Progression.Points);
            // vo_skmax records the highest level reached per skill, and vo_plv mirrors the player
            // level.
            Assert.Contains("Fishing=" + (start + 10), p.m_customData["vo_skmax"]);
            Assert.Equal(Progression.Level.ToString(), p.m_customData["vo_plv"]);
        }

        // The level curve (Need, 4 points a level and 5 every 5th) and creature ring levels (1 inside the safe radius, EdgeLevel at the edge).
        [Fact]
        public void LevelCurveAndCreatureRings()
        {
            // Worked values: Need(120) = 80 + 1440 + round(0.15 × 441 = 66.15) = 1586. The points
            // are 4 at a normal level and 5 at level 5.
            Assert.Equal(92, Progression.Need(1));
            Assert.Equal(80 + 12 * 120 + (int)System.Math.Round(0.15 * 21 * 21), Progression.Need(120));
            Assert.Equal(4, Progression.PointsAt(2));
            Assert.Equal(5, Progression.PointsAt(5));
            Assert.Equal(40, Progression.XpFor(10));
            var r = ProgressionRules.Current;
            // Just inside the safe radius the ring level is 1; just past the edge radius it is
            // CreatureEdgeLevel, capped at 250.
            Assert.Equal(1f, CreatureLevels.RingLevel(new Vector3(r.CreatureSafeRadius - 1f, 0f, 0f)));
            Assert.Equal(Mathf.Min(r.CreatureEdgeLevel, 250), CreatureLevels.RingLevel(new Vector3(0f, 0f, r.CreatureEdgeRadius + 1f)), 3);
        }

        // Training is all rows or none: one row too dear refuses the whole spend; trained ranks take effect.
        [Fact]
        public void AttributeSpendIsAllOrNothing()
        {
            Player p = _b.InWorld();
            int pts = Progression.Points, vit = Progression.Rank("vitality");
            // The endurance row asks for far more points than exist, so the vitality row must not
            // be applied either: both the points and the rank are unchanged.
            Assert.False(Progression.Spend(p, null, new Dictionary<string, int> { { "vitality", 1 }, { "endurance", 1000 } }));
            Assert.Equal((pts, vit), (Progression.Points, Progression.Rank("vitality")));

            // trained ranks show in carry weight and max stamina.
            if (Progression.Points < 2) Console("vo_xp 500");
            _b.App.Frames(3);
            float carry = p.GetMaxCarryWeight(), stam = p.GetMaxStamina();
            Assert.True(Progression.Spend(p, null, new Dictionary<string, int> { { "packhorse", 1 }, { "endurance", 1 } }));
            _b.App.Frames(3);
            // One packhorse rank adds 15 carry weight and one endurance rank adds 5 max stamina,
            // checked to one decimal place.
            Assert.Equal(carry + 15f, p.GetMaxCarryWeight(), 1);
            Assert.Equal(stam + 5f, p.GetMaxStamina(), 1);
        }

        // a restarted character keeps its level; a new one is credited for its skills; an old one is migrated.
        [Fact]
        public void LoadKeepsLevelCreditsNewAndMigratesOld()
        {
            Player p = _b.InWorld();
            // Gaining 300 XP first gives the character progress of its own, which must survive the
            // round trips below.
            Progression.ReceiveXp(300, "Test");
            var profile = Game.instance.GetPlayerProfile();
            // The custom data is copied before it is changed, so the finally block can put back
            // every key exactly.
            var saved = new Dictionary<string, string>(p.m_customData);
            int lvl = Progression.Level; long xp = Progression.Xp;
            int mark = _b.Mark;
            try
            {
                // A character without any progression keys: credited from its skills.
                foreach (var k in p.m_customData.Keys.Where(k => k.StartsWith("vo_")).ToList()) p.m_customData.Remove(k);
                profile.SavePlayerData(p);
                profile.LoadPlayerData(p);
                Assert.True(Progression.Ready(p));
                Assert.Contains(_b.Since(mark), l => l.Contains("Progression: Tester starts at level"));
                Assert.Equal("1", p.m_customData["vo_attronly"]);

                // An old character (no migration markers) moves to the single track and keeps its level;
                // its bought skill levels go back, keeping the progress toward the next level.
                p.m_customData.Clear();
                // The saved keys come back without the two migration markers, vo_single and
                // vo_attronly, so the load treats the character as an old one that needs
                // migrating.
                foreach (var kv in saved) if (kv.Key != "vo_single" && kv.Key != "vo_attronly") p.m_customData[kv.Key] = kv.Value;
                p.m_customData["vo_bought"] = "Cooking=2:2";
                var cooking = Progression.SkillOf(p.GetSkills(), Skills.SkillType.Cooking);
                cooking.m_level = 5f;
                cooking.m_accumulator = 1f;
                // Setting the accumulator to 1 first makes GetLevelPercentage read 1 divided by
                // the next level's requirement; dividing 0.5 by that sets the accumulator to half
                // the requirement, that is, 50% toward level 6.
                cooking.m_accumulator = 0.5f / cooking.GetLevelPercentage();
                profile.SavePlayerData(p);
                profile.LoadPlayerData(p);
                Assert.True(Progression.Ready(p));
                Assert.Contains(_b.Since(mark), l => l.Contains("moved to the single level track"));
                Assert.Contains(_b.Since(mark), l => l.Contains("now spends points on attributes only"));
                Assert.Equal(lvl, Progression.Level);
                cooking = Progression.SkillOf(p.GetSkills(), Skills.SkillType.Cooking);
                // The bought Cooking levels are taken back on migration (5 becomes 3), while
                // progress toward the next level stays at about 50%.
                Assert.Equal(3f, cooking.m_level);
                Assert.InRange(cooking.GetLevelPercentage(), 0.49f, 0.51f);
            }
            finally
            {
                // The Cooking level is reset separately because the skill is not part of the
                // custom data restored below.
                Progression.SkillOf(p.GetSkills(), Skills.SkillType.Cooking).m_level = 0f;
                p.m_customData.Clear();
                foreach (var kv in saved) p.m_customData[kv.Key] = kv.Value;
                profile.SavePlayerData(p);
                profile.LoadPlayerData(p);
            }
            // After the restore, the level and XP must match the values read before the test
            // changed anything.
            Assert.True(Progression.Ready(p));
            Assert.Equal(lvl, Progression.Level);
            Assert.Equal(xp, Progression.Xp);
        }

        // a skill raise sets the gain popup.
        [Fact]
        public void SkillRaiseShowsGainPopup()
        {
            Player p = _b.InWorld();
            float at = Progression.GainAt;
            p.GetSkills().RaiseSkill(Skills.SkillType.Sneak, 0.2f);
            // The timestamp may be unchanged within the same frame, hence >=; the text names the
            // skill that rose.
            Assert.True(Progression.GainAt >= at);
            Assert.StartsWith("Sneak +", Progression.GainText);
        }

        // a spawned creature gets a level and its name; killing it pays XP from the server; the ledger grows.
        [Fact]
        public void CreatureKillPaysXpAndCreatureIsLeveled()
        {
            Player p = _b.InWorld();
            Character boar = Spawn("Boar", new Vector3(6, 0, 0));
            int clv = CreatureLevels.LevelOf(boar);
            // Levels are kept within 1..250, and the hover name shows "· Lv N".
            Assert.InRange(clv, 1, 250);
            Assert.Contains("· Lv " + clv, boar.GetHoverName());
            // With a base health of 10, max health scales by HealthMult. The next line checks that
            // HealthMult equals 1 + 2 × InnateVitals / 100 for that level.
            Assert.Equal(10f * CreatureLevels.HealthMult(clv), boar.GetMaxHealth(), 3);
            // health grows with the realm's vitals, damage with its damage share
            Assert.Equal(10f * (1f + 2f * Realms.InnateVitals(clv) / 100f), boar.GetMaxHealth(), 3);
            float popupAt = Progression.PopupAt;
            Kill(boar, p);
            // The popup timestamp moving shows that the kill XP came back from the server; PopupXp
            // is at least 1.
            Assert.True(Progression.PopupAt > popupAt);
            Assert.True(Progression.PopupXp >= 1);
            // The kill also writes the sector kill ledger under the config folder, in a file named
            // after this world.
            string ledger = Path.Combine(_b.App.Opt.Dir, "BepInEx", "config", "GalbeBex", "Creatures", "Testworld.txt");
            _b.App.Frames(3);
            Assert.True(File.Exists(ledger));
        }

        // the console commands, and a bad argument.
        [Fact]
        public void ConsoleCommands()
        {
            Player p = _b.InWorld();
            int keep = Progression.Level;
            try
            {
                // Every command is checked through its console output. A non-numeric level gives
                // the usage text, and the finally block restores the level the test started with.
                Assert.Contains("Player level set to 10", Console("vo_level 10"));
                long xp = Progression.Xp;
                Console("vo_xp 50");
                Assert.True(Progression.Xp > xp || Progression.Level > 10);
                Assert.Contains("1. ", Console("vo_quest"));
                Assert.Contains("rolled again", Console("vo_quest reroll"));
                Assert.Contains("Quest 2: 5 /", Console("vo_quest add 2 5"));
                Assert.Contains("1. ", Console("vo_quest done 1"));
                Assert.Contains("Usage: vo_level", Console("vo_level ten"));
                Assert.DoesNotContain("Error", Console("vo_respec"));
            }
            finally { Console("vo_level " + keep); }
        }

        // chopping a tree, mining a rock and picking a plant pay gathering XP.
        [Fact]
        public void GatheringAndForagingPayXp()
        {
            Player p = _b.InWorld();
            foreach (var (prefab, what) in new[] { ("Beech1", "Woodcutting"), ("Rock_3", "Mining") })
            {
                // The same hit, with both chop and pickaxe damage, works on the tree and on the
                // rock. Each object is placed 4 units along x and z from the player.
                var go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), p.transform.position + new Vector3(4, 0, 4), Quaternion.identity);
                _b.App.Wait(1f);   // popups within 0.65 s merge under the first reason
                float at = Progression.PopupAt;
                var hit = new HitData { m_point = go.transform.position };
                hit.m_damage.m_chop = 40f; hit.m_damage.m_pickaxe = 40f;
                hit.SetAttacker(p);
                go.GetComponent<IDestructible>().Damage(hit);
                Assert.True(Progression.PopupAt > at, what);
                // The popup reason names the gathering skill, which is why earlier popups must not
                // be merged into this one.
                Assert.Equal(what, Progression.PopupReason);
                ZNetScene.instance.Destroy(go);
            }
            var bush = Object.Instantiate(ZNetScene.instance.GetPrefab("RaspberryBush"), p.transform.position + new Vector3(2, 0, 0), Quaternion.identity);
            _b.App.Wait(1f);
            float t = Progression.PopupAt;
            // Picking the bush pays Foraging. Berries it dropped within 1 m are removed, together
            // with the bush, so the world stays as it was.
            Assert.True(bush.GetComponent<Pickable>().Interact(p, false, false));
            Assert.True(Progression.PopupAt > t);
            Assert.Equal("Foraging", Progression.PopupReason);
            foreach (ItemDrop berry in ItemDrop.s_instances.Where(d => Vector3.Distance(d.transform.position, bush.transform.position) < 1f).ToList()) berry.Destroy();
            ZNetScene.instance.Destroy(bush);
        }

        // K opens the Character screen; an attribute rank is trained and shows in max health; respec takes two clicks and coins.
        [Fact]
        public void CharacterScreenTrainsAttributeAndRespecs()
        {
            Player p = _b.InWorld();
            // vo_xp guarantees at least 2 points are available before spending.
            if (Progression.Points < 2) Console("vo_xp 2000");
            int pts = Progression.Points;
            _b.App.Line(":key press K");
            try
            {
                _b.App.Frames(2);
                _b.App.Line(":click Attributes");
                _b.App.Frames(2);
                float hp = p.GetMaxHealth();
                // Spending needs two clicks: "Spend 1 point" stages the rank and "Confirm
                // training" applies it. One vitality rank adds 5 max health after a few frames.
                _b.App.Line(":click Spend 1 point");
                _b.App.Line(":click Confirm training");
                Assert.Equal(1, Progression.Rank("vitality"));
                Assert.Equal(pts - 1, Progression.Points);
                _b.App.Frames(5);
                Assert.Equal(hp + 5f, p.GetMaxHealth(), 1);
                // 600 coins are added so that the respec price can be paid.
                p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Coins"), 600);
                int coins = p.GetInventory().CountItems("$item_coins");
                // The first Respec click only arms the reset (the rank is still 1); "Click again
                // to reset" clears the rank, refunds the point and takes RespecCoins.
                _b.App.Line(":click Respec");
                Assert.Equal(1, Progression.Rank("vitality"));
                _b.App.Line(":click Click again to reset");
                Assert.Equal(0, Progression.Rank("vitality"));
                Assert.Equal(pts, Progression.Points);
                Assert.Equal(coins - ProgressionRules.Current.RespecCoins, p.GetInventory().CountItems("$item_coins"));
                // This removes what is left of the 600 added coins, so the player's coin count
                // returns to its earlier value.
                p.GetInventory().RemoveItem("$item_coins", 600 - ProgressionRules.Current.RespecCoins);
            }
            finally { _b.App.Line(":key press Escape"); }
        }

        // today's three quests progress from their real sources (skill use, pickups, kills) and pay on completion.
        [Fact]
        public void DailyQuestsProgressAndComplete()
        {
            Player p = _b.InWorld();
            // A reroll gives three fresh quests, so the counts start from zero.
            Console("vo_quest reroll");
            var today = Quests.Today;
            Assert.Equal(3, today.Count);
            int mark = _b.Mark;
            int coins = p.GetInventory().CountItems("$item_coins");
            for (int i = 0; i < 3; i++)
            {
                var q = today[i];
                // Kind 0 quests progress by raising their skill by Count. Kind 1 quests progress
                // by picking up a stack of Count of the target item, which is then removed from
                // the inventory again.
                if (q.Kind == 0) p.GetSkills().RaiseSkill(q.Skill, q.Count);
                else if (q.Kind == 1)
                {
                    var go = Object.Instantiate(ZNetScene.instance.GetPrefab(q.Target), p.transform.position, Quaternion.identity);
                    var item = go.GetComponent<ItemDrop>().m_itemData;
                    item.m_stack = q.Count;
                    Assert.True(p.Pickup(go, false, false));
                    p.GetInventory().RemoveItem(item.m_shared.m_name, q.Count);
                }
                else
                {
                    // Kill quests are first advanced to Count − 1 through the console (quest
                    // numbers there start at 1), so a single spawned kill completes them.
                    Console("vo_quest add " + (i + 1) + " " + (q.Count - 1));
                    Kill(Spawn(q.Target, new Vector3(5, 0, 5)), p);
                }
                _b.App.Frames(2);
                Assert.True(q.Done, q.Title);
            }
            // Each quest logs one completion line, and finishing all three logs an extra line; the
            // quest rewards include coins.
            Assert.Equal(3, _b.Since(mark).Count(l => l.Contains("Quests: completed")));
            Assert.Contains(_b.Since(mark), l => l.Contains("all of today's quests"));
            Assert.True(p.GetInventory().CountItems("$item_coins") > coins);
            // Coins earned from the rewards are removed, which brings the count back to its
            // earlier value.
            p.GetInventory().RemoveItem("$item_coins", p.GetInventory().CountItems("$item_coins") - coins);
        }

        // a kill earns killing-intent points; the player's ZDO carries vo_ki and vo_lv.
        [Fact]
        public void KillingIntentFromKillsIsPublished()
        {
            Player p = _b.InWorld();
            double pts = KillingIntent.Points;
            Kill(Spawn("Neck", new Vector3(-6, 0, 0)), p);
            // The 3.5 s wait gives the kill time to be counted and the values time to be published
            // to the ZDO.
            _b.App.Wait(3.5f);
            Assert.True(KillingIntent.Points > pts);
            ZDO z = p.GetComponent<ZNetView>().GetZDO();
            Assert.Equal(Progression.Level, z.GetInt("vo_lv", 0));
            Assert.Equal(KillingIntent.Level, z.GetInt("vo_ki", -1));
            // The custom data stores the points formatted with at most two decimals in invariant
            // culture, matching ToString("0.##").
            Assert.Equal(KillingIntent.Points.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture), p.m_customData["vo_ki"]);
        }

        // skills stop at the cap of 100; an origin head start raises a skill without XP or points.
        [Fact]
        public void SkillCapAndOriginHeadStart()
        {
            Player p = _b.InWorld();
            var skills = p.GetSkills();
            var swim = Progression.SkillOf(skills, Skills.SkillType.Swim);
            float keep = swim.m_level;
            // Starting at 100, even a huge raise must leave the skill at the cap.
            swim.m_level = 100f;
            skills.RaiseSkill(Skills.SkillType.Swim, 1000f);
            Assert.Equal(100f, skills.GetSkillLevel(Skills.SkillType.Swim));
            swim.m_level = keep;

            var ride = Progression.SkillOf(skills, Skills.SkillType.Ride);
            int from = (int)ride.m_level;
            int pts = Progression.Points; long xp = Progression.Xp; int lvl = Progression.Level;
            // ApplyOrigin raises Ride by 15 levels directly: points, XP and level stay the same,
            // but vo_skmax records the new level.
            Progression.ApplyOrigin(p, Skills.SkillType.Ride, from + 15);
            Assert.Equal(from + 15, (int)skills.GetSkillLevel(Skills.SkillType.Ride));
            Assert.Equal((pts, xp, lvl), (Progression.Points, Progression.Xp, Progression.Level));
            Assert.Contains("Ride=" + (from + 15), p.m_customData["vo_skmax"]);
        }

        // a creature far out rolls its ring level; its damage and loot scale with the level; it evolves when it kills.
        [Fact]
        public void CreatureLevelScalesDamageLootAndEvolves()
        {
            Player p = _b.InWorld();
            var at = new Vector3(5000f, 0f, 0f);
            // At x = 5000 the ring level must fall strictly between 10 and 250.
            float ring = CreatureLevels.RingLevel(at);
            Assert.True(ring > 10f && ring < 250f);
            var boar = Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), at, Quaternion.identity).GetComponent<Character>();
            var dummy = Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), at + new Vector3(2, 0, 0), Quaternion.identity).GetComponent<Character>();
            _b.App.Frames(2);
            int l = CreatureLevels.LevelOf(boar);
            // A rolled level may fall short of the ring level, but by no more than 10%; for
            // example, a ring level of 40 allows 36.
            Assert.True(l >= Mathf.FloorToInt(ring * 0.9f), l + " < ring " + ring);

            // One point of raw damage from the leveled boar reaches the dummy as exactly
            // DamageMult(l). This equals 1 + InnateDamagePct(l) / 100.
            float hp = dummy.GetHealth();
            var hit = new HitData { m_point = at };
            hit.m_damage.m_damage = 1f;
            hit.SetAttacker(boar);
            dummy.Damage(hit);
            Assert.Equal(CreatureLevels.DamageMult(l), hp - dummy.GetHealth(), 3);
            Assert.Equal(1f + Realms.InnateDamagePct(l) / 100f, hp - dummy.GetHealth(), 3);

            // Meat in the generated drop list must be at least LootMult for this level and kind,
            // rounded.
            var drops = boar.GetComponent<CharacterDrop>().GenerateDropList();
            int meat = drops.Where(d => d.Key.name == "RawMeat").Sum(d => d.Value);
            Assert.True(meat >= Mathf.RoundToInt(CreatureLevels.LootMult(l, CreatureLevels.KindOf(boar))), "meat " + meat);

            int mark = _b.Mark;
            int dl = CreatureLevels.LevelOf(dummy);
            // The boar kills the dummy, which must log an evolve line and raise the boar's level
            // above l.
            Kill(dummy, boar);
            Assert.Contains(_b.Since(mark), x => x.Contains("Creatures: ") && x.Contains(" evolved +"));
            Assert.True(CreatureLevels.LevelOf(boar) > l);
            ZNetScene.instance.Destroy(boar.gameObject);
            _b.App.Frames(1);
        }

        /// <summary>
        /// Sends a VO_P_Kill routed RPC as if the server had seen a kill. The payload holds a name,
        /// the prefab, an int, max health, the boss flag, the player's position, and then a count
        /// followed by (player id, damage) pairs. The wait first keeps this popup from merging with
        /// earlier ones. The helper returns the XP shown in the popup.
        /// </summary>
        int ServerKill(float maxHealth, bool boss, string prefab, params (long pid, float dmg)[] damage)
        {
            _b.App.Wait(1f);   // popups within 0.65 s merge
            var pkg = new ZPackage();
            pkg.Write("Test beast"); pkg.Write(prefab); pkg.Write(1); pkg.Write(maxHealth); pkg.Write(boss);
            pkg.Write(Player.m_localPlayer.transform.position);
            pkg.Write(damage.Length);
            foreach (var d in damage) { pkg.Write(d.pid); pkg.Write(d.dmg); }
            float at = Progression.PopupAt;
            ZRoutedRpc.instance.InvokeRoutedRPC("VO_P_Kill", pkg);
            _b.App.Frames(2);
            Assert.True(Progression.PopupAt > at);
            return Progression.PopupXp;
        }

        // the server splits kill XP by damage share; a group shares its part with a capped bonus; a boss pays +5 points once.
        [Fact]
        public void KillXpSplitsByDamageShareAndGroupBonus()
        {
            Player p = _b.InWorld();
            // The second id is not a real player; it only takes part of the damage share.
            long me = p.GetPlayerID(), other = me + 7;
            var r = ProgressionRules.Current;
            // The multiplier is wisdom as a percentage, plus the rested bonus only while SE_Rested
            // is active.
            float mult = 1f + Attributes.Value("wisdom") / 100f
                + (p.GetSEMan().GetStatusEffects().Any(se => se is SE_Rested) ? r.RestedXpBonus : 0f);
            float total = 400f * r.KillXpPerHealth * r.XpMultiplier;
            // Expect mirrors the payout rounding: raw XP is rounded and raised to at least 1, then
            // multiplied and rounded again, with a floor of 1.
            int Expect(float xp) => Mathf.Max(1, Mathf.RoundToInt(Mathf.Max(1, Mathf.RoundToInt(xp)) * mult));

            // Solo, the player dealt 30 of 100 damage, so the share is 0.3 of 400 ×
            // KillXpPerHealth × XpMultiplier.
            Assert.Equal(Expect(total * 0.3f), ServerKill(400f, false, "TestBeast", (me, 30f), (other, 70f)));

            // Putting both ids into the same party in the social server's private _partyOf map
            // makes them a group of two.
            var partyOf = (Dictionary<long, int>)typeof(GalbeBex.Social.SocialServer).GetField("_partyOf", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(GalbeBex.Social.SocialServer.Instance);
            partyOf[me] = partyOf[other] = 99999;
            try
            {
                // In a group, the full kill XP times 1 + min(MaxGroupBonus, GroupBonusPerMember)
                // is split evenly between the 2 members, whatever their damage shares; the reason
                // ends "shared ×2".
                Assert.Equal(Expect(total * (1f + Mathf.Min(r.MaxGroupBonus, r.GroupBonusPerMember)) / 2f), ServerKill(400f, false, "TestBeast", (me, 30f), (other, 70f)));
                Assert.EndsWith("shared ×2", Progression.PopupReason);
            }
            finally { partyOf.Remove(me); partyOf.Remove(other); }

            // A two-star creature (level 3) killed in the world pays the star bonus twice.
            Character boar = Spawn("Boar", new Vector3(0f, 0f, 40f));
            // Level 3 means two stars, so the XP is multiplied by 1 + 2 × StarXpBonus.
            boar.SetLevel(3);
            float health = boar.GetMaxHealth();
            _b.App.Wait(1f);
            Kill(boar, p);
            Assert.Equal(Expect(health * r.KillXpPerHealth * r.XpMultiplier * (1f + 2f * r.StarXpBonus)), Progression.PopupXp);

            int bonus = Progression.BonusPoints;
            // The same boss prefab killed twice adds the 5 bonus points only once.
            ServerKill(100f, true, "TestBoss" + me, (me, 1f));
            ServerKill(100f, true, "TestBoss" + me, (me, 1f));
            Assert.Equal(bonus + 5, Progression.BonusPoints);
        }

        // a kill between two guilds at war pays the killer war XP (once per victim per 5 minutes) and the guild war XP.
        [Fact]
        public void WarKillBetweenGuildsAtWarPaysXp()
        {
            Player p = _b.InWorld();
            var gs = GalbeBex.Guilds.GuildServer.Instance;
            var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            // F reads one of the guild server's private fields by name, cast to the given type.
            T F<T>(string name) => (T)typeof(GalbeBex.Guilds.GuildServer).GetField(name, flags).GetValue(gs);
            var guilds = F<Dictionary<int, GalbeBex.Guilds.Guild>>("_guilds");
            var guildOf = F<Dictionary<long, int>>("_guildOf");
            var diplo = F<Dictionary<long, GalbeBex.Guilds.Diplomacy>>("_diplo");
            long me = p.GetPlayerID(), rival = me + 11;
            var a = new GalbeBex.Guilds.Guild { Id = 91001, Name = "Alpha", Tag = "ALP" };
            var z = new GalbeBex.Guilds.Guild { Id = 91002, Name = "Zeta", Tag = "ZET" };
            guilds[a.Id] = a; guilds[z.Id] = z; guildOf[me] = a.Id; guildOf[rival] = z.Id;
            // A war relation between the two guilds is put into the private diplomacy map under
            // Diplomacy.Key of the two ids; the finally block removes all of it.
            long key = GalbeBex.Guilds.Diplomacy.Key(a.Id, z.Id);
            diplo[key] = new GalbeBex.Guilds.Diplomacy { A = a.Id, B = z.Id, State = GalbeBex.Guilds.Relation.War };
            int mark = _b.Mark;
            try
            {
                // The same victim is reported twice, a second apart; only the first kill pays war
                // XP and logs, and the guild's WarKills count goes to 1.
                for (int i = 0; i < 2; i++)
                {
                    _b.App.Wait(1f);
                    var pkg = new ZPackage();
                    pkg.Write(me); pkg.Write(rival); pkg.Write("Rival"); pkg.Write(10); pkg.Write(p.transform.position);
                    ZRoutedRpc.instance.InvokeRoutedRPC("VO_P_War", pkg);
                    _b.App.Frames(2);
                }
                Assert.Single(_b.Since(mark), l => l.Contains("Progression: war kill " + me));
                Assert.Equal("War kill · Rival", Progression.PopupReason);
                Assert.Equal(1L, a.AchCounts["WarKills"]);
            }
            finally { guilds.Remove(a.Id); guilds.Remove(z.Id); guildOf.Remove(me); guildOf.Remove(rival); diplo.Remove(key); }
        }

        // a client host gets the server's progression rules (a changed respec price shows on its Character screen).
        [Fact]
        public void RulesReachAClientHost()
        {
            _b.InWorld();
            // Binding the same section and key returns the plugin's existing RespecCoins entry, so
            // setting its Value changes the live rule.
            var respec = _b.App.Plugins.Single(x => x is Plugin).Config.Bind("Progression - Balance", "RespecCoins", 500, "");
            int keep = respec.Value;
            string dir = null;
            var client = new List<string>();
            try
            {
                respec.Value = keep + 277;
                // The client waits 20 s, opens the Character screen and dumps it. Its output list
                // is filled from another thread, which is why it is read under lock.
                using (var proc = _b.StartClient("Pupil", ":wait 20\n:key press K\n:wait 1\n:screen\n:quit\n", client, out dir))
                {
                    _b.RunUntil(() => proc.HasExited, 60);
                    // A client still running after 60 s is killed. The finally block restores the
                    // price and deletes the client's folder.
                    if (!proc.HasExited) proc.Kill(true);
                }
            }
            finally { respec.Value = keep; try { Directory.Delete(dir, true); } catch (IOException) { } }
            lock (client) Assert.Contains(client, l => l.Contains("Respec · " + (keep + 277) + " coins"));
        }

        // Runs a second host (CHARACTER, SCRIPT) while this host keeps its frames going; EACH runs every frame.
        List<string> WithClient(string character, string script, System.Action<string[]> each)
        {
            var client = new List<string>();
            string dir = null;
            try
            {
                using (var proc = _b.StartClient(character, script, client, out dir))
                {
                    // The loop runs this host one frame at a time with a 15 ms sleep for up to 60
                    // s. Each pass hands each a snapshot of the client's output so far, copied
                    // under lock.
                    var clock = System.Diagnostics.Stopwatch.StartNew();
                    try { while (!proc.HasExited && clock.Elapsed.TotalSeconds < 60) { _b.App.Frames(1); System.Threading.Thread.Sleep(15); string[] got; lock (client) got = client.ToArray(); each(got); } }
                    finally { if (!proc.HasExited) proc.Kill(true); }
                }
            }
            finally { _b.App.Frames(30); try { Directory.Delete(dir, true); } catch (IOException) { } }
            lock (client) return new List<string>(client);
        }

        // a party member on a second host hits the same creature; the server shares the kill XP and both hosts get "VO_P_Xp".
        [Fact]
        public void PartyKillWithASecondHostPaysBoth()
        {
            Player p = _b.InWorld();
            Character troll = null;
            float hp = 0f, at = Progression.PopupAt;
            bool killed = false;
            string script = ":wait 2\n:key press P\n:click Players\n:wait 1\n:click " + p.GetPlayerName() + "\n:wait 1\n:click Invite\n:wait 1\n:key press Escape\n"
                + ":wait 3\n:hit Troll\n:wait 1.5\n:screen\n:quit\n";
            List<string> client;
            try
            {
                client = WithClient("Partner", script, said =>
                {
                    Player mate = Player.GetAllPlayers().FirstOrDefault(x => x.GetPlayerName() == "Partner");
                    // The troll is spawned once, as soon as the partner's player exists. The
                    // offset is relative to the host player, along the direction from partner to
                    // host, so the troll ends up 50 m beyond the host on the far side. If both
                    // players stand at the same spot, the forward direction is used instead.
                    if (troll == null && mate != null)
                    {
                        // 50 m away from both players: beyond the troll's sight, so it stays where it is.
                        Vector3 away = (p.transform.position - mate.transform.position).normalized;
                        troll = Spawn("Troll", (away.sqrMagnitude > 0.5f ? away : Vector3.forward) * 50f);
                        hp = troll.GetHealth();
                    }
                    var invite = SocialClient.Invites.FirstOrDefault(i => i.FromName == "Partner");
                    // The partner's invite is removed from the list and accepted, which puts both
                    // hosts in one party.
                    if (invite != null) { SocialClient.Invites.Remove(invite); SocialClient.Send(SOp.AcceptInvite, w => w.Write(invite.PartyId)); }
                    // Once the client has logged its hit and the troll has lost health, this host
                    // kills the troll, so both players have dealt damage. The flag keeps the kill
                    // from being repeated.
                    if (!killed && troll != null && said.Any(l => l.StartsWith("[host] hit: Troll")) && troll.GetHealth() < hp) { killed = true; _b.App.Line(":kill Troll"); }
                });
            }
            finally { SocialClient.Send(SOp.Leave); _b.App.Wait(1.2f); if (troll != null && !troll.IsDead()) ZNetScene.instance.Destroy(troll.gameObject); }
            Assert.True(killed, string.Join("\n", client));
            Assert.True(Progression.PopupAt > at);
            Assert.EndsWith("Troll · shared ×2", Progression.PopupReason);
            // The client's output must show the same shared XP popup.
            Assert.Contains(client, l => l.Contains(" XP · Troll · shared ×2"));
        }

        // a war kill, the victim's side: a player of a guild at war, killed on its own host, reports the kill with its level;
        // the killer gets the war XP, the victim gets none and keeps its level and XP through death and respawn.
        [Fact]
        public void WarKillVictimReportsItAndKeepsItsProgress()
        {
            Player p = _b.InWorld();
            if (GuildClient.Mine == null)
            {
                // When the player has no guild yet, coins up to CreateCost are added in stacks of
                // at most 500, a guild is created, and the test waits up to 120 frames for it to
                // appear.
                for (long left = GuildClient.Rules.CreateCost; left > 0; left -= 500) p.GetInventory().AddItem("Coins", (int)System.Math.Min(500, left), 1, 0, 0L, "");
                GuildClient.Create("Wolf Watch", "WW", 0x3366CC, GuildClient.Rules.EmblemList.First());
                for (int i = 0; i < 120 && GuildClient.Mine == null; i++) _b.App.Frames(1);
            }
            bool pvp = p.IsPVPEnabled(), war = false, killed = false;
            long foePid = 0;
            int tries = 0;
            // The kill also counts on the social board (the victim reports it there): put my counters back afterwards.
            var profile = ((Dictionary<long, Profile>)typeof(SocialServer).GetField("_profiles", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .GetValue(SocialServer.Instance))[p.GetPlayerID()];
            // The social profile's counters and earned entries are copied, so the finally block
            // can put them back after the victim reports the kill.
            var counters = new Dictionary<string, long>(profile.Counters);
            var earned = new Dictionary<string, int>(profile.Earned);
            int mark = _b.Mark;
            // The client raises Swords so its level rises above 1, founds its own guild with the
            // tag ZB, waits 16 s, and then dumps its Character screen again after the death.
            string script = ":wait 3\n:skill Swords 300\n:skill Swords 300\n:skill Swords 300\n:skill Swords 300\n:skill Swords 300\n:key press K\n:wait 0.5\n:screen\n:key press Escape\n:give Coins " + GuildClient.Rules.CreateCost
                + "\n:key press F9\n:wait 1\n:mouse click 320 368\n:type Zeta Band\n:mouse click 100 458\n:type ZB\n:click Found guild\n:wait 2\n:key press Escape\n"
                + ":wait 16\n:key press K\n:wait 0.5\n:screen\n:quit\n";
            List<string> client;
            try
            {
                client = WithClient("Foe", script, said =>
                {
                    Player foe = Player.GetAllPlayers().FirstOrDefault(x => x.GetPlayerName() == "Foe");
                    GuildSummary theirs = foe != null ? GuildClient.GuildOfPlayer(foe.GetPlayerID()) : null;
                    // War is declared once, as soon as the foe's guild is known on this host.
                    if (theirs != null && !war)
                    {
                        war = true;
                        GuildClient.Send(Op.Diplomacy, w => { w.Write(theirs.Id); w.Write((int)DiploAction.DeclareWar); });
                    }
                    killed = killed || said.Contains("[center] You died");
                    // The kill is attempted only during the client's 16 s wait and only while both
                    // players have PvP on. It is retried on the 1st, 61st and later callbacks,
                    // every 60, until the death message appears.
                    if (war && !killed && foe != null && foe.IsPVPEnabled() && p.IsPVPEnabled() && said.Contains("> :wait 16") && tries++ % 60 == 0) { foePid = foe.GetPlayerID(); _b.App.Line(":kill Foe"); }
                });
            }
            finally
            {
                // The foe's guild is disbanded and the test waits for it to leave the summaries;
                // PvP and the social counters are restored.
                _b.App.Line("/guildadmin disband ZB");
                for (int i = 0; i < 120 && GuildClient.Summaries.Values.Any(x => x.Tag == "ZB"); i++) _b.App.Frames(1);
                p.SetPVP(pvp);
                profile.Counters.Clear(); foreach (var kv in counters) profile.Counters[kv.Key] = kv.Value;
                profile.Earned.Clear(); foreach (var kv in earned) profile.Earned[kv.Key] = kv.Value;
            }
            Assert.True(killed, string.Join("\n", client));
            Assert.Contains(_b.Since(mark), l => l.Contains("Progression: war kill " + p.GetPlayerID() + " → " + foePid));
            Assert.Equal("War kill · Foe", Progression.PopupReason);
            // The Character screen's XP line reads the same before the death and after the respawn.
            var xpLines = client.Where((l, i) => i > 0 && client[i - 1].StartsWith("[screen] label \"XP\" @")).Select(l => l.Split('"')[1]).ToList();
            Assert.Equal(2, xpLines.Count);
            Assert.Equal(xpLines[0], xpLines[1]);
            // The victim's level (its XP line's need) sets the killer's XP.
            int need = int.Parse(xpLines[0].Split('/')[1].Replace(",", ""));
            int lv = Enumerable.Range(1, 250).First(l => Progression.Need(l) == need);
            var r = ProgressionRules.Current;
            float mult = 1f + Attributes.Value("wisdom") / 100f + (p.GetSEMan().GetStatusEffects().Any(se => se is SE_Rested) ? r.RestedXpBonus : 0f);
            // War XP is WarKillXp × (1 + 0.05 × level, clamped to 1..200) × XpMultiplier, then
            // rounded as in Expect. For example, a level-20 victim doubles WarKillXp.
            Assert.Equal(Mathf.Max(1, Mathf.RoundToInt(Mathf.Max(1, Mathf.RoundToInt(r.WarKillXp * (1f + 0.05f * Mathf.Clamp(lv, 1, 200)) * r.XpMultiplier)) * mult)), Progression.PopupXp);
            Assert.True(lv > 1);
            Assert.Contains(client, l => l == "[center] You died");
            // The victim's own output must not contain any war-kill XP popup.
            Assert.DoesNotContain(client, l => l.Contains("XP · War kill"));
        }

        // trained attributes act through the game's own calls: speed, regen, stamina cost, outgoing damage and lifesteal, incoming damage.
        [Fact]
        public void AttributesActThroughTheGamesCalls()
        {
            Player p = _b.InWorld();
            // Level 150 gives enough points for every rank spent below.
            Console("vo_level 150");
            Character troll = Spawn("Troll", new Vector3(0, 0, 60));   // beyond its sight: it stays put
            try
            {
                // Regen, EitrRegen and Cost read the game's own modifier calls. Cost first tops up
                // stamina, so using 10 stamina measures what was actually charged.
                float Regen(bool stamina) { float f = 1f; if (stamina) p.GetSEMan().ModifyStaminaRegen(ref f); else p.GetSEMan().ModifyHealthRegen(ref f); return f; }
                float EitrRegen() { float f = 1f; p.GetSEMan().ModifyEitrRegen(ref f); return f; }
                float Cost() { p.AddStamina(999f); float s = p.GetStamina(); p.UseStamina(10f); return s - p.GetStamina(); }
                float healed = 0f;
                // Dealt resets the troll to full health and sets the player 20 below max before
                // the hit, so both the damage and any lifesteal heal can be measured. healed
                // records the heal as a side result.
                float Dealt(Skills.SkillType skill = Skills.SkillType.None)
                {
                    troll.SetHealth(troll.GetMaxHealth());
                    float h = troll.GetHealth();
                    p.SetHealth(p.GetMaxHealth() - 20f);
                    var hit = new HitData { m_point = troll.transform.position };
                    hit.m_damage.m_damage = 100f;
                    hit.m_skill = skill;
                    hit.SetAttacker(p);
                    troll.Damage(hit);
                    healed = p.GetHealth() - (p.GetMaxHealth() - 20f);
                    return h - troll.GetHealth();
                }
                // Taken restores the player's health, has the troll deal 10 slash, and returns
                // what the player lost.
                float Taken()
                {
                    p.SetHealth(p.GetMaxHealth());
                    var hit = new HitData { m_point = p.transform.position };
                    hit.m_damage.m_slash = 10f;
                    hit.SetAttacker(troll);
                    p.Damage(hit);
                    return p.GetMaxHealth() - p.GetHealth();
                }
                // The eitr food gives the pool Arcana raises and Focus refills; a magic hit takes Sorcery instead of Might and Brawn.
                p.EatFood(ObjectDB.instance.GetItemPrefab("MushroomMagecap").GetComponent<ItemDrop>().m_itemData);
                // Measure order: jog speed, run speed, health regen, stamina regen, stamina cost,
                // magic damage dealt, damage taken, max eitr, eitr regen, physical damage dealt.
                float[] Measure() => new[] { p.GetJogSpeedFactor(), p.GetRunSpeedFactor(), Regen(false), Regen(true), Cost(), Dealt(Skills.SkillType.ElementalMagic), Taken(), p.GetMaxEitr(), EitrRegen(), Dealt() };
                float Bonus() => Realms.InnateDamagePct(Progression.Level) + Attributes.Value("might") + Attributes.Value("brawn") + Attributes.Value("hunter");
                float Magic() => Realms.InnateDamagePct(Progression.Level) + Attributes.Value("sorcery") + Attributes.Value("hunter");
                float[] before = Measure();
                float bonusBefore = Bonus(), magicBefore = Magic();
                Assert.True(Progression.Spend(p, null, new Dictionary<string, int> { { "swiftness", 5 }, { "recovery", 4 }, { "wind", 4 }, { "flow", 20 },
                    { "might", 10 }, { "brawn", 10 }, { "hunter", 10 }, { "lifesteal", 20 }, { "toughness", 10 }, { "bulwark", 20 },
                    { "arcana", 4 }, { "focus", 4 }, { "sorcery", 10 } }));
                _b.App.Frames(2);
                float[] after = Measure();
                float V(string id) => 1f + Attributes.Value(id) / 100f;
                Assert.Equal(before[0] * V("swiftness"), after[0], 3);
                Assert.Equal(before[1] * V("swiftness"), after[1], 3);
                Assert.Equal(before[2] * V("recovery"), after[2], 3);
                Assert.Equal(before[3] * V("wind"), after[3], 3);
                // Flow lowers stamina cost by its percentage; for example, a Flow value of 20
                // multiplies the cost by 0.8. Toughness and Bulwark cut incoming damage the same
                // way, one after the other.
                Assert.Equal(before[4] * (2f - V("flow")), after[4], 3);
                // Damage ratios compare the bonus sums after and before the spend: magic hits use
                // Sorcery plus Hunter, and physical hits use Might, Brawn and Hunter, both on top
                // of the level's innate damage.
                Assert.Equal(before[5] * (1f + Magic() / 100f) / (1f + magicBefore / 100f), after[5], 2);
                Assert.Equal(before[9] * (1f + Bonus() / 100f) / (1f + bonusBefore / 100f), after[9], 2);
                // Lifesteal heals its percentage of the physical damage just dealt, checked to two
                // decimals.
                Assert.Equal(after[9] * Attributes.Value("lifesteal") / 100f, healed, 2);
                Assert.Equal(before[6] * (2f - V("toughness")) * (2f - V("bulwark")), after[6], 2);
                // Arcana adds its value to max eitr, give or take half a point.
                Assert.InRange(after[7] - before[7] - Attributes.Value("arcana"), -0.5f, 0.5f);
                Assert.Equal(before[8] * V("focus"), after[8], 3);
            }
            finally { ZNetScene.instance.Destroy(troll.gameObject); p.SetHealth(p.GetMaxHealth()); }
        }

        // Runs the host program as a listen host of world W with CHARACTER in DIR and SCRIPT's lines; returns its output.
        static List<string> RunServerHost(string dir, string character, string script)
        {
            // Each run writes its script under a unique name inside DIR, so two runs can share the
            // data folder.
            string file = Path.Combine(dir, "script-" + System.Guid.NewGuid().ToString("N") + ".txt");
            Directory.CreateDirectory(dir);
            File.WriteAllText(file, script);
            return Booted.RunHost(dir, 60000, "--server", "--world", "W", "--character", character, "--port", Booted.FreePort().ToString(), "--fast", "--script", file);
        }

        // a host restarted with the same data folder and character finds the character at the level and XP it left with.
        [Fact]
        public void RestartedCharacterKeepsItsLevel()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ravenview-keeper-" + System.Guid.NewGuid().ToString("N"));
            const string screen = ":key press K\n:wait 0.5\n:screen\n:quit\n";
            try
            {
                // The first run sets level 37 and adds XP; the second run only dumps the screen on
                // the same folder and character.
                List<string> first = RunServerHost(dir, "Keeper", "/devcommands\n/vo_level 37\n/vo_xp 50\n" + screen);
                List<string> second = RunServerHost(dir, "Keeper", screen);
                Assert.Contains(first, l => l.Contains("Player level set to 37"));
                // The label ending " XP to level 38" captured in the first run must be drawn
                // unchanged in the second run, and the second run must not credit the character
                // anew.
                string toGo = first.Single(l => l.Contains(" XP to level 38\"")).Split('"')[1];
                Assert.DoesNotContain(second, l => l.Contains("Progression: Keeper starts at level"));
                Assert.Contains(second, l => l.StartsWith("[screen] label \"" + toGo + "\""));
            }
            finally { try { Directory.Delete(dir, true); } catch (IOException) { } }
        }

        // the server saves the sector kill ledger to <config>/GalbeBex/Creatures/<world>.txt and a restarted host loads it back.
        [Fact]
        public void CreatureLedgerIsSavedAndLoadedBack()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ravenview-ledger-" + System.Guid.NewGuid().ToString("N"));
            string ledger = Path.Combine(dir, "BepInEx", "config", "GalbeBex", "Creatures", "W.txt");
            const string kill = ":spawn Boar 3\n:kill Boar\n:wait 1\n:quit\n";
            try
            {
                RunServerHost(dir, "Hunter", kill);
                string[] first = File.ReadAllLines(ledger);
                // The first run leaves one ledger line ending "=1"; the second run's kill turns
                // that same line into "=2".
                Assert.Single(first);
                Assert.EndsWith("=1", first[0]);
                RunServerHost(dir, "Hunter", kill);
                Assert.Equal(new[] { first[0].Replace("=1", "=2") }, File.ReadAllLines(ledger));
            }
            finally { try { Directory.Delete(dir, true); } catch (IOException) { } }
        }

        // the Character screen's Weapon Mastery tab appears only with combat abilities on, and draws the mastery trees.
        [Fact]
        public void WeaponMasteryTabFollowsAbilitiesSwitch()
        {
            _b.InWorld();
            var ab = _b.App.Plugins.Single(x => x is Plugin).Config.Bind("Combat - Abilities", "AbilitiesEnabled", false, "");
            bool keep = ab.Value;
            // This local Drawn needs an exact text match, unlike the substring helper in ModTests.
            bool Drawn(string text) => UnityEngine.EngineHost.LastRepaint.Any(d => d.Text == text);
            try
            {
                foreach (bool on in new[] { false, true })
                {
                    ab.Value = on;
                    _b.App.Wait(1.5f);   // combat rules re-read the config at most once a second
                    _b.App.Line(":key press K"); _b.App.Frames(2);
                    // The "Mastery" tab is drawn exactly when abilities are on; once opened, it
                    // shows a rank line of the trees.
                    Assert.Equal(on, Drawn("Mastery"));
                    if (on) { _b.App.Line(":click Mastery"); _b.App.Frames(2); Assert.True(Drawn("+4% damage per rank")); }
                    _b.App.Line(":key press Escape"); _b.App.Frames(2);
                }
            }
            finally { ab.Value = keep; }
        }
    }
}
