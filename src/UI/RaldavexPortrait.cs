/*
 * Renders off-screen portraits of a player, a player's face, or a slowly turning copy of a prefab,
 * and draws them into IMGUI rectangles. Each view is a two-step handshake: Draw, DrawHead or
 * DrawModel record a request and draw whatever texture that view already holds, and Render later
 * shoots the requested subjects into their textures. Shooting only sees layer 31, so Shoot moves a
 * subject's renderers onto it and puts them back afterwards, while the prefab copy stays on it.
 * The camera, both lights, the prefab copy and the set of prefabs with nothing to draw are all
 * shared static state.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GalbeBex.UI
{
    /// <summary>
    /// A shaded, anti-aliased picture taken by a hidden camera. Living models are
    /// players as {@code Transform}s; showcased ones are prefabs as a memoized,
    /// hidden instance. A view that is not asked for again within two frames is dropped.
    /// </summary>
    public static class RaldavexPortrait
    {
        /// <summary>
        /// One slot per kind of picture, each with its own texture, so all three can be shown in
        /// the same frame.
        /// </summary>
        private static readonly View _live = new View(), _model = new View(), _head = new View();
        /// <summary>
        /// Spawn point for the prefab copy, far below the scene.
        /// </summary>
        private static readonly Vector3 Hidden = new Vector3(0f, -4000f, 0f);
        /// <summary>
        /// Prefabs found to have no visible renderer. Entries are never removed, so such a prefab
        /// is refused from then on.
        /// </summary>
        private static readonly HashSet<GameObject> _noModel = new HashSet<GameObject>();
        /// <summary>
        /// Renderers moved onto the portrait layer during one shot, each with its old layer, so
        /// they can be put back afterwards.
        /// </summary>
        private static readonly List<KeyValuePair<GameObject, int>> _moved = new List<KeyValuePair<GameObject, int>>();

        // Our own layer, so the camera sees only what is moved onto it.
        private const int Layer = 31;

        /// <summary>
        /// Created on first use by Setup. It stays disabled and only renders when Shoot calls it.
        /// </summary>
        private static Camera _cam;
        private static Light _key, _fill;

        /// <summary>
        /// The prefab copy and the prefab it came from. A change of prefab replaces the copy.
        /// </summary>
        private static GameObject _inst;
        private static GameObject _instOf;

        /// <summary>The player themselves, real armour and all. True once a picture of them is shown.</summary>
        public static bool Draw(Rect r, Component who)
        {
            return Show(_live, r, who);
        }

        /// <summary>The player's own head, from a camera just in front of their face.</summary>
        public static bool DrawHead(Rect r, Component who)
        {
            return Show(_head, r, who);
        }

        public static bool DrawModel(Rect r, GameObject prefab)
        {
            // A prefab already marked as having nothing to draw fails at once, with no request
            // recorded.
            return prefab != null && !_noModel.Contains(prefab) && Show(_model, r, prefab);
        }

        private static bool Show(View v, Rect r, Object what)
        {
            if (what == null) return false;
            // The drawn image is letterboxed inside this rect, and its size also decides the
            // texture size used at the next render.
            Rect px = Raldavex.P(r);
            v.Want = what;
            v.Px = new Vector2(px.width, px.height);
            v.WantFrame = Time.frameCount;

            // This draws only during Repaint, but it still reports success in other events once
            // the texture holds this subject. A subject asked for the first time gives false until
            // Render has shot it.
            if (v.Rt == null || v.Shown != what || Event.current.type != EventType.Repaint) return v.Rt != null && v.Shown == what;
            float s = v.Rt.width / (float)v.Rt.height;
            // This keeps the texture's aspect. For a 200x400 texture (s = 0.5) in a 300x400 rect,
            // 0.75 > 0.5, so the image is 200 wide and shifted 50 to the right.
            bool wide = px.width / px.height > s;
            Rect a = wide
                ? new Rect(px.x + (px.width - px.height * s) / 2f, px.y, px.height * s, px.height)
                : new Rect(px.x, px.y + (px.height - px.width / s) / 2f, px.width, px.width / s);
            GUI.DrawTexture(a, v.Rt, ScaleMode.StretchToFill, true);
            return true;
        }

        public static void Render()
        {
            // Each view fails on its own. Clearing Want drops the failed request until the next
            // Draw call asks again.
            try { RenderLive(); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Portrait: " + e.Message); _live.Want = null; }

            try { RenderHead(); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Portrait: head: " + e.Message); _head.Want = null; }

            try { RenderModel(); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Portrait: model: " + e.Message); _model.Want = null; DropInstance(); }
        }

        private static bool Wanted(View v)
        {
            // WantFrame starts at -10, so a view never asked for is not wanted. A view counts as
            // wanted for its request frame and the two frames after it.
            return v.Want != null && Time.frameCount - v.WantFrame <= 2;
        }

        private static void RenderLive()
        {
            if (!Wanted(_live)) { _live.Want = null; return; }
            Component who = _live.Want as Component;
            if (who == null) return;

            Transform t = who.transform;
            // Aims at a point 0.98 above the transform's origin.
            Vector3 head = t.position + Vector3.up * 0.98f;
            Setup(26f);

            int w, h;
            Size(_live, out w, out h);
            // At a 26° field of view this is about 1.15 / 0.2309 ≈ 4.98, which frames a
            // half-height of 1.15 around the aim point.
            float dist = 1.15f / Mathf.Tan(26f * Mathf.Deg2Rad / 2f);
            // A very narrow texture backs the camera off further. With w = 64 and h = 400, the
            // factor is 180 / 64 ≈ 2.81, giving about 14.
            if (w < h * 0.45f) dist *= (h * 0.45f) / w;

            // Three-quarters from the front; anything that is not a character is shot
            // from the side the local player stands on.
            Vector3 from = t.forward;
            Player plr = Player.m_localPlayer;
            if (!(who is Character) && plr != null)
            {
                Vector3 to = plr.transform.position - t.position;
                to.y = 0f;
                // This guard stops a local player standing on the subject from giving a zero
                // direction. In that case the subject's own forward is used.
                if (to.sqrMagnitude > 0.01f) from = to.normalized;
            }
            // Turns the view 18° about the vertical axis to give the three-quarter angle. The
            // camera also sits 0.2 above the aim point.
            Vector3 dir = Quaternion.Euler(0f, -18f, 0f) * from;
            Shoot(_live, head + dir * dist + Vector3.up * 0.2f, head, who.gameObject);
            _live.Shown = _live.Want;
        }

        private static void RenderHead()
        {
            if (!Wanted(_head)) { _head.Want = null; return; }
            Component who = _head.Want as Component;
            if (who == null) return;

            Transform t = who.transform;
            // Just in front of, and a touch above, the face.
            Vector3 head = t.position + Vector3.up * 1.60f;
            Setup(26f);
            // About 0.36 / 0.2309 ≈ 1.56 from the face point.
            float dist = 0.36f / Mathf.Tan(26f * Mathf.Deg2Rad / 2f);
            Vector3 dir = Quaternion.Euler(0f, -14f, 0f) * t.forward;
            Shoot(_head, head + dir * dist + Vector3.up * 0.04f, head, who.gameObject);
            _head.Shown = _head.Want;
        }

        private static void RenderModel()
        {
            if (!Wanted(_model)) { _model.Want = null; DropInstance(); return; }
            GameObject prefab = _model.Want as GameObject;
            if (prefab == null) return;

            // Only a different prefab rebuilds the copy. MakeInstance may throw, and Render then
            // drops the half-made copy.
            if (_instOf != prefab) { DropInstance(); MakeInstance(prefab); }
            if (_inst == null) return;

            // Nothing visible to draw: remember the prefab and stop asking for it.
            bool any = false;
            // This checks the copy after MakeInstance has already disabled its behaviours and its
            // particle, line and trail renderers.
            foreach (Renderer r in _inst.GetComponentsInChildren<Renderer>(false))
                if (r.enabled && !(r is ParticleSystemRenderer)) { any = true; break; }
            if (!any)
            {
                _noModel.Add(prefab);
                DropInstance();
                _model.Want = null;
                return;
            }

            // Slow enough to read; 360° in twenty seconds.
            _inst.transform.rotation = Quaternion.Euler(0f, 30f + Time.unscaledTime * 18f, 0f);

            Bounds b = Bounds(_inst);
            Setup(30f);
            // This fits a sphere of radius extents.magnitude in the 15° half-angle of the 30°
            // view, with 8% spare. A radius of 1 gives 1 / 0.2588 × 1.08 ≈ 4.17. The 0.05 floor
            // keeps empty bounds from putting the camera on the centre.
            float dist = Mathf.Max(0.05f, b.extents.magnitude) / Mathf.Sin(15f * Mathf.Deg2Rad) * 1.08f;
            // From above and in front, which is how anything is seen.
            Vector3 dir = new Vector3(0f, 0.42f, -1f).normalized;
            Shoot(_model, b.center + dir * dist, b.center, null);
            _model.Shown = prefab;
        }

        /// <summary>A memoized, hidden instance on layer {@link #Layer}, spawned with network
        /// init and terrain ops disabled, with physics, colliders and behaviours switched off,
        /// so it renders and does nothing else.</summary>
        private static void MakeInstance(GameObject prefab)
        {
            // This is set before Instantiate, so a throwing prefab is not retried every frame. It
            // is retried only after DropInstance clears it.
            _instOf = prefab;
            // Saves the game's static spawn switches. The finally block restores them even if
            // Instantiate throws.
            bool forceInit = ZNetView.m_forceDisableInit, forceTerrain = TerrainOp.m_forceDisableTerrainOps;
            ZNetView.m_forceDisableInit = true;
            TerrainOp.m_forceDisableTerrainOps = true;
            try { _inst = Object.Instantiate(prefab, Hidden, Quaternion.identity); }
            finally { ZNetView.m_forceDisableInit = forceInit; TerrainOp.m_forceDisableTerrainOps = forceTerrain; }
            _inst.name = "VO_Showcase";
            Object.DontDestroyOnLoad(_inst);

            // Only transforms, meshes, renderers and LOD groups keep working. Rigidbodies turn
            // kinematic, colliders turn off, particles stop and clear, and every other Behaviour,
            // including animators and lights, is disabled.
            foreach (Component c in _inst.GetComponentsInChildren<Component>(true))
            {
                if (c == null || c is Transform || c is MeshFilter || c is Renderer || c is LODGroup) continue;
                if (c is Rigidbody rb) { rb.isKinematic = true; rb.detectCollisions = false; continue; }
                if (c is Collider col) { col.enabled = false; continue; }
                if (c is ParticleSystem ps) { ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); continue; }
                if (c is Behaviour beh) beh.enabled = false;
            }
            foreach (Renderer r in _inst.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer) { r.enabled = false; continue; }
                // Only objects that carry a renderer move to the portrait layer, which is all the
                // camera needs.
                r.gameObject.layer = Layer;
            }
            _inst.transform.position = Hidden;
        }

        private static void DropInstance()
        {
            // Destroy takes effect at the end of the frame, and nulling both fields forces a fresh
            // copy on the next request.
            if (_inst != null) Object.Destroy(_inst);
            _inst = null;
            _instOf = null;
        }

        private static Bounds Bounds(GameObject go)
        {
            bool any = false;
            // Falls back to a zero-size box at the object's position when no enabled non-particle
            // renderer exists.
            Bounds b = new Bounds(go.transform.position, Vector3.zero);
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(false))
            {
                if (r == null || !r.enabled || r is ParticleSystemRenderer) continue;
                // The first renderer replaces the start box instead of being added to it, so the
                // object's pivot does not stretch the bounds.
                if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
            }
            return b;
        }

        private static void Setup(float fov)
        {
            if (_cam == null)
            {
                GameObject go = new GameObject("VO_Portrait");
                go.hideFlags = HideFlags.HideAndDontSave;
                Object.DontDestroyOnLoad(go);
                _cam = go.AddComponent<Camera>();
                _cam.enabled = false;
                _cam.clearFlags = CameraClearFlags.SolidColor;
                // A transparent background, so the GUI behind shows around the subject.
                _cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
                _cam.nearClipPlane = 0.05f;
                _cam.farClipPlane = 60f;
                _cam.allowHDR = false;
                _cam.allowMSAA = true;
                // Sees only the portrait layer, so the world around a live player is left out of
                // the picture.
                _cam.cullingMask = 1 << Layer;

                _key = MakeLight("VO_PortraitKey", LightType.Directional, 1.05f, new Color(1f, 0.95f, 0.88f));
                _fill = MakeLight("VO_PortraitFill", LightType.Point, 0.55f, new Color(0.75f, 0.78f, 1f));
            }
            _cam.fieldOfView = fov;
        }

        private static Light MakeLight(string name, LightType type, float intensity, Color color)
        {
            GameObject go = new GameObject(name);
            go.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(go);
            Light l = go.AddComponent<Light>();
            l.type = type;
            l.intensity = intensity;
            l.color = color;
            l.shadows = LightShadows.None;
            // These lights reach only the portrait layer and stay off except during a shot, so
            // they never light the game scene.
            l.cullingMask = 1 << Layer;
            l.range = 12f;
            l.enabled = false;
            return l;
        }

        private static void Size(View v, out int w, out int h)
        {
            // Texture sides are clamped to between 64 and 1024 pixels. A texture is only rebuilt
            // when the clamped size changes.
            w = Mathf.Clamp(Mathf.RoundToInt(v.Px.x), 64, 1024);
            h = Mathf.Clamp(Mathf.RoundToInt(v.Px.y), 64, 1024);
            if (v.Rt == null || v.Rt.width != w || v.Rt.height != h)
            {
                if (v.Rt != null) { v.Rt.Release(); Object.Destroy(v.Rt); }
                v.Rt = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32) { antiAliasing = 4 };
                v.Rt.hideFlags = HideFlags.HideAndDontSave;
            }
        }

        private static void Shoot(View v, Vector3 from, Vector3 at, GameObject isolate)
        {
            int w, h;
            Size(v, out w, out h);
            _cam.transform.position = from;
            _cam.transform.LookAt(at);
            _cam.aspect = w / (float)h;
            _cam.targetTexture = v.Rt;

            // The key light shines toward the target from a point 2 to the camera's left and 3
            // above it.
            _key.transform.rotation = Quaternion.LookRotation(at - (from - _cam.transform.right * 2f + Vector3.up * 3f));
            _fill.transform.position = from + _cam.transform.right * 1.5f - Vector3.up * 0.5f;
            // The fill light's range scales with the shot's distance, so it still reaches far
            // subjects such as a backed-off live shot.
            _fill.range = Vector3.Distance(from, at) * 3f;

            _moved.Clear();
            if (isolate != null)
                foreach (Renderer r in isolate.GetComponentsInChildren<Renderer>(false))
                {
                    if (r == null || !r.enabled || r is ParticleSystemRenderer) continue;
                    // Renderers already on the layer are skipped, so the restore loop never
                    // changes them.
                    if (r.gameObject.layer == Layer) continue;
                    _moved.Add(new KeyValuePair<GameObject, int>(r.gameObject, r.gameObject.layer));
                    r.gameObject.layer = Layer;
                }

            // Render with a target texture can change the active render texture, so it is saved
            // here and restored in the finally block.
            var prev = RenderTexture.active;
            _key.enabled = true;
            _fill.enabled = true;
            try { _cam.Render(); }
            finally
            {
                _key.enabled = false;
                _fill.enabled = false;
                // Old layers are put back even if Render throws. The null check covers objects
                // destroyed in the meantime.
                foreach (var kv in _moved)
                    if (kv.Key != null) kv.Key.layer = kv.Value;
                RenderTexture.active = prev;
            }
        }

        /// <summary>
        /// Per-view handshake state: the GUI side writes Want, Px and WantFrame, the render side
        /// writes Rt and Shown, and Show only draws when Shown matches Want.
        /// </summary>
        private class View
        {
            public RenderTexture Rt;
            public Object Want;
            public Object Shown;
            public Vector2 Px;
            public int WantFrame = -10;
        }
    }
}
