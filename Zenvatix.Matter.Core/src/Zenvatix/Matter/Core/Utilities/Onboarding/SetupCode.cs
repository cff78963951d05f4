/*
 * Plain holder for one onboarding passcode, discriminator, salt and iteration count.
 */
namespace Zenvatix.Matter.Core.Utilities.Onboarding
{
    public class SetupCode
    {
        public uint Passcode { get; set; }
        public ushort Discriminator { get; set; }
        public byte[] Salt { get; set; }
        public uint Iterations { get; set; }
    }
}
