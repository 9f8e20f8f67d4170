// Stand-in for UnityEngine.Object, GameObject, Component, Behaviour (object model, destruction, lookup, instantiation).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }
    public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }

    public partial class Object
    {
        static int s_nextId;
        readonly int m_instanceId;
        internal bool m_destroyed;
        internal bool m_dontDestroyOnLoad;
        string m_name = "";

        public Object()
        {
            m_instanceId = System.Threading.Interlocked.Increment(ref s_nextId);
            if (!(this is Component) && !(this is GameObject)) EngineHost.RegisterAsset(this);
        }

        public virtual string name { get { return m_name; } set { m_name = value ?? ""; } }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_instanceId;
        public override int GetHashCode() => m_instanceId;
        public override bool Equals(object other) => other is Object o ? this == o : (other == null && !IsAlive(this));
        public override string ToString() => name + " (" + GetType().FullName + ")";

        internal static bool IsAlive(Object o) => !ReferenceEquals(o, null) && !o.m_destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = !IsAlive(a), bn = !IsAlive(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => IsAlive(o);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (ReferenceEquals(obj, null) || obj.m_destroyed) return;
            EngineHost.QueueDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// The allowDestroyingAssets argument is ignored in this stub, so any object, asset or not,
        /// goes straight to destruction. Unity refuses to DestroyImmediate an asset unless the
        /// argument is true, and logs an error instead.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (ReferenceEquals(obj, null) || obj.m_destroyed) return;
            EngineHost.DestroyNow(obj);
        }
        public static void DontDestroyOnLoad(Object target)
        {
            if (ReferenceEquals(target, null)) return;
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // In this stub, a child object or a component on one marks its whole root hierarchy as
            // kept across loads. Unity keeps only root objects and components on them, and logs a
            // warning for anything else.
            if (go != null) go.transform.root.gameObject.m_dontDestroyOnLoad = true;
            else target.m_dontDestroyOnLoad = true;
        }

        // Called on destroy (the object itself, not its children). Overridden by GameObject/Component/MonoBehaviour.
        internal virtual void OnEngineDestroy() { m_destroyed = true; }

        // ---- Instantiate ----
        public static T Instantiate<T>(T original) where T : Object => (T)InstantiateCore(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)InstantiateCore(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object => (T)InstantiateCore(original, parent, instantiateInWorldSpace, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)InstantiateCore(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)InstantiateCore(original, parent, true, position, rotation);
        public static Object Instantiate(Object original) => InstantiateCore(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => InstantiateCore(original, parent, false, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => InstantiateCore(original, null, true, position, rotation);

        static Object InstantiateCore(Object original, Transform parent, bool worldSpace, Vector3? pos, Quaternion? rot)
        {
            if (!IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                // MemberwiseClone gives a shallow copy, so reference-type fields such as lists and
                // arrays are shared with the original. Unity's Instantiate copies the object's
                // serialized data into new instances.
                Object copy = (Object)original.MemberwiseCloneObject();
                copy.m_destroyed = false;
                copy.name = original.name + "(Clone)";
                EngineHost.RegisterAsset(copy);
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject clone = srcGo.CloneTree(map);
            clone.name = srcGo.name + "(Clone)";
            Transform t = clone.transform;
            if (parent != null) t.SetParent(parent, false);
            if (pos.HasValue) { t.position = pos.Value; t.rotation = rot.Value; }
            else if (parent != null && worldSpace) { t.position = srcGo.transform.position; t.rotation = srcGo.transform.rotation; }
            // remap references inside the copy that pointed into the original tree
            foreach (var kv in map)
                if (kv.Value is Component c) RemapFields(c, map);
            clone.RunCreatedTree();
            if (original is GameObject) return clone;
            return map.TryGetValue(original, out var mapped) ? mapped : clone;
        }

        internal object MemberwiseCloneObject() => MemberwiseClone();

        static void RemapFields(Component c, Dictionary<Object, Object> map)
        {
            for (Type t = c.GetType(); t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || !typeof(Object).IsAssignableFrom(f.FieldType)) continue;
                    if (f.DeclaringType.Assembly == typeof(Object).Assembly && (f.DeclaringType == typeof(Transform) || f.DeclaringType == typeof(RectTransform))) continue;
                    if (f.GetValue(c) is Object o && map.TryGetValue(o, out var n)) f.SetValue(c, n);
                }
            }
        }

        // ---- Find ----
        public static T FindObjectOfType<T>() where T : Object => FindFirst<T>(false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindFirst<T>(includeInactive);
        public static T FindFirstObjectByType<T>() where T : Object => FindFirst<T>(false);
        public static T FindFirstObjectByType<T>(FindObjectsInactive inactive) where T : Object => FindFirst<T>(inactive == FindObjectsInactive.Include);
        public static T FindAnyObjectByType<T>() where T : Object => FindFirst<T>(false);
        public static T FindAnyObjectByType<T>(FindObjectsInactive inactive) where T : Object => FindFirst<T>(inactive == FindObjectsInactive.Include);
        public static T[] FindObjectsOfType<T>() where T : Object => FindAll<T>(false).ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindAll<T>(includeInactive).ToArray();
        /// <summary>
        /// The sort mode is ignored in this stub, so results are never ordered by instance ID. In
        /// Unity, FindObjectsSortMode.InstanceID sorts them.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindAll<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object => FindAll<T>(inactive == FindObjectsInactive.Include).ToArray();
        public static Object FindObjectOfType(Type type) => FindAll(type, false, true) is var l && l.Count > 0 ? l[0] : null;
        public static Object[] FindObjectsOfType(Type type) => FindAll(type, false, false).ToArray();
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => FindAll(type, includeInactive, false).ToArray();
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) => FindAll(type, false, false).ToArray();

        static T FindFirst<T>(bool includeInactive) where T : Object
        {
            var l = FindAll(typeof(T), includeInactive, true);
            return l.Count > 0 ? (T)l[0] : null;
        }
        static List<T> FindAll<T>(bool includeInactive) where T : Object
        {
            var res = new List<T>();
            foreach (Object o in FindAll(typeof(T), includeInactive, false)) res.Add((T)o);
            return res;
        }
        internal static List<Object> FindAll(Type type, bool includeInactive, bool firstOnly)
        {
            var res = new List<Object>();
            if (typeof(GameObject).IsAssignableFrom(type) || typeof(Component).IsAssignableFrom(type) || type.IsAssignableFrom(typeof(Component)))
            {
                foreach (GameObject go in EngineHost.AllGameObjects())
                {
                    if (!includeInactive && !go.activeInHierarchy) continue;
                    if (type.IsInstanceOfType(go)) { res.Add(go); if (firstOnly) return res; }
                    foreach (Component c in go.m_components)
                    {
                        if (!IsAlive(c) || !type.IsInstanceOfType(c)) continue;
                        res.Add(c);
                        if (firstOnly) return res;
                    }
                }
            }
            if (!typeof(Component).IsAssignableFrom(type) && !typeof(GameObject).IsAssignableFrom(type))
            {
                foreach (Object o in EngineHost.AllAssets())
                    if (type.IsInstanceOfType(o)) { res.Add(o); if (firstOnly) return res; }
            }
            return res;
        }
    }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        Transform m_transform;
        string m_tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, null) { }
        public GameObject(string name, params Type[] components)
        {
            base.name = name ?? "";
            bool rect = components != null && Array.IndexOf(components, typeof(RectTransform)) >= 0;
            m_transform = rect ? new RectTransform() : new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            EngineHost.RegisterGameObject(this);
            if (components != null)
                foreach (Type t in components)
                    if (t != typeof(Transform) && t != typeof(RectTransform)) AddComponent(t);
        }

        // For Instantiate: builds an empty shell with the given transform.
        GameObject(string name, Transform t, bool register)
        {
            base.name = name;
            m_transform = t;
            t.m_gameObject = this;
            m_components.Add(t);
            if (register) EngineHost.RegisterGameObject(this);
        }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is stored as the layer in this stub. Unity accepts only layers 0 to 31 and logs
        /// an error for other values.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is stored as the tag in this stub, and null becomes "Untagged". Unity throws
        /// when the tag is not defined in the project's tag list.
        /// </summary>
        public string tag { get { return m_tag; } set { m_tag = value ?? "Untagged"; } }
        /// <summary>
        /// This is a plain string comparison, so a tag that is not defined simply gives false.
        /// Unity logs an error for a tag that is not defined.
        /// </summary>
        public bool CompareTag(string t) => m_tag == t;
        public bool isStatic { get; set; }
        /// <summary>
        /// This stub always returns the active scene, whatever scene the object was created in.
        /// Unity returns the scene the object actually belongs to.
        /// </summary>
        public SceneManagement.Scene scene => SceneManagement.SceneManager.GetActiveScene();
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy
        {
            get
            {
                if (m_destroyed) return false;
                for (Transform t = m_transform; t != null; t = t.parent)
                    if (!t.gameObject.m_activeSelf) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value || m_destroyed) return;
            m_activeSelf = value;
            RefreshActiveState();
        }

        // Called whenever activeInHierarchy may have changed for this subtree.
        internal void RefreshActiveState()
        {
            bool active = activeInHierarchy;
            foreach (Component c in m_components.ToArray())
                if (c is Behaviour b && IsAlive(b)) b.RefreshLiveState(active);
            foreach (Transform child in m_transform.m_children.ToArray())
                child.gameObject.RefreshActiveState();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (m_destroyed) throw new InvalidOperationException("AddComponent on a destroyed GameObject");
            if (componentType == typeof(Transform)) return m_transform;
            if (componentType == typeof(RectTransform))
            {
                if (m_transform is RectTransform rt0) return rt0;
                var rt = new RectTransform();
                m_transform.CopyTo(rt);
                rt.m_gameObject = this;
                m_components[0] = rt;
                m_transform.m_replaced = true;
                m_transform = rt;
                return rt;
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_gameObject = this;
            m_components.Add(c);
            foreach (RequireComponent rc in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type rt in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (rt != null && GetComponent(rt) == null) AddComponent(rt);
            if (c is Behaviour b) b.RefreshLiveState(activeInHierarchy);
            return c;
        }

        public T GetComponent<T>() { foreach (Component c in m_components) if (c is T t && IsAlive(c)) return t; return default(T); }
        public Component GetComponent(Type type) { foreach (Component c in m_components) if (type.IsInstanceOfType(c) && IsAlive(c)) return c; return null; }
        public Component GetComponent(string type) { foreach (Component c in m_components) if (c.GetType().Name == type && IsAlive(c)) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return component != null; }
        public T[] GetComponents<T>() { var l = new List<T>(); GetComponents(l); return l.ToArray(); }
        public void GetComponents<T>(List<T> results) { results.Clear(); foreach (Component c in m_components) if (c is T t && IsAlive(c)) results.Add(t); }
        public Component[] GetComponents(Type type) { var l = new List<Component>(); foreach (Component c in m_components) if (type.IsInstanceOfType(c) && IsAlive(c)) l.Add(c); return l.ToArray(); }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default(T);
            T own = GetComponent<T>();
            if (own != null) return own;
            foreach (Transform ch in m_transform.m_children)
            {
                T r = ch.gameObject.GetComponentInChildren<T>(includeInactive);
                if (r != null) return r;
            }
            return default(T);
        }
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            var l = new List<Component>();
            CollectInChildren(type, includeInactive, l, true);
            return l.Count > 0 ? l[0] : null;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); GetComponentsInChildren(includeInactive, l); return l.ToArray(); }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            var l = new List<Component>();
            CollectInChildren(typeof(T), includeInactive, l, false);
            foreach (Component c in l) if (c is T t) results.Add(t);
        }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var l = new List<Component>();
            CollectInChildren(type, includeInactive, l, false);
            return l.ToArray();
        }
        void CollectInChildren(Type type, bool includeInactive, List<Component> res, bool firstOnly)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in m_components)
                if (IsAlive(c) && (type.IsInstanceOfType(c) || (type.IsInterface && type.IsAssignableFrom(c.GetType())))) { res.Add(c); if (firstOnly) return; }
            foreach (Transform ch in m_transform.m_children.ToArray())
            {
                ch.gameObject.CollectInChildren(type, includeInactive, res, firstOnly);
                if (firstOnly && res.Count > 0) return;
            }
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T r = t.gameObject.GetComponent<T>();
                if (r != null) return r;
            }
            return default(T);
        }
        public Component GetComponentInParent(Type type)
        {
            for (Transform t = m_transform; t != null; t = t.parent)
            {
                Component r = t.gameObject.GetComponent(type);
                if (r != null) return r;
            }
            return null;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var l = new List<T>();
            for (Transform t = m_transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) l.AddRange(t.gameObject.GetComponents<T>());
            return l.ToArray();
        }

        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);
        /// <summary>
        /// The options argument is ignored in this stub, so a missing receiver passes silently.
        /// Unity logs an error when no receiver is found under SendMessageOptions.RequireReceiver.
        /// </summary>
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            foreach (Component c in m_components.ToArray())
                if (c is MonoBehaviour mb && IsAlive(mb)) mb.InvokeMessage(methodName, value);
        }
        public void BroadcastMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            SendMessage(methodName, value, options);
            foreach (Transform ch in m_transform.m_children.ToArray()) ch.gameObject.BroadcastMessage(methodName, value, options);
        }

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            bool path = name.Contains("/");
            foreach (GameObject go in EngineHost.AllGameObjects())
            {
                if (!go.activeInHierarchy) continue;
                if (!path) { if (go.name == name) return go; }
                else if (go.transform.parent == null)
                {
                    string p = name.TrimStart('/');
                    int i = p.IndexOf('/');
                    if (i < 0) { if (go.name == p) return go; continue; }
                    if (go.name != p.Substring(0, i)) continue;
                    Transform t = go.transform.Find(p.Substring(i + 1));
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
            }
            return null;
        }
        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);
        public static GameObject FindGameObjectWithTag(string tag)
        {
            foreach (GameObject go in EngineHost.AllGameObjects()) if (go.activeInHierarchy && go.m_tag == tag) return go;
            return null;
        }
        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            var l = new List<GameObject>();
            foreach (GameObject go in EngineHost.AllGameObjects()) if (go.activeInHierarchy && go.m_tag == tag) l.Add(go);
            return l.ToArray();
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // The mesh has a name and no geometry in this stub, unlike Unity's built-in primitive
            // meshes.
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                // Cylinder, Plane and Quad fall to this default and get a BoxCollider in this
                // stub. Unity gives a Cylinder a CapsuleCollider and a Plane or Quad a
                // MeshCollider.
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }

        internal override void OnEngineDestroy()
        {
            if (m_destroyed) return;
            foreach (Transform ch in m_transform.m_children.ToArray())
                ch.gameObject.OnEngineDestroy();
            bool active = activeInHierarchy;
            foreach (Component c in m_components.ToArray())
                if (IsAlive(c)) c.OnEngineDestroy();
            m_destroyed = true;
            if (m_transform.parent != null && !m_transform.parent.gameObject.m_destroyed)
                m_transform.parent.m_children.Remove(m_transform);
            EngineHost.UnregisterGameObject(this);
        }

        // ---- Instantiate support ----
        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            Transform nt = (Transform)m_transform.MemberwiseCloneObject();
            nt.m_destroyed = false;
            nt.m_children = new List<Transform>();
            nt.m_parent = null;
            var go = new GameObject(name, nt, true);
            go.m_activeSelf = m_activeSelf;
            go.layer = layer;
            go.m_tag = m_tag;
            go.m_pendingCreate = true;
            map[this] = go;
            map[m_transform] = nt;
            for (int i = 1; i < m_components.Count; i++)
            {
                Component c = m_components[i];
                if (!IsAlive(c)) continue;
                Component nc = c.CloneForInstantiate();
                nc.m_gameObject = go;
                go.m_components.Add(nc);
                map[c] = nc;
            }
            foreach (Transform ch in m_transform.m_children)
            {
                GameObject cg = ch.gameObject.CloneTree(map);
                cg.transform.m_parent = nt;
                nt.m_children.Add(cg.transform);
            }
            return go;
        }

        internal bool m_pendingCreate;
        internal void RunCreatedTree()
        {
            if (!m_pendingCreate) return;
            m_pendingCreate = false;
            bool active = activeInHierarchy;
            foreach (Component c in m_components.ToArray())
                if (c is Behaviour b && IsAlive(b)) b.RefreshLiveState(active);
            foreach (Transform ch in m_transform.m_children.ToArray())
                ch.gameObject.RunCreatedTree();
        }
    }

    public partial class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public override string name { get { return m_gameObject != null ? m_gameObject.name : base.name; } set { if (m_gameObject != null) m_gameObject.name = value; else base.name = value; } }
        public string tag { get { return m_gameObject.tag; } set { m_gameObject.tag = value; } }
        public bool CompareTag(string t) => m_gameObject.CompareTag(t);

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public Component GetComponent(string type) => m_gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public bool TryGetComponent(Type type, out Component component) => m_gameObject.TryGetComponent(type, out component);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_gameObject.GetComponents(results);
        public Component[] GetComponents(Type type) => m_gameObject.GetComponents(type);
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type) => m_gameObject.GetComponentInChildren(type);
        public Component GetComponentInChildren(Type type, bool includeInactive) => m_gameObject.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => m_gameObject.GetComponentsInChildren(results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_gameObject.GetComponentsInChildren(includeInactive, results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => m_gameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type) => m_gameObject.GetComponentInParent(type);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => m_gameObject.SendMessage(methodName, value, options);
        public void BroadcastMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => m_gameObject.BroadcastMessage(methodName, value, options);

        internal virtual Component CloneForInstantiate()
        {
            // MemberwiseClone copies every field, private and non-serialized ones included, and
            // shares reference-type values such as lists with the source component. Unity's
            // Instantiate carries over only serialized fields and gives the copy its own instances
            // of them.
            var c = (Component)MemberwiseClone();
            c.m_destroyed = false;
            return c;
        }

        internal override void OnEngineDestroy()
        {
            if (m_destroyed) return;
            m_destroyed = true;
            if (m_gameObject != null && !m_gameObject.m_destroyed && !(this is Transform)) m_gameObject.m_components.Remove(this);
        }
    }

    public partial class Behaviour : Component
    {
        bool m_enabled = true;
        public bool enabled
        {
            get { return m_enabled; }
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_gameObject != null && !m_destroyed && !m_gameObject.m_pendingCreate) RefreshLiveState(m_gameObject.activeInHierarchy);
            }
        }
        public bool isActiveAndEnabled => m_enabled && !m_destroyed && m_gameObject != null && m_gameObject.activeInHierarchy;

        // Base Behaviour has no script callbacks; MonoBehaviour overrides.
        internal virtual void RefreshLiveState(bool goActive) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed partial class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3; }
    }

    [AttributeUsage(AttributeTargets.Class)] public sealed partial class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed partial class ExecuteInEditMode : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed partial class ExecuteAlways : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed partial class AddComponentMenu : Attribute { public AddComponentMenu(string menuName) { } public AddComponentMenu(string menuName, int order) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed partial class DefaultExecutionOrder : Attribute { public int order; public DefaultExecutionOrder(int order) { this.order = order; } }
    [AttributeUsage(AttributeTargets.Field)] public sealed partial class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed partial class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed partial class TooltipAttribute : Attribute { public string tooltip; public TooltipAttribute(string tooltip) { this.tooltip = tooltip; } }
    [AttributeUsage(AttributeTargets.Field)] public sealed partial class HeaderAttribute : Attribute { public string header; public HeaderAttribute(string header) { this.header = header; } }
    [AttributeUsage(AttributeTargets.Field)] public sealed partial class RangeAttribute : Attribute { public float min, max; public RangeAttribute(float min, float max) { this.min = min; this.max = max; } }
    [AttributeUsage(AttributeTargets.Field)] public sealed partial class TextAreaAttribute : Attribute { public TextAreaAttribute() { } public TextAreaAttribute(int minLines, int maxLines) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed partial class SpaceAttribute : Attribute { public SpaceAttribute() { } public SpaceAttribute(float height) { } }
    [AttributeUsage(AttributeTargets.Method)] public sealed partial class ContextMenu : Attribute { public ContextMenu(string itemName) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed partial class CreateAssetMenuAttribute : Attribute { public string fileName, menuName; public int order; }
    [AttributeUsage(AttributeTargets.Method)] public sealed partial class RuntimeInitializeOnLoadMethodAttribute : Attribute { }
}
