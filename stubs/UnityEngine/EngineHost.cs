// Stand-in for the Unity player loop: the frame driver the host program calls (time, life cycle, input, IMGUI passes).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public partial class DrawRecord
    {
        public string Kind;
        public string Text;
        public Rect Rect;
        public Color Color;
        /// <summary>The texture drawn (Kind "texture" or "background"), else null.</summary>
        public Texture Texture;
        public override string ToString() => Kind + " \"" + Text + "\" " + Rect;
    }

    public static partial class EngineHost
    {
        internal static readonly object s_lock = new object();
        static readonly List<GameObject> s_gameObjects = new List<GameObject>();
        static readonly List<WeakReference<Object>> s_assets = new List<WeakReference<Object>>();
        static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        static readonly List<(Object obj, float at)> s_pendingDestroy = new List<(Object, float)>();
        static float s_fixedAccumulator;
        static readonly System.Diagnostics.Stopwatch s_clock = System.Diagnostics.Stopwatch.StartNew();

        /// <summary>Where Debug.Log* lines go. Default: Console.Out.</summary>
        public static Action<string> Log = s => Console.Out.WriteLine(s);

        // ---------- registries ----------
        internal static void RegisterGameObject(GameObject go) { lock (s_lock) s_gameObjects.Add(go); }
        internal static void UnregisterGameObject(GameObject go) { lock (s_lock) s_gameObjects.Remove(go); }
        internal static GameObject[] AllGameObjects() { lock (s_lock) return s_gameObjects.ToArray(); }
        internal static void RegisterAsset(Object o)
        {
            lock (s_lock)
            {
                if (s_assets.Count > 4096 && s_assets.Count % 1024 == 0) s_assets.RemoveAll(w => !w.TryGetTarget(out var t) || t.m_destroyed);
                s_assets.Add(new WeakReference<Object>(o));
            }
        }
        internal static List<Object> AllAssets()
        {
            var l = new List<Object>();
            lock (s_lock)
                foreach (var w in s_assets) if (w.TryGetTarget(out var o) && !o.m_destroyed) l.Add(o);
            return l;
        }
        internal static void RegisterBehaviour(MonoBehaviour b) { lock (s_lock) s_behaviours.Add(b); }

        internal static void QueueDestroy(Object obj, float delay)
        {
            lock (s_lock) s_pendingDestroy.Add((obj, Time.time + Math.Max(0f, delay)));
        }
        internal static void DestroyNow(Object obj)
        {
            if (obj.m_destroyed) return;
            if (obj is Transform t) { t.gameObject?.OnEngineDestroy(); return; }
            obj.OnEngineDestroy();
        }

        // ---------- script methods ----------
        internal sealed class ScriptMethods
        {
            public MethodInfo Awake, OnEnable, OnDisable, Start, Update, FixedUpdate, LateUpdate, OnGUI, OnDestroy, OnApplicationQuit, OnApplicationFocus, OnRenderImage;
            static readonly Dictionary<Type, ScriptMethods> s_cache = new Dictionary<Type, ScriptMethods>();
            public static ScriptMethods For(Type t)
            {
                lock (s_cache)
                {
                    if (s_cache.TryGetValue(t, out var m)) return m;
                    m = new ScriptMethods
                    {
                        Awake = Find(t, "Awake", 0), OnEnable = Find(t, "OnEnable", 0), OnDisable = Find(t, "OnDisable", 0),
                        Start = Find(t, "Start", 0), Update = Find(t, "Update", 0), FixedUpdate = Find(t, "FixedUpdate", 0),
                        LateUpdate = Find(t, "LateUpdate", 0), OnGUI = Find(t, "OnGUI", 0), OnDestroy = Find(t, "OnDestroy", 0),
                        OnApplicationQuit = Find(t, "OnApplicationQuit", 0), OnApplicationFocus = Find(t, "OnApplicationFocus", 1),
                        OnRenderImage = Find(t, "OnRenderImage", 2),
                    };
                    s_cache[t] = m;
                    return m;
                }
            }
            public static MethodInfo Find(Type t, string name, int argc)
            {
                for (; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    foreach (MethodInfo mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (mi.Name == name && mi.GetParameters().Length == argc && !mi.IsAbstract && !mi.ContainsGenericParameters) return mi;
                return null;
            }
        }

        internal static object Call(MonoBehaviour b, MethodInfo mi, object[] args = null)
        {
            if (mi == null) return null;
            try { return mi.Invoke(b, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, b); }
            catch (Exception e) { Debug.LogException(e, b); }
            return null;
        }

        static MonoBehaviour[] LiveBehaviours()
        {
            lock (s_lock)
            {
                s_behaviours.RemoveAll(b => b.m_destroyed);
                return s_behaviours.ToArray();
            }
        }
        static bool IsLive(MonoBehaviour b) => !b.m_destroyed && b.m_awoken && b.enabled && b.m_gameObject != null && b.m_gameObject.activeInHierarchy;

        static void RunStart(MonoBehaviour b)
        {
            if (b.m_started) return;
            b.m_started = true;
            object r = Call(b, b.Methods.Start);
            if (r is System.Collections.IEnumerator e && IsLive(b)) b.StartCoroutine(e);
        }

        // ---------- the frame ----------
        /// <summary>One frame: time, Start, FixedUpdate, Update, coroutines, Invoke, LateUpdate, destroys, OnGUI passes, end of frame.</summary>
        public static void Frame(float dt)
        {
            if (dt < 0) dt = 0;
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            float sdt = Math.Min(dt, Time.maximumDeltaTime) * Time.timeScale;
            Time.deltaTime = sdt;
            Time.time += sdt;
            // realtimeSinceStartup only advances by the dt handed to Frame in this stub, so it
            // stands still between frames and follows whatever step the host passes; in Unity it
            // is read from the real clock whatever the frame timing.
            Time.realtimeSinceStartup += dt;
            Input.BeginFrame();

            // Start for behaviours that haven't started yet
            foreach (MonoBehaviour b in LiveBehaviours()) if (!b.m_started && IsLive(b)) RunStart(b);

            // FixedUpdate, as many steps as the scaled time allows
            s_fixedAccumulator += sdt;
            float fdt = Math.Max(0.001f, Time.fixedDeltaTime);
            float saveDelta = Time.deltaTime;
            while (s_fixedAccumulator >= fdt)
            {
                s_fixedAccumulator -= fdt;
                Time.fixedTime += fdt;
                Time.fixedUnscaledTime += fdt;
                Time.inFixedTimeStep = true;
                Time.deltaTime = fdt;
                foreach (MonoBehaviour b in LiveBehaviours())
                    if (b.Methods.FixedUpdate != null && IsLive(b)) { if (!b.m_started) RunStart(b); Call(b, b.Methods.FixedUpdate); }
                Time.inFixedTimeStep = false;
            }
            Time.deltaTime = saveDelta;

            // Update
            foreach (MonoBehaviour b in LiveBehaviours())
            {
                if (!IsLive(b)) continue;
                if (!b.m_started) { RunStart(b); if (!IsLive(b)) continue; }
                if (b.Methods.Update != null) Call(b, b.Methods.Update);
            }

            // Invoke / InvokeRepeating, then coroutines
            RunInvokes();
            StepCoroutines(false);

            // LateUpdate
            foreach (MonoBehaviour b in LiveBehaviours())
                if (b.Methods.LateUpdate != null && IsLive(b) && b.m_started) Call(b, b.Methods.LateUpdate);

            ProcessDestroys();
            RenderCameras();

            // IMGUI: Layout, one pass per queued event, Repaint
            IMGUI.RunPasses(LiveBehaviours);

            StepCoroutines(true);
            ProcessDestroys();
            Input.EndFrame();
        }

        // No scene is drawn here; image effects on cameras still get their OnRenderImage call with a screen-sized source.
        static RenderTexture s_screen;
        static void RenderCameras()
        {
            var cams = new List<Camera>();
            foreach (GameObject go in AllGameObjects())
            {
                if (!go.activeInHierarchy) continue;
                foreach (Component c in go.m_components) if (c is Camera cam && Object.IsAlive(cam) && cam.enabled && cam.targetTexture == null) cams.Add(cam);
            }
            if (cams.Count == 0) return;
            cams.Sort((a, b) => a.depth.CompareTo(b.depth));
            if (s_screen == null || s_screen.width != Screen.width || s_screen.height != Screen.height)
                s_screen = new RenderTexture(Screen.width, Screen.height, 24) { name = "Screen", hideFlags = HideFlags.HideAndDontSave };
            foreach (Camera cam in cams)
                foreach (Component c in cam.gameObject.m_components.ToArray())
                    if (c is MonoBehaviour b && b.Methods.OnRenderImage != null && IsLive(b) && b.m_started)
                        Call(b, b.Methods.OnRenderImage, new object[] { s_screen, null });
        }

        static GameObject s_prefabRoot;
        /// <summary>An inactive, DontDestroyOnLoad GameObject: objects parented under it act as prefab assets
        /// (no life cycle, not found by Find/FindObjectsOfType, found by Resources.FindObjectsOfTypeAll); Instantiate gives active copies.</summary>
        public static Transform PrefabRoot
        {
            get
            {
                if (!Object.IsAlive(s_prefabRoot))
                {
                    s_prefabRoot = new GameObject("[Prefabs]");
                    s_prefabRoot.SetActive(false);
                    Object.DontDestroyOnLoad(s_prefabRoot);
                }
                return s_prefabRoot.transform;
            }
        }

        static void StepCoroutines(bool endOfFrame)
        {
            foreach (MonoBehaviour b in LiveBehaviours())
            {
                if (b.m_coroutines.Count == 0) continue;
                foreach (Coroutine c in b.m_coroutines.ToArray())
                    if (c.IsReady(endOfFrame)) c.Step();
            }
        }

        static void ProcessDestroys()
        {
            List<(Object obj, float at)> due;
            lock (s_lock)
            {
                due = s_pendingDestroy.FindAll(p => p.at <= Time.time);
                s_pendingDestroy.RemoveAll(p => p.at <= Time.time);
            }
            foreach (var p in due) DestroyNow(p.obj);
        }

        // ---------- Invoke ----------
        sealed class PendingInvoke { public MonoBehaviour Owner; public string Method; public float At; public float Repeat; }
        static readonly List<PendingInvoke> s_invokes = new List<PendingInvoke>();

        internal static void AddInvoke(MonoBehaviour b, string method, float delay, float repeat)
        {
            lock (s_lock) s_invokes.Add(new PendingInvoke { Owner = b, Method = method, At = Time.time + Math.Max(0f, delay), Repeat = repeat });
        }
        internal static void CancelInvoke(MonoBehaviour b, string method)
        {
            lock (s_lock) s_invokes.RemoveAll(i => i.Owner == (object)b && (method == null || i.Method == method));
        }
        internal static bool IsInvoking(MonoBehaviour b, string method)
        {
            lock (s_lock) return s_invokes.Exists(i => i.Owner == (object)b && (method == null || i.Method == method));
        }
        static void RunInvokes()
        {
            PendingInvoke[] list;
            lock (s_lock) list = s_invokes.ToArray();
            foreach (PendingInvoke i in list)
            {
                if (i.Owner.m_destroyed) { lock (s_lock) s_invokes.Remove(i); continue; }
                if (i.At > Time.time || !IsLive(i.Owner)) continue;
                if (i.Repeat > 0) i.At += i.Repeat;
                else lock (s_lock) s_invokes.Remove(i);
                i.Owner.InvokeMessage(i.Method, null);
            }
        }

        /// <summary>Calls OnApplicationQuit on every live behaviour (the host calls it when it stops).</summary>
        public static void Quit()
        {
            foreach (MonoBehaviour b in LiveBehaviours())
                if (b.Methods.OnApplicationQuit != null && !b.m_destroyed) Call(b, b.Methods.OnApplicationQuit);
        }

        /// <summary>Destroys every GameObject not marked DontDestroyOnLoad (a scene change).</summary>
        public static void UnloadScene()
        {
            foreach (GameObject go in AllGameObjects())
                if (!go.m_destroyed && go.transform.parent == null && !go.m_dontDestroyOnLoad) DestroyNow(go);
        }
    }
}
