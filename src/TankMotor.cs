using UnityEngine;

namespace WeTank
{
    /// <summary>
    /// Drives a tank on the ground plane: throttle eases the speed toward its target, turn sets the
    /// yaw rate, and the tank stays a unit inside the arena (the margin TankSync clamps remote
    /// tanks to). Yaw, Speed and TurnRate are what TankSync sends.
    /// </summary>
    public sealed class TankMotor
    {
        public const float MaxSpeed = 6f;
        public const float ReverseSpeed = 3.5f;
        public const float Acceleration = 14f;
        public const float TurnSpeed = 110f;    // degrees per second at full turn
        internal const float EdgeMargin = 1f;

        readonly TankActor m_Tank;

        public float Yaw { get; private set; }
        public float Speed { get; private set; }
        public float TurnRate { get; private set; }

        internal TankMotor(TankActor tank)
        {
            m_Tank = tank;
        }

        /// <summary>Stands the tank still facing yaw (spawns and respawns).</summary>
        internal void Reset(float yaw)
        {
            Yaw = yaw;
            Speed = 0f;
            TurnRate = 0f;
        }

        internal void Step(TankCommand cmd, float dt)
        {
            float throttle = Mathf.Clamp(cmd.Throttle, -1f, 1f);
            float target = throttle >= 0f ? throttle * MaxSpeed : throttle * ReverseSpeed;
            Speed = Mathf.MoveTowards(Speed, target, Acceleration * dt);
            TurnRate = Mathf.Clamp(cmd.Turn, -1f, 1f) * TurnSpeed;
            Yaw = Mathf.Repeat(Yaw + TurnRate * dt, 360f);

            Quaternion rotation = Quaternion.Euler(0f, Yaw, 0f);
            Vector3 p = m_Tank.transform.position + rotation * Vector3.forward * (Speed * dt);
            Rect area = SceneRefs.PlayArea;
            // Rect.y holds world Z; an empty arena (no scene) leaves the tank unclamped.
            if (area.width > 0f && area.height > 0f)
            {
                p.x = Mathf.Clamp(p.x, area.xMin + EdgeMargin, area.xMax - EdgeMargin);
                p.z = Mathf.Clamp(p.z, area.yMin + EdgeMargin, area.yMax - EdgeMargin);
            }
            p.y = SceneRefs.TankRootY;
            m_Tank.SetPose(p, rotation);
        }
    }
}
