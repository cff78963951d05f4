/*
 * Manual pairing code form of a setup payload. It adds a short discriminator and uses it to match
 * full discriminators. ToString gives one of two decoded formats, depending on whether the vendor
 * and product ids are included.
 */
using midaLio;

namespace Zenvatix.Matter.Core.Utilities.Onboarding
{
    public class ManualPairingCode : ASetupPayload
    {
        private readonly byte shortDiscriminator;

        internal ManualPairingCode(uint passcode, byte shortDiscriminator, ushort vendorId, ushort productId, bool hasVendorAndProductId) : base(passcode, vendorId, productId, hasVendorAndProductId)
        {
            this.shortDiscriminator = shortDiscriminator;
        }

        public byte ShortDiscriminator
        {
            get
            {
                return this.shortDiscriminator;
            }
        }

        public override bool MatchesDiscriminator(ushort fullDiscriminator)
        {
            // Compares bits 8 to 11 of the full discriminator with the short one. For example,
            // 0xF00 gives 15.
            return (fullDiscriminator >> 8 & 15) == this.ShortDiscriminator;
        }

        public override string ToString()
        {
            // Without vendor and product ids, only the passcode string and the short discriminator
            // are formatted.
            if (!this.HasVendorAndProductId)
            {
                return string.Format(StringDecoder.Decode("1WG396XfZJ1rvuAOePdhMLy+IoQqAo2Qh6RVaSkAdusdG+ezta/RoA=="), this.PasscodeString, this.ShortDiscriminator);
            }
            // The longer format also takes the vendor id and the product id, in that order after
            // the discriminator.
            return string.Format(StringDecoder.Decode("lKjBmzDvfR8p0apJ+XSCVHoqX54fNQtKvZZ3KIs5aVFLZSZVOp8q38Czj/21c30ye6CpWLzJPmMS46fZe7U13ZnQgJtc1kV+G4lm+FtQwYYbtnPrsw=="), new object[]
            {
                this.PasscodeString,
                this.ShortDiscriminator,
                this.VendorId,
                this.ProductId
            });
        }
    }
}
