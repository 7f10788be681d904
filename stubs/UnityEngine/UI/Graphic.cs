// Stand-in for UnityEngine.UI's graphics (no Unity here): Graphic/Image/RawImage state, Outline/Shadow settings,
// CanvasScaler (scale factor from the screen) and GraphicRaycaster (hit tests of the canvas's graphics).
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform)), DisallowMultipleComponent]
    public abstract class Graphic : UIBehaviour
    {
        Color m_Color = Color.white;
        public virtual Color color { get => m_Color; set => m_Color = value; }
        public virtual bool raycastTarget { get; set; } = true;
        /// <summary>
        /// Null until set here, unlike Unity, whose material getter falls back to the default
        /// material when none is assigned.
        /// </summary>
        public virtual Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;

        // The nearest enabled canvas above (or on) this object.
        public Canvas canvas
        {
            get
            {
                foreach (var c in GetComponentsInParent<Canvas>(true)) if (c.isActiveAndEnabled) return c;
                return null;
            }
        }

        /// <summary>
        /// Does nothing here; Unity's SetAllDirty marks the graphic's layout, vertices and material
        /// for rebuild.
        /// </summary>
        public virtual void SetAllDirty() { }

        // Walks up the parents asking each ICanvasRaycastFilter (CanvasGroup: blocksRaycasts) as Unity does.
        public virtual bool Raycast(Vector2 sp, Camera eventCamera)
        {
            if (!isActiveAndEnabled) return false;
            bool ignoreParentGroups = false;
            for (var t = transform; t != null; t = t.parent)
            {
                bool stop = false;
                foreach (var component in t.GetComponents<Component>())
                {
                    if (component is Canvas cv && cv.overrideSorting) stop = true;
                    if (!(component is ICanvasRaycastFilter filter)) continue;
                    bool valid = true;
                    if (component is CanvasGroup group)
                    {
                        if (!group.enabled) continue;
                        if (!ignoreParentGroups && group.ignoreParentGroups) { ignoreParentGroups = true; valid = filter.IsRaycastLocationValid(sp, eventCamera); }
                        else if (!ignoreParentGroups) valid = filter.IsRaycastLocationValid(sp, eventCamera);
                    }
                    else valid = filter.IsRaycastLocationValid(sp, eventCamera);
                    if (!valid) return false;
                }
                if (stop) break;
            }
            return true;
        }
    }

    /// <summary>
    /// Empty here: Unity's MaskableGraphic adds the maskable flag plus stencil and RectMask2D
    /// clipping, so no mask ever limits these graphics.
    /// </summary>
    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum Origin360 { Bottom, Right, Top, Left }

        float m_FillAmount = 1f;
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = Mathf.Clamp01(value); }
        public bool fillClockwise { get; set; } = true;
        public int fillOrigin { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    /// <summary>
    /// Unity's mesh effects rewrite the graphic's mesh in ModifyMesh; this stub declares none, so
    /// Shadow and Outline only hold their settings and draw nothing.
    /// </summary>
    public abstract class BaseMeshEffect : UIBehaviour
    {
        public Graphic graphic => GetComponent<Graphic>();
    }

    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public class Outline : Shadow { }

    [RequireComponent(typeof(Canvas)), DisallowMultipleComponent]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }

        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;
        public float scaleFactor { get; set; } = 1f;
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }

        // Unity's formula: ScaleWithScreenSize blends the width and height ratios in log space.
        internal float ComputeScaleFactor()
        {
            // ConstantPixelSize and ConstantPhysicalSize both return scaleFactor here; Unity's
            // ConstantPhysicalSize derives the factor from the screen's DPI instead.
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return scaleFactor;
            var r = referenceResolution;
            if (r.x <= 0f || r.y <= 0f) return 1f;
            float w = Screen.width / r.x, h = Screen.height / r.y;
            switch (screenMatchMode)
            {
                case ScreenMatchMode.Expand: return Mathf.Min(w, h);
                case ScreenMatchMode.Shrink: return Mathf.Max(w, h);
                default:
                    double lw = System.Math.Log(w, 2), lh = System.Math.Log(h, 2);
                    return (float)System.Math.Pow(2, lw + (lh - lw) * Mathf.Clamp01(matchWidthOrHeight));
            }
        }

        // Unity resets the canvas to 1 when its scaler goes off.
        protected override void OnDisable() { var c = GetComponent<Canvas>(); if (c != null) c.m_ScaleFactor = 1f; }
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        /// <summary>
        /// No blockingObjects here: in Unity, 2D or 3D colliders in front of the canvas can be set
        /// to block these hits, while here nothing blocks them.
        /// </summary>
        public bool ignoreReversedGraphics { get; set; } = true;

        Canvas canvas => GetComponent<Canvas>();
        bool Overlay(Canvas c) => c.renderMode == RenderMode.ScreenSpaceOverlay || (c.renderMode == RenderMode.ScreenSpaceCamera && c.worldCamera == null);

        public override Camera eventCamera
        {
            get
            {
                var c = canvas;
                if (c == null || Overlay(c)) return null;
                return c.worldCamera != null ? c.worldCamera : Camera.main;
            }
        }
        public override int sortOrderPriority { get { var c = canvas; return c != null && c.renderMode == RenderMode.ScreenSpaceOverlay ? c.sortingOrder : int.MinValue; } }

        // The canvas's graphics in draw order (later siblings draw on top); nested canvases raycast themselves.
        static void Collect(Transform t, Canvas owner, List<Graphic> into)
        {
            if (!t.gameObject.activeSelf) return;
            if (t != owner.transform && t.GetComponent<Canvas>() != null) return;
            foreach (var g in t.GetComponents<Graphic>()) into.Add(g);
            for (int i = 0; i < t.childCount; i++) Collect(t.GetChild(i), owner, into);
        }

        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var c = canvas;
            if (c == null || !c.isActiveAndEnabled) return;
            Canvas.SyncRootOf(c.transform);
            var cam = eventCamera;
            Vector2 pos = eventData.position;
            float w = cam != null ? cam.pixelWidth : Screen.width, h = cam != null ? cam.pixelHeight : Screen.height;
            if (pos.x < 0f || pos.x > w || pos.y < 0f || pos.y > h) return;

            var graphics = new List<Graphic>();
            Collect(c.transform, c, graphics);
            // A graphic's depth here is its place in the collection; Unity uses the
            // CanvasRenderer's absolute depth and skips graphics that are not yet drawn or are
            // culled.
            var hits = new List<(Graphic g, int depth)>();
            for (int i = 0; i < graphics.Count; i++)
            {
                var g = graphics[i];
                if (!g.raycastTarget || !g.isActiveAndEnabled || g.rectTransform == null) continue;
                if (!RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, pos, cam)) continue;
                if (cam != null && cam.WorldToScreenPoint(g.rectTransform.position).z > cam.farClipPlane) continue;
                if (g.Raycast(pos, cam)) hits.Add((g, i));
            }
            hits.Sort((a, b) => b.depth.CompareTo(a.depth));

            var ray = cam != null ? cam.ScreenPointToRay(pos) : default;
            foreach (var (g, depth) in hits)
            {
                var t = g.transform;
                if (ignoreReversedGraphics)
                {
                    bool facing = cam == null
                        ? Vector3.Dot(Vector3.forward, t.forward) > 0f
                        : Vector3.Dot(t.position - cam.transform.position - cam.transform.forward * cam.nearClipPlane, t.forward) >= 0f;
                    if (!facing) continue;
                }
                float distance = 0f;
                if (cam != null && !Overlay(c))
                {
                    distance = Vector3.Dot(t.forward, t.position - ray.origin) / Vector3.Dot(t.forward, ray.direction);
                    if (distance < 0f) continue;
                }
                resultAppendList.Add(new RaycastResult
                {
                    gameObject = g.gameObject, module = this, distance = distance, screenPosition = pos,
                    index = resultAppendList.Count, depth = depth, sortingOrder = c.sortingOrder,
                    worldPosition = ray.origin + ray.direction * distance,
                });
            }
        }
    }
}
