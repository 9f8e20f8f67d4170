// Stand-in for UnityEngine.UI graphics (Graphic, Image, RawImage, Text, Mask, Shadow, Outline): state only, no drawing.
namespace UnityEngine.UI
{
    public partial class Graphic : MonoBehaviour
    {
        private Color _color = Color.white;

        public virtual Color color { get { return _color; } set { _color = value; } }
        /// <summary>
        /// In this stub the getter returns null when no material is set. uGUI's Graphic.material
        /// instead falls back to the graphic's default material.
        /// </summary>
        public virtual Material material { get; set; }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public partial class MaskableGraphic : Graphic { }

    public partial class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        private float _fillAmount = 1f;

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        public float fillAmount { get { return _fillAmount; } set { _fillAmount = Mathf.Clamp01(value); } }
    }

    public partial class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public partial class Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public Font font { get; set; }
        public FontStyle fontStyle { get; set; }
    }

    public partial class Mask : MonoBehaviour { }

    public partial class Shadow : MonoBehaviour { }

    public partial class Outline : Shadow { }
}
