/*
 * Runs the client side of a password-based handshake whose arithmetic follows the SRP-6a pattern,
 * using the group in defaultKey and the hash algorithm given to the constructor. The caller sets
 * the server key and the shared key, which is hashed where a salt would be, then calls
 * PrepareSession. PrepareSession picks a random private value if none is set, stores the hashed
 * premaster value in the session salt field and the client proof in the public value field. Seal
 * then derives the session key and the ciphertext tag from that value, and ComputeMac hashes
 * client key, proof and that value together.
 */
using System.Security.Cryptography;
using System.Text;

namespace midaLio
{
    internal sealed class HandshakeSession : Cipher
    {
        /// <summary>
        /// Every hash step reuses this one HashAlgorithm instance, so a session should not be
        /// driven from several threads at once.
        /// </summary>
        public HandshakeSession(HashAlgorithm hashAlgorithm)
        {
            _hashAlgorithm = hashAlgorithm;

            // Create Guid - Session Id
            base.SetSessionId(Guid.NewGuid());
        }

        private readonly HashAlgorithm _hashAlgorithm;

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
        private byte[]? _authTag;
        private byte[]? _iv;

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

        public byte[]? GetAuthTag() => _authTag;

        public void SetAuthTag(byte[]? value) => _authTag = value;

        public byte[]? GetIv() => _iv;

        public void SetIv(byte[]? value) => _iv = value;

        public void Initialize(Guid sessionId, byte[] privateKey, Guid remoteDeviceId)
        {
            base.SetSessionId(sessionId);
            SetRemoteDeviceId(remoteDeviceId);
            SetClientPrivateKey(privateKey);

            SetClientKey(Unwrap(GetClientPrivateKey()));
            SetProof(KeyHasher.Hash(GetClientPrivateKey()));
            SetChecksum(IdentityEncoder.Concat(GetClientPrivateKey(), GetProof()));
        }

        public void PrepareSession(string identity, string password)
        {
            // Both values must be set before any math runs; the private key, by contrast, is
            // generated on demand below.
            if (GetSharedKey() == null || GetServerKey() == null)
            {
                throw new ArgumentNullException(StringCipher.Decode("8i57oa6E4Nsm2i2hKNCBy42VfyLGuJ+oY42raSrNSVSPv2EPyh5tUVkwEM8wVNGFy00pWC+Q6aKefu+AFWneSRs="));
            }

            if (GetClientPrivateKey() == null)
            {
                SetClientPrivateKey(GenerateRandomBytes());
            }

            // Order matters: ComputeSecret reads the client key set here, and ComputeProof reads
            // the session salt that ComputeSecret stores on the next line.
            SetClientKey(Unwrap(GetClientPrivateKey()));
            SetSessionSalt(ComputeSecret(identity, password));
            SetPublicValue(ComputeProof(identity));
            SetProof(KeyHasher.Hash(GetClientPrivateKey()));
            SetChecksum(IdentityEncoder.Concat(GetClientPrivateKey(), GetProof()));
        }

        public void Seal()
        {
            // Two KeyDerivation.Derive calls read the same session salt, each with its own salt
            // and info pair; the first result only feeds the tag input, the second becomes the
            // session key.
            byte[] firstSalt = Encoding.UTF8.GetBytes(StringCipher.Decode(""));
            byte[] firstInfo = Encoding.UTF8.GetBytes(StringCipher.Decode(""));
            byte[] derived = KeyDerivation.Derive(firstSalt, firstInfo, GetSessionSalt());

            byte[] secondSalt = Encoding.UTF8.GetBytes(StringCipher.Decode(""));
            byte[] secondInfo = Encoding.UTF8.GetBytes(StringCipher.Decode(""));
            base.SetSessionKey(KeyDerivation.Derive(secondSalt, secondInfo, GetSessionSalt()));

            // The tag input is the first derived key, the session id as a Guid string, then the
            // proof, hashed together with the checksum.
            byte[] data = IdentityEncoder.Concat(derived, IdentityEncoder.Concat(Encoding.UTF8.GetBytes(base.GetSessionId().ToString()), GetProof()));
            SetCiphertext(KeyHasher.Hash(data, GetChecksum()));
        }

        internal static byte[] GenerateRandomBytes()
        {
            // 32 bytes from the cryptographic RNG, used as the private exponent when none was
            // supplied.
            return RandomNumberGenerator.GetBytes(32);
        }

        internal byte[] ComputeSecret(string identity, string password)
        {
            // keyHash scrambles the two public keys, digest is the password hash, nonceHash is the
            // group multiplier and product is generator^digest mod modulus; the combined value is
            // hashed once more before it is returned.
            byte[] keyHash = ComputeKeyHash();
            byte[] digest = ComputeDigest(identity, password);
            byte[] nonceHash = ComputeNonceHash();
            byte[] product = ComputeModularProduct(digest);
            byte[] finalValue = ComputeFinalValue(nonceHash, keyHash, digest, product);

            return HashBytes(finalValue);
        }

        internal byte[] ComputeKeyHash()
        {
            byte[] clientKey = PadToKeySize(GetClientKey());
            byte[] serverKey = PadToKeySize(GetServerKey());

            return _hashAlgorithm.ComputeHash(IdentityEncoder.Concat(clientKey, serverKey));
        }

        private byte[] PadToKeySize(byte[] value)
        {
            // Left-pads with zeros to the modulus byte width. Example: if GetBitLength() is 3072
            // the buffer is 384 bytes and a 383-byte value is copied from offset 1; a value longer
            // than the buffer makes the offset negative and CopyTo throws.
            byte[] padded = new byte[defaultKey.GetBitLength() / 8];
            value.CopyTo(padded, padded.Length - value.Length);

            return padded;
        }

        internal byte[] ComputeDigest(string identity, string password)
        {
            // Identity and password are hashed together first, and that inner hash is hashed again
            // behind the shared key.
            byte[] inner = _hashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(identity + StringCipher.Decode("") + password));

            return _hashAlgorithm.ComputeHash(IdentityEncoder.Concat(GetSharedKey(), inner));
        }

        internal byte[] ComputeNonceHash()
        {
            // Only the generator is padded; the modulus is already full width.
            byte[] generator = PadToKeySize(defaultKey.GetGenerator());

            return _hashAlgorithm.ComputeHash(IdentityEncoder.Concat(defaultKey.GetModulus(), generator));
        }

        internal byte[] ComputeModularProduct(byte[] exponent)
        {
            BigNumber generator = new BigNumber(defaultKey.GetGenerator());
            BigNumber power = new BigNumber(exponent);
            BigNumber modulus = new BigNumber(defaultKey.GetModulus());

            // Raises the generator to the password digest, giving the verifier used by
            // ComputeFinalValue.
            return generator.ModPow(power, modulus).ToBytes();
        }

        internal byte[] ComputeFinalValue(byte[] nonceHash, byte[] keyHash, byte[] digest, byte[] product)
        {
            BigNumber modulus = new BigNumber(defaultKey.GetModulus());
            BigNumber serverKey = new BigNumber(GetServerKey());
            BigNumber multiplier = new BigNumber(nonceHash);
            BigNumber scramble = new BigNumber(keyHash);
            BigNumber privateValue = new BigNumber(GetClientPrivateKey());
            BigNumber exponent = new BigNumber(digest);
            BigNumber verifier = new BigNumber(product);

            // The base is serverKey + (modulus - (multiplier*verifier mod modulus)); the
            // subtraction lies in 1..modulus, so the base is never negative. Example: modulus 23
            // and multiplier*verifier 28 give 28 % 23 = 5, so the base is serverKey + 18. The
            // exponent privateValue + scramble*exponent is not reduced before ModPow.
            return BigNumber.ModPow(serverKey + (modulus - multiplier * verifier % modulus), privateValue + scramble * exponent, modulus).ToBytes();
        }

        internal byte[] HashBytes(byte[] value)
        {
            return _hashAlgorithm.ComputeHash(value);
        }

        internal byte[] ComputeProof(string identity)
        {
            byte[] modulusHash = _hashAlgorithm.ComputeHash(defaultKey.GetModulus());
            byte[] generatorHash = _hashAlgorithm.ComputeHash(defaultKey.GetGenerator());

            // Both hashes come from the same algorithm, so their lengths match and the byte-wise
            // XOR covers every byte.
            for (int i = 0; i < modulusHash.Length; i++)
            {
                modulusHash[i] ^= generatorHash[i];
            }

            byte[] identityHash = _hashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(identity));
            // Hash input order is the XOR result, identity hash, shared key, client key, server
            // key, session salt; ComputeSecret must have filled the session salt first.
            byte[] data = IdentityEncoder.Concat(modulusHash, IdentityEncoder.Concat(identityHash, IdentityEncoder.Concat(GetSharedKey(), IdentityEncoder.Concat(GetClientKey(), IdentityEncoder.Concat(GetServerKey(), GetSessionSalt())))));

            return _hashAlgorithm.ComputeHash(data);
        }

        public byte[] ComputeMac()
        {
            // Hashes the client key, the proof stored as public value and the session salt, so it
            // is meaningful only after PrepareSession.
            return _hashAlgorithm.ComputeHash(IdentityEncoder.Concat(GetClientKey(), IdentityEncoder.Concat(GetPublicValue(), GetSessionSalt())));
        }
    }
}
