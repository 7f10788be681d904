/*
 * Defines the plain value types that gameplay and networking pass around: shot, hit, kill, bomb
 * and respawn events, per-tank state snapshots, input commands, spawn poses and tank shapes. The
 * byte-backed MsgType tags these payloads on the wire. Shots are identified by a ShooterId and
 * ShotId pair that appears across several events.
 */
using UnityEngine;

namespace WeTank
{
    /// <summary>
    /// CauseShooterId and CauseShotId use the same id pair as FireEvent and HitReport, so a
    /// detonation can point at a specific shot.
    /// </summary>
    public struct BombDetonation
    {
        public int OwnerId;
        public ushort BombId;
        public Vector3 Position;
        public int CauseShooterId;
        public ushort CauseShotId;
        public bool Fizzle;
    }
    /// <summary>
    /// ColorIndex is an int index, not a color.
    /// </summary>
    public struct BombDrop
    {
        public int OwnerId;
        public ushort BombId;
        public Vector3 Position;
        public float Age;
        public int ColorIndex;
    }
    public struct BombTrigger
    {
        public int OwnerId;
        public ushort BombId;
        public int TriggererId;
    }
    public struct FireEvent
    {
        public int ShooterId;
        public ushort ShotId;
        public Vector3 Origin;
        public float Yaw;
        public float Age;
    }
    public struct HitReport
    {
        public int VictimId;
        public int ShooterId;
        public ushort ShotId;
        public Vector3 Position;
    }
    public struct KillEvent
    {
        public int VictimId;
        public int ShooterId;
        public ushort ShotId;
        public Vector3 Position;
    }
    /// <summary>
    /// Backed by byte so a phase fits in one byte of a message.
    /// </summary>
    public enum MatchPhase : byte
    {
        Lobby = 0,
        Countdown = 1,
        Playing = 2,
        RoundOver = 3
    }
    /// <summary>
    /// The values 1 to 7 are followed by a gap, and the server-to-client tags start at 20.
    /// </summary>
    public enum MsgType : byte
    {
        Profile = 1,
        Ready = 2,
        State = 3,
        Fire = 4,
        Hit = 5,
        DropBomb = 6,
        BombTrigger = 7,
        // Server -> clients
        Lobby = 20,
        StateRelay = 21,
        FireRelay = 22,
        Kill = 23,
        Respawn = 24,
        Notice = 25,
        BombDropped = 26,
        BombDetonated = 27
    }
    /// <summary>
    /// Protection and Yaw are plain floats; units are not fixed by this struct.
    /// </summary>
    public struct RespawnEvent
    {
        public int ActorId;
        public Vector3 Position;
        public float Yaw;
        public float Protection;
        /// <summary>
        /// The seat's new teleport count, bumped on every placement, so the jump is never read as
        /// movement.
        /// </summary>
        public byte Teleport;
    }
    public struct SpawnPose
    {
        public Vector3 Position;
        public float Yaw;
    }
    /// <summary>
    /// Throttle and Turn are floats per frame, while Fire is a plain held flag and DropBomb is
    /// edge-triggered.
    /// </summary>
    public struct TankCommand
    {
        public float Throttle;
        public float Turn;
        public bool Fire;
        /// Edge-triggered: a single frame where this is true.
        public bool DropBomb;
    }
    public enum TankKind : byte
    {
        Player = 0,
        Bot = 1,
        MenuBot = 2
    }
    /// <summary>
    /// Holds collision-box and muzzle geometry, with BoxHalfExtents giving half sizes.
    /// </summary>
    public struct TankShape
    {
        public Vector3 BoxCenter;
        public Vector3 BoxHalfExtents;
        public Vector3 Muzzle;
        public float MeshMinY;
        public float BarrelTipZ;
    }
    /// <summary>
    /// Seq is a ushort, so it wraps from 65535 to 0. The byte Teleport count wraps from 255 to 0,
    /// which still counts as a change and so still marks a jump.
    /// </summary>
    public struct TankState
    {
        public int ActorId;
        public ushort Seq;
        public double Time;
        public Vector3 Position;
        public float Yaw;
        public float Speed;
        public float TurnRate;
        public bool Alive;
        /// The sender's teleport count; a change from the receiver's count marks a jump.
        public byte Teleport;
    }
}
