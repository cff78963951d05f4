/*
 * Byte helpers that concatenate arrays or XOR two equal-length buffers. The XOR methods throw
 * ArgumentException on any length mismatch.
 */
using System;

namespace Zenvatix.Matter.Core.Utilities
{
    /// <summary>
    /// Utility class to process array and span collections, e.g XORing
    /// </summary>
    internal static class SpanUtil
    {
        public static byte[] Combine(params byte[][] arrays)
        {
            int totalLength = 0;
            foreach (var arr in arrays)
                totalLength += arr.Length;

            // Lengths are summed first so the result is allocated once; with no arrays the result
            // is empty.
            byte[] combined = new byte[totalLength];

            int offset = 0;
            foreach (var arr in arrays)
            {
                Array.Copy(arr, 0, combined, offset, arr.Length);
                offset += arr.Length;
            }

            return combined;
        }

        public static Span<byte> Xor(Span<byte> a, ReadOnlySpan<byte> b)
        {
            if (a.Length != b.Length)
            {
                throw new ArgumentException("Spans must be the same length");
            }

            // Works in place: a is overwritten with a XOR b, and the same span is returned. For
            // example, 0x0F ^ 0xFF gives 0xF0.
            for (int i = 0; i < a.Length; i++)
            {
                a[i] ^= b[i];
            }

            return a;
        }

        public static byte[] Xor(byte[] a, byte[] b)
        {
            if (a.Length != b.Length)
            {
                throw new ArgumentException("Arrays must be the same length");
            }

            // Unlike the span overload, this one leaves both inputs untouched and returns a new
            // array.
            var result = new byte[a.Length];

            for (int i = 0; i < a.Length; i++)
            {
                result[i] = (byte)(a[i] ^ b[i]);
            }

            return result;
        }
    }
}
