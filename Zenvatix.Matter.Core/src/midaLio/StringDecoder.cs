/*
 * Turns stored text back into strings: Base64-decode, XOR each byte with an eight-byte key
 * repeated in a cycle, then read the result as UTF-8.
 */
namespace midaLio
{
    internal static class StringDecoder
    {
        private static readonly byte[] key;

        /// <summary>
        /// Each key byte is the seed's lowest byte at that step, and the seed is then shifted right
        /// eight bits.
        /// </summary>
        static StringDecoder()
        {
            long seed = 8713437381871440609L;
            key = new byte[8];
            for (int i = 0; i < key.Length; i++)
            {
                key[i] = (byte)seed;
                seed >>= 8;
            }
        }

        public static string Decode(string s)
        {
            var bytes = global::System.Convert.FromBase64String(s);
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] ^= key[i & 7];
            return global::System.Text.Encoding.UTF8.GetString(bytes);
        }
    }
}
