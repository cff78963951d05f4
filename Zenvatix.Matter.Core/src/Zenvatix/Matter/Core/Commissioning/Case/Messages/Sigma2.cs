using System;
using System.Linq;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Utilities;
using Zenvatix.Matter.Core.Commissioning.OperationalCredentials;
using Zenvatix.Matter.Core.Utilities.MessageFrames;
using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;

namespace Zenvatix.Matter.Core.Commissioning.Case.Messages;

/// <summary>
/// Sigma2, the responder's answer: its random, session id and ephemeral public key, and its NOC
/// with a signature over both ephemeral keys, encrypted with a key from the shared secret.
/// </summary>
internal class Sigma2
{
    public Sigma2(MessageFrame frame, Sigma1 sigma1)
    {
        Msg2 = frame.Payload.PayloadBytes;
        var structure = (ATlvContainer)TlvSerialiser.Deserialise(Msg2);
        byte[] responderRandom = TlvConverter.ConvertToByteArray(structure.GetTlvElement(1));
        ResponderSessionId = TlvConverter.ConvertToUshort(structure.GetTlvElement(2));
        ResponderEphPubKey = TlvConverter.ConvertToByteArray(structure.GetTlvElement(3));
        byte[] encrypted2 = TlvConverter.ConvertToByteArray(structure.GetTlvElement(4));

        SharedSecret = CreateSharedSecret(sigma1);

        byte[] tbeData = DecryptTbeData(encrypted2, CreateSigma2Key(sigma1, responderRandom));
        var tbe = (ATlvContainer)TlvSerialiser.Deserialise(tbeData);
        byte[] responderNoc = TlvConverter.ConvertToByteArray(tbe.GetTlvElement(1));
        byte[] signature = TlvConverter.ConvertToByteArray(tbe.GetTlvElement(3));
        ResumptionId = TlvConverter.ConvertToByteArray(tbe.GetTlvElement(4));

        VerifyTbsData(responderNoc, signature, ((ECPublicKeyParameters)sigma1.EphKeyPair.Public).Q.GetEncoded(false));
    }

    /// <summary>The x coordinate of the ECDH point, 32 bytes.</summary>
    public byte[] SharedSecret { get; }

    public byte[] ResumptionId { get; }

    public ushort ResponderSessionId { get; }

    public byte[] ResponderEphPubKey { get; }

    /// <summary>The message as received, for the transcript hashes.</summary>
    public byte[] Msg2 { get; }

    private byte[] CreateSharedSecret(Sigma1 sigma1)
    {
        var privateKey = (ECPrivateKeyParameters)sigma1.EphKeyPair.Private;
        var peerKey = new ECPublicKeyParameters(privateKey.Parameters.Curve.DecodePoint(ResponderEphPubKey), privateKey.Parameters);
        var agreement = new ECDHBasicAgreement();
        agreement.Init(privateKey);
        return BigIntegers.AsUnsignedByteArray(32, agreement.CalculateAgreement(peerKey));
    }

    private byte[] CreateSigma2Key(Sigma1 sigma1, byte[] responderRandom)
    {
        byte[] sigma1Hash = SHA256.HashData(sigma1.TlvBytes);

        // The salt is the operational IPK, the responder's random and ephemeral key, then the
        // hash of Sigma1.
        byte[] salt = sigma1.OperationalIpk.Concat(responderRandom).Concat(ResponderEphPubKey).Concat(sigma1Hash).ToArray();

        var hkdfBytesGenerator = new HkdfBytesGenerator(new Sha256Digest());
        hkdfBytesGenerator.Init(new HkdfParameters(SharedSecret, salt, System.Text.Encoding.ASCII.GetBytes("Sigma2")));
        var key = new byte[16];
        hkdfBytesGenerator.GenerateBytes(key, 0, 16);
        return key;
    }

    private static byte[] DecryptTbeData(byte[] encrypted2, byte[] sigma2Key)
    {
        var cipher = new CcmBlockCipher(new AesEngine());
        cipher.Init(false, new AeadParameters(new KeyParameter(sigma2Key), 128, System.Text.Encoding.ASCII.GetBytes("NCASE_Sigma2N"), Array.Empty<byte>()));
        var tbeData = new byte[cipher.GetOutputSize(encrypted2.Length)];
        int length = cipher.ProcessBytes(encrypted2, 0, encrypted2.Length, tbeData, 0);
        cipher.DoFinal(tbeData, length);
        return tbeData;
    }

    private void VerifyTbsData(byte[] responderNoc, byte[] signature, byte[] initiatorEphPubKey)
    {
        byte[] tbsData = TlvSerialiser.Serialise(new TlvStructure
        {
            Children =
            {
                new TlvOctetString(responderNoc, new TlvTag(TagControl.ContextSpecific, 1)),
                new TlvOctetString(ResponderEphPubKey, new TlvTag(TagControl.ContextSpecific, 3)),
                new TlvOctetString(initiatorEphPubKey, new TlvTag(TagControl.ContextSpecific, 4))
            }
        });

        // The responder's public key is tag 9 of its NOC.
        byte[] nocKey = TlvConverter.ConvertToByteArray(((ATlvContainer)TlvSerialiser.Deserialise(responderNoc)).GetTlvElement(9));
        var parameters = new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = { X = nocKey.AsSpan(1, 32).ToArray(), Y = nocKey.AsSpan(33, 32).ToArray() }
        };

        // The signature is r || s, as ECDsa verifies it by default.
        using var ecdsa = ECDsa.Create(parameters);
        if (!ecdsa.VerifyData(tbsData, signature, HashAlgorithmName.SHA256))
        {
            throw new CryptographicException("The responder's Sigma2 signature does not match its NOC.");
        }

        // The NOC must be signed by this fabric's root (which issues no ICAC) and name this fabric.
        if (!Certificate.IsSignedBy(responderNoc, ((ECPublicKeyParameters)RootCertificate.RootCertKeyPair.Public).Q.GetEncoded(false))
            || TlvConverter.ConvertToUlong(((ATlvContainer)((ATlvContainer)TlvSerialiser.Deserialise(responderNoc)).GetTlvElement(6)).GetTlvElement(21)) != Certificate.ReadId(RootCertificate.RootCert.SubjectDN, Certificate.FabricIdOid))
        {
            throw new CryptographicException("The responder's NOC is not issued by this fabric's root for this fabric.");
        }
    }
}
