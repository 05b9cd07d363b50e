using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Threading;
using LANDETRO.Common.AutoUpdate.Base;
using MEC.AutoUpdate.Base;
using MEC.Configuration;
using MEC.Configuration.Base;
using Xunit;

namespace MEC.Tests
{
    // Needs the update-server stand-in that setup/autoupdate.sh starts (https://update.example, serving
    // stubs/updateserver/files: VIPRE revision 6, files for revisions 5 and 6).
    public class AutoUpdateTests
    {
        internal static string EngineDir(int localRevision)
        {
            string dir = Path.Combine(Path.GetTempPath(), "au-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updvipre.exe"), Path.Combine(dir, "updvipre.exe"));
            File.WriteAllText(Path.Combine(dir, "vipre_current_revision.txt"), localRevision.ToString());
            return dir;
        }

        private static Hashtable Update(string engine, string dir)
        {
            IAUCore core = new AuCoreHelper().GetAuCore();
            Assert.True(core.Init());
            Hashtable parm = new Hashtable { ["ENGINE"] = engine, ["ENGINEDIR"] = dir, ["LICENSEKEY"] = "KEY" };
            core.DoUpdate(ref parm);
            core.Uninit();
            return parm;
        }

        [Fact]
        public void VipreUpdateDownloadsAndMergesNewRevisions()
        {
            string dir = EngineDir(4);

            Hashtable status = Update("VIPRE", dir);

            Assert.Equal(DOWNLOADFINALSTATE.Merged, status["DOWNLOADFINALSTATE"]);
            Assert.Equal(4, status["LOCALVERSION"]);
            Assert.Equal(6, status["REMOTEVERSION"]);
            Assert.Equal("definitions revision 6\n", File.ReadAllText(Path.Combine(dir, "CSC39-EN-0006-I.sbr.sgn")));
            Assert.True(File.Exists(Path.Combine(dir, "CSC39-EN-0005-I.sbr.sgn")));
            Assert.Equal("6", File.ReadAllText(Path.Combine(dir, "vipre_current_revision.txt")));
        }

        [Fact]
        public void RevisionMissingOnServerLeavesLocalRevision()
        {
            string dir = EngineDir(3);

            Hashtable status = Update("VIPRE", dir);

            Assert.Equal(DOWNLOADFINALSTATE.ProtocolError, status["DOWNLOADFINALSTATE"]);
            Assert.StartsWith("Server response: 404", (string)status["DOWNLOADFINALSTATEERROR"]);
            Assert.False(File.Exists(Path.Combine(dir, "CSC39-EN-0005-I.sbr.sgn")));
            Assert.Equal("3", File.ReadAllText(Path.Combine(dir, "vipre_current_revision.txt")));
        }

        [Fact]
        public void EngineWithoutPlugInFails()
        {
            Hashtable status = Update("NOSUCHENGINE", EngineDir(4));

            Assert.Equal(DOWNLOADFINALSTATE.OtherError, status["DOWNLOADFINALSTATE"]);
            Assert.Contains("MEC.AutoUpdate.NOSUCHENGINE", (string)status["DOWNLOADFINALSTATEERROR"]);
        }
    }

    /// <summary>Engine updates run through the configuration server and the cards that show them.</summary>
    [Collection("Registry")]
    public class EngineUpdateServerTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture server;
        private readonly RemotingHelper helper = (RemotingHelper)new RemotingActivator().GetObject(typeof(RemotingHelper));

        public EngineUpdateServerTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void AvUpdateStatusKeptByTheServersCore()
        {
            var core = (IAUCore)new RemotingActivator().GetObject(typeof(IAUCore));
            Hashtable parm = new Hashtable { ["ENGINE"] = "VIPRE", ["ENGINEDIR"] = AutoUpdateTests.EngineDir(4), ["LICENSEKEY"] = "KEY" };

            core.DoUpdate(ref parm);

            Assert.Equal(UpdateStatusMessage.No_updates_currently_in_progress_last_update_succeeded, helper.GetVSEngineUpdates("vipre"));
        }

        [Fact]
        public void AntiSpamEngineUpdatesRecordTheirResult()
        {
            Assert.All(helper.GetASEngineUpdates(), card => Assert.Equal(UpdateStatusMessage.UnLicensed, card.Status));

            helper.UpdateSpamRazer();
            helper.UpdatePhishing();
            helper.UpdateBayesian();
            var cards = helper.GetASEngineUpdates();
            for (int i = 0; i < 100 && cards.Any(card => card.Status == UpdateStatusMessage.Updating); i++, Thread.Sleep(100))
                cards = helper.GetASEngineUpdates();

            Assert.All(cards, card => Assert.Equal(UpdateStatusMessage.LastAttempt_Valid, card.Status));
            Assert.All(cards, card => Assert.NotNull(card.LastUpdate));
            Assert.True(File.Exists(Path.Combine(server.Root, "Antispam", "spamrazer.def")));
            Assert.Equal(1200, helper.GetBayesianInfo().HAMCount);
        }
    }
}
