/*
 * Wraps an ItemModel and reads the host name, MAC address, IP address and model from it on every
 * access. FriendlyName formats all four into one string, writing the MAC as hex bytes separated by
 * colons.
 */
using System.Net;

public sealed class DeviceDescriptor {
  public bool IsSelected;
  private ItemModel item;
  public ControllerType Endpoint;

  public DeviceDescriptor(ItemModel item) => this.item = item;

  public string GetHostName() => item.ads();

  public string GetMacAddress() => ByteUtils.ToHexWithSeparator(item.adt(), ':');

  public IPAddress IpAddress => item.f();

  public string FriendlyName {
    get {
      var format = StringDecoder.Decode("p9tyce+Dgo3Ogw==");
      return string.Format(
        format,
        item.Model,
        item.ads(),
        item.f().ToString(),
        ByteUtils.ToHexWithSeparator(item.adt(), ':'));
    }
  }
}
