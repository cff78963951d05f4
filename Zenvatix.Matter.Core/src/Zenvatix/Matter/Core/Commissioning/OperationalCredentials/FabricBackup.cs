namespace Zenvatix.Matter.Core.Commissioning.OperationalCredentials;

/// <summary>
/// A fabric as FabricManager exports and imports it: the root and node certificate files (PEM,
/// each with its key) and the devices file.
/// </summary>
public class FabricBackup
{
    public FabricBackup(string rootCertificate, string coreNodeCertificate, string commissionedDevices)
    {
        RootCertificate = rootCertificate;
        CoreNodeCertificate = coreNodeCertificate;
        CommissionedDevices = commissionedDevices;
    }

    public string RootCertificate { get; set; }

    public string CoreNodeCertificate { get; set; }

    public string CommissionedDevices { get; set; }
}
