/*
 * Wraps a canvas and its Frame rect as a HUD panel that can be moved. Every live panel is tracked
 * in the static s_All list. On desktop, the Frame sits at a saved center fraction of the root, or
 * at the default placement, and is kept inside the root rect. A drag calls BeginDrag, DragTo and
 * EndDrag in that order, and EndDrag saves the spot. In VR, EnterVr turns the root into a
 * pixel-to-meter billboard placed by the yaw/pitch/distance pose in m_Vr. RaycastVr, SetVrHover
 * and SetVrGrabbed support pointing at a panel and grabbing it, and SetVrPose plus SaveVrLayout
 * move and store the pose. The canvas is shown when a caller asks for it or while the HUD is being
 * edited on desktop.
 */
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeTank
{
    /// <summary>
    /// A HUD panel on its own canvas that the player can move around.
    /// While the HUD is being edited on desktop, every panel shows a drag
    /// handle and its spot is saved in a PlayerPrefs key.
    ///
    /// VR: the canvas root becomes a billboard placed at a yaw / pitch /
    /// distance pose around the seat. It is highlighted while a controller
    /// points at it or holds it, and its pose is saved separately.
    /// </summary>
    public sealed class HudPanel : MonoBehaviour
    {
        /// <summary>
        /// Initialize adds each panel here, and OnDestroy removes it again.
        /// </summary>
        static readonly List<HudPanel> s_All = new List<HudPanel>();
        public static IReadOnlyList<HudPanel> All => s_All;

        /// <summary>
        /// Root scale in VR: a panel 400 units wide becomes 0.36 world units wide.
        /// </summary>
        public const float VrMetersPerPixel = 0.0009f;
        const float EditPadding = 8f;
        const float VrPadding = 10f;
        /// <summary>
        /// The desktop spot is stored under prefix + Id and the VR pose under prefix + Id + ".vr".
        /// </summary>
        const string KeyPrefix = "wtt.hud.";

        RectTransform     m_Root;
        Vector2           m_DefaultAnchor;
        Vector2           m_DefaultPivot;
        Vector2           m_DefaultOffset;
        Vector2           m_Size;

        Vector3           m_DefaultVr;       // yaw, pitch, meters
        /// <summary>
        /// The current VR pose, in the same yaw/pitch/distance order as the default. It is loaded
        /// once in Initialize and changed by SetVrPose and ResetLayout.
        /// </summary>
        Vector3           m_Vr;
        /// <summary>
        /// The visibility asked for through SetVisible. Desktop editing can show the canvas even
        /// when this is false.
        /// </summary>
        bool              m_Wanted;
        bool              m_InVr;
        public string Id { get; private set; }
        public string Title { get; private set; }
        public Canvas Canvas { get; private set; }
        public RectTransform Frame { get; private set; }

        /// <summary>True while the panel is grabbed with a VR controller.</summary>
        public bool IsGrabbed { get; private set; }
        /// <summary>
        /// The negative size never matches a real root rect, so the first LateUpdate lays the panel
        /// out and clamps it. ExitVr resets it for the same reason.
        /// </summary>
        Vector2 m_LastRootSize = new Vector2(-1f, -1f);

        /// <summary>Room kept free above the bottom edge of the screen, in
        /// the root's local units, when the frame is clamped.</summary>
        public float ClampBottom { get; set; }

        bool              m_Dragging;
        /// <summary>
        /// Root-local vector from the cursor to the Frame's anchor point, captured in BeginDrag.
        /// </summary>
        Vector2           m_DragOffset;
        GameObject        m_EditOverlay;
        GameObject        m_VrOverlay;
        Image             m_VrOutline;
        TextMeshProUGUI   m_VrLabel;
        GraphicRaycaster  m_Raycaster;

        public static HudPanel Create(string id, string title, int order,
            Vector2 anchor, Vector2 pivot, Vector2 offset, Vector2 size,
            float vrYaw, float vrPitch, float vrMeters)
        {
            // EnterVr runs only when the rig is active and the new canvas came back in world
            // space. Other panels stay in desktop layout until EnterVr is called on them.
            var canvas = UIKit.CreateCanvas("WeTank HUD " + title, order);
            var panel = canvas.gameObject.AddComponent<HudPanel>();
            panel.Initialize(canvas, id, title, anchor, pivot, offset, size,
                new Vector3(vrYaw, vrPitch, vrMeters));
            if (XrRig.IsActive && canvas.renderMode == RenderMode.WorldSpace)
                panel.EnterVr();
            return panel;
        }

        void Initialize(Canvas canvas, string id, string title,
            Vector2 anchor, Vector2 pivot, Vector2 offset, Vector2 size,
            Vector3 vr)
        {
            Canvas = canvas;
            Id     = id;
            Title  = title;
            m_Root = canvas.transform as RectTransform;

            m_DefaultAnchor = anchor;
            m_DefaultPivot  = pivot;
            m_DefaultOffset = offset;
            m_Size          = size;
            m_DefaultVr     = vr;
            // LoadVr falls back to m_DefaultVr and builds its key from Id, so both must be set
            // first.
            m_Vr            = LoadVr();

            // The raycaster stays off until desktop editing, so the panel catches no clicks in
            // normal play.
            m_Raycaster = canvas.GetComponent<GraphicRaycaster>();
            if (m_Raycaster != null)
                m_Raycaster.enabled = false;

            // The Frame must exist before the layout and both overlays, which all size or parent
            // against it.
            Frame = UIKit.Rect("Frame", canvas.transform);
            ApplyDesktopLayout();
            BuildEditOverlay();
            BuildVrOverlay();

            // The canvas starts hidden, and SetVisible or SetEditing turns it on.
            canvas.enabled = false;
            s_All.Add(this);
        }

        void OnDestroy()
        {
            s_All.Remove(this);
        }

        public void SetVisible(bool visible)
        {
            m_Wanted = visible;
            RefreshEnabled();
        }

        /// <summary>Resize the frame. Builders call this as they lay
        /// their rows out, so the move handle tracks the content.</summary>
        public void SetSize(Vector2 size)
        {
            m_Size = size;
            // In VR the Frame is stretched over the root, so the root carries the size and the
            // Frame's sizeDelta is zero.
            Frame.sizeDelta = m_InVr ? Vector2.zero : size;
            if (m_InVr)
                m_Root.sizeDelta = size;
            else
                ClampToScreen();
        }

        void RefreshEnabled()
        {
            // Editing forces the canvas on only on desktop. In VR, editing is shown through the
            // hover highlight.
            bool show = m_Wanted || (HudLayout.Editing && !m_InVr);
            if (Canvas != null && Canvas.enabled != show)
                Canvas.enabled = show;
        }

        void LateUpdate()
        {
            // VR: the panel is placed by its pose, not as a screen rectangle.
            if (m_InVr)
                return;

            // Lay the panel out again when the screen size changes, unless
            // it is being dragged.
            var size = m_Root.rect.size;
            // The squared threshold of 0.25 means the size must change by more than 0.5 units.
            // Skipping the relayout mid-drag keeps the Frame from jumping back to its saved spot.
            if ((size - m_LastRootSize).sqrMagnitude > 0.25f && !m_Dragging)
            {
                m_LastRootSize = size;
                ApplyDesktopLayout();
                ClampToScreen();
            }
        }

        // ---- layout ----

        void ApplyDesktopLayout()
        {
            // Only the center fraction is saved, so a loaded frame is centered on that anchor and
            // takes its size from m_Size.
            if (TryLoadDesktop(out var anchorPoint))
            {
                Frame.anchorMin = Frame.anchorMax = anchorPoint;
                Frame.pivot = new Vector2(0.5f, 0.5f);
                Frame.anchoredPosition = Vector2.zero;
                Frame.sizeDelta = m_Size;
            }
            else
            {
                UIKit.Place(Frame, m_DefaultAnchor, m_DefaultPivot,
                    m_DefaultOffset, m_Size);
            }
        }

        /// <summary>
        /// For a Frame whose center sits at 25% of the root width and 75% of its height, the
        /// anchors become (0.25, 0.75) with a zero offset.
        /// </summary>
        internal void AnchorOnCenter()
        {
            // Moving the anchors must not move the frame: the rectangle
            // is kept and only re-based on its own center.
            Frame.anchorMin = Frame.anchorMax = CenterFraction();
            Frame.pivot = new Vector2(0.5f, 0.5f);
            Frame.anchoredPosition = Vector2.zero;
        }

        internal void DragBy(Vector2 screenDelta)
        {
            // Converts screen pixels to canvas units. At a scale factor of 2, a 10-pixel drag
            // moves the Frame 5 units.
            float scale = Canvas.scaleFactor > 0f ? Canvas.scaleFactor : 1f;
            Frame.anchoredPosition += screenDelta / scale;
            ClampToScreen();
        }

        /// <summary>Start a drag that keeps the grabbed spot of the panel
        /// under the cursor.</summary>
        internal void BeginDrag(Vector2 screenPoint)
        {
            AnchorOnCenter();
            m_Dragging = true;
            // Taken right after AnchorOnCenter, the offset is the anchor minus the cursor. If the
            // point can't be mapped, the offset is zero and DragTo centers the Frame on the
            // cursor.
            m_DragOffset = RectTransformUtility.ScreenPointToLocalPointInRectangle(
                m_Root, screenPoint, null, out var local)
                ? AnchorPoint() - local
                : Vector2.zero;
        }

        internal void DragTo(Vector2 screenPoint)
        {
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    m_Root, screenPoint, null, out var local))
                return;
            // At the first DragTo with the cursor unmoved, local + (anchor - local) - anchor = 0,
            // which matches AnchorOnCenter's zero offset. After that the Frame follows the
            // cursor's movement.
            Frame.anchoredPosition = local + m_DragOffset - AnchorPoint();
            ClampToScreen();
        }

        internal void EndDrag()
        {
            m_Dragging = false;
            SaveDesktopLayout();
        }

        /// <summary>
        /// Root-local position of the anchor. It reads only anchorMin, which equals anchorMax after
        /// AnchorOnCenter.
        /// </summary>
        Vector2 AnchorPoint()
        {
            var rect = m_Root.rect;
            return new Vector2(rect.xMin + rect.width * Frame.anchorMin.x,
                               rect.yMin + rect.height * Frame.anchorMin.y);
        }

        internal void SaveDesktopLayout()
        {
            AnchorOnCenter();
            var a = Frame.anchorMin;
            // Saved as two invariant-culture fractions with four decimals, for example
            // "0.2500,0.7500", which TryLoadDesktop reads back.
            PlayerPrefs.SetString(KeyPrefix + Id,
                string.Format(CultureInfo.InvariantCulture, "{0:F4},{1:F4}",
                    a.x, a.y));
        }

        /// <summary>
        /// Both saved keys are deleted, but only the layout for the current mode is applied. The
        /// desktop default is applied when ExitVr runs ApplyDesktopLayout.
        /// </summary>
        public void ResetLayout()
        {
            PlayerPrefs.DeleteKey(KeyPrefix + Id);
            PlayerPrefs.DeleteKey(KeyPrefix + Id + ".vr");
            m_Vr = m_DefaultVr;
            if (m_InVr)
                ApplyVrPose();
            else
                ApplyDesktopLayout();
        }

        Vector2 CenterFraction()
        {
            var rect = m_Root.rect;
            // A root that is not laid out yet falls back to the screen center.
            if (rect.width < 1f || rect.height < 1f)
                return new Vector2(0.5f, 0.5f);
            var corners = new Vector3[4];
            Frame.GetWorldCorners(corners);
            // GetWorldCorners returns bottom-left first and top-right third, so lo and hi span the
            // Frame in root-local space.
            var lo = m_Root.InverseTransformPoint(corners[0]);
            var hi = m_Root.InverseTransformPoint(corners[2]);
            var mid = (Vector2)((lo + hi) * 0.5f);
            return new Vector2((mid.x - rect.xMin) / rect.width,
                               (mid.y - rect.yMin) / rect.height);
        }

        /// <summary>Keep the panel inside the screen however the current
        /// window is sized. Works in the root's own local space.</summary>
        void ClampToScreen()
        {
            if (m_InVr)
                return;
            var rect = m_Root.rect;
            if (rect.width < 1f || rect.height < 1f)
                return;

            var corners = new Vector3[4];
            Frame.GetWorldCorners(corners);
            var lo = (Vector2)m_Root.InverseTransformPoint(corners[0]);
            var hi = (Vector2)m_Root.InverseTransformPoint(corners[2]);

            // The left and bottom edges win when the Frame is wider or taller than the root. For
            // example, with xMin at -960 and the Frame's left edge at -1000, the shift is +40.
            var shift = Vector2.zero;
            if (lo.x < rect.xMin) shift.x = rect.xMin - lo.x;
            else if (hi.x > rect.xMax) shift.x = rect.xMax - hi.x;
            // ClampBottom raises the floor. With yMin at -540 and ClampBottom at 100, the Frame's
            // bottom edge stays at -440 or above.
            float floor = rect.yMin + ClampBottom;
            if (lo.y < floor) shift.y = floor - lo.y;
            else if (hi.y > rect.yMax) shift.y = rect.yMax - hi.y;

            if (shift != Vector2.zero)
                Frame.anchoredPosition += shift;
        }

        bool TryLoadDesktop(out Vector2 center)
        {
            center = default;
            string[] saved = PlayerPrefs.GetString(KeyPrefix + Id, "")
                .Split(',');
            // An absent key splits into one empty element and fails the length test. Fractions
            // outside 0 to 1 are rejected, and the defaults are used instead.
            if (saved.Length != 2 ||
                !float.TryParse(saved[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) ||
                !float.TryParse(saved[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y) ||
                x < 0f || x > 1f || y < 0f || y > 1f)
                return false;

            center = new Vector2(x, y);
            return true;
        }

        // ---- editing ----

        internal void SetEditing(bool editing)
        {
            // VR keeps the edit overlay hidden; the panel gets its own
            // hover highlight via SetVrHover.
            bool deskEdit = editing && !m_InVr;
            if (m_EditOverlay != null && m_EditOverlay.activeSelf != deskEdit)
                m_EditOverlay.SetActive(deskEdit);
            if (m_Raycaster != null)
                m_Raycaster.enabled = deskEdit;
            // Raise the handle above the panel's content.
            if (deskEdit)
                m_EditOverlay.transform.SetAsLastSibling();
            RefreshEnabled();
        }

        /// <summary>
        /// Builds the yellow move handle that covers the Frame, padded by EditPadding on each side,
        /// and labels it with the panel title. The attached HudPanelDrag gets this panel as its
        /// target.
        /// </summary>
        void BuildEditOverlay()
        {
            var overlay = UIKit.Fill(Frame, UIKit.WithAlpha(UIKit.Yellow, 0.16f),
                "Move Handle");
            overlay.sprite = UIKit.RoundedSprite(16);
            overlay.type = Image.Type.Sliced;
            overlay.raycastTarget = true;
            UIKit.Stretch(overlay.rectTransform, -EditPadding, -EditPadding,
                -EditPadding, -EditPadding);
            HudStyle.AddOutline(overlay, UIKit.Yellow, 3f);

            var name = UIKit.Title(overlay.rectTransform, Title.ToUpperInvariant(),
                26f, UIKit.Yellow, TextAlignmentOptions.Center, 0.3f, "Label");
            // The label ignores raycasts, so pointer events land on the handle image that carries
            // HudPanelDrag.
            name.raycastTarget = false;
            name.enableWordWrapping = false;
            name.overflowMode = TextOverflowModes.Overflow;
            UIKit.Stretch(name.rectTransform, 0f, 0f, 0f, 0f);

            overlay.gameObject.AddComponent<HudPanelDrag>().Panel = this;
            m_EditOverlay = overlay.gameObject;
            m_EditOverlay.SetActive(false);
        }

        // ---- VR billboard ----

        void BuildVrOverlay()
        {
            // A passive highlight with a hint label above the panel.
            m_VrOutline = UIKit.Fill(Frame, UIKit.WithAlpha(UIKit.Yellow, 0.12f),
                "VR Highlight");
            m_VrOutline.sprite = UIKit.RoundedSprite(16);
            m_VrOutline.type = Image.Type.Sliced;
            m_VrOutline.raycastTarget = false;
            UIKit.Stretch(m_VrOutline.rectTransform, -VrPadding, -VrPadding,
                -VrPadding, -VrPadding);
            HudStyle.AddOutline(m_VrOutline, UIKit.Yellow, 4f);

            var backing = UIKit.Fill(m_VrOutline.rectTransform, UIKit.Ink, "Hint");
            backing.sprite = UIKit.RoundedSprite(10);
            backing.type = Image.Type.Sliced;
            backing.raycastTarget = false;
            // The hint sits centered above the highlight's top edge, pivoted on its own bottom and
            // raised 6 units.
            UIKit.Place(backing.rectTransform, new Vector2(0.5f, 1f),
                new Vector2(0.5f, 0f), new Vector2(0f, 6f),
                new Vector2(260f, 36f));
            m_VrLabel = UIKit.Text(backing.rectTransform,
                "HOLD GRIP TO MOVE", 20f, UIKit.Cream,
                TextAlignmentOptions.Center, "Label");
            m_VrLabel.enableWordWrapping = false;
            m_VrLabel.raycastTarget = false;
            UIKit.Stretch(m_VrLabel.rectTransform, 6f, 2f, 6f, 2f);

            // The highlight image is the root of the VR overlay, so toggling it shows or hides the
            // hint with it.
            m_VrOverlay = m_VrOutline.gameObject;
            m_VrOverlay.SetActive(false);
        }

        /// <summary>Turn the canvas root into a billboard: centered, sized
        /// by the panel, scaled from pixels to meters and placed by the
        /// VR pose.</summary>
        internal void EnterVr()
        {
            // m_InVr is set first so SetEditing and RefreshEnabled treat the panel as being in VR.
            // The root is then centered, sized to the panel and scaled from pixels to meters.
            m_InVr = true;
            SetEditing(false);
            m_Root.anchorMin = m_Root.anchorMax = new Vector2(0.5f, 0.5f);
            m_Root.pivot = new Vector2(0.5f, 0.5f);
            m_Root.sizeDelta = m_Size;
            m_Root.localScale = Vector3.one * VrMetersPerPixel;
            UIKit.Stretch(Frame, 0f, 0f, 0f, 0f);
            ApplyVrPose();
            RefreshEnabled();
        }

        internal void ExitVr()
        {
            m_InVr = false;
            SetVrGrabbed(false);
            // Resetting m_LastRootSize makes the next LateUpdate lay the panel out and clamp it
            // against the root size again.
            m_LastRootSize = new Vector2(-1f, -1f);
            ApplyDesktopLayout();
            SetEditing(HudLayout.Editing);
        }

        /// <summary>Set the VR pose (yaw and pitch in degrees, distance in
        /// meters), clamped to sane limits, and apply it.</summary>
        public void SetVrPose(float yaw, float pitch, float meters)
        {
            // For example, SetVrPose(200, -90, 6) stores (180, -75, 4). The pose is not saved
            // until SaveVrLayout runs.
            m_Vr = new Vector3(Mathf.Clamp(yaw, -180f, 180f),
                               Mathf.Clamp(pitch, -75f, 75f),
                               Mathf.Clamp(meters, 0.3f, 4f));
            ApplyVrPose();
        }

        void ApplyVrPose()
        {
            if (!m_InVr)
                return;
            // Pitch is negated because a positive X rotation tips forward downward. Yaw 0, pitch 0
            // and distance 1.5 give localPosition (0, 0, 1.5), facing +z, away from the origin.
            var dir = Quaternion.Euler(-m_Vr.y, m_Vr.x, 0f) * Vector3.forward;
            m_Root.localPosition = dir * m_Vr.z;
            m_Root.localRotation = Quaternion.LookRotation(dir, Vector3.up);
        }

        internal void SaveVrLayout()
        {
            // Saved as yaw and pitch with two decimals and distance with three, in invariant
            // culture.
            PlayerPrefs.SetString(KeyPrefix + Id + ".vr",
                string.Format(CultureInfo.InvariantCulture, "{0:F2},{1:F2},{2:F3}",
                    m_Vr.x, m_Vr.y, m_Vr.z));
        }

        Vector3 LoadVr()
        {
            string[] s = PlayerPrefs.GetString(KeyPrefix + Id + ".vr", "")
                .Split(',');
            // The distance must lie strictly between 0.2 and 5. Yaw and pitch only need to be
            // finite numbers here, and anything else falls back to the default pose.
            if (s.Length == 3 &&
                float.TryParse(s[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float yaw) &&
                float.TryParse(s[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float pitch) &&
                float.TryParse(s[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float meters) &&
                meters > 0.2f && meters < 5f &&
                !float.IsNaN(yaw) && !float.IsNaN(pitch) &&
                !float.IsInfinity(yaw) && !float.IsInfinity(pitch))
                return new Vector3(yaw, pitch, meters);
            return m_DefaultVr;
        }

        internal void SetVrHover(bool hover)
        {
            // The highlight stays on while the panel is grabbed, even without hover, and never
            // appears outside VR.
            bool on = (hover || IsGrabbed) && m_InVr;
            if (m_VrOverlay != null && m_VrOverlay.activeSelf != on)
            {
                m_VrOverlay.SetActive(on);
                if (on)
                    m_VrOverlay.transform.SetAsLastSibling();
            }
        }

        internal void SetVrGrabbed(bool grabbed)
        {
            // Grabbing tints the outline blue at 0.2 alpha and shows the stick hint. Releasing
            // returns to yellow at 0.12 and hides the highlight until the next hover.
            IsGrabbed = grabbed;
            if (m_VrOutline != null)
                m_VrOutline.color = UIKit.WithAlpha(
                    grabbed ? UIKit.Blue : UIKit.Yellow, grabbed ? 0.2f : 0.12f);
            if (m_VrLabel != null)
                m_VrLabel.text = grabbed
                    ? "STICK: NEARER / FARTHER"
                    : "HOLD GRIP TO MOVE";
            SetVrHover(grabbed);
        }

        /// <summary>Hit-test a VR pointer ray against this panel's own
        /// billboard plane, with a little slop around its edges. On hit,
        /// outputs the distance and world point.</summary>
        internal bool RaycastVr(Ray ray, out float distance, out Vector3 point)
        {
            distance = 0f;
            point = default;
            // Hidden, disabled or desktop panels never take a VR hit.
            if (!m_InVr || Canvas == null || !Canvas.enabled ||
                !base.isActiveAndEnabled)
                return false;
            // The plane runs through the root with the root's forward as its normal. Hits behind
            // the ray origin are rejected.
            var plane = new Plane(m_Root.forward, m_Root.position);
            if (!plane.Raycast(ray, out distance) || distance <= 0f)
                return false;
            point = ray.GetPoint(distance);
            var local = m_Root.InverseTransformPoint(point);
            // The slop is 20 root-local pixel units, about 0.018 units at VrMetersPerPixel when
            // the parent is unscaled.
            const float slop = 20f;
            var rect = m_Root.rect;
            return local.x >= rect.xMin - slop && local.x <= rect.xMax + slop
                && local.y >= rect.yMin - slop && local.y <= rect.yMax + slop;
        }
    }
}
