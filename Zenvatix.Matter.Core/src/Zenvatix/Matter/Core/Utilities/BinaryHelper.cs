/*
 * Reads and writes unsigned 16-, 32- and 64-bit integers in a byte span in either byte order,
 * using shifts rather than reinterpreting memory, so the result does not depend on the host's
 * endianness. The little-endian readers and writers check the span length first and throw
 * ArgumentOutOfRangeException when it is too short. The big-endian methods index directly, so a
 * short span fails with IndexOutOfRangeException from the indexer. The 64-bit little-endian
 * methods are built from two 32-bit calls on the low and high halves. Only the leading bytes of a
 * longer span are read or written.
 */
using System;

namespace Zenvatix.Matter.Core.Utilities
{
    /// <summary>
    /// Helper class to read bytes from a span. Supports primitive types and ensures correct
    /// decoding (read big or littel endian)
    /// </summary>
    internal static class BinaryHelper
    {
        private const int UINT16_SIZE_BYTES = 2;
        private const int UINT32_SIZE_BYTES = 4;
        private const int UINT64_SIZE_BYTES = 8;
        /// <summary>
        /// Byte offset of the upper 32 bits inside an 8-byte little-endian value.
        /// </summary>
        private const int UINT64_HIGH_OFFSET = 4;

        private const int BYTE_SHIFT_8 = 8;
        private const int BYTE_SHIFT_16 = 16;
        private const int BYTE_SHIFT_24 = 24;
        private const int BYTE_SHIFT_32 = 32;

        private const int ARRAY_INDEX_0 = 0;
        private const int ARRAY_INDEX_1 = 1;
        private const int ARRAY_INDEX_2 = 2;
        private const int ARRAY_INDEX_3 = 3;

        public static ushort ReadUInt16LittleEndian(ReadOnlySpan<byte> source)
        {
            if (source.Length < UINT16_SIZE_BYTES)
            {
                throw new ArgumentOutOfRangeException(nameof(source));
            }

            // Byte 0 is the low byte, so bytes 34 12 give 0x1234. The shift and OR produce an int,
            // which is cast back to ushort.
            return (ushort) (source[0] | (source[1] << BYTE_SHIFT_8));
        }

        public static uint ReadUInt32LittleEndian(ReadOnlySpan<byte> source)
        {
            if (source.Length < UINT32_SIZE_BYTES)
            {
                throw new ArgumentOutOfRangeException(nameof(source));
            }

            // Each byte is cast to uint before shifting, so byte 3 shifted by 24 stays unsigned.
            // Bytes 78 56 34 12 give 0x12345678.
            return source[ARRAY_INDEX_0] | ((uint) source[ARRAY_INDEX_1]
                        << BYTE_SHIFT_8) | ((uint) source[ARRAY_INDEX_2] << BYTE_SHIFT_16) | ((uint) source[ARRAY_INDEX_3] << BYTE_SHIFT_24);
        }

        //Convert 8 bytes of input into UInt64
        public static ulong ReadUInt64LittleEndian(ReadOnlySpan<byte> source)
        {
            if (source.Length < UINT64_SIZE_BYTES)
            {
                throw new ArgumentOutOfRangeException(nameof(source));
            }

            var low = ReadUInt32LittleEndian(source);
            // The high half starts at offset 4. It is widened to ulong before the 32-bit shift,
            // because a uint shifted by 32 would have its shift count masked to zero.
            var high = ReadUInt32LittleEndian(source.Slice(UINT64_HIGH_OFFSET));

            return (ulong) high << BYTE_SHIFT_32 | low;
        }

        /// <summary>
        /// Read primitive datatypes (UInt16) from a span in big endian format
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static ushort ReadUInt16BigEndian(ReadOnlySpan<byte> data)
        {
            // Byte 0 is the high byte, so bytes 12 34 give 0x1234.
            return (ushort) ((data[0] << 8) | data[1]);
        }

        public static void WriteUInt16BigEndian(Span<byte> dest, ushort value)
        {
            // The index expression evaluates to 0, so the high byte is written first.
            dest[UINT16_SIZE_BYTES - UINT16_SIZE_BYTES] = (byte) (value >> BYTE_SHIFT_8);
            dest[UINT16_SIZE_BYTES - 1] = (byte) (value & 0xFF);
        }

        public static uint ReadUInt32BigEndian(ReadOnlySpan<byte> data)
        {
            return ((uint)data[0] << BYTE_SHIFT_24) |
                   ((uint)data[1] << BYTE_SHIFT_16) |
                   ((uint)data[2] << BYTE_SHIFT_8) |
                   data[3];
        }

        public static void WriteUInt32BigEndian(Span<byte> dest, uint value)
        {
            dest[UINT32_SIZE_BYTES - UINT32_SIZE_BYTES] = (byte) (value >> BYTE_SHIFT_24);
            dest[UINT32_SIZE_BYTES - 3] = (byte) (value >> BYTE_SHIFT_16);
            dest[UINT32_SIZE_BYTES - 2] = (byte) (value >> BYTE_SHIFT_8);
            dest[UINT32_SIZE_BYTES - 1] = (byte) (value & 0xFF);
        }

        public static ulong ReadUInt64BigEndian(ReadOnlySpan<byte> data)
        {
            ulong result = ARRAY_INDEX_0;
            // The loop starts at index 0 and shifts the accumulated value left one byte before
            // each OR. Bytes 01 through 08 give 0x0102030405060708, and only the first eight bytes
            // are read.
            for (int i = UINT16_SIZE_BYTES - UINT16_SIZE_BYTES; i < UINT64_SIZE_BYTES; i++)
            {
                result = (result << BYTE_SHIFT_8) | data[i];
            }
            return result;
        }

        public static void WriteUInt64BigEndian(Span<byte> dest, ulong value)
        {
            // Fills from index 7 down to 0, taking the lowest byte of the remaining value each
            // time, so the most significant byte ends at index 0.
            for (int i = UINT64_SIZE_BYTES - 1; i >= 0; i--)
            {
                dest[i] = (byte) (value & 0xFF);
                value >>= BYTE_SHIFT_8;
            }
        }

        #region Little-Endian Writers

        public static void WriteUInt16LittleEndian(Span<byte> destination, ushort value)
        {
            if (destination.Length < UINT16_SIZE_BYTES)
            {
                throw new ArgumentOutOfRangeException(nameof(destination));
            }

            // Casting to byte keeps only the low 8 bits.
            destination[ARRAY_INDEX_0] = (byte) value;
            destination[ARRAY_INDEX_1] = (byte) (value >> BYTE_SHIFT_8);
        }

        public static void WriteUInt32LittleEndian(Span<byte> destination, uint value)
        {
            if (destination.Length < UINT32_SIZE_BYTES)
            {
                throw new ArgumentOutOfRangeException(nameof(destination));
            }

            destination[ARRAY_INDEX_0] = (byte) value;
            destination[ARRAY_INDEX_1] = (byte) (value >> BYTE_SHIFT_8);
            destination[ARRAY_INDEX_2] = (byte) (value >> BYTE_SHIFT_16);
            destination[ARRAY_INDEX_3] = (byte) (value >> BYTE_SHIFT_24);
        }

        public static void WriteUInt64LittleEndian(Span<byte> destination, ulong value)
        {
            if (destination.Length < UINT64_SIZE_BYTES)
            {
                throw new ArgumentOutOfRangeException(nameof(destination));
            }

            // The low 32 bits go to bytes 0 to 3 and the high 32 bits to bytes 4 to 7, each
            // written through the 32-bit writer.
            WriteUInt32LittleEndian(destination, (uint) value);
            WriteUInt32LittleEndian(destination.Slice(UINT64_HIGH_OFFSET), (uint) (value >> BYTE_SHIFT_32));
        }

        #endregion
    }
}
