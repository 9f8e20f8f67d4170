/*
 * Harmony patches that apply guild territory, banner and ward rules to game methods on the local
 * client. Prefixes that return false skip the game's method and supply its result themselves;
 * postfixes only adjust the result the game already computed. Territory checks go through
 * Territory.LocalDenied, PlacementError and GuildData.TerritoryAt, and membership and permissions
 * through GuildClient. A ward's guild binding is stored as an int guild id under Keys.Guild on its
 * ZDO: WardInteract writes it, and WardPermitted and WardHover read it. Banners take no damage,
 * and a destroyed banner is reported to the server by position.
 */
using HarmonyLib;
using UnityEngine;

namespace GalbeBex.Guilds
{
    // Territory protection, banner protection and guild wards.
    [HarmonyPatch]
    internal static class TerritoryPatches
    {
        /// <summary>
        /// Field references are built once at type initialization, so the private m_nview field is
        /// read without a reflection lookup on each call.
        /// </summary>
        private static readonly AccessTools.FieldRef<WearNTear, ZNetView> WntView = AccessTools.FieldRefAccess<WearNTear, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Piece, ZNetView> PieceView = AccessTools.FieldRefAccess<Piece, ZNetView>("m_nview");

        /// <summary>
        /// Folds a missing view and an invalid view into a single null result, so callers need only
        /// one check.
        /// </summary>
        private static ZDO Zdo(ZNetView nv)
        {
            return (nv != null && nv.IsValid()) ? nv.GetZDO() : null;
        }

        // Extends building protection to guild territory.
        [HarmonyPatch(typeof(PrivateArea), nameof(PrivateArea.CheckAccess))]
        [HarmonyPostfix]
        private static void CheckAccess(Vector3 point, bool flash, ref bool __result)
        {
            // Only turns an allowed result into a denial; it never grants access the game refused.
            if (__result && Territory.LocalDenied(point, flash)) __result = false;
        }

        // Blocks using crafting stations, beds, fireplaces, smelters and cooking stations in the territory.
        [HarmonyPatch(typeof(CraftingStation), "Interact")][HarmonyPrefix]
        private static bool Station(CraftingStation __instance, ref bool __result) { return Gate(__instance, ref __result, true); }
        [HarmonyPatch(typeof(Bed), "Interact")][HarmonyPrefix]
        private static bool BedUse(Bed __instance, ref bool __result) { return Gate(__instance, ref __result, true); }
        [HarmonyPatch(typeof(Fireplace), "Interact")][HarmonyPrefix]
        private static bool Fire(Fireplace __instance, ref bool __result) { return Gate(__instance, ref __result, true); }
        [HarmonyPatch(typeof(Fireplace), "UseItem")][HarmonyPrefix]
        private static bool FireItem(Fireplace __instance, ref bool __result) { return Gate(__instance, ref __result, true); }
        /// <summary>
        /// The smelter and cooking-station hooks pass false as the result when blocked, while the
        /// Interact and UseItem hooks above pass true.
        /// </summary>
        [HarmonyPatch(typeof(Smelter), "OnAddOre")][HarmonyPrefix]
        private static bool SmeltOre(Smelter __instance, ref bool __result) { return Gate(__instance, ref __result, false); }
        [HarmonyPatch(typeof(Smelter), "OnAddFuel")][HarmonyPrefix]
        private static bool SmeltFuel(Smelter __instance, ref bool __result) { return Gate(__instance, ref __result, false); }
        [HarmonyPatch(typeof(Smelter), "OnEmpty")][HarmonyPrefix]
        private static bool SmeltEmpty(Smelter __instance, ref bool __result) { return Gate(__instance, ref __result, false); }
        [HarmonyPatch(typeof(CookingStation), "OnAddFoodSwitch")][HarmonyPrefix]
        private static bool CookFood(CookingStation __instance, ref bool __result) { return Gate(__instance, ref __result, false); }
        [HarmonyPatch(typeof(CookingStation), "OnAddFuelSwitch")][HarmonyPrefix]
        private static bool CookFuel(CookingStation __instance, ref bool __result) { return Gate(__instance, ref __result, false); }
        [HarmonyPatch(typeof(CookingStation), "OnInteract")][HarmonyPrefix]
        private static bool CookTake(CookingStation __instance, ref bool __result) { return Gate(__instance, ref __result, false); }

        /// <summary>
        /// Returning true lets the game method run normally. When the territory denies the local
        /// player, result is set to handled and false is returned, which makes Harmony skip the
        /// original.
        /// </summary>
        private static bool Gate(Component c, ref bool result, bool handled = true)
        {
            if (!Territory.LocalDenied(c.transform.position, true)) return true;
            result = handled;
            return false;
        }

        // Placement rules in the territory; the banner can only be taken down
        // with the Banner permission.
        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        [HarmonyPrefix]
        private static bool TryPlace(Player __instance, Piece piece, ref bool __result)
        {
            // When the mod is disabled or there is no piece, placement goes through the game's own
            // rules unchanged.
            if (!GuildConfig.Enabled || piece == null) return true;
            string err = Territory.PlacementError(__instance, piece);
            if (err == null) return true;
            // Shows the rule's message, then cancels placement by skipping the original with
            // __result false.
            Territory.DenyMessage(err);
            __result = false;
            return false;
        }

        [HarmonyPatch(typeof(Player), "CheckCanRemovePiece")]
        [HarmonyPostfix]
        private static void CanRemove(Piece piece, ref bool __result)
        {
            // Acts only when the game already allowed removal, and it can only revoke that
            // permission.
            if (!__result || !GuildConfig.Enabled || piece == null) return;
            if (piece.GetComponent<GuildBanner>() != null)
            {
                GuildSummary gOwner = piece.GetComponent<GuildBanner>().Owner;
                // A banner with no owner summary is left to the game's rules. An owned banner
                // needs the local player to be in that same guild and to hold Banner.
                if (gOwner != null && (GuildClient.Mine == null || GuildClient.Mine.Id != gOwner.Id || !GuildClient.Has(Perm.Banner)))
                {
                    Territory.DenyMessage("Only members with the Banner permission can take down the banner.");
                    __result = false;
                }
            }
        }

        // Sturdy Walls: extra damage reduction for structures inside the territory.
        [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
        [HarmonyPrefix]
        private static bool Damage(WearNTear __instance, HitData hit)
        {
            // When the mod is disabled, damage goes through the game's own handling.
            if (!GuildConfig.Enabled) return true;
            GuildBanner gBanner = __instance.GetComponent<GuildBanner>();
            if (gBanner != null)
            {
                // The banner itself is indestructible.
                return false;
            }
            // Sturdy Walls applies only when the covering guild currently has a banner.
            GuildView gOwner = GuildData.TerritoryAt(__instance.transform.position);
            if (gOwner != null && gOwner.HasBanner && hit != null)
            {
                // Example: SturdyWalls level 2 gives r = 0.35, so the hit is scaled by 0.65. Any
                // level above 3 clamps to 0.50.
                float r = Defs.Tier(Defs.SturdyReduction, gOwner.UpgradeLevel("SturdyWalls"));
                if (r > 0f) hit.ApplyModifier(1 - r);
            }
            // Returns true so the game still applies the hit, now reduced.
            return true;
        }

        /// <summary>
        /// The Destroy overload is picked by its (HitData, bool) parameter types. A void prefix
        /// never skips the original.
        /// </summary>
        [HarmonyPatch(typeof(WearNTear), "Destroy", new System.Type[] { typeof(HitData), typeof(bool) })]
        [HarmonyPrefix]
        private static void Destroyed(WearNTear __instance)
        {
            if (!GuildConfig.Enabled) return;
            if (__instance.GetComponent<GuildBanner>() == null) return;
            // The banner was destroyed: report its position to the server.
            if (Zdo(WntView(__instance)) == null) return;
            Vector3 pos = __instance.transform.position;
            // The position is copied into a local before the send callback captures it.
            GuildClient.Send(Op.BannerRemoved, p => p.Write(pos));
        }

        // Barrier around the territory.
        [HarmonyPatch(typeof(Player), "FixedUpdate")]
        [HarmonyPostfix]
        private static void Barrier(Player __instance)
        {
            // FixedUpdate runs for every Player, so the barrier is driven only for the local one.
            if (__instance == Player.m_localPlayer) Territory.Barrier(__instance);
        }

        // Binding the area protection (ward) to the guild with Shift + E, requires the
        // BindWards permission.
        [HarmonyPatch(typeof(PrivateArea), "Interact")]
        [HarmonyPrefix]
        private static bool WardInteract(PrivateArea __instance, Humanoid human, bool hold, bool alt, ref bool __result)
        {
            // Only an alt, non-hold interaction by the local player with GuildWards enabled is
            // taken over. Anything else runs the normal ward interaction.
            if (!GuildConfig.Enabled || !alt || hold || !GuildClient.Rules.GuildWards || human != Player.m_localPlayer) return true;
            Piece piece = __instance.GetComponent<Piece>();
            // Only the ward's creator can bind it; anyone else gets the normal interaction.
            if (piece == null || !piece.IsCreator()) return true;
            // From here the original Interact is skipped on every path, and __result stays true
            // even when an error is shown.
            __result = true;
            Guild mine = GuildClient.Mine;
            if (mine == null) { Notify.Show(MsgKind.Error, "You are not in a guild."); return false; }
            if (!GuildClient.Has(Perm.BindWards)) { Notify.Show(MsgKind.Error, "Your rank cannot bind wards."); return false; }
            ZNetView nv = __instance.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return false;
            // Ownership is claimed before the ZDO is written so that this client can change it.
            nv.ClaimOwnership();
            int cur = nv.GetZDO().GetInt(Keys.Guild, 0);
            // Toggles the binding: if it is already bound to my guild it clears to 0, otherwise it
            // binds to my guild, replacing another guild's id. Example: mine.Id 7 with cur 7 gives
            // 0; cur 0 or 3 gives 7.
            int newId = cur == mine.Id ? 0 : mine.Id;
            nv.GetZDO().Set(Keys.Guild, newId, false);
            Notify.Show(MsgKind.Info, newId != 0 ? "Ward bound to " + mine.Name + "." : "Ward unbound from the guild.");
            return false;
        }

        // Guild ward: guild members count as permitted by the area protection.
        [HarmonyPatch(typeof(PrivateArea), nameof(PrivateArea.IsPermitted))]
        [HarmonyPostfix]
        private static void WardPermitted(PrivateArea __instance, long playerID, ref bool __result)
        {
            // Runs only where the game denied access, so it can add permission but never remove
            // it.
            if (__result || !GuildConfig.Enabled || !GuildClient.Rules.GuildWards) return;
            ZDO zdo = Zdo(__instance.GetComponent<ZNetView>());
            if (zdo == null) return;
            int gid = zdo.GetInt(Keys.Guild, 0);
            if (gid == 0) return;
            GuildSummary gs;
            if (!GuildClient.Summaries.TryGetValue(gid, out gs)) return;
            Piece piece = __instance.GetComponent<Piece>();
            // The binding counts only while the ward's creator is still a member of that guild in
            // the client's summary.
            if (piece == null || !gs.IsMember(piece.GetCreator())) return;
            // Only members who were added to the ward.
            if (gs.WardMemberIds.Contains(playerID)) __result = true;
        }

        [HarmonyPatch(typeof(PrivateArea), nameof(PrivateArea.GetHoverText))]
        [HarmonyPostfix]
        private static void WardHover(PrivateArea __instance, ref string __result)
        {
            // Does nothing when the mod or the GuildWards rule is off.
            if (!GuildConfig.Enabled || !GuildClient.Rules.GuildWards) return;
            ZDO zdo = Zdo(__instance.GetComponent<ZNetView>());
            if (zdo == null) return;
            int gid = zdo.GetInt(Keys.Guild, 0);
            GuildSummary gs;
            if (gid != 0 && GuildClient.Summaries.TryGetValue(gid, out gs))
                __result += "\n<color=#" + gs.ColorHex + ">Guild ward: " + Util.Esc(gs.Name) + " [" + gs.Tag + "]</color>";
            Piece piece = __instance.GetComponent<Piece>();
            // The prompt label follows the same toggle as WardInteract: "Unbind" only when the
            // ward is bound to the player's own guild.
            if (piece != null && piece.IsCreator() && GuildClient.Mine != null)
                __result += "\n[<color=yellow><b>Shift + E</b></color>] " + (gid == GuildClient.Mine.Id ? "Unbind from guild" : "Bind to guild");
        }
    }
}
