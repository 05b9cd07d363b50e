namespace MEC.Quarantine.UI.Helpers
{
    using System.Text;

    /// <summary>
    /// Scripts Helper
    /// </summary>
    public static class ScriptsHelper
    {
        /// <summary>
        /// Encode js string.
        /// </summary>
        /// <param name="str">String to encode.</param>
        /// <returns>Encoded string.</returns>
        public static string EncodeJsString(string str)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("\"");
            // str must not be null; a null string throws here.
            foreach (char c in str)
            {
                switch (c)
                {
                    case '\"':
                        sb.Append("\\\"");
                        break;
                    case '\\':
                        sb.Append("\\\\");
                        break;
                    case '\b':
                        sb.Append("\\b");
                        break;
                    case '\f':
                        sb.Append("\\f");
                        break;
                    case '\n':
                        sb.Append("\\n");
                        break;
                    case '\r':
                        sb.Append("\\r");
                        break;
                    case '\t':
                        sb.Append("\\t");
                        break;
                    default:
                        int i = (int)c;
                        if (i < 32 || i > 127)
                        {
                            sb.AppendFormat("\\u{0:X04}", i);
                        }
                        else
                        {
                            sb.Append(c);
                        }

                        break;
                }
            }

            // The closing quote matches the opening one, so the result can be placed straight into
            // script as a literal.
            sb.Append("\"");
            return sb.ToString();
        }
    }
}
