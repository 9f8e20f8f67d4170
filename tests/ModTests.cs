using System.Collections.Generic;
using System.Linq;
using GalbeBex.Compat;
using UnityEngine;
using Xunit;

namespace GalbeBex.Tests
{
    [Collection("host")]
    public class ModTests
    {
        readonly Booted _b;
        public ModTests(Booted b) { _b = b; }

        static bool Drawn(string text) => EngineHost.LastRepaint.Any(d => d.Text != null && d.Text.Contains(text));

        [Fact]
        public void WithoutOtherModsNothingOfThemShowsAndNothingFails()
        {
            Player p = _b.InWorld();
            var club = p.GetInventory().GetAllItems().First();
            Assert.Empty(ModCompat.Active);
            Assert.Null(ModCompat.Look(club));
            Assert.Empty(ModCompat.ConfigPanels());
            Assert.False(ModCompat.StepAside("pause", true));
            Assert.Equal(club.GetTooltip(-1), ModCompat.Tooltip(club));
            int mark = _b.Mark;
            _b.App.Line(":key press Tab");
            _b.App.Line(":key press Escape");
            Assert.DoesNotContain(_b.Since(mark), l => l.Contains("Mods: ") || l.Contains("Exception"));
        }

        [Fact]
        public void AForeignPanelUnderTheTraderIsOfferedAndRestyled()
        {
            Player p = _b.InWorld();
            var trader = Object.Instantiate(Catalogue.GetPrefab("Haldor"), p.transform.position + p.transform.forward * 2f, Quaternion.identity).GetComponent<Trader>();
            var panel = new GameObject("TestModPanel", typeof(RectTransform));
            panel.transform.SetParent(StoreGui.instance.transform, false);
            int mark = _b.Mark;
            try
            {
                trader.Interact(p, false, false);
                _b.App.Frames(20);
                Assert.True(Drawn("Bounties & secret stash"));
                _b.App.Line(":click Bounties & secret stash");
                Assert.True(Drawn("Back to trader"));
                Assert.False(Drawn("Fishing bait"));
                _b.App.Line(":click Back to trader");
                Assert.True(Drawn("Fishing bait"));
                Assert.Contains(_b.Since(mark), l => l.Contains("Mods: restyling window TestModPanel."));
            }
            finally
            {
                StoreGui.instance.Hide();
                _b.App.Frames(3);
                Object.Destroy(panel);
                Object.Destroy(trader.gameObject);
                _b.App.Frames(1);
            }
        }

        [Fact]
        public void JsonReadsTooltipDataAndGivesNullOrDefaultsOnBadInput()
        {
            object root = Json.Parse("{\"IsMagic\":true,\"RarityName\":\"Rare\",\"Effects\":[{\"Text\":\"+5% speed\",\"Marker\":\"Plain\"}],\"Sockets\":{\"Count\":2,\"Used\":1}}");
            Assert.True(Json.Bool(root, "IsMagic"));
            Assert.Equal("Rare", Json.Str(root, "RarityName"));
            Assert.Equal("+5% speed", Json.Str(Json.Arr(root, "Effects")[0], "Text"));
            Assert.Equal(2.0, Json.Num(Json.Obj(root, "Sockets"), "Count"));
            foreach (string bad in new[] { null, "", "{\"IsMagic\":", "[1,2" })
                Assert.Null(Json.Parse(bad));
            Assert.Empty(Json.Arr(null, "Effects"));
            Assert.Equal("", Json.Str(root, "Missing"));
            Assert.Equal(7.0, Json.Num(root, "RarityName", 7));
        }
    }
}
