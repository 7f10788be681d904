// Stand-in for UnityEngine's UI module (no Unity here): Canvas (overlay roots sized to the screen),
// CanvasGroup, RectTransformUtility and the UI enums. Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    [Flags]
    public enum AdditionalCanvasShaderChannels { None = 0, TexCoord1 = 1, TexCoord2 = 2, TexCoord3 = 4, Normal = 8, Tangent = 16 }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public interface ICanvasRaycastFilter { bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera); }

    [RequireComponent(typeof(RectTransform)), DisallowMultipleComponent]
    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases willRenderCanvases;
        static readonly List<Canvas> s_Canvases = new List<Canvas>();

        RenderMode m_RenderMode = RenderMode.ScreenSpaceOverlay;
        internal float m_ScaleFactor = 1f;

        static Canvas()
        {
            // A root overlay canvas is as big as the screen in its own units (screen / scaleFactor).
            RectTransform.s_RootSize = rt =>
            {
                var c = rt.GetComponent<Canvas>();
                if (c == null || c.m_RenderMode == RenderMode.WorldSpace || !c.isRootCanvas) return null;
                return new Vector2(Screen.width, Screen.height) / c.scaleFactor;
            };
        }

        internal override void OnAttached() { s_Canvases.Add(this); SyncOverlay(); }

        public RenderMode renderMode { get => m_RenderMode; set { m_RenderMode = value; SyncOverlay(); } }
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public float planeDistance { get; set; } = 100f;
        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }

        // Overlay roots take it from an enabled CanvasScaler; nested canvases share their root's.
        public float scaleFactor
        {
            get
            {
                var root = rootCanvas;
                if (root != this) return root.scaleFactor;
                var scaler = GetComponent<CanvasScaler>();
                if (scaler != null && scaler.enabled) return m_RenderMode == RenderMode.WorldSpace ? 1f : scaler.ComputeScaleFactor();
                return m_ScaleFactor;
            }
            set { if (value > 0f) m_ScaleFactor = value; }
        }

        public bool isRootCanvas => ParentCanvas() == null;
        public Canvas rootCanvas
        {
            get { var c = this; for (var p = ParentCanvas(); p != null; p = p.ParentCanvas()) c = p; return c; }
        }
        Canvas ParentCanvas()
        {
            for (var t = transform.parent; t != null; t = t.parent) { var c = t.GetComponent<Canvas>(); if (c != null) return c; }
            return null;
        }

        // An overlay root sits with its rect on the screen pixels: world units = screen pixels, scaled by scaleFactor.
        internal void SyncOverlay()
        {
            // Only world-space canvases are skipped, so a ScreenSpaceCamera root is laid out like
            // an overlay here, ignoring worldCamera and planeDistance; Unity places such a canvas
            // planeDistance in front of its worldCamera when one is set.
            if (m_Destroyed || m_RenderMode == RenderMode.WorldSpace || !(transform is RectTransform rt) || !isRootCanvas) return;
            float s = scaleFactor;
            var pos = new Vector3(Screen.width * rt.pivot.x, Screen.height * rt.pivot.y, 0f);
            if (rt.position != pos) rt.position = pos;
            if (rt.rotation != Quaternion.identity) rt.rotation = Quaternion.identity;
            var scale = new Vector3(s, s, s);
            if (rt.localScale != scale) rt.localScale = scale;
        }

        // Places the overlay root above t (if any) so screen-space maths on t is current.
        internal static void SyncRootOf(Transform t)
        {
            Canvas top = null;
            for (; t != null; t = t.parent) { var c = t.GetComponent<Canvas>(); if (c != null) top = c; }
            if (top != null) top.SyncOverlay();
        }

        internal static void SendWillRenderCanvases()
        {
            s_Canvases.RemoveAll(c => c == null);
            foreach (var c in s_Canvases.ToArray()) c.SyncOverlay();
            willRenderCanvases?.Invoke();
        }

        public static void ForceUpdateCanvases() => SendWillRenderCanvases();
    }

    [DisallowMultipleComponent]
    public sealed class CanvasGroup : Behaviour, ICanvasRaycastFilter
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
        public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) => blocksRaycasts;
    }

    public static class RectTransformUtility
    {
        // Without a camera the ray runs straight into the screen from z = -100 (overlay canvases).
        public static Ray ScreenPointToRay(Camera cam, Vector2 screenPos)
        {
            if (cam != null) return cam.ScreenPointToRay(screenPos);
            return new Ray(new Vector3(screenPos.x, screenPos.y, -100f), Vector3.forward);
        }

        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            Canvas.SyncRootOf(rect);
            var ray = ScreenPointToRay(cam, screenPoint);
            var plane = new Plane(rect.rotation * Vector3.back, rect.position);
            if (!plane.Raycast(ray, out float dist)) return false;
            worldPoint = ray.GetPoint(dist);
            return true;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out var world)) return false;
            localPoint = rect.InverseTransformPoint(world);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) =>
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var local) && rect.rect.Contains(local);
    }
}
