// Stand-in for the canvas side of Unity's UI: Canvas, CanvasGroup and the text enums (UnityEngine),
// CanvasScaler, GraphicRaycaster and the layout groups (UnityEngine.UI). They hold their values.
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera }
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { UpperLeft = 0, MiddleCenter = 4 }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
        public Camera worldCamera;
        public float planeDistance = 100;

        // True when no enabled Canvas sits above this one.
        public bool isRootCanvas
        {
            get
            {
                for (var t = transform.parent; t != null; t = t.parent)
                {
                    var above = t.GetComponent<Canvas>();
                    if (above != null && above.enabled)
                        return false;
                }
                return true;
            }
        }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1;
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }

        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new Vector2(800, 600);
        public float matchWidthOrHeight;
    }

    public class GraphicRaycaster : BaseRaycaster
    {
    }

    /// <summary>
    /// In this stub no child is sized or placed, unlike Unity, where a layout group sets its
    /// children's RectTransforms from these values.
    /// </summary>
    public abstract class LayoutGroup : UIBehaviour
    {
        public TextAnchor childAlignment;
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childControlWidth = true;
        public bool childControlHeight = true;
        public bool childForceExpandWidth = true;
        public bool childForceExpandHeight = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }
}
