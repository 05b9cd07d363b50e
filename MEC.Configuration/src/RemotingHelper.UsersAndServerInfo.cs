/*
 * Serves product-configuration requests on the remoting helper, reading and writing settings in
 * the registry, the local file system, an Access user database and a directory lookup service.
 * SetLocalUsers compares the stored user list with a new one and applies only the differences. The
 * VSAPI methods gate each other: IsVsapiMachine decides whether the VirusScan key matters,
 * IsThirdPartyVSAPIDLLRegistered decides whether this product owns it, and only then do
 * GetVsapiOptions and SetVsapiOptions read or rewrite it. FindUser, ResolveUser and
 * GetEmailFromUserId each build the same directory connection string, then pick a lookup helper
 * according to GetInstallTypeEnum.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using MEC.ConfigurationServices;
using MEC.Configuration.Base;
using Microsoft.Win32;
using ML.Remoting;
using System.DirectoryServices;
using System.Configuration;
using System.ServiceProcess;
using System.Net.NetworkInformation;
using MailEssentials.Utilities;
using MEC.Configuration;
using MEC.Sid;

namespace MEC.Configuration
{
    /// <summary>
    /// Class that is handling remote XML operations over IPC Remoting
    /// </summary>
    public partial class RemotingHelper : MarshalByRefObject, IRemotingComponent, IRemotingHelper
    {
        /// <summary>
        /// Replaces the stored local user list with the given one by applying only the difference.
        /// Every element of users must be a string, or Cast throws InvalidCastException before
        /// anything is written. Matching is exact and case-sensitive, so "Bob@x" and "bob@x" count
        /// as different users.
        /// </summary>
        public void SetLocalUsers(ArrayList users)
        {
            // Old and new lists are compared with List.Contains, which costs one linear scan per
            // user. Duplicates in the new list that are missing from the old one appear twice in
            // addedUsers, so they get two rows with different GUIDs.
            var oldUsers = GetLocalUsers().Cast<string>().ToList();
            var newUsers = users.Cast<string>().ToList();
            var deletedUsers = oldUsers.Where(oldUser => !newUsers.Contains(oldUser)).ToList();
            var addedUsers = newUsers.Where(newUser => !oldUsers.Contains(newUser)).ToList();
            Trace.WriteLine("Deleted Users: " + deletedUsers.Count, logCategory);
            Trace.WriteLine("Added Users: " + addedUsers.Count, logCategory);


            // The database is opened only when something changed, so an unchanged list never
            // touches the file.
            if (deletedUsers.Count > 0 || addedUsers.Count > 0)
            {
                // The Jet 4.0 OLE DB provider opens userlist.mdb in the Data folder under
                // EmailSecurityFolder. The using block closes the connection even when a command
                // throws part way through.
                using (OleDbConnection conn = new OleDbConnection("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + Path.Combine(EmailSecurityFolder, @"Data\userlist.mdb;")))
                {
                    conn.Open();

                    // One command is reused for every deletion. Its parameters are cleared after
                    // each run so that each execution binds exactly one value.
                    using (OleDbCommand cmd = new OleDbCommand("DELETE FROM [usertable] WHERE [mail] = ?", conn))
                    {
                        foreach (string deletedUser in deletedUsers)
                        {
                            cmd.Parameters.Add(new OleDbParameter("mail", deletedUser));
                            cmd.ExecuteNonQuery();
                            cmd.Parameters.Clear();
                        }
                    }

                    // OLE DB binds "?" placeholders by position, not by name, so the GUID must be
                    // added before the mail address to match the table's column order.
                    using (OleDbCommand cmd = new OleDbCommand("INSERT INTO [usertable] VALUES(?,?)", conn))
                    {
                        foreach (string addedUser in addedUsers)
                        {
                            // Each new row gets a fresh GUID in braces, for example "{3f2c…}". Ids
                            // are never reused across calls.
                            cmd.Parameters.Add(new OleDbParameter("guid", "{" + Guid.NewGuid().ToString() + "}"));
                            cmd.Parameters.Add(new OleDbParameter("mail", addedUser));
                            cmd.ExecuteNonQuery();
                            cmd.Parameters.Clear();
                        }
                    }

                    conn.Close();
                }
            }

            // On a multi-node setup the same additions and deletions are mirrored into the
            // sub-node SMTP user store. This runs after the Access update and even when both lists
            // are empty, in which case the loops do nothing.
            if (this.GetCentralizationSettings().MultiNodeSetup.Status != MultiNodeStatus.Off)
            {
                MailEssentials.ControlLists.SmtpUser.CSmtpUser_DBHandler smtpUserDB = (new MailEssentials.ControlLists.CDBFactory(MailEssentials.ControlLists.SetupType.SubNodeSetup)).GetSmtpUserDB();
                smtpUserDB.Init(this.EmailSecurityDataFolder);

                foreach (string email in addedUsers)
                    smtpUserDB.Add(new SmtpUser { Mail = email });

                foreach (string email in deletedUsers)
                    smtpUserDB.Delete(new SmtpUser { Mail = email });
            }
        }


        /// <summary>
        /// Gets the logs file listing.
        /// </summary>
        /// <returns></returns>
        public string[] GetLogsListing()
        {
            // The product root folder comes from the "Path" value under the product registry key.
            // The listing is the files directly inside its Logs subfolder, returned as full paths.
            var registryPath = GetEmailSecurityRegistryPath();
            string rootPath = _registryServices.GetValue<string>(RegistryHive.LocalMachine, registryPath, "Path", RegistryView.Default);
            Trace.WriteLine("Getting files - " + rootPath + "Logs", logCategory);
            // Directory.GetFiles throws if Logs is missing or rootPath is null. Nothing here
            // catches that, so the exception reaches the remoting caller.
            string[] logFiles = Directory.GetFiles(Path.Combine(rootPath, "Logs"));
            return logFiles;
        }

        /// <summary>
        /// Creates an empty log file inside the Logs folder unless it already exists. Returns false
        /// only when fName would resolve outside that folder.
        /// </summary>
        public bool CreateNewLogFile(string fName)
        {
            var registryPath = GetEmailSecurityRegistryPath();
            string rootPath = _registryServices.GetValue<string>(RegistryHive.LocalMachine, registryPath, "Path", RegistryView.Default);
            // Both paths go through GetFullPath, which resolves any ".." segments. This is what
            // lets the prefix check below compare them as real locations.
            string logsFolder = Path.GetFullPath(Path.Combine(rootPath, "Logs"));
            string logFile = Path.GetFullPath(Path.Combine(logsFolder, fName));
            // The prefix ends in a separator so a sibling such as "Logs2\x.txt" doesn't pass as
            // being inside "Logs". With root C:\P, fName "..\x.txt" resolves to C:\P\x.txt, fails
            // the check and returns false.
            string logsPrefix = logsFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!logFile.StartsWith(logsPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (!File.Exists(logFile))
            {
                // File.Create returns an open stream. It is disposed at once so the new empty file
                // is not left locked.
                File.Create(logFile).Dispose();
                
            }
            // Returns true both when the file was created and when it already existed.
            return true;

        }

        /// <summary>
        /// Gets a listing of the SMTP servers from the SmtpSvc's metabase.
        /// </summary>
        /// <returns></returns>
        public ArrayList GetSmtpServers()
        {
            // Each entry has the form "<child name>. <ServerComment>", for example "1. Default
            // SMTP Virtual Server". If the metabase can't be opened, the result is an empty list.
            ArrayList SmtpServers = new ArrayList();
            try
            {
                Trace.WriteLine("Opening IIS://localhost/smtpsvc", logCategory);
                DirectoryEntry smtpSvcMetabase = new DirectoryEntry(@"IIS://localhost/smtpsvc");
                DirectoryEntries smtpServers = smtpSvcMetabase.Children;
                // A child whose entry or ServerComment can't be read is skipped by the inner
                // catch, so one bad child doesn't stop the others.
                foreach (DirectoryEntry entry in smtpServers)
                {
                    try
                    {
                        DirectoryEntry smtpServer = new DirectoryEntry(smtpSvcMetabase.Path + "/" + entry.Name);
                        Trace.WriteLine("Found smtp server: " + smtpServer.Properties["ServerComment"][0].ToString(), logCategory);
                        SmtpServers.Add(entry.Name + ". " + smtpServer.Properties["ServerComment"][0].ToString());
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("GetSmtpServers - Exception : " + ex.ToString(), logCategory);
            }
            return SmtpServers;
        }


        /// <summary>
        /// Gets the version information.
        /// </summary>
        /// <returns></returns>
        public string[] GetVersionInformation()
        {
            // The six slots are: 0 major.minor, 1 build, 2 long product name, 3 short product
            // name, 4 long company name, 5 version as shown to users.
            string[] versionInfo = new string[6];

            var registryPath = GetEmailSecurityRegistryPath();
            // Major and minor versions are read from SuiteRegistryPath. The other values come from
            // the product's own registry path.
            var majorVersion = _registryServices.GetValue<string>(RegistryHive.LocalMachine, SuiteRegistryPath, "MajorVer", RegistryView.Default);
            var minorVersion = _registryServices.GetValue<string>(RegistryHive.LocalMachine, SuiteRegistryPath, "MinorVer", RegistryView.Default);

            versionInfo[0] = majorVersion + "." + minorVersion;

            versionInfo[1] = _registryServices.GetValue<string>(RegistryHive.LocalMachine, registryPath, "Build", RegistryView.Default);
            versionInfo[2] = _registryServices.GetValue<string>(RegistryHive.LocalMachine, registryPath + @"\StandardSchema\MSECGW\ProductName", "Long", RegistryView.Default);
            versionInfo[3] = _registryServices.GetValue<string>(RegistryHive.LocalMachine, registryPath + @"\StandardSchema\MSECGW\ProductName", "Short", RegistryView.Default);
            versionInfo[4] = _registryServices.GetValue<string>(RegistryHive.LocalMachine, registryPath + @"\StandardSchema\MSECGW\CompanyName", "Long", RegistryView.Default);

            // The display version drops a zero minor part. MajorVer "21" with MinorVer "0" gives
            // "21", while MinorVer "2" gives "21.2". The comparison is an exact string match, so
            // "00" still yields "21.00".
            if (minorVersion == "0")
                versionInfo[5] = majorVersion;
            else
                versionInfo[5] = versionInfo[0];

            return versionInfo;
        }

        /// <summary>
        /// Gets VSAPI options
        /// </summary>
        /// <returns></returns>
        public VSAPIObj GetVsapiOptions()
        {
            // Values are read from the registry only when this product owns the VirusScan key. In
            // every other case the fixed defaults in the else branch are returned.
            VSAPIObj vsapiOptions = new VSAPIObj();

            Trace.WriteLine(@"Opening key SYSTEM\CurrentControlSet\Services\MSExchangeIS\VirusScan", logCategory);
            //Get VSAPI options from registry
            if (!IsThirdPartyVSAPIDLLRegistered() &&
                _registryServices.PathExists(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\MSExchangeIS\VirusScan", RegistryView.Default))
            {
                var enabled = _registryServices.GetValue<string>(RegistryHive.LocalMachine,
                    @"SYSTEM\CurrentControlSet\Services\MSExchangeIS\VirusScan", "Enabled", RegistryView.Default);
                // Registry values arrive as strings. "1" becomes true and "0" false, a missing
                // value counts as false, and a non-numeric string makes Convert.ToInt32 throw.
                vsapiOptions.IsEnabled = enabled != null && Convert.ToBoolean(Convert.ToInt32(enabled));

                var backgroundScanning = _registryServices.GetValue<string>(RegistryHive.LocalMachine,
                    @"SYSTEM\CurrentControlSet\Services\MSExchangeIS\VirusScan", "BackgroundScanning", RegistryView.Default);
                vsapiOptions.IsBackgroundScanningEnabled = backgroundScanning != null && Convert.ToBoolean(Convert.ToInt32(backgroundScanning));

                var proactiveScanning = _registryServices.GetValue<string>(RegistryHive.LocalMachine,
                    @"SYSTEM\CurrentControlSet\Services\MSExchangeIS\VirusScan", "ProactiveScanning", RegistryView.Default);
                vsapiOptions.IsProactiveScanningEnabled = proactiveScanning != null && Convert.ToBoolean(Convert.ToInt32(proactiveScanning));

                var reloadNow = _registryServices.GetValue<string>(RegistryHive.LocalMachine,
                    @"SYSTEM\CurrentControlSet\Services\MSExchangeIS\VirusScan", "ReloadNow", RegistryView.Default);
                vsapiOptions.IsReloadNow = reloadNow != null && Convert.ToBoolean(Convert.ToInt32(reloadNow));
            }
            else // no key or key for someone else
            {
                // Without an owned key, proactive scanning reports as enabled and the other three
                // options report as disabled.
                vsapiOptions.IsEnabled = false;
                vsapiOptions.IsBackgroundScanningEnabled = false;
                vsapiOptions.IsProactiveScanningEnabled = true;
                vsapiOptions.IsReloadNow = false;
            }
            Trace.WriteLine(@"Finished getting values from key SYSTEM\CurrentControlSet\Services\MSExchangeIS\VirusScan", logCategory);
            return vsapiOptions;
        }

        /// <summary>
        /// Checks if any third-party VSAPI DLL is registered
        /// </summary>
        /// <returns></returns>
        public bool IsThirdPartyVSAPIDLLRegistered()
        {
            // Reports true only when VSAPI applies, the VirusScan key exists, and its Library
            // value points outside EmailSecurityFolder.
            if (!IsVsapiMachine()) return false; // no need to check if this machine doesn't have VSAPI.

            if (!_registryServices.PathExists(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\MSExchangeIS\VirusScan", RegistryView.Default))
                return false;

            var dllPath = _registryServices.GetValue<string>(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\MSExchangeIS\VirusScan", "Library", RegistryView.Default);

            if (dllPath == null) return false;
            // The test is a case-insensitive substring test. A Library path anywhere under
            // EmailSecurityFolder counts as this product's own DLL.
            return !dllPath.ToLower().Contains(EmailSecurityFolder.ToLower());
        }

        /// <summary>
        /// Sets VSAPI options
        /// </summary>
        /// <param name="vsapiOptions"></param>
        public void SetVsapiOptions(VSAPIObj vsapiOptions)
        {
            // Nothing is written on a machine without VSAPI, or when another vendor's DLL is
            // registered.
            if (!IsVsapiMachine()) return;
            if (!IsThirdPartyVSAPIDLLRegistered())
            {
                Trace.WriteLine(@"Opening key SYSTEM\CurrentControlSet\Services\MSExchangeIS\VirusScan", logCategory);
                if (!vsapiOptions.IsEnabled)
                {
                    //Delete VSAPI options
                    _registryServices.TryDeleteKey(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\MSExchangeIS\VirusScan", RegistryView.Default);
                }
                else
                {
                    //set VSAPI options
                    //check if this machine is using the 64-bit vsapi dll
                    string dllName = "vespa.dll"; //default is the 32-bit option
                    // Uses the x64 DLL name when isOSx64 reports a 64-bit OS.
                    if (isOSx64())
                        dllName = "vespa_x64.dll";
                    // The folder and DLL name are joined with no separator, so this relies on
                    // EmailSecurityFolder ending in a path separator.
                    string pathToScanEngine = string.Format(@"{0}{1}", EmailSecurityFolder, dllName);

                    // The default tuning values are written only when the key is created. An
                    // existing key keeps whatever values it already has.
                    if (!_registryServices.PathExists(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\MSExchangeIS\VirusScan", RegistryView.Default))
                    {
                        _registryServices.CreateKey(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\MSExchangeIS\VirusScan", RegistryView.Default);
                        var defaultValues = new Dictionary<string, object>
                        {
                            { "EnableScanDeletion", 1 },
                            { "ScanningThreads", 3 },
                            { "ScanRtf", 1 },
                            { "ScanTimeout", 180 }
                        };
                        _registryServices.SetValues(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\MSExchangeIS\VirusScan",
                            defaultValues, RegistryView.Default);
                    }
                    var vsapiReg = new Dictionary<string, object>();
                    vsapiReg.Add("Library", pathToScanEngine);
                    // Booleans are stored as 0 or 1 integers, the same form that GetVsapiOptions
                    // parses back.
                    vsapiReg.Add("Enabled", Convert.ToInt32(vsapiOptions.IsEnabled));
                    vsapiReg.Add("BackgroundScanning", Convert.ToInt32(vsapiOptions.IsBackgroundScanningEnabled));
                    vsapiReg.Add("ProactiveScanning", Convert.ToInt32(vsapiOptions.IsProactiveScanningEnabled));
                    // An empty name addresses the key's default value, which holds the scanner's
                    // description.
                    vsapiReg.Add(string.Empty, "LANDETRO AV scanner for Microsoft Exchange Information Store");
                    // ReloadNow is always set to 1 on save, whatever IsReloadNow holds in the
                    // options.
                    vsapiReg.Add("ReloadNow", 1);

                    _registryServices.SetValues(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\MSExchangeIS\VirusScan",
                        vsapiReg, RegistryView.Default);
                }
                Trace.WriteLine(@"Finished adding values to key SYSTEM\CurrentControlSet\Services\MSExchangeIS\VirusScan", logCategory);
            }
        }

        /// <summary>
        /// Whether the underlying machine has VSAPI capability (for warnings)
        /// </summary>
        internal bool IsVsapiMachine()
        {
            // Answers true whenever it can't prove otherwise: when the exchenv rule or either of
            // its values is missing, or when reading throws. Warnings are then shown rather than
            // hidden.
            try
            {
                var confSrv = ConfigurationService.CreateInstance();
                IRule exchEnv = confSrv.Read("Rule://exchenv/exchenv");
                if (exchEnv == null) return true;

                var modexch = exchEnv.GetValue("MODEXCH");
                var isMailbox = exchEnv.GetValue("ISMAILBOXSERVER");

                if (modexch == null || isMailbox == null) return true;

                // A MODEXCH value that doesn't parse stays 0, and an ISMAILBOXSERVER value that
                // doesn't parse stays false.
                var exchVer = 0;
                var isMailboxServer = false;
                try { exchVer = Convert.ToInt32(modexch); } catch { }
                try { isMailboxServer = Convert.ToBoolean(isMailbox); } catch { }

                // Version 0 means no VSAPI. Versions 3 and up have it only on a mailbox server, so
                // MODEXCH "3" with ISMAILBOXSERVER "False" gives false, while MODEXCH "2" gives
                // true whatever the mailbox flag says.
                if (exchVer == 0 || (exchVer >= 3 && !isMailboxServer)) return false;
                return true;
            }
            catch (Exception e)
            {
                Trace.WriteLine("Warning: IsVsapiMachine() could not determine VSAPI capability, defaulting to TRUE – " + e, logCategory);
                return true;
            }
        }

        /// <summary>
        /// Gets the Engine Information for engine identified by engineID
        /// </summary>
        /// <param name="engineID"></param>
        /// <param name="csObj"></param>
        /// <returns></returns>
        public string GetEngineInfo(string engineID, Object csObj)
        {
            // csObj must be a ConfigurationService, or this cast throws InvalidCastException.
            ConfigurationService csService = (ConfigurationService)csObj;
            String configDir = ConfigurationManager.AppSettings["ProductPath"];
            Trace.WriteLine(@"Opening key SOFTWARE\LANDETRO\ContentSecurity", logCategory);
            // The registry key to read is itself found indirectly: the ProductPath app setting
            // locates registrykey.ini, and its "suitekey" entry names the key.
            IniFile iniFile = new IniFile(configDir + @"\registrykey.ini");
            Trace.WriteLine("Getting 'Path' value from key " + @"SOFTWARE\LANDETRO\ContentSecurity", logCategory);

            iniFile.Section = "registrykey";
            // An empty suitekey, the fallback here, makes the registry read below return whatever
            // the helper returns for that path.
            string suitekey = iniFile.GetStrVal("suitekey", "");

            String sPath = _registryServices.GetValue<string>(RegistryHive.LocalMachine, suitekey, "Path", RegistryView.Default);
            Trace.WriteLine("Retrieved 'Path' value from key " + @"SOFTWARE\LANDETRO\ContentSecurity" + " - " + sPath, logCategory);

            // The engine's AVPATH from its virusscan rule is appended to the product path. For
            // engine "AVG" with AVPATH "AntiVirus\AVG", the file read is
            // "<Path>\AntiVirus\AVG\EngineInfo.xml".
            IRule virusScanEngine = csService.Read("Rule://virusscan/" + engineID);

            String avpath = "";
            // If the rule for engineID doesn't exist, GetValue is called on null and throws here,
            // before any file is touched.
            avpath = (string)virusScanEngine.GetValue("AVPATH");
            Trace.WriteLine("AV path is " + avpath, logCategory);
            sPath += @"\" + avpath;
            Trace.WriteLine("Engine xml path is " + sPath, logCategory);


            StreamReader reader;

            //switch engineID
            switch (engineID)
            {
                case "avx":
                    Trace.WriteLine("Opening file " + sPath + @"\AntiVirus\avx\EngineInfo.xml", logCategory);
                    try
                    {
                        reader = new StreamReader(sPath + @"\EngineInfo.xml");
                    }
                    catch
                    {
                        Trace.WriteLine("Cannot find file " + sPath + @"\EngineInfo.xml", logCategory);
                        return "Could not retrieve engine information";
                    }
                    break;

                case "MCAFEE":
                    Trace.WriteLine("Opening file " + sPath + @"\EngineInfo.xml", logCategory);
                    try
                    {
                        reader = new StreamReader(sPath + @"\EngineInfo.xml");
                    }
                    catch
                    {
                        Trace.WriteLine("Cannot find file " + sPath + @"\EngineInfo.xml", logCategory);
                        return "Could not retrieve engine information";
                    }
                    break;

                case "Avira":
                    Trace.WriteLine("Opening file " + sPath + @"\EngineInfo.xml", logCategory);
                    try
                    {
                        reader = new StreamReader(sPath + @"\EngineInfo.xml");
                    }
                    catch
                    {
                        Trace.WriteLine("Cannot find file " + sPath + @"\EngineInfo.xml", logCategory);
                        return "Could not retrieve engine information";
                    }
                    break;

                case "AVG":
                    Trace.WriteLine("Opening file " + sPath + @"\EngineInfo.xml", logCategory);
                    try
                    {
                        reader = new StreamReader(sPath + @"\EngineInfo.xml");
                    }
                    catch
                    {
                        Trace.WriteLine("Cannot find file " + sPath + @"EngineInfo.xml", logCategory);
                        return "Could not retrieve engine information";
                    }
                    break;

                default:
                    Trace.WriteLine("Opening file " + sPath + @"\EngineInfo.xml", logCategory);
                    try
                    {
                        reader = new StreamReader(sPath + @"\EngineInfo.xml");
                    }
                    catch
                    {
                        Trace.WriteLine("Cannot find file " + sPath + @"\EngineInfo.xml", logCategory);
                        return "Could not retrieve engine information";
                    }
                    break;
            }
            
            Trace.WriteLine("Finished reading file", logCategory);

            // The whole file is returned as text, and the reader is closed only after a successful
            // read.
            string contents = reader.ReadToEnd();
            reader.Close();

            return contents;
            
        }

        /// <summary>
        /// Each match is a five-element string array: type tag, display name, mail, description or
        /// proxy addresses, and id. Any exception is logged and the entries gathered so far are
        /// returned, so a null userStr yields an empty list.
        /// </summary>
        public ArrayList FindUser(string userStr, int dummy)
        {
            var userEntries = new ArrayList();
            try
            {
                String registryPath = GetEmailSecurityRegistryPath();
                // The base connection string and the "ul" selector come from the Sources\51
                // registry subkey. ResolveUser and GetEmailFromUserId read the same values.
                var sConnectionString = _registryServices.GetValue<string>(RegistryHive.LocalMachine, registryPath + @"\Sources\51", "connectionstring", RegistryView.Default);
                var ul = _registryServices.GetValue<string>(RegistryHive.LocalMachine, registryPath + @"\Sources\51", "ul", RegistryView.Default);

                var adSettings = GetADSettings();

                if (!adSettings.IsLocalAD)
                {
                    // For a remote directory, server, port, credentials and SSL flag are appended
                    // as key=value pairs, plus a search base when IsLANDETRODirectory is set.
                    sConnectionString = $"{sConnectionString};server={adSettings.RemoteAD.Server}:{adSettings.RemoteAD.Port};user={adSettings.RemoteAD.Username};password={adSettings.RemoteAD.Password};ssl={adSettings.RemoteAD.IsSSL}";
                    sConnectionString += adSettings.RemoteAD.IsLANDETRODirectory ? ";searchbase=gfids" : "";
                }

                var installType = GetInstallTypeEnum();
                // The helper factory is chosen by both the "ul" value and the install type.
                var helper = _landetroDbLookupHelperFactory.GetLandetroUserLookupHelper(ul, installType);
                
                // For the LANDETRO type the term is wrapped in wildcards unless it already has
                // them: "bob" becomes "*bob*" and "*bob" becomes "*bob*". An empty term stays
                // empty, which is how FindUsers lists everything.
                userStr = userStr.Trim();
                List<LandetroUserLookupHelperResult> addressListResults;
                if (installType == InstallType.LANDETRO)
                {
                    if (userStr.Length != 0)
                    {
                        userStr = (userStr[0] != '*' ? "*" : "") + userStr;
                        userStr += (userStr[userStr.Length - 1] != '*' ? "*" : "");
                    }
                    // The non-ADO type searches display names with the wildcarded term, while ADO
                    // searches email addresses with the trimmed term as given.
                    addressListResults = helper.Find(sConnectionString, LANDETRO.UserLookups.SearchTypeEnum.udbSearchDisplayNameWithPF, userStr);
                }
                else
                {
                    addressListResults = helper.Find(sConnectionString, LANDETRO.UserLookups.SearchTypeEnum.udbSearchEmail, userStr);
                }

                foreach (var result in addressListResults)
                {
                    switch (installType)
                    {
                        case InstallType.ADO:

                            // ADO matches all become SMTP users with an empty name slot, for
                            // example {"SMTPUser", "", "a@x", "SMTP User", id}.
                            string[] SMTPEntry = new string[5];

                            SMTPEntry[0] = "SMTPUser";
                            SMTPEntry[1] = "";
                            SMTPEntry[2] = result.Mail;
                            SMTPEntry[3] = "SMTP User";
                            SMTPEntry[4] = result.Id;

                            userEntries.Add(SMTPEntry);
                            break;
                        case InstallType.LANDETRO:
                            string[] ADEntry = new string[5];
                            
                            ADEntry[2] = result.Mail;
                            // Flags are tested in order: group, then public folder, then anything
                            // that isn't a computer. Only the first match sets the entry.
                            if (result.ObjectClass.HasFlag(LandetroUserLookupHelperObjectClass.Group))
                            {
                                ADEntry[0] = "ADGroup";
                                ADEntry[3] = "AD Group";

                                if (!string.IsNullOrWhiteSpace(result.Cn))
                                {
                                    ADEntry[1] = result.Cn;
                                }
                                else
                                {
                                    this.WriteToLogFile("Could not retrieve CN property. Using email address.");
                                    ADEntry[1] = result.Mail;
                                }
                                // Groups carry their SID, prefixed "SID=", in the id slot instead
                                // of result.Id. This is the form ResolveUser recognises as a SID.
                                ADEntry[4] = "SID=" + result.ObjectSid;
                            }
                            else if (result.ObjectClass.HasFlag(LandetroUserLookupHelperObjectClass.PublicFolder))
                            {
                                this.WriteToLogFile("Match is a Public Folder");
                                ADEntry[0] = "PublicFolder";
                                ADEntry[3] = result.ProxyAddresses;

                                // The name slot falls back from display name to CN to mail
                                // address, whichever first is non-blank.
                                if (!string.IsNullOrWhiteSpace(result.DisplayName))
                                {
                                    ADEntry[1] = result.DisplayName;
                                }
                                else if (!string.IsNullOrWhiteSpace(result.Cn))
                                {
                                    
                                    ADEntry[1] = result.Cn;
                                }
                                else
                                {
                                    ADEntry[1] = result.Mail;
                                }

                                ADEntry[4] = result.Id;
                            }
                            else if (!result.ObjectClass.HasFlag(LandetroUserLookupHelperObjectClass.Computer))
                            {
                                this.WriteToLogFile("Match is an AD User.");
                                ADEntry[0] = @"ADUser";
                                ADEntry[3] = result.ProxyAddresses;
                                
                                if (!string.IsNullOrWhiteSpace(result.DisplayName))
                                {
                                    ADEntry[1] = result.DisplayName;
                                }
                                else if (!string.IsNullOrWhiteSpace(result.Cn))
                                {
                                    ADEntry[1] = result.Cn;
                                }
                                else
                                {
                                    ADEntry[1] = result.Mail;
                                }

                                ADEntry[4] = result.Id;
                            }
                            // Computer objects are dropped. Continue here moves on to the next
                            // result in the foreach and skips the Add.
                            if (result.ObjectClass.HasFlag(LandetroUserLookupHelperObjectClass.Computer))
                            {
                                continue;
                            }
                            userEntries.Add(ADEntry);
                            break;
                        default:
                            // Any other install type throws. The outer catch swallows it, so the
                            // caller gets only the entries added before it.
                            throw new ArgumentOutOfRangeException();
                    }
                }

                
            }
            catch (System.Exception ex)
            {
                this.WriteToLogFile("error: " + ex);
            }

            return userEntries;
        }

        public ArrayList FindUsers()
        {
            // An empty term skips the wildcard wrapping in FindUser and is passed to the helper as
            // is.
            return FindUser(string.Empty, 0);
        }


        /// <summary>
        /// Collects every entry that begins with lowercase "smtp:" into a string with a ";" after
        /// each address. The test is case-sensitive, so {"SMTP:a@x", "smtp:b@x"} gives "b@x;".
        /// </summary>
        internal String GetEmailAliases(System.Array proxyaddresses)
        {
            String aliases = "";

            foreach (object item in proxyaddresses)
            {
                String a = item.ToString();
                if (a.StartsWith(@"smtp:"))
                {
                    // Only the text after the first colon is kept.
                    aliases = aliases + a.Substring(a.IndexOf(":") + 1);
                    aliases = aliases + ";";
                }
            }
            return aliases;
        }
        internal String GetEmailAliases(String proxyaddress)
        {
            String aliases = "";

            // Works like the array overload for a single address: "smtp:b@x" gives "b@x;", and
            // anything else gives "". A null proxyaddress throws.
            if (proxyaddress.StartsWith(@"smtp:"))
            {
                aliases = aliases + proxyaddress.Substring(proxyaddress.IndexOf(":") + 1);
                aliases = aliases + ";";
            }
            return aliases;
        }

        /// <summary>
        /// Encrypts given string
        /// </summary>
        /// <param name="szData"></param>
        /// <returns></returns>
        public string SimpleEncrypt(string szData)
        {
            // Delegates to SimpleEncryption. SimpleDecrypt below is its inverse.
            return SimpleEncryption.SimpleEncrypt(szData);
        }

        /// <summary>
        /// Decrypts given string
        /// </summary>
        /// <param name="szData"></param>
        /// <returns></returns>
        public string SimpleDecrypt(string szData)
        {
            return SimpleEncryption.SimpleDecrypt(szData);
        }


        public string GetInstallType()
        {
            String registryPath = GetEmailSecurityRegistryPath();
            // Returns the raw "usermode" registry value, which may be null if it is not set.
            return _registryServices.GetValue<string>(RegistryHive.LocalMachine, registryPath + @"\Config", "usermode", RegistryView.Default);
        }

        public InstallType GetInstallTypeEnum()
        {
            var installType = GetInstallType();
            // Only "gfiadcache", in any letter case, maps to LANDETRO. Any other value falls back
            // to ADO, and a missing value makes ToLowerInvariant throw.
            switch (installType.ToLowerInvariant())
            {
                case "gfiadcache":
                    return InstallType.LANDETRO;
                case "ado":
                    return InstallType.ADO;
                default:
                    return InstallType.ADO;
            }
        }

        public string ResolveUser(string objectguid)
        {
            Trace.WriteLine($"ResolveUser({objectguid}) >>", logCategory);

            // Ids starting with "sid" in any case, as FindUser writes for groups, are treated as
            // SIDs. An id shorter than three characters makes Substring throw.
            var isSid = objectguid.Substring(0, 3).ToLowerInvariant() == "sid";
            String registryPath = GetEmailSecurityRegistryPath();
            var sConnectionString = _registryServices.GetValue<string>(RegistryHive.LocalMachine, registryPath + @"\Sources\51", "connectionstring", RegistryView.Default);
            var ul = _registryServices.GetValue<string>(RegistryHive.LocalMachine, registryPath + @"\Sources\51", "ul", RegistryView.Default);

            var adSettings = GetADSettings();
            if (!adSettings.IsLocalAD)
            {
                sConnectionString = $"{sConnectionString};server={adSettings.RemoteAD.Server}:{adSettings.RemoteAD.Port};user={adSettings.RemoteAD.Username};password={adSettings.RemoteAD.Password};ssl={adSettings.RemoteAD.IsSSL}";
                sConnectionString += adSettings.RemoteAD.IsLANDETRODirectory ? ";searchbase=gfids" : "";
            }
            
            var installType = GetInstallTypeEnum();
            var helper = _landetroDbLookupHelperFactory.GetLandetroUserLookupHelper(ul, installType);

            var addressListResults = helper.Find(sConnectionString, LANDETRO.UserLookups.SearchTypeEnum.udbSearchDefault, objectguid);

            var result = string.Empty;
            // No match raises UserNotFoundException instead of returning an empty string.
            if (addressListResults.Count <= 0)
            {
                Trace.WriteLine("ResolveUser(...)::Could not resolve user <<", logCategory);
                throw new UserNotFoundException("No user found with this uid");
            }

            var res = addressListResults.FirstOrDefault();

            if (res == null)
            {
                Trace.WriteLine("ResolveUser(...)::Could not resolve user <<", logCategory);
                throw new UserNotFoundException("Could not retrive first user");
            }

            switch (installType)
            {
                case InstallType.ADO:
                    if (!string.IsNullOrWhiteSpace(res.Mail))
                    {
                        // For ADO the result has no name part: "(a@x) (123)", or "(123)" when
                        // there is no mail address.
                        result = $"{result}({res.Mail}) ({res.Id})";
                    }
                    else
                    {
                        result = result + '(' + res.Id + ')';
                    }
                    break;
                case InstallType.LANDETRO:
                    // The name is display name, then CN, then mail. With none of them present, the
                    // user counts as not found.
                    if (!string.IsNullOrWhiteSpace(res.DisplayName))
                    {
                        result = res.DisplayName;
                    }
                    else if (!string.IsNullOrWhiteSpace(res.Cn))
                    {
                        result = res.Cn;
                    }
                    else if (!string.IsNullOrWhiteSpace(res.Mail))
                    {
                        result = res.Mail;
                    }
                    else
                    {
                        throw new UserNotFoundException("No AD user found with this id");
                    }
                    // SID lookups return the bare name. Other ids append mail and id, so "Ann",
                    // "ann@x" and "123" give "Ann (ann@x) (123)". Without mail the result is
                    // "Ann(123)", with no space before the parenthesis.
                    if (!isSid)
                    {
                        if (!string.IsNullOrWhiteSpace(res.Mail))
                        {
                            result = $"{result} ({res.Mail}) ({res.Id})";
                        }
                        else
                        {
                            result = result + '(' + res.Id + ')';
                        }
                    }
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            Trace.WriteLine($"ResolveUser(...) <<= {result}", logCategory);

            return result;
        }

        public string GetEmailFromUserId(string objectguid)
        {
            String registryPath = GetEmailSecurityRegistryPath();
            var sConnectionString = _registryServices.GetValue<string>(RegistryHive.LocalMachine, registryPath + @"\Sources\51", "connectionstring", RegistryView.Default);
            var ul = _registryServices.GetValue<string>(RegistryHive.LocalMachine, registryPath + @"\Sources\51", "ul", RegistryView.Default);

            var adSettings = GetADSettings();
            if (!adSettings.IsLocalAD)
            {
                sConnectionString = $"{sConnectionString};server={adSettings.RemoteAD.Server}:{adSettings.RemoteAD.Port};user={adSettings.RemoteAD.Username};password={adSettings.RemoteAD.Password};ssl={adSettings.RemoteAD.IsSSL}";
                sConnectionString += adSettings.RemoteAD.IsLANDETRODirectory ? ";searchbase=gfids" : "";
            }
            
            var installType = GetInstallTypeEnum();
            var helper = _landetroDbLookupHelperFactory.GetLandetroUserLookupHelper(ul, installType);

            // Uses the same default search as ResolveUser and looks only at the first match.
            var addressListResults = helper.Find(sConnectionString, LANDETRO.UserLookups.SearchTypeEnum.udbSearchDefault, objectguid);
            var result = string.Empty;

            // No match at all gives an empty string, but a match without a mail address throws
            // Exception("NOT_FOUND"). Callers must handle both outcomes.
            if (addressListResults.Count <= 0)
            {
                return result;
            }

            var res = addressListResults.FirstOrDefault();

            if (res == null)
            {
                return result;
            }

            if (!string.IsNullOrWhiteSpace(res.Mail))
            {
                result = res.Mail;
            }
            else
            {
                throw new Exception("NOT_FOUND");
            }
            return result;
        }


        /// <summary>
        /// Get the list of templates available in the data folder.
        /// </summary>
        /// <returns></returns>
        public List<String> GetTemplates()
        {
            // Returns the names of the subfolders of TemplatesFolder.
            string templatesPath = TemplateObj.TemplatesFolder;
            // The filter is a substring test on the full path. A template is excluded when
            // ObsoleteDirectory appears anywhere in its path, not only when it is the folder's
            // exact name.
            var directories = Directory.EnumerateDirectories(templatesPath).Where(dir => !dir.Contains(RemotingHelper.ObsoleteDirectory));
            var templateNames = directories.Select(d => new DirectoryInfo(d).Name).ToList();
            this.WriteToLogFile($"GetTemplates() - Available Templates: {templateNames?.Count}");
            return templateNames;
        }


        
        /// <summary>
        /// Asks the Windows network API for the join state of the local machine, which is what the
        /// null server name means.
        /// </summary>
        public bool IsJoinedToDomain()
        {
            IntPtr domainPointer = IntPtr.Zero;
            try
            {
                NetJoinStatus status;
                // Zero is the API's success code. On any other result the method falls through and
                // returns false.
                int result = NetGetJoinInformation(null, out domainPointer, out status);
                if (result == 0)
                {
                    switch (status)
                    {
                        // Only a domain join counts as true. Workgroup, unjoined and unknown
                        // states all give false.
                        case NetJoinStatus.NetSetupDomainName:
                            return true;
                        case NetJoinStatus.NetSetupUnjoined:
                        case NetJoinStatus.NetSetupWorkgroupName:
                        case NetJoinStatus.NetSetupUnknownStatus:
                        default:
                            return false;
                    }
                }
            }
            finally
            {
                // The name buffer is allocated by the API and must be freed with NetApiBufferFree.
                // Doing it in finally frees it on every return path, including the early returns
                // inside the switch.
                if (domainPointer != IntPtr.Zero)
                {
                    NetApiBufferFree(domainPointer);
                }
            }
            return false;
        }
    }
}
