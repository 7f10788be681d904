using System;
using UnityEngine;

namespace WeTank
{
    /// <summary>
    /// The main camera's driver. Places the camera every LateUpdate for the current view around the
    /// local tank (or a slow orbit over the arena when there is none, as behind the main menu), runs the
    /// bird's-eye peek and reads the view keys and the middle-drag look. In VR the player is placed through <see cref="XrRig.Place"/>
    /// instead, since the rig owns the camera there.
    /// </summary>
    public sealed class CameraController : MonoBehaviour
    {
        /// <summary>A tap runs the peek this long; a full charge drains over the same time.</summary>
        const float PeekSeconds = 3f;
        const float RechargeSeconds = 6f;
        /// <summary>A release later than this after the press counts as the end of a held peek.</summary>
        const float TapSeconds = 0.3f;
        const float BlendSeconds = 0.45f;
        const float ChaseBack = 7.5f, ChaseUp = 4.2f, ChaseLookAhead = 4f, ChaseYawFollow = 6f;
        const float IsoDistance = 26f, FollowHeight = 24f;
        const float OrbitDegreesPerSecond = 4f;
        /// <summary>How far a middle drag turns the view for each pixel the mouse moves sideways.</summary>
        const float LookDegreesPerPixel = 0.3f;
        /// <summary>The standing eye height that a VR player's size is scaled to in the high views.</summary>
        const float VrEyeHeight = 1.6f;
        /// <summary>A placement that jumps this far in a frame (a respawn) is hidden by a blink in VR.</summary>
        const float VrJumpMeters = 4f;

        static readonly Vector3 s_FallbackEye = new Vector3(0f, 1.5f, 0.3f);

        public static CameraController Instance { get; private set; }

        /// <summary>Raised when the chosen view changes (not for the bird's-eye peek).</summary>
        public static event Action<CameraView> ViewChanged;

        Camera m_Camera;
        bool m_WasInSession;

        bool m_PeekActive;
        bool m_PeekHeld;
        float m_PeekPressedAt;
        float m_Charge = 1f;

        /// <summary>-1 forces a blend (or a VR blink) on the first placement.</summary>
        int m_Placed = -1;
        float m_Blend = 1f;
        Vector3 m_FromPos;
        Quaternion m_FromRot = Quaternion.identity;
        float m_ChaseYaw;
        float m_OrbitAngle;
        /// <summary>The middle-drag look, in degrees around the tank; eases back to 0 once let go.</summary>
        float m_LookYaw;
        bool m_Looking;
        float m_LookMouseX;
        Vector3 m_LastVrEye;

        public CameraView View { get; private set; }

        /// <summary>The first-person view is live: cockpit chosen, no peek, a local tank to sit in.</summary>
        public bool InCockpit => View == CameraView.Cockpit && !m_PeekActive && ActorRegistry.LocalPlayer != null;

        public bool BirdsEyeActive => m_PeekActive;
        /// <summary>0..1: drains while the peek runs, refills after it.</summary>
        public float BirdsEyeCharge => m_Charge;
        public bool BirdsEyeReady => !m_PeekActive && m_Charge >= 1f;

        void Awake()
        {
            Instance = this;
            m_Camera = GetComponent<Camera>();
            View = CameraViews.Sanitize(GameSettings.CameraView);
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>Switches to a selectable view; <paramref name="keep"/> also stores it as the default
        /// that every session starts with. Overview and Follow are refused: the overview is only ever the
        /// bird's-eye peek.</summary>
        public void SetView(CameraView view, bool keep)
        {
            if (!CameraViews.IsSelectable(view)) return;
            if (keep) GameSettings.CameraView = (int)view;
            if (view == View) return;
            View = view;
            ViewChanged?.Invoke(view);
        }

        public void SetView(CameraView view)
        {
            SetView(view, true);
        }

        /// <summary>Starts a peek when fully charged; a press during a peek ends it; otherwise ignored.</summary>
        public void BirdsEyePressed()
        {
            if (m_PeekActive) { EndPeek(); return; }
            if (m_Charge < 1f) return;
            m_PeekActive = true;
            m_PeekHeld = true;
            m_PeekPressedAt = Time.unscaledTime;
        }

        /// <summary>A quick tap leaves the peek running to its end; a longer hold ends it here.</summary>
        public void BirdsEyeReleased()
        {
            if (!m_PeekActive || !m_PeekHeld) return;
            m_PeekHeld = false;
            if (Time.unscaledTime - m_PeekPressedAt >= TapSeconds) EndPeek();
        }

        void EndPeek()
        {
            m_PeekActive = false;
            m_PeekHeld = false;
        }

        void Update()
        {
            // Each session starts from the stored default; views picked in-match last until it ends.
            bool inSession = GameFlow.InSession;
            if (inSession && !m_WasInSession) SetView(CameraViews.Sanitize(GameSettings.CameraView), false);
            m_WasInSession = inSession;

            bool hud = HudEscRouter.HudPhase();
            if (hud && !InputGate.GameplayBlocked)
            {
                if (Input.GetKeyDown(KeyCode.V) || XrInput.NextViewDown)
                    SetView(CameraViews.AtIndex((CameraViews.IndexOf(View) + 1) % CameraViews.Selectable.Length), false);
                if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)
                    || Input.GetKeyDown(KeyCode.B) || XrInput.PeekDown)
                    BirdsEyePressed();
            }
            // Releases count even while blocked, so a hold that a menu interrupted still ends.
            if (Input.GetKeyUp(KeyCode.Return) || Input.GetKeyUp(KeyCode.KeypadEnter)
                || Input.GetKeyUp(KeyCode.B) || XrInput.PeekUp)
                BirdsEyeReleased();
            if (!hud && m_PeekActive) EndPeek();

            // Unscaled, so the 3 s and the refill hold whatever the time scale.
            float dt = Time.unscaledDeltaTime;
            if (m_PeekActive)
            {
                m_Charge = Mathf.Max(0f, m_Charge - dt / PeekSeconds);
                if (m_Charge <= 0f) EndPeek();
            }
            else m_Charge = Mathf.Min(1f, m_Charge + dt / RechargeSeconds);

            // A middle drag turns the view around the tank (not the peek, nor VR, where the head looks);
            // let go and the view swings back to its own direction.
            bool look = hud && !InputGate.GameplayBlocked && !XrRig.IsActive && Input.GetMouseButton(2);
            float mouseX = Input.mousePosition.x;
            if (look && m_Looking) m_LookYaw = Mathf.DeltaAngle(0f, m_LookYaw + (mouseX - m_LookMouseX) * LookDegreesPerPixel);
            else if (!look) m_LookYaw = Mathf.LerpAngle(m_LookYaw, 0f, 1f - Mathf.Exp(-ChaseYawFollow * dt));
            m_Looking = look;
            m_LookMouseX = mouseX;
        }

        void LateUpdate()
        {
            var tank = ActorRegistry.LocalPlayer;
            // -2 stands for the menu orbit; a change of either starts a blend.
            int mode = tank == null ? -2 : (int)(m_PeekActive ? CameraView.Overview : View);
            bool vr = XrRig.IsActive;
            Compute(tank, mode, vr, out Vector3 pos, out Quaternion rot, out float yaw);

            if (vr)
            {
                // Cockpit and chase keep the player's size; the high views make a giant of them, so the
                // arena reads as a model at their feet.
                float scale = mode == (int)CameraView.Cockpit || mode == (int)CameraView.Chase ? 1f
                    : Mathf.Max(1f, (pos.y - SceneRefs.TankRootY) / VrEyeHeight);
                // A cut in the headset is hidden by a blink rather than flown through.
                if (mode != m_Placed || (pos - m_LastVrEye).sqrMagnitude > VrJumpMeters * VrJumpMeters) XrRig.Blink();
                m_Placed = mode;
                m_LastVrEye = pos;
                XrRig.Place(pos, yaw, scale);
                return;
            }

            Transform t = transform;
            if (mode != m_Placed)
            {
                m_Placed = mode;
                m_FromPos = t.position;
                m_FromRot = t.rotation;
                m_Blend = 0f;
            }
            if (m_Blend < 1f)
            {
                m_Blend = Mathf.Min(1f, m_Blend + Time.unscaledDeltaTime / BlendSeconds);
                float k = Mathf.SmoothStep(0f, 1f, m_Blend);
                pos = Vector3.Lerp(m_FromPos, pos, k);
                rot = Quaternion.Slerp(m_FromRot, rot, k);
            }
            t.SetPositionAndRotation(pos, rot);
        }

        /// <summary>The pose of one view: camera position, rotation and the body yaw VR uses.</summary>
        void Compute(TankActor tank, int mode, bool vr, out Vector3 pos, out Quaternion rot, out float yaw)
        {
            Rect area = SceneRefs.PlayArea;
            if (area.width <= 0f || area.height <= 0f) area = new Rect(-20f, -20f, 40f, 40f);
            var center = new Vector3(area.center.x, SceneRefs.TankRootY, area.center.y);
            float dt = Time.unscaledDeltaTime;

            if (mode == -2)
            {
                // The menu backdrop: a slow turn around the arena, held still in the headset.
                if (!vr) m_OrbitAngle = Mathf.Repeat(m_OrbitAngle + OrbitDegreesPerSecond * dt, 360f);
                float size = Mathf.Max(area.width, area.height);
                pos = center + Quaternion.Euler(0f, m_OrbitAngle, 0f) * new Vector3(0f, size * 0.45f, -size * 0.75f);
                rot = Quaternion.LookRotation(center - pos);
                yaw = m_OrbitAngle;
                return;
            }

            Transform tt = tank.transform;
            Vector3 at = tt.position;
            float tankYaw = tt.eulerAngles.y;
            // The chase yaw trails the tank's; a change of view restarts it right behind the tank.
            m_ChaseYaw = m_Placed == mode ? Mathf.LerpAngle(m_ChaseYaw, tankYaw, 1f - Mathf.Exp(-ChaseYawFollow * dt))
                : tankYaw;

            switch ((CameraView)mode)
            {
                case CameraView.Cockpit:
                    // The eye is in the tank root's space (the model is aligned with the root).
                    pos = tt.TransformPoint(TankVisuals.TryGetCockpitEye(out Vector3 eye) ? eye : s_FallbackEye);
                    rot = Quaternion.Euler(6f, tankYaw + m_LookYaw, 0f);
                    yaw = tankYaw;
                    return;
                case CameraView.Isometric:
                    rot = Quaternion.Euler(35f, 45f + m_LookYaw, 0f);
                    pos = at - rot * Vector3.forward * IsoDistance;
                    yaw = 45f;
                    return;
                case CameraView.Follow:
                    pos = at + Vector3.up * FollowHeight;
                    rot = Quaternion.Euler(90f, 0f, 0f);
                    yaw = 0f;
                    return;
                case CameraView.Overview:
                {
                    // High enough that the whole arena, plus a margin, fits the frustum; north is up.
                    float fov = m_Camera != null ? m_Camera.fieldOfView : 60f;
                    float aspect = m_Camera != null && m_Camera.aspect > 0f ? m_Camera.aspect : 16f / 9f;
                    float tan = Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);
                    float height = Mathf.Max((area.height * 0.5f + 2f) / tan, (area.width * 0.5f + 2f) / (tan * aspect));
                    pos = center + Vector3.up * height;
                    rot = Quaternion.Euler(90f, 0f, 0f);
                    yaw = 0f;
                    return;
                }
                default:
                {
                    var behind = Quaternion.Euler(0f, m_ChaseYaw + m_LookYaw, 0f);
                    pos = at + behind * new Vector3(0f, ChaseUp, -ChaseBack);
                    rot = Quaternion.LookRotation(at + behind * new Vector3(0f, 1f, ChaseLookAhead) - pos);
                    yaw = m_ChaseYaw;
                    return;
                }
            }
        }
    }
}
