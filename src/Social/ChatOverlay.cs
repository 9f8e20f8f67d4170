/*
 * Keeps the last few chat lines with the time each arrived and draws them as translucent cards on
 * the right of the screen. Draw fades each line out by its age unless the vanilla chat input has
 * focus. AfterHud hides the vanilla chat window through a cached CanvasGroup whenever the overlay
 * is drawn in its place. Add is the only writer of the shared line list, and Clear empties it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace GalbeBex.Social
{
    /// <summary>The small transparent chat on the right of the screen: recent lines that fade out unless the chat is being typed in.</summary>
    public static class ChatOverlay
    {
        /// <summary>
        /// Maximum number of stored lines; Add drops the oldest line once the count goes past this.
        /// </summary>
        private const int Keep = 8;
        /// <summary>
        /// Seconds a line stays fully opaque. After that it fades linearly over Fade seconds, so a
        /// line aged 15 s has alpha 1 - (15 - 14) / 2 = 0.5, and from 16 s on it is not drawn.
        /// </summary>
        private const float Show = 14f;
        private const float Fade = 2f;

        /// <summary>
        /// Ordered oldest first: Add appends at the end and trims from index 0.
        /// </summary>
        private static readonly List<Line> _lines = new List<Line>();
        /// <summary>
        /// Created lazily by AfterHud on the vanilla chat window, reusing an existing CanvasGroup
        /// if there is one.
        /// </summary>
        private static CanvasGroup _group;

        /// <summary>Whether the overlay is switched on in the config (on when the config is not bound yet).</summary>
        public static bool Enabled
        {
            // A null entry counts as enabled, so the overlay works before Bind has run.
            get { return SocialRuntime.ChatOverlayCfg == null || SocialRuntime.ChatOverlayCfg.Value; }
        }

        /// <summary>Append a line; only the newest lines are kept.</summary>
        public static void Add(string text, Kind kind)
        {
            // Null or empty text is ignored.
            if (string.IsNullOrEmpty(text)) return;
            // Unscaled time keeps the fade running while the game's time scale is changed.
            _lines.Add(new Line { Text = text, Kind = kind, At = Time.unscaledTime });
            // Lines arrive one at a time, so removing a single line is enough to keep the count at
            // Keep.
            if (_lines.Count > Keep) _lines.RemoveAt(0);
        }

        public static void Clear()
        {
            _lines.Clear();
        }

        private static bool Typing
        {
            // Drives two things: the vanilla window shows while typing, and every overlay line
            // stays fully opaque.
            get { return Chat.instance != null && Chat.instance.HasFocus(); }
        }

        /// <summary>Hide the vanilla chat window while the overlay is on and the chat is not being typed in.</summary>
        public static void AfterHud()
        {
            Chat chat = Chat.instance;
            if (chat == null || chat.m_chatWindow == null) return;
            if (_group == null)
            {
                GameObject go = chat.m_chatWindow.gameObject;
                _group = go.GetComponent<CanvasGroup>() ?? go.AddComponent<CanvasGroup>();
            }
            // Only the alpha changes; interactable and blocksRaycasts are set back to true on
            // every call, so the hidden window still takes input.
            _group.alpha = Enabled && !Typing ? 0f : 1f;
            _group.interactable = true;
            _group.blocksRaycasts = true;
        }

        /// <summary>Draw the visible lines, newest at the bottom, stacked upwards from 70% of the screen height.</summary>
        public static void Draw(float W, float H, float pad)
        {
            if (!Enabled || _lines.Count == 0) return;
            float scale = SocialRuntime.ChatOverlaySize != null ? SocialRuntime.ChatOverlaySize.Value : 1f;
            float size = 12f * scale;
            // Card width is 340 px scaled, capped at 26% of the screen; at W = 1920 and scale 1
            // that is min(340, 499.2) = 340.
            float width = Mathf.Min(340f * scale, W * 0.26f);
            float x = W - pad - width;
            float bottom = H * 0.7f;
            bool typing = Typing;
            float now = Time.unscaledTime;

            List<KeyValuePair<Line, float>> shown = new List<KeyValuePair<Line, float>>();
            // Walks newest to oldest, so the first entry in shown is the newest and is placed
            // lowest.
            for (int k = _lines.Count - 1; k >= 0; k--)
            {
                Line line = _lines[k];
                float age = now - line.At;
                float alpha = typing || age < Show ? 1f : 1f - Mathf.Clamp01((age - Show) / Fade);
                if (alpha > 0f) shown.Add(new KeyValuePair<Line, float>(line, alpha));
            }
            // All lines have faded out, so nothing is drawn, not even the hint.
            if (shown.Count == 0) return;

            float y = bottom;
            float minHeight = size + 6f;
            foreach (KeyValuePair<Line, float> entry in shown)
            {
                // Height is measured on the text with tags stripped, since tags take no room. The
                // wrap width of width - 16 matches the label inset below.
                float height = Mathf.Max(minHeight, UI.Raldavex.WrapHeight(Strip(entry.Key.Text), size, width - 16f, UI.W.Regular, 1.5f) + 6f);
                // Each card goes 2 px above the previous one, so the newest card ends at bottom
                // and older ones stack upwards.
                y -= height + 2f;
                Rect r = new Rect(x, y, width, height);
                UI.Raldavex.Fill(r, UI.Raldavex.A(UI.Raldavex.Bg, 0.42f * entry.Value), 4f);
                // World lines get no stripe; Party uses the accent colour, Private A300, and any
                // other kind N600.
                if (entry.Key.Kind != Kind.World)
                {
                    Color stripe = entry.Key.Kind == Kind.Party ? UI.Raldavex.Accent : entry.Key.Kind == Kind.Private ? UI.Raldavex.A300 : UI.Raldavex.N600;
                    UI.Raldavex.Fill(new Rect(r.x, r.y + 3f, 2f, r.height - 6f), UI.Raldavex.A(stripe, entry.Value), 0f);
                }
                UI.Raldavex.Label(new Rect(r.x + 9f, r.y + 3f, width - 16f, height - 6f), entry.Key.Text, size, UI.Raldavex.A(UI.Raldavex.Text, entry.Value), UI.W.Regular, TextAnchor.UpperLeft, true, true);
            }
            // The key hint sits just under the stack and is hidden while typing.
            if (!typing)
                UI.Raldavex.Label(new Rect(x, bottom + 4f, width, 14f), "Enter · chat   /p party   /dm name · message", 10f, UI.Raldavex.A(UI.Raldavex.N500, 0.8f), UI.W.Regular, TextAnchor.MiddleRight, false, false);
        }

        private static string Strip(string s)
        {
            // Removes every <...> span, the rich-text colour tags that SocialClient adds; null
            // becomes an empty string.
            return Regex.Replace(s ?? "", "<[^>]+>", "");
        }

        private class Line
        {
            public string Text;
            public Kind Kind;
            public float At;
        }

        public enum Kind
        {
            World = 0,
            Party = 1,
            Private = 2,
            System = 3,
        }
    }
}
