using Zenvatix.Matter.Core.Utilities.Onboarding;

namespace Midalio.Tests.Onboarding
{
    public class SetupCodeTests
    {
        [Fact]
        public void CreatedSetupCodeHoldsAValidPasscodeAndA12BitDiscriminator()
        {
            var code = SetupCodeGenerator.Create();

            Assert.True(SetupCodeGenerator.IsValidPasscode(code.Passcode));
            Assert.InRange(code.Discriminator, 0, 4095);
            Assert.False(SetupCodeGenerator.IsValidPasscode(12345678));
        }
    }
}
