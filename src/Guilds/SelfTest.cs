/*
 * Runs a one-time, in-process test of the guild features on the host. Once Tick finds the right
 * conditions, it starts a coroutine that sends guild operations straight to GuildServer.HandleOp
 * and polls GuildClient's state until each change shows up or a timeout passes. Each step adds a
 * timestamped PASS, FAIL or INFO line to a shared report, also sent to the plug-in log. The report
 * is written to selftest.txt at the end, or when a failed step stops the run. Steps depend on
 * earlier ones: the banner needs a guild, and the upgrade and snapshots need the banner.
 */
using System;
using System.IO;
using System.Collections;
using System.Text;
using System.Linq;
using HarmonyLib;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using BepInEx.Configuration;

namespace GalbeBex.Guilds
{
    /// <summary>
    /// Developer self-test, switched on with the 9 Debug setting SelfTestOnLoad. It runs only on
    /// a world whose name starts with VOGuildTest and live-tests on this machine: founding, guild info
    /// and ranks, the treasury, the placement of the banner, the territory upgrade, saving and snapshots.
    /// </summary>
    public static class SelfTest
    {
        /// <summary>
        /// Null until Bind runs; Tick treats that like a disabled setting.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Set once a run starts, so the test runs at most once while the game process lives.
        /// </summary>
        static bool _ran;

        public static void Bind(ConfigFile c)
        {
            Enabled = c.Bind("Guilds - 9 Debug", "SelfTestOnLoad", false,
                "Developer test: on a world whose name starts with VOGuildTest, found a guild, raise the banner, level the territory and write selftest.txt. Never runs on other worlds.");
        }

        /// <summary>
        /// Each call checks the conditions again, so the run starts on the first call where this
        /// host is the server, the guild server exists, the world name matches, the local player is
        /// present and not teleporting, and guild state has arrived.
        /// </summary>
        public static void Tick()
        {
            if (_ran || Enabled == null || !Enabled.Value) return;
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (GuildServer.Instance == null) return;
            if (!ZNet.instance.GetWorldName().StartsWith("VOGuildTest", StringComparison.OrdinalIgnoreCase)) return;
            var p0 = Player.m_localPlayer;
            if (p0 == null || !GuildClient.HasState || p0.IsTeleporting()) return;
            // _ran is set before the coroutine starts, so calls made while it runs do not start a
            // second one.
            _ran = true;
            GuildRuntime.Instance.StartCoroutine(Run(p0));
        }

        static void Log(string s)
        {
            // Each line gets a local HH:mm:ss time; the report keeps every line in memory until
            // Write.
            Report.AppendLine(DateTime.Now.ToString("HH:mm:ss") + "  " + s);
            Plugin.Log.LogInfo("[SelfTest] " + s);
        }

        static void Write()
        {
            try
            {
                string dir = Path.Combine(Paths.ConfigPath, "GalbeBex");
                Directory.CreateDirectory(dir);
                // Overwrites the file with the whole report so far, so early exits still leave a
                // partial report; any write error is ignored.
                File.WriteAllText(Path.Combine(dir, "selftest.txt"), Report.ToString());
            }
            catch { }
        }

        static void SendOp(Op op, System.Action<ZPackage> w)
        {
            var p = new ZPackage();
            w?.Invoke(p);
            // Rewinds the package after writing so the server reads it from the start, as if it
            // had arrived over the network; the sender is this peer's own UID.
            p.SetPos(0);
            GuildServer.Instance.HandleOp(ZNet.GetUID(), (int)op, p);
        }

        static IEnumerator WaitFor(Func<bool> cond, float timeout)
        {
            float t = 0f;
            // Polls every quarter second; t adds up those steps, so a 5 s timeout allows about 20
            // checks. It ends quietly either way, so callers test the condition again to log the
            // result.
            while (!cond() && t < timeout) { t += 0.25f; yield return new WaitForSeconds(0.25f); }
        }

        static IEnumerator Run(Player lp)
        {
            Log("Self-test started on world " + ZNet.instance.GetWorldName() + " as " + lp.GetPlayerName());
            // Gives the world a few seconds to settle; the error baseline is taken after this, so
            // only errors logged during the steps are counted.
            yield return new WaitForSeconds(3f);
            int errorsBefore = ErrorCounter.Count;

            // --- guild: found, info, ranks ---
            if (GuildClient.Mine == null)
            {
                // A guild is founded only when the player has none; the emblem falls back to
                // TrophyEikthyr when the rules list no emblems, and the rules' creation cost is
                // passed as given.
                SendOp(Op.Create, p => { p.Write("Selftest Guild"); p.Write("TST"); p.Write(12597547);
                    p.Write(GuildClient.Rules.EmblemList.FirstOrDefault() ?? "TrophyEikthyr");
                    p.Write(GuildClient.Rules.CreateCost); });
                yield return WaitFor(() => GuildClient.Mine != null, 10f);
            }
            Log(GuildClient.Mine != null ? "PASS found guild [" + GuildClient.Mine.Tag + "] " + GuildClient.Mine.Name
                : "FAIL could not found a guild (" + GuildWindow.LastError + ")");
            // Without a guild no later step can run, so the report is written and the run ends.
            if (GuildClient.Mine == null) { Write(); yield break; }

            SendOp(Op.Chat, p => p.Write("self-test message"));
            SendOp(Op.SetInfo, p => { p.Write("Welcome, testers"); p.Write("Created by the self-test."); p.Write(3049153); p.Write(GuildClient.Mine.Emblem); });
            SendOp(Op.RankAdd, p => p.Write("Tester"));
            // Chat, info and rank requests are sent together, then one wait of up to 5 s covers
            // both the new message of the day and a count of at least five ranks.
            yield return WaitFor(() => GuildClient.Mine.Ranks.Count >= 5 && GuildClient.Mine.Motd == "Welcome, testers", 5f);
            Log(GuildClient.Mine.Motd == "Welcome, testers" ? "PASS set guild info" : "FAIL set guild info");
            Log(GuildClient.Mine.Ranks.Count >= 5 ? "PASS add rank (" + GuildClient.Mine.Ranks.Count + " ranks)" : "FAIL add rank");

            // --- treasury ---
            SendOp(Op.CoinDeposit, p => p.Write(500L));
            yield return WaitFor(() => GuildClient.Mine.Treasury >= 500, 5f);
            Log(GuildClient.Mine.Treasury >= 500 ? "PASS treasury deposit (" + GuildClient.Mine.Treasury + ")" : "FAIL treasury deposit");
            // --- banner ---
            Vector3 fwd = lp.transform.forward; fwd.y = 0; fwd.Normalize();
            // The banner goes 8 m ahead along the flattened facing direction, dropped to the
            // surface, and is turned to face the player.
            Vector3 bannerPos = Ground(lp.transform.position + fwd * 8f);
            var banner = Prefabs.Get("VO_GuildBanner");
            Log(banner != null ? "PASS banner prefab registered" : "FAIL banner prefab missing");
            if (banner == null) { Write(); yield break; }
            // An existing banner is not replaced; its registered position is used from here on.
            if (!GuildClient.Mine.HasBanner)
            {
                Place(banner, bannerPos, Quaternion.LookRotation(-fwd));
                yield return WaitFor(() => GuildClient.Mine.HasBanner, 10f);
            }
            Log(GuildClient.Mine.HasBanner ? "PASS banner registered at " + GuildClient.Mine.BannerPos
                : "FAIL banner not registered (" + GuildWindow.LastError + ")");
            if (!GuildClient.Mine.HasBanner) { Write(); yield break; }

            // --- teleport to the banner ---
            bannerPos = GuildClient.Mine.BannerPos;
            // The player lands 2 m off on x and z and 1 m above the banner; the first second lets
            // the teleport begin before IsTeleporting is polled, and 2 s more let the player
            // settle.
            lp.TeleportTo(bannerPos + new Vector3(2f, 1f, 2f), lp.transform.rotation, distantTeleport: false);
            yield return new WaitForSeconds(1f);
            yield return WaitFor(() => !lp.IsTeleporting(), 15f);
            yield return new WaitForSeconds(2f);
            Log("INFO player is " + Vector3.Distance(lp.transform.position, bannerPos).ToString("0.0") + " m from the banner");

            // --- buy a Territory upgrade while in range ---
            int lvlBefore = GuildClient.Mine.UpgradeLevel("Territory");
            SendOp(Op.BuyUpgrade, p => p.Write("Territory"));
            yield return WaitFor(() => GuildClient.Mine.UpgradeLevel("Territory") > lvlBefore, 5f);
            // A purchase that does not happen is logged as INFO with the last error, not as FAIL.
            Log(GuildClient.Mine.UpgradeLevel("Territory") > lvlBefore
                ? "PASS bought Territory upgrade (size " + GuildClient.MySummary.TerritorySize + ")"
                : "INFO Territory upgrade not bought: " + GuildWindow.LastError);

            // Force the next levelling pass to run now.
            foreach (var guildBanner in UnityEngine.Object.FindObjectsByType<GuildBanner>(FindObjectsSortMode.None))
            {
                var znv = guildBanner.GetComponent<ZNetView>();
                // Banners already levelled (Levelled above 0) are reset to 0 after claiming
                // ownership, so the write is made by the owning peer and levelling runs again; the
                // run then waits a fixed 20 s without checking the result.
                if (znv != null && znv.IsValid() && znv.GetZDO().GetFloat(Keys.Levelled, 0f) > 0f)
                {
                    znv.ClaimOwnership();
                    znv.GetZDO().Set(Keys.Levelled, 0f);
                    Log("INFO forcing the territory to be levelled again");
                }
            }
            yield return new WaitForSeconds(20f);
            Log("INFO levelling finished or still running (see log for 'levelled')");

            // Read once here and used both for the snapshot positions and for the player's final
            // position.
            float size = GuildClient.MySummary.TerritorySize;
            // --- save ---
            try { GuildServer.Instance.Save(); Log("PASS guild data saved"); } catch (System.Exception e) { Log("FAIL save: " + e.Message); }

            // --- snapshots of the territory (for review) ---
            yield return Snapshots(bannerPos, size);

            Log("Errors logged by the mod during the test: " + (ErrorCounter.Count - errorsBefore));
            // Recent keeps only the first 20 errors since the listener began, so it can include
            // errors from before the test.
            foreach (var e in ErrorCounter.Recent) Log("  error: " + e);
            // Moves the player above and behind the territory by setting the transform directly:
            // for size 40 that is 25 m up and 30 m along negative z from the banner.
            lp.transform.position = bannerPos + new Vector3(0f, 25f, -size * 0.5f - 10f);
            Log("Self-test finished.");
            Write();
        }

        static IEnumerator Snapshots(Vector3 bannerPos, float size)
        {
            string dir = Path.Combine(Path.Combine(Paths.ConfigPath, "GalbeBex"), "shots");
            // Old pictures are deleted first, so the folder holds only this run's shots; errors
            // here are ignored.
            try { Directory.CreateDirectory(dir); foreach (var f in Directory.GetFiles(dir, "*.png")) File.Delete(f); } catch { }
            var src = Camera.main;
            var go = new GameObject("vo_selftest_cam");
            var cam = go.AddComponent<Camera>();
            if (src != null) cam.CopyFrom(src);
            // The copy of the main camera is disabled so it draws only when Render is called, into
            // a 1280×720 texture with a 24-bit depth buffer.
            cam.enabled = false;
            cam.fieldOfView = 55f;
            cam.nearClipPlane = 0.2f;
            cam.farClipPlane = 600f;
            var rt = new RenderTexture(1280, 720, 24);
            cam.targetTexture = rt;
            var tex = new Texture2D(1280, 720, TextureFormat.RGB24, false);
            int n = 0;
            System.Action<string, Vector3, Vector3> shoot = (name, from, at) =>
            {
                go.transform.position = from;
                go.transform.rotation = Quaternion.LookRotation(at - from);
                // Renders, then reads the pixels back by making the render texture active for
                // ReadPixels and restoring the previous one afterwards.
                cam.Render();
                var prev = RenderTexture.active;
                RenderTexture.active = rt;
                tex.ReadPixels(new Rect(0, 0, 1280, 720), 0, 0);
                tex.Apply();
                RenderTexture.active = prev;
                try
                {
                    // Files are named by a two-digit counter, 00_territory.png then
                    // 01_territory_top.png; n is incremented before the write, so a failed write
                    // still counts in the final total.
                    File.WriteAllBytes(Path.Combine(dir, (n++).ToString("00") + "_" + name + ".png"), tex.EncodeToPNG());
                }
                catch (System.Exception ex) { Log("FAIL snapshot " + name + ": " + ex.Message); }
            };
            // Waits for the end of the frame before rendering and reading pixels back.
            yield return new WaitForEndOfFrame();
            // Views from a diagonal corner: for size 40 the camera sits 24 m out on both x and z
            // and 22 m up.
            shoot("territory", bannerPos + new Vector3(-size * 0.6f, size * 0.55f, -size * 0.6f), bannerPos);
            // A nearly top-down view from 1.1 times the size up and slightly behind: for size 40
            // that is 44 m up and 6 m back.
            shoot("territory_top", bannerPos + new Vector3(0.1f, size * 1.1f, -size * 0.15f), bannerPos);
            // The temporary camera, render texture and texture are released once both shots are
            // taken.
            UnityEngine.Object.Destroy(go);
            rt.Release();
            UnityEngine.Object.Destroy(rt);
            UnityEngine.Object.Destroy(tex);
            Log("INFO saved " + n + " pictures to config/GalbeBex/shots");
        }

        static Vector3 Ground(Vector3 p)
        {
            // Prefers the solid height, falling back to the terrain height; with no ZoneSystem the
            // point is returned unchanged.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(p, out var h))
                p.y = h; else if (ZoneSystem.instance != null) p.y = ZoneSystem.instance.GetGroundHeight(p);
            return p;
        }

        static GameObject Place(GameObject prefab, Vector3 pos, Quaternion rot)
        {
            var go = UnityEngine.Object.Instantiate(prefab, pos, rot);
            var piece = go.GetComponent<Piece>();
            Splatform.PlatformUserID uid = default;
            // If the platform user cannot be read, the default ID is kept and the creator is still
            // set from the local player ID.
            try { uid = Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID; } catch { }
            if (piece != null) piece.SetCreator(Player.m_localPlayer.GetPlayerID(), uid);
            var wnt = go.GetComponent<WearNTear>();
            // OnPlaced is called on WearNTear, as it would be after a normal build.
            if (wnt != null) wnt.OnPlaced();
            return go;
        }

        /// <summary>
        /// Static and never cleared, so it collects every line of the single run.
        /// </summary>
        static readonly StringBuilder Report = new StringBuilder();
    }

    /// <summary>Counts errors the mod logs, so a run can state whether anything went wrong.</summary>
    public class ErrorCounter : ILogListener
    {
        /// <summary>
        /// Shared by all instances and never reset, so callers compare against a saved value, as
        /// Run does.
        /// </summary>
        public static int Count;
        public static readonly System.Collections.Generic.List<string> Recent = new System.Collections.Generic.List<string>();
        public void LogEvent(object sender, LogEventArgs e)
        {
            // BepInEx gives more severe levels lower values, so this keeps Fatal and Error and
            // drops warnings and below.
            if (e.Level > LogLevel.Error) return;
            // Only entries from the plug-in's own log source are counted.
            if (e.Source == null || e.Source.SourceName != Plugin.Name) return;
            Count++;
            // Only the first 20 messages are kept, while Count goes on rising.
            if (Recent.Count < 20) Recent.Add(e.Data != null ? e.Data.ToString() : "");
        }
        public void Dispose() { }
    }
}
