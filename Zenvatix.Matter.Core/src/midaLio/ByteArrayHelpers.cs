using System;

namespace midaLio
{
    internal static class ByteArrayHelpers
    {

        /// <summary>
        /// Combine arrays of bytes.
        /// </summary>
        /// <param name="arrays">byte array</param>
        /// <returns></returns>
        public static byte[] Concat(byte[][] arrays)
        {
            var length = 0;

            foreach (var array in arrays)
            {
                length += array.Length;
            }

            var returnValue = new byte[length];
            var offset = 0;

            foreach (var array in arrays)
            {
                Array.Copy(array, 0, returnValue, offset, array.Length);
                offset += array.Length;
            }

            return returnValue;
        }
        /// <summary>
        /// XOR is performed in-place on span1 with the result.
        /// </summary>
        /// <param name="span1"></param>
        /// <param name="span2"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        public static Span<byte> XorInPlace(Span<byte> span1, ReadOnlySpan<byte> span2)
        {
            if (span1.Length != span2.Length)
            {
                throw new ArgumentException(StringDecoder.Decode(""));
            }

            for (int i = 0; i < span1.Length; i++)
            {
                span1[i] ^= span2[i];
            }

            return span1;
        }
        /// <summary>
        /// Computes the bitwise XOR of two byte arrays of the same length.
        /// </summary>
        /// <param name="byteArray1">The first byte array.</param>
        /// <param name="byteArray2">The second byte array.</param>
        /// <returns>A new byte array containing the XOR result.</returns>
        /// <exception cref="ArgumentException">Thrown if the arrays have different lengths.</exception>
        public static byte[] Xor(byte[] byteArray1, byte[] byteArray2)
        {
            if (byteArray1.Length != byteArray2.Length)
            {
                throw new ArgumentException(StringDecoder.Decode(""));
            }

            byte[] result = new byte[byteArray1.Length];
            for (int i = 0; i < byteArray1.Length; i++)
            {
                result[i] = (byte)(byteArray1[i] ^ byteArray2[i]);
            }
            return result;
        }
    }
}
