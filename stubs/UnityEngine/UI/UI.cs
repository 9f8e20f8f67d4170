// Stand-in for UnityEngine.UI. Placeholder skeleton; filled in by the Unity UI stand-in work.
namespace UnityEngine.UI
{
    public class Graphic : UnityEngine.MonoBehaviour { }
    public class Image : Graphic { }
    public class Text : Graphic { }
    public class Selectable : UnityEngine.MonoBehaviour { }
    public class Button : Selectable { }
    public class Toggle : Selectable { }
    public class Slider : Selectable { }
    public class Scrollbar : Selectable { }
}
