/*
 * Draws the local player's guild badge near the bottom centre: a box with the emblem, coloured tag
 * and level, an XP bar and an online count. It returns before touching GUI state in several cases:
 * RaldavexHud.Enabled is set, there is no guild, the setting is off, or the HUD is hidden or a
 * map, inventory or menu is open. All drawing happens under a Theme.Scale matrix, which is
 * restored at the end.
 */
using UnityEngine;
using GalbeBex.UI;

namespace GalbeBex.Guilds
{
    /// <summary>
    /// Persistent bottom-centre badge: emblem, tag and level, a thin
    /// progress bar toward the next guild level, and an online count.
    /// </summary>
    public static class GuildHud
    {
        public static void Draw()
        {
            if (RaldavexHud.Enabled) return;
            Guild g = GuildClient.Mine;
            if (g == null || !GuildConfig.ShowGuildHud.Value || Player.m_localPlayer == null) return;
            if (Hud.instance == null || Hud.IsUserHidden() || Minimap.IsOpen() || InventoryGui.IsVisible() || Menu.IsVisible()) return;

            Theme.Init();
            float s = Theme.Scale;
            Matrix4x4 old = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));

            float w = 300f, h = 34f;
            // Layout is in unscaled units, so screen sizes are divided by s. For a 1920-pixel
            // width and s = 1.5, x = (1280 − 300) / 2 = 490, which lands at pixel 735.
            var rect = new Rect((Screen.width / s - w) / 2f, Screen.height / s - h - GuildConfig.GuildHudOffsetY.Value, w, h);
            GUI.Box(rect, GUIContent.none, Theme.HudBox);

            Sprite emblem = Util.Icon(g.Emblem);
            if (emblem != null)
                Theme.DrawSprite(new Rect(rect.x + 4, rect.y + 3, 28, 28), emblem);

            GUI.Label(new Rect(rect.x + 36, rect.y + 1, 120, 18),
                "<color=#" + g.ColorHex + "><b>[" + g.Tag + "]</b></color> Lv " + g.Level, Theme.Small);

            Rules rules = GuildClient.Rules;
            // At or past MaxLevel the bar is full. Otherwise it shows Xp over the level's
            // requirement, where Max(1, …) prevents division by zero. 250 of 1000 gives a 45-unit
            // fill.
            float pct = g.Level >= rules.MaxLevel ? 1f : (float)g.Xp / System.Math.Max(1L, rules.XpForLevel(g.Level));
            Rect bar = new Rect(rect.x + 36, rect.y + 21, 180, 7);
            GUI.DrawTexture(bar, Theme.Tex(new Color(0.1f, 0.08f, 0.06f, 0.9f)));
            GUI.DrawTexture(new Rect(bar.x, bar.y, bar.width * Mathf.Clamp01(pct), bar.height), Theme.Tex(g.Color));

            GUI.Label(new Rect(rect.x + 222, rect.y + 7, 76, 20),
                GuildClient.OnlineMembers.Count + "/" + g.Members.Count + " online", Theme.Small);

            // Restores the caller's matrix so later GUI drawing is not scaled.
            GUI.matrix = old;
        }
    }
}
