using Zenvatix.Matter.Core.Utilities.Onboarding;

namespace Midalio.Tests.Onboarding
{
    public class QrCodePayloadTests
    {
        [Fact]
        public void QrStringBuiltFromKnownFieldsParsesBackToThem()
        {
            string qr = QrCodePayload.Encode(0x1234, 0x5678, SetupFlow.UserActionRequired, DiscoveryCapability.Ble | DiscoveryCapability.OnNetwork, 0xABC, 87654321);

            var payload = QrCodePayload.Parse(qr);

            Assert.StartsWith("MT:", qr);
            Assert.Equal((0x1234, 0x5678), ((int)payload.VendorId, (int)payload.ProductId));
            Assert.Equal(SetupFlow.UserActionRequired, payload.Flow);
            Assert.True(payload.SupportsBle && payload.SupportsOnNetwork && !payload.SupportsSoftAccessPoint);
            Assert.Equal(0xABC, payload.Discriminator);
            Assert.Equal("87654321", payload.PasscodeString);
        }

        [Fact]
        public void MatterSpecificationExampleParsesToItsPasscodeAndDiscriminator()
        {
            // The specification's example payload: VID 0xFFF1, PID 0x8000, BLE, discriminator 3840, passcode 20202021.
            var payload = QrCodePayload.Parse("MT:Y.K9042C00KA0648G00");

            Assert.Equal(20202021u, payload.Passcode);
            Assert.Equal(3840, payload.Discriminator);
            Assert.Equal((0xFFF1, 0x8000), ((int)payload.VendorId, (int)payload.ProductId));
            Assert.True(payload.SupportsBle);
        }

        [Theory]
        [InlineData("XX:Y.K9042C00KA0648G00")]
        [InlineData("MT:Y.K9042C00KA0648G0!")]
        [InlineData("MT:Y.K9042C")]
        public void MalformedQrStringsAreRefused(string qr)
        {
            Assert.False(QrCodePayload.TryParse(qr, out var payload));
            Assert.Null(payload);
        }
    }
}
