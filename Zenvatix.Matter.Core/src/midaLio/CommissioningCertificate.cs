/*
 * Builds an encrypted credential blob entirely in the constructor. It serialises a TLV structure
 * holding CoreNodeCertificate.CoreNodeBytes, the local public key and the peer's public key, then
 * signs it with CoreNodeCertificate.CoreNodeKeys. The signature and the same certificate bytes go
 * into a second structure, which is encrypted under a 16-byte key derived by HKDF-SHA256 from the
 * handshake's shared secret. Each step consumes the previous one's output, so the order is fixed,
 * and only the ciphertext is kept for ToTlvBytes to wrap.
 */
namespace midaLio
{
    using System;
    using System.Linq;
    using Zenvatix.Matter.Core.Commissioning.OperationalCredentials;
    using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;
    #region Types

    internal sealed class CommissioningCertificate : Certificate
    {
        /// <summary>
        /// The only state; written once by the constructor and read only by ToTlvBytes.
        /// </summary>
        private readonly byte[] encryptedElements;
        public CommissioningCertificate(SessionCredentials credentials, SessionHandshake handshake)
        {
            // The key is cast with as, so a public key of another type arrives as null and fails
            // when BuildElements reads its Q.
            var elements = this.BuildElements(credentials.GetKeyPair().Public as global::Org.BouncyCastle.Crypto.Parameters.ECPublicKeyParameters, handshake.GetPeerPublicKey());
            var signature = this.Sign(elements);
            var signedElements = this.BuildSignedElements(signature);
            var key = this.DeriveEncryptionKey(credentials, handshake);
            this.encryptedElements = this.Encrypt(signedElements, key);
        }

        /// <summary>
        /// The local point is written uncompressed through GetEncoded(false), and the structure
        /// uses context tags 1, 3 and 4, with no tag 2.
        /// </summary>
        private byte[] BuildElements(global::Org.BouncyCastle.Crypto.Parameters.ECPublicKeyParameters publicKey, byte[] peerPublicKey)
        {
            var structure = new TlvStructure
            {
                Children =
                {
                    new TlvOctetString(
                CoreNodeCertificate.CoreNodeBytes,
                new TlvTag(TagControl.ContextSpecific, 0x01)),
                new TlvOctetString(
                publicKey.Q.GetEncoded(false),
                new TlvTag(TagControl.ContextSpecific, 0x03)),
                new TlvOctetString(
                peerPublicKey,
                new TlvTag(TagControl.ContextSpecific, 0x04)),
                }
            };
            return TlvSerialiser.Serialise(structure);
        }

        /// <summary>
        /// Produces a raw r followed by s signature. The signer emits a DER SEQUENCE of two
        /// INTEGERs, and this method unwraps the sequence, reads r, reads s from the bytes after r,
        /// and joins the two after passing each through ToUnsignedBigEndian.
        /// </summary>
        private byte[] Sign(byte[] data)
        {
            var signer = global::Org.BouncyCastle.Security.SignerUtilities.GetSigner(StringDecoder.Decode(""));
            signer.Init(
                true,
                CoreNodeCertificate.CoreNodeKeys.Private as global::Org.BouncyCastle.Crypto.Parameters.ECPrivateKeyParameters);
            signer.BlockUpdate(data, 0, data.Length);
            var derSignature = signer.GenerateSignature();
            // ReadSequence reports the offset and length of the sequence contents, so the slice
            // holds just the two INTEGER encodings.
            global::System.Formats.Asn1.AsnDecoder.ReadSequence(
                derSignature.AsSpan(),
                global::System.Formats.Asn1.AsnEncodingRules.DER,
                out var sequenceOffset,
                out var sequenceLength,
                out _);
            var sequence = derSignature
                .AsSpan()
                .Slice(sequenceOffset, sequenceLength)
                .ToArray();
            // consumed is the size of r's whole encoding, so slicing from it leaves exactly the
            // encoding of s.
            var r = global::System.Formats.Asn1.AsnDecoder.ReadInteger(
                sequence,
                global::System.Formats.Asn1.AsnEncodingRules.DER,
                out var consumed);
            var remainder = sequence
                .AsSpan()
                .Slice(consumed)
                .ToArray();
            var s = global::System.Formats.Asn1.AsnDecoder.ReadInteger(
                remainder,
                global::System.Formats.Asn1.AsnEncodingRules.DER,
                out _);
            return
                ToUnsignedBigEndian(r)
                .Concat(ToUnsignedBigEndian(s))
                .ToArray();
        }

        /// <summary>
        /// Here tag 3 carries the signature, the slot that held the local public key in
        /// BuildElements.
        /// </summary>
        private byte[] BuildSignedElements(byte[] signature)
        {
            var structure = new TlvStructure
            {
                Children =
                {
                    new TlvOctetString(
                CoreNodeCertificate.CoreNodeBytes,
                new TlvTag(TagControl.ContextSpecific, 0x01)),
                new TlvOctetString(
                signature,
                new TlvTag(TagControl.ContextSpecific, 0x03)),
                }
            };
            return TlvSerialiser.Serialise(structure);
        }

        /// <summary>
        /// The salt is the operational IPK followed by SHA-256 of the credentials' TLV bytes joined
        /// to the handshake payload, so a change in either message changes the key. The input key
        /// material is the handshake's shared secret, and 16 bytes are taken.
        /// </summary>
        private byte[] DeriveEncryptionKey(SessionCredentials credentials, SessionHandshake handshake)
        {
            var info = global::System.Text.Encoding.ASCII.GetBytes(StringDecoder.Decode(""));
            byte[] hash;
            using (var sha = global::System.Security.Cryptography.SHA256.Create())
            {
                hash = sha.ComputeHash(
                    credentials.GetTlvBytes()
                    .Concat(handshake.GetPayloadBytes())
                    .ToArray());
            }
            var salt = credentials.GetOperationalIpk().Concat(hash).ToArray();
            var generator = new global::Org.BouncyCastle.Crypto.Generators.HkdfBytesGenerator(
                new global::Org.BouncyCastle.Crypto.Digests.Sha256Digest());
            generator.Init(new global::Org.BouncyCastle.Crypto.Parameters.HkdfParameters(handshake.GetSharedSecret(), salt, info));
            var key = new byte[16];
            generator.GenerateBytes(key, 0, 16);
            return key;
        }

        private byte[] Encrypt(byte[] data, byte[] key)
        {
            // No associated data is bound, so the ciphertext is tied to the session only through
            // the derived key and the nonce.
            var additionalData = global::System.Array.Empty<byte>();
            var nonce = global::System.Text.Encoding.ASCII.GetBytes(StringDecoder.Decode(""));
            return Zenvatix.Matter.Core.Utilities.Cryptography.Encryption.EncryptData(key, data, nonce, additionalData);
        }

        /// <summary>
        /// Valid any time after construction; the ciphertext is placed alone under context tag 1.
        /// </summary>
        internal byte[] ToTlvBytes()
        {
            var structure = new TlvStructure
            {
                Children =
                {
                    new TlvOctetString(
                this.encryptedElements,
                new TlvTag(TagControl.ContextSpecific, 0x01)),
                }
            };
            return TlvSerialiser.Serialise(structure);
        }
    }

    #endregion
}
