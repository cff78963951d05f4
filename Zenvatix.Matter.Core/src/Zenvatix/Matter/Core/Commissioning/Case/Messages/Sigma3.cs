/*
 * Builds the initiator's third CASE handshake message. The constructor signs a TLV holding the
 * node certificate and both ephemeral public keys with the node's private key, then wraps the
 * certificate and the raw signature in a second TLV. It derives a 16-byte key with HKDF from
 * Sigma2's shared secret and a transcript hash, and encrypts the second TLV with it. Sigma1 and
 * Sigma2 must already hold their key pair, message bytes, IPK and shared secret. GetTlvBytes later
 * wraps the stored ciphertext for sending.
 */
using System;
using System.Formats.Asn1;
using System.Linq;
using System.Numerics;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Zenvatix.Matter.Core.Commissioning.OperationalCredentials;
using Zenvatix.Matter.Core.Utilities.Cryptography;
using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;

namespace Zenvatix.Matter.Core.Commissioning.Case.Messages;

internal class Sigma3 : Certificate
{
    /// <summary>
    /// Ciphertext of the tbe-data, set once in the constructor and read only by GetTlvBytes.
    /// </summary>
    private readonly byte[] _encryptedData;

    public Sigma3(Sigma1 sigma1, Sigma2 sigma2)
    {
        // Create the tbs-data as per the spec.
        byte[] tbsData = CreateTbsData(sigma1.EphKeyPair.Public as ECPublicKeyParameters, sigma2.ResponderEphPubKey);

        // The signature covers both ephemeral keys, so it is tied to this handshake.
        byte[] ecSignature = SignTbsData(tbsData);

        // Create the tbe-data as per the spec.
        byte[] tbeData = CreateTbeData(ecSignature);

        byte[] sigma3Key = CreateSigma3Key(sigma1, sigma2);

        _encryptedData = EncryptTbeData(tbeData, sigma3Key);
    }

    private byte[] CreateTbsData(ECPublicKeyParameters initiatorEphPubKey, byte[] responderEphPubKey)
    {
        // Tag 2 is skipped because no intermediate certificate is sent. The initiator key is
        // written as an uncompressed point.
        var structure = new TlvStructure
        {
            Children =
            {
                // NOC
                new TlvOctetString(CoreNodeCertificate.CoreNodeBytes, new TlvTag(TagControl.ContextSpecific, 1)),
                // ICAC not present

                // Ephemeral keys
                new TlvOctetString(initiatorEphPubKey.Q.GetEncoded(false),
                    new TlvTag(TagControl.ContextSpecific, 3)),
                new TlvOctetString(responderEphPubKey,
                    new TlvTag(TagControl.ContextSpecific, 4))
            }
        };

        return TlvSerialiser.Serialise(structure);
    }

    private byte[] SignTbsData(byte[] tbsData)
    {
        // Sign the tbs-data.
        ISigner signer = SignerUtilities.GetSigner("SHA256WITHECDSA");
        signer.Init(true, CoreNodeCertificate.CoreNodeKeys.Private as ECPrivateKeyParameters);
        signer.BlockUpdate(tbsData, 0, tbsData.Length);
        byte[] signature = signer.GenerateSignature();

        // Signature is DER encoded, need to extract r and s and store them contiguously.
        AsnDecoder.ReadSequence(signature, AsnEncodingRules.DER, out int offset, out int length, out int _);
        byte[] derData = signature.AsSpan(offset, length).ToArray();

        // The offset that comes back is the number of bytes read for r, so s is read from the
        // bytes after it.
        BigInteger r = AsnDecoder.ReadInteger(derData, AsnEncodingRules.DER, out offset);
        BigInteger s = AsnDecoder.ReadInteger(derData.AsSpan(offset), AsnEncodingRules.DER, out offset);

        // r and s are stored as unsigned big-endian values.
        return ToUnsignedBigEndian(r).Concat(ToUnsignedBigEndian(s)).ToArray();
    }

    private byte[] CreateTbeData(byte[] ecSignature)
    {
        // Create the data which will be encrypted.
        var structure = new TlvStructure
        {
            Children =
            {
                // NOC
                new TlvOctetString(CoreNodeCertificate.CoreNodeBytes, new TlvTag(TagControl.ContextSpecific, 1)),
                // ICAC not present

                // Signatures
                new TlvOctetString(ecSignature,
                    new TlvTag(TagControl.ContextSpecific, 3))
                // Resumption not present
            }
        };

        return TlvSerialiser.Serialise(structure);
    }

    private byte[] CreateSigma3Key(Sigma1 sigma1, Sigma2 sigma2)
    {
        byte[] info = System.Text.Encoding.ASCII.GetBytes("Sigma3");

        byte[] target;
        using (var sha = System.Security.Cryptography.SHA256.Create())
        {
            // The transcript hash covers the Sigma1 bytes followed by the Sigma2 bytes. Changing
            // this order changes the key.
            target = sha.ComputeHash(sigma1.TlvBytes.Concat(sigma2.Msg2).ToArray());
        }

        // The operational IPK followed by the transcript hash.
        byte[] ikmValue = sigma1.OperationalIpk.Concat(target).ToArray();

        var hkdfBytesGenerator = new HkdfBytesGenerator(new Sha256Digest());
        // BouncyCastle takes (ikm, salt, info), so the shared secret is the input key material and
        // ikmValue is used as the salt.
        hkdfBytesGenerator.Init(new HkdfParameters(sigma2.SharedSecret, ikmValue, info));

        // 16 bytes gives a 128-bit key.
        var key = new byte[16];
        hkdfBytesGenerator.GenerateBytes(key, 0, 16);

        return key;
    }

    private byte[] EncryptTbeData(byte[] tbeData, byte[] sigma3Key)
    {
        byte[] aad = Array.Empty<byte>();

        // The nonce is a constant 13-byte ASCII label, and no associated data is authenticated.
        byte[] nonce = System.Text.Encoding.ASCII.GetBytes("NCASE_Sigma3N");

        return Encryption.EncryptData(sigma3Key, tbeData, nonce, aad);
    }

    internal byte[] GetTlvBytes()
    {
        // Serialises again on each call, with the ciphertext as an octet string under context tag
        // 1.
        var structure = new TlvStructure
        {
            Children = { new TlvOctetString(_encryptedData, new TlvTag(TagControl.ContextSpecific, 1)) }
        };
        return TlvSerialiser.Serialise(structure);
    }
}
