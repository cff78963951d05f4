using System.Text.RegularExpressions;

namespace midaLio
{
    /// <summary>
    /// Turns an enum member's name into display text: "OnOffLight" becomes "On Off Light".
    /// </summary>
    public static partial class Localizer
    {
        public static string Translate(string name)
        {
            return string.IsNullOrEmpty(name) ? string.Empty : WordStart().Replace(name, " ");
        }

        [GeneratedRegex("(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])")]
        private static partial Regex WordStart();
    }
}
