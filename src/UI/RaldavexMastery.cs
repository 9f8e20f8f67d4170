/*
 * Draws a two-part mastery screen with immediate-mode calls. Grid lays out one card per weapon
 * kind and stores the clicked kind in a static selection. Detail then draws that kind's abilities,
 * passive ranks and a reset button. Purchases go through Mastery.Unlock, Mastery.BuyRank and
 * Mastery.ResetTree, and Report turns the error string they return, or a success text when it is
 * null, into a message shown for three seconds. The selection, reset timer and message are static,
 * so they carry over between calls; if Grid has not seeded the selection yet, Detail falls back to
 * Sword.
 */
using System.Linq;
using GalbeBex.Combat;
using UnityEngine;

namespace GalbeBex.UI
{
    /// <summary>The Mastery screen: by weapon, abilities first, passives behind them.</summary>
    public static class RaldavexMastery
    {
        /// <summary>
        /// The order here fixes each card's place: index i goes to column i % cols and row i /
        /// cols.
        /// </summary>
        static readonly WeaponKind[] Kinds =
        {
            WeaponKind.Sword, WeaponKind.GreatSword, WeaponKind.Axe, WeaponKind.BattleAxe, WeaponKind.Mace,
            WeaponKind.Sledge, WeaponKind.Knife, WeaponKind.Spear, WeaponKind.Atgeir, WeaponKind.Fists,
        };

        /// <summary>
        /// None means nothing is chosen yet; the first Grid call replaces it.
        /// </summary>
        static WeaponKind _sel = WeaponKind.None;
        /// <summary>
        /// The value -99 puts both timestamps far in the past, so the three-second reset and
        /// message windows start closed. Both are compared with Time.unscaledTime, so they keep
        /// running while the game's time scale is changed.
        /// </summary>
        static float _resetArmed = -99f, _msgAt = -99f;
        /// <summary>
        /// Stays null until the first Report, and no message is drawn while it is null.
        /// </summary>
        static string _msg;

        /// <summary>
        /// Kinds that are paired here share one icon name, and any kind not listed falls back to
        /// the sword icon.
        /// </summary>
        static string IconOf(WeaponKind k)
        {
            switch (k)
            {
                case WeaponKind.Axe: case WeaponKind.BattleAxe: return "ph-axe";
                case WeaponKind.Mace: case WeaponKind.Sledge: return "ph-hammer";
                case WeaponKind.Knife: return "ph-knife";
                case WeaponKind.Spear: case WeaponKind.Atgeir: return "ph-arrow-up-right";
                case WeaponKind.Fists: return "ph-hand-fist";
                default: return "ph-sword"; // sword, greatsword, and anything unset
            }
        }

        public static void Grid(Rect r, Player p)
        {
            // Seeds the selection from the weapon in hand; a kind outside the grid, such as None,
            // becomes Sword.
            if (_sel == WeaponKind.None)
            {
                var held = p.GetCurrentWeapon();
                var k = Movesets.KindOf(held);
                _sel = Kinds.Contains(k) ? k : WeaponKind.Sword;
            }

            // While not ready, each card shows level 1, zero points and zero abilities instead of
            // querying Mastery.
            bool ready = Mastery.Ready(p);

            // One column below ~520 px, two above; the card height shares
            // whatever is left, up to 78 px.
            int cols = r.width < 520 ? 1 : 2;
            // Ceiling division: 10 kinds in 2 columns gives (10 + 1) / 2 = 5 rows, and in 1 column
            // it gives 10 rows.
            int rows = (Kinds.Length + cols - 1) / cols;
            float gap = 8f;
            // Example: for a width of 600 with two columns, each card is (600 - 8) / 2 = 296 px
            // wide.
            float cw = (r.width - (cols - 1) * gap) / cols;
            // Example: for a height of 400 with 5 rows, (400 - 32) / 5 = 73.6, which is under the
            // 78 px cap.
            float ch = Mathf.Min(78f, (r.height - (rows - 1) * gap) / rows);

            for (int i = 0; i < Kinds.Length; i++)
            {
                var kind = Kinds[i];
                var cell = new Rect(r.x + (i % cols) * (cw + gap), r.y + (i / cols) * (ch + gap), cw, ch);
                bool sel = kind == _sel;

                Raldavex.Fill(cell, sel ? Raldavex.A900 : Raldavex.A(Raldavex.N900, 0.6f), 8f);
                if (sel)
                {
                    RaldavexInventory.Glow(cell, 0.15f, 8f);
                    Raldavex.Ring(cell, Raldavex.Accent, 8f);
                }
                else Raldavex.Ring(cell, Raldavex.N800, 8f);

                // These defaults make a card that is not ready read "0 / Need(1)" with an empty
                // bar.
                int level = 0, need = Mastery.Need(1);
                int lv = 1;
                if (ready) lv = Mastery.Level(kind, out level, out need);
                int pts = ready ? Mastery.Points(kind) : 0;
                int learned = ready ? AbilityData.For(kind).Count(a => Mastery.Has(a.Id)) : 0;

                Raldavex.Icon(new Rect(cell.x + 12f, cell.y + 10f, 24f, 26f), IconOf(kind), 20f, Raldavex.A300);

                // Shows unspent points when there are any ("1 point", "2 points"), otherwise the
                // learned-ability count.
                string badge = pts > 0 ? pts + " point" + (pts == 1 ? "" : "s") : learned + "/3 abilities";
                float bw = Raldavex.TagWidth(badge);
                // The title's width is reduced by the badge width so the two never overlap.
                Raldavex.Label(new Rect(cell.x + 44f, cell.y + 10f, cell.width - 44f - bw - 18f, 26f),
                    Mastery.Pretty(kind), 15f, Raldavex.Text, W.Medium);
                Raldavex.Tag(cell.xMax - 12f - bw, cell.y + 12f, badge, pts > 0 ? TagKind.Success : TagKind.Neutral, null, null, null, 22f);

                float by = cell.yMax - 20f;
                Raldavex.Label(new Rect(cell.x + 12f, by - 16f, 120f, 14f), "Mastery " + lv + (lv >= Mastery.MaxLevel ? " (max)" : ""), 12f, Raldavex.N400);
                // Uses the same rectangle as the mastery label but anchors right, so both texts
                // share one line.
                Raldavex.Label(new Rect(cell.x + 12f, by - 16f, cell.width - 24f, 14f),
                    lv >= Mastery.MaxLevel ? "" : level + " / " + need, 11f, Raldavex.N500, W.Regular, TextAnchor.MiddleRight);
                // Fills to level / need; at max level the bar is drawn full and the count text is
                // blank.
                Raldavex.Bar(new Rect(cell.x + 12f, by, cell.width - 24f, 4f),
                    lv >= Mastery.MaxLevel ? 1f : (float)level / need, Raldavex.Accent);

                // Switching weapons disarms a pending reset, so a confirmation cannot carry over
                // to another tree.
                if (Raldavex.Click(cell)) { _sel = kind; _resetArmed = -99f; }
            }
        }

        public static void Detail(Rect r, Player p)
        {
            Raldavex.Card(r, 2, 14f, Raldavex.Panel);
            // Covers a call to Detail before Grid has set a selection.
            var kind = _sel == WeaponKind.None ? WeaponKind.Sword : _sel;
            var abilities = AbilityData.For(kind);
            bool ready = Mastery.Ready(p);
            const float pad = 16f;
            float left = r.x + pad, w = r.width - pad * 2;
            float y = r.y + pad;

            int lvl = ready ? Mastery.Level(kind) : 1;
            int pts = ready ? Mastery.Points(kind) : 0;

            var badge = new Rect(left, y, 48f, 48f);
            RaldavexInventory.GlowBox(badge);
            Raldavex.Icon(badge, IconOf(kind), 22f, Raldavex.A200);

            float tx = badge.xMax + 14f;
            Raldavex.Label(new Rect(tx, y + 4f, r.xMax - pad - tx, 22f), Mastery.Pretty(kind) + " mastery", 18f, Raldavex.Text, W.Medium);
            Raldavex.Label(new Rect(tx, y + 28f, r.xMax - pad - tx, 16f),
                "Level " + lvl + " · " + pts + " point" + (pts == 1 ? "" : "s") + " to spend", 12f, pts > 0 ? Raldavex.A300 : Raldavex.N400);

            // 62 is the 48 px badge plus a 14 px gap.
            y += 62f;

            // Returns before abilities, passives and the reset button are drawn, so nothing can be
            // bought without a loaded save.
            if (!ready)
            {
                Raldavex.Label(new Rect(left, y, w, 40f), "Your character's save hasn't loaded yet.", 13f, Raldavex.N400,
                    W.Regular, TextAnchor.UpperLeft, true);
                return;
            }

            Raldavex.Label(new Rect(left, y, w, 14f), Raldavex.Kicker("Abilities"), 11f, Raldavex.N500);
            y += 20f;

            for (int i = 0; i < abilities.Length; i++)
            {
                var a = abilities[i];
                bool learned = Mastery.Has(a.Id);
                var row = new Rect(left, y, w, 60f);
                Raldavex.Fill(row, learned ? Raldavex.A(Raldavex.A900, 0.7f) : Raldavex.A(Raldavex.N900, 0.6f), 8f);
                Raldavex.Ring(row, learned ? Raldavex.A700 : Raldavex.N800, 8f);

                // KeyNames is indexed by the ability's position, so the list order sets which key
                // each ability uses.
                Raldavex.Label(new Rect(row.x + 8f, row.y + 6f, 16f, 14f), Abilities.KeyNames[i], 10f,
                    learned ? Raldavex.A300 : Raldavex.N500, W.SemiBold);
                Raldavex.Icon(new Rect(row.x + 8f, row.y + 22f, 22f, 22f), a.Icon, 18f, learned ? Raldavex.A200 : Raldavex.N400);

                float actionW = 84f;
                float textX = row.x + 38f, textW = row.width - 38f - actionW - 14f;
                Raldavex.Label(new Rect(textX, row.y + 6f, textW, 18f), a.Name, 14f, Raldavex.Text, W.Medium);
                // Appends the cooldown rounded to whole seconds and clips the text to two lines at
                // 11 px.
                Raldavex.Label(new Rect(textX, row.y + 24f, textW, 32f),
                    Raldavex.ClampLines(a.Desc + " · " + Mathf.RoundToInt(Abilities.CooldownFor(p, a)) + " s", 11f, textW, 2), 11f, Raldavex.N400,
                    W.Regular, TextAnchor.UpperLeft, true);

                var actR = new Rect(row.xMax - actionW - 8f, row.y + (row.height - 28f) / 2f, actionW, 28f);
                if (learned)
                {
                    Raldavex.Label(actR, "Unlocked", 12f, Raldavex.A300, W.Medium, TextAnchor.MiddleCenter);
                }
                else
                {
                    // Buying needs both the level and the points. The label shows the level
                    // requirement first: at level 2, an ability needing level 3 reads "Mastery 3";
                    // at level 3 with cost 2 and 1 point it reads "2 pts", and both are disabled.
                    bool canBuy = lvl >= a.Level && pts >= a.Cost;
                    string label = lvl < a.Level ? "Mastery " + a.Level : a.Cost + " pt" + (a.Cost == 1 ? "" : "s");
                    // Unlock's returned string is shown as the message if it is not null;
                    // otherwise the success text names the key to press.
                    if (Raldavex.Button(actR, label, canBuy ? Btn.Primary : Btn.Secondary, canBuy ? "ph-lock-key-open" : "ph-lock-simple", !canBuy, null, 12f, 8f))
                        Report(Mastery.Unlock(p, kind, a), a.Name + " unlocked · press " + Abilities.KeyNames[i] + " with a " + Mastery.Pretty(kind).ToLowerInvariant());
                }

                // 60 px row plus a 6 px gap.
                y += 66f;
            }

            y += 8f;
            Raldavex.Label(new Rect(left, y, w, 14f), Raldavex.Kicker("Passives"), 11f, Raldavex.N500);
            y += 20f;

            foreach (var ps in AbilityData.Passives)
            {
                // Ranks are tracked per weapon kind, so the same passive can have different ranks
                // on different trees.
                int rank = Mastery.Rank(kind, ps.Id);
                var row = new Rect(left, y, w, 40f);
                Raldavex.Icon(new Rect(row.x, row.y + 9f, 20f, 22f), ps.Icon, 16f, rank > 0 ? Raldavex.A300 : Raldavex.N500);
                Raldavex.Label(new Rect(row.x + 28f, row.y + 3f, w - 28f - 80f, 18f), ps.Name, 13f, Raldavex.Text, W.Medium);
                // Per is a format string whose {0} gets PerRank as a whole percent, e.g. 0.05
                // becomes 5.
                Raldavex.Label(new Rect(row.x + 28f, row.y + 21f, w - 28f - 80f, 16f),
                    string.Format(ps.Per, Mathf.RoundToInt(ps.PerRank * 100f)) + " per rank", 11f, Raldavex.N400);

                // The pips are right-aligned: the last pip sits at row.xMax - 46 and each earlier
                // one 10 px further left.
                for (int i = 0; i < ps.MaxRank; i++)
                    Raldavex.Fill(new Rect(row.xMax - 36f - (ps.MaxRank - i) * 10, row.y + 17f, 6f, 6f), i < rank ? Raldavex.Accent : Raldavex.N700, 3f);

                // This check only requires one point; the tooltip tells the player why the button
                // is disabled.
                bool canBuy = rank < ps.MaxRank && pts > 0;
                if (Raldavex.IconButton(new Rect(row.xMax - 28f, row.y + 6f, 28f, 28f), "ph-plus", !canBuy,
                    rank >= ps.MaxRank ? "Maxed" : pts > 0 ? "+1 rank" : "No points"))
                    Report(Mastery.BuyRank(p, kind, ps), ps.Name + " rank " + (rank + 1));

                Raldavex.Rule(row.x, row.yMax - 1f, w);
                y += 40f;
            }

            // The reset button is pinned to the bottom of the card, independent of how far the
            // rows reached.
            float resetY = r.yMax - pad - 34f;
            // The message stays visible for three seconds after the last Report.
            if (_msg != null && Time.unscaledTime - _msgAt < 3f)
                Raldavex.Label(new Rect(left, resetY - 24f, w, 18f), _msg, 12f, Raldavex.A300, W.Regular, TextAnchor.MiddleCenter);

            // The button is disabled when no points have been spent in this kind's tree.
            bool any = Mastery.Spent(kind) > 0;
            // Two-click confirmation: the first click stores the time, and a second click within
            // three seconds resets the tree.
            bool armed = Time.unscaledTime - _resetArmed < 3f;
            var resetR = new Rect(left, resetY, w, 34f);
            string resetLabel = armed ? "Click again to reset " + Mastery.Pretty(kind).ToLowerInvariant() : "Reset tree";
            if (Raldavex.Button(resetR, resetLabel, Btn.Secondary, "ph-arrow-counter-clockwise", !any, armed ? Raldavex.Danger : (Color?)null, 13f, 8f))
            {
                if (armed) { Mastery.ResetTree(p, kind); _resetArmed = -99f; Report(null, "Points returned"); }
                else _resetArmed = Time.unscaledTime;
            }
        }

        /// <summary>
        /// An error takes precedence; the success text is used only when the error is null.
        /// </summary>
        static void Report(string error, string ok)
        {
            _msg = error ?? ok;
            _msgAt = Time.unscaledTime;
        }
    }
}
