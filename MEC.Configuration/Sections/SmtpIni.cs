using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.OleDb;
using System.IO;
using System.Text;

namespace MailEssentials.Configuration.Sections
{
    /// <summary>
    /// The SMTP relay's INI file: "key = value" lines, sections ([name]) and comments (; or #)
    /// ignored; the configuration keys are the INI keys.
    /// </summary>
    public static class SmtpIniParser
    {
        public const string DefaultIniFileName = "smtprelay.ini";

        /// <summary>
        /// smtprelay\smtprelay.ini in the suite folder (setting SuitePath).
        /// </summary>
        public static string GetDefaultIniPath()
        {
            string suite = ConfigurationManager.AppSettings["SuitePath"] ?? AppDomain.CurrentDomain.BaseDirectory;
            return Path.Combine(suite, "smtprelay", DefaultIniFileName);
        }

        public static bool DefaultIniFileExists()
        {
            return File.Exists(GetDefaultIniPath());
        }

        /// <summary>
        /// The key/value pairs of an INI file; a later key wins. Lines without '=' are
        /// reported in warnings.
        /// </summary>
        public static Dictionary<string, string> Parse(string path, List<string> warnings)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int lineNumber = 0;
            foreach (string raw in File.ReadAllLines(path))
            {
                lineNumber++;
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == ';' || line[0] == '#' || (line[0] == '[' && line.EndsWith("]")))
                    continue;
                int eq = line.IndexOf('=');
                if (eq <= 0)
                {
                    warnings.Add(string.Format("Line {0} ignored: {1}", lineNumber, line));
                    continue;
                }
                values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return values;
        }
    }

    /// <summary>
    /// Writes the stored SMTP relay configuration as an INI file the parser reads back.
    /// </summary>
    public class SmtpIniFileGenerator
    {
        private readonly OleDbConnection connection;

        public SmtpIniFileGenerator(OleDbConnection connection)
        {
            if (connection == null)
                throw new ArgumentNullException("connection");
            this.connection = connection;
        }

        public void GenerateIniFile(string targetPath)
        {
            var config = new List<KeyValuePair<string, string>>(new SmtpConfigRepository(connection).GetAllConfig());
            config.Sort((a, b) => string.Compare(a.Key, b.Key, StringComparison.OrdinalIgnoreCase));
            var ini = new StringBuilder();
            ini.AppendLine("; SMTP relay configuration, written " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            ini.AppendLine("[smtprelay]");
            foreach (KeyValuePair<string, string> entry in config)
                ini.Append(entry.Key).Append(" = ").AppendLine(entry.Value);
            string folder = Path.GetDirectoryName(Path.GetFullPath(targetPath));
            Directory.CreateDirectory(folder);
            File.WriteAllText(targetPath, ini.ToString());
        }
    }
}
