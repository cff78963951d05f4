using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Zenvatix.Encryption.Curve
{
    /// <summary>
    /// Ed25519 from a 32-byte seed; handed on to BouncyCastle.
    /// </summary>
    static class Ed25519
    {
        public static byte[] ComputePublicKey(byte[] seed)
        {
            return new Ed25519PrivateKeyParameters(seed).GeneratePublicKey().GetEncoded();
        }

        /// <summary>
        /// keyPair is the seed followed by the public key, 64 bytes; the seed alone signs.
        /// </summary>
        public static byte[] Sign(byte[] data, byte[] keyPair)
        {
            var signer = new Ed25519Signer();
            signer.Init(true, new Ed25519PrivateKeyParameters(keyPair, 0));
            signer.BlockUpdate(data, 0, data.Length);
            return signer.GenerateSignature();
        }

        public static bool Verify(byte[] data, byte[] signature, byte[] publicKey)
        {
            var signer = new Ed25519Signer();
            signer.Init(false, new Ed25519PublicKeyParameters(publicKey));
            signer.BlockUpdate(data, 0, data.Length);
            return signer.VerifySignature(signature);
        }
    }
}
