using System;

namespace Zenvatix.Utility
{
    static class ByteUtils
    {
        /// <summary>
        /// Reads hex text such as "FFFFFFFF C90FDAA2"; the spaces between groups are skipped.
        /// </summary>
        public static byte[] StringToByteArray(string hex)
        {
            return Convert.FromHexString(hex.Replace(" ", ""));
        }

        public static string ByteArrayToString(byte[] data)
        {
            return Convert.ToHexString(data);
        }

        public static byte[] Concat(byte[] first, byte[] second)
        {
            var result = new byte[first.Length + second.Length];
            Array.Copy(first, result, first.Length);
            Array.Copy(second, 0, result, first.Length, second.Length);
            return result;
        }

        /// <summary>
        /// Pads with zero bytes on the left up to length, as the nonces "PS-Msg05" and the like are
        /// sent in 12 bytes.
        /// </summary>
        public static byte[] PadLeft(byte[] data, int length)
        {
            var result = new byte[Math.Max(length, data.Length)];
            Array.Copy(data, 0, result, result.Length - data.Length, data.Length);
            return result;
        }
    }
}
