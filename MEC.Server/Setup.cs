using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using Microsoft.Win32;
using Mono.Data.Sqlite;

namespace MEC.Server
{
    /// <summary>
    /// The server's setup step: lays out the folders under the root, creates each missing database
    /// from its schema, writes registrykey.ini and the registry values of settings/registry.ini, and
    /// makes the root the current folder (ProductPath and SuitePath "." name it). A second run
    /// changes nothing but what the settings changed.
    /// </summary>
    public static class Setup
    {
        static string Folder => Path.GetDirectoryName(typeof(Setup).Assembly.Location);

        /// <summary>The root named by the ServerRoot setting, relative to the program's folder unless absolute.</summary>
        public static string Root => Path.GetFullPath(Path.Combine(Folder, ConfigurationManager.AppSettings["ServerRoot"] ?? "root"));

        public static string Run() => Run(Root);

        public static string Run(string root)
        {
            root = Path.GetFullPath(root).TrimEnd('/');
            Directory.CreateDirectory(root);
            var ini = new List<string> { "[registrykey]" };
            string section = "";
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
                if (section == "folders")
                    Directory.CreateDirectory(Path.Combine(root, name));
                else if (section == "databases")
                    CreateDatabase(Path.Combine(root, name), Path.Combine(Folder, "schema", value + ".sql"));
                else if (section == "registrykey")
                    ini.Add(name + "=" + value);
                else if (value.StartsWith("dword:"))
                    key.SetValue(name, int.Parse(value.Substring(6)), RegistryValueKind.DWord);
                else
                    key.SetValue(name, value == "${GUID}" ? key.GetValue(name) as string ?? Guid.NewGuid().ToString() : value);
            }
            key?.Close();

            foreach (string setting in new[] { "ProductPath", "SuitePath" })
                File.WriteAllLines(Path.Combine(root, ConfigurationManager.AppSettings[setting] ?? ".", "registrykey.ini"), ini);
            Environment.CurrentDirectory = root;
            return root;
        }

        /// <summary>Runs the schema on a new file beside the database, which takes its place only when complete.</summary>
        static void CreateDatabase(string file, string schema)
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
                    command.ExecuteNonQuery();
                }
            }
            File.Move(partial, file);
        }
    }
}
