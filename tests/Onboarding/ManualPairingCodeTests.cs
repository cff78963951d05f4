using Zenvatix.Matter.Core.Utilities;

namespace Midalio.Tests.Onboarding
{
    public class ManualPairingCodeTests
    {
        [Fact]
        public void ElevenDigitCodeGivesItsPasscodeAndShortDiscriminator()
        {
            var code = ManualPasscodeCalculator.Parse("34970112332");

            Assert.Equal("20202021", ManualPasscodeCalculator.Decode("34970112332"));
            Assert.Equal(15, code.ShortDiscriminator);
            Assert.True(code.MatchesDiscriminator(3840));
            Assert.False(code.HasVendorAndProductId);
        }

        [Fact]
        public void CodeWithAWrongCheckDigitIsRefused()
        {
            Assert.False(ManualPasscodeCalculator.TryParse("34970112331", out _));
            Assert.Throws<ArgumentException>(() => ManualPasscodeCalculator.Parse("34970112331"));
        }

        [Fact]
        public void TwentyOneDigitCodeCarriesVendorAndProduct()
        {
            var code = ManualPasscodeCalculator.Parse("749701123365521327694");

            Assert.Equal(20202021u, code.Passcode);
            Assert.Equal((65521, 32769), ((int)code.VendorId, (int)code.ProductId));
            Assert.False(ManualPasscodeCalculator.TryParse("349701123365521327696", out _)); // valid check digit, but the standard-flow flag on a long code
        }
    }
}
