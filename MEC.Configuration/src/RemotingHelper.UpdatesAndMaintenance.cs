using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml.Serialization;
using LANDETRO.Common.AutoUpdate.Base;
using MailEssentials.Utilities;
using MEC.Configuration.Base;
using MEC.ConfigurationServices;
using ML.Remoting;
using Mono.Data.Sqlite;

namespace MEC.Configuration
{
    /// <summary>
    /// Members the other parts of RemotingHelper use and none of them holds.
    /// </summary>
    public partial class RemotingHelper : MarshalByRefObject, IRemotingComponent, IRemotingHelper
    {
        #region Constants
        private const string logCategory = "RemotingHelper";
        private const string centralizationLog = "Centralization";
        private const string clientAccessCategory = "ClientAccess";
        private const string VersionCheckerKey = "VersionChecker";
        /// <summary>Dates as the SMTP relay history and tests keep them.</summary>
        private const string DateFormat = "yyyy-MM-dd HH:mm:ss";
        /// <summary>The product folder name as the mail security gateway and this product write it.</summary>
        private const string MSECProductName = "Mail Security";
        private const string MEProductName = "MEC";
        /// <summary>NTE_BAD_KEY_STATE, NTE_BAD_KEYSET: a certificate key that cannot be exported.</summary>
        private const int KeyNotValidForUseInSpecifiedStateHResult = unchecked((int)0x8009000B);
        private const int KeysetDoesNotExistHResult = unchecked((int)0x80090016);
        /// <summary>Template folders whose path holds this name are no longer offered.</summary>
        internal static string ObsoleteDirectory = "Obsolete";
        private const int DefaultEulaRetryMinutes = 60;
        private const string EulaRetryMinutesAppSettingName = "EulaRetryMinutes";

        // Codes of the words of a keyword condition (antispam body/subject operands): OperandN
        // is N bands of one width, wider than any word count, so that the running word index
        // added to a code stays inside its band and Operand11 = Operand10 + Operand1,
        // Operand50 = Operand40 + Operand10, Operand51 = Operand41 + Operand10.
        private const uint OperandBand = 0x100000;
        private const uint Operand1 = 1 * OperandBand, Operand2 = 2 * OperandBand;
        private const uint Operand10 = 10 * OperandBand, Operand11 = 11 * OperandBand, Operand12 = 12 * OperandBand;
        private const uint Operand20 = 20 * OperandBand, Operand40 = 40 * OperandBand, Operand41 = 41 * OperandBand;
        private const uint Operand50 = 50 * OperandBand, Operand51 = 51 * OperandBand;

        // Operator flags of the content-checking keyword lists, added to a running counter
        // below CsopAnd: OR 0, AND CsopAnd (below CsopAndBound), a closing word adds
        // CsopRightBracket, the first word CsopLeftBracket, NOT adds CsopNot. Closing bands lie
        // below CsopLeftBracket so that no band overlaps another.
        private const int CsopAnd = 0x100, CsopAndBound = 0x200, CsopRightBracket = 0x400, CsopLeftBracket = 0x800, CsopNot = 0x1000;
        #endregion

        #region State
        private static RemotingHelper INSTANCE;
        private readonly ContentSecurity.ML.MECS.IConfiguration _antispamConfiguration;
        private readonly ILandetroDbLookupHelperFactory _landetroDbLookupHelperFactory;
        private readonly IRemotingActivator _activator;
        private readonly IAuCoreHelper _auCoreHelper;
        private readonly IDataProtectorFactory _dataProtectorFactory;
        private readonly IGFICryptoWrapper _cryptoWrapper;
        private readonly IBayesianWrapper _bayesianWrapper;
        private readonly IIMAPTObjectsFactory _imaptObjFactories;
        private IRuleDb _ruleDB;
        private string _returnLang;
        private BindingStateObject bindingstateobject;
        private ManualResetEvent stopEvent = new ManualResetEvent(false);

        private readonly object cacheLock = new object();
        private Dictionary<string, object> cache;
        private readonly object adSettingsLocker = new object();
        private ADSettings cachedADSettings;
        private static DateTime lastCheckedADSettingsXMLStamp;
        private readonly object ms365GraphSettingsLocker = new object();
        private readonly object ms365GraphSyncStateLocker = new object();
        private readonly object ms365StaleSyncReportLocker = new object();
        private Ms365GraphSettings cachedMs365GraphSettings;
        private DateTime? lastMs365GraphSettingsModified;
        private Ms365GraphSyncState cachedMs365GraphSyncState;
        private DateTime? lastMs365GraphSyncStateModified;
        private readonly object clientConfigurationSettingsLock = new object();
        private readonly System.Timers.Timer clientAccessTimer = new System.Timers.Timer(TimeSpan.FromMinutes(5).TotalMilliseconds);

        private readonly object ImportLock = new object();
        private Dictionary<ItemInProgress, ImportStatusObj> _itemsInProgress;
        private Dictionary<string, ImportStatusObj> _contentFilteringItemsInProgress;

        private int configAttempts, quarAttempts, reportAttempts;
        private bool isSentMismatchNotification;
        private bool isASLicensed;

        /// <summary>The access-control list (users, groups and their roles).</summary>
        private string _filename { get { return Path.Combine(EmailSecurityDataFolder, "acl.xml"); } }
        private static DateTime LastModifiedTime;
        private readonly object rolesCacheSyncObject = new object();
        private ConcurrentDictionary<string, Roles> rolesCache = new ConcurrentDictionary<string, Roles>();
        private int ResetUserRoleCache;
        private bool isGlobalActiveDirectoryAvailable;
        /// <summary>First fill soon after Init; the handler sets the next interval.</summary>
        private readonly System.Timers.Timer permissionsCacheTimer = new System.Timers.Timer(1000);

        /// <summary>The dashboard statistics database (setting FBConnString).</summary>
        private static string FBConnString { get { return ConfigurationManager.AppSettings["FBConnString"]; } }

        public bool IsConfigurationConnectionAlive { get; set; }
        public bool IsQuarAndReportingConnectionAlive { get; set; }
        #endregion

        #region Logging and argument helpers
        private string GetEmailSecurityRegistryPath()
        {
            return EmailSecurityRegistryPath;
        }

        private static readonly object logFileLock = new object();

        private void WriteToLogFile(string message)
        {
            WriteToLogFile(message, logCategory);
        }

        /// <summary>
        /// Traces the message and appends it to Logs/&lt;category&gt;.log in the product folder;
        /// a log that cannot be written loses the line, never the caller's work.
        /// </summary>
        private void WriteToLogFile(string message, string category)
        {
            Trace.WriteLine(message, category);
            try
            {
                string folder = Path.Combine(EmailSecurityFolder, "Logs");
                Directory.CreateDirectory(folder);
                lock (logFileLock)
                    File.AppendAllText(Path.Combine(folder, category + ".log"),
                        DateTime.Now.ToString(DateFormat, CultureInfo.InvariantCulture) + " " + message + Environment.NewLine);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("WriteToLogFile: " + ex.Message, logCategory);
            }
        }

        private static void CheckNullArgument(object argument, string name)
        {
            if (argument == null)
                throw new ArgumentNullException(name);
        }

        /// <summary>The number in the text, 0 when it holds none.</summary>
        private static int TryParseInt(string text)
        {
            int value;
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        /// <summary>The date in the text, DateTime.MinValue when it holds none.</summary>
        private static DateTime TryParseDateTime(string text)
        {
            DateTime value;
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out value) ? value : DateTime.MinValue;
        }

        private static bool isOSx64()
        {
            return Environment.Is64BitOperatingSystem;
        }

        private static long GetDirectorySize(string folder)
        {
            long size = 0;
            if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                    size += new FileInfo(file).Length;
            return size;
        }
        #endregion

        #region Centralization
        private static readonly object centralizationLock = new object();

        private string CentralizationFile
        {
            get { return Path.Combine(SuitePath, "data\\centralization_data.xml"); }
        }

        /// <summary>
        /// The centralization (multi-node, quarantine and reporting host) settings from
        /// data\centralization_data.xml; the defaults (not configured) when the file is missing.
        /// </summary>
        public CentralizationObj GetCentralizationSettings()
        {
            lock (centralizationLock)
            {
                if (!File.Exists(CentralizationFile))
                    return new CentralizationObj();
                using (var stream = File.OpenRead(CentralizationFile))
                    return (CentralizationObj)new XmlSerializer(typeof(CentralizationObj)).Deserialize(stream);
            }
        }

        public void SetCentralizationSettings(CentralizationObj settings)
        {
            SetCentralizationSettings(settings, true);
        }

        /// <summary>
        /// Saves the centralization settings; with refresh, the filters are told to reload.
        /// </summary>
        public void SetCentralizationSettings(CentralizationObj settings, bool refresh)
        {
            lock (centralizationLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CentralizationFile));
                using (var stream = File.Create(CentralizationFile))
                    new XmlSerializer(typeof(CentralizationObj)).Serialize(stream, settings);
            }
            Trace.WriteLine("Centralization settings saved", centralizationLog);
            if (refresh)
                _antispamConfiguration.WriteRefresh();
        }
        #endregion

        #region Engine updates
        private readonly Dictionary<string, Thread> engineUpdates = new Dictionary<string, Thread>();
        /// <summary>One anti-spam engine update runs at a time; the others wait (and show Updating).</summary>
        private readonly object engineUpdateRun = new object();

        /// <summary>
        /// The update state of each engine (ENGINESTATE by engine), as the auto-update core reports
        /// it: in the server, the core it serves, which ran the updates.
        /// </summary>
        private Hashtable GetHashTablePollComponentsStatus()
        {
            return _auCoreHelper.GetAuCore().GetStatus();
        }

        private static UpdateStatusMessage ConvertUpdateStatusConstToEnum(UPDATESTATE state)
        {
            switch (state)
            {
                case UPDATESTATE.InitialUpdate:
                case UPDATESTATE.Updating:
                    return UpdateStatusMessage.Updating;
                case UPDATESTATE.Success:
                    return UpdateStatusMessage.No_updates_currently_in_progress_last_update_succeeded;
                case UPDATESTATE.Failed:
                case UPDATESTATE.ServerNotResponding:
                    return UpdateStatusMessage.No_updates_currently_in_progress_last_update_failed;
                case UPDATESTATE.Disabled:
                    return UpdateStatusMessage.Disabled;
                case UPDATESTATE.NotStarted:
                case UPDATESTATE.Stopped:
                    return UpdateStatusMessage.No_updates_currently_in_progress;
                default:
                    return UpdateStatusMessage.Unknown_status_message_returned;
            }
        }

        /// <summary>
        /// Starts the anti-spam engine's own update, unless one is running: its definitions file
        /// and version are downloaded from the update server (registry value UpdateUrl of the
        /// anti-spam key, asked as the auto-update plug-ins ask: licence key and path
        /// /antispam/&lt;engine&gt;/&lt;file&gt;) into the anti-spam folder, and the attempt's result
        /// (with the time and version of a download) is recorded in the engine's au_profiles row.
        /// </summary>
        private void TriggerEngineUpdate(string engine, string profile, string file)
        {
            lock (engineUpdates)
            {
                if (IsEngineUpdateInProgress(engine))
                    return;
                var thread = new Thread(() => { lock (engineUpdateRun) RunEngineUpdate(engine, profile, file); }) { IsBackground = true };
                engineUpdates[engine] = thread;
                thread.Start();
            }
        }

        private void RunEngineUpdate(string engine, string profile, string file)
        {
            AttempResult result = AttempResult.Success;
            string version = null;
            try
            {
                version = System.Text.Encoding.UTF8.GetString(DownloadDefinitions(engine, "version.txt")).Trim();
                File.WriteAllBytes(Path.Combine(GetAntispamRootPath(), "Antispam", file), DownloadDefinitions(engine, file));
                WriteToLogFile("Update of " + engine + ": version " + version);
            }
            catch (Exception ex)
            {
                var web = ex as WebException;
                result = web != null && web.Status != WebExceptionStatus.ProtocolError ? AttempResult.NoConnection : AttempResult.Failed;
                WriteToLogFile("Update of " + engine + " failed: " + ex.Message);
            }
            try
            {
                using (OleDbConnection connection = new OleDbConnection(GetMEConfigConnString()))
                using (OleDbCommand command = connection.CreateCommand())
                {
                    connection.Open();
                    command.CommandText = result == AttempResult.Success
                        ? "UPDATE [au_profiles] SET [lastattemptresult] = ?, [lastSuccessfulDownload] = ?, [currentVersion] = ? WHERE [id] = ?"
                        : "UPDATE [au_profiles] SET [lastattemptresult] = ? WHERE [id] = ?";
                    command.Parameters.Add(new OleDbParameter("result", (int)result));
                    if (result == AttempResult.Success)
                    {
                        command.Parameters.Add(new OleDbParameter("time", DateTime.Now.ToFileTime()));
                        command.Parameters.Add(new OleDbParameter("version", version));
                    }
                    command.Parameters.Add(new OleDbParameter("id", profile));
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                WriteToLogFile("Update of " + engine + ": result not recorded: " + ex.Message);
            }
        }

        private byte[] DownloadDefinitions(string engine, string file)
        {
            string url = _registryServices.GetValue<string>(Microsoft.Win32.RegistryHive.LocalMachine, AntiSpamRegistryPath, "UpdateUrl", Microsoft.Win32.RegistryView.Default);
            using (WebClient client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                return client.UploadData(url, System.Text.Encoding.ASCII.GetBytes("license=" + Uri.EscapeDataString(GetLicenseKey() ?? "")
                    + "&path=" + Uri.EscapeDataString("/antispam/" + engine + "/" + file)));
            }
        }

        private bool IsEngineUpdateInProgress(string engine)
        {
            lock (engineUpdates)
            {
                Thread thread;
                return engineUpdates.TryGetValue(engine, out thread) && thread.IsAlive;
            }
        }

        private void TriggerUpdate() { TriggerEngineUpdate("spamrazer", "spamscore", "spamrazer.def"); }
        private bool IsUpdateInProgress() { return IsEngineUpdateInProgress("spamrazer"); }
        private void APUPDHLP_TriggerUpdate() { TriggerEngineUpdate("antiphishing", "auantiphish2", "antiphishing.def"); }
        private bool APUPDHLP_IsUpdateInProgress() { return IsEngineUpdateInProgress("antiphishing"); }
        private void BAYUPDHLP_TriggerUpdate() { TriggerEngineUpdate("bayesian", "bayesian", "bayesian.wts"); }
        private bool BAYUPDHLP_IsUpdateInProgress() { return IsEngineUpdateInProgress("bayesian"); }
        #endregion

        #region Background work started by Init
        /// <summary>Keeps the list of log files at hand.</summary>
        private void CacheLogs()
        {
            try
            {
                AddOrUpdateSpecificCache("Logs", GetLogsListing());
            }
            catch (Exception ex)
            {
                WriteToLogFile("error: CacheLogs: " + ex.Message);
            }
        }

        /// <summary>
        /// Keeps the size of the malware quarantine at hand; with true, again every hour while
        /// stopEvent is not set.
        /// </summary>
        private void GetMalwareQuarantineStoreSizeThread(object repeat)
        {
            do
            {
                try
                {
                    AddOrUpdateSpecificCache("MalwareQuarantineStoreSize", GetMalwareQuarantineStoreSizeInMB());
                }
                catch (Exception ex)
                {
                    WriteToLogFile("error: GetMalwareQuarantineStoreSizeThread: " + ex.Message);
                }
            }
            while ((bool)repeat && !stopEvent.WaitOne(TimeSpan.FromHours(1)));
        }

        /// <summary>The numbers of items in the malware and the spam quarantine, for the dashboard.</summary>
        private void GenerateCountCaches()
        {
            int malware, spam;
            GetTotalQuarCounts(out malware, out spam);
            AddOrUpdateSpecificCache("MalwareQuarantineCount", malware);
            AddOrUpdateSpecificCache("SpamQuarantineCount", spam);
        }

        /// <summary>Archives the SMTP settings history older than a year, once a day.</summary>
        private void MaintenanceWork()
        {
            do
            {
                try
                {
                    ArchiveSmtpConfigHistory(12, null);
                }
                catch (Exception ex)
                {
                    WriteToLogFile("error: MaintenanceWork: " + ex.Message);
                }
            }
            while (!stopEvent.WaitOne(TimeSpan.FromDays(1)));
        }

        /// <summary>
        /// Sends the usage report to the call-home address of the registry once at start and
        /// then every 30 days; licensed installations only.
        /// </summary>
        private void UploadUsageInfoInit()
        {
            do
            {
                try
                {
                    ILicensingService licence = _licensingServiceFactory.GetLicenseService(globalProductId, GetLicenseKey());
                    if (licence.IsAntiSpamUnlicensed && licence.IsAntiMalwareUnlicensed)
                    {
                        WriteToLogFile("Usage report not sent: unlicensed");
                    }
                    else
                    {
                        string keyData, hashData;
                        LoadClearUsageInfo(out keyData, out hashData);
                        using (var client = new WebClient())
                        {
                            client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                            client.UploadString(GetCallHomeWebAddress(), keyData + Uri.EscapeDataString(hashData));
                        }
                    }
                }
                catch (Exception ex)
                {
                    WriteToLogFile("error: UploadUsageInfoInit: " + ex.Message);
                }
            }
            while (!WaitDays(30));
        }

        /// <summary>Waits the days (one at a time: a wait is at most 24 days); true when stopEvent was set first.</summary>
        private bool WaitDays(int days)
        {
            for (int day = 0; day < days; day++)
                if (stopEvent.WaitOne(TimeSpan.FromDays(1)))
                    return true;
            return false;
        }

        /// <summary>Rebuilds the dashboard file now and then every hour.</summary>
        private void StartLANDETROCloudDataUpdater()
        {
            UpdateLANDETROCloudData(null, null);
            var timer = new System.Timers.Timer(TimeSpan.FromHours(1).TotalMilliseconds);
            timer.Elapsed += UpdateLANDETROCloudData;
            timer.Start();
        }

        /// <summary>
        /// Acceptance of the component licences goes through the licence service; while it
        /// refuses the key, the acceptance stays pending and is traced.
        /// </summary>
        private void RetryPendingEulaAcceptance()
        {
            ILicensingService licence = _licensingServiceFactory.GetLicenseService(globalProductId, GetLicenseKey());
            if (licence.IsAntiSpamUnlicensed && licence.IsAntiMalwareUnlicensed)
                Trace.WriteLine("EULA acceptance pending: unlicensed", logCategory);
        }
        #endregion

        #region Dashboard log
        private readonly DkimLogStatusTracker dkimLogStatus = new DkimLogStatusTracker();
        private readonly Stopwatch dkimClock = Stopwatch.StartNew();

        /// <summary>
        /// The dashboard events: Data/emaillog.db (SQLite, standing in for the dashboard's
        /// Firebird database), its table created when missing.
        /// </summary>
        private SqliteConnection OpenEmailLog()
        {
            var conn = new SqliteConnection("Data Source=" + Path.Combine(EmailSecurityDataFolder, "emaillog.db") + ";Version=3;");
            conn.Open();
            using (var cmd = new SqliteCommand("CREATE TABLE IF NOT EXISTS email_log (id INTEGER PRIMARY KEY AUTOINCREMENT, message_id TEXT, scan_time TEXT, received_time TEXT, sender TEXT, recipient TEXT, subject TEXT, scan_result INTEGER, scan_direction INTEGER, scan_action INTEGER, scan_action_cat INTEGER, scan_module INTEGER, guid TEXT, dkim_signed INTEGER)", conn))
                cmd.ExecuteNonQuery();
            return conn;
        }

        /// <summary>Stores a dashboard event and sets its Id.</summary>
        public void InsertLogItem(EmailLog item)
        {
            using (SqliteConnection conn = OpenEmailLog())
            using (var cmd = new SqliteCommand("INSERT INTO email_log (message_id, scan_time, received_time, sender, recipient, subject, scan_result, scan_direction, scan_action, scan_action_cat, scan_module, guid, dkim_signed) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12); SELECT last_insert_rowid();", conn))
            {
                object[] values = { item.MessageId, item.ScanDateTime.ToString("o"), item.ReceivedDateTime.ToString("o"), item.Sender, item.Recipient, item.Subject,
                    (int)item.ScanResult, (int)item.ScanDirection, item.ScanAction, (int)item.ScanActionCat, (int)item.ScanModule, item.Guid, item.IsDkimSigned ? 1 : 0 };
                for (int i = 0; i < values.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
                item.Id = Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Stores the event of an outgoing message; when the message is already reported as
        /// DKIM-signed the entry says so, else it waits for that report (one hour at most).
        /// </summary>
        public void InsertLogItem(EmailLog item, string uniqueEmailId)
        {
            InsertLogItem(item);
            if (!dkimLogStatus.RegisterLog(uniqueEmailId, item, dkimClock.Elapsed))
                return;
            item.IsDkimSigned = true;
            using (SqliteConnection conn = OpenEmailLog())
            using (var cmd = new SqliteCommand("UPDATE email_log SET dkim_signed = 1 WHERE id = @p0", conn))
            {
                cmd.Parameters.AddWithValue("@p0", item.Id);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The DKIM signer's report that the outgoing message with this unique e-mail id was
        /// signed: the events waiting for it are marked signed, and so is a later insert of it.
        /// </summary>
        public void ReportDkimSigned(string uniqueEmailId)
        {
            using (SqliteConnection conn = OpenEmailLog())
                foreach (DkimLogStatusTracker.WaitingLog log in dkimLogStatus.ReportSigned(uniqueEmailId, dkimClock.Elapsed))
                    using (var cmd = new SqliteCommand("UPDATE email_log SET dkim_signed = 1 WHERE id = @p0", conn))
                    {
                        cmd.Parameters.AddWithValue("@p0", log.Id);
                        cmd.ExecuteNonQuery();
                    }
        }
        #endregion

        #region Lists read for the saves
        /// <summary>The addresses of the SMTP user list (Data\userlist.mdb).</summary>
        private ArrayList GetLocalUsers()
        {
            var users = new ArrayList();
            using (OleDbConnection conn = new OleDbConnection("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + Path.Combine(EmailSecurityFolder, @"Data\userlist.mdb;")))
            {
                conn.Open();
                using (OleDbCommand cmd = new OleDbCommand("SELECT [mail] FROM [usertable]", conn))
                using (OleDbDataReader reader = cmd.ExecuteReader())
                    while (reader.Read())
                        users.Add(reader[0].ToString());
            }
            return users;
        }

        private List<ListServerObj> GetListServerList()
        {
            var lists = new List<ListServerObj>();
            using (OleDbConnection conn = new OleDbConnection(GetMEConfigConnString()))
            {
                conn.Open();
                using (OleDbCommand cmd = new OleDbCommand("SELECT [listid] FROM [ls_settings]", conn))
                using (OleDbDataReader reader = cmd.ExecuteReader())
                    while (reader.Read())
                        lists.Add(ReadListServer(conn, reader[0].ToString()));
            }
            return lists;
        }

        /// <summary>A list server's settings, footer, permissions and subscribers; null when unknown.</summary>
        private ListServerObj GetListServerInfo(string id)
        {
            using (OleDbConnection conn = new OleDbConnection(GetMEConfigConnString()))
            {
                conn.Open();
                ListServerObj list = ReadListServer(conn, id);
                if (list != null)
                    list.Subscribers = GetSubscribersFromDBSettings(list.DBSetting);
                return list;
            }
        }

        private ListServerObj ReadListServer(OleDbConnection conn, string id)
        {
            ListServerObj list = null;
            using (OleDbCommand cmd = new OleDbCommand("SELECT [listname], [displayname], [domain], [listmode], [dbtype], [dbpath], [dbserver], [dbdatabase], [dbuser], [dbpass], [jettable], [sqltable], [passrequired], [password], [unsubndr], [ndrfolder], [deluser] FROM [ls_settings] WHERE [listid] = ?", conn))
            {
                cmd.Parameters.Add(new OleDbParameter("listid", id));
                using (OleDbDataReader r = cmd.ExecuteReader())
                    if (r.Read())
                        list = new ListServerObj
                        {
                            Id = id, ListName = r[0].ToString(), Name = r[1].ToString(), Domain = r[2].ToString(), Type = Convert.ToInt32(r[3]),
                            DBSetting = new ListServerDBSettings
                            {
                                Type = (DBType)Convert.ToInt32(r[4]), Path = r[5].ToString(), Server = r[6].ToString(), Database = r[7].ToString(),
                                User = r[8].ToString(), Password = DecryptMEPassword(MEEncryptKeys.ListServerDatabase, r[9].ToString()),
                                JetTable = r[10].ToString(), SQLTable = r[11].ToString()
                            },
                            IsPermissionPasswordRequired = Convert.ToInt32(r[12]) != 0,
                            PermissionPassword = DecryptMEPassword(MEEncryptKeys.ListServerPermissions, r[13].ToString()),
                            IsUnsubscribeNDR = Convert.ToInt32(r[14]) != 0, NDRFolder = r[15].ToString(), IsDeleteUserWhenUnsubscribe = Convert.ToInt32(r[16]) != 0
                        };
            }
            if (list == null)
                return null;
            using (OleDbCommand cmd = new OleDbCommand("SELECT [footer_text], [footer_html] FROM [ls_footer] WHERE [listid] = ?", conn))
            {
                cmd.Parameters.Add(new OleDbParameter("listid", id));
                using (OleDbDataReader r = cmd.ExecuteReader())
                    if (r.Read())
                    {
                        list.PlainTextFooter = r[0].ToString();
                        list.HTMLFooter = r[1].ToString();
                    }
            }
            using (OleDbCommand cmd = new OleDbCommand("SELECT [id], [email] FROM [ls_permissions] WHERE [listid] = ?", conn))
            {
                cmd.Parameters.Add(new OleDbParameter("listid", id));
                using (OleDbDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                        list.Permissions.Add(new ListServerPermission { Id = r[0].ToString(), Email = r[1].ToString() });
            }
            return list;
        }

        /// <summary>Every row of the list's subscriber table, unsubscribed ones included.</summary>
        private List<ListServerSubcriber> GetAllSubscribersFromDBSettings(ListServerDBSettings db)
        {
            var subscribers = new List<ListServerSubcriber>();
            if (db.Type == DBType.Access)
            {
                using (OleDbConnection conn = new OleDbConnection(GetCustomConfigConnString(db.Path)))
                {
                    conn.Open();
                    using (OleDbCommand cmd = new OleDbCommand("SELECT [ls_id], [ls_first], [ls_last], [ls_email], [ls_unsubscribed], [ls_company] FROM [" + db.JetTable.Replace("]", "]]") + "]", conn))
                    using (OleDbDataReader r = cmd.ExecuteReader())
                        ReadSubscribers(r, subscribers);
                }
            }
            else
            {
                using (SqlConnection conn = new SqlConnection(GetCustomSQLServerConnString(db.Server, db.Database, db.User, db.Password)))
                {
                    conn.Open();
                    using (SqlCommand cmd = new SqlCommand("SELECT [ls_id], [ls_first], [ls_last], [ls_email], [ls_unsubscribed], [ls_company] FROM [" + db.SQLTable.Replace("]", "]]") + "]", conn))
                    using (SqlDataReader r = cmd.ExecuteReader())
                        ReadSubscribers(r, subscribers);
                }
            }
            return subscribers;
        }

        /// <summary>The list's current subscribers (not unsubscribed).</summary>
        private List<ListServerSubcriber> GetSubscribersFromDBSettings(ListServerDBSettings db)
        {
            return GetAllSubscribersFromDBSettings(db).FindAll(s => !s.IsUnsubscribed);
        }

        private static void ReadSubscribers(IDataReader r, List<ListServerSubcriber> subscribers)
        {
            while (r.Read())
                subscribers.Add(new ListServerSubcriber
                {
                    Id = r[0].ToString(), FirstName = r[1].ToString(), LastName = r[2].ToString(), Email = r[3].ToString(),
                    IsUnsubscribed = r[4] != DBNull.Value && Convert.ToInt32(r[4]) != 0, Company = r[5].ToString()
                });
        }
        #endregion

        #region Settings of other modules read for the usage report and the dashboard
        /// <summary>A module's on/off switch.</summary>
        private class ModuleSwitch
        {
            public bool IsEnabled;
        }

        /// <summary>The quarantine settings the usage report and the dashboard read.</summary>
        private class QuarantineSettingsInfo
        {
            public QuarantineGeneral GeneralSettings = new QuarantineGeneral();
            public QuarantineUsers UserSettingsObj = new QuarantineUsers();
            public class QuarantineGeneral { public string SpamQuarantineStoreFolder; }
            public class QuarantineUsers { public bool SendUserQuarantineReports; }
        }

        /// <summary>A flag of a rule of the rule store; false when the rule or value is missing.</summary>
        private static bool GetRuleFlag(string rulePath, string name)
        {
            IRule rule = ConfigurationService.CreateInstance().Read(rulePath);
            if (rule == null)
                return false;
            object value = rule.GetValue(name);
            rule.Close();
            return value != null && (value.ToString() == "1" || value.ToString().Equals("true", StringComparison.OrdinalIgnoreCase) || value.ToString() == "-1");
        }

        private ModuleSwitch GetIPBlocklistInfo()
        {
            return new ModuleSwitch { IsEnabled = GetRuleFlag("Rule://ipblocklist/default", "ENABLED") };
        }

        private ModuleSwitch GetLanguageDetectionInfo()
        {
            return new ModuleSwitch { IsEnabled = GetRuleFlag("Rule://languagedetection/default", "ENABLED") };
        }

        private QuarantineSettingsInfo GetQuarantineSettings()
        {
            var settings = new QuarantineSettingsInfo();
            settings.GeneralSettings.SpamQuarantineStoreFolder = Path.Combine(EmailSecurityFolder, "Quarantine", "Spam");
            settings.UserSettingsObj.SendUserQuarantineReports = GetRuleFlag("Rule://quarantine/usersettings", "SENDUSERQUARANTINEREPORTS");
            return settings;
        }

        private QuarantineSettingsInfo SelectFromQuarantine()
        {
            return GetQuarantineSettings();
        }

        private string GetMSECQuarantineStorePath()
        {
            return Path.Combine(EmailSecurityFolder, "Quarantine", "Malware");
        }
        #endregion
    }

    /// <summary>
    /// When the Microsoft 365 sync counts as stale: no successful sync, or none for longer than
    /// the grace period. Each stale episode is keyed by the last successful sync.
    /// </summary>
    internal static class Ms365NotificationPolicy
    {
        public static readonly TimeSpan GracePeriod = TimeSpan.FromHours(24);

        public static bool IsGraphSyncStale(DateTime? lastSuccessfulSyncUtc, DateTime nowUtc)
        {
            return lastSuccessfulSyncUtc == null || nowUtc - lastSuccessfulSyncUtc.Value > GracePeriod;
        }

        public static string GetStaleSyncEpisodeKey(DateTime? lastSuccessfulSyncUtc)
        {
            return lastSuccessfulSyncUtc == null ? "never" : lastSuccessfulSyncUtc.Value.ToString("o", CultureInfo.InvariantCulture);
        }
    }
}
