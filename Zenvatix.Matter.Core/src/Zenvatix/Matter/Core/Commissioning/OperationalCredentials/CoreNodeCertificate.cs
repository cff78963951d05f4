using System;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.X509;

namespace Zenvatix.Matter.Core.Commissioning.OperationalCredentials;

/// <summary>
/// This tool's own node operational certificate, signed by the root: its identity on the fabric
/// when it opens CASE sessions.
/// </summary>
public static class CoreNodeCertificate
{
    // The node id this tool takes on its fabric; CaseManager sends from the same one.
    private const ulong ToolNodeId = 0xCEB0A6612E730687;

    public static X509Certificate CoreNodeCert { get; private set; }

    public static AsymmetricCipherKeyPair CoreNodeKeys { get; private set; }

    /// <summary>The certificate in its Matter TLV form, as Sigma3 carries it.</summary>
    public static byte[] CoreNodeBytes { get; private set; }

    public static ulong CoreNodeId { get; private set; }

    /// <summary>The fabric id, 8 bytes big-endian.</summary>
    public static byte[] FabricIdBytes { get; private set; }

    /// <summary>
    /// The fabric's identity protection key (the epoch key that AddNOC gives the device and from
    /// which both sides derive the operational IPK): all zero, as in the Sigma1 twin.
    /// </summary>
    public static byte[] IPK { get; } = new byte[16];

    /// <summary>
    /// Makes a new node certificate on the loaded root's fabric.
    /// </summary>
    public static void CreateCertificate()
    {
        ulong fabricId = Certificate.ReadId(RootCertificate.RootCert.SubjectDN, Certificate.FabricIdOid);
        var keys = Certificate.GenerateKeyPair();
        var subject = Certificate.MatterName((Certificate.NodeIdOid, ToolNodeId), (Certificate.FabricIdOid, fabricId));
        Use(Certificate.Issue(subject, RootCertificate.RootCert.SubjectDN, keys.Public, RootCertificate.RootCertKeyPair, ca: false), keys);
    }

    public static void LoadCoreCertificate(string path)
    {
        var (certificate, keys) = RootCertificate.ReadPem(path);
        Use(certificate, keys);
    }

    private static void Use(X509Certificate certificate, AsymmetricCipherKeyPair keys)
    {
        CoreNodeCert = certificate;
        CoreNodeKeys = keys;
        CoreNodeBytes = Certificate.ToMatterTlv(certificate);
        CoreNodeId = Certificate.ReadId(certificate.SubjectDN, Certificate.NodeIdOid);
        byte[] fabricId = BitConverter.GetBytes(Certificate.ReadId(certificate.SubjectDN, Certificate.FabricIdOid));
        Array.Reverse(fabricId);
        FabricIdBytes = fabricId;
    }
}
