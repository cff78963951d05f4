namespace midaLio;

public sealed class DeviceInfo
{
    //Device Type Id
    public ushort DeviceTypeId { get; set; }
}
