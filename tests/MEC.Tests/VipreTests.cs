using System;
using System.Collections;
using System.IO;
using System.Threading;
using LANDETRO.Common.AutoUpdate;
using MEC.AutoUpdate.Base;
using MEC.AutoUpdate.VIPRE;
using Xunit;

namespace MEC.Tests
{
    public class VipreTests
    {
        internal static CONTEXT NewContext(string dir, int local, int remote)
        {
            var ctx = new CONTEXT
            {
                parm = new Hashtable { ["USEHTTPRESUMEDIFFUPDATE"] = false, ["HTTPRESUMETIMESTAMPTHRESHOLD"] = 600 },
                engine_upd_directory = dir,
                engine_temp_directory = dir,
                unzipped_inner_dir = dir,
                accepted_content_type = new ArrayList(),
                stopevent = new ManualResetEvent(false),
                allDone = new ManualResetEvent(false),
                licensekey = "KEY",
                remotepath = "/incav2/vipre",
            };
            // Remote is newer than local, so an update is due.
            ctx.local_version.c3version = local;
            ctx.remote_version.c3version = remote;
            return ctx;
        }

        [Fact]
        public void RefusedDownloadStopsBeforeMerge()
        {
            string dir = Path.Combine(Path.GetTempPath(), "vipre-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // A merge tool that would succeed, so only the refused download can keep the update from Merged.
            File.WriteAllText(Path.Combine(dir, "updvipre.exe"), "#!/bin/sh\ntouch \"$1/merged\"\n");
            // WriteAllText sets no execute bit, and the script must be runnable for the merge to
            // be possible at all.
            System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(dir, "updvipre.exe")).WaitForExit();
            var ctx = NewContext(dir, 4, 5);

            new Vipre().DoWork(ref ctx);

            // The download must end in some recorded final state, just not Merged.
            Assert.NotNull(ctx.parm["DOWNLOADFINALSTATE"]);
            Assert.NotEqual(DOWNLOADFINALSTATE.Merged, ctx.parm["DOWNLOADFINALSTATE"]);
            // The merge tool never ran.
            Assert.False(File.Exists(Path.Combine(dir, "merged")));
        }
    }
}
