/*
 * Raises server-scale limits by rewriting constants inside game methods and by replacing the
 * per-frame world-update send loop. Init binds the config entries, then applies four transpilers.
 * Each transpiler finds a vanilla constant by IL pattern and swaps its load for a call to a
 * ScalePlugin getter, so the patched code reads the config value every time it runs. Each
 * transpiler counts its matches and rewrites only when the count is exactly what it expects. The
 * send-loop prefix is applied only when it is enabled and SendLoopPatch.Init finds the field and
 * method signature it relies on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace GalbeBex
{
    /// <summary>
    /// Raises the game's player and network limits for larger dedicated servers.
    ///
    /// Notes:
    /// - The server's player cap compares ZNet.GetNrOfPlayers() against 10; that constant is replaced by
    ///   the configured maximum. The Steam lobby size is capped at 250, Steam's maximum.
    /// - The ZDO queue limit constant appears twice in ZDOMan.SendZDOs, so all sites are patched, and each
    ///   site count is checked so a future game update cannot silently skip a patch.
    /// </summary>
    public static class ScalePlugin
    {
        /// <summary>
        /// The Vanilla values are the exact integers the transpilers search for in IL, so they must
        /// equal the game's constants.
        /// </summary>
        public const int VanillaPlayerLimit = 10;          // Game's own limit, for reference.
        public const int VanillaSteamSendRate = 153600;    // 150 KB/s per connection.
        public const int VanillaZdoQueueLimit = 10240;     // Bytes of ZDO updates queued per player.
        public const float VanillaSyncInterval = 0.05f;    // Seconds per full update pass, game-wide.
        /// <summary>
        /// Used by GetSteamLobbySize to clamp the lobby size whatever MaxPlayers is set to.
        /// </summary>
        public const int SteamLobbyHardLimit = 250;        // Steam's maximum lobby size.

        /// <summary>
        /// Assigned in Init. The getters read .Value directly, so Init must run before any patched
        /// method executes.
        /// </summary>
        internal static ConfigEntry<int> MaxPlayers;
        internal static ConfigEntry<int> SteamSendRate;
        internal static ConfigEntry<int> ZdoQueueLimit;
        internal static ConfigEntry<float> SyncInterval;
        internal static ConfigEntry<int> MaxPeersPerFrame;
        internal static ConfigEntry<bool> EnableSendLoopRewrite;

        /// <summary>
        /// Set by Init and used by Apply, so Apply only works after Init has started.
        /// </summary>
        static Harmony _harmony;

        /// <summary>
        /// Forwards to Plugin.Log, which Plugin.Awake assigns before it calls Init.
        /// </summary>
        internal static ManualLogSource Log => Plugin.Log;

        public static void Init(ConfigFile Config, Harmony harmony)
        {
            _harmony = harmony;
            // Range 1 to 1000. The lobby size derived from this value is clamped separately to
            // 250.
            MaxPlayers = Config.Bind("1. Players", "MaxPlayers", 100,
                new ConfigDescription("Maximum players allowed on this server. Vanilla is 10.",
                    new AcceptableValueRange<int>(1, 1000)));

            // Defaults to 1 MiB (1048576 B/s), allowed from 64 KiB to 16 MiB. With 100 players at
            // the default, total upload could peak near 100 MiB/s.
            SteamSendRate = Config.Bind("2. Bandwidth", "SteamSendRateBytesPerSecond", 1024 * 1024,
                new ConfigDescription("Steam per-connection send rate in bytes/sec (used for both min and max). " +
                    "Vanilla is 153600 (150 KB/s). The server's total upload can reach this x player count, " +
                    "so lower it if your upload bandwidth is limited.",
                    new AcceptableValueRange<int>(64 * 1024, 16 * 1024 * 1024)));

            // The lower bound is the vanilla value, so this setting can only raise the queue
            // limit, never lower it.
            ZdoQueueLimit = Config.Bind("2. Bandwidth", "ZdoSendQueueLimitBytes", 32 * 1024,
                new ConfigDescription("How many bytes of world updates may be queued per player before the server waits. " +
                    "Vanilla is 10240. Higher = fewer delayed updates in busy areas.",
                    new AcceptableValueRange<int>(VanillaZdoQueueLimit, 1024 * 1024)));

            SyncInterval = Config.Bind("3. Sync loop", "SyncIntervalSeconds", VanillaSyncInterval,
                new ConfigDescription("Target time for one full world-update pass over all players. Vanilla is 0.05.",
                    new AcceptableValueRange<float>(0.02f, 1f)));

            // 0 means no cap. Any positive value limits each frame's batch in
            // SendLoopPatch.Prefix.
            MaxPeersPerFrame = Config.Bind("3. Sync loop", "MaxPeersPerFrame", 0,
                new ConfigDescription("Cap on how many players get world updates in a single frame. " +
                    "0 = automatic (spread all players evenly across SyncIntervalSeconds).",
                    new AcceptableValueRange<int>(0, 1000)));

            // Read only once, here in Init, so the patch is either installed or not for the whole
            // session.
            EnableSendLoopRewrite = Config.Bind("3. Sync loop", "EnableSendLoopRewrite", true,
                "Replace vanilla's one-player-per-frame update loop. Vanilla only updates ONE player per frame, " +
                "so with 100 players each one waits ~2 seconds between updates. Requires restart.");

            // The results for the constant patches are ignored. A count mismatch does not throw;
            // the transpiler returns the IL unchanged and logs an error.
            Apply(typeof(PlayerCapPatch));
            Apply(typeof(SteamLobbySizePatch));
            Apply(typeof(SteamSendRatePatch));
            Apply(typeof(ZdoQueueLimitPatch));

            if (EnableSendLoopRewrite.Value)
            {
                // Reflection handles are checked before patching, so the prefix never runs with a
                // null field or method.
                if (SendLoopPatch.Init())
                {
                    if (Apply(typeof(SendLoopPatch)))
                        Log.LogInfo("Patched ZDOMan.SendZDOToPeers2 send loop (interval " + SyncInterval.Value + " s).");
                }
                else
                {
                    Log.LogError("Send loop rewrite disabled: game internals did not match. Vanilla loop is in use.");
                }
            }

            Log.LogInfo($"Scale: max players {MaxPlayers.Value}, Steam send rate {SteamSendRate.Value} B/s, ZDO queue {ZdoQueueLimit.Value} B.");
        }

        /// <summary>
        /// Returns false only when Harmony throws. A transpiler that found the wrong number of
        /// sites still returns true.
        /// </summary>
        static bool Apply(Type patchClass)
        {
            try
            {
                _harmony.CreateClassProcessor(patchClass).Patch();
                return true;
            }
            catch (Exception e)
            {
                Log.LogError("Failed to apply " + patchClass.Name + ": " + e);
                return false;
            }
        }

        public static int GetMaxPlayers() { return MaxPlayers.Value; }
        /// <summary>
        /// For example, MaxPlayers 300 gives a lobby size of 250, and MaxPlayers 100 gives 100.
        /// </summary>
        public static int GetSteamLobbySize() { return Math.Min(MaxPlayers.Value, SteamLobbyHardLimit); }
        public static int GetSteamSendRate() { return SteamSendRate.Value; }
        public static int GetZdoQueueLimit() { return ZdoQueueLimit.Value; }

        /// <summary>
        /// Matches only the ldc.i4 and ldc.i4.s forms, not the single-opcode forms such as
        /// ldc.i4.8. Convert.ToInt32 handles the sbyte operand that ldc.i4.s carries as well as the
        /// int operand of ldc.i4.
        /// </summary>
        internal static bool IsLdcI4(CodeInstruction ci, int value)
        {
            return (ci.opcode == OpCodes.Ldc_I4 || ci.opcode == OpCodes.Ldc_I4_S)
                && ci.operand != null && Convert.ToInt32(ci.operand) == value;
        }

        /// <summary>
        /// Compares only the simple type name, not the namespace, and accepts both call and
        /// callvirt.
        /// </summary>
        internal static bool IsCallTo(CodeInstruction ci, string declaringType, string methodName)
        {
            if (ci.opcode != OpCodes.Call && ci.opcode != OpCodes.Callvirt) return false;
            var m = ci.operand as MethodBase;
            return m != null && m.Name == methodName
                && m.DeclaringType != null && m.DeclaringType.Name == declaringType;
        }

        /// <summary>
        /// Mutates the instruction in place, so any labels or exception blocks on it stay attached.
        /// The getters are static, take no parameters and return int, so the stack effect matches
        /// the constant load being replaced.
        /// </summary>
        internal static void ReplaceWithCall(CodeInstruction ci, string getterName)
        {
            ci.opcode = OpCodes.Call;
            ci.operand = AccessTools.Method(typeof(ScalePlugin), getterName, null, null);
        }

        /// <summary>
        /// Only logs. Each caller decides separately whether to rewrite, using the same found ==
        /// expected test.
        /// </summary>
        internal static void ReportCount(string where, int found, int expected)
        {
            if (found == expected)
                Log.LogInfo("Patched " + where + " (" + found + " site(s)).");
            else
                Log.LogError("Patch mismatch in " + where + ": expected " + expected + " site(s), found " + found +
                    ". The game may have updated; this patch was NOT applied.");
        }
    }

    /// <summary>Allow more players to be accepted by the server.</summary>
    [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
    static class PlayerCapPatch
    {
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            // Find: GetNrOfPlayers() followed by ldc.i4 10 (vanilla player cap).
            var hits = new List<int>();
            // The bound i + 1 < Count keeps code[i + 1] valid. The index recorded is that of the
            // constant, not of the call.
            for (int i = 0; i + 1 < code.Count; i++)
            {
                if (ScalePlugin.IsCallTo(code[i], "ZNet", "GetNrOfPlayers") && ScalePlugin.IsLdcI4(code[i + 1], ScalePlugin.VanillaPlayerLimit))
                    hits.Add(i + 1);
            }
            ScalePlugin.ReportCount("ZNet.RPC_PeerInfo player cap", hits.Count, 1);
            // Rewrites only on exactly one match; zero or several matches leave the method
            // unpatched.
            if (hits.Count == 1)
                ScalePlugin.ReplaceWithCall(code[hits[0]], nameof(ScalePlugin.GetMaxPlayers));
            return code;
        }
    }

    /// <summary>Allow more players in the Steam lobby.</summary>
    [HarmonyPatch(typeof(ZSteamMatchmaking), "RegisterServer")]
    static class SteamLobbySizePatch
    {
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            // Find: ldc.i4 10 immediately followed by SteamMatchmaking.CreateLobby(...)
            var hits = new List<int>();
            for (int i = 0; i + 1 < code.Count; i++)
            {
                // The constant must be the last value pushed before CreateLobby is called, which
                // stops a 10 used elsewhere in the method from matching.
                if (ScalePlugin.IsLdcI4(code[i], ScalePlugin.VanillaPlayerLimit)
                    && ScalePlugin.IsCallTo(code[i + 1], "SteamMatchmaking", "CreateLobby"))
                    hits.Add(i);
            }
            ScalePlugin.ReportCount("ZSteamMatchmaking.RegisterServer lobby size", hits.Count, 1);
            if (hits.Count == 1)
                ScalePlugin.ReplaceWithCall(code[hits[0]], nameof(ScalePlugin.GetSteamLobbySize));
            return code;
        }
    }

    /// <summary>Raise the per-connection send rate.</summary>
    [HarmonyPatch(typeof(ZSteamSocket), "RegisterGlobalCallbacks")]
    static class SteamSendRatePatch
    {
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            var hits = new List<int>();
            for (int i = 0; i < code.Count; i++)
            {
                // Matches the constant anywhere in the method, with no surrounding pattern, so it
                // must appear exactly once.
                if (ScalePlugin.IsLdcI4(code[i], ScalePlugin.VanillaSteamSendRate))
                    hits.Add(i);
            }
            ScalePlugin.ReportCount("ZSteamSocket send rate", hits.Count, 1);
            if (hits.Count == 1)
                ScalePlugin.ReplaceWithCall(code[hits[0]], nameof(ScalePlugin.GetSteamSendRate));
            return code;
        }
    }

    /// <summary>Let players accumulate more queued world updates before the server waits on them.</summary>
    [HarmonyPatch(typeof(ZDOMan), "SendZDOs")]
    static class ZdoQueueLimitPatch
    {
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            var hits = new List<int>();
            for (int i = 0; i < code.Count; i++)
            {
                if (ScalePlugin.IsLdcI4(code[i], ScalePlugin.VanillaZdoQueueLimit))
                    hits.Add(i);
            }
            // Expects two sites. If one or three are found, neither is rewritten, so the limit is
            // never raised in one place but not the other.
            ScalePlugin.ReportCount("ZDOMan.SendZDOs queue limit", hits.Count, 2);
            if (hits.Count == 2)
                foreach (int idx in hits)
                    ScalePlugin.ReplaceWithCall(code[idx], nameof(ScalePlugin.GetZdoQueueLimit));
            return code;
        }
    }

    /// <summary>
    /// Vanilla sends world updates to ONE player per frame, so with N players each one waits N frames
    /// between updates. This replaces SendZDOToPeers2 with a loop that updates as many players per frame
    /// as needed to cover the whole peer list within SyncIntervalSeconds, carrying fractional "owed" work
    /// across frames.
    /// </summary>
    [HarmonyPatch(typeof(ZDOMan), "SendZDOToPeers2")]
    static class SendLoopPatch
    {
        /// <summary>
        /// Resolved by Init, and used by the prefix on every frame.
        /// </summary>
        static FieldInfo _peersField;
        static MethodInfo _sendZdos;
        /// <summary>
        /// Reused for every Invoke and refilled before each call, so no array is allocated per
        /// peer.
        /// </summary>
        private static readonly object[] _args = new object[2];

        /// <summary>
        /// Seconds since the current or last pass began. It keeps accumulating during a pass and is
        /// reset only when a new pass starts.
        /// </summary>
        static float _timer;
        /// <summary>
        /// Fractional count of peers owed an update, carried from frame to frame.
        /// </summary>
        static float _owed;
        /// <summary>
        /// Index into the peer list for the next SendZDOs call during a pass.
        /// </summary>
        static int _cursor = -1; // -1 = waiting for the next interval

        /// <summary>
        /// Checks that m_peers exists and is an IList, and that SendZDOs takes two parameters, the
        /// second a bool, and returns bool. A false result means the prefix must not be applied.
        /// </summary>
        internal static bool Init()
        {
            _peersField = AccessTools.Field(typeof(ZDOMan), "m_peers");
            _sendZdos = AccessTools.Method(typeof(ZDOMan), "SendZDOs");
            if (_peersField == null || _sendZdos == null) return false;
            var sendParams = _sendZdos.GetParameters();
            if (sendParams.Length != 2 || sendParams[1].ParameterType != typeof(bool)
                || _sendZdos.ReturnType != typeof(bool))
                return false;
            if (!typeof(System.Collections.IList).IsAssignableFrom(_peersField.FieldType)) return false;
            return true;
        }

        /// <summary>
        /// Returning false skips the original method on every frame, including frames with no
        /// peers.
        /// </summary>
        [HarmonyPrefix]
        static bool Prefix(ZDOMan __instance, float dt)
        {
            var peers = (System.Collections.IList)_peersField.GetValue(__instance);
            int count = peers == null ? 0 : peers.Count;
            // An empty list ends any pass in progress, so peers that join later wait for a full
            // interval.
            if (count == 0) { _cursor = -1; return false; }

            // Read on every frame, so changing the interval takes effect without a restart.
            float interval = ScalePlugin.SyncInterval.Value;
            _timer += dt;
            if (_cursor < 0)
            {
                // A new pass starts only after interval seconds have passed since the previous
                // pass began. A pass that takes longer than that is followed straight away by the
                // next one.
                if (_timer < interval) return false;
                _cursor = 0;
                _timer = 0f;
                _owed = 0f;
            }

            // Example: 100 peers, dt 0.02 and interval 0.05 give 100 * 0.02 / 0.05 = 40, so the
            // batches are 40, 40 and then 20, with the last batch cut short by the end of the
            // list. With 10 peers and dt 0.016, owed goes 3.2, then 3.4 after 3 are sent, so
            // fractions carry over.
            _owed += count * dt / interval;
            int toUpdate = (int)_owed;
            if (toUpdate < 1) toUpdate = 1; // frames slower than interval: still always progress
            _owed -= toUpdate;
            // The forced minimum above must not leave a debt that delays later frames.
            if (_owed < 0f) _owed = 0f;
            int cap = ScalePlugin.MaxPeersPerFrame.Value;
            // The cap is applied after owed has been reduced, so peers cut by the cap are not
            // added back; the pass simply takes more frames.
            if (cap > 0 && toUpdate > cap) toUpdate = cap;

            try
            {
                // Also bounded by peers.Count, because the list can shrink between frames while
                // the cursor persists.
                for (int done = 0; done < toUpdate && _cursor < peers.Count; done++)
                {
                    // The bool argument is always false, matching the second parameter type
                    // checked in Init.
                    _args[0] = peers[_cursor];
                    _args[1] = false;
                    _sendZdos.Invoke(__instance, _args);
                    _cursor++;
                }
            }
            catch (TargetInvocationException e)
            {
                // A peer that just died throws here; skip past it.
                _cursor++;
                // Logs the inner exception when there is one. The rest of this frame's batch is
                // dropped, and the pass resumes at the following peer on the next frame.
                ScalePlugin.Log.LogError("SendZDOs failed: " + (e.InnerException ?? e));
            }

            // Also catches a cursor left beyond the end after the list shrank, and returns to
            // waiting for the next interval.
            if (_cursor >= peers.Count) _cursor = -1;
            return false; // Replace the vanilla single-peer update entirely.
        }
    }
}
