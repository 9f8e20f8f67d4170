// Stand-in for UnityEngine.MonoBehaviour (script life cycle, coroutines, Invoke) and the yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public partial class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_started, m_onEnableCalled;
        internal readonly List<Coroutine> m_coroutines = new List<Coroutine>();
        internal EngineHost.ScriptMethods m_methods;
        internal EngineHost.ScriptMethods Methods => m_methods ?? (m_methods = EngineHost.ScriptMethods.For(GetType()));

        public bool useGUILayout { get; set; } = true;
        /// <summary>
        /// Only stored in this stub; in Unity, setting it makes the script run in edit mode.
        /// </summary>
        public bool runInEditMode { get; set; }

        internal override void RefreshLiveState(bool goActive)
        {
            if (m_destroyed) return;
            if (goActive && !m_awoken)
            {
                m_awoken = true;
                EngineHost.RegisterBehaviour(this);
                EngineHost.Call(this, Methods.Awake);
                if (m_destroyed) return;
            }
            bool live = goActive && enabled && m_awoken;
            if (live && !m_onEnableCalled)
            {
                m_onEnableCalled = true;
                EngineHost.Call(this, Methods.OnEnable);
            }
            else if (!live && m_onEnableCalled)
            {
                m_onEnableCalled = false;
                EngineHost.Call(this, Methods.OnDisable);
                if (!goActive) StopAllCoroutines();
            }
        }

        internal override void OnEngineDestroy()
        {
            if (m_destroyed) return;
            if (m_onEnableCalled) { m_onEnableCalled = false; EngineHost.Call(this, Methods.OnDisable); }
            StopAllCoroutines();
            CancelInvoke();
            if (m_awoken) EngineHost.Call(this, Methods.OnDestroy);
            base.OnEngineDestroy();
        }

        internal override Component CloneForInstantiate()
        {
            var c = (MonoBehaviour)base.CloneForInstantiate();
            c.m_awoken = c.m_started = c.m_onEnableCalled = false;
            typeof(MonoBehaviour).GetField("m_coroutines", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(c, new List<Coroutine>());
            return c;
        }

        internal void InvokeMessage(string methodName, object value)
        {
            MethodInfo mi = EngineHost.ScriptMethods.Find(GetType(), methodName, value != null ? 1 : 0) ?? EngineHost.ScriptMethods.Find(GetType(), methodName, value != null ? 0 : 1);
            if (mi == null) return;
            object[] args = mi.GetParameters().Length == 0 ? null : new[] { value };
            object r = EngineHost.Call(this, mi, args);
            if (r is IEnumerator e) StartCoroutine(e);
        }

        // ---- coroutines ----
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_destroyed || m_gameObject == null || !m_gameObject.activeInHierarchy)
                throw new InvalidOperationException("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
            var co = new Coroutine(this, routine);
            m_coroutines.Add(co);
            co.Step();
            return co;
        }
        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
        public Coroutine StartCoroutine(string methodName, object value)
        {
            MethodInfo mi = EngineHost.ScriptMethods.Find(GetType(), methodName, value != null ? 1 : 0);
            if (mi == null) return null;
            var e = mi.Invoke(this, mi.GetParameters().Length == 0 ? null : new[] { value }) as IEnumerator;
            if (e == null) return null;
            var co = StartCoroutine(e);
            co.m_methodName = methodName;
            return co;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Stop(); }
        public void StopCoroutine(IEnumerator routine) { foreach (Coroutine c in m_coroutines.ToArray()) if (c.m_root == routine) c.Stop(); }
        public void StopCoroutine(string methodName) { foreach (Coroutine c in m_coroutines.ToArray()) if (c.m_methodName == methodName) c.Stop(); }
        public void StopAllCoroutines() { foreach (Coroutine c in m_coroutines.ToArray()) c.Stop(); m_coroutines.Clear(); }

        // ---- Invoke ----
        public void Invoke(string methodName, float time) => EngineHost.AddInvoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => EngineHost.AddInvoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => EngineHost.CancelInvoke(this, null);
        public void CancelInvoke(string methodName) => EngineHost.CancelInvoke(this, methodName);
        public bool IsInvoking() => EngineHost.IsInvoking(this, null);
        public bool IsInvoking(string methodName) => EngineHost.IsInvoking(this, methodName);

        public static void print(object message) => Debug.Log(message);
    }

    public partial class YieldInstruction { }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_owner;
        internal readonly IEnumerator m_root;
        internal string m_methodName;
        readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal object m_wait;        // what the coroutine waits for
        internal float m_waitUntil;    // for WaitForSeconds(Realtime)
        internal bool m_done;
        internal int m_yieldFrame;     // frame of the last yield: a null yield resumes in a later frame

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner; m_root = routine;
            m_stack.Push(routine);
        }

        internal void Stop()
        {
            if (m_done) return;
            m_done = true;
            m_owner.m_coroutines.Remove(this);
        }

        // Ready to resume in this phase?
        internal bool IsReady(bool endOfFrame)
        {
            if (m_done) return false;
            object w = m_wait;
            if (w is WaitForEndOfFrame) return endOfFrame;
            if (endOfFrame) return false;
            if (Time.frameCount <= m_yieldFrame && !(w is Coroutine) && !(w is CustomYieldInstruction)) return false;
            if (w == null) return true;
            if (w is WaitForSeconds) return Time.time >= m_waitUntil;
            if (w is WaitForSecondsRealtime) return Time.realtimeSinceStartup >= m_waitUntil;
            if (w is WaitForFixedUpdate) return true;
            if (w is Coroutine c) return c.m_done;
            if (w is CustomYieldInstruction cy) return !cy.keepWaiting;
            if (w is AsyncOperation ao) return ao.isDone;
            return true;
        }

        internal void Step()
        {
            while (!m_done)
            {
                if (!Object.IsAlive(m_owner) || m_owner.m_gameObject == null || !m_owner.m_gameObject.activeInHierarchy) { Stop(); return; }
                IEnumerator top = m_stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e, m_owner);
                    Stop();
                    return;
                }
                if (m_done) return;
                if (!moved)
                {
                    m_stack.Pop();
                    if (m_stack.Count == 0) { Stop(); return; }
                    continue;
                }
                object cur = top.Current;
                if (cur is IEnumerator nested) { m_stack.Push(nested); continue; }
                m_wait = cur;
                m_yieldFrame = Time.frameCount;
                if (cur is WaitForSeconds ws) m_waitUntil = Time.time + ws.m_Seconds;
                else if (cur is WaitForSecondsRealtime wr) m_waitUntil = Time.realtimeSinceStartup + wr.waitTime;
                return;
            }
        }
    }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }
    public partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        /// <summary>
        /// keepWaiting is always false here, unlike Unity, where it stays true until waitTime real
        /// seconds have passed.
        /// </summary>
        public override bool keepWaiting => false;
    }
    public sealed partial class WaitForEndOfFrame : YieldInstruction { }
    public sealed partial class WaitForFixedUpdate : YieldInstruction { }
    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public sealed partial class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_pred;
        public WaitUntil(Func<bool> predicate) { m_pred = predicate; }
        public override bool keepWaiting => !m_pred();
    }
    public sealed partial class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_pred;
        public WaitWhile(Func<bool> predicate) { m_pred = predicate; }
        public override bool keepWaiting => m_pred();
    }
    public partial class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; } = true;
        /// <summary>
        /// Progress is only ever 0 or 1 in this stub, unlike Unity, which reports values in between
        /// while the operation runs.
        /// </summary>
        public float progress => isDone ? 1f : 0f;
        public bool allowSceneActivation { get; set; } = true;
        public int priority { get; set; }
        /// <summary>
        /// Adding a handler runs it at once, whatever isDone is, and removing does nothing, unlike
        /// Unity, where a handler added before the operation finishes is stored and runs when it
        /// completes, and remove unsubscribes it.
        /// </summary>
        public event Action<AsyncOperation> completed { add { value?.Invoke(this); } remove { } }
    }

    public static partial class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        /// <summary>
        /// Returns deltaTime as it is, unlike Unity, which smooths it over recent frames.
        /// </summary>
        public static float smoothDeltaTime => deltaTime;
        public static float fixedTime { get; internal set; }
        public static float fixedUnscaledTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedUnscaledDeltaTime => fixedDeltaTime;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        /// <summary>
        /// Widens the float value, so it has float precision rather than the double precision Unity
        /// keeps; timeAsDouble and unscaledTimeAsDouble below do the same.
        /// </summary>
        public static double realtimeSinceStartupAsDouble => realtimeSinceStartup;
        public static double timeAsDouble => time;
        public static double unscaledTimeAsDouble => unscaledTime;
        /// <summary>
        /// Returns the total time, unlike Unity, which counts from the last scene load.
        /// </summary>
        public static float timeSinceLevelLoad => time;
        public static bool inFixedTimeStep { get; internal set; }
        public static int captureFramerate { get; set; }
    }
}
