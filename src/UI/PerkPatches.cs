namespace GalbeBex.UI
{
    using System;
    using System.Collections.Generic;
    using HarmonyLib;
    using UnityEngine;

    // ─────────────────────────────────────────────────────────────
    //  PERKS → engine hooks. Where the unlocked progression nodes take effect in play.
    //  Each hook is a small event/Update patch that no-ops at rank 0, so a fresh character plays as stock.
    // ─────────────────────────────────────────────────────────────

    [HarmonyPatch]
    static class PerkPatches
    {
        // ---- Master Builder ------------------------------------------------------------
        // The stock build menu filters recipes by "can I craft this here" (workbench / stonecutter nearby)
        // and the placement ghost paints red when that bench isn't close enough. While HaveRequirements is
        // evaluated for the local player with the builder perk, workbench and stonecutter pieces present as
        // needing no station; when the rules restrict it, only inside the player's own guild territory.
        private static bool BuilderApplies(Player p, Piece piece)
        {
            if (piece == null || piece.m_craftingStation == null || p != Player.m_localPlayer || !Perks.Has("builder"))
                return false;
            string s = piece.m_craftingStation.m_name;
            // Stations are matched by localization token; every other station keeps its stock
            // requirement.
            if (s != "$piece_workbench" && s != "$piece_stonecutter")
                return false;
            if (!ProgressionRules.Current.MasterBuilderOwnTerritoryOnly)
                return true;
            GalbeBex.Guilds.Guild g = GalbeBex.Guilds.GuildClient.Mine;
            var tile = GalbeBex.Guilds.GuildClient.TerritoryAt(p.transform.position, 0f);
            // No guild, or no territory under the player, means no bypass.
            return g != null && tile != null && tile.Id == g.Id;
        }

        // The station is cleared for the duration of the check and put back by the finalizer.
        [HarmonyPatch(typeof(Player), "HaveRequirements", new[] { typeof(Piece), typeof(Player.RequirementMode) })]
        [HarmonyPrefix]
        static void BuilderPre(Player __instance, Piece __0, out CraftingStation __state)
        {
            // The out state must be assigned; it stays null unless the station was cleared, which
            // is what tells the finalizer to restore.
            __state = null;
            // Exceptions are swallowed so the stock requirement check always runs.
            try { if (BuilderApplies(__instance, __0)) { __state = __0.m_craftingStation; __0.m_craftingStation = null; } }
            catch { }
        }

        [HarmonyPatch(typeof(Player), "HaveRequirements", new[] { typeof(Piece), typeof(Player.RequirementMode) })]
        [HarmonyFinalizer]
        static Exception BuilderPost(Piece __0, CraftingStation __state, Exception __exception)
        {
            // A finalizer runs even if HaveRequirements throws, so the station is never left
            // cleared; returning the exception rethrows it unchanged.
            if (__state != null && __0 != null) __0.m_craftingStation = __state;
            return __exception;
        }

        // +% on the local player's placement reach (Architect's Reach), applied where the ghost reads
        // it, every frame; base distance is captured once so the bonus never stacks on itself.
        // ---- Architect's Reach ---------------------------------------------------------
        static float _baseReach = -1f;

        [HarmonyPatch(typeof(Player), "Update")]
        [HarmonyPrefix]
        static void Reach(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            // -1 marks the base as uncaptured; it is read from the first local-player Update and
            // kept, so e.g. base 8 at ×1.25 stays 10 every frame rather than compounding.
            if (_baseReach < 0f) _baseReach = __instance.m_maxPlaceDistance;
            float v = _baseReach * Perks.BuildReach(Perks.Rank("builder"));
            if (__instance.m_maxPlaceDistance != v) __instance.m_maxPlaceDistance = v;
        }

        // ---- Shadowstep (Blink) --------------------------------------------------------
        // A short forward snap on a key: zero-velocity teleport (rigidbody position + transform,
        // vertical reference reset so no fall damage) with afterimages along the path.
        // Stamina-gated, cooldown per rank; never steps into a wall, never while typing or in a menu.
        private static readonly int BlinkMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        static float _blinkReady;

        [HarmonyPatch(typeof(Player), "Update")]
        [HarmonyPostfix]
        static void BlinkKey(Player __instance)
        {
            if (__instance != Player.m_localPlayer || Perks.BlinkKey == null) return;
            Player p = __instance;
            try
            {
                if (!Input.GetKeyDown(Perks.BlinkKey.Value) || GalbeBex.Guilds.WindowInputPatches.Blocking) return;
                int r = Perks.Rank("blink");
                if (r <= 0 || p.IsDead() || Time.time < _blinkReady) return;
                if (RaldavexWheel.IsOpen || Menu.IsVisible() || InventoryGui.IsVisible() || global::Console.IsVisible() ||
                    (Chat.instance != null && Chat.instance.HasFocus()) || p.IsEncumbered() ||
                    !p.HaveStamina(Perks.BlinkStamina(r))) return;
                Rigidbody body = F_body(p);
                if (body == null) return;
                Vector3 dir = F_moveDir(p);
                dir.y = 0f;
                // Below 0.1 input magnitude the blink follows the facing, flattened the same way.
                if (dir.sqrMagnitude < 0.01f) { dir = p.transform.forward; dir.y = 0f; }
                dir.Normalize();
                float want = Perks.BlinkDistance(r);
                Vector3 from = p.transform.position;
                // never blink into a wall: stop short of the first solid hit on the swept path
                if (Physics.SphereCast(from + Vector3.up * 1.0f, 0.35f, dir, out RaycastHit wall, want, BlinkMask))
                    want = Mathf.Max(0f, wall.distance - 0.4f);
                Vector3 to = from + dir * want;
                // land at the floor under the landing spot when one's near — blinking up-hill shouldn't
                // strand the body floating; falls/steps are left to the next ground probe
                if (p.IsOnGround() && Physics.Raycast(to + Vector3.up * 1.5f, Vector3.down, out RaycastHit floor,
                        3f, BlinkMask))
                    to.y = floor.point.y;
                Afterimages(p, from, to);
                // Rigidbody and transform are both moved so physics and rendering agree within
                // this frame.
                body.position = to;
                p.transform.position = to;
                F_maxAir(p) = to.y;                    // no fall damage from the snap, up-hill included
                p.UseStamina(Perks.BlinkStamina(r));
                _blinkReady = Time.time + Perks.BlinkCooldown(r);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Blink: " + e.Message); }
        }

        // Four fading copies of every visible skinned mesh, spread from the start of the snap toward
        // its end and tinted with the accent colour. A shared throwaway material is made on first use
        // so nothing from the game gets mutated.
        internal static void Afterimages(Character p, Vector3 from, Vector3 to)
        {
            Material m = GhostMaterial();
            if (m == null) return;
            Color col = GalbeBex.UI.Raldavex.A400;
            var renderers = p.GetComponentsInChildren<SkinnedMeshRenderer>();
            foreach (var smr in renderers)
            {
                if (smr == null || !smr.enabled || !smr.gameObject.activeInHierarchy || smr.sharedMesh == null) continue;
                // bake the current pose once and share it between the copies
                Mesh baked = new Mesh();
                smr.BakeMesh(baked, true);
                for (int i = 0; i < 4; i++)                  // 4 afterimages spaced evenly along the path
                {
                    // f runs 0, 0.25, 0.5, 0.75, so the first copy sits at the start and none at
                    // the landing spot; later copies start more opaque (alpha 0.25 to 0.475) and
                    // fade more slowly (0.25 to 0.3625 s).
                    float f = i / 4f;
                    GameObject ga = new GameObject("vo_blink_afterimage");
                    ga.transform.SetPositionAndRotation(smr.transform.position + (to - from) * f, smr.transform.rotation);
                    ga.AddComponent<MeshFilter>().sharedMesh = baked;
                    var mr = ga.AddComponent<MeshRenderer>();
                    mr.material = m;
                    mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    mr.receiveShadows = false;
                    // Only the first copy owns the baked mesh, and its OnDestroy frees it 0.6 s
                    // later; copy 0 lives 0.25 s, so the mesh goes at about 0.85 s, after the
                    // longest-lived copy (0.3625 s) has faded.
                    ga.AddComponent<BlinkAfterimage>().Set(mr, new Color(col.r, col.g, col.b, 0.25f + 0.30f * f),
                        0.25f + 0.15f * f, i == 0 ? baked : null);
                }
            }
        }

        static Material _ghost;
        static Material GhostMaterial()
        {
            if (_ghost != null) return _ghost;
            Shader sh = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Transparent") ??
                        Shader.Find("Legacy Shaders/Particles/Alpha Blended");
            if (sh == null) return null;
            // HideAndDontSave keeps the material out of scene saves and unloads; it is cached from
            // then on.
            _ghost = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
            return _ghost;
        }

        // ---- Air jumps -----------------------------------------------------------------
        // Extra jumps while airborne, counted per rank and reset on landing; the upward speed is capped.
        static int _airJumps;

        [HarmonyPatch(typeof(Player), "Update")]
        [HarmonyPostfix]
        static void AirJump(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            Player p = __instance;
            try
            {
                // The counter resets on every frame spent grounded, swimming or dead, before jump
                // input is read.
                if (p.IsDead() || p.IsOnGround() || p.InWater()) { _airJumps = 0; return; }
                int r = Perks.Rank("double");
                if (r <= 0 || _airJumps >= Perks.AirJumps(r) || !ZInput.GetButtonDown("Jump")) return;
                if (RaldavexWheel.IsOpen || Menu.IsVisible() || InventoryGui.IsVisible() ||
                    global::Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus()) ||
                    p.IsEncumbered() || !p.HaveStamina(p.m_jumpStaminaUsage)) return;
                Rigidbody body = F_body(p);
                if (body == null) return;
                Vector3 v = body.velocity;
                // Vertical speed is replaced, not added, so an air jump cancels a fall; e.g. jump
                // force 8 at ×1.5 gives 12, never more than 40.
                v.y = Mathf.Min(40f, p.m_jumpForce * Perks.AirJumpPower(r));
                body.velocity = v;
                F_maxAir(p) = p.transform.position.y;        // no instant fall damage on the extra impulse
                p.UseStamina(p.m_jumpStaminaUsage);
                _airJumps++;
            }
            catch { }
        }

        // ---- Flight toggles: Soaring Spell & Sky Stride --------------------------------
        // One toggle key starts or ends flight. Soaring Spell (an eitr drain) is chosen when it is ranked and
        // you hold any eitr, else Sky Stride (a stamina drain) when it is ranked and you hold any stamina,
        // else a one-line "not enough eitr/stamina". Both share the same rig: fly where you move, Jump climbs,
        // Crouch descends, running dry lands you. Gravity is switched off while aloft and restored on landing.
        static bool _eitrFlight;
        public static bool Flying { get; private set; }

        [HarmonyPatch(typeof(Player), "Update")]
        [HarmonyPostfix]
        static void FlightToggle(Player __instance)
        {
            if (__instance != Player.m_localPlayer || Perks.FlightKey == null) return;
            Player p = __instance;
            try
            {
                // Death and water land you before the key is read, with no message.
                if (Flying && (p.IsDead() || p.InWater())) { Land(p, null); return; }
                if (!Input.GetKeyDown(Perks.FlightKey.Value) || GalbeBex.Guilds.WindowInputPatches.Blocking) return;
                if (RaldavexWheel.IsOpen || Menu.IsVisible() || InventoryGui.IsVisible() ||
                    global::Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus())) return;
                // Ending flight comes before the resource checks, so landing is always possible.
                if (Flying) { Land(p, "Flight ended"); return; }
                // Eitr is preferred; either pool needs more than 1 point to take off.
                bool eitr = Perks.Rank("soaring") > 0 && p.GetEitr() > 1f;
                bool stamina = Perks.Rank("skystride") > 0 && p.GetStamina() > 1f;
                if (!eitr && !stamina)
                {
                    // The message names eitr whenever Soaring Spell is ranked; with neither perk
                    // ranked the key does nothing.
                    if (Perks.Rank("soaring") + Perks.Rank("skystride") > 0)
                        p.Message(MessageHud.MessageType.TopLeft, "Not enough " + (Perks.Rank("soaring") > 0 ? "eitr" : "stamina") + " to fly", 0, null);
                    return;
                }
                if (p.IsEncumbered()) { p.Message(MessageHud.MessageType.TopLeft, "Too heavy to fly", 0, null); return; }
                _eitrFlight = eitr;
                Flying = true;
                p.Message(MessageHud.MessageType.TopLeft, eitr ? "Soaring Spell" : "Sky Stride", 0, null);
            }
            catch { }
        }

        [HarmonyPatch(typeof(Player), "FixedUpdate")]
        [HarmonyPostfix]
        static void Fly(Player __instance)
        {
            if (!Flying || __instance != Player.m_localPlayer) return;
            Player p = __instance;
            try
            {
                Rigidbody body = F_body(p);
                if (body == null) { Land(p, null); return; }
                // The pool chosen at takeoff is kept for the whole flight; losing that perk's rank
                // lands you even if the other flight perk is ranked.
                int r = Perks.Rank(_eitrFlight ? "soaring" : "skystride");
                if (r <= 0) { Land(p, null); return; }
                float dt = Time.fixedDeltaTime;
                // Cost per physics step is a percent of the maximum pool per second; e.g. max 100
                // at 5 % with dt 0.02 gives 0.1 per step, so a full pool lasts 20 s.
                float cost = (_eitrFlight ? p.GetMaxEitr() : p.GetMaxStamina()) * Perks.FlightCostPct(r) / 100f * dt;
                // Checked before paying, so flight ends once the pool can't cover one more step.
                if (_eitrFlight ? p.GetEitr() < cost : p.GetStamina() < cost) { Land(p, "Out of " + (_eitrFlight ? "eitr" : "stamina")); return; }
                if (_eitrFlight) p.UseEitr(cost); else p.UseStamina(cost);
                // Takeoff refuses encumbrance, but becoming encumbered mid-flight only drops speed
                // to 30 %.
                float speed = Perks.FlightSpeed(r) * (p.IsEncumbered() ? 0.3f : 1f);
                Vector3 dir = F_moveDir(p);
                dir.y = 0f;
                float vert = (ZInput.GetButton("Jump") ? 1f : 0f) - (ZInput.GetButton("Crouch") ? 1f : 0f);
                // Direction is normalized but its length kept up to 1, so partial input flies
                // slower and diagonals never exceed full speed. Climb and descent run at 0.6 of
                // speed; holding Jump and Crouch together cancels.
                Vector3 v = dir.normalized * Mathf.Min(1f, dir.magnitude) * speed;
                v.y = vert * speed * 0.6f;
                body.useGravity = false;
                body.velocity = v;
                F_maxAir(p) = p.transform.position.y;        // no instant fall damage on exit
            }
            catch { Land(p, null); }
        }

        static void Land(Player p, string why)
        {
            // Calls after the first do nothing, so every exit path can call it.
            if (!Flying) return;
            Flying = false;
            Rigidbody body = F_body(p);
            if (body != null) body.useGravity = true;
            F_maxAir(p) = p.transform.position.y;            // touchdown is a clean free fall, no damage
            if (why != null) p.Message(MessageHud.MessageType.TopLeft, why, 0, null);
        }

        // Gliding Wind: holding Jump in free fall caps the descent at a gentle rate.
        public static bool Gliding { get; private set; }

        [HarmonyPatch(typeof(Player), "FixedUpdate")]
        [HarmonyPostfix]
        static void Glide(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            Player p = __instance;
            // Cleared each step before any check, so Gliding is true only on steps where the cap
            // was applied.
            Gliding = false;
            try
            {
                if (!Perks.Has("glide") || p.IsDead() || p.IsOnGround() || p.InWater() || RaldavexWheel.IsOpen) return;
                if (!ZInput.GetButton("Jump") || Menu.IsVisible() || InventoryGui.IsVisible() ||
                    global::Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus())) return;
                Rigidbody body = F_body(p);
                if (body == null) return;
                float cap = Perks.GlideFallSpeed(Perks.Rank("glide"));
                Vector3 v = body.velocity;
                // cap is a positive speed; e.g. cap 3 turns a -10 fall into -3, leaves -2 alone,
                // and never touches rising.
                if (v.y >= -cap) return;                     // only acts when falling faster than the cap
                v.y = -cap;
                body.velocity = v;
                // Raising the fall reference every step means landing from a glide deals no fall
                // damage for the height already descended.
                F_maxAir(p) = p.transform.position.y;
                Gliding = true;
            }
            catch { }
        }

        // ---- Second Life (prevent the next killing blow) -------------------------------
        // Against a player killer only when the rules allow it; a player kill that goes through is reported.
        [HarmonyPatch(typeof(Player), "OnDeath")]
        [HarmonyPrefix]
        static bool PlayerDeath(Player __instance)
        {
            // Other characters' deaths run the stock OnDeath.
            if (__instance != Player.m_localPlayer) return true;
            try
            {
                HitData hit = F_lastHit(__instance);
                Player pk = hit != null ? hit.GetAttacker() as Player : null;
                ProgressionRules rules = ProgressionRules.Current;
                // A ready time of zero or less means available; deaths with no player attacker are
                // always eligible.
                if (Perks.Has("second") && Perks.SecondLifeReadyIn() <= 0f &&
                    (pk == null || rules.SecondLifeInPvP))
                {
                    __instance.SetHealth(__instance.GetMaxHealth());
                    Progression.UseSecondLife(__instance);
                    __instance.Message(MessageHud.MessageType.Center, "Second Life saved you!", 0, null);
                    Plugin.Log.LogInfo("Perks: Second Life used.");
                    return false;                          // skip OnDeath entirely
                }
                // Reported only when Second Life did not fire; a self-kill is not reported.
                if (pk != null && pk != __instance)
                    ProgressionNet.ReportPlayerKill(pk, __instance);   // PvP progression & arena scoring
            }
            catch (Exception e) { Plugin.Log.LogWarning("Perks: death: " + e.Message); }
            // Exceptions fall through to the normal death.
            return true;
        }

        // ---- Trophies ------------------------------------------------------------------
        // While the drop list is rolled, trophy chances are scaled by the killer's rank; the finalizer puts
        // the original chances back.
        [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
        [HarmonyPrefix]
        static void TrophyPre(CharacterDrop __instance, out List<KeyValuePair<CharacterDrop.Drop, float>> __state)
        {
            __state = null;
            try
            {
                Character victim = __instance.GetComponent<Character>();
                // Scaling follows the killer's trophy rank, not the local player's, for every drop
                // roll this client runs.
                int r = victim != null ? ProgressionNet.KillersRank(victim, "trophy") : 0;
                if (r <= 0) return;
                foreach (CharacterDrop.Drop d in __instance.m_drops)
                {
                    ItemDrop item = d != null && d.m_prefab != null ? d.m_prefab.GetComponent<ItemDrop>() : null;
                    if (item == null || item.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy) continue;
                    // Created only once a trophy is changed; null tells the finalizer there is
                    // nothing to restore.
                    if (__state == null) __state = new List<KeyValuePair<CharacterDrop.Drop, float>>();
                    __state.Add(new KeyValuePair<CharacterDrop.Drop, float>(d, d.m_chance));
                    // E.g. 0.1 at ×2 becomes 0.2, while 0.6 at ×2 clamps to 1.
                    d.m_chance = Mathf.Min(1f, d.m_chance * Perks.TrophyMultiplier(r));
                }
            }
            catch { }
        }

        [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
        [HarmonyFinalizer]
        static Exception TrophyPost(List<KeyValuePair<CharacterDrop.Drop, float>> __state, Exception __exception)
        {
            // Runs even if GenerateDropList throws, so scaled chances never carry into the next
            // roll.
            if (__state != null)
                foreach (var kv in __state) kv.Key.m_chance = kv.Value;
            return __exception;
        }

        /// <summary>
        /// Private fields reached through ref delegates, so assignments like F_maxAir(p) = y write
        /// into the character directly.
        /// </summary>
        static readonly AccessTools.FieldRef<Character, Vector3> F_moveDir = AccessTools.FieldRefAccess<Character, Vector3>("m_moveDir");
        static readonly AccessTools.FieldRef<Character, Rigidbody> F_body = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
        static readonly AccessTools.FieldRef<Character, float> F_maxAir = AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
        static readonly AccessTools.FieldRef<Character, HitData> F_lastHit = AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");
    }

    // ── Shadowstep afterimages ──────────────────────────────────
    // Posed mesh copy left along a blink; fades out on its own material instance.
    public class BlinkAfterimage : MonoBehaviour
    {
        MeshRenderer _mr; Color _c; float _life, _age; Mesh _owned;
        /// <summary>
        /// Reading mr.material gives each copy its own material instance, so tinting never touches
        /// the shared ghost material.
        /// </summary>
        public void Set(MeshRenderer mr, Color c, float life, Mesh owned) { _mr = mr; _c = c; _life = life; _owned = owned; mr.material.color = c; }
        void Update()
        {
            _age += Time.deltaTime;
            if (_mr != null) { Color c = _c; c.a *= Mathf.Clamp01(1f - _age / _life); _mr.material.color = c; }
            // Frees the per-copy instance made by reading .material, then the copy itself.
            if (_age >= _life) { if (_mr != null) Destroy(_mr.material); Destroy(gameObject); }
        }
        void OnDestroy() { if (_owned != null) Destroy(_owned, 0.6f); } // baked mesh outlives the copies' fade
    }
}
