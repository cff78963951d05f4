using System.Security.Cryptography;

namespace Zenvatix.Encryption
{
    static class Hkdf
    {
        /// <summary>
        /// HKDF-SHA512 (extract then expand) to a 32-byte key.
        /// </summary>
        public static byte[] Expand(byte[] salt, byte[] info, byte[] inputKey)
        {
            return HKDF.DeriveKey(HashAlgorithmName.SHA512, inputKey, 32, salt, info);
        }
    }
}
