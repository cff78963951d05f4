/// <summary>
/// Plain holder for a 16-bit vendor ID and product ID pair; both are zero until set.
/// </summary>
public sealed class DeviceIdentity {
  private ushort vendorId;
  private ushort productId;

  public DeviceIdentity() {}

  public ushort VendorId {
    get => vendorId;
    set => vendorId = value;
  }

  public ushort ProductId {
    get => productId;
    set => productId = value;
  }
}
