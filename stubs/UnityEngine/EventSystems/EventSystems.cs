// Stand-in for UnityEngine.EventSystems. Placeholder skeleton; filled in by the Unity UI stand-in work.
namespace UnityEngine.EventSystems
{
    public class EventSystem : UnityEngine.MonoBehaviour { public static EventSystem current; }
}
