/*
 * Runs one engine update per DoUpdate call. The engine name is upper-cased and its plug-in
 * assembly loaded. A CONTEXT is built from parm and the local revision file, and the update server
 * is asked for the remote revision. Then the plug-in's Init, DoWork and Uninit run in that order.
 * Only a Merged outcome writes the remote revision into the local revision file. Every exception
 * becomes a DOWNLOADFINALSTATE in parm, and the outcome becomes the engine's UPDATESTATE in a
 * table that GetStatus copies under a lock. Init must be called again after Uninit, because the
 * stop event stays set.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using LANDETRO.Common.AutoUpdate.Base;
using MEC.AutoUpdate.Base;

namespace LANDETRO.Common.AutoUpdate
{
    /// <summary>
    /// The auto-update core. DoUpdate runs the update of the engine that parm["ENGINE"] names (VIPRE, AVIRA, ...)
    /// with its plug-in MEC.AutoUpdate.&lt;ENGINE&gt;. parm["ENGINEDIR"] is the engine's folder: its merge tool, its
    /// definitions, and &lt;engine&gt;_current_revision.txt with the local revision; the remote revision is the update
    /// server's &lt;remotepath&gt;/&lt;engine&gt;_current_revision.txt. LICENSEKEY, ADMINISTRATOREMAIL, PRODCODE, PRODVER,
    /// BUILD, INSTALLID, USER, PASSWORD and the proxy values of Rule://autoupdate/&lt;global&gt; (PROXYENABLED,
    /// PROXYSERVER, PROXYPORT, PROXYAUTHENABLED, PROXYUSER, PROXYPW, decrypted) are handed on as they are.
    /// The plug-in writes its result into parm (DOWNLOADFINALSTATE, DOWNLOADFINALSTATEERROR), the core the
    /// revisions (LOCALVERSION, REMOTEVERSION); GetStatus gives each engine's ENGINESTATE, kept from run to run.
    /// </summary>
    public class AuCore : MarshalByRefObject, IAUCore
    {
        /// <summary>
        /// The endpoint asked for the remote revision.
        /// </summary>
        private const string UpdateUrl = "https://update.example/license/update.key";

        /// <summary>
        /// One event shared by every CONTEXT. Once Uninit sets it, it stays set until Init, so
        /// updates started in between see the stop request at once.
        /// </summary>
        private readonly ManualResetEvent _stop = new ManualResetEvent(false);
        /// <summary>
        /// Keyed by the upper-cased engine name and locked on every access.
        /// </summary>
        private readonly Hashtable _status = new Hashtable();

        public bool Init()
        {
            // Clears a stop left by an earlier Uninit.
            _stop.Reset();
            return true;
        }

        /// <summary>Asks a running update to stop (the plug-in checks after each downloaded chunk).</summary>
        public void Uninit()
        {
            _stop.Set();
        }

        public void DoUpdate(ref Hashtable parm)
        {
            // A missing ENGINE gives an empty name, and the plug-in lookup below then fails into
            // OtherError.
            string engine = Convert.ToString(parm["ENGINE"]).ToUpperInvariant();
            // Set before anything can throw, so GetStatus shows Updating while the run lasts.
            SetState(engine, UPDATESTATE.Updating);
            // Stale results are removed so the checks below see only this run's outcome.
            parm.Remove("DOWNLOADFINALSTATE");
            parm.Remove("DOWNLOADFINALSTATEERROR");
            try
            {
                // Loaded before the context, so a missing plug-in fails before the temp folder is
                // created.
                IVendorUpdater updater = LoadUpdater(engine);
                CONTEXT ctx = NewContext(engine, parm);
                // Both revisions are written to parm before the plug-in runs, so callers see them
                // even when it fails.
                parm["LOCALVERSION"] = ctx.local_version.c3version;
                // A WebException here skips the plug-in and is mapped below to ProtocolError or
                // WebRequestError.
                parm["REMOTEVERSION"] = ctx.remote_version.c3version = RemoteVersion(ref ctx, engine);

                if (!updater.Init())
                {
                    // Falls to the general catch and becomes OtherError.
                    throw new InvalidOperationException(engine + " plug-in did not initialise");
                }
                try
                {
                    updater.DoWork(ref ctx);
                }
                finally
                {
                    // Runs even when DoWork throws.
                    updater.Uninit();
                }

                // Any outcome other than Merged leaves the revision file unchanged; for example,
                // local 120 and remote 125 merged writes "125".
                if (Equals(parm["DOWNLOADFINALSTATE"], DOWNLOADFINALSTATE.Merged))
                {
                    File.WriteAllText(RevisionFile(ctx.engine_upd_directory, engine), ctx.remote_version.c3version.ToString());
                }
            }
            catch (WebException e)
            {
                // An HTTP error status gives ProtocolError; other failures, such as a timeout,
                // give WebRequestError.
                parm["DOWNLOADFINALSTATE"] = e.Status == WebExceptionStatus.ProtocolError ? DOWNLOADFINALSTATE.ProtocolError : DOWNLOADFINALSTATE.WebRequestError;
                parm["DOWNLOADFINALSTATEERROR"] = e.Message;
            }
            catch (Exception e)
            {
                parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.OtherError;
                parm["DOWNLOADFINALSTATEERROR"] = e.Message;
            }
            // Merged gives Success and WebRequestError gives ServerNotResponding. ProtocolError,
            // OtherError and a plug-in that sets no state all give Failed.
            SetState(engine, Equals(parm["DOWNLOADFINALSTATE"], DOWNLOADFINALSTATE.Merged) ? UPDATESTATE.Success
                : Equals(parm["DOWNLOADFINALSTATE"], DOWNLOADFINALSTATE.WebRequestError) ? UPDATESTATE.ServerNotResponding : UPDATESTATE.Failed);
        }

        /// <summary>Each engine that ran an update, with the ENGINESTATE of its last or running update.</summary>
        public Hashtable GetStatus()
        {
            lock (_status)
            {
                // Callers get a copy of the table taken under the lock, so they never iterate the
                // live one.
                return (Hashtable)_status.Clone();
            }
        }

        private void SetState(string engine, UPDATESTATE state)
        {
            lock (_status)
            {
                // The engine's entry is replaced whole.
                _status[engine] = new ENGINESTATE { updatestate = state };
            }
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        private CONTEXT NewContext(string engine, Hashtable parm)
        {
            // A missing ENGINEDIR gives an empty string, which throws and ends as OtherError.
            string dir = Convert.ToString(parm["ENGINEDIR"]);
            if (dir.Length == 0)
            {
                throw new ArgumentException("parm ENGINEDIR is missing");
            }
            string temp = Path.Combine(dir, "temp");
            Directory.CreateDirectory(temp);

            // For engine ABC, remotepath is "/incav2/abc". A missing PROXYENABLED or
            // PROXYAUTHENABLED converts to false.
            CONTEXT ctx = new CONTEXT
            {
                parm = parm,
                engine_upd_directory = dir,
                unzipped_inner_dir = dir,
                engine_temp_directory = temp,
                remotepath = "/incav2/" + engine.ToLowerInvariant(),
                licensekey = Convert.ToString(parm["LICENSEKEY"]),
                administratoremail = Convert.ToString(parm["ADMINISTRATOREMAIL"]),
                prodcode = Convert.ToString(parm["PRODCODE"]),
                prodver = Convert.ToString(parm["PRODVER"]),
                build = Convert.ToString(parm["BUILD"]),
                installID = Convert.ToString(parm["INSTALLID"]),
                user = Convert.ToString(parm["USER"]),
                password = Convert.ToString(parm["PASSWORD"]),
                proxyenabled = Convert.ToBoolean(parm["PROXYENABLED"]),
                proxyeserver = Convert.ToString(parm["PROXYSERVER"]),
                proxyport = Convert.ToString(parm["PROXYPORT"]),
                proxyauthenabled = Convert.ToBoolean(parm["PROXYAUTHENABLED"]),
                proxyuser = Convert.ToString(parm["PROXYUSER"]),
                proxypw = Convert.ToString(parm["PROXYPW"]),
                accepted_content_type = new ArrayList(),
                content_length = -1,
                stopevent = _stop,
                allDone = new ManualResetEvent(false),
            };
            // The revision file must exist and hold an integer; otherwise the run ends as
            // OtherError. Trim drops a trailing newline.
            ctx.local_version.c3version = int.Parse(File.ReadAllText(RevisionFile(dir, engine)).Trim());

            // The plug-ins read these two unchecked; the threshold defaults to the 5 hours their range requests allow.
            if (parm["USEHTTPRESUMEDIFFUPDATE"] == null)
            {
                // Only filled when absent, so caller values are kept.
                parm["USEHTTPRESUMEDIFFUPDATE"] = false;
            }
            if (parm["HTTPRESUMETIMESTAMPTHRESHOLD"] == null)
            {
                // 5 × 3600 = 18000 seconds.
                parm["HTTPRESUMETIMESTAMPTHRESHOLD"] = 5 * 3600;
            }
            return ctx;
        }

        private static string RevisionFile(string dir, string engine)
        {
            // For engine ABC this is <dir>/abc_current_revision.txt.
            return Path.Combine(dir, engine.ToLowerInvariant() + "_current_revision.txt");
        }

        /// <summary>Asks the update server for the engine's current revision, as the plug-ins ask for their files.</summary>
        private static int RemoteVersion(ref CONTEXT ctx, string engine)
        {
            // The path field for engine ABC is "/incav2/abc/abc_current_revision.txt".
            string postdata =
                "license=" + ctx.licensekey +
                "&path=" + ctx.remotepath + "/" + engine.ToLowerInvariant() + "_current_revision.txt" +
                "&email=" + ctx.administratoremail +
                "&prodcode=" + ctx.prodcode +
                "&prodver=" + ctx.prodver +
                "&build=" + ctx.build +
                "&installID=" + ctx.installID;
            using (WebClient client = new WebClient())
            {
                // Server credentials come from parm USER and PASSWORD.
                client.Credentials = new NetworkCredential(ctx.user, ctx.password);
                // The proxy address is "server:port". Without proxy authentication, the default
                // credentials are used; with the proxy disabled, requests go direct.
                client.Proxy = ctx.proxyenabled
                    ? new WebProxy(ctx.proxyeserver + ":" + ctx.proxyport)
                    {
                        Credentials = ctx.proxyauthenabled ? new NetworkCredential(ctx.proxyuser, ctx.proxypw, "") : CredentialCache.DefaultCredentials
                    }
                    : null;
                client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                // A response that is not an integer throws FormatException, which ends as
                // OtherError.
                return int.Parse(client.UploadString(UpdateUrl, postdata).Trim());
            }
        }

        private static IVendorUpdater LoadUpdater(string engine)
        {
            // The assembly name is built from the upper-cased engine, as in MEC.AutoUpdate.ABC.
            Assembly plugin = Assembly.Load("MEC.AutoUpdate." + engine);
            foreach (Type type in plugin.GetExportedTypes())
            {
                // The first exported concrete type implementing IVendorUpdater is created, so it
                // needs a public parameterless constructor.
                if (typeof(IVendorUpdater).IsAssignableFrom(type) && !type.IsAbstract)
                {
                    return (IVendorUpdater)Activator.CreateInstance(type);
                }
            }
            // Caught by DoUpdate and reported as OtherError.
            throw new TypeLoadException(plugin.GetName().Name + " holds no IVendorUpdater");
        }
    }
}
