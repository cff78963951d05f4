/*
 * Produces key material for Curve25519. GenerateKeyPair fills 32 random bytes into f, adjusts
 * certain bits, and stores in R the result of Curve25519.R applied to f and Curve25519.uj.
 * CreateKeyPair does the same with bytes the caller supplies and leaves them unchanged.
 * DeriveSharedSecret passes both arrays straight to Curve25519.R.
 */
using Renci.SshNet.Security.Cryptography;
using System.Security.Cryptography;

namespace midaLio
{
    internal static class KeyPairFactory
    {
        public static KeyPair GenerateKeyPair()
        {
            var temp = new KeyPair
            {
                f = new byte[32]
            };
            RandomNumberGenerator.Fill(temp.f);

            // These steps clear the three lowest bits of the first byte, clear the top bit of the
            // last byte, and set the bit below it.
            temp.f[0] = (byte)(temp.f[0] & 0xF8);
            temp.f[31] = (byte)(temp.f[31] & 0x7F);
            temp.f[31] = (byte)(temp.f[31] | 0x40);

            temp.R = Curve25519.R(temp.f, Curve25519.uj);

            return temp;
        }

        /// <summary>
        /// The array is stored without a copy and without the bit adjustments made in
        /// GenerateKeyPair.
        /// </summary>
        public static KeyPair CreateKeyPair(byte[] privateKey)
        {
            var temp = new KeyPair
            {
                f = privateKey
            };
            temp.R = Curve25519.R(temp.f, Curve25519.uj);
            return temp;
        }

        public static byte[] DeriveSharedSecret(byte[] privateKey, byte[] publicKey)
        {
            return Curve25519.R(privateKey, publicKey);
        }
    }
}
