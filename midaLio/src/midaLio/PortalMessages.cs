namespace midaLio;

/// <summary>
/// The licence server's answer to a licence-count query: the count, or an error code.
/// </summary>
public sealed class LicenceResponse
{
    public LicenceCount Result { get; set; }

    public string Error { get; set; }

    public sealed class LicenceCount
    {
        public int Count { get; set; }
    }
}

/// <summary>
/// The clusters that the processor's driver implements, by cluster ID.
/// </summary>
public sealed class ClusterConfig
{
    public List<uint> SupportedClusters { get; set; }
}

/// <summary>
/// The products and device types of newly commissioned devices, reported to the portal.
/// </summary>
public sealed class DeviceCatalog
{
    public List<DeviceIdentity> Products { get; set; }

    public List<DeviceInfo> DeviceTypes { get; set; }
}
