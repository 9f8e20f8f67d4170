/*
 * Drives the running game's screens through a text command channel (_b.App.Line) and checks the
 * results in two places: the texts and rectangles of the last repaint, and the game objects they
 * change. Each test brings the player into the world, adds what it needs, acts by keys, clicks,
 * drags and pad buttons, then asserts. Slot, Click and Drag turn drawn labels into screen points,
 * so they read only the latest repaint and must run after the frames that draw the screen. Every
 * test puts back what it changed in a finally block, because all tests share one player, inventory
 * and world.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace GalbeBex.Tests
{
    /// <summary>
    /// xUnit runs the classes of one collection one at a time and gives each the same Booted
    /// instance, so the tests share one game and must not overlap.
    /// </summary>
    [Collection("host")]
    public class ScreenTests
    {
        /// <summary>
        /// The shared host: its App sends command lines and frames, and it also puts the player in
        /// the world, marks the log and starts clients.
        /// </summary>
        readonly Booted _b;
        public ScreenTests(Booted b) { _b = b; }

        // Spaced capitals are drawn with hair spaces between the letters.
        static bool Drawn(string text) => EngineHost.LastRepaint.Any(d => d.Text != null && d.Text.Replace("\u200A", "").Contains(text));

        /// <summary>
        /// Builds the failure message for asserts: every non-empty drawn text joined by "|", then
        /// the open windows, so a failed check shows what the screen held.
        /// </summary>
        static string Dump() => string.Join("|", EngineHost.LastRepaint.Where(d => !string.IsNullOrEmpty(d.Text)).Select(d => d.Text)) + " windows " + string.Join(",", EngineHost.OpenWindows);

        /// <summary>
        /// Clicks the centre of R with BUTTON (0 left, 1 right, 2 middle). A rect at x 100, width
        /// 64 is clicked at x 132.
        /// </summary>
        void Click(Rect r, int button = 0) => _b.App.Line(":mouse click " + (r.x + r.width / 2) + " " + (r.y + r.height / 2) + " " + button);

        /// <summary>
        /// Drags from A's centre to B's centre in one command, so the pick-up and drop land on the
        /// two slots the rects stand for.
        /// </summary>
        void Drag(Rect a, Rect b) => _b.App.Line(":mouse drag " + a.center.x + " " + a.center.y + " " + b.center.x + " " + b.center.y);

        // The slot (DX slots to its right) of the item whose stack count reads COUNT: that label is 16 high, 19 above the
        // slot's bottom and 6 short of its width, in the screen's scale.
        static Rect Slot(string count, int dx = 0)
        {
            // Takes the last drawn COUNT text that is wider than 30 and lower than 30, which keeps
            // out headings and big labels that carry the same digits; it throws when no such label
            // is drawn.
            Rect l = EngineHost.LastRepaint.Last(d => d.Text == count && d.Rect.width > 30f && d.Rect.height < 30f).Rect;
            // K is the screen's scale from the label's design height of 16. A label 58 wide and 16
            // high gives k = 1 and a 64-wide square cell.
            float k = l.height / 16f, cell = l.width + 6f * k;
            // Steps DX cells plus a 6-unit gap to the right and goes up from the label's foot to
            // the cell's top: with the label at (100, 200) and dx = 1 the slot is (170, 155, 64,
            // 64).
            return new Rect(l.x + dx * (cell + 6f * k), l.y + 19f * k - cell, cell, cell);
        }

        [Fact]
        public void HudShowsVitalsHotbarAndTopLeftMessagesInTheFeed()
        {
            // InWorld is called first in every test, so each one starts with the local player in
            // the world.
            _b.InWorld();
            MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, "Wood", 3);
            // Three frames let the message reach the feed and the HUD repaint before Drawn looks
            // at LastRepaint.
            _b.App.Frames(3);
            Assert.True(Drawn("Wood x3"), Dump());
            // The vitals, the biome name and the hotbar labels are all drawn by the HUD itself,
            // without any screen being open.
            Assert.True(Drawn("Health") && Drawn("Stamina") && Drawn("MEADOWS"));
            Assert.True(Drawn("Pack") && Drawn("Build"));
            // Under the crosshair: the name and action of what the player looks at.
            Player p = Player.m_localPlayer;
            // The chest is set 2 units in front of the player, so the face command can turn to it
            // and the crosshair text can read it.
            var chest = Object.Instantiate(Catalogue.GetPrefab("piece_chest_wood"), p.transform.position + p.transform.forward * 2f, Quaternion.identity);
            try
            {
                _b.App.Line(":face piece_chest_wood");
                _b.App.Frames(3);
                Assert.True(Drawn("Open") && Drawn("Chest"), Dump());
                // The guardian power taken at the boss's stone reads Ready; the power key gives its effect, then its cooldown.
                _b.App.Line(":power GP_Eikthyr");
                _b.App.Frames(2);
                Assert.True(Drawn("Ready"), Dump());
                _b.App.Line(":key press F");
                _b.App.Frames(2);
                // After the power key the bar shows two times at once and no longer Ready; the
                // test checks only that both texts are drawn.
                Assert.True(Drawn("5:00") && Drawn("20:00") && !Drawn("Ready"), Dump());
            }
            finally
            {
                Object.Destroy(chest);
                // Clearing the guardian power and its status effect (looked up by the name's
                // stable hash) keeps the Ready check of a later run from meeting a power already
                // on cooldown.
                p.SetGuardianPower("");
                p.GetSEMan().RemoveStatusEffect("GP_Eikthyr".GetStableHashCode());
            }
        }

        [Fact]
        public void ShortcutKeysOpenCharacterAndBuild()
        {
            _b.InWorld();
            // Mark takes the log position now, so Since(mark) returns only the lines written by
            // the keys pressed below.
            int mark = _b.Mark;
            _b.App.Line(":key press K");
            // Key presses are asserted right away, with no frames in between, so the K shortcut
            // shows the inventory within the one command.
            Assert.True(InventoryGui.IsVisible());
            Assert.True(Drawn("Character"));
            _b.App.Line(":key press Escape");
            Assert.False(InventoryGui.IsVisible());
            _b.App.Line(":key press B");
            // With no hammer in the pack B opens nothing and only writes the hint to the log,
            // which is why the check reads the log and not the screen.
            Assert.Contains(_b.Since(mark), l => l.Contains("You need a building tool, like a hammer."));
        }

        [Fact]
        public void InventorySortOrdersThePackByTypeThenName()
        {
            Player p = _b.InWorld();
            Inventory inv = p.GetInventory();
            // Each AddItem gives back the item it made, so the test can set and read that item's
            // grid position after the sort.
            var wood = inv.AddItem("Wood", 5, 1, 0, 0L, "", false, true);
            var stone = inv.AddItem("Stone", 4, 1, 0, 0L, "", false, true);
            var amber = inv.AddItem("Amber", 2, 1, 0, 0L, "", false, true);
            // The items start in reverse name order and over two rows, so an unsorted pack would
            // fail the order check below.
            wood.m_gridPos = new Vector2i(0, 2); stone.m_gridPos = new Vector2i(3, 1); amber.m_gridPos = new Vector2i(5, 2);
            try
            {
                _b.App.Line(":key press Tab");
                Assert.True(InventoryGui.IsVisible());
                _b.App.Line(":click Pack");
                _b.App.Line(":click Sort");
                // Sorts by row then column, as y * 100 + x, which holds while rows are under 100
                // wide: amber at (0,1) weighs 100, stone at (1,1) weighs 101.
                var order = new[] { amber, stone, wood }.OrderBy(i => i.m_gridPos.y * 100 + i.m_gridPos.x).ToList();
                Assert.Equal(new[] { amber, stone, wood }, order);
                // Amber must also end up in row 1 or below, so sorting never moves it into row 0.
                Assert.True(amber.m_gridPos.y >= 1);
                _b.App.Line(":key press Escape");
                Assert.False(InventoryGui.IsVisible());
            }
            finally { inv.RemoveItem(wood); inv.RemoveItem(stone); inv.RemoveItem(amber); }
        }

        [Fact]
        public void TraderBuysForCoinsAndSellsValuables()
        {
            Player p = _b.InWorld();
            Inventory inv = p.GetInventory();
            // The trader is spawned 2 units ahead of the player and called directly with Interact,
            // so the store opens without aiming at it.
            var trader = Object.Instantiate(Catalogue.GetPrefab("Haldor"), p.transform.position + p.transform.forward * 2f, Quaternion.identity).GetComponent<Trader>();
            // Thirty coins pay for one bait bundle and leave 20, as the asserts below expect.
            inv.AddItem("Coins", 30, 1, 0, 0L, "", false, true);
            try
            {
                Assert.True(trader.Interact(p, false, false));
                _b.App.Frames(3);
                Assert.True(StoreGui.IsVisible());
                Assert.True(Drawn("Fishing bait"));
                Rect row = EngineHost.LastRepaint.Last(d => d.Text != null && d.Text.StartsWith("Fishing bait")).Rect;
                // Picks the Buy button on the bait row: a Buy whose centre is less than 36 units
                // from the row's centre in height, the last one if several match.
                var buy = EngineHost.LastRepaint.Where(d => d.Text == "Buy" && Mathf.Abs(d.Rect.center.y - row.center.y) < 36f).Last();
                Click(buy.Rect);
                Assert.Equal(20, inv.CountItems("$item_fishingbait"));
                // A bait purchase gives 20 bait and costs 10 of the 30 coins.
                Assert.Equal(20, inv.CountItems("$item_coins"));

                var amber = inv.AddItem("Amber", 3, 1, 0, 0L, "", false, true);
                _b.App.Line(":click Sell");
                _b.App.Frames(2);
                // In the Sell list only the amber is offered, so the last Sell text drawn is that
                // row's button, not the tab just clicked.
                var sell = EngineHost.LastRepaint.Where(d => d.Text == "Sell").Last();
                Click(sell.Rect);
                Assert.False(inv.ContainsItem(amber));
                // Selling the stack of three pays three times the item's shared value on top of
                // the 20 coins left.
                Assert.Equal(20 + 3 * amber.m_shared.m_value, inv.CountItems("$item_coins"));
            }
            finally
            {
                // The store is hidden and frames run before the trader is destroyed, so the screen
                // closes while the trader still exists.
                StoreGui.instance.Hide();
                _b.App.Frames(3);
                ZNetScene.instance.Destroy(trader.gameObject);
                // Removing by name with the full count clears the stacks the trades made, however
                // they were split.
                foreach (string n in new[] { "$item_coins", "$item_fishingbait", "$item_amber" }) inv.RemoveItem(n, inv.CountItems(n), -1, true);
            }
        }
            /// <summary>
            /// The chest's inventory is kept as box, so the test can check both sides of every
            /// move.
            /// </summary>
            [Fact]
        public void ChestScreenSendsDragsSplitsStacksTakesAllAndEquipsEatsDrops()
        {
            Player p = _b.InWorld();
            Inventory inv = p.GetInventory();
            var wood = inv.AddItem("Wood", 19, 1, 0, 0L, "", false, true);
            var stone = inv.AddItem("Stone", 17, 1, 0, 0L, "", false, true);
            var berry = inv.AddItem("Raspberry", 13, 1, 0, 0L, "", false, true);
            var axe = inv.AddItem("AxeStone", 1, 1, 0, 0L, "", false, true);
            // All four items sit in row 3 with distinct counts, so Slot can find each by its count
            // label alone.
            wood.m_gridPos = new Vector2i(0, 3); stone.m_gridPos = new Vector2i(3, 3); berry.m_gridPos = new Vector2i(5, 3); axe.m_gridPos = new Vector2i(6, 3);
            var chest = Object.Instantiate(Catalogue.GetPrefab("piece_chest_wood"), p.transform.position + p.transform.forward * 2f, Quaternion.identity).GetComponent<Container>();
            Inventory box = chest.GetInventory();
            try
            {
                Assert.True(chest.Interact(p, false, false));
                _b.App.Frames(3);
                // Interact opens the chest screen; its two bulk buttons prove the chest side is
                // drawn.
                Assert.True(Drawn("Take all") && Drawn("Stack to chest"), Dump());
                // Ctrl-click sends the stack into the chest; a drag moves it to the next chest slot.
                _b.App.Line(":key down LeftControl");
                // Control held during the click sends the whole stone stack across, after which
                // the only "17" label drawn is in the chest.
                Click(Slot("17"));
                _b.App.Line(":key up LeftControl");
                Assert.Equal(17, box.CountItems("$item_stone"));
                Assert.Equal(0, inv.CountItems("$item_stone"));
                var boxed = box.GetAllItems()[0];
                int x0 = boxed.m_gridPos.x;
                // Moving one slot right in the chest must add exactly one to the stone's x.
                Drag(Slot("17"), Slot("17", 1));
                Assert.Equal(x0 + 1, boxed.m_gridPos.x);
                // Shift-drag takes half of the wood to the next free slot.
                _b.App.Line(":key down LeftShift");
                // Shift held during the drag splits the wood: 19 becomes 9 left in place and 10 in
                // the target slot.
                Drag(Slot("19"), Slot("19", 1));
                _b.App.Line(":key up LeftShift");
                Assert.Equal(new[] { 9, 10 }, inv.GetAllItems().Where(i => i.m_shared.m_name == "$item_wood").Select(i => i.m_stack).OrderBy(n => n));
                // Stack to chest puts what the chest already holds into it; Take all empties it.
                inv.AddItem("Stone", 2, 1, 0, 0L, "", false, true);
                _b.App.Line(":click Stack to chest");
                Assert.Equal(19, box.CountItems("$item_stone"));
                _b.App.Line(":click Take all");
                // Take all must leave the chest empty and bring all 19 stones back into the pack.
                Assert.Equal(0, box.NrOfItems());
                Assert.Equal(19, inv.CountItems("$item_stone"));
                // The detail panel's action and Drop buttons.
                Click(Slot("13"));
                _b.App.Line(":click Eat");
                Assert.Equal(12, inv.CountItems("$item_raspberry"));
                // After eating, the raspberry label reads 12, and one slot to its right is the axe
                // at (6,3).
                Click(Slot("12", 1));
                _b.App.Line(":click Equip");
                Assert.True(p.IsItemEquiped(axe));
                // The wood was split into 9 and 10, so "19" now marks only the stones, and Drop
                // takes all of them out of the pack.
                Click(Slot("19"));
                _b.App.Line(":click Drop");
                Assert.Equal(0, inv.CountItems("$item_stone"));
            }
            finally
            {
                // The screen is closed and frames run before the chest is destroyed, so the screen
                // is not left holding the chest.
                if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
                _b.App.Frames(3);
                ZNetScene.instance.Destroy(chest.gameObject);
                if (p.IsItemEquiped(axe)) p.UnequipItem(axe, false);
                inv.RemoveItem(axe);
                foreach (string n in new[] { "$item_wood", "$item_stone", "$item_raspberry" }) inv.RemoveItem(n, inv.CountItems(n), -1, true);
                // Equipping the axe took the club out of hand; the club is equipped again so later
                // tests find it held.
                var club = inv.GetAllItems().First(i => i.m_shared.m_name == "$item_club");
                if (!p.IsItemEquiped(club)) p.EquipItem(club);
            }
        }

        [Fact]
        public void ItemMenuSplitsAStackIntoAFreeSlot()
        {
            Player p = _b.InWorld();
            Inventory inv = p.GetInventory();
            var wood = inv.AddItem("Wood", 7, 1, 0, 0L, "", false, true);
            // The wood is put on a known slot so its "7" label can be right-clicked.
            wood.m_gridPos = new Vector2i(4, 2);
            try
            {
                _b.App.Line(":key press Tab");
                _b.App.Line(":click Pack");
                var count = EngineHost.LastRepaint.Last(d => d.Text == "7");
                // Button 1 is a right-click, which opens the item's menu.
                Click(count.Rect, 1);
                Assert.True(Drawn("Split stack") && Drawn("Give to") && Drawn("Drop"));
                _b.App.Line(":click Split stack");
                _b.App.Line(":click Split");
                var stacks = inv.GetAllItems().Where(i => i.m_shared.m_name == "$item_wood").Select(i => i.m_stack).OrderBy(n => n).ToArray();
                // The split takes half of 7 rounded down, leaving stacks of 3 and 4.
                Assert.Equal(new[] { 3, 4 }, stacks);
                _b.App.Line(":key press Escape");
            }
            finally { inv.RemoveItem("$item_wood", inv.CountItems("$item_wood"), -1, true); }
        }

        [Fact]
        public void ItemMenuGivesToTheOtherHostsPlayerOrDropsAtTheirFeetWhenFull()
        {
            Player p = _b.InWorld();
            Inventory inv = p.GetInventory();
            Vector3 home = p.transform.position;
            var client = new List<string>();
            // Reads the client's output under a lock on the list, since it is read here while the
            // client runs.
            bool Said(string s) { lock (client) return client.Any(l => l.Contains(s)); }
            // Bob fills his pack up to 10 free stones in his last slot.
            string dir = null;
            try
            {
                // The client's script waits, fills Bob's pack with 1490 stones, then keeps him in
                // the world for 60 more while the gifts arrive.
                using (var proc = _b.StartClient("Bob", ":wait 8\n:give Stone 1490\n:wait 60\n", client, out dir))
                {
                    Player bob() => Player.GetAllPlayers().FirstOrDefault(o => o.GetPlayerName() == "Bob");
                    // Waits until Bob's log reports the gift and his player exists here, with a
                    // limit of 40.
                    Assert.True(_b.RunUntil(() => Said("gave 1490 Stone") && bob() != null, 40), "Bob did not fill his pack");
                    // Standing 3 units to Bob's right puts him within reach of Give to.
                    p.TeleportTo(bob().transform.position + Vector3.right * 3f, p.transform.rotation, true);
                    _b.App.Frames(2);
                    // Six stones fit into the last free room of Bob's pack; the 13 wood find no
                    // room, so they are dropped at his feet and his message says so.
                    foreach (var (item, n, got) in new[] { ("Stone", 6, "received 6× Stone from Tester."), ("Wood", 13, "received 13× Wood from Tester (dropped: pack full).") })
                    {
                        var it = inv.AddItem(item, n, 1, 0, 0L, "", false, true);
                        // Both gifts use the same free slot in turn, so Slot finds each one only
                        // by its count.
                        it.m_gridPos = new Vector2i(2, 3);
                        _b.App.Line(":key press Tab");
                        Click(Slot(n.ToString()), 1);
                        _b.App.Line(":click Give to");
                        Assert.True(Drawn("Bob"), Dump());
                        _b.App.Line(":click Give");
                        // The item leaves the pack as soon as Give is clicked, before Bob reports
                        // it.
                        Assert.False(inv.ContainsItem(it));
                        _b.App.Line(":key press Escape");
                        Assert.True(_b.RunUntil(() => Said(got), 10), got);
                    }
                    // Kill(true) ends the client and its child processes, and the wait bounds how
                    // long the test holds on to it.
                    proc.Kill(true);
                    proc.WaitForExit(10000);
                }
            }
            finally
            {
                if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
                p.TeleportTo(home, p.transform.rotation, true);
                foreach (string n in new[] { "$item_wood", "$item_stone" }) inv.RemoveItem(n, inv.CountItems(n), -1, true);
                _b.App.Frames(2);
                // The client's folder is removed last and errors are ignored, so a locked file
                // cannot fail the test after the asserts have passed.
                try { if (dir != null) System.IO.Directory.Delete(dir, true); } catch { }
            }
        }

        [Fact]
        public void WheelFallsBackToTheHotbarEquipsOnReleaseAndATapSwapsBack()
        {
            Player p = _b.InWorld();
            Inventory inv = p.GetInventory();
            var club = inv.GetAllItems().First(i => i.m_shared.m_name == "$item_club");
            // The club must be in hand before the wheel, so the tap at the end has something to
            // swap back to.
            if (!p.IsItemEquiped(club)) p.EquipItem(club);
            var axe = inv.AddItem("AxeStone", 1, 1, 0, 0L, "", false, true);
            var old = inv.GetItemAt(1, 0);
            // Whatever sat in hotbar slot (1,0) is moved out to (7,3), so Alpha2 reaches the axe.
            if (old != null && old != axe) old.m_gridPos = new Vector2i(7, 3);
            axe.m_gridPos = new Vector2i(1, 0);
            club.m_gridPos = new Vector2i(0, 0);
            try
            {
                // Holding G opens the wheel; the two frames let it draw before it is checked.
                _b.App.Line(":key down G");
                _b.App.Frames(2);
                Assert.True(UI.RaldavexWheel.IsOpen);
                // Alpha2 picks the second hotbar slot, and equipping happens only when G is
                // released.
                _b.App.Line(":key press Alpha2");
                _b.App.Line(":key up G");
                Assert.False(UI.RaldavexWheel.IsOpen);
                Assert.True(p.IsItemEquiped(axe));
                // Thirty frames pass so the next G is taken as a fresh tap and not part of the
                // hold before.
                _b.App.Frames(30);
                _b.App.Line(":key press G");
                Assert.True(p.IsItemEquiped(club));
            }
            finally
            {
                if (!p.IsItemEquiped(club)) p.EquipItem(club);
                inv.RemoveItem(axe);
            }
        }
            [Fact]
        public void CraftingMakesAHammerAndBOpensTheBuildScreen()
        {
            Player p = _b.InWorld();
            Inventory inv = p.GetInventory();
            // Three wood and two stone pay exactly for one hammer, so the pack holds none of
            // either after crafting.
            inv.AddItem("Wood", 3, 1, 0, 0L, "", false, true);
            inv.AddItem("Stone", 2, 1, 0, 0L, "", false, true);
            try
            {
                _b.App.Line(":key press Tab");
                _b.App.Line(":key press C");
                Assert.True(Drawn("Hammer"));
                _b.App.Line(":click Hammer");
                _b.App.Line(":click Craft");
                // Four seconds leave time for the craft to finish before the result is counted.
                _b.App.Wait(4f);
                Assert.Equal(1, inv.CountItems("$item_hammer"));
                Assert.Equal(0, inv.CountItems("$item_wood") + inv.CountItems("$item_stone"));
                // B inside the inventory hands over to the build screen.
                _b.App.Line(":key press B");
                // Five frames let the inventory close and the build screen open in its place.
                _b.App.Frames(5);
                Assert.False(InventoryGui.IsVisible());
                Assert.True(Hud.IsPieceSelectionVisible());
                Assert.True(Drawn("Furniture"));
                _b.App.Line(":key press B");
                _b.App.Frames(3);
                Assert.False(Hud.IsPieceSelectionVisible());
                // From the world, B opens it and B closes it again.
                _b.App.Wait(0.5f);
                _b.App.Line(":key press B");
                Assert.True(Hud.IsPieceSelectionVisible());
                _b.App.Line(":key press B");
                // Thirty frames let the closing take effect before the final check.
                _b.App.Frames(30);
                Assert.False(Hud.IsPieceSelectionVisible());
            }
            finally
            {
                var hammer = inv.GetAllItems().FirstOrDefault(i => i.m_shared.m_name == "$item_hammer");
                // The hammer is unequipped before it is removed, so the player does not keep
                // holding an item that has left the pack.
                if (hammer != null) { p.UnequipItem(hammer, false); inv.RemoveItem(hammer); }
                foreach (string n in new[] { "$item_wood", "$item_stone" }) inv.RemoveItem(n, inv.CountItems(n), -1, true);
                var club = inv.GetAllItems().First(i => i.m_shared.m_name == "$item_club");
                if (!p.IsItemEquiped(club)) p.EquipItem(club);
            }
        }

        [Fact]
        public void CraftingCancelKeepsTheMaterialsAndRepairMendsAWornItem()
        {
            Player p = _b.InWorld();
            Inventory inv = p.GetInventory();
            inv.AddItem("Wood", 5, 1, 0, 0L, "", false, true);
            inv.AddItem("Stone", 4, 1, 0, 0L, "", false, true);
            var club = inv.GetAllItems().First(i => i.m_shared.m_name == "$item_club");
            if (!p.IsItemEquiped(club)) p.EquipItem(club);
            // Three attacks must wear the club below its maximum, or the repair check below would
            // prove nothing.
            for (int i = 0; i < 3; i++) _b.App.Line(":attack");     // each swing wears the club
            Assert.True(club.m_durability < club.GetMaxDurability());
            // The bench is spawned 2 units ahead and opened with Interact, so its recipes and
            // repair are on offer.
            var bench = Object.Instantiate(Catalogue.GetPrefab("piece_workbench"), p.transform.position + p.transform.forward * 2f, Quaternion.identity).GetComponent<CraftingStation>();
            try
            {
                Assert.True(bench.Interact(p, false, false));
                _b.App.Frames(3);
                _b.App.Line(":click Stone axe");
                _b.App.Line(":click Craft");
                Assert.True(Drawn("Crafting… (click to cancel)"), Dump());
                // Clicking the crafting text cancels it; the three-second wait covers the time the
                // craft would have taken.
                _b.App.Line(":click Crafting…");
                _b.App.Wait(3f);
                Assert.Equal(0, inv.CountItems("$item_axestone"));
                Assert.Equal(5, inv.CountItems("$item_wood"));
                // A cancelled craft gives back all the materials: 5 wood and 4 stone as before,
                // and no axe.
                Assert.Equal(4, inv.CountItems("$item_stone"));
                _b.App.Line(":click Repair an item");
                Assert.Equal(club.GetMaxDurability(), club.m_durability);
                // After the repair nothing is worn, so the button reads Nothing to repair.
                Assert.True(Drawn("Nothing to repair"));
            }
            finally
            {
                if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
                // The station is cleared from the player before it is destroyed, and durability is
                // set back, so later tests start with a whole club.
                p.SetCraftingStation(null);
                ZNetScene.instance.Destroy(bench.gameObject);
                club.m_durability = club.GetMaxDurability();
                foreach (string n in new[] { "$item_wood", "$item_stone", "$item_axestone" }) inv.RemoveItem(n, inv.CountItems(n), -1, true);
                _b.App.Frames(3);
            }
        }

        [Fact]
        public void BuildScreenDetailShowsTheCostAndSelectAndPlacePicksThePiece()
        {
            Player p = _b.InWorld();
            Inventory inv = p.GetInventory();
            var hammer = inv.AddItem("Hammer", 1, 1, 0, 0L, "", false, true);
            inv.AddItem("Wood", 10, 1, 0, 0L, "", false, true);
            try
            {
                // Half a second in the world before B, so the key opens the build screen.
                _b.App.Wait(0.5f);
                _b.App.Line(":key press B");
                Assert.True(Hud.IsPieceSelectionVisible());
                Click(EngineHost.LastRepaint.First(d => d.Text == "Misc").Rect);
                _b.App.Line(":click Cooking station");
                // The cost line shows the wood held over the 2 needed, so the expected text is
                // built from the live count.
                Assert.True(Drawn("REQUIRES") && Drawn(inv.CountItems("$item_wood") + " / 2") && Drawn("ONCE BUILT") && Drawn("Can burn"), Dump());
                _b.App.Line(":click Select & place");
                _b.App.Frames(3);
                Assert.False(Hud.IsPieceSelectionVisible());
                // Select & place closes the screen and sets the cooking station as the piece to
                // place.
                Assert.Equal("$piece_cookingstation", p.GetSelectedPiece().m_name);
            }
            finally
            {
                if (Hud.IsPieceSelectionVisible()) Hud.HidePieceSelection();
                PutAway(p, hammer, "$item_wood");
            }
        }

        [Fact]
        public void PickerFavouriteIsPickedWithItsDigitAndTPicksTheLookedAtPiece()
        {
            Player p = _b.InWorld();
            Inventory inv = p.GetInventory();
            var hammer = inv.AddItem("Hammer", 1, 1, 0, 0L, "", false, true);
            inv.AddItem("Wood", 10, 1, 0, 0L, "", false, true);
            inv.AddItem("Stone", 10, 1, 0, 0L, "", false, true);
            // The favourites kept in vo_bfav are saved now and put back at the end, since the
            // right-click below changes them.
            p.m_customData.TryGetValue("vo_bfav", out string favs);
            GameObject placed = null;
            try
            {
                p.EquipItem(hammer);
                _b.App.Wait(0.5f);
                // With the hammer in hand, Mouse1 (right mouse) opens the build picker.
                _b.App.Line(":key press Mouse1");
                Assert.True(UI.RaldavexBuildPicker.IsOpen);
                _b.App.Line(":click All");
                // Right-click on the Campfire card (its name sits at the card's foot) makes it a favourite.
                Rect name = EngineHost.LastRepaint.Last(d => d.Text == "Campfire").Rect;
                // Clicks 30 above the name's top in a strip 20 high, inside the card's picture,
                // with the right button.
                Click(new Rect(name.x, name.y - 30f, name.width, 20f), 1);
                Assert.Contains("fire_pit", p.m_customData["vo_bfav"]);
                // A favourite's digit is its place in the "|" list plus one: fire_pit first in the
                // list is picked with Alpha1.
                int slot = p.m_customData["vo_bfav"].Split('|').ToList().IndexOf("fire_pit") + 1;
                _b.App.Line(":key press Alpha" + slot);
                Assert.False(UI.RaldavexBuildPicker.IsOpen);
                Assert.Equal("$piece_fire_pit", p.GetSelectedPiece().m_name);
                // Once the picker has been shut for a moment, T picks the piece looked at: a cooking station placed ahead.
                _b.App.Line(":place piece_cookingstation");
                placed = Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Where(x => x.m_name == "$piece_cookingstation" && x.gameObject.activeInHierarchy).Select(x => x.gameObject).FirstOrDefault();
                Assert.NotNull(placed);
                // Fire pit is set as the chosen piece again, so T must change it to prove it took
                // the looked-at piece.
                p.SetSelectedPiece(p.GetBuildTool().m_pieces.Select(g => g.GetComponent<Piece>()).First(x => x.m_name == "$piece_fire_pit"));
                _b.App.Line(":face piece_cookingstation");
                // Half a second passes after facing, so the picker has been shut long enough for T
                // to act.
                _b.App.Wait(0.5f);
                _b.App.Line(":key press T");
                Assert.Equal("$piece_cookingstation", p.GetSelectedPiece().m_name);
            }
            finally
            {
                if (placed != null) ZNetScene.instance.Destroy(placed);
                UI.RaldavexBuildPicker.Close();
                // Puts back the saved favourites, or removes the key when there were none before.
                if (favs != null) p.m_customData["vo_bfav"] = favs; else p.m_customData.Remove("vo_bfav");
                PutAway(p, hammer, "$item_wood", "$item_stone");
            }
        }

        [Fact]
        public void MapListsNamedPinsFirstThenByDistance()
        {
            Player p = _b.InWorld();
            Vector3 at = p.transform.position;
            // Three pins at 300, 40 and 10 units east; the nearest has no name, so distance alone
            // would put it first.
            var far = Minimap.instance.AddPin(at + new Vector3(300f, 0f, 0f), Minimap.PinType.Icon0, "Far camp", false, false);
            var near = Minimap.instance.AddPin(at + new Vector3(40f, 0f, 0f), Minimap.PinType.Icon1, "Near home", false, false);
            var bare = Minimap.instance.AddPin(at + new Vector3(10f, 0f, 0f), Minimap.PinType.Icon3, "", false, false);
            try
            {
                // The shell's Map tab, as the header and the M key inside other screens open it.
                UI.RaldavexShell.OpenTab(3);
                _b.App.Frames(2);
                Assert.True(Minimap.IsOpen());
                // Reads the list's distance texts, which end in " m" or " km", top to bottom.
                var rows = EngineHost.LastRepaint.Where(d => d.Text != null && (d.Text.EndsWith(" m") || d.Text.EndsWith(" km"))).OrderBy(d => d.Rect.y).Select(d => d.Text).ToList();
                // Named pins come first, nearest first (40 then 300), and the unnamed pin comes
                // last though it is only 10 away.
                Assert.Equal(new[] { "40 m", "300 m", "10 m" }, rows);
                _b.App.Line(":key press Escape");
                Assert.False(Minimap.IsOpen());
            }
            finally { foreach (var pin in new[] { far, near, bare }) Minimap.instance.RemovePin(pin); }
        }
    
        [Fact]
        public void MapScreenSetsTheNewPinTypeCrossesOutPingsFiltersTheListAndSharesThePosition()
        {
            Player p = _b.InWorld();
            Minimap map = Minimap.instance;
            Minimap.PinData pin = null;
            try
            {
                _b.App.Line(":key press M");
                Assert.True(Minimap.IsOpen());
                // The "new pin" buttons sit in a row under their heading, 44 wide with 6 between, in the screen's scale.
                Rect share = EngineHost.LastRepaint.Last(d => d.Text == "Share my position").Rect;
                Rect head = EngineHost.LastRepaint.First(d => d.Text != null && d.Text.Replace("\u200A", "").Replace(" ", "") == "NEWPIN").Rect;
                // K is the screen's scale from the Share button's design height of 48.
                float k = share.height / 48f;
                // The first button sits 6 in from the heading's x, so x + 50 is the second button
                // of the row, whose type the pin below must carry.
                Click(new Rect(head.x + 50f * k, head.y + 22f * k, 44f * k, 44f * k));
                // A double-click on the map (just above its help line) places the pin and asks its name.
                Rect spot = EngineHost.LastRepaint.Last(d => d.Text != null && d.Text.StartsWith("Double-click")).Rect;
                // The map point is 100 scaled units above the help line, so the clicks land on the
                // map itself.
                spot.y -= 100f * k;
                Click(spot);
                // Two clicks in a row on one spot are the double-click that places the pin and
                // opens the name field.
                Click(spot);
                _b.App.Line(":type Camp");
                _b.App.Line(":key press Return");
                pin = map.GetPins().Single(x => x.m_name == "Camp");
                // The pin takes the type chosen with the button, not the default.
                Assert.Equal(Minimap.PinType.Icon1, pin.m_type);
                Assert.True(Drawn("Camp"), Dump());
                // A click on the pin crosses it out, dimmed in the list; a second click brings it back.
                Color Row() => EngineHost.LastRepaint.Last(d => d.Text == "Camp").Color;
                Click(spot);
                // N500 is the colour of a crossed-out row; the second click must give the row
                // another colour.
                Assert.True(pin.m_checked && Row() == UI.Raldavex.N500);
                Click(spot);
                Assert.True(!pin.m_checked && Row() != UI.Raldavex.N500);
                // A middle-click pings the point: a Ping pin for a few seconds, never a row of the list.
                int rows = EngineHost.LastRepaint.Count(d => d.Text != null && d.Text.EndsWith(" m"));
                Click(spot, 2);
                Assert.Contains(map.GetPins(), x => x.m_type == Minimap.PinType.Ping);
                Assert.Equal(rows, EngineHost.LastRepaint.Count(d => d.Text != null && d.Text.EndsWith(" m")));
                // Nine seconds outlast the ping, which must then be gone from the map's pins.
                _b.App.Wait(9f);
                Assert.DoesNotContain(map.GetPins(), x => x.m_type == Minimap.PinType.Ping);
                // The Home chip hides home pins from the map and the list, and shows them again.
                Rect chip = EngineHost.LastRepaint.First(d => d.Text == "Home").Rect;
                Click(chip);
                Assert.False(Drawn("Camp"));
                Click(chip);
                Assert.True(Drawn("Camp"));
                // The switch shares the position in the player list the others get.
                bool Shared() => ZNet.instance.GetPlayerList().Any(i => i.m_name == p.GetPlayerName() && i.m_publicPosition);
                // The switch sits 12 past the Share text's right edge, 40 wide and 22 high,
                // centred on it in height.
                Rect toggle = new Rect(share.xMax + 12f * k, share.center.y - 11f * k, 40f * k, 22f * k);
                Click(toggle);
                // The 1.2-second wait lets the change reach the player list the host hands out.
                _b.App.Wait(1.2f);
                Assert.True(map.m_publicPosition.isOn && Shared());
                Click(toggle);
                _b.App.Wait(1.2f);
                Assert.False(map.m_publicPosition.isOn || Shared());
            }
            finally
            {
                map.RemovePin(pin);
                // Pressing the first icon button sets the new pin type back, and the small map
                // mode closes the big map.
                map.OnPressedIcon0();
                map.m_publicPosition.isOn = false;
                map.SetMapMode(Minimap.MapMode.Small);
                _b.App.Frames(2);
            }
        }

        [Fact]
        public void VirtualPadRunsPadTxtAndItsBButtonClosesTheInventory()
        {
            _b.InWorld();
            // The pad script folder sits under BepInEx's config path, and the folder is created
            // first so the file can be written.
            string dir = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "GalbeBex");
            System.IO.Directory.CreateDirectory(dir);
            int mark = _b.Mark;
            // Turning PadDebug on makes the game read pad.txt; the flag is set back in finally.
            UI.PadDebug.Enabled.Value = true;
            try
            {
                _b.App.Line(":key press Tab");
                Assert.True(InventoryGui.IsVisible());
                // The script waits, dumps the focus state, presses B, then waits again; B must
                // close the open inventory.
                System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "pad.txt"), "wait 0.3\ndump\nb\nwait 0.5\n");
                _b.App.Wait(2f);
                // Reading the script leaves pad.txt.done next to it, which shows the whole script
                // ran.
                Assert.True(System.IO.File.Exists(System.IO.Path.Combine(dir, "pad.txt.done")));
                string[] log = _b.Since(mark);
                Assert.Contains(log, l => l.Contains("PadDebug: virtual gamepad added."));
                Assert.Contains(log, l => l.Contains("focusable, focus"));
                Assert.False(InventoryGui.IsVisible());
                Assert.True(UI.RaldavexPad.On);
            }
            finally
            {
                UI.PadDebug.Enabled.Value = false;
                // The virtual pad is switched off again, so later tests run on mouse and keyboard.
                foreach (var g in UnityEngine.InputSystem.Gamepad.all.ToArray()) UnityEngine.InputSystem.InputSystem.DisableDevice(g);
                if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
                _b.App.Frames(3);
            }
        }
    
        [Fact]
        public void GamepadMovesTheFocusRingSwapsWithASwitchesTabsWithLbRbAndClosesWithB()
        {
            Player p = _b.InWorld();
            Inventory inv = p.GetInventory();
            var wood = inv.AddItem("Wood", 17, 1, 0, 0L, "", false, true);
            var stone = inv.AddItem("Stone", 15, 1, 0, 0L, "", false, true);
            // Wood and stone lie side by side in row 2, so one Right after picking up the wood
            // reaches the stone.
            wood.m_gridPos = new Vector2i(1, 2); stone.m_gridPos = new Vector2i(2, 2);
            try
            {
                _b.App.Line(":pad press Y");
                // The Y pad button opens the inventory and puts the UI in pad mode.
                Assert.True(InventoryGui.IsVisible() && UI.RaldavexPad.On);
                // The D-pad walks the focus ring (in the screen's units) onto the wood; focus alone selects it.
                Rect slot = Slot("17");
                // The pad's focus point is in design units; k, from the label height of 16, turns
                // it into screen units like the slot.
                float k = EngineHost.LastRepaint.Last(d => d.Text == "17").Rect.height / 16f;
                // At most twelve presses: across first while the point is more than half a slot
                // wide away, then up or down. With the slot centred at x 300, 64 wide, and focus
                // at x 150, it presses Right.
                for (int i = 0; i < 12 && !slot.Contains(UI.RaldavexPad.Point.Value * k); i++)
                {
                    Vector2 f = UI.RaldavexPad.Point.Value * k;
                    _b.App.Line(":pad press " + (Mathf.Abs(slot.center.x - f.x) > slot.width / 2f ? (slot.center.x > f.x ? "Right" : "Left") : (slot.center.y > f.y ? "Down" : "Up")));
                }
                Assert.True(slot.Contains(UI.RaldavexPad.Point.Value * k));
                Assert.True(Drawn("Material"), Dump());
                // A picks it up, Right and A put it on the stone, which trades places.
                _b.App.Line(":pad press A");
                _b.App.Line(":pad press Right");
                _b.App.Line(":pad press A");
                Assert.Equal(2, wood.m_gridPos.x);
                Assert.Equal(1, stone.m_gridPos.x);
                // RB goes to the next tab, showing RECIPES; LB comes back to PACK.
                _b.App.Line(":pad press RB");
                Assert.True(Drawn("RECIPES"));
                _b.App.Line(":pad press LB");
                Assert.True(Drawn("PACK"));
                _b.App.Line(":pad press B");
                Assert.False(InventoryGui.IsVisible());
            }
            finally
            {
                // The pad is turned off first, so the rest of the run goes back to mouse and
                // keyboard.
                _b.App.Line(":pad off");
                if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
                _b.App.Frames(2);
                foreach (string n in new[] { "$item_wood", "$item_stone" }) inv.RemoveItem(n, inv.CountItems(n), -1, true);
            }
        }

        [Fact]
        public void PickerSearchEnterSelectsAndPlacingGoesToRecent()
        {
            Player p = _b.InWorld();
            Inventory inv = p.GetInventory();
            var hammer = inv.AddItem("Hammer", 1, 1, 0, 0L, "", false, true);
            inv.AddItem("Wood", 10, 1, 0, 0L, "", false, true);
            GameObject placed = null;
            try
            {
                // Equipping the hammer puts the player in place mode, which Mouse1 needs to open
                // the picker.
                p.EquipItem(hammer);
                _b.App.Frames(2);
                Assert.True(p.InPlaceMode());
                _b.App.Line(":key press Mouse1");
                Assert.True(UI.RaldavexBuildPicker.IsOpen);
                _b.App.Line(":click Search every piece");
                _b.App.Line(":type workbench");
                // Return in the search field picks the first match and closes the picker.
                _b.App.Line(":key press Return");
                Assert.False(UI.RaldavexBuildPicker.IsOpen);
                Piece sel = p.GetSelectedPiece();
                Assert.Equal("Workbench", Localization.instance.Localize(sel.m_name));
                // Placing the piece records it in vo_brec, the list of recently placed pieces.
                Assert.True(p.TryPlacePiece(sel));
                Assert.Contains("piece_workbench", p.m_customData["vo_brec"]);
                // One frame lets the placed piece appear in the scene before it is searched for,
                // so it can be destroyed.
                _b.App.Frames(1);
                placed = Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Where(x => x.m_name == sel.m_name && x.gameObject.activeInHierarchy).Select(x => x.gameObject).FirstOrDefault();
            }
            finally
            {
                if (placed != null) ZNetScene.instance.Destroy(placed);
                UI.RaldavexBuildPicker.Close();
                // Clearing keyboardControl takes focus off the search field, so a later test's
                // keys are not typed into it.
                GUIUtility.keyboardControl = 0;
                PutAway(p, hammer, "$item_wood");
            }
        }

        /// <summary>Takes the hammer and the named items out of the pack again and puts the club back in hand.</summary>
        void PutAway(Player p, ItemDrop.ItemData hammer, params string[] items)
        {
            // Twenty frames pass before unequipping, so that is not the first thing after the
            // test's last action.
            _b.App.Frames(20);
            Inventory inv = p.GetInventory();
            p.UnequipItem(hammer, false);
            inv.RemoveItem(hammer);
            // Each named item is taken out with its whole count, however many stacks it lies in.
            foreach (string n in items) inv.RemoveItem(n, inv.CountItems(n), -1, true);
            // First throws when the pack holds no club, so the club must never be removed by a
            // test.
            var club = inv.GetAllItems().First(i => i.m_shared.m_name == "$item_club");
            if (!p.IsItemEquiped(club)) p.EquipItem(club);
            // Two frames let the club come back into hand before the next test.
            _b.App.Frames(2);
        }
    }
}
