// Stand-in for Netcode's FastBufferWriter/Reader (no Unity here): little-endian byte buffers over managed
// arrays. Like the real structs, copies share one state (a handle), and reading past the end throws.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace Unity.Netcode
{
    public struct FastBufferWriter : IDisposable
    {
        sealed class State { public byte[] Data; public int Position, Length, MaxSize; }
        State m_S;

        // maxSize below size means the buffer cannot grow.
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            if (size < 0) throw new ArgumentOutOfRangeException(nameof(size));
            // The allocator is ignored and the bytes live in a managed array; the real writer
            // allocates its buffer with the given allocator and must be disposed to free it.
            m_S = new State { Data = new byte[size], MaxSize = Math.Max(size, maxSize) };
        }

        State S => m_S?.Data != null ? m_S : throw new InvalidOperationException("FastBufferWriter is not initialized or was disposed.");
        public int Position => S.Position;
        public int Length => Math.Max(S.Length, S.Position);
        public int Capacity => S.Data.Length;

        public void Dispose() { if (m_S != null) m_S.Data = null; }

        public bool TryBeginWrite(int bytes)
        {
            var s = S;
            int need = s.Position + bytes;
            if (need <= s.Data.Length) return true;
            if (need > s.MaxSize) return false;
            var grown = new byte[Math.Min(s.MaxSize, Math.Max(need, s.Data.Length * 2))];
            Buffer.BlockCopy(s.Data, 0, grown, 0, s.Length > s.Position ? s.Length : s.Position);
            s.Data = grown;
            return true;
        }

        Span<byte> Take(int bytes)
        {
            if (!TryBeginWrite(bytes)) throw new OverflowException("Writing past the end of the buffer");
            var s = S;
            var span = new Span<byte>(s.Data, s.Position, bytes);
            s.Position += bytes;
            if (s.Position > s.Length) s.Length = s.Position;
            return span;
        }

        public void WriteValueSafe<T>(in T value) where T : unmanaged
            => MemoryMarshal.Write(Take(Unsafe.SizeOf<T>()), in value);

        // A uint count, then each char as 2 bytes (or 1 with oneByteChars), as the real writer does.
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            s ??= "";
            WriteValueSafe((uint)s.Length);
            var span = Take(s.Length * (oneByteChars ? 1 : 2));
            for (int i = 0; i < s.Length; i++)
            {
                if (oneByteChars) span[i] = (byte)s[i];
                else { span[2 * i] = (byte)s[i]; span[2 * i + 1] = (byte)(s[i] >> 8); }
            }
        }

        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            if (size < 0) size = value.Length - offset;
            new ReadOnlySpan<byte>(value, offset, size).CopyTo(Take(size));
        }

        public byte[] ToArray()
        {
            var r = new byte[Length];
            Buffer.BlockCopy(S.Data, 0, r, 0, r.Length);
            return r;
        }
    }

    public struct FastBufferReader : IDisposable
    {
        sealed class State { public byte[] Data; public int Position; }
        State m_S;

        public FastBufferReader(byte[] buffer, Allocator allocator, int length = -1, int offset = 0)
        {
            if (length < 0) length = buffer.Length - offset;
            // This stub always copies, whatever the allocator; the real reader given
            // Allocator.None reads the caller's buffer in place without copying.
            var copy = new byte[length];
            Buffer.BlockCopy(buffer, offset, copy, 0, length);
            m_S = new State { Data = copy };
        }

        public FastBufferReader(FastBufferWriter writer, Allocator allocator, int length = -1, int offset = 0)
            : this(writer.ToArray(), allocator, length, offset) { }

        State S => m_S?.Data != null ? m_S : throw new InvalidOperationException("FastBufferReader is not initialized or was disposed.");
        public bool IsInitialized => m_S?.Data != null;
        public int Length => S.Data.Length;
        public int Position => S.Position;

        public void Dispose() { if (m_S != null) m_S.Data = null; }

        public bool TryBeginRead(int bytes) => bytes >= 0 && S.Position + bytes <= S.Data.Length;

        ReadOnlySpan<byte> Take(int bytes)
        {
            if (!TryBeginRead(bytes)) throw new OverflowException("Reading past the end of the buffer");
            var s = S;
            var span = new ReadOnlySpan<byte>(s.Data, s.Position, bytes);
            s.Position += bytes;
            return span;
        }

        public void ReadValueSafe<T>(out T value) where T : unmanaged
            => value = MemoryMarshal.Read<T>(Take(Unsafe.SizeOf<T>()));

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            ReadValueSafe(out uint count);
            if (count > int.MaxValue / 2) throw new OverflowException("Reading past the end of the buffer");
            var span = Take((int)count * (oneByteChars ? 1 : 2));
            var chars = new char[count];
            for (int i = 0; i < chars.Length; i++)
                chars[i] = oneByteChars ? (char)span[i] : (char)(span[2 * i] | span[2 * i + 1] << 8);
            s = new string(chars);
        }

        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0)
        {
            Take(size).CopyTo(new Span<byte>(value, offset, size));
        }
    }
}
