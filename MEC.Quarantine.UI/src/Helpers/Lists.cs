/*
 * Holds fixed option values for quarantine search filters and the page-size choice, exposed
 * through internal properties.
 */
using ContentSecurity.ML.Quar;

namespace MEC.Quarantine.UI.Helpers
{
    public static class Lists
    {
        private static readonly string[] m_saSendRecpSearch = { "Any", "SendOrRecp", "Send", "Recp" };
        private static readonly string[] m_saDateTimeSearch = { "AnyDateTime", "LastDay", "Last7Days", "Last30Days", "CustomDateRange" };
        private static readonly string[] m_saSpamFilterSearch = { "Any", "EMAILBL", "HC", "KC", "BA", "IPDNSBL", "SPF", "DH", "URIDNSBL", "NS", "PHISHURLBL", "SR" };
        /// <summary>
        /// Page sizes are strings, ascending from 10 to 250.
        /// </summary>
        private static readonly string[] m_saItemsPerPageValues = { "10", "25", "50", "100", "150", "200", "250" };

        /// <summary>
        /// Each property returns the shared static array itself, so changing an element changes it
        /// for every later caller.
        /// </summary>
        internal static string[] SendRecpSearch { get { return m_saSendRecpSearch; } }
        internal static string[] DateTimeSearch { get { return m_saDateTimeSearch; } }
        internal static string[] SpamFilterSearch { get { return m_saSpamFilterSearch; } }
        internal static string[] ItemsPerPageValues { get { return m_saItemsPerPageValues; } }
    }
}
