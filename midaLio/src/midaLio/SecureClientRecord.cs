/*
 * Keeps one client's key material as byte arrays and derives values from it. Initialize sets the
 * peer id, id and salt, then builds the hash, signature and token from the salt. GenerateKeys
 * fills the private key and the mask, and Seal and VerifyToken read those together with the secret
 * set through SetSecret. RefreshDigest rebuilds the signature and token from the salt and hashes
 * them with the mask, peer id and secret, so it depends on the salt that Initialize stored. A
 * small forward-only enumerator over a list of DisplayNode items sits alongside.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Thread = System.Threading.Thread;
using ThreadState = System.Threading.ThreadState;

namespace midaLio
{
    /// <summary>
    /// Each Get/Set pair stores and returns the array reference itself, so a caller that changes an
    /// array after passing it in also changes the record's value.
    /// </summary>
    internal sealed class SecureClientRecord : IPeerIdentity
    {
        /// <summary>
        /// Every new record starts with a random peer id, and Initialize later replaces it with the
        /// caller's.
        /// </summary>
        public SecureClientRecord()
        {
            base.SetPeerId(Guid.NewGuid());
        }

        public byte[] GetSalt()
        {
            return _salt;
        }

        public void SetSalt(byte[] value)
        {
            _salt = value;
        }

        public System.Guid GetId()
        {
            return _id;
        }

        public void SetId(System.Guid value)
        {
            _id = value;
        }

        public byte[] GetSecret()
        {
            return _secret;
        }

        public void SetSecret(byte[] value)
        {
            _secret = value;
        }

        public byte[] GetHash()
        {
            return _hash;
        }

        public void SetHash(byte[] value)
        {
            _hash = value;
        }

        public byte[] GetSignature()
        {
            return _signature;
        }

        public void SetSignature(byte[] value)
        {
            _signature = value;
        }

        public byte[] GetToken()
        {
            return _token;
        }

        public void SetToken(byte[] value)
        {
            _token = value;
        }

        internal byte[] GetNonce()
        {
            return _nonce;
        }

        internal void SetNonce(byte[] value)
        {
            _nonce = value;
        }

        public byte[] GetChecksum()
        {
            return _checksum;
        }

        public void SetChecksum(byte[] value)
        {
            _checksum = value;
        }

        public byte[] GetCiphertext()
        {
            return _ciphertext;
        }

        public void SetCiphertext(byte[] value)
        {
            _ciphertext = value;
        }

        public byte[] GetIv()
        {
            return _iv;
        }

        public void SetIv(byte[] value)
        {
            _iv = value;
        }

        private byte[] GetPrivateKey()
        {
            return _privateKey;
        }

        private void SetPrivateKey(byte[] value)
        {
            _privateKey = value;
        }

        public byte[] GetMask()
        {
            return _mask;
        }

        public void SetMask(byte[] value)
        {
            _mask = value;
        }

        public byte[] GetDigest()
        {
            return _digest;
        }

        public void SetDigest(byte[] value)
        {
            _digest = value;
        }

        public byte[] GetPayloadBytes()
        {
            return _payloadBytes;
        }

        public void SetPayloadBytes(byte[] value)
        {
            _payloadBytes = value;
        }

        public void Initialize(Guid peerId, byte[] salt, System.Guid id)
        {
            base.SetPeerId(peerId);
            SetId(id);
            SetSalt(salt);
            // The hash, signature and token all come from the salt just stored, so they go stale
            // if SetSalt is called again without Initialize or RefreshDigest.
            SetHash(ComputeHash(GetSalt()));
            SetSignature(HashHelper.Compute(GetSalt()));
            // The token joins the salt and its signature, which lets the salt be read back from
            // the token's front.
            SetToken(ByteUtils.Concat(GetSalt(), GetSignature()));
        }

        /// <summary>
        /// Seal and VerifyToken read the keys set here, so this has to run before either of them.
        /// </summary>
        public void GenerateKeys()
        {
            KeyPair keyPair = KeyPairFactory.GenerateKeyPair();
            SetPrivateKey(keyPair.PrivateKey);
            // The public half of the pair is stored as the mask, and the mask is later added to
            // the verified data and the digest material.
            SetMask(keyPair.PublicKey);
        }

        public bool VerifyToken(byte[] token, byte[] deviceKey)
        {
            // The signed data is the secret, then the id as UTF-8 text (a Guid's default
            // 36-character hyphenated form), then the mask, so the signer has to join the same
            // three parts in the same order.
            var data = ByteUtils.Concat(GetSecret(), ByteUtils.Concat(System.Text.Encoding.UTF8.GetBytes(GetId().ToString()), GetMask()));
            // A null token returns false at once, without calling Ed25519 verification.
            return token != null && Zenvatix.Encryption.Curve.Ed25519.Verify(data, token, deviceKey);
        }

        public void Seal()
        {
            // The shared secret is derived from this record's private key and the stored secret,
            // then kept as the payload bytes.
            SetPayloadBytes(KeyPairFactory.DeriveSharedSecret(GetPrivateKey(), GetSecret()));
            var correction = System.Text.Encoding.UTF8.GetBytes(StringDecoder.Decode(""));
            var length = System.Text.Encoding.UTF8.GetBytes(StringDecoder.Decode(""));
            // The derived key is stored on the base identity as the session key rather than on a
            // field of this class.
            base.SetSessionKey(HmacKeyDerivation.DeriveKey(correction, length, GetPayloadBytes()));
        }

        public void RefreshDigest()
        {
            // Unlike VerifyToken, this material uses the base peer id rather than _id, in the
            // order mask, peer id text, secret.
            var material = ByteUtils.Concat(GetMask(), ByteUtils.Concat(System.Text.Encoding.UTF8.GetBytes(base.GetPeerId().ToString()), GetSecret()));
            SetSignature(HashHelper.Compute(GetSalt()));
            SetToken(ByteUtils.Concat(GetSalt(), GetSignature()));
            // The digest covers the material and the token that was just rebuilt, so it has to
            // come after the two setters above.
            SetDigest(HashHelper.Compute(material, GetToken()));
        }

        private byte[] _salt;
        private System.Guid _id;
        private byte[] _secret;
        private byte[] _hash;
        private byte[] _signature;
        private byte[] _token;
        private byte[] _nonce;
        private byte[] _checksum;
        private byte[] _ciphertext;
        private byte[] _iv;
        /// <summary>
        /// The private key is reachable only through the private accessors: GenerateKeys writes it
        /// and Seal reads it.
        /// </summary>
        private byte[] _privateKey;
        private byte[] _mask;
        private byte[] _digest;
        private byte[] _payloadBytes;
    }

    /// <summary>
    /// Moves forward over the list from index -1 and re-reads Count on every step, so items added
    /// during enumeration are also visited.
    /// </summary>
    internal sealed class ListEnumerator : System.Collections.Generic.IEnumerator<DisplayNode>
    {
        private System.Collections.Generic.List<DisplayNode> _items;
        private int _index = -1;

        public ListEnumerator(System.Collections.Generic.List<DisplayNode> items)
        {
            _items = items;
        }

        public DisplayNode Current
        {
            get
            {
                // Before the first MoveNext, or after MoveNext has returned false, the index is -1
                // or Count and the list indexer throws.
                return _items[_index];
            }
        }

        object System.Collections.IEnumerator.Current
        {
            get
            {
                return Current;
            }
        }

        public void Dispose()
        {

        }

        public bool MoveNext()
        {
            _index++;
            return _index < _items.Count;
        }

        public void Reset()
        {
            _index = -1;
        }
    }
}
