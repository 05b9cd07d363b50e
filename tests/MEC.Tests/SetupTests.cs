using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MEC.Server;
using Microsoft.Win32;
using Mono.Data.Sqlite;
using Xunit;

namespace MEC.Tests
{
    [Collection("Registry")]
    public class SetupTests
    {
        [Fact]
        public void RunTwiceOnACleanRootLeavesTheSameFoldersRegistryValuesAndDatabases()
        {
            string root = Path.Combine(Path.GetTempPath(), "mec-setup-" + Guid.NewGuid().ToString("N"));
            string folder = Environment.CurrentDirectory;
            try
            {
                Setup.Run(root);
                List<string> first = State(root);
                Setup.Run(root);
                List<string> second = State(root);

                Assert.Equal(first, second);
                Assert.Contains(@"SOFTWARE\LANDETRO\MEC\antispam:Path=" + root + "/", second);
                Assert.Contains("Antispam/config.mdb:actions=15", second);
                Assert.Contains("Antispam/config.mdb:edt=1", second);
                Assert.Contains("config.mdb:dledb=1", second);
                Assert.Contains("Data/avapicfg.mdb:tb_contcheck_body_list=0", second);
                Assert.Contains("Logs/", second);
                Assert.Equal(root, Environment.CurrentDirectory);
            }
            finally
            {
                Environment.CurrentDirectory = folder;
                Directory.Delete(root, true);
            }
        }

        /// <summary>Folders and files under the root, registry values, and each database's tables with their row counts.</summary>
        static List<string> State(string root)
        {
            var state = Directory.GetDirectories(root, "*", SearchOption.AllDirectories).Select(d => d.Substring(root.Length + 1) + "/").ToList();
            foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
            {
                string name = file.Substring(root.Length + 1);
                state.Add(name);
                if (!name.EndsWith(".mdb"))
                    continue;
                using (var connection = new SqliteConnection("Data Source=" + file + ";Version=3"))
                {
                    connection.Open();
                    var tables = new List<string>();
                    using (var command = new SqliteCommand("SELECT name FROM sqlite_master WHERE type = 'table'", connection))
                    using (var reader = command.ExecuteReader())
                        while (reader.Read())
                            tables.Add(reader.GetString(0));
                    foreach (string table in tables)
                        using (var command = new SqliteCommand("SELECT COUNT(*) FROM [" + table + "]", connection))
                            state.Add(name + ":" + table + "=" + command.ExecuteScalar());
                }
            }
            AddValues(@"SOFTWARE\LANDETRO\MEC", state);
            state.Sort(StringComparer.Ordinal);
            return state;
        }

        static void AddValues(string path, List<string> state)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
            {
                foreach (string name in key.GetValueNames())
                    state.Add(path + ":" + name + "=" + key.GetValue(name));
                foreach (string sub in key.GetSubKeyNames())
                    AddValues(path + @"\" + sub, state);
            }
        }
    }
}
