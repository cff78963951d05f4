using Zenvatix.Matter.Core.Utilities.Onboarding;

namespace Midalio.Tests.Onboarding
{
    public class QrCodePayloadTests
    {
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
