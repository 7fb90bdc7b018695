/*
 * Stand-in for Unity UI's layout parts: CanvasGroup, RectTransform sizing, the layout groups' settings,
 * ScrollRect (normalized positions read from and written to its content's place in the viewport),
 * and the rebuild of layout controllers. Text has no measured size here: content is as large as it was made.
 */
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public sealed partial class CanvasGroup : Behaviour
    {
        [SerializeField] float m_Alpha = 1f;
        [SerializeField] bool m_Interactable = true, m_IgnoreParentGroups;
        public float alpha { get => m_Alpha; set => m_Alpha = value; }
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        public bool ignoreParentGroups { get => m_IgnoreParentGroups; set => m_IgnoreParentGroups = value; }
    }

    public sealed partial class RectTransform
    {
        public enum Axis { Horizontal, Vertical }
        public void SetSizeWithCurrentAnchors(Axis axis, float size) => sizeDelta[(int)axis] = size;
    }

    [System.Flags] public enum DrivenTransformProperties { None = 0, SizeDeltaX = 1 << 12, SizeDeltaY = 1 << 13 }

    /// <summary>Marks the values a layout controller drives; only the editor reads it, so it keeps nothing.</summary>
    public struct DrivenRectTransformTracker
    {
        public void Add(Object driver, RectTransform rectTransform, DrivenTransformProperties drivenProperties) { }
        public void Clear() { }
    }
}

namespace UnityEngine.UI
{
    public interface ILayoutController { void SetLayoutHorizontal(); void SetLayoutVertical(); }
    public interface ILayoutSelfController : ILayoutController { }

    public static class LayoutRebuilder
    {
        static bool _rebuilding;
        /// <summary>Runs the enabled layout controllers of the rect at once, width first, then height.</summary>
        public static void MarkLayoutForRebuild(RectTransform rect)
        {
            // A call made during a rebuild is dropped, and the rebuild runs at once on this rect
            // alone, whereas Unity queues it for the next canvas update and starts from the
            // topmost layout group above the rect.
            if (rect == null || _rebuilding) return;
            _rebuilding = true;
            try
            {
                var controllers = rect.GetComponents<ILayoutController>();
                foreach (var c in controllers) if (!(c is Behaviour b) || b.isActiveAndEnabled) c.SetLayoutHorizontal();
                foreach (var c in controllers) if (!(c is Behaviour b) || b.isActiveAndEnabled) c.SetLayoutVertical();
            }
            finally { _rebuilding = false; }
        }
    }

    public static class LayoutUtility
    {
        /// <summary>
        /// Both give the rect's current size, whereas Unity asks its layout elements, so here text
        /// or nested groups never report more than the size they already have.
        /// </summary>
        public static float GetMinSize(RectTransform rect, int axis) => rect.rect.size[axis];
        public static float GetPreferredSize(RectTransform rect, int axis) => rect.rect.size[axis];
    }

    public abstract class LayoutGroup : UIBehaviour { }
    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        [SerializeField] protected float m_Spacing;
        public float spacing { get => m_Spacing; set => m_Spacing = value; }
    }
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Axis { Horizontal = 0 }
        public enum Constraint { Flexible = 0, FixedColumnCount = 1, FixedRowCount = 2 }
        [SerializeField] Vector2 m_Spacing;
        [SerializeField] Axis m_StartAxis;
        [SerializeField] Constraint m_Constraint;
        [SerializeField] int m_ConstraintCount = 2;
        public Vector2 spacing { get => m_Spacing; set => m_Spacing = value; }
        public Axis startAxis { get => m_StartAxis; set => m_StartAxis = value; }
        public Constraint constraint { get => m_Constraint; set => m_Constraint = value; }
        public int constraintCount { get => m_ConstraintCount; set => m_ConstraintCount = Mathf.Max(1, value); }
    }

    public class ScrollRect : UIBehaviour
    {
        [SerializeField] RectTransform m_Content, m_Viewport;
        public RectTransform content { get => m_Content; set => m_Content = value; }
        public RectTransform viewport { get => m_Viewport; set => m_Viewport = value; }
        RectTransform viewRect => m_Viewport != null ? m_Viewport : (RectTransform)transform;

        public float horizontalNormalizedPosition { get => GetNormalized(0); set => SetNormalized(value, 0); }
        public float verticalNormalizedPosition { get => GetNormalized(1); set => SetNormalized(value, 1); }

        // The content's lower edge in the viewport's space, with content placed directly under the viewport.
        float ContentMin(int axis) => m_Content.localPosition[axis] + m_Content.rect.min[axis];

        float GetNormalized(int axis)
        {
            float viewMin = viewRect.rect.min[axis], range = m_Content.rect.size[axis] - viewRect.rect.size[axis];
            if (range <= 0f) return viewMin > ContentMin(axis) ? 1f : 0f;
            return (viewMin - ContentMin(axis)) / range;
        }
        void SetNormalized(float value, int axis)
        {
            float range = m_Content.rect.size[axis] - viewRect.rect.size[axis];
            float shift = viewRect.rect.min[axis] - value * range - ContentMin(axis);
            if (float.IsNaN(shift)) return;
            var p = m_Content.localPosition;
            p[axis] += shift;
            m_Content.localPosition = p;
        }
    }
}
