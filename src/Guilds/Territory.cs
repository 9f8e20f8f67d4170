/*
 * Handles client-side guild territories, which are squares centred on a guild banner's position
 * and found through GuildClient.TerritoryAt. ClientUpdate checks every half second which territory
 * the local player stands in, shows entry and exit messages, reports non-member entry to the
 * server, and refreshes TerritoryVisuals on every call. Barrier pushes a player who may not enter
 * to just outside the nearest edge, and PlacementError rejects a banner whose square would come
 * too close to another guild's square. CheckLevelling starts at most one Level coroutine per
 * banner ZDO, tracked in _levelling, which clears vegetation, rewrites terrain level deltas
 * through reflected TerrainComp fields and stores the levelled size on the ZDO. TerritoryVisuals
 * keeps border lines and corner posts for each nearby territory, rebuilds them when the banner
 * moves, resizes or changes colour, and destroys them when out of range.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace GalbeBex.Guilds
{
    /// <summary>
    /// Guild territories: entry messages, levelled banner ground, shared
    /// container/crafting access and an entry barrier for non-members.
    /// </summary>
    public static class Territory
    {
        /// <summary>
        /// Reflected access to the character's rigidbody, so Barrier can move the physics body to
        /// the same point as the transform.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Rigidbody> BodyRef =
            AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
        /// <summary>
        /// The player's placement ghost, so PlacementError tests where the banner would stand
        /// rather than where the player is.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, GameObject> GhostRef =
            AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");

        /// <summary>
        /// ZDO ids of banners whose Level coroutine is running; CheckLevelling skips these so
        /// repeated calls while the player stays near cannot start overlapping runs, and Level
        /// removes the id when it finishes.
        /// </summary>
        private static readonly HashSet<ZDOID> _levelling = new HashSet<ZDOID>();

        // Terrain-compiler internals (levelling support).
        private static readonly AccessTools.FieldRef<TerrainComp, float[]> F_level =
            AccessTools.FieldRefAccess<TerrainComp, float[]>("m_levelDelta");
        /// <summary>
        /// The smooth and modified arrays use the same per-vertex index as the level deltas, y *
        /// res + x, as computed in Level.
        /// </summary>
        private static readonly AccessTools.FieldRef<TerrainComp, float[]> F_smooth =
            AccessTools.FieldRefAccess<TerrainComp, float[]>("m_smoothDelta");
        private static readonly AccessTools.FieldRef<TerrainComp, bool[]> F_mod =
            AccessTools.FieldRefAccess<TerrainComp, bool[]>("m_modifiedHeight");
        /// <summary>
        /// Level waits for this flag before touching any delta array of a compiler.
        /// </summary>
        private static readonly AccessTools.FieldRef<TerrainComp, bool> F_init =
            AccessTools.FieldRefAccess<TerrainComp, bool>("m_initialized");
        /// <summary>
        /// The compiler's network view, whose ownership Level claims before it writes deltas.
        /// </summary>
        private static readonly AccessTools.FieldRef<TerrainComp, ZNetView> F_nview =
            AccessTools.FieldRefAccess<TerrainComp, ZNetView>("m_nview");
        /// <summary>
        /// Invoked with false after a chunk's deltas change, followed by a Poke of the heightmap.
        /// </summary>
        private static readonly System.Reflection.MethodInfo M_save =
            AccessTools.Method(typeof(TerrainComp), "Save", new[] { typeof(bool) });

        /// <summary>
        /// Id of the territory the local player was last found in, 0 when outside any; ClientUpdate
        /// compares against it to detect entering and leaving.
        /// </summary>
        private static int _currentTerritory;
        /// <summary>
        /// Time.time of the last shown denial, shared by every caller of DenyMessage.
        /// </summary>
        private static float _lastDenyMsg;

        // --- Messages / net ---------------------------------------------------------

        public static void RegisterRpcs(ZRoutedRpc rpc) { }

        /// <summary>Shows a short denial line (rate limited).</summary>
        public static void DenyMessage(string text)
        {
            // Example: a message at 10.0 s is shown, one at 11.2 s is dropped (1.2 < 1.5) and one
            // at 11.6 s is shown; dropped calls do not move the timestamp.
            if (Time.time - _lastDenyMsg < 1.5f) return;
            _lastDenyMsg = Time.time;
            Notify.Show(MsgKind.Error, text);
        }

        /// <summary>Client pre-checks so blocked containers/crafting stations
        /// give immediate feedback instead of a silent refusal.</summary>
        public static bool LocalDenied(Vector3 pos, bool message)
        {
            // Not denied whenever the feature is off or there is no local player, so callers then
            // act as usual.
            if (!GuildConfig.Enabled || !GuildClient.Rules.TerritoryClaim || Player.m_localPlayer == null) return false;
            var s = GuildClient.TerritoryAt(pos, 0f);
            // Denial needs a territory at pos and no access for the local player id; only then is
            // the optional message shown.
            if (s == null || GuildClient.HasTerritoryAccess(s, GuildClient.LocalPid)) return false;
            if (message) DenyMessage("This land belongs to " + s.Name + " [" + s.Tag + "].");
            return true;
        }

        private static float _checkTimer;

        /// <summary>
        /// Expects the frame delta in dt; the territory check runs every 0.5 s, while the visuals
        /// are updated on every call and throttle themselves.
        /// </summary>
        public static void ClientUpdate(Player lp, float dt)
        {
            _checkTimer -= dt;
            if (_checkTimer <= 0f)
            {
                _checkTimer = 0.5f;
                var pos = lp.transform.position;
                var here = GuildClient.TerritoryAt(pos, 0f);
                // 0 stands for standing in no territory.
                var id = here != null ? here.Id : 0;
                if (id != _currentTerritory)
                {
                    // The summary of the territory being left is read before _currentTerritory is
                    // overwritten; coming from outside, the lookup of 0 fails and left stays null.
                    // Walking straight from one territory into another shows only the entry
                    // message.
                    GuildClient.Summaries.TryGetValue(_currentTerritory, out GuildSummary left);
                    _currentTerritory = id;

                    if (here != null)
                    {
                        var member = here.IsMember(GuildClient.LocalPid);
                        var mine = GuildClient.GuildOfPlayer(GuildClient.LocalPid);
                        // Enemy territory is flagged only when the local player has a guild and
                        // that guild is at war with the owner.
                        var enemy = mine != null &&
                            GuildClient.RelationBetween(mine.Id, here.Id) == Relation.War;

                        if (MessageHud.instance != null)
                            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                                ("<color=#" + here.ColorHex + ">" + Util.Esc(here.Name) + " [" + here.Tag + "]</color>")
                                + (enemy ? "\n<color=#FF5544>ENEMY TERRITORY</color>" : ""),
                                0, Util.Icon(here.Emblem));

                        // This sits inside the id-change branch, so a non-member reports an
                        // intrusion once per entry, not on every poll.
                        if (!member)
                            GuildClient.Send(Op.Intruder, p => p.Write(here.Id));
                    }
                    else if (left != null && MessageHud.instance != null)
                        MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft,
                            "Leaving the territory of " + left.Name);
                }
            }

            // Runs on every call, not just when the half-second check fires.
            TerritoryVisuals.Update(lp);
        }

        // --- Entry barrier ----------------------------------------------------------

        public static void Barrier(Player p)
        {
            // Does nothing until the client has guild state and the barrier rule is on.
            if (!GuildConfig.Enabled || !GuildClient.HasState || !GuildClient.Rules.TerritoryBarrier) return;
            if (p.IsDead() || p.IsTeleporting() || p.IsAttachedToShip()) return;

            var pos = p.transform.position;
            var t = GuildClient.TerritoryAt(pos, 0f);
            // Entry uses CanEnterTerritory, a different test from the HasTerritoryAccess check in
            // LocalDenied.
            if (t == null || GuildClient.CanEnterTerritory(t, GuildClient.LocalPid)) return;

            // outer puts the pushed player 0.6 m beyond the square's edge.
            var half = t.TerritorySize * 0.5f;
            var outer = half + 0.6f;

            float dx = pos.x - t.BannerPos.x, dz = pos.z - t.BannerPos.z;
            var push = pos;
            // The axis with the larger offset from the banner is the one closest to an edge.
            // Example: size 40 gives outer 20.6; at dx = 15, dz = -5, 20.6 - 15 = 5.6 < 15.6, so x
            // becomes banner x + 20.6 and z is unchanged.
            if (outer - Mathf.Abs(dx) < outer - Mathf.Abs(dz))
                push.x = t.BannerPos.x + (dx >= 0 ? outer : -outer);
            else
                push.z = t.BannerPos.z + (dz >= 0 ? outer : -outer);

            // Lifts the point to solid ground if the ground is higher, so the player is not placed
            // inside terrain; a higher current y is kept.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(push, out float gh, 1000))
                push.y = Mathf.Max(push.y, gh);

            p.transform.position = push;
            // The rigidbody is moved as well and velocity is zeroed, so existing momentum does not
            // carry the player back in.
            var b = BodyRef(p);
            if (b != null) b.position = push;
            p.SetVelocity(Vector3.zero);

            DenyMessage("You cannot enter the territory of " + t.Name + " [" + t.Tag + "].");
        }

        /// <summary>Placement pre-check: the banner has to fit.</summary>
        public static string PlacementError(Player player, Piece piece)
        {
            // null means no error; pieces other than the guild banner are never checked here.
            if (piece.GetComponent<GuildBanner>() == null) return null;
            var ghost = GhostRef(player);
            // Falls back to the player's own position when there is no ghost.
            var pos = ghost != null ? ghost.transform.position : player.transform.position;

            var g = GuildClient.Mine;
            var me = GuildClient.MySummary;
            if (g == null || me == null) return "Found or join a guild first.";

            var r = GuildClient.Rules;
            if (!GuildClient.Has(Perm.Banner)) return "Your rank cannot place the guild banner.";
            if (g.HasBanner) return "Your guild already has a banner.";

            // Half-size at the guild's current Territory upgrade level, taken from the rules
            // rather than from a summary.
            var sz = r.TerritorySize(g.UpgradeLevel("Territory")) * 0.5f;
            foreach (var s in GuildClient.Summaries.Values)
            {
                if (s.Id == g.Id || !s.HasBanner) continue;
                // Two squares conflict only when both axis gaps are below min. Example: own half
                // 20, other size 30 (half 15), gap 10 gives min 45; offsets of 40 and 30 are
                // rejected, while an x offset of 50 is accepted.
                float min = sz + s.TerritorySize * 0.5f + r.TerritoryGap;
                if (Mathf.Abs(s.BannerPos.x - pos.x) < min && Mathf.Abs(s.BannerPos.z - pos.z) < min)
                    return "Too close to the territory of " + s.Name + " [" + s.Tag + "].";
            }
            return null;
        }

        // --- Levelling --------------------------------------------------------------

        /// <summary>Called by the banner when near it: flattens the territory
        /// once (owner or any member works). The value is persisted on the banner
        /// ZDO; progress is saved in chunks so a crash mid-way still sticks.</summary>
        public static void CheckLevelling(GuildBanner banner, ZNetView nview, GuildSummary owner)
        {
            if (!GuildClient.Rules.TerritoryLevelling || Player.m_localPlayer == null) return;
            if (!owner.IsMember(GuildClient.LocalPid)) return;
            // Only runs near the banner. Example: size 40 allows up to 40 * 0.75 + 10 = 40 m.
            if (Vector3.Distance(Player.m_localPlayer.transform.position, banner.transform.position) > owner.TerritorySize * 0.75f + 10f) return;

            var zdo = nview.GetZDO();
            // The stored value is the size that was levelled, so a territory that later grows is
            // levelled again, while an unchanged one is skipped.
            if (zdo.GetFloat(Keys.Levelled, 0f) >= owner.TerritorySize - 0.01f) return;
            if (_levelling.Contains(zdo.m_uid)) return;

            // Ownership lets this client write the Levelled value to the banner ZDO at the end.
            if (!nview.IsOwner()) nview.ClaimOwnership();
            _levelling.Add(zdo.m_uid);
            GuildRuntime.Instance.StartCoroutine(Level(banner.transform.position, owner.TerritorySize, zdo));
        }

        /// <summary>
        /// Sets the level deltas of the terrain compilers under the territory
        /// square so the ground reaches the banner height, blending back to the
        /// original ground at the edge.
        /// </summary>
        private static System.Collections.IEnumerator Level(Vector3 center, float size, ZDO zdo)
        {
            // target is the banner height; half adds a 1 m margin to the square and outer adds a 6
            // m blending ring.
            Notify.Show(MsgKind.Info, "Levelling the guild territory…");
            var target = center.y;
            var half = size * 0.5f + 1f;
            var outer = half + 6f;

            // Clear vegetation first.
            RemoveVegetation(center, outer, target);
            // Yields one frame between clearing vegetation and collecting nearby pieces.
            yield return null;

            var blocked = new List<Bounds>();
            var nearby = new List<Piece>();
            // A radius of 1.5 * outer covers the square's corners, which lie about 1.414 * outer
            // from the centre.
            Piece.GetAllPiecesInRadius(center, outer * 1.5f, nearby);
            foreach (var p in nearby)
            {
                // The banner itself is excluded, so the ground under it is still levelled.
                if (p == null || p.GetComponent<GuildBanner>() != null) continue;
                foreach (var c in p.GetComponentsInChildren<Collider>())
                {
                    if (c.isTrigger) continue;
                    var b = c.bounds;
                    // Bounds.Expand grows the total size, so each footprint gains 0.5 m on every
                    // side in x and z.
                    b.Expand(new Vector3(1f, 0f, 1f)); // buildings keep their surroundings
                    blocked.Add(b);
                }
            }

            var heightmaps = new List<Heightmap>();
            // 1.42 is just above the square root of 2, so heightmaps under the corners of the
            // outer square are included.
            Heightmap.FindHeightmap(center, outer * 1.42f, heightmaps);
            var done = 0;

            foreach (var hm in heightmaps)
            {
                if (hm == null) continue;
                TerrainComp tc = null;
                // A chunk whose compiler cannot be created is logged and skipped.
                try { tc = hm.GetAndCreateTerrainCompiler(); }
                catch (System.Exception err) { Plugin.Log.LogWarning("Levelling: " + err.Message); }
                if (tc == null) continue;

                var wait = 0f;
                // Polls every 0.1 s for up to 5 s, about 50 checks; a compiler still not
                // initialised after that is skipped.
                while (tc != null && !F_init(tc) && wait < 5f)
                {
                    wait += 0.1f;
                    yield return new WaitForSeconds(0.1f);
                }
                if (tc == null || !F_init(tc)) continue;

                var nv = F_nview(tc);
                // The compiler's network view is claimed so this client can save its changed
                // deltas.
                if (nv != null && nv.IsValid() && !nv.IsOwner()) nv.ClaimOwnership();

                var level = F_level(tc);
                var smooth = F_smooth(tc);
                var mod = F_mod(tc);
                // A heightmap has width + 1 vertices per side. Example: width 64 gives 65
                // vertices, half2 = 32, and vertex 0 lies 32 * scale before the chunk centre.
                var res = hm.m_width + 1;
                var sc = hm.m_scale;
                var half2 = hm.m_width / 2;
                var c = hm.transform.position;
                var changed = false;

                for (var y = 0; y < res; y++)
                for (var x = 0; x < res; x++)
                {
                    var wx = c.x + (x - half2) * sc;
                    var wz = c.z + (y - half2) * sc;
                    float dx = Mathf.Abs(wx - center.x), dz = Mathf.Abs(wz - center.z);
                    // Chebyshev distance, so the flattened area and its blend ring are squares.
                    float d = Mathf.Max(dx, dz);
                    if (d > outer) continue;

                    // Leave anything with a building etc. around it alone.
                    var skip = false;
                    // Vertices under any expanded piece footprint are left alone.
                    foreach (var b in blocked)
                        if (wx >= b.min.x && wx <= b.max.x && wz >= b.min.z && wz <= b.max.z)
                        {
                            skip = true;
                            break;
                        }
                    if (skip) continue;

                    var idx = y * res + x;
                    // Subtracting the current deltas recovers the natural ground, so a rerun sets
                    // fresh deltas instead of stacking on old ones.
                    var baseH = hm.GetHeight(x, y) - level[idx] - smooth[idx];
                    float blend;
                    if (d <= half) blend = 0f;
                    else
                    {
                        blend = Mathf.Clamp01((d - half) / 6f);
                        // No blend inside half, then a smoothstep over the 6 m ring. Example: d =
                        // half + 3 gives t = 0.5 and blend 0.5, so goal is halfway between banner
                        // height and natural ground.
                        blend = blend * blend * (3f - 2f * blend);
                    }
                    float goal = Mathf.Lerp(target, baseH, blend);
                    // Deltas are capped at 8 m either way, so ground further than that from the
                    // banner height is flattened only partly.
                    level[idx] = Mathf.Clamp(goal - baseH, -8f, 8f);
                    // The smoothing delta is cleared so only the level delta shapes these
                    // vertices.
                    smooth[idx] = 0f;
                    mod[idx] = true;
                    changed = true;
                }

                if (changed)
                {
                    try
                    {
                        // Saves and pokes only chunks where at least one vertex changed; only a
                        // successful save counts towards done.
                        M_save.Invoke(tc, new object[] { false });
                        hm.Poke(true);
                        done++;
                    }
                    catch (System.Exception err) { Plugin.Log.LogWarning("Levelling save failed: " + err); }
                }

                // One chunk per frame spreads the work out.
                yield return null;
                tc = null;
            }

            try
            {
                // Grass over the area is reset after levelling; any failure here is ignored.
                if (ClutterSystem.instance != null) ClutterSystem.instance.ResetGrass(center, outer * 1.42f);
            }
            catch { }

            Plugin.Log.LogInfo("Territory levelled (" + done + " terrain chunk(s)).");
            // The levelled size is stored even if some chunks were skipped, and the banner id is
            // released for later calls.
            if (zdo != null && zdo.IsValid()) zdo.Set(Keys.Levelled, size);
            if (zdo != null) _levelling.Remove(zdo.m_uid);
            Notify.Show(MsgKind.Info, "The guild territory has been levelled.");
        }

        /// <summary>Removes trees/rocks/pickables standing on the new ground.</summary>
        private static void RemoveVegetation(Vector3 center, float half, float target)
        {
            // A box of the given half-extent in x and z, reaching 60 m above and below the centre.
            var cols = Physics.OverlapBox(center, new Vector3(half, 60f, half), Quaternion.identity);
            var done = new HashSet<ZNetView>();
            foreach (var c in cols)
            {
                var nv = c.GetComponentInParent<ZNetView>();
                // done stops an object with several colliders from being handled twice.
                if (nv == null || !nv.IsValid() || done.Contains(nv)) continue;
                var go = nv.gameObject;
                // Building pieces, characters and dropped items are never removed.
                if (go.GetComponent<Piece>() != null || go.GetComponent<Character>() != null || go.GetComponent<ItemDrop>() != null) continue;
                if (go.GetComponent<TreeBase>() == null && go.GetComponent<TreeLog>() == null &&
                    go.GetComponent<Destructible>() == null && go.GetComponent<MineRock>() == null &&
                    go.GetComponent<MineRock5>() == null && go.GetComponent<Pickable>() == null)
                    continue;

                var p = go.transform.position;
                // Objects whose ground is already within 0.3 m of the target height are kept.
                if (Mathf.Abs(ZoneSystem.instance.GetGroundHeight(p) - target) < 0.3f) continue;

                done.Add(nv);
                // Ownership is claimed before destroying the object through the network scene.
                nv.ClaimOwnership();
                ZNetScene.instance.Destroy(go);
            }
        }
    }

    /// <summary>
    /// Faint ground lines marking nearby guild territories.
    /// </summary>
    internal static class TerritoryVisuals
    {
        /// <summary>
        /// One set of visuals per territory, keyed by the summary id.
        /// </summary>
        private static readonly Dictionary<int, Vis> _vis = new Dictionary<int, Vis>();
        private static Material _mat;
        private static float _timer;

        /// <summary>
        /// One lazily created material shared by all lines and copied for the posts' spheres,
        /// picked from the first shader found.
        /// </summary>
        private static Material Mat
        {
            get
            {
                if (_mat == null)
                    _mat = new Material(
                        Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Standard"));
                return _mat;
            }
        }

        public static void Update(Player lp)
        {
            _timer -= Time.deltaTime;
            if (_timer > 0f) return;
            // Refreshes at most every 0.25 s.
            _timer = 0.25f;

            var pos = lp.transform.position;
            var inPlace = lp.InPlaceMode();
            var hover = lp.GetHoverObject();
            var hoverBanner = hover != null && hover.GetComponentInParent<GuildBanner>() != null;
            var keep = new HashSet<int>();

            foreach (var s in GuildClient.Summaries.Values)
            {
                if (!s.HasBanner) continue;
                var half = s.TerritorySize * 0.5f;
                // Chebyshev distance to the edge: negative inside the square, positive outside.
                // Example: half 20 with the player 30 m east gives 10, which counts as near (below
                // 12).
                float inside = Mathf.Max(Mathf.Abs(pos.x - s.BannerPos.x), Mathf.Abs(pos.z - s.BannerPos.z)) - half;
                // Territories more than 150 m beyond their edge are not kept, so their visuals are
                // destroyed below.
                if (inside > 150f) continue;

                var restricted = !GuildClient.CanEnterTerritory(s, GuildClient.LocalPid);
                var near = Mathf.Abs(inside) < 12f;
                // The ground line shows in build mode, while hovering a banner, or near a
                // restricted territory's edge.
                var show = inPlace || hoverBanner || (restricted && near);
                // The curtains appear only when the barrier rule is on and the player is near a
                // territory they cannot enter.
                var wall = restricted && near && GuildClient.Rules.TerritoryBarrier;

                keep.Add(s.Id);
                if (!_vis.TryGetValue(s.Id, out var v)) _vis[s.Id] = v = Create();
                // A fresh Vis holds default values, so it normally differs and is built on first
                // use.
                if (v.Center != s.BannerPos || v.Size != s.TerritorySize || v.Color != s.Color)
                    Rebuild(v, s);

                v.Ground.enabled = show;
                v.Curtain1.enabled = wall;
                v.Curtain2.enabled = wall;
            }

            // Keys are copied because entries are removed during the loop.
            foreach (var id in new List<int>(_vis.Keys))
                if (!keep.Contains(id))
                {
                    Destroy(_vis[id]);
                    _vis.Remove(id);
                }
        }

        /// <summary>
        /// Border renderers plus the corner objects (pole and sphere) and the values they were
        /// built from.
        /// </summary>
        private class Vis
        {
            public LineRenderer Ground, Curtain1, Curtain2;
            public List<GameObject> Posts = new List<GameObject>();
            public Vector3 Center;
            public float Size;
            public Color Color;
        }

        private static Vis Create()
        {
            var v = new Vis();
            v.Ground = Line("vo_border", 0.15f);
            v.Curtain1 = Line("vo_curtain1", 0.6f);
            v.Curtain2 = Line("vo_curtain2", 0.35f);
            return v;
        }

        private static LineRenderer Line(string name, float width)
        {
            var go = new GameObject(name);
            // Kept across scene loads; these objects are released only through Destroy.
            Object.DontDestroyOnLoad(go);
            var lr = go.AddComponent<LineRenderer>();
            lr.material = Mat;
            // Looping closes the square from the last point back to the first.
            lr.loop = true;
            lr.widthMultiplier = width;
            lr.useWorldSpace = true;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            // Starts hidden; Update turns each renderer on or off.
            lr.enabled = false;
            return lr;
        }

        private static void Rebuild(Vis v, GuildSummary s)
        {
            v.Center = s.BannerPos;
            v.Size = s.TerritorySize;
            v.Color = s.Color;

            var half = s.TerritorySize * 0.5f;
            var corners = new Vector2[]
            {
                new Vector2(-half, -half), new Vector2(half, -half),
                new Vector2(half, half), new Vector2(-half, half)
            };
            // Points about every 2 m along the square's edges.
            var pts = new List<Vector3>();
            for (var i = 0; i < 4; i++)
            {
                var a = corners[i];
                var b = corners[(i + 1) % 4];
                // Example: size 40 gives a 40 m edge and n = 20, so 80 points in all; each edge
                // omits its end corner because the next edge starts there.
                var n = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(a, b) / 2f));
                for (var k = 0; k < n; k++)
                {
                    var at = Vector2.Lerp(a, b, k / (float)n);
                    var p = new Vector3(s.BannerPos.x + at.x, 0f, s.BannerPos.z + at.y);
                    // Each point follows the terrain 0.15 m above ground, or uses the banner
                    // height when there is no zone system.
                    p.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(p) + 0.15f : s.BannerPos.y;
                    pts.Add(p);
                }
            }
            var a2 = pts.ToArray();
            // Same points at three heights: the ground line at 0 m and curtains at 1.2 m and 2.6
            // m, with falling alpha.
            Set(v.Ground, a2, 0f, new Color(s.Color.r, s.Color.g, s.Color.b, 0.95f));
            Set(v.Curtain1, a2, 1.2f, new Color(s.Color.r, s.Color.g, s.Color.b, 0.45f));
            Set(v.Curtain2, a2, 2.6f, new Color(s.Color.r, s.Color.g, s.Color.b, 0.25f));

            // Corner posts with guild colored lanterns-ish tops.
            foreach (var p in v.Posts) if (p != null) Object.Destroy(p);
            // Old posts are destroyed first so a rebuild does not leave duplicates.
            v.Posts.Clear();
            foreach (var cxz in corners)
            {
                var p = new Vector3(s.BannerPos.x + cxz.x, 0f, s.BannerPos.z + cxz.y);
                p.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(p) : s.BannerPos.y;
                // The pole is optional; the coloured sphere is added either way.
                var post = Prefabs.VisualOf("wood_pole2") ?? Prefabs.VisualOf("wood_pole");
                if (post != null)
                {
                    post.transform.position = p;
                    v.Posts.Add(post);
                }
                var top = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                // The collider is removed so the sphere has no physical effect.
                Object.Destroy(top.GetComponent<Collider>());
                top.transform.position = p + Vector3.up * 2.1f;
                top.transform.localScale = Vector3.one * 0.35f;
                // Each sphere gets its own material copy tinted with the guild colour.
                top.GetComponent<Renderer>().material = new Material(Mat) { color = s.Color };
                v.Posts.Add(top);
            }
        }

        private static void Set(LineRenderer lr, Vector3[] pts, float lift, Color c)
        {
            // Copies every point, raised by lift, and uses one colour along the whole line.
            lr.positionCount = pts.Length;
            for (var i = 0; i < pts.Length; i++)
                lr.SetPosition(i, pts[i] + Vector3.up * lift);
            lr.startColor = lr.endColor = c;
        }

        /// <summary>
        /// Destroys the three line objects and every corner object of a territory.
        /// </summary>
        private static void Destroy(Vis v)
        {
            foreach (var lr in new[] { v.Ground, v.Curtain1, v.Curtain2 })
                if (lr != null) Object.Destroy(lr.gameObject);
            foreach (var p in v.Posts)
                if (p != null) Object.Destroy(p);
        }
    }
}
