using UnityEngine;

namespace WeTank
{
    /// <summary>
    /// Drives a tank through the exact same <see cref="ITankInput"/> path the keyboard uses, so Unity's smoke test can run
    /// the full game loop unattended: it drives, turns and volleys regardless of player slot or spawn.
    /// </summary>
    public sealed class ScriptedDriver : ITankInput
    {
        /// <summary>
        /// -1 marks that no command has been read yet; the clock starts on the first read.
        /// </summary>
        float m_Start = -1f;
        /// <summary>
        /// Starting at -1 makes the first read (volley 0) fire at once.
        /// </summary>
        int m_LastVolley = -1;
        int m_LastBomb;

        public TankCommand ReadCommand(TankActor tank)
        {
            if (m_Start < 0f)
                m_Start = Time.time;
            float t = Time.time - m_Start;
            // One volley every 1.5 s: at t = 3.2 the volley index is 2, and fire is true only on
            // the first read of each new index.
            int volley = Mathf.FloorToInt(t / 1.5f);
            bool fire = volley != m_LastVolley;
            m_LastVolley = volley;
            // One bomb every 4 s; m_LastBomb starts at 0, so the first bomb falls at t = 4, not at
            // once.
            int bomb = Mathf.FloorToInt(t / 4f);
            bool drop = bomb != m_LastBomb;
            m_LastBomb = bomb;
            return new TankCommand
            {
                Throttle = 1f,
                Turn = Mathf.Sin((t * 0.7f) + (tank.ActorId * 1.3f)) * 0.8f,
                Fire = fire,
                DropBomb = drop,
            };
        }
    }
}
