/*
 * Accepts a string only if it is non-empty and a fixed regular expression finds a case-insensitive
 * match in it. Null and empty input both return false without running the expression.
 */
using System.Text.RegularExpressions;

namespace midaLio
{
    internal sealed class InputValidator
    {
        #region METHODS
        public static bool IsValid(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }
            return Regex.IsMatch(value, StringDecoder.Decode("*<p/^#r{r16o'Vu3=/\td\u007f\u0005wxdz1\\v"), RegexOptions.IgnoreCase);
        }
        #endregion
    }
}
