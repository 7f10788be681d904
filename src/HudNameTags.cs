/*
 * Draws a colored name label over each live tank the camera can see, using a pool of tag objects
 * that only grows. LateUpdate walks ActorRegistry.All and skips menu bots, dead tanks and, in
 * cockpit view, the local player. Each tank that projects is handed to the next pool slot in
 * order. HideFrom then hides every slot past that count and stores the count in m_Used, which
 * bounds the desktop re-projection in OnWillRenderCanvases. A change of XR state runs SwitchMode
 * before any tag is placed, so the tags move between the shared overlay canvas and their own world
 * canvases before Apply positions them.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeTank
{
    /// <summary>
    /// Name tags above every live tank, taken from ActorRegistry. LateUpdate
    /// picks and styles the tags each frame; on desktop they are projected
    /// again right before the canvases render, so they follow the camera.
    ///
    /// VR: the tags leave the overlay and each one lives on its own
    /// WORLD-SPACE canvas above its tank, turned away from the camera and
    /// scaled with distance.
    /// </summary>
    public sealed class HudNameTags : MonoBehaviour
    {
        const float HeightAboveTank = 9.5f;
        /// <summary>
        /// World-canvas scale per unit of camera distance. At 50 units the scale is 0.055, so the
        /// 360-wide tag canvas spans about 19.8 units.
        /// </summary>
        const float VrScalePerDistance = 0.0011f;
        const float FontSize = 26f;
        /// <summary>
        /// How many pixels past each screen edge a tag's point may lie before the tag is dropped.
        /// On a 1920-wide screen, x from -80 to 2000 is accepted.
        /// </summary>
        const float ScreenMargin = 80f;
        const float NearDistance = 35f;
        const float FarDistance = 120f;
        /// <summary>
        /// Desktop scale ramp: depth up to NearDistance gives 1, depth from FarDistance on gives
        /// 0.72. At depth 77.5, InverseLerp gives 0.5 and the scale is 0.86.
        /// </summary>
        const float FarScale = 0.72f;

        RectTransform m_CanvasRect;
        bool          m_Vr;
        /// <summary>
        /// Number of leading m_Tags slots that hold a tank this frame. Only HideFrom sets it, and
        /// OnWillRenderCanvases re-projects exactly these slots.
        /// </summary>
        int           m_Used;
        /// <summary>
        /// The delegate is cached so that OnDisable removes the same instance that OnEnable added.
        /// </summary>
        Canvas.WillRenderCanvases m_OnWillRender;

        sealed class Tag
        {
            public RectTransform Rt;
            public TextMeshProUGUI Text;
            public GameObject Go;
            public TankActor Tank;
            public string ShownName;
            /// <summary>
            /// int.MinValue acts as "no color applied yet", so the first Apply normally writes the
            /// text and outline colors.
            /// </summary>
            public int ShownColor = int.MinValue;
            public bool Shown;
            public RectTransform World; // null while on the overlay
        }
        /// <summary>
        /// The pool only grows, and the tag at index i is named "Name Tag i". Slots are reused in
        /// order each frame.
        /// </summary>
        readonly List<Tag> m_Tags = new List<Tag>();

        /// <summary>
        /// m_CanvasRect is assigned after AddComponent, so OnEnable runs before it exists.
        /// LateUpdate and OnWillRenderCanvases both guard against a null canvas rect.
        /// </summary>
        public static HudNameTags Create()
        {
            var canvas = HudStyle.CreatePassiveCanvas("WeTank Name Tags", order: 2);
            var tags = canvas.gameObject.AddComponent<HudNameTags>();
            tags.m_CanvasRect = canvas.transform as RectTransform;
            return tags;
        }

        void OnEnable()
        {
            if (m_OnWillRender == null)
                m_OnWillRender = OnWillRenderCanvases;
            Canvas.willRenderCanvases += m_OnWillRender;
        }

        void OnDisable()
        {
            if (m_OnWillRender != null)
                Canvas.willRenderCanvases -= m_OnWillRender;
        }

        void LateUpdate()
        {
            var cam = SceneRefs.MainCamera;
            // With no session or no usable camera, every tag is hidden and m_Used drops to 0, so
            // the render-time re-projection also stops.
            if (!GameFlow.InSession || cam == null || !cam.isActiveAndEnabled
                || m_CanvasRect == null)
            {
                HideFrom(0);
                return;
            }

            bool vr = XrRig.IsActive;
            // The mode switch runs before any Apply, so the tags are already on the right kind of
            // canvas when they are placed.
            if (vr != m_Vr)
                SwitchMode(vr);

            var local = ActorRegistry.LocalPlayer;
            var cc = CameraController.Instance;
            bool cockpit = cc != null && cc.InCockpit;
            var actors = ActorRegistry.All;
            int used = 0;
            for (int i = 0; i < actors.Count; i++)
            {
                var tank = actors[i];
                if (tank == null || tank.Kind == TankKind.MenuBot || !tank.IsAlive)
                    continue;
                if (cockpit && tank == local)
                    continue;
                // A tank that fails to project gets no slot this frame, so slots stay packed at
                // the front of the pool.
                if (!Project(cam, tank, out var pos, out float depth))
                    continue;

                // used rises by exactly one per accepted tank, so when it reaches m_Tags.Count,
                // CreateTag appends the next slot at that same index.
                var tag = used < m_Tags.Count ? m_Tags[used] : CreateTag(used);
                used++;
                Apply(tag, tank, pos, depth);
            }
            HideFrom(used);
        }

        // ---- re-project right before the passive canvas renders ----
        // Desktop only: in VR the tags sit on world canvases placed in
        // LateUpdate.

        void OnWillRenderCanvases()
        {
            if (m_Used == 0 || m_Vr)
                return;
            var cam = SceneRefs.MainCamera;
            if (cam == null || m_CanvasRect == null)
                return;
            for (int i = 0; i < m_Used; i++)
            {
                var tag = m_Tags[i];
                // The tags are projected again with the current camera pose, so a camera that
                // moves after LateUpdate doesn't leave them a frame behind.
                if (tag.Tank != null
                    && Project(cam, tag.Tank, out var pos, out float depth))
                    Place(tag, pos, depth);
            }
        }

        /// <summary>Desktop: true when the tag's point is in front of the
        /// camera and near the screen, with its position on the canvas.
        /// VR: true unless the point is right at the camera; the tag then
        /// belongs on its world canvas, so no canvas position is computed.</summary>
        bool Project(Camera cam, TankActor tank, out Vector2 position, out float depth)
        {
            if (m_Vr)
            {
                // In VR, depth is the straight-line distance to the head point, not the screen z,
                // and it is used only as a gate here.
                var head = tank.transform.position + Vector3.up * HeightAboveTank;
                depth = Vector3.Distance(cam.transform.position, head);
                position = Vector2.zero;
                return depth > 0.05f;
            }

            // Screen z is the distance in front of the camera. Points behind the camera, or within
            // 0.05 of it, are rejected.
            var s = cam.WorldToScreenPoint(
                tank.transform.position + Vector3.up * HeightAboveTank);
            depth = s.z;
            position = Vector2.zero;
            if (s.z <= 0.05f)
                return false;
            if (s.x < -ScreenMargin || s.x > Screen.width + ScreenMargin ||
                s.y < -ScreenMargin || s.y > Screen.height + ScreenMargin)
                return false;
            // The null camera maps the screen point as for a screen-space overlay canvas. The call
            // returns false when the point can't be mapped onto the plane.
            return RectTransformUtility.ScreenPointToLocalPointInRectangle(
                m_CanvasRect, s, null, out position);
        }

        void Apply(Tag tag, TankActor tank, Vector2 position, float depth)
        {
            tag.Tank = tank;

            string name = tank.DisplayName;
            // string.Equals accepts null, and a null name is shown as empty text. The text is only
            // rewritten when the name changes.
            if (!string.Equals(name, tag.ShownName))
            {
                tag.ShownName = name;
                tag.Text.text = name ?? string.Empty;
            }

            int color = tank.ColorIndex;
            if (color != tag.ShownColor)
            {
                tag.ShownColor = color;
                // A negative ColorIndex means white. The outline color is derived from whichever
                // fill color is chosen.
                var c = color >= 0 ? Palette.Get(color) : Color.white;
                tag.Text.color = c;
                tag.Text.outlineColor = HudStyle.OutlineFor(c);
            }

            if (m_Vr)
                PlaceWorld(tag, tank);
            else
                Place(tag, position, depth);
            if (!tag.Shown)
            {
                tag.Shown = true;
                tag.Go.SetActive(true);
            }
        }

        static void Place(Tag tag, Vector2 position, float depth)
        {
            // Moves under 0.1 canvas units (0.01 squared) are skipped, so the RectTransform is not
            // touched each frame for a still tank.
            if ((tag.Rt.anchoredPosition - position).sqrMagnitude > 0.01f)
                tag.Rt.anchoredPosition = position;
            float scale = Mathf.Lerp(1f, FarScale,
                Mathf.InverseLerp(NearDistance, FarDistance, depth));
            HudStyle.SetScale(tag.Rt, scale);
        }

        /// <summary>
        /// Clears Tank on every slot from index on and deactivates only those currently shown. It
        /// records index as the new m_Used.
        /// </summary>
        void HideFrom(int index)
        {
            for (int i = index; i < m_Tags.Count; i++)
            {
                var tag = m_Tags[i];
                tag.Tank = null;
                if (tag.Shown)
                {
                    tag.Shown = false;
                    tag.Go.SetActive(false);
                }
            }
            m_Used = index;
        }

        // ---- VR world-space mode ----

        /// <summary>Puts the tag's world canvas above the tank, turned away
        /// from the camera and scaled with distance so it keeps its size
        /// on screen.</summary>
        static void PlaceWorld(Tag tag, TankActor tank)
        {
            var cam = SceneRefs.MainCamera;
            // PlaceWorld runs only for tags that ToWorld has already given a world canvas.
            if (tag.World == null || cam == null)
                return;
            var to = tank.transform.position + Vector3.up * HeightAboveTank;
            var from = cam.transform.position;
            var diff = to - from;
            float dist = diff.magnitude;
            if (dist < 0.01f)
                return;
            // The canvas forward points from the camera toward the tag, which is the side from
            // which a world-space UI canvas reads correctly.
            tag.World.SetPositionAndRotation(to,
                Quaternion.LookRotation(diff / dist, Vector3.up));
            float s = dist * VrScalePerDistance;
            tag.World.localScale = new Vector3(s, s, s);
        }

        void SwitchMode(bool vr)
        {
            // Hiding every tag first leaves m_Used at 0. LateUpdate shows them again later in the
            // same frame, once they are on their new parents.
            HideFrom(0);
            m_Vr = vr;
            var canvas = m_CanvasRect != null
                ? m_CanvasRect.GetComponent<Canvas>() : null;
            for (int i = 0; i < m_Tags.Count; i++)
            {
                var tag = m_Tags[i];
                if (vr)
                {
                    ToWorld(tag);
                    continue;
                }
                // The rect is put back on the overlay without keeping its world position, and its
                // world canvas is destroyed. ToWorld builds a new one when VR returns.
                tag.Rt.SetParent(m_CanvasRect, false);
                tag.Rt.localRotation = Quaternion.identity;
                if (tag.World != null)
                {
                    Destroy(tag.World.gameObject);
                    tag.World = null;
                }
            }
            // The overlay canvas stays off while the tags are in the world.
            if (canvas != null)
                canvas.enabled = !vr;
        }

        /// <summary>
        /// Gives a tag its own world-space canvas, once, on the XR UI layer. The canvas survives
        /// scene loads and is destroyed only in SwitchMode.
        /// </summary>
        static void ToWorld(Tag tag)
        {
            if (tag.World == null)
            {
                var go = new GameObject("VR " + tag.Go.name, typeof(RectTransform));
                go.layer = XrRig.UiLayer;
                Object.DontDestroyOnLoad(go);
                var canvas = go.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.WorldSpace;
                canvas.sortingOrder = 2;
                tag.World = go.transform as RectTransform;
                tag.World.sizeDelta = new Vector2(360f, 40f);
            }
            // Centered anchors with a bottom pivot put the text's bottom edge at the canvas
            // center, which PlaceWorld sets at the head point, so the name sits above the tank.
            tag.Rt.SetParent(tag.World, false);
            tag.Rt.anchorMin = tag.Rt.anchorMax = new Vector2(0.5f, 0.5f);
            tag.Rt.pivot = new Vector2(0.5f, 0f);
            tag.Rt.anchoredPosition = Vector2.zero;
            tag.Rt.localScale = Vector3.one;
            tag.Rt.localRotation = Quaternion.identity;
        }

        /// <summary>
        /// Builds an empty TMP label on the overlay canvas and keeps it inactive until Apply shows
        /// it. In VR it is moved straight onto a world canvas, so late pool growth matches the
        /// current mode.
        /// </summary>
        Tag CreateTag(int index)
        {
            var tag = new Tag();
            tag.Text = UIKit.Title(m_CanvasRect, "", FontSize, Color.white,
                TextAlignmentOptions.Bottom, 0.25f, "Name Tag " + index);
            tag.Rt = tag.Text.rectTransform;
            UIKit.Place(tag.Rt, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0f),
                Vector2.zero, new Vector2(360f, 40f));
            tag.Go = tag.Rt.gameObject;
            tag.Go.SetActive(false);
            m_Tags.Add(tag);
            if (m_Vr)
                ToWorld(tag);
            return tag;
        }
    }
}
