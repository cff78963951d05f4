/*
 * Turns device identifiers into numeric codes formatted as strings. NormalizeMacAddress strips
 * three separator characters, lower-cases the rest and keeps the result only when 12 characters
 * remain. EncodeSerialNumber upper-cases its input and tries, in order, the dated encoding when a
 * fixed pattern matches, then the type-code encoding, then the prefix encoding. It returns the
 * first result or an empty string. The first two encodings pack bit 31, a count of weeks since a
 * fixed week, a type number and a sequence into one 32-bit value.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace midaLio
{
    public static class SerialNumberEncoder
    {
        private static readonly ILogger _logger = Log.ForContext(StringDecoder.Decode("+YZ3LhOmrg=="), StringDecoder.Decode("_z\u001f*vy\r;|{\u000bvYD\u0016}y\u0011`{y"));

        /// <summary>mac address</summary>
        public static string NormalizeMacAddress(string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                string text = value.Replace(StringDecoder.Decode("hA=="), string.Empty);
                text = text.Replace(StringDecoder.Decode("hw=="), string.Empty);
                text = text.Replace(StringDecoder.Decode("kA=="), string.Empty);
                // ToLower uses the current culture. Any other length, such as a value with extra
                // characters, returns an empty string rather than a partial address.
                text = text.ToLower();

                if (text.Length == 12)
                {
                    return text;
                }
            }

            return string.Empty;
        }

        /// <summary>WINCs,MN-IDs</summary>
        public static string EncodeSerialNumber(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "";
            }
            string upper = value.ToUpper();

            Regex re = new Regex(StringDecoder.Decode("9odvbgecnOTR1Gk="));
            if (re.Match(upper).Success)
            {
                // When the pattern matches, EncodeDatedSerial either returns a code or throws, so
                // this path returns before the other encodings are tried.
                string datedCode = EncodeDatedSerial(upper);
                if (datedCode != null)
                {
                    return datedCode;
                }
            }
            string mnIdCode = EncodeMnId(upper);
            if (mnIdCode != null)
            {
                return mnIdCode;
            }
            string prefixedCode = EncodePrefixedSerial(upper);
            if (prefixedCode != null)
            {
                return prefixedCode;
            }
            return "";
        }

        /// <summary>
        /// Converts a year and a week number in the year to a date  
        /// </summary>
        /// <param name="year">The year</param>
        /// <param name="week">The week number</param>
        private static DateTime FirstDateOfWeek(int year, int week)
        {
            DateTime firstDay = new DateTime(year, 1, 1);
            // DayOfWeek counts from Sunday as 0, so this moves to the Thursday of the week
            // containing the first day of the year. For a Tuesday it moves forward two days. For a
            // Friday it moves back one day, into the previous year.
            int offset = 4 - (int)firstDay.DayOfWeek;
            DateTime firstThursday = firstDay.AddDays(offset);
            int weekOfYear = System.Globalization.CultureInfo.CurrentCulture.Calendar.GetWeekOfYear(firstThursday, System.Globalization.CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
            int weekNumber = week;
            // When that Thursday falls in week 1, week N lies N minus 1 weeks later. When it falls
            // in the previous year's last week, week N lies N weeks later. Subtracting three days
            // from that Thursday then gives the Monday of week N, and week 0 gives the Monday
            // before week 1.
            if (weekOfYear <= 1)
            {
                weekNumber--;
            }

            DateTime thursday = firstThursday.AddDays(weekNumber * 7);
            return thursday.AddDays(-3.0);
        }

        /// <summary>
        /// MN-IDs
        /// </summary>
        private static string EncodeMnId(string serial)
        {
            List<string> typeCodes = new List<string>{
                StringDecoder.Decode("6bFG"),
                StringDecoder.Decode("6bFX"),
                StringDecoder.Decode("6bFb"),
                StringDecoder.Decode("4KFT"),
                StringDecoder.Decode("4KFc"),
                StringDecoder.Decode("5KZe"),
                StringDecoder.Decode("5KZf"),
                StringDecoder.Decode("6KZT"),
                StringDecoder.Decode("56BW"),
                StringDecoder.Decode("56BZ"),
                StringDecoder.Decode("5LNZ"),
                StringDecoder.Decode("5a5V"),
            };

            foreach (string candidate in typeCodes)
            {
                // The first type code found anywhere in the serial decides the encoding, and the
                // loop returns at once. A serial containing none of the codes gives null.
                if (!serial.Contains(candidate))
                {
                    continue;
                }

                // Padding to 12 characters puts short serials in the expected positions. Longer
                // serials are not cut, so only their first 12 characters are used.
                serial = serial.PadLeft(12, '0');

                string year, week;
                string typePart;
                string sequencePart;
                year = serial.Substring(0, 2);
                week = serial.Substring(2, 2);
                typePart = serial.Substring(4, 3);
                sequencePart = serial.Substring(7, 5);

                DateTime baseDate = SerialNumberEncoder.FirstDateOfWeek(2016, 0);
                // Both dates are Mondays, so the difference is a whole number of weeks from week 0
                // of the base year. Convert.ToInt32 throws if the year or week characters are not
                // digits.
                int weeks = (SerialNumberEncoder.FirstDateOfWeek(2000 + Convert.ToInt32(year), Convert.ToInt32(week)) - baseDate).Days / 7;
                uint sequence = Convert.ToUInt32(sequencePart);
                // Bit 31 is set, the week count starts at bit 20, the type code's index starts at
                // bit 15, and the sequence is ORed into the low bits. For example, 10 weeks, index
                // 2 and sequence 123 give 0x80A1007B.
                uint code = (uint)(2147483648L | weeks << 20);
                code |= (uint)(typeCodes.IndexOf(typePart) << 15) | sequence;
                return code.ToString(StringDecoder.Decode("8ts="));
            }
            return null;
        }

        private static string EncodePrefixedSerial(string serial)
        {
            int index;
            string prefix;
            uint number;
            string digits;
            uint code;
            string allowed = StringDecoder.Decode("iqJWGT6Mhsfiql4RNoSOz/qyRgkunJbR8rpOcEXo5A==");
            string prefixLetters = StringDecoder.Decode("iqJWGT6Mhsfyq11wMILkzA==");
            prefix = string.Empty;
            digits = null;
            code = 0u;
            // This finds the first character not in the allowed set. If every character is
            // allowed, index reaches the end, and digits stays null, so the method returns null.
            for (index = 0; index < serial.Length; index++)
            {
                if (allowed.IndexOf(serial[index]) < 0)
                {
                    break;
                }
            }
            if (index < serial.Length)
            {
                prefix = serial.Substring(0, index).Trim(new char[]
                {
                    ' '
                });
                // The search restarts from the beginning, so digits runs from the first digit
                // anywhere in the serial to its end.
                for (index = 0; index < serial.Length; index++)
                {
                    if (serial[index] >= '0' && serial[index] <= '9')
                    {
                        break;
                    }
                }
                if (index < serial.Length)
                {
                    digits = serial.Substring(index);
                }
            }
            // Letters after the digits, or more than fits 32 bits: no code
            if (digits != null && uint.TryParse(digits, out number))
            {
                // A prefix of zero or one letter is encoded whatever the number. A longer prefix
                // is encoded only when the number is above 9,999,999, and then only the number is
                // packed.
                if (prefix.Length <= 1 || number > 9999999U)
                {
                    // The low 27 bits stay in place, and bit 27 of the number moves up to bit 31,
                    // leaving bits 27 to 30 free for the prefix letter.
                    code = ((number & 134217727U) | ((number & 134217728U) << 4));
                    if (prefix.Length == 1)
                    {
                        // The letter's position in prefixLetters fills bits 27 to 30. For example,
                        // position 3 with number 42 gives 0x1800002A.
                        code |= (uint)(prefixLetters.IndexOf(prefix[0]) << 27);
                    }
                }
            }
            // A code of 0, such as the number 0 with no prefix letter, is treated as no result.
            if (code != 0U)
            {
                return code.ToString(StringDecoder.Decode("8ts="));
            }
            return null;
        }
                    
        private static string EncodeDatedSerial(string serial)
        {
            serial = serial.PadLeft(12, '0');

            string yearPart = serial.Substring(0, 2);
            string weekPart = serial.Substring(2, 2);
            // The character at index 4 is skipped. Here the type is the two characters at
            // positions 5 and 6 read as a number, not an index into a list.
            string typePart = serial.Substring(5, 2);
            string sequencePart = serial.Substring(7, 5);

            DateTime baseDate = FirstDateOfWeek(2016, 0);
            _logger.Debug(StringDecoder.Decode("+YZmMxul4OPFjWI/CLqp78TDZy4bu7SgzoJgP0Dpu7DX"), baseDate);
            DateTime weekDate = FirstDateOfWeek(2000 + Convert.ToInt32(yearPart), Convert.ToInt32(weekPart));
            _logger.Debug(StringDecoder.Decode("f|}d5\u007fyxliv3r\u007f~1\u0011\u001b\u0004"), weekDate);
            int weeks = (weekDate - baseDate).Days / 7;

            uint code = (uint)(2147483648L | weeks << 20);
            uint type = Convert.ToUInt32(typePart);
            uint sequence = Convert.ToUInt32(sequencePart);
            // The layout matches EncodeMnId: bit 31, weeks from bit 20, type from bit 15, and the
            // sequence in the low bits.
            code |= (type << 15) | sequence;
            return code.ToString(StringDecoder.Decode("8ts="));
        }
    }
}
