using System.Linq;
using UnityEngine;
using Xunit;

namespace GalbeBex.Tests
{
    [Collection("host")]
    public class ScreenTests
    {
        readonly Booted _b;
        public ScreenTests(Booted b) { _b = b; }

        // Spaced capitals are drawn with hair spaces between the letters.
        static bool Drawn(string text) => EngineHost.LastRepaint.Any(d => d.Text != null && d.Text.Replace("\u200A", "").Contains(text));

        static string Dump() => string.Join("|", EngineHost.LastRepaint.Where(d => !string.IsNullOrEmpty(d.Text)).Select(d => d.Text)) + " windows " + string.Join(",", EngineHost.OpenWindows);

        void Click(Rect r, int button = 0) => _b.App.Line(":mouse click " + (r.x + r.width / 2) + " " + (r.y + r.height / 2) + " " + button);

        [Fact]
        public void HudShowsVitalsHotbarAndTopLeftMessagesInTheFeed()
        {
            _b.InWorld();
            MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, "Wood", 3);
            _b.App.Frames(3);
            Assert.True(Drawn("Wood x3"), Dump());
            Assert.True(Drawn("Health") && Drawn("Stamina") && Drawn("MEADOWS"));
            Assert.True(Drawn("Pack") && Drawn("Build"));
        }

        [Fact]
        public void ShortcutKeysOpenCharacterAndBuild()
        {
            _b.InWorld();
            int mark = _b.Mark;
            _b.App.Line(":key press K");
            Assert.True(InventoryGui.IsVisible());
            Assert.True(Drawn("Character"));
            _b.App.Line(":key press Escape");
            Assert.False(InventoryGui.IsVisible());
            _b.App.Line(":key press B");
            Assert.Contains(_b.Since(mark), l => l.Contains("You need a building tool, like a hammer."));
        }

        [Fact]
        public void InventorySortOrdersThePackByTypeThenName()
        {
            Player p = _b.InWorld();
            Inventory inv = p.GetInventory();
            var wood = inv.AddItem("Wood", 5, 1, 0, 0L, "", false, true);
            var stone = inv.AddItem("Stone", 4, 1, 0, 0L, "", false, true);
            var amber = inv.AddItem("Amber", 2, 1, 0, 0L, "", false, true);
            wood.m_gridPos = new Vector2i(0, 2); stone.m_gridPos = new Vector2i(3, 1); amber.m_gridPos = new Vector2i(5, 2);
            try
            {
                _b.App.Line(":key press Tab");
                Assert.True(InventoryGui.IsVisible());
                _b.App.Line(":click Pack");
                _b.App.Line(":click Sort");
                var order = new[] { amber, stone, wood }.OrderBy(i => i.m_gridPos.y * 100 + i.m_gridPos.x).ToList();
                Assert.Equal(new[] { amber, stone, wood }, order);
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
            var trader = Object.Instantiate(Catalogue.GetPrefab("Haldor"), p.transform.position + p.transform.forward * 2f, Quaternion.identity).GetComponent<Trader>();
            inv.AddItem("Coins", 30, 1, 0, 0L, "", false, true);
            try
            {
                Assert.True(trader.Interact(p, false, false));
                _b.App.Frames(3);
                Assert.True(StoreGui.IsVisible());
                Assert.True(Drawn("Fishing bait"));
                Rect row = EngineHost.LastRepaint.Last(d => d.Text != null && d.Text.StartsWith("Fishing bait")).Rect;
                var buy = EngineHost.LastRepaint.Where(d => d.Text == "Buy" && Mathf.Abs(d.Rect.center.y - row.center.y) < 36f).Last();
                Click(buy.Rect);
                Assert.Equal(20, inv.CountItems("$item_fishingbait"));
                Assert.Equal(20, inv.CountItems("$item_coins"));

                var amber = inv.AddItem("Amber", 3, 1, 0, 0L, "", false, true);
                _b.App.Line(":click Sell");
                _b.App.Frames(2);
                var sell = EngineHost.LastRepaint.Where(d => d.Text == "Sell").Last();
                Click(sell.Rect);
                Assert.False(inv.ContainsItem(amber));
                Assert.Equal(20 + 3 * amber.m_shared.m_value, inv.CountItems("$item_coins"));
            }
            finally
            {
                StoreGui.instance.Hide();
                _b.App.Frames(3);
                Object.Destroy(trader.gameObject);
                foreach (string n in new[] { "$item_coins", "$item_fishingbait", "$item_amber" }) inv.RemoveItem(n, inv.CountItems(n), -1, true);
            }
        }
            [Fact]
        public void ItemMenuSplitsAStackIntoAFreeSlot()
        {
            Player p = _b.InWorld();
            Inventory inv = p.GetInventory();
            var wood = inv.AddItem("Wood", 7, 1, 0, 0L, "", false, true);
            wood.m_gridPos = new Vector2i(4, 2);
            try
            {
                _b.App.Line(":key press Tab");
                _b.App.Line(":click Pack");
                var count = EngineHost.LastRepaint.Last(d => d.Text == "7");
                Click(count.Rect, 1);
                Assert.True(Drawn("Split stack") && Drawn("Give to") && Drawn("Drop"));
                _b.App.Line(":click Split stack");
                _b.App.Line(":click Split");
                var stacks = inv.GetAllItems().Where(i => i.m_shared.m_name == "$item_wood").Select(i => i.m_stack).OrderBy(n => n).ToArray();
                Assert.Equal(new[] { 3, 4 }, stacks);
                _b.App.Line(":key press Escape");
            }
            finally { inv.RemoveItem("$item_wood", inv.CountItems("$item_wood"), -1, true); }
        }

        [Fact]
        public void WheelFallsBackToTheHotbarEquipsOnReleaseAndATapSwapsBack()
        {
            Player p = _b.InWorld();
            Inventory inv = p.GetInventory();
            var club = inv.GetAllItems().First(i => i.m_shared.m_name == "$item_club");
            if (!p.IsItemEquiped(club)) p.EquipItem(club);
            var axe = inv.AddItem("AxeStone", 1, 1, 0, 0L, "", false, true);
            var old = inv.GetItemAt(1, 0);
            if (old != null && old != axe) old.m_gridPos = new Vector2i(7, 3);
            axe.m_gridPos = new Vector2i(1, 0);
            club.m_gridPos = new Vector2i(0, 0);
            try
            {
                _b.App.Line(":key down G");
                _b.App.Frames(2);
                Assert.True(UI.RaldavexWheel.IsOpen);
                _b.App.Line(":key press Alpha2");
                _b.App.Line(":key up G");
                Assert.False(UI.RaldavexWheel.IsOpen);
                Assert.True(p.IsItemEquiped(axe));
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
            inv.AddItem("Wood", 3, 1, 0, 0L, "", false, true);
            inv.AddItem("Stone", 2, 1, 0, 0L, "", false, true);
            try
            {
                _b.App.Line(":key press Tab");
                _b.App.Line(":key press C");
                Assert.True(Drawn("Hammer"));
                _b.App.Line(":click Hammer");
                _b.App.Line(":click Craft");
                _b.App.Wait(4f);
                Assert.Equal(1, inv.CountItems("$item_hammer"));
                Assert.Equal(0, inv.CountItems("$item_wood") + inv.CountItems("$item_stone"));
                // B inside the inventory hands over to the build screen.
                _b.App.Line(":key press B");
                _b.App.Frames(5);
                Assert.False(InventoryGui.IsVisible());
                Assert.True(Hud.IsPieceSelectionVisible());
                Assert.True(Drawn("Workbench"));
                _b.App.Line(":key press B");
                _b.App.Frames(3);
                Assert.False(Hud.IsPieceSelectionVisible());
                // From the world, B opens it and B closes it again.
                _b.App.Wait(0.5f);
                _b.App.Line(":key press B");
                Assert.True(Hud.IsPieceSelectionVisible());
                _b.App.Line(":key press B");
                _b.App.Frames(30);
                Assert.False(Hud.IsPieceSelectionVisible());
            }
            finally
            {
                var hammer = inv.GetAllItems().FirstOrDefault(i => i.m_shared.m_name == "$item_hammer");
                if (hammer != null) { p.UnequipItem(hammer, false); inv.RemoveItem(hammer); }
                foreach (string n in new[] { "$item_wood", "$item_stone" }) inv.RemoveItem(n, inv.CountItems(n), -1, true);
                var club = inv.GetAllItems().First(i => i.m_shared.m_name == "$item_club");
                if (!p.IsItemEquiped(club)) p.EquipItem(club);
            }
        }

        [Fact]
        public void MapListsNamedPinsFirstThenByDistance()
        {
            Player p = _b.InWorld();
            Vector3 at = p.transform.position;
            var far = Minimap.instance.AddPin(at + new Vector3(300f, 0f, 0f), Minimap.PinType.Icon0, "Far camp", false, false);
            var near = Minimap.instance.AddPin(at + new Vector3(40f, 0f, 0f), Minimap.PinType.Icon1, "Near home", false, false);
            var bare = Minimap.instance.AddPin(at + new Vector3(10f, 0f, 0f), Minimap.PinType.Icon3, "", false, false);
            try
            {
                // The shell's Map tab, as the header and the M key inside other screens open it.
                UI.RaldavexShell.OpenTab(3);
                _b.App.Frames(2);
                Assert.True(Minimap.IsOpen());
                var rows = EngineHost.LastRepaint.Where(d => d.Text != null && (d.Text.EndsWith(" m") || d.Text.EndsWith(" km"))).OrderBy(d => d.Rect.y).Select(d => d.Text).ToList();
                Assert.Equal(new[] { "40 m", "300 m", "10 m" }, rows);
                _b.App.Line(":key press Escape");
                Assert.False(Minimap.IsOpen());
            }
            finally { foreach (var pin in new[] { far, near, bare }) Minimap.instance.RemovePin(pin); }
        }
    
        [Fact]
        public void VirtualPadRunsPadTxtAndItsBButtonClosesTheInventory()
        {
            _b.InWorld();
            string dir = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "GalbeBex");
            System.IO.Directory.CreateDirectory(dir);
            int mark = _b.Mark;
            UI.PadDebug.Enabled.Value = true;
            try
            {
                _b.App.Line(":key press Tab");
                Assert.True(InventoryGui.IsVisible());
                System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "pad.txt"), "wait 0.3\ndump\nb\nwait 0.5\n");
                _b.App.Wait(2f);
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
        public void PickerSearchEnterSelectsAndPlacingGoesToRecent()
        {
            Player p = _b.InWorld();
            Inventory inv = p.GetInventory();
            var hammer = inv.AddItem("Hammer", 1, 1, 0, 0L, "", false, true);
            inv.AddItem("Wood", 10, 1, 0, 0L, "", false, true);
            GameObject placed = null;
            try
            {
                p.EquipItem(hammer);
                _b.App.Frames(2);
                Assert.True(p.InPlaceMode());
                _b.App.Line(":key press Mouse1");
                Assert.True(UI.RaldavexBuildPicker.IsOpen);
                _b.App.Line(":click Search every piece");
                _b.App.Line(":type workbench");
                _b.App.Line(":key press Return");
                Assert.False(UI.RaldavexBuildPicker.IsOpen);
                Piece sel = p.GetSelectedPiece();
                Assert.Equal("Workbench", Localization.instance.Localize(sel.m_name));
                Assert.True(p.TryPlacePiece(sel));
                Assert.Contains("piece_workbench", p.m_customData["vo_brec"]);
                _b.App.Frames(1);
                placed = Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Where(x => x.m_name == sel.m_name && x.gameObject.activeInHierarchy).Select(x => x.gameObject).FirstOrDefault();
            }
            finally
            {
                if (placed != null) Object.Destroy(placed);
                UI.RaldavexBuildPicker.Close();
                GUIUtility.keyboardControl = 0;
                _b.App.Frames(20);
                p.UnequipItem(hammer, false);
                inv.RemoveItem(hammer);
                inv.RemoveItem("$item_wood", inv.CountItems("$item_wood"), -1, true);
                var club = inv.GetAllItems().First(i => i.m_shared.m_name == "$item_club");
                if (!p.IsItemEquiped(club)) p.EquipItem(club);
                _b.App.Frames(2);
            }
        }
    }
}
