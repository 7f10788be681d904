// Stand-in for UnityEngine.UI's layout components (no Unity here): Unity's layout rules for the horizontal,
// vertical and grid groups and the content size fitter, run over every canvas before it "renders" and on
// ForceRebuildLayoutImmediate. Layout sizes come from LayoutElement, texts (the estimate), images and groups.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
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
        internal Vector2 m_Min, m_Preferred, m_Flexible = new Vector2(-1f, -1f);

        protected RectTransform rectTransform => (RectTransform)transform;
        internal abstract void CalcAlongAxis(int axis);
        internal abstract void SetAlongAxis(int axis);

        // Active children that take part (a LayoutElement with ignoreLayout opts out).
        protected List<RectTransform> rectChildren
        {
            get
            {
                var list = new List<RectTransform>();
                for (int i = 0; i < transform.childCount; i++)
                {
                    if (!(transform.GetChild(i) is RectTransform c) || !c.gameObject.activeInHierarchy) continue;
                    var le = c.GetComponent<LayoutElement>();
                    if (le != null && le.isActiveAndEnabled && le.ignoreLayout) continue;
                    list.Add(c);
                }
                return list;
            }
        }
        protected float Padding(int axis) => axis == 0 ? padding.horizontal : padding.vertical;
        protected float Alignment(int axis) => axis == 0 ? (int)childAlignment % 3 * 0.5f : (int)childAlignment / 3 * 0.5f;
        protected float StartOffset(int axis, float required)
        {
            float surplus = rectTransform.rect.size[axis] - required - Padding(axis);
            return (axis == 0 ? padding.left : padding.top) + surplus * Alignment(axis);
        }

        // Unity's SetInsetAndSizeFromParentEdge from the left (x) or top (y) edge.
        protected static void SetChild(RectTransform rt, int axis, float pos, float size)
        {
            var a = rt.anchorMin; a[axis] = axis == 0 ? 0f : 1f; rt.anchorMin = a;
            a = rt.anchorMax; a[axis] = axis == 0 ? 0f : 1f; rt.anchorMax = a;
            var sd = rt.sizeDelta; sd[axis] = size; rt.sizeDelta = sd;
            var p = rt.anchoredPosition;
            p[axis] = axis == 0 ? pos + size * rt.pivot.x : -pos - size * (1f - rt.pivot.y);
            rt.anchoredPosition = p;
        }
    }

    /// <summary>
    /// Unity's group also offers child scaling and reversed order; here a child's scale never
    /// enters the sizes and children always go in sibling order.
    /// </summary>
    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        protected abstract bool vertical { get; }

        void ChildSizes(RectTransform c, int axis, out float min, out float preferred, out float flexible)
        {
            bool control = axis == 0 ? childControlWidth : childControlHeight;
            if (!control) { min = preferred = c.sizeDelta[axis]; flexible = 0f; }
            else { min = LayoutUtility.GetMinSize(c, axis); preferred = LayoutUtility.GetPreferredSize(c, axis); flexible = LayoutUtility.GetFlexibleSize(c, axis); }
            if (axis == 0 ? childForceExpandWidth : childForceExpandHeight) flexible = Mathf.Max(flexible, 1f);
        }

        internal override void CalcAlongAxis(int axis)
        {
            float pad = Padding(axis), totalMin = pad, totalPreferred = pad, totalFlexible = 0f;
            bool across = vertical ^ (axis == 1);
            var children = rectChildren;
            foreach (var c in children)
            {
                ChildSizes(c, axis, out float min, out float preferred, out float flexible);
                if (across) { totalMin = Mathf.Max(min + pad, totalMin); totalPreferred = Mathf.Max(preferred + pad, totalPreferred); totalFlexible = Mathf.Max(flexible, totalFlexible); }
                else { totalMin += min + spacing; totalPreferred += preferred + spacing; totalFlexible += flexible; }
            }
            if (!across && children.Count > 0) { totalMin -= spacing; totalPreferred -= spacing; }
            m_Min[axis] = totalMin; m_Preferred[axis] = Mathf.Max(totalMin, totalPreferred); m_Flexible[axis] = totalFlexible;
        }

        internal override void SetAlongAxis(int axis)
        {
            float size = rectTransform.rect.size[axis];
            bool control = axis == 0 ? childControlWidth : childControlHeight;
            float align = Alignment(axis);
            var children = rectChildren;
            if (vertical ^ (axis == 1))
            {
                float inner = size - Padding(axis);
                foreach (var c in children)
                {
                    ChildSizes(c, axis, out float min, out float preferred, out float flexible);
                    float required = Mathf.Clamp(inner, min, flexible > 0f ? size : preferred);
                    float start = StartOffset(axis, required);
                    if (control) SetChild(c, axis, start, required);
                    else SetChild(c, axis, start + (required - c.sizeDelta[axis]) * align, c.sizeDelta[axis]);
                }
                return;
            }
            float pos = axis == 0 ? padding.left : padding.top, multiplier = 0f;
            float surplus = size - m_Preferred[axis];
            if (surplus > 0f)
            {
                if (m_Flexible[axis] == 0f) pos = StartOffset(axis, m_Preferred[axis] - Padding(axis));
                else if (m_Flexible[axis] > 0f) multiplier = surplus / m_Flexible[axis];
            }
            float lerp = m_Min[axis] != m_Preferred[axis] ? Mathf.Clamp01((size - m_Min[axis]) / (m_Preferred[axis] - m_Min[axis])) : 0f;
            foreach (var c in children)
            {
                ChildSizes(c, axis, out float min, out float preferred, out float flexible);
                float childSize = Mathf.Lerp(min, preferred, lerp) + flexible * multiplier;
                if (control) SetChild(c, axis, pos, childSize);
                else SetChild(c, axis, pos + (childSize - c.sizeDelta[axis]) * align, c.sizeDelta[axis]);
                pos += childSize + spacing;
            }
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { protected override bool vertical => false; }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { protected override bool vertical => true; }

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
        /// <summary>
        /// No lower bound here; Unity's setter raises values below 1 to 1, while a 0 here divides
        /// by zero in Count.
        /// </summary>
        public int constraintCount { get; set; } = 2;

        int Count(int axis, int n, float length)
        {
            if (constraint == Constraint.FixedColumnCount) return axis == 0 ? constraintCount : (n + constraintCount - 1) / constraintCount;
            if (constraint == Constraint.FixedRowCount) return axis == 1 ? constraintCount : (n + constraintCount - 1) / constraintCount;
            float cell = cellSize[axis] + spacing[axis];
            return cell <= 0f ? int.MaxValue : Mathf.Max(1, Mathf.FloorToInt((length - Padding(axis) + spacing[axis] + 0.001f) / cell));
        }

        internal override void CalcAlongAxis(int axis)
        {
            int n = rectChildren.Count;
            int minCount, prefCount;
            if (axis == 0 && constraint == Constraint.Flexible) { minCount = 1; prefCount = Mathf.CeilToInt((float)System.Math.Sqrt(n)); }
            else if (axis == 1 && constraint == Constraint.Flexible) minCount = prefCount = Mathf.CeilToInt(n / (float)Count(0, n, rectTransform.rect.width));
            else minCount = prefCount = Count(axis, n, 0f);
            m_Min[axis] = Padding(axis) + (cellSize[axis] + spacing[axis]) * minCount - spacing[axis];
            m_Preferred[axis] = Padding(axis) + (cellSize[axis] + spacing[axis]) * prefCount - spacing[axis];
            m_Flexible[axis] = -1f;
        }

        internal override void SetAlongAxis(int axis)
        {
            var children = rectChildren;
            if (axis == 0) { foreach (var c in children) { SetChild(c, 0, 0f, cellSize.x); SetChild(c, 1, 0f, cellSize.y); } return; }
            int n = children.Count;
            var size = rectTransform.rect.size;
            int countX = Count(0, n, size.x), countY = Count(1, n, size.y);
            int perMain = startAxis == Axis.Horizontal ? countX : countY;
            int actualX = startAxis == Axis.Horizontal ? Mathf.Clamp(countX, 1, n) : Mathf.Clamp(countX, 1, Mathf.CeilToInt(n / (float)perMain));
            int actualY = startAxis == Axis.Horizontal ? Mathf.Clamp(countY, 1, Mathf.CeilToInt(n / (float)perMain)) : Mathf.Clamp(countY, 1, n);
            float startX = StartOffset(0, actualX * cellSize.x + (actualX - 1) * spacing.x);
            float startY = StartOffset(1, actualY * cellSize.y + (actualY - 1) * spacing.y);
            for (int i = 0; i < n; i++)
            {
                int x = startAxis == Axis.Horizontal ? i % perMain : i / perMain;
                int y = startAxis == Axis.Horizontal ? i / perMain : i % perMain;
                if ((int)startCorner % 2 == 1) x = actualX - 1 - x;
                if ((int)startCorner / 2 == 1) y = actualY - 1 - y;
                SetChild(children[i], 0, startX + (cellSize.x + spacing.x) * x, cellSize.x);
                SetChild(children[i], 1, startY + (cellSize.y + spacing.y) * y, cellSize.y);
            }
        }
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
        [ModuleInitializer]
#pragma warning disable CA2255
        internal static void Hook() => Canvas.willRenderCanvases += RebuildAll;
#pragma warning restore CA2255

        static void RebuildAll()
        {
            foreach (var c in Object.FindObjectsOfType<Canvas>())
                if (c.isRootCanvas && c.transform is RectTransform rt) ForceRebuildLayoutImmediate(rt);
        }

        // Per axis: sizes bottom-up, then fitters and groups top-down (width first, so texts wrap at their width).
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null || !layoutRoot.gameObject.activeInHierarchy) return;
            for (int axis = 0; axis < 2; axis++) { Measure(layoutRoot, axis); Arrange(layoutRoot, axis); }
        }
        /// <summary>
        /// Empty here; in Unity this queues the nearest layout root for rebuild before the next
        /// render, while this stub rebuilds every root canvas in full each time canvases render.
        /// </summary>
        public static void MarkLayoutForRebuild(RectTransform rect) { }

        static void Measure(RectTransform rt, int axis)
        {
            for (int i = 0; i < rt.childCount; i++)
                if (rt.GetChild(i) is RectTransform c && c.gameObject.activeSelf) Measure(c, axis);
            foreach (var g in rt.GetComponents<LayoutGroup>()) if (g.isActiveAndEnabled) g.CalcAlongAxis(axis);
        }

        static void Arrange(RectTransform rt, int axis)
        {
            var fitter = rt.GetComponent<ContentSizeFitter>();
            if (fitter != null && fitter.isActiveAndEnabled)
            {
                var fit = axis == 0 ? fitter.horizontalFit : fitter.verticalFit;
                if (fit != ContentSizeFitter.FitMode.Unconstrained)
                {
                    // Unity's SetSizeWithCurrentAnchors: the size left once the anchors' stretch of the parent is taken.
                    float size = fit == ContentSizeFitter.FitMode.MinSize ? LayoutUtility.GetMinSize(rt, axis) : LayoutUtility.GetPreferredSize(rt, axis);
                    float parent = rt.parent is RectTransform p ? p.rect.size[axis] : 0f;
                    var sd = rt.sizeDelta; sd[axis] = size - parent * (rt.anchorMax[axis] - rt.anchorMin[axis]); rt.sizeDelta = sd;
                }
            }
            foreach (var g in rt.GetComponents<LayoutGroup>()) if (g.isActiveAndEnabled) g.SetAlongAxis(axis);
            for (int i = 0; i < rt.childCount; i++)
                if (rt.GetChild(i) is RectTransform c && c.gameObject.activeSelf) Arrange(c, axis);
        }
    }

    // Unity's GetLayoutProperty: the highest layoutPriority wins, equal priorities take the largest value, negatives are unset.
    public static class LayoutUtility
    {
        delegate float Prop(Component c, int axis);

        static float Get(RectTransform rect, int axis, Prop prop, float fallback)
        {
            if (rect == null) return 0f;
            float value = fallback; int best = int.MinValue;
            foreach (var c in rect.GetComponents<Component>())
            {
                if (!(c is Behaviour b) || !b.isActiveAndEnabled) continue;
                // Only these four types supply sizes here; Unity asks every enabled ILayoutElement
                // on the object, so any other such component adds nothing in this stub.
                int priority = c is LayoutElement le ? (le.ignoreLayout ? int.MinValue : le.layoutPriority) : c is LayoutGroup || c is TMP_Text || c is Image ? 0 : int.MinValue;
                if (priority == int.MinValue || priority < best) continue;
                float v = prop(c, axis);
                if (v < 0f) continue;
                if (priority > best) { value = v; best = priority; } else if (v > value) value = v;
            }
            return value;
        }

        static float MinOf(Component c, int axis) => c switch
        {
            LayoutElement e => axis == 0 ? e.minWidth : e.minHeight,
            LayoutGroup g => g.m_Min[axis],
            _ => 0f,
        };
        static float PreferredOf(Component c, int axis) => c switch
        {
            LayoutElement e => axis == 0 ? e.preferredWidth : e.preferredHeight,
            LayoutGroup g => g.m_Preferred[axis],
            TMP_Text t => axis == 0 ? t.preferredWidth : t.preferredHeight,
            Image i => ImageSize(i, axis),
            _ => -1f,
        };
        static float FlexibleOf(Component c, int axis) => c switch
        {
            LayoutElement e => axis == 0 ? e.flexibleWidth : e.flexibleHeight,
            LayoutGroup g => g.m_Flexible[axis],
            _ => -1f,
        };

        // Unity's Image: the sprite's size, or for sliced/tiled sprites the sum of its borders, in canvas units.
        static float ImageSize(Image image, int axis)
        {
            var s = image.sprite;
            if (s == null) return 0f;
            float ppu = s.pixelsPerUnit / 100f * image.pixelsPerUnitMultiplier; // the canvas's reference pixels per unit: 100
            if (ppu <= 0f) return 0f;
            if (image.type == Image.Type.Sliced || image.type == Image.Type.Tiled)
                return (axis == 0 ? s.border.x + s.border.z : s.border.y + s.border.w) / ppu;
            return (axis == 0 ? s.rect.width : s.rect.height) / ppu;
        }

        public static float GetMinSize(RectTransform rect, int axis) => Get(rect, axis, MinOf, 0f);
        public static float GetPreferredSize(RectTransform rect, int axis) => Mathf.Max(GetMinSize(rect, axis), Get(rect, axis, PreferredOf, 0f));
        public static float GetFlexibleSize(RectTransform rect, int axis) => Get(rect, axis, FlexibleOf, 0f);
        public static float GetMinWidth(RectTransform rect) => GetMinSize(rect, 0);
        public static float GetMinHeight(RectTransform rect) => GetMinSize(rect, 1);
        public static float GetPreferredWidth(RectTransform rect) => GetPreferredSize(rect, 0);
        public static float GetPreferredHeight(RectTransform rect) => GetPreferredSize(rect, 1);
        public static float GetFlexibleWidth(RectTransform rect) => GetFlexibleSize(rect, 0);
        public static float GetFlexibleHeight(RectTransform rect) => GetFlexibleSize(rect, 1);
    }
}
