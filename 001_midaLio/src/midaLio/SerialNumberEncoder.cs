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
                string str = EncodeDatedSerial(upper);
                if (str != null)
                {
                    return str;
                }
            }
            string str2 = EncodeMnId(upper);
            if (str2 != null)
            {
                return str2;
            }
            string str3 = EncodePrefixedSerial(upper);
            if (str3 != null)
            {
                return str3;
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
            DateTime dateTime = new DateTime(year, 1, 1);
            int num = 4 - (int)dateTime.DayOfWeek;
            DateTime dateTime2 = dateTime.AddDays((double)num);
            int weekOfYear = System.Globalization.CultureInfo.CurrentCulture.Calendar.GetWeekOfYear(dateTime2, System.Globalization.CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
            int num2 = week;
            if (weekOfYear <= 1)
            {
                num2--;
            }

            DateTime dateTime3 = dateTime2.AddDays((double)(num2 * 7));
            return dateTime3.AddDays(-3.0);
        }

        /// <summary>
        /// MN-IDs
        /// </summary>
        private static string EncodeMnId(string serial)
        {
            List<string> list = new List<string>{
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

            foreach (string text in list)
            {
                if (!serial.Contains(text))
                {
                    continue;
                }

                serial = serial.PadLeft(12, '0');

                string year, week;
                string text2;
                string ssidSuffix;
                year = serial.Substring(0, 2);
                week = serial.Substring(2, 2);
                text2 = serial.Substring(4, 3);
                ssidSuffix = serial.Substring(7, 5);

                DateTime d = SerialNumberEncoder.FirstDateOfWeek(2016, 0);
                int value = (SerialNumberEncoder.FirstDateOfWeek(2000 + Convert.ToInt32(year), Convert.ToInt32(week)) - d).Days / 7;
                uint suffix = Convert.ToUInt32(ssidSuffix);
                uint ssidType = (uint)(2147483648L | value << 20);
                ssidType |= (uint)(list.IndexOf(text2) << 15) | suffix;
                return ssidType.ToString(StringDecoder.Decode("8ts="));
            }
            return null;
        }

        private static string EncodePrefixedSerial(string serial)
        {
            int num;
            string text2;
            uint uint2;
            string text3;
            uint uint3;
            string text = StringDecoder.Decode("iqJWGT6Mhsfiql4RNoSOz/qyRgkunJbR8rpOcEXo5A==");
            string text4 = StringDecoder.Decode("iqJWGT6Mhsfyq11wMILkzA==");
            text2 = string.Empty;
            text3 = null;
            uint3 = 0u;
            for (num = 0; num < serial.Length; num++)
            {
                if (text.IndexOf(serial[num]) < 0)
                {
                    break;
                }
            }
            if (num < serial.Length)
            {
                text2 = serial.Substring(0, num).Trim(new char[]
                {
                    ' '
                });
                for (num = 0; num < serial.Length; num++)
                {
                    if (serial[num] >= '0' && serial[num] <= '9')
                    {
                        break;
                    }
                }
                if (num < serial.Length)
                {
                    text3 = serial.Substring(num);
                }
            }
            // Letters after the digits, or more than fits 32 bits: no code
            if (text3 != null && uint.TryParse(text3, out uint2))
            {
                if (text2.Length <= 1 || uint2 > 9999999U)
                {
                    uint3 = ((uint2 & 134217727U) | ((uint2 & 134217728U) << 4));
                    if (text2.Length == 1)
                    {
                        uint3 |= (uint)(text4.IndexOf(text2[0]) << 27);
                    }
                }
            }
            if (uint3 != 0U)
            {
                return uint3.ToString(StringDecoder.Decode("8ts="));
            }
            return null;
        }
                    
        private static string EncodeDatedSerial(string serial)
        {
            serial = serial.PadLeft(12, '0');

            string text = serial.Substring(0, 2);
            string text2 = serial.Substring(2, 2);
            string week = serial.Substring(5, 2);
            string text5 = serial.Substring(7, 5);

            DateTime d = FirstDateOfWeek(2016, 0);
            _logger.Debug(StringDecoder.Decode("+YZmMxul4OPFjWI/CLqp78TDZy4bu7SgzoJgP0Dpu7DX"), d);
            DateTime datum = FirstDateOfWeek(2000 + Convert.ToInt32(text), Convert.ToInt32(text2));
            _logger.Debug(StringDecoder.Decode("f|}d5\u007fyxliv3r\u007f~1\u0011\u001b\u0004"), datum);
            int value = (datum - d).Days / 7;

            uint num = (uint)(2147483648L | value << 20);
            uint value2 = Convert.ToUInt32(week);
            uint value3 = Convert.ToUInt32(text5);
            num |= (value2 << 15) | value3;
            return num.ToString(StringDecoder.Decode("8ts="));
        }
    }
}
