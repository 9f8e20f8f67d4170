/*
 * Mirrors guild data on the minimap. Each Update moves a pin for each guildmate toward their
 * reported position and, whenever the client's state version changes, adds or removes pins to
 * match the guild's shared pin list. Naming a map pin with a leading '!' turns it into a request
 * to add a shared pin, and deleting a shared pin sends a remove request. The Removing flag tells
 * the RemovePin patch which removals come from this code, so that only the player's own deletions
 * reach the server.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Splatform;
using TMPro;

namespace GalbeBex.Guilds
{
    /// <summary>
    /// Guildmates show on the map with the player pin. Shared pins are kept in sync with the server.
    /// </summary>
    internal static class MapPins
    {
        /// <summary>
        /// True only while this code removes a pin itself; the RemovePin prefix then lets the
        /// removal through without contacting the server.
        /// </summary>
        public static bool Removing;

        public static bool IsShared(Minimap.PinData pin, out int id)
        {
            // Matches by reference with a linear scan over the shared pins and returns that pin's
            // server ID.
            foreach (var kv in _sharedPins)
                if (kv.Value == pin) { id = kv.Key; return true; }
            id = 0; return false;
        }

        private static readonly Dictionary<long, Minimap.PinData> _memberPins = new Dictionary<long, Minimap.PinData>();
        private static readonly Dictionary<int, Minimap.PinData> _sharedPins = new Dictionary<int, Minimap.PinData>();
        /// <summary>
        /// State version the shared pins were last built for; -1 makes the next Update rebuild
        /// them.
        /// </summary>
        private static int _builtForState = -1;

        /// <summary>Call from Minimap.Update patch.</summary>
        public static void Update(float dt)
        {
            var map = Minimap.instance;
            if (map == null) return;

            // --- guildmate positions ---
            var keep = new HashSet<long>();
            // Guildmate pins are kept only when the setting is on, the player is in a guild and
            // the rules share positions; otherwise keep stays empty and every member pin is
            // removed below.
            if (GuildConfig.ShowGuildmatesOnMap.Value && GuildClient.Mine != null && GuildClient.Rules.ShareMemberPositions)
            {
                long localId = GuildClient.LocalPid;
                foreach (var m in GuildClient.MemberPositions)
                {
                    // The local player already has the game's own marker, so no pin is made for
                    // them.
                    if (m.PlayerId == localId) continue;
                    keep.Add(m.PlayerId);
                    if (!_memberPins.TryGetValue(m.PlayerId, out var pin) || pin == null)
                    {
                        pin = map.AddPin(m.Pos, Minimap.PinType.Player, m.Name, false, false,
                                         0L, default(PlatformUserID));
                        _memberPins[m.PlayerId] = pin;
                    }
                    // Pins glide at up to 200 units per second instead of jumping: with dt 0.02 a
                    // pin moves at most 4 units, so a 100-unit jump takes half a second.
                    pin.m_pos = Vector3.MoveTowards(pin.m_pos, m.Pos, 200f * dt);
                    if (pin.m_iconElement != null) pin.m_iconElement.color = GuildClient.Mine.Color;
                }
            }
            // Keys are copied with ToList before removal, since the dictionary cannot change while
            // it is being enumerated.
            foreach (long k in _memberPins.Keys.Where(k => !keep.Contains(k)).ToList())
            {
                Remove(map, _memberPins[k]);
                _memberPins.Remove(k);
            }

            // --- shared pins ---
            if (_builtForState != GuildClient.StateVersion)
            {
                _builtForState = GuildClient.StateVersion;
                // Without a guild the list is empty, which removes all shared pins.
                var pins = GuildClient.Mine != null ? GuildClient.Mine.Pins : new List<SharedPin>();
                var ids = new HashSet<int>(pins.Select(x => x.Id));
                foreach (int gone in _sharedPins.Keys.Where(k => !ids.Contains(k)).ToList())
                {
                    Remove(map, _sharedPins[gone]);
                    _sharedPins.Remove(gone);
                }
                foreach (var sp in pins)
                {
                    // A pin already shown under its ID is left as it is; only new IDs are added.
                    if (_sharedPins.ContainsKey(sp.Id)) continue;
                    // The server's icon number is clamped to pin types 0 to 17, so 25 becomes 17
                    // and -3 becomes 0.
                    var type = (Minimap.PinType)Mathf.Clamp(sp.Icon, 0, 17);
                    // '!' prefix marks a shared pin.
                    _sharedPins[sp.Id] = map.AddPin(sp.Pos, type, "!" + sp.Name, false, false,
                        0L, default(PlatformUserID));
                }
            }
        }

        internal static void Remove(Minimap map, Minimap.PinData pin)
        {
            if (pin == null) return;
            // The flag is reset in finally, so a throwing RemovePin cannot leave later removals
            // silenced.
            Removing = true;
            try { map.RemovePin(pin); }
            finally { Removing = false; }
        }

        public static void Clear()
        {
            // Forgets the tracked pins without removing them from the map; the reset version makes
            // the next Update rebuild the shared pins.
            _memberPins.Clear();
            _sharedPins.Clear();
            _builtForState = -1;
        }
    }

    [HarmonyPatch]
    internal static class MapPatches
    {
        /// <summary>A pin whose name starts with '!' is shared with the guild instead.</summary>
        [HarmonyPatch(typeof(Minimap), "OnPinTextEntered")]
        [HarmonyPrefix]
        static void PinEnteredPre(Minimap __instance, out Minimap.PinData __state)
        {
            // Captures the pin being named before the original method runs and hands it to the
            // postfix through __state.
            __state = Traverse.Create(__instance).Field("m_namePin").GetValue<Minimap.PinData>();
        }

        [HarmonyPatch(typeof(Minimap), "OnPinTextEntered")]
        [HarmonyPostfix]
        static void PinEnteredPost(Minimap __instance, Minimap.PinData __state)
        {
            var pin = __state;
            if (!GuildConfig.Enabled || pin == null || string.IsNullOrEmpty(pin.m_name) || !pin.m_name.StartsWith("!")) return;
            if (GuildClient.Mine == null) return;
            // Without the needed rank the pin stays on the map as a local pin with its '!' name.
            if (!GuildClient.Has(Perm.MapPins)) { Notify.Show(MsgKind.Error, "Your rank cannot add shared map pins."); return; }
            // Drops the marker and surrounding spaces: "!  Camp " becomes "Camp".
            string name = pin.m_name.Substring(1).Trim();
            var pos = pin.m_pos;
            int icon = (int)pin.m_type;
            MapPins.Removing = true;
            // The local pin is removed with Removing set, so the RemovePin prefix does not treat
            // it as a user deletion; the server is then asked for a shared pin with the name,
            // position and icon.
            try { __instance.RemovePin(pin); } finally { MapPins.Removing = false; }
            GuildClient.Send(Op.PinAdd, p => { p.Write(name); p.Write(pos); p.Write(icon); });
        }

        [HarmonyPatch(typeof(Minimap), "RemovePin", new System.Type[] { typeof(Minimap.PinData) })]
        [HarmonyPrefix]
        static bool PinRemoved(Minimap.PinData pin)
        {
            // Removals made by this code, and pins not in the shared set, pass straight to the
            // game's RemovePin.
            if (!GuildConfig.Enabled || MapPins.Removing) return true;
            if (!MapPins.IsShared(pin, out int id)) return true;
            if (!GuildClient.Has(Perm.MapPins))
            {
                Notify.Show(MsgKind.Error, "Your rank cannot remove shared map pins.");
                // Returning false cancels the removal, so the shared pin stays on the map.
                return false;
            }
            // The remove request goes to the server while the local pin is removed at once.
            GuildClient.Send(Op.PinRemove, p => p.Write(id));
            return true;
        }
    }
}
