// Stand-in for TextMeshPro. Placeholder skeleton; filled in by the Unity UI stand-in work.
namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic { public string text; }
    public class TMP_FontAsset : UnityEngine.Object { }
    public class TMP_InputField : UnityEngine.UI.Selectable { public string text; }
}
