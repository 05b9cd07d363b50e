/*
 * Downloads a run of numbered update files and hands them to an external merge program, as a
 * vendor updater plugin driven through a shared CONTEXT object. DoWork turns the local and remote
 * version numbers into a range and calls download_version for each number. It then runs merge over
 * the range, deletes every downloaded file, and reports Merged only if the merge exited with 0.
 * download_version fills the CONTEXT with the POST body, URL and file paths; DownloadFilePost then
 * either makes one POST or, with HTTP resume on, repeats Range requests until the byte count
 * matches Content-Length. The three download methods share the same checks on timestamps,
 * Content-Range and content type, and all progress, errors and final state flow back through
 * fields and parm entries of the CONTEXT passed by reference.
 */
using System;
using System.IO;
using System.Diagnostics; // Process
using System.Collections; // Hashtable,ArrayList
using System.Configuration;
using System.Reflection;     // Assembly
using System.Resources;      // ResourceManager,ResourceSet
using System.Xml.Xsl; // XslTransform
using System.Xml.XPath; // XPathDocument
using System.Text; // StringBuilder
using System.Text.RegularExpressions; // Regex
using System.Text; // ASCIIEncoding
using System.Net; // AuthenticationManager, Credentials
using System.Threading; // ManualResetEvent
using Microsoft.Win32; // Registry


using System.Timers;
using LANDETRO.Common.AutoUpdate;
using MEC.AutoUpdate.MCAFEE;

namespace MEC.AutoUpdate.VIPRE
{
    
    /// <summary>
    /// Implements the updater interface and derives from MarshalByRefObject, so an instance can be
    /// called across an application domain boundary through a proxy. It holds no instance fields:
    /// every call works only on the CONTEXT it is given, which is passed by reference down to each
    /// helper so that their writes reach the caller.
    /// </summary>
    public class Vipre : MarshalByRefObject, LANDETRO.Common.AutoUpdate.IVendorUpdater
    {
        /// <summary>
        /// Category string attached to every Trace line written by the class, so its output can be
        /// filtered as one group.
        /// </summary>
        private const string CATEGORY = "AutoUpdate";

        /// <summary>
        /// Win32 import used by GetInstanceId to read one value from an INI file; it copies at most
        /// nSize characters into the StringBuilder and falls back to lpDefault when the section or
        /// key is absent.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern UInt32 GetPrivateProfileString(
            string lpAppName,
            string lpKeyName,
            string lpDefault,
            System.Text.StringBuilder lpReturnedString,
            UInt32 nSize,
            string lpFileName);

  // Constructor
        public Vipre()
        {
        } // constructor

  /// <summary>
  /// DoWork does AU's actual work  
  /// </summary>
  /// <param name="ctx">Contains information from Antiupd Engine, and results and parameters. </param>
  /// <returns>
  /// none
  /// </returns>
  /// <remarks>
  /// Use this method to implement the actual vendor work, including downloading a package.
  /// </remarks>
        public void DoWork (ref LANDETRO.Common.AutoUpdate.CONTEXT ctx)
        {
            System.Diagnostics.Trace.WriteLine("MEC.AutoUpdate.VIPRE.Vipre.DoWork()", CATEGORY);

            // The first version to fetch is the one after the local version, and both bounds are
            // shifted down by the remote offset into the numbering used in file names. Example:
            // local c3version 105, remote c3version 108 and offset 100 give old 6 and new 8, so
            // versions 6, 7 and 8 are fetched.
            int vendor_old_version = 1 + ctx.local_version.c3version - ctx.remote_version.vendorversionnumberoffset;
            int vendor_new_version = ctx.remote_version.c3version - ctx.remote_version.vendorversionnumberoffset;

            System.Diagnostics.Trace.WriteLine("vendor_old_version: " + vendor_old_version, CATEGORY);
            System.Diagnostics.Trace.WriteLine("vendor_new_version: " + vendor_new_version, CATEGORY);

            int version;

            // When the local side is already current, new is below old (local 108, remote 108,
            // offset 100 give old 9 and new 8). In that case nothing is downloaded, yet merge
            // below still runs with that reversed range.
            if (vendor_new_version >= vendor_old_version)
            {
                for (version = vendor_old_version; version <= vendor_new_version; ++version)
                {
                    // Any failed download ends DoWork at once. Merge and the cleanup loop are
                    // skipped, so files of earlier versions in the range stay in the temp
                    // directory, and DOWNLOADFINALSTATE keeps whatever the failing download set.
                    if (!download_version(ref ctx, version))
                    {
                        return;
                    }
                }
            }

            // Runs only after every version of the range has been downloaded; its result is kept
            // so the files can be removed first and the state reported afterwards.
            bool success = merge(ref ctx, vendor_old_version, vendor_new_version);

            if (vendor_new_version >= vendor_old_version)
            {
                // Cleanup runs whether or not the merge succeeded, removing each file named after
                // a version of the range, the same names download_version saved under.
                for (int v = vendor_old_version; v <= vendor_new_version; ++v)
                {
                    delete_version(ref ctx, v);
                }

            } // if (vendor_new_version >= vendor_old_version)

            // Only a zero exit code from the merge tool marks the run as Merged; after a failed
            // merge the entry is left as it was.
            if (success)
            {
                ctx.parm["DOWNLOADFINALSTATE"] = Base.DOWNLOADFINALSTATE.Merged;
            }

        } // DoWork

  /// <summary>
  /// Init does AV dll init specific actions  
  /// </summary>
  /// <remarks>
  /// Use this method to implement the init work.
  /// </remarks>
        public bool Init ()
        {
            // No setup is needed, so initialization always reports success.
            return true;
        }

  /// <summary>
  /// Uninit does AV dll specific actions  
  /// </summary>
  /// <remarks>
  /// Use this method to implement the uninit work.
  /// </remarks>
        public void Uninit ()
        {
        } // Uninit

  /// <summary>
  /// merge runs the external merge tool on the downloaded versions r1 to r2.
  /// </summary>
  /// <param name="context">Contains information from Antiupd Engine. </param>
  /// <returns>true if the merge tool returned 0</returns>
  private bool merge (ref LANDETRO.Common.AutoUpdate.CONTEXT context, int r1, int r2)
        {
            Process process = null;
            try
            {
                // The merge program is expected in the engine's update directory under a fixed
                // file name.
                string updexe = context.engine_upd_directory + @"\updvipre.exe";

                // Builds two quoted directory arguments followed by the two bounds, so directories
                // containing spaces stay single arguments. Example: temp dir T, inner dir U, r1 6
                // and r2 8 give "T" "U" 6 8.
                string updexeparms = @"""" + context.engine_temp_directory  + @""" """ + context.unzipped_inner_dir + @""" " + r1 + " " + r2;

                System.Diagnostics.Trace.WriteLine("updavg exe: " + updexe, CATEGORY);
                System.Diagnostics.Trace.WriteLine("updvipre parm: " + updexeparms, CATEGORY);

                ProcessStartInfo procInfo = new ProcessStartInfo();
                procInfo.FileName = updexe;
                procInfo.Arguments = updexeparms;
                // The tool runs without a visible window. WaitForExit then blocks the calling
                // thread until the process ends, with no time limit, so DoWork does not continue
                // until the tool has finished.
                procInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process = Process.Start(procInfo);
                process.WaitForExit();
                System.Diagnostics.Trace.WriteLine("updvipre returned: " + process.ExitCode, CATEGORY);
                // Any exit code other than 0 counts as a failed merge.
                return (process.ExitCode == 0);
            } // try
            catch (Exception e)
            {
                // A start failure, such as a missing executable, lands here and is reported as a
                // failed merge instead of being thrown to DoWork.
                System.Diagnostics.Trace.WriteLine("error: calling updvipre exception: " + e.Message, CATEGORY);
                return false;
            } // catch
            finally
            {
                if (process != null)
                {
                    // Close releases the handle held by the Process object, whichever way the try
                    // block ended.
                    process.Close();
                }
            } // finally
        } // merge

  /// <summary>
  /// delete_version deletes the downloaded file of the given version.
  /// </summary>
  /// <param name="context">Contains information from Antiupd Engine. </param>
  private void delete_version (ref LANDETRO.Common.AutoUpdate.CONTEXT context, int version)
        {
            // Rebuilds the exact file name download_version saved under, with the version
            // zero-padded to four digits (7 becomes 0007). The two format strings must stay
            // identical or cleanup misses the files.
            string fname = String.Format("CSC39-EN-{0:D4}-I.sbr.sgn", version);
            string s = context.engine_temp_directory + @"\" + fname;
            try
            {
                // File.Delete does not throw when the file is absent, so deleting a version that
                // was never downloaded simply does nothing; other errors such as a locked file are
                // only traced.
                File.Delete(s);
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("error: failed to delete: " + s + " " + e.Message, CATEGORY);
            }
        }

  /// <summary>
  /// download_version downloads the file of the given version.
  /// </summary>
  /// <param name="context">Contains information from Antiupd Engine. </param>
  /// <returns>true on success</returns>
        private bool download_version(ref LANDETRO.Common.AutoUpdate.CONTEXT context, int version)
        {
            System.Diagnostics.Trace.WriteLine("AuDownload::download_version(" + version + ")", CATEGORY);

            // The same name is used both in the path sent to the server and for the local file, so
            // server request and disk file stay keyed by the same version number.
            string fname = String.Format("CSC39-EN-{0:D4}-I.sbr.sgn", version);

            // This flag in parm is reset to false for every version before its download starts.
            context.parm["AUUPDATEDDIFF"] = false;
    
            // The list is rebuilt for each version. The download methods compare the response
            // Content-Type against it after reducing any text/plain variant with parameters to
            // plain text/plain.
            context.accepted_content_type.Clear();
            context.accepted_content_type.Add("application/zip");
            context.accepted_content_type.Add("application/x-zip-compressed");
            context.accepted_content_type.Add("text/plain");
            context.accepted_content_type.Add("text/html");

            // Form-encoded POST body carrying the licence, the remote file path (remote path plus
            // the c4 folder plus the file name), product details and the instance id that
            // GetInstanceId reads from the registry.
            context.postdata =
                "license=" + context.licensekey +
                "&path=" + context.remotepath
                            + @"/c4/"
                + fname +
                "&email=" + context.administratoremail +
                "&prodcode=" + context.prodcode +
                "&prodver=" + context.prodver +
                "&build=" + context.build +
                "&InstallID=" + context.installID +
                "&ProductLeadId=" + GetInstanceId();
            // The request goes to a fixed host whose scheme HttpsHttpReverse flips, with a fixed
            // path appended; the file actually wanted is named only in the path field of the body.
            context.remoteurl = HttpsHttpReverse("http://update.example") + "/license/update.key";

            // The download lands in the engine temp directory. Unzip source and target are derived
            // from it, the target being that same path with .unzipped appended.
            context.localdownloadpath = context.engine_temp_directory + @"\" + fname;
            context.unzip_source_file = context.localdownloadpath;
            context.unzip_target_dir = context.unzip_source_file + ".unzipped";

            // Masks the licence key before tracing the body, so the key itself does not reach the
            // log.
            System.Diagnostics.Trace.WriteLine("postdata: " + context.postdata.Replace("license=" + context.licensekey, "license=***"), CATEGORY);
            System.Diagnostics.Trace.WriteLine("remoteurl: " + context.remoteurl, CATEGORY);
            System.Diagnostics.Trace.WriteLine("localdownloadpath: " + context.localdownloadpath, CATEGORY);
            System.Diagnostics.Trace.WriteLine("unzip_source_file: " + context.unzip_source_file, CATEGORY);
            System.Diagnostics.Trace.WriteLine("unzip_target_dir: " + context.unzip_target_dir, CATEGORY);

            // unzipped_dir is pointed at the same directory as the unzip target.
            context.unzipped_dir = context.unzip_target_dir;

            // The parm entry must hold a boxed bool, or the cast throws, and that exception is not
            // caught here and leaves DoWork. The value decides whether DownloadFilePost makes one
            // attempt or resumes with Range requests.
            context.internal_use_http_resume = (bool)context.parm["USEHTTPRESUMEDIFFUPDATE"];

            // Passing false keeps these downloads out of the AUDOWNLOADSIZE counter in parm.
            return DownloadFilePost(ref context, false);
        } // download_version(int version)

  #region DownloadFilePost
  /// <summary>
  /// DownloadFilePost posts the request data to the target server and saves the response. 
  /// </summary>
  /// <param name="context">Contains information from Antiupd Engine. </param>
  /// <returns>
  /// true on success
  /// </returns>
  /// <remarks>
  /// Use this method to post the request data to the target server, and then save the response to the local temp directory.
  /// </remarks>
        private bool DownloadFilePost(ref LANDETRO.Common.AutoUpdate.CONTEXT context, bool update_downloadcount)
        {
            // Both fields must start fresh for each file. bytes_received_total drives the Range
            // offset and the completeness check, and download_first_part chooses POST versus GET
            // and file create versus append.
            context.bytes_received_total = 0;
            context.download_first_part = true;

            if (!context.internal_use_http_resume)
            {
                // Without resume, a single POST either delivers the file or fails; no comparison
                // with Content-Length is made on this path.
                return DownloadFilePost2(ref context, update_downloadcount);
            }
            else
            {
                bool done = false;
                bool result = false;

                // done is never set, so the loop ends only through one of the breaks below.
                while (!done)
                {
                    // Only the first request is the POST. Later rounds are GETs to the URI the
                    // first response came from, asking for the bytes after those already saved.
                    if (context.download_first_part)
                    {
                        result = DownloadFilePost2(ref context, update_downloadcount);
                    }
                    else
                    {
                        result = DownloadFileDirect(ref context, update_downloadcount);
                    }

                    // ContentLength is -1 when the header was missing. The loop then cannot tell
                    // whether the file is complete and returns the last attempt's result as it
                    // stands.
                    if (context.content_length == -1)
                    {
                        // No Content-Length in header -->
                        // Could not determine length of download, and whether we need to resume a partial download
                        break;
                    }

                    // Compared against the running total across all attempts. Example: 10000 bytes
                    // are announced and the POST breaks off after 6000, so the totals differ and
                    // the next round asks from byte 6000; a GET returning the remaining 4000 makes
                    // the total 10000 and the loop ends with that GET's result. The check ignores
                    // result, so a failed attempt that still received bytes leads to another
                    // round.
                    if (context.content_length == context.bytes_received_total)
                    {
                        // entire content downloaded already. no need for further resume attempts
                        break;
                    }
                    else
                    {
                        // context.content_length != context.bytes_received_total

                        if (context.bytes_received_in_last_request == 0)
                        {
                            // we got no data on last Range request --> no use to continue
                            result = false;
                            // A round that received no bytes cannot make progress, so resuming
                            // stops here instead of repeating the same request forever.
                            break; // done
                        }

                        // did user ask to stop?
                        if (context.stopevent.WaitOne(0, false) == true)
                        {
                            // The stop event is polled without waiting, once between rounds; a
                            // stop set here abandons the download with false.
                            result = false;
                            break; // done
                        }

                        // we got some data on last Range request
                        // but we didn't get complete content yet -->
                        // that means this was a incomplete partial download and we'll have to request more...
                        context.download_first_part = false;
                    }
                    // another round: try to download rest with Range request!
                } // while(!done)

                // Carries the outcome of the last attempt, or false when resuming was abandoned
                // for lack of progress or a stop request.
                return result;
            }
        } // DownloadFilePost

  /// <summary>
  /// DownloadFilePost2 
  /// </summary>
  /// <param name="context">Contains information from Antiupd Engine. </param>
  /// <returns>
  /// true on success
  /// </returns>
        private bool DownloadFilePost2(ref LANDETRO.Common.AutoUpdate.CONTEXT context, bool update_downloadcount)
        {
            System.Diagnostics.Trace.WriteLine("AuDownload::DownloadFilePost()", CATEGORY);

            // Counts only this request's bytes; DownloadFilePost reads it to tell whether a round
            // made progress.
            context.bytes_received_in_last_request = 0;
            BinaryWriter streamWriter = null;
            BinaryReader streamReader = null;
            HttpWebResponse response = null;

            try
            {
                // Fixed address for which the same user and password are also registered below,
                // once in each scheme.
                string proxy_first_addr = "http://update.example";

                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(context.remoteurl);

                // Basic credentials are registered for the request URL, the fixed address and its
                // scheme-flipped form, so the same user and password answer a challenge from any
                // of these URIs.
                CredentialCache mycache = new CredentialCache();
                mycache.Add(new Uri(context.remoteurl), "Basic", new NetworkCredential(context.user, context.password));
                mycache.Add(new Uri(proxy_first_addr), "Basic", new NetworkCredential(context.user, context.password));
                mycache.Add(new Uri(HttpsHttpReverse(proxy_first_addr)), "Basic", new NetworkCredential(context.user, context.password));
                request.Credentials = mycache;
                // PreAuthenticate lets later requests to the same URIs send the Authorization
                // header without waiting for another challenge.
                request.PreAuthenticate = true;

                if (context.proxyenabled)
                {
                    // The proxy address is host and port joined with a colon. When proxy
                    // authentication is off, the process's default credentials are offered to the
                    // proxy instead.
                    WebProxy wp = new WebProxy(context.proxyeserver + ":" + context.proxyport);
                    if (context.proxyauthenabled)
                    {
                        // Explicit proxy credentials are sent with an empty domain.
                        NetworkCredential nc = new NetworkCredential(context.proxyuser, context.proxypw, "");
                        wp.Credentials = nc;
                    }
                    else
                    {
                        wp.Credentials = CredentialCache.DefaultCredentials;
                    }
                    request.Proxy = wp;
                }
                else
                {
                    //disable automatic proxy detection (which can take a while and block upgrade thread)
                    request.Proxy = GlobalProxySelection.GetEmptyWebProxy();
                }

                // RequestState carries the request and the POST body to ReadCallback, which writes
                // the body on another thread.
                RequestState myRequestState = new RequestState(ref context);
                myRequestState.Request = request;

                request.ContentType = "application/x-www-form-urlencoded";
                myRequestState.PostData = context.postdata;
                myRequestState.Request.Method = "POST";
                myRequestState.Request.ContentType = "application/x-www-form-urlencoded";
                // Adds a Range header only when resuming. AddRange with a single int asks for the
                // bytes from that offset to the end; a total above Int32.MaxValue makes
                // Convert.ToInt32 throw, which the general catch reports as OtherError.
                if (context.internal_use_http_resume && !context.download_first_part)
                {
                    request.AddRange(Convert.ToInt32(context.bytes_received_total));
                }

                // The event is reset before the request starts, so the wait below blocks until
                // ReadCallback has written the body and set it. ReadCallback sets it in its
                // finally block, so this also happens after a failure in the callback.
                myRequestState.allDone.Reset();
                // Start the asynchronous request.
                System.Diagnostics.Trace.WriteLine("Starting async request", CATEGORY);
                request.BeginGetRequestStream(new AsyncCallback(ReadCallback), myRequestState);
                System.Diagnostics.Trace.WriteLine("async request started, waiting for response", CATEGORY);

                // Wait for the request to complete.
                myRequestState.allDone.WaitOne();

                System.Diagnostics.Trace.WriteLine("getting response", CATEGORY);
                // GetResponse runs only after the body was written. A 4xx or 5xx status throws
                // WebException here, which the catch below handles.
                response = (HttpWebResponse)request.GetResponse();
                System.Diagnostics.Trace.WriteLine("got reponse", CATEGORY);

                // response as object which can contains various info
                context.http_status_code = response.StatusCode;
                System.Diagnostics.Trace.WriteLine("StatusCode: " + response.StatusCode, CATEGORY);

                System.Diagnostics.Trace.WriteLine("Last modified: " + response.LastModified.ToString(), CATEGORY);

                // The first part records the server's Last-Modified so that later parts can be
                // compared with it.
                if (context.download_first_part)
                {
                    context.last_modified_first_part = response.LastModified;
                }
                else // if(context.internal_use_http_resume && !context.download_first_part)
                {
                    context.last_modified_last_part = response.LastModified;
                    // A resumed part is accepted only if its Last-Modified lies within
                    // HTTPRESUMETIMESTAMPTHRESHOLD seconds of the first part's, so parts of two
                    // different file builds are not joined. Example: with a threshold of 60, parts
                    // 120 seconds apart fail. The parm entry must hold a boxed int. This early
                    // return, like the range checks below, leaves DOWNLOADFINALSTATE unset.
                    TimeSpan span = context.last_modified_last_part.Subtract(context.last_modified_first_part);
                    if (Math.Abs(Convert.ToInt32(span.TotalSeconds)) > (int)context.parm["HTTPRESUMETIMESTAMPTHRESHOLD"])
                    {
                        System.Diagnostics.Trace.WriteLine("time difference too large (" + Math.Abs(Convert.ToInt32(span.TotalSeconds)) + " seconds)", CATEGORY);
                        return false;
                    }
                } // if(context.internal_use_http_resume && !context.download_first_part)
                // Cleared first, so a response without the header leaves no stale value from an
                // earlier part.
                context.content_range = "";
                foreach (string key in response.Headers.Keys)
                {
                    if (key == "Content-Range")
                    {
                        context.content_range = response.Headers[key];
                        System.Diagnostics.Trace.WriteLine("Content-Range: " + context.content_range, CATEGORY);

                        long start;
                        long end;
                        long total;

                        // Example: "bytes 6000-9999/10000" after 6000 saved bytes and a first-part
                        // length of 10000 passes both checks. A total of 12000 or a start of 5000
                        // ends the attempt with false, and so does a header the parser cannot
                        // read.
                        if (parse_content_range(context.content_range, out start, out end, out total))
                        {
                            if (total != context.content_length)
                            {
                                System.Diagnostics.Trace.WriteLine("warning: content length mismatch, got " + total + ", expetected " + context.content_length, CATEGORY);
                                return false;
                            }
                        
                            if (start == context.bytes_received_total)
                            {
                                // ok
                            }
                            else
                            {
                                System.Diagnostics.Trace.WriteLine("warning: range position mismatch, got " + start + ", expected " + context.bytes_received_total, CATEGORY);
                                return false;
                            }
                        }
                        else
                        {
                            return false;
                        }

                        // Only the first Content-Range header found is examined.
                        break;
                    }
                } // foreach (string key in response.Headers.Keys)
            
                System.Diagnostics.Trace.WriteLine("response URI: " + response.ResponseUri, CATEGORY);

                // Remembered as the target for later GETs in DownloadFileDirect, so a redirect
                // that the POST followed is reused for resumed parts.
                context.content_uri = response.ResponseUri.ToString();
                // The expected length is fixed by the first part only, because later parts report
                // just their remaining bytes.
                if (context.download_first_part)
                {
                    context.content_length = response.ContentLength;
                }

                string contentType = response.ContentType;

                System.Diagnostics.Trace.WriteLine("Content-Length: " + response.ContentLength, CATEGORY);
            
            
                // Drops parameters such as a charset, so "text/plain; charset=..." matches the
                // list; every other type must match an accepted entry exactly.
                if(contentType.StartsWith("text/plain"))
                {
                    contentType = "text/plain";
                }

                // A rejected type is reported as ContentTypeError, with the status code and raw
                // type in the error text, and nothing is written to disk.
                if (!context.accepted_content_type.Contains(contentType))
                {
                    // unexpected ContentType!
                    System.Diagnostics.Trace.WriteLine("error: unexpected ContentType: " + response.ContentType, CATEGORY);
                    System.Diagnostics.Trace.WriteLine("error: StatusCode: " + (int)response.StatusCode, CATEGORY);
                    context.parm["DOWNLOADFINALSTATE"] = Base.DOWNLOADFINALSTATE.ContentTypeError;
                    context.parm["DOWNLOADFINALSTATEERROR"] = "Status: " +
                        (int)response.StatusCode + " ContentType: " + response.ContentType;
                    return false;
                }

                streamReader = new BinaryReader(response.GetResponseStream());
                FileStream fs = null;

                // Resumed parts append after the bytes already saved. A first part uses Create,
                // which truncates any leftover file of the same name.
                if (context.internal_use_http_resume && !context.download_first_part)
                {
                    fs = new FileStream(context.localdownloadpath, FileMode.Append);
                    streamWriter = new BinaryWriter(fs);
                }
                else
                {
                    fs = new FileStream(context.localdownloadpath, FileMode.Create);
                    streamWriter = new BinaryWriter(fs);
                } // if (context.internal_use_http_resume && !context.download_first_part)

                // Copies in 8192-byte chunks until Read returns 0 at the end of the response body.
                byte[] buf = new byte[8192];


                int count = streamReader.Read(buf, 0, 8192);
                while (count > 0)
                {
                    streamWriter.Write(buf, 0, count);

                    // Counters rise after each chunk is handed to the writer, so after a read
                    // exception they still match what was written, which the resume loop uses as
                    // the next offset.
                    context.bytes_received_total += count;
                    context.bytes_received_in_last_request += count;

                    if (update_downloadcount)
                    {
                        // Only when asked, the running download size in parm is increased by the
                        // chunk; the entry must already hold a boxed long.
                        long downloadsize = (long)context.parm["AUDOWNLOADSIZE"];
                        downloadsize += Convert.ToInt64(count);
                        context.parm["AUDOWNLOADSIZE"] = downloadsize;
                    }

                    count = streamReader.Read(buf, 0, 8192);

                    // did user ask to stop?
                    if (context.stopevent.WaitOne(0, false) == true)
                    {
                        System.Diagnostics.Trace.WriteLine("Stop requested", CATEGORY);
                        // Stop is checked after each read. Returning false here leaves the partial
                        // file in place and sets no DOWNLOADFINALSTATE.
                        return false;
                    }
                } // while

                // After Async write data, wait for the operation to complete.
                context.allDone.WaitOne();

                response.Close();
                        
                return true; // success

            } // try
            catch (WebException web)
            {
                // A ProtocolError carries the server's response, so its status code and
                // description can be reported.
                if (web.Status == WebExceptionStatus.ProtocolError)
                {
                    // A 417 Expectation Failed answer is retried once with the synchronous variant
                    // that turns off the Expect: 100-continue header. That variant has no 417
                    // retry of its own, so the retry cannot repeat.
                    if (((HttpWebResponse)web.Response).StatusCode == HttpStatusCode.ExpectationFailed)
                    {
                        // proxy wants "Expect100Continue" to be turned off (Expect100Continue = false)
                        System.Diagnostics.Trace.WriteLine("expectation failed", CATEGORY);
                        return DownloadFilePost2_NoExpect100Continue(ref context, update_downloadcount);
                    }

                    System.Diagnostics.Trace.WriteLine("error: Protocol error", CATEGORY);
                    System.Diagnostics.Trace.WriteLine("error: Status: " + (int)((HttpWebResponse)web.Response).StatusCode, CATEGORY);
                    if (((HttpWebResponse)web.Response).StatusDescription != null)
                    {
                        System.Diagnostics.Trace.WriteLine("error: Status Description: " + ((HttpWebResponse)web.Response).StatusDescription, CATEGORY);
                    }
                    // The final state and the status code plus description in the error text tell
                    // the engine the server refused the request.
                    context.parm["DOWNLOADFINALSTATE"] = Base.DOWNLOADFINALSTATE.ProtocolError;
                    context.parm["DOWNLOADFINALSTATEERROR"] = "Server response: " + (int)((HttpWebResponse)web.Response).StatusCode + " " +
                        (((HttpWebResponse)web.Response).StatusDescription != null ? ((HttpWebResponse)web.Response).StatusDescription : "");
                }
                else
                {
                    System.Diagnostics.Trace.WriteLine("error: Status: " + web.Status, CATEGORY);
                    System.Diagnostics.Trace.WriteLine("error:  " + web.ToString(), CATEGORY);
                    // Failures without a server response, such as name resolution or connection
                    // errors, are recorded as WebRequestError with the exception message.
                    context.parm["DOWNLOADFINALSTATE"] = Base.DOWNLOADFINALSTATE.WebRequestError;
                    context.parm["DOWNLOADFINALSTATEERROR"] = web.Message;
                }
                
                return false;
            } // catch
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("error: DownloadFilePost2() exception: " + e.ToString(), CATEGORY);
                // Any other exception, including IO errors on the local file or a failed cast of a
                // parm entry, is reported as OtherError.
                context.parm["DOWNLOADFINALSTATE"] = Base.DOWNLOADFINALSTATE.OtherError;
                context.parm["DOWNLOADFINALSTATEERROR"] = e.Message;
                return false;
            } // catch
            finally
            {
                // The writer is closed first, which flushes and closes the file stream; then the
                // reader and response are closed, on the early-return paths as well.
                if (streamWriter != null)
                {
                    streamWriter.Close();
                }
                if (streamReader != null)
                {
                    streamReader.Close();
                }
                if (response != null)
                {
                    response.Close();
                }
            } // finally
        } // DownloadFilePost2

        /// <summary>
        /// Same steps, checks and result handling as DownloadFilePost2, but the body is written
        /// synchronously and Expect100Continue is switched off, for a server or proxy that answered
        /// 417.
        /// </summary>
        private bool DownloadFilePost2_NoExpect100Continue(ref LANDETRO.Common.AutoUpdate.CONTEXT context, bool update_downloadcount)
        {
            System.Diagnostics.Trace.WriteLine("AuDownload::DownloadFilePost2_NoExpect100Continue()", CATEGORY);

            context.bytes_received_in_last_request = 0;
            BinaryWriter streamWriter = null;
            BinaryReader streamReader = null;
            HttpWebResponse response = null;

            try
            {
                string proxy_first_addr = "http://update.example";

                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(context.remoteurl);

                CredentialCache mycache = new CredentialCache();
                mycache.Add(new Uri(context.remoteurl), "Basic", new NetworkCredential(context.user, context.password));
                mycache.Add(new Uri(proxy_first_addr), "Basic", new NetworkCredential(context.user, context.password));
                mycache.Add(new Uri(HttpsHttpReverse(proxy_first_addr)), "Basic", new NetworkCredential(context.user, context.password));
                request.Credentials = mycache;
                request.PreAuthenticate = true;

                if (context.proxyenabled)
                {
                    WebProxy wp = new WebProxy(context.proxyeserver + ":" + context.proxyport);
                    if (context.proxyauthenabled)
                    {
                        NetworkCredential nc = new NetworkCredential(context.proxyuser, context.proxypw, "");
                        wp.Credentials = nc;
                    }
                    else
                    {
                        wp.Credentials = CredentialCache.DefaultCredentials;
                    }
                    request.Proxy = wp;
                }
                else
                {
                    //disable automatic proxy detection (which can take a while and block upgrade thread)
                    request.Proxy = GlobalProxySelection.GetEmptyWebProxy();
                }


                request.ContentType = "application/x-www-form-urlencoded";
                request.Method = "POST";

                request.ContentType = "application/x-www-form-urlencoded";

                // ServicePoint is shared by the requests this process makes to the same host, so
                // the setting also applies to later requests there.
                request.ServicePoint.Expect100Continue = false;

                // write post data
                StreamWriter databody = new StreamWriter(request.GetRequestStream());
                // StreamWriter writes the body as UTF-8, while the asynchronous path encodes it as
                // ASCII; for a body of plain ASCII text both give the same bytes.
                databody.Write(context.postdata);
                // Closing the writer closes the request stream, which completes the body before
                // GetResponse is called.
                databody.Close();


                if (context.internal_use_http_resume && !context.download_first_part)
                {
                    request.AddRange(Convert.ToInt32(context.bytes_received_total));
                }

                // read response
                response = (HttpWebResponse)request.GetResponse();
                System.Diagnostics.Trace.WriteLine("got reponse", CATEGORY);

                // response as object which can contains various info
                context.http_status_code = response.StatusCode;
                System.Diagnostics.Trace.WriteLine("StatusCode: " + response.StatusCode, CATEGORY);

                System.Diagnostics.Trace.WriteLine("Last modified: " + response.LastModified.ToString(), CATEGORY);

                if (context.download_first_part)
                {
                    context.last_modified_first_part = response.LastModified;
                }
                else // if(context.internal_use_http_resume && !context.download_first_part)
                {
                    context.last_modified_last_part = response.LastModified;
                    TimeSpan span = context.last_modified_last_part.Subtract(context.last_modified_first_part);
                    // Same timestamp rule as the asynchronous variant: more than
                    // HTTPRESUMETIMESTAMPTHRESHOLD seconds between first and later part ends the
                    // attempt.
                    if (Math.Abs(Convert.ToInt32(span.TotalSeconds)) > (int)context.parm["HTTPRESUMETIMESTAMPTHRESHOLD"])
                    {
                        System.Diagnostics.Trace.WriteLine("time difference too large (" + Math.Abs(Convert.ToInt32(span.TotalSeconds)) + " seconds)", CATEGORY);
                        return false;
                    }
                } // if(context.internal_use_http_resume && !context.download_first_part)
                context.content_range = "";
                foreach (string key in response.Headers.Keys)
                {
                    if (key == "Content-Range")
                    {
                        context.content_range = response.Headers[key];
                        System.Diagnostics.Trace.WriteLine("Content-Range: " + context.content_range, CATEGORY);

                        long start;
                        long end;
                        long total;

                        // Same Content-Range rule: total must equal the first part's length and
                        // start must equal the bytes already saved.
                        if (parse_content_range(context.content_range, out start, out end, out total))
                        {
                            if (total != context.content_length)
                            {
                                System.Diagnostics.Trace.WriteLine("warning: content length mismatch, got " + total + ", expetected " + context.content_length, CATEGORY);
                                return false;
                            }

                            if (start == context.bytes_received_total)
                            {
                                // ok
                            }
                            else
                            {
                                System.Diagnostics.Trace.WriteLine("warning: range position mismatch, got " + start + ", expected " + context.bytes_received_total, CATEGORY);
                                return false;
                            }
                        }
                        else
                        {
                            return false;
                        }

                        break;
                    }
                } // foreach (string key in response.Headers.Keys)
            
                System.Diagnostics.Trace.WriteLine("response URI: " + response.ResponseUri, CATEGORY);

                context.content_uri = response.ResponseUri.ToString();
                // As in the other methods, only the first part sets the expected length.
                if (context.download_first_part)
                {
                    context.content_length = response.ContentLength;
                }

                string contentType = response.ContentType;

                System.Diagnostics.Trace.WriteLine("Content-Length: " + response.ContentLength, CATEGORY);
            
            
                if(contentType.StartsWith("text/plain"))
                {
                    contentType = "text/plain";
                }

                if (!context.accepted_content_type.Contains(contentType))
                {
                    // unexpected ContentType!
                    System.Diagnostics.Trace.WriteLine("error: unexpected ContentType: " + response.ContentType, CATEGORY);
                    System.Diagnostics.Trace.WriteLine("error: StatusCode: " + (int)response.StatusCode, CATEGORY);
                    context.parm["DOWNLOADFINALSTATE"] = Base.DOWNLOADFINALSTATE.ContentTypeError;
                    context.parm["DOWNLOADFINALSTATEERROR"] = "Status: " +
                        (int)response.StatusCode + " ContentType: " + response.ContentType;
                    return false;
                }

                streamReader = new BinaryReader(response.GetResponseStream());
                FileStream fs = null;

                // Append for resumed parts, Create (truncating) for the first part.
                if (context.internal_use_http_resume && !context.download_first_part)
                {
                    fs = new FileStream(context.localdownloadpath, FileMode.Append);
                    streamWriter = new BinaryWriter(fs);
                }
                else
                {
                    fs = new FileStream(context.localdownloadpath, FileMode.Create);
                    streamWriter = new BinaryWriter(fs);
                } // if (context.internal_use_http_resume && !context.download_first_part)

                byte[] buf = new byte[8192];


                int count = streamReader.Read(buf, 0, 8192);
                while (count > 0)
                {
                    streamWriter.Write(buf, 0, count);

                    context.bytes_received_total += count;
                    context.bytes_received_in_last_request += count;

                    if (update_downloadcount)
                    {
                        long downloadsize = (long)context.parm["AUDOWNLOADSIZE"];
                        downloadsize += Convert.ToInt64(count);
                        context.parm["AUDOWNLOADSIZE"] = downloadsize;
                    }

                    count = streamReader.Read(buf, 0, 8192);

                    // did user ask to stop?
                    if (context.stopevent.WaitOne(0, false) == true)
                    {
                        System.Diagnostics.Trace.WriteLine("Stop requested", CATEGORY);
                        return false;
                    }
                } // while

                // After Async write data, wait for the operation to complete.
                context.allDone.WaitOne();

                response.Close();
                        
                return true; // success

            } // try
            catch (WebException web)
            {
                // No 417 check here, so a second Expectation Failed is reported as an ordinary
                // ProtocolError.
                if (web.Status == WebExceptionStatus.ProtocolError)
                {
                    System.Diagnostics.Trace.WriteLine("error: Protocol error", CATEGORY);
                    System.Diagnostics.Trace.WriteLine("error: Status: " + (int)((HttpWebResponse)web.Response).StatusCode, CATEGORY);
                    if (((HttpWebResponse)web.Response).StatusDescription != null)
                    {
                        System.Diagnostics.Trace.WriteLine("error: Status Description: " + ((HttpWebResponse)web.Response).StatusDescription, CATEGORY);
                    }
                    context.parm["DOWNLOADFINALSTATE"] = Base.DOWNLOADFINALSTATE.ProtocolError;
                    context.parm["DOWNLOADFINALSTATEERROR"] = "Server response: " + (int)((HttpWebResponse)web.Response).StatusCode + " " +
                        (((HttpWebResponse)web.Response).StatusDescription != null ? ((HttpWebResponse)web.Response).StatusDescription : "");
                }
                else
                {
                    System.Diagnostics.Trace.WriteLine("error: Status: " + web.Status, CATEGORY);
                    System.Diagnostics.Trace.WriteLine("error: Message: " + web.ToString(), CATEGORY);
                    context.parm["DOWNLOADFINALSTATE"] = Base.DOWNLOADFINALSTATE.WebRequestError;
                    context.parm["DOWNLOADFINALSTATEERROR"] = web.Message;
                }

                return false;
            } // catch
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("error: DownloadFilePost2_NoExpect100Continue() exception: " + e.ToString(), CATEGORY);
                context.parm["DOWNLOADFINALSTATE"] = Base.DOWNLOADFINALSTATE.OtherError;
                context.parm["DOWNLOADFINALSTATEERROR"] = e.Message;
                return false;
            } // catch 
            finally
            {
                if (streamWriter != null)
                {
                    streamWriter.Close();
                }
                if (streamReader != null)
                {
                    streamReader.Close();
                }
                if (response != null)
                {
                    response.Close();
                }
            } // finally
        } // DownloadFilePost2_NoExpect100Continue

        /// <summary>
        /// DownloadFileDirect 
        /// </summary>
        /// <param name="context">Contains information from Antiupd Engine. </param>
        /// <returns>
        /// true on success
        /// </returns>
        private bool DownloadFileDirect(ref LANDETRO.Common.AutoUpdate.CONTEXT context, bool update_downloadcount)
        {
            // Fetches the remaining bytes of a file with a GET to content_uri; the resume loop
            // calls it for every round after the first POST.
            System.Diagnostics.Trace.WriteLine("AuDownload::DownloadFileDirect()", CATEGORY);

            context.bytes_received_in_last_request = 0;
            BinaryWriter streamWriter = null;
            BinaryReader streamReader = null;
            HttpWebResponse response = null;

            try
            {
                string proxy_first_addr = "http://update.example";

                // Uses the URI the first response came from, not remoteurl, and sends no body.
                // Credentials are still keyed by remoteurl and the fixed address.
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(context.content_uri);

                CredentialCache mycache = new CredentialCache();
                mycache.Add(new Uri(context.remoteurl), "Basic", new NetworkCredential(context.user, context.password));
                mycache.Add(new Uri(proxy_first_addr), "Basic", new NetworkCredential(context.user, context.password));
                mycache.Add(new Uri(HttpsHttpReverse(proxy_first_addr)), "Basic", new NetworkCredential(context.user, context.password));
                request.Credentials = mycache;
                request.PreAuthenticate = true;

                if (context.proxyenabled)
                {
                    WebProxy wp = new WebProxy(context.proxyeserver + ":" + context.proxyport);
                    if (context.proxyauthenabled)
                    {
                        NetworkCredential nc = new NetworkCredential(context.proxyuser, context.proxypw, "");
                        wp.Credentials = nc;
                    }
                    else
                    {
                        wp.Credentials = CredentialCache.DefaultCredentials;
                    }
                    request.Proxy = wp;
                }
                else
                {
                    //disable automatic proxy detection (which can take a while and block upgrade thread)
                    request.Proxy = GlobalProxySelection.GetEmptyWebProxy();
                }

                if (context.internal_use_http_resume && !context.download_first_part)
                {
                    // Asks for the bytes from the saved total to the end; for example 6000 saved
                    // bytes request 6000 onward.
                    request.AddRange(Convert.ToInt32(context.bytes_received_total));
                }

                request.Method = "GET";

                // read response
                response = (HttpWebResponse)request.GetResponse();
                System.Diagnostics.Trace.WriteLine("got reponse", CATEGORY);

                // response as object which can contains various info
                context.http_status_code = response.StatusCode;
                System.Diagnostics.Trace.WriteLine("StatusCode: " + response.StatusCode, CATEGORY);

                System.Diagnostics.Trace.WriteLine("Last modified: " + response.LastModified.ToString(), CATEGORY);

                if (context.download_first_part)
                {
                    context.last_modified_first_part = response.LastModified;
                }
                else // if(context.internal_use_http_resume && !context.download_first_part)
                {
                    context.last_modified_last_part = response.LastModified;
                    TimeSpan span = context.last_modified_last_part.Subtract(context.last_modified_first_part);
                    // This method uses the hours component of the span instead of the seconds
                    // threshold in parm. Example: parts 3 hours apart pass, 7 hours apart fail.
                    if (Math.Abs(span.Hours) > 5)
                    {
                        System.Diagnostics.Trace.WriteLine("time difference too large (" + Math.Abs(span.Hours) + " hours)", CATEGORY);
                        return false;
                    }
                    // A resumed part must come back as 206 Partial Content. A 200 would carry the
                    // whole file from the start, and appending it after the saved bytes would
                    // corrupt the download, so it is refused.
                    if (response.StatusCode != HttpStatusCode.PartialContent)
                    {
                        System.Diagnostics.Trace.WriteLine("warning: range request not honoured, StatusCode: " + response.StatusCode, CATEGORY);
                        return false;
                    }
                } // if(context.internal_use_http_resume && !context.download_first_part)
                context.content_range = "";
                // Same Content-Range checks as the POST methods against the expected length and
                // the saved byte count.
                foreach (string key in response.Headers.Keys)
                {
                    if (key == "Content-Range")
                    {
                        context.content_range = response.Headers[key];
                        System.Diagnostics.Trace.WriteLine("Content-Range: " + context.content_range, CATEGORY);

                        long start;
                        long end;
                        long total;

                        if (parse_content_range(context.content_range, out start, out end, out total))
                        {
                            if (total != context.content_length)
                            {
                                System.Diagnostics.Trace.WriteLine("warning: content length mismatch, got " + total + ", expetected " + context.content_length, CATEGORY);
                                return false;
                            }
                        
                            if (start == context.bytes_received_total)
                            {
                                // ok
                            }
                            else
                            {
                                System.Diagnostics.Trace.WriteLine("warning: range position mismatch, got " + start + ", expected " + context.bytes_received_total, CATEGORY);
                                return false;
                            }
                        }
                        else
                        {
                            return false;
                        }

                        break;
                    }
                } // foreach (string key in response.Headers.Keys)
            
                System.Diagnostics.Trace.WriteLine("response URI: " + response.ResponseUri, CATEGORY);

                // Only a first part sets the expected length.
                if (context.download_first_part)
                {
                    context.content_length = response.ContentLength;
                }

                string contentType = response.ContentType;

                System.Diagnostics.Trace.WriteLine("Content-Length: " + response.ContentLength, CATEGORY);
            
            
                if(contentType.StartsWith("text/plain"))
                {
                    contentType = "text/plain";
                }

                if (!context.accepted_content_type.Contains(contentType))
                {
                    // unexpected ContentType!
                    System.Diagnostics.Trace.WriteLine("error: unexpected ContentType: " + response.ContentType, CATEGORY);
                    System.Diagnostics.Trace.WriteLine("error: StatusCode: " + (int)response.StatusCode, CATEGORY);
                    context.parm["DOWNLOADFINALSTATE"] = Base.DOWNLOADFINALSTATE.ContentTypeError;
                    context.parm["DOWNLOADFINALSTATEERROR"] = "Status: " +
                        (int)response.StatusCode + " ContentType: " + response.ContentType;
                    return false;
                }

                streamReader = new BinaryReader(response.GetResponseStream());
                FileStream fs = null;


                // Append for resumed parts, Create (truncating) for a first part.
                if (context.internal_use_http_resume && !context.download_first_part)
                {
                    fs = new FileStream(context.localdownloadpath, FileMode.Append);
                    streamWriter = new BinaryWriter(fs);
                }
                else
                {
                    fs = new FileStream(context.localdownloadpath, FileMode.Create);
                    streamWriter = new BinaryWriter(fs);
                } // if (context.internal_use_http_resume && !context.download_first_part)

                byte[] buf = new byte[8192];


                int count = streamReader.Read(buf, 0, 8192);
                while (count > 0)
                {
                    streamWriter.Write(buf, 0, count);

                    context.bytes_received_total += count;
                    context.bytes_received_in_last_request += count;

                    if (update_downloadcount)
                    {
                        long downloadsize = (long)context.parm["AUDOWNLOADSIZE"];
                        downloadsize += Convert.ToInt64(count);
                        context.parm["AUDOWNLOADSIZE"] = downloadsize;
                    }

                    count = streamReader.Read(buf, 0, 8192);

                    // did user ask to stop?
                    if (context.stopevent.WaitOne(0, false) == true)
                    {
                        System.Diagnostics.Trace.WriteLine("Stop requested", CATEGORY);
                        return false;
                    }
                } // while

                // After Async write data, wait for the operation to complete.
                context.allDone.WaitOne();

                response.Close();
                        
                return true; // success

            } // try
            catch (WebException web)
            {
                // Unlike DownloadFilePost2, no 417 retry is made here; every protocol error is
                // reported directly.
                System.Diagnostics.Trace.WriteLine("error: Web request error", CATEGORY);
                if (web.Status == WebExceptionStatus.ProtocolError)
                {
                    System.Diagnostics.Trace.WriteLine("error: Protocol error", CATEGORY);
                    System.Diagnostics.Trace.WriteLine("error: Status: " + (int)((HttpWebResponse)web.Response).StatusCode, CATEGORY);
                    if (((HttpWebResponse)web.Response).StatusDescription != null)
                    {
                        System.Diagnostics.Trace.WriteLine("error: Status Description: " + ((HttpWebResponse)web.Response).StatusDescription, CATEGORY);
                    }
                    context.parm["DOWNLOADFINALSTATE"] = Base.DOWNLOADFINALSTATE.ProtocolError;
                    context.parm["DOWNLOADFINALSTATEERROR"] = "Server response: " + (int)((HttpWebResponse)web.Response).StatusCode + " " +
                        (((HttpWebResponse)web.Response).StatusDescription != null ? ((HttpWebResponse)web.Response).StatusDescription : "");
                }
                else
                {
                    System.Diagnostics.Trace.WriteLine("error: Status: " + web.Status, CATEGORY);
                    System.Diagnostics.Trace.WriteLine("error: Message: " + web.ToString(), CATEGORY);
                    context.parm["DOWNLOADFINALSTATE"] = Base.DOWNLOADFINALSTATE.WebRequestError;
                    context.parm["DOWNLOADFINALSTATEERROR"] = web.Message;
                }

                return false;
            } // catch
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("error: DownloadFilePost2() exception: " + e.ToString(), CATEGORY);
                context.parm["DOWNLOADFINALSTATE"] = Base.DOWNLOADFINALSTATE.OtherError;
                context.parm["DOWNLOADFINALSTATEERROR"] = e.Message;
                return false;
            } // catch
            finally
            {
                if (streamWriter != null)
                {
                    streamWriter.Close();
                }
                if (streamReader != null)
                {
                    streamReader.Close();
                }
                if (response != null)
                {
                    response.Close();
                }
            } // finally
        } // DownloadFileDirect
        #endregion

        #region Asynchronous request
        /// <summary>
        /// Runs on a thread-pool thread once the request stream is ready, writes the ASCII-encoded
        /// POST body into it and then releases the thread waiting in DownloadFilePost2.
        /// </summary>
        private static void ReadCallback(IAsyncResult asynchronousResult)
        {
            System.Diagnostics.Trace.WriteLine("ReadCallback()", CATEGORY);
            Stream streamResponse = null;
            ManualResetEvent ev = null;

            try
            {
                RequestState myRequestState = (RequestState) asynchronousResult.AsyncState;
                WebRequest myWebRequest = myRequestState.Request;
                // The event is taken out before anything that can throw, so finally can set it and
                // release the waiting thread.
                ev = myRequestState.allDone;

                // End the Asynchronous RequestStream

                streamResponse = myWebRequest.EndGetRequestStream(asynchronousResult);

                string postData = myRequestState.PostData;
                ASCIIEncoding encoding = new ASCIIEncoding();
                byte[] byteArray = encoding.GetBytes(postData);
                // The byte count passed is the string length; ASCII encodes each character as one
                // byte, so both counts agree.
                streamResponse.Write(byteArray, 0, postData.Length);
            
            
            } // try
            catch (Exception e)
            {
                // Errors are only traced; the waiting thread is still released and goes on to
                // GetResponse.
                System.Diagnostics.Trace.WriteLine("error: ReadCallback exception:" + e.Message, CATEGORY);
            } // catch
            finally
            {
                if (streamResponse != null)
                {
                    // Closing the request stream completes the body so the response can be read.
                    streamResponse.Close();
                }
                if(ev != null)
                {
                    ev.Set();
                }
            } // finally
        } // ReadCallback
        #endregion

        private bool parse_content_range(string s, out long start, out long end, out long total)
        {
            start=0;
            end=0;
            total=0;

            try
            {
                // Case-insensitive and not anchored, so the pattern may appear anywhere in the
                // string.
                Regex regex = new Regex(@"bytes (\d+)\-(\d+)\/(\d+)", RegexOptions.IgnoreCase);
                Match match = regex.Match(s);

                if (match.Success)
                {
                    // Convert.ToInt32 throws OverflowException for values above Int32.MaxValue,
                    // such as a total over about 2 GB; the catch below turns that into false.
                    start = Convert.ToInt32(match.Groups[1].Value, 10);
                    end = Convert.ToInt32(match.Groups[2].Value, 10);
                    total = Convert.ToInt32(match.Groups[3].Value, 10);
                    return true;
                }
                else
                {
                    System.Diagnostics.Trace.WriteLine("no regex match", CATEGORY);
                    return false;
                }
            } // try
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("parse_content_range exception: " + e.ToString(), CATEGORY);
                return false;
            } // catch
        } // parse_content_range

        internal static string HttpsHttpReverse(string url)
        {
            Regex regex = new Regex(@"(https|http)://");
            Match match;
            if ((match = regex.Match(url)).Success)
            {
                // Group 1 holds the matched scheme name and decides the direction of the swap.
                if (match.Groups[1].Value == "https")
                {
                    regex = new Regex(@"https");
                    return regex.Replace(url, "http");
                }
                else
                {
                    regex = new Regex(@"http");
                    return regex.Replace(url, "https");
                } // if(match.Groups[1].Value == "https")
            } // if((match = regex.Match(url)).Success)
            return url;
        } // HttpsHttpReverse


    /// <summary>
    /// Returns the instance id stored in the registry, which download_version sends as
    /// ProductLeadId, or an empty string when it cannot be read.
    /// </summary>
    internal string GetInstanceId()
    {
      // SuitePath from the application configuration names the folder that holds registrykey.ini.
      string strPath = ConfigurationSettings.AppSettings["SuitePath"];
      StringBuilder sb = new StringBuilder(1000, 1000);
      // Reads the usekey entry of the registrykey section, at most 1000 characters, with an empty
      // default when it is missing; the text names a key below HKEY_LOCAL_MACHINE.
      GetPrivateProfileString("registrykey", "usekey", "", sb, 1000, strPath + "\\registrykey.ini");
      string s_key = sb.ToString();
      try
      {
        // Opens the setup subkey below that key for reading; a null result means the key does not
        // exist. The using block releases the handle.
        using (RegistryKey theKey = Registry.LocalMachine.OpenSubKey(s_key + "\\" + "setup"))
        {
          if (theKey != null)
          {
            // A missing value yields null, which the string concatenation in download_version
            // treats as empty. A value that is not a string makes the cast throw, which the catch
            // below turns into an empty string.
            return ((string) theKey.GetValue("instanceid"));
          }
          else
            return "";
        }
      }
      catch (System.Exception)
      {
        // Registry access errors, such as missing permissions, give an empty id instead of failing
        // the download.
        return "";
      }
    }
  } // Vipre
} // MEC.AutoUpdate.VIPRE
