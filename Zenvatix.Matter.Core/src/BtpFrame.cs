/*
 * Builds and parses BTP handshake frames, which begin with the magic bytes 0x65 0x6C.
 * BuildHandshakeRequest writes a 9-byte request: the magic, four bytes of nibble-packed fields, a
 * little-endian segment size and the window size. ParseHandshakeResponse needs at least 6 bytes,
 * then checks the magic, opcode 0x04, a segment size of at least 6 and a nonzero window. SetNibble
 * and GetNibble address 4-bit fields, with even indices in the low half of a byte and odd indices
 * in the high half.
 */
using System;
using Zenvatix.Matter.Core.Pase.Connection.Transport.Btp;

internal static class BtpFrame
{
    internal static byte[] BuildHandshakeRequest(ushort segmentSize, byte windowSize)
    {
        byte[] buffer = new byte[9];
        int offset = 0;

        // Magic "el" (0x65 0x6C)
        buffer[offset++] = 0x65;
        buffer[offset++] = 0x6C;

        // Management opcode (0x04)
        byte[] nibbles = new byte[4];
        // Only nibble 0 is set, so the first of the four bytes becomes 0x04 and the other three
        // stay zero; in all, 2 + 4 + 2 + 1 gives the 9 bytes.
        BtpFrame.SetNibble(nibbles, 0, 4);
        Array.Copy(nibbles, 0, buffer, offset, nibbles.Length);
        offset += nibbles.Length;

        // The low byte goes first; for example, a segment size of 244 (0x00F4) is written as F4
        // 00.
        buffer[offset++] = (byte)segmentSize;
        buffer[offset++] = (byte)(segmentSize >> 8);

        buffer[offset] = windowSize;

        return buffer;
    }

    internal static void SetNibble(byte[] buffer, int index, byte value)
    {
        if (buffer == null)
            throw new ArgumentNullException(midaLio.StringDecoder.Decode(""));
        if (index < 0 || index >= 8)
            throw new ArgumentOutOfRangeException(midaLio.StringDecoder.Decode("iPxqalo="));

        // Two nibbles share a byte; for example, index 5 is the high half of byte 2 and index 4 is
        // its low half, so indices 0 to 7 span four bytes.
        int position = index / 2;
        if (index % 2 == 0)
        {
            // low nibble
            buffer[position] = (byte)((buffer[position] & 0xF0) | (value & 0x0F));
        }
        else
        {
            // high nibble
            buffer[position] = (byte)((buffer[position] & 0x0F) | ((value & 0x0F) << 4));
        }
    }

    internal static byte GetNibble(byte[] buffer, int index)
    {
        // There is no range check here; an index past the buffer throws IndexOutOfRangeException
        // on the array access.
        int num = index / 2;
        if (index % 2 != 0)
        {
            return (byte)((buffer[num] >> 4) & 0x0F);
        }
        return (byte)(buffer[num] & 0x0F);
    }

    internal static BtpHandshakeResponse ParseHandshakeResponse(byte[] data)
    {
        if (data == null)
            throw new ArgumentNullException(midaLio.StringDecoder.Decode(""));
        if (data.Length < 6)
            throw new BtpException(string.Format(midaLio.StringDecoder.Decode(""), data.Length, 6));
        if (data[0] != 0x65 || data[1] != 0x6C)
            throw new BtpException(string.Format(midaLio.StringDecoder.Decode(""), data[0], data[1], (byte)0x65, (byte)0x6C));

        var opcode = data[2];
        // Bytes 3 and 4 are read little-endian, the same order the request uses.
        ushort segmentSize = (ushort)(data[3] | data[4] << 8);
        byte windowSize = data[5];

        if (opcode != 0x04)
            throw new BtpException(string.Format(midaLio.StringDecoder.Decode(""), opcode, (byte)0x04));
        if (segmentSize < 6)
            throw new BtpException(string.Format(midaLio.StringDecoder.Decode(""), segmentSize));
        if (windowSize == 0x00)
            throw new BtpException(midaLio.StringDecoder.Decode(""));

        return new BtpHandshakeResponse(opcode, segmentSize, windowSize);
    }

    internal static bool IsBtpFrame(byte[] data)
    {
        if (data == null)
            return false;
        // Only the length and the two magic bytes are checked, not the opcode or any later field.
        return data.Length >= 2
            && data[0] == 0x65
            && data[1] == 0x6C;
    }        
}
