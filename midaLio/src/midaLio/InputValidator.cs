/*
 * Checks a string against one case-insensitive regular expression whose pattern comes from
 * StringCipher.Decode; null or empty input returns false without running the match.
 */
using System.Text.RegularExpressions;
using System.Windows.Controls;
namespace midaLio
{
    internal sealed class InputValidator
    {
        public static bool IsValid(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }
            return Regex.IsMatch(value, StringCipher.Decode("LyxyDjz98ZJ7FmIpX/aFieacBcss2ev15YEpL2z4fxsHoTcTOtV+Bx2U/MwBb7khrJmONpj7weTVybCOk9cTiQ=="), RegexOptions.IgnoreCase);
        }
    }
}
