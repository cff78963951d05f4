using Org.BouncyCastle.X509;

namespace Zenvatix.Matter.Core.Commissioning.OperationalCredentials;

/// <summary>
/// A node operational certificate (NOC) that this tool issued to a device.
/// </summary>
public class NodeOperationalCertificate
{
    public NodeOperationalCertificate(X509Certificate certificate)
    {
        X509 = certificate;
        NodeId = Certificate.ReadId(certificate.SubjectDN, Certificate.NodeIdOid);
        Bytes = Certificate.ToMatterTlv(certificate);
    }

    public ulong NodeId { get; }

    public X509Certificate X509 { get; }

    /// <summary>The certificate in its Matter TLV form, as AddNOC sends it.</summary>
    public byte[] Bytes { get; }
}
