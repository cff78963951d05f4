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
        private UInt16 _initiatorSessionId
        {
            get;
            set;
        }
        private byte[] _X
        {
            get;
            set;
        }
        private byte[] _initiatorRandom
        {
            get;
            set;
        }
        private byte[] _resumptionID
        {
            get;
            set;
        }
        private byte[] _initiatorPubKey
        {
            get;
            set;
        }
        private byte[] _sharedSecret
        {
            get;
            set;
        }
        private byte[] _S1K
        {
            get;
            set;
        }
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
        private ATlvContainer _sigma1EncryptedTlv
        {
            get;
            set;
        }
        private ATlvContainer _tbeData1Tlv
        {
            get;
            set;
        }
        private byte[] _tbsData1
        {
            get;
            set;
        }
        private byte[] _signature
        {
            get;
            set;
        }
        private byte[] _resume1MIC
        {
            get;
            set;
        }

        /// <summary>
        /// Sigma1
        /// </summary>
        /// <param name="payload">the received <see cref="MessageFrame"/></param>
        /// <param name="cert">the session credentials</param>
        public SessionHandshake(MessageFrame payload, SessionCredentials cert)
        {
            _msg2 = payload.Payload.PayloadBytes;
            var tlvStruct = payload.Payload.PayloadStructure;
            var tlvInitiatorRandom = tlvStruct.GetTlvElement(1);
            _initiatorRandom = TlvConverter.ConvertToByteArray(tlvInitiatorRandom);
            var tlvInitiatorSessionId = tlvStruct.GetTlvElement(2);
            SetInitiatorSessionId(TlvConverter.ConvertToUshort(tlvInitiatorSessionId));
            var tlvInitiatorPubKey = tlvStruct.GetTlvElement(3);
            SetInitiatorPubKey(TlvConverter.ConvertToByteArray(tlvInitiatorPubKey));
            var tlvInitiatorCert = tlvStruct.GetTlvElement(4);
            _X = TlvConverter.ConvertToByteArray(tlvInitiatorCert);

            ProcessSigma(cert.GetKeyPair().Private as Org.BouncyCastle.Crypto.Parameters.ECPrivateKeyParameters);
            Sigma1KeyDerivation(cert.GetTlvBytes(), cert.GetOperationalIpk());
            Sigma1Decrypt();
            var receiverPublicKey = cert.GetKeyPair().Public as Org.BouncyCastle.Crypto.Parameters.ECPublicKeyParameters;
            SendSigma1SigningKeyPair(receiverPublicKey);
        }

        public ushort GetSessionId()
        {
            return _initiatorSessionId;
        }
        private void SetInitiatorSessionId(ushort initiatorSessionId)
        {
            _initiatorSessionId = initiatorSessionId;
        }
        public byte[] GetPeerPublicKey()
        {
            return _initiatorPubKey;
        }
        private void SetInitiatorPubKey(byte[] initiatorPubKey)
        {
            _initiatorPubKey = initiatorPubKey;
        }
        public byte[] GetSharedSecret()
        {
            return _sharedSecret;
        }
        private void SetSharedSecret(byte[] sharedSecret)
        {
            _sharedSecret = sharedSecret;
        }
        public byte[] GetAttestationKey()
        {
            return _resume1MIC;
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
        /// <param name="payload"></param>
        private void ProcessSigma(ECPrivateKeyParameters payload)
        {
            IBasicAgreement keyAgree = AgreementUtilities.GetBasicAgreement(StringDecoder.Decode("pNFKRw=="));
            keyAgree.Init(payload);
            X9ECParameters ecP = ECNamedCurveTable.GetByName(StringDecoder.Decode("sb88OhQ="));
            var pub = new ECPublicKeyParameters(ecP.Curve.DecodePoint(GetPeerPublicKey()), new ECDomainParameters(ecP));
            var value = keyAgree.CalculateAgreement(pub);
            SetSharedSecret(Org.BouncyCastle.Utilities.BigIntegers.AsUnsignedByteArray(32, value));
        }


        private void Sigma1KeyDerivation(byte[] msg1, byte[] msg2)
        {
            byte[] Hash;
            using (SHA256 hash256 = SHA256.Create())
            {
                Hash = hash256.ComputeHash(msg1);
            }
            HkdfBytesGenerator hkdfValue;
            byte[] info = Encoding.ASCII.GetBytes(StringDecoder.Decode(""));
            byte[] salt = msg2
                                            .Concat(_initiatorRandom)
                                            .Concat(GetPeerPublicKey())
                                            .Concat(Hash)
                                            .ToArray();
            hkdfValue = new HkdfBytesGenerator(new Sha256Digest());
            hkdfValue.Init(new HkdfParameters(GetSharedSecret(), salt, info));
            var S1K = new byte[16];
            hkdfValue.GenerateBytes(S1K, 0, 16);
            _S1K = S1K;
        }
        private void Sigma1Decrypt()
        {
            byte[] aad = new byte[] { }; // AAD is empty

            byte[] nonce = Encoding.ASCII.GetBytes(StringDecoder.Decode(""));

            if (_S1K == null) throw new ArgumentNullException(StringDecoder.Decode("vuFnaE843jOE6w=="));
            var keyParam = new KeyParameter(_S1K);
            var aadParam = new AeadParameters(keyParam, 128, nonce, aad);
            var aesEngine = new AesEngine();
            var encoder = new CcmBlockCipher(aesEngine);
            encoder.Init(false, aadParam);

            if (_X == null) throw new ArgumentNullException(StringDecoder.Decode(""));
            var decipheredTlv = new byte[encoder.GetOutputSize(_X.Length)];
            int len = encoder.ProcessBytes(_X, 0, _X.Length, decipheredTlv, 0);
            encoder.DoFinal(decipheredTlv, len);
            _sigma1EncryptedTlv = TlvSerialiser.Deserialise(decipheredTlv) as ATlvContainer;
            if (_sigma1EncryptedTlv == null) throw new ArgumentNullException(StringDecoder.Decode("vuZsamY4mBml9219WymYHYU="));

            var tlvSignature = _sigma1EncryptedTlv.GetTlvElement(1);
            _tbsData1 = TlvConverter.ConvertToByteArray(tlvSignature);
            if (_tbsData1 == null)
            {
                throw new ArgumentNullException(StringDecoder.Decode(""));
            }
            _tbeData1Tlv = TlvSerialiser.Deserialise(_tbsData1) as ATlvContainer;

            if (_sigma1EncryptedTlv.TryGetTlvElement(2, out var resumptionID))
            {
                _resumptionID = TlvConverter.ConvertToByteArray(resumptionID);
            }
            var tlvSignature1 = _sigma1EncryptedTlv.GetTlvElement(3);
            _signature = TlvConverter.ConvertToByteArray(tlvSignature1);
            var tlvResume1MIC = _sigma1EncryptedTlv.GetTlvElement(4);
            _resume1MIC = TlvConverter.ConvertToByteArray(tlvResume1MIC);
        }
        private void SendSigma1SigningKeyPair(ECPublicKeyParameters receiverPublicKey)
        {
            var pub = receiverPublicKey.Q.GetEncoded(false);
            if (_tbsData1 == null) throw new ArgumentNullException(StringDecoder.Decode(""));
            var Slot1SignTbs1 = TlvSerialiser.Serialise(new TlvStructure()
            {
                Children =
                {
                    new TlvOctetString(_tbsData1, new TlvTag(TagControl.ContextSpecific, 1ul)),
                    new TlvOctetString(_initiatorPubKey, new TlvTag(TagControl.ContextSpecific, 3ul)),
                    new TlvOctetString(pub, new TlvTag(TagControl.ContextSpecific, 4ul))
                }
            });
            var receiverTlv = TlvConverter.ConvertToByteArray(_tbeData1Tlv.GetTlvElement(9));
            X9ECParameters curveCertPublicKey = SecNamedCurves.GetByName(StringDecoder.Decode(""));
            ECDomainParameters domainParams = new ECDomainParameters(curveCertPublicKey);
            var keyPub = new ECPublicKeyParameters(curveCertPublicKey.Curve.DecodePoint(receiverTlv), domainParams);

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
                bool signVerificationOutcome = ecSignVerify.VerifyData(Slot1SignTbs1, _signature, HashAlgorithmName.SHA256);

                Logger.Debug(StringDecoder.Decode("rPN6e0crwyuI9WNuEA=="), StringDecoder.Decode(""), 
                    string.Format(StringDecoder.Decode(""), signVerificationOutcome));

                if (!signVerificationOutcome)
                {
                    throw new CryptographicException(StringDecoder.Decode(""));
                }
            }

            // The peer's NOC must be signed by this fabric's root, not only carry the key it signed with.
            if (!Certificate.IsSignedBy(_tbsData1, ((ECPublicKeyParameters)RootCertificate.RootCertKeyPair.Public).Q.GetEncoded(false)))
            {
                throw new CryptographicException("The peer's NOC is not issued by this fabric's root.");
            }
        }
    }
}
