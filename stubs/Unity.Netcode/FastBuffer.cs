// Stand-in for Unity.Netcode's FastBufferWriter and FastBufferReader: a fixed-size byte buffer;
// values are written raw (strings as a uint length and UTF-16 chars), writing or reading past the
// end throws OverflowException as Unity's Safe methods do.
using System;
using System.IO;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace Unity.Netcode
{
    public struct FastBufferWriter : IDisposable
    {
        // A reference, so copies of the struct (a `using` variable is read-only) share the position.
        readonly MemoryStream stream;
        readonly int capacity;

        public FastBufferWriter(int size, Allocator allocator)
        {
            stream = new MemoryStream();
            capacity = size;
        }

        internal byte[] ToArray() => stream.ToArray();

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            Write(MemoryMarshal.AsBytes(new ReadOnlySpan<T>(in value)));
        }

        public void WriteValueSafe(string s)
        {
            if (stream.Length + 4 + 2L * s.Length > capacity)
            {
                throw new OverflowException("Writing past the end of the buffer");
            }
            WriteValueSafe((uint)s.Length);
            Write(MemoryMarshal.AsBytes(s.AsSpan()));
        }

        void Write(ReadOnlySpan<byte> bytes)
        {
            if (stream.Length + bytes.Length > capacity)
            {
                throw new OverflowException("Writing past the end of the buffer");
            }
            stream.Write(bytes);
        }

        public void Dispose()
        {
        }
    }

    public struct FastBufferReader
    {
        readonly MemoryStream stream;

        internal FastBufferReader(byte[] data)
        {
            stream = new MemoryStream(data, false);
        }

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            value = default;
            Read(MemoryMarshal.AsBytes(new Span<T>(ref value)));
        }

        public void ReadValueSafe(out string s)
        {
            ReadValueSafe(out uint length);
            if (length > (stream.Length - stream.Position) / 2)
            {
                throw new OverflowException("Reading past the end of the buffer");
            }
            char[] chars = new char[length];
            Read(MemoryMarshal.AsBytes(chars.AsSpan()));
            s = new string(chars);
        }

        void Read(Span<byte> bytes)
        {
            if (stream.Read(bytes) < bytes.Length)
            {
                throw new OverflowException("Reading past the end of the buffer");
            }
        }
    }
}
