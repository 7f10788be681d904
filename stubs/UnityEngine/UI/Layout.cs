// Stand-in for UnityEngine.UI's layout components (no Unity here): they keep their settings; there is no
// layout engine, so rebuilds do nothing and LayoutUtility reads LayoutElement values (or the text estimate).
using TMPro;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
        public int layoutPriority { get; set; } = 1;
    }

    [DisallowMultipleComponent, RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; } = TextAnchor.UpperLeft;
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childScaleWidth { get; set; }
        public bool childScaleHeight { get; set; }
        public bool reverseArrangement { get; set; }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Corner { UpperLeft, UpperRight, LowerLeft, LowerRight }
        public enum Axis { Horizontal, Vertical }
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        public Corner startCorner { get; set; }
        public Axis startAxis { get; set; }
        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;
    }

    [DisallowMultipleComponent, RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }

    // Min: the LayoutElement's value or 0. Preferred: the LayoutElement's, else the text estimate, else the min.
    // Flexible: the LayoutElement's or 0.
    public static class LayoutUtility
    {
        static LayoutElement Element(RectTransform rect)
        {
            if (rect == null) return null;
            LayoutElement best = null;
            foreach (var e in rect.GetComponents<LayoutElement>())
                if (e.isActiveAndEnabled && !e.ignoreLayout && (best == null || e.layoutPriority > best.layoutPriority)) best = e;
            return best;
        }
        static float Min(RectTransform rect, bool h) { var e = Element(rect); float v = e == null ? -1f : h ? e.minHeight : e.minWidth; return Mathf.Max(0f, v); }
        static float Preferred(RectTransform rect, bool h)
        {
            var e = Element(rect);
            float v = e == null ? -1f : h ? e.preferredHeight : e.preferredWidth;
            if (v < 0f && rect != null)
            {
                var text = rect.GetComponent<TMP_Text>();
                if (text != null && text.isActiveAndEnabled) v = h ? text.preferredHeight : text.preferredWidth;
            }
            return Mathf.Max(Min(rect, h), v);
        }
        static float Flexible(RectTransform rect, bool h) { var e = Element(rect); float v = e == null ? -1f : h ? e.flexibleHeight : e.flexibleWidth; return Mathf.Max(0f, v); }

        public static float GetMinWidth(RectTransform rect) => Min(rect, false);
        public static float GetMinHeight(RectTransform rect) => Min(rect, true);
        public static float GetPreferredWidth(RectTransform rect) => Preferred(rect, false);
        public static float GetPreferredHeight(RectTransform rect) => Preferred(rect, true);
        public static float GetFlexibleWidth(RectTransform rect) => Flexible(rect, false);
        public static float GetFlexibleHeight(RectTransform rect) => Flexible(rect, true);
    }
}
