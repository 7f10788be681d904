/*
 * Animates a tank crew head as a damped spring. Each LateUpdate takes the transform's
 * frame-to-frame motion, turns horizontal acceleration and yaw rate into target tilt angles, and
 * steps the spring toward them around a slow idle sway. Setup must run first to find the head and
 * body; without a head, LateUpdate does nothing. Enabled instances sit in a static list, so OnShot
 * and OnBombDropped can kick the nearest crew in range. Skin and hair are tinted per actor id, and
 * the head stops drawing, while still casting shadows, when the local player's camera is close.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WeTank
{
    public sealed class CrewBobble : MonoBehaviour
    {
        const float Stiffness = 90f;
        const float Damping = 5.5f;
        const float AccelGain = 7f;
        const float TwistGain = 2.4f;
        const float MaxAngle = 30f;
        const float MaxDeltaTime = 0.05f;
        const float TeleportDistance = 6f;
        const float AccelSmoothing = 18f;
        const float IdleDegrees = 1.6f;

        const float ShotRange = 5f;
        const float BombRange = 10f;
        const float HideHeadDistance = 1.6f;

        /// <summary>
        /// Sign, +1 or -1, that flips kick pitch and the forward offset of the station used by
        /// Nearest.
        /// </summary>
        float m_Facing = 1f;
        Transform m_Head;
        Quaternion m_HeadRest;
        Renderer[] m_HeadRenderers;
        Renderer m_BodyRenderer;
        TankActor m_Tank;
        bool m_Preview;

        /// <summary>
        /// Starts at a value ApplyLook can never produce, since its seed is always zero or above,
        /// so the first call always recolours.
        /// </summary>
        int m_LookSeed = int.MinValue;
        /// <summary>
        /// Starts at -1 so the first UpdateHeadVisibility call always writes renderer state.
        /// </summary>
        int m_ShownState = -1; // 0 none, 1 first person, 2 visible
        /// <summary>
        /// Last teleport counter seen on the tank; any change between frames clears the motion
        /// history.
        /// </summary>
        int m_Teleports = -1;
        float m_Phase;

        bool m_HasLast;
        Vector3 m_LastPos;
        float m_LastYaw;
        Vector3 m_LastVel;
        Vector3 m_Accel;
        Vector3 m_Angle;
        Vector3 m_AngularVelocity;

        internal void Setup(bool preview, float facing)
        {
            m_Preview = preview;
            // Any value that is not negative, including zero, becomes +1.
            m_Facing = facing < 0f ? -1f : 1f;
            m_Head = TankVisuals.FindDeep(transform, "Crew_Head");
            m_HeadRest = m_Head != null ? m_Head.localRotation : Quaternion.identity;
            m_HeadRenderers = m_Head != null ? m_Head.GetComponentsInChildren<Renderer>(true) : System.Array.Empty<Renderer>();
            Transform body = TankVisuals.FindDeep(transform, "Crew_Body");
            m_BodyRenderer = body != null ? body.GetComponent<Renderer>() : null;
            // Random phase offset for the idle sway, so heads on different tanks move out of step.
            m_Phase = FxRandom.Value() * 10f;
        }

        void OnEnable() { s_All.Add(this); }
        void OnDisable() { s_All.Remove(this); }

        void Start()
        {
            m_Tank = GetComponentInParent<TankActor>();
        }

        void LateUpdate()
        {
            if (m_Head == null) return;
            float dt = Time.deltaTime;
            // Frames with almost no elapsed time are skipped, because velocity and acceleration
            // below divide by dt.
            if (dt <= 1e-5f) return;

            // The spring step is capped at 0.05 s so a long frame cannot make the stiff spring
            // blow up; a 0.2 s hitch integrates as 0.05 s. The finite differences still use the
            // real dt.
            float stepDt = Mathf.Min(dt, MaxDeltaTime);

            ApplyLook();

            Vector3 pos = transform.position;
            float yaw = transform.eulerAngles.y;

            Vector3 target = Vector3.zero;
            bool teleported = false;
            if (m_Tank != null)
            {
                int counter = m_Tank.TeleportCounter;
                // A changed counter or a dead tank counts as a teleport, which resets the history
                // instead of producing a huge acceleration spike.
                teleported = counter != m_Teleports || !m_Tank.IsAlive;
                m_Teleports = counter;
            }

            Vector3 positionDelta = pos - m_LastPos;
            // A one-frame jump of 6 units or more is also treated as a teleport: a 7-unit move
            // gives 49, which is not below 36, so it is reset.
            if (m_HasLast && !teleported && positionDelta.sqrMagnitude < TeleportDistance * TeleportDistance)
            {
                Vector3 vel = positionDelta / dt;
                vel.y = 0f;
                // Acceleration is the change between successive flattened velocities. m_LastVel is
                // updated right after, so the next frame differences against this one.
                Vector3 rawAccel = (vel - m_LastVel) / dt;
                m_LastVel = vel;
                // Smoothing that does not depend on frame rate. At dt = 1/60, blend = 1 - e^-0.3 ≈
                // 0.26 of the way toward the new reading.
                float blend = 1f - Mathf.Exp(-AccelSmoothing * dt);
                m_Accel = Vector3.Lerp(m_Accel, rawAccel, blend);
                // Moves into the tank's local frame so forward acceleration drives pitch and
                // sideways acceleration drives roll.
                Vector3 local = Quaternion.Inverse(transform.rotation) * m_Accel;
                float yawRate = Mathf.DeltaAngle(m_LastYaw, yaw) / dt;
                // Forward acceleration tips the head back and turning twists it the other way.
                // Example: 2 units/s² forward gives target.x = -14.
                target.x = -local.z * AccelGain;
                target.z = local.x * AccelGain;
                target.y = -yawRate * TwistGain;
            }
            else
            {
                m_LastVel = Vector3.zero;
                m_Accel = Vector3.zero;
            }
            m_HasLast = true;
            m_LastPos = pos;
            m_LastYaw = yaw;

            // Idle sway uses two sines at a 0.63 frequency ratio, with amplitudes of 1.6° in pitch
            // and 1.12° in roll.
            float idleTime = Time.time * 2.2f + m_Phase;
            Vector3 idle = new Vector3(
                Mathf.Sin(idleTime) * IdleDegrees,
                0f,
                Mathf.Sin(idleTime * 0.63f) * IdleDegrees * 0.7f);

            // The spring rests on the idle sway, not on zero. Velocity is updated before angle
            // (semi-implicit Euler), and a steady target settles at target/90, so -14 holds about
            // -0.16° off the sway.
            Vector3 displacement = m_Angle - idle;
            Vector3 acceleration = target - Stiffness * displacement - Damping * m_AngularVelocity;
            m_AngularVelocity += acceleration * stepDt;
            m_Angle += m_AngularVelocity * stepDt;
            m_Angle.x = Mathf.Clamp(m_Angle.x, -MaxAngle, MaxAngle);
            m_Angle.y = Mathf.Clamp(m_Angle.y, -MaxAngle, MaxAngle);
            m_Angle.z = Mathf.Clamp(m_Angle.z, -MaxAngle, MaxAngle);

            // The tilt is applied on top of the rest rotation captured in Setup.
            m_Head.localRotation = m_HeadRest * Quaternion.Euler(m_Angle.x, m_Angle.y, m_Angle.z);
            UpdateHeadVisibility();
        }

        public void Kick(Vector3 degreesPerSecond)
        {
            // Adds directly to angular velocity in degrees per second; the spring in LateUpdate
            // then pulls the head back.
            m_AngularVelocity += degreesPerSecond;
        }

        /// <summary>
        /// State is 0 when the body renderer is hidden, 1 for first person and 2 when visible. Head
        /// renderers follow the body's enabled flag.
        /// </summary>
        void UpdateHeadVisibility()
        {
            bool firstPerson = false;
            // First person applies only to the local human's tank, outside preview, with the main
            // camera within 1.6 units of the head.
            if (!m_Preview && m_Tank != null && m_Tank.IsLocalHuman)
            {
                Camera cam = SceneRefs.MainCamera;
                firstPerson = cam != null && (cam.transform.position - m_Head.position).sqrMagnitude < HideHeadDistance * HideHeadDistance;
            }

            bool bodyShowing = m_BodyRenderer == null || m_BodyRenderer.enabled;
            int state = !bodyShowing ? 0 : (firstPerson ? 1 : 2);
            // Skips the work when nothing changed. The first renderer's enabled flag is checked
            // too, so a head switched on or off elsewhere gets corrected.
            if (state == m_ShownState && m_HeadRenderers.Length > 0
                && m_HeadRenderers[0] != null && m_HeadRenderers[0].enabled == bodyShowing) return;
            m_ShownState = state;

            foreach (Renderer r in m_HeadRenderers)
            {
                if (r == null) continue;
                r.enabled = bodyShowing;
                // In first person the head stays enabled but only casts shadows, so it is not
                // drawn in front of a camera this close.
                r.shadowCastingMode = firstPerson
                    ? UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly
                    : UnityEngine.Rendering.ShadowCastingMode.On;
            }
        }

        void ApplyLook()
        {
            // The seed is the actor id, or 0 with no tank or a negative id. Colours are reapplied
            // only when the seed changes.
            int seed = m_Tank != null && m_Tank.ActorId >= 0 ? m_Tank.ActorId : 0;
            if (seed == m_LookSeed) return;
            m_LookSeed = seed;

            // The seed is multiplied by a fixed constant. The low bits pick skin modulo 5, and the
            // bits above 8 pick hair modulo 6; seed 0 gives h = 0, so the first skin and first
            // hair.
            uint h = (uint)seed * 0x9E3779B1u;
            Color skin = s_Skin[h % (uint)s_Skin.Length];
            Color hair = s_Hair[(int)((h >> 8) % (uint)s_Hair.Length)];

            var block = new MaterialPropertyBlock();
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    string n = mats[i] != null ? mats[i].name : "";
                    // Only materials named exactly FixedSkin or FixedHair are tinted, by material
                    // slot.
                    if (n != "FixedSkin" && n != "FixedHair") continue;
                    block.Clear();
                    block.SetColor(ColorId, n == "FixedSkin" ? skin : hair);
                    // A per-slot property block overrides _Color without creating material
                    // instances. The block is cleared first so only _Color is carried.
                    r.SetPropertyBlock(block, i);
                }
            }
        }

        static readonly List<CrewBobble> s_All = new List<CrewBobble>();
        static readonly Color[] s_Skin =
        {
            new Color(0.95f, 0.79f, 0.63f), new Color(0.88f, 0.67f, 0.52f),
            new Color(0.78f, 0.55f, 0.37f), new Color(0.55f, 0.35f, 0.23f),
            new Color(0.36f, 0.23f, 0.14f),
        };
        static readonly Color[] s_Hair =
        {
            new Color(0.29f, 0.18f, 0.12f), new Color(0.12f, 0.10f, 0.09f),
            new Color(0.80f, 0.63f, 0.33f), new Color(0.55f, 0.23f, 0.12f),
            new Color(0.45f, 0.45f, 0.48f), new Color(0.20f, 0.13f, 0.10f),
        };
        static readonly int ColorId = Shader.PropertyToID("_Color");

        public static void OnShot(Vector3 muzzle, Vector3 direction)
        {
            // Picks the nearest crew whose station, 9 units ahead along its facing, is within 5
            // units of the muzzle. That crew gets a pitch kick against its facing plus random yaw
            // and roll.
            CrewBobble crew = Nearest(muzzle, ShotRange, 9f);
            if (crew != null)
                crew.Kick(new Vector3(-110f * crew.m_Facing,
                    FxRandom.Range(-30f, 30f), FxRandom.Range(-40f, 40f)));
        }

        public static void OnBombDropped(Vector3 position)
        {
            // For bombs, the station is 4 units behind along the facing, and the range is 10.
            CrewBobble crew = Nearest(position, BombRange, -4f);
            if (crew != null)
                crew.Kick(new Vector3(90f * crew.m_Facing, 0f, FxRandom.Range(-45f, 45f)));
        }

        /// <summary>
        /// Distance is measured on the ground plane only and must be strictly below range squared.
        /// Preview crews are ignored, and on a tie the earlier entry in the list wins.
        /// </summary>
        static CrewBobble Nearest(Vector3 point, float range, float forward)
        {
			CrewBobble best = null;
			float bestDist = range * range;
            foreach (var crew in s_All)
            {
                if (crew == null || crew.m_Preview) continue;
                Vector3 station = crew.transform.position + crew.transform.forward * (forward * crew.m_Facing);
                station.y = 0f;
                Vector3 delta = station - point;
                delta.y = 0f;
                float sqrDist = delta.sqrMagnitude;
                if (sqrDist < bestDist)
                {
                    bestDist = sqrDist;
                    best = crew;
                }
            }
            return best;
        }
    }
}
