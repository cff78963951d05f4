using System;

namespace midaLio
{
    /// <summary>
    /// Optimized cryptographic operations for timing-sensitive comparisons.
    /// All comparison methods run in constant time to prevent timing attacks.
    /// </summary>
    internal static class SecureBytes
    {
        /// <summary>
        /// Performs constant-time comparison of two byte arrays.
        /// Returns true if arrays are equal, false otherwise.
        /// Always takes the same time regardless of content.
        /// </summary>
        public static bool ConstantTimeEquals(byte[] array1, byte[] array2)
        {
            if (array1 == null) throw new ArgumentNullException(midaLio.StringDecoder.Decode("zA=="));
            if (array2 == null) throw new ArgumentNullException(midaLio.StringDecoder.Decode("+A=="));

            if (array1.Length != array2.Length)
            {
                return false;
            }

            return SecureBytes.CompareCore(array1, 0, array2, 0, array1.Length) != 0u;
        }

        /// <summary>
        /// Overload for ArraySegment comparison
        /// </summary>
        public static bool ConstantTimeEquals(ArraySegment<byte> array1, ArraySegment<byte> array2)
        {
            if (array1.Array == null) throw new ArgumentNullException(midaLio.StringDecoder.Decode("0s1VKAiouQ=="));
            if (array2.Array == null) throw new ArgumentNullException(midaLio.StringDecoder.Decode("081VKAiouQ=="));

            if (array1.Count != array2.Count)
            {
                return false;
            }

            return SecureBytes.CompareCore(array1.Array, array1.Offset, array2.Array, array2.Offset, array1.Count) != 0u;
        }

        /// <summary>
        /// Overload with offsets and length for partial array comparison
        /// </summary>
        public static bool ConstantTimeEquals(byte[] array1, int offset1, byte[] array2, int offset2, int length)
        {
            if (array1 == null) throw new ArgumentNullException(midaLio.StringDecoder.Decode("zA=="));
            if (offset1 < 0) throw new ArgumentOutOfRangeException(midaLio.StringDecoder.Decode("+A=="), midaLio.StringDecoder.Decode("0qxyPAmstKCWwyQ="));
            if (array2 == null) throw new ArgumentNullException(midaLio.StringDecoder.Decode("5g=="));
            if (offset2 < 0) throw new ArgumentOutOfRangeException(midaLio.StringDecoder.Decode("5w=="), midaLio.StringDecoder.Decode("06xyPAmstKCWwyQ="));
            if (length < 0) throw new ArgumentOutOfRangeException(midaLio.StringDecoder.Decode("3w=="), midaLio.StringDecoder.Decode(""));

            if ((array1.Length - offset1 < length))
            {
                throw new ArgumentException(midaLio.StringDecoder.Decode("0qxyPAmstKCBw3g/FK606IrdNCJUhaXuzZd8"));
            }

            if ((array2.Length - offset2 < length))
            {
                throw new ArgumentException(midaLio.StringDecoder.Decode("06xyPAmstKCBw3g/FK606IrdNCNUhaXuzZd8"));
            }

            return SecureBytes.CompareCore(array1, offset1, array2, offset2, length) != 0u;
        }
        /// <summary>
        /// Core constant-time comparison implementation.
        /// Always scans the entire length regardless of differences found.
        /// Returns 1u if equal, 0u if different.
        /// </summary>
        private static uint CompareCore(byte[] array1, int offset1, byte[] array2, int offset2, int length)
        {
            var diff = 0;

            for (int i = 0; i < length; i++)
            {
                diff |= array1[offset1 + i] ^ array2[offset2 + i];
            }

            return (uint)(1 & ((diff - 1) >>> 8));
        }

        /// <summary>
        /// Securely clears a byte array.
        /// Use this to wipe sensitive data (keys, passwords, secrets) from memory.
        /// </summary>
        public static void Wipe(byte[] bytes)
        {
            if (bytes == null) throw new ArgumentNullException(midaLio.StringDecoder.Decode("zA=="));
            SecureBytes.ClearBytes(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Securely clears a byte array with offset and length.
        /// </summary>
        public static void Wipe(byte[] bytes, int offset, int length)
        {
            if (bytes == null) throw new ArgumentNullException(midaLio.StringDecoder.Decode("zA=="));
            if (offset < 0) throw new ArgumentOutOfRangeException(midaLio.StringDecoder.Decode("+A=="));
            if (length < 0) throw new ArgumentOutOfRangeException(midaLio.StringDecoder.Decode("5g=="), midaLio.StringDecoder.Decode(""));
            if ((uint)(offset + length) > (uint)bytes.Length) throw new ArgumentException(midaLio.StringDecoder.Decode(""));

            SecureBytes.ClearBytes(bytes, offset, length);
        }

        /// <summary>
        /// Securely clears an array segment.
        /// </summary>
        public static void Wipe(ArraySegment<byte> bytes)
        {
            if (bytes.Array == null) throw new ArgumentNullException(midaLio.StringDecoder.Decode(""));
            SecureBytes.ClearBytes(bytes.Array, bytes.Offset, bytes.Count);
        }
        /// <summary>
        /// Core implementation that actually performs the memory clearing.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void ClearBytes(byte[] bytes, int offset, int length)
        {
            Array.Clear(bytes, offset, length);
        }

        /// <summary>
        /// Securely clears a value type (struct) by zeroing all fields.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void ZeroValue<T>(ref T value) where T : struct
        {
            value = default(T);
        }
    }
}
