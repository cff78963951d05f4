/*
 * Holds a vendor ID and a product ID as two 16-bit values, which the constructor sets through the
 * properties and callers may overwrite later.
 */
namespace Zenvatix.Matter.Core.Commissioning.DeviceInformation
{
    public class Product
    {
        private ushort vendorId;
        private ushort productId;

        public Product(ushort vendorId, ushort productId)
        {
            VendorId = vendorId;
            ProductId = productId;
        }

        public ushort VendorId { get => vendorId; set => vendorId = value; }
        public ushort ProductId { get => productId; set => productId = value; }
    }
}
