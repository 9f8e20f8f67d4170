// Stand-in for UnityEngine (core types). Placeholder skeleton; filled in by the Unity stand-in work.
namespace UnityEngine
{
    public class Object { public string name; }
    public class Component : Object { public GameObject gameObject; public Transform transform; }
    public class Behaviour : Component { public bool enabled = true; }
    public class MonoBehaviour : Behaviour { }
    public class Transform : Component { public Vector3 position; }
    public class RectTransform : Transform { }
    public sealed class GameObject : Object { public Transform transform; }
    public struct Vector2 { public float x, y; }
    public struct Vector3 { public float x, y, z; }
    public struct Vector4 { public float x, y, z, w; }
    public struct Quaternion { public float x, y, z, w; }
    public struct Color { public float r, g, b, a; }
    public struct Rect { public float x, y, width, height; }
    public struct Bounds { }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum KeyCode { None = 0 }
    public enum LightType { Spot, Directional, Point }
    public class Animator : Behaviour { }
    public class Camera : Behaviour { }
    public class CanvasGroup : Behaviour { }
    public class Font : Object { }
    public class GUIStyle { }
    public class Light : Behaviour { }
    public class Renderer : Component { }
    public class LineRenderer : Renderer { }
    public class MeshRenderer : Renderer { }
    public class Material : Object { }
    public class Mesh : Object { }
    public class Texture : Object { }
    public class Texture2D : Texture { }
    public class RenderTexture : Texture { }
    public class Rigidbody : Component { }
    public class Sprite : Object { }
    public class ScriptableObject : Object { }
    public class TextEditor { }
}
