/*
 * Builds XML fragments for a usage report from configuration rules and settings getters, and
 * loads, repairs and saves the user management file. The report helpers each write a wrapper
 * element into a shared StringBuilder and fill it with child tags through AppendXmlTag. The
 * license type passed in decides whether the larger anti-spam block and the trojan, exploit and
 * sanitizer tags are written. Rules opened with Read or EnumRules are closed once their values are
 * read. GetUserManagementObject and SaveUserManagementObject both hold rolesCacheSyncObject, and
 * the read path can end by calling the save path while still holding it.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Linq;
using System;
using System.Collections;
using System.Data;
using System.Text;
using System.Threading;
using System.DirectoryServices;
using System.Xml.Serialization;
using System.Diagnostics;
using System.ServiceModel;
using ML.Remoting;
using MEC.Configuration.Base;


namespace MEC.Configuration
{
    public partial class RemotingHelper : MarshalByRefObject, IRemotingComponent, IRemotingHelper
    {
        /// <summary>
        /// Writes one OutlookBitnessCount element per dictionary entry, in the dictionary's
        /// enumeration order, each holding a Bitness tag for the key and a Count tag for the value.
        /// An empty dictionary still produces the empty OutlookBitnessCounts wrapper pair.
        /// </summary>
        private static void AppendOutlookBitnessCounts(System.Text.StringBuilder xml, Dictionary<string, int> outlookBitnessCount)
        {

            xml.Append("<OutlookBitnessCounts>");
            foreach (KeyValuePair<string, int> pair in outlookBitnessCount)
            {
                xml.Append("<OutlookBitnessCount>");
                AppendXmlTag("Bitness", pair.Key, xml);
                AppendXmlTag("Count", pair.Value, xml);
                xml.Append("</OutlookBitnessCount>");
            }
            xml.Append("</OutlookBitnessCounts>");
        }
        /// <summary>
        /// Follows the same pattern as AppendOutlookBitnessCounts, pairing each key with an OS tag
        /// and each value with a Count tag. An empty dictionary gives an empty OSCounts element.
        /// </summary>
        private static void AppendOSCounts(System.Text.StringBuilder xml, Dictionary<string, int> osCount)
        {

            xml.Append("<OSCounts>");
            foreach (KeyValuePair<string, int> pair in osCount)
            {
                xml.Append("<OSCount>");
                AppendXmlTag("OS", pair.Key, xml);
                AppendXmlTag("Count", pair.Value, xml);
                xml.Append("</OSCount>");
            }
            xml.Append("</OSCounts>");
        }
        private static bool SetupReportSettings(ConfigurationServices.ConfigurationService configurationService, out bool isAutoPurgeEnabled)
        {
            bool isGlobalReportsEnabled = false;
            ConfigurationServices.IRule generalRule = configurationService.Read(string.Format("{0}{1}{2}{3}", "Rule://", "general", "/", "<General>"));
            isGlobalReportsEnabled = Convert.ToBoolean(generalRule.GetValue("ENABLEREPORTS"));
            generalRule.Close();
            ConfigurationServices.IRule autoPurgeRule = configurationService.Read(string.Format("{0}{1}{2}{3}", "Rule://", "reportingautopurge", "/", "<AutoPurge>"));
            isAutoPurgeEnabled = Convert.ToBoolean(autoPurgeRule.GetValue("ENABLED"));
            autoPurgeRule.Close();
            return isGlobalReportsEnabled;
        }
        /// <summary>
        /// Builds the QuarantineSettings element from four values. The search folder count comes
        /// from the quarantine store's filter manager, obtained through _activator. The user digest
        /// flag comes from GetQuarantineSettings. The approval forms flag comes from ENABLEQAF in
        /// the general rule, and the non-existent recipients flag from ENABLED in the
        /// "quardirharvest/1" rule. All values are read first and then written in a fixed tag
        /// order.
        /// </summary>
        private void SetupQuarantineSettings(ConfigurationServices.ConfigurationService configurationService, System.Text.StringBuilder xml)
        {
            xml.Append("<QuarantineSettings>");
            ContentSecurity.ML.QSS.IQuarantineStore quarStore = (ContentSecurity.ML.QSS.IQuarantineStore)_activator.GetObject(typeof(ContentSecurity.ML.QSS.IQuarantineStore));
            ContentSecurity.ML.QSS.IQuarFilterManager manager = quarStore.getQuarFilterManager();
            Hashtable htable;
            manager.getFilterDefList(out htable);
            // The tag reports one more than the number of filter definitions. For example, three
            // entries in the hashtable give a SearchFolderCount of 4.
            int searchFolderCount = htable.Count + 1;
            bool isUserQuarantReportsEnabled = GetQuarantineSettings().UserSettingsObj.SendUserQuarantineReports;
            ConfigurationServices.IRule generalRule = configurationService.Read(string.Format("{0}{1}{2}{3}", "Rule://", "general", "/", "<General>"));
            bool approvalsEnabled = Convert.ToBoolean(generalRule.GetValue("ENABLEQAF"));
            generalRule.Close();
            ConfigurationServices.IRule quarDirHarRule = configurationService.Read(string.Format("{0}{1}{2}{3}", "Rule://", "quardirharvest", "/", "1"));
            bool nonExistantRecipentsEnabled = Convert.ToBoolean(quarDirHarRule.GetValue("ENABLED"));
            quarDirHarRule.Close();
            AppendXmlTag("SearchFolderCount", searchFolderCount, xml);
            AppendXmlTag("userSpamDigestEnabled", isUserQuarantReportsEnabled, xml);
            AppendXmlTag("QuarantineApprovalFormsEnabled", approvalsEnabled, xml);
            AppendXmlTag("NonExistentRecipientsEnabled", nonExistantRecipentsEnabled, xml);
            xml.Append("</QuarantineSettings>");
        }
        /// <summary>
        /// Writes the P2E and dialup flags and four feature counts for every license type. The long
        /// list of anti-spam feature tags is added only when the license is AntiSpam or
        /// FullVersion.
        /// </summary>
        private void SetupMeSettings(System.Text.StringBuilder xml, MEC.Configuration.Base.LicenseType licenseType)
        {
            xml.Append("<AntiSpamSettings>");
            bool dialupInP2E, p2EEnabled;
            // Both values come from pop2exchange.xml and stay false when that file is missing.
            LoadP2EAndDialupInfo(out dialupInP2E, out p2EEnabled);
            int listServerCount = GetListServerCount();
            int disclaimersCount = GetDisclaimersCount();
            int mailMonitoringCount = GetMailMonitoringCount();
            int autoRepliesCount = GetAutoRepliesCount();
            AppendXmlTag("P2EEnabled", p2EEnabled, xml);
            AppendXmlTag("DialupInP2E", dialupInP2E, xml);
            AppendXmlTag("ListServerCount", listServerCount, xml);
            AppendXmlTag("DisclaimerCount", disclaimersCount, xml);
            AppendXmlTag("MailMonitoringCount", mailMonitoringCount, xml);
            AppendXmlTag("AutoReplyCount", autoRepliesCount, xml);
            if (licenseType == MEC.Configuration.Base.LicenseType.AntiSpam || licenseType == MEC.Configuration.Base.LicenseType.FullVersion)
            {
                AppendSettingsForAntiSpanAndFullEmailSecurity(xml);
            }
            xml.Append("</AntiSpamSettings>");
        }

        /// <summary>
        /// Calls the individual settings getters and then writes their flags as tags in a fixed
        /// order. The getters for blocklist, whitelist and IP DNS blocklist each run twice, so each
        /// tag reflects whatever its own call returned.
        /// </summary>
        private void AppendSettingsForAntiSpanAndFullEmailSecurity(StringBuilder xml)
        {
            MEC.Configuration.Base.FilterPriorityObj filterPriorityObj = GetFilterPriorityInfo();
            // Looks for the filter whose Id is 3 and tests whether its level is Deep.
            // FirstOrDefault gives false when no filter has Id 3, so a list holding only Ids 1 and
            // 2 yields false. When several filters share Id 3, the first in list order decides.
            bool bSPFEnabled = filterPriorityObj.Filters.Where(filter => filter.Id == 3).Select(filter => filter.FilterLevel == FilterLevelType.Deep).FirstOrDefault();
            MEC.Configuration.Base.SpamRazerObj spamRazer = GetSpamRazerInfo();
            bool isSpamRazerEnabled = spamRazer.IsEnabled, isSPFEnabled = spamRazer.IsSPFEnabled;
            bool isPhishingEnabled = GetPhishingInfo().IsEnabled;
            bool isDirectoryHarvestingEnabled = GetDirectoryHarvestingInfo().IsEnabled;
            bool isEmailBlocklistEnabled = GetBlocklistInfo().IsEnabled;
            bool isIPBlocklistEnabled = GetIPBlocklistInfo().IsEnabled;
            bool isIPDNSBlocklistEnabled = GetIPDNSBlocklistInfo().IsEnabled;
            bool isURIDNSBlocklistEnabled = GetURIDNSBlocklistInfo().IsEnabled;
            bool isGreylistEnabled = GetGreylistInfo().IsEnabled;
            bool isLanguageDetectionEnabled = GetLanguageDetectionInfo().IsEnabled;
            MEC.Configuration.Base.HeaderCheckingObj headerCheckingInfo = GetHeaderCheckingInfo();
            // Collapses all header checks into one flag through IsHeaderCheckingEnabled.
            bool isLanguageCheckingEnabled = IsHeaderCheckingEnabled(headerCheckingInfo);
            bool isBayesianEnabled = GetBayesianInfo().IsEnabled;
            MEC.Configuration.Base.WhitelistObj whiteList = GetWhiteListInfo();
            bool isWhitelistEnabled = whiteList.IsGeneralWhitelistEnabled, isAutoWhitelistEnabled = whiteList.IsAutoWhitelistEnabled, isBodyKeywordWhitelistEnabled = whiteList.IsBodyKeywordWhitelistEnabled,
                isSubjectKeyWordWhitelistEnabled = whiteList.IsSubjectKeywordWhitelistEnabled, isIPWhitelistEnabled = whiteList.IsIPWhitelistEnabled;
            bool isNewSendersEnabled = GetNewSendersInfo().isEnabled;
            bool isPublicFolderEnabled = GetPublicFolderScanningInfo().IsEnabled;
            bool isPerimeterServerEnabled = GetPerimeterSMTPInfo().PerimeterSMTPRecieveType == PerimeterSMTPRecieveType.Enabled;
            bool isLogRotationEnabled = GetLoggingInfo().IsRotationEnabled;
            bool isRemoteCommandsEnabled = GetRemoteCommandsInfo().IsEnabled;
            bool isIPDNSBlocklistSMTPEnabled = GetIPDNSBlocklistInfo().IsEnabled;
            // The block level is written using its ToString text rather than as a boolean.
            string spcntPluginLevel = GetSenderPolicyInfo().SenderPolicyBlockLevel.ToString();
            bool isPersonalizedBlocklistenabled = GetBlocklistInfo().IsPersonalizedBlocklistEnabled;
            bool isPersonalizedWhitelistEnabled = GetWhiteListInfo().IsPersonalizedWhitelistEnabled;
            bool isAntiSpoofingEnabled = GetAntiSpoofing().IsEnabled;
            MEC.Configuration.Base.SpamContentCheckingObj scc = GetSpamContentCheckingInfo();
            bool bodySpamKeywordsEnabled = scc.IsBlockBody;
            bool subjectSpamKeywordEnabled = scc.IsBlockSubject;

            // Both digest flags are read once here, and each is written under two different tag
            // names at the end.
            MEC.Configuration.Base.SpamDigestObj spamDigt = GetSpamDigestInfo();
            bool adminSpamDigestEnabled = spamDigt.IsSendAdminDigest;
            bool recipSpamDigestEnabled = spamDigt.IsSendRecipientDigest;

            AppendXmlTag("DirectoryHarvestingSMTP", bSPFEnabled, xml);
            AppendXmlTag("SpamRazerEnabled", isSpamRazerEnabled, xml);
            AppendXmlTag("SPFEnabled", isSPFEnabled, xml);
            AppendXmlTag("AntiPhishingEnabled", isPhishingEnabled, xml);
            AppendXmlTag("DirectoryHarvestingEnabled", isDirectoryHarvestingEnabled, xml);
            AppendXmlTag("EmailBlocklistEnabled", isEmailBlocklistEnabled, xml);
            AppendXmlTag("IPBlocklistEnabled", isIPBlocklistEnabled, xml);
            AppendXmlTag("IPDNSBlocklistEnabled", isIPDNSBlocklistEnabled, xml);
            AppendXmlTag("URIDNSBlocklistEnabled", isURIDNSBlocklistEnabled, xml);
            AppendXmlTag("GreylistEnabled", isGreylistEnabled, xml);
            AppendXmlTag("LanguageDetectionEnabled", isLanguageDetectionEnabled, xml);
            AppendXmlTag("LanguageCheckingEnabled", isLanguageCheckingEnabled, xml);
            AppendXmlTag("BayesianEnabled", isBayesianEnabled, xml);
            AppendXmlTag("WhitelistEnabled", isWhitelistEnabled, xml);
            AppendXmlTag("AutoWhitelistEnabled", isAutoWhitelistEnabled, xml);
            AppendXmlTag("BodyKeywordWhitelistEnabled", isBodyKeywordWhitelistEnabled, xml);
            AppendXmlTag("SubjectKeywordWhitelistEnabled", isSubjectKeyWordWhitelistEnabled, xml);
            AppendXmlTag("IPWhitelistEnabled", isIPWhitelistEnabled, xml);
            AppendXmlTag("NewSendersEnabled", isNewSendersEnabled, xml);
            AppendXmlTag("PublicFolderEnabled", isPublicFolderEnabled, xml);
            AppendXmlTag("PerimeterServerEnabled", isPerimeterServerEnabled, xml);
            AppendXmlTag("LogRotationEnabled", isLogRotationEnabled, xml);
            AppendXmlTag("RemoteCommandsEnabled", isRemoteCommandsEnabled, xml);
            AppendXmlTag("SendAdminSpamDigest", adminSpamDigestEnabled, xml);
            AppendXmlTag("SendRecipSpamDigest", recipSpamDigestEnabled, xml);
            AppendXmlTag("IPDnsBlocklistSMTPEnabled", isIPDNSBlocklistSMTPEnabled, xml);
            AppendXmlTag("SPFEnginePluginLevel", spcntPluginLevel, xml);

            AppendXmlTag("PersonalizedBlocklistEnabled", isPersonalizedBlocklistenabled, xml);
            AppendXmlTag("PersonalizedWhitelistEnabled", isPersonalizedWhitelistEnabled, xml);
            AppendXmlTag("AntiSpoofingEnabled", isAntiSpoofingEnabled, xml);

            AppendXmlTag("BodySpamKeywordEnabled", bodySpamKeywordsEnabled, xml);
            AppendXmlTag("SubjectSpamKeywordEnabled", subjectSpamKeywordEnabled, xml);
            AppendXmlTag("AdminSpamDigestEnabled", adminSpamDigestEnabled, xml);
            AppendXmlTag("RecipSpamDigestEnabled", recipSpamDigestEnabled, xml);
        }

        /// <summary>
        /// Returns true when at least one of the thirteen header-checking options is set. The ||
        /// chain stops at the first true property, and it returns false only when every option is
        /// off.
        /// </summary>
        private static bool IsHeaderCheckingEnabled(MEC.Configuration.Base.HeaderCheckingObj headerCheckingInfo)
        {
            return headerCheckingInfo.IsBlockMailThatUseLanguage || headerCheckingInfo.IsCheckEmailHeaderContainsEmptyMIMEFrom ||
                                                   headerCheckingInfo.IsCheckEmailHeaderContainsMalformedMIMEFrom || headerCheckingInfo.IsMaximumNumberOfRecipientsLimit ||
                                                   headerCheckingInfo.IsMarkEmailWithDifSMTPMIMETo || headerCheckingInfo.IsVerifySenderValid || headerCheckingInfo.IsCheckMaximumNumbersAllowedInFrom ||
                                                   headerCheckingInfo.IsCheckEmailContainsIPEncodedAddressed || headerCheckingInfo.IsCheckEmailContainsRemoteImagesOnly ||
                                                   headerCheckingInfo.IsCheckEmailContainsGIF || headerCheckingInfo.IsCheckEmailContainsAttachSpam ||
                                                   headerCheckingInfo.IsCheckEmailSubjectContainsFirstPartOfExcludeList
                                                   || headerCheckingInfo.IsMarkEmailWithDifSMTPMIMEFrom;
        }

        /// <summary>
        /// Both outputs start false and keep that value if the file is absent. Inside the top-level
        /// pop2exchange element, a dialup child sets isDialupInP2E and a pop child sets
        /// isP2EEnabled. All element names are matched case-insensitively.
        /// </summary>
        private void LoadP2EAndDialupInfo(out bool isDialupInP2E, out bool isP2EEnabled)
        {
            isDialupInP2E = false;
            isP2EEnabled = false;
            
            
            string p2eFile = Path.Combine(this.MEProductFolder, "pop2exchange.xml");
            
            if (File.Exists(p2eFile))
            {
                XmlDocument xmlDoc = new XmlDocument();
                // With the resolver set to null, the load does not fetch external resources such
                // as DTDs or entities.
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(p2eFile);
                // ChildNodes of the document are its top-level nodes, so only a root named
                // pop2exchange passes the filter, and SelectMany flattens its children. For
                // example, <pop2exchange><dialup/><pop/></pop2exchange> yields the dialup and pop
                // nodes.
                IEnumerable<XmlNode> childNodes = xmlDoc.ChildNodes
                            .Cast<XmlNode>()
                            .Where(pop2ExchangeNode => pop2ExchangeNode.Name.Equals("pop2exchange", StringComparison.InvariantCultureIgnoreCase))
                            .SelectMany(pop2ExchangeNode => pop2ExchangeNode.ChildNodes.Cast<XmlNode>(), (pop2ExchangeNode, dialupOrPopNode) => dialupOrPopNode);
                foreach (XmlNode node in childNodes)
                {
                    // The query is lazy and only runs when Last is called. Last throws
                    // InvalidOperationException if a dialup or pop node has no enabled child, and
                    // when there are several enabled children the final one wins.
                    IEnumerable<XmlNode> internalNodes = node.ChildNodes
                        .Cast<XmlNode>()
                        .Where(enabledNode => enabledNode.Name.Equals("enabled", StringComparison.InvariantCultureIgnoreCase));

                    if (node.Name.Equals("dialup", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Convert.ToBoolean accepts "true" or "false" in any case, and any other
                        // text throws FormatException.
                        isDialupInP2E = Convert.ToBoolean(internalNodes.Last().InnerText);
                    }
                    else if (node.Name.Equals("pop", StringComparison.InvariantCultureIgnoreCase))
                    {
                        isP2EEnabled = Convert.ToBoolean(internalNodes.Last().InnerText);
                    }
                }

            }
            
        }
        /// <summary>
        /// Always writes the four filtering rule counts and the EWS flag. The trojan, email exploit
        /// and HTML sanitizer tags appear between them only for EmailSecurity or FullVersion
        /// licenses.
        /// </summary>
        private static void SetupMecSettings(ConfigurationServices.ConfigurationService configurationService, System.Text.StringBuilder xml, MEC.Configuration.Base.LicenseType licenseType)
        {
            xml.Append("<AntiMalwareSettings>");
            AppendFilteringRulesCounts(configurationService, xml);

            if (licenseType == MEC.Configuration.Base.LicenseType.EmailSecurity || licenseType == MEC.Configuration.Base.LicenseType.FullVersion)
            {
                ConfigurationServices.IRule sedRule = configurationService.Read(string.Format("{0}{1}{2}sed", "Rule://",
                    "sed", "/"));
                bool trojanEnabled = Convert.ToBoolean(sedRule.GetValue("ENABLERULE"));
                sedRule.Close();
                bool emailExploitEnabled = false;
                ConfigurationServices.IRule emailExploitRule = configurationService.Read(string.Format("{0}{1}{2}default", "Rule://",
                    "emailexploit", "/"));
                // The exploit flag is true if either direction is scanned. Because ||
                // short-circuits, SCANOUTBOUND is read only when SCANINBOUND converts to false.
                if (Convert.ToBoolean(emailExploitRule.GetValue("SCANINBOUND")) || Convert.ToBoolean(emailExploitRule.GetValue("SCANOUTBOUND")))
                {
                    emailExploitEnabled = true;
                }
                emailExploitRule.Close();
                ConfigurationServices.IRule htmlSanitizerRule = configurationService.Read(string.Format("{0}{1}{2}{3}", "Rule://",
                    "htmscriptremover", "/", "<htmscriptremover1>"));
                bool htmlSanitizerEnabled = Convert.ToBoolean(htmlSanitizerRule.GetValue("ENABLERULE"));
                htmlSanitizerRule.Close();
                AppendXmlTag("TrojanEnabled", trojanEnabled, xml);
                AppendXmlTag("EmailExploitEnabled", emailExploitEnabled, xml);
                AppendXmlTag("HTMLSanitizerEnabled", htmlSanitizerEnabled, xml);
            }
            AppendEwsSettings(configurationService, xml);
            xml.Append("</AntiMalwareSettings>");
        }

        /// <summary>
        /// Appends the EWS settings to the given XML.
        /// </summary>
        /// <param name="configurationService">The configuration service.</param>
        /// <param name="xml">The XML to which the EWS settings should be appended.</param>
        private static void AppendEwsSettings(ConfigurationServices.ConfigurationService configurationService, StringBuilder xml)
        {
            ConfigurationServices.IRule ewsRule = configurationService.Read(string.Format("{0}{1}{2}{3}", "Rule://", "ews", "/", "default"));

            bool isEnabled;
            // The finally block closes the rule even if the conversion throws, and the exception
            // still propagates to the caller.
            try
            {
                isEnabled = Convert.ToBoolean(ewsRule.GetValue("ENABLED"));
            }
            finally
            {
                ewsRule.Close();
            }

            // This tag is written as "1" or "0", whereas the other boolean tags go through
            // StringBuilder.Append and come out as "True" or "False".
            string ewsEnabled = isEnabled ? "1" : "0";
            AppendXmlTag("EWSEnabled", ewsEnabled, xml);
        }

        /// <summary>
        /// Each count is gathered before any tag is written, so a failure in any one of the reads
        /// leaves none of these four tags in the output.
        /// </summary>
        private static void AppendFilteringRulesCounts(ConfigurationServices.ConfigurationService configurationService, StringBuilder xml)
        {
            int enabledAdvancedFilteringRulesCount = GetEnabledAdvancedFilteringRulesCount(configurationService);
            int enabledContentFilteringRulesCount = GetEnabledContentFilteringRulesCount(configurationService);
            int enabledAttachmentFilteringRulesCount = GetEnabledAttachmentFilteringRulesCount(configurationService);
            int enabledDecompressionRulesCount = GetEnabledDecompressionRulesCount(configurationService);
            AppendXmlTag("EnabledAdvancedFilteringRulesCount", enabledAdvancedFilteringRulesCount, xml);
            AppendXmlTag("EnabledContentFilteringRulesCount", enabledContentFilteringRulesCount, xml);
            AppendXmlTag("EnabledAttachmentFilteringRulesCount", enabledAttachmentFilteringRulesCount, xml);
            AppendXmlTag("EnabledDecompressionRulesCount", enabledDecompressionRulesCount, xml);
        }
        /// <summary>
        /// Writes &lt;tagName&gt;value&lt;/tagName&gt; using StringBuilder.Append(object), which
        /// appends the value's ToString text. A bool therefore becomes "True" or "False", and a
        /// null value appends nothing, leaving an empty element.
        /// </summary>
        private static void AppendXmlTag(string tagName, object value, StringBuilder xml)
        {
            xml.Append(string.Format("<{0}>", tagName));
            xml.Append(value);
            xml.Append(string.Format("</{0}>", tagName));
        }

        private static int GetEnabledDecompressionRulesCount(ConfigurationServices.ConfigurationService configurationService)
        {
            int counter = 0;
            //Total of 6 decompression rules exist.
            for (int i = 1; i < 7; i++)
            {
                ConfigurationServices.IRule rule = configurationService.Read(string.Format("{0}{1}{2}<{3}>", "Rule://", "deq", "/", i));
                bool enabled = Convert.ToBoolean(rule.GetValue("ENABLERULE"));
                if (enabled)
                {
                    counter++;
                }
                rule.Close();
            }
            return counter;
        }

        /// <summary>
        /// Works in two passes. The first enumerates the "attachauth" rules and stores each as
        /// "PRIORITY;RECORDID", closing every rule and then the enumerator. The second reads each
        /// rule back by the text after the semicolon and counts those with ENABLERULE true. An
        /// entry "5;X" is therefore read with Read("X"), and the priority plays no part in the
        /// count.
        /// </summary>
        private static int GetEnabledAttachmentFilteringRulesCount(ConfigurationServices.ConfigurationService configurationService)
        {
            int counter = 0;
            ConfigurationServices.IEnumRules rules = configurationService.EnumRules(string.Empty, "attachauth");
            ArrayList list = new ArrayList();
            while (rules.MoveNext())
            {
                ConfigurationServices.IRule rule = rules.CurrentRule;
                list.Add(string.Format("{0};{1}", rule.GetValue("PRIORITY"), rule.GetValue("RECORDID")));
                rule.Close();
            }
            rules.Close();

            foreach (object o in list)
            {
                ConfigurationServices.IRule rule = configurationService.Read(o.ToString().Split(';')[1]);
                bool enabled = Convert.ToBoolean(rule.GetValue("ENABLERULE"));
                if (enabled)
                {
                    counter++;
                }
                rule.Close();
            }
            return counter;
        }

        /// <summary>
        /// Uses the same two-pass enumerate-then-read count as the attachment count, over the
        /// "contentchecking" rules.
        /// </summary>
        private static int GetEnabledContentFilteringRulesCount(ConfigurationServices.ConfigurationService configurationService)
        {
            int counter = 0;
            ConfigurationServices.IEnumRules rules = configurationService.EnumRules(string.Empty, "contentchecking");
            ArrayList list = new ArrayList();
            while (rules.MoveNext())
            {
                ConfigurationServices.IRule rule = rules.CurrentRule;
                list.Add(string.Format("{0};{1}", rule.GetValue("PRIORITY"), rule.GetValue("RECORDID")));
                rule.Close();
            }
            rules.Close();

            foreach (object o in list)
            {
                // Only the record id part of the stored "PRIORITY;RECORDID" pair is used to open
                // the rule.
                ConfigurationServices.IRule rule = configurationService.Read(o.ToString().Split(';')[1]);
                bool enabled = Convert.ToBoolean(rule.GetValue("ENABLERULE"));
                if (enabled)
                {
                    counter++;
                }
                rule.Close();
            }
            return counter;
        }

        /// <summary>
        /// Uses the same two-pass count over the "advancedfiltering" rules. An empty enumeration
        /// returns 0.
        /// </summary>
        private static int GetEnabledAdvancedFilteringRulesCount(ConfigurationServices.ConfigurationService configurationService)
        {
            int counter = 0;
            ConfigurationServices.IEnumRules rules = configurationService.EnumRules(string.Empty, "advancedfiltering");
            ArrayList list = new ArrayList();
            while (rules.MoveNext())
            {
                ConfigurationServices.IRule rule = rules.CurrentRule;
                list.Add(string.Format("{0};{1}", rule.GetValue("PRIORITY"), rule.GetValue("RECORDID")));
                rule.Close();
            }
            rules.Close();

            foreach (object o in list)
            {
                ConfigurationServices.IRule rule = configurationService.Read(o.ToString().Split(';')[1]);
                bool enabled = Convert.ToBoolean(rule.GetValue("ENABLERULE"));
                if (enabled)
                {
                    counter++;
                }
                rule.Close();
            }
            return counter;
        }

        /// <summary>
        /// ChangeUserListSource sets this to true, and nothing in this file sets it back to false.
        /// </summary>
        public bool IsUserListSourceChanged { get; set; }
        /// <summary>
        /// Loads the user management data while holding rolesCacheSyncObject. It parses the file
        /// node by node, rewrites boolean values it cannot parse, and saves the document back if
        /// any were rewritten. A non-empty user list is returned right away. Otherwise it adds
        /// administrator entries and saves the object. Any failure outside the inner handlers
        /// returns null.
        /// </summary>
        public MEC.Configuration.Base.UserManagement GetUserManagementObject()
        {
            try
            {
                // read and saved under the lock of SaveUserManagementObject, which truncates the file first
                System.Threading.Monitor.Enter(rolesCacheSyncObject);
                Trace.WriteLine("GetUserManagementObject: ", logCategory);
                WriteToLogFile("Install Type: " + GetInstallType());
                // The result of this comparison seeds the new object and also serves as the
                // fallback value of UsingActiveDirectory whenever the stored value cannot be used.
                bool isAdCache = GetInstallType() == "GFIADCACHE";
                MEC.Configuration.Base.UserManagement umo = new MEC.Configuration.Base.UserManagement(isAdCache);

                FileInfo fileInfo = new FileInfo(_filename);
                if (fileInfo.Exists)
                {
                    try
                    {
                        // The write time is taken before any repair save, so it reflects the file
                        // as it was when found.
                        LastModifiedTime = fileInfo.LastWriteTime;

                        // make sure information serialized is valid
                        bool repairNeeded = false;

                        XmlDocument doc = new XmlDocument();
                        doc.XmlResolver = null;
                        doc.Load(_filename);
                        
                        // Only the first UserList element is read. Its children are matched
                        // case-insensitively by lowercasing, so "User" and "user" both count, and
                        // any other children are skipped.
                        XmlNodeList userListNodeList = doc.GetElementsByTagName("UserList");
                        if (userListNodeList.Count > 0)
                        {
                            XmlNode theUserListNode = userListNodeList.Item(0);
                            foreach (XmlNode theUserNode in theUserListNode.ChildNodes)
                            {
                                if (theUserNode.Name.ToLowerInvariant() == "user")
                                {
                                    Base.User user = new Base.User();

                                    foreach (XmlNode theUserChildNode in theUserNode.ChildNodes)
                                    {
                                        string theUserChildNodeNameLCase = theUserChildNode.Name.ToLowerInvariant();
                                        switch (theUserChildNodeNameLCase)
                                        {
                                            case "sid":
                                                user.Sid = theUserChildNode.InnerText;
                                                break;
                                            case "isgroup":
                                                bool tempIsGroup = false;
                                                // A failed parse leaves the flag false and marks the
                                                // document for repair. The node text is then
                                                // rewritten to "True" or "False", so text such as
                                                // "yes" becomes "False".
                                                if (!bool.TryParse(theUserChildNode.InnerText, out tempIsGroup))
                                                {
                                                    repairNeeded = true;
                                                }
                                                user.IsGroup = tempIsGroup;
                                                theUserChildNode.InnerText = tempIsGroup.ToString();
                                                break;
                                            case "locked":
                                                bool tempLocked = false;
                                                if (!bool.TryParse(theUserChildNode.InnerText, out tempLocked))
                                                {
                                                    repairNeeded = true;
                                                }
                                                user.Locked = tempLocked;
                                                theUserChildNode.InnerText = tempLocked.ToString();
                                                break;
                                            case "username":
                                                user.Username = theUserChildNode.InnerText;
                                                break;
                                            // Several RoleName elements all add to the same list.
                                            // Only children named "string" contribute, so
                                            // <RoleName><string>A</string></RoleName> adds "A".
                                            case "rolename":
                                                if (user.RoleName == null)
                                                {
                                                    user.RoleName = new List<string>();
                                                }
                                                foreach (XmlNode theRoleNode in theUserChildNode.ChildNodes)
                                                {
                                                    if (theRoleNode.Name.ToLowerInvariant() == "string")
                                                    {
                                                        user.RoleName.Add(theRoleNode.InnerText);
                                                    }
                                                }
                                                break;
                                            default:
                                                break;
                                        }
                                     
                                    }

                                    umo.UserList.Add(user);
                                }
                            }
                        }

                        // Only the first UsingActiveDirectory element is used. Unparseable text
                        // falls back to the isAdCache value. If the element is missing, the object
                        // keeps whatever value its constructor gave it.
                        XmlNodeList usingActiveDirectoryNodeList = doc.GetElementsByTagName("UsingActiveDirectory");
                        if (usingActiveDirectoryNodeList != null && usingActiveDirectoryNodeList.Count > 0)
                        {
                            XmlNode usingActiveDirectoryNode = usingActiveDirectoryNodeList[0];
                            bool tempUsingAd = false;
                            if (!bool.TryParse(usingActiveDirectoryNode.InnerText, out tempUsingAd))
                            {
                              repairNeeded = true;
                              tempUsingAd = isAdCache;
                            }
                            umo.UsingActiveDirectory = tempUsingAd;
                            usingActiveDirectoryNode.InnerText = tempUsingAd.ToString();

                        }
                        Trace.WriteLine("GetUserManagementObject Successful", logCategory);

                        // The save writes back the normalized node text, but only when at least
                        // one parse failed.
                        if (repairNeeded)
                        {
                            Trace.WriteLine("warning: Values modified to to invalid entries. Re-Serializing", logCategory);
                            doc.Save(_filename);
                        }


                        // A non-empty list ends the method here, so the administrator entries and
                        // the save below run only for an empty list, a missing file or a failed
                        // load.
                        if (umo.UserList.Count > 0)
                        {
                            return umo;
                        }

                        WriteToLogFile("User list is empty getting more values. UsingActiveDirectory: " + umo.UsingActiveDirectory.ToString());
                    }
                    catch (FormatException)
                    {
                        Trace.WriteLine("warning: Trying to load GetUserManagementObject had a format exception trying to repair xml ", logCategory);

                        //fix xml
                        try
                        {

                            XmlDocument doc = new XmlDocument();
                            doc.XmlResolver = null;
                            doc.Load(_filename);
                            XmlNode tempNode = doc.SelectSingleNode("/UserManagement/UsingActiveDirectory");
                            tempNode.InnerText = System.Convert.ToString(isAdCache);
                            doc.Save(_filename);

                            LastModifiedTime = fileInfo.LastWriteTime;

                            using (FileStream xmlFile = new FileStream(_filename, FileMode.Open))
                            {
                                XmlSerializer xs = new XmlSerializer(umo.GetType());
                                umo = (MEC.Configuration.Base.UserManagement)xs.Deserialize(xmlFile);
                            }
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine("error: Trying to Reload GetUserManagementObject Failed with " + ex, logCategory);
                            umo = new MEC.Configuration.Base.UserManagement(isAdCache);
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("error: GetUserManagementObject Failed with " + ex, logCategory);
                        umo = new MEC.Configuration.Base.UserManagement(isAdCache);
                    }
                }

                List<string> adminList = new List<string>();
                // Administrator SIDs from GetAdministratorID are gathered only when the object
                // uses the directory. Otherwise the list stays empty and the loop below does
                // nothing.
                if (umo.UsingActiveDirectory)
                {
                    WriteToLogFile("Getting Admins for AD");
                    adminList = MEC.Sid.GetSId.GetAdministratorID();
                }

                // A local directory, or a remote one that is not the LANDETRODirectory kind,
                // grants FullConfigAdmin to the fixed SID S-1-5-32-544. Only the other case
                // queries the remote LDAP server for the group's objectSid, using the stored
                // server, port and credentials.
                if(GetADSettings().IsLocalAD || !GetADSettings().RemoteAD.IsLANDETRODirectory)
                {
                    umo.AddUser("S-1-5-32-544", "FullConfigAdmin", true, true);
                }
                else
                {
                    using (DirectoryEntry searchRoot = new DirectoryEntry())
                    {
                        searchRoot.Path = string.Format("LDAP://{0}:{1}/CN=LANDETROPartition,DC=LANDETRODomain", GetADSettings().RemoteAD.Server, GetADSettings().RemoteAD.Port);
                        searchRoot.Username = GetADSettings().RemoteAD.Username;
                        searchRoot.Password = GetADSettings().RemoteAD.Password;

                        string baseFilter = "((distinguishedName=CN=LANDETROAdministrators,CN=LANDETROGroups,CN=LANDETROPartition,DC=LANDETRODomain))";
                        string[] propertiesToLoad = { "objectSid" };

                        using (DirectorySearcher search = new DirectorySearcher(searchRoot, baseFilter, propertiesToLoad))
                        {
                            SearchResult foundGroup = search.FindOne();
                            if (foundGroup != null)
                            {
                                if (foundGroup.Properties.Contains("objectSid"))
                                {
                                    // objectSid holds a binary SID, which SecurityIdentifier reads
                                    // starting at offset 0 and turns into its "S-1-…" string form.
                                    string groupSid = new System.Security.Principal.SecurityIdentifier((byte[])foundGroup.Properties["objectSid"][0], 0).ToString();
                                    umo.AddUser(groupSid, "FullConfigAdmin", true, true);
                                }
                            }
                            else
                            {
                                Trace.WriteLine("Error: administrator group not found", logCategory);
                            }
                        }

                    }

                }

                if (adminList.Count > 0)
                {
                    foreach (string sid in adminList)
                    {
                        // The check is a text suffix match. SIDs ending in "500" are added with
                        // the third AddUser argument false, and all other SIDs with true.
                        if (!sid.EndsWith("500"))
                        {
                            umo.AddUser(sid, "FullConfigAdmin", true, true);
                        }
                        else
                        {
                            umo.AddUser(sid, "FullConfigAdmin", false, true);
                        }
                    }
                }


                // SaveUserManagementObject takes the same monitor again, which Monitor allows for
                // the thread that already owns it.
                SaveUserManagementObject(umo);

                return umo;
            }
            catch (Exception ex)
            {
                // Returning null here is why ChangeUserListSource checks for null before using the
                // result.
                Trace.WriteLine("Error: GetUserManagementObject: " + ex, logCategory);
                return null;
            }
            finally
            {
                // Releases the lock on every path, including the early return of a non-empty list
                // and the null return.
                System.Threading.Monitor.Exit(rolesCacheSyncObject);
            }
        }
        /// <summary>
        /// Switching source clears every user and then saves. Leaving the directory also turns off
        /// personalized block and white lists, since those are set per directory user.
        /// GetUserManagementObject may return null, in which case an empty object is used.
        /// </summary>
        public void ChangeUserListSource(bool useAD)
        {
            // The flag is set before the load, so it stays true even if the load or save later
            // fails.
            IsUserListSourceChanged = true;
            MEC.Configuration.Base.UserManagement umo = GetUserManagementObject();
            if (umo == null)
            {
                // The fallback object is seeded with the same install-type test that
                // GetUserManagementObject uses.
                umo = new MEC.Configuration.Base.UserManagement(GetInstallType() == "GFIADCACHE");
            }
            umo.UsingActiveDirectory = useAD;
            umo.UserList.Clear();

            if (!useAD)
            {
                BlocklistObj blockList = GetBlocklistInfo();
                blockList.IsPersonalizedBlocklistEnabled = false;
                SetBlocklistInfo(blockList);
                WhitelistObj whiteList = GetWhiteListInfo();
                whiteList.IsPersonalizedWhitelistEnabled = false;
                SetWhitelistInfo(whiteList);
            }

            // The save is called without synchronizeIfRequired, so no multiserver synchronization
            // runs for a source change.
            SaveUserManagementObject(umo);
        }
        /// <summary>
        /// Writes the object to _filename while holding rolesCacheSyncObject. It first captures the
        /// current settings, then recreates the file and serializes the object into it. After that
        /// it flags the role cache for reset and, if asked, synchronizes using both the old and new
        /// objects. Errors are logged and not rethrown, so callers get no sign that the save
        /// failed.
        /// </summary>
        public void SaveUserManagementObject(MEC.Configuration.Base.UserManagement u, bool synchronizeIfRequired = false)
        {
            try
            {
                System.Threading.Monitor.Enter(rolesCacheSyncObject);
                // These settings are taken before FileMode.Create empties the file and are passed
                // to the synchronization step as the prior state.
                MEC.Configuration.Base.UserManagement oldSettings = GetUserManagementSettings();

                using (FileStream xmlFile = new FileStream(_filename, FileMode.Create))
                {
                    Trace.WriteLine("Saveing UserManagementObject with no of users: " + u.UserList.Count, logCategory);
                    XmlSerializer xs = new XmlSerializer(u.GetType());
                    xs.Serialize(xmlFile, u);
                    // The reset flag is set only after Serialize returns, so a serialization error
                    // leaves the cache flag unchanged.
                    Interlocked.Exchange(ref this.ResetUserRoleCache, 1);
                }
                Trace.WriteLine("SaveUserManagementObject Successful", logCategory);

                if (synchronizeIfRequired)
                {
                    this.SynchronizeMultiserverUserManagementObject(oldSettings, u);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: SaveUserManagementObject: " + ex, logCategory);
            }
            finally
            {
                System.Threading.Monitor.Exit(rolesCacheSyncObject);
            }
        }
        /// <summary>
        /// Reports the cached isGlobalActiveDirectoryAvailable field and logs it. No directory
        /// query is made here.
        /// </summary>
        public bool IsActiveDirectoryAvailable()
        {
            bool returnValue = isGlobalActiveDirectoryAvailable;
            Trace.WriteLine("ActiveDirectoryAvailable(): " + returnValue.ToString(), logCategory);
            return returnValue;
        }
    }
}
