/*
 * Builds and parses the byte form of the game's messages on Netcode fast buffers. Begin opens a
 * writer holding the MsgType byte, and a WriteX call then appends one struct. On the other side
 * the matching ReadX must run on a reader already past that byte, taking the same fields in the
 * same order and sizes. The connect payload is a separate byte array holding a string name and a
 * colour byte, and its reader reports failure instead of throwing. Values sent in a narrower type
 * (colours, score limit, kills) are clamped first, so out-of-range values arrive as the nearest
 * bound.
 */
using System;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace WeTank
{
    /// <summary>
    /// The byte layout of every game message: one MsgType byte, then the fields in the order of the
    /// struct that carries them. Writers and readers sit side by side so the two stay in step.
    /// </summary>
    public static class Wire
    {
        /// <summary>
        /// Initial capacity of a message writer; it grows as fields are appended, up to MaxSize.
        /// </summary>
        const int StartSize = 256;
        /// <summary>
        /// Hard cap of 16 KiB per message: a write that would pass it throws from WriteValueSafe.
        /// The lobby snapshot, with its variable seat count and names, is the message able to grow
        /// toward it.
        /// </summary>
        const int MaxSize = 16 * 1024;

        /// <summary>A writer holding the type byte; the send call that takes it disposes it.</summary>
        public static FastBufferWriter Begin(MsgType type)
        {
            // Temp memory is meant to last only for the current frame, so the writer should be
            // sent and disposed in the frame it was begun.
            var writer = new FastBufferWriter(StartSize, Allocator.Temp, MaxSize);
            // The type byte goes first so a receiver can choose the reader before touching any
            // field.
            writer.WriteValueSafe((byte)type);
            return writer;
        }

        // ---------------- Connection payload (name, colour) ----------------
        public static byte[] BuildConnectPayload(string name, int colour)
        {
            // This writer is capped at 1024 bytes. With a 4-byte length, 2 bytes per char and the
            // colour byte, names of up to 509 chars fit; a longer one throws out of this method,
            // since only a finally follows.
            var writer = new FastBufferWriter(64, Allocator.Temp, 1024);
            try
            {
                writer.WriteValueSafe(name ?? "");
                // Clamped into a byte, so 300 is sent as 255 and -5 as 0.
                writer.WriteValueSafe((byte)Mathf.Clamp(colour, 0, 255));
                // ToArray copies the bytes out before the finally disposes the writer.
                return writer.ToArray();
            }
            finally { writer.Dispose(); }
        }

        /// <summary>False for a missing or broken payload; the outputs then stay empty and 0.</summary>
        public static bool ReadConnectPayload(byte[] payload, out string name, out int colour)
        {
            // The out values are set before any check because every return path, the early false
            // included, must leave them assigned.
            name = "";
            colour = 0;
            if (payload == null || payload.Length == 0) return false;
            var reader = new FastBufferReader(payload, Allocator.Temp);
            try
            {
                reader.ReadValueSafe(out string n);
                reader.ReadValueSafe(out byte c);
                // Name and colour are copied out only after both reads succeed, so a throw from a
                // short payload cannot leave one half set.
                name = n ?? "";
                colour = c;
                // Bytes after the colour are not checked, so a longer payload still returns true.
                return true;
            }
            catch (Exception) { return false; }
            finally { reader.Dispose(); }
        }

        // ---------------- Primitives ----------------
        public static void WriteByte(ref FastBufferWriter w, byte value) { w.WriteValueSafe(value); }
        /// <summary>
        /// A read past the end throws in every reader of this class. Only ReadConnectPayload
        /// catches it, so callers of these readers see the exception.
        /// </summary>
        public static byte ReadByte(ref FastBufferReader r) { r.ReadValueSafe(out byte v); return v; }
        public static void WriteBool(ref FastBufferWriter w, bool value) { w.WriteValueSafe(value); }
        public static bool ReadBool(ref FastBufferReader r) { r.ReadValueSafe(out bool v); return v; }
        /// <summary>
        /// A null string is sent as empty, and ReadString maps null back to empty, so these never
        /// hand out null.
        /// </summary>
        public static void WriteString(ref FastBufferWriter w, string value) { w.WriteValueSafe(value ?? ""); }
        public static string ReadString(ref FastBufferReader r) { r.ReadValueSafe(out string v); return v ?? ""; }

        // ---------------- Tank state ----------------
        public static void WriteTankState(ref FastBufferWriter w, in TankState s)
        {
            // This order is the wire format: ReadTankState takes the fields in the same order,
            // each at the size of its TankState type. Any change must be made to both, or every
            // later field shifts.
            w.WriteValueSafe(s.ActorId);
            w.WriteValueSafe(s.Seq);
            w.WriteValueSafe(s.Time);
            w.WriteValueSafe(s.Position);
            w.WriteValueSafe(s.Yaw);
            w.WriteValueSafe(s.Speed);
            w.WriteValueSafe(s.TurnRate);
            w.WriteValueSafe(s.Alive);
            w.WriteValueSafe(s.Teleport);
        }

        public static TankState ReadTankState(ref FastBufferReader r)
        {
            var s = new TankState();
            r.ReadValueSafe(out s.ActorId);
            r.ReadValueSafe(out s.Seq);
            r.ReadValueSafe(out s.Time);
            r.ReadValueSafe(out s.Position);
            r.ReadValueSafe(out s.Yaw);
            r.ReadValueSafe(out s.Speed);
            r.ReadValueSafe(out s.TurnRate);
            r.ReadValueSafe(out s.Alive);
            r.ReadValueSafe(out s.Teleport);
            return s;
        }

        // ---------------- Shots, hits, kills, respawns ----------------
        public static void WriteFire(ref FastBufferWriter w, in FireEvent f)
        {
            // Same pattern as the tank state: ReadFire must mirror these five fields in this
            // order.
            w.WriteValueSafe(f.ShooterId);
            w.WriteValueSafe(f.ShotId);
            w.WriteValueSafe(f.Origin);
            w.WriteValueSafe(f.Yaw);
            w.WriteValueSafe(f.Age);
        }

        public static FireEvent ReadFire(ref FastBufferReader r)
        {
            var f = new FireEvent();
            r.ReadValueSafe(out f.ShooterId);
            r.ReadValueSafe(out f.ShotId);
            r.ReadValueSafe(out f.Origin);
            r.ReadValueSafe(out f.Yaw);
            r.ReadValueSafe(out f.Age);
            return f;
        }

        public static void WriteHit(ref FastBufferWriter w, in HitReport h)
        {
            // Hits and kills share this exact layout, so the bytes alone cannot tell them apart;
            // only the MsgType byte in front does.
            w.WriteValueSafe(h.VictimId);
            w.WriteValueSafe(h.ShooterId);
            w.WriteValueSafe(h.ShotId);
            w.WriteValueSafe(h.Position);
        }

        public static HitReport ReadHit(ref FastBufferReader r)
        {
            var h = new HitReport();
            r.ReadValueSafe(out h.VictimId);
            r.ReadValueSafe(out h.ShooterId);
            r.ReadValueSafe(out h.ShotId);
            r.ReadValueSafe(out h.Position);
            return h;
        }

        public static void WriteKill(ref FastBufferWriter w, in KillEvent k)
        {
            w.WriteValueSafe(k.VictimId);
            w.WriteValueSafe(k.ShooterId);
            w.WriteValueSafe(k.ShotId);
            w.WriteValueSafe(k.Position);
        }

        public static KillEvent ReadKill(ref FastBufferReader r)
        {
            var k = new KillEvent();
            r.ReadValueSafe(out k.VictimId);
            r.ReadValueSafe(out k.ShooterId);
            r.ReadValueSafe(out k.ShotId);
            r.ReadValueSafe(out k.Position);
            return k;
        }

        public static void WriteRespawn(ref FastBufferWriter w, in RespawnEvent e)
        {
            w.WriteValueSafe(e.ActorId);
            w.WriteValueSafe(e.Position);
            w.WriteValueSafe(e.Yaw);
            w.WriteValueSafe(e.Protection);
            w.WriteValueSafe(e.Teleport);
        }

        public static RespawnEvent ReadRespawn(ref FastBufferReader r)
        {
            var e = new RespawnEvent();
            r.ReadValueSafe(out e.ActorId);
            r.ReadValueSafe(out e.Position);
            r.ReadValueSafe(out e.Yaw);
            r.ReadValueSafe(out e.Protection);
            r.ReadValueSafe(out e.Teleport);
            return e;
        }

        // ---------------- Bombs ----------------
        public static void WriteBombDrop(ref FastBufferWriter w, in BombDrop b)
        {
            w.WriteValueSafe(b.OwnerId);
            w.WriteValueSafe(b.BombId);
            w.WriteValueSafe(b.Position);
            w.WriteValueSafe(b.Age);
            // The colour index is narrowed to one byte by clamping, so 260 arrives as 255;
            // ReadBombDrop widens it back.
            w.WriteValueSafe((byte)Mathf.Clamp(b.ColorIndex, 0, 255));
        }

        public static BombDrop ReadBombDrop(ref FastBufferReader r)
        {
            var b = new BombDrop();
            r.ReadValueSafe(out b.OwnerId);
            r.ReadValueSafe(out b.BombId);
            r.ReadValueSafe(out b.Position);
            r.ReadValueSafe(out b.Age);
            // Read as a byte to match the single byte written, then stored in ColorIndex.
            r.ReadValueSafe(out byte colour);
            b.ColorIndex = colour;
            return b;
        }

        public static void WriteBombTrigger(ref FastBufferWriter w, in BombTrigger t)
        {
            w.WriteValueSafe(t.OwnerId);
            w.WriteValueSafe(t.BombId);
            w.WriteValueSafe(t.TriggererId);
        }

        public static BombTrigger ReadBombTrigger(ref FastBufferReader r)
        {
            var t = new BombTrigger();
            r.ReadValueSafe(out t.OwnerId);
            r.ReadValueSafe(out t.BombId);
            r.ReadValueSafe(out t.TriggererId);
            return t;
        }

        public static void WriteBombDetonation(ref FastBufferWriter w, in BombDetonation d)
        {
            // Six fields in this order, mirrored one for one by ReadBombDetonation.
            w.WriteValueSafe(d.OwnerId);
            w.WriteValueSafe(d.BombId);
            w.WriteValueSafe(d.Position);
            w.WriteValueSafe(d.CauseShooterId);
            w.WriteValueSafe(d.CauseShotId);
            w.WriteValueSafe(d.Fizzle);
        }

        public static BombDetonation ReadBombDetonation(ref FastBufferReader r)
        {
            var d = new BombDetonation();
            r.ReadValueSafe(out d.OwnerId);
            r.ReadValueSafe(out d.BombId);
            r.ReadValueSafe(out d.Position);
            r.ReadValueSafe(out d.CauseShooterId);
            r.ReadValueSafe(out d.CauseShotId);
            r.ReadValueSafe(out d.Fizzle);
            return d;
        }

        // ---------------- Lobby ----------------
        // Phase, seconds left, score limit, winner, then a count byte and each seat.
        public static void WriteLobby(ref FastBufferWriter w, LobbySnapshot l)
        {
            // MatchPhase travels as one byte. ReadLobby casts it back without checking, so an
            // unknown byte becomes an undefined MatchPhase value, not an error.
            w.WriteValueSafe((byte)l.Phase);
            w.WriteValueSafe(l.SecondsLeft);
            // The score limit fits in a byte: a limit of 300 is sent as 255.
            w.WriteValueSafe((byte)Mathf.Clamp(l.ScoreLimit, 0, 255));
            w.WriteValueSafe(l.WinnerId);
            // At most 255 seats: with 300 players only the first 255 are sent. The count byte
            // tells ReadLobby how many entries follow.
            int count = Mathf.Min(l.Players.Count, 255);
            w.WriteValueSafe((byte)count);
            for (int i = 0; i < count; i++)
            {
                var p = l.Players[i];
                w.WriteValueSafe(p.ActorId);
                w.WriteValueSafe(p.ClientId);
                w.WriteValueSafe((byte)p.Kind);
                w.WriteValueSafe(p.Name ?? "");
                w.WriteValueSafe((byte)Mathf.Clamp(p.ColorIndex, 0, 255));
                // Kills go as a ushort, so 70000 arrives as 65535 and a negative count as 0.
                w.WriteValueSafe((ushort)Mathf.Clamp(p.Kills, 0, ushort.MaxValue));
                w.WriteValueSafe(p.Alive);
                w.WriteValueSafe(p.Ready);
            }
        }

        public static LobbySnapshot ReadLobby(ref FastBufferReader r)
        {
            // ReadLobby adds seats to l.Players without creating the list, so it relies on a new
            // LobbySnapshot already holding one.
            var l = new LobbySnapshot();
            r.ReadValueSafe(out byte phase);
            l.Phase = (MatchPhase)phase;
            r.ReadValueSafe(out l.SecondsLeft);
            r.ReadValueSafe(out byte limit);
            l.ScoreLimit = limit;
            r.ReadValueSafe(out l.WinnerId);
            // A count of 0 leaves Players empty; each entry must be read in exactly the order
            // WriteLobby wrote it.
            r.ReadValueSafe(out byte count);
            for (int i = 0; i < count; i++)
            {
                var p = new PlayerEntry();
                r.ReadValueSafe(out p.ActorId);
                r.ReadValueSafe(out p.ClientId);
                r.ReadValueSafe(out byte kind);
                // Kind is cast back unchecked, as with the phase.
                p.Kind = (TankKind)kind;
                r.ReadValueSafe(out string name);
                p.Name = name ?? "";
                r.ReadValueSafe(out byte colour);
                p.ColorIndex = colour;
                r.ReadValueSafe(out ushort kills);
                p.Kills = kills;
                r.ReadValueSafe(out p.Alive);
                r.ReadValueSafe(out p.Ready);
                l.Players.Add(p);
            }
            return l;
        }
    }
}
