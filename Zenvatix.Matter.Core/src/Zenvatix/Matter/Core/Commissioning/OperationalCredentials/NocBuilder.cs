using Org.BouncyCastle.Pkcs;

namespace Zenvatix.Matter.Core.Commissioning.OperationalCredentials;

/// <summary>
/// Issues node operational certificates from the devices' certificate signing requests, each with
/// the next free node id on this tool's fabric.
/// </summary>
public static class NocBuilder
{
    private static readonly object NodeIdLock = new object();

    /// <summary>The highest node id handed out or stored so far.</summary>
    public static ulong LatestNodeId { get; private set; }

    public static void UpdateNodeId(ulong nodeId)
    {
        lock (NodeIdLock)
        {
            LatestNodeId = nodeId;
        }
    }

    /// <summary>
    /// A NOC for the key in the CSR (DER, as the device's CSRResponse holds it), signed by the root.
    /// </summary>
    public static NodeOperationalCertificate BuildNoc(byte[] csr)
    {
        var request = new Pkcs10CertificationRequest(csr);
        if (!request.Verify())
        {
            throw new System.Security.Cryptography.CryptographicException("The CSR's signature does not match its key.");
        }

        ulong nodeId;
        lock (NodeIdLock)
        {
            nodeId = ++LatestNodeId;
        }
        ulong fabricId = Certificate.ReadId(RootCertificate.RootCert.SubjectDN, Certificate.FabricIdOid);
        var subject = Certificate.MatterName((Certificate.NodeIdOid, nodeId), (Certificate.FabricIdOid, fabricId));
        return new NodeOperationalCertificate(Certificate.Issue(subject, RootCertificate.RootCert.SubjectDN, request.GetPublicKey(), RootCertificate.RootCertKeyPair, ca: false));
    }
}
