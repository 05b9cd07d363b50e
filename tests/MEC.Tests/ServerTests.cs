using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using MEC.Configuration;
using MEC.Configuration.Base;
using MEC.ConfigurationServices;
using Xunit;

namespace MEC.Tests
{
    /// <summary>
    /// Starts build/MEC.Server.exe on a temporary root for the tests of this class and stops it
    /// by closing its input.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        private readonly Process server;

        public ServerFixture()
        {
            Root = Path.Combine(Path.GetTempPath(), "mec-server-" + Guid.NewGuid().ToString("N"));
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MEC.Server.exe") + "\" \"" + Root + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            server = Process.Start(start);
            string line;
            while ((line = server.StandardOutput.ReadLine()) != null && !line.StartsWith("listening"))
            {
            }
            if (line == null)
                throw new InvalidOperationException("MEC.Server did not start");
        }

        public string Root { get; }

        public void Dispose()
        {
            server.StandardInput.Close();
            server.WaitForExit(30000);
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
        private readonly RemotingHelper helper = (RemotingHelper)new RemotingActivator().GetObject(typeof(RemotingHelper));

        public ServerTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void ProductFolderAndVersion()
        {
            Assert.Equal(server.Root + "/", helper.GetProductFolder());
            Assert.Equal(new[] { "1.0", "100", "LANDETRO Mail Security", "Mail Security", "LANDETRO", "1" }, helper.GetVersionInformation());
        }

        [Fact]
        public void LicencePageReadsUnlicensed()
        {
            LicensingPageObj page = helper.GetLicensePageInfo();

            Assert.Equal(EngineLicenseStatus.not_licensed, page.AntiSpamStatus);
            Assert.Equal(EngineLicenseStatus.not_licensed, page.EmailSecurityStatus);
        }

        [Fact]
        public void AllowListSettingsSavedAndReadBack()
        {
            WhitelistObj settings = helper.GetWhiteListInfo();
            settings.IsGeneralWhitelistEnabled = !settings.IsGeneralWhitelistEnabled;
            settings.AutoWhitelistLimit = 250;

            helper.SetWhitelistInfo(settings);
            WhitelistObj read = helper.GetWhiteListInfo();

            Assert.Equal(settings.IsGeneralWhitelistEnabled, read.IsGeneralWhitelistEnabled);
            Assert.Equal(250, read.AutoWhitelistLimit);
        }

        [Fact]
        public void BlockListImportRunsToItsEnd()
        {
            byte[] list = Encoding.UTF8.GetBytes("spam@bad.example\nbulk@bad.example\nspam@bad.example\nno address\n");

            Assert.True(helper.ImportBlockList(list, "txt"));
            ImportStatusObj status = helper.GetImportStatus(ItemInProgress.BlockList);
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
        public void NewBuildFoundOnTheUpdateServer()
        {
            // The update server's release.xml names build 101; this installation is build 100.
            Assert.Equal(1, helper.CheckNewBuild());
        }

        [Fact]
        public void ProxyPasswordRoundTrip()
        {
            string stored = helper.EncryptProxyString("pr0xy pässword");

            Assert.DoesNotContain("pr0xy", stored);
            Assert.Equal("pr0xy pässword", helper.DecryptProxyString(stored));
        }
    }
}
