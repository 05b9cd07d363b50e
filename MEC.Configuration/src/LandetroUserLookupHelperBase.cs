/*
 * Static helpers used by lookup helpers. One writes a binary SID as uppercase hex text; the others
 * pull addresses out of proxy address strings into text where each address ends in a semicolon.
 * Only strings that start with exactly "smtp:" (a case-sensitive match) contribute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LANDETRO.UserLookups;

namespace MEC.Configuration
{
    public abstract class LandetroUserLookupHelperBase
    {
        /// <summary>
        /// Each byte becomes two digits, high nibble first; for example, bytes 0x01 and 0x05 give
        /// "0105". An empty array gives an empty string.
        /// </summary>
        internal static string ConvertToSidString(byte[] byteSid)
        {
            char[] simplechars =
                {
                    '0',
                    '1',
                    '2',
                    '3',
                    '4',
                    '5',
                    '6',
                    '7',
                    '8',
                    '9',
                    'A',
                    'B',
                    'C',
                    'D',
                    'E',
                    'F'
                };
            var sb = new StringBuilder();
            // using hex string representation
            foreach (var b in byteSid)
            {
                sb.Append(Convert.ToString(simplechars[b >> 4]));
                sb.Append(Convert.ToString(simplechars[b & 0xF]));
            }
            return sb.ToString();
        }

        internal static string GetEmailAliases(string proxyaddress)
        {
            var emailAlias = "";
            if (!proxyaddress.StartsWith("smtp:")) 
                return emailAlias;
            emailAlias += proxyaddress.Substring(proxyaddress.IndexOf(":", StringComparison.Ordinal) + 1);
            emailAlias += ";";
            return emailAlias;
        }

        internal static string GetEmailAliases(List<string> proxyaddresses)
        {
            var emailAlias = string.Empty;

            // Joins every match in list order, each followed by ';', and keeps duplicates.
            foreach (var proxyaddress in proxyaddresses.Where(proxyaddress => proxyaddress.StartsWith("smtp:")))
            {
                emailAlias += proxyaddress.Substring(proxyaddress.IndexOf(":", StringComparison.Ordinal) + 1);
                emailAlias += ";";
            }

            return emailAlias;
        }

    }
}
