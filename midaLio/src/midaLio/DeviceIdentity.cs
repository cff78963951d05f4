/*
 * Holds a pair of 16-bit identifiers, a vendor id and a product id, as plain settable properties
 * with no validation.
 */
namespace midaLio
{
	public sealed class DeviceIdentity
	{
		public ushort VendorId
		{
			get
			{
				return this.vendorId;
			}
			set
			{
				this.vendorId = value;
			}
		}

		public ushort ProductId
		{
			get
			{
				return this.productId;
			}
			set
			{
				this.productId = value;
			}
		}

		public DeviceIdentity()
		{
		}

		private ushort vendorId;

		private ushort productId;
	}
}
