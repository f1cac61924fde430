// Stands in for UnityEngine.UI (uGUI): the components the mod reads (an Image's sprite and colour),
// no canvas rendering.
namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public Material material { get; set; }
    }

    public class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        public Sprite sprite { get; set; }
        public Sprite overrideSprite { get; set; }
        public Type type { get; set; }
        public float fillAmount { get; set; } = 1f;
        public bool preserveAspect { get; set; }
    }

    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
    }
}
