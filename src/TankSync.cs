using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeTank
{
    // Replicates a tank between machines. The machine that owns the tank sends its state at a fixed
    // 30 Hz. Every other machine buffers those snapshots and draws the tank a little in the past,
    // interpolating between two snapshots. When the buffer runs dry it extrapolates for a short time.
    [DisallowMultipleComponent]
    public sealed class TankSync : MonoBehaviour
    {
        private const int MaxSnapshots = 48;
        private const int OffsetWindow = 64;
        private const float MinRenderDelay = 0.08f;
        private const float MaxRenderDelay = 0.2f;

        private int m_OffsetCount;
        private int m_OffsetHead;
        private TankActor m_Actor;
        private float m_SendTimer;
        private ushort m_SendSeq;
        private ushort m_LastSeq;
        private bool m_HaveSeq;
        private bool m_HaveOffset;
        private double m_ClockOffset;
        private double m_TargetOffset;
        private double m_LastArrival;

        private readonly List<Snapshot> m_Buffer = new List<Snapshot>(MaxSnapshots);
        private readonly double[] m_Offsets = new double[OffsetWindow];
        private readonly double[] m_Sorted = new double[OffsetWindow];
        private float m_RenderDelay = 0.1f;
        private float m_TargetDelay = 0.1f;

        // How far in the past remote tanks are drawn.
        public float RenderDelay => m_RenderDelay;

        // Watchdog against waiting on a connection that has already gone away.
        public float SecondsSinceLastSnapshot => m_HaveSeq ? (float)(Time.timeAsDouble - m_LastArrival) : float.PositiveInfinity;

        private void Awake()
        {
            m_Actor = GetComponent<TankActor>();
        }

        // Drop buffered snapshots and the measured clock offset. Affects this machine only.
        public void ResetBuffer()
        {
            m_Buffer.Clear();
            m_HaveSeq = false;
            m_HaveOffset = false;
            m_OffsetCount = 0;
            m_OffsetHead = 0;
            m_SendTimer = 0f;
            m_RenderDelay = 0.1f;
            m_TargetDelay = 0.1f;
        }

        // Place the tank now rather than letting the buffer glide from wherever it was. The buffer's
        // first snapshot does the same.
        public void Snap(Vector3 position, float yaw)
        {
            m_Buffer.Clear();
            Quaternion rotation = Quaternion.Euler(0f, yaw, 0f);
            var body = m_Actor.Body;
            if (body != null) { body.position = position; body.rotation = rotation; }
            transform.SetPositionAndRotation(position, rotation);
        }

        // The owning machine sends its state at a fixed 30 Hz during a session.
        private void FixedUpdate()
        {
            if (!m_Actor.IsBound || !m_Actor.HasAuthority || m_Actor.Kind == TankKind.MenuBot
                || !GameFlow.InSession) { return; }
            m_SendTimer += Time.fixedDeltaTime;
            const float sendInterval = 1f / 30f;
            // The 0.1 ms slack stops float rounding from skipping a send when the timer lands just
            // under 1/30 s.
            if (m_SendTimer + 0.0001f < sendInterval) { return; }
            // Leftover time is carried over but capped at one interval, so after a stall at most
            // one extra send happens instead of a burst.
            m_SendTimer = Mathf.Min(m_SendTimer - sendInterval, sendInterval);

            var motor = m_Actor.Motor;
            var state = new TankState
            {
                ActorId = m_Actor.ActorId,
                Seq = ++m_SendSeq,
                Time = Time.timeAsDouble,
                Position = m_Actor.Body.position,
                Yaw = motor.Yaw,
                Speed = motor.Speed, TurnRate = motor.TurnRate,
                Alive = m_Actor.IsAlive,
                Teleport = m_Actor.TeleportCounter,
            };
            MatchClient.SendState(in state);
        }

        // A snapshot from the network. Out-of-order snapshots are dropped. The difference between
        // arrival time and the sender's timestamp gives a clock offset; its minimum over the recent
        // window is the offset and its spread up to the 90th percentile sizes the render delay.
        internal void OnRemoteState(in TankState state)
        {
            if (m_Actor.HasAuthority) { return; }
            // Sequence numbers wrap at 65535, so the difference is read as signed: a snapshot up
            // to 32767 steps behind the last one counts as old, and a duplicate (difference zero)
            // is dropped too.
            if (m_HaveSeq && (short)(state.Seq - m_LastSeq) <= 0) { return; }

            bool first = !m_HaveSeq;
            m_HaveSeq = true;
            m_LastSeq = state.Seq;
            double now = Time.timeAsDouble;
            m_LastArrival = now;

            // A forward change of the teleport counter is a respawn; a backward one is stale.
            byte telDelta = (byte)(state.Teleport - m_Actor.TeleportCounter);
            if (telDelta != 0)
            {
                // The byte difference wraps at 256. Under 128 counts as a forward step, 128 and
                // over as stale. The first snapshot adopts whatever the sender has.
                if (first || telDelta < 128)
                {
                    m_Actor.AdoptTeleportCounter(state.Teleport);
                    // Snapshots from before the respawn must not be interpolated toward the new
                    // spawn point. Emptying the buffer also lets the snapshot below snap the tank
                    // into place.
                    m_Buffer.Clear();
                }
                else
                {
                    return;
                }
            }

            // This difference is the receiver clock minus the sender clock, plus the network
            // delay. The smallest value in the window is taken as the least-delayed packet, so it
            // is the best estimate of the clock gap.
            double offset = now - state.Time;
            m_Offsets[m_OffsetHead] = offset;
            // This is a ring of the last 64 offsets. The copy and sort below work on a scratch
            // array, so the order in the ring is kept.
            m_OffsetHead = (m_OffsetHead + 1) % OffsetWindow;
            m_OffsetCount = Mathf.Min(m_OffsetCount + 1, OffsetWindow);
            Array.Copy(m_Offsets, m_Sorted, m_OffsetCount);
            Array.Sort(m_Sorted, 0, m_OffsetCount);
            double lowest = m_Sorted[0];
            // This picks the 90th-percentile index, capped to the last entry. With 64 samples that
            // is index 57. With 1 sample both ends are the same value, so the jitter is zero.
            double high = m_Sorted[Mathf.Min(m_OffsetCount - 1, (int)(m_OffsetCount * 0.9f))];
            m_TargetOffset = lowest;
            // The delay is 50 ms plus the jitter, clamped to 80–200 ms. For example, 40 ms of
            // jitter gives a 90 ms delay.
            m_TargetDelay = Mathf.Clamp(0.05f + (float)(high - lowest), MinRenderDelay, MaxRenderDelay);
            // The first measurement is taken directly. Every later one is slewed toward in Update.
            if (!m_HaveOffset)
            {
                m_ClockOffset = lowest;
                m_RenderDelay = m_TargetDelay;
                m_HaveOffset = true;
            }

            var snapshot = new Snapshot
            {
                Time = state.Time,
                Position = new Vector3(state.Position.x, SceneRefs.TankRootY, state.Position.z),
                Yaw = state.Yaw,
                Speed = state.Speed,
                TurnRate = state.TurnRate,
            };
            if (m_Buffer.Count == 0) { Snap(snapshot.Position, snapshot.Yaw); }
            m_Buffer.Add(snapshot);
            // When the buffer is full the oldest snapshot is dropped, which keeps it at no more
            // than 48.
            if (m_Buffer.Count > MaxSnapshots) { m_Buffer.RemoveAt(0); }
        }

        // Draws a remote tank at the buffered time: between two snapshots it interpolates, past the
        // newest it extrapolates for at most a quarter second, kept inside the arena.
        private void Update()
        {
            if (m_Actor == null || m_Actor.HasAuthority || m_Buffer.Count == 0) { return; }
            // Clamping the frame time keeps a long hitch from over-slewing the offset and delay.
            float dt = Mathf.Min(Time.deltaTime, 0.1f);

            // Large offset jumps are taken at once; small ones are slewed.
            double offsetError = m_TargetOffset - m_ClockOffset;
            // A gap over 0.3 s jumps at once. Smaller gaps move at most 0.08 s per second, so a 60
            // fps frame moves about 1.3 ms.
            if (Math.Abs(offsetError) > 0.3)
            {
                m_ClockOffset = m_TargetOffset;
            }
            else
            {
                double step = 0.08 * dt;
                m_ClockOffset += Math.Max(-step, Math.Min(step, offsetError));
            }
            m_RenderDelay = Mathf.MoveTowards(m_RenderDelay, m_TargetDelay, 0.08f * dt);

            double renderTime = Time.timeAsDouble - m_ClockOffset - m_RenderDelay;
            // Drop snapshots once the next one is already due, so index 0 is always the latest
            // snapshot at or before renderTime.
            while (m_Buffer.Count >= 2 && m_Buffer[1].Time <= renderTime) { m_Buffer.RemoveAt(0); }

            Snapshot from = m_Buffer[0];
            Vector3 position;
            float yaw;
            // renderTime is still before the oldest snapshot, so the tank holds at it rather than
            // extrapolating backwards.
            if (renderTime <= from.Time)
            {
                position = from.Position;
                yaw = from.Yaw;
            }
            else if (m_Buffer.Count == 1)
            {
                float ahead = Mathf.Min((float)(renderTime - from.Time), 0.25f);
                yaw = from.Yaw + from.TurnRate * ahead;
                // Moving along the heading halfway through the turn follows the arc better than
                // either the start or end heading. For example, at 90°/s over 0.2 s the heading
                // used is yaw+9°.
                float midYaw = from.Yaw + from.TurnRate * ahead * 0.5f;
                position = from.Position + Quaternion.Euler(0f, midYaw, 0f) * Vector3.forward * (from.Speed * ahead);
                position = ClampToArena(position);
            }
            else
            {
                Snapshot to = m_Buffer[1];
                // The 0.1 ms floor avoids dividing by zero when two snapshots share a timestamp.
                float t = (float)((renderTime - from.Time) / Math.Max(0.0001, to.Time - from.Time));
                position = Vector3.Lerp(from.Position, to.Position, t);
                yaw = Mathf.LerpAngle(from.Yaw, to.Yaw, t);
            }

            Quaternion rotation = Quaternion.Euler(0f, yaw, 0f);
            transform.SetPositionAndRotation(position, rotation);
            var body = m_Actor.Body;
            if (body != null) { body.position = position; body.rotation = rotation; }
        }

        private static Vector3 ClampToArena(Vector3 p)
        {
            Rect area = SceneRefs.PlayArea;
            // The clamp keeps the motor's edge margin inside the play area. Rect.y holds world Z.
            p.x = Mathf.Clamp(p.x, area.xMin + TankMotor.EdgeMargin, area.xMax - TankMotor.EdgeMargin);
            p.z = Mathf.Clamp(p.z, area.yMin + TankMotor.EdgeMargin, area.yMax - TankMotor.EdgeMargin);
            return p;
        }

        private struct Snapshot
        {
            public double Time;
            public Vector3 Position;
            public float Yaw;
            public float Speed;
            public float TurnRate;
        }
    }
}
