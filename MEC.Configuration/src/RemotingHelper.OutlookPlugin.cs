/*
 * Serves the mail-client plugin side of the remoting helper. It keeps the plugin's feature
 * switches in outlook_plugin_settings.xml under the anti-spam data folder and keeps usage
 * statistics in memory. It also feeds user-classified mail into the Bayesian token stores and
 * inserts body keywords into content checking rules over ODBC. A timer handler re-derives the
 * switches from the server's whitelist, blocklist, user-management, anti-spam and licence state,
 * and writes the file only when a compared switch changed; each save bumps a ContextValue counter
 * kept in the same file. File reads and writes share clientConfigurationSettingsLock, the
 * statistics share clientConfigurationStatsLock, and the isASLicensed field is set by the timer
 * handler and read when the settings file is missing.
 */
using System;
using System.Data.Odbc;
using System.ServiceProcess;
using MEC.Configuration.Base;
using System.ServiceModel;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Diagnostics;
using LibSpamNET;
using System.Linq;
using System.Timers;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Security.Permissions;
using Microsoft.Win32;
using MailEssentials.Utilities;
using MEC.ConfigurationServices;
using MailEssentials.ControlLists;
using MailEssentials.ControlLists.ContentFiltering.ContentChecking;
using ML.Remoting;

namespace MEC.Configuration
{
    public partial class RemotingHelper : MarshalByRefObject, IRemotingComponent, IRemotingHelper
    {
        #region OutlookPluginClientAccess
        /// <summary>
        /// Elapsed handler for a System.Timers timer. It reads the current server state, loads the
        /// stored switches, clears every switch whose server feature is off, and saves only if the
        /// result differs from what is on disk. Every exception is logged and swallowed, so a
        /// failing pass leaves the file as it was and the next tick runs the whole derivation
        /// again.
        /// </summary>
        public void CheckChangeInClientAccessSettings(object sender, ElapsedEventArgs args)
        {
            Trace.WriteLine("CheckChangeInClientAccessSettings...", clientAccessCategory);
            try
            {
                Trace.WriteLine("CheckChangeInClientAccessSettings... Getting master settings", clientAccessCategory);
                // Every gate below works on the local copies taken here, so a server change made
                // after these reads is seen only on a later tick.
                WhitelistObj whitelistObj = this.GetWhiteListInfo();
                BlocklistObj blocklistObj = this.GetBlocklistInfo();
                UserManagement userManagement = this.GetUserManagementObject();

                bool isPersonalizedWhitelistEnabled = whitelistObj.IsPersonalizedWhitelistEnabled;
                bool isPersonalizedBlocklistEnabled = blocklistObj.IsPersonalizedBlocklistEnabled;
                bool isGeneralWhiteListEnabled = whitelistObj.IsGeneralWhitelistEnabled;
                // The general blocklist gate uses the blocklist's IsEnabled, while the general
                // whitelist gate uses a dedicated IsGeneralWhitelistEnabled flag.
                bool isGeneralBlocklistEnabled = blocklistObj.IsEnabled;
                bool usingActiveDirectory = userManagement.UsingActiveDirectory;
                bool isAntiSpamEnabled = this.IsAntiSpamEnabled();
                
                // Stored in the field rather than a local so that GetOutlookPluginConfigSettings,
                // called just below, fills IsLicensed from this fresh value when the settings file
                // is missing.
                isASLicensed = !_licensingServiceFactory.GetLicenseService(globalProductId, this.GetLicenseKey()).IsAntiSpamUnlicensed;

                
                
                Trace.WriteLine("CheckChangeInClientAccessSettings... Getting master settings...ok", clientAccessCategory);

                Trace.WriteLine("CheckChangeInClientAccessSettings... Load xml settings...", clientAccessCategory);
                // Passing null skips the per-user admin check, which would otherwise clear the two
                // global list switches before they are derived; a missing file yields the default
                // set rather than an error.
                OutlookPluginConfigurationSettings xmlSettings = this.GetOutlookPluginConfigSettings(null);
                Trace.WriteLine("CheckChangeInClientAccessSettings... Load xml settings...ok", clientAccessCategory);

                Trace.WriteLine("CheckChangeInClientAccessSettings... Set xml settings...", clientAccessCategory);
                //populate default settings for outlook contacts. should always be enabled as no UI option is exposed from ME!
                xmlSettings.IsAddToGlobalBLEnabled = true;
                // Both start true here and are then cleared by the licence, spam/legit and
                // general-list gates below, so they stay on only when all of those allow them.
                xmlSettings.IsAddToGlobalWLEnabled = true;

                // The gates run top to bottom and only ever set values to false, so a later gate
                // can never re-enable something an earlier one turned off. Disabled or unlicensed
                // anti-spam turns off every plugin action and both personal lists.
                if(!isAntiSpamEnabled || !isASLicensed)
                {
                    isPersonalizedWhitelistEnabled = false;
                    isPersonalizedBlocklistEnabled = false;
                    xmlSettings.IsMoveToInboxEnabled = false;
                    xmlSettings.IsMoveToJunkEnabled = false;
                    xmlSettings.IsOutlookContactsToMEPWL = false;
                    xmlSettings.IsAddToLegitEnabled = false;
                    xmlSettings.IsAddToSpamEnabled = false;
                    xmlSettings.IsAddToGlobalBLEnabled = false;
                    xmlSettings.IsAddToGlobalWLEnabled = false;
                }
                // A disabled spam button also disables the personal blocklist and the junk-related
                // actions. Example: anti-spam on and licensed, IsAddToSpamEnabled false in the
                // file, Active Directory in use: the local blocklist flag drops here, so the
                // personal blocklist gate further down clears IsAddDomainToPBLEnabled and
                // IsAddSenderToPBLEnabled, while the whitelist side keeps its stored values.
                if(!xmlSettings.IsAddToSpamEnabled)
                {
                    isPersonalizedBlocklistEnabled = false;
                    xmlSettings.IsMoveToJunkEnabled = false;                 
                    xmlSettings.IsAddToGlobalBLEnabled = false;
                }
                // Mirror of the spam gate for the legit button and the whitelist side.
                if(!xmlSettings.IsAddToLegitEnabled)
                {
                    isPersonalizedWhitelistEnabled = false;
                    xmlSettings.IsMoveToInboxEnabled = false;                    
                    xmlSettings.IsAddToGlobalWLEnabled = false;
                }
                // Personal lists need Active Directory; without it both local flags drop, so the
                // three gates below that read these flags must stay after this one.
                if (!usingActiveDirectory)
                {
                    isPersonalizedWhitelistEnabled = false;
                    isPersonalizedBlocklistEnabled = false;
                }
                // From here on the two local flags are final and decide which personal-list
                // actions remain; the flags themselves are never written to the file.
                if (!isPersonalizedWhitelistEnabled)
                {
                    xmlSettings.IsAddDomainToPWLEnabled = false;
                    xmlSettings.IsAddSenderToPWLEnabled = false;
                    xmlSettings.IsOutlookContactsToMEPWL = false;
                    xmlSettings.IsAddEmailToDiscussionEnabled = false;
                }
                if (!isPersonalizedBlocklistEnabled)
                {
                    xmlSettings.IsAddDomainToPBLEnabled = false;
                    xmlSettings.IsAddSenderToPBLEnabled = false;
                }
                // Junk-setting sync stays on while at least one personal list is still usable.
                if (!isPersonalizedWhitelistEnabled && !isPersonalizedBlocklistEnabled)
                {
                    xmlSettings.IsOutlookJunkSettingToME = false;
                }
                // The general lists are checked last, so a disabled general whitelist or blocklist
                // clears the matching global switch even when every gate above allowed it.
                if (!isGeneralWhiteListEnabled)
                {
                    xmlSettings.IsAddToGlobalWLEnabled = false;
                }
                if (!isGeneralBlocklistEnabled)
                {
                    xmlSettings.IsAddToGlobalBLEnabled = false;
                }

                // IsLicensed is part of the comparison below, so a licence change alone is enough
                // to trigger a save.
                xmlSettings.IsLicensed = isASLicensed;

                Trace.WriteLine("CheckChangeInClientAccessSettings... Set xml settings...ok", clientAccessCategory);

                Trace.WriteLine("CheckChangeInClientAccessSettings... Check if settings updated...", clientAccessCategory);

                bool settingChange = false;

                // Read again from disk because xmlSettings has just been changed in memory; the
                // two are separate instances, so the comparison sets stored values against derived
                // ones. ContextValue is left out of the comparison, so it never triggers a save by
                // itself.
                OutlookPluginConfigurationSettings existingSettings = GetOutlookPluginConfigSettings(null);
                if (existingSettings == null)
                {
                    settingChange = true;
                }
                else if (existingSettings.IsAddDomainToPBLEnabled != xmlSettings.IsAddDomainToPBLEnabled ||
                    existingSettings.IsAddDomainToPWLEnabled != xmlSettings.IsAddDomainToPWLEnabled ||
                    existingSettings.IsAddEmailToDiscussionEnabled != xmlSettings.IsAddEmailToDiscussionEnabled ||
                    existingSettings.IsAddSenderToPBLEnabled != xmlSettings.IsAddSenderToPBLEnabled ||
                    existingSettings.IsAddSenderToPWLEnabled != xmlSettings.IsAddSenderToPWLEnabled ||
                    existingSettings.IsAddToGlobalBLEnabled != xmlSettings.IsAddToGlobalBLEnabled ||
                    existingSettings.IsAddToGlobalWLEnabled != xmlSettings.IsAddToGlobalWLEnabled ||
                    existingSettings.IsAddToLegitEnabled != xmlSettings.IsAddToLegitEnabled ||
                    existingSettings.IsAddToSpamEnabled != xmlSettings.IsAddToSpamEnabled ||
                    existingSettings.IsLicensed != xmlSettings.IsLicensed ||
                    existingSettings.IsMoveToInboxEnabled != xmlSettings.IsMoveToInboxEnabled ||
                    existingSettings.IsMoveToJunkEnabled != xmlSettings.IsMoveToJunkEnabled ||
                    existingSettings.IsOutlookJunkSettingToME != xmlSettings.IsOutlookJunkSettingToME ||
                    existingSettings.IsOutlookContactsToMEPWL != xmlSettings.IsOutlookContactsToMEPWL ||
                    existingSettings.IsShowConsoleButton != xmlSettings.IsShowConsoleButton ||
                    existingSettings.IsOverrideOutlookJunkEnabled != xmlSettings.IsOverrideOutlookJunkEnabled)
                {
                    settingChange = true;
                }

                Trace.WriteLine("CheckChangeInClientAccessSettings... Check if settings updated: " + settingChange.ToString(), clientAccessCategory);

                // Only a real change reaches the save, so ContextValue grows once per change
                // rather than once per tick.
                if (settingChange)
                {
                    ClientAccessResult saveResult = this.SaveOutlookPluginConfigSettings(xmlSettings);

                    if (saveResult == ClientAccessResult.Success)
                    {
                        Trace.WriteLine("CheckChangeInClientAccessSettings... Saved updated settings.", clientAccessCategory);
                    }
                    else
                    {
                        // SaveOutlookPluginConfigSettings returns only Success or Failure, so this
                        // branch logs every failed save.
                        if (saveResult == ClientAccessResult.Failure)
                            Trace.WriteLine("Error: CheckChangeInClientAccessSettings... Updated settings were not saved!", clientAccessCategory);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: CheckChangeInClientAccessSettings: " + ex, clientAccessCategory);
            }
        }

        /// <summary>
        /// Reports whether anti-spam scanning is on. The two rule reads set the anti-malware and
        /// content-filtering flags on a fresh ScanningGroupsManagerObj, which GetScanningGroupsInfo
        /// then receives by reference. The answer is whatever IsAntiSpamEnabled holds after that
        /// call. A failing read or conversion throws to the caller, which for the timer handler
        /// lands in its catch.
        /// </summary>
        public bool IsAntiSpamEnabled()
        {
            ConfigurationService cs = ConfigurationService.CreateInstance();
            ScanningGroupsManagerObj menabledGroups = new ScanningGroupsManagerObj();

            IRule rule = cs.Read("Rule://plugingroups/<AntiMalware>");
            // Convert.ToBoolean on an object returns false for null and throws for text other than
            // true or false.
            menabledGroups.IsAntiMalwareEnabled = Convert.ToBoolean(rule.GetValue("ENABLED"));

            rule = cs.Read("Rule://plugingroups/<ContentFiltering>");
            menabledGroups.IsContentFilteringEnabled = Convert.ToBoolean(rule.GetValue("ENABLED"));

            rule.Close();

            this.GetScanningGroupsInfo(ref menabledGroups);
            return menabledGroups.IsAntiSpamEnabled;
        }

        /// <summary>
        /// Writes settings to outlook_plugin_settings.xml after setting ContextValue to one more
        /// than the value now on disk. Worked numbers: a file holding 5 is rewritten holding 6;
        /// when the file is missing or unreadable, GetClientAccessContextValue gives -1 and the new
        /// file holds 0. The argument object itself is changed. Any exception is logged and turns
        /// into Failure.
        /// </summary>
        public ClientAccessResult SaveOutlookPluginConfigSettings(OutlookPluginConfigurationSettings settings)
        {
            Trace.WriteLine("SaveConfigurationSettings...", clientAccessCategory);
            try
            {

                string filePath = GetAntispamDataPath();
                filePath = Path.Combine(filePath, "outlook_plugin_settings.xml");

                Trace.WriteLine(string.Format("SaveConfigurationSettings... File path: {0}", filePath), clientAccessCategory);

                settings.ContextValue = GetClientAccessContextValue() + 1;

                lock (clientConfigurationSettingsLock)
                {
                    // FileMode.Create replaces an existing file, so the whole document is
                    // rewritten while the lock is held, and the two readers in this class wait on
                    // the same lock.
                    using (FileStream writer = new FileStream(filePath, FileMode.Create))
                    {
                        var xmlserializer = new XmlSerializer(settings.GetType());
                        xmlserializer.Serialize(writer, settings);
                    }
                }

                Trace.WriteLine("SaveConfigurationSettings...ok", clientAccessCategory);
                return ClientAccessResult.Success;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: SaveConfigurationSettings... FAILED! " + ex.ToString(), clientAccessCategory);
            }

            return ClientAccessResult.Failure;
        }

        /// <summary>
        /// Returns the ContextValue stored in the settings file, or -1 when the file is missing or
        /// cannot be read or parsed; the whole file is deserialized just to read that one number.
        /// </summary>
        public int GetClientAccessContextValue()
        {
            Trace.WriteLine("GetContextValue...", logCategory);
            int retVal = -1;  //invalid context, fetch the latest settings

            try
            {
                string filePath = GetAntispamDataPath();
                filePath = Path.Combine(filePath, "outlook_plugin_settings.xml");

                OutlookPluginConfigurationSettings settings = new OutlookPluginConfigurationSettings();

                try
                {
                    lock (clientConfigurationSettingsLock)
                    {
                        using (FileStream writer = new FileStream(filePath, FileMode.Open))
                        using (XmlReader reader = XmlReader.Create(writer, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                        {   
                            var xmlserializer = new XmlSerializer(settings.GetType());
                            settings = (OutlookPluginConfigurationSettings)xmlserializer.Deserialize(reader);
                        }
                    }
                    // XmlSerializer leaves a member it finds no element for at its constructor
                    // value, so a parsed file without ContextValue yields whatever a new settings
                    // object holds.
                    retVal = settings.ContextValue;
                }
                catch (FileNotFoundException)
                {
                    Trace.WriteLine("Warning: GetContextValue... The outlook_plugin_settings.xml was not found. This might be because it was never changed. Returning default values.", logCategory);
                    // Returns at once without the ok trace; the value is still -1.
                    return retVal;
                }

                Trace.WriteLine("GetContextValue...ok", clientAccessCategory);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: GetContextValue...FAILED! Returning default settings. " + ex, clientAccessCategory);
            }

            return retVal;
        }

        /// <summary>
        /// Loads the stored switches, or a default set when the file does not exist. For a named
        /// user who is not an administrator, it then clears the two global list switches, so only
        /// administrators get those actions. A null or empty user skips the role lookup, which is
        /// how the timer handler reads the stored values. Any other error returns whatever settings
        /// holds at that point, with the global switches cleared.
        /// </summary>
        public OutlookPluginConfigurationSettings GetOutlookPluginConfigSettings(string user)
        {
            Trace.WriteLine("GetConfigurationSettings...", clientAccessCategory);
            OutlookPluginConfigurationSettings settings = new OutlookPluginConfigurationSettings();

            try
            {
                string filePath = GetAntispamDataPath();
                filePath = Path.Combine(filePath, "outlook_plugin_settings.xml");
                try
                {
                    lock (clientConfigurationSettingsLock)
                    {
                        using (FileStream writer = new FileStream(filePath, FileMode.Open))
                        using (XmlReader reader = XmlReader.Create(writer, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                        {
                            var xmlserializer = new XmlSerializer(settings.GetType());
                            settings = (OutlookPluginConfigurationSettings)xmlserializer.Deserialize(reader);
                        }
                    }
                }
                catch (FileNotFoundException)
                {
                    Trace.WriteLine("Warning: GetConfigurationSettings... The outlook_plugin_settings.xml was not found. This might be because it was never changed. Returning default values.", clientAccessCategory);
                    if (settings == null)
                    {
                        settings = new OutlookPluginConfigurationSettings();
                    }
                    // For a missing file, the four move and add actions and the console button are
                    // turned on and junk override is off. Every other switch keeps whatever a new
                    // OutlookPluginConfigurationSettings holds.
                    settings.IsMoveToInboxEnabled = true;
                    settings.IsMoveToJunkEnabled = true;
                    settings.IsAddToLegitEnabled = true;
                    settings.IsAddToSpamEnabled = true;
                    settings.IsShowConsoleButton = true;
                    settings.IsOverrideOutlookJunkEnabled = false;
                    // Uses the licence state last stored by the timer handler, so it is only as
                    // fresh as the last tick.
                    settings.IsLicensed = this.isASLicensed;
                    settings.ContextValue = -1;     //passing invalid context value so client reload settings
                }

                var userManagement = this.GetUserManagementObject();
                var usingActiveDirectory = userManagement.UsingActiveDirectory;
                if (!String.IsNullOrEmpty(user))
                {
                    Trace.WriteLine("GetConfigurationSettings... Checking if user is an admin", clientAccessCategory);
                    // A bare account name gets the local domain appended only when Active
                    // Directory is in use; names already carrying a backslash or @ pass unchanged.
                    // Example: "user1" becomes "user1@" followed by the domain GetLocalDomain
                    // returns.
                    if (!user.Contains('\\') && !user.Contains('@') && usingActiveDirectory)
                    {
                        user = String.Format("{0}@{1}", user, MEC.Sid.GetSId.GetLocalDomain());
                        Trace.WriteLine(String.Format("GetConfigurationSettings... User with domain: {0} ", user), clientAccessCategory);
                    }
                    
                    // The role check works on the SID, so the name must resolve; a failure here
                    // throws into the outer catch, which also clears the global switches.
                    string sId = MEC.Sid.GetSId.GetSID(user);
                    MEC.Configuration.Base.Roles roles = GetUserRoles(sId);
                    // Roles is a flags value, so HasFlag is true whenever the administrator bit is
                    // set, whatever other roles are combined with it.
                    if (roles.HasFlag(Roles.administrator))
                    {
                        Trace.WriteLine("GetConfigurationSettings... User is an admin", clientAccessCategory);
                    }
                    else
                    {
                        // Clears only the returned object; the file keeps its stored values.
                        settings.IsAddToGlobalBLEnabled = settings.IsAddToGlobalWLEnabled = false;
                        Trace.WriteLine("GetConfigurationSettings... User is an not admin", clientAccessCategory);
                    }
                }

                Trace.WriteLine("GetConfigurationSettings...ok", clientAccessCategory);

                return settings;
            }
            catch (Exception ex)
            {
                settings.IsAddToGlobalBLEnabled = settings.IsAddToGlobalWLEnabled = false;
                Trace.WriteLine("Error: GetConfigurationSettings...FAILED! Returning default settings. " + ex, clientAccessCategory);
            }

            return settings;
        }
        #region Outlook Plugin Stats (Miscellaneous stats not specific to licensing)
        /// <summary>
        /// Running totals for the plugin, held only in memory and created on first use by whichever
        /// of the three methods below runs first. Those methods touch it only while holding
        /// clientConfigurationStatsLock.
        /// </summary>
        OutlookPluginStats _OutlookPluginStats { get; set; }
        /// <summary>
        /// Returns the shared stats object itself, creating an empty one with zero totals and three
        /// empty dictionaries when none exists yet. The null return is reached only if that
        /// creation throws.
        /// </summary>
        public OutlookPluginStats GetOutlookPluginStats()
        {
            lock (clientConfigurationStatsLock)
            {
                Trace.WriteLine("GetOutlookPluginStats...", clientAccessCategory);
                try
                {
                    if (_OutlookPluginStats == null)
                    {
                        _OutlookPluginStats = new OutlookPluginStats();
                        _OutlookPluginStats.OSCount = new Dictionary<string, int>();
                        _OutlookPluginStats.OutlookBitnessCount = new Dictionary<string, int>();
                        _OutlookPluginStats.OutlookVersionCount = new Dictionary<string, int>();
                        _OutlookPluginStats.TotalBlocklist = 0;
                        _OutlookPluginStats.TotalHam = 0;
                        _OutlookPluginStats.TotalSpam = 0;
                        _OutlookPluginStats.TotalWhitelist = 0;
                    }

                    Trace.WriteLine("GetOutlookPluginStats...ok", clientAccessCategory);
                    return _OutlookPluginStats;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Error: GetOutlookPluginStats...FAILED! - " + ex, clientAccessCategory);
                }

                return null;
            }
        }

        /// <summary>
        /// Adds one to the total named by incrementer, creating the stats object first when needed.
        /// An enum value outside the four cases leaves every total unchanged. The result is true on
        /// every path.
        /// </summary>
        public bool IncrementCount(ClientAccessCountIncrementer incrementer)
        {            
            lock (clientConfigurationStatsLock)
            {
                Trace.WriteLine("IncrementCount...", logCategory);

                try
                {
                    if (_OutlookPluginStats == null)
                    {
                        _OutlookPluginStats = new OutlookPluginStats();
                        _OutlookPluginStats.OSCount = new Dictionary<string, int>();
                        _OutlookPluginStats.OutlookBitnessCount = new Dictionary<string, int>();
                        _OutlookPluginStats.OutlookVersionCount = new Dictionary<string, int>();
                        _OutlookPluginStats.TotalBlocklist = 0;
                        _OutlookPluginStats.TotalHam = 0;
                        _OutlookPluginStats.TotalSpam = 0;
                        _OutlookPluginStats.TotalWhitelist = 0;
                    }

                    Trace.WriteLine(String.Format("IncrementCount... {0}", incrementer), logCategory);

                    switch (incrementer)
                    {
                        case ClientAccessCountIncrementer.Whitelist:
                            _OutlookPluginStats.TotalWhitelist++;
                            break;
                        case ClientAccessCountIncrementer.Blocklist:
                            _OutlookPluginStats.TotalBlocklist++;
                            break;
                        case ClientAccessCountIncrementer.Spam:
                            _OutlookPluginStats.TotalSpam++;
                            break;
                        case ClientAccessCountIncrementer.Ham:
                            _OutlookPluginStats.TotalHam++;
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Error: IncrementCount... " + ex, logCategory);
                }

                Trace.WriteLine("IncrementCount...ok", logCategory);
                return true;
            }
        }

        ///<Summary>
        /// Stores the environment data for OS, Outlook Bitness and Outlook Version for the stats
        ///</Summary>
        public ClientAccessResult SaveEnvironmentData(string os, string outlookBitness, string outlookVersion)
        {
            // Each call counts one client report in all three dictionaries independently. Example:
            // two calls with os "A", bitness "B" and version "C" leave each of those keys at 2. A
            // third call with os "D" then adds D at 1 to OSCount and raises B and C to 3.
            lock (clientConfigurationStatsLock)
            {
                Trace.WriteLine("SaveEnvironmentData...", logCategory);

                try
                {
                    if (_OutlookPluginStats == null)
                    {
                        _OutlookPluginStats = new OutlookPluginStats();
                        _OutlookPluginStats.OSCount = new Dictionary<string, int>();
                        _OutlookPluginStats.OutlookBitnessCount = new Dictionary<string, int>();
                        _OutlookPluginStats.OutlookVersionCount = new Dictionary<string, int>();
                        _OutlookPluginStats.TotalBlocklist = 0;
                        _OutlookPluginStats.TotalHam = 0;
                        _OutlookPluginStats.TotalSpam = 0;
                        _OutlookPluginStats.TotalWhitelist = 0;
                    }

                    // A null key makes ContainsKey throw, which returns Failure. Counts already
                    // raised earlier in the same call stay raised, so a null outlookVersion still
                    // leaves the OS and bitness counts incremented.
                    if (_OutlookPluginStats.OSCount.ContainsKey(os))
                    {
                        Trace.WriteLine(String.Format("SaveEnvironmentData...OS '{0}' adding count", os), logCategory);

                        int tempOsCount = _OutlookPluginStats.OSCount[os];
                        _OutlookPluginStats.OSCount[os] = tempOsCount + 1;

                        Trace.WriteLine(String.Format("SaveEnvironmentData...Count '{0}'", _OutlookPluginStats.OSCount[os]), logCategory);
                    }
                    else
                    {
                        Trace.WriteLine(String.Format("SaveEnvironmentData...OS '{0}' adding entry", os), logCategory);

                        _OutlookPluginStats.OSCount.Add(os, 1);

                        Trace.WriteLine(String.Format("SaveEnvironmentData...Count '1'"), logCategory);
                    }

                    if (_OutlookPluginStats.OutlookBitnessCount.ContainsKey(outlookBitness))
                    {
                        Trace.WriteLine(String.Format("SaveEnvironmentData...OutlookBitness '{0}' adding count", outlookBitness), logCategory);

                        int tempCount = _OutlookPluginStats.OutlookBitnessCount[outlookBitness];
                        _OutlookPluginStats.OutlookBitnessCount[outlookBitness] = tempCount + 1;

                        Trace.WriteLine(String.Format("SaveEnvironmentData...Count '{0}'", _OutlookPluginStats.OutlookBitnessCount[outlookBitness]), logCategory);
                    }
                    else
                    {
                        Trace.WriteLine(String.Format("SaveEnvironmentData...OutlookBitness '{0}' adding entry", outlookBitness), logCategory);

                        _OutlookPluginStats.OutlookBitnessCount.Add(outlookBitness, 1);

                        Trace.WriteLine(String.Format("SaveEnvironmentData...Count '1'"), logCategory);
                    }

                    if (_OutlookPluginStats.OutlookVersionCount.ContainsKey(outlookVersion))
                    {
                        Trace.WriteLine(String.Format("SaveEnvironmentData...OutlookVersion '{0}' adding count", outlookVersion), logCategory);

                        int tempCount = _OutlookPluginStats.OutlookVersionCount[outlookVersion];
                        _OutlookPluginStats.OutlookVersionCount[outlookVersion] = tempCount + 1;

                        Trace.WriteLine(String.Format("SaveEnvironmentData...Count '{0}'", _OutlookPluginStats.OutlookVersionCount[outlookVersion]), logCategory);
                    }
                    else
                    {
                        Trace.WriteLine(String.Format("SaveEnvironmentData...OutlookVersion '{0}' adding entry", outlookVersion), logCategory);

                        _OutlookPluginStats.OutlookVersionCount.Add(outlookVersion, 1);

                        Trace.WriteLine(String.Format("SaveEnvironmentData...Count '1'"), logCategory);
                    }

                    return ClientAccessResult.Success;
                }
                
                catch (Exception ex)
                {
                    Trace.WriteLine("SaveEnvironmentData... " + ex, logCategory);
                    return ClientAccessResult.Failure;
                }
            }
        }

        #endregion

        ///<summary>
        /// Updated ham token for the Bayesian Analysis
        ///</summary>
        ///<returns>None</returns>
        public void ExtractHAMTokens(string subject, string body, List<string> attachmentNames, List<long> attachmentSizes)
        {
            // Trains the ham token store on a message given as subject, body and attachment
            // details. A new LibSpamHelper is built on each call from the paths in the current
            // Bayesian settings, so the token files named there at call time are the ones updated.
            // Exceptions are logged and rethrown, so the remote caller sees the failure.
            try
            {
                Trace.WriteLine("ExtractHAMTokens...", clientAccessCategory);


                BayesianAnalysisObj bayesianDBInfo = this.GetBayesianInfo();

                Trace.WriteLine("ExtractHAMTokens... bayesianDBInfo retrieved", clientAccessCategory);
                Trace.WriteLine(string.Format("ExtractHAMTokens... bayesianDBInfo.HAMTokenPath - {0}", bayesianDBInfo.HAMTokenPath), clientAccessCategory);
                Trace.WriteLine(string.Format("ExtractHAMTokens... bayesianDBInfo.SpamTokenPath - {0}", bayesianDBInfo.SpamTokenPath), clientAccessCategory);

                // All four extraction methods pass the same two paths in this order, spam path
                // first and ham path second.
                LibSpamHelper spamHelper = new LibSpamHelper(bayesianDBInfo.SpamTokenPath, bayesianDBInfo.HAMTokenPath);

                Trace.WriteLine("ExtractHAMTokens... spamHelper initiallized", clientAccessCategory);

                spamHelper.extractHAMTokens(subject, body, attachmentNames, attachmentSizes);

                Trace.WriteLine("ExtractHAMTokens... extracted", clientAccessCategory);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: ExtractHAMTokens...FAILED!: " + ex, clientAccessCategory);
                throw ex;
            }
        }

        ///<summary>
        /// Updated ham token for the Bayesian Analysis
        ///</summary>
        ///<param name="streamArray">The MD2-FullEmail file in a byte array.</param>
        ///<returns>None</returns>
        public void ExtractHAMTokens(byte[] streamArray)
        {
            // Same as the overload above, but hands the whole message as bytes to the helper,
            // which does its own tokenising.
            try
            {
                Trace.WriteLine("ExtractHAMTokens...", clientAccessCategory);


                BayesianAnalysisObj bayesianDBInfo = this.GetBayesianInfo();

                Trace.WriteLine("ExtractHAMTokens... bayesianDBInfo retrieved", clientAccessCategory);
                Trace.WriteLine(string.Format("ExtractHAMTokens... bayesianDBInfo.HAMTokenPath - {0}", bayesianDBInfo.HAMTokenPath), clientAccessCategory);
                Trace.WriteLine(string.Format("ExtractHAMTokens... bayesianDBInfo.SpamTokenPath - {0}", bayesianDBInfo.SpamTokenPath), clientAccessCategory);

                LibSpamHelper spamHelper = new LibSpamHelper(bayesianDBInfo.SpamTokenPath, bayesianDBInfo.HAMTokenPath);

                Trace.WriteLine("ExtractHAMTokens... spamHelper initiallized", clientAccessCategory);

                spamHelper.extractHAMTokens(streamArray);

                Trace.WriteLine("ExtractHAMTokens... extracted", clientAccessCategory);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: ExtractHAMTokens...FAILED!: " + ex, clientAccessCategory);
                throw ex;
            }
        }


        ///<summary>
        /// Updates spam tokens for the Bayesian Analysis
        ///</summary>
        ///<returns>None</returns>
        public void ExtractSpamTokens(string subject, string body, List<string> attachmentNames, List<long> attachmentSizes)
        {
            // Spam counterpart of the parts overload of ExtractHAMTokens: identical setup, calling
            // extractSPAMTokens instead.
            try
            {
                Trace.WriteLine("ExtractSpamTokens...", clientAccessCategory);


                BayesianAnalysisObj bayesianDBInfo = this.GetBayesianInfo();

                Trace.WriteLine("ExtractSpamTokens... bayesianDBInfo retrieved", clientAccessCategory);
                Trace.WriteLine(string.Format("ExtractSpamTokens... bayesianDBInfo.HAMTokenPath - {0}", bayesianDBInfo.HAMTokenPath), clientAccessCategory);
                Trace.WriteLine(string.Format("ExtractSpamTokens... bayesianDBInfo.SpamTokenPath - {0}", bayesianDBInfo.SpamTokenPath), clientAccessCategory);

                LibSpamHelper spamHelper = new LibSpamHelper(bayesianDBInfo.SpamTokenPath, bayesianDBInfo.HAMTokenPath);

                Trace.WriteLine("ExtractSpamTokens... spamHelper initiallized", clientAccessCategory);

                spamHelper.extractSPAMTokens(subject, body, attachmentNames, attachmentSizes);

                Trace.WriteLine("ExtractSpamTokens... extracted", clientAccessCategory);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: ExtractSpamTokens...FAILED!: " + ex, clientAccessCategory);
                throw ex;
            }
        }

        ///<summary>
        /// Updates spam tokens for the Bayesian Analysis
        ///</summary>
        ///<param name="streamArray">The MD2-FullEmail file in a byte array.</param>
        ///<returns>None</returns>
        public void ExtractSpamTokens(byte[] streamArray)
        {
            // Spam counterpart of the byte-array ExtractHAMTokens, with the same setup and rethrow
            // behaviour.
            try
            {
                Trace.WriteLine("ExtractSpamTokens...", clientAccessCategory);


                BayesianAnalysisObj bayesianDBInfo = this.GetBayesianInfo();

                Trace.WriteLine("ExtractSpamTokens... bayesianDBInfo retrieved", clientAccessCategory);
                Trace.WriteLine(string.Format("ExtractSpamTokens... bayesianDBInfo.HAMTokenPath - {0}", bayesianDBInfo.HAMTokenPath), clientAccessCategory);
                Trace.WriteLine(string.Format("ExtractSpamTokens... bayesianDBInfo.SpamTokenPath - {0}", bayesianDBInfo.SpamTokenPath), clientAccessCategory);

                LibSpamHelper spamHelper = new LibSpamHelper(bayesianDBInfo.SpamTokenPath, bayesianDBInfo.HAMTokenPath);

                Trace.WriteLine("ExtractSpamTokens... spamHelper initiallized", clientAccessCategory);

                spamHelper.extractSPAMTokens(streamArray);

                Trace.WriteLine("ExtractSpamTokens... extracted", clientAccessCategory);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: ExtractSpamTokens...FAILED!: " + ex, clientAccessCategory);
                throw ex;
            }
        }
        #endregion


        #region 2195 hacking   
        /// <summary>
        /// Returns the connection string.
        /// </summary>
        /// <returns></returns>
        private string GetMSecConfigConnString()
        {
            // Builds an ODBC connection string for avapicfg.mdb in the Data folder under the
            // install path held in the registry value Path. Example: a Path of C:\X gives
            // Dbq=C:\X\Data\avapicfg.mdb.
            string VAPIConfigPath = _registryServices.GetValue<string>(Microsoft.Win32.RegistryHive.LocalMachine, SuiteRegistryPath + "\\emailsecurity", "Path", RegistryView.Default);
            VAPIConfigPath = string.Format("{0}\\Data\\avapicfg.mdb", VAPIConfigPath);
            string connectionString = "Driver={Microsoft Access Driver (*.mdb)};Dbq=" + VAPIConfigPath + ";Uid=Admin;Pwd=;";
            return connectionString;
        }

        /// <summary>
        /// Adds body keywords to existing content checking rules.
        /// </summary>
        /// <param name="itemsToAdd">ContCheckSubBodyObj items that contain the keywords to be added.</param>
        /// <returns>Result of the operation</returns>
        public UpdateResults AddContentCheckBodyList(List<ContCheckSubBodyObj> itemsToAdd)
        {
            // Inserts every item over one shared connection and sums the rows each insert reports.
            // The first exception stops the loop and is logged, but rows already inserted stay.
            // Success needs at least one counted row: three items with the third throwing count 2
            // and still return Success, while an empty list counts 0 and returns Failure.
            string connectionstring = GetMSecConfigConnString();
            int res = 0;
            using (OdbcConnection connection = new OdbcConnection(connectionstring))
            {
                try
                {
                    connection.Open();
                    foreach (var itemToAdd in itemsToAdd)
                        res += AddContentCheckBodyList(itemToAdd, connection);
                }
                catch (Exception ex)
                {
                    WriteToLogFile("error: AddContentCheckBodyList " + ex);
                }
                finally { connection.Close(); }
            }
            if (res > 0)
            {
                // The configuration refresh runs only when at least one row was counted; a call
                // that wrote nothing returns Failure without it.
                this.CsForceRefresh();
                return UpdateResults.Success;
            }
            else
                return UpdateResults.Failure;
        }

        /// <summary>
        /// Adds body keywords to an existing content checking rule.
        /// </summary>
        /// <param name="obj">ContCheckSubBodyObj that contains the keywords to be added.</param>
        /// <param name="connection">Odbc Connection to be used.</param>
        /// <returns>Result of the operation</returns>
        private int AddContentCheckBodyList(ContCheckSubBodyObj obj, OdbcConnection connection)
        {
            // Inserts one keyword row under its parent rule and returns the row count from that
            // insert. On a multi-node setup it also records the keyword, with the parent rule's
            // display name, in the keyword filtering data store.
            int res = 0;

            using (OdbcCommand command = connection.CreateCommand())
            {
                // ODBC binds ? placeholders by position, so the parameter names are ignored and
                // the three AddWithValue calls must stay in the column order parent_id, words,
                // operand.
                command.CommandText = "Insert into tb_contcheck_body_list (parent_id,words,operand) Values(?,?,?)";
                command.CommandType = System.Data.CommandType.Text;
                command.Parameters.AddWithValue("@parent_id", obj.ParentId);
                command.Parameters.AddWithValue("@words", obj.Word);
                command.Parameters.AddWithValue("@operandId", obj.Operand);
                res = command.ExecuteNonQuery();
            }
            // Runs after the insert. If reading the rule or writing to the second store throws,
            // the exception leaves before res is returned, so the caller's sum misses this item
            // even though its row is already inserted, and the caller's loop stops.
            if (this.GetCentralizationSettings().MultiNodeSetup.Status != MultiNodeStatus.Standalone)
            {
                //Get the Rule Name.
                string ParentRuleName = string.Empty;
                string rulename = string.Format("Rule://contentchecking/{0}", obj.ParentId);
                var cs = ConfigurationService.CreateInstance();
                var Rule = cs.Read(rulename);
                ParentRuleName = Rule.GetValue("DISPLAYNAME").ToString();
                Rule.Close();
                var ContCheck_DBHandler = (new CDBFactory(SetupType.MEDataCollection).GetKeywordFilteringDB());
                ContCheck_DBHandler.Init(EmailSecurityDataFolder);
                // The entry in the second store carries the rule's display name read above rather
                // than the numeric ParentId.
                ContCheck_DBHandler.AddBody(new ContentFilteringRules.CCBody() { Words = obj.Word, Operand = Convert.ToInt32(obj.Operand), RuleDisplayName = ParentRuleName });
            }
            return res;
        }
        #endregion
    }
}
