// Stand-in for Unity's UI package (UnityEngine.UI): the graphics hold their settings; nothing is drawn.
namespace UnityEngine.UI;

public abstract class Graphic : MonoBehaviour
{
    internal override bool NeedsRect => true;
    /// <summary>
    /// Setting the color only stores it here; Unity's Graphic also marks its vertices dirty for a
    /// redraw when the color changes.
    /// </summary>
    public virtual Color color { get; set; } = new(1f, 1f, 1f);
    public bool raycastTarget { get; set; } = true;
    public RectTransform rectTransform => (RectTransform)transform;
}

public abstract class MaskableGraphic : Graphic { }

public sealed class Image : MaskableGraphic
{
    public enum Type { Simple, Sliced, Tiled, Filled }
    public Sprite? sprite { get; set; }
    public Type type { get; set; }
}

public sealed class RawImage : MaskableGraphic
{
    public Texture? texture { get; set; }
    public Rect uvRect { get; set; } = new(0f, 0f, 1f, 1f);
}

public sealed class CanvasScaler : MonoBehaviour
{
    public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
    public ScaleMode uiScaleMode { get; set; }
    public Vector2 referenceResolution { get; set; } = new(800f, 600f);
    public float matchWidthOrHeight { get; set; }
}

public sealed class RectMask2D : MonoBehaviour
{
    internal override bool NeedsRect => true;
}
