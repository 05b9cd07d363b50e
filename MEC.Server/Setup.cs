using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using MEC.Configuration.Base;
using Microsoft.Win32;
using Mono.Data.Sqlite;

namespace MEC.Server
{
    /// <summary>
    /// The server's setup step: lays out the folders under the root, creates each missing database
    /// from its schema, writes registrykey.ini and the registry values of settings/registry.ini,
    /// the templates, the root's full path as ProductPath and SuitePath, and makes the root the
    /// current folder. A second run changes nothing but what the settings changed.
    /// </summary>
    public static class Setup
    {
        static string Folder => Path.GetDirectoryName(typeof(Setup).Assembly.Location);

        /// <summary>
        /// The server's settings file, read and written without ConfigurationManager.AppSettings:
        /// Mono keeps the settings that one read, and the setup writes some of them.
        /// </summary>
        static System.Configuration.Configuration Config => ConfigurationManager.OpenExeConfiguration(typeof(Setup).Assembly.Location);

        /// <summary>The root named by the ServerRoot setting, relative to the program's folder unless absolute.</summary>
        public static string Root => Path.GetFullPath(Path.Combine(Folder, Config.AppSettings.Settings["ServerRoot"]?.Value ?? "root"));

        public static string Run() => Run(Root);

        public static string Run(string root)
        {
            root = Path.GetFullPath(root).TrimEnd('/');
            Directory.CreateDirectory(root);
            var ini = new List<string> { "[registrykey]" };
            string section = "", mode = "";
            RegistryKey key = null;
            foreach (string raw in File.ReadAllLines(Path.Combine(Folder, "settings", "registry.ini")))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == ';')
                    continue;
                if (line[0] == '[')
                {
                    key?.Close();
                    section = line.Trim('[', ']');
                    key = section.StartsWith(@"HKLM\") ? Registry.LocalMachine.CreateSubKey(section.Substring(5)) : null;
                    continue;
                }
                int eq = line.IndexOf('=');
                string name = eq < 0 ? line : line.Substring(0, eq).Trim();
                string value = eq < 0 ? "" : line.Substring(eq + 1).Trim().Replace("${ROOT}", root);
                int colon = name.IndexOf(':');
                if (colon > 0 && !string.Equals(name.Substring(0, colon), mode, StringComparison.OrdinalIgnoreCase))
                    continue;
                name = name.Substring(colon + 1);
                if (name == "usermode")
                    mode = value;
                if (section == "folders")
                    Directory.CreateDirectory(Path.Combine(root, name));
                else if (section == "databases")
                    CreateDatabase(Path.Combine(root, name), Path.Combine(Folder, "schema", value + ".sql"), root);
                else if (section == "registrykey")
                    ini.Add(name + "=" + value);
                else if (value.StartsWith("dword:"))
                    key.SetValue(name, int.Parse(value.Substring(6)), RegistryValueKind.DWord);
                else
                    key.SetValue(name, value == "${GUID}" ? key.GetValue(name) as string ?? Guid.NewGuid().ToString() : value);
            }
            key?.Close();
            StoreLdapPassword(Path.Combine(root, "rules.db"));
            CreateTemplates(Path.Combine(root, "Data", "Templates"));

            // Clients are given paths under ProductPath and SuitePath: the root's full path.
            System.Configuration.Configuration config = Config;
            foreach (string setting in new[] { "ProductPath", "SuitePath" })
                config.AppSettings.Settings[setting].Value = root;
            config.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
            File.WriteAllLines(Path.Combine(root, "registrykey.ini"), ini);
            Environment.CurrentDirectory = root;
            return root;
        }

        /// <summary>
        /// The LDAP lookup's password (empty) stored as the product stores it: protected with the
        /// machine's key, in Base64 (EncryptMSECString), in place of the schema's empty value.
        /// </summary>
        static void StoreLdapPassword(string rules)
        {
            using (var connection = new SqliteConnection("Data Source=" + rules + ";Version=3"))
            {
                connection.Open();
                using (var command = new SqliteCommand("UPDATE rule_values SET value = @value WHERE tbl = 'ldapsettings' AND rulekey = '1' AND name = 'PASSWORD' AND value = ''", connection))
                {
                    command.Parameters.AddWithValue("@value", Convert.ToBase64String(new DataProtector(Store.ComputerBased).Encrypt(new byte[0], null)));
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// The templates the code names (the notifications of notifications/*.txt: subject on the
        /// first line, then the body), each missing one as a folder of Data/Templates holding its
        /// subject.txt and body.txt.
        /// </summary>
        static void CreateTemplates(string templates)
        {
            foreach (string file in Directory.GetFiles(Path.Combine(Folder, "notifications"), "*.txt"))
            {
                string folder = Path.Combine(templates, Path.GetFileNameWithoutExtension(file));
                if (Directory.Exists(folder))
                    continue;
                string[] lines = File.ReadAllLines(file);
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "subject.txt"), lines.FirstOrDefault() ?? "");
                File.WriteAllText(Path.Combine(folder, "body.txt"), string.Join(Environment.NewLine, lines.Skip(1)));
            }
        }

        /// <summary>
        /// Runs the schema on a new file beside the database, which takes its place only when
        /// complete; the schema names the root as @root.
        /// </summary>
        static void CreateDatabase(string file, string schema, string root)
        {
            if (File.Exists(file))
                return;
            string partial = file + ".new";
            File.Delete(partial);
            using (var connection = new SqliteConnection("Data Source=" + partial + ";Version=3"))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = File.ReadAllText(schema);
                    command.Parameters.AddWithValue("@root", root);
                    command.ExecuteNonQuery();
                }
            }
            File.Move(partial, file);
        }
    }
}
