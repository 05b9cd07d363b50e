namespace MEC.Quarantine.UI.Helpers
{
    using System.Text.RegularExpressions;

    /// <summary>
    /// Quarantine UI RegexHelper.
    /// </summary>
    internal static class RegexHelper
    {
        /// <summary>
        /// Regex pattern to match MO(Malware Mail Object) addresses.
        /// </summary>
        private const string MalwareMailObjAddressPattern = @"((?<=(\[EX:))|(?<=(\[SMTP:))|(?<=(\[X-UPN:))|(?<=(\[X-ML:))|(?<=(\[X-DN:)))(.*?)((?=\]\s*?;?\s*?\Z)|(?=\]\s*?;?\s*?\[EX:)|(?=\]\s*?;?\s*?\[SMTP:)|(?=\]\s*?;?\s*?\[X-UPN:)|(?=\]\s*?;?\s*?\[X-ML:)|(?=\]\s*?;?\s*?\[X-DN:))";

        /// <summary>
        /// Matches input string with specified pattern.
        /// </summary>
        /// <param name="input">Input string.</param>
        /// <param name="pattern">Specified pattern.</param>
        /// <returns>Matched string.</returns>
        public static string Match(string input, string pattern)
        {
            // Null, empty or whitespace input or pattern returns an empty string rather than
            // throwing.
            if (string.IsNullOrWhiteSpace(input) || string.IsNullOrWhiteSpace(pattern))
            {
                return string.Empty;
            }

            Regex reg = new Regex(pattern);
            Match mc = reg.Match(input);
            // Only the first match is returned; when nothing matches, Value is an empty string.
            return mc.Value;
        }

        /// <summary>
        /// Matches input string with Regex pattern MalwareMailObjAddressPattern.
        /// </summary>
        /// <param name="input">Input string.</param>
        /// <returns>Matched string.</returns>
        public static string MatchMalwareMailObjAddress(string input)
        {
            return Match(input, MalwareMailObjAddressPattern);
        }
    }
}
