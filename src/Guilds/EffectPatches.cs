/*
 * Harmony patches that turn guild state into changes to the game's own mechanics. Regeneration and
 * Comfort apply to the local player through LocalGuild. Workshops and Fertile Soil apply to
 * stations and plants through the guild of the player who built them, via CreatorGuild. Monster
 * Ward checks the guild territory at each spawn or event point. Respawn reads the client's own
 * guild and member record. WarState compares two players' guilds and feeds both the AI enemy test
 * and the damage prefix.
 */
using HarmonyLib;

namespace GalbeBex.Guilds
{
    // Applies the effects of the guild upgrades to the vanilla mechanics.
    [HarmonyPatch]
    internal static class EffectPatches
    {
        /// <summary>
        /// Null when the feature is off, there is no local player, the player has no guild, or the
        /// guild has no banner, so every effect that reads this needs a placed banner.
        /// </summary>
        private static GuildView LocalGuild
        {
            get
            {
                if (!GuildConfig.Enabled || Player.m_localPlayer == null)
                {
                    return null;
                }

                GuildView g = GuildData.OfPlayer(Player.m_localPlayer.GetPlayerID());
                return g != null && g.HasBanner ? g : null;
            }
        }

        /// <summary>
        /// Resolves the guild of the player who placed the Piece on this object. Components without
        /// a Piece, and guilds without a banner, give null, so the callers fall back to vanilla
        /// values.
        /// </summary>
        private static GuildView CreatorGuild(UnityEngine.Component c)
        {
            if (!GuildConfig.Enabled)
            {
                return null;
            }

            Piece piece = c.GetComponent<Piece>();
            if (piece == null)
            {
                return null;
            }

            GuildView g = GuildData.OfPlayer(piece.GetCreator());
            return g != null && g.HasBanner ? g : null;
        }

        // Health, stamina and eitr regen (Regeneration upgrade).
        private static float RegenBonus(SEMan seman)
        {
            // The SEMan hooks run for every character. Comparing the private m_character through
            // SemanChar limits the bonus to the local player.
            if (SemanChar(seman) != Player.m_localPlayer)
            {
                return 0f;
            }

            GuildView g = LocalGuild;
            return g != null ? Defs.Tier(Defs.RegenBonus, g.UpgradeLevel("Regeneration")) : 0f;
        }

        [HarmonyPatch(typeof(SEMan), "ModifyHealthRegen")]
        [HarmonyPostfix]
        private static void HealthRegen(SEMan __instance, ref float regenMultiplier)
        {
            // The bonus is added rather than multiplied. For example, a tier value of 0.2 turns a
            // multiplier of 1 into 1.2.
            regenMultiplier += RegenBonus(__instance);
        }

        [HarmonyPatch(typeof(SEMan), "ModifyStaminaRegen")]
        [HarmonyPostfix]
        private static void StaminaRegen(SEMan __instance, ref float staminaMultiplier)
        {
            staminaMultiplier += RegenBonus(__instance);
        }

        [HarmonyPatch(typeof(SEMan), "ModifyEitrRegen")]
        [HarmonyPostfix]
        private static void EitrRegen(SEMan __instance, ref float eitrMultiplier)
        {
            eitrMultiplier += RegenBonus(__instance);
        }

        // Comfort upgrade: raises the local player's comfort while sheltered.
        [HarmonyPatch(typeof(SE_Rested), "CalculateComfortLevel", new System.Type[] { typeof(bool), typeof(UnityEngine.Vector3) })]
        [HarmonyPostfix]
        private static void Comfort(bool inShelter, UnityEngine.Vector3 position, ref int __result)
        {
            Player p = Player.m_localPlayer;
            // Only a comfort calculation made within 1 unit of the local player's position is
            // raised. Calculations for other spots, or outside shelter, keep the vanilla result.
            if (!inShelter || p == null || UnityEngine.Vector3.Distance(p.transform.position, position) > 1f)
            {
                return;
            }

            GuildView g = LocalGuild;
            if (g == null)
            {
                return;
            }

            __result += Defs.Tier(Defs.ComfortBonus, g.UpgradeLevel("Comfort"));
        }

        // Monster Ward upgrade: no spawns and no raid events inside the
        // guild's territory.
        [HarmonyPatch(typeof(SpawnSystem), "IsSpawnPointGood")]
        [HarmonyPostfix]
        private static void NoSpawn(ref UnityEngine.Vector3 spawnPoint, ref bool __result)
        {
            // This can only narrow the vanilla result. A point already rejected stays rejected,
            // and an accepted point inside a territory with any Monster Ward level is rejected.
            if (!__result || !GuildConfig.Enabled)
            {
                return;
            }

            GuildView g = GuildData.TerritoryAt(spawnPoint);
            if (g != null && g.UpgradeLevel("MonsterWard") > 0)
            {
                __result = false;
            }
        }

        [HarmonyPatch(typeof(RandEventSystem), "GetValidEventPoints")]
        [HarmonyPostfix]
        private static void NoRaids(System.Collections.Generic.List<UnityEngine.Vector3> __result)
        {
            if (!GuildConfig.Enabled || __result == null)
            {
                return;
            }

            // Removes, in place, every candidate event point that falls inside a warded territory;
            // points elsewhere are kept.
            __result.RemoveAll(p =>
            {
                GuildView g = GuildData.TerritoryAt(p);
                return g != null && g.UpgradeLevel("MonsterWard") > 0;
            });
        }

        // Workshops upgrade: speeds up stations placed by guild members.
        private static double WorkshopFactor(UnityEngine.Component c)
        {
            GuildView g = CreatorGuild(c);
            // Gives a factor of 1 + tier, or exactly 1 without a guild. For example, a tier of 0.5
            // scales the station's time value by 1.5.
            return g != null ? 1d + Defs.Tier(Defs.WorkshopBonus, g.UpgradeLevel("Workshops")) : 1d;
        }

        [HarmonyPatch(typeof(Smelter), "GetDeltaTime")]
        [HarmonyPostfix]
        private static void SmelterTime(Smelter __instance, ref double __result)
        {
            // Only positive values are scaled; zero or negative results pass through untouched.
            if (__result > 0)
            {
                __result *= WorkshopFactor(__instance);
            }
        }

        [HarmonyPatch(typeof(CookingStation), "GetDeltaTime")]
        [HarmonyPostfix]
        private static void CookTime(CookingStation __instance, ref float __result)
        {
            if (__result > 0)
            {
                __result *= (float)WorkshopFactor(__instance);
            }
        }

        /// <summary>
        /// Uses the same factor as the smelter and cooking station, applied to the fermenter's
        /// returned time value.
        /// </summary>
        [HarmonyPatch(typeof(Fermenter), "GetFermentationTime")]
        [HarmonyPostfix]
        private static void FermentTime(Fermenter __instance, ref double __result)
        {
            if (__result > 0)
            {
                __result *= WorkshopFactor(__instance);
            }
        }

        // Fertile Soil upgrade: shortens the growth of plants placed by
        // guild members.
        [HarmonyPatch(typeof(Plant), "GetGrowTime")]
        [HarmonyPostfix]
        private static void GrowTime(Plant __instance, ref float __result)
        {
            GuildView g = CreatorGuild(__instance);
            if (g == null)
            {
                return;
            }

            float bonus = Defs.Tier(Defs.FertileBonus, g.UpgradeLevel("FertileSoil"));
            if (bonus > 0f)
            {
                // Divides rather than multiplies. For example, a bonus of 0.25 turns a 100 s grow
                // time into 80 s. A zero bonus skips the division entirely.
                __result /= 1f + bonus;
            }
        }

        // Respawn upgrade: after death, a member who has opted in respawns
        // next to the guild banner.
        [HarmonyPatch(typeof(Game), "FindSpawnPoint")]
        [HarmonyPrefix]
        private static bool Respawn(Game __instance, ref UnityEngine.Vector3 point,
            ref bool usedLogoutPoint, ref bool __result)
        {
            // Returning true from this prefix hands the call to the vanilla method. That happens
            // in every case where the banner respawn does not apply.
            if (!GuildConfig.Enabled)
            {
                return true;
            }

            // The private m_respawnAfterDeath flag limits this to respawns after a death; first
            // spawns and logout points stay vanilla.
            if (!Traverse.Create(__instance).Field("m_respawnAfterDeath").GetValue<bool>())
            {
                return true;
            }

            Guild g = GuildClient.Mine;
            if (g == null)
            {
                return true;
            }

            Member me = g.GetMember(GuildClient.MyPid);
            if (me == null)
            {
                return true;
            }

            UnityEngine.Vector3 spawn;
            // All three must hold: the member opted in, the guild has a banner, and Respawn is
            // bought.
            if (me.BannerRespawn && g.HasBanner && g.UpgradeLevel("Respawn") > 0)
            {
                spawn = g.BannerPos;
            }
            else
            {
                return true;
            }

            // Same contract as the vanilla branches: point and flag out,
            // SetReferencePosition, and area readiness so loading continues.
            ZNet.instance.SetReferencePosition(spawn);
            usedLogoutPoint = false;
            // Both exits below return false, which skips the vanilla method, so point and __result
            // are the whole answer.
            if (!ZNetScene.instance.IsAreaReady(spawn))
            {
                point = UnityEngine.Vector3.zero;
                __result = false;
                return false;
            }

            // Offsets 2 units on x and z from the banner. If the height lookup fails, p keeps the
            // banner's own height.
            UnityEngine.Vector3 p = spawn + new UnityEngine.Vector3(2f, 0f, 2f);
            float height;
            if (ZoneSystem.instance.GetSolidHeight(p, out height, 1000))
            {
                p.y = height;
            }

            // Lifted half a unit so the player starts above the ground surface.
            point = p + UnityEngine.Vector3.up * 0.5f;
            __result = true;
            return false;
        }

        // 1 when the two players' guilds are at war and WarEnablesPvP is on,
        // -1 when they are allied and NoFriendlyFire is on, otherwise 0.
        private static int WarState(Character attacker, Character target)
        {
            // Null characters, self-hits and any pair that is not two players always give 0,
            // leaving vanilla behaviour.
            if (!GuildConfig.Enabled || attacker == null || target == null
                || attacker == target || !attacker.IsPlayer() || !target.IsPlayer())
            {
                return 0;
            }

            // Guild lookups use the client's synced summaries, and the relation and rule flags
            // come from the client's copy of the rules.
            GuildSummary a = GuildClient.GuildOfPlayer(((Player)attacker).GetPlayerID());
            GuildSummary b = GuildClient.GuildOfPlayer(((Player)target).GetPlayerID());
            if (a == null || b == null)
            {
                return 0;
            }

            Relation rel = GuildClient.RelationBetween(a.Id, b.Id);
            if (rel == Relation.War && GuildClient.Rules.WarEnablesPvP)
            {
                return 1;
            }

            if (rel == Relation.Alliance && GuildClient.Rules.NoFriendlyFire)
            {
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// Only ever sets true. Allied or neutral players are never turned into non-enemies here.
        /// </summary>
        [HarmonyPatch(typeof(BaseAI), "IsEnemy", new System.Type[] { typeof(Character), typeof(Character) })]
        [HarmonyPostfix]
        private static void IsEnemy(Character a, Character b, ref bool __result)
        {
            // Players of guilds at war count as enemies.
            if (WarState(a, b) == 1)
            {
                __result = true;
            }
        }

        [HarmonyPatch(typeof(Character), "Damage")]
        [HarmonyPrefix]
        private static bool Damage(Character __instance, HitData hit)
        {
            if (hit == null)
            {
                return true;
            }

            // Alliance (-1) cancels the whole Damage call. War (1) lets the hit through with the
            // PvP check bypassed. Any other pair is left to vanilla.
            int state = WarState(hit.GetAttacker(), __instance);
            if (state == 1)
            {
                // War damage goes through regardless of the PvP setting.
                hit.m_ignorePVP = true;
            }
            else if (state == -1)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Field accessor for SEMan's private m_character, read by RegenBonus.
        /// </summary>
        private static readonly AccessTools.FieldRef<SEMan, Character> SemanChar =
            AccessTools.FieldRefAccess<SEMan, Character>("m_character");
    }
}
