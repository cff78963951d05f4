using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace Zenvatix.Encryption.Curve
{
    /// <summary>
    /// X25519 key pairs and agreement; handed on to BouncyCastle.
    /// </summary>
    static class X25519KeyAgreement
    {
        public static (byte[] PrivateKey, byte[] PublicKey) GenerateKeyPair()
        {
            var privateKey = new X25519PrivateKeyParameters(new SecureRandom());
            return (privateKey.GetEncoded(), privateKey.GeneratePublicKey().GetEncoded());
        }

        public static byte[] Agreement(byte[] privateKey, byte[] publicKey)
        {
            var secret = new byte[32];
            new X25519PrivateKeyParameters(privateKey).GenerateSecret(new X25519PublicKeyParameters(publicKey), secret, 0);
            return secret;
        }
    }
}
