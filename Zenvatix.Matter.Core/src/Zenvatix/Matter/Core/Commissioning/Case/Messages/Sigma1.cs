using System;
using System.Linq;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Zenvatix.Matter.Core.Commissioning.Identity;
using Zenvatix.Matter.Core.Commissioning.OperationalCredentials;
using Zenvatix.Matter.Core.Utilities.Cryptography;
using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;

namespace Zenvatix.Matter.Core.Commissioning.Case.Messages;

/// <summary>
/// Sigma1, the initiator's first CASE message: its random, its session id, the destination id
/// that names the peer on this fabric, and its ephemeral public key; with a resumption id and its
/// MIC when an earlier session is resumed.
/// </summary>
internal class Sigma1
{
    public Sigma1(ulong destinationNodeId, ushort initiatorSessionId, byte[] resumptionId, byte[] sharedSecret)
    {
        byte[] initiatorRandom = RandomNumberGenerator.GetBytes(32);
        FabricIdentifier = OperationalIdentity.CompressedFabricIdentifier();
        OperationalIpk = CreateOperationalIpk(FabricIdentifier);
        EphKeyPair = Certificate.GenerateKeyPair();

        var structure = new TlvStructure
        {
            Children =
            {
                new TlvOctetString(initiatorRandom, new TlvTag(TagControl.ContextSpecific, 1)),
                new TlvUnsignedInteger(initiatorSessionId, new TlvTag(TagControl.ContextSpecific, 2)),
                new TlvOctetString(CreateDestinationId(initiatorRandom, destinationNodeId), new TlvTag(TagControl.ContextSpecific, 3)),
                new TlvOctetString(((ECPublicKeyParameters)EphKeyPair.Public).Q.GetEncoded(false), new TlvTag(TagControl.ContextSpecific, 4))
            }
        };

        if (resumptionId != null)
        {
            structure.Add(new TlvOctetString(resumptionId, new TlvTag(TagControl.ContextSpecific, 6)));
            structure.Add(new TlvOctetString(CreateResumeMic(sharedSecret, initiatorRandom, resumptionId), new TlvTag(TagControl.ContextSpecific, 7)));
        }

        TlvBytes = TlvSerialiser.Serialise(structure);
    }

    public AsymmetricCipherKeyPair EphKeyPair { get; }

    /// <summary>The message as sent; the transcript hashes start from it.</summary>
    public byte[] TlvBytes { get; }

    /// <summary>The operational group key derived from the fabric's IPK.</summary>
    public byte[] OperationalIpk { get; }

    /// <summary>The compressed fabric identifier.</summary>
    public byte[] FabricIdentifier { get; }

    private static byte[] CreateOperationalIpk(byte[] compressedFabricId)
    {
        return Hkdf(CoreNodeCertificate.IPK, compressedFabricId, "GroupKey v1.0");
    }

    private byte[] CreateDestinationId(byte[] initiatorRandom, ulong destinationNodeId)
    {
        // The root public key, then fabric id and node id little-endian (FabricIdBytes is
        // big-endian).
        byte[] message = initiatorRandom
            .Concat(((ECPublicKeyParameters)RootCertificate.RootCertKeyPair.Public).Q.GetEncoded(false))
            .Concat(CoreNodeCertificate.FabricIdBytes.AsEnumerable().Reverse())
            .Concat(BitConverter.GetBytes(destinationNodeId))
            .ToArray();

        using var hmac = new HMACSHA256(OperationalIpk);
        return hmac.ComputeHash(message);
    }

    private static byte[] CreateResumeMic(byte[] sharedSecret, byte[] initiatorRandom, byte[] resumptionId)
    {
        byte[] key = Hkdf(sharedSecret, initiatorRandom.Concat(resumptionId).ToArray(), "Sigma1_Resume");

        // Encrypting nothing leaves only the 16-byte MIC.
        return Encryption.EncryptData(key, Array.Empty<byte>(), System.Text.Encoding.ASCII.GetBytes("NCASE_SigmaS1"), Array.Empty<byte>());
    }

    private static byte[] Hkdf(byte[] key, byte[] salt, string info)
    {
        var hkdfBytesGenerator = new HkdfBytesGenerator(new Sha256Digest());
        hkdfBytesGenerator.Init(new HkdfParameters(key, salt, System.Text.Encoding.ASCII.GetBytes(info)));
        var output = new byte[16];
        hkdfBytesGenerator.GenerateBytes(output, 0, 16);
        return output;
    }
}
