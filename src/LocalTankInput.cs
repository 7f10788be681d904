using UnityEngine;

namespace WeTank
{
    /// <summary>
    /// The local player's controls, as the HUD's controls card lists them: W/S drive, A/D turn,
    /// R / left click / Space fire (held fires at the gun's pace), right click / E drops a bomb
    /// (one per press). In VR the controllers add the left stick, the trigger and A / X.
    /// </summary>
    public sealed class LocalTankInput : ITankInput
    {
        bool m_BombWasHeld;

        public TankCommand ReadCommand(TankActor tank)
        {
            float throttle = Axis(KeyCode.W, KeyCode.S);
            float turn = Axis(KeyCode.D, KeyCode.A);
            bool fire = Input.GetKey(KeyCode.R) || Input.GetKey(KeyCode.Space) || Input.GetMouseButton(0);
            bool bomb = Input.GetKey(KeyCode.E) || Input.GetMouseButton(1);
            if (XrRig.IsActive)
            {
                Vector2 drive = XrInput.Drive;
                throttle += drive.y;
                turn += drive.x;
                fire |= XrInput.FireHeld;
                bomb |= XrInput.BombHeld;
            }
            // The drop is the press edge, tracked here because fixed steps don't line up with the
            // frames that GetKeyDown reports.
            bool drop = bomb && !m_BombWasHeld;
            m_BombWasHeld = bomb;
            return new TankCommand
            {
                Throttle = Mathf.Clamp(throttle, -1f, 1f),
                Turn = Mathf.Clamp(turn, -1f, 1f),
                Fire = fire,
                DropBomb = drop,
            };
        }

        static float Axis(KeyCode positive, KeyCode negative)
        {
            return (Input.GetKey(positive) ? 1f : 0f) - (Input.GetKey(negative) ? 1f : 0f);
        }
    }
}
