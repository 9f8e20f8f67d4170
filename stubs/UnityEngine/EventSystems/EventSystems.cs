// Stand-in for UnityEngine.EventSystems (EventSystem): the selected UI object; no UI raycasting.
namespace UnityEngine.EventSystems
{
    public partial class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject { get; private set; }

        public void SetSelectedGameObject(GameObject selected) { currentSelectedGameObject = selected; }

        // Nothing is drawn by uGUI here, so the pointer is never over a uGUI object.
        public bool IsPointerOverGameObject() { return false; }

        private void OnEnable() { if (current == null) current = this; }
        private void OnDisable() { if (current == this) current = null; }
    }
}
