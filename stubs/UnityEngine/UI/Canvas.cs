// Stand-in for UnityEngine.Canvas (the uGUI root): only the canvas hierarchy, nothing is drawn.
namespace UnityEngine
{
    public partial class Canvas : Behaviour
    {
        // The outermost canvas among this one and its parents.
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }
    }
}
