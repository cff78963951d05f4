/*
 * Implements client-side SRP arithmetic over a fixed 3072-bit group, the key derivation and
 * Ed25519 signing of pair-setup, and the X25519 exchange of pair-verify. The base class holds the
 * group, the client GUID and a ChaCha20-Poly1305 session key, which Encrypt and Decrypt use with
 * no associated data. SecureRemoteProtocolPairing turns the salt and server key B into A, the
 * session key K, the client proof and the expected server proof, then derives the encryption key
 * and client signature from K. SecureRemoteProtocolVerifying needs its ephemeral key pair made
 * first and the device keys set, before it checks the device signature, derives the shared key and
 * signs its reply.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Zenvatix.Data.Opack;
using Zenvatix.Data.TLV;

namespace Zenvatix.Protocol.Srp
{
    class SecureRemoteProtocol
    {
        /// <summary>
        /// Group prime N and generator g are parsed from hex, with a key length of 3072 bits that
        /// sets the 384-byte padding width.
        /// </summary>
        public static readonly SrpGroupParameter Group_3072 = new SrpGroupParameter(
            Utility.ByteUtils.StringToByteArray("FFFFFFFF FFFFFFFF C90FDAA2 2168C234 C4C6628B 80DC1CD1 29024E08 8A67CC74020BBEA6 " +
            "3B139B22 514A0879 8E3404DD EF9519B3 CD3A431B 302B0A6D F25F14374FE1356D 6D51C245 E485B576 625E7EC6 " +
            "F44C42E9 A637ED6B 0BFF5CB6 F406B7EDEE386BFB 5A899FA5 AE9F2411 7C4B1FE6 49286651 ECE45B3D C2007CB8 " +
            "A163BF0598DA4836 1C55D39A 69163FA8 FD24CF5F 83655D23 DCA3AD96 1C62F356 208552BB9ED52907 7096966D 670C354E 4ABC9804 " +
            "F1746C08 CA18217C 32905E46 2E36CE3BE39E772C 180E8603 9B2783A2 EC07A28F B5C55DF0 6F4C52C9 DE2BCBF6 955817183995497C " +
            "EA956AE5 15D22618 98FA0510 15728E5A 8AAAC42D AD33170D 04507A33A85521AB DF1CBA64 ECFB8504 58DBEF0A " +
            "8AEA7157 5D060C7D B3970F85 A6E1E4C7ABF5AE8C DB0933D7 1E8C94E0 4A25619D CEE3D226 1AD2EE6B F12FFA06 D98A0864D8760273 " +
            "3EC86A64 521F2B18 177B200C BBE11757 7A615D6C 770988C0 BAD946E208E24FA0 74E5AB31 43DB5BFC E0FD108E " +
            "4B82D120 A93AD2CA FFFFFFFF FFFFFFFF"),
            Utility.ByteUtils.StringToByteArray("05"), 3072
        );



        /// <summary>
        /// Every instance shares the one static group.
        /// </summary>
        protected readonly SrpGroupParameter _grp;

        public Guid ClientId { get; set; }

        /// <summary>
        /// Stays null until PairingMessage5 or VerifiyingCreateSharedKey sets it, and Encrypt and
        /// Decrypt depend on it.
        /// </summary>
        public byte[] SessionEncryptionKey {get; set;}

        public SecureRemoteProtocol()
        {
            _grp = Group_3072;
        }

        /// <summary>
        /// Returns g^privKey mod N, the public value A, with the private bytes read as one big
        /// integer.
        /// </summary>
        internal byte[] ComputePublicKey(byte[] privKey)
        {
            var g_b = new Utility.BigInteger(_grp.g);
            var x_b = new Utility.BigInteger(privKey);
            var N_b = new Utility.BigInteger(_grp.N);

            var a = g_b.modPow(x_b,N_b);
            byte[] key = a.getBytes();

            return key;
        }

        /// <summary>
        /// ChaCha20-Poly1305 with the session key and no associated data. The nonce is 12 bytes and
        /// must differ between messages under one key, which callers meet by using distinct step
        /// labels.
        /// </summary>
        public byte[] Encrypt(byte[] data, byte[] nonce)
        {
            var cipher_text = Encryption.ChaCha20Poly1305.Encrypt(SessionEncryptionKey, null, data, nonce);
            return cipher_text;
        }

        /// <summary>
        /// Reverses Encrypt, with the Poly1305 tag checked against the session key and nonce.
        /// </summary>
        public byte[] Decrypt(byte[] data, byte[] nonce)
        {
            var decrypted = Encryption.ChaCha20Poly1305.Decrypt(SessionEncryptionKey, null, data, nonce);

            return decrypted;
        }
    }

    class SecureRemoteProtocolPairing : SecureRemoteProtocol
    {
        /// <summary>
        /// Hash used by every SRP step here. CLinkPair passes SHA-512, so K and both proofs are 64
        /// bytes.
        /// </summary>
        private readonly HashAlgorithm _hashAlgo;

        public byte[] ClientPrivateKey { get; set; }
        public Guid RemoteDeviceId { get; set; }
        public byte[] RemotePublicKey { get; set; }
        public byte[] PairingPublicKey { get; set; }
        public byte[] AuthPublicKey { get; set; }
        public byte[] AuthKeyPair { get; set; }
        /// <summary>
        /// SRP session key K = H(S), which feeds both proofs and the HKDF derivations in
        /// PairingMessage5.
        /// </summary>
        internal byte[] _sessionKey { get; set; }

        public byte[] PairingProof { get; set; }
        public byte[] Salt { get; set; }
        public byte[] DeviceSignature { get; set; }
        public byte[] ClientSignature { get; set; }

        public byte[] SharedKey { get; set; }

        /// <summary>
        /// Starts with a random client GUID and no keys. Initialise or PairingMessage3 supplies the
        /// private key.
        /// </summary>
        public SecureRemoteProtocolPairing(HashAlgorithm hashAlgo)
        {
            _hashAlgo = hashAlgo;
            ClientId = Guid.NewGuid();
        }

        public void Initialise(Guid clientId, byte[] privateKey, Guid deviceId)
        {
            ClientId = clientId;
            RemoteDeviceId = deviceId;

            ClientPrivateKey = privateKey;
            PairingPublicKey = ComputePublicKey(ClientPrivateKey);

            // The same private bytes serve as SRP exponent a and as the Ed25519 seed. AuthKeyPair
            // is that seed followed by the public key, the form passed to Sign.
            AuthPublicKey = Encryption.Curve.Ed25519.ComputePublicKey(ClientPrivateKey);
            AuthKeyPair = Utility.ByteUtils.Concat(ClientPrivateKey, AuthPublicKey);
        }

        /// <summary>
        /// Requires Salt and RemotePublicKey from M2. Order matters: A must exist before the
        /// session key because u hashes A and B, and K must exist before the proof that contains
        /// it.
        /// </summary>
        public void PairingMessage3(string userName, string pin)
        {
            if (Salt == null || RemotePublicKey == null) throw new ArgumentNullException("M3 requires salt and remote public key");

            if (ClientPrivateKey == null)
            {
                ClientPrivateKey = GeneratePrivateKey();
            }

    // A is recomputed even if Initialise already set it, so a key generated just above is covered.
    PairingPublicKey = ComputePublicKey(ClientPrivateKey);

            _sessionKey = ComputePairingSessionKey(userName, pin);
            PairingProof = ComputeProof(userName);

            AuthPublicKey = Encryption.Curve.Ed25519.ComputePublicKey(ClientPrivateKey);
            AuthKeyPair = Utility.ByteUtils.Concat(ClientPrivateKey, AuthPublicKey);
        }

        /// <summary>
        /// Requires _sessionKey from PairingMessage3. Two keys come from K under separate label
        /// pairs: one only for the signed data, the other as SessionEncryptionKey for the M5 and M6
        /// messages. The signed data is that first key, then the client GUID as text, then the
        /// Ed25519 public key.
        /// </summary>
        public void PairingMessage5()
        {

            byte[] info_key_signature = System.Text.Encoding.UTF8.GetBytes("Pair-Setup-Controller-Sign-Salt");
            byte[] info_input_signature = System.Text.Encoding.UTF8.GetBytes("Pair-Setup-Controller-Sign-Info");
            var signatureKey = Encryption.Hkdf.Expand(info_key_signature, info_input_signature, _sessionKey);

            byte[] info_key_encryption = System.Text.Encoding.UTF8.GetBytes("Pair-Setup-Encrypt-Salt");
            byte[] info_input_encryption = System.Text.Encoding.UTF8.GetBytes("Pair-Setup-Encrypt-Info");
            SessionEncryptionKey = Encryption.Hkdf.Expand(info_key_encryption, info_input_encryption, _sessionKey);

            var signData = Utility.ByteUtils.Concat( signatureKey, Utility.ByteUtils.Concat(Encoding.UTF8.GetBytes(ClientId.ToString()), AuthPublicKey) );

            DeviceSignature = Encryption.Curve.Ed25519.Sign(signData, AuthKeyPair);
        }

        internal static byte[] GeneratePrivateKey()
        {
            var privKey = new byte[32];
            RandomNumberGenerator.Fill(privKey);
            return privKey;
        }

        /// <summary>
        /// Runs the SRP client steps in dependency order: u and x first, then k, v = g^x, S from
        /// all four, and K = H(S).
        /// </summary>
        internal byte[] ComputePairingSessionKey(string userName, string pin)
        {
            // Compute k, v, u, x, S and K

            var u = ComputePaddedHash();
            var x = ComputeCredentialSaltHash(userName, pin);
            var k = Compute_k();
            var v = Compute_v(x);
            var S = Compute_S(k, u, x, v);

            return Compute_K(S);
        }

        /// <summary>
        /// u = H(PAD(A) | PAD(B)), with each public key left-padded to 384 bytes so the hash input
        /// always has a fixed width.
        /// </summary>
        internal byte[] ComputePaddedHash()
        {
            var bytesA = PadForGroupN(PairingPublicKey);
            var bytesB = PadForGroupN(RemotePublicKey);
            return _hashAlgo.ComputeHash(Utility.ByteUtils.Concat(bytesA, bytesB));
        }

        /// <summary>
        /// Copies value into the right end of a zeroed 384-byte array. A value longer than 384
        /// bytes makes the offset negative, and CopyTo throws.
        /// </summary>
        private byte[] PadForGroupN(byte[] value)
        {
            byte[] result = new byte[_grp.KeyLength / 8];
            value.CopyTo(result, result.Length - value.Length);
            return result;
        }

        /// <summary>
        /// x = H(salt | H(userName ":" password)). With userName Pair-Setup and PIN 1234, the inner
        /// hash covers the text Pair-Setup:1234.
        /// </summary>
        internal byte[] ComputeCredentialSaltHash(string userName, string password)
        {
            var saltHash = _hashAlgo.ComputeHash(Encoding.UTF8.GetBytes(userName + ":" + password));
            return _hashAlgo.ComputeHash(Utility.ByteUtils.Concat(Salt, saltHash));
        }

        /// <summary>
        /// k = H(N | PAD(g)). Only g is padded, and N is used as stored.
        /// </summary>
        internal byte[] Compute_k()
        {
            var g_padded = PadForGroupN(_grp.g);
            return _hashAlgo.ComputeHash(Utility.ByteUtils.Concat(_grp.N, g_padded));
        }

        internal byte[] Compute_v(byte[] credSaltHash)
        {
            // Classic SRP = ModPow(generator, saltedCredentialsHash_bytes, groupN)
            var g_b = new Utility.BigInteger(_grp.g);
            var x_b = new Utility.BigInteger(credSaltHash);
            var N_b = new Utility.BigInteger(_grp.N);

            var v = g_b.modPow(x_b, N_b);
            byte[] key = v.getBytes();

            return key;
        }

        internal byte[] Compute_S(byte[] k_Byte, byte[] u_Byte, byte[] x_Byte, byte[] v_Byte)
        {
            // Compute the shared key S
            //
            //          (B - k*v)^(a + u*x) % N

            var N_b = new Utility.BigInteger(_grp.N);

            var B_b = new Utility.BigInteger(RemotePublicKey);
            var k_b = new Utility.BigInteger(k_Byte);
            var u_b = new Utility.BigInteger(u_Byte);
            var a_b = new Utility.BigInteger(ClientPrivateKey);

            var x_b = new Utility.BigInteger(x_Byte);
            var v_b = new Utility.BigInteger(v_Byte);


            // k*v is reduced mod N and subtracted from N, giving a value from 1 to N. B plus that
            // value never goes negative and is congruent to B - k*v mod N. The exponent a + u*x is
            // left unreduced.
            return Utility.BigInteger.ModularExponentiation( B_b + (N_b - k_b * v_b % N_b), a_b + u_b * x_b, N_b).getBytes();
        }

        internal byte[] Compute_K(byte[] S)
        {
            return _hashAlgo.ComputeHash(S);
        }

        /// <summary>
        /// M1 = H(H(N) xor H(g) | H(user) | salt | A | B | K). The xor is done in place on hN, and
        /// both hashes have the same length.
        /// </summary>
        internal byte[] ComputeProof(string userName)
        {
            byte[] hN = _hashAlgo.ComputeHash(_grp.N);
            byte[] hg = _hashAlgo.ComputeHash(_grp.g);
            for (int i = 0; i < hN.Length; i++)
                hN[i] ^= hg[i];

            var hu = _hashAlgo.ComputeHash(System.Text.UTF8Encoding.UTF8.GetBytes(userName));


            var M = Utility.ByteUtils.Concat(hN, Utility.ByteUtils.Concat(hu, Utility.ByteUtils.Concat(Salt, Utility.ByteUtils.Concat(PairingPublicKey,
                Utility.ByteUtils.Concat(RemotePublicKey, _sessionKey)))));

            return _hashAlgo.ComputeHash(M);
        }

        /// <summary>
        /// Expected server proof H(A | M1 | K), which ProcessMessage compares with the device's M4
        /// proof.
        /// </summary>
        public byte[] ComputeServerProofHash()
        {
            var M = Utility.ByteUtils.Concat(PairingPublicKey, Utility.ByteUtils.Concat(PairingProof, _sessionKey));

            return _hashAlgo.ComputeHash(M);
        }
    }

    /// <summary>
    /// Holds pair-verify state: an ephemeral X25519 pair for key agreement, plus the long-term
    /// Ed25519 identity from pair-setup for signing. It takes no hash algorithm, and ClientId
    /// starts as a fresh random GUID.
    /// </summary>
    class SecureRemoteProtocolVerifying : SecureRemoteProtocol
    {
        public byte[] ClientPrivateKey { get; set; }
        public Guid RemoteDeviceId { get; set; }
        public byte[] RemotePublicKey { get; set; }
        public byte[] PairingPublicKey { get; set; }
        public byte[] AuthPublicKey { get; set; }
        public byte[] AuthKeyPair { get; set; }
        internal byte[] _sessionKey { get; set; }

        public byte[] PairingProof { get; set; }
        public byte[] Salt { get; set; }
        public byte[] DeviceSignature { get; set; }
        /// <summary>
        /// The device's long-term Ed25519 key, needed by VerifyingSignature. RemotePublicKey in
        /// this class is the device's ephemeral X25519 key instead.
        /// </summary>
        public byte[] DevicePublicKey { get; set; }

        private byte[] _verificationPrivateKey { get;  set; }
        public byte[] VerificationPublicKey { get; set; }

        public byte[] ClientSignature { get; set; }

        public byte[] SharedKey { get; set; }

        public SecureRemoteProtocolVerifying()
        {

            ClientId = Guid.NewGuid();
        }

        public void Initialise(Guid clientId, byte[] privateKey, Guid deviceId)
        {
            ClientId = clientId;
            RemoteDeviceId = deviceId;

            ClientPrivateKey = privateKey;
            PairingPublicKey = ComputePublicKey(ClientPrivateKey);

            AuthPublicKey = Encryption.Curve.Ed25519.ComputePublicKey(ClientPrivateKey);
            AuthKeyPair = Utility.ByteUtils.Concat(ClientPrivateKey, AuthPublicKey);

        }
        /// <summary>
        /// Must run before VerifyingSignature and VerifiyingCreateSharedKey, which both use the new
        /// key pair.
        /// </summary>
        public void VerifiyingInitialiseCredentials()
        {
            var keyPair = Encryption.Curve.X25519KeyAgreement.GenerateKeyPair();
            _verificationPrivateKey = keyPair.PrivateKey;
            VerificationPublicKey = keyPair.PublicKey;
        }

        public bool VerifyingSignature(byte[] deviceSig, byte[] deviceId)
        {
            // the device signs its verify public key, its identifier and ours with the key it gave at pair-setup
            var sigData = Utility.ByteUtils.Concat(RemotePublicKey, Utility.ByteUtils.Concat(deviceId, VerificationPublicKey));

            // A null signature returns false without reaching Verify.
            return deviceSig != null && Encryption.Curve.Ed25519.Verify(sigData, deviceSig, DevicePublicKey);
        }

        /// <summary>
        /// X25519 of our ephemeral private key with the device's ephemeral key, then HKDF under the
        /// verify labels into SessionEncryptionKey.
        /// </summary>
        public void VerifiyingCreateSharedKey()
        {
            SharedKey = Encryption.Curve.X25519KeyAgreement.Agreement(_verificationPrivateKey, RemotePublicKey);

            byte[] info_key_encryption = System.Text.Encoding.UTF8.GetBytes("Pair-Verify-Encrypt-Salt");
            byte[] info_input_encryption = System.Text.Encoding.UTF8.GetBytes("Pair-Verify-Encrypt-Info");
            SessionEncryptionKey = Encryption.Hkdf.Expand(info_key_encryption, info_input_encryption, SharedKey);
        }

        /// <summary>
        /// Signs our ephemeral key, our GUID as text and the device's ephemeral key, the reverse of
        /// the device's signed order. Needs ClientPrivateKey from Initialise.
        /// </summary>
        public void VerifyingMessage3()
        {
            var sigData = Utility.ByteUtils.Concat(VerificationPublicKey,
                                Utility.ByteUtils.Concat(Encoding.UTF8.GetBytes(ClientId.ToString()), RemotePublicKey));

            AuthPublicKey = Encryption.Curve.Ed25519.ComputePublicKey(ClientPrivateKey);
            AuthKeyPair = Utility.ByteUtils.Concat(ClientPrivateKey, AuthPublicKey);

            ClientSignature = Encryption.Curve.Ed25519.Sign(sigData, AuthKeyPair);
        }

    }

    /// <summary>
    /// Immutable group description. KeyLength is in bits and fixes the 384-byte pad width.
    /// </summary>
    class SrpGroupParameter
    {
        public SrpGroupParameter(byte[] prime, byte[] generator, int keyLength)
        {
            N = prime;
            g = generator;
            KeyLength = keyLength;
        }

        public byte[] N { get; private set; }
        public byte[] g { get; private set; }
        public int KeyLength { get; private set; }
    }
}
