/*
 * Draws the online and social surface as an immediate-mode Unity GUI. Each call to Draw builds a
 * scaled frame and lets the shell header or letter keys hand off to another shell tab. Otherwise
 * it draws a left nav and one pane chosen by _tab. Panes read state held by SocialClient (party,
 * invites, online list, conversations, profiles, board) and act only by sending SOp messages or
 * requesting data, so the effect of a click shows once that state changes. View state is static
 * and kept across openings: the tab, the selected player, text inputs and scroll positions. Every
 * path through Draw after BeginFrame ends with EndFrame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using GalbeBex.Guilds;
using GalbeBex.Social;

namespace GalbeBex.UI
{
    // O) Online & Social, as designed: a dedicated surface, not a tab of the guild hub.
    // From the doc: "Opens as its own dedicated surface, NOT a tab of the guild hub". So the
    // party, invites, online players, messages and profiles are one place whether or not you
    // are in a guild.
    //
    //   Party        current party, who is who, invite, leave/disband, leader + position
    //   Players      everyone online: [GLD] tag, level, one-line status; invite / whisper / profile
    //   Messages     conversations, open any time (the doc's manual says yes)
    //   My profile   picture, bio, level, what you have done
    public static class RaldavexSocial
    {
        /// <summary>
        /// Tab indices used throughout: 0 Party, 1 Players, 2 Messages, 3 My profile, 4
        /// Leaderboard; any other value falls to the profile pane in Draw's switch.
        /// </summary>
        private static int _tab = 3;                       // opens on My profile
        private static string _search = "";
        private static string _partyIn = "", _dmIn = "", _bio = "";
        /// <summary>
        /// _scrollA is shared by the Players list and the Messages conversation list, so switching
        /// between those tabs keeps one offset; _scrollB belongs to the achievement grid inside
        /// ProfileCard.
        /// </summary>
        private static Vector2 _scrollA, _scrollB, _partyScroll = Vector2.zero, _convScroll = Vector2.zero;
        /// <summary>
        /// Last chat version each panel has scrolled for; starting at -1 makes the first draw
        /// differ from the current version and jump to the newest line, as long as ChatVersion is
        /// not -1.
        /// </summary>
        private static int _partySeen = -1, _convSeen = -1;
        /// <summary>
        /// False means the bio field must be refilled from SocialClient.MyBio the next time the own
        /// profile card draws; Open and the nav reset it.
        /// </summary>
        private static bool _bioLoaded;
        /// <summary>
        /// Zero means no player is selected, and the Players pane then shows a prompt instead of a
        /// profile card.
        /// </summary>
        private static long _selPlayer;                    // who Players' / other profile card shows

        public static bool Visible { get; private set; }
        /// <summary>
        /// A transient notice; At is the unscaled time it was added, used for its 3.6 s lifetime.
        /// </summary>
        private class ToastItem { public string Text; public bool Error; public float At; }
        private static readonly List<ToastItem> _toasts = new List<ToastItem>();

        /// <summary>
        /// True only while the Messages tab is active and a conversation partner is set.
        /// </summary>
        public static bool ShowingConversation { get { return _tab == 2 && SocialClient.ConvWith != 0; } }

        /// <summary>
        /// Closed opens with -1, so Open picks the tab itself rather than forcing one.
        /// </summary>
        public static void Toggle() { if (Visible) Close(); else Open(-1); }

        // Opening: land on the tab that has something to say, like the doc's "arrive and the
        // right thing is what is waiting" (party invites take the tab).
        public static void Open(int tab = -1)
        {
            Visible = true;
            // An explicit tab always wins; with -1, waiting invites or a current party pull the
            // view to Party, and otherwise the tab from the last opening is kept.
            if (tab >= 0) _tab = tab;
            else if (SocialClient.Invites.Count > 0 || SocialClient.Party != null) _tab = 0;
            // Forces the bio field to reload from the latest MyBio rather than keep text typed in
            // an earlier opening.
            _bioLoaded = false;
            // Asks for a full state sync on each opening; the body shows "Loading…" until
            // SocialClient.HasState is true.
            SocialClient.Send(SOp.RequestSync, null);
            if (_tab == 3) SocialClient.RequestProfile(SocialClient.MyPid);
        }
        /// <summary>
        /// Clearing focus keeps a text field from holding keyboard control after the surface is
        /// gone.
        /// </summary>
        public static void Close() { Visible = false; GUI.FocusControl(null); }
        /// <summary>
        /// Two-step Escape: the first press only leaves a focused field, a press with nothing
        /// focused closes the surface.
        /// </summary>
        public static void OnEscape() { if (GUIUtility.keyboardControl != 0) GUI.FocusControl(null); else Close(); }

        // The shell's letter keys work here too while no field has focus.
        private static int ShellKeys()
        {
            Event ev = Event.current;
            // Ignored while any control has keyboard focus, so typing these letters into a field
            // never switches tabs.
            if (ev.type != EventType.KeyDown || GUIUtility.keyboardControl != 0) return -1;
            // The result is a shell tab index, not one of this class's own tabs: Tab maps to 0, C
            // to 1, B to 2, M to 3, K to 4 and P to 6; Draw closes on 6 and hands every other
            // index to RaldavexShell.OpenTab.
            int sel = ev.keyCode == KeyCode.Tab ? 0 : ev.keyCode == KeyCode.C ? 1 : ev.keyCode == KeyCode.B ? 2
                : ev.keyCode == KeyCode.M ? 3 : ev.keyCode == KeyCode.K ? 4 : ev.keyCode == KeyCode.P ? 6 : -1;
            // Consuming the key stops other GUI code in the same pass from also reacting to it.
            if (sel >= 0) ev.Use();
            return sel;
        }

        // "What you did", like the chat verbs: a party made, a player met again, a dm sent.
        public static void Toast(string text, bool error)
        {
            // Toasts are dropped while the surface is hidden and for null or empty text.
            if (!Visible || string.IsNullOrEmpty(text)) return;
            _toasts.Add(new ToastItem { Text = text, Error = error, At = Time.unscaledTime });
            // Caps the stack at four: adding a fifth removes the oldest.
            if (_toasts.Count > 4) _toasts.RemoveAt(0);
        }
        private static void DrawToasts(float pad)
        {
            // Expires each toast 3.6 s after it was added, using unscaled time so a paused or
            // slowed game does not keep it up.
            _toasts.RemoveAll(t => Time.unscaledTime - t.At > 3.6f);
            // Stacks from the bottom edge upward, newest first, so the latest notice sits nearest
            // the corner.
            float y = Raldavex.H2 - pad;
            for (int i = _toasts.Count - 1; i >= 0; i--)
            {
                ToastItem t = _toasts[i];
                // Text width is capped at 328 px; longer text wraps, and WrapHeight sizes the card
                // for it, never below 20 px.
                float w = Mathf.Min(Raldavex.Measure(t.Text, 14, W.Regular).x, 328f);
                float h = Mathf.Max(20f, Raldavex.WrapHeight(t.Text, 14, w + 1f, W.Regular));
                // The card is 52 px wider than the text to hold the 14 px inset, the 18 px icon
                // and the gap before the label, and 20 px taller for top and bottom padding; it is
                // anchored to the right edge.
                Rect r = new Rect(Raldavex.W2 - pad - w - 52f, y - h - 20f, w + 52f, h + 20f);
                Raldavex.Card(r, 3, 8f, null);
                Raldavex.Icon(new Rect(r.x + 14f, r.y, 18f, r.height), t.Error ? "ph-warning-circle" : "ph-check-circle", 18f,
                    t.Error ? Raldavex.Danger : Raldavex.Accent);
                Raldavex.Label(new Rect(r.x + 42f, r.y + 10f, w + 1f, h), t.Text, 14, Raldavex.Text, W.Regular,
                    TextAnchor.MiddleLeft, true);
                // Moves up by the card height plus an 8 px gap before the next older toast.
                y -= r.height + 8f;
            }
        }

        public static void Draw()
        {
            if (!Visible) return;
            Player local = Player.m_localPlayer;
            // Without a local player there is nothing to draw against, so the surface closes
            // itself.
            if (local == null) { Close(); return; }

            // A missing config entry, or a scale of 0.1 or less, falls back to 1.
            float userScale = GuildConfig.UiScale != null && GuildConfig.UiScale.Value > 0.1f
                ? GuildConfig.UiScale.Value : 1f;
            // The frame scale follows screen height against a 900 px reference; for example 1080
            // px with a user scale of 1 gives 1.2. The result is clamped to 0.6–4.
            Raldavex.BeginFrame(Mathf.Clamp(Screen.height / 900f * userScale, 0.6f, 4f));
            GUI.depth = -100;

            Event ev = Event.current;
            // Escape while a field has focus is consumed here and only clears focus, so it cannot
            // also reach other Escape handling this pass.
            if (ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Escape && GUIUtility.keyboardControl != 0)
            {
                ev.Use();
                GUI.FocusControl(null);
            }
            Backblur.Draw(0.6f);

            float pad = RaldavexShell.Pad(Raldavex.W2);
            // The shell header is drawn with index 6; a header pick takes priority and letter keys
            // are read only when it returns a negative value.
            int sel = RaldavexShell.Header(pad, pad, Raldavex.W2 - 2 * pad, 6, local.GetInventory(), local, Close);
            if (sel < 0) sel = ShellKeys();
            // Index 6 closes this surface, as the P key does; EndFrame still runs to balance
            // BeginFrame.
            if (sel == 6) { Close(); Raldavex.EndFrame(); return; }
            if (sel >= 0) { Close(); RaldavexShell.OpenTab(sel); Raldavex.EndFrame(); return; }
            // The header was given Close as a callback and may have closed the surface during this
            // pass, so drawing stops here.
            if (!Visible) { Raldavex.EndFrame(); return; }

            float top = RaldavexShell.Top(pad);
            Rect body = new Rect(pad, top, Raldavex.W2 - 2 * pad, Raldavex.H2 - top - pad);
            // No panes are drawn until the client has received its first state.
            if (!SocialClient.HasState) Raldavex.Label(body, "Loading…", 16, Raldavex.N400, W.Regular, TextAnchor.MiddleCenter);
            else
            {
                Rect nav = new Rect(body.x, body.y, 210f, body.height);
                Nav(nav);
                // The main area takes the width left of the fixed 210 px nav and a 16 px gap.
                Rect main = new Rect(nav.xMax + 16f, body.y, body.width - nav.width - 16f, body.height);
                switch (_tab)
                {
                    case 0: PartyPane(main); break;
                    case 1: PlayersPane(main); break;
                    case 2: MessagesPane(main); break;
                    case 4: BoardPane(main); break;
                    default: MyProfilePane(main); break;
                }
            }
            // Toasts are drawn after the panes so they sit on top of them.
            DrawToasts(pad);
            Raldavex.EndFrame();
        }

        // ---------------------------------------------------------------- nav

        private static void Nav(Rect r)
        {
            // Anonymous rows in display order; Tab holds the index the row selects, which does not
            // follow the row order.
            var items = new[]
            {
                new { Tab = 3, Label = "My profile", Icon = "ph-identification-card", Badge = "" },
                new { Tab = 0, Label = "Party",      Icon = "ph-users-three",         Badge = SocialClient.Invites.Count > 0
                    ? SocialClient.Invites.Count.ToString() : (SocialClient.Party != null ? SocialClient.Party.Members.Count + "/" + 4 : "") },
                new { Tab = 1, Label = "Players",    Icon = "ph-globe-hemisphere-west", Badge = Math.Max(0, SocialClient.Online.Count - 1).ToString() },
                new { Tab = 2, Label = "Messages",   Icon = "ph-chat-circle-text",    Badge = SocialClient.Unread > 0 ? SocialClient.Unread.ToString() : "" },
                new { Tab = 4, Label = "Leaderboard", Icon = "ph-trophy",             Badge = "" },
            };
            float y = r.y;
            for (int n = 0; n < items.Length; n++)
            {
                Rect row = new Rect(r.x, y, r.width, 40f);
                int tab = items[n].Tab;
                // Hover is not drawn for the current row; it keeps its accent fill and 2 px side
                // bar.
                bool cur = tab == _tab, hover = Raldavex.Hover(row);
                if (cur) { Raldavex.Fill(row, Raldavex.A900, 8f); Raldavex.Fill(new Rect(row.x, row.y + 8f, 2f, 24f), Raldavex.Accent); }
                else if (hover) Raldavex.Fill(row, Raldavex.N900, 8f);
                Raldavex.Icon(new Rect(row.x + 12f, row.y, 20f, 40f), items[n].Icon, 18f, cur ? Raldavex.Accent : Raldavex.N400);
                Raldavex.Label(new Rect(row.x + 42f, row.y, row.width - 90f, 40f), items[n].Label, 15, cur ? Raldavex.Text : Raldavex.N300,
                    W.Medium, TextAnchor.MiddleLeft);
                // Rows with an empty badge get no pill; invites and unread messages get the accent
                // pill, other counts a neutral one.
                if (items[n].Badge.Length > 0)
                {
                    bool urgent = (tab == 0 && SocialClient.Invites.Count > 0) || (tab == 2 && SocialClient.Unread > 0);
                    // Pill width is the badge text width plus 12 px, right-aligned 12 px inside
                    // the row.
                    float bw = Raldavex.Measure(items[n].Badge, 11, W.SemiBold).x + 12f;
                    Rect pill = new Rect(row.xMax - 12f - bw, row.y + 11f, bw, 18f);
                    Raldavex.Fill(pill, urgent ? Raldavex.A800 : Raldavex.N800, 9f);
                    Raldavex.Label(pill, items[n].Badge, 11, urgent ? Raldavex.A100 : Raldavex.N300, W.SemiBold, TextAnchor.MiddleCenter);
                }
                // Clicking the row already active does nothing, so it does not refetch data.
                if (Raldavex.Click(row) && !cur)
                {
                    _tab = tab;
                    // Clears focus so a field on the old tab does not keep keyboard control.
                    GUI.FocusControl(null);
                    // Returning to My profile reloads the bio field and refetches the own profile.
                    if (tab == 3) { _bioLoaded = false; SocialClient.RequestProfile(SocialClient.MyPid); }
                    // Players refetches the selected profile, since Viewing may have been replaced
                    // by another profile meanwhile.
                    if (tab == 1 && _selPlayer != 0) SocialClient.RequestProfile(_selPlayer);
                    if (tab == 4) SocialClient.RequestBoard();
                }
                // Rows are 40 px tall on a 44 px step.
                y += 44f;
            }
            Raldavex.Rule(r.x, y + 6f, r.width);
            Raldavex.Label(new Rect(r.x + 4f, y + 16f, r.width - 8f, 60f),
                "Parties need no guild: up to " + 4 + " players share XP near kills, show on each other's map and can't hurt each other.",
                12, Raldavex.N500, W.Regular, TextAnchor.UpperLeft, true);
        }

        // ---------------------------------------------------------------- party

        // Where a player stands RIGHT NOW, from the nearby character when we can see them,
        // else the last server position report.
        private static Player Nearby(long pid)
        {
            // Linear search of loaded player characters by id; returns null when the player is not
            // among them.
            foreach (Player p in Player.GetAllPlayers())
                if (p != null && p.GetPlayerID() == pid) return p;
            return null;
        }

        // A rounded square: their character's head when we can see them (UI of your party
        // standing by you), else their first letter.
        private static void Avatar(Rect r, long pid, string name, bool head)
        {
            // The fill and ring are always drawn, so the letter fallback and a head drawn over
            // them share the same frame.
            Raldavex.Fill(r, Raldavex.N900, 8f);
            Raldavex.Ring(r, Raldavex.N700, 8f);
            Player near = head ? Nearby(pid) : null;
            // The head is tried only when asked for and the player is loaded; if DrawHead returns
            // false the letter is still drawn.
            if (near != null && RaldavexPortrait.DrawHead(r, near)) return;
            // Null or empty names show "?"; otherwise the upper-cased first character.
            string letter = string.IsNullOrEmpty(name) ? "?" : name.Substring(0, 1).ToUpperInvariant();
            // Letter size is 45% of the avatar height, about 21.6 for a 48 px avatar.
            Raldavex.Label(r, letter, r.height * 0.45f, Raldavex.A300, W.Medium, TextAnchor.MiddleCenter);
        }

        // A health bar, like the nameplate's: theirs while they stand by you, else the
        // last report they made.
        private static void MemberHealth(Rect r, long pid)
        {
            // -1 marks "no reading"; it stays so when the player is not loaded and no position
            // report exists.
            float hp = -1f, max = 0f;
            Player p = Nearby(pid);
            // A loaded character's live health wins over the last reported value.
            if (p != null) { hp = p.GetHealth(); max = p.GetMaxHealth(); }
            else { MemberPos m; if (SocialClient.Positions.TryGetValue(pid, out m)) { hp = m.Health; max = m.MaxHealth; } }
            // Nothing is drawn without a reading or when max health is not positive, which also
            // avoids dividing by zero.
            if (hp < 0f || max <= 0f) return;
            Raldavex.Bar(r, Mathf.Clamp01(hp / max), new Color(0.72f, 0.36f, 0.36f), Raldavex.A(Raldavex.N800, 0.8f));
        }

        // How far a player is from you, like the chat preview: live while they stand by you,
        // else where they last were.
        private static string Distance(long pid)
        {
            Player local = Player.m_localPlayer;
            // Empty for yourself and when there is no local player.
            if (local == null || pid == SocialClient.MyPid) return "";
            Player p = Nearby(pid);
            Vector3 at;
            // A loaded character gives the live position; otherwise the last reported position is
            // used, and with neither the text is empty.
            if (p != null) at = p.transform.position;
            else { MemberPos m; if (!SocialClient.Positions.TryGetValue(pid, out m)) return ""; at = m.Pos; }
            float d = Vector3.Distance(local.transform.position, at);
            // Under 1000 m shows whole metres, from there kilometres with one decimal: 1530 gives
            // "1.5 km". Rounding happens after the check, so 999.6 m shows "1000 m".
            return d < 1000f ? Mathf.RoundToInt(d) + " m" : (d / 1000f).ToString("0.0") + " km";
        }

        // The party pane: invites waiting, the members with their distance and health,
        // open slots and the party chat.
        private static void PartyPane(Rect r)
        {
            PartyView pv = SocialClient.Party;
            // Two columns split with a 16 px gap; the second holds party chat in both branches
            // below.
            Rect[] cols = Raldavex.Columns(r, 16f, 320f, 0.9f, 320f, 1.1f);
            Rect m = cols[0];
            float y = m.y;
            // Iterates a snapshot of the invites, so the loop is not disturbed if the list changes
            // while the pane draws.
            foreach (InviteView inv in SocialClient.Invites.ToList())
            {
                Rect band = new Rect(m.x, y, m.width, 64f);
                Raldavex.Card(band, 2, 14f, Raldavex.A900);
                Raldavex.Ring(band, Raldavex.A700, 14f, 1f);
                Raldavex.Label(new Rect(band.x + 16f, band.y + 10f, band.width - 32f, 20f), inv.FromName + " invited you",
                    15, Raldavex.Text, W.Medium);
                Raldavex.Label(new Rect(band.x + 16f, band.y + 32f, band.width - 200f, 18f),
                    "Party of " + inv.Size + " · expires soon", 12, Raldavex.N400);
                float bw = 80f;
                if (Raldavex.Button(new Rect(band.xMax - 16f - bw, band.y + 28f, bw, 28f), "Join", Btn.Primary, "ph-check"))
                    SocialClient.Send(SOp.AcceptInvite, p => p.Write(inv.PartyId));
                if (Raldavex.Button(new Rect(band.xMax - 16f - bw - 8f - bw, band.y + 28f, bw, 28f), "Decline", Btn.Secondary))
                    SocialClient.Send(SOp.DeclineInvite, p => p.Write(inv.PartyId));
                // Each invite band is 64 px with a 12 px gap below.
                y += 76f;
            }

            // No party: a create card and a placeholder chat card; with a party: the member list,
            // open slots and live party chat.
            if (pv == null)
            {
                Rect card = new Rect(m.x, y, m.width, 200f);
                Raldavex.Card(card, 1, 14f);
                Raldavex.Icon(new Rect(card.x, card.y + 26f, card.width, 40f), "ph-users-three", 34f, Raldavex.A300);
                Raldavex.Label(new Rect(card.x + 20f, card.y + 76f, card.width - 40f, 22f), "You're not in a party", 17, Raldavex.Text, W.Medium, TextAnchor.MiddleCenter);
                // The 3 here is one fewer than the party cap of 4 used elsewhere, since the
                // creator takes a slot.
                Raldavex.Label(new Rect(card.x + 20f, card.y + 100f, card.width - 40f, 36f),
                    "Create one and invite up to " + 3 + " players, guild or not.",
                    13, Raldavex.N400, W.Regular, TextAnchor.UpperCenter, true);
                float bw = Raldavex.ButtonWidth("Create party", "ph-plus", Btn.Primary, 14) + 16f;
                if (Raldavex.Button(new Rect(card.x + (card.width - bw) / 2f, card.y + 146f, bw, 36f), "Create party", Btn.Primary, "ph-plus"))
                    SocialClient.Send(SOp.CreateParty, null);

                // M) The chat panel: a party chat you open any time, separate from guild chat.
                Rect chat = cols[1];
                Raldavex.Card(chat, 1, 14f);
                Raldavex.Label(new Rect(chat.x + 20f, chat.y + 18f, chat.width - 40f, 20f), Raldavex.Kicker("Party chat"), 11, Raldavex.N500);
                Raldavex.Label(new Rect(chat.x + 20f, chat.y + 40f, chat.width - 40f, 40f),
                    "Party chat opens when you're in a party. In the game, type /p and your message.", 13, Raldavex.N500,
                    W.Regular, TextAnchor.UpperLeft, true);
            }
            else
            {
                // Leader-only actions (make leader, remove) are drawn only when this is true.
                bool iLead = pv.Leader == SocialClient.MyPid;
                // The member card fills from below any invite bands to the bottom of the column.
                Rect card = new Rect(m.x, y, m.width, m.yMax - y);
                Raldavex.Card(card, 1, 14f);
                Raldavex.Label(new Rect(card.x + 16f, card.y + 14f, card.width - 32f, 16f), Raldavex.Kicker("Party · " + pv.Members.Count + " of " + 4),
                    11, Raldavex.N500);
                float row = card.y + 38f;
                foreach (KeyValuePair<long, string> kv in pv.Members)
                {
                    Rect rr = new Rect(card.x + 12f, row, card.width - 24f, 64f);
                    // Online is judged by the party's own online set, not the global online list.
                    bool me = kv.Key == SocialClient.MyPid, online = pv.Online.Contains(kv.Key);
                    if (Raldavex.Hover(rr)) Raldavex.Fill(rr, Raldavex.N900, 8f);
                    // Party rows never try the character head, only the letter.
                    Avatar(new Rect(rr.x + 6f, rr.y + 8f, 48f, 48f), kv.Key, kv.Value, false);
                    float tx = rr.x + 66f;
                    string name = kv.Value + (me ? " (you)" : "");
                    Raldavex.Label(new Rect(tx, rr.y + 9f, rr.width - 66f - 90f, 20f), name, 15, online ? Raldavex.Text : Raldavex.N500,
                        W.Medium, TextAnchor.MiddleLeft);
                    if (kv.Key == pv.Leader)
                        Raldavex.Icon(new Rect(tx + Raldavex.Measure(name, 15, W.Medium).x + 6f, rr.y + 9f, 16f, 20f),
                            "ph-crown-simple", 14f, Raldavex.Accent);
                    // Offline members read "Offline", your own row is blank and others show their
                    // distance, which is also blank when no position is known.
                    string sub = !online ? "Offline" : me ? "" : Distance(kv.Key);
                    Raldavex.Label(new Rect(tx, rr.y + 30f, 120f, 16f), sub, 12, Raldavex.N500, W.Regular, TextAnchor.MiddleLeft);
                    // Health bar width is at most 150 px and shrinks with the row so it stays
                    // clear of the action buttons.
                    MemberHealth(new Rect(tx, rr.y + 50f, Mathf.Min(150f, rr.width - 66f - 100f), 3f), kv.Key);

                    // Action buttons are laid out from the right edge leftward: message, profile,
                    // then make leader and remove for the leader; your own row gets none.
                    float rx = rr.xMax - 6f;
                    if (!me)
                    {
                        rx -= 30f;
                        if (Raldavex.IconButton(new Rect(rx, rr.y + 17f, 30f, 30f), "ph-chat-circle-text", false, "Message"))
                        {
                            _tab = 2;
                            // Switches to Messages and opens that member's conversation in the
                            // same click.
                            SocialClient.OpenConversation(kv.Key, kv.Value);
                        }
                        rx -= 32f;
                        if (Raldavex.IconButton(new Rect(rx, rr.y + 17f, 30f, 30f), "ph-identification-card", false, "Profile"))
                        {
                            _tab = 1;
                            // Jumps to Players with this member selected and fetches their profile
                            // for the right-hand card.
                            _selPlayer = kv.Key;
                            SocialClient.RequestProfile(kv.Key);
                        }
                        if (iLead)
                        {
                            rx -= 32f;
                            if (Raldavex.IconButton(new Rect(rx, rr.y + 17f, 30f, 30f), "ph-crown-simple", false, "Make leader"))
                            { long pid = kv.Key; SocialClient.Send(SOp.MakeLeader, p => p.Write(pid)); }
                            rx -= 32f;
                            if (Raldavex.IconButton(new Rect(rx, rr.y + 17f, 30f, 30f), "ph-user-minus", false, "Remove from party", Raldavex.Danger))
                            { long pid = kv.Key; SocialClient.Send(SOp.Kick, p => p.Write(pid)); }
                        }
                    }
                    // Member rows are 64 px on a 68 px step.
                    row += 68f;
                }
                // Pads the list with open slots up to the cap of 4; nothing is drawn when the
                // party is full.
                for (int n = pv.Members.Count; n < 4; n++)
                {
                    Rect slot = new Rect(card.x + 12f, row, card.width - 24f, 52f);
                    Raldavex.Ring(slot, Raldavex.N800, 8f);
                    Raldavex.Label(new Rect(slot.x + 16f, slot.y, 200f, slot.height), "Open slot", 13, Raldavex.N600);
                    float bw = Raldavex.ButtonWidth("Invite", "ph-user-plus", Btn.Secondary, 14) + 8f;
                    if (Raldavex.Button(new Rect(slot.xMax - 10f - bw, slot.y + 11f, bw, 30f), "Invite", Btn.Secondary, "ph-user-plus"))
                        _tab = 1;
                    row += 56f;
                }
                float lw = Raldavex.ButtonWidth("Leave party", "ph-sign-out", Btn.Secondary, 14) + 16f;
                // Pinned to the bottom of the card regardless of how many rows are above.
                if (Raldavex.Button(new Rect(card.x + 16f, card.yMax - 16f - 34f, lw, 34f), "Leave party", Btn.Secondary, "ph-sign-out", false, Raldavex.Danger))
                    SocialClient.Send(SOp.Leave, null);

                // Party chat shares the ChatPanel used by direct messages, with its own scroll,
                // seen-version and input state.
                ChatPanel(cols[1], SocialClient.PartyLog, ref _partyScroll, ref _partySeen, SocialClient.ChatVersion,
                    ref _partyIn, "vo_partychat", "Message your party — or /p in the game",
                    t => SocialClient.Send(SOp.PartyChat, p => p.Write(t)), "No messages yet. Say hello to your party.");
            }
        }

        // ---------------------------------------------------------------- players

        private static void PlayersPane(Rect r)
        {
            Rect[] cols = Raldavex.Columns(r, 16f, 300f, 0.85f, 360f, 1.15f);
            Rect left = cols[0];
            Raldavex.Card(left, 1, 14f);
            // Search text is capped at 40 characters by the field.
            _search = Raldavex.Field(new Rect(left.x + 16f, left.y + 16f, left.width - 32f, 36f), "vo_psearch", _search, 40, "Search players");
            Raldavex.Label(new Rect(left.x + 16f, left.y + 62f, left.width - 32f, 16f), Raldavex.Kicker("Online now"), 11, Raldavex.N500);

            Rect list = new Rect(left.x + 8f, left.y + 84f, left.width - 16f, left.height - 84f - 12f);
            // Case-insensitive substring match on the trimmed query; an empty query matches
            // everyone.
            string q = (_search ?? "").Trim().ToLowerInvariant();
            // Your own entry is always left out, and the rest is sorted by name.
            var all = SocialClient.Online.Where(o => o.Pid != SocialClient.MyPid
                && (q.Length == 0 || o.Name.ToLowerInvariant().Contains(q))).OrderBy(o => o.Name).ToList();
            const float RowH = 56f;
            // Content height uses the 56 px step while each row is drawn 52 px tall, leaving a 4
            // px gap.
            float lh = all.Count * RowH;
            _scrollA = Raldavex.BeginScroll(list, _scrollA, lh);
            // The empty message distinguishes a search with no matches from nobody else being
            // online.
            if (all.Count == 0)
                Raldavex.Label(new Rect(8f, 4f, list.width - 16f, 40f), q.Length > 0 ? "No one by that name." : "No one else is online right now.",
                    13, Raldavex.N500, W.Regular, TextAnchor.UpperLeft, true);
            float row = 0f;
            PartyView self = SocialClient.Party;
            foreach (OnlineEntry pl in all)
            {
                Rect rr = new Rect(0f, row, list.width, 52f);
                bool sel = pl.Pid == _selPlayer;
                if (sel) { Raldavex.Fill(rr, Raldavex.A900, 8f); Raldavex.Ring(rr, Raldavex.A700, 8f, 1f); }
                else if (Raldavex.Hover(rr)) Raldavex.Fill(rr, Raldavex.N900, 8f);
                Avatar(new Rect(rr.x + 8f, rr.y + 8f, 36f, 36f), pl.Pid, pl.Name, false);
                string name = (pl.GuildTag.Length > 0 ? "[" + pl.GuildTag + "] " : "") + pl.Name;
                Raldavex.Label(new Rect(rr.x + 54f, rr.y + 7f, rr.width - 140f, 20f), name, 14, Raldavex.Text, W.Medium);
                // The subtitle tells apart players in your party from those in another party, by
                // comparing party ids.
                string sub = "Level " + pl.Level + (pl.PartyId != 0 ? (self != null && self.Id == pl.PartyId ? " · in your party" : " · in a party") : "");
                Raldavex.Label(new Rect(rr.x + 54f, rr.y + 27f, rr.width - 140f, 16f), sub, 12, Raldavex.N500, W.Regular, TextAnchor.MiddleLeft);
                // Inviting needs the target outside any party and your own party absent or below 4
                // members; otherwise the button is drawn disabled.
                bool canInv = pl.PartyId == 0 && (self == null || self.Members.Count < 4);
                if (Raldavex.IconButton(new Rect(rr.xMax - 38f, rr.y + 11f, 30f, 30f), "ph-user-plus", !canInv,
                    canInv ? "Invite to party" : "Already in a party"))
                { long pid = pl.Pid; SocialClient.Send(SOp.Invite, p => p.Write(pid)); }
                if (Raldavex.IconButton(new Rect(rr.xMax - 70f, rr.y + 11f, 30f, 30f), "ph-chat-circle-text", false, "Message"))
                {
                    _tab = 2;
                    SocialClient.OpenConversation(pl.Pid, pl.Name);
                }
                // The clickable area stops 76 px short of the right edge, so pressing the invite
                // or message button does not also select the row.
                if (Raldavex.Click(new Rect(rr.x, rr.y, rr.width - 76f, rr.height)) && !sel)
                {
                    _selPlayer = pl.Pid;
                    SocialClient.RequestProfile(pl.Pid);
                    // A new selection resets the achievement grid's scroll to the top.
                    _scrollB = Vector2.zero;
                }
                row += RowH;
            }
            Raldavex.EndScroll(list, _scrollA, lh);

            if (_selPlayer == 0) { Raldavex.Card(cols[1], 1, 14f); Raldavex.Label(cols[1], "Pick a player to see their profile.", 14, Raldavex.N500, W.Regular, TextAnchor.MiddleCenter); return; }
            // Viewing is used only when it belongs to the selected player; otherwise the card
            // shows "Loading profile…" until that profile arrives.
            ProfileCard(cols[1], SocialClient.Viewing != null && SocialClient.Viewing.Pid == _selPlayer ? SocialClient.Viewing : null, false);
        }

        // ---------------------------------------------------------------- profile card

        // F) Player Profile Card: picture, bio, level, achievements, PvP, and guild stand.
        private static void ProfileCard(Rect r, Profile pr, bool mine)
        {
            Raldavex.Card(r, 1, 14f);
            // A null profile draws only the loading text.
            if (pr == null) { Raldavex.Label(r, "Loading profile…", 14, Raldavex.N500, W.Regular, TextAnchor.MiddleCenter); return; }
            const float Pad = 20f;
            float x = r.x + Pad, w = r.width - 2 * Pad;
            float y = r.y + Pad;
            Rect head = new Rect(x, y, 96f, 96f);
            // The large avatar is the one place the character head is tried, so it appears only
            // when that player is loaded.
            Avatar(head, pr.Pid, pr.Name, true);
            float tx = head.xMax + 18f;
            Raldavex.Label(new Rect(tx, y + 4f, r.xMax - Pad - tx, 26f), pr.Name, 22, Raldavex.Text, W.Medium);
            string line = "Level " + pr.Level + (pr.GuildTag.Length > 0 ? " · [" + pr.GuildTag + "]" : "");
            Raldavex.Label(new Rect(tx, y + 34f, r.xMax - Pad - tx, 18f), line, 13, Raldavex.N300);
            // Your own card always reads Online; others show Online or a relative "last seen"
            // time.
            string seen = pr.Online || mine ? "Online" : "Last seen " + Ago(pr.LastSeen);
            Raldavex.Label(new Rect(tx, y + 54f, r.xMax - Pad - tx, 18f), seen, 12, pr.Online || mine ? Raldavex.Accent : Raldavex.N500);
            // An achievement counts as done at tier 1 or more and as gold at tier 3 or more.
            int done = pr.Earned.Values.Count(v => v > 0), gold = pr.Earned.Values.Count(v => v >= 3);
            Raldavex.Label(new Rect(tx, y + 74f, r.xMax - Pad - tx, 18f),
                done + " of " + Achievements.All.Length + " achievements · " + gold + " gold · PvP " + pr.Counter("vo_pvpkills") + " kills, " + pr.Counter("vo_pvpdeaths") + " deaths",
                12, Raldavex.N500);
            // Action buttons appear only on other players' cards, checked both by the flag and by
            // the profile id.
            if (!mine && pr.Pid != SocialClient.MyPid)
            {
                float mw = Raldavex.ButtonWidth("Message", "ph-chat-circle-text", Btn.Secondary, 14) + 12f;
                float iw = Raldavex.ButtonWidth("Invite", "ph-user-plus", Btn.Primary, 14) + 12f;
                // Invite is disabled while the profile says the player is offline; Message stays
                // available, since messages wait for offline players.
                if (Raldavex.Button(new Rect(r.xMax - Pad - iw, y + 4f, iw, 32f), "Invite", Btn.Primary, "ph-user-plus", !pr.Online))
                { long pid = pr.Pid; SocialClient.Send(SOp.Invite, p => p.Write(pid)); }
                if (Raldavex.Button(new Rect(r.xMax - Pad - iw - 8f - mw, y + 4f, mw, 32f), "Message", Btn.Secondary, "ph-chat-circle-text"))
                {
                    _tab = 2;
                    SocialClient.OpenConversation(pr.Pid, pr.Name);
                }
            }
            y += 112f;

            // The bio, under your own card as an editable line, like "a line about you".
            if (mine)
            {
                // The field is filled from MyBio once, then keeps local edits until _bioLoaded is
                // reset.
                if (!_bioLoaded) { _bio = SocialClient.MyBio ?? ""; _bioLoaded = true; }
                float sw = Raldavex.ButtonWidth("Save", "ph-check", Btn.Primary, 14) + 8f;
                _bio = Raldavex.Field(new Rect(x, y, w - sw - 8f, 36f), "vo_bio", _bio, 120, "A line about you, shown on your profile");
                // Save is disabled while the text equals the stored bio, so only changed text is
                // sent; the field caps it at 120 characters.
                if (Raldavex.Button(new Rect(x + w - sw, y + 3f, sw, 30f), "Save", Btn.Primary, "ph-check", _bio == (SocialClient.MyBio ?? "")))
                { string b = _bio; SocialClient.Send(SOp.SetBio, p => p.Write(b)); }
                y += 50f;
            }
            else if (!string.IsNullOrEmpty(pr.Bio))
            {
                // Other players' bios are shown quoted and wrapped, and skipped when empty.
                float bh = Raldavex.WrapHeight("“" + pr.Bio + "”", 14, w, W.Regular);
                Raldavex.Label(new Rect(x, y, w, bh), "“" + pr.Bio + "”", 14, Raldavex.N300, W.Regular, TextAnchor.UpperLeft, true);
                y += bh + 12f;
            }

            // Achievements: the same ledger as your own, grouped, scrollable (C, E).
            Raldavex.Rule(x, y, w); y += 12f;
            Rect ach = new Rect(x, y, w + 8f, r.yMax - Pad - y);
            // Tile layout: start from a third of the width but no less than 150 px, fit as many
            // columns as that allows (at least one), then stretch tiles to fill. For w = 400: 150
            // px, floor(408 / 158) = 2 columns, tiles (400 − 8) / 2 = 196 px.
            float tileW = Mathf.Max(150f, (w - 16f) / 3f);
            int per = Mathf.Max(1, Mathf.FloorToInt((w + 8f) / (tileW + 8f)));
            tileW = (w - 8f * (per - 1)) / per;
            var groups = ((AchGroup[])Enum.GetValues(typeof(AchGroup))).Cast<AchGroup>().ToList();
            float total = 0f;
            // Total height is the sum per group of a 26 px header plus one 66 px step per row: 5
            // achievements on 2 columns give 26 + 3 × 66 = 224.
            foreach (AchGroup g in groups)
                total += 26f + Mathf.Ceil(Achievements.All.Count(a => a.Group == g) / (float)per) * 66f;
            _scrollB = Raldavex.BeginScroll(ach, _scrollB, total);
            float ay = 0f;
            foreach (AchGroup g in groups)
            {
                Raldavex.Label(new Rect(0f, ay, w, 18f), Raldavex.Kicker(g.ToString()), 11, Raldavex.N500);
                ay += 26f;
                int n = 0;
                foreach (Social.AchievementDef a in Achievements.All.Where(k => k.Group == g))
                {
                    // Position from the index within the group: column n % per, row n / per, on 66
                    // px steps for 58 px tiles.
                    Rect cell = new Rect((n % per) * (tileW + 8f), ay + (n / per) * 66, tileW, 58f);
                    // Achievements missing from Earned leave tier at 0, drawn dimmed.
                    int tier; pr.Earned.TryGetValue(a.Id, out tier);
                    long v = pr.Counter(a.Counter);
                    Color tc = Achievements.TierColor(tier);
                    Raldavex.Fill(cell, tier > 0 ? Raldavex.A(Raldavex.N900, 0.9f) : Raldavex.A(Raldavex.N900, 0.45f), 8f);
                    Raldavex.Ring(cell, tier > 0 ? Raldavex.A(tc, 0.7f) : Raldavex.N800, 8f, 1f);
                    Rect mb = new Rect(cell.x + 8f, cell.y + 9f, 40f, 40f);
                    Raldavex.Fill(mb, Raldavex.A(tc, tier > 0 ? 0.22f : 0.08f), 20f);
                    Raldavex.Ring(mb, Raldavex.A(tc, tier > 0 ? 0.9f : 0.35f), 20f);
                    Raldavex.Icon(mb, a.Icon, 18f, tier > 0 ? tc : Raldavex.N600);
                    Raldavex.Label(new Rect(cell.x + 56f, cell.y + 8f, cell.width - 60f, 18f), a.Name, 13, tier > 0 ? Raldavex.Text : Raldavex.N400, W.Medium);
                    // Below gold the target is the threshold of the next tier (Tiers[tier]); at
                    // gold it stays on the third threshold.
                    long need = tier < 3 ? a.Tiers[tier] : a.Tiers[2];
                    // Progress text caps the shown value at the target, so "12 / 10" never
                    // appears; gold shows the raw count instead.
                    string sub = tier >= 3 ? "Gold · " + Raldavex.Num(v) + " " + a.Unit : Raldavex.Num(Math.Min(v, need)) + " / " + Raldavex.Num(need) + " " + a.Unit;
                    Raldavex.Label(new Rect(cell.x + 56f, cell.y + 27f, cell.width - 60f, 16f), Raldavex.ClampLines(sub, 11, cell.width - 60f), 11, Raldavex.N500, W.Regular, TextAnchor.MiddleLeft);
                    // Gold bars are full; others show value over target, with a floor of 1 on the
                    // divisor so a zero target cannot divide by zero.
                    Raldavex.Bar(new Rect(cell.x + 56f, cell.y + 46f, cell.width - 66f, 3f), tier >= 3 ? 1f : Mathf.Clamp01((float)v / Math.Max(1L, need)), tier > 0 ? tc : Raldavex.N600, Raldavex.A(Raldavex.N800, 0.8f));
                    n++;
                }
                // Advances past this group's rows, rounding a partly filled last row up.
                ay += Mathf.Ceil(n / (float)per) * 66;
            }
            Raldavex.EndScroll(ach, _scrollB, total);
        }

        // ---------------------------------------------------------------- leaderboard

        // The server's PvP ranking, with your own row added when the server sends it.
        private static void BoardPane(Rect r)
        {
            // Requests a fresh board whenever BoardAt is more than 10 s old, checked on each draw
            // of this pane.
            if (Time.unscaledTime - SocialClient.BoardAt > 10f) SocialClient.RequestBoard();
            Raldavex.Card(r, 1, 14f);
            const float Pad = 20f;
            float x = r.x + Pad, w = r.width - 2 * Pad, y = r.y + Pad;
            Raldavex.Label(new Rect(x, y, w, 26f), "PvP leaderboard", 20, Raldavex.Text, W.Medium);
            // Drawn in the same rect as the title, right-aligned, with "fighter" pluralised unless
            // the total is exactly 1.
            Raldavex.Label(new Rect(x, y, w, 26f), SocialClient.BoardTotal + " fighter" + (SocialClient.BoardTotal != 1 ? "s" : "") + " on this world",
                12, Raldavex.N500, W.Regular, TextAnchor.UpperRight);
            y += 30f;
            Raldavex.Label(new Rect(x, y, w, 18f), "A kill counts when another player lands the killing blow. Turn PvP on in the Pack screen to take part; guilds at war always fight.",
                12, Raldavex.N500, W.Regular, TextAnchor.MiddleLeft);
            y += 28f;
            // The first two columns are fixed from the left; the five stat columns are 90 px each,
            // counted back from the right edge.
            float[] cols = { 0f, 52f, r.width - Pad * 2 - 450f, r.width - Pad * 2 - 360f, r.width - Pad * 2 - 270f, r.width - Pad * 2 - 180f, r.width - Pad * 2 - 90f };
            string[] hd = { "#", "Player", "Level", "Kills", "Deaths", "K/D", "Streak" };
            for (int i = 0; i < hd.Length; i++)
                Raldavex.Label(new Rect(x + cols[i], y, i == 1 ? cols[2] - cols[1] : 90f, 16f), Raldavex.Kicker(hd[i]),
                    11, Raldavex.N500, W.Regular, i >= 2 ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft);
            Raldavex.Tip(new Rect(x + cols[6], y, 90f, 16f), "Best kill streak: kills in a row without dying");
            y += 22f;
            Raldavex.Rule(x, y, w); y += 6f;

            var list = new List<BoardEntry>(SocialClient.Board);
            // Your own row is appended after the ranked rows when the server sends it.
            if (SocialClient.MyBoardRow != null) list.Add(SocialClient.MyBoardRow);
            Rect lb = new Rect(x, y, w + 8f, r.yMax - Pad - y);
            const float RowH = 44f;
            float lh = list.Count * RowH;
            _scrollBoard = Raldavex.BeginScroll(lb, _scrollBoard, lh);
            if (list.Count == 0)
                Raldavex.Label(new Rect(0f, 8f, w, 40f),
                    SocialClient.BoardAt < 0 ? "Loading…" : "No player has fallen to another yet. Be the first.",
                    14, Raldavex.N500, W.Regular, TextAnchor.UpperLeft, true);
            float ry = 0f;
            foreach (BoardEntry e in list)
            {
                Rect rr = new Rect(0f, ry, w, RowH - 4f);
                bool me = e.Pid == SocialClient.MyPid;
                if (me) { Raldavex.Fill(rr, Raldavex.A900, 8f); Raldavex.Ring(rr, Raldavex.A700, 8f, 1f); }
                else if (Raldavex.Hover(rr)) Raldavex.Fill(rr, Raldavex.N900, 8f);
                // Ranks 1 to 3 take tier colours 3, 2 and 1, so first place gets the gold tier
                // colour; other ranks are neutral.
                Color rankCol = e.Rank <= 3 ? Achievements.TierColor(4 - e.Rank) : Raldavex.N400;
                Raldavex.Label(new Rect(cols[0] + 8f, ry, RowH, RowH - 4f), e.Rank.ToString(), 15, rankCol, e.Rank <= 3 ? W.SemiBold : W.Regular);
                Avatar(new Rect(cols[1], ry + 6f, 28f, 28f), e.Pid, e.Name, false);
                string name = (e.GuildTag.Length > 0 ? "[" + e.GuildTag + "] " : "") + e.Name + (me ? " (you)" : "");
                Raldavex.Label(new Rect(cols[1] + 38f, ry, cols[2] - cols[1] - 44f, RowH - 4f), Raldavex.ClampLines(name, 14, cols[2] - cols[1] - 60f), 14, Raldavex.Text, W.Medium);
                // A small accent dot over the avatar corner marks players who are online.
                if (e.Online) Raldavex.Fill(new Rect(cols[1] + 24f, ry + 28f, 8f, 8f), Raldavex.Accent, 4f);
                // K/D with two decimals in invariant culture: 7 kills and 2 deaths give "3.50";
                // with no deaths the kill count itself is shown, so 5 kills read "5.00".
                string kd = e.Deaths > 0 ? ((float)e.Kills / e.Deaths).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : (e.Kills > 0 ? e.Kills + ".00" : "0.00");
                string[] stats = { e.Level.ToString(), Raldavex.Num(e.Kills), Raldavex.Num(e.Deaths), kd, e.Best.ToString() };
                for (int s = 0; s < stats.Length; s++)
                    Raldavex.Label(new Rect(cols[2 + s], ry, 90f, RowH - 4f), stats[s], 14, s == 1 ? Raldavex.Text : Raldavex.N300,
                        s == 1 ? W.SemiBold : W.Regular, TextAnchor.MiddleRight);
                // Clicking another player's row opens their profile in Players; your own row does
                // nothing.
                if (Raldavex.Click(rr) && !me)
                {
                    _tab = 1;
                    _selPlayer = e.Pid;
                    SocialClient.RequestProfile(e.Pid);
                    _scrollB = Vector2.zero;
                }
                ry += RowH;
            }
            Raldavex.EndScroll(lb, _scrollBoard, lh);
        }
        private static Vector2 _scrollBoard = Vector2.zero;

        /// <summary>
        /// ticks are UTC DateTime ticks; zero or negative means unknown.
        /// </summary>
        private static string Ago(long ticks)
        {
            if (ticks <= 0) return "a while ago";
            TimeSpan d = DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc);
            // Under two minutes reads "just now"; each larger unit is rounded, so 100 minutes read
            // "2 h ago".
            if (d.TotalMinutes < 2) return "just now";
            if (d.TotalHours < 1) return Mathf.RoundToInt((float)d.TotalMinutes) + " min ago";
            if (d.TotalDays < 1) return Mathf.RoundToInt((float)d.TotalHours) + " h ago";
            return Mathf.RoundToInt((float)d.TotalDays) + " days ago";
        }

        private static void MyProfilePane(Rect r)
        {
            // Viewing is used only when it is your own profile, since the Players pane may have
            // loaded someone else's.
            Profile pr = SocialClient.Viewing != null && SocialClient.Viewing.Pid == SocialClient.MyPid ? SocialClient.Viewing : null;
            // Without your profile, it is requested again at most every 3 s, timed by stamping
            // ViewingAt before sending.
            if (pr == null && Time.unscaledTime - SocialClient.ViewingAt > 3f) { SocialClient.ViewingAt = Time.unscaledTime; SocialClient.RequestProfile(SocialClient.MyPid); }
            // The card is capped at 900 px wide and aligned left in the pane.
            ProfileCard(new Rect(r.x, r.y, Mathf.Min(r.width, 900f), r.height), pr, true);
        }

        // ---------------------------------------------------------------- messages

        private static void MessagesPane(Rect r)
        {
            Rect[] cols = Raldavex.Columns(r, 16f, 280f, 0.8f, 360f, 1.2f);
            Rect left = cols[0];
            Raldavex.Card(left, 1, 14f);
            Raldavex.Label(new Rect(left.x + 16f, left.y + 16f, left.width - 32f, 16f), Raldavex.Kicker("Conversations"), 11, Raldavex.N500);
            Rect list = new Rect(left.x + 8f, left.y + 40f, left.width - 16f, left.height - 52f);
            var convs = SocialClient.Conversations;
            const float H = 62f;
            // Content height uses the 62 px step; rows are drawn 4 px shorter.
            float lh = convs.Count * H;
            _scrollA = Raldavex.BeginScroll(list, _scrollA, lh);
            if (convs.Count == 0)
                Raldavex.Label(new Rect(8f, 4f, list.width - 16f, 60f), "No messages yet. Write to someone from Players, or type /dm name message in the game chat.", 13, Raldavex.N500, W.Regular, TextAnchor.UpperLeft, true);
            float y = 0f;
            foreach (ConversationView c in convs)
            {
                Rect rr = new Rect(0f, y, list.width, H - 4f);
                bool cur = c.Other == SocialClient.ConvWith;
                if (cur) { Raldavex.Fill(rr, Raldavex.A900, 8f); Raldavex.Ring(rr, Raldavex.A700, 8f, 1f); }
                else if (Raldavex.Hover(rr)) Raldavex.Fill(rr, Raldavex.N900, 8f);
                Avatar(new Rect(rr.x + 8f, rr.y + 11f, 36f, 36f), c.Other, c.OtherName, false);
                // Online status comes from the global online list, checked per conversation on
                // each draw.
                bool online = SocialClient.Online.Any(o => o.Pid == c.Other);
                Raldavex.Label(new Rect(rr.x + 54f, rr.y + 8f, rr.width - 100f, 20f), c.OtherName, 14, Raldavex.Text, c.Unread > 0 ? W.SemiBold : W.Medium);
                if (online) Raldavex.Fill(new Rect(rr.x + 38f, rr.y + 39f, 8f, 8f), Raldavex.Accent, 4f);
                // The last message preview is clipped to the row width; an unread conversation
                // shows it brighter and its name bolder.
                Raldavex.Label(new Rect(rr.x + 54f, rr.y + 29f, rr.width - 100f, 18f), Raldavex.ClampLines(c.Last ?? "", 12, rr.width - 100f), 12, c.Unread > 0 ? Raldavex.N300 : Raldavex.N500);
                if (c.Unread > 0)
                {
                    string b = c.Unread.ToString();
                    float bw = Raldavex.Measure(b, 11, W.SemiBold).x + 12f;
                    Rect pill = new Rect(rr.xMax - 10f - bw, rr.y + 19f, bw, 18f);
                    Raldavex.Fill(pill, Raldavex.A800, 9f);
                    Raldavex.Label(pill, b, 11, Raldavex.A100, W.SemiBold, TextAnchor.MiddleCenter);
                }
                // Opening a conversation goes through SocialClient, which sets ConvWith; the open
                // one is not reopened on click.
                if (Raldavex.Click(rr) && !cur) SocialClient.OpenConversation(c.Other, c.OtherName);
                y += H;
            }
            Raldavex.EndScroll(list, _scrollA, lh);

            Rect right = cols[1];
            // With no conversation open, the right column shows only a prompt.
            if (SocialClient.ConvWith == 0) { Raldavex.Card(right, 1, 14f); Raldavex.Label(right, "Pick a conversation.", 14, Raldavex.N500, W.Regular, TextAnchor.MiddleCenter); return; }
            Rect head = new Rect(right.x, right.y, right.width, 56f);
            Raldavex.Card(head, 1, 14f);
            Avatar(new Rect(head.x + 12f, head.y + 10f, 36f, 36f), SocialClient.ConvWith, SocialClient.ConvName, false);
            bool isOn = SocialClient.Online.Any(o => o.Pid == SocialClient.ConvWith);
            Raldavex.Label(new Rect(head.x + 58f, head.y + 8f, head.width - 200f, 20f), SocialClient.ConvName, 15, Raldavex.Text, W.Medium);
            Raldavex.Label(new Rect(head.x + 58f, head.y + 28f, head.width - 200f, 18f), isOn ? "Online" : "Offline · they'll see it when they're back", 12, isOn ? Raldavex.Accent : Raldavex.N500);
            if (Raldavex.IconButton(new Rect(head.xMax - 44f, head.y + 13f, 30f, 30f), "ph-identification-card", false, "Profile"))
            {
                _tab = 1;
                _selPlayer = SocialClient.ConvWith;
                SocialClient.RequestProfile(_selPlayer);
            }
            // The partner id is taken now, so the send callback writes the id of the conversation
            // this panel was drawn for.
            long with = SocialClient.ConvWith;
            ChatPanel(new Rect(right.x, right.y + 66f, right.width, right.height - 66f), SocialClient.ConvLog,
                ref _convScroll, ref _convSeen, SocialClient.ChatVersion, ref _dmIn, "vo_dm", "Message " + SocialClient.ConvName,
                t => SocialClient.Send(SOp.Dm, p => { p.Write(with); p.Write(t); }), "No messages yet.");
        }

        private static void ChatPanel(Rect card, List<ChatLine> log, ref Vector2 scroll, ref int seen, int version,
            ref string input, string fieldId, string placeholder, Action<string> send, string empty)
        {
            Raldavex.Card(card, 1, 14f);
            float w = card.width - 32f;
            // The message list height leaves room below for 10 px gap, a 1 px rule, another 10 px
            // gap and the 36 px input, inside 16 px padding top and bottom.
            Rect list = new Rect(card.x + 16f, card.y + 16f, w, card.height - 32f - 10f - 1f - 10f - 36f);

            // Measure every line first: wrapped lines take more than one row.
            List<float> at = new List<float>();
            float lh = 0f;
            foreach (ChatLine c in log)
            {
                // Lines with From 0 carry no sender name; others reserve the name width, capped at
                // 150 px, plus a 10 px gap.
                float nw = c.From == 0 ? 0f : Mathf.Min(150f, Raldavex.Measure(c.FromName, 13, W.Medium).x) + 10f;
                // Each line is at least 20 px plus 8 px spacing; the text wraps in what is left
                // after 52 px for the time and the name column. The heights are kept in at so the
                // draw pass uses the same values.
                float h = Mathf.Max(20f, Raldavex.WrapHeight(c.Text, 13, w - 52f - nw, W.Regular)) + 8f;
                at.Add(h); lh += h;
            }
            // When the chat version moves on, the scroll is pushed far past any content height so
            // the view lands on the newest line.
            if (seen != version) { seen = version; scroll.y = 1e7f; }
            scroll = Raldavex.BeginScroll(list, scroll, lh);
            if (log.Count == 0) Raldavex.Label(new Rect(0f, 0f, w, 24f), empty, 13, Raldavex.N500, W.Regular, TextAnchor.MiddleLeft);
            float y = 0f;
            for (int n = 0; n < log.Count; n++)
            {
                ChatLine c = log[n];
                // Times are stored as UTC ticks and shown in local 24-hour time.
                Raldavex.Label(new Rect(0f, y + 4f, 44f, 20f), new DateTime(c.Ticks, DateTimeKind.Utc).ToLocalTime().ToString("HH:mm"), 11, Raldavex.N600);
                float nx = 52f;
                if (c.From != 0)
                {
                    float nw = Mathf.Min(150f, Raldavex.Measure(c.FromName, 13, W.Medium).x);
                    // Your own name is drawn in the accent colour to set it apart from others.
                    Raldavex.Label(new Rect(nx, y + 4f, nw + 2f, 20f), c.FromName, 13, c.From == SocialClient.MyPid ? Raldavex.Accent : Raldavex.A300, W.Medium, TextAnchor.MiddleLeft);
                    nx += nw + 10f;
                }
                // Lines with From 0 are drawn dimmer and start right after the time column.
                Raldavex.Label(new Rect(nx, y + 4f, w - nx, at[n] - 8f), c.Text, 13, c.From == 0 ? Raldavex.N500 : Raldavex.Text, W.Regular, TextAnchor.MiddleLeft, true);
                y += at[n];
            }
            Raldavex.EndScroll(list, scroll, lh);

            float fy = card.yMax - 16f - 36f;
            Raldavex.Rule(card.x + 16f, fy - 10f, w);
            float sw = Raldavex.ButtonWidth("Send", "ph-paper-plane-tilt", Btn.Primary, 14);
            // Submission is read before the field is drawn in this pass; a submitted field and a
            // Send click take the same path.
            bool sub = Raldavex.Submitted(fieldId);
            input = Raldavex.Field(new Rect(card.x + 16f, fy, w - sw - 8f, 36f), fieldId, input, 300, placeholder);
            // Send is disabled for blank input; sending trims the text, clears the field and keeps
            // focus on it for the next message.
            if (Raldavex.Button(new Rect(card.xMax - 16f - sw, fy + 3f, sw, 30f), "Send", Btn.Primary, "ph-paper-plane-tilt", input.Trim().Length == 0) || sub)
                if (input.Trim().Length > 0) { send(input.Trim()); input = ""; GUI.FocusControl(fieldId); }
        }
    }
}
