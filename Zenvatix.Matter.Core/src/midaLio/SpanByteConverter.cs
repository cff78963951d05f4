/*
 * Reads and writes unsigned 16-, 32- and 64-bit integers over spans in both byte orders. The
 * little-endian methods check the span length first and throw ArgumentOutOfRangeException when it
 * is short. The big-endian methods rely on span indexing, which throws IndexOutOfRangeException
 * instead. Bytes past the integer's width are ignored on reads and left untouched on writes.
 */
namespace midaLio
{
    using System;
    using System.Buffers.Binary;
    internal static class SpanByteConverter
    {
        public static ushort ReadUInt16LittleEndian(ReadOnlySpan<byte> source)
        {
            if (source.Length < 2)
                throw new ArgumentOutOfRangeException(StringDecoder.Decode(""));
            // The first byte is the low one, e.g. { 0x34, 0x12 } gives 0x1234.
            return (ushort)(source[0] | (source[1] << 8));
        }

        public static uint ReadUInt32LittleEndian(ReadOnlySpan<byte> source)
        {
            if (source.Length < 4)
                throw new ArgumentOutOfRangeException(StringDecoder.Decode(""));
            // Each byte is promoted to int before shifting, so source[3] << 24 can set the int's
            // sign bit, and the cast to uint restores the value: { 0x00, 0x00, 0x00, 0x80 } gives
            // 0x80000000.
            return (uint)(source[0] |
                   (source[1] << 8) |
                   (source[2] << 16) |
                   (source[3] << 24));
        }

        public static ulong ReadUInt64LittleEndian(ReadOnlySpan<byte> source)
        {
            if (source.Length < 8)
                throw new ArgumentOutOfRangeException(StringDecoder.Decode(""));
            // The low word comes from bytes 0–3 and the high word from bytes 4–7, so 01 00 00 00
            // 02 00 00 00 gives 0x0000000200000001.
            var low = ReadUInt32LittleEndian(source);
            var high = ReadUInt32LittleEndian(source.Slice(4));
            return ((ulong)high << 32) | (ulong)low;
        }

        public static ushort ReadUInt16BigEndian(ReadOnlySpan<byte> source)
        {
            return (ushort)((source[0] << 8) | source[1]);
        }

        public static void WriteUInt16BigEndian(Span<byte> destination, ushort value)
        {
            destination[0] = (byte)(value >> 8);
            destination[1] = (byte)value;
        }

        public static uint ReadUInt32BigEndian(ReadOnlySpan<byte> source)
        {
            // The first byte is the high one, e.g. 12 34 56 78 gives 0x12345678.
            return (uint)((source[0] << 24) |
                   (source[1] << 16) |
                   (source[2] << 8) |
                   source[3]);
        }

        public static void WriteUInt32BigEndian(Span<byte> destination, uint value)
        {
            destination[0] = (byte)(value >> 24);
            destination[1] = (byte)(value >> 16);
            destination[2] = (byte)(value >> 8);
            destination[3] = (byte)value;
        }

        public static ulong ReadUInt64BigEndian(ReadOnlySpan<byte> source)
        {
            ulong result = 0;
            for (var index = 0; index < 8; index++)
            {
                // Each step shifts the earlier bytes up by eight bits, so after eight steps
                // source[0] sits in the top byte.
                result = (result << 8) | source[index];
            }
            return result;
        }

        public static void WriteUInt64BigEndian(Span<byte> destination, ulong value)
        {
            // Fills from the last index backwards, taking the low byte each time, so
            // destination[0] receives the most significant byte.
            for (var index = 7; index >= 0; index--)
            {
                destination[index] = (byte)value;
                value >>= 8;
            }
        }

        public static void WriteUInt16LittleEndian(Span<byte> destination, ushort value)
        {
            if (destination.Length < 2)
                throw new ArgumentOutOfRangeException(StringDecoder.Decode(""));

            destination[0] = (byte)value;
            destination[1] = (byte)(value >> 8);
        }

        public static void WriteUInt32LittleEndian(Span<byte> destination, uint value)
        {
            if (destination.Length < 4)
                throw new ArgumentOutOfRangeException(StringDecoder.Decode(""));

            destination[0] = (byte)value;
            destination[1] = (byte)(value >> 8);
            destination[2] = (byte)(value >> 16);
            destination[3] = (byte)(value >> 24);
        }

        public static void WriteUInt64LittleEndian(Span<byte> destination, ulong value)
        {
            if (destination.Length < 8)
                throw new ArgumentOutOfRangeException(StringDecoder.Decode(""));

            // The low 32 bits go to bytes 0–3 and the high 32 bits to bytes 4–7.
            BinaryPrimitives.WriteUInt32LittleEndian(destination, (uint)value);
            BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(4), (uint)(value >> 32));
        }
    }
}
