// Stand-in for UnityEngine built-in components (Camera, Light, Renderers, Colliders, Rigidbody, Animator, CanvasGroup, ParticleSystem, LODGroup), Physics and SceneManagement; engine work is plain state.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Each component holds its settings as plain state with no rendering, animation, audio or
    /// physics simulation behind it. Physics queries walk every active enabled collider from
    /// EngineHost and test rays or shapes against axis-aligned collider bounds. SceneManager tracks
    /// one active scene, whose handle grows by one per load.
    /// </summary>
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }
    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }
    [Flags] public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum AnimatorUpdateMode { Normal = 0, AnimatePhysics = 1, UnscaledTime = 2 }

    public partial class Camera : Behaviour
    {
        public static Camera main
        {
            get
            {
                foreach (GameObject go in EngineHost.AllGameObjects())
                    if (go.CompareTag("MainCamera") && go.activeInHierarchy) { Camera c = go.GetComponent<Camera>(); if (c != null && c.enabled) return c; }
                return null;
            }
        }
        /// <summary>
        /// Always returns main here, unlike Unity, where Camera.current is the camera rendering at
        /// that moment and is null outside rendering callbacks.
        /// </summary>
        public static Camera current => main;
        public static Camera[] allCameras { get { var l = new List<Camera>(); foreach (Camera c in FindObjectsOfType<Camera>()) if (c.enabled) l.Add(c); return l.ToArray(); } }
        public static int allCamerasCount => allCameras.Length;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float orthographicSize { get; set; } = 5f;
        public bool orthographic { get; set; }
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public int eventMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        public int targetDisplay { get; set; }
        public int pixelWidth => targetTexture != null ? targetTexture.width : (int)(Screen.width * rect.width);
        public int pixelHeight => targetTexture != null ? targetTexture.height : (int)(Screen.height * rect.height);
        public Rect pixelRect { get { return new Rect(rect.x * Screen.width, rect.y * Screen.height, pixelWidth, pixelHeight); } set { rect = new Rect(value.x / Screen.width, value.y / Screen.height, value.width / Screen.width, value.height / Screen.height); } }
        public float aspect { get { return m_aspect > 0 ? m_aspect : pixelWidth / (float)Math.Max(1, pixelHeight); } set { m_aspect = value; } }
        float m_aspect;
        public void ResetAspect() => m_aspect = 0;

        public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1, 1, -1)) * transform.worldToLocalMatrix;
        /// <summary>
        /// Always builds a perspective matrix and ignores orthographic and orthographicSize, unlike
        /// Unity, which returns an orthographic projection when orthographic is true.
        /// </summary>
        public Matrix4x4 projectionMatrix
        {
            get
            {
                float f = 1f / (float)Math.Tan(fieldOfView * Mathf.Deg2Rad / 2f), n = nearClipPlane, fa = farClipPlane;
                var m = new Matrix4x4();
                m.m00 = f / aspect; m.m11 = f; m.m22 = -(fa + n) / (fa - n); m.m23 = -2f * fa * n / (fa - n); m.m32 = -1f;
                return m;
            }
        }

        /// <summary>
        /// Uses the perspective formula even for an orthographic camera, unlike Unity, whose
        /// orthographic cameras map points without dividing by depth.
        /// </summary>
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            Vector3 l = transform.InverseTransformPoint(p);
            if (Math.Abs(l.z) < 1e-6f) l.z = 1e-6f;
            float t = (float)Math.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
            return new Vector3(0.5f + l.x / (l.z * t * aspect) / 2f, 0.5f + l.y / (l.z * t) / 2f, l.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 p) { Vector3 v = WorldToViewportPoint(p); return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z); }
        public Vector3 ViewportToWorldPoint(Vector3 v)
        {
            float t = (float)Math.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
            Vector3 l = new Vector3((v.x - 0.5f) * 2f * v.z * t * aspect, (v.y - 0.5f) * 2f * v.z * t, v.z);
            return transform.TransformPoint(l);
        }
        public Vector3 ScreenToWorldPoint(Vector3 p) => ViewportToWorldPoint(new Vector3(p.x / pixelWidth, p.y / pixelHeight, p.z));
        public Vector3 ScreenToViewportPoint(Vector3 p) => new Vector3(p.x / pixelWidth, p.y / pixelHeight, p.z);
        public Vector3 ViewportToScreenPoint(Vector3 p) => new Vector3(p.x * pixelWidth, p.y * pixelHeight, p.z);
        public Ray ViewportPointToRay(Vector3 v) { Vector3 o = transform.position; return new Ray(o, ViewportToWorldPoint(new Vector3(v.x, v.y, 1f)) - o); }
        public Ray ScreenPointToRay(Vector3 p) => ViewportPointToRay(ScreenToViewportPoint(p));

        /// <summary>Renders into targetTexture: no scene renderer here, so the target is cleared to the background colour.</summary>
        public void Render()
        {
            if (targetTexture != null) targetTexture.Clear(clearFlags == CameraClearFlags.SolidColor ? backgroundColor : new Color(backgroundColor.r, backgroundColor.g, backgroundColor.b, 1f));
        }
        public void CopyFrom(Camera other)
        {
            if (other == null) return;
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane; orthographic = other.orthographic;
            orthographicSize = other.orthographicSize; depth = other.depth; cullingMask = other.cullingMask; clearFlags = other.clearFlags;
            backgroundColor = other.backgroundColor; targetTexture = other.targetTexture; allowHDR = other.allowHDR; allowMSAA = other.allowMSAA; rect = other.rect;
            transform.position = other.transform.position; transform.rotation = other.transform.rotation;
        }
    }

    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public float bounceIntensity { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
        public Rendering.LightShadowResolution shadowResolution { get; set; } = Rendering.LightShadowResolution.FromQualitySettings;
        public LightRenderMode renderMode { get; set; }
    }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1, ForceVertex = 2 }

    public partial class Renderer : Component
    {
        Material[] m_materials = new Material[0];
        MaterialPropertyBlock m_block;
        public bool enabled { get; set; } = true;
        /// <summary>
        /// Only checks enabled and active state, unlike Unity, where isVisible is true only while
        /// some camera actually sees the renderer's bounds.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public uint renderingLayerMask { get; set; } = 1;
        public Rendering.LightProbeUsage lightProbeUsage { get; set; } = Rendering.LightProbeUsage.BlendProbes;
        public Rendering.ReflectionProbeUsage reflectionProbeUsage { get; set; } = Rendering.ReflectionProbeUsage.BlendProbes;
        /// <summary>
        /// Centres a box on the transform and sizes it by lossyScale, unlike Unity, which takes
        /// renderer bounds from the mesh or sprite geometry.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, transform.lossyScale);
        public Material sharedMaterial { get { return m_materials.Length > 0 ? m_materials[0] : null; } set { if (m_materials.Length == 0) m_materials = new Material[1]; m_materials[0] = value; } }
        public Material[] sharedMaterials { get { return (Material[])m_materials.Clone(); } set { m_materials = value != null ? (Material[])value.Clone() : new Material[0]; } }
        // Like the engine, reading .material gives this renderer its own copy.
        bool m_instanced;
        public Material material
        {
            get
            {
                if (m_materials.Length == 0 || m_materials[0] == null) return null;
                if (!m_instanced) { m_materials[0] = new Material(m_materials[0]) { name = m_materials[0].name + " (Instance)" }; m_instanced = true; }
                return m_materials[0];
            }
            set { sharedMaterial = value; m_instanced = false; }
        }
        public Material[] materials { get { if (!m_instanced) { for (int i = 0; i < m_materials.Length; i++) if (m_materials[i] != null) m_materials[i] = new Material(m_materials[i]); m_instanced = true; } return (Material[])m_materials.Clone(); } set { sharedMaterials = value; m_instanced = false; } }
        public void GetPropertyBlock(MaterialPropertyBlock dest) { if (dest == null) return; if (m_block != null) dest.CopyFrom(m_block); else dest.Clear(); }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { if (properties == null) { m_block = null; return; } m_block = new MaterialPropertyBlock(); m_block.CopyFrom(properties); }
        public bool HasPropertyBlock() => m_block != null;
        internal override Component CloneForInstantiate() { var r = (Renderer)base.CloneForInstantiate(); r.m_materials = (Material[])m_materials.Clone(); return r; }
    }
    public partial class MeshRenderer : Renderer { public Mesh additionalVertexStreams { get; set; } }
    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        /// <summary>
        /// Copies the shared mesh unposed and ignores useScale, unlike Unity, which bakes the
        /// current skinned and blend-shaped pose.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) return;
            mesh.Clear();
            if (sharedMesh != null) { mesh.vertices = (Vector3[])sharedMesh.vertices.Clone(); mesh.triangles = (int[])sharedMesh.triangles.Clone(); mesh.uv = (Vector2[])sharedMesh.uv.Clone(); mesh.RecalculateBounds(); }
        }
        /// <summary>
        /// Blend-shape weights are not stored: the getter always gives 0 and the setter is ignored,
        /// unlike Unity, which keeps a weight per shape.
        /// </summary>
        public float GetBlendShapeWeight(int index) => 0f;
        public void SetBlendShapeWeight(int index, float value) { }
    }
    public partial class LineRenderer : Renderer
    {
        Vector3[] m_positions = new Vector3[0];
        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCornerVertices { get; set; }
        public int numCapVertices { get; set; }
        public LineTextureMode textureMode { get; set; }
        public LineAlignment alignment { get; set; }
        public int positionCount { get { return m_positions.Length; } set { Array.Resize(ref m_positions, Math.Max(0, value)); } }
        public void SetPosition(int index, Vector3 position) { if (index >= 0 && index < m_positions.Length) m_positions[index] = position; }
        public Vector3 GetPosition(int index) => m_positions[index];
        public void SetPositions(Vector3[] positions) { if (positions != null) for (int i = 0; i < positions.Length && i < m_positions.Length; i++) m_positions[i] = positions[i]; }
        public int GetPositions(Vector3[] positions) { int n = Math.Min(positions.Length, m_positions.Length); Array.Copy(m_positions, positions, n); return n; }
        internal override Component CloneForInstantiate() { var r = (LineRenderer)base.CloneForInstantiate(); r.m_positions = (Vector3[])m_positions.Clone(); return r; }
    }
    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3 }
    public enum LineAlignment { View = 0, Local = 1, TransformZ = 1 }
    public partial class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public bool emitting { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public void Clear() { }
    }
    public partial class ParticleSystemRenderer : Renderer { public Mesh mesh { get; set; } }
    public partial class SpriteRenderer : Renderer { public Sprite sprite { get; set; } public Color color { get; set; } = Color.white; public bool flipX { get; set; } public bool flipY { get; set; } }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        bool m_instanced;
        public Mesh mesh
        {
            get
            {
                if (sharedMesh == null) { sharedMesh = new Mesh(); m_instanced = true; }
                else if (!m_instanced)
                {
                    var m = new Mesh { name = sharedMesh.name + " Instance", vertices = (Vector3[])sharedMesh.vertices.Clone(), triangles = (int[])sharedMesh.triangles.Clone(), uv = (Vector2[])sharedMesh.uv.Clone(), bounds = sharedMesh.bounds };
                    sharedMesh = m; m_instanced = true;
                }
                return sharedMesh;
            }
            set { sharedMesh = value; m_instanced = false; }
        }
    }

    public partial class LOD { public float screenRelativeTransitionHeight; public Renderer[] renderers; public LOD(float h, Renderer[] r) { screenRelativeTransitionHeight = h; renderers = r; } }
    public partial class LODGroup : Component
    {
        LOD[] m_lods = new LOD[0];
        public bool enabled { get; set; } = true;
        public int lodCount => m_lods.Length;
        public float size { get; set; } = 1f;
        public Vector3 localReferencePoint { get; set; }
        public bool animateCrossFading { get; set; }
        public LOD[] GetLODs() => (LOD[])m_lods.Clone();
        public void SetLODs(LOD[] lods) { m_lods = lods != null ? (LOD[])lods.Clone() : new LOD[0]; }
        public void RecalculateBounds() { }
        /// <summary>
        /// Does nothing here, unlike Unity, where ForceLOD pins the group to the given level, or
        /// restores automatic selection when the index is negative.
        /// </summary>
        public void ForceLOD(int index) { }
    }

    public partial class CanvasRenderer : Component
    {
        Color m_color = Color.white;
        public bool cull { get; set; }
        public void SetColor(Color color) => m_color = color;
        public Color GetColor() => m_color;
        public void SetAlpha(float alpha) => m_color.a = alpha;
        public float GetAlpha() => m_color.a;
        public void Clear() { }
    }

    public partial class Cloth : Component { public bool enabled { get; set; } = true; }

    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public PhysicsMaterial sharedMaterial { get; set; }
        public PhysicsMaterial material { get; set; }
        public float contactOffset { get; set; } = 0.01f;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.Scale(transform.lossyScale, LocalSize()));
        internal virtual Vector3 LocalSize() => Vector3.one;
        /// <summary>
        /// Gives the nearest point on the axis-aligned bounds, unlike Unity, which uses the
        /// collider's actual shape, such as a sphere's surface.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
        public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) => Physics.RaycastCollider(this, ray.origin, ray.direction, maxDistance, out hitInfo);
    }
    public partial class PhysicsMaterial : Object { public float dynamicFriction { get; set; } = 0.6f; public float staticFriction { get; set; } = 0.6f; public float bounciness { get; set; } }
    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Vector3 LocalSize() => size;
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.Scale(transform.lossyScale, size));
    }
    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Vector3 LocalSize() => Vector3.one * radius * 2f;
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.Scale(transform.lossyScale, LocalSize()));
    }
    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override Vector3 LocalSize() { var s = Vector3.one * radius * 2f; s[direction] = Math.Max(height, radius * 2f); return s; }
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.Scale(transform.lossyScale, LocalSize()));
    }
    public partial class MeshCollider : Collider { public Mesh sharedMesh { get; set; } public bool convex { get; set; } }
    public partial class TerrainCollider : Collider { }
    public partial class CharacterController : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public Vector3 center { get; set; }
        public Vector3 velocity { get; private set; }
        /// <summary>
        /// Always true, unlike Unity, where isGrounded reflects whether the last Move touched
        /// ground.
        /// </summary>
        public bool isGrounded => true;
        /// <summary>
        /// Moves the transform by the full motion without colliding and always returns None, unlike
        /// Unity, which stops at colliders and reports Sides, Above or Below contacts.
        /// </summary>
        public CollisionFlags Move(Vector3 motion) { transform.position += motion; velocity = Time.deltaTime > 0 ? motion / Time.deltaTime : Vector3.zero; return CollisionFlags.None; }
    }
    [Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public partial class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public float linearDamping { get { return drag; } set { drag = value; } }
        public Vector3 linearVelocity { get { return velocity; } set { velocity = value; } }
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public bool freezeRotation { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public float maxAngularVelocity { get; set; } = 7f;
        public float sleepThreshold { get; set; } = 0.005f;
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }
        public void MovePosition(Vector3 p) => transform.position = p;
        public void MoveRotation(Quaternion r) => transform.rotation = r;
        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);
        /// <summary>
        /// Changes velocity at once, and nothing ever moves the body from velocity or applies
        /// gravity, unlike Unity, which applies forces and integrates motion in the physics step.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            float dt = Time.fixedDeltaTime;
            switch (mode)
            {
                case ForceMode.Force: velocity += force / Math.Max(1e-4f, mass) * dt; break;
                case ForceMode.Acceleration: velocity += force * dt; break;
                case ForceMode.Impulse: velocity += force / Math.Max(1e-4f, mass); break;
                case ForceMode.VelocityChange: velocity += force; break;
            }
        }
        public void AddForce(float x, float y, float z) => AddForce(new Vector3(x, y, z));
        public void AddRelativeForce(Vector3 force, ForceMode mode = ForceMode.Force) => AddForce(transform.TransformDirection(force), mode);
        /// <summary>
        /// Torque and explosion forces are ignored, and AddForceAtPosition drops the position, so
        /// no spin is produced, unlike Unity.
        /// </summary>
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) { }
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force) => AddForce(force, mode);
        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius) { }
        public Vector3 GetPointVelocity(Vector3 worldPoint) => velocity;
        public void Sleep() { velocity = Vector3.zero; angularVelocity = Vector3.zero; }
        public void WakeUp() { }
        public bool IsSleeping() => velocity == Vector3.zero;
    }

    public partial class Animator : Behaviour
    {
        readonly Dictionary<string, object> m_params = new Dictionary<string, object>();
        readonly HashSet<string> m_triggers = new HashSet<string>();
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public bool isInitialized => true;
        public bool hasBoundPlayables => false;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        public bool keepAnimatorStateOnDisable { get; set; }
        public bool fireEvents { get; set; } = true;
        public int layerCount => 1;
        public bool isHuman => false;
        public Vector3 deltaPosition => Vector3.zero;
        public Quaternion deltaRotation => Quaternion.identity;
        public Vector3 velocity => Vector3.zero;

        /// <summary>
        /// Produces a different hash from Unity's Animator.StringToHash, so ids hard-coded from
        /// Unity will not match.
        /// </summary>
        public static int StringToHash(string name) { unchecked { int h = 23; foreach (char c in name ?? "") h = h * 31 + c; return h; } }
        static string K(int id) => "#" + id;
        T Get<T>(string n, T def) => m_params.TryGetValue(n, out object v) && v is T t ? t : def;

        public void SetTrigger(string name) => m_triggers.Add(name);
        public void SetTrigger(int id) => m_triggers.Add(K(id));
        public void ResetTrigger(string name) => m_triggers.Remove(name);
        public void ResetTrigger(int id) => m_triggers.Remove(K(id));
        public bool IsTriggerSet(string name) => m_triggers.Contains(name);
        public void SetBool(string name, bool value) => m_params[name] = value;
        /// <summary>
        /// Parameters set by id are kept under a separate "#" key, so SetBool("x", true) followed
        /// by GetBool(StringToHash("x")) gives false, unlike Unity, where both resolve to the same
        /// parameter.
        /// </summary>
        public void SetBool(int id, bool value) => m_params[K(id)] = value;
        public bool GetBool(string name) => Get(name, false);
        public bool GetBool(int id) => Get(K(id), false);
        public void SetFloat(string name, float value) => m_params[name] = value;
        public void SetFloat(int id, float value) => m_params[K(id)] = value;
        /// <summary>
        /// Ignores dampTime and deltaTime and sets the value at once, unlike Unity, which eases
        /// towards it.
        /// </summary>
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => m_params[name] = value;
        public void SetFloat(int id, float value, float dampTime, float deltaTime) => m_params[K(id)] = value;
        public float GetFloat(string name) => Get(name, 0f);
        public float GetFloat(int id) => Get(K(id), 0f);
        public void SetInteger(string name, int value) => m_params[name] = value;
        public void SetInteger(int id, int value) => m_params[K(id)] = value;
        public int GetInteger(string name) => Get(name, 0);
        public int GetInteger(int id) => Get(K(id), 0);
        /// <summary>
        /// There is no state machine: Play and CrossFade do nothing, state info is always default,
        /// and IsName and IsTag are always false, unlike Unity.
        /// </summary>
        public void Play(string stateName) { }
        public void Play(string stateName, int layer) { }
        public void Play(string stateName, int layer, float normalizedTime) { }
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = 0f) { }
        public void CrossFade(string stateName, float duration) { }
        public void CrossFade(string stateName, float duration, int layer) { }
        public void CrossFadeInFixedTime(string stateName, float duration) { }
        public void Rebind() { m_params.Clear(); m_triggers.Clear(); }
        /// <summary>
        /// Only clears pending triggers and does not evaluate any state.
        /// </summary>
        public void Update(float deltaTime) { m_triggers.Clear(); }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo();
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo();
        public bool IsInTransition(int layerIndex) => false;
        public float GetLayerWeight(int layerIndex) => layerIndex == 0 ? 1f : 0f;
        public void SetLayerWeight(int layerIndex, float weight) { }
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;
        internal override Component CloneForInstantiate()
        {
            var a = (Animator)base.CloneForInstantiate();
            typeof(Animator).GetField("m_params", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(a, new Dictionary<string, object>(m_params));
            typeof(Animator).GetField("m_triggers", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(a, new HashSet<string>());
            return a;
        }
    }
    public partial struct AnimatorStateInfo
    {
        public int fullPathHash => 0;
        public int shortNameHash => 0;
        public int tagHash => 0;
        public float normalizedTime => 0f;
        public float length => 1f;
        public float speed => 1f;
        public bool loop => false;
        public bool IsName(string name) => false;
        public bool IsTag(string tag) => false;
    }
    public partial class RuntimeAnimatorController : Object { }
    public enum HumanBodyBones { Hips = 0, Head = 10, LeftHand = 17, RightHand = 18, LastBone = 55 }

    public partial class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public partial class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; } = true;
        public bool isStopped => !isPlaying;
        public bool isEmitting => isPlaying;
        public bool isPaused { get; private set; }
        /// <summary>
        /// No particles are simulated: particleCount is always 0, Emit, Simulate and Clear do
        /// nothing, and IsAlive just follows isPlaying, unlike Unity.
        /// </summary>
        public int particleCount => 0;
        public float time { get; set; }
        public void Play() => Play(true);
        public void Play(bool withChildren) { isPlaying = true; isPaused = false; if (withChildren) foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>(true)) if (p != this) p.Play(false); }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { isPlaying = false; if (withChildren) foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>(true)) if (p != this) p.Stop(false, stopBehavior); }
        public void Pause() { isPaused = true; }
        public void Clear() { }
        public void Clear(bool withChildren) { }
        public void Emit(int count) { }
        public void Simulate(float t) { }
        public bool IsAlive() => isPlaying;
        public bool IsAlive(bool withChildren) => isPlaying;
    }

    public partial class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool isPlaying { get; private set; }
        public float spatialBlend { get; set; }
        /// <summary>
        /// No audio is played, so isPlaying stays true until Stop or Pause and never ends with the
        /// clip, and PlayOneShot is ignored, unlike Unity.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
        public void Pause() => isPlaying = false;
        public void PlayOneShot(AudioClip c) { }
        public void PlayOneShot(AudioClip c, float volumeScale) { }
    }
    public partial class AudioClip : Object { public float length => 0f; }
    public partial class AudioListener : Behaviour { public static float volume { get; set; } = 1f; public static bool pause { get; set; } }

    // ---- physics: no collision world here; answers come from collider bounds only ----
    public partial struct RaycastHit
    {
        internal Collider m_collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Vector3 barycentricCoordinate { get; set; }
        public Vector2 textureCoord => Vector2.zero;
        public int triangleIndex => -1;
        public Collider collider => m_collider;
        public Transform transform => m_collider != null ? m_collider.transform : null;
        public Rigidbody rigidbody => m_collider != null ? m_collider.attachedRigidbody : null;
    }

    public partial struct LayerMask
    {
        int m_Mask;
        public int value { get { return m_Mask; } set { m_Mask = value; } }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        static readonly string[] s_names = new string[32];
        static LayerMask()
        {
            string[] builtin = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
            for (int i = 0; i < builtin.Length; i++) s_names[i] = builtin[i];
        }
        /// <summary>Host hook: names a user layer (8..31), as the game's project settings do.</summary>
        public static void DefineLayer(int layer, string name) { if (layer >= 0 && layer < 32) s_names[layer] = name; }
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] ?? "" : "";
        public static int NameToLayer(string layerName) { for (int i = 0; i < 32; i++) if (!string.IsNullOrEmpty(s_names[i]) && s_names[i] == layerName) return i; return -1; }
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            if (layerNames != null) foreach (string n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    public static partial class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        public const int IgnoreRaycastLayer = 4;
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        public static bool queriesHitTriggers { get; set; } = true;
        public static bool autoSyncTransforms { get; set; }
        public static void SyncTransforms() { }
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true) { }
        public static void IgnoreLayerCollision(int a, int b, bool ignore = true) { }

        static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction q)
        {
            foreach (GameObject go in EngineHost.AllGameObjects())
            {
                if (!go.activeInHierarchy || ((1 << go.layer) & layerMask) == 0) continue;
                foreach (Component c in go.m_components)
                    if (c is Collider col && Object.IsAlive(col) && col.enabled && !(col.isTrigger && (q == QueryTriggerInteraction.Ignore || (q == QueryTriggerInteraction.UseGlobal && !queriesHitTriggers))))
                        yield return col;
            }
        }

        // Ray against a collider's bounds (slab test).
        internal static bool RaycastCollider(Collider c, Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            dir = dir.normalized;
            if (dir == Vector3.zero) return false;
            Bounds b = c.bounds;
            float tmin = 0f, tmax = maxDistance;
            int axis = -1; float sign = 0;
            for (int i = 0; i < 3; i++)
            {
                float o = origin[i], d = dir[i], lo = b.min[i], hi = b.max[i];
                if (Math.Abs(d) < 1e-8f) { if (o < lo || o > hi) return false; continue; }
                float t1 = (lo - o) / d, t2 = (hi - o) / d;
                float s = -1f;
                if (t1 > t2) { float t = t1; t1 = t2; t2 = t; s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            Vector3 n = Vector3.zero;
            if (axis >= 0) n[axis] = sign;
            hit = new RaycastHit { m_collider = c, point = origin + dir * tmin, distance = tmin, normal = n };
            return true;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction) => Raycast(origin, direction, out _, float.PositiveInfinity, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance) => Raycast(origin, direction, out _, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) => Raycast(origin, direction, out _, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo) => Raycast(origin, direction, out hitInfo, float.PositiveInfinity, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) => Raycast(origin, direction, out hitInfo, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) => Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hitInfo = default(RaycastHit);
            bool found = false;
            foreach (Collider c in Colliders(layerMask, q))
                if (RaycastCollider(c, origin, direction, maxDistance, out RaycastHit h) && (!found || h.distance < hitInfo.distance)) { hitInfo = h; found = true; }
            return found;
        }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            var l = new List<RaycastHit>();
            foreach (Collider c in Colliders(layerMask, QueryTriggerInteraction.UseGlobal)) if (RaycastCollider(c, origin, direction, maxDistance, out RaycastHit h)) l.Add(h);
            return l.ToArray();
        }
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            RaycastHit[] all = RaycastAll(origin, direction, maxDistance, layerMask);
            int n = Math.Min(all.Length, results.Length); Array.Copy(all, results, n); return n;
        }

        // Sphere casts grow the bounds by the radius.
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default(RaycastHit);
            bool found = false;
            foreach (Collider c in Colliders(layerMask, q))
            {
                if (RaycastBounds(Grown(c, radius), c, origin, direction, maxDistance, out RaycastHit h) && (!found || h.distance < hitInfo.distance)) { hitInfo = h; found = true; }
            }
            return found;
        }
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) => SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            var l = new List<RaycastHit>();
            foreach (Collider c in Colliders(layerMask, QueryTriggerInteraction.UseGlobal))
                if (RaycastBounds(Grown(c, radius), c, origin, direction, maxDistance, out RaycastHit h)) l.Add(h);
            return l.ToArray();
        }
        static Bounds Grown(Collider c, float r) { Bounds b = c.bounds; b.Expand(r * 2f); return b; }
        static bool RaycastBounds(Bounds b, Collider c, Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit)
        {
            bool ok = RaycastColliderBounds(b, origin, dir, maxDistance, out hit);
            if (ok) hit.m_collider = c;
            return ok;
        }
        static bool RaycastColliderBounds(Bounds b, Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            dir = dir.normalized;
            float tmin = 0f, tmax = maxDistance;
            for (int i = 0; i < 3; i++)
            {
                float o = origin[i], d = dir[i], lo = b.min[i], hi = b.max[i];
                if (Math.Abs(d) < 1e-8f) { if (o < lo || o > hi) return false; continue; }
                float t1 = (lo - o) / d, t2 = (hi - o) / d;
                if (t1 > t2) { float t = t1; t1 = t2; t2 = t; }
                tmin = Math.Max(tmin, t1); tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            hit.point = origin + dir * tmin; hit.distance = tmin;
            return true;
        }

        /// <summary>
        /// Tests distance to the collider's axis-aligned bounds rather than its shape, so a sphere
        /// touching only a bounds corner still counts, unlike Unity.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var l = new List<Collider>();
            foreach (Collider c in Colliders(layerMask, q)) if (c.bounds.SqrDistance(position) <= radius * radius) l.Add(c);
            return l.ToArray();
        }
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            Collider[] all = OverlapSphere(position, radius, layerMask, q);
            int n = Math.Min(all.Length, results.Length); Array.Copy(all, results, n); return n;
        }
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents) => OverlapBox(center, halfExtents, Quaternion.identity, AllLayers, QueryTriggerInteraction.UseGlobal);
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            // the rotated box is approximated by its axis-aligned hull
            Vector3 ext = Vector3.zero;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = orientation * new Vector3((i & 1) != 0 ? halfExtents.x : -halfExtents.x, (i & 2) != 0 ? halfExtents.y : -halfExtents.y, (i & 4) != 0 ? halfExtents.z : -halfExtents.z);
                ext = Vector3.Max(ext, new Vector3(Math.Abs(corner.x), Math.Abs(corner.y), Math.Abs(corner.z)));
            }
            var box = new Bounds(center, ext * 2f);
            var l = new List<Collider>();
            foreach (Collider c in Colliders(layerMask, q)) if (c.bounds.Intersects(box)) l.Add(c);
            return l.ToArray();
        }
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            Collider[] all = OverlapBox(center, halfExtents, orientation, layerMask, q);
            int n = Math.Min(all.Length, results.Length); Array.Copy(all, results, n); return n;
        }
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => OverlapSphere(position, radius, layerMask, q).Length > 0;
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers) => Raycast(start, end - start, (end - start).magnitude, layerMask);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers) => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask);
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public partial struct Scene
    {
        internal int m_handle;
        internal string m_name;
        public string name => m_name ?? "";
        public string path => "Assets/" + name + ".unity";
        /// <summary>
        /// Grows by one on each LoadScene, unlike Unity, which takes buildIndex from the build
        /// settings; path is also built from the name.
        /// </summary>
        public int buildIndex => m_handle - 1;
        public bool isLoaded => m_handle != 0;
        public bool IsValid() => m_handle != 0;
        public int rootCount => GetRootGameObjects().Length;
        public int handle => m_handle;
        /// <summary>
        /// Returns every root object that is not DontDestroyOnLoad, whatever scene it was loaded
        /// into.
        /// </summary>
        public GameObject[] GetRootGameObjects()
        {
            var l = new List<GameObject>();
            foreach (GameObject go in EngineHost.AllGameObjects()) if (go.transform.parent == null && !go.m_dontDestroyOnLoad) l.Add(go);
            return l.ToArray();
        }
        public static bool operator ==(Scene a, Scene b) => a.m_handle == b.m_handle;
        public static bool operator !=(Scene a, Scene b) => a.m_handle != b.m_handle;
        public override bool Equals(object o) => o is Scene s && s.m_handle == m_handle;
        public override int GetHashCode() => m_handle;
    }

    public static partial class SceneManager
    {
        static Scene s_active = new Scene { m_handle = 1, m_name = "start" };
        public static int sceneCount => 1;
        public static int sceneCountInBuildSettings => 2;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;
        public static Scene GetActiveScene() => s_active;
        public static Scene GetSceneAt(int index) => s_active;
        public static Scene GetSceneByName(string name) => s_active.name == name ? s_active : default(Scene);
        public static bool SetActiveScene(Scene scene) => scene == s_active;

        /// <summary>Single load: destroys the scene's objects (not DontDestroyOnLoad ones), then raises sceneLoaded. The host builds the new scene's objects from the handlers.</summary>
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        /// <summary>
        /// Runs synchronously, unlike Unity, which finishes loading in the next frame. Additive
        /// mode also replaces the active scene and raises activeSceneChanged, unlike Unity, which
        /// keeps the active scene on additive loads.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            Scene old = s_active;
            if (mode == LoadSceneMode.Single) { EngineHost.UnloadScene(); sceneUnloaded?.Invoke(old); }
            s_active = new Scene { m_handle = old.m_handle + 1, m_name = sceneName };
            activeSceneChanged?.Invoke(old, s_active);
            sceneLoaded?.Invoke(s_active, mode);
        }
        public static void LoadScene(int sceneBuildIndex) => LoadScene("scene" + sceneBuildIndex);
        /// <summary>
        /// Loads immediately before returning, unlike Unity, which loads in the background.
        /// UnloadSceneAsync and MoveGameObjectToScene do nothing.
        /// </summary>
        public static AsyncOperation LoadSceneAsync(string sceneName) { LoadScene(sceneName); return new AsyncOperation(); }
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) { LoadScene(sceneName, mode); return new AsyncOperation(); }
        public static AsyncOperation UnloadSceneAsync(string sceneName) => new AsyncOperation();
        public static void MoveGameObjectToScene(GameObject go, Scene scene) { }
    }
}
