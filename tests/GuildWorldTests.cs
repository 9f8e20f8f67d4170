/*
 * Drives a booted game host through xUnit facts that exercise guild features in the live world:
 * banner placement and removal, territory messages and the barrier, upgrade purchases and their
 * effects, alliances, chat tags and the HUD badge, war and banner claims, ward binding, the
 * monster ward and banner respawn. The helpers first check the current state and then build what a
 * fact needs. InGuild founds a guild only when the player has none, Banner places one only when
 * the guild lacks it, and BuyFirstLevel funds and buys level 1 only when the upgrade is still at
 * 0. As a result, the facts work whatever an earlier fact left behind. Client launches a second
 * host as a network client and pumps this host's frames until that process exits, running
 * callbacks along the way. Log checks call _b.Mark first and _b.Since(mark) afterwards, so they
 * see only the lines written in between.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using GalbeBex.Guilds;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace GalbeBex.Tests
{
    /// <summary>
    /// xUnit runs every class in the "host" collection serially and shares the collection's
    /// fixture, so these facts never touch the same host at once.
    /// </summary>
    [Collection("host")]
    public class GuildWorldTests
    {
        /// <summary>
        /// The booted host fixture, used for the in-world player, the frame pump (App.Frames), log
        /// marks, console lines and client launches.
        /// </summary>
        readonly Booted _b;
        public GuildWorldTests(Booted b) { _b = b; }

        /// <summary>
        /// Looked up from the live ZNetScene on each use, so it needs a loaded scene; it is the
        /// Piece checked against the hammer's table and passed to placement.
        /// </summary>
        static Piece BannerPiece => ZNetScene.instance.GetPrefab("VO_GuildBanner").GetComponent<Piece>();

        // The local player in a guild, founded as the window does it (coins in the inventory, Op.Create).
        Player InGuild()
        {
            // Returns the existing player as is when a guild is already known, which lets facts
            // call this repeatedly.
            Player p = _b.InWorld();
            if (GuildClient.Mine == null)
            {
                // Adds the creation cost in stacks of at most 500: a cost of 1200 gives 500, 500
                // and 200. A cost of zero or less adds nothing.
                for (long left = GuildClient.Rules.CreateCost; left > 0; left -= 500) p.GetInventory().AddItem("Coins", (int)System.Math.Min(500, left), 1, 0, 0L, "");
                // Create only sends the request; Mine is set when the server's answer arrives, so
                // the loop below pumps up to 120 frames for it.
                GuildClient.Create("World Keepers", "WK", 0x3366CC, GuildClient.Rules.EmblemList.First());
                for (int i = 0; i < 120 && GuildClient.Mine == null; i++) _b.App.Frames(1);
            }
            // Fails the fact here if the guild never appeared within those frames.
            Assert.NotNull(GuildClient.Mine);
            return p;
        }

        // Holds the hammer with the banner chosen and its recipe in the inventory.
        void ReadyBanner(Player p)
        {
            // Equips a fresh hammer only when not already in place mode, then gives it one frame
            // to take effect before a piece is chosen.
            if (!p.InPlaceMode()) p.EquipItem(p.GetInventory().AddItem("Hammer", 1, 1, 0, 0L, ""));
            _b.App.Frames(1);
            // Each call adds exactly one banner's recipe, so a placement right after can pay for
            // it.
            foreach (Piece.Requirement r in BannerPiece.m_resources) p.GetInventory().AddItem(r.m_resItem.gameObject.name, r.m_amount, 1, 0, 0L, "");
            Assert.True(p.SetSelectedPiece(BannerPiece));
            _b.App.Frames(100); // past the denial message's rate limit
        }

        // The guild's placed banner; placed with the hammer in front of the player when the guild has none.
        GuildBanner Banner(Player p)
        {
            // The summary's banner flag comes from the server, so a placement made here shows up
            // only after the poll below.
            if (!GuildClient.MySummary.HasBanner)
            {
                p.TeleportTo(Vector3.zero, Quaternion.identity, false);
                ReadyBanner(p);
                // TryPlacePiece places in front of the player; the assert fails if the game
                // rejects the spot or the cost.
                Assert.True(p.TryPlacePiece(BannerPiece));
                for (int i = 0; i < 120 && !GuildClient.MySummary.HasBanner; i++) _b.App.Frames(1);
            }
            Vector3 at = GuildClient.MySummary.BannerPos;
            // Matches by position within 1 unit of the summary's BannerPos; Single throws when no
            // banner or more than one banner is found there.
            return Object.FindObjectsByType<GuildBanner>(FindObjectsSortMode.None).Single(x => Vector3.Distance(x.transform.position, at) < 1f);
        }

        /// <summary>
        /// Checks the hammer table and exact recipe, placement with its log line and territory
        /// levelling, refusal of a second banner, hover text, both interactions, immunity to damage
        /// and removal, in that order.
        /// </summary>
        [Fact]
        public void BannerIsPlacedRegisteredUsedProtectedAndRemoved()
        {
            Player p = InGuild();
            var table = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            Assert.Contains(BannerPiece.gameObject, table.m_pieces);
            // The expected string follows the order of m_resources, so reordering the recipe fails
            // this check even with the same amounts.
            Assert.Equal("Wood:20,LeatherScraps:8,DeerHide:4,Resin:4", string.Join(",", BannerPiece.m_resources.Select(r => r.m_resItem.gameObject.name + ":" + r.m_amount)));

            // Removes a banner left by an earlier fact, so the "raised" line is written after the
            // mark taken next.
            if (GuildClient.MySummary.HasBanner) TakeDown(p, Banner(p));
            int mark = _b.Mark;
            GuildBanner banner = Banner(p);
            Assert.Equal(GuildClient.Mine.Id, banner.Owner.Id);
            Assert.Contains(_b.Since(mark), l => l.Contains(p.GetPlayerName() + " raised the guild banner."));
            // Waits up to 300 frames for the server's "Territory levelled (" log line, then
            // compares the banner's Levelled ZDO float with the summary's TerritorySize.
            for (int i = 0; i < 300 && !_b.Since(mark).Any(l => l.Contains("Territory levelled (")); i++) _b.App.Frames(1);
            Assert.Equal(GuildClient.MySummary.TerritorySize, banner.GetComponent<ZNetView>().GetZDO().GetFloat(Keys.Levelled, 0f));

            ReadyBanner(p);
            // The guild already owns the banner placed above, so this placement must be refused
            // with the message checked next.
            Assert.False(p.TryPlacePiece(BannerPiece));
            Assert.Contains(_b.Since(mark), l => l.Contains("Your guild already has a banner."));

            string hover = banner.GetHoverText();
            Assert.Contains(GuildClient.Mine.Name + " [" + GuildClient.Mine.Tag + "]", hover);
            Assert.Contains("Guild banner (upgrades)", hover);
            Assert.True(p.Interact(banner.gameObject, false, false));
            Assert.True(GuildWindow.Visible);
            // The window's current tab is a private static field, read through Harmony's Traverse.
            Assert.Equal("upgrades", Traverse.Create(typeof(GuildWindow)).Field("_tab").GetValue<string>());
            GuildWindow.OnEscape();
            mark = _b.Mark;
            // The alternate interaction (last argument true) toggles banner respawn; any of three
            // messages is accepted because the direction depends on the state left by earlier
            // facts.
            Assert.True(p.Interact(banner.gameObject, false, true));
            _b.App.Frames(5);
            Assert.Contains(_b.Since(mark), l => l.Contains("Respawn at the banner") || l.Contains("respawn at the guild banner") || l.Contains("Banner respawn turned off"));

            WearNTear wnt = banner.GetComponent<WearNTear>();
            float health = wnt.GetHealth();
            // A 5000 blunt hit must leave health exactly unchanged.
            wnt.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 5000f } });
            Assert.Equal(health, wnt.GetHealth());

            mark = _b.Mark;
            TakeDown(p, banner);
            Assert.Contains(_b.Since(mark), l => l.Contains("took down the guild banner"));
        }

        // Takes the banner down with the hammer's remove.
        void TakeDown(Player p, GuildBanner banner)
        {
            // RemovePiece acts on the hovered object, so the banner is made the hover target
            // first.
            p.SetHoverObject(banner.gameObject);
            Assert.True(p.RemovePiece());
            // Removal reaches the summary asynchronously; up to 120 frames pass before the flag
            // must be false.
            for (int i = 0; i < 120 && GuildClient.MySummary.HasBanner; i++) _b.App.Frames(1);
            Assert.False(GuildClient.MySummary.HasBanner);
        }
    
        // A second host joins this world as a client with the given script; its output lines come back.
        List<string> Client(string name, double midAt, System.Action mid, System.Action each, params string[] script)
        {
            // Filled with the client's output while it runs; copied under the same lock on return.
            var lines = new List<string>();
            string dir;
            // Appends ":quit" to the script, so the client ends itself after its last command.
            using (Process proc = _b.StartClient(name, string.Join("\n", script.Concat(new[] { ":quit" })) + "\n", lines, out dir))
            {
                var sw = Stopwatch.StartNew();
                bool midDone = mid == null;
                // Each pass pumps one host frame and sleeps 10 ms; the loop stops when the client
                // exits or after 60 seconds.
                while (!proc.HasExited && sw.Elapsed.TotalSeconds < 60)
                {
                    _b.App.Frames(1);
                    System.Threading.Thread.Sleep(10);
                    // mid runs once, on the first pass after midAt seconds; with a null mid it
                    // counts as done from the start.
                    if (!midDone && sw.Elapsed.TotalSeconds > midAt) { midDone = true; mid(); }
                    // each runs on every pass; facts use it to find the client's player and react
                    // to its guild.
                    if (each != null) each();
                }
                // A client still running at 60 seconds is killed; WaitForExit then makes sure it
                // has ended before disposal.
                if (!proc.HasExited) proc.Kill();
                proc.WaitForExit();
            }
            // Sixty more frames let this host handle the client's departure before the next step.
            _b.App.Frames(60);
            // The client's working folder is deleted; an IOException is swallowed so cleanup
            // cannot fail the fact.
            try { Directory.Delete(dir, true); } catch (IOException) { }
            lock (lines) return new List<string>(lines);
        }

        // Edits a line of the .cfg file, as a server admin does, and waits for the game loop to reload the server's rules
        // (back-to-back edits land within the reload's one-second throttle).
        void EditCfg(string from, string to, System.Func<bool> applied)
        {
            string cfg = Path.Combine(_b.App.Opt.Dir, "BepInEx", "config", "com.galbebex.cfg");
            // Replaces only a whole line between newlines, with either LF or CRLF endings; text
            // not found leaves the file unchanged, and the wait below then fails after 10 seconds.
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("\n" + from + "\n", "\n" + to + "\n").Replace("\n" + from + "\r\n", "\n" + to + "\r\n"));
            var sw = Stopwatch.StartNew();
            // Polls every 100 ms while pumping two frames, for at most 10 seconds, until the
            // caller's check sees the new rule.
            while (!applied() && sw.Elapsed.TotalSeconds < 10)
            {
                System.Threading.Thread.Sleep(100);
                _b.App.Frames(2);
            }
            Assert.True(applied(), "the rules did not reload");
            // Sixty frames let the reloaded rules settle before the caller continues.
            _b.App.Frames(60);
        }

        void SetTerritorySwitch(string key, bool on)
        {
            // Turning a switch on rewrites "key = false" to "key = true", and the reverse for off;
            // the wait reads Rules.TerritoryBarrier, the only key passed here.
            EditCfg(key + " = " + (on ? "false" : "true"), key + " = " + (on ? "true" : "false"), () => GuildServer.Instance.Rules.TerritoryBarrier == on);
        }

        [Fact]
        public void OutsiderIsAnnouncedAlertedAndPushedOut()
        {
            // Needs a guild and its banner so a territory exists for the client to enter.
            Player p = InGuild();
            Banner(p);
            string territory = GuildClient.Mine.Name + " [" + GuildClient.Mine.Tag + "]";
            int mark = _b.Mark;
            List<string> client;
            // The barrier starts off so the stranger can join inside the territory and be
            // announced. At 8 seconds mid switches it on while the client waits out its 14
            // seconds.
            SetTerritorySwitch("TerritoryBarrier", false);
            try { client = Client("Stranger", 8, () => SetTerritorySwitch("TerritoryBarrier", true), null, ":wait 14"); }
            finally { if (!GuildServer.Instance.Rules.TerritoryBarrier) SetTerritorySwitch("TerritoryBarrier", true); }
            // Expects a center message naming the intruder on the host; on failure, the message
            // lists the host's and the client's lines.
            Assert.True(_b.Since(mark).Any(l => l.StartsWith("[center]") && l.Contains("Intruder: Stranger entered the territory!")), string.Join("\n", _b.Since(mark).Concat(client)));
            Assert.Contains(client, l => l.StartsWith("[center]") && l.Contains(territory));
            Assert.Contains(client, l => l.Contains("You cannot enter the territory of " + territory));
            // The client must see the territory's name, the refusal once the barrier is on, and a
            // leaving line.
            Assert.Contains(client, l => l.Contains("Leaving the territory of " + GuildClient.Mine.Name));
        }
    
        // Buys level 1 of an upgrade at the banner as the window does: coins and items into the vault, then Op.BuyUpgrade.
        bool BuyFirstLevel(Player p, string id, int coins, params (string item, int n)[] items)
        {
            // Returns false without spending when the level is already above 0, so callers can
            // accept a purchase made by an earlier fact.
            if (GuildClient.Mine.UpgradeLevel(id) > 0) return false;
            int mark = _b.Mark;
            foreach (var (item, n) in items)
            {
                // Adds items in stacks of at most 50: 150 Stone gives three stacks of 50.
                for (int left = n; left > 0; left -= 50) p.GetInventory().AddItem(item, System.Math.Min(50, left), 1, 0, 0L, "");
                // Deposits every stack of that item in the inventory, not just the new ones;
                // ToList copies them first because depositing changes the inventory.
                foreach (var stack in p.GetInventory().GetAllItems().Where(x => x.m_dropPrefab != null && x.m_dropPrefab.name == item).ToList())
                    GuildClient.DepositItem(stack, stack.m_stack);
            }
            for (int left = coins; left > 0; left -= 500) p.GetInventory().AddItem("Coins", System.Math.Min(500, left), 1, 0, 0L, "");
            GuildClient.DepositCoins(coins);
            // Thirty frames let the deposits reach the vault before the purchase is sent.
            _b.App.Frames(30);
            GuildClient.Send(Op.BuyUpgrade, w => w.Write(id));
            for (int i = 0; i < 120 && GuildClient.Mine.UpgradeLevel(id) == 0; i++) _b.App.Frames(1);
            // On failure, prints the log lines written since this helper started.
            Assert.True(GuildClient.Mine.UpgradeLevel(id) == 1, string.Join("\n", _b.Since(mark)));
            _b.App.Frames(130); // the server-side guild view refreshes every 2 s
            return true;
        }

        [Fact]
        public void UpgradesChangeRegenerationComfortStationsGrowthAndWallDamage()
        {
            Player p = InGuild();
            GuildBanner banner = Banner(p);
            p.TeleportTo(banner.transform.position + new Vector3(3f, 0f, 0f), Quaternion.identity, false);
            float before = 1f, regen = 1f;
            // ModifyHealthRegen scales the value passed in, so starting at 1 reads the bare
            // multiplier before and after the purchase.
            p.GetSEMan().ModifyHealthRegen(ref before);
            bool bought = BuyFirstLevel(p, "Regeneration", 500, ("Wood", 100), ("Stone", 100), ("Resin", 20));
            p.GetSEMan().ModifyHealthRegen(ref regen);
            // A fresh purchase must add 0.05 to two decimals; when the level was bought earlier,
            // the multiplier must already be at least 1.05.
            if (bought) Assert.Equal(0.05f, regen - before, 2);
            else Assert.True(regen >= 1.05f);
            BuyFirstLevel(p, "SturdyWalls", 500, ("Stone", 150), ("Wood", 100));

            // A roof stands at the player's position while comfort is measured before and after,
            // and is removed afterwards.
            var roof = Object.Instantiate(ZNetScene.instance.GetPrefab("wood_roof"), p.transform.position, Quaternion.identity);
            float comfortBefore = SE_Rested.CalculateComfortLevel(p);
            bought = BuyFirstLevel(p, "Comfort", 800, ("FineWood", 40), ("DeerHide", 10), ("Resin", 20));
            float comfort = SE_Rested.CalculateComfortLevel(p);
            // A fresh Comfort level raises the comfort by exactly 1; when bought earlier, it must
            // be at least 2.
            if (bought) Assert.Equal(comfortBefore + 1, comfort); else Assert.True(comfort >= 2);
            roof.GetComponent<WearNTear>().Remove(true);

            BuyFirstLevel(p, "Workshops", 600, ("Copper", 20), ("Tin", 20));
            var smelter = Object.Instantiate(ZNetScene.instance.GetPrefab("smelter"), banner.transform.position + new Vector3(-5f, 0f, 5f), Quaternion.identity);
            smelter.GetComponent<Piece>().SetCreator(p.GetPlayerID(), default(Splatform.PlatformUserID));
            // Reaches the smelter's private GetDeltaTime through AccessTools.
            var delta = AccessTools.Method(typeof(Smelter), "GetDeltaTime");
            smelter.GetComponent<Smelter>().enabled = false; // only this test reads the clock
            // The first call sets the smelter's time baseline, so the next call returns only the
            // time passed during the 30 frames.
            delta.Invoke(smelter.GetComponent<Smelter>(), null);
            double t0 = ZNet.instance.GetTimeSeconds();
            _b.App.Frames(30);
            double dt = (double)delta.Invoke(smelter.GetComponent<Smelter>(), null);
            // Expects elapsed time times 1.05 to three decimals: 0.5 s of game time must give
            // 0.525.
            Assert.Equal((ZNet.instance.GetTimeSeconds() - t0) * 1.05, dt, 3);
            smelter.GetComponent<WearNTear>().Remove(true);

            BuyFirstLevel(p, "FertileSoil", 400, ("Wood", 50), ("Dandelion", 10));
            // A bare GameObject carrying only Piece and Plant, owned by this player and placed
            // inside the territory.
            var sapling = new GameObject("sapling_turnip");
            sapling.transform.position = banner.transform.position + new Vector3(4f, 0f, -4f);
            sapling.AddComponent<Piece>().SetCreator(p.GetPlayerID(), default(Splatform.PlatformUserID));
            var plant = sapling.AddComponent<Plant>();
            // Expects the base grow time divided by 1.1: 3000 s would give about 2727.27 s.
            Assert.Equal(plant.m_growTime / 1.1f, (float)AccessTools.Method(typeof(Plant), "GetGrowTime").Invoke(plant, null), 2);
            Object.Destroy(sapling);

            var wall = Object.Instantiate(ZNetScene.instance.GetPrefab("wood_wall"), banner.transform.position + new Vector3(5f, 0f, 5f), Quaternion.identity).GetComponent<WearNTear>();
            // OnPlaced sets the wall up as a freshly placed piece before its health is read.
            wall.OnPlaced();
            float health = wall.GetHealth();
            wall.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 10f } });
            // With SturdyWalls at level 1, a 10 blunt hit must remove exactly 8 health.
            Assert.Equal(8f, health - wall.GetHealth(), 2);
            wall.Remove(true);
        }
    
        [Fact]
        public void WorkshopsCookAndFermentFaster()
        {
            Player p = InGuild();
            GuildBanner banner = Banner(p);
            p.TeleportTo(banner.transform.position + new Vector3(3f, 0f, 0f), Quaternion.identity, false);
            BuyFirstLevel(p, "Workshops", 600, ("Copper", 20), ("Tin", 20));
            // Holds whether the level was bought now or by an earlier fact.
            Assert.Equal(1, GuildClient.Mine.UpgradeLevel("Workshops"));
            // Raw meat needs 25 s on the grill; at +5 % it is done after 24.2 s.
            var grill = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_cookingstation"), banner.transform.position + new Vector3(-4f, 0f, 4f), Quaternion.identity);
            grill.GetComponent<Piece>().SetCreator(p.GetPlayerID(), default(Splatform.PlatformUserID));
            var station = grill.GetComponent<CookingStation>();
            p.GetInventory().AddItem("RawMeat", 1, 1, 0, 0L, "");
            // The first interaction puts the raw meat on the grill; the second, after the wait,
            // must take cooked meat off.
            Assert.True(station.Interact(p, false, false));
            // Waits the shortened cooking time from the comment above, which is less than the base
            // 25 s.
            _b.App.Wait(24.2f);
            Assert.True(station.Interact(p, false, false));
            var cooked = p.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "CookedMeat");
            Assert.NotNull(cooked);
            // Takes the cooked meat out again so the inventory holds no extra items afterwards.
            p.GetInventory().RemoveItem(cooked);
            grill.GetComponent<WearNTear>().Remove(true);

            var vat = Object.Instantiate(ZNetScene.instance.GetPrefab("fermenter"), banner.transform.position + new Vector3(4f, 0f, 4f), Quaternion.identity);
            vat.GetComponent<Piece>().SetCreator(p.GetPlayerID(), default(Splatform.PlatformUserID));
            var fermenter = vat.GetComponent<Fermenter>();
            p.GetInventory().AddItem("MeadBaseTasty", 1, 1, 0, 0L, "");
            // Takes the start time before the base goes in, so the reading below covers the whole
            // span.
            double t0 = ZNet.instance.GetTimeSeconds();
            Assert.True(fermenter.Interact(p, false, false));
            _b.App.Frames(30);
            double ft = (double)AccessTools.Method(typeof(Fermenter), "GetFermentationTime").Invoke(fermenter, null);
            // The fermenter's private GetFermentationTime must equal elapsed time times 1.05 to
            // three decimals, as with the smelter.
            Assert.Equal((ZNet.instance.GetTimeSeconds() - t0) * 1.05, ft, 3);
            vat.GetComponent<WearNTear>().Remove(true);
        }
        [Fact]
        public void AllianceMembersDoNoDamageToEachOther()
        {
            Player p = InGuild();
            GuildSummary mine = GuildClient.MySummary;
            Player kin = null;
            float before = -1f, after = -1f;
            bool proposed = false;
            // A PvP-proof blow from the other guild's player (as a war blow is).
            float blow()
            {
                // m_ignorePVP makes the blow land whatever the PvP settings are. The player's
                // health is restored afterwards, so each call measures one blow from full health.
                var hit = new HitData { m_damage = new HitData.DamageTypes { m_slash = 5f }, m_ignorePVP = true };
                hit.SetAttacker(kin);
                float health = p.GetHealth();
                p.Damage(hit);
                float lost = health - p.GetHealth();
                p.SetHealth(p.GetMaxHealth());
                return lost;
            }
            // Runs on every client pass as a small state machine. It finds the Kin player and
            // waits for Kin's guild to be known. It then strikes once and proposes an alliance,
            // and strikes again once the relation is Alliance; after that it does nothing more.
            List<string> client = Client("Kin", 0, null, () =>
            {
                if (kin == null) kin = Player.GetAllPlayers().FirstOrDefault(x => x != p && x.GetPlayerName() == "Kin");
                GuildSummary theirs = kin != null ? GuildClient.GuildOfPlayer(kin.GetPlayerID()) : null;
                // A value of 0 or more in after marks the second blow as done.
                if (theirs == null || after >= 0f) return;
                if (!proposed)
                {
                    proposed = true;
                    before = blow();
                    GuildClient.Send(Op.Diplomacy, w => { w.Write(theirs.Id); w.Write((int)DiploAction.ProposeAlliance); });
                }
                else if (GuildClient.RelationBetween(mine.Id, theirs.Id) == Relation.Alliance) after = blow();
            }, ":wait 8", ":give Coins " + GuildClient.Rules.CreateCost, ":key press F9", ":wait 1", ":mouse click 320 368", ":type Kin Band", ":mouse click 100 458", ":type KB",
               ":click Found guild", ":wait 2", ":click Diplomacy", ":wait 6", ":click Accept", ":wait 3");
            // Disbands the client's guild through the host's admin console, then waits up to 120
            // frames until no summary carries that tag.
            _b.App.Line("/guildadmin disband KB");
            for (int i = 0; i < 120 && GuildClient.Summaries.Values.Any(x => x.Tag == "KB"); i++) _b.App.Frames(1);
            // The second blow must have happened, otherwise the client's log is shown.
            Assert.True(after >= 0f, string.Join("\n", client));
            Assert.True(before > 0f);
            // The first blow must hurt and the blow under alliance must deal exactly nothing.
            Assert.Equal(0f, after);
        }
        [Fact]
        public void ChatLineGetsTheTagAndTheHudBadgeShowsTheGuild()
        {
            Player p = InGuild();
            // The tag in chat is followed by a closing color tag and a space, which this string
            // matches exactly.
            string tag = "[" + GuildClient.Mine.Tag + "]</color> ";
            int mark = _b.Mark;
            // /s sends the line as a shout, which the overlay text below expects.
            _b.App.Line("/s Hail the guild");
            _b.App.Frames(5);
            // Compares in lower case, so a change in the case of the chat text still passes.
            Assert.Contains(_b.Since(mark), l => l.StartsWith("[chat]") && l.Contains(tag) && l.ToLowerInvariant().Contains("hail the guild"));
            if (p.InPlaceMode()) p.UnequipItem(p.GetRightItem());     // the overlay is hidden while building
            _b.App.Frames(2);
            string overlay = "[" + GuildClient.Mine.Tag + "] " + p.GetPlayerName() + " shouts: Hail the guild";
            // Looks through the draw calls of the last repaint for the tagged shout line.
            Assert.Contains(EngineHost.LastRepaint, d => d.Text != null && d.Text.Contains(overlay));   // the chat overlay

            // The setting is saved, turned off for the badge check, and always restored in the
            // finally block.
            bool hud = UI.UiConfig.NocturneHud.Value;
            UI.UiConfig.NocturneHud.Value = false;
            try
            {
                _b.App.Frames(3);
                mark = _b.Mark;
                // Screen writes the drawn text to the log, read back here from the mark on.
                _b.App.Screen();
                string[] screen = _b.Since(mark);
                Assert.Contains(screen, l => l.Contains("[" + GuildClient.Mine.Tag + "]") && l.Contains("Lv " + GuildClient.Mine.Level));
                // Expects text of the form 1/N, where N is the guild's member count.
                Assert.Contains(screen, l => l.Contains("1/" + GuildClient.Mine.Members.Count));
            }
            finally { UI.UiConfig.NocturneHud.Value = hud; }
        }
    
        [Fact]
        public void WarMakesTheOtherGuildEnemiesItsNameplateShowsTheGuildAndItsClaimRefusesOutsiders()
        {
            Player p = InGuild();
            Vector3 ours = Banner(p).transform.position, theirBanner = new Vector3(400f, 0f, 0f);
            int claimed = 0;
            GuildSummary mine = GuildClient.MySummary;
            Player stranger = null;
            bool paid = false, war = false;
            string plate = null, plateLater = null;
            bool enemy = false, ignorePvp = false, emblem = false;
            var hudData = AccessTools.Inner(typeof(EnemyHud), "HudData");
            // Each pass finds the Outlander player and pays it the creation cost once it is ready
            // and has no guild. It declares war once it founds one, and waits for the war relation
            // before taking readings.
            List<string> client = Client("Outlander", 0, null, () =>
            {
                if (stranger == null) stranger = Player.GetAllPlayers().FirstOrDefault(x => x != p && x.GetPlayerName() == "Outlander");
                var peer = stranger != null ? ZNet.instance.GetPeers().FirstOrDefault(x => x.IsReady() && x.m_playerID == stranger.GetPlayerID()) : null;
                if (!paid && peer != null && stranger != null && GuildServer.Instance.GuildOf(peer.m_playerID) == null)
                {
                    paid = true;
                    var give = new ZPackage();
                    // The package carries the creation cost followed by a 0, sent through the
                    // routed VO_G_Give call to the client's peer.
                    give.Write(GuildClient.Rules.CreateCost); give.Write(0);
                    ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "VO_G_Give", give);
                }
                GuildSummary theirs = stranger != null ? GuildClient.GuildOfPlayer(stranger.GetPlayerID()) : null;
                if (theirs == null) return;
                if (!war)
                {
                    war = true;
                    GuildClient.Send(Op.Diplomacy, w => { w.Write(theirs.Id); w.Write((int)DiploAction.DeclareWar); });
                    // Moves the host player next to the stranger so the strike and the enemy HUD
                    // below can reach it.
                    p.TeleportTo(stranger.transform.position + new Vector3(2f, 0f, 0f), Quaternion.identity, false);
                    return;
                }
                if (GuildClient.RelationBetween(mine.Id, theirs.Id) != Relation.War) return;
                // Once the nameplate has been read twice, it sends two banner placements straight
                // to the server's handler as if they came from the client. The first lands 40
                // units from our banner and the second at the far point.
                if (plateLater != null)
                {
                    // The outlander raises its banner: first too near our territory, then far enough away.
                    long uid = ZNet.instance.GetPeers().First(x => x.m_playerID == stranger.GetPlayerID()).m_uid;
                    if (claimed < 2)
                    {
                        var placed = new ZPackage();
                        // claimed++ == 0 is true only on the first pass, so the first claim is
                        // near and the second is far.
                        placed.Write(claimed++ == 0 ? ours + new Vector3(40f, 0f, 0f) : theirBanner);
                        // Rewinds the package so the handler reads the position from the start.
                        placed.SetPos(0);
                        GuildServer.Instance.HandleOp(uid, (int)Op.BannerPlaced, placed);
                    }
                    return;
                }
                // Records whether the AI counts the stranger as an enemy, and whether a plain
                // 1-slash hit from our player comes back with m_ignorePVP set.
                enemy = BaseAI.IsEnemy(p, stranger);
                var hit = new HitData { m_damage = new HitData.DamageTypes { m_slash = 1f } };
                hit.SetAttacker(p);
                stranger.Damage(hit);
                ignorePvp = hit.m_ignorePVP;
                // Reads EnemyHud's private HUD table; the first matching text goes to plate and
                // later ones to plateLater, and the check looks for an image named vo_emblem.
                var huds = Traverse.Create(EnemyHud.instance).Field("m_huds").GetValue<System.Collections.IDictionary>();
                foreach (object d in huds.Values)
                    if (Traverse.Create(d).Field("m_character").GetValue<Character>() == stranger)
                    {
                        string text = Traverse.Create(d).Field("m_name").GetValue<TMPro.TMP_Text>().text;
                        if (plate == null) plate = text; else plateLater = text;
                        emblem = Traverse.Create(d).Field("m_gui").GetValue<GameObject>().GetComponentsInChildren<UnityEngine.UI.Image>().Any(i => i.gameObject.name == "vo_emblem");
                    }
            }, ":wait 6", ":give Hammer", ":place VO_GuildBanner", ":key press F9", ":frames 3", ":mouse click 300 362", ":type Outlanders", ":mouse click 120 449", ":type OL", ":frames 3", ":click Found guild", ":wait 10");
            // The client placed a banner before founding, so the refusal and the "too close" lines
            // are expected in its log.
            Assert.True(paid && war, string.Join("\n", client));
            Assert.True(enemy);
            Assert.True(ignorePvp);
            Assert.Contains("Outlanders", plate);
            Assert.Contains("[OL]</color> Outlander", plate);
            Assert.Equal(plate, plateLater);
            Assert.True(emblem);

            Assert.Contains(client, l => l.Contains("Found or join a guild first."));
            Assert.Contains(client, l => l.Contains("Too close to the territory of " + mine.Name + "."));
            Assert.Contains(client, l => l.Contains("Outlander raised the guild banner."));
            p.TeleportTo(theirBanner + new Vector3(0f, 0f, 3f), Quaternion.identity, false);
            _b.App.Frames(100);
            int mark = _b.Mark;
            // Checks access at the far claim, where the first placement failed and the second
            // succeeded; it must be refused with the owner's name.
            Assert.False(PrivateArea.CheckAccess(theirBanner + new Vector3(0f, 0f, 4f), 0f, true, false));
            Assert.Contains(_b.Since(mark), l => l.Contains("This land belongs to Outlanders [OL]."));
            var bench = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_workbench"), theirBanner + new Vector3(0f, 0f, 4f), Quaternion.identity);
            // Interaction with a bench on their land returns true, but no crafting station may
            // become current.
            Assert.True(bench.GetComponent<CraftingStation>().Interact(p, false, false));
            Assert.Null(p.GetCurrentCraftingStation());
            bench.GetComponent<WearNTear>().Remove(true);

            // Our banner may not be raised again too near their territory.
            TakeDown(p, Banner(p));
            // Eighty units from their banner, a new banner of ours must be refused as too close to
            // their territory.
            p.TeleportTo(theirBanner + new Vector3(0f, 0f, -80f), Quaternion.identity, false);
            ReadyBanner(p);
            mark = _b.Mark;
            Assert.False(p.TryPlacePiece(BannerPiece));
            Assert.Contains(_b.Since(mark), l => l.Contains("Too close to the territory of Outlanders [OL]."));

            // The host's admin console disbands the other guild again, so later tests see only ours.
            _b.App.Line("/guildadmin disband OL");
            // Waits up to 120 frames for the disband to reach the summaries.
            for (int i = 0; i < 120 && GuildClient.Summaries.Values.Any(x => x.Tag == "OL"); i++) _b.App.Frames(1);
            Assert.DoesNotContain(GuildClient.Summaries.Values, x => x.Tag == "OL");
        }
    
        [Fact]
        public void WardIsBoundToTheGuildWithShiftE()
        {
            Player p = InGuild();
            var ward = Object.Instantiate(ZNetScene.instance.GetPrefab("guard_stone"), p.transform.position + new Vector3(0f, 0f, 2f), Quaternion.identity);
            ward.GetComponent<Piece>().SetCreator(p.GetPlayerID(), default(Splatform.PlatformUserID));
            var area = ward.GetComponent<PrivateArea>();
            int mark = _b.Mark;
            // The alternate interaction binds the ward to the guild; the second one below unbinds
            // it again.
            Assert.True(area.Interact(p, false, true));
            Assert.Contains(_b.Since(mark), l => l.Contains("Ward bound to " + GuildClient.Mine.Name + "."));
            // The hover text must show the guild name and tag, and offer to unbind.
            Assert.Contains("Guild ward: " + GuildClient.Mine.Name + " [" + GuildClient.Mine.Tag + "]", area.GetHoverText());
            Assert.Contains("Unbind from guild", area.GetHoverText());
            Assert.True(area.Interact(p, false, true));
            Assert.Contains(_b.Since(mark), l => l.Contains("Ward unbound from the guild."));
            ward.GetComponent<WearNTear>().Remove(true);
        }
    
        [Fact]
        public void MonsterWardStopsRaidsAndBannerRespawnIsUsed()
        {
            Player p = InGuild();
            GuildBanner banner = Banner(p);
            p.TeleportTo(banner.transform.position + new Vector3(3f, 0f, 0f), Quaternion.identity, false);
            // The server admin drops the minimum guild level from both costs for this test.
            const string ward = "MonsterWard = C2000,L3,SurtlingCore:10,Iron:20,Stone:100", respawn = "Respawn = C1500,L4,SurtlingCore:4,FineWood:20";
            // Removes only the level part, so "C2000,L3,..." becomes "C2000,..." and the rule's
            // MinLevel reads 0.
            EditCfg(ward, ward.Replace("L3,", ""), () => GuildServer.Instance.Rules.CostsFor("MonsterWard")[0].MinLevel == 0);
            EditCfg(respawn, respawn.Replace("L4,", ""), () => GuildServer.Instance.Rules.CostsFor("Respawn")[0].MinLevel == 0);
            // Ends in a finally block that puts both cost lines back and waits until the levels
            // read 3 and 4 again.
            try
            {
            var events = RandEventSystem.instance;
            var validPoints = AccessTools.Method(typeof(RandEventSystem), "GetValidEventPoints");
            var none = new List<ZNetPeer>();
            BuyFirstLevel(p, "MonsterWard", 2000, ("SurtlingCore", 10), ("Iron", 20), ("Stone", 100));
            int mark = _b.Mark;
            // With the ward bought, the console's event command must find no valid point near the
            // banner.
            GuiScenes.EnsureConsole().TryRunCommand("event army_eikthyr", false, true);
            Assert.Contains(_b.Since(mark), l => l.Contains("No valid point for event army_eikthyr"));
            p.TeleportTo(banner.transform.position + new Vector3(0f, 0f, 120f), Quaternion.identity, false);
            var outpost = Object.Instantiate(ZNetScene.instance.GetPrefab("wood_wall"), p.transform.position + new Vector3(2f, 0f, 0f), Quaternion.identity);
            outpost.GetComponent<Piece>().SetCreator(p.GetPlayerID(), default(Splatform.PlatformUserID));
            // GetValidEventPoints, called with a default event and an empty peer list, must return
            // exactly one point once this player's wall stands 120 units from the banner.
            Assert.Single((List<Vector3>)validPoints.Invoke(events, new object[] { new RandEventSystem.RandomEvent(), none }));
            outpost.GetComponent<WearNTear>().Remove(true);

            p.TeleportTo(banner.transform.position + new Vector3(3f, 0f, 0f), Quaternion.identity, false);
            BuyFirstLevel(p, "Respawn", 1500, ("SurtlingCore", 4), ("FineWood", 20));
            // Turns banner respawn on with the alternate interaction only if it is off, and waits
            // up to 60 frames for the member flag.
            if (!GuildClient.Mine.GetMember(GuildClient.MyPid).BannerRespawn)
            {
                Assert.True(p.Interact(banner.gameObject, false, true));
                for (int i = 0; i < 60 && !GuildClient.Mine.GetMember(GuildClient.MyPid).BannerRespawn; i++) _b.App.Frames(1);
            }
            var game = Traverse.Create(Game.instance);
            // Makes FindSpawnPoint act as after a death; always reset in the finally block.
            game.Field("m_respawnAfterDeath").SetValue(true);
            try
            {
                // FindSpawnPoint's out position comes back through args[0].
                object[] args = { Vector3.zero, false, 0f };
                Assert.True((bool)AccessTools.Method(typeof(Game), "FindSpawnPoint").Invoke(Game.instance, args));
                Vector3 at = (Vector3)args[0];
                // The respawn point must lie 2 units from the banner in x and in z.
                Assert.Equal(banner.transform.position.x + 2f, at.x, 2);
                Assert.Equal(banner.transform.position.z + 2f, at.z, 2);
            }
            finally { game.Field("m_respawnAfterDeath").SetValue(false); }
            }
            finally
            {
                // Restores the original cost lines in order and waits for each level to return.
                EditCfg(ward.Replace("L3,", ""), ward, () => GuildServer.Instance.Rules.CostsFor("MonsterWard")[0].MinLevel == 3);
                EditCfg(respawn.Replace("L4,", ""), respawn, () => GuildServer.Instance.Rules.CostsFor("Respawn")[0].MinLevel == 4);
            }
        }
    }
}
