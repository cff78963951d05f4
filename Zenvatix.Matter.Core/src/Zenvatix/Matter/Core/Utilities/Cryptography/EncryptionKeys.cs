using Zenvatix.Matter.Core.Pase.Connection.Session;

namespace Zenvatix.Matter.Core.Utilities.Cryptography
{
    /// <summary>
    /// The session keys as key derivation gives them: 48 bytes, I2R key, R2I key and attestation
    /// challenge, 16 bytes each.
    /// </summary>
    public class EncryptionKeys : SessionKeys
    {
        public EncryptionKeys(byte[] keys) : base(keys[..16], keys[16..32], keys[32..48])
        {
        }

        public byte[] DeviceAttestationChallenge => AttestationChallenge;
    }
}
