namespace Zenvatix.Matter.Core.Utilities.Onboarding
{
    /// <summary>
    /// The Verhoeff check digit of a manual pairing code: it catches every single-digit error and every
    /// swap of adjacent digits.
    /// </summary>
    public static class CheckDigits
    {
        private static readonly byte[,] Multiplication =
        {
            { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 },
            { 1, 2, 3, 4, 0, 6, 7, 8, 9, 5 },
            { 2, 3, 4, 0, 1, 7, 8, 9, 5, 6 },
            { 3, 4, 0, 1, 2, 8, 9, 5, 6, 7 },
            { 4, 0, 1, 2, 3, 9, 5, 6, 7, 8 },
            { 5, 9, 8, 7, 6, 0, 4, 3, 2, 1 },
            { 6, 5, 9, 8, 7, 1, 0, 4, 3, 2 },
            { 7, 6, 5, 9, 8, 2, 1, 0, 4, 3 },
            { 8, 7, 6, 5, 9, 3, 2, 1, 0, 4 },
            { 9, 8, 7, 6, 5, 4, 3, 2, 1, 0 }
        };

        private static readonly byte[,] Permutation =
        {
            { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 },
            { 1, 5, 7, 6, 2, 8, 3, 0, 9, 4 },
            { 5, 8, 0, 3, 7, 9, 6, 1, 4, 2 },
            { 8, 9, 1, 6, 0, 4, 3, 5, 2, 7 },
            { 9, 4, 5, 3, 1, 2, 6, 8, 7, 0 },
            { 4, 2, 8, 6, 5, 7, 3, 9, 0, 1 },
            { 2, 7, 9, 3, 8, 0, 6, 4, 1, 5 },
            { 7, 0, 4, 6, 9, 1, 3, 2, 5, 8 }
        };

        private static readonly byte[] Inverse = { 0, 4, 3, 2, 1, 5, 6, 7, 8, 9 };

        /// <summary>
        /// The check digit to append to the given decimal digits.
        /// </summary>
        public static int Generate(string digits)
        {
            return Inverse[Checksum(digits, 1)];
        }

        /// <summary>
        /// True when the last of the given decimal digits is the check digit of the others.
        /// </summary>
        public static bool ValidateDigits(string allDigitsIncludingCheck)
        {
            return Checksum(allDigitsIncludingCheck, 0) == 0;
        }

        private static int Checksum(string digits, int offset)
        {
            int check = 0;
            for (int i = 0; i < digits.Length; i++)
            {
                int digit = digits[digits.Length - 1 - i] - '0';
                check = Multiplication[check, Permutation[(i + offset) % 8, digit]];
            }
            return check;
        }
    }
}
