using Zenvatix.Matter.Shared;

namespace Zenvatix.Matter.Core.Utilities.Onboarding
{
	/// <summary>
	/// Setup payload object.
	/// </summary>
	public abstract class ASetupPayload
	{
		/// <summary>
		/// 
		/// </summary>
		private readonly uint passcode;

		/// <summary>
		/// 
		/// </summary>
		private readonly string passcodeString;

		/// <summary>
		/// 
		/// </summary>
		private readonly ushort vendorId;

		/// <summary>
		/// 
		/// </summary>
		private readonly ushort productId;

		/// <summary>
		/// 
		/// </summary>
		private readonly bool hasVendorAndProductId;

		/// <summary>
		/// Creates a new setup code object.
		/// </summary>
		/// <param name="passcode">Commissioning passcode.</param>
		/// <param name="vendorId">Vendor ID.</param>
		/// <param name="productId">Product ID.</param>
		/// <param name="hasVendorAndProductId">Specifies whether the vendor ID and product ID are valid.</param>
		protected ASetupPayload(uint passcode, ushort vendorId, ushort productId, bool hasVendorAndProductId)
		{
			this.passcode = passcode;
			this.passcodeString = passcode.ToString("00000000");

			this.vendorId = vendorId;
			this.productId = productId;
			this.hasVendorAndProductId = hasVendorAndProductId;
		}

		/// <summary>
		/// Commissioning passcode.
		/// </summary>
		public uint Passcode => this.passcode;

		/// <summary>
		/// Commissioning passcode as string.
		/// </summary>
		public string PasscodeString => this.passcodeString;

		/// <summary>
		/// Vendor ID.
		/// </summary>
		public ushort VendorId => this.vendorId;

		/// <summary>
		/// Product ID.
		/// </summary>
		public ushort ProductId => this.productId;

		/// <summary>
		/// Specifies whether the vendor ID and product ID are valid.
		/// </summary>
		public bool HasVendorAndProductId => this.hasVendorAndProductId;

		/// <summary>
		/// Compare setup payload to discriminator.
		/// </summary>
		/// <param name="fullDiscriminator">12-bit discriminator.</param>
		/// <returns>True if payload matches given discriminator.</returns>
		public abstract bool MatchesDiscriminator(ushort fullDiscriminator);
	}
}
