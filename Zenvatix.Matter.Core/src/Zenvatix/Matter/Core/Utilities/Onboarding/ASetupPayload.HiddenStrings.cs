/*
 * Abstract base for onboarding setup payloads. It holds the passcode, vendor id, product id and a
 * flag saying whether the vendor and product ids are present. The constructor formats the passcode
 * string once, so PasscodeString stays consistent with Passcode. Subclasses decide how a full
 * discriminator is matched against the discriminator they carry.
 */
using midaLio;

namespace Zenvatix.Matter.Core.Utilities.Onboarding
{
    public abstract class ASetupPayload
    {
        private readonly uint passcode;
        private readonly string passcodeString;
        private readonly ushort vendorId;
        private readonly ushort productId;
        /// <summary>
        /// When false, the vendor and product ids are still stored, and subclasses such as
        /// ManualPairingCode use this flag to leave them out of their text form.
        /// </summary>
        private readonly bool hasVendorAndProductId;

        public abstract bool MatchesDiscriminator(ushort fullDiscriminator);

        protected ASetupPayload(uint passcode, ushort vendorId, ushort productId, bool hasVendorAndProductId)
        {
            this.passcode = passcode;
            // Formatted with a decoded format string, and cached for the object's lifetime.
            this.passcodeString = passcode.ToString(StringDecoder.Decode("pao="));
            this.vendorId = vendorId;
            this.productId = productId;
            this.hasVendorAndProductId = hasVendorAndProductId;
        }

        public uint Passcode
        {
            get
            {
                return this.passcode;
            }
        }

        public string PasscodeString
        {
            get
            {
                return this.passcodeString;
            }
        }

        public ushort VendorId
        {
            get
            {
                return this.vendorId;
            }
        }

        public ushort ProductId
        {
            get
            {
                return this.productId;
            }
        }

        public bool HasVendorAndProductId
        {
            get
            {
                return this.hasVendorAndProductId;
            }
        }
    }
}
