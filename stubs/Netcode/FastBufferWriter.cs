// Stand-in for Unity Netcode: FastBufferWriter, a growable byte buffer that serialises values in native byte order.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Unity.Collections;

namespace Unity.Netcode
{
    public struct FastBufferWriter : IDisposable
    {
        public struct ForFixedStrings
        {
        }

        // Copies of the struct share this state, as when a writer is handed to a method by value.
        private sealed class State
        {
            public byte[] Buffer;
            public int Position;
            public int Length;
            public int MaxCapacity;
            public bool Disposed;
        }

        private readonly State _state;

        /// <summary>
        /// The allocator is ignored and the buffer is a managed array, whereas the engine allocates
        /// native memory with it.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            if (size < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(size));
            }
            _state = new State
            {
                Buffer = new byte[size],
                MaxCapacity = maxSize < size ? size : maxSize,
            };
        }

        public int Position => Live.Position;

        public int Length => Live.Length;

        public int Capacity => Live.Buffer.Length;

        private State Live
        {
            get
            {
                if (_state == null)
                {
                    throw new InvalidOperationException("The FastBufferWriter was not created with a size.");
                }
                if (_state.Disposed)
                {
                    throw new ObjectDisposedException(nameof(FastBufferWriter));
                }
                return _state;
            }
        }

        public static int GetWriteSize(string s, bool oneByteChars = false)
        {
            return sizeof(int) + (s ?? string.Empty).Length * (oneByteChars ? 1 : sizeof(char));
        }

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            Span<byte> target = Reserve(Unsafe.SizeOf<T>());
            MemoryMarshal.Write(target, in value);
        }

        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            s ??= string.Empty;
            Span<byte> target = Reserve(GetWriteSize(s, oneByteChars));
            MemoryMarshal.Write(target, s.Length);
            target = target.Slice(sizeof(int));
            for (int i = 0; i < s.Length; i++)
            {
                if (oneByteChars)
                {
                    target[i] = (byte)s[i];
                }
                else
                {
                    MemoryMarshal.Write(target.Slice(i * sizeof(char)), s[i]);
                }
            }
        }

        public void WriteValueSafe(in FixedString64Bytes value, ForFixedStrings unused)
        {
            byte[] utf8 = Encoding.UTF8.GetBytes(value.ToString());
            Span<byte> target = Reserve(sizeof(int) + utf8.Length);
            MemoryMarshal.Write(target, utf8.Length);
            utf8.CopyTo(target.Slice(sizeof(int)));
        }

        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }
            if (size < 0)
            {
                size = value.Length - offset;
            }
            if (offset < 0 || offset + size > value.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(size), $"{size} bytes at {offset} run past the {value.Length}-byte array");
            }
            value.AsSpan(offset, size).CopyTo(Reserve(size));
        }

        public byte[] ToArray()
        {
            State state = Live;
            return state.Buffer.AsSpan(0, state.Length).ToArray();
        }

        /// <summary>
        /// This only marks the shared state as disposed, so any copy's later write or ToArray
        /// throws ObjectDisposedException; the engine frees its native buffer here.
        /// </summary>
        public void Dispose()
        {
            if (_state != null)
            {
                _state.Disposed = true;
            }
        }

        // Room for `bytes` more at the position, grown up to the maximum capacity, or an OverflowException.
        private Span<byte> Reserve(int bytes)
        {
            State state = Live;
            int end = state.Position + bytes;
            if (end > state.Buffer.Length)
            {
                if (end > state.MaxCapacity)
                {
                    throw new OverflowException(
                        $"Writing {bytes} bytes at position {state.Position} exceeds the writer's capacity of {state.MaxCapacity} bytes.");
                }
                byte[] grown = new byte[Math.Min(state.MaxCapacity, Math.Max(end, state.Buffer.Length * 2))];
                state.Buffer.AsSpan().CopyTo(grown);
                state.Buffer = grown;
            }
            Span<byte> target = state.Buffer.AsSpan(state.Position, bytes);
            state.Position = end;
            state.Length = Math.Max(state.Length, end);
            return target;
        }
    }
}
