using midaLio;

namespace Midalio.Tests.SerialNumbers
{
    public class SerialNumberTests
    {
        [Fact]
        public void SerialWithLettersAfterItsDigitsGivesTheEmptyFallback()
        {
            Assert.Equal("", SerialNumberEncoder.EncodeSerialNumber("A1B"));
        }
    }
}
