// Stand-in for Unity Netcode: FastBufferReader, reads back in order what a FastBufferWriter wrote.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Unity.Collections;

namespace Unity.Netcode
{
    public struct FastBufferReader : IDisposable
    {
        // Copies of the struct share this state, as when a reader is handed to a method by value.
        private sealed class State
        {
            public byte[] Buffer;
            public int Position;
            public bool Disposed;
        }

        private readonly State _state;

        /// <summary>
        /// The allocator is ignored: the bytes are cloned into a managed array, whereas the engine
        /// copies them into native memory taken with that allocator.
        /// </summary>
        public FastBufferReader(byte[] bytes, Allocator allocator)
        {
            _state = new State { Buffer = (byte[])(bytes ?? throw new ArgumentNullException(nameof(bytes))).Clone() };
        }

        public FastBufferReader(FastBufferWriter writer, Allocator allocator)
            : this(writer.ToArray(), allocator)
        {
        }

        public int Position => Live.Position;

        public int Length => Live.Buffer.Length;

        private State Live
        {
            get
            {
                if (_state == null)
                {
                    throw new InvalidOperationException("The FastBufferReader was not created over a buffer.");
                }
                if (_state.Disposed)
                {
                    throw new ObjectDisposedException(nameof(FastBufferReader));
                }
                return _state;
            }
        }

        public bool TryBeginRead(int bytes)
        {
            State state = Live;
            return bytes >= 0 && state.Position + bytes <= state.Buffer.Length;
        }

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            value = MemoryMarshal.Read<T>(Take(Unsafe.SizeOf<T>()));
        }

        // The unchecked read of the engine's API; here it is bounds-checked as well, after the caller's TryBeginRead.
        public void ReadValue<T>(out T value) where T : unmanaged
        {
            ReadValueSafe(out value);
        }

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            int length = MemoryMarshal.Read<int>(Take(sizeof(int)));
            if (length < 0)
            {
                throw new OverflowException($"The message declares a string of {length} characters.");
            }
            ReadOnlySpan<byte> source = Take(length * (oneByteChars ? 1 : sizeof(char)));
            char[] chars = new char[length];
            for (int i = 0; i < length; i++)
            {
                chars[i] = oneByteChars ? (char)source[i] : MemoryMarshal.Read<char>(source.Slice(i * sizeof(char)));
            }
            s = new string(chars);
        }

        public void ReadValueSafe(out FixedString64Bytes value, FastBufferWriter.ForFixedStrings unused)
        {
            int length = MemoryMarshal.Read<int>(Take(sizeof(int)));
            if (length < 0)
            {
                throw new OverflowException($"The message declares a fixed string of {length} bytes.");
            }
            value = new FixedString64Bytes(Encoding.UTF8.GetString(Take(length)));
        }

        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0)
        {
            if (size < 0 || offset < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(size));
            }
            value ??= new byte[offset + size];
            if (offset + size > value.Length)
            {
                throw new ArgumentException($"{size} bytes at {offset} do not fit the {value.Length}-byte array.");
            }
            Take(size).CopyTo(value.AsSpan(offset));
        }

        /// <summary>
        /// This only marks the shared state as disposed, so any copy's later read throws
        /// ObjectDisposedException; there is no native memory to free as there is in the engine.
        /// </summary>
        public void Dispose()
        {
            if (_state != null)
            {
                _state.Disposed = true;
            }
        }

        private ReadOnlySpan<byte> Take(int bytes)
        {
            State state = Live;
            if (bytes < 0 || state.Position + bytes > state.Buffer.Length)
            {
                throw new OverflowException(
                    $"Reading {bytes} bytes at position {state.Position} runs past the end of the {state.Buffer.Length}-byte buffer.");
            }
            ReadOnlySpan<byte> source = state.Buffer.AsSpan(state.Position, bytes);
            state.Position += bytes;
            return source;
        }
    }
}
