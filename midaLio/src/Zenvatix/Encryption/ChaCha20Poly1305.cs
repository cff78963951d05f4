using Org.BouncyCastle.Crypto.Parameters;

namespace Zenvatix.Encryption
{
    /// <summary>
    /// ChaCha20-Poly1305 with a 12-byte nonce; the 16-byte tag follows the cipher text. Handed on
    /// to BouncyCastle.
    /// </summary>
    static class ChaCha20Poly1305
    {
        public static byte[] Encrypt(byte[] key, byte[] aad, byte[] data, byte[] nonce)
        {
            return Process(true, key, aad, data, nonce);
        }

        /// <summary>
        /// Throws Org.BouncyCastle.Crypto.InvalidCipherTextException when the tag doesn't match.
        /// </summary>
        public static byte[] Decrypt(byte[] key, byte[] aad, byte[] data, byte[] nonce)
        {
            return Process(false, key, aad, data, nonce);
        }

        private static byte[] Process(bool encrypt, byte[] key, byte[] aad, byte[] data, byte[] nonce)
        {
            var cipher = new Org.BouncyCastle.Crypto.Modes.ChaCha20Poly1305();
            cipher.Init(encrypt, new AeadParameters(new KeyParameter(key), 128, nonce, aad));

            var output = new byte[cipher.GetOutputSize(data.Length)];
            int length = cipher.ProcessBytes(data, 0, data.Length, output, 0);
            cipher.DoFinal(output, length);
            return output;
        }
    }
}
