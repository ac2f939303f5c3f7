// Stand-in for Unity.Collections: a UTF-8 string held inline in a 64-byte value (2 bytes of length, up to 61 bytes of text).
using System;
using System.Text;

namespace Unity.Collections
{
    public unsafe struct FixedString64Bytes
    {
        private const int CapacityBytes = 61;
        private ushort _length;
        private fixed byte _bytes[62];

        public FixedString64Bytes(string source)
        {
            _length = 0;
            if (string.IsNullOrEmpty(source))
            {
                return;
            }
            byte[] utf8 = Encoding.UTF8.GetBytes(source);
            if (utf8.Length > CapacityBytes)
            {
                throw new ArgumentException(
                    $"'{source}' is {utf8.Length} UTF-8 bytes, over the {CapacityBytes}-byte capacity of FixedString64Bytes");
            }
            for (int i = 0; i < utf8.Length; i++)
            {
                _bytes[i] = utf8[i];
            }
            _length = (ushort)utf8.Length;
        }

        public override string ToString()
        {
            fixed (byte* bytes = _bytes)
            {
                return Encoding.UTF8.GetString(bytes, _length);
            }
        }
    }
}
