using UnityEngine;

namespace WeTank
{
    /// <summary>
    /// The tank's cannon: at most five of its shots alive in the arena and half a second between
    /// shots. A shot goes to MatchClient, which hands it to the server (and, on a guest, flies it
    /// at once).
    /// </summary>
    public sealed class TankGun
    {
        public const int MaxLive = 5;
        public const float Cooldown = 0.5f;
        const float MuzzleForward = 1.9f;
        const float MuzzleHeight = 0.6f;

        readonly TankActor m_Tank;
        float m_ReadyAt;
        ushort m_LastShot;

        internal TankGun(TankActor tank)
        {
            m_Tank = tank;
        }

        /// <summary>This tank's shots still flying (the same count on every machine).</summary>
        public int LiveBullets => BulletSystem.Instance != null ? BulletSystem.Instance.CountOf(m_Tank.ActorId) : 0;
        public float CooldownRemaining => Mathf.Max(0f, m_ReadyAt - Time.time);

        internal void Reset()
        {
            m_ReadyAt = 0f;
        }

        internal bool TryFire()
        {
            if (!m_Tank.IsAlive || CooldownRemaining > 0f || LiveBullets >= MaxLive) return false;
            m_ReadyAt = Time.time + Cooldown;
            // Shot ids keep bit 15 clear: a kill's ShotId with that bit set names a bomb.
            m_LastShot = (ushort)((m_LastShot + 1) & 0x7FFF);
            Transform t = m_Tank.transform;
            var fire = new FireEvent
            {
                ShooterId = m_Tank.ActorId,
                ShotId = m_LastShot,
                Origin = t.position + t.forward * MuzzleForward + Vector3.up * MuzzleHeight,
                Yaw = m_Tank.Motor.Yaw,
                Age = 0f,
            };
            MatchClient.SendFire(fire);
            if (m_Tank.IsLocalHuman) XrInput.Rumble(0.35f, 0.08f);
            return true;
        }
    }
}
