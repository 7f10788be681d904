// Stand-in for UnityEngine's RectTransform (no Unity here): anchors, pivot, size and the rect they give.
using System;

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        // Size of a root RectTransform (no RectTransform parent); the Canvas sets it. Null result -> sizeDelta.
        internal static Func<RectTransform, Vector2?> s_RootSize;

        Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f), m_AnchorMax = new Vector2(0.5f, 0.5f), m_Pivot = new Vector2(0.5f, 0.5f);
        Vector2 m_AnchoredPosition, m_SizeDelta = new Vector2(100f, 100f);

        public Vector2 anchorMin { get => m_AnchorMin; set => m_AnchorMin = value; }
        public Vector2 anchorMax { get => m_AnchorMax; set => m_AnchorMax = value; }
        public Vector2 pivot { get => m_Pivot; set => m_Pivot = value; }
        public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }
        public Vector2 anchoredPosition { get => m_AnchoredPosition; set => m_AnchoredPosition = value; }
        public Vector2 offsetMin
        {
            get => m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set { var d = value - offsetMin; m_SizeDelta -= d; m_AnchoredPosition += Vector2.Scale(d, Vector2.one - m_Pivot); }
        }
        public Vector2 offsetMax
        {
            get => m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set { var d = value - offsetMax; m_SizeDelta += d; m_AnchoredPosition += Vector2.Scale(d, m_Pivot); }
        }

        // The parent's rect in its own space (zero-size at the origin when the parent is no RectTransform).
        Rect ParentRect => m_Parent is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);
        Vector2 Size(Rect parent)
        {
            if (!(m_Parent is RectTransform))
            {
                var root = s_RootSize?.Invoke(this);
                if (root.HasValue) return root.Value;
            }
            return Vector2.Scale(parent.size, m_AnchorMax - m_AnchorMin) + m_SizeDelta;
        }
        public Rect rect
        {
            get
            {
                var size = Size(ParentRect);
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }
        // Where anchoredPosition is measured from in the parent: the pivot-weighted point between the anchors.
        Vector2 AnchorReference()
        {
            var pr = ParentRect;
            var aMin = pr.position + Vector2.Scale(pr.size, m_AnchorMin);
            var aMax = pr.position + Vector2.Scale(pr.size, m_AnchorMax);
            return aMin + Vector2.Scale(aMax - aMin, m_Pivot);
        }
        internal override Vector3 LocalPos
        {
            get { var p = AnchorReference() + m_AnchoredPosition; return new Vector3(p.x, p.y, m_LocalPosition.z); }
            set { m_AnchoredPosition = (Vector2)value - AnchorReference(); m_LocalPosition = value; }
        }

        // Bottom-left, top-left, top-right, bottom-right of rect, in world space.
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            var m = localToWorldMatrix;
            corners[0] = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMin, 0f));
            corners[1] = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMax, 0f));
            corners[2] = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax, 0f));
            corners[3] = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMin, 0f));
        }
    }
}
