/*
 * Holds a vendor identifier and a product identifier as two settable 16-bit unsigned values, both
 * set by the constructor.
 */
namespace Zenvatix.Matter.Core.Commissioning.DeviceInformation;

/// <summary>
/// Product Identifier
/// </summary>
public class Product
{
    public Product(ushort vendorId, ushort productId) {
        this.VendorId = vendorId;
        this.ProductId = productId;
    }

    public ushort VendorId { get; set; }
    public ushort ProductId { get; set; }
}
