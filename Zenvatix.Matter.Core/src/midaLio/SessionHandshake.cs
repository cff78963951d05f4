/*
 * Processes a received Sigma2 message on the initiating side of a certificate-based session setup.
 * The constructor reads the responder's random, session ID, ephemeral public key and encrypted
 * blob from TLV tags 1 to 4. It then runs four steps in a fixed order, each using state the
 * previous step stored in the private properties: key agreement, HKDF derivation of a 16-byte key,
 * AES-CCM decryption with parsing of the inner TLV, and signature and issuer checks on the
 * responder's NOC. Any failure throws from the constructor, so the getters only ever serve results
 * that passed every check.
 */
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Zenvatix.Matter.Core.Commissioning.OperationalCredentials;
using Zenvatix.Matter.Core.Utilities.MessageFrames;
using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;
using Zenvatix.Matter.Shared;

namespace midaLio
{
    internal sealed class SessionHandshake
    {
        private UInt16 _responderSessionId
        {
            get;
            set;
        }
        /// <summary>
        /// Ciphertext from tag 4 with the CCM authentication tag appended, consumed by
        /// DecryptTbeData.
        /// </summary>
        private byte[] _encrypted2
        {
            get;
            set;
        }
        private byte[] _responderRandom
        {
            get;
            set;
        }
        private byte[] _responderIcac
        {
            get;
            set;
        }
        private byte[] _responderEphPubKey
        {
            get;
            set;
        }
        /// <summary>
        /// 32-byte big-endian key agreement result, used as the HKDF input keying material.
        /// </summary>
        private byte[] _sharedSecret
        {
            get;
            set;
        }
        /// <summary>
        /// 16-byte AES key derived from the shared secret; it must be set before DecryptTbeData
        /// runs.
        /// </summary>
        private byte[] _sigma2Key
        {
            get;
            set;
        }
        /// <summary>
        /// Raw Sigma2 payload bytes as received, returned unchanged by GetPayloadBytes.
        /// </summary>
        private byte[] _msg2
        {
            get;
            set;
        }
        private Dictionary<string, byte[]> _hash
        {
            get;
            set;
        }
        private ATlvContainer _tbeDataTlv
        {
            get;
            set;
        }
        /// <summary>
        /// Parsed form of _responderNoc, whose tag 9 supplies the public key for the signature
        /// check.
        /// </summary>
        private ATlvContainer _responderNocTlv
        {
            get;
            set;
        }
        private byte[] _responderNoc
        {
            get;
            set;
        }
        /// <summary>
        /// Signature from decrypted tag 3, checked against the rebuilt to-be-signed structure.
        /// </summary>
        private byte[] _signature
        {
            get;
            set;
        }
        private byte[] _resumptionId
        {
            get;
            set;
        }

        /// <summary>
        /// Sigma2
        /// </summary>
        /// <param name="payload">the received <see cref="MessageFrame"/></param>
        /// <param name="credentials">the session credentials</param>
        public SessionHandshake(MessageFrame payload, SessionCredentials credentials)
        {
            _msg2 = payload.Payload.PayloadBytes;
            var tlvStruct = payload.Payload.PayloadStructure;
            var tlvResponderRandom = tlvStruct.GetTlvElement(1);
            _responderRandom = TlvConverter.ConvertToByteArray(tlvResponderRandom);
            var tlvResponderSessionId = tlvStruct.GetTlvElement(2);
            SetResponderSessionId(TlvConverter.ConvertToUshort(tlvResponderSessionId));
            var tlvResponderEphPubKey = tlvStruct.GetTlvElement(3);
            SetResponderEphPubKey(TlvConverter.ConvertToByteArray(tlvResponderEphPubKey));
            var tlvEncrypted2 = tlvStruct.GetTlvElement(4);
            _encrypted2 = TlvConverter.ConvertToByteArray(tlvEncrypted2);

            // The credentials' key pair supplies the private key for the agreement here and the
            // public key placed in the signed data in VerifyTbsData. Reordering these calls would
            // leave a later step reading unset state.
            CreateSharedSecret(credentials.GetKeyPair().Private as Org.BouncyCastle.Crypto.Parameters.ECPrivateKeyParameters);
            // The bytes from GetTlvBytes are hashed as the Sigma1 message, so they must be exactly
            // what was sent, or the derived key differs and decryption fails.
            CreateSigma2Key(credentials.GetTlvBytes(), credentials.GetOperationalIpk());
            DecryptTbeData();
            var initiatorEphPubKey = credentials.GetKeyPair().Public as Org.BouncyCastle.Crypto.Parameters.ECPublicKeyParameters;
            VerifyTbsData(initiatorEphPubKey);
        }

        public ushort GetSessionId()
        {
            return _responderSessionId;
        }
        private void SetResponderSessionId(ushort responderSessionId)
        {
            _responderSessionId = responderSessionId;
        }
        public byte[] GetPeerPublicKey()
        {
            return _responderEphPubKey;
        }
        private void SetResponderEphPubKey(byte[] responderEphPubKey)
        {
            _responderEphPubKey = responderEphPubKey;
        }
        public byte[] GetSharedSecret()
        {
            return _sharedSecret;
        }
        private void SetSharedSecret(byte[] sharedSecret)
        {
            _sharedSecret = sharedSecret;
        }
        public byte[] GetResumptionId()
        {
            return _resumptionId;
        }
        public byte[] GetPayloadBytes()
        {
            return _msg2;
        }
        private void SetMsg2(byte[] msg2)
        {
            _msg2 = msg2;
        }

        /// <summary>
        /// Computes the shared secret from the given private key and the peer's public key.
        /// </summary>
        /// <param name="privateKey"></param>
        private void CreateSharedSecret(ECPrivateKeyParameters privateKey)
        {
            IBasicAgreement keyAgree = AgreementUtilities.GetBasicAgreement(StringDecoder.Decode("pNFKRw=="));
            keyAgree.Init(privateKey);
            X9ECParameters ecP = ECNamedCurveTable.GetByName(StringDecoder.Decode("sb88OhQ="));
            // The peer's key bytes are decoded as a point on the named curve, so malformed bytes
            // fail here before any agreement.
            var pub = new ECPublicKeyParameters(ecP.Curve.DecodePoint(GetPeerPublicKey()), new ECDomainParameters(ecP));
            var value = keyAgree.CalculateAgreement(pub);
            // The agreement value is left-padded to exactly 32 bytes, so a secret with leading
            // zero bytes keeps a fixed length for HKDF.
            SetSharedSecret(Org.BouncyCastle.Utilities.BigIntegers.AsUnsignedByteArray(32, value));
        }


        private void CreateSigma2Key(byte[] sigma1Bytes, byte[] operationalIpk)
        {
            byte[] sigma1Hash;
            using (SHA256 hash256 = SHA256.Create())
            {
                sigma1Hash = hash256.ComputeHash(sigma1Bytes);
            }
            HkdfBytesGenerator hkdfValue;
            byte[] info = Encoding.ASCII.GetBytes(StringDecoder.Decode(""));
            // The salt is the IPK, the responder random, the responder ephemeral key and the
            // SHA-256 of Sigma1, joined in that order. Any change in order or content yields a
            // different key.
            byte[] salt = operationalIpk
                                            .Concat(_responderRandom)
                                            .Concat(GetPeerPublicKey())
                                            .Concat(sigma1Hash)
                                            .ToArray();
            hkdfValue = new HkdfBytesGenerator(new Sha256Digest());
            hkdfValue.Init(new HkdfParameters(GetSharedSecret(), salt, info));
            // 16 bytes of HKDF-SHA256 output form an AES-128 key for CCM.
            var sigma2Key = new byte[16];
            hkdfValue.GenerateBytes(sigma2Key, 0, 16);
            _sigma2Key = sigma2Key;
        }
        private void DecryptTbeData()
        {
            byte[] aad = new byte[] { }; // AAD is empty

            byte[] nonce = Encoding.ASCII.GetBytes(StringDecoder.Decode(""));

            if (_sigma2Key == null) throw new ArgumentNullException(StringDecoder.Decode("vuFnaE843jOE6w=="));
            var keyParam = new KeyParameter(_sigma2Key);
            // A 128-bit tag size means the last 16 bytes of the ciphertext are the authentication
            // tag.
            var aadParam = new AeadParameters(keyParam, 128, nonce, aad);
            var aesEngine = new AesEngine();
            var encoder = new CcmBlockCipher(aesEngine);
            encoder.Init(false, aadParam);

            if (_encrypted2 == null) throw new ArgumentNullException(StringDecoder.Decode(""));
            // For decryption the output size excludes the tag, so 200 ciphertext bytes give 184
            // plaintext bytes. DoFinal checks the tag and throws InvalidCipherTextException on a
            // mismatch, so nothing is parsed from unauthenticated data.
            var decipheredTlv = new byte[encoder.GetOutputSize(_encrypted2.Length)];
            int len = encoder.ProcessBytes(_encrypted2, 0, _encrypted2.Length, decipheredTlv, 0);
            encoder.DoFinal(decipheredTlv, len);
            // A plaintext that does not deserialise to a container becomes null through the
            // as-cast and is rejected on the next line.
            _tbeDataTlv = TlvSerialiser.Deserialise(decipheredTlv) as ATlvContainer;
            if (_tbeDataTlv == null) throw new ArgumentNullException(StringDecoder.Decode("vuZsamY4mBml9219WymYHYU="));

            var tlvResponderNoc = _tbeDataTlv.GetTlvElement(1);
            _responderNoc = TlvConverter.ConvertToByteArray(tlvResponderNoc);
            if (_responderNoc == null)
            {
                throw new ArgumentNullException(StringDecoder.Decode(""));
            }
            // The NOC bytes are themselves TLV, and this parsed container is what VerifyTbsData
            // reads the public key from.
            _responderNocTlv = TlvSerialiser.Deserialise(_responderNoc) as ATlvContainer;

            // The ICAC at tag 2 is optional and stays null when absent, unlike tags 1, 3 and 4,
            // which are read without a presence check.
            if (_tbeDataTlv.TryGetTlvElement(2, out var tlvResponderIcac))
            {
                _responderIcac = TlvConverter.ConvertToByteArray(tlvResponderIcac);
            }
            var tlvSignature = _tbeDataTlv.GetTlvElement(3);
            _signature = TlvConverter.ConvertToByteArray(tlvSignature);
            var tlvResumptionId = _tbeDataTlv.GetTlvElement(4);
            _resumptionId = TlvConverter.ConvertToByteArray(tlvResumptionId);
        }
        private void VerifyTbsData(ECPublicKeyParameters initiatorEphPubKey)
        {
            // The initiator's ephemeral key is encoded uncompressed, as 0x04 followed by X and Y,
            // which is 65 bytes on P-256.
            var pub = initiatorEphPubKey.Q.GetEncoded(false);
            if (_responderNoc == null) throw new ArgumentNullException(StringDecoder.Decode(""));
            // Rebuilds the responder's to-be-signed data from the NOC at tag 1, the responder
            // ephemeral key at tag 3 and the initiator ephemeral key at tag 4. It must match the
            // signed bytes exactly, so tag numbers and order matter.
            var tbsData2 = TlvSerialiser.Serialise(new TlvStructure()
            {
                Children =
                {
                    new TlvOctetString(_responderNoc, new TlvTag(TagControl.ContextSpecific, 1ul)),
                    new TlvOctetString(_responderEphPubKey, new TlvTag(TagControl.ContextSpecific, 3ul)),
                    new TlvOctetString(pub, new TlvTag(TagControl.ContextSpecific, 4ul))
                }
            });
            // The NOC's public key is decoded as a curve point and then re-expressed as affine X
            // and Y coordinates for the .NET ECDsa API on NIST P-256.
            var nocKey = TlvConverter.ConvertToByteArray(_responderNocTlv.GetTlvElement(9));
            X9ECParameters curveCertPublicKey = SecNamedCurves.GetByName(StringDecoder.Decode(""));
            ECDomainParameters domainParams = new ECDomainParameters(curveCertPublicKey);
            var keyPub = new ECPublicKeyParameters(curveCertPublicKey.Curve.DecodePoint(nocKey), domainParams);

            ECParameters ecParameters = new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q =
                {
                    X = keyPub.Q.AffineXCoord.GetEncoded(),
                    Y = keyPub.Q.AffineYCoord.GetEncoded()
                }
            };

            if (_signature == null) throw new ArgumentNullException(StringDecoder.Decode(""));
            using (var ecSignVerify = ECDsa.Create(ecParameters))
            {
                // VerifyData hashes tbsData2 with SHA-256 and by default expects the signature as
                // fixed-length r followed by s, not DER.
                bool signVerificationOutcome = ecSignVerify.VerifyData(tbsData2, _signature, HashAlgorithmName.SHA256);

                // The outcome is logged before the check, so a failed verification still appears
                // in the debug log.
                Logger.Debug(StringDecoder.Decode("rPN6e0crwyuI9WNuEA=="), StringDecoder.Decode(""), 
                    string.Format(StringDecoder.Decode(""), signVerificationOutcome));

                if (!signVerificationOutcome)
                {
                    throw new CryptographicException(StringDecoder.Decode(""));
                }
            }

            // The peer's NOC must be signed by this fabric's root, not only carry the key it signed with.
            if (!Certificate.IsSignedBy(_responderNoc, ((ECPublicKeyParameters)RootCertificate.RootCertKeyPair.Public).Q.GetEncoded(false)))
            {
                throw new CryptographicException("The peer's NOC is not issued by this fabric's root.");
            }
        }
    }
}
