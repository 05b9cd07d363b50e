/*
 * Checks whether this node can reach the services of the multi-node master and alerts the
 * administrator by mail when a check keeps failing or recovers. Each test method keeps a counter
 * that lasts across calls. A failure increments it, and the failure mail goes out when the counter
 * reaches exactly 3. A success after that sends a restored mail and sets the counter back to 0.
 * The remaining helpers compare host identities by name or by DNS address, and start a repeating
 * timer that drives syncing with the master.
 */
#region

using System;
using System.Configuration;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Timers;
using LANDETRO.Common.Win.Localization;
using MailEssentials.Utilities.WCF;
using MEC.Configuration.Base;
using MEC.ConfigurationServices;
using MEC.NotificationServices;
using ML.Remoting;
using System.Diagnostics;

#endregion

namespace MEC.Configuration
{
    public partial class RemotingHelper : MarshalByRefObject, IRemotingComponent, IRemotingHelper
    {
        /// <summary>
        /// Returns true only when every step passes, in this order: the protocol version check
        /// (skipped on a controller node), connecting to the master's multi-node configuration
        /// service with the stored credentials, confirming the remote side is a controller,
        /// checking the admin role when the local status is ControllerNode, and testing the
        /// synchronized configuration channel unless the status is NoOperation. Any exception
        /// becomes false and counts toward configAttempts.
        /// </summary>
        private bool TestConfigurationConnection()
        {
            Trace.WriteLine("TestConfigurationConnection...", centralizationLog);

            try
            {
                // Compared exactly with the master's reported value. A master returning 2.0
                // passes, while one returning 1.5 takes the mismatch branch.
                const double protocolVersion = 2d;
                CentralizationObj centralizationSettings = GetCentralizationSettings();

                // The status here comes from a second call to GetCentralizationSettings, not from
                // centralizationSettings read just above.
                if (GetCentralizationSettings().MultiNodeSetup.Status == MultiNodeStatus.ControllerNode)
                {
                    Trace.WriteLine(string.Format("This is Master node - skipping protocol version check. Protocol version: {0}", protocolVersion), centralizationLog);
                }
                else
                {
                    // The version service is opened with the master URL only. The configuration
                    // service below also gets the stored username and password.
                    IFactory<IClientAccessVersionService> versionFactory = ClientAccessVersionServiceFactory.Openfactory(
                        centralizationSettings.MultiNodeSetup.MasterURL);
                    IClientAccessVersionService versionService = versionFactory.CreateInstance();
                    double masterVersion = versionService.GetMultiNodeVersion();
                    Trace.WriteLine(string.Format("This server protocol version: {0}, Master server protocol version: {1}", protocolVersion, masterVersion), centralizationLog);

                    // A version mismatch returns false without going through the catch, so
                    // configAttempts is neither reset nor incremented. isSentMismatchNotification
                    // is set once and never cleared here, so the mismatch mail goes out only once
                    // per object lifetime. Later mismatches return false without sending
                    // another mail.
                    if (masterVersion != protocolVersion)
                    {
                        Trace.WriteLine("Warning: MultiNode protocol versions don't match", centralizationLog);
                        if (isSentMismatchNotification)
                            return false;
                        // Every mail in this file is built the same way. A notification is created
                        // from the localized template prefix plus a fixed suffix. The manager
                        // address is read from the general rule and used as both sender and
                        // recipient. Templates are resolved with an empty table before submitting.
                        var notifications = (INotificationServices)_activator.GetObject(typeof(INotificationServices));
                        NotificationSubsystem notifSys = notifications.GetNotifications();
                        int notificationID = notifSys.CreateNotification(LocalizationProvider.GetLocalizedTemplateName("MEComplete") + "MultiInstallVersionMismatch");
                        IRule rule = RuleDB.Read("Rule://general/<General>");
                        String MailAdmin = rule.GetValue("MANAGEREMAIL").ToString();
                        rule.Close();
                        var body = new MessageEnvelope();
                        body.Sender = MailAdmin;
                        body.AddRecipient(MailAdmin);
                        notifSys.ResolveTemplates(notificationID, new System.Collections.Hashtable());
                        notifSys.Submit(notificationID, body);
                        isSentMismatchNotification = true;
                        return false;
                    }
                }

                var cred = new NetworkCredential(centralizationSettings.MultiNodeSetup.Username,
                    centralizationSettings.MultiNodeSetup.Password);

                IFactory<IMultiNodeConfigurationService> multinodeConfigFactory = MultiNodeConfigurationServiceFactory.Openfactory(
                    centralizationSettings.MultiNodeSetup.MasterURL, cred);

                IMultiNodeConfigurationService multinodeConfig = (IMultiNodeConfigurationService)multinodeConfigFactory.CreateInstance();
                // Throwing here, rather than returning, sends control into the catch so that the
                // failure is counted in configAttempts.
                if (multinodeConfig == null)
                {
                    throw new InvalidOperationException("Cannot connect to web service");
                }
                // The local status is saved as NoOperation before throwing. Later calls then see
                // that status and skip the channel test guarded below.
                if (!multinodeConfig.IsControllerNode())
                {
                    centralizationSettings.MultiNodeSetup.Status = MultiNodeStatus.NoOperation;
                    SetCentralizationSettings(centralizationSettings, false);
                    throw new Exception("Server is not set as a master");
                }
               
                UserManagement userManagement = GetUserManagementObject();
                // On a controller node, the stored credentials must authenticate, using Active
                // Directory or not as user management reports. The account's roles, looked up by
                // the id derived from the username, must include the Admin flag. Either failure
                // throws and is counted as a failed attempt.
                if (centralizationSettings.MultiNodeSetup.Status == MultiNodeStatus.ControllerNode)
                {
                    if (IsAuthenticate(
                        centralizationSettings.MultiNodeSetup.Username,
                        centralizationSettings.MultiNodeSetup.Password,
                        userManagement.UsingActiveDirectory))
                    {
                        string uname = centralizationSettings.MultiNodeSetup.Username;
                        string id = MEC.Sid.GetSId.GetSID(uname);
                        Roles roles = GetUserRoles(id);

                        if (!roles.HasFlag(Roles.Admin))
                        {
                            throw new InvalidOperationException("User is not an administrator!");
                        }
                    }
                    else
                    {
                        throw new InvalidOperationException("Could not authenticate!");
                    }
                }

                // The port is held as a string, and "0" is treated like a blank server name,
                // meaning the master is not configured.
                if (centralizationSettings.MultiNodeSetup.Status != MultiNodeStatus.NoOperation)
                {
                    if (String.IsNullOrWhiteSpace(centralizationSettings.MultiNodeSetup.MasterServer) ||
                        centralizationSettings.MultiNodeSetup.RemotePort == "0")
                    {
                        throw new Exception("Master settings are not set");
                    }

                    ChannelFactory<ISynchronizedConfiguration> factory =
                        GetSynchronizedConfigurationChannelFactory(
                            centralizationSettings.MultiNodeSetup.MasterServer,
                            centralizationSettings.MultiNodeSetup.RemotePort,
                            "LANDETROMailEssentials");

                    Trace.WriteLine("Testing Config Channel...", centralizationLog);
                    // The client channel is disposed as soon as TestConnection returns or throws.
                    using (var wcfClientChannel = factory.GetClientChannel())
                    {
                        wcfClientChannel.Channel.TestConnection();
                    }
                    Trace.WriteLine("Testing Config Channel...ok", centralizationLog);
                }

                // A restored mail is sent only if the previous failure streak had reached the
                // alert threshold. For example, failures on calls 1 to 4 send one failure mail at
                // call 3. A success on call 5 then sends the restored mail and resets the counter
                // to 0.
                if (configAttempts >= 3)
                {
                    var notifications = (INotificationServices)_activator.GetObject(typeof(INotificationServices));
                    NotificationSubsystem notifSys = notifications.GetNotifications();
                    int notificationID = notifSys.CreateNotification(LocalizationProvider.GetLocalizedTemplateName("MEComplete") + "ConfigHostRestored");
                    IRule rule = RuleDB.Read("Rule://general/<General>");
                    String MailAdmin = rule.GetValue("MANAGEREMAIL").ToString();
                    rule.Close();
                    var body = new MessageEnvelope();
                    body.Sender = MailAdmin;
                    body.AddRecipient(MailAdmin);
                    notifSys.ResolveTemplates(notificationID, new System.Collections.Hashtable());
                    notifSys.Submit(notificationID, body);
                }
                configAttempts = 0;
            }
            catch (Exception ex)
            {
                // Every exception in the try lands here, including the deliberate ones for a
                // missing master, bad credentials or a missing admin role. Because the test is ==
                // 3 rather than >= 3, a long failure streak produces only one failure mail.
                configAttempts++;
                if (configAttempts == 3)
                {
                    var notifications = _activator.GetObject<INotificationServices>();
                    NotificationSubsystem notifSys = notifications.GetNotifications();
                    int notificationID = notifSys.CreateNotification(LocalizationProvider.GetLocalizedTemplateName("MEComplete")+ "ConfigHostFailure");
                    IRule rule = RuleDB.Read("Rule://general/<General>");
                    String MailAdmin = rule.GetValue("MANAGEREMAIL").ToString();
                    rule.Close(); 
                    var body = new MessageEnvelope();
                    body.Sender = MailAdmin;
                    body.AddRecipient(MailAdmin);
                    notifSys.ResolveTemplates(notificationID, new System.Collections.Hashtable());
                    notifSys.Submit(notificationID, body);
                }
                // The full exception text, including the stack trace, is written to the
                // centralization log.
                Trace.WriteLine("Warning: TestConfigurationConnection...FAILED: " + ex, centralizationLog);
                return false;        
            }
            Trace.WriteLine("TestConfigurationConnection...ok", centralizationLog);
            return true;
        }

        /// <summary>
        /// Tests the quarantine channel and then the reporting channel, each with its own counter
        /// and the same 3-failure mail and restore rules as the configuration test. A quarantine
        /// failure is rethrown, so the reporting test is skipped for that call and reportAttempts
        /// stays unchanged. After both channels pass, a controller node also gets the admin-role
        /// check. Any failure yields false, and both factories are closed in every case.
        /// </summary>
        private bool TestQuarantineAndReportingConnection()
        {
            // Declared outside the try so that the finally block can close whichever factories
            // were created.
            IChannelFactory<IQuarantine> quarantineFactory = null;
            ChannelFactory<IReporting> reportingFactory = null;

            try
            {
                CentralizationObj centralizationSettings = GetCentralizationSettings();

                try
                {
                    if (String.IsNullOrWhiteSpace(centralizationSettings.QuarantineSettings.RemoteServer)
                        || centralizationSettings.QuarantineSettings.RemotePort == "0")
                    {
                        throw new Exception("Quarantine master settings are not set");
                    }

                    quarantineFactory = GetQuarantineChannelFactory(
                        centralizationSettings.QuarantineSettings.RemoteServer,
                        centralizationSettings.QuarantineSettings.RemotePort,
                        "LANDETROMailEssentials");
                    // The quarantine factory is opened explicitly before a channel is taken from
                    // it.
                    quarantineFactory.Open();

                    Trace.WriteLine("Testing Quar Channel...", centralizationLog);
                    using (var wcfClientChannel = quarantineFactory.GetClientChannel())
                    {
                        wcfClientChannel.Channel.TestConnection();
                    }
                    Trace.WriteLine("Testing Quar Channel...ok", centralizationLog);

                    if (quarAttempts >= 3)
                    {
                        var notifications = (INotificationServices)_activator.GetObject(typeof(INotificationServices));
                        NotificationSubsystem notifSys = notifications.GetNotifications();
                        int notificationID = notifSys.CreateNotification(LocalizationProvider.GetLocalizedTemplateName("MEComplete") + "QuarantineHostRestored");
                        IRule rule = RuleDB.Read("Rule://general/<General>");
                        String MailAdmin = rule.GetValue("MANAGEREMAIL").ToString();
                        rule.Close();
                        var body = new MessageEnvelope();
                        body.Sender = MailAdmin;
                        body.AddRecipient(MailAdmin);
                        notifSys.ResolveTemplates(notificationID, new System.Collections.Hashtable());
                        notifSys.Submit(notificationID, body);
                    }
                    // Reset only after the channel test succeeds, so the restored check above sees
                    // the count from the previous streak.
                    quarAttempts = 0;
                }
                catch (Exception)
                {
                    quarAttempts++;
                    if (quarAttempts == 3)
                    {
                        var notifications = _activator.GetObject<INotificationServices>();
                        NotificationSubsystem notifSys = notifications.GetNotifications();
                        int notificationID = notifSys.CreateNotification(LocalizationProvider.GetLocalizedTemplateName("MEComplete") + "QuarantineHostFailure");
                        IRule rule = RuleDB.Read("Rule://general/<General>");
                        String MailAdmin = rule.GetValue("MANAGEREMAIL").ToString();
                        rule.Close(); 
                        var body = new MessageEnvelope();
                        body.Sender = MailAdmin;
                        body.AddRecipient(MailAdmin);
                        notifSys.ResolveTemplates(notificationID, new System.Collections.Hashtable());
                        notifSys.Submit(notificationID, body);
                    }
                    // The rethrow lets the outer catch log the error and return false. It also
                    // skips the reporting block below.
                    throw;
                }


                try
                {
                    if (String.IsNullOrWhiteSpace(centralizationSettings.ReportingSettings.RemoteServer)
                        || centralizationSettings.ReportingSettings.RemotePort == "0")
                    {
                        throw new Exception("Reporting master settings are not set");
                    }

                    // Same steps as the quarantine block, with the reporting settings and counter.
                    reportingFactory = GetReportingChannelFactory(
                        centralizationSettings.ReportingSettings.RemoteServer,
                        centralizationSettings.ReportingSettings.RemotePort,
                        "LANDETROMailEssentials");
                    reportingFactory.Open();

                    Trace.WriteLine("Testing Reporting Channel...", centralizationLog);
                    using (var wcfClientChannel = reportingFactory.GetClientChannel())
                    {
                        wcfClientChannel.Channel.TestConnection();
                    }
                    Trace.WriteLine("Testing Reporting Channel...ok", centralizationLog);

                    if (reportAttempts >= 3)
                    {
                        var notifications = (INotificationServices)_activator.GetObject(typeof(INotificationServices));
                        NotificationSubsystem notifSys = notifications.GetNotifications();
                        int notificationID = notifSys.CreateNotification(LocalizationProvider.GetLocalizedTemplateName("MEComplete") + "ReportingHostRestored");
                        IRule rule = RuleDB.Read("Rule://general/<General>");
                        String MailAdmin = rule.GetValue("MANAGEREMAIL").ToString();
                        rule.Close();
                        var body = new MessageEnvelope();
                        body.Sender = MailAdmin;
                        body.AddRecipient(MailAdmin);
                        notifSys.ResolveTemplates(notificationID, new System.Collections.Hashtable());
                        notifSys.Submit(notificationID, body);
                    }
                    reportAttempts = 0;
                }
                catch (Exception)
                {
                    reportAttempts++;
                    if (reportAttempts == 3)
                    {
                        var notifications = _activator.GetObject<INotificationServices>();
                        NotificationSubsystem notifSys = notifications.GetNotifications();
                        int notificationID = notifSys.CreateNotification(LocalizationProvider.GetLocalizedTemplateName("MEComplete") + "ReportingHostFailure");
                        IRule rule = RuleDB.Read("Rule://general/<General>");
                        String MailAdmin = rule.GetValue("MANAGEREMAIL").ToString();
                        rule.Close();  
                        var body = new MessageEnvelope();
                        body.Sender = MailAdmin;
                        body.AddRecipient(MailAdmin);
                        notifSys.ResolveTemplates(notificationID, new System.Collections.Hashtable());
                        notifSys.Submit(notificationID, body);
                    }
                    // Rethrown to the outer catch so that the method returns false.
                    throw;
                }

                // This check runs only after both channels passed and their counters were reset. A
                // failure here returns false but is not counted in quarAttempts or reportAttempts.
                UserManagement userManagement = GetUserManagementObject();
                if (centralizationSettings.MultiNodeSetup.Status == MultiNodeStatus.ControllerNode)
                {
                    if (IsAuthenticate(
                        centralizationSettings.MultiNodeSetup.Username,
                        centralizationSettings.MultiNodeSetup.Password,
                        userManagement.UsingActiveDirectory))
                    {
                        string uname = centralizationSettings.MultiNodeSetup.Username;
                        string id = MEC.Sid.GetSId.GetSID(uname);
                        Roles roles = GetUserRoles(id);

                        if (!roles.HasFlag(Roles.Admin))
                        {
                            throw new InvalidOperationException("User is not an administrator!");
                        }
                    }
                    else
                    {
                        throw new InvalidOperationException("Could not authenticate!");
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(string.Format("Warning: TestQuarantineAndReportingConnection: {0}", ex), centralizationLog);
                return false;
            }
            finally
            {
                // Runs on both the success and failure paths. A factory that was never created
                // because an earlier step threw is still null and is skipped.
                if (quarantineFactory != null)
                {
                    ((ICommunicationObject)quarantineFactory).Close();
                }
                if (reportingFactory != null)
                {
                    reportingFactory.Close();
                }
            }
            return true;
        }


        /// <summary>
        /// Compares the given host against this machine's DNS host name, using the
        /// name-then-address rules of IsMachinesTheSame.
        /// </summary>
        public bool IsLocalMachine(string hostNameOrAddress)
        {
            return IsMachinesTheSame(Dns.GetHostName(), hostNameOrAddress);
        }

        /// <summary>
        /// Both arguments must be non-null, because ToLowerInvariant runs before the blank checks.
        /// A case-insensitive name match returns true without any DNS lookup. For example,
        /// "SERVER1" and "server1" match, and two empty strings also return true.
        /// </summary>
        public bool IsMachinesTheSame(string hostNameOrAddressA, string hostNameOrAddressB)
        {
            if (hostNameOrAddressA.ToLowerInvariant() == hostNameOrAddressB.ToLowerInvariant())
                return true;

            // Blank names that did not match each other literally are never resolved and count as
            // different machines.
            if (String.IsNullOrWhiteSpace(hostNameOrAddressA))
                return false;
            if (String.IsNullOrWhiteSpace(hostNameOrAddressB))
                return false;

            try
            {

                // An IP address string resolves to itself, so a host name can be compared with an
                // address literal. An unresolvable name throws, and the catch turns that into
                // false.
                IPAddress[] hostA = Dns.GetHostAddresses(hostNameOrAddressA);
                IPAddress[] hostB = Dns.GetHostAddresses(hostNameOrAddressB);

                // The hosts count as the same if they share at least one resolved address.
                // IPAddress compares by value, so separate instances with equal addresses match.
                return hostA.Any(hostIP => hostB.Contains(hostIP));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Each call creates and starts another repeating timer whose Elapsed handler is
        /// syncWithMasterTimer_Elapsed. The timer is held only in a local variable.
        /// </summary>
        private void SyncCentralizationSettingsWithMaster()
        {
            TimeSpan timeSpan;
            // A missing or blank SyncMinutes setting gives the default interval of 10 minutes.
            if (String.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["SyncMinutes"]))
                timeSpan = new TimeSpan(0, 10, 0);
            else
            {
                // int.Parse throws on a non-numeric setting. TimeSpan normalizes minutes over 59:
                // "90" becomes 1 hour 30 minutes, which is 5,400,000 ms.
                timeSpan = new TimeSpan(0, int.Parse(ConfigurationManager.AppSettings["SyncMinutes"]), 0);
            }

            // System.Timers.Timer rejects an interval of zero or less, so a SyncMinutes value of 0
            // or a negative number makes this constructor throw.
            var syncWithMasterTimer = new Timer(timeSpan.TotalMilliseconds);
            syncWithMasterTimer.Elapsed += syncWithMasterTimer_Elapsed;
            syncWithMasterTimer.Start();
        }
    }
}
