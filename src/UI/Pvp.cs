/*
 * Manages the local player's PvP stance. Toggle flips it after checking for guild war and combat,
 * EnforceWar switches it back on while the player's guild is at war, and Sync keeps the inventory
 * screen's PvP toggle matching Player.IsPVPEnabled. Harmony patches call Sync before the inventory
 * updates its stats, and EnforceWar after each local Player.Update. DrawMarkers asks Badge for the
 * screen rectangle of each nearby PvP player and draws a fading pill labelled PvP with Raldavex.
 */
using System.Linq;
using UnityEngine;
using GalbeBex.Guilds;

namespace GalbeBex.UI
{
    /// <summary>
    /// Voluntary PvP. The vanilla PvP toggle is kept in sync with the player's real state, a guild
    /// at war forces PvP on, and a red "PvP" badge is drawn over players who have PvP enabled.
    /// </summary>
    public static class Pvp
    {
        private static readonly Color Red = new Color(0.80f, 0.20f, 0.17f);

        /// <summary>Whether a player has taken the PvP stance.</summary>
        public static bool On(Player p) { return p != null && p.IsPVPEnabled(); }

        /// <summary>
        /// Time.time before which EnforceWar skips its check.
        /// </summary>
        private static float _warCheck;

        /// <summary>True if the player's guild is at war and the rules make war enable PvP.</summary>
        public static bool AtWar(Player p)
        {
            // False when guilds are off or the client's synced rules do not make war force PvP.
            // Otherwise, any War entry in the client's diplomacy list that names the player's
            // guild on either side counts.
            if (p == null || !GuildConfig.Enabled || !GuildClient.Rules.WarEnablesPvP) return false;
            GuildSummary g = GuildClient.GuildOfPlayer(p.GetPlayerID());
            if (g == null) return false;
            foreach (Diplomacy d in GuildClient.Diplo.Values)
                if (d.State == Relation.War && (d.A == g.Id || d.B == g.Id)) return true;
            return false;
        }

        /// <summary>Flip PvP for a player.</summary>
        public static void Toggle(Player p)
        {
            if (p == null) return;
            bool on = !p.IsPVPEnabled();
            // Turning PvP off is refused during war before the combat check runs, while turning it
            // on during war is allowed.
            if (!on && AtWar(p)) { p.Message(MessageHud.MessageType.Center, "Your guild is at war: PvP stays on"); return; }
            if (!p.CanSwitchPVP()) { p.Message(MessageHud.MessageType.Center, "You can't switch PvP during combat"); return; }
            InventoryGui gui = InventoryGui.instance;
            // The GUI toggle is set to the new value before SetPVP, so the inventory switch does
            // not keep showing the old state.
            if (gui != null && gui.m_pvp != null) gui.m_pvp.isOn = on;
            p.SetPVP(on);
            p.Message(MessageHud.MessageType.Center, on ? "PvP on · players who also have PvP on can fight you" : "PvP off");
            Plugin.Log.LogInfo("PvP " + (on ? "on" : "off") + ".");
        }

        /// <summary>Keep the vanilla PvP toggle reflecting the local player's real state.</summary>
        internal static void Sync(Player p)
        {
            InventoryGui gui = InventoryGui.instance;
            if (p == null || gui == null || gui.m_pvp == null) return;
            bool on = p.IsPVPEnabled();
            if (gui.m_pvp.isOn != on) gui.m_pvp.isOn = on;
        }

        /// <summary>Being at war forces PvP on, and the switch is refused while it lasts.</summary>
        internal static void EnforceWar(Player p)
        {
            // Runs at most twice a second, and does nothing when PvP is already on, the player is
            // dead, or the guild is not at war.
            if (Time.time < _warCheck) return;
            _warCheck = Time.time + 0.5f;
            if (p.IsPVPEnabled() || p.IsDead() || !AtWar(p)) return;
            p.SetPVP(true);
            Sync(p);
            p.Message(MessageHud.MessageType.Center, "Your guild is at war: PvP is on");
            Plugin.Log.LogInfo("PvP on (guild at war).");
        }

        // ---------------- hud ----------------

        private static float Scale { get { return Mathf.Clamp(Screen.height / 900f, 0.6f, 4f); } }

        /// <summary>Screen rect of the badge over a player's head, or false.</summary>
        internal static bool Badge(Player pl, Camera cam, out Rect px, out float k, out float a)
        {
            // The outputs are set first so that every false return leaves them defined: an empty
            // rect, k of 1 and a of 0.
            px = default(Rect); k = 1f; a = 0f;
            Player me = Player.m_localPlayer;
            if (pl == null || me == null || cam == null || pl.IsDead() || !pl.IsPVPEnabled()) return false;
            float dist = Vector3.Distance(cam.transform.position, pl.transform.position);
            // Players more than 40 m from the camera get no badge.
            if (dist > 40f) return false;
            bool self = pl == me;
            // The badge is anchored above the head: 0.35 m above the local player's height, and
            // 0.95 m above other players'.
            Vector3 sc = cam.WorldToScreenPoint(pl.transform.position + Vector3.up * (pl.GetHeight() + (self ? 0.35f : 0.95f)));
            // A non-positive z means the point is behind the camera.
            if (sc.z <= 0f) return false;
            // Camera pixel coordinates are rescaled to the full screen size; Max(1, ...) avoids
            // dividing by zero.
            sc.x *= Screen.width / (float)Mathf.Max(1, cam.pixelWidth);
            sc.y *= Screen.height / (float)Mathf.Max(1, cam.pixelHeight);
            // k shrinks the badge with distance: 1 up to 8 m, and 0.5 at 16 m, which is clamped to
            // 0.7, so it never drops below 70% size.
            k = Mathf.Clamp(8f / Mathf.Max(1f, dist), 0.7f, 1f);
            float w = 30f * k * Scale, h = 14f * k * Scale;
            // Screen y grows upward while GUI y grows downward, so y is flipped, and the rect is
            // placed with its bottom edge on the anchor.
            float y = Screen.height - sc.y;
            px = new Rect(sc.x - w / 2f, y - h, w, h);
            // Alpha fades over the last 8 m: full at 32 m or closer, 0.5 at 36 m, and 0 at 40 m.
            a = Mathf.Clamp01((40f - dist) / 8f);
            return true;
        }

        /// <summary>A red "PvP" badge over every nearby player who has PvP on, drawn in the
        /// Nocturnal style.</summary>
        public static void DrawMarkers()
        {
            // Draws only on Repaint events, and only when the custom HUD is enabled and the game
            // HUD is shown.
            if (Event.current.type != EventType.Repaint || !RaldavexHud.Enabled || Hud.instance == null || Hud.IsUserHidden()) return;
            Camera cam = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
            if (Player.m_localPlayer == null || cam == null) return;
            Raldavex.BeginFrame(Scale);
            foreach (Player pl in Player.GetAllPlayers())
            {
                Rect px; float k, a;
                if (!Badge(pl, cam, out px, out k, out a)) continue;
                // The pixel rect is divided by Raldavex.S to convert it into Raldavex drawing
                // units.
                Rect r = new Rect(px.x / Raldavex.S, px.y / Raldavex.S, px.width / Raldavex.S, px.height / Raldavex.S);
                // A corner radius of half the height makes the badge a pill, and its fill is 90%
                // opaque times the fade alpha.
                Raldavex.Fill(r, Raldavex.A(Red, 0.9f * a), r.height / 2f);
                Raldavex.Label(r, "PvP", 9f * k, Raldavex.A(Color.white, a), W.Medium, TextAnchor.MiddleCenter);
            }
            Raldavex.EndFrame();
        }

    }

    [HarmonyLib.HarmonyPatch]
    internal static class PvpPatches
    {
        [HarmonyLib.HarmonyPatch(typeof(InventoryGui), "UpdateCharacterStats"), HarmonyLib.HarmonyPrefix]
        private static void BeforeStats(Player __0)
        {
            // Before the inventory refreshes its stats, its toggle is aligned with the player's
            // state; any errors are ignored.
            try { Pvp.Sync(__0); } catch { }
        }

        [HarmonyLib.HarmonyPatch(typeof(Player), "Update"), HarmonyLib.HarmonyPostfix]
        private static void War(Player __instance)
        {
            // Only the local player is checked, because Player.Update runs for every player
            // instance.
            if (__instance != Player.m_localPlayer) return;
            try { Pvp.EnforceWar(__instance); } catch { }
        }
    }
}
