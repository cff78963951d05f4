/*
 * Holds the client side of a key-exchange session on top of Cipher. Initialize stores the
 * long-term private key and derives the client key, proof and checksum from it. AssignKeyPair
 * creates an ephemeral key pair, VerifyServerProof checks the server's Ed25519 signature,
 * DeriveSharedSecret turns the agreed secret into the session key, and SealSession builds the MAC.
 * VerifyServerProof and DeriveSharedSecret need AssignKeyPair and SetServerKey to have run first,
 * and SealSession needs the private key stored by Initialize.
 */
using System.Text;

namespace midaLio
{
    internal sealed class ClientSession : Cipher
    {
        /// <summary>
        /// Every new session starts with a random Guid, which Initialize replaces with the caller's
        /// id.
        /// </summary>
        public ClientSession()
        {
            // Create Guid - Session Id
            base.SetSessionId(Guid.NewGuid());
        }

        private byte[]? _clientPrivateKey;
        private Guid _remoteDeviceId;
        private byte[]? _serverKey;
        private byte[]? _clientKey;
        private byte[]? _proof;
        private byte[]? _checksum;
        private byte[]? _sessionSalt;
        private byte[]? _publicValue;
        private byte[]? _sharedKey;
        private byte[]? _ciphertext;
        /// <summary>
        /// Ephemeral private key from AssignKeyPair; only DeriveSharedSecret reads it, so its
        /// accessors stay private.
        /// </summary>
        private byte[]? _privateKey;
        private byte[]? _iv;
        private byte[]? _mac;
        private byte[]? _derivedKey;

        public byte[]? GetClientPrivateKey() => _clientPrivateKey;

        public void SetClientPrivateKey(byte[]? value) => _clientPrivateKey = value;

        public Guid GetRemoteDeviceId() => _remoteDeviceId;

        public void SetRemoteDeviceId(Guid value) => _remoteDeviceId = value;

        public byte[]? GetServerKey() => _serverKey;

        public void SetServerKey(byte[]? value) => _serverKey = value;

        public byte[]? GetClientKey() => _clientKey;

        public void SetClientKey(byte[]? value) => _clientKey = value;

        public byte[]? GetProof() => _proof;

        public void SetProof(byte[]? value) => _proof = value;

        public byte[]? GetChecksum() => _checksum;

        public void SetChecksum(byte[]? value) => _checksum = value;

        internal byte[]? GetSessionSalt() => _sessionSalt;

        internal void SetSessionSalt(byte[]? value) => _sessionSalt = value;

        public byte[]? GetPublicValue() => _publicValue;

        public void SetPublicValue(byte[]? value) => _publicValue = value;

        public byte[]? GetSharedKey() => _sharedKey;

        public void SetSharedKey(byte[]? value) => _sharedKey = value;

        public byte[]? GetCiphertext() => _ciphertext;

        public void SetCiphertext(byte[]? value) => _ciphertext = value;

        private byte[]? GetPrivateKey() => _privateKey;

        private void SetPrivateKey(byte[]? value) => _privateKey = value;

        public byte[]? GetIv() => _iv;

        public void SetIv(byte[]? value) => _iv = value;

        public byte[]? GetMac() => _mac;

        public void SetMac(byte[]? value) => _mac = value;

        public byte[]? GetDerivedKey() => _derivedKey;

        public void SetDerivedKey(byte[]? value) => _derivedKey = value;

        public void Initialize(Guid sessionId, byte[] privateKey, Guid remoteDeviceId)
        {
            base.SetSessionId(sessionId);
            SetRemoteDeviceId(remoteDeviceId);
            SetClientPrivateKey(privateKey);

            // The proof is a hash of the private key alone and the checksum combines key and
            // proof, so both depend only on the key passed in here.
            SetClientKey(Unwrap(GetClientPrivateKey()));
            SetProof(KeyHasher.Hash(GetClientPrivateKey()));
            SetChecksum(IdentityEncoder.Concat(GetClientPrivateKey(), GetProof()));
        }

        public void AssignKeyPair()
        {
            KeyPair keyPair = KeyAgreement.GenerateKeyPair();
            SetPrivateKey(keyPair.PrivateKey);
            // The public half of the key pair is kept in the Iv field; VerifyServerProof and
            // SealSession read it back through GetIv.
            SetIv(keyPair.PublicKey);
        }

        public bool VerifyServerProof(byte[] proof, byte[] deviceKey)
        {
            // The signed data is the server key, then the remote device id as a lowercase
            // hyphenated Guid string, then this side's public key, in that order.
            byte[] data = IdentityEncoder.Concat(GetServerKey(), IdentityEncoder.Concat(Encoding.UTF8.GetBytes(GetRemoteDeviceId().ToString()), GetIv()));
            // A null proof returns false without calling Verify.
            return proof != null && Zenvatix.Encryption.Curve.Ed25519.Verify(data, proof, deviceKey);
        }

        public void DeriveSharedSecret()
        {
            // The raw agreed secret from the ephemeral private key and the server key is stored in
            // the derived-key field before being stretched into the session key below.
            SetDerivedKey(KeyAgreement.DeriveSecret(GetPrivateKey(), GetServerKey()));

            byte[] salt = Encoding.UTF8.GetBytes(StringCipher.Decode(""));
            byte[] info = Encoding.UTF8.GetBytes(StringCipher.Decode(""));
            base.SetSessionKey(KeyDerivation.Derive(salt, info, GetDerivedKey()));
        }

        public void SealSession()
        {
            // The MAC input order is public key, session id string, server key, which is not the
            // order VerifyServerProof checks.
            byte[] data = IdentityEncoder.Concat(GetIv(), IdentityEncoder.Concat(Encoding.UTF8.GetBytes(base.GetSessionId().ToString()), GetServerKey()));

            // Proof and checksum are recomputed from the current client private key, so the MAC
            // reflects that key even if it was replaced after Initialize.
            SetProof(KeyHasher.Hash(GetClientPrivateKey()));
            SetChecksum(IdentityEncoder.Concat(GetClientPrivateKey(), GetProof()));
            SetMac(KeyHasher.Hash(data, GetChecksum()));
        }
    }
}
