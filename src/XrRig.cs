/*
 * Builds a VR player rig around the scene's main camera and runs it each frame. Create records
 * where the flat camera stood, then moves that camera under a tracking space and adds a UI-layer
 * overlay camera, two controller models, a pointer camera that never renders, a laser and a black
 * fade canvas. Shutdown reverses this and restores the camera's parent, pose, clip planes and
 * culling mask. Each frame Update checks that the runtime and display are still alive, recentres
 * if needed, and copies head and hand poses (again just before rendering). It then casts the
 * pointing hand's ray at the event system and the HUD panels, moves any grabbed panel and updates
 * the fade. The static Instance is the shared state behind most public static members, which
 * return defaults or do nothing while it is null.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.XR;

namespace WeTank
{
    /// <summary>The player's place in virtual space. While active it owns the main camera, moved under
    /// a tracking space that is a child of this rig, and hands it back unchanged on shutdown.
    ///
    /// The rig's own transform is the place: its position is the eye, its yaw the body's facing and
    /// its scale the player's size. The head and hands are tracked in the tracking space, which
    /// recentring rotates and shifts so the headset starts at the rig's origin, facing forward.
    /// UI anchors to the rig.</summary>
    [DefaultExecutionOrder(-100)]
    public sealed class XrRig : MonoBehaviour
    {
        /// <summary>
        /// Unity's built-in UI layer. The main camera stops drawing it, and the overlay camera,
        /// laser, dot and fade all sit on it.
        /// </summary>
        public const int UiLayer = 5;

        /// <summary>
        /// Near clip at scale 1. Build and Place multiply it by the rig scale, so at scale 4 the
        /// near plane is 0.2.
        /// </summary>
        const float NearMeters = 0.05f;
        /// <summary>
        /// Unscaled seconds the display may stay stopped before Update hands the game back to the
        /// monitor.
        /// </summary>
        const float DisplayLostSeconds = 1.5f;
        /// <summary>
        /// Lowest far clip the VR camera gets. A flat camera whose far plane is beyond this keeps
        /// its own.
        /// </summary>
        const float MinFar = 1000f;
        /// <summary>
        /// Laser length, width and dot size are hand-local. The reach is multiplied by the rig
        /// scale for hit tests and divided by it again when drawn under the scaled hand.
        /// </summary>
        const float LaserMeters = 4f;
        const float LaserWidth = 0.006f;
        const float DotMeters = 0.018f;
        /// <summary>
        /// Time for a full blink (alpha 1) to decay to clear.
        /// </summary>
        const float BlinkSeconds = 0.28f;
        /// <summary>
        /// Clamp range for a grabbed panel's distance from the UI anchor, in anchor-local units.
        /// The stick push range is separate: 0.2 to GrabMaxMeters, both times the scale.
        /// </summary>
        const float GrabMinMeters = 0.45f;
        const float GrabMaxMeters = 3.5f;
        const float GrabPushSpeed = 1.2f;
        /// <summary>
        /// Distance of the fade quad in front of the camera, in camera-local units.
        /// </summary>
        const float FadeMeters = 0.12f;

        /// <summary>Roomscale has no walls to stop the player walking out: past this much head
        /// movement from the centring the view fades to black over <see cref="LeashFadeMeters"/>
        /// (0.55→0.85m).</summary>
        const float LeashMeters = 0.55f;
        const float LeashFadeMeters = 0.3f;

        /// <summary>
        /// Materials made for the hands and laser, collected by Track and destroyed in OnDestroy.
        /// </summary>
        readonly List<Material> m_Materials = new List<Material>();
        /// <summary>
        /// Aim transforms indexed by XrInput.Hand cast to int. Index 0 is built as the left hand
        /// and 1 as the right.
        /// </summary>
        readonly Transform[] m_Hands = new Transform[2];
        Camera m_Camera;
        Camera m_UiCamera;
        /// <summary>
        /// Culling mask saved in Build and written back by RestoreCamera.
        /// </summary>
        int m_CameraMask;
        /// <summary>
        /// Current rig scale. Place compares against it to decide whether the clip planes need new
        /// values.
        /// </summary>
        float m_Scale = 1f;
        float m_DisplayLostFor;
        /// <summary>
        /// Per-hand grab state: the held panel, its distance along the aim ray, and the offset from
        /// the ray point to the panel's position, so the panel keeps the spot where it was taken.
        /// </summary>
        readonly HudPanel[] m_Grabbed = new HudPanel[2];
        readonly float[] m_GrabDistance = new float[2];
        readonly Vector3[] m_GrabOffset = new Vector3[2];
        /// <summary>
        /// While the pointing trigger is held, the pointer camera is frozen at this pose and the
        /// hand ray is sampled at this distance.
        /// </summary>
        bool m_Pressing;
        Vector3 m_PressPosition;
        Quaternion m_PressRotation;
        float m_PressDistance;
        /// <summary>
        /// Distance to the nearest UI hit from the latest UpdatePointer, or 0 when nothing was hit.
        /// A new press reads it before it is reset.
        /// </summary>
        float m_UiDistance;
        Vector2 m_PointerScreen;

        /// <summary>
        /// Scratch lists shared by all calls. Each user clears them before filling.
        /// </summary>
        static readonly List<RaycastResult> s_Hits = new List<RaycastResult>();
        static readonly List<XRInputSubsystem> s_InputSubsystems = new List<XRInputSubsystem>();
        static readonly List<XRDisplaySubsystem> s_Displays = new List<XRDisplaySubsystem>();
        static readonly Color s_LaserIdle = new Color(1f, 1f, 1f, 1f);
        /// <summary>
        /// Laser colour when the ray is over something clickable.
        /// </summary>
        static readonly Color s_LaserHot = new Color(1f, 0.76f, 0.1f, 1f);
        static readonly Color s_HandColor = new Color(0.16f, 0.16f, 0.19f, 1f);
        static readonly Color s_HandTrim = new Color(1f, 0.96f, 0.89f, 1f);

        Transform m_TrackingSpace;
        Transform m_UiAnchor;
        Camera m_PointerCamera;
        Transform m_Laser;
        Renderer m_LaserRenderer;
        Transform m_Dot;
        Material m_LaserMaterial;
        CanvasGroup m_Fade;
        float m_FadeAlpha;
        /// <summary>
        /// False until a head pose has been folded into the tracking space. Origin changes and
        /// Recenter clear it so Update tries again.
        /// </summary>
        bool m_Recentered;
        bool m_OverUi;
        bool m_Quitting;
        /// <summary>
        /// Camera parent, local pose and clip planes saved in Build for RestoreCamera.
        /// </summary>
        Transform m_CameraParent;
        Vector3 m_CameraPosition;
        Quaternion m_CameraRotation;
        float m_CameraNear;
        float m_CameraFar;
        /// <summary>
        /// Panel currently lit by the laser, kept so its hover is switched off exactly when another
        /// panel or none takes over.
        /// </summary>
        HudPanel m_Hovered;
        /// <summary>
        /// Reused for every UI probe instead of a new event each frame.
        /// </summary>
        PointerEventData m_Probe;
        /// <summary>
        /// Kept so OnDestroy removes the same delegate instance that Build added.
        /// </summary>
        UnityEngine.Events.UnityAction m_BeforeRender;

        public static XrRig Instance { get; private set; }
        public static bool IsActive => Instance != null;
        /// <summary>
        /// 1 when no rig exists, so callers can multiply by it unconditionally.
        /// </summary>
        public static float Scale => Instance != null ? Instance.m_Scale : 1f;
        public static Transform UiAnchor => Instance != null ? Instance.m_UiAnchor : null;
        public static Camera PointerCamera => Instance != null ? Instance.m_PointerCamera : null;
        public static bool PointerOverUi => Instance != null && Instance.m_OverUi;
        /// <summary>
        /// In the pointer camera's pixels, the space the event-system raycasts use.
        /// </summary>
        public static Vector2 PointerScreenPosition => Instance != null ? Instance.m_PointerScreen : Vector2.zero;

        /// <summary>Whether that hand is holding a panel.</summary>
        public static bool IsGrabbing(XrInput.Hand hand) => Instance != null && Instance.m_Grabbed[(int)hand] != null;

        /// <summary>The runtime's refresh rate, or 0 when no display is running.</summary>
        public static float RefreshRate
        {
            get
            {
                // Returns the rate of the first running display that reports one. No display, or
                // none running, gives 0.
                s_Displays.Clear();
                SubsystemManager.GetInstances(s_Displays);
                foreach (var display in s_Displays)
                {
                    if (display == null || !display.running) continue;
                    if (display.TryGetDisplayRefreshRate(out var hz)) return hz;
                }
                return 0f;
            }
        }

        /// <summary>
        /// Does nothing if a rig already exists. Throws if there is neither a SceneRefs camera nor
        /// Camera.main.
        /// </summary>
        public static void Create()
        {
            if (Instance != null) return;
            Camera cam = SceneRefs.MainCamera != null ? SceneRefs.MainCamera : Camera.main;
            if (cam == null) throw new System.InvalidOperationException("no main camera");

            // The player starts where the flat camera was, facing its way.
            Transform flat = cam.transform;
            // Read before Build, which reparents the camera and zeroes its local pose.
            Vector3 eye = flat.position;
            float yaw = flat.eulerAngles.y;

            var go = new GameObject("WeTank XR Rig");
            // The rig survives scene loads. Shutdown is what destroys it.
            DontDestroyOnLoad(go);
            var rig = go.AddComponent<XrRig>();
            // Set before Build because Place and Shutdown reach the rig only through Instance.
            Instance = rig;
            try
            {
                rig.Build(cam);
                // Build already set the near plane for scale 1, so this call only positions and
                // turns the rig.
                Place(eye, yaw, 1f);
                XrUi.EnterVr();
                SetTrackingOrigin();
                WatchTrackingOrigin(true);
            }
            catch
            {
                // A rig that half-built must not be left standing as Instance.
                Shutdown();
                throw;
            }
            Debug.Log("[WeTank] VR rig ready.");
        }

        /// <summary>Idempotent: every way a session ends (exit button, runtime death, headset
        /// standby, quit) calls this, some of them more than once.</summary>
        public static void Shutdown()
        {
            // The camera is restored while Instance is still set. Instance is cleared before
            // Destroy, and RestoreCamera has already nulled m_Camera, so OnDestroy does not
            // restore a second time.
            var rig = Instance;
            if (rig == null) return;
            // Hover is cleared on all panels, not just the tracked one, so none stays lit on the
            // monitor.
            foreach (var panel in HudPanel.All) panel.SetVrHover(false);
            XrUi.ExitVr();
            WatchTrackingOrigin(false);
            rig.RestoreCamera();
            Instance = null;
            XrInput.Reset();
            Destroy(rig.gameObject);
        }

        /// <summary>
        /// Builds the rig's children in order. The hands must exist before the pointer camera and
        /// laser, and the camera must be set before BuildFade parents the fade to it.
        /// </summary>
        void Build(Camera cam)
        {
            m_Camera = cam;

            // Head and hands live under the tracking space, so the rig's position, yaw and scale
            // apply to all of them.
            m_TrackingSpace = new GameObject("Tracking Space").transform;
            m_TrackingSpace.SetParent(transform, false);
            m_UiAnchor = new GameObject("UI Anchor").transform;
            m_UiAnchor.SetParent(transform, false);

            Transform ct = cam.transform;
            // Everything RestoreCamera needs is captured before the camera is moved.
            m_CameraParent = ct.parent;
            m_CameraPosition = ct.localPosition;
            m_CameraRotation = ct.localRotation;
            m_CameraNear = cam.nearClipPlane;
            m_CameraFar = cam.farClipPlane;
            m_CameraMask = cam.cullingMask;

            // SetParent with false keeps the old local values, so they are zeroed here;
            // UpdatePoses then writes the head pose.
            ct.SetParent(m_TrackingSpace, false);
            ct.localPosition = Vector3.zero;
            ct.localRotation = Quaternion.identity;

            cam.stereoTargetEye = StereoTargetEyeMask.Both;
            cam.farClipPlane = Mathf.Max(MinFar, m_CameraFar);
            cam.nearClipPlane = NearMeters * m_Scale;
            // The UI layer is drawn by its own camera, on top of the scene.
            cam.cullingMask &= ~(1 << UiLayer);

            // Parented to the head camera so it shares its view. Clearing depth only lets it draw
            // UI over the finished scene, and depth + 1 orders it after the main camera.
            var uiGo = new GameObject("XR UI Camera") { layer = UiLayer };
            uiGo.transform.SetParent(ct, false);
            m_UiCamera = uiGo.AddComponent<Camera>();
            m_UiCamera.clearFlags = CameraClearFlags.Depth;
            m_UiCamera.cullingMask = 1 << UiLayer;
            m_UiCamera.depth = cam.depth + 1f;
            m_UiCamera.stereoTargetEye = StereoTargetEyeMask.Both;
            m_UiCamera.nearClipPlane = cam.nearClipPlane;
            m_UiCamera.farClipPlane = cam.farClipPlane;
            m_UiCamera.allowHDR = cam.allowHDR;
            m_UiCamera.allowMSAA = cam.allowMSAA;
            m_UiCamera.renderingPath = cam.renderingPath;
            m_UiCamera.useOcclusionCulling = false;

            // Hands start hidden; UpdatePoses shows each one once it is tracked.
            for (int i = 0; i < 2; i++)
                m_Hands[i] = BuildHand(i == 0 ? "Left Hand" : "Right Hand");

            var pointerGo = new GameObject("XR Pointer Camera");
            // Starts on the right hand; UpdatePointer moves it to whichever hand
            // XrInput.PointerHand names.
            pointerGo.transform.SetParent(m_Hands[1], false);
            m_PointerCamera = pointerGo.AddComponent<Camera>();
            m_PointerCamera.enabled = false;
            m_PointerCamera.stereoTargetEye = StereoTargetEyeMask.None;
            m_PointerCamera.cullingMask = 0;
            // It never renders: it only gives the event system a screen to cast rays from.
            m_PointerCamera.clearFlags = CameraClearFlags.Nothing;
            // With a 30° view the screen centre lies on the hand's forward axis, which is where an
            // unpressed pointer probes.
            m_PointerCamera.fieldOfView = 30f;
            m_PointerCamera.nearClipPlane = 0.01f;
            m_PointerCamera.farClipPlane = MinFar;
            m_PointerCamera.depth = -100f;

            BuildLaser();
            BuildFade();

            m_BeforeRender = OnBeforeRender;
            // Called every frame before rendering, in addition to Update.
            Application.onBeforeRender += m_BeforeRender;
            Application.quitting += OnQuitting;
        }

        void RestoreCamera()
        {
            // Returns at once if already restored, so repeated shutdown paths do nothing here.
            if (m_Camera == null) return;
            // The fade and UI camera are children of the camera, so they go before it returns to
            // the flat scene.
            if (m_Fade != null) { Destroy(m_Fade.gameObject); m_Fade = null; }
            if (m_UiCamera != null) { Destroy(m_UiCamera.gameObject); m_UiCamera = null; }
            Transform ct = m_Camera.transform;
            ct.SetParent(m_CameraParent, false);
            ct.localPosition = m_CameraPosition;
            ct.localRotation = m_CameraRotation;
            m_Camera.nearClipPlane = m_CameraNear;
            m_Camera.farClipPlane = m_CameraFar;
            m_Camera.cullingMask = m_CameraMask;
            m_Camera = null;
        }

        /// <summary>
        /// Covers destruction that did not go through Shutdown: the camera is restored only if this
        /// rig is still the Instance.
        /// </summary>
        void OnDestroy()
        {
            if (m_BeforeRender != null) Application.onBeforeRender -= m_BeforeRender;
            Application.quitting -= OnQuitting;
            if (Instance == this)
            {
                RestoreCamera();
                Instance = null;
            }
            foreach (var m in m_Materials)
                if (m != null) Destroy(m);
            m_Materials.Clear();
        }

        void OnQuitting()
        {
            // Quitting can raise this more than once; the session is stopped once.
            if (m_Quitting) return;
            m_Quitting = true;
            XrSession.Stop();
        }

        // ---- tracking origin ------------------------------------------------------------
        //
        // The rig's origin is the eye, so the tracking space is asked for a device origin, and
        // the head is recentred whenever a runtime reports that its origin changed.

        static void SetTrackingOrigin()
        {
            // Each input subsystem is asked for a device origin only if it supports one. A failure
            // in one is logged and the rest are still tried.
            s_InputSubsystems.Clear();
            SubsystemManager.GetInstances(s_InputSubsystems);
            foreach (var input in s_InputSubsystems)
            {
                try
                {
                    if ((input.GetSupportedTrackingOriginModes() & TrackingOriginModeFlags.Device) != 0)
                        input.TrySetTrackingOriginMode(TrackingOriginModeFlags.Device);
                }
                catch (System.Exception e)
                {
                    Debug.LogWarning("[WeTank] Couldn't set the VR tracking origin: " + e.Message);
                }
            }
        }

        // Static handler onto a static list: no target to null out in OnDestroy.
        static void WatchTrackingOrigin(bool watch)
        {
            s_InputSubsystems.Clear();
            SubsystemManager.GetInstances(s_InputSubsystems);
            foreach (var input in s_InputSubsystems)
            {
                // Removes before adding, so repeated calls never subscribe twice and watch=false
                // only unsubscribes.
                input.trackingOriginUpdated -= OnTrackingOriginUpdated;
                if (watch) input.trackingOriginUpdated += OnTrackingOriginUpdated;
            }
        }

        static void OnTrackingOriginUpdated(XRInputSubsystem subsystem)
        {
            // Only clears the flag; the next Update recentres once a head pose is available.
            if (Instance != null) Instance.m_Recentered = false;
        }

        // ---- placement -------------------------------------------------------------------

        /// <summary>Put the player's eye at <paramref name="eye"/>, facing <paramref name="yaw"/>,
        /// at size <paramref name="scale"/>.</summary>
        public static void Place(Vector3 eye, float yaw, float scale)
        {
            var rig = Instance;
            // Rejects NaN or infinite positions, a NaN yaw and any scale at or below 0.01. The
            // negated test also rejects a NaN scale.
            if (rig == null || !Finite(eye) || float.IsNaN(yaw) || !(scale > 0.01f)) return;
            // Only yaw is applied, so the rig and the horizon stay level.
            rig.transform.SetPositionAndRotation(eye, Quaternion.Euler(0f, yaw, 0f));
            if (!Mathf.Approximately(rig.m_Scale, scale))
            {
                rig.m_Scale = scale;
                // Uniform scale sizes head movement, hands, laser and UI anchor together.
                rig.transform.localScale = new Vector3(scale, scale, scale);
                rig.m_Camera.nearClipPlane = NearMeters * scale;
                // Far is recomputed from the saved flat value, so it does not change with scale.
                rig.m_Camera.farClipPlane = Mathf.Max(MinFar, rig.m_CameraFar);
                if (rig.m_UiCamera != null)
                {
                    rig.m_UiCamera.nearClipPlane = rig.m_Camera.nearClipPlane;
                    rig.m_UiCamera.farClipPlane = rig.m_Camera.farClipPlane;
                }
            }
        }

        public static void Blink()
        {
            // Applied at once so the very next frame is black; Update then decays it.
            if (Instance != null) { Instance.m_FadeAlpha = 1f; Instance.ApplyFade(); }
        }

        /// <summary>The headset's pose, for the session report.</summary>
        public static string Describe()
        {
            var rig = Instance;
            if (rig == null || rig.m_Camera == null) return "no rig";
            Camera c = rig.m_Camera;
            Transform t = c.transform;
            return $"fade={rig.m_FadeAlpha:F2} scale={rig.m_Scale:F2} rig={rig.transform.position} cam={t.position} camLocal={t.localPosition} "
                 + $"fwd={t.forward} near={c.nearClipPlane:F3} far={c.farClipPlane:F0} fov={c.fieldOfView:F1} aspect={c.aspect:F2} "
                 + $"stereo={c.stereoEnabled} target={(c.targetTexture != null)} proj00={c.projectionMatrix.m00:F3}";
        }

        /// <summary>Player-initiated zero (the settings screen): forget it and recentre now, rather
        /// than waiting for the origin to change under us.</summary>
        public static void Recenter()
        {
            if (Instance == null) return;
            Instance.m_Recentered = false;
            Instance.TryRecenter();
        }

        bool TryRecenter()
        {
            // With no head pose the flag stays false and Update retries. Example: head at local
            // (0.3, 1.6, 0.2) with yaw 90° gives cancel = yaw −90°. The position is minus the
            // rotated head, so cancel*pos + localPosition = 0: the head sits at the rig origin,
            // the eye, facing the rig's forward.
            if (!XrInput.TryGetHead(out var pos, out var rot)) return false;
            Quaternion cancel = Quaternion.Euler(0f, -rot.eulerAngles.y, 0f);
            m_TrackingSpace.localRotation = cancel;
            m_TrackingSpace.localPosition = -(cancel * pos);
            m_Recentered = true;
            Debug.Log($"[WeTank] VR recentered (head {pos.x:F2},{pos.y:F2},{pos.z:F2}).");
            return true;
        }

        // ---- per frame -------------------------------------------------------------------

        void Update()
        {
            // A lost runtime ends the session at once, with no grace period.
            if (XrSession.RuntimeLost)
            {
                XrSession.StopLost("The VR runtime closed, so the game is back on the monitor.");
                return;
            }
            // A headset that stopped displaying for long enough hands the game back to the monitor.
            if (!XrSession.DisplayRunning())
            {
                // Accumulates only while the display is stopped. Any running frame resets it, so
                // 1.5 s must pass without a break.
                m_DisplayLostFor += Time.unscaledDeltaTime;
                if (m_DisplayLostFor > DisplayLostSeconds)
                {
                    XrSession.StopLost("The VR headset stopped, so the game is back on the monitor.");
                    return;
                }
            }
            else m_DisplayLostFor = 0f;
            // With a headset on, the desktop window is often unfocused; the event system is told
            // it has focus so the UI keeps taking input.
            var system = UnityEngine.EventSystems.EventSystem.current;
            if (system != null && !system.isFocused)
                system.SendMessage(
                    "OnApplicationFocus",
                    true,
                    UnityEngine.SendMessageOptions.DontRequireReceiver);
            // Recentring comes before poses, and poses before pointer and grab, so this frame's
            // rays use this frame's hands.
            if (!m_Recentered) TryRecenter();
            UpdatePoses();
            UpdatePointer();
            UpdateGrab();
            // Unscaled, so a blink clears in BlinkSeconds whatever the time scale.
            if (m_FadeAlpha > 0f)
                m_FadeAlpha = Mathf.Max(0f, m_FadeAlpha - Time.unscaledDeltaTime / BlinkSeconds);
            // Called every frame even without a blink, because the leash fade follows the head.
            ApplyFade();

            // The controller's Menu key opens the pause menu, but not while the settings screen is open.
            if (XrInput.MenuDown && GameFlow.InSession && !SettingsPanel.IsOpen)
                HudPauseMenu.Toggle();
        }

        // Right before rendering, so the frame uses the latest head and hand poses.
        void OnBeforeRender()
        {
            UpdatePoses();
        }

        void UpdatePoses()
        {
            if (m_Camera == null) return;
            // Head pose is local to the tracking space. Without a pose the camera keeps the last
            // one.
            if (XrInput.TryGetHead(out Vector3 pos, out Quaternion rot))
                m_Camera.transform.SetLocalPositionAndRotation(pos, rot);
            for (int i = 0; i < 2; i++)
            {
                bool tracked = XrInput.TryGetAim((XrInput.Hand)i, out Vector3 p, out Quaternion r);
                if (tracked) m_Hands[i].SetLocalPositionAndRotation(p, r);
                // An untracked hand is hidden, which also turns off its pointer, laser and grab
                // through the activeInHierarchy checks.
                if (m_Hands[i].gameObject.activeSelf != tracked) m_Hands[i].gameObject.SetActive(tracked);
            }
        }

        void UpdatePointer()
        {
            XrInput.Hand hand = XrInput.PointerHand;
            Transform pointer = m_Hands[(int)hand];
            Transform pointerCamera = m_PointerCamera.transform;

            // The pointer camera rides the pointing hand.
            if (pointerCamera.parent != pointer)
            {
                // Switching hands drops any press, so a pose frozen on the other hand is not
                // reused.
                pointerCamera.SetParent(pointer, false);
                m_Pressing = false;
            }

            Vector2 centre = new Vector2(m_PointerCamera.pixelWidth * 0.5f, m_PointerCamera.pixelHeight * 0.5f);
            // A trigger on an untracked hand never counts as a press.
            bool held = XrInput.TriggerHeld(hand) && pointer.gameObject.activeInHierarchy;
            if (held && !m_Pressing)
            {
                m_Pressing = true;
                m_PressPosition = pointerCamera.position;
                m_PressRotation = pointerCamera.rotation;
                // Uses the previous update's UI distance, or 2 m times the scale when the ray hit
                // no UI.
                m_PressDistance = m_UiDistance > 0f ? m_UiDistance : 2f * m_Scale;
            }
            else if (!held && m_Pressing) m_Pressing = false;

            if (m_Pressing)
            {
                // Hold the ray still while pressed: a press over a live screen is also a drag.
                pointerCamera.SetPositionAndRotation(m_PressPosition, m_PressRotation);
                // The camera stays frozen while the hand moves. The point on the live hand ray
                // therefore drifts off the frozen centre, and its screen position is what the
                // event system sees as a drag. A point behind the camera falls back to the centre.
                Vector3 sp = m_PointerCamera.WorldToScreenPoint(pointer.position + pointer.forward * m_PressDistance);
                m_PointerScreen = sp.z > 0f ? new Vector2(sp.x, sp.y) : centre;
            }
            else
            {
                pointerCamera.localPosition = Vector3.zero;
                pointerCamera.localRotation = Quaternion.identity;
                m_PointerScreen = centre;
            }

            // Starts at the full laser reach in world units; UI and panel hits can only shorten
            // it.
            float rayLength = LaserMeters * m_Scale;
            bool clicking = false;
            m_OverUi = false;
            m_UiDistance = 0f;

            // The canvases' own raycasters, from the pointer camera's screen.
            var es = EventSystem.current;
            if (es != null && pointer.gameObject.activeInHierarchy)
            {
                if (m_Probe == null) m_Probe = new PointerEventData(es);
                m_Probe.Reset();
                m_Probe.position = m_PointerScreen;
                s_Hits.Clear();
                // Hits come back in the event system's sorted order. Only the first non-physics
                // hit is used.
                es.RaycastAll(m_Probe, s_Hits);
                for (int i = 0; i < s_Hits.Count; i++)
                {
                    var hit = s_Hits[i];
                    // Physics hits are not UI.
                    if (hit.gameObject == null || hit.module is PhysicsRaycaster) continue;
                    float d = Vector3.Distance(pointer.position, hit.worldPosition);
                    // The laser is cut only when the hit lies within reach, but any UI hit still
                    // counts as over UI.
                    if (d > 0f && d < rayLength) { rayLength = d; m_UiDistance = d; }
                    m_OverUi = true;
                    clicking = hit.gameObject.GetComponentInParent<Selectable>() != null;
                    break;
                }
                s_Hits.Clear();
            }

            // Then the panels, which are not on the event system but hit by the same rays.
            // While a panel is grabbed, no other panel is hovered.
            HudPanel panel = null;
            // While either hand holds a panel, no panel is hovered.
            if (m_Grabbed[0] == null && m_Grabbed[1] == null && pointer.gameObject.activeInHierarchy)
            {
                panel = PanelUnder(pointer, out float pd);
                // A panel counts only if nearer than the UI hit or the laser's reach. A hovered
                // panel always turns the laser hot.
                if (panel != null && pd < rayLength) { rayLength = pd; clicking = true; }
                else panel = null;
            }
            if (m_Hovered != panel)
            {
                if (m_Hovered != null) m_Hovered.SetVrHover(false);
                m_Hovered = panel;
                if (panel != null)
                {
                    panel.SetVrHover(true);
                    // Rumbles on the pointing hand only when a new panel becomes hovered, not
                    // every frame.
                    XrInput.Rumble(XrInput.PointerHand, 0.15f, 0.02f);
                }
            }

            // The laser shows in menus, over any widget or panel, and while grabbing.
            bool show = pointer.gameObject.activeInHierarchy &&
                        (m_OverUi || panel != null || MenusUp() ||
                         m_Grabbed[0] != null || m_Grabbed[1] != null);
            // Laser and dot are toggled together.
            if (m_Laser.gameObject.activeSelf != show)
            {
                m_Laser.gameObject.SetActive(show);
                m_Dot.gameObject.SetActive(show);
            }
            if (!show) return;

            m_Laser.SetParent(pointer, false);
            m_Dot.SetParent(pointer, false);
            // Divided by scale because the laser sits under the scaled hand. At scale 2, a hit 3 m
            // away gives 1.5 local, so the cube is centred at 0.75 and is 1.5 long.
            float meters = rayLength / Mathf.Max(1e-3f, m_Scale);
            m_Laser.localPosition = new Vector3(0f, 0f, meters * 0.5f);
            m_Laser.localScale = new Vector3(LaserWidth, LaserWidth, meters);
            // The dot sits 1 cm short of the end, and never behind the hand.
            m_Dot.localPosition = new Vector3(0f, 0f, Mathf.Max(0f, meters - 0.01f));
            m_Dot.localScale = Vector3.one * DotMeters;
            m_LaserMaterial.color = clicking ? s_LaserHot : s_LaserIdle;
        }

        static bool MenusUp()
        {
            // Outside a session or with gameplay blocked, menus count as up. Otherwise only the
            // lobby and round-over phases do.
            if (!GameFlow.InSession || InputGate.GameplayBlocked) return true;
            MatchPhase p = MatchClient.Phase;
            return p == MatchPhase.Lobby || p == MatchPhase.RoundOver;
        }

        HudPanel PanelUnder(Transform hand, out float distance)
        {
            // Nearest panel along the hand ray. No hit gives null and float.MaxValue.
            distance = float.MaxValue;
            HudPanel best = null;
            var ray = new Ray(hand.position, hand.forward);
            foreach (var panel in HudPanel.All)
            {
                if (panel.RaycastVr(ray, out float d, out _) && d < distance) { distance = d; best = panel; }
            }
            return best;
        }

        // ---- grab ------------------------------------------------------------------------

        void UpdateGrab()
        {
            for (int i = 0; i < 2; i++)
            {
                var hand = (XrInput.Hand)i;
                Transform aim = m_Hands[i];
                if (m_Grabbed[i] == null)
                {
                    // A grab starts only on the frame the grip goes down, with the hand tracked.
                    if (XrInput.GripDown(hand) && aim.gameObject.activeInHierarchy)
                    {
                        var ray = new Ray(aim.position, aim.forward);
                        HudPanel best = null;
                        float bestDistance = float.MaxValue;
                        Vector3 hit = Vector3.zero;
                        foreach (var candidate in HudPanel.All)
                        {
                            if (candidate.RaycastVr(ray, out float d, out Vector3 p) && d < bestDistance)
                            { best = candidate; bestDistance = d; hit = p; }
                        }
                        // A panel already held by the other hand cannot be taken.
                        if (best != null && m_Grabbed[1 - i] != best)
                        {
                            m_Grabbed[i] = best;
                            m_GrabDistance[i] = bestDistance;
                            // Offset from the hit point to the panel's centre, so the panel does
                            // not jump onto the ray.
                            m_GrabOffset[i] = best.transform.position - hit;
                            best.SetVrGrabbed(true);
                            XrInput.Rumble(hand, 0.35f, 0.05f);
                        }
                    }
                    continue;
                }
                HudPanel panel = m_Grabbed[i];
                // Released when the grip lets go, the panel is destroyed, or the hand loses
                // tracking. The layout is saved only if the panel still exists.
                if (!XrInput.GripHeld(hand) || panel == null || !aim.gameObject.activeInHierarchy)
                {
                    if (panel != null)
                    {
                        panel.SetVrGrabbed(false);
                        panel.SaveVrLayout();
                        XrInput.Rumble(hand, 0.25f, 0.03f);
                    }
                    m_Grabbed[i] = null;
                    continue;
                }
                float push = XrInput.Stick(hand).y;
                // Stick forward pushes the panel away. Full push at scale 1 moves it 1.2 m per
                // second, clamped to 0.2–3.5 m times the scale.
                if (push != 0f)
                    m_GrabDistance[i] = Mathf.Clamp(m_GrabDistance[i] + push * GrabPushSpeed * m_Scale * Time.unscaledDeltaTime,
                                                    0.2f * m_Scale, GrabMaxMeters * m_Scale);
                // The pose is stored relative to the UI anchor, so it moves with the player.
                Vector3 world = aim.position + aim.forward * m_GrabDistance[i] + m_GrabOffset[i];
                // Converted into the anchor's unscaled local space, where panel poses are stored.
                Vector3 local = m_UiAnchor.InverseTransformPoint(world);
                float dist = Mathf.Clamp(local.magnitude, GrabMinMeters, GrabMaxMeters);
                // A point at the anchor itself has no direction, so the pose is left as it was.
                if (local.sqrMagnitude < 1e-6f) continue;
                Vector3 dir = local.normalized;
                // Example: local (1, 0, 1) gives yaw 45°, pitch 0 and distance 1.41.
                float yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
                float pitch = Mathf.Asin(Mathf.Clamp(dir.y, -1f, 1f)) * Mathf.Rad2Deg;
                panel.SetVrPose(yaw, pitch, dist);
            }
        }

        // ---- fade --------------------------------------------------------------------------

        float LeashFade()
        {
            // No leash before the first recentring, since the head's origin is unknown until then.
            if (m_Camera == null || !m_Recentered) return 0f;
            Transform ct = m_Camera.transform;
            // Head position in the rig's local space, that is, its offset from the centring point.
            // A head 0.7 m away gives (0.7 − 0.55) / 0.3 = 0.5 alpha.
            Vector3 head = m_TrackingSpace.localRotation * ct.localPosition + m_TrackingSpace.localPosition;
            return Mathf.Clamp01((head.magnitude - LeashMeters) / LeashFadeMeters);
        }

        void ApplyFade()
        {
            if (m_Fade == null) return;
            // The darker of blink and leash wins. The canvas is switched off below 0.001 so a
            // clear view draws nothing.
            float alpha = Mathf.Max(m_FadeAlpha, LeashFade());
            m_Fade.alpha = alpha;
            if (m_Fade.gameObject.activeSelf != (alpha > 0.001f)) m_Fade.gameObject.SetActive(alpha > 0.001f);
        }

        // ---- scene graph ---------------------------------------------------------------

        Transform BuildHand(string name)
        {
            // A simple controller model: a grip, a ring and a thumb button.
            var t = new GameObject(name).transform;
            // Under the tracking space, so aim poses from XrInput apply directly as local poses.
            t.SetParent(m_TrackingSpace, false);
            // Both materials are tracked, so OnDestroy destroys them.
            Material body = Track(XrVisuals.Material(s_HandColor, 0.35f));
            Material trim = Track(XrVisuals.Material(s_HandTrim, 0.2f));
            XrVisuals.Part(t, PrimitiveType.Capsule, new Vector3(0f, -0.035f, -0.045f), Quaternion.Euler(60f, 0f, 0f),
                           new Vector3(0.032f, 0.05f, 0.032f), body);
            XrVisuals.Part(t, PrimitiveType.Cylinder, new Vector3(0f, 0f, 0f), Quaternion.Euler(90f, 0f, 0f),
                           new Vector3(0.06f, 0.012f, 0.06f), trim);
            XrVisuals.Part(t, PrimitiveType.Sphere, new Vector3(0f, 0.012f, -0.012f), Quaternion.identity,
                           new Vector3(0.03f, 0.018f, 0.03f), body);
            t.gameObject.SetActive(false);
            return t;
        }

        void BuildLaser()
        {
            m_LaserMaterial = Track(XrVisuals.Material(s_LaserIdle, 0.9f));
            // Built under the rig and reparented to the pointing hand in UpdatePointer.
            var rayGo = XrVisuals.Part(transform, PrimitiveType.Cube, Vector3.zero, Quaternion.identity,
                                       Vector3.one, m_LaserMaterial);
            rayGo.name = "Laser";
            var dotGo = XrVisuals.Part(transform, PrimitiveType.Sphere, Vector3.zero, Quaternion.identity,
                                       Vector3.one, m_LaserMaterial);
            dotGo.name = "Laser Dot";
            m_Laser = rayGo.transform;
            m_Dot = dotGo.transform;
            // On the UI layer, so the overlay camera draws them above scene geometry.
            m_Laser.gameObject.layer = UiLayer;
            m_Dot.gameObject.layer = UiLayer;
            m_LaserRenderer = m_Laser.GetComponent<Renderer>();
            // Shadow casting is turned off for the laser only.
            m_LaserRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            m_Laser.gameObject.SetActive(false);
            m_Dot.gameObject.SetActive(false);
        }

        void BuildFade()
        {
            var go = new GameObject("Blink", typeof(RectTransform)) { layer = UiLayer };
            go.transform.SetParent(m_Camera.transform, false);
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            // High sorting order, so the fade draws over other world-space canvases.
            canvas.sortingOrder = 32000;
            var rt = (RectTransform)go.transform;
            // 100 × 100 units at scale 0.01 make a 1 m square 0.12 m ahead of the eye, which fills
            // the view.
            rt.sizeDelta = new Vector2(100f, 100f);
            rt.localPosition = new Vector3(0f, 0f, FadeMeters);
            rt.localScale = Vector3.one * 0.01f;
            m_Fade = go.AddComponent<CanvasGroup>();
            // The fade never catches pointer rays or input.
            m_Fade.blocksRaycasts = false;
            m_Fade.interactable = false;
            var black = UIKit.Fill(rt, Color.black, "Black");
            black.raycastTarget = false;
            UIKit.Stretch(black.rectTransform, 0f, 0f, 0f, 0f);
            m_FadeAlpha = 0f;
            ApplyFade();
        }

        Material Track(Material m)
        {
            // Records the material for destruction in OnDestroy and returns it unchanged.
            m_Materials.Add(m);
            return m;
        }

        /// <summary>
        /// True only when no component is NaN or infinite.
        /// </summary>
        static bool Finite(Vector3 v) =>
            !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) &&
            !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
    }
}
