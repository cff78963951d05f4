using System;

namespace Zenvatix.Matter.Core.Utilities.Onboarding
{
    /// <summary>
    /// On-boarding single payload per Matter Spec Section 5.1.4.1.
    /// QR code starts with "MT:".
    /// </summary>
    public class QrCodePayload : ASetupPayload
    {
        /// <summary>Onboarding QR code prefix.</summary>
        public const string PREFIX = "MT:";

        /// <summary>8-Bit Version field value.</summary>
        private readonly byte _version;
        /// <summary>Setup Flow field value.</summary>
        private readonly SetupFlow _flow;
        /// <summary>Discovery Capabilities field value.</summary>
        private readonly DiscoveryCapability _discoveryCapabilities;
        /// <summary>Full 12-Bit Discriminator field value.</summary>
        private readonly ushort _discriminator;

        /// <summary>
        /// Sets new instance properties.
        /// </summary>
        private QrCodePayload(uint passcode, ushort discriminator, ushort vendorId, ushort productId, byte version, SetupFlow flow,
            DiscoveryCapability discoveryCapabilities) : base(passcode, vendorId, productId, true)
        {
            _discriminator = discriminator;
            _version = version;
            _flow = flow;
            _discoveryCapabilities = discoveryCapabilities;
        }
        /// <summary>
        /// 3 bit unsigned version field of the payload.
        /// 1. Field width is 3 bits, and representation is unsigned, least significant bit first.
        /// 2. The payload version is stored in the least significant 3 bits of the Version field
        /// and is set to the value of 0 until another version is defined. 
        /// </summary>
        public byte Version => _version;
        /// <summary>
        /// Setup flow controls the nominal user flow for commissioning using standard UX/UI information
        /// on how the Matter device will be on-boarded. The pointer to the standard UX/UI information,
        /// and/or custom on-boarding UX/UI information (e.g. diagnostic information) in the data
        /// model is not included in the QR Code or NFC Tag as specified by the Section 5.1.4.2 because
        /// of size constraints on the QR Code and NFC Tag. Bit values assignment is 00..11
        /// Standard, User Intent, Custom, Reserved.
        /// </summary>
        public SetupFlow Flow => _flow;
        /// <summary>
        /// Discovery capabilities are a bitmask to provide additional radio technology discovery
        /// capabilities that the commissionee and commissioner can use to initiate the. If this
        /// field is 00000 (All bits 0) then the device is currently unexposed in the discovery
        /// spaces, and the DNS-SD Non-Operational Advertisement (for the device being in
        /// commissioning-mode) needs to be initiated at the same time this device is sharing its
        /// setup parameters data via the QR Code or NFC Tag as per Section 5.1.4.2.
        /// </summary>
        public DiscoveryCapability DiscoveryCapabilities => _discoveryCapabilities;
        /// <summary>
        /// 12-Bit full discriminator.
        /// </summary>
        public ushort Discriminator => _discriminator;

        /// <summary>
        /// Supports onboarding via BLE.
        /// </summary>
        public bool SupportsBle => (DiscoveryCapabilities & DiscoveryCapability.Ble) != 0;
        /// <summary>
        /// Supports onboarding via the IP network.
        /// </summary>
        public bool SupportsOnNetwork => (DiscoveryCapabilities & DiscoveryCapability.OnNetwork) != 0;
        /// <summary>
        /// Supports onboarding via a soft access point.
        /// </summary>
        public bool SupportsSoftAccessPoint => (DiscoveryCapabilities & DiscoveryCapability.SoftAccessPoint) != 0;

        /// <inheritdoc/>
        public override bool MatchesDiscriminator(ushort fullDiscriminator)
        {
            return fullDiscriminator == Discriminator;
        }

        public static QrCodePayload Parse(string qrCode)
        {
            if (qrCode == null) throw new ArgumentNullException(nameof(qrCode));
            var code = qrCode.Trim();
            if (!code.StartsWith(PREFIX, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Onboarding QR code must start with 'MT:'.", nameof(qrCode));

            var bytes = Base38.Decode(code.Substring(PREFIX.Length).ToUpperInvariant());
            if (bytes.Length < 11)
                throw new ArgumentException($"Onboarding payload requires at least 11 bytes, got {bytes.Length}.", nameof(qrCode));

            int position = 0;
            var version = (byte)ReadBits(bytes, ref position, 3);
            var vendorId = (ushort)ReadBits(bytes, ref position, 16);
            var productId = (ushort)ReadBits(bytes, ref position, 16);
            var flow = (byte)ReadBits(bytes, ref position, 2);
            var discovery = (byte)ReadBits(bytes, ref position, 8);
            var discriminator = (ushort)ReadBits(bytes, ref position, 12);
            var passcode = (uint)ReadBits(bytes, ref position, 27);
            if (ReadBits(bytes, ref position, 4) != 0)
                throw new ArgumentException("Payload padding (last 4 bits) must be zero.", nameof(qrCode));

            return new QrCodePayload(passcode, discriminator, vendorId, productId, version,
                (SetupFlow)flow, (DiscoveryCapability)discovery);
        }

        public static string Encode(ushort vendorId, ushort productId, SetupFlow flow,
            DiscoveryCapability discoveryCapabilities, ushort discriminator, uint passcode)
        {
            var bytes = new byte[11];
            int position = 0;
            WriteBits(bytes, ref position, 0, 3); // version
            WriteBits(bytes, ref position, vendorId, 16);
            WriteBits(bytes, ref position, productId, 16);
            WriteBits(bytes, ref position, (byte)flow, 2);
            WriteBits(bytes, ref position, (byte)discoveryCapabilities, 8);
            WriteBits(bytes, ref position, discriminator, 12);
            WriteBits(bytes, ref position, passcode, 27);
            WriteBits(bytes, ref position, 0, 4); // padding
            return PREFIX + Base38.Encode(bytes);
        }

        public static bool TryParse(string qrCode, out QrCodePayload payload)
        {
            try
            {
                payload = Parse(qrCode);
                return true;
            }
            catch (ArgumentException)
            {
                payload = null;
                return false;
            }
            catch (FormatException)
            {
                payload = null;
                return false;
            }
        }

        private static ulong ReadBits(byte[] data, ref int position, int width)
        {
            ulong value = 0;
            for (int bit = 0; bit < width; bit++)
            {
                int bitPosition = position + bit;
                if ((data[bitPosition / 8] & (1 << (bitPosition % 8))) != 0)
                    value |= (1UL << bit);
            }
            position += width;
            return value;
        }

        private static void WriteBits(byte[] data, ref int position, ulong value, int width)
        {
            for (int bit = 0; bit < width; bit++)
            {
                if (((value >> bit) & 1) != 0)
                {
                    int bitPosition = position + bit;
                    data[bitPosition / 8] |= (byte)(1 << (bitPosition % 8));
                }
            }
            position += width;
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            return $"Pincode={PasscodeString} ({Discriminator}) Vendor/Product={VendorId}/{ProductId} Version/Flow Type/Methods={Version}/{Flow}/{DiscoveryCapabilities}";
        }
    }
}
