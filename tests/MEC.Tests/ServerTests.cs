using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using MailEssentials.Utilities;
using MEC.Configuration;
using MEC.Configuration.Base;
using MEC.ConfigurationServices;
using Microsoft.Win32;
using Xunit;

namespace MEC.Tests
{
    /// <summary>
    /// Starts build/MEC.Server.exe on a temporary root for the tests of this class and stops it
    /// by closing its input.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        /// <summary>
        /// Shared by every class that uses this fixture. MinValue plus 20 s lies far in the past,
        /// so the first start never waits.
        /// </summary>
        private static DateTime lastStop = DateTime.MinValue;
        private readonly Process server;

        public ServerFixture()
        {
            // Clients (the tests, the web site) keep an idle connection to a server until a sweep every
            // 3 s finds it idle for 15 s (Mono's remoting connection pool): a new server starts once
            // those to the one before are gone.
            TimeSpan wait = lastStop.AddSeconds(20) - DateTime.Now;
            // The wait counts from the end of the previous server's Dispose.
            if (wait > TimeSpan.Zero)
                Thread.Sleep(wait);
            Root = Path.Combine(Path.GetTempPath(), "mec-server-" + Guid.NewGuid().ToString("N"));
            // Root is quoted as one argument so a temp path with spaces stays intact. The server
            // is taken from the test output folder.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MEC.Server.exe") + "\" \"" + Root + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            // Mono's IOMAP lets paths with backslashes or differing case resolve to the existing
            // files. The server and the tests below use both.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            server = Process.Start(start);
            string line;
            // This blocks until the server reports it is listening. A null line means its output
            // closed first, so the server ended before it could serve.
            while ((line = server.StandardOutput.ReadLine()) != null && !line.StartsWith("listening"))
            {
            }
            if (line == null)
                throw new InvalidOperationException("MEC.Server did not start");
        }

        public string Root { get; }

        public void Dispose()
        {
            // Closing standard input is the server's stop signal.
            server.StandardInput.Close();
            server.WaitForExit(30000);
            // Stamped after the exit, so the next fixture's 20 s count from the real stop.
            lastStop = DateTime.Now;
            // Deleted only after the wait, so the server is given time to let go of files under
            // the root.
            Directory.Delete(Root, true);
        }
    }

    /// <summary>
    /// The jobs of the configuration server, called through RemotingActivator as the web site
    /// does. The server's setup writes the registry, so the setup tests do not run meanwhile.
    /// </summary>
    [Collection("Registry")]
    public class ServerTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture server;
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own remoting proxy to the
        /// one running server.
        /// </summary>
        private readonly RemotingHelper helper = (RemotingHelper)new RemotingActivator().GetObject(typeof(RemotingHelper));

        public ServerTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void ProductFolderAndVersion()
        {
            // The product folder is the root with a trailing slash.
            Assert.Equal(server.Root + "/", helper.GetProductFolder());
            Assert.Equal(new[] { "1.0", "100", "LANDETRO Mail Security", "Mail Security", "LANDETRO", "1" }, helper.GetVersionInformation());
        }

        [Fact]
        public void LicencePageReadsUnlicensed()
        {
            LicensingPageObj page = helper.GetLicensePageInfo();

            Assert.Equal(EngineLicenseStatus.not_licensed, page.AntiSpamStatus);
            Assert.Equal(EngineLicenseStatus.not_licensed, page.EmailSecurityStatus);
            Assert.Equal(LicenseType.Invalid, page.LicenseType);
        }

        [Fact]
        public void LicenceKeysRefusedEmptyOrNot()
        {
            // Empty, null and malformed keys are all refused with false. GetLicenseType throws on
            // an empty key instead.
            Assert.False(helper.ValidateKey(""));
            Assert.False(helper.ValidateKey(null));
            Assert.False(helper.ValidateKey("ABCD-1234"));
            Assert.Throws<LicenseKeyServiceException>(() => helper.GetLicenseType(""));
        }

        [Fact]
        public void AllowListSettingsSavedAndReadBack()
        {
            WhitelistObj settings = helper.GetWhiteListInfo();
            // Flipped, so the save changes the stored value whatever it was at the start.
            settings.IsGeneralWhitelistEnabled = !settings.IsGeneralWhitelistEnabled;
            settings.AutoWhitelistLimit = 250;

            helper.SetWhitelistInfo(settings);
            WhitelistObj read = helper.GetWhiteListInfo();

            Assert.Equal(settings.IsGeneralWhitelistEnabled, read.IsGeneralWhitelistEnabled);
            Assert.Equal(250, read.AutoWhitelistLimit);
        }

        [Fact]
        public void LocalDomainsStoredOnceAndChangeable()
        {
            SharedSettingsObj settings = helper.GetSharedSettingsInfo();
            settings.LocalDomains = new List<SharedSettingsDomainsObj>
            {
                new SharedSettingsDomainsObj { Domain = "landetro.local" },
                new SharedSettingsDomainsObj { Domain = "sales.example" }
            };
            helper.SetSharedSettingsInfo(settings);
            // Saving back an unchanged read must not store the domains a second time.
            helper.SetSharedSettingsInfo(helper.GetSharedSettingsInfo());

            settings = helper.GetSharedSettingsInfo();
            Assert.Equal(new[] { "landetro.local", "sales.example" }, settings.LocalDomains.Select(d => d.Domain));
            // Removing one domain and saving must delete it from the store, not only stop adding
            // it.
            settings.LocalDomains.RemoveAt(1);
            helper.SetSharedSettingsInfo(settings);
            Assert.Equal(new[] { "landetro.local" }, helper.GetSharedSettingsInfo().LocalDomains.Select(d => d.Domain));
        }

        [Fact]
        public void DirectoryHarvestingLookupTypeKept()
        {
            DirectoryHarvestingObj settings = helper.GetDirectoryHarvestingInfo();
            settings.DirectoryHarvestingLookupType = DirectoryHarvestingLookupType.ldap;

            helper.SetDirectoryHarvestingInfo(settings);

            Assert.Equal(DirectoryHarvestingLookupType.ldap, helper.GetDirectoryHarvestingInfo().DirectoryHarvestingLookupType);
        }

        [Fact]
        public void PasswordsKeptOnAnUnchangedSave()
        {
            DirectoryHarvestingObj harvesting = helper.GetDirectoryHarvestingInfo();
            harvesting.Password = "ldap secret";
            helper.SetDirectoryHarvestingInfo(harvesting);
            // Saving back exactly what was read must leave each password as it was set, whatever
            // form the read returns it in.
            helper.SetDirectoryHarvestingInfo(helper.GetDirectoryHarvestingInfo());

            PublicFolderScanningObj folders = helper.GetPublicFolderScanningInfo();
            folders.PublicFolderPollingType = PublicFolderPollingType.IMAP;
            folders.PublicFolderIMAP.Password = "imap secret";
            helper.SetPublicFolderScanningInfo(folders);
            helper.SetPublicFolderScanningInfo(helper.GetPublicFolderScanningInfo());
            ReportingConfigurationObj reporting = helper.GetReportingSettings();
            reporting.ReportingDatabaseType = ReportingDatabaseType.SQLServer;
            reporting.SQLPassword = "sql secret";
            helper.SetReportingSettings(reporting);
            helper.SetReportingSettings(helper.GetReportingSettings());

            Assert.Equal("ldap secret", helper.GetDirectoryHarvestingInfo().Password);
            Assert.Equal("imap secret", helper.GetPublicFolderScanningInfo().PublicFolderIMAP.Password);
            Assert.Equal("sql secret", helper.GetReportingSettings().SQLPassword);
        }

        [Fact]
        public void KeywordConditionOfEncodedQuotedWordsKeepsItsOperators()
        {
            SpamContentCheckingObj settings = helper.GetSpamContentCheckingInfo();
            // The condition arrives with HTML-encoded quotes. It must read back unquoted, with AND
            // and AND NOT kept as operators.
            settings.SubjectItems = new List<SpamContentCheckingConditionObj> { new SpamContentCheckingConditionObj(true, "&quot;cheap&quot; AND &quot;watches&quot; AND NOT &quot;news&quot;") };

            helper.SetSpamContentCheckingInfo(settings);

            Assert.Equal("cheap AND watches AND NOT news", helper.GetSpamContentCheckingInfo().SubjectItems.Single().Condition);
        }

        [Fact]
        public void MailMonitoringProfilesListedResavedAndDeleted()
        {
            var profile = new MailMonitoringObj { Name = "Audit", User = new MailMonitoringUserObj { Object = "audit@landetro.local" } };
            profile.Rules.Add(new MailMonitoringRule { Sender = new MailMonitoringUserObj { Object = "*@landetro.local" }, Recipient = new MailMonitoringUserObj { Object = "*" } });
            // A second save as new under the same name gets "Audit (1)". A save with false updates
            // profile id in place, and its single rule is not doubled.
            int id = helper.SetMailMonitoringInfo(profile, true);
            helper.SetMailMonitoringInfo(profile, true);
            helper.SetMailMonitoringInfo(helper.GetMailMonitoringInfo(id), false);

            Assert.Equal(new[] { "Audit", "Audit (1)" }, helper.GetMailMonitoringList().Select(p => p.Name));
            Assert.Single(helper.GetMailMonitoringInfo(id).Rules);
            // Saving an empty list removes every profile.
            helper.SetMailMonitoringList(new List<MailMonitoringObj>());
            Assert.Empty(helper.GetMailMonitoringList());
        }

        [Fact]
        public void Ms365GraphSettingsSavedAndReadBack()
        {
            helper.SetMs365GraphSettings(new Ms365GraphSettings { TenantId = "tenant", ClientSecret = "graph secret", QuarantineMode = Ms365QuarantineMode.PassThrough });

            Ms365GraphSettings read = helper.GetMs365GraphSettings();

            Assert.Equal("tenant", read.TenantId);
            Assert.Equal("graph secret", read.ClientSecret);
            Assert.Equal(Ms365QuarantineMode.PassThrough, read.QuarantineMode);
        }

        [Fact]
        public void SmtpServerSettingsSavedFromAClient()
        {
            var settings = helper.GetSmtpServerSettings();
            settings.Values["MaxMessageSize"] = "2048";

            helper.SaveSmtpServerSettings(settings, "admin");

            // Written as MaxMessageSize and read as maxmessagesize, so the key must match whatever
            // its case.
            Assert.Equal("2048", helper.GetSmtpServerSettings().Values["maxmessagesize"]);
        }

        [Fact]
        public void BlockListImportRunsToItsEnd()
        {
            // Four lines, but one address repeats and one line is not an address, so only 2 count
            // as processed.
            byte[] list = Encoding.UTF8.GetBytes("spam@bad.example\nbulk@bad.example\nspam@bad.example\nno address\n");

            Assert.True(helper.ImportBlockList(list, "txt"));
            ImportStatusObj status = helper.GetImportStatus(ItemInProgress.BlockList);
            // The import runs on after ImportBlockList returns. It is polled up to 100 × 100 ms,
            // about 10 s.
            for (int i = 0; i < 100 && status.CurrentStatus == ImportStatus.InProgress; i++)
            {
                Thread.Sleep(100);
                status = helper.GetImportStatus(ItemInProgress.BlockList);
            }

            Assert.Equal(ImportStatus.Done, status.CurrentStatus);
            Assert.Equal(2, status.ProcessedItems);
        }

        [Fact]
        public void RuleStoreRead()
        {
            var rules = (IRuleDb)new RemotingActivator().GetObject(typeof(IRuleDb));

            IRule general = rules.Read("Rule://general/<General>");

            Assert.Equal("administrator@localhost", general.GetValue("MANAGEREMAIL"));
        }

        [Fact]
        public void RemoteObjectsAsArgumentAndResult()
        {
            // Written under lower-case avira but requested as AVIRA, so the lookup has to find the
            // folder across case.
            string info = Path.Combine(server.Root, "Engines", "avira", "EngineInfo.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(info));
            File.WriteAllText(info, "<engine>AVIRA 8.3</engine>");
            // A remote object passed as an argument. RuleDB below covers one returned as a result.
            object rules = new RemotingActivator().GetObject(typeof(ConfigurationService));

            Assert.Equal("<engine>AVIRA 8.3</engine>", helper.GetEngineInfo("AVIRA", rules));
            Assert.Equal("administrator@localhost", helper.RuleDB.Read("Rule://general/<General>").GetValue("MANAGEREMAIL"));
        }

        [Fact]
        public void PublicFolderFoundWithItsAliases()
        {
            // The directory's user locator, as the README names it.
            const string config = @"SOFTWARE\LANDETRO\MEC\emailsecurity\Config", source = @"SOFTWARE\LANDETRO\MEC\emailsecurity\Sources\51";
            // The registry is shared with the server and the setup tests. Both values are saved
            // here and restored in finally, even if the lookup fails.
            var registry = new RegistryServices();
            string mode = registry.GetValue<string>(RegistryHive.LocalMachine, config, "usermode");
            string locator = registry.GetValue<string>(RegistryHive.LocalMachine, source, "ul");
            registry.SetValues(RegistryHive.LocalMachine, config, new Dictionary<string, object> { ["usermode"] = "gfiadcache" });
            registry.SetValues(RegistryHive.LocalMachine, source, new Dictionary<string, object> { ["ul"] = "{6b1f0b7e-3c55-4f0e-9a63-2d7f2c1e5a01}" });
            try
            {
                // FindUser returns untyped entries. Element 0 names the kind, and element 3 holds
                // the aliases, each ended by a semicolon.
                string[] folder = helper.FindUser("Sales", 0).Cast<string[]>().Single(e => e[0] == "PublicFolder");

                Assert.Equal("orders@landetro.local;", folder[3]);
            }
            finally
            {
                registry.SetValues(RegistryHive.LocalMachine, config, new Dictionary<string, object> { ["usermode"] = mode });
                registry.SetValues(RegistryHive.LocalMachine, source, new Dictionary<string, object> { ["ul"] = locator });
            }
        }

        [Fact]
        public void NewBuildFoundOnTheUpdateServer()
        {
            // The update server's release.xml names build 101; this installation is build 100.
            Assert.Equal(1, helper.CheckNewBuild());
        }

        [Fact]
        public void ProxyPasswordRoundTrip()
        {
            // The non-ASCII character checks that the text survives encoding and back.
            string stored = helper.EncryptProxyString("pr0xy pässword");

            // The stored form must not carry the plain text.
            Assert.DoesNotContain("pr0xy", stored);
            Assert.Equal("pr0xy pässword", helper.DecryptProxyString(stored));
        }
    }
}
