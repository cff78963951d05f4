/*
 * Static helpers for raw byte arrays: reversing, slicing, joining, fixed-width resizing, dropping
 * a leading zero from a FieldNumber's bytes, and converting to and from hexadecimal text. Every
 * method that returns an array builds a new one and leaves its input unchanged, except ResizeTo
 * when the length already matches. The hex methods edit the input text or the BitConverter output
 * using strings obtained from StringDecoder.
 */
using System;

namespace midaLio
{
    internal static class ByteUtils
    {
        /// <summary>
        /// Writes the input back to front into a new array, so [1,2,3] becomes [3,2,1]; an empty
        /// input gives an empty array.
        /// </summary>
        public static byte[] ReverseBytes(byte[] bytes)
        {
            byte[] reversed = new byte[bytes.Length];
            for (int i = 0; i < bytes.Length; i++)
            {
                reversed[i] = bytes[bytes.Length - i - 1];
            }

            return reversed;
        }

        /// <summary>
        /// Copies length bytes starting at offset; Array.Copy throws when offset + length runs past
        /// the end of bytes, so callers must keep the range in bounds.
        /// </summary>
        public static byte[] Slice(byte[] bytes, int offset, int length)
        {
            byte[] slice = new byte[length];
            Array.Copy(bytes, offset, slice, 0, length);
            return slice;
        }

        /// <summary>
        /// Returns the bytes of value.ToByteArray() in their original order, dropping the first
        /// byte only when it is zero: [0x00,0x80] becomes [0x80], while [0x12,0x34] comes back
        /// unchanged as a copy.
        /// </summary>
        public static byte[] ToUnsignedBytes(this FieldNumber value)
        {
            byte[] reversed = ReverseBytes(value.ToByteArray());
            // The last element of reversed is the first byte of the original array, so this tests
            // for a leading zero.
            if (reversed[reversed.Length - 1] != 0)
            {
                Array.Reverse(reversed);
                return reversed;
            }

            // The trim drops the final element of reversed, and the following reverse restores the
            // original order; a lone zero byte becomes an empty array.
            byte[] trimmed = new byte[reversed.Length - 1];
            Array.Copy(reversed, trimmed, reversed.Length - 1);
            Array.Reverse(trimmed);
            return trimmed;
        }

        public static byte[] Concat(byte[] first, byte[] second)
        {
            byte[] result = new byte[first.Length + second.Length];
            Array.Copy(first, result, first.Length);
            Array.Copy(second, 0, result, first.Length, second.Length);
            return result;
        }

        /// <summary>
        /// Fixes an array at exactly length bytes by keeping its trailing end: shorter input is
        /// left-padded with zeros ([1,2,3] to 5 gives [0,0,1,2,3]) and longer input loses its
        /// leading bytes ([1,2,3] to 2 gives [2,3]).
        /// </summary>
        public static byte[] ResizeTo(byte[] bytes, int length)
        {
            byte padding = 0;
            // An equal length returns the same array instance, so a caller that changes the result
            // also changes its input.
            if (bytes.Length == length)
            {
                return bytes;
            }

            byte[] result = new byte[length];
            if (bytes.Length < length)
            {
                for (int i = 0; i < length - bytes.Length; i++)
                {
                    result[i] = padding;
                }

                Array.Copy(bytes, 0, result, length - bytes.Length, bytes.Length);
            }
            else
            {
                Array.Copy(bytes, bytes.Length - length, result, 0, length);
            }

            return result;
        }

        /// <summary>
        /// Removes every occurrence of three decoded strings, prefixes a decoded string when the
        /// remaining length is odd, then parses each two-character pair as a base-16 byte;
        /// Convert.ToByte throws FormatException on a pair that is not valid hex.
        /// </summary>
        public static byte[] HexToBytes(string hex)
        {
            hex = hex.Replace(StringDecoder.Decode("ig=="), "");
            hex = hex.Replace(StringDecoder.Decode("hw=="), "");
            hex = hex.Replace(StringDecoder.Decode("mps="), "");
            if (hex.Length % 2 != 0)
            {
                hex = StringDecoder.Decode("mg==") + hex;
            }

            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < hex.Length; i += 2)
            {
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            }

            return bytes;
        }

        /// <summary>
        /// BitConverter.ToString writes uppercase hex pairs joined by hyphens; occurrences of the
        /// decoded string are then replaced with nothing.
        /// </summary>
        public static string ToHexString(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace(StringDecoder.Decode("hw=="), "");
        }

        /// <summary>
        /// Works like ToHexString but puts separator in place of the decoded string instead of
        /// removing it.
        /// </summary>
        public static string ToHexWithSeparator(byte[] bytes, char separator)
        {
            return BitConverter.ToString(bytes).Replace(StringDecoder.Decode("hw=="), separator.ToString());
        }

        /// <summary>
        /// Formats only length bytes starting at offset; BitConverter throws when that range
        /// exceeds the array.
        /// </summary>
        public static string ToHexRange(byte[] bytes, int offset, int length)
        {
            return BitConverter.ToString(bytes, offset, length).Replace(StringDecoder.Decode("hw=="), "");
        }
    }
}
