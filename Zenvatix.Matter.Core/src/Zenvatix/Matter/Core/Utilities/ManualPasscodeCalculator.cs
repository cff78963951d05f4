/*
 * Converts between a decimal manual pairing code and the passcode and discriminator bits packed
 * inside it. Parse and TryParse accept an 11-digit standard code or a 21-digit custom-flow code.
 * Decode accepts only 11 digits and returns just the passcode string. Encode packs a passcode and
 * discriminator into decimal chunks and appends the value from CheckDigits.Generate. Input passes
 * through Normalise first, and the private Parse overloads then cut the digits into fixed-width
 * chunks and unpack the bit fields that Encode packs.
 */
using System;
using System.Globalization;
using Zenvatix.Matter.Core.Utilities.Onboarding;

namespace Zenvatix.Matter.Core.Utilities;
using StringDecoder = midaLio.StringDecoder;

public class ManualPasscodeCalculator
{
    public static ManualPairingCode Parse(string manualSetupCode)
    {
        string text = Normalise(manualSetupCode);
        // Eleven digits form a standard code and twenty-one a custom-flow code carrying vendor and
        // product ids; any other count is rejected, including an input that is empty after
        // stripping.
        if (text.Length != 11 && text.Length != 21)
        {
            throw new ArgumentException($"Manual pairing code must contain {11} or {21} decimal digits after normalisation; found {text.Length}.", "manualSetupCode");
        }

        if (!CheckDigits.ValidateDigits(text))
        {
            throw new ArgumentException("Manual pairing code check digit does not match.", "manualSetupCode");
        }

        bool isLongCode = text.Length == 21;
        // Bit 2 of the first digit is the custom-flow flag, so a first digit of 4 to 7 requires
        // the long form, while 0 to 3, 8 and 9 require the short form.
        bool hasCustomFlowFlag = ((Parse(text, 0, 1) >> 2) & 1) == 1;
        if (hasCustomFlowFlag != isLongCode)
        {
            throw new ArgumentException(hasCustomFlowFlag ? "Manual pairing code has custom-flow flag but short length." : "Manual pairing code has standard-flow flag but long length.", "manualSetupCode");
        }

        return Parse(text, isLongCode, includeVendor: true);
    }

    /// <summary>
    /// ArgumentNullException for a null input derives from ArgumentException, so a null code also
    /// returns false; pairingCode is null whenever false is returned.
    /// </summary>
    public static bool TryParse(string manualSetupCode, out ManualPairingCode pairingCode)
    {
        try
        {
            pairingCode = Parse(manualSetupCode);
            return true;
        }
        catch (ArgumentException)
        {
            pairingCode = null;
            return false;
        }
        catch (FormatException)
        {
            pairingCode = null;
            return false;
        }
    }

    public static string Encode(uint passcode, ushort discriminator)
    {
        // Keeps bits 8 to 11 of the discriminator. Example: passcode 20202021 and discriminator
        // 3840 give shortDiscriminator 15, chunk1 3, chunk2 49152 | 549 = 49701 and chunk3 1233.
        int shortDiscriminator = (discriminator >> 8) & 0xF;
        uint chunk1 = (uint)(shortDiscriminator >>> 2);
        uint chunk2 = (uint)((shortDiscriminator & 3) << 14) | (passcode & 0x3FFF);
        uint chunk3 = passcode >> 14;
        // Each chunk is formatted with a decoded prefix plus the width 1, 5 or 4, the same widths
        // the private Parse reads at offsets 0, 1 and 6.
        string text = chunk1.ToString(StringDecoder.Decode("pQ==") + 1.ToString(), CultureInfo.InvariantCulture) + chunk2.ToString(StringDecoder.Decode("pQ==") + 5.ToString(), CultureInfo.InvariantCulture) + chunk3.ToString(StringDecoder.Decode("pQ==") + 4.ToString(), CultureInfo.InvariantCulture);
        return text + CheckDigits.Generate(text).ToString(CultureInfo.InvariantCulture);
    }

    public static string Decode(string manualSetupCode)
    {
        string text = Normalise(manualSetupCode);
        // Only the short form is accepted here; the check digit and the custom-flow flag are not
        // examined, and the chunk range check is skipped.
        if (text.Length != 11)
        {
            throw new ArgumentException(string.Format(StringDecoder.Decode("rPNgekM1zAuE5nt/AjqDHISyY3pRLcwahLJ1P195iBGG+3p8AjWDFoa8"), 11));
        }

        return Parse(text, custom: false, includeVendor: false).PasscodeString;
    }

    private static ManualPairingCode Parse(string digits, bool custom, bool includeVendor)
    {
        // Digit 0, digits 1 to 5 and digits 6 to 9 are the three chunks; the long form adds vendor
        // digits 10 to 14 and product digits 15 to 19.
        uint chunk1 = Parse(digits, 0, 1);
        uint chunk2 = Parse(digits, 1, 5);
        uint chunk3 = Parse(digits, 6, 4);
        // chunk2 must fit in 16 bits and chunk3 in 13 bits; Decode passes includeVendor false and
        // bypasses this limit.
        if (includeVendor && (chunk2 > 65535 || chunk3 > 8191))
        {
            throw new ArgumentException(StringDecoder.Decode("rPNgekM1zAuE5nt/AjqDHISyamZFMJhYhuBhelIqzBmT9y5gVy3MF4eyfG5MPolYh/18L0N5mhmN+2ovUjifC4L9amoCOIIcwfZnfEErhRWI/G97TSvC"));
        }

        // Inverts Encode. The passcode is the low 14 bits of chunk2 plus chunk3 shifted up by 14.
        // The 4-bit discriminator value puts chunk1's low two bits above bits 14 and 15 of chunk2.
        // Example: 3, 49701 and 1233 give passcode 20202021 and discriminatorHigh 15.
        uint passcode = (chunk2 & 0x3FFFu) | (chunk3 << 14);
        byte discriminatorHigh = (byte)(((chunk1 & 3) << 2) | ((chunk2 >> 14) & 3));
        ushort vendorId = 0;
        ushort productId = 0;
        if (custom)
        {
            int vendorStart = 10;
            uint vendor = Parse(digits, vendorStart, 5);
            uint product = Parse(digits, vendorStart + 5, 5);
            // Five digits can reach 99999, so values above the 16-bit limit are refused before the
            // ushort narrowing.
            if (vendor > 65535 || product > 65535)
            {
                throw new ArgumentException("Manual pairing code vendor or product overflow after normalisation.");
            }

            vendorId = (ushort)vendor;
            productId = (ushort)product;
        }

        return new ManualPairingCode(passcode, discriminatorHigh, vendorId, productId, custom);
    }

    private static string Normalise(string manualSetupCode)
    {
        if (manualSetupCode == null)
        {
            throw new ArgumentNullException("manualSetupCode");
        }

        // Every occurrence of both decoded substrings is removed before the digit check, so they
        // may appear anywhere in the input.
        string text = manualSetupCode.Replace(StringDecoder.Decode("zA=="), string.Empty).Replace(StringDecoder.Decode("wQ=="), string.Empty);
        // IsDigit accepts only ASCII 0 to 9, so any other character, including non-ASCII decimal
        // digits, raises FormatException.
        for (int i = 0; i < text.Length; i++)
        {
            if (!IsDigit(text[i]))
            {
                throw new FormatException($"Manual pairing code contains non-decimal character '{text[i]}'.");
            }
        }

        return text;
    }

    private static bool IsDigit(char value)
    {
        return value >= '0' && value <= '9';
    }

    /// <summary>
    /// Reads length decimal digits starting at offset and relies on Normalise having left only
    /// ASCII digits. Callers read at most five digits, so the largest result is 99999 and uint
    /// never overflows.
    /// </summary>
    private static uint Parse(string digits, int offset, int length)
    {
        uint value = 0u;
        for (int i = 0; i < length; i++)
        {
            value = value * 10 + (uint)(digits[offset + i] - 48);
        }

        return value;
    }
}
