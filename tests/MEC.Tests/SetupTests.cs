using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MEC.Configuration;
using MEC.Configuration.Base;
using MEC.NotificationServices;
using MEC.Server;
using Microsoft.Win32;
using Mono.Data.Sqlite;
using Xunit;

namespace MEC.Tests
{
    /// <summary>
    /// Setup writes under HKLM SOFTWARE\LANDETRO\MEC, as the server does. xUnit never runs tests of
    /// one collection in parallel.
    /// </summary>
    [Collection("Registry")]
    public class SetupTests
    {
        [Fact]
        public void RunTwiceOnACleanRootLeavesTheSameFoldersRegistryValuesAndDatabases()
        {
            string root = Path.Combine(Path.GetTempPath(), "mec-setup-" + Guid.NewGuid().ToString("N"));
            // Setup.Run moves the current directory to the root, as asserted below. It is restored
            // in finally so later tests keep theirs.
            string folder = Environment.CurrentDirectory;
            try
            {
                Setup.Run(root);
                List<string> first = State(root);
                Setup.Run(root);
                List<string> second = State(root);

                // A second run must add no folder, file, registry value or table row.
                Assert.Equal(first, second);
                // The registered path ends with a slash.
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
            // Paths are made relative by skipping the root and its separator. Folders get a
            // trailing "/" to tell them from files, as in "Logs/".
            var state = Directory.GetDirectories(root, "*", SearchOption.AllDirectories).Select(d => d.Substring(root.Length + 1) + "/").ToList();
            foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
            {
                string name = file.Substring(root.Length + 1);
                state.Add(name);
                // The .mdb files are opened as SQLite databases.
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
            // Registry values join the same list, so a rerun that adds one also makes the states
            // differ.
            AddValues(@"SOFTWARE\LANDETRO\MEC", state);
            // Ordinal sorting makes the comparison independent of enumeration order and culture.
            state.Sort(StringComparer.Ordinal);
            return state;
        }

        static void AddValues(string path, List<string> state)
        {
            // OpenSubKey gives null for a missing key, so setup must have created every key before
            // this runs.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
            {
                foreach (string name in key.GetValueNames())
                    state.Add(path + ":" + name + "=" + key.GetValue(name));
                foreach (string sub in key.GetSubKeyNames())
                    AddValues(path + @"\" + sub, state);
            }
        }
    }

    /// <summary>
    /// What the server's setup lays out, used through the running server as its clients use it.
    /// </summary>
    [Collection("Registry")]
    public class ServerSetupTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture server;
        private readonly RemotingHelper helper = (RemotingHelper)new RemotingActivator().GetObject(typeof(RemotingHelper));

        public ServerSetupTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void DirectoryUsersFoundLookedUpAndResolved()
        {
            // Single: the directory must hold exactly one match for jsmith. Element 2 is the
            // address, and element 4 is what ResolveUserObject takes.
            string[] user = helper.FindUser("jsmith", 0).Cast<string[]>().Single();

            Assert.Equal("jsmith@landetro.local", user[2]);
            Assert.True(helper.LookupEmail("jsmith@landetro.local", false));
            Assert.Equal("John Smith (jsmith@landetro.local)", helper.ResolveUserObject(user[4]));
            Assert.True(helper.GetUserManagementObject().UsingActiveDirectory);
        }

        [Fact]
        public void StoredLdapSettingsAreUsed()
        {
            // A base DN that holds no users: read, it hides the user the default settings find.
            using (var connection = new SqliteConnection("Data Source=" + Path.Combine(server.Root, "rules.db") + ";Version=3"))
            {
                connection.Open();
                // Changed in the server's store directly rather than through a helper call. The
                // lookup below must pick the change up.
                new SqliteCommand("UPDATE rule_values SET value = 'CN=LANDETROPartition,DC=LANDETRODomain' WHERE tbl = 'ldapsettings' AND name = 'BASEDN'", connection).ExecuteNonQuery();
            }

            Assert.False(helper.LookupEmail("jsmith@landetro.local", true));
        }

        [Fact]
        public void BayesianTrainingWritesItsTokenFile()
        {
            helper.ExtractHAMTokens("Quarterly meeting", "Agenda attached", new List<string>(), new List<long>());

            string tokens = helper.GetBayesianInfo().HAMTokenPath;
            Assert.Equal(Path.Combine(server.Root, "Antispam", "ham.tok"), tokens);
            // One trained message shows in the token file's header.
            Assert.StartsWith("#messages 1", File.ReadAllText(tokens));
        }

        [Fact]
        public void NotificationArrivesAtTheSmtpSink()
        {
            // A fresh recipient, so only this test's message can match at the sink.
            string recipient = Guid.NewGuid().ToString("N") + "@localhost";
            NotificationSubsystem notifications = ((INotificationServices)new RemotingActivator().GetObject(typeof(INotificationServices))).GetNotifications();
            int id = notifications.CreateNotification("MEComplete.en.ConfigHostFailure");
            var envelope = new MessageEnvelope { Sender = "administrator@localhost" };
            envelope.AddRecipient(recipient);

            notifications.Submit(id, envelope);

            string message = null;
            // The message is sent asynchronously. The sink is polled up to 50 × 100 ms, about 5 s.
            for (int i = 0; i < 50 && message == null; i++, Thread.Sleep(100))
                message = QuarantineTests.Released(recipient);
            Assert.Contains("Subject: Multi-node: configuration host unreachable", message);
        }

        [Fact]
        public void PathsGivenToClientsAreUnderTheRoot()
        {
            // The expected path keeps the backslash the server joins to the root.
            Assert.Equal(Path.Combine(server.Root, "Data\\dkim"), helper.GetDKIMKeysFolder());
        }

        [Fact]
        public void TemplatesListedReadAndSaved()
        {
            const string name = "MEComplete.en.ReportingHostRestored";
            Assert.Contains(name, helper.GetTemplates());
            TemplateObj template = helper.GetTemplate(name);
            Assert.StartsWith("Multi-node:", template.Subject);

            template.Subject = "Reporting host back";
            helper.SaveTemplate(template, false);

            Assert.Equal("Reporting host back", helper.GetTemplate(name).Subject);
        }
    }
}
