// Stand-in for a Matter device (see StandInDevice.cs): its operational credentials. It makes a CSR
// with its own key pair, keeps the root and the NOC it is given when they check out (their signatures
// checked by the core's Certificate.IsSignedBy), and reads Matter TLV certificates.
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Zenvatix.Matter.Core.Commissioning.OperationalCredentials;
using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;

namespace MatterDevice;

public partial class StandInDevice
{
    private const uint OperationalCredentials = 0x3E;

    /// <summary>The key that signs the device's attestation (its DAC's key).</summary>
    public AsymmetricCipherKeyPair AttestationKeys { get; } = GenerateKeyPair();

    /// <summary>The operational key pair, made for the last CSR.</summary>
    public AsymmetricCipherKeyPair OperationalKeys { get; set; }

    /// <summary>The trusted root (RCAC), NOC and IPK epoch key, in their Matter forms.</summary>
    public byte[] TrustedRoot { get; set; }

    public byte[] Noc { get; set; }

    public byte[] Ipk { get; set; }

    private void AddOperationalCredentialsCommands()
    {
        // CSRRequest -> CSRResponse: NOCSR elements (the CSR and the nonce), signed with the
        // attestation key together with the session's attestation challenge.
        Commands[(OperationalCredentials, 0x04)] = (session, fields) =>
        {
            OperationalKeys = GenerateKeyPair();
            var csr = new Pkcs10CertificationRequest("SHA256WITHECDSA", new X509Name("O=CSA"), OperationalKeys.Public, null, OperationalKeys.Private);
            byte[] elements = Tlv(new TlvOctetString(csr.GetDerEncoded(), Tag(1)), new TlvOctetString(TlvConverter.ConvertToByteArray(fields.GetTlvElement(0)), Tag(2)));
            byte[] signature = Sign([.. elements, .. session.Keys.DeviceAttestationChallenge], AttestationKeys);
            return (0x05, [new TlvOctetString(elements, Tag(0)), new TlvOctetString(signature, Tag(1))]);
        };

        // AddTrustedRootCertificate: a self-signed root.
        Commands[(OperationalCredentials, 0x0B)] = (session, fields) =>
        {
            byte[] root = TlvConverter.ConvertToByteArray(fields.GetTlvElement(0));
            TrustedRoot = Certificate.IsSignedBy(root, CertificateKey(root)) ? root : throw new InvalidDataException("The root is not self-signed.");
            return null;
        };

        // AddNOC -> NOCResponse: the NOC must chain to the trusted root and hold the CSR's key.
        Commands[(OperationalCredentials, 0x06)] = (session, fields) =>
        {
            byte[] noc = TlvConverter.ConvertToByteArray(fields.GetTlvElement(0));
            byte[] key = ((ECPublicKeyParameters)OperationalKeys.Public).Q.GetEncoded(false);
            ulong status = !ChainsToRoot(noc) ? 3UL : !CertificateKey(noc).SequenceEqual(key) ? 1UL : 0UL; // InvalidNOC, InvalidPublicKey, OK
            if (status == 0)
            {
                Noc = noc;
                Ipk = TlvConverter.ConvertToByteArray(fields.GetTlvElement(2));
                Attributes[(0, OperationalCredentials, 3)] = 1; // CommissionedFabrics
            }
            return (0x08, [new TlvUnsignedInteger(status, Tag(0)), new TlvUnsignedInteger(1, Tag(1))]);
        };
    }

    private bool ChainsToRoot(byte[] certificate) => TrustedRoot != null && Certificate.IsSignedBy(certificate, CertificateKey(TrustedRoot));

    /// <summary>The certificate's DN attributes (context tag 3 issuer, 6 subject), by their TLV tags.</summary>
    private static Dictionary<ulong, ulong> Name(byte[] certificate, ulong tag)
    {
        var name = (ATlvContainer)((ATlvContainer)TlvSerialiser.Deserialise(certificate)).GetTlvElement(tag);
        return name.Children.ToDictionary(attribute => attribute.Tag.Identifier, TlvConverter.ConvertToUlong);
    }

    private static byte[] CertificateKey(byte[] certificate) => Field(certificate, 9);

    /// <summary>ECDSA-SHA256 with the signature as r || s, as Matter carries it.</summary>
    private static byte[] Sign(byte[] data, AsymmetricCipherKeyPair keys)
    {
        ISigner signer = SignerUtilities.GetSigner("SHA256withPLAIN-ECDSA");
        signer.Init(true, keys.Private);
        signer.BlockUpdate(data, 0, data.Length);
        return signer.GenerateSignature();
    }

    private byte[] Sign(byte[] data) => Sign(data, OperationalKeys);

    private static bool Verify(byte[] publicKey, byte[] data, byte[] signature)
    {
        ISigner signer = SignerUtilities.GetSigner("SHA256withPLAIN-ECDSA");
        signer.Init(false, PublicKey(publicKey));
        signer.BlockUpdate(data, 0, data.Length);
        return signer.VerifySignature(signature);
    }
}
