using System;
using System.Collections;
using System.IO;
using LANDETRO.Common.AutoUpdate.Base;
using MEC.AutoUpdate.Base;
using MEC.Configuration;
using Xunit;

namespace MEC.Tests
{
    // Needs the update-server stand-in that setup/autoupdate.sh starts (https://update.example, serving
    // stubs/updateserver/files: VIPRE revision 6, files for revisions 5 and 6).
    public class AutoUpdateTests
    {
        private static string EngineDir(int localRevision)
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
            Hashtable status = core.GetStatus();
            core.Uninit();
            return status;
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
}
