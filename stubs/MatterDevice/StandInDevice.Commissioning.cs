// Stand-in for a Matter device (see StandInDevice.cs): what it tells about itself, its attestation,
// the fail-safe, regulatory config and network commissioning (a Wi-Fi radio that joins the networks
// put on the air around it), as a commissioner reads and invokes them.
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.X509;
using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;

namespace MatterDevice;

public partial class StandInDevice
{
    private const uint Descriptor = 0x1D, BasicInformation = 0x28, GeneralCommissioning = 0x30, NetworkCommissioning = 0x31;
    private const ushort VendorId = 0xFFF1, ProductId = 0x8001;

    /// <summary>The Wi-Fi networks on the air around the device: SSID and passphrase.</summary>
    public Dictionary<string, string> WiFiOnAir { get; } = new();

    /// <summary>The Wi-Fi network the device was given (SSID, passphrase), and whether it joined it.</summary>
    public (string Ssid, string Passphrase)? WiFiNetwork { get; private set; }

    public bool NetworkConnected { get; private set; }

    public bool FailSafeArmed { get; private set; }

    /// <summary>Whether CommissioningComplete ended the fail-safe with the new fabric kept.</summary>
    public bool Commissioned { get; private set; }

    /// <summary>The attestation chain: DAC (signed by the PAI, with AttestationKeys) and PAI (signed by a PAA), DER.</summary>
    public byte[] Dac { get; private set; }

    public byte[] Pai { get; private set; }

    private void AddCommissioningCommands()
    {
        var paa = GenerateKeyPair();
        var paiKeys = GenerateKeyPair();
        Pai = Issue("Stand-in PAI", VendorId, null, paiKeys.Public, "Stand-in PAA", paa.Private, ca: true);
        Dac = Issue("Stand-in DAC", VendorId, ProductId, AttestationKeys.Public, "Stand-in PAI", paiKeys.Private, ca: false);

        Attributes[(0, OperationalCredentials, 2)] = 5; // SupportedFabrics
        Attributes[(0, OperationalCredentials, 3)] = 0; // CommissionedFabrics
        Attributes[(0, Descriptor, 0)] = DeviceTypes(0x16);
        Attributes[(0, Descriptor, 1)] = Ids(Descriptor, BasicInformation, GeneralCommissioning, NetworkCommissioning, OperationalCredentials);
        Attributes[(0, Descriptor, 3)] = Ids(1);
        Attributes[(1, Descriptor, 0)] = DeviceTypes(0x100);
        Attributes[(1, Descriptor, 1)] = Ids(Descriptor, 0x06);
        Attributes[(1, Descriptor, 3)] = Ids();
        Attributes[(0, BasicInformation, 2)] = VendorId;
        Attributes[(0, BasicInformation, 3)] = "Stand-in light";
        Attributes[(0, BasicInformation, 4)] = ProductId;
        Attributes[(0, BasicInformation, 18)] = "stand-in-0001";
        Attributes[(0, GeneralCommissioning, 0)] = 0; // Breadcrumb
        Attributes[(0, GeneralCommissioning, 1)] = (Func<TlvTag, ATlvElement>)(tag => new TlvStructure(tag) { Children = { new TlvUnsignedInteger(60, Tag(0)), new TlvUnsignedInteger(900, Tag(1)) } });
        Attributes[(0, GeneralCommissioning, 3)] = 2; // LocationCapability: indoor and outdoor
        Attributes[(0, GeneralCommissioning, 4)] = false; // SupportsConcurrentConnection
        Attributes[(0, NetworkCommissioning, 0)] = 1; // MaxNetworks
        Attributes[(0, NetworkCommissioning, 0xFFFC)] = 1; // FeatureMap: Wi-Fi
        SetNetworks();

        // ArmFailSafe -> ArmFailSafeResponse; an expiry of 0 ends the fail-safe and undoes what it covered.
        Commands[(GeneralCommissioning, 0)] = (session, fields) =>
        {
            if (TlvConverter.ConvertToUlong(fields.GetTlvElement(0)) == 0)
            {
                RevertFailSafe();
            }
            else
            {
                FailSafeArmed = true;
                Attributes[(0, GeneralCommissioning, 0)] = TlvConverter.ConvertToUlong(fields.GetTlvElement(1));
            }
            return (1, [new TlvUnsignedInteger(0, Tag(0)), new TlvUtf8String("", Tag(1))]);
        };

        // SetRegulatoryConfig -> SetRegulatoryConfigResponse: ValueOutsideRange for a location the device can't be in.
        Commands[(GeneralCommissioning, 2)] = (session, fields) =>
        {
            ulong location = TlvConverter.ConvertToUlong(fields.GetTlvElement(0)), capability = Convert.ToUInt64(Attributes[(0, GeneralCommissioning, 3)]);
            bool valid = location <= 2 && (capability == 2 || location == capability) && TlvConverter.ConvertToString(fields.GetTlvElement(1)).Length == 2;
            if (valid)
            {
                Attributes[(0, GeneralCommissioning, 2)] = location;
                Attributes[(0, GeneralCommissioning, 0)] = TlvConverter.ConvertToUlong(fields.GetTlvElement(2));
            }
            return (3, [new TlvUnsignedInteger(valid ? 0UL : 1UL, Tag(0)), new TlvUtf8String("", Tag(1))]);
        };

        // CommissioningComplete -> CommissioningCompleteResponse: over CASE (InvalidAuthentication otherwise),
        // within the fail-safe (NoFailSafe otherwise); keeps what the fail-safe covered.
        Commands[(GeneralCommissioning, 4)] = (session, fields) =>
        {
            ulong error = session.PeerNodeId == 0 ? 2UL : !FailSafeArmed ? 3UL : 0UL;
            if (error == 0)
            {
                FailSafeArmed = false;
                Commissioned = true;
                Attributes[(0, GeneralCommissioning, 0)] = 0;
            }
            return (5, [new TlvUnsignedInteger(error, Tag(0)), new TlvUtf8String("", Tag(1))]);
        };

        // CertificateChainRequest -> CertificateChainResponse: 1 the DAC, 2 the PAI.
        Commands[(OperationalCredentials, 2)] = (session, fields) =>
            (3, [new TlvOctetString(TlvConverter.ConvertToUlong(fields.GetTlvElement(0)) switch { 1 => Dac, 2 => Pai, _ => throw new ArgumentException("certificate type") }, Tag(0))]);

        // AttestationRequest -> AttestationResponse: the attestation elements (certification declaration,
        // nonce, timestamp), signed with the DAC's key together with the session's attestation challenge.
        Commands[(OperationalCredentials, 0)] = (session, fields) =>
        {
            byte[] elements = Tlv(new TlvOctetString([], Tag(1)), new TlvOctetString(TlvConverter.ConvertToByteArray(fields.GetTlvElement(0)), Tag(2)), new TlvUnsignedInteger(0, Tag(3)));
            return (1, [new TlvOctetString(elements, Tag(0)), new TlvOctetString(Sign([.. elements, .. session.Keys.DeviceAttestationChallenge], AttestationKeys), Tag(1))]);
        };

        // ScanNetworks -> ScanNetworksResponse: the networks on the air, or the one asked for.
        Commands[(NetworkCommissioning, 0)] = (session, fields) =>
        {
            string wanted = fields.TryGetTlvElement(0, out ATlvElement ssid) ? System.Text.Encoding.UTF8.GetString(TlvConverter.ConvertToByteArray(ssid)) : null;
            var results = new TlvArray(Tag(2));
            foreach (string name in WiFiOnAir.Keys.Where(name => wanted == null || name == wanted))
            {
                results.Children.Add(new TlvStructure
                {
                    Children = { new TlvUnsignedInteger(0x08, Tag(0)), new TlvOctetString(System.Text.Encoding.UTF8.GetBytes(name), Tag(1)), new TlvOctetString(new byte[6], Tag(2)), new TlvUnsignedInteger(6, Tag(3)), new TlvUnsignedInteger(0, Tag(4)), new TlvSignedInteger(-50, Tag(5)) }
                });
            }
            return (1, [new TlvUnsignedInteger(0, Tag(0)), new TlvUtf8String("", Tag(1)), results]);
        };

        // AddOrUpdateWiFiNetwork -> NetworkConfigResponse, within the fail-safe.
        Commands[(NetworkCommissioning, 2)] = (session, fields) =>
        {
            if (!FailSafeArmed)
            {
                throw new InvalidOperationException("fail-safe required");
            }
            WiFiNetwork = (System.Text.Encoding.UTF8.GetString(TlvConverter.ConvertToByteArray(fields.GetTlvElement(0))), System.Text.Encoding.UTF8.GetString(TlvConverter.ConvertToByteArray(fields.GetTlvElement(1))));
            NetworkConnected = false;
            SetNetworks();
            return (5, [new TlvUnsignedInteger(0, Tag(0)), new TlvUtf8String("", Tag(1)), new TlvUnsignedInteger(0, Tag(2))]);
        };

        // ConnectNetwork -> ConnectNetworkResponse: NetworkIdNotFound, NetworkNotFound (not on the air) or
        // AuthFailure (another passphrase), else joined.
        Commands[(NetworkCommissioning, 6)] = (session, fields) =>
        {
            string ssid = System.Text.Encoding.UTF8.GetString(TlvConverter.ConvertToByteArray(fields.GetTlvElement(0)));
            ulong status = WiFiNetwork?.Ssid != ssid ? 3UL : !WiFiOnAir.TryGetValue(ssid, out string passphrase) ? 5UL : passphrase != WiFiNetwork?.Passphrase ? 7UL : 0UL;
            NetworkConnected = status == 0;
            SetNetworks();
            return (7, [new TlvUnsignedInteger(status, Tag(0)), new TlvUtf8String("", Tag(1)), new TlvSignedInteger(status == 0 ? 0 : -1, Tag(2))]);
        };
    }

    private void RevertFailSafe()
    {
        FailSafeArmed = false;
        if (Commissioned)
        {
            return;
        }
        TrustedRoot = Noc = Ipk = null;
        OperationalKeys = null;
        Attributes[(0, OperationalCredentials, 3)] = 0;
        Attributes[(0, GeneralCommissioning, 0)] = 0;
        Attributes.Remove((0, GeneralCommissioning, 2));
        WiFiNetwork = null;
        NetworkConnected = false;
        SetNetworks();
    }

    // Networks: the configured network with whether it is joined.
    private void SetNetworks()
    {
        var network = WiFiNetwork;
        bool connected = NetworkConnected;
        Attributes[(0, NetworkCommissioning, 1)] = (Func<TlvTag, ATlvElement>)(tag =>
        {
            var list = new TlvArray(tag);
            if (network is { } wifi)
            {
                list.Children.Add(new TlvStructure { Children = { new TlvOctetString(System.Text.Encoding.UTF8.GetBytes(wifi.Ssid), Tag(0)), new TlvBoolean(connected, Tag(1)) } });
            }
            return list;
        });
    }

    private static Func<TlvTag, ATlvElement> Ids(params uint[] ids) => tag =>
    {
        var list = new TlvArray(tag);
        list.Children.AddRange(ids.Select(id => new TlvUnsignedInteger(id, null)));
        return list;
    };

    // DeviceTypeList: one DeviceTypeStruct (type, revision 1).
    private static Func<TlvTag, ATlvElement> DeviceTypes(uint type) => tag =>
        new TlvArray(tag) { Children = { new TlvStructure { Children = { new TlvUnsignedInteger(type, Tag(0)), new TlvUnsignedInteger(1, Tag(1)) } } } };

    private static byte[] Issue(string name, ushort vendorId, ushort? productId, AsymmetricKeyParameter publicKey, string issuer, AsymmetricKeyParameter issuerKey, bool ca)
    {
        var oids = new List<DerObjectIdentifier> { X509Name.CN, new DerObjectIdentifier("1.3.6.1.4.1.37244.2.1") };
        var values = new List<string> { name, vendorId.ToString("X4") };
        if (productId is { } pid)
        {
            oids.Add(new DerObjectIdentifier("1.3.6.1.4.1.37244.2.2"));
            values.Add(pid.ToString("X4"));
        }
        var generator = new X509V3CertificateGenerator();
        generator.SetSerialNumber(Org.BouncyCastle.Math.BigInteger.ValueOf(Random.Shared.NextInt64(1, long.MaxValue)));
        generator.SetIssuerDN(new X509Name("CN=" + issuer));
        generator.SetSubjectDN(new X509Name(oids, values));
        generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
        generator.SetNotAfter(DateTime.UtcNow.AddYears(10));
        generator.SetPublicKey(publicKey);
        generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(ca));
        return generator.Generate(new Asn1SignatureFactory("SHA256WITHECDSA", issuerKey)).GetEncoded();
    }
}
