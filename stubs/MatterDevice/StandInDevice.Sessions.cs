// Stand-in for a Matter device (see StandInDevice.cs): its side of the secure-session handshakes,
// on unsecured messages. PASE: the SPAKE2+ verifier from its passcode, salt and iterations. CASE:
// the responder with the NOC it holds, checking that the initiator's NOC chains to its trusted root.
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Utilities;
using Zenvatix.Matter.Core.Connection.Protocol;
using Zenvatix.Matter.Core.Utilities.Cryptography;
using Zenvatix.Matter.Core.Utilities.MessageFrames;
using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;
using ECPoint = Org.BouncyCastle.Math.EC.ECPoint;

namespace MatterDevice;

public partial class StandInDevice
{
    private static readonly X9ECParameters Curve = ECNamedCurveTable.GetByName("secp256r1");
    // SPAKE2+ points M and N for P-256 (RFC 9383).
    private static readonly ECPoint M = Curve.Curve.DecodePoint(Convert.FromHexString("02886e2f97ace46e55ba9dd7242579f2993b64e16ef3dcab95afd497333d8fa12f"));
    private static readonly ECPoint N = Curve.Curve.DecodePoint(Convert.FromHexString("03d8bbd6c639c62937b04d997f38c3770719c629d7014d49a24b4f98baa1292b49"));

    private readonly Dictionary<string, object> handshake = new();

    /// <summary>The setup passcode, and the salt and iterations of its PBKDF, that PASE proves.</summary>
    public uint Passcode { get; set; } = 20202021;

    public byte[] Salt { get; set; } = RandomNumberGenerator.GetBytes(32);

    public uint Iterations { get; set; } = 1000;

    /// <summary>The node id the device took from its NOC, once it has one.</summary>
    public ulong NodeId => Noc == null ? 0 : Name(Noc, 6)[17];

    private IEnumerable<byte[]> AnswerUnsecured(MessageFrame frame)
    {
        frame.Payload.DecodePayload(frame.Payload.FullPayloadBytes);
        byte[] payload = frame.Payload.PayloadBytes;
        byte[] answer(OpCodes opCode, byte[] body) => Unsecured(frame, opCode, body);
        byte[] status(SecureChannelStatus code) => answer(OpCodes.StatusResponse,
            new StatusReport(code == SecureChannelStatus.SessionEstablishmentSuccess ? GeneralCode.Success : GeneralCode.Failure, 0, (byte)code).ToBytes());
        try
        {
            switch ((OpCodes)frame.Payload.ProtocolOpcode)
            {
                case OpCodes.PbkdfParamRequest:
                    return [answer(OpCodes.PbkdfParamResponse, PbkdfParamResponse(payload))];
                case OpCodes.PasePake1:
                    return [answer(OpCodes.PasePake2, Pake2(payload))];
                case OpCodes.PasePake3:
                    return [status(Pake3(payload) ? SecureChannelStatus.SessionEstablishmentSuccess : SecureChannelStatus.InvalidParameter)];
                case OpCodes.CaseSigma1:
                    byte[] sigma2 = Sigma2(payload);
                    return [sigma2 == null ? status(SecureChannelStatus.NoSharedTrustRoots) : answer(OpCodes.CaseSigma2, sigma2)];
                case OpCodes.CaseSigma3:
                    return [status(Sigma3(payload) ? SecureChannelStatus.SessionEstablishmentSuccess : SecureChannelStatus.InvalidParameter)];
                default:
                    return [];
            }
        }
        catch (Exception)
        {
            return [status(SecureChannelStatus.InvalidParameter)];
        }
    }

    // ---- PASE ----

    private byte[] PbkdfParamResponse(byte[] request)
    {
        handshake.Clear();
        var fields = (ATlvContainer)TlvSerialiser.Deserialise(request);
        handshake["request"] = request;
        handshake["peerSession"] = TlvConverter.ConvertToUshort(fields.GetTlvElement(2));
        handshake["session"] = (ushort)Random.Shared.Next(1, ushort.MaxValue);
        byte[] response = Tlv(
            new TlvOctetString(TlvConverter.ConvertToByteArray(fields.GetTlvElement(1)), Tag(1)),
            new TlvOctetString(RandomNumberGenerator.GetBytes(32), Tag(2)),
            new TlvUnsignedInteger((ushort)handshake["session"], Tag(3)),
            new TlvStructure(Tag(4)) { Children = { new TlvUnsignedInteger(Iterations, Tag(1)), new TlvOctetString(Salt, Tag(2)) } });
        handshake["response"] = response;
        return response;
    }

    private byte[] Pake2(byte[] pake1)
    {
        byte[] pA = Field(pake1, 1);
        // The verifier: w0 and L = w1*G, from PBKDF2-SHA256 of the passcode (4 bytes little-endian).
        byte[] ws = Rfc2898DeriveBytes.Pbkdf2(BitConverter.GetBytes(Passcode), Salt, (int)Iterations, HashAlgorithmName.SHA256, 80);
        BigInteger w0 = new BigInteger(1, ws, 0, 40).Mod(Curve.N);
        ECPoint l = Curve.G.Multiply(new BigInteger(1, ws, 40, 40).Mod(Curve.N));

        BigInteger y = new BigInteger(1, RandomNumberGenerator.GetBytes(32)).Mod(Curve.N);
        byte[] pB = Curve.G.Multiply(y).Add(N.Multiply(w0)).Normalize().GetEncoded(false);
        ECPoint x = Curve.Curve.DecodePoint(pA).Subtract(M.Multiply(w0));
        byte[] z = x.Multiply(y).Normalize().GetEncoded(false);
        byte[] v = l.Multiply(y).Normalize().GetEncoded(false);

        byte[] context = SHA256.HashData([.. Encoding.ASCII.GetBytes("CHIP PAKE V1 Commissioning"), .. (byte[])handshake["request"], .. (byte[])handshake["response"]]);
        // Each part with its 8-byte length; the prover and verifier identities are empty.
        byte[] tt = new[] { context, [], [], M.GetEncoded(false), N.GetEncoded(false), pA, pB, z, v, BigIntegers.AsUnsignedByteArray(32, w0) }
            .SelectMany(part => BitConverter.GetBytes((ulong)part.Length).Concat(part)).ToArray();
        byte[] k = SHA256.HashData(tt);
        byte[] confirmation = HKDF.DeriveKey(HashAlgorithmName.SHA256, k[..16], 32, [], Encoding.ASCII.GetBytes("ConfirmationKeys"));
        handshake["cA"] = HMACSHA256.HashData(confirmation[..16], pB);
        handshake["ke"] = k[16..];
        return Tlv(new TlvOctetString(pB, Tag(1)), new TlvOctetString(HMACSHA256.HashData(confirmation[16..], pA), Tag(2)));
    }

    private bool Pake3(byte[] pake3)
    {
        if (!Field(pake3, 1).SequenceEqual((byte[])handshake["cA"]))
        {
            return false;
        }
        byte[] keys = HKDF.DeriveKey(HashAlgorithmName.SHA256, (byte[])handshake["ke"], 48, [], Encoding.ASCII.GetBytes("SessionKeys"));
        AddSession(new Session((ushort)handshake["session"], (ushort)handshake["peerSession"], new EncryptionKeys(keys)));
        return true;
    }

    // ---- CASE ----

    private byte[] Sigma2(byte[] sigma1)
    {
        handshake.Clear();
        var fields = (ATlvContainer)TlvSerialiser.Deserialise(sigma1);
        byte[] initiatorRandom = TlvConverter.ConvertToByteArray(fields.GetTlvElement(1));
        if (Noc == null || !DestinationId(initiatorRandom).SequenceEqual(TlvConverter.ConvertToByteArray(fields.GetTlvElement(3))))
        {
            return null; // not a node of a fabric this device is on
        }

        byte[] initiatorKey = TlvConverter.ConvertToByteArray(fields.GetTlvElement(4));
        var ephemeral = GenerateKeyPair();
        byte[] responderKey = ((ECPublicKeyParameters)ephemeral.Public).Q.GetEncoded(false);
        var agreement = new ECDHBasicAgreement();
        agreement.Init(ephemeral.Private);
        byte[] sharedSecret = BigIntegers.AsUnsignedByteArray(32, agreement.CalculateAgreement(PublicKey(initiatorKey)));
        ushort session = (ushort)Random.Shared.Next(1, ushort.MaxValue);

        byte[] tbs = Tlv(new TlvOctetString(Noc, Tag(1)), new TlvOctetString(responderKey, Tag(3)), new TlvOctetString(initiatorKey, Tag(4)));
        byte[] tbe = Tlv(new TlvOctetString(Noc, Tag(1)), new TlvOctetString(Sign(tbs), Tag(3)), new TlvOctetString(RandomNumberGenerator.GetBytes(16), Tag(4)));
        byte[] responderRandom = RandomNumberGenerator.GetBytes(32);
        byte[] s2k = HKDF.DeriveKey(HashAlgorithmName.SHA256, sharedSecret, 16,
            [.. OperationalIpk(), .. responderRandom, .. responderKey, .. SHA256.HashData(sigma1)], Encoding.ASCII.GetBytes("Sigma2"));
        byte[] sigma2 = Tlv(
            new TlvOctetString(responderRandom, Tag(1)),
            new TlvUnsignedInteger(session, Tag(2)),
            new TlvOctetString(responderKey, Tag(3)),
            new TlvOctetString(Ccm(true, s2k, "NCASE_Sigma2N", tbe), Tag(4)));

        handshake["sigma1"] = sigma1;
        handshake["sigma2"] = sigma2;
        handshake["secret"] = sharedSecret;
        handshake["session"] = session;
        handshake["peerSession"] = TlvConverter.ConvertToUshort(fields.GetTlvElement(2));
        handshake["keys"] = (initiatorKey, responderKey);
        return sigma2;
    }

    private bool Sigma3(byte[] sigma3)
    {
        byte[] sharedSecret = (byte[])handshake["secret"];
        byte[] transcript = [.. (byte[])handshake["sigma1"], .. (byte[])handshake["sigma2"]];
        byte[] s3k = HKDF.DeriveKey(HashAlgorithmName.SHA256, sharedSecret, 16, [.. OperationalIpk(), .. SHA256.HashData(transcript)], Encoding.ASCII.GetBytes("Sigma3"));
        var tbe = (ATlvContainer)TlvSerialiser.Deserialise(Ccm(false, s3k, "NCASE_Sigma3N", Field(sigma3, 1)));
        byte[] initiatorNoc = TlvConverter.ConvertToByteArray(tbe.GetTlvElement(1));

        // The initiator's NOC must be signed by this device's trusted root, on the same fabric,
        // and its key must have signed both ephemeral keys.
        var (initiatorKey, responderKey) = ((byte[], byte[]))handshake["keys"];
        byte[] tbs = Tlv(new TlvOctetString(initiatorNoc, Tag(1)), new TlvOctetString(initiatorKey, Tag(3)), new TlvOctetString(responderKey, Tag(4)));
        if (!ChainsToRoot(initiatorNoc) || Name(initiatorNoc, 6)[21] != Name(Noc, 6)[21]
            || !Verify(CertificateKey(initiatorNoc), tbs, TlvConverter.ConvertToByteArray(tbe.GetTlvElement(3))))
        {
            return false;
        }

        byte[] keys = HKDF.DeriveKey(HashAlgorithmName.SHA256, sharedSecret, 48, [.. OperationalIpk(), .. SHA256.HashData([.. transcript, .. sigma3])], Encoding.ASCII.GetBytes("SessionKeys"));
        AddSession(new Session((ushort)handshake["session"], (ushort)handshake["peerSession"], new EncryptionKeys(keys), NodeId, Name(initiatorNoc, 6)[17]));
        return true;
    }

    /// <summary>HMAC, under the operational IPK, of the random, the root key, the fabric id and this node's id.</summary>
    private byte[] DestinationId(byte[] initiatorRandom)
    {
        byte[] message = [.. initiatorRandom, .. CertificateKey(TrustedRoot), .. BitConverter.GetBytes(Name(Noc, 6)[21]), .. BitConverter.GetBytes(NodeId)];
        return HMACSHA256.HashData(OperationalIpk(), message);
    }

    /// <summary>The group key derived from the IPK that AddNOC gave, salted with the compressed fabric id.</summary>
    private byte[] OperationalIpk()
    {
        byte[] fabricId = BitConverter.GetBytes(Name(Noc, 6)[21]);
        Array.Reverse(fabricId);
        byte[] compressedFabricId = HKDF.DeriveKey(HashAlgorithmName.SHA256, CertificateKey(TrustedRoot)[1..], 8, fabricId, Encoding.ASCII.GetBytes("CompressedFabric"));
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, Ipk, 16, compressedFabricId, Encoding.ASCII.GetBytes("GroupKey v1.0"));
    }

    // ---- helpers ----

    // An unsecured answer on the message's exchange, acknowledging it, to the sender's node id.
    private byte[] Unsecured(MessageFrame request, OpCodes opCode, byte[] body)
    {
        ulong destination = request.SourceNodeId == null ? 0 : BitConverter.ToUInt64(request.SourceNodeId, 0);
        var header = new PacketHeader(destination == 0 ? MessageFlags.None : MessageFlags.DSIZ8, 0, messageCounter++, destination);
        var payloadHeader = new PayloadHeader(ExchangeFlags.A, opCode, BitConverter.ToUInt16(request.Payload.ExchangeId, 0), 0, BitConverter.ToUInt32(request.MessageCounter, 0));
        return [.. header.ToBytes(), .. payloadHeader.ToBytes(), .. body];
    }

    private static byte[] Tlv(params ATlvElement[] fields)
    {
        var structure = new TlvStructure();
        structure.Children.AddRange(fields);
        return TlvSerialiser.Serialise(structure);
    }

    private static byte[] Field(byte[] tlv, ulong tag) => TlvConverter.ConvertToByteArray(((ATlvContainer)TlvSerialiser.Deserialise(tlv)).GetTlvElement(tag));

    private static AsymmetricCipherKeyPair GenerateKeyPair()
    {
        var generator = new Org.BouncyCastle.Crypto.Generators.ECKeyPairGenerator();
        generator.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new Org.BouncyCastle.Security.SecureRandom()));
        return generator.GenerateKeyPair();
    }

    private static ECPublicKeyParameters PublicKey(byte[] point) => new ECPublicKeyParameters("EC", Curve.Curve.DecodePoint(point), SecObjectIdentifiers.SecP256r1);

    private static byte[] Ccm(bool encrypt, byte[] key, string nonce, byte[] data) => Ccm(encrypt, key, Encoding.ASCII.GetBytes(nonce), [], data);

    private static byte[] Ccm(bool encrypt, byte[] key, byte[] nonce, byte[] additionalData, byte[] data)
    {
        var cipher = new Org.BouncyCastle.Crypto.Modes.CcmBlockCipher(new Org.BouncyCastle.Crypto.Engines.AesEngine());
        cipher.Init(encrypt, new AeadParameters(new KeyParameter(key), 128, nonce, additionalData));
        return cipher.ProcessPacket(data, 0, data.Length);
    }
}
