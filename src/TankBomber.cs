using UnityEngine;

namespace WeTank
{
    /// <summary>
    /// Drops bombs behind the tank: at most two of its bombs in the arena and a second between
    /// drops. Like shots, a drop goes through MatchClient to the server.
    /// </summary>
    public sealed class TankBomber
    {
        public const int MaxLive = 2;
        public const float Cooldown = 1f;
        const float DropBehind = 1.9f;

        readonly TankActor m_Tank;
        float m_ReadyAt;
        ushort m_LastBomb;

        internal TankBomber(TankActor tank)
        {
            m_Tank = tank;
        }

        public int LiveBombs => BombSystem.Instance != null ? BombSystem.Instance.CountOf(m_Tank.ActorId) : 0;
        public float CooldownRemaining => Mathf.Max(0f, m_ReadyAt - Time.time);

        internal void Reset()
        {
            m_ReadyAt = 0f;
        }

        internal bool TryDrop()
        {
            if (!m_Tank.IsAlive || CooldownRemaining > 0f || LiveBombs >= MaxLive) return false;
            m_ReadyAt = Time.time + Cooldown;
            // Bomb ids keep bit 15 free for the kill's bomb mark.
            m_LastBomb = (ushort)((m_LastBomb + 1) & 0x7FFF);
            Transform t = m_Tank.transform;
            Vector3 at = t.position - t.forward * DropBehind;
            at.y = SceneRefs.TankRootY;
            var drop = new BombDrop
            {
                OwnerId = m_Tank.ActorId,
                BombId = m_LastBomb,
                Position = at,
                Age = 0f,
                ColorIndex = m_Tank.ColorIndex,
            };
            MatchClient.SendDropBomb(drop);
            if (m_Tank.IsLocalHuman) XrInput.Rumble(0.5f, 0.12f);
            return true;
        }
    }
}
