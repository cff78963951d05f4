namespace Zenvatix.Matter.Core.Utilities.Onboarding
{
	/// <summary>
	/// Manual pairing code.
	/// </summary>
	public class ManualPairingCode : ASetupPayload
	{
		/// <summary>
		/// Short discriminator.
		/// </summary>
		private readonly byte discriminator;

		/// <summary>
		/// Creates a new manual pairing code object.
		/// </summary>
		/// <param name="passcode">Commissioning passcode.</param>
		/// <param name="discriminator">Short discriminator.</param>
		/// <param name="vendorId">Vendor ID.</param>
		/// <param name="productId">Product ID.</param>
		/// <param name="hasVendorAndProductId">Specifies whether the vendor ID and product ID are valid.</param>
		internal ManualPairingCode(uint passcode, byte discriminator, ushort vendorId, ushort productId, bool hasVendorAndProductId) : base(passcode, vendorId, productId, hasVendorAndProductId)
		{
			this.discriminator = discriminator;
		}

		/// <summary>
		/// Short discriminator.
		/// </summary>
		public byte ShortDiscriminator => this.discriminator;

		/// <summary>
		/// Compare setup payload to discriminator.
		/// </summary>
		/// <param name="fullDiscriminator">12-bit discriminator.</param>
		/// <returns>True if payload matches given discriminator.</returns>
		public override bool MatchesDiscriminator(ushort fullDiscriminator) => ((fullDiscriminator >> 8) & 0x0F) == this.ShortDiscriminator;

		/// <summary>
		/// Show string representation.
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			if (this.HasVendorAndProductId == false) return $"PasscodeString = '{this.PasscodeString}', Discriminator = {this.ShortDiscriminator}";
			return $"PasscodeString = '{this.PasscodeString}', Discriminator = {this.ShortDiscriminator}, VendorId = {this.VendorId}, ProductId = {this.ProductId}";
		}
	}
}
