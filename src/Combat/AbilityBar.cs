using UnityEngine;

using GalbeBex.UI;

// The three ability keys (Q R F), each with its cooldown sweep and seconds,
// a lock while not unlocked, and the active buff's remaining time above the row.

namespace GalbeBex.Combat
{
    public static class AbilityBar
    {
        /// <summary>
        /// Returns the x just past the row. When no abilities are usable, it draws nothing and
        /// returns x unchanged.
        /// </summary>
        public static float Draw(Player p, float x, float y, float size, float gap)
        {
            WeaponKind kind;
            var usable = Abilities.Usable(p, out kind);
            if (usable == null) return x;

            bool ready = Mastery.Ready(p);
            for (int i = 0; i < 3; i++)
            {
                var a = usable[i];
                Rect r = new Rect(x + i * (size + gap), y, size, size);
                // Locked slots show a lock icon and skip the cooldown read.
                bool claimed = ready && Mastery.Has(a.Id);
                double cd = claimed ? Mastery.ReadyIn(a.Id) : 0;

                Raldavex.Fill(r, Raldavex.A(Raldavex.N900, 0.75f), 8);
                Raldavex.Ring(r, claimed && cd <= 0 ? Raldavex.A700 : Raldavex.N800, 8, 1f);

                float ic = size * 0.5f;
                Raldavex.Icon(new Rect(r.x + (size - ic) / 2, r.y + (size - ic) / 2 - 2, ic, ic),
                    claimed ? a.Icon : "ph-lock-simple", ic * 0.9f, claimed ? (cd > 0 ? Raldavex.N500 : Raldavex.A200) : Raldavex.N600);

                // the cooldown sweep back over the icon, with the seconds over it
                if (claimed && cd > 0)
                {
                    // Share of the cooldown still to run: 6 s left of 15 gives 0.4, so the bottom
                    // 40% is shaded. The 0.1 floor avoids dividing by zero, and the clamp covers a
                    // wait longer than the current cooldown.
                    float f = Mathf.Clamp01((float)(cd / Mathf.Max(0.1f, Abilities.CooldownFor(p, a))));
                    Raldavex.Fill(new Rect(r.x, r.y + r.height * (1f - f), r.width, r.height * f), Raldavex.A(Raldavex.Bg, 0.55f), 0f);
                    Raldavex.Label(r, Mathf.CeilToInt((float)cd).ToString(), 15, Raldavex.Text, W.SemiBold, TextAnchor.MiddleCenter);
                }

                // the key, in the corner
                Raldavex.Label(new Rect(r.x + 5, r.y + 2, 14, 12), Abilities.KeyNames[i], 10, claimed ? Raldavex.N300 : Raldavex.N600, W.SemiBold, TextAnchor.MiddleLeft);
            }

            // A buff's clock, over the row while it's up
            var st = Combat.State(p);
            if (Time.time < st.BuffUntil && !string.IsNullOrEmpty(st.BuffName))
            {
                // Width of the row: three squares and the two gaps between them.
                float bw = 3f * size + 2f * gap;
                Raldavex.Label(new Rect(x, y - 8f - 20f, bw, 20f),
                    st.BuffName + " · " + Mathf.CeilToInt(st.BuffUntil - Time.time) + " s",
                    12, Raldavex.A200, W.Medium, TextAnchor.MiddleCenter);
            }
            // Example: size 40, gap 6 gives x + 132.
            return x + 3f * size + 2f * gap;
        }
    }
}
