/*
 * Builds random onboarding setup codes from one cryptographic generator, which supplies the
 * passcode, then a 32-byte salt, then the discriminator, and is disposed when Create returns.
 */
using System;
using System.Linq;
using System.Security.Cryptography;

namespace Zenvatix.Matter.Core.Utilities.Onboarding
{
    public static class SetupCodeGenerator
    {
        private static readonly uint[] InvalidPasscodes =
        {
            11111111, 22222222, 33333333, 44444444, 55555555,
            66666666, 77777777, 88888888, 12345678, 87654321
        };

        public static SetupCode Create()
        {
            using (var rng = RandomNumberGenerator.Create())
            {
                uint passcode;
                do
                {
                    // RandomRange yields 0..99999997, so adding 1 gives 1..99999998, and any draw
                    // on the excluded list is redrawn.
                    passcode = RandomRange(rng, 99999998) + 1;
                } while (!IsValidPasscode(passcode));

                var salt = new byte[32];
                rng.GetBytes(salt);

                // The discriminator is drawn from 0..4095, the 12-bit range, and Iterations is
                // always 1000.
                return new SetupCode
                {
                    Passcode = passcode,
                    Discriminator = (ushort)RandomRange(rng, 4096),
                    Salt = salt,
                    Iterations = 1000
                };
            }
        }

        public static bool IsValidPasscode(uint passcode)
        {
            return passcode >= 1 && passcode <= 99999998 && !InvalidPasscodes.Contains(passcode);
        }

        private static uint RandomRange(RandomNumberGenerator rng, uint exclusiveMax)
        {
            // Limit is the largest multiple of exclusiveMax not above uint.MaxValue, so rejecting
            // values at or above it leaves each remainder equally likely; for 4096 it is
            // 4294963200.
            uint limit = uint.MaxValue - (uint.MaxValue % exclusiveMax);
            var bytes = new byte[4];
            uint value;
            do
            {
                rng.GetBytes(bytes);
                value = BitConverter.ToUInt32(bytes, 0);
            } while (value >= limit);
            return value % exclusiveMax;
        }
    }
}
