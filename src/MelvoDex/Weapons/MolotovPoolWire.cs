/*
 * Packs one pool into a fixed 48-byte little-endian block and unpacks it again, independent of the
 * machine's byte order. Write stores the record fields plus a remaining-time float, which replaces
 * the start time and duration. TryRead rebuilds a record that starts at the caller's current time
 * and lasts for the remaining time.
 */
using System;
using System.Buffers.Binary;

namespace MelvoDex.Weapons
{
    // Pure explicit-LE codec. All ids, the seed and the floats are four-byte aligned, so the record
    // contains no implicit padding.
    internal static class MolotovPoolWire
    {
        /// <summary>
        /// The layout is id at bytes 0–3, thrower object id at 4–11, throw id at 12–15, position at
        /// 16–27, normal at 28–39, seed at 40–43 and remaining seconds at 44–47.
        /// </summary>
        internal const int PoolBytes = 48;

        internal static void Write(byte[] buffer, int offset, in MolotovPoolRecord record, float remaining)
        {
            // The span constructor throws if fewer than 48 bytes follow offset, so a short buffer
            // fails instead of being partly written.
            Span<byte> block = new Span<byte>(buffer, offset, PoolBytes);
            BinaryPrimitives.WriteUInt32LittleEndian(block, record.Id);
            BinaryPrimitives.WriteUInt64LittleEndian(block.Slice(4), record.ThrowerNetworkObjectId);
            BinaryPrimitives.WriteUInt32LittleEndian(block.Slice(12), record.ThrowId);
            WriteSingle(block.Slice(16), record.X);
            WriteSingle(block.Slice(20), record.Y);
            WriteSingle(block.Slice(24), record.Z);
            WriteSingle(block.Slice(28), record.NormalX);
            WriteSingle(block.Slice(32), record.NormalY);
            WriteSingle(block.Slice(36), record.NormalZ);
            BinaryPrimitives.WriteInt32LittleEndian(block.Slice(40), record.Seed);
            WriteSingle(block.Slice(44), remaining);
        }

        internal static bool TryRead(byte[] buffer, int offset, float now, out MolotovPoolRecord record, out float remaining)
        {
            ReadOnlySpan<byte> block = new ReadOnlySpan<byte>(buffer, offset, PoolBytes);
            uint id = BinaryPrimitives.ReadUInt32LittleEndian(block);
            ulong owner = BinaryPrimitives.ReadUInt64LittleEndian(block.Slice(4));
            uint throwId = BinaryPrimitives.ReadUInt32LittleEndian(block.Slice(12));
            float x = ReadSingle(block.Slice(16));
            float y = ReadSingle(block.Slice(20));
            float z = ReadSingle(block.Slice(24));
            float nx = ReadSingle(block.Slice(28));
            float ny = ReadSingle(block.Slice(32));
            float nz = ReadSingle(block.Slice(36));
            int seed = BinaryPrimitives.ReadInt32LittleEndian(block.Slice(40));
            remaining = ReadSingle(block.Slice(44));

            // Validation needs a nonzero id, a finite position and normal, and a positive finite
            // remaining time; the thrower id, throw id and seed are not checked.
            bool ok = id != 0 && IsFinite(x) && IsFinite(y) && IsFinite(z) &&
                      IsFinite(nx) && IsFinite(ny) && IsFinite(nz) &&
                      IsFinite(remaining) && remaining > 0f;
            // The out record is filled even when validation fails, so callers must check the
            // return value. Remaining is capped at PoolDurationSeconds, so 20 becomes 14.
            remaining = Math.Min(remaining, MolotovRules.PoolDurationSeconds);
            record = new MolotovPoolRecord
            {
                Id = id,
                ThrowerNetworkObjectId = owner,
                ThrowId = throwId,
                X = x,
                Y = y,
                Z = z,
                NormalX = nx,
                NormalY = ny,
                NormalZ = nz,
                Seed = seed,
                StartTime = now,
                Duration = remaining
            };
            return ok;
        }

        private static void WriteSingle(Span<byte> destination, float value)
        {
            // Floats travel as their raw bit pattern, so NaN and infinity survive the trip and
            // reach the finite checks in TryRead.
            BinaryPrimitives.WriteInt32LittleEndian(destination, BitConverter.SingleToInt32Bits(value));
        }

        private static float ReadSingle(ReadOnlySpan<byte> source)
        {
            return BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(source));
        }

        private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
