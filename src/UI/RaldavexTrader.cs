/*
 * Draws a custom trader screen in place of the store window and, when an EpicLootMerchant panel
 * exists, adds stash, gamble, map and bounty tabs. AfterStore watches the store's visibility and
 * resets per-visit state each time the store opens. While this screen covers it, AfterStore hides
 * the native store panel and any foreign trader panels. Draw then renders the header, a left
 * column and the view picked by _mode, with confirm and result cards drawn last. Buying goes
 * through the store's own OnBuyItem once its private selected item is set by reflection. A single
 * sale swaps the stack for coins directly, while Sell all repeats the store's private sell method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using GalbeBex.Compat;
using GalbeBex.Guilds;

namespace GalbeBex.UI
{
    public static class RaldavexTrader
    {
        /// <summary>
        /// Current view: 0 is Buy, 1 is Sell, and 2 and up select MTabs[_mode - 2], so 5 is
        /// Bounties. Every change of view also resets _scroll.
        /// </summary>
        private static int _mode;
        /// <summary>
        /// Bounty waiting for the abandon confirmation card; null when no confirmation is pending.
        /// </summary>
        private static EpicLootMerchant.Entry _abandonAsk;
        /// <summary>
        /// Stays true while the gamble result card is up; it is set whenever
        /// EpicLootMerchant.LastResult is non-null.
        /// </summary>
        private static bool _showResult;
        private static Vector2 _scroll;
        /// <summary>
        /// Trader line picked once per opening of the store, not per frame, so the quote stays the
        /// same while the window stays open.
        /// </summary>
        private static string _quote;
        /// <summary>
        /// True while this class has the store's root panel hidden. AfterStore uses it to undo the
        /// hiding exactly once.
        /// </summary>
        private static bool _hiding;
        /// <summary>
        /// Store visibility from the previous AfterStore call, kept to detect the frame on which
        /// the store opens.
        /// </summary>
        private static bool _wasVisible;
        /// <summary>
        /// Set when the player asks to see the foreign trader panels. It turns Covering off so
        /// those panels show, and Draw then shows only a back button.
        /// </summary>
        private static bool _showMod;

        private static StoreGui G
        {
            get { return StoreGui.instance; }
        }

        private static Trader CurrentTrader
        {
            get
            {
                try
                {
                    // The trader field is private, so it is read through the reflected F_trader.
                    // Any failure, including a missing store, is reported as no trader.
                    return G != null ? F_trader.GetValue(G) as Trader : null;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// All conditions must hold for the custom screen to draw and to hide the native panels.
        /// Opening the guild window or the menu, choosing the foreign panels, or a compat
        /// step-aside for "trader" each hands the screen back.
        /// </summary>
        public static bool Covering()
        {
            return RaldavexInventory.Enabled && Player.m_localPlayer != null && StoreGui.IsVisible() && !GuildWindow.Visible
                && !Menu.IsVisible() && !_showMod && !ModCompat.StepAside("trader", false);
        }

        /// <summary>
        /// True only while the store is open on the custom path but the player chose the foreign
        /// panels. Covering is false in that case, so Draw shows just the back button.
        /// </summary>
        private static bool ShowingMod
        {
            get { return _showMod && RaldavexInventory.Enabled && StoreGui.IsVisible() && !GuildWindow.Visible && !Menu.IsVisible(); }
        }

        /// <summary>
        /// Syncs panel hiding with the store each time it is called. A fresh opening resets the
        /// view, scroll, quote, dialogs, last gamble result and pad focus, so nothing carries over
        /// from the previous visit.
        /// </summary>
        internal static void AfterStore()
        {
            if (G == null)
            {
                return;
            }
            bool visible = StoreGui.IsVisible();
            if (visible && !_wasVisible)
            {
                _mode = 0;
                _scroll = Vector2.zero;
                _quote = PickQuote();
                _showMod = false;
                _abandonAsk = null;
                _showResult = false;
                EpicLootMerchant.LastResult = null;
                _navFocus = -1;
                RaldavexPad.ResetFocus();
            }
            // Closing the store always drops the foreign-panel choice, so the next visit starts on
            // the custom screen.
            if (!visible)
            {
                _showMod = false;
            }
            _wasVisible = visible;
            bool covering = Covering();
            // Foreign panels are gathered into _modPanels without duplicates. Destroyed ones
            // compare equal to null in Unity and are pruned, so SetHidden never gets a dead
            // object.
            foreach (GameObject panel in ModCompat.ForeignTraderPanels())
            {
                if (!_modPanels.Contains(panel))
                {
                    _modPanels.Add(panel);
                }
            }
            _modPanels.RemoveAll(go => go == null);
            foreach (GameObject panel in _modPanels)
            {
                RaldavexHud.SetHidden(panel, covering);
            }
            // && binds tighter than ||, so the root panel stays hidden after the store closes only
            // while it was already hidden and the custom inventory is still enabled. Example:
            // covering false, not visible, _hiding true, Enabled true gives hide true. Disabling
            // the feature gives hide false and restores the panel.
            bool hide = covering || !visible && _hiding && RaldavexInventory.Enabled;
            // If nothing is hidden and nothing needs to be, the root panel is left alone. The
            // native store is then never touched while this screen is off.
            if (!hide && !_hiding)
            {
                return;
            }
            if (G.m_rootPanel != null)
            {
                RaldavexHud.SetHidden(G.m_rootPanel, hide);
            }
            _hiding = hide;
        }

        private static string PickQuote()
        {
            // Prefers the trader's start-trade lines and falls back to its random talk. With
            // neither it returns an empty string, which Left treats as no quote.
            Trader trader = CurrentTrader;
            if (trader == null)
            {
                return "";
            }
            List<string> lines = trader.m_randomStartTrade == null || trader.m_randomStartTrade.Count <= 0
                ? trader.m_randomTalk ?? new List<string>()
                : trader.m_randomStartTrade;
            if (lines.Count == 0)
            {
                return "";
            }
            return RaldavexInventory.Loc(lines[UnityEngine.Random.Range(0, lines.Count)]);
        }

        /// <summary>
        /// Draws one frame of the trader screen. The order matters: mode is fixed first, then the
        /// left column and the body are drawn, and the modal cards come last so they sit on top.
        /// </summary>
        public static void Draw()
        {
            if (ShowingMod)
            {
                BackButton();
                return;
            }
            if (!Covering())
            {
                return;
            }
            Player player = Player.m_localPlayer;
            Trader trader = CurrentTrader;
            // A configured UI scale is used only when it is above 0.1; otherwise 1 is used.
            // Example: a 1080-pixel screen at scale 1 gives 1080 / 900 = 1.2, which lies inside
            // the 0.6 to 4 clamp.
            float scale = GuildConfig.UiScale != null && GuildConfig.UiScale.Value > 0.1f ? GuildConfig.UiScale.Value : 1f;
            Raldavex.BeginFrame(Mathf.Clamp(Screen.height / 900f * scale, 0.6f, 4f));
            Raldavex.Blocked = false;
            float width = Raldavex.W2;
            float height = Raldavex.H2;
            Backblur.Draw(0.6f);
            float pad = RaldavexShell.Pad(width);
            int tab = RaldavexShell.Header(pad, pad, width - 2f * pad, -1, player.GetInventory(), player, () => G.Hide());
            // A non-negative header result means another shell tab was chosen. The store is hidden
            // and that tab opens, and EndFrame still runs before returning so the frame stays
            // balanced.
            if (tab >= 0)
            {
                G.Hide();
                RaldavexShell.OpenTab(tab);
                Raldavex.EndFrame();
                return;
            }
            float top = RaldavexShell.Top(pad);
            Rect body = new Rect(pad, top, width - 2f * pad, height - top - pad);
            // The left column is 21% of the body, kept between 240 and 340. Example: a 1600-wide
            // body gives 336, and because it is over 1300 the right view starts 336 + 20 + 120 =
            // 476 from the body's left edge.
            float leftWidth = Mathf.Clamp(body.width * 0.21f, 240f, 340f);
            Rect left = new Rect(body.x, body.y, leftWidth, body.height);
            Rect right = new Rect(body.x + leftWidth + 20f + (body.width > 1300f ? 120 : 0), body.y, 0f, body.height);
            right.width = body.xMax - right.x;
            bool merchant = EpicLootMerchant.Panel != null;
            // If the merchant panel has gone away while one of its tabs was selected, the view
            // falls back to Buy so MerchantView is never asked for a tab that isn't listed.
            if (!merchant && _mode >= 2)
            {
                _mode = 0;
            }
            // Shoulder-button cycling wraps over all views, 6 with the merchant and 2 without.
            // Adding modes - 1 before the modulo keeps the left step non-negative: from 0 with 6
            // modes it lands on 5, Bounties.
            int modes = merchant ? 2 + MTabs.Length : 2;
            if (RaldavexPad.SubLeft())
            {
                _mode = (_mode + modes - 1) % modes;
                _scroll = Vector2.zero;
            }
            else if (RaldavexPad.SubRight())
            {
                _mode = (_mode + 1) % modes;
                _scroll = Vector2.zero;
            }
            if (EpicLootMerchant.LastResult != null)
            {
                _showResult = true;
            }
            // Blocked is true only while the left column and body are drawn with a card pending.
            // It is reset before the cards, so the cards themselves draw with it false.
            Raldavex.Blocked = _abandonAsk != null || _showResult;
            Left(left, trader);
            if (_mode == 0)
            {
                BuyList(right, player, trader);
            }
            else if (_mode == 1)
            {
                SellList(right, player, trader);
            }
            else
            {
                MerchantView(right);
            }
            Raldavex.Blocked = false;
            // The result card takes precedence; a pending abandon question waits until the result
            // is dismissed.
            if (_showResult)
            {
                ResultCard();
            }
            else if (_abandonAsk != null)
            {
                AbandonCard();
            }
            Raldavex.EndFrame();
        }

        /// <summary>
        /// Draws the trader's portrait, name and quote, the Buy/Sell switch, the merchant tab list,
        /// and the button to the foreign panels, stacking downward by advancing y.
        /// </summary>
        private static void Left(Rect r, Trader trader)
        {
            float x = r.x;
            float y = r.y;
            float w = r.width;
            float size = Mathf.Min(200f, w);
            Rect stage = new Rect(x, y, size, size);
            Raldavex.Stage(stage, true);
            string name = trader != null ? RaldavexInventory.Loc(trader.m_name) : "Trader";
            // When the portrait cannot be drawn, the framed stage gets a plain "Trader" kicker
            // instead, so the box is never empty.
            if (!RaldavexPortrait.Draw(new Rect(stage.x + 4f, stage.y + 4f, stage.width - 8f, stage.height - 8f), trader))
            {
                Raldavex.Label(stage, Raldavex.Kicker("Trader"), 12f, Raldavex.N600, W.Regular, TextAnchor.MiddleCenter, false, false);
            }
            y += size + 22f;
            Raldavex.Label(new Rect(x, y, w, 36f), name, 28f, Raldavex.Text, W.Medium, TextAnchor.MiddleLeft, false, false);
            y += 44f;
            if (!string.IsNullOrEmpty(_quote))
            {
                // Straight and curly quotes are trimmed from the line before curly quotes are
                // added back, so a line that already has quotes isn't doubled. The text is clamped
                // to four lines, and its wrapped height moves the controls below.
                string quote = Raldavex.ClampLines("“" + _quote.Trim('"', '“', '”') + "”", 15f, w, 4, W.Regular);
                float quoteHeight = Raldavex.WrapHeight(quote, 15f, w, W.Regular, 1.5f);
                Raldavex.Label(new Rect(x, y, w, quoteHeight), quote, 15f, Raldavex.N300, W.Regular, TextAnchor.UpperLeft, true, false);
                y += quoteHeight + 16f;
            }
            // No segment is highlighted on a merchant tab (index -1). A press on either one
            // switches back to Buy or Sell.
            int seg = Raldavex.Seg(x, y, new[] { "Buy", "Sell" }, _mode < 2 ? _mode : -1, null, 32f, false);
            if (seg >= 0 && seg != _mode)
            {
                _mode = seg;
                _scroll = Vector2.zero;
            }
            y += 48f;
            if (EpicLootMerchant.Panel != null)
            {
                y = MerchantNav(x, y, w);
            }
            // The button appears only if some live tracked panel is not the merchant's own, since
            // the merchant's tabs are already drawn here.
            if (_modPanels.Exists(go => go != null && !EpicLootMerchant.IsPanel(go)))
            {
                string label = ModLabel(trader);
                float buttonWidth = Mathf.Min(w, Raldavex.ButtonWidth(label, "ph-arrow-square-out", Btn.Secondary, 14f) + 8f);
                if (Raldavex.Button(new Rect(x, y, buttonWidth, 32f), label, Btn.Secondary, "ph-arrow-square-out", false, null, 14f, 8f))
                {
                    // Focus is reset because the next frames show only the back button.
                    _showMod = true;
                    RaldavexPad.ResetFocus();
                }
            }
        }

        /// <summary>
        /// The label comes from the trader's raw name key before localisation. Unknown traders get
        /// the generic text.
        /// </summary>
        private static string ModLabel(Trader t)
        {
            string name = t != null ? t.m_name : "";
            if (name == "$npc_haldor")
            {
                return "Bounties & secret stash";
            }
            if (name == "$npc_hildir")
            {
                return "Tempering";
            }
            return "More from this trader";
        }

        /// <summary>
        /// Draws the merchant tab list under the Buy/Sell switch and returns the y below it. Each
        /// row's index i maps to mode 2 + i, matching MTabs and MIcons.
        /// </summary>
        private static float MerchantNav(float x, float y, float w)
        {
            y += 10f;
            Raldavex.Label(new Rect(x + 4f, y, w, 16f), Raldavex.Kicker("Epic Loot"), 11f, Raldavex.N500, W.Regular, TextAnchor.MiddleLeft, false, false);
            y += 24f;
            int hovered = -1;
            for (int i = 0; i < MTabs.Length; i++)
            {
                Rect item = new Rect(x, y, Mathf.Min(w, 260f), 38f);
                bool selected = _mode == 2 + i;
                if (selected)
                {
                    Raldavex.Fill(item, Raldavex.A900, 19f);
                    Raldavex.Ring(item, Raldavex.A700, 19f, 1f);
                }
                else if (Raldavex.Hover(item))
                {
                    Raldavex.Fill(item, Raldavex.A(Raldavex.Accent, 0.1f), 19f);
                }
                Color colour = selected ? Raldavex.A100 : Raldavex.N400;
                Raldavex.Icon(new Rect(item.x + 12f, y, 18f, 38f), MIcons[i], 17f, colour);
                Raldavex.Label(new Rect(item.x + 40f, y, item.width - 46f, 38f), MTabs[i], 14f, colour, W.Regular, TextAnchor.MiddleLeft, false, false);
                // Only the Bounties row (index 3) gets a badge. It counts list-4 entries in state
                // "Complete", so the player sees rewards ready to claim; with none, no badge is
                // drawn.
                if (i == 3)
                {
                    int complete = EpicLootMerchant.Entries(4).Count(e => e.State == "Complete");
                    if (complete > 0)
                    {
                        string count = complete.ToString();
                        float badgeWidth = Raldavex.Measure(count, 11f, W.SemiBold, false).x + 12f;
                        Rect badge = new Rect(item.xMax - 12f - badgeWidth, y + 10f, badgeWidth, 18f);
                        Raldavex.Fill(badge, Raldavex.A800, 9f);
                        Raldavex.Label(badge, count, 11f, Raldavex.A100, W.SemiBold, TextAnchor.MiddleCenter, false, false);
                    }
                }
                if (RaldavexPad.On && Raldavex.Hover(item))
                {
                    hovered = i;
                }
                if (Raldavex.Click(item) && !selected)
                {
                    _mode = 2 + i;
                    _scroll = Vector2.zero;
                }
                y += 42f;
            }
            // Pad focus is compared only on Repaint, where hover state is final for the frame. A
            // tab is switched only when focus moves from one row to another by pad movement.
            // Arriving from outside (_navFocus -1) just records the row without changing the view.
            if (Event.current.type == EventType.Repaint && hovered != _navFocus)
            {
                if (hovered >= 0 && _navFocus >= 0 && RaldavexPad.Moved && _mode != 2 + hovered)
                {
                    _mode = 2 + hovered;
                    _scroll = Vector2.zero;
                }
                _navFocus = hovered;
            }
            if (RaldavexPad.On)
            {
                Raldavex.Label(new Rect(x + 4f, y + 4f, w, 18f), "LT / RT  Switch tabs", 12f, Raldavex.N500, W.Regular, TextAnchor.MiddleLeft, false, false);
                y += 26f;
            }
            return y;
        }

        /// <summary>
        /// Shows the four merchant balances right to left from xRight, so gold sits rightmost and
        /// coins leftmost. Each takes its text width, 26 for the icon and an 18 gap. Zero balances
        /// are dimmed. The returned x is the left edge reached.
        /// </summary>
        private static float Wallet(float xRight, float y, float h)
        {
            int coins, forest, iron, gold;
            EpicLootMerchant.Wallet(out coins, out forest, out iron, out gold);
            List<KeyValuePair<string, int>> amounts = new List<KeyValuePair<string, int>>();
            amounts.Add(new KeyValuePair<string, int>("GoldBountyToken", gold));
            amounts.Add(new KeyValuePair<string, int>("IronBountyToken", iron));
            amounts.Add(new KeyValuePair<string, int>("ForestToken", forest));
            amounts.Add(new KeyValuePair<string, int>("Coins", coins));
            float x = xRight;
            foreach (KeyValuePair<string, int> amount in amounts)
            {
                string text = Raldavex.Num(amount.Value);
                float textWidth = Raldavex.Measure(text, 14f, W.SemiBold, false).x;
                x -= textWidth;
                Raldavex.Label(new Rect(x, y, textWidth + 2f, h), text, 14f, amount.Value > 0 ? Raldavex.Text : Raldavex.N500, W.SemiBold, TextAnchor.MiddleLeft, false, false);
                x -= 26f;
                Raldavex.Sprite(new Rect(x, y + (h - 20f) / 2f, 20f, 20f), EpicLootMerchant.CurrencyIcon(amount.Key), amount.Value > 0 ? 1f : 0.45f);
                x -= 18f;
            }
            return x;
        }

        /// <summary>
        /// Lays out an entry's prices right to left from xRight. Currencies of zero cost are
        /// skipped, so an entry with no price returns xRight unchanged. Prices turn red when ok is
        /// false, and MRow uses the returned x as the limit for its text.
        /// </summary>
        private static float Amounts(float xRight, Rect row, EpicLootMerchant.Entry e, bool ok)
        {
            List<KeyValuePair<string, int>> amounts = new List<KeyValuePair<string, int>>();
            if (e.Gold > 0)
            {
                amounts.Add(new KeyValuePair<string, int>("GoldBountyToken", e.Gold));
            }
            if (e.Iron > 0)
            {
                amounts.Add(new KeyValuePair<string, int>("IronBountyToken", e.Iron));
            }
            if (e.Forest > 0)
            {
                amounts.Add(new KeyValuePair<string, int>("ForestToken", e.Forest));
            }
            if (e.Coins > 0)
            {
                amounts.Add(new KeyValuePair<string, int>("Coins", e.Coins));
            }
            float x = xRight;
            Color colour = ok ? Raldavex.Text : Raldavex.Danger;
            foreach (KeyValuePair<string, int> amount in amounts)
            {
                string text = Raldavex.Num(amount.Value);
                float textWidth = Raldavex.Measure(text, 15f, W.SemiBold, false).x;
                x -= textWidth;
                Raldavex.Label(new Rect(x, row.y, textWidth + 2f, row.height), text, 15f, colour, W.SemiBold, TextAnchor.MiddleLeft, false, false);
                x -= 24f;
                Raldavex.Sprite(new Rect(x, row.y + (row.height - 18f) / 2f, 18f, 18f), EpicLootMerchant.CurrencyIcon(amount.Key), 1f);
                x -= 14f;
            }
            return x;
        }

        /// <summary>
        /// Draws one merchant row: icon, name, one-line description, prices, and a primary slot
        /// holding either a button or a status tag, plus an optional second button. act is true
        /// only on a press of an enabled primary button, and act2 on a press of the second.
        /// </summary>
        private static void MRow(Rect row, EpicLootMerchant.Entry e, string verb, bool primaryOn, string second, out bool act, out bool act2, string status = null)
        {
            act = act2 = false;
            if (Raldavex.Hover(row))
            {
                Raldavex.Fill(row, Raldavex.A(Raldavex.Text, 0.04f), 8f);
            }
            Rect iconBox = new Rect(row.x + 10f, row.y + (row.height - 44f) / 2f, 44f, 44f);
            Raldavex.Fill(iconBox, Raldavex.N900, 8f);
            if (e.Rarity.HasValue)
            {
                Raldavex.Fill(iconBox, Raldavex.A(e.Rarity.Value, 0.22f), 8f);
                Raldavex.Ring(iconBox, Raldavex.A(e.Rarity.Value, 0.8f), 8f, 1f);
            }
            // Bounties stay bright even when CanAct is false; other entries dim their icon and
            // name when they cannot be acted on.
            bool bright = e.CanAct || e.Kind == EpicLootMerchant.Kind.Bounty;
            Raldavex.Sprite(new Rect(iconBox.x + 6f, iconBox.y + 6f, 32f, 32f), e.Icon, bright ? 1f : 0.45f);
            // With no verb, the primary slot is sized for the status tag, or is zero without one.
            // With a verb it is the button width, at least 84. Example: xMax 900, a primary of 84
            // and no second give secondX 806 and prices ending at 790.
            float primaryWidth = string.IsNullOrEmpty(verb)
                ? (status != null ? Mathf.Max(84f, Raldavex.TagWidth(status, 11f) + 8f) : 0f)
                : Mathf.Max(84f, Raldavex.ButtonWidth(verb, null, Btn.Secondary, 14f) + 8f);
            float secondWidth = string.IsNullOrEmpty(second) ? 0f : Raldavex.ButtonWidth(second, null, Btn.Secondary, 14f) + 8f;
            float secondX = row.xMax - 10f - primaryWidth - (secondWidth > 0f ? secondWidth + 8f : 0f);
            // Prices are red only for non-bounty entries that cannot be acted on and were not
            // already bought.
            bool affordable = e.Kind == EpicLootMerchant.Kind.Bounty || e.CanAct || e.Purchased;
            float amountsX = Amounts(secondX - 16f, row, e, affordable);
            float textX = iconBox.xMax + 14f;
            float textWidth = amountsX - 14f - textX;
            string name = bright ? e.Name : EpicLootMerchant.Strip(e.Name);
            Raldavex.Label(new Rect(textX, row.y + 12f, textWidth, 22f), name, 16f, bright ? Raldavex.Text : Raldavex.N500, W.Medium, TextAnchor.MiddleLeft, false, true);
            Raldavex.Label(new Rect(textX, row.y + 36f, textWidth, 18f), Raldavex.ClampLines(OneLine(EpicLootMerchant.Strip(e.Desc)), 13f, textWidth, 1, W.Regular), 13f, Raldavex.N500, W.Regular, TextAnchor.MiddleLeft, false, false);
            if (status != null && string.IsNullOrEmpty(verb))
            {
                float tagWidth = Raldavex.TagWidth(status, 11f);
                // Centres the tag in the space the primary button would use: the slot's midpoint
                // minus half the tag width.
                Raldavex.Tag(row.xMax - 10f - (primaryWidth + tagWidth) / 2f, row.y + (row.height - 22f) / 2f, status, TagKind.Neutral, null, null, null, 22f);
            }
            else if (primaryWidth > 0f)
            {
                if (Raldavex.Button(new Rect(row.xMax - 10f - primaryWidth, row.y + (row.height - 30f) / 2f, primaryWidth, 30f), verb, Btn.Primary, null, !primaryOn, null, 14f, 8f))
                {
                    // The button is drawn disabled when primaryOn is false, and act copies
                    // primaryOn, so a disabled row never reports an action.
                    act = primaryOn;
                }
            }
            if (secondWidth > 0f)
            {
                if (Raldavex.Button(new Rect(secondX, row.y + (row.height - 30f) / 2f, secondWidth, 30f), second, Btn.Ghost, null, false, null, 14f, 8f))
                {
                    act2 = true;
                }
            }
        }

        private static void Do(EpicLootMerchant.Entry e)
        {
            // Act returns a message to show or null. The message is shown centred after Strip.
            string message = EpicLootMerchant.Act(e);
            if (message != null && MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, EpicLootMerchant.Strip(message), 0, null, false, true);
            }
        }

        /// <summary>
        /// Draws the selected merchant tab as a card with a title, caption, wallet and a scrolling
        /// list of rows. Pressing a row's button acts on the entry right away during drawing.
        /// </summary>
        private static void MerchantView(Rect r)
        {
            int tab = _mode - 2;
            Rect card = new Rect(r.x, r.y, r.width, r.height);
            List<KeyValuePair<string, List<EpicLootMerchant.Entry>>> sections = new List<KeyValuePair<string, List<EpicLootMerchant.Entry>>>();
            string refresh;
            // Bounties split into the player's taken ones (list 4, in progress or complete) and
            // the offers (list 3). The restock time comes from list 3.
            if (tab == 3)
            {
                sections.Add(new KeyValuePair<string, List<EpicLootMerchant.Entry>>("Your bounties",
                    EpicLootMerchant.Entries(4).Where(e => e.State == "InProgress" || e.State == "Complete").ToList()));
                sections.Add(new KeyValuePair<string, List<EpicLootMerchant.Entry>>("Available", EpicLootMerchant.Entries(3)));
                refresh = EpicLootMerchant.RefreshIn(3);
            }
            else
            {
                // Tabs 0, 1 and 2 read lists 0, 1 and 2.
                int list = tab == 1 ? 1 : tab == 0 ? 0 : 2;
                sections.Add(new KeyValuePair<string, List<EpicLootMerchant.Entry>>(null, EpicLootMerchant.Entries(list)));
                refresh = EpicLootMerchant.RefreshIn(list);
            }
            float contentHeight = 0f;
            foreach (KeyValuePair<string, List<EpicLootMerchant.Entry>> section in sections)
            {
                // Each section takes 36 for its heading when it has one, plus 73 per row. At least
                // one row is counted so the empty message has room. Example: one taken bounty and
                // no offers give 36 + 73 + 36 + 73 = 218.
                contentHeight += (section.Key != null ? 36f : 0f) + Mathf.Max(section.Value.Count, 1) * 73f;
            }
            // The card is 64 for its header, the content and 28 of padding, capped at the space
            // available. The 218 example gives a 310-tall card.
            card.height = Mathf.Min(r.height, 64f + contentHeight + 28f);
            Raldavex.Card(card, 1, 14f, null);
            Raldavex.Label(new Rect(card.x + 24f, card.y + 14f, 400f, 24f), MTabs[tab], 18f, Raldavex.Text, W.Medium, TextAnchor.MiddleLeft, false, false);
            string caption;
            switch (tab)
            {
                case 3:
                    caption = "Hunt the marked monster, then come back to claim the reward.";
                    break;
                case 2:
                    caption = "A map marks a buried chest in that biome. Dig it up for loot.";
                    break;
                case 1:
                    caption = "Pay for a mystery item; its rarity is rolled when you buy.";
                    break;
                default:
                    caption = "Rare goods, for coins and forest tokens.";
                    break;
            }
            if (!string.IsNullOrEmpty(refresh))
            {
                caption = caption + "   New stock in " + refresh.Trim();
            }
            Raldavex.Label(new Rect(card.x + 24f, card.y + 38f, card.width - 48f, 18f), caption, 12f, Raldavex.N500, W.Regular, TextAnchor.MiddleLeft, false, false);
            Wallet(card.xMax - 24f, card.y + 14f, 24f);
            Rect view = new Rect(card.x + 14f, card.y + 64f, card.width - 28f, card.height - 64f - 14f);
            _scroll = Raldavex.BeginScroll(view, _scroll, contentHeight);
            float y = 0f;
            foreach (KeyValuePair<string, List<EpicLootMerchant.Entry>> section in sections)
            {
                if (section.Key != null)
                {
                    Raldavex.Label(new Rect(10f, y + 8f, 300f, 20f), Raldavex.Kicker(section.Key), 11f, Raldavex.N500, W.Regular, TextAnchor.MiddleLeft, false, false);
                    y += 36f;
                }
                if (section.Value.Count == 0)
                {
                    // Empty-section text depends on the tab and, for bounties, on which of the two
                    // sections is empty.
                    string empty = tab == 3
                        ? (section.Key == "Available" ? "No bounties on offer until the next restock." : "You haven't taken any bounties.")
                        : "Nothing here until the next restock.";
                    Raldavex.Label(new Rect(10f, y, view.width - 20f, 69f), empty, 13f, Raldavex.N500, W.Regular, TextAnchor.MiddleLeft, false, false);
                    y += 73f;
                }
                else
                {
                    foreach (EpicLootMerchant.Entry entry in section.Value)
                    {
                        Rect row = new Rect(0f, y, view.width - 8f, 69f);
                        bool act, act2;
                        if (entry.Kind == EpicLootMerchant.Kind.Bounty)
                        {
                            // A bounty's state picks its row: Accept when available, Claim when
                            // complete, and otherwise an "In progress" tag plus an Abandon button.
                            if (entry.State == "Available")
                            {
                                MRow(row, entry, "Accept", true, null, out act, out act2, null);
                            }
                            else if (entry.State == "Complete")
                            {
                                MRow(row, entry, "Claim", true, null, out act, out act2, null);
                            }
                            else
                            {
                                MRow(row, entry, null, false, "Abandon", out act, out act2, "In progress");
                                if (act2)
                                {
                                    // Abandon does not act at once; it only opens the confirmation
                                    // card, which Draw shows after the lists.
                                    _abandonAsk = entry;
                                }
                            }
                            if (act)
                            {
                                Do(entry);
                            }
                        }
                        else if (entry.Kind == EpicLootMerchant.Kind.Map)
                        {
                            // A bought map keeps its row with the label "Bought". Whether it can
                            // be pressed still follows CanAct.
                            MRow(row, entry, entry.Purchased ? "Bought" : "Buy", entry.CanAct, null, out act, out act2, null);
                            if (act)
                            {
                                Do(entry);
                            }
                        }
                        else
                        {
                            MRow(row, entry, tab == 1 ? "Gamble" : "Buy", entry.CanAct, null, out act, out act2, null);
                            if (act)
                            {
                                Do(entry);
                            }
                        }
                        y += 73f;
                    }
                }
            }
            // Runs even when rows acted, so every BeginScroll is closed in the same frame.
            Raldavex.EndScroll(view, _scroll, contentHeight);
        }

        private static void Dim()
        {
            // Covers the whole screen with 60% black behind a modal card.
            Raldavex.Fill(new Rect(0f, 0f, Raldavex.W2, Raldavex.H2), new Color(0f, 0f, 0f, 0.6f), 0f);
        }

        /// <summary>
        /// Confirmation card for _abandonAsk. "Keep it" or the pad's back clears the question and
        /// returns before Abandon is checked, so a single frame can't do both.
        /// </summary>
        private static void AbandonCard()
        {
            EpicLootMerchant.Entry entry = _abandonAsk;
            Dim();
            float w = 520f;
            float h = 196f;
            Rect card = new Rect((Raldavex.W2 - w) / 2f, (Raldavex.H2 - h) / 2f, w, h);
            Raldavex.Card(card, 2, 14f, Solid);
            Raldavex.Label(new Rect(card.x + 24f, card.y + 22f, w - 48f, 28f), "Abandon this bounty?", 20f, Raldavex.Text, W.Medium, TextAnchor.MiddleLeft, false, false);
            Rect iconBox = new Rect(card.x + 24f, card.y + 64f, 44f, 44f);
            Raldavex.Fill(iconBox, Raldavex.N900, 8f);
            Raldavex.Sprite(new Rect(iconBox.x + 6f, iconBox.y + 6f, 32f, 32f), entry.Icon, 1f);
            Raldavex.Label(new Rect(iconBox.xMax + 14f, card.y + 64f, w - 130f, 22f), EpicLootMerchant.Strip(entry.Name), 16f, Raldavex.Text, W.Medium, TextAnchor.MiddleLeft, false, false);
            Raldavex.Label(new Rect(iconBox.xMax + 14f, card.y + 88f, w - 130f, 18f), "You lose its reward and it can't be taken again.", 13f, Raldavex.N400, W.Regular, TextAnchor.MiddleLeft, false, false);
            float buttonWidth = 120f;
            Rect abandon = new Rect(card.xMax - 24f - buttonWidth, card.yMax - 24f - 34f, buttonWidth, 34f);
            if (Raldavex.Button(new Rect(abandon.x - 12f - buttonWidth, abandon.y, buttonWidth, 34f), "Keep it", Btn.Secondary, null, false, null, 14f, 17f) || RaldavexPad.Back())
            {
                _abandonAsk = null;
                return;
            }
            if (Raldavex.Button(abandon, "Abandon", Btn.Primary, null, false, Raldavex.Danger, 14f, 17f))
            {
                // The question is cleared after Abandon, so the card closes whatever the call did.
                EpicLootMerchant.Abandon(entry);
                _abandonAsk = null;
            }
        }

        /// <summary>
        /// Shows the last gamble outcome. If LastResult was cleared elsewhere, it just drops its
        /// flag and draws nothing.
        /// </summary>
        private static void ResultCard()
        {
            EpicLootMerchant.Result result = EpicLootMerchant.LastResult;
            if (result == null)
            {
                _showResult = false;
                return;
            }
            Dim();
            float w = 560f;
            string desc = Raldavex.ClampLines(EpicLootMerchant.Strip(result.Desc).Trim(), 13f, w - 48f, 9, W.Regular);
            float descHeight = Mathf.Min(220f, Raldavex.WrapHeight(desc, 13f, w - 48f, W.Regular, 1.5f));
            // The card grows with the description: 130 for the header and icon, the description
            // (up to 220), then 20, a 34-high button and 24 of margin. Example: a 60-high
            // description gives a 268-tall card.
            float h = 130f + descHeight + 20f + 34f + 24f;
            Rect card = new Rect((Raldavex.W2 - w) / 2f, (Raldavex.H2 - h) / 2f, w, h);
            Raldavex.Card(card, 2, 14f, Solid);
            float y = card.y + 22f;
            Raldavex.Label(new Rect(card.x + 24f, y, w - 48f, 16f), Raldavex.Kicker("Your gamble"), 11f, Raldavex.A300, W.Regular, TextAnchor.MiddleLeft, false, false);
            y += 28f;
            Rect iconBox = new Rect(card.x + 24f, y, 64f, 64f);
            Raldavex.Fill(iconBox, Raldavex.N900, 8f);
            // A nearly white rarity (every channel above 0.95) gets a neutral ring instead of a
            // tinted fill.
            bool white = result.Rarity.r > 0.95f && result.Rarity.g > 0.95f && result.Rarity.b > 0.95f;
            if (!white)
            {
                Raldavex.Fill(iconBox, Raldavex.A(result.Rarity, 0.22f), 8f);
                Raldavex.Ring(iconBox, Raldavex.A(result.Rarity, 0.8f), 8f, 1f);
            }
            else
            {
                Raldavex.Ring(iconBox, Raldavex.N700, 8f, 1f);
            }
            Raldavex.Sprite(new Rect(iconBox.x + 8f, iconBox.y + 8f, 48f, 48f), result.Icon, 1f);
            Raldavex.Label(new Rect(iconBox.xMax + 16f, y, w - 130f, 64f), result.Name, 20f, Raldavex.Text, W.Medium, TextAnchor.MiddleLeft, true, true);
            y += 80f;
            Raldavex.Label(new Rect(card.x + 24f, y, w - 48f, descHeight), desc, 13f, Raldavex.N400, W.Regular, TextAnchor.UpperLeft, true, false);
            float buttonWidth = 120f;
            if (Raldavex.Button(new Rect(card.xMax - 24f - buttonWidth, card.yMax - 24f - 34f, buttonWidth, 34f), "Nice", Btn.Primary, null, false, null, 14f, 17f) || RaldavexPad.Back())
            {
                // Both are cleared so Draw doesn't set _showResult again from LastResult on the
                // next frame.
                EpicLootMerchant.LastResult = null;
                _showResult = false;
            }
        }

        /// <summary>
        /// Handles B or Escape while the foreign panels are shown. It returns to the custom screen
        /// and reports true when it took the press, and false otherwise.
        /// </summary>
        internal static bool BackFromMod()
        {
            if (!ShowingMod)
            {
                return false;
            }
            if (!ZInput.GetButtonDown("JoyButtonB") && !ZInput.GetKeyDown(KeyCode.Escape, true))
            {
                return false;
            }
            // Clears the B press in ZInput after it has been used to leave the panels.
            ZInput.ResetButtonStatus("JoyButtonB");
            _showMod = false;
            RaldavexPad.ResetFocus();
            return true;
        }

        /// <summary>
        /// The only thing drawn while the foreign panels show. The frame scale here ignores the UI
        /// scale setting.
        /// </summary>
        private static void BackButton()
        {
            Raldavex.BeginFrame(Mathf.Clamp(Screen.height / 900f, 0.6f, 4f));
            Raldavex.Blocked = false;
            float buttonWidth = Raldavex.ButtonWidth("Back to trader", "ph-arrow-left", Btn.Secondary, 14f) + 8f;
            Rect button = new Rect((Raldavex.W2 - buttonWidth) / 2f, 14f, buttonWidth, 34f);
            // With a gamepad there is only a hint pill to read, not a button; BackFromMod handles
            // the actual B press.
            if (RaldavexPad.On)
            {
                string hint = RaldavexPad.Glyph("JoyButtonB") + "  Back to trader";
                float hintWidth = Raldavex.Measure(hint, 14f, W.Medium, false).x + 32f;
                Rect pill = new Rect((Raldavex.W2 - hintWidth) / 2f, 14f, hintWidth, 34f);
                Raldavex.Fill(pill, Raldavex.A(Raldavex.N900, 0.92f), 17f);
                Raldavex.Label(pill, hint, 14f, Raldavex.Text, W.Medium, TextAnchor.MiddleCenter, false, false);
            }
            else if (Raldavex.Button(button, "Back to trader", Btn.Primary, "ph-arrow-left", false, null, 14f, 8f))
            {
                _showMod = false;
            }
            Raldavex.EndFrame();
        }

        /// <summary>
        /// Draws a buy or sell row laid out right to left: the button (at least 72 wide), then the
        /// coin price block (22 for the icon plus the text), then the name and description in what
        /// remains.
        /// </summary>
        private static void Row(Rect row, Sprite icon, string name, string desc, int price, bool priceOk, string verb, bool canAct, out bool clicked)
        {
            if (Raldavex.Hover(row))
            {
                Raldavex.Fill(row, Raldavex.A(Raldavex.Text, 0.04f), 8f);
            }
            Rect iconBox = new Rect(row.x + 10f, row.y + (row.height - 44f) / 2f, 44f, 44f);
            Raldavex.Fill(iconBox, Raldavex.N900, 8f);
            Raldavex.Sprite(new Rect(iconBox.x + 8f, iconBox.y + 8f, 28f, 28f), icon, 1f);
            float buttonWidth = Mathf.Max(72f, Raldavex.ButtonWidth(verb, null, Btn.Secondary, 14f) + 8f);
            string priceText = Raldavex.Num(price);
            float priceWidth = 22f + Raldavex.Measure(priceText, 15f, W.SemiBold, false).x + 2f;
            float textX = iconBox.xMax + 14f;
            float textWidth = row.xMax - 10f - buttonWidth - 14f - priceWidth - 14f - textX;
            Raldavex.Label(new Rect(textX, row.y + 12f, textWidth, 22f), name, 16f, Raldavex.Text, W.Medium, TextAnchor.MiddleLeft, false, false);
            Raldavex.Label(new Rect(textX, row.y + 36f, textWidth, 18f), desc, 13f, Raldavex.N500, W.Regular, TextAnchor.MiddleLeft, false, false);
            float priceX = row.xMax - 10f - buttonWidth - 14f - priceWidth;
            Color priceColour = priceOk ? Raldavex.Text : Raldavex.Danger;
            Raldavex.Icon(new Rect(priceX, row.y, 16f, row.height), "ph-coins", 16f, priceColour);
            Raldavex.Label(new Rect(priceX + 22f, row.y, priceWidth, row.height), priceText, 15f, priceColour, W.SemiBold, TextAnchor.MiddleLeft, false, false);
            Rect button = new Rect(row.xMax - 10f - buttonWidth, row.y + (row.height - 30f) / 2f, buttonWidth, 30f);
            Event ev = Event.current;
            clicked = false;
            // A mouse click is taken on MouseDown and the event is consumed, so it counts once, on
            // press. Raldavex.Button's own result is used below only for the gamepad.
            if (canAct && ev.type == EventType.MouseDown && ev.button == 0)
            {
                if (Raldavex.P(button).Contains(ev.mousePosition))
                {
                    clicked = true;
                    ev.Use();
                }
            }
            // This is gated on RaldavexPad.On, so a mouse click already handled above is not counted a
            // second time.
            if (Raldavex.Button(button, verb, Btn.Primary, null, !canAct, null, 14f, 8f) && RaldavexPad.On && canAct)
            {
                clicked = true;
            }
        }

        /// <summary>
        /// Flattens line breaks so a description fits the single line its row gives it. Null or
        /// empty input gives "".
        /// </summary>
        private static string OneLine(string s)
        {
            if (!string.IsNullOrEmpty(s))
            {
                return s.Replace('\n', ' ').Trim();
            }
            return "";
        }

        /// <summary>
        /// Lists the trader's current stock with prices in coins. Coins are counted in the player's
        /// inventory by the name of the store's coin item, and that count decides which rows are
        /// red and which can be bought.
        /// </summary>
        private static void BuyList(Rect r, Player p, Trader trader)
        {
            List<Trader.TradeItem> items = trader != null ? trader.GetAvailableItems() : new List<Trader.TradeItem>();
            int coins = p.GetInventory().CountItems(G.m_coinPrefab.m_itemData.m_shared.m_name, -1, true);
            // Always at least one row tall, so an empty stock still gets a card for its message.
            float contentHeight = Mathf.Max(73f, items.Count * 73f);
            Rect card = new Rect(r.x, r.y, r.width, Mathf.Min(r.height, contentHeight + 28f));
            Raldavex.Card(card, 1, 14f, null);
            if (items.Count == 0)
            {
                Raldavex.Label(card, "Nothing for sale right now.", 14f, Raldavex.N500, W.Regular, TextAnchor.MiddleCenter, false, false);
                return;
            }
            Rect view = new Rect(card.x + 14f, card.y + 14f, card.width - 28f, card.height - 28f);
            _scroll = Raldavex.BeginScroll(view, _scroll, contentHeight);
            for (int i = 0; i < items.Count; i++)
            {
                Trader.TradeItem item = items[i];
                if (item != null && item.m_prefab != null)
                {
                    ItemDrop.ItemData data = item.m_prefab.m_itemData;
                    // The trade entry's own name and tooltip win over the item's shared name and
                    // description when they are set.
                    string name = !string.IsNullOrEmpty(item.m_name) ? RaldavexInventory.Loc(item.m_name) : RaldavexInventory.Loc(data.m_shared.m_name);
                    if (item.m_stack > 1)
                    {
                        name = name + " ×" + item.m_stack.ToString();
                    }
                    string desc = OneLine(RaldavexInventory.Loc(!string.IsNullOrEmpty(item.m_tooltip) ? item.m_tooltip : data.m_shared.m_description));
                    bool affordable = coins >= item.m_price;
                    bool clicked;
                    Row(new Rect(0f, i * 73f, view.width - 8f, 69f), item.m_icon != null ? item.m_icon : data.GetIcon(), name, desc, item.m_price, affordable, "Buy", affordable, out clicked);
                    if (clicked)
                    {
                        try
                        {
                            // The store's buy handler works on its private selected item, so that
                            // is set to this entry first. Buying then goes through the game's own
                            // OnBuyItem. Reflection errors arrive wrapped, so the inner message is
                            // logged.
                            F_selected.SetValue(G, item);
                            G.OnBuyItem();
                        }
                        catch (Exception ex)
                        {
                            Plugin.Log.LogWarning("Trader: buy failed: " + (ex.InnerException ?? ex).Message);
                        }
                    }
                }
            }
            Raldavex.EndScroll(view, _scroll, contentHeight);
        }

        /// <summary>
        /// Lists the player's valuables, leaving out coins themselves, each priced at value times
        /// stack. A header with the total and "Sell all" appears only with two or more kinds of
        /// valuables.
        /// </summary>
        private static void SellList(Rect r, Player p, Trader trader)
        {
            Inventory inventory = p.GetInventory();
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
            inventory.GetValuableItems(items);
            string coinName = G.m_coinPrefab.m_itemData.m_shared.m_name;
            items = items.Where(i => i.m_shared.m_name != coinName).ToList();
            float header = items.Count > 1 ? 46f : 0f;
            float contentHeight = Mathf.Max(73f, items.Count * 73f);
            Rect card = new Rect(r.x, r.y, r.width, Mathf.Min(r.height, contentHeight + 28f + header));
            Raldavex.Card(card, 1, 14f, null);
            if (items.Count == 0)
            {
                string who = trader != null ? RaldavexInventory.Loc(trader.m_name) : "The trader";
                Raldavex.Label(new Rect(card.x + 24f, card.y, card.width - 48f, card.height), "Nothing " + who + " wants. Find amber, rubies or silver in burial chambers.", 14f, Raldavex.N500, W.Regular, TextAnchor.MiddleLeft, true, false);
                return;
            }
            if (header > 0f)
            {
                // Example: 3 items of value 20 and 1 of value 50 total 110 coins.
                int total = items.Sum(i => i.m_shared.m_value * i.m_stack);
                Raldavex.Label(new Rect(card.x + 24f, card.y + 14f, card.width - 200f, 32f), items.Count.ToString() + " valuables · " + Raldavex.Num(total) + " coins in all", 13f, Raldavex.N400, W.Regular, TextAnchor.MiddleLeft, false, false);
                float buttonWidth = Raldavex.ButtonWidth("Sell all", null, Btn.Secondary, 14f) + 10f;
                if (Raldavex.Button(new Rect(card.xMax - 24f - buttonWidth, card.y + 14f, buttonWidth, 30f), "Sell all", Btn.Secondary, null, false, null, 14f, 8f))
                {
                    SellAll();
                }
            }
            Rect view = new Rect(card.x + 14f, card.y + 14f + header, card.width - 28f, card.height - 28f - header);
            _scroll = Raldavex.BeginScroll(view, _scroll, contentHeight);
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                string name = RaldavexInventory.Loc(item.m_shared.m_name) + (item.m_stack > 1 ? " ×" + item.m_stack.ToString() : "");
                string each = Raldavex.Num(item.m_shared.m_value) + " each";
                bool clicked;
                Row(new Rect(0f, i * 73f, view.width - 8f, 69f), item.GetIcon(), name, each, item.m_shared.m_value * item.m_stack, true, "Sell", true, out clicked);
                if (clicked)
                {
                    Sell(p, item);
                    // Stops after one sale: the list was built from the inventory before it
                    // changed, and the next frame rebuilds it. The break still falls through to
                    // EndScroll.
                    break;
                }
            }
            Raldavex.EndScroll(view, _scroll, contentHeight);
        }

        /// <summary>
        /// Sells a whole stack directly: it removes the item and adds coins equal to value times
        /// stack. Example: a stack of 3 at value 20 yields 60 coins, reported as "3x" plus the item
        /// name. An item no longer in the inventory, or one worth nothing, is left untouched.
        /// </summary>
        private static void Sell(Player p, ItemDrop.ItemData it)
        {
            try
            {
                StoreGui store = G;
                Inventory inventory = p.GetInventory();
                if (!inventory.ContainsItem(it))
                {
                    return;
                }
                int stack = it.m_stack;
                int value = it.m_shared.m_value * stack;
                if (value <= 0)
                {
                    return;
                }
                ItemDrop coin = store.m_coinPrefab;
                inventory.RemoveItem(it);
                inventory.AddItem(coin.gameObject.name, value, coin.m_itemData.m_quality, coin.m_itemData.m_variant, 0L, "", false, false);
                string sold = stack > 1 ? stack.ToString() + "x" + it.m_shared.m_name : it.m_shared.m_name;
                // Effect errors are swallowed, so a failure there doesn't stop the message and
                // OnSold after the inventory has already changed.
                try
                {
                    store.m_sellEffects.Create(store.transform.position, Quaternion.identity, null, 1f, -1, ZDOID.None);
                }
                catch
                {
                }
                if (MessageHud.instance != null)
                {
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_sold", new[] { sold, value.ToString() }), 0, it.GetIcon(), false, true);
                }
                Trader trader = CurrentTrader;
                if (trader != null)
                {
                    trader.OnSold();
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Trader: sell failed: " + (ex.InnerException ?? ex).Message);
            }
        }

        /// <summary>
        /// Repeats the store's private pair: GetSellableItem, then SellItem while an item comes
        /// back. The loop stops at the first null, at the first failed sale, or after 64 rounds, so
        /// it always ends.
        /// </summary>
        private static void SellAll()
        {
            for (int i = 0; i < 64; i++)
            {
                object sellable = null;
                try
                {
                    sellable = M_sellable.Invoke(G, null);
                }
                catch
                {
                }
                if (sellable == null)
                {
                    break;
                }
                try
                {
                    M_sell.Invoke(G, null);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Trader: sell failed: " + (ex.InnerException ?? ex).Message);
                    break;
                }
            }
        }

        /// <summary>
        /// Private StoreGui members resolved once through Harmony's AccessTools; they are used for
        /// reading the trader, setting the bought item and running Sell all.
        /// </summary>
        private static readonly FieldInfo F_selected = AccessTools.Field(typeof(StoreGui), "m_selectedItem");
        private static readonly FieldInfo F_trader = AccessTools.Field(typeof(StoreGui), "m_trader");
        private static readonly MethodInfo M_sell = AccessTools.Method(typeof(StoreGui), "SellItem", null, null);
        private static readonly MethodInfo M_sellable = AccessTools.Method(typeof(StoreGui), "GetSellableItem", null, null);
        /// <summary>
        /// Foreign trader panels seen so far, shown or hidden together by AfterStore.
        /// </summary>
        private static readonly List<GameObject> _modPanels = new List<GameObject>();
        /// <summary>
        /// Row index the pad focused on the last Repaint, or -1 for none. AfterStore resets it each
        /// time the store opens.
        /// </summary>
        private static int _navFocus = -1;
        /// <summary>
        /// Tab titles and icons share indices, and index i is view _mode = 2 + i.
        /// </summary>
        private static readonly string[] MTabs = new[] { "Secret stash", "Gamble", "Treasure maps", "Bounties" };
        private static readonly string[] MIcons = new[] { "ph-treasure-chest", "ph-dice-five", "ph-map-trifold", "ph-scroll" };
        /// <summary>
        /// Opaque fill for the modal cards, so the screen behind does not show through.
        /// </summary>
        private static readonly Color Solid = new Color(0.135f, 0.115f, 0.092f, 1f);
    }
}
