using System;
using System.Diagnostics;
using System.ServiceProcess;
using LANDETRO.Common.AutoUpdate;
using MEC.AutoUpdate.AuBase;
using MEC.Configuration.Base;
using MEC.ConfigurationServices;
using ML.Remoting;
using MailEssentials.Configuration;
using MailEssentials.Utilities;
using MEC.NotificationServices;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using MailEssentials.ControlLists;
using System.Text;
using System.IO;
using FirebirdSql.Data.FirebirdClient;
using System.Data;
using System.Xml;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using LibSpamNET;
using MEC.Configuration.Base;
using System.Security.Principal;

namespace MEC.Configuration
{
    public partial class RemotingHelper : MarshalByRefObject, IRemotingComponent, IRemotingHelper
    {
        #region Constants
        private const int globalProductId = 91;
        #endregion

        #region Private Fields
        private readonly IRegistryServices _registryServices = new RegistryServices();
        private object clientConfigurationStatsLock = new object();
        private readonly ILicensingServiceFactory _licensingServiceFactory;
        #endregion

        #region Private Properties
        #endregion

        #region Public Properties

        private OutlookPluginStats OutlookPluginStats { get => _OutlookPluginStats; set => _OutlookPluginStats = value; }
        public int GlobalLegitCount { get; set; }
        public int GlobalMalwareCount { get; set; }
        public int GlobalContentCount { get; set; }
        public int GlobalSpamCount { get; set; }
        public int GlobalFailedCount { get; set; }
        #endregion

        #region Private Methods

        /// <summary>
        /// Timer handler that rebuilds the dashboard XML file. It covers quarantine counts and
        /// sizes, scan counts since the last write, and engine update status. All errors are traced
        /// and swallowed, so a failed run never stops the timer.
        /// </summary>
        private void UpdateLANDETROCloudData(object sender, System.Timers.ElapsedEventArgs args)
        {
            const string tracecat = "DashboardLANDETROCloudData";

            Trace.WriteLine("UpdateLANDETROCloudData...", tracecat);

            try
            {
                Trace.WriteLine("UpdateLANDETROCloudData... GetTotalQuarCounts...", tracecat);

                int currentMalwareQuarantined;
                int currentSpamQuarantined;
                GetTotalQuarCounts(out currentMalwareQuarantined, out currentSpamQuarantined);

                Trace.WriteLine("UpdateLANDETROCloudData... GetTotalQuarCounts... ok", tracecat);


                StringBuilder xml = new StringBuilder("<?xml version=\"1.0\"?>");
                xml.Append("<dataSet xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");

                Trace.WriteLine("UpdateLANDETROCloudData... statistics...", tracecat);
                xml.Append("<listData id=\"Quarantine Statistics\">");

                xml.Append("<item>");
                xml.Append("<name>Completed</name>");
                // The "s" format gives a sortable local time such as "yyyy-MM-ddTHH:mm:ss", with
                // no time zone offset.
                xml.AppendFormat("<timestamp>{0}</timestamp>", DateTime.Now.ToString("s"));
                xml.Append("</item>");

                xml.Append("<item>");
                xml.Append("<name>Quarantined Malware Emails</name>");
                xml.AppendFormat("<count>{0}</count>", currentMalwareQuarantined.ToString());
                xml.Append("</item>");

                xml.Append("<item>");
                xml.Append("<name>Malware Quarantine Size</name>");
                xml.Append("<amount>");
                // "#0.00" always gives two decimals and at least one integer digit. Example: 0.5
                // MB is written as "0.50". The separator follows the current culture.
                xml.AppendFormat("<quantity>{0}</quantity>", GetMalwareQuarantineStoreSizeInMB().ToString("#0.00"));
                xml.Append("<unit>MB</unit>");
                xml.Append("</amount>");
                xml.Append("</item>");

                xml.Append("<item>");
                xml.Append("<name>Quarantined Spam Emails</name>");
                xml.AppendFormat("<count>{0}</count>", currentSpamQuarantined.ToString());
                xml.Append("</item>");

                xml.Append("<item>");
                xml.Append("<name>Spam Quarantine Size</name>");
                xml.Append("<amount>");
                xml.AppendFormat("<quantity>{0}</quantity>", GetSpamQuarantineStoreSizeInMB().ToString("#0.00"));
                xml.Append("<unit>MB</unit>");
                xml.Append("</amount>");
                xml.Append("</item>");

                xml.Append("</listData>");
                Trace.WriteLine("UpdateLANDETROCloudData... statistics... ok", tracecat);

                Trace.WriteLine("UpdateLANDETROCloudData... scan...", tracecat);

                xml.Append("<listData id=\"Last Scan\">");

                xml.Append("<item>");
                xml.Append("<name>Completed</name>");
                xml.AppendFormat("<timestamp>{0}</timestamp>", DateTime.Now.ToString("s"));
                xml.Append("</item>");

                xml.Append("<item>");
                xml.Append("<name>Processed</name>");
                // Processed is the sum of legitimate, content, spam and malware counts. Failed is
                // reported on its own and not included. Example: 10 + 2 + 5 + 1 gives Processed
                // 19, whatever Failed is.
                xml.AppendFormat("<count>{0}</count>", (GlobalLegitCount + GlobalContentCount + GlobalSpamCount + GlobalMalwareCount).ToString());
                xml.Append("</item>");

                xml.Append("<item>");
                xml.Append("<name>Legitimate</name>");
                xml.AppendFormat("<count>{0}</count>", GlobalLegitCount.ToString());
                xml.Append("</item>");

                xml.Append("<item>");
                xml.Append("<name>Content Filtering</name>");
                xml.AppendFormat("<count>{0}</count>", GlobalContentCount.ToString());
                xml.Append("</item>");

                xml.Append("<item>");
                xml.Append("<name>Spam</name>");
                xml.AppendFormat("<count>{0}</count>", GlobalSpamCount.ToString());
                xml.Append("</item>");

                xml.Append("<item>");
                xml.Append("<name>Malware</name>");
                xml.AppendFormat("<count>{0}</count>", GlobalMalwareCount.ToString());
                xml.Append("</item>");

                xml.Append("<item>");
                xml.Append("<name>Failed</name>");
                xml.AppendFormat("<count>{0}</count>", GlobalFailedCount.ToString());
                xml.Append("</item>");

                xml.Append("</listData>");
                Trace.WriteLine("UpdateLANDETROCloudData... scan... ok", tracecat);

                var configurationService = ConfigurationService.CreateInstance();

                Trace.WriteLine("UpdateLANDETROCloudData... vsupdates...", tracecat);

                List<EngineUpdatesObj> vseUpdates = GetVSEngineUpdates();

                xml.Append("<tableData id=\"Anti-Virus Definition Updates\">");

                var licenseInfo = GetLicensePageInfo();

                foreach (EngineUpdatesObj vsUpdate in vseUpdates)
                {
                    // An engine that never updated gets an empty string, which makes the row below
                    // emit an empty timestamp element.
                    if (!vsUpdate.LastUpdate.HasValue)
                    {
                        vsUpdate.LastUpdateString = string.Empty;
                    }
                    else
                    {
                        vsUpdate.LastUpdateString = vsUpdate.LastUpdate.Value.ToString("s");
                    }

                    // Engines other than these three are skipped, so they produce no row in the
                    // table.
                    switch (vsUpdate.Engine)
                    {
                        case EngineEnum.Bitdefender:
                            xml.Append("<row>");
                            xml.AppendFormat("<icon>{0}</icon>", "BITDEFENDER_PRODUCT");
                            xml.Append("<string>BitDefender AntiVirus</string>");
                            if (string.IsNullOrWhiteSpace(vsUpdate.LastUpdateString))
                            {
                                xml.Append("<timestamp />");
                            }
                            else
                            {
                                xml.AppendFormat("<timestamp>{0}</timestamp>", vsUpdate.LastUpdateString);
                            }

                            string statusBitDefender = "OK_STATUS";
                            string statusTextBitDefender = string.Empty;

                            // The defaults above are overwritten here, because the method always
                            // assigns both out values.
                            GetVSEngineStatusForCloud(vsUpdate, out statusBitDefender, out statusTextBitDefender);

                            xml.AppendFormat("<icon>{0}</icon>", statusBitDefender);
                            xml.AppendFormat("<string>{0}</string>", statusTextBitDefender);
                            xml.Append("</row>");
                            break;
                        case EngineEnum.Avira:
                            xml.Append("<row>");
                            xml.AppendFormat("<icon>{0}</icon>", "AVIRA_PRODUCT");
                            xml.Append("<string>Avira AntiVirus</string>");
                            if (string.IsNullOrWhiteSpace(vsUpdate.LastUpdateString))
                            {
                                xml.Append("<timestamp />");
                            }
                            else
                            {
                                xml.AppendFormat("<timestamp>{0}</timestamp>", vsUpdate.LastUpdateString);
                            }

                            string statusAvira = "OK_STATUS";
                            string statusTextAvira = string.Empty;

                            GetVSEngineStatusForCloud(vsUpdate, out statusAvira, out statusTextAvira);

                            xml.AppendFormat("<icon>{0}</icon>", statusAvira);
                            xml.AppendFormat("<string>{0}</string>", statusTextAvira);
                            xml.Append("</row>");
                            break;
                        case EngineEnum.Sophos:
                            xml.Append("<row>");
                            xml.AppendFormat("<icon>{0}</icon>", "SOPHOS_PRODUCT");
                            xml.Append("<string>Sophos AntiVirus</string>");
                            if (string.IsNullOrWhiteSpace(vsUpdate.LastUpdateString))
                            {
                                xml.Append("<timestamp />");
                            }
                            else
                            {
                                xml.AppendFormat("<timestamp>{0}</timestamp>", vsUpdate.LastUpdateString);
                            }

                            string statusSophosAv = "OK_STATUS";
                            string statusTextSophosAv = string.Empty;

                            GetVSEngineStatusForCloud(vsUpdate, out statusSophosAv, out statusTextSophosAv);

                            xml.AppendFormat("<icon>{0}</icon>", statusSophosAv);
                            xml.AppendFormat("<string>{0}</string>", statusTextSophosAv);
                            xml.Append("</row>");

                            break;
                    }
                }

                xml.Append("</tableData>");
                Trace.WriteLine("UpdateLANDETROCloudData... vsupdates... ok", tracecat);

                #region ASUpdates
                Trace.WriteLine("UpdateLANDETROCloudData... asupdates...", tracecat);
                List<EngineUpdatesObj> aseUpdates = GetASEngineUpdates();

                xml.Append("<tableData id=\"Anti-Spam Definition Updates\">");

                //SpamRazer, Anti-Phishing, Bayesian

                foreach (EngineUpdatesObj asUpdate in aseUpdates)
                {
                    if (!asUpdate.LastUpdate.HasValue)
                    {
                        asUpdate.LastUpdateString = string.Empty;
                    }
                    else
                    {
                        asUpdate.LastUpdateString = asUpdate.LastUpdate.Value.ToString("s");
                    }

                    // Only SpamRazer, Anti-Phishing and Bayesian produce rows. Other anti-spam
                    // engines returned by the update list are left out.
                    switch (asUpdate.Engine)
                    {
                        case EngineEnum.SpamRazer:
                            xml.Append("<row>");
                            xml.AppendFormat("<icon>{0}</icon>", "SPAMRAZER_PRODUCT");
                            xml.Append("<string>SpamRazer</string>");
                            if (string.IsNullOrWhiteSpace(asUpdate.LastUpdateString))
                            {
                                xml.Append("<timestamp />");
                            }
                            else
                            {
                                xml.AppendFormat("<timestamp>{0}</timestamp>", asUpdate.LastUpdateString);
                            }
                            string statusSpamRazer = "OK_STATUS";
                            string statusTextSpamRazer = string.Empty;

                            GetASEngineStatusForCloud(asUpdate, out statusSpamRazer, out statusTextSpamRazer);
                            xml.AppendFormat("<icon>{0}</icon>", statusSpamRazer);
                            xml.AppendFormat("<string>{0}</string>", statusTextSpamRazer);
                            xml.Append("</row>");
                            break;
                        case EngineEnum.AntiPhishing:
                            xml.Append("<row>");
                            xml.AppendFormat("<icon>{0}</icon>", "ANTIPHISHING_PRODUCT");
                            xml.Append("<string>Anti-Phishing</string>");
                            if (string.IsNullOrWhiteSpace(asUpdate.LastUpdateString))
                            {
                                xml.Append("<timestamp />");
                            }
                            else
                            {
                                xml.AppendFormat("<timestamp>{0}</timestamp>", asUpdate.LastUpdateString);
                            }

                            string statusAntiPhishing = "OK_STATUS";
                            string statusTextAntiPhishing = string.Empty;

                            GetASEngineStatusForCloud(asUpdate, out statusAntiPhishing, out statusTextAntiPhishing);
                            xml.AppendFormat("<icon>{0}</icon>", statusAntiPhishing);
                            xml.AppendFormat("<string>{0}</string>", statusTextAntiPhishing);
                            xml.Append("</row>");
                            break;
                        case EngineEnum.Bayesian:
                            xml.Append("<row>");
                            xml.AppendFormat("<icon>{0}</icon>", "BAYESIAN_PRODUCT");

                            xml.Append("<string>Bayesian</string>");
                            if (string.IsNullOrWhiteSpace(asUpdate.LastUpdateString))
                            {
                                xml.Append("<timestamp />");
                            }
                            else
                            {
                                xml.AppendFormat("<timestamp>{0}</timestamp>", asUpdate.LastUpdateString);
                            }
                            string statusBayesian = "OK_STATUS";
                            string statusTextBayesian = string.Empty;

                            GetASEngineStatusForCloud(asUpdate, out statusBayesian, out statusTextBayesian);
                            xml.AppendFormat("<icon>{0}</icon>", statusBayesian);
                            xml.AppendFormat("<string>{0}</string>", statusTextBayesian);
                            xml.Append("</row>");
                            break;
                    }
                }

                xml.Append("</tableData>");
                Trace.WriteLine("UpdateLANDETROCloudData... asupdates... ok", tracecat);

                #endregion

                xml.Append("</dataSet>");

                Trace.WriteLine("UpdateLANDETROCloudData... serialization...", tracecat);

                // The cloud data folder lives under the suite install path and is created on first
                // use.
                var cloudDataPath = Path.Combine(SuitePath, "Data\\Cloud");

                if (!Directory.Exists(cloudDataPath))
                {
                    Directory.CreateDirectory(cloudDataPath);
                }

                var path = Path.Combine(cloudDataPath, "me_dashboard_data.xml");

                var cloudViewerXmlDataDocument = new XmlDocument();
                // LoadXml parses the built string before the file is opened. Malformed markup
                // therefore throws here, and the previous dashboard file is left untouched instead
                // of being truncated.
                cloudViewerXmlDataDocument.LoadXml(xml.ToString());
                // FileMode.Create overwrites any existing file. The dashboard file always holds
                // only the latest snapshot.
                using (var fileStream = new FileStream(path, FileMode.Create))
                {
                    cloudViewerXmlDataDocument.Save(fileStream);
                }

                Trace.WriteLine("UpdateLANDETROCloudData... serialization... ok", tracecat);

                // Counters are zeroed only after the file is saved, so each dashboard file reports
                // what was counted since the previous successful write. If any earlier step
                // throws, the catch skips this reset and the counts carry over into the next run.
                GlobalContentCount = 0;
                GlobalFailedCount = 0;
                GlobalLegitCount = 0;
                GlobalMalwareCount = 0;
                GlobalSpamCount = 0;

                Trace.WriteLine("UpdateLANDETROCloudData... ok", tracecat);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: UpdateLANDETROCloudData() - " + ex, tracecat);
            }
        }

        /// <summary>
        /// Works out the icon and text for an antivirus engine row. The icon is FAILED when the
        /// engine is disabled or unlicensed, DISABLED when it is licensed but both its rule and
        /// internal scanning are off, and OK otherwise.
        /// </summary>
        private void GetVSEngineStatusForCloud(EngineUpdatesObj vsUpdate, out string statusIcon, out string statusText)
        {
            statusIcon = "OK_STATUS";
            statusText = string.Empty;

            //Not licensed or Disabled else check for the below cases
            if (vsUpdate.IsEnabled == false)
            {
                statusIcon = "FAILED_STATUS";
                statusText = "Not Licensed, Disabled";
            }
            else
            {
                if (vsUpdate.IsEnabled)
                {
                    // Trial licences are treated the same as full licences. Any other licence
                    // state on an enabled engine is reported as failed and outdated.
                    if (vsUpdate.License == LicensingStatus.Licensed || vsUpdate.License == LicensingStatus.TrialLicense)
                    {
                        statusIcon = "OK_STATUS";
                        statusText = GetStatusText(vsUpdate);

                        //Status of engine
                        String engineCode = string.Empty;

                        switch (vsUpdate.Engine)
                        {
                            case EngineEnum.Bitdefender:
                                engineCode = "avx";
                                break;
                            case EngineEnum.Avira:
                                engineCode = "AVIRA";
                                break;
                            case EngineEnum.Sophos:
                                engineCode = "Sophos";
                                break;
                        }

                        var configurationService = ConfigurationService.CreateInstance();

                        string path = "Rule://virusscan/" + engineCode;

                        var configInfo = configurationService.Read(path);

                        bool enabledFlag = Convert.ToBoolean(configInfo.GetValue("ENABLERULE"));
                        bool runManualFlag = false;
                        string scanInternFlag = Convert.ToString(configInfo.GetValue("SCANINTERNAL"));
                        // The internal scan flag may be stored as a boolean string or as "-1".
                        // Either form counts as on.
                        if (scanInternFlag.ToLowerInvariant() == "true" || scanInternFlag == "-1")
                        {
                            runManualFlag = true;
                        }

                        // A licensed engine is shown as disabled only when both its rule and
                        // internal scanning are off. If either one is on, it keeps the OK icon and
                        // the update status text.
                        if (!enabledFlag && !runManualFlag)
                        {
                            statusIcon = "DISABLED_STATUS";
                        }
                    }
                    else
                    {
                        statusIcon = "FAILED_STATUS";
                        statusText = "Not Licensed, Outdated";
                    }
                }
            }
        }

        /// <summary>
        /// Maps an update status to display text. Values not listed give an empty string.
        /// </summary>
        private static string GetStatusText(EngineUpdatesObj vsUpdate)
        {
            string statusText = String.Empty;

            switch (vsUpdate.Status)
            {
                case UpdateStatusMessage.Downloading_in_progress:
                    statusText = "Downloading... (in progress)";
                    break;
                case UpdateStatusMessage.Downloading_completed:
                    statusText = "Downloading... (completed)";
                    break;
                case UpdateStatusMessage.Applying_update_in_progress:
                    statusText = "Applying update... (in progress)";
                    break;
                case UpdateStatusMessage.Applying_update_completed:
                    statusText = "Applying update... (completed)";
                    break;
                case UpdateStatusMessage.No_updates_currently_in_progress:
                    statusText = "No updates currently in progress";
                    break;
                case UpdateStatusMessage.No_updates_currently_in_progress_last_update_failed:
                    statusText = "No updates currently in progress (last update failed)";
                    break;
                case UpdateStatusMessage.No_updates_currently_in_progress_last_update_succeeded:
                    statusText = "No updates currently in progress (last update succeeded)";
                    break;
                case UpdateStatusMessage.Unknown_status_message_returned:
                    statusText = "Unknown status message returned";
                    break;
            }

            return statusText;
        }

        private void GetASEngineStatusForCloud(EngineUpdatesObj asUpdate, out string statusIcon, out string statusText)
        {
            statusIcon = "OK_STATUS";
            statusText = string.Empty;

            // Anti-spam engines fail only on a disabled licence. Otherwise, whether they are
            // enabled is taken from each engine's own settings, and an engine outside the three
            // cases counts as not enabled.
            if (asUpdate.License == LicensingStatus.LicenseDisabled)
            {
                statusIcon = "FAILED_STATUS";
                statusText = "Not Licensed, Disabled";
            }
            else
            {
                statusIcon = "OK_STATUS";
                statusText = GetStatusText(asUpdate);

                //Check if Anti-Phishing, Bayesian AS Check or SpamRazer
                bool isEnabled = false;
                switch (asUpdate.Engine)
                {
                    case EngineEnum.AntiPhishing:
                        isEnabled = GetPhishingInfo().IsEnabled;
                        break;
                    case EngineEnum.Bayesian:
                        isEnabled = GetBayesianInfo().IsEnabled;
                        break;
                    case EngineEnum.SpamRazer:
                        isEnabled = GetSpamRazerInfo().IsEnabled;
                        break;
                }

                // Disabled anti-spam engines keep their update status text but get the disabled
                // icon.
                if (isEnabled == false)
                {
                    statusIcon = "DISABLED_STATUS";
                }
            }
        }

        /// <summary>
        /// Returns the malware and spam quarantine item counts. Either count is 0 when its store
        /// cannot be queried.
        /// </summary>
        private static void GetTotalQuarCounts(out int currentMalwareQuarantined, out int currentSpamQarantined)
        {
            const string tracecat = "DashboardLANDETROCloudData";

            currentMalwareQuarantined = 0;
            currentSpamQarantined = 0;

            try
            {
                try
                {
                    ContentSecurity.ML.QSS.IQuarantineStore quarStore =
                        (ContentSecurity.ML.QSS.IQuarantineStore)
                            new RemotingActivator().GetObject(typeof(ContentSecurity.ML.QSS.IQuarantineStore));

                    ContentSecurity.ML.QSS.IQuarFilterManager quarantineFilterManager = quarStore.getQuarFilterManager();

                    ContentSecurity.ML.QSS.IQuarFilterDef filterDefSize;

                    quarantineFilterManager.createFilterDef(out filterDefSize);

                    ContentSecurity.ML.QSS.QuarComplexFilter filterset =
                        new ContentSecurity.ML.QSS.QuarComplexFilter(ContentSecurity.ML.QSS.EXPRESSIONOPERATORS.AND);
                    filterset.SaveToFilterDef(filterDefSize);

                    // If no filter definition was produced, the malware count stays 0 instead of
                    // querying a snapshot.
                    if (filterDefSize != null)
                    {
                        ContentSecurity.ML.QSS.IQuarSnapShotFromFilter snapShotFromFilter =
                            quarantineFilterManager.getQuarSnapShotFromFilter(filterDefSize, null, 1);
                        // With a page size of 1, the number of pages equals the number of
                        // quarantined malware items.
                        snapShotFromFilter.getNumPages(ref currentMalwareQuarantined);
                    }
                    else
                    {
                        currentMalwareQuarantined = 0;
                    }
                }
                catch (Exception)
                {
                    currentMalwareQuarantined = 0;
                }
                //Spam
                var remotingActivator = new RemotingActivator();
                var quarantine =
                    (ContentSecurity.ML.Quar.IQuar)
                        remotingActivator.GetObject(typeof(ContentSecurity.ML.Quar.IQuar));
                object result;
                // The quarinfo command returns its result as an object, which is cast to IQuarInfo
                // below.
                quarantine.ExecCommand("quarinfo", null, null, out result);

                //extracting data
                var quarInfo = (ContentSecurity.ML.Quar.IQuarInfo)result;
                currentSpamQarantined = quarInfo.GetNumberItems();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: GetTotalQuarCounts - " + ex, tracecat);
            }
        }
        #endregion

        #region Internal Methods

        /// <summary>
        /// Size of the spam quarantine folder, in megabytes.
        /// </summary>
        internal double GetSpamQuarantineStoreSizeInMB()
        {

            var quatineSettings = SelectFromQuarantine();
            string folderPath = quatineSettings.GeneralSettings.SpamQuarantineStoreFolder;

            long dirSize = GetDirectorySize(folderPath);

            // Bytes are divided by 1,048,576. Example: 5,242,880 bytes gives 5.0, which is written
            // as "5.00".
            long kb = (long)1024;
            long mb = kb * 1024;

            double megaBytes = (double)dirSize / (double)mb;
            return megaBytes;
        }

        internal double GetMalwareQuarantineStoreSizeInMB()
        {
            string folderPath = GetMSECQuarantineStorePath();

            long dirSize = GetDirectorySize(folderPath);

            long kb = (long)1024;
            long mb = kb * 1024;

            double megaBytes = (double)dirSize / (double)mb;
            return megaBytes;
        }

        /// <summary>
        /// Builds two outputs: keyData, a query string that ends ready for the hash data to be
        /// appended, and hashData, the XML usage report.
        /// </summary>
        internal void LoadClearUsageInfo(out string keyData, out string hashData)
        {
            var configurationService = ConfigurationService.CreateInstance();

            keyData = GetKeyData(configurationService);

            //Common Settings
            ILicensingService licenseService = _licensingServiceFactory.GetLicenseService(globalProductId, GetLicenseKey());

            LicenseType licenseType;
            // Only these three editions map to a report edition. Any other edition throws
            // ArgumentOutOfRangeException, and no key or hash data is returned.
            switch (licenseService.ProductEdition)
            {
                case ProductEdition.ANTISPAMANDAV:
                    licenseType = LicenseType.v_8_11_0;
                    break;
                case ProductEdition.ANTISPAM:
                    licenseType = LicenseType.v_9_0_0;
                    break;
                case ProductEdition.BUSINESS:
                    licenseType = LicenseType.v_9_0_0_Complete_Business_Edition;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(String.Format("Unsupported licenseService.ProductEdition value {0}", licenseService.ProductEdition));
            }

            StringBuilder xml = new StringBuilder();

            // Sections are appended in a fixed order inside one Data root. Each Setup method
            // writes a complete element, so an exception partway through leaves nothing returned.
            xml.Append("<Data>");
            SetupCommonSettings(licenseService, xml, licenseType);
            SetupMecSettings(configurationService, xml, licenseType);
            SetupMeSettings(xml, licenseType);
            SetupQuarantineSettings(configurationService, xml);
            SetupReportingSettings(xml, configurationService);
            SetupOutlookSettings(xml);
            SetupCentralizationSettings(xml);
            xml.Append("</Data>");

            hashData = xml.ToString();
        }

        /// <summary>
        /// Refreshes the cached new-version flag and latest release as a side effect, and then
        /// builds the query string.
        /// </summary>
        private string GetKeyData(ConfigurationService configurationService)
        {
            Release latestVersion;
            GlobalIsNewVersion = IsNewVersion(out latestVersion);
            GlobalLatestVersion = latestVersion;

            string license = GetLicenseKey();

            var configInfo = configurationService.Read(string.Format("{0}{1}{2}{3}",
                                                                    "Rule://",
                                                                    "general",
                                                                    "/",
                                                                    "<General>"));
            // ToString throws when MANAGEREMAIL is missing. That exception propagates out of
            // LoadClearUsageInfo.
            string email = configInfo.GetValue("MANAGEREMAIL").ToString();
            string majorVers = MajorVers;
            string build = _registryServices.GetValue<string>(RegistryHive.LocalMachine, SuiteRegistryPath, "Build");
            string installId = _registryServices.GetValue<string>(RegistryHive.LocalMachine, EmailSecurityRegistryPath, "ID");

            StringBuilder keyData = new StringBuilder();
            keyData.Append("license=");
            keyData.Append(license);
            keyData.Append("&path=/incav2/vipre/vipre_current_revision.txt");
            keyData.Append("&email=");
            keyData.Append(email);
            keyData.Append("&prodcode=ME");
            keyData.Append("&prodver=");
            keyData.Append(majorVers);
            keyData.Append("&build=");
            keyData.Append(build);
            keyData.Append("&installID=");
            keyData.Append(installId);
            keyData.Append("&ProductLeadId=");
            keyData.Append(InstanceId);
            // The string deliberately ends with an empty hashdata parameter. The caller is
            // expected to append the usage data (hashData from LoadClearUsageInfo) straight after
            // it.
            keyData.Append("&hashdata=");

            return keyData.ToString();
        }

        private void SetupCommonSettings(ILicensingService licenseService, StringBuilder xml, LicenseType licenseType)
        {
            var userMode = GetInstallType();

            ExchangeInfoObj exchangeInfo = GetExchangeInfo();

            string isGateway = exchangeInfo.ExchangeVersion == ExchangeVersion.Gateway ? "Gateway" : "Exchange";
            string exchangeVersion = exchangeInfo.ExchangeVersion.ToString();
            bool isClientAccesServerRole = exchangeInfo.IsClientAccessServer;
            bool isEdgeServerRole = exchangeInfo.IsEdgeServer;
            bool isHubTransportServer = exchangeInfo.IsHubTransportServer;
            bool isMailboxServer = exchangeInfo.IsMailboxServer;
            bool isUnifiedMessagingServer = exchangeInfo.IsUnifiedMessagingServer;

            // The OS string is the full Environment.OSVersion text, including the service pack
            // when there is one.
            string os = Environment.OSVersion.ToString();
            int userCount = licenseService.CurrentUsers;

            xml.Append("<CommonSettings>");

            AppendXmlTag("UserMode", userMode, xml);
            AppendXmlTag("UserCount", userCount, xml);
            AppendXmlTag("ExchangeOrGateway", isGateway, xml);
            AppendXmlTag("ExchangeVersion", exchangeVersion, xml);
            AppendXmlTag("ClientAccessServerRole", isClientAccesServerRole, xml);
            AppendXmlTag("EdgeServerRole", isEdgeServerRole, xml);
            AppendXmlTag("HubTransportServer", isHubTransportServer, xml);
            AppendXmlTag("MailboxServer", isMailboxServer, xml);
            AppendXmlTag("UnifiedMessagingServer", isUnifiedMessagingServer, xml);
            AppendXmlTag("OS", os, xml);
            AppendXmlTag("Edition", licenseType, xml);

            // The value is inverted relative to IsLocalAD. RemoteADEnabled is "1" when the
            // directory is not local, and "0" when it is.
            string isLocalAd = GetADSettings().IsLocalAD ? "0" : "1";

            AppendXmlTag("RemoteADEnabled", isLocalAd, xml);

            xml.Append("</CommonSettings>");
        }

        private void SetupReportingSettings(StringBuilder xml, ConfigurationService configurationService)
        {
            xml.Append("<ReportingSettings>");

            bool autoPurge;
            bool isReportStatus = SetupReportSettings(configurationService, out autoPurge);
            string dbType = GetReportingSettings().ReportingDatabaseType.ToString();

            AppendXmlTag("QuarantinedReportsEnabled", isReportStatus, xml);
            AppendXmlTag("AutoPurgeEnabled", autoPurge, xml);
            AppendXmlTag("DBType", dbType, xml);

            xml.Append("</ReportingSettings>");
        }

        private void SetupCentralizationSettings(StringBuilder xml)
        {
            var centralizationSettings = GetCentralizationSettings();

            xml.Append("<Centralization>");

            AppendXmlTag("Status", centralizationSettings.MultiNodeSetup.Status, xml);
            AppendXmlTag("QuarAndReport", centralizationSettings.QuarantineSettings.Status, xml);

            // EnabledConfig is a single pipe-separated list of 15 flags, each written as 0 or 1,
            // with no names. A reader can only match values to settings by position, so the order
            // here must not change and new flags belong at the end. Example: all enabled gives
            // "1|1|1|1|1|1|1|1|1|1|1|1|1|1|1".
            xml.Append("<EnabledConfig>");
            xml.Append(Convert.ToInt32(centralizationSettings.ConfigurationSync.IsAdvancedFilteringEnabled));
            xml.Append("|");
            xml.Append(Convert.ToInt32(centralizationSettings.ConfigurationSync.IsAttachmentFilteringEnabled));
            xml.Append("|");
            xml.Append(Convert.ToInt32(centralizationSettings.ConfigurationSync.IsAutoWhitelistEnabled));
            xml.Append("|");
            xml.Append(Convert.ToInt32(centralizationSettings.ConfigurationSync.IsDecompressionEnabled));
            xml.Append("|");
            xml.Append(Convert.ToInt32(centralizationSettings.ConfigurationSync.IsTemplatesEnabled));
            xml.Append("|");
            xml.Append(Convert.ToInt32(centralizationSettings.ConfigurationSync.IsGlobalBLEnabled));
            xml.Append("|");
            xml.Append(Convert.ToInt32(centralizationSettings.ConfigurationSync.IsGlobalWLEnabled));
            xml.Append("|");
            xml.Append(Convert.ToInt32(centralizationSettings.ConfigurationSync.IsKeywordFilteringEnabled));
            xml.Append("|");
            xml.Append(Convert.ToInt32(centralizationSettings.ConfigurationSync.IsPersonalWLBLEnabled));
            xml.Append("|");
            xml.Append(Convert.ToInt32(centralizationSettings.ConfigurationSync.IsGeneralSettingsEnabled));
            xml.Append("|");
            xml.Append(Convert.ToInt32(centralizationSettings.ConfigurationSync.IsLocalDomainsEnabled));
            xml.Append("|");
            xml.Append(Convert.ToInt32(centralizationSettings.ConfigurationSync.IsAccessControlEnabled));
            xml.Append("|");
            xml.Append(Convert.ToInt32(centralizationSettings.ConfigurationSync.IsPerimeterSmtpServersEnabled));
            xml.Append("|");
            xml.Append(Convert.ToInt32(centralizationSettings.ConfigurationSync.IsAvConfigurationEnabled));
            xml.Append("|");
            xml.Append(Convert.ToInt32(centralizationSettings.ConfigurationSync.IsAdvancedEmailSecuritySettingsEnabled));

            xml.Append("</EnabledConfig>");

            // NodeCount depends on the role. A standalone server reports 0, and a master counts
            // its own host list. A slave asks the master, so both ends report the same total. Any
            // other status throws, which aborts the whole usage build.
            switch (centralizationSettings.MultiNodeSetup.Status)
            {
                case MultiNodeStatus.NA:
                    AppendXmlTag("NodeCount", 0, xml);
                    break;
                case MultiNodeStatus.Master:
                    AppendXmlTag("NodeCount", centralizationSettings.MultiNodeSetup.HostNames.Count, xml);
                    break;
                case MultiNodeStatus.Slave:
                    var masterCentralizationSettings = GetMasterCentralizationSettings();
                    AppendXmlTag("NodeCount", masterCentralizationSettings.MultiNodeSetup.HostNames.Count, xml);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(String.Format("Unsupported centralizationSettings.MultiNodeSetup.Status value {0}", centralizationSettings.MultiNodeSetup.Status));
            }

            xml.Append("</Centralization>");
        }

        /// <summary>
        /// Reports the plug-in statistics gathered since the last report. An empty statistics
        /// object is created if none has arrived yet, so the section always contains every element.
        /// </summary>
        private void SetupOutlookSettings(StringBuilder xml)
        {
            xml.Append("<OutlookPluginData>");

            Dictionary<string, int> osCounts;
            Dictionary<string, int> outlookBitnessCounts;
            Dictionary<string, int> outlookVersionCounts;
            int totalBlocklist;
            int totalWhitelist;
            int totalHam;
            int totalSpam;

            // The lock guards the shared statistics object while it is created on first use and
            // while its current values are copied out. The dictionaries are taken by reference,
            // not copied.
            lock (clientConfigurationStatsLock)
            {
                if (OutlookPluginStats == null)
                {
                    OutlookPluginStats = new OutlookPluginStats
                    {
                        OSCount = new Dictionary<string, int>(),
                        OutlookBitnessCount = new Dictionary<string, int>(),
                        OutlookVersionCount = new Dictionary<string, int>(),
                        TotalBlocklist = 0,
                        TotalHam = 0,
                        TotalSpam = 0,
                        TotalWhitelist = 0
                    };
                }

                osCounts = OutlookPluginStats.OSCount;
                outlookBitnessCounts = OutlookPluginStats.OutlookBitnessCount;
                outlookVersionCounts = OutlookPluginStats.OutlookVersionCount;
                totalBlocklist = OutlookPluginStats.TotalBlocklist;
                totalWhitelist = OutlookPluginStats.TotalWhitelist;
                totalHam = OutlookPluginStats.TotalHam;
                totalSpam = OutlookPluginStats.TotalSpam;
            }

            AppendOSCounts(xml, osCounts);
            AppendOutlookBitnessCounts(xml, outlookBitnessCounts);
            AppendOutlookVersionCounts(xml, outlookVersionCounts);
            AppendXmlTag("TotalBlockList", totalBlocklist, xml);
            AppendXmlTag("TotalWhiteList", totalWhitelist, xml);
            AppendXmlTag("TotalHam", totalHam, xml);
            AppendXmlTag("TotalSpam", totalSpam, xml);


            // Statistics are cleared after being written, so each usage report covers only
            // activity since the previous one.
            OutlookPluginStats.OSCount.Clear();
            OutlookPluginStats.OutlookBitnessCount.Clear();
            OutlookPluginStats.OutlookVersionCount.Clear();
            OutlookPluginStats.TotalBlocklist = 0;
            OutlookPluginStats.TotalWhitelist = 0;
            OutlookPluginStats.TotalHam = 0;
            OutlookPluginStats.TotalSpam = 0;

            xml.Append("</OutlookPluginData>");
        }

        /// <summary>
        /// Writes one entry per version. An empty dictionary still writes the wrapper element.
        /// </summary>
        private static void AppendOutlookVersionCounts(StringBuilder xml, Dictionary<string, int> outlookVersionCount)
        {
            xml.Append("<OutlookVersionCounts>");

            foreach (var outlookVersionCountPair in outlookVersionCount)
            {
                xml.Append("<OutlookVersionCount>");
                AppendXmlTag("Version", outlookVersionCountPair.Key, xml);
                AppendXmlTag("Count", outlookVersionCountPair.Value, xml);
                xml.Append("</OutlookVersionCount>");
            }

            xml.Append("</OutlookVersionCounts>");
        }

        #endregion
    }
}
