using System;
using System.Collections;
using System.Net;
using System.Threading;

namespace LANDETRO.Common.AutoUpdate
{
    /// <summary>
    /// A definitions version as the update core counts it; the vendor's own number is
    /// c3version less vendorversionnumberoffset.
    /// </summary>
    [Serializable]
    public struct AUVERSION
    {
        public int c3version;
        public int vendorversionnumberoffset;
    }

    /// <summary>
    /// What the update core hands a vendor plug-in for one update, and what the plug-in hands back
    /// (results go into parm).
    /// </summary>
    [Serializable]
    public struct CONTEXT
    {
        public AUVERSION local_version;
        public AUVERSION remote_version;
        public Hashtable parm;

        public string engine_upd_directory;
        public string engine_temp_directory;
        public string unzipped_inner_dir;
        public string unzipped_dir;
        public string unzip_source_file;
        public string unzip_target_dir;
        public string localdownloadpath;

        public string postdata;
        public string remoteurl;
        public string remotepath;
        public string licensekey;
        public string administratoremail;
        public string prodcode;
        public string prodver;
        public string build;
        public string installID;
        public string user;
        public string password;

        public bool proxyenabled;
        public bool proxyauthenabled;
        public string proxyeserver;
        public string proxyport;
        public string proxyuser;
        public string proxypw;

        public ArrayList accepted_content_type;
        public bool internal_use_http_resume;
        public bool download_first_part;
        public long bytes_received_total;
        public long bytes_received_in_last_request;
        public long content_length;
        public string content_range;
        public string content_uri;
        public HttpStatusCode http_status_code;
        public DateTime last_modified_first_part;
        public DateTime last_modified_last_part;

        public WaitHandle stopevent;
        public ManualResetEvent allDone;
    }
}
