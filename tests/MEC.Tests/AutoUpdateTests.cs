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
    // Needs the update-server stand-in that setup/autoupdate.sh starts (https://update.example), which refuses every
    // licence key.
    public class AutoUpdateTests
    {
        /// <summary>
        /// Each call makes a new temp directory holding only the revision file, so no two tests
        /// share local state. This helper never deletes the directory.
        /// </summary>
        internal static string EngineDir(int localRevision)
        {
            string dir = Path.Combine(Path.GetTempPath(), "au-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "vipre_current_revision.txt"), localRevision.ToString());
            return dir;
        }

        /// <summary>
        /// Init must succeed before DoUpdate. The outcome comes back in the same Hashtable, passed
        /// by ref. If DoUpdate throws, Uninit is skipped.
        /// </summary>
        private static Hashtable Update(IAUCore core, string engine, string dir)
        {
            Assert.True(core.Init());
            Hashtable parm = new Hashtable { ["ENGINE"] = engine, ["ENGINEDIR"] = dir, ["LICENSEKEY"] = "KEY" };
            core.DoUpdate(ref parm);
            core.Uninit();
            return parm;
        }

        [Fact]
        public void VipreUpdateRefusedLeavesLocalRevision()
        {
            string dir = EngineDir(4);

            IAUCore core = new AuCoreHelper().GetAuCore();
            Hashtable status = Update(core, "VIPRE", dir);

            // The key is refused, so the download ends as a protocol error carrying the 403 status
            // and the engine is marked Failed. The revision file must still read 4, the value
            // written by EngineDir.
            Assert.Equal(DOWNLOADFINALSTATE.ProtocolError, status["DOWNLOADFINALSTATE"]);
            Assert.Contains("403", (string)status["DOWNLOADFINALSTATEERROR"]);
            Assert.Equal(UPDATESTATE.Failed, ((ENGINESTATE)core.GetStatus()["VIPRE"]).updatestate);
            Assert.Equal("4", File.ReadAllText(Path.Combine(dir, "vipre_current_revision.txt")));
        }

        [Fact]
        public void EngineWithoutPlugInFails()
        {
            // With no plug-in for the engine name, the update ends as OtherError, and the error
            // text carries the name built from the engine.
            Hashtable status = Update(new AuCoreHelper().GetAuCore(), "NOSUCHENGINE", EngineDir(4));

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

        /// <summary>
        /// xUnit builds one ServerFixture for all tests of this class. The Registry collection
        /// keeps these tests from running in parallel with others in that collection.
        /// </summary>
        public EngineUpdateServerTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void RefusedAvUpdateShownFailedByTheServersCore()
        {
            // The core is obtained through RemotingActivator, not built locally, so the failure is
            // recorded where GetVSEngineUpdates reads it.
            var core = (IAUCore)new RemotingActivator().GetObject(typeof(IAUCore));
            Hashtable parm = new Hashtable { ["ENGINE"] = "VIPRE", ["ENGINEDIR"] = AutoUpdateTests.EngineDir(4), ["LICENSEKEY"] = "KEY" };

            core.DoUpdate(ref parm);

            Assert.Equal(UpdateStatusMessage.No_updates_currently_in_progress_last_update_failed, helper.GetVSEngineUpdates("vipre"));
        }

        [Fact]
        public void RefusedAntiSpamEngineUpdatesRecordTheirFailure()
        {
            // This is a precondition: before any update runs, every anti-spam card reads
            // UnLicensed.
            Assert.All(helper.GetASEngineUpdates(), card => Assert.Equal(UpdateStatusMessage.UnLicensed, card.Status));

            helper.UpdateSpamRazer();
            helper.UpdatePhishing();
            helper.UpdateBayesian();
            var cards = helper.GetASEngineUpdates();
            // The loop polls at most 100 times, 100 ms apart (about 10 seconds), while any card
            // still reads Updating. After that, the asserts run on the last read.
            for (int i = 0; i < 100 && cards.Any(card => card.Status == UpdateStatusMessage.Updating); i++, Thread.Sleep(100))
                cards = helper.GetASEngineUpdates();

            Assert.All(cards, card => Assert.Equal(UpdateStatusMessage.Purchase_or_Renew_LANDETROSoftwareMaintenance, card.Status));
            Assert.All(cards, card => Assert.Null(card.LastUpdate));
            // A refused update leaves no definitions file behind.
            Assert.False(File.Exists(Path.Combine(server.Root, "Antispam", "spamrazer.def")));
        }
    }
}
