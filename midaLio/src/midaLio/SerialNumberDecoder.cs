/*
 * Turns identifiers into compact codes. NormalizeMacAddress strips three separator strings,
 * lower-cases the text and keeps only 12-character results. DecodeSerialNumber tries three serial
 * formats in turn, numeric, legacy type-code and letter-prefixed, and returns the first non-null
 * code or an empty string. The numeric and legacy paths pack into one 32-bit value with bit 31
 * set: the weeks since the 2016 week-0 start, computed with GetWeekStart, a type number and a
 * sequence number.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using midaLio;

namespace midaLio
{
    public static class SerialNumberDecoder
    {
        static readonly ILogger logger = Log.ForContext(StringCipher.Decode("IjpiFyjR4w=="), StringCipher.Decode("MC9xDyTq2w=="), false);
        public static string NormalizeMacAddress(string address)
        {
            // This routine effectively re-writes the bytewise representation of the BLE 
            // device to a CHIP readable format so we don't need another lookup table 
            // for each processed device. 
            if (!string.IsNullOrEmpty(address))
            {
                string normalized = address.Replace(StringCipher.Decode("Xw=="), string.Empty);
                normalized = normalized.Replace(StringCipher.Decode("XA=="), string.Empty);
                normalized = normalized.Replace(StringCipher.Decode("Sw=="), string.Empty);
                normalized = normalized.ToLower();
                // For example, an address with a character missing ends up 11 characters long and
                // returns an empty string, the same result as null or empty input.
                if (normalized.Length == 12)
                {
                    return normalized;
                }
            }
            return string.Empty;
        }

        public static string DecodeSerialNumber(string serial)
        {
            if (string.IsNullOrEmpty(serial))
            {
                return "";
            }
            // Every decoder works on this upper-cased copy.
            string upper = serial.ToUpper();
            Regex numericPattern = new Regex(StringCipher.Decode("LygbGRrgTecbfg=="));
            string result;
            if (numericPattern.Match(upper).Success)
            {
                result = DecodeNumericSerial(upper);
                if (result != null)
                {
                    return result;
                }
            }
            result = DecodeLegacySerial(upper);
            if (result != null)
            {
                return result;
            }
            result = DecodeAlphaSerial(upper);
            if (result != null)
            {
                return result;
            }
            return "";
        }
        /// <summary>
        /// Steps from January 1 to the Thursday of its Sunday-based week (the offset is negative
        /// when January 1 is a Friday or Saturday), adds whole weeks, then backs up three days to
        /// that week's Monday.
        /// </summary>
        private static DateTime GetWeekStart(int year, int week)
        {
            DateTime firstDay = new DateTime(year, 1, 1);
            int offset = 4 - (int)firstDay.DayOfWeek;
            DateTime firstThursday = firstDay.AddDays(offset);
            // Week 1 by definition must contain at least four days. Thus, if the first of the year falls on a Thursday, then week 1 starts on the previous Monday. 
            // If, however, the first of the year falls on a Friday, then the beginning of week 1 is the following Monday. 
            int firstWeek = CultureInfo.CurrentCulture.Calendar.GetWeekOfYear(firstThursday, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
            int weekNumber = week;
            // When that Thursday already falls in week 1, week is reduced by one. For 2020,
            // January 1 is a Wednesday, so the Thursday is January 2 and week 1 maps to Monday
            // December 30, 2019. For 2016 it is Thursday December 31, 2015, so week 0 gives Monday
            // December 28 and week 1 gives Monday January 4.
            if (firstWeek <= 1)
            {
                weekNumber--;
            }
            DateTime thursday = firstThursday.AddDays(weekNumber * 7);
            return thursday.AddDays(-3d);
        }

        /// <summary>
        /// Applies only when the serial contains one of twelve decoded type codes. The serial is
        /// zero-padded to 12 characters and read as year (2), week (2), type (3) and sequence (5);
        /// a non-digit in a numeric field makes Convert throw FormatException.
        /// </summary>
        private static string DecodeLegacySerial(string serial)
        {
            List<string> codes = [StringCipher.Decode("Mg1T"), StringCipher.Decode("Mg1C"), StringCipher.Decode("Mg1O"), StringCipher.Decode("Ox1G"), StringCipher.Decode("Ox1J"), StringCipher.Decode("PxpL"), StringCipher.Decode("PxpK"), StringCipher.Decode("MxpG"), StringCipher.Decode("PBxD"), StringCipher.Decode("PBxM"), StringCipher.Decode("Pw9M"), StringCipher.Decode("PhJA")];
            uint code;
            string yearPart, weekPart, typePart;
            DateTime baseDate;
            int weeks;
            uint sequence;

            foreach (string candidate in codes)
            {
                if (serial.Contains(candidate))
                {
                    serial = serial.PadLeft(12, '0');
                    yearPart = serial.Substring(0, 2);
                    weekPart = serial.Substring(2, 2);
                    typePart = serial.Substring(4, 3);
                    string sequencePart = serial.Substring(7, 5);
                    baseDate = SerialNumberDecoder.GetWeekStart(2016, 0);
                    // Whole weeks from the 2016 week-0 Monday: year 16 and week 01 give January 4,
                    // 2016, which is 7 days later, so weeks is 1.
                    weeks = (SerialNumberDecoder.GetWeekStart(2000 + System.Convert.ToInt32(yearPart), System.Convert.ToInt32(weekPart)) - baseDate).Days / 7;
                    sequence = System.Convert.ToUInt32(sequencePart);
                    code = (uint)(0x80000000 | ((uint)(weeks << 20))); 
                    code = code | (uint)(codes.IndexOf(typePart) << 15) | sequence;
                    return code.ToString(StringCipher.Decode("KWc="));
                }
            }

            return null;
        }
        /// <summary>
        /// Takes the leading characters that belong to a decoded allowed set as the prefix and
        /// everything from the first digit onward as the number. If every character is in the
        /// allowed set, digits stays null and the method returns null.
        /// </summary>
        private static string DecodeAlphaSerial(string serial)
        {
            int index;
            string prefix;
            uint code;
            string digits;
            uint number;
            string allowed = StringCipher.Decode("UR5DIAX7y+w5FksoDfPD5CEOUzAV69v6KQZbSX6fqQ==");
            string prefixLetters = StringCipher.Decode("MSFHDhT5+9o="); 
            prefix = string.Empty;
            digits = null;
            code = 0;
            for (index = 0; index < serial.Length && allowed.IndexOf(serial[index]) >= 0; ++index) { }
            if (index < serial.Length)
            {
                prefix = serial.Substring(0, index).Trim(' ');
                for (index = 0; index < serial.Length && (serial[index] < '0' || serial[index] > '9'); ++index) { }
                if (index < serial.Length)
                {
                    digits = serial.Substring(index);
                }
            }
            // Letters after the digits, or more than fits 32 bits: no code
            if (digits != null && uint.TryParse(digits, out number))
            {
                // A prefix longer than one character is accepted only for numbers above 9999999.
                // The number keeps its low 27 bits and moves bit 27 to bit 31. A one-character
                // prefix adds its index in a decoded letter list at bit 27, so number 5 with a
                // prefix at index 2 gives 0x10000005.
                if (prefix.Length <= 1 || number > 9999999)
                {
                    code = (number & 134217727) | ((number & 134217728) << 4);
                    if (prefix.Length == 1)
                    {
                        code = code | (uint)(prefixLetters.IndexOf(prefix[0]) << 27);
                    }
                }
            }
            // A code of 0 counts as no match, so number 0 with no prefix returns null.
            if (code != 0)
            {
                return code.ToString(StringCipher.Decode("KWc="));
            }
            return null;
        }
        /// <summary>
        /// Uses the same layout as the legacy path, but the type is the two digits at positions 5
        /// and 6 and position 4 is ignored. For example, 160112300042 gives weeks 1, type 23 and
        /// sequence 42, which combine to 0x801B802A before formatting.
        /// </summary>
        private static string DecodeNumericSerial(string serial)
        {
            // Stick it last 8 bytes into a uint32
            serial = serial.PadLeft(12, '0');
            uint code;
            DateTime baseDate, weekDate;
            string yearPart = serial.Substring(0, 2);
            string weekPart = serial.Substring(2, 2);
            string typePart = serial.Substring(5, 2);
            string sequencePart = serial.Substring(7, 5);
            baseDate = SerialNumberDecoder.GetWeekStart(2016, 0);
            logger.Debug(StringCipher.Decode("LzhxCTiz7uQeOX8OPPfrwHIMZQYk4d/KDQ94FnaExeEO"), baseDate);
            weekDate = SerialNumberDecoder.GetWeekStart(2000 + Convert.ToInt32(yearPart), Convert.ToInt32(weekPart));
            logger.Debug(StringCipher.Decode("IjpzCiDSrcgeMXcGM83kxB9/YxYo0umLFT51Bnue9psM"), weekDate);
            int weeks = (weekDate - baseDate).Days / 7;
            code = (uint)(0x80000000 | ((uint)(weeks << 20)));
            uint type = Convert.ToUInt32(typePart);
            uint sequence = Convert.ToUInt32(sequencePart);
            code = (code | (type << 15)) | sequence;
            return code.ToString(StringCipher.Decode("KWc="));
        }
    }
}
