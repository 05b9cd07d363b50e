/*
 * Manages this node's multi-node (master/slave) settings and its centralized quarantine and
 * reporting settings. It fills in defaults on a new CentralizationObj, comparing it with the old
 * one, and copies sync flags and remote endpoints from a master onto a slave. It swaps
 * certificates with a master's configuration service, registers local interface addresses as
 * perimeter SMTP servers and asks a master to drop this node. It also checks proposed master or
 * slave settings before they are used. The check methods and DetachClientFromMaster log to
 * centralizationLog and turn any exception into a false result, so callers see only pass or fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using MailEssentials.Logger;
using MailEssentials.Utilities.WCF;
using ML.Remoting;
using System.Collections.Generic;
using MailEssentials.Logger;
using MEC.Configuration.Base;
using MEC.ConfigurationServices;
using MEC.NotificationServices;
using MEC.Sid;
using ML.Remoting;
using MailEssentials.Configuration;
using MailEssentials.ControlLists;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;
using System.Net.NetworkInformation;
using MailEssentials.Configuration;
using MailEssentials.ControlLists;
using MEC.NotificationServices;
using ML.Remoting;

namespace MEC.Configuration
{
    public partial class RemotingHelper : MarshalByRefObject, IRemotingComponent, IRemotingHelper
    {
        /// <summary>
        /// Changes newSettings in place, first by multi-node role and then separately for
        /// quarantine and reporting. oldSettings is read only to learn whether this machine used to
        /// host quarantine or reporting. An enum value outside the listed cases throws
        /// ArgumentOutOfRangeException, so a new status value also needs a case in each switch.
        /// </summary>
        internal void SetSelfDefaultMultinodeSettings(CentralizationObj newSettings, CentralizationObj oldSettings)
        {
            switch (newSettings.MultiNodeSetup.Status)
            {
                // With no multi-node role, quarantine and reporting centralization are both reset
                // to None and the host list is emptied. The two later switches then take their
                // None branches.
                case MultiNodeStatus.None:

                    newSettings.QuarantineSettings.Status = newSettings.ReportingSettings.Status = CentralizationStatus.None;
                    newSettings.MultiNodeSetup.HostNames.Clear();

                    break;
                // A master keeps itself in the host list. An existing entry for this machine's DNS
                // host name gets its URL and three ports refreshed. Otherwise a new entry is
                // added, built from WebAddress and the local ports with status OK.
                case MultiNodeStatus.Master:

                    if (newSettings.MultiNodeSetup.IsHostNameExist(Dns.GetHostName()))
                    {
                        var me = newSettings.MultiNodeSetup.GetHost(Dns.GetHostName());
                        me.URL = WebAddress;
                        me.ReportingPort = newSettings.ReportingSettings.LocalPort;
                        me.QuarantinePort = newSettings.QuarantineSettings.LocalPort;
                        me.ConfigurationPort = newSettings.MultiNodeSetup.LocalPort;
                    }
                    else
                    {

                        newSettings.MultiNodeSetup.HostNames.Add(
                        new CentralizationHost(
                        WebAddress, newSettings.QuarantineSettings.LocalPort, newSettings.ReportingSettings.LocalPort, newSettings.MultiNodeSetup.LocalPort, CentralizedServerStatus.OK));
                    }

                    // On the master the remote configuration port equals its own listening port,
                    // so anything that reads RemotePort on the master points back at itself.
                    newSettings.MultiNodeSetup.RemotePort = newSettings.MultiNodeSetup.LocalPort;

                    // When quarantine points at a remote server, the remote quarantine and
                    // reporting ports are taken from that server's host-list entry. The first
                    // entry that IsMachinesTheSame matches wins, and if none matches, the existing
                    // remote ports stay as they were.
                    if (!String.IsNullOrWhiteSpace(newSettings.QuarantineSettings.RemoteServer))
                    {
                        var remoteHost =
                            newSettings.MultiNodeSetup.HostNames.Where(hostName => this.IsMachinesTheSame(hostName.Server, newSettings.QuarantineSettings.RemoteServer)).FirstOrDefault();
                        if (remoteHost != null)
                        {
                            newSettings.QuarantineSettings.RemotePort = remoteHost.QuarantinePort;
                            newSettings.ReportingSettings.RemotePort = remoteHost.ReportingPort;
                        }
                    }
                    break;
                // A slave's host list is cleared; among the three roles, only a master keeps
                // entries here.
                case MultiNodeStatus.Slave:
                    newSettings.MultiNodeSetup.HostNames.Clear();
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // Quarantine
            switch (newSettings.QuarantineSettings.Status)
            {
                // Hosting quarantine makes this machine the remote endpoint, so the remote port
                // mirrors the local port and the host URL becomes this node's WebAddress.
                case CentralizationStatus.Host:

                    newSettings.QuarantineSettings.RemotePort = newSettings.QuarantineSettings.LocalPort;
                    newSettings.QuarantineSettings.HostURL = WebAddress;

                    break;
                // HostURL is cleared only when this node has just stopped hosting. A node that had
                // joined another host keeps its HostURL.
                case CentralizationStatus.None:
                    if (oldSettings.QuarantineSettings.Status == CentralizationStatus.Host)
                        newSettings.QuarantineSettings.HostURL = String.Empty;

                    break;
                default: throw new ArgumentOutOfRangeException();
                // Joined leaves the remote URL and port supplied by the caller untouched.
                case CentralizationStatus.Joined:
                    break;
            }
            switch (newSettings.ReportingSettings.Status)
            {
                // Same rules as the quarantine switch above, applied to the reporting settings:
                // hosting points the remote side at this node, and giving up hosting clears the
                // URL.
                case CentralizationStatus.Host:

                    newSettings.ReportingSettings.RemotePort = newSettings.ReportingSettings.LocalPort;
                    newSettings.ReportingSettings.HostURL = WebAddress;

                    break;
                case CentralizationStatus.None:
                    if (oldSettings.ReportingSettings.Status == CentralizationStatus.Host)
                        newSettings.ReportingSettings.HostURL = String.Empty;

                    break;
                default: throw new ArgumentOutOfRangeException();
                case CentralizationStatus.Joined:
                    break;
            }
        }

        /// <summary>
        /// Copies the master's sync flags and endpoints onto slaveSettings, which is changed in
        /// place. In the AD-master, SMTP-slave case masterSettings is also changed, so the caller's
        /// master object keeps the disabled flags afterwards. Example: an AD master with advanced
        /// filtering on and an SMTP slave gives false on the master, and the slave then copies
        /// false.
        /// </summary>
        internal void CopyMultinodeSettingsFromMaster(CentralizationObj masterSettings, InstallType masterInstallType, InstallType slaveInstallType, ref CentralizationObj slaveSettings)
        {
            // Auto disable issues when going from AD (master) to SMTP (slave)
            if (masterInstallType == InstallType.ActiveDirectory && slaveInstallType == InstallType.Smtp)
            {
                // These four flags are forced off on the master object before the copy below, so
                // the slave receives false for each of them. The other sync flags pass through
                // unchanged.
                masterSettings.ConfigurationSync.IsAdvancedFilteringEnabled = false;
                masterSettings.ConfigurationSync.IsAttachmentFilteringEnabled = false;
                masterSettings.ConfigurationSync.IsKeywordFilteringEnabled = false;
                masterSettings.ConfigurationSync.IsPersonalWLBLEnabled = false;
            }

            // Configuration Sync
            slaveSettings.ConfigurationSync.IsAdvancedFilteringEnabled = masterSettings.ConfigurationSync.IsAdvancedFilteringEnabled;
            slaveSettings.ConfigurationSync.IsAttachmentFilteringEnabled = masterSettings.ConfigurationSync.IsAttachmentFilteringEnabled;
            slaveSettings.ConfigurationSync.IsAutoWhitelistEnabled = masterSettings.ConfigurationSync.IsAutoWhitelistEnabled;
            slaveSettings.ConfigurationSync.IsDecompressionEnabled = masterSettings.ConfigurationSync.IsDecompressionEnabled;
            slaveSettings.ConfigurationSync.IsGlobalBLEnabled = masterSettings.ConfigurationSync.IsGlobalBLEnabled;
            slaveSettings.ConfigurationSync.IsGlobalWLEnabled = masterSettings.ConfigurationSync.IsGlobalWLEnabled;
            slaveSettings.ConfigurationSync.IsKeywordFilteringEnabled = masterSettings.ConfigurationSync.IsKeywordFilteringEnabled;
            slaveSettings.ConfigurationSync.IsPersonalWLBLEnabled = masterSettings.ConfigurationSync.IsPersonalWLBLEnabled;
            slaveSettings.ConfigurationSync.IsGeneralSettingsEnabled = masterSettings.ConfigurationSync.IsGeneralSettingsEnabled;
            slaveSettings.ConfigurationSync.IsLocalDomainsEnabled = masterSettings.ConfigurationSync.IsLocalDomainsEnabled;
            slaveSettings.ConfigurationSync.IsAccessControlEnabled = masterSettings.ConfigurationSync.IsAccessControlEnabled;
            slaveSettings.ConfigurationSync.IsPerimeterSmtpServersEnabled = masterSettings.ConfigurationSync.IsPerimeterSmtpServersEnabled;
            slaveSettings.ConfigurationSync.IsAvConfigurationEnabled = masterSettings.ConfigurationSync.IsAvConfigurationEnabled;
            slaveSettings.ConfigurationSync.IsAdvancedEmailSecuritySettingsEnabled = masterSettings.ConfigurationSync.IsAdvancedEmailSecuritySettingsEnabled;
            slaveSettings.ConfigurationSync.IsTemplatesEnabled = masterSettings.ConfigurationSync.IsTemplatesEnabled;

            // Multinode Setup
            slaveSettings.MultiNodeSetup.RemotePort = masterSettings.MultiNodeSetup.LocalPort;

            // Quarantine
            if (slaveSettings.QuarantineSettings.Status != CentralizationStatus.Host)
            {
                // A slave that hosts quarantine itself keeps its own URL and port. Otherwise it
                // points at whatever quarantine host the master points at.
                slaveSettings.QuarantineSettings.HostURL = masterSettings.QuarantineSettings.HostURL;
                slaveSettings.QuarantineSettings.RemotePort = masterSettings.QuarantineSettings.RemotePort;
            }

            // Reporting
            if (slaveSettings.ReportingSettings.Status != CentralizationStatus.Host)
            {
                // Same rule for reporting: a slave that hosts reporting keeps its own settings,
                // and any other status takes the master's reporting host URL and remote port.
                slaveSettings.ReportingSettings.HostURL = masterSettings.ReportingSettings.HostURL;
                slaveSettings.ReportingSettings.RemotePort = masterSettings.ReportingSettings.RemotePort;
            }
        }

        /// <summary>
        /// Installs the master's server certificate on this machine, then sends this machine's own
        /// certificate to the master as a client certificate. A failed store install only sets the
        /// result to false and the method goes on. A missing or non-exportable local certificate
        /// returns false at once, before anything is sent to the master.
        /// </summary>
        internal bool ExchangeMultiNodeCertificates(IMultiNodeConfigurationService masterMultiNodeConfigurationService)
        {
            bool success = true;

            var certificate = masterMultiNodeConfigurationService.GetServerCertificate();
            MemoryStream localCert = new MemoryStream();
            // The service's stream is copied into a MemoryStream so its full contents can be taken
            // as a byte array for X509Certificate2.
            certificate.CopyTo(localCert);
            localCert.Position = 0;

            byte[] data;
            using (localCert)
            {
                data = localCert.ToArray();

                var cert = new X509Certificate2(data);
                // Installs into the LocalMachine TrustedPeople store, found by the fixed subject
                // name. A null result is counted as a failed install.
                var res = X509CertificateManager.CreateCertificate(cert, "LANDETROMailEssentials",
                                                     X509FindType.FindBySubjectName,
                                                     StoreName.TrustedPeople,
                                                     StoreLocation.LocalMachine, false);

                if (res == null)
                {
                    success = false;
                }

                // Only when the OS version is 5.2 is the same certificate also put into the
                // LocalMachine Root store. Its result feeds the same success flag.
                if (Environment.OSVersion.Version.Major == 5 && Environment.OSVersion.Version.Minor == 2)
                {
                    //// Installing on the root
                    res = X509CertificateManager.CreateCertificate(cert, "LANDETROMailEssentials",
                                                     X509FindType.FindBySubjectName,
                                                     StoreName.Root,
                                                     StoreLocation.LocalMachine, false);

                    if (res == null)
                    {
                        success = false;
                    }
                }
            }

            // Exports this machine's certificate by the same subject name. Null means it is absent
            // or cannot be exported.
            byte[] localCertBytes = GetLocalCertificateBytesForExport("LANDETROMailEssentials");
            using (var localCert1 = localCertBytes != null ? new MemoryStream(localCertBytes) : null)
            {
                if (localCert1 == null)
                {
                    success = false;
                    Trace.WriteLine("ExchangeMultiNodeCertificates...local certificate missing or not exportable; installing null client certificate.", centralizationLog);
                    return success;
                }
                // Rewinds the stream so the service reads it from the first byte.
                localCert1.Position = 0;
                masterMultiNodeConfigurationService.InstallClientCertificate(localCert1);
            }
            return success;
        }

        /// <summary>
        /// Collects every unicast address of every network interface. Each non-loopback address not
        /// already in the perimeter SMTP list is added to it. The perimeter receive type is then
        /// switched to Manual if it was not already. The returned list holds all collected
        /// addresses, loopback ones included.
        /// </summary>
        internal List<string> SetIpPerimeterServersAutomatically()
        {
            List<string> ipAddresses = new List<string>();

            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                IPInterfaceProperties networkInterfaceIPProperties = networkInterface.GetIPProperties();
                foreach (UnicastIPAddressInformation ipAddressInformation in networkInterfaceIPProperties.UnicastAddresses)
                {
                    // Strips an IPv6 zone suffix so the address matches stored entries; for
                    // example "fe80::1%12" gives position 7 and becomes "fe80::1". Addresses
                    // without '%' pass through unchanged.
                    int percentagePosition = ipAddressInformation.Address.ToString().IndexOf("%", StringComparison.Ordinal);
                    string ipAddress = ipAddressInformation.Address.ToString();
                    if (percentagePosition > -1)
                    {
                        //stip of the % and interface index
                        ipAddress = ipAddressInformation.Address.ToString().Substring(0, percentagePosition);
                    }

                    ipAddresses.Add(ipAddress);
                }
            }

            List<PerimeterSMTPServer> perimeterSMTPServers = LoadPerimeterSMTPList();
            foreach (string ip in ipAddresses)
            {
                if (!IPAddress.IsLoopback(IPAddress.Parse(ip)))
                {
                    // The match ignores case, so IPv6 addresses that differ only in hex letter
                    // case count as already present. The list was loaded once, before this loop.
                    if (!perimeterSMTPServers.Where(perimeterSever => perimeterSever.Server.ToLowerInvariant() == ip.ToLowerInvariant()).Select(perimeterSever => perimeterSever.Server).Any())
                    {
                        Trace.WriteLine(string.Format("Adding IP to Perimeter SMTP - {0}", ip), centralizationLog);
                        AddPerimeterSMTP(ip, String.Empty);
                    }
                }
            }

            // The receive type is saved only when it actually changes; if it is already Manual,
            // nothing is written.
            PerimeterSMTPServersObj obj = GetPerimeterSMTPInfo();

            if (obj.PerimeterSMTPRecieveType == PerimeterSMTPRecieveType.Manual)
                return ipAddresses;

            obj.PerimeterSMTPRecieveType = PerimeterSMTPRecieveType.Manual;
            SetPerimeterSMTPInfo(obj);

            return ipAddresses;
        }

        /// <summary>
        /// Asks the master at masterUrl to remove this machine, named by its DNS host name, from
        /// its node list. A null service throws into the catch. Any failure is logged and returned
        /// as false rather than thrown, so the caller can go on saving.
        /// </summary>
        internal bool DetachClientFromMaster(string username, string password, string masterUrl)
        {
            try
            {
                var credentials = new NetworkCredential(username, password);
                IFactory<IMultiNodeConfigurationService> channelFactory = MultiNodeConfigurationServiceFactory.Openfactory(masterUrl, credentials);
                IMultiNodeConfigurationService service = channelFactory.CreateInstance();
                if (service == null) throw new InvalidOperationException("Cannot un-enroll with master");
                service.Leave(Dns.GetHostName());

                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: Un-Enrolling. Saving will continue but the node will still be listed on the master. - " + ex, centralizationLog);
            }
            return false;
        }
        #region IRemotingComponent Members
        /// <summary>
        /// Returns the last write time of the centralization data file under SuitePath in local
        /// time, or null when the file does not exist.
        /// </summary>
        public DateTime? GetCentralizationLastModified()
        {
            string saveFile = Path.Combine(SuitePath, "data\\centralization_data.xml");
            if (File.Exists(saveFile))
            {
                return File.GetLastWriteTime(saveFile);
            }
            return null;
        }

        /// <summary>
        /// Checks settings for making this node a master. The checks run in order and stop at the
        /// first failure: reachability of an existing remote quarantine and reporting host, then
        /// credentials, then the Administrator role, then port availability.
        /// </summary>
        public bool TestMasterSettings(bool networkHasQuarHost, string quarHost, string quarAndReportingPort, string username, string password, string configurationPort)
        {
            Trace.WriteLine("TestMasterSettings...", centralizationLog);
            try
            {
                CentralizationObj centralizationSettings = GetCentralizationSettings();
                // The quarantine and reporting endpoints are tested only when the network already
                // has a quarantine host and that host is another machine. Their ports come from
                // that host's entry in the host list.
                if (networkHasQuarHost && !IsLocalMachine(quarHost))
                {
                    Trace.WriteLine("TestMasterSettings...Testing Quarantine Host...", centralizationLog);
                    var factory = GetQuarantineChannelFactory(quarHost,
                            centralizationSettings.MultiNodeSetup.GetHost(quarHost).QuarantinePort, "LANDETROMailEssentials");
                    using (var channel = factory.GetClientChannel())
                    {
                        channel.Channel.TestConnection();
                    }
                    Trace.WriteLine("TestMasterSettings...Testing Quarantine Host...ok", centralizationLog);

                    Trace.WriteLine("TestMasterSettings...Testing Reporting Host...", centralizationLog);
                    var factory2 = GetReportingChannelFactory(quarHost,
                            centralizationSettings.MultiNodeSetup.GetHost(quarHost).ReportingPort, "LANDETROMailEssentials");
                    using (var channel = factory2.GetClientChannel())
                    {
                        channel.Channel.TestConnection();
                    }
                    Trace.WriteLine("TestMasterSettings...Testing Reporting Host...ok", centralizationLog);
                }

                UserManagement userManager = GetUserManagementObject();
                Trace.WriteLine("TestMasterSettings...Testing Authentication...", centralizationLog);
                // The user must authenticate, against Active Directory or not depending on the
                // user manager. The user's SID must then resolve to roles that include
                // Administrator.
                if (IsAuthenticate(username, password, userManager.UsingActiveDirectory))
                {
                    Trace.WriteLine("TestMasterSettings...Testing Authentication...ok", centralizationLog);
                    Trace.WriteLine("TestMasterSettings...Testing Administrator...", centralizationLog);
                    string sId = GetSId.GetSID(username);

                    Roles roles = GetUserRoles(sId);
                    if (!roles.HasFlag(Roles.Administrator))
                    {
                        throw new InvalidOperationException("User is not an administrator!");
                    }
                    Trace.WriteLine("TestMasterSettings...Testing Administrator...ok", centralizationLog);
                }
                else
                {
                    throw new InvalidOperationException("Could not authenticate!");
                }

                // The configuration port is skipped only for a node that is already master and
                // keeps the same port. Example: a master on "9000" asked about "9000" skips the
                // check, while any non-master always checks.
                bool testConfigPort = false;
                if (centralizationSettings.MultiNodeSetup.Status == MultiNodeStatus.Master)
                {
                    if (centralizationSettings.MultiNodeSetup.LocalPort != configurationPort)
                    {
                        testConfigPort = true;
                    }
                }
                else
                {
                    testConfigPort = true;
                }

                if (testConfigPort)
                {
                    Trace.WriteLine("TestMasterSettings...Testing Config Port Availability...", centralizationLog);
                    // Int32.Parse throws on a non-numeric port, and the catch turns that into
                    // false.
                    if (!IsTCPPortAvailable(Int32.Parse(configurationPort)))
                        throw new InvalidOperationException("Config Port is not available");
                    Trace.WriteLine("TestMasterSettings...Testing Config Port Availability...ok", centralizationLog);
                }

                // The shared quarantine and reporting port is checked when quarantine
                // centralization is off. It is also checked when the given port differs from the
                // current local quarantine port.
                bool testQuarPort = false;
                if (centralizationSettings.QuarantineSettings.Status == CentralizationStatus.None)
                {
                    testQuarPort = true;
                }
                else
                {
                    if (centralizationSettings.QuarantineSettings.LocalPort == quarAndReportingPort)
                    {
                        testQuarPort = false;
                    }
                    else
                    {
                        testQuarPort = true;
                    }
                }
                if (testQuarPort)
                {
                    Trace.WriteLine("TestMasterSettings...Testing Quar and Reporting Port Availability...", centralizationLog);
                    if (!IsTCPPortAvailable(Int32.Parse(quarAndReportingPort)))
                        throw new InvalidOperationException("Quar Port is not available");
                    Trace.WriteLine("TestMasterSettings...Testing Quar and Reporting Port Availability...ok", centralizationLog);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Warning: TestMasterSettings - " + ex, centralizationLog);
                return false;
            }

            Trace.WriteLine("TestMasterSettings...ok", centralizationLog);
            return true;
        }

        /// <summary>
        /// Checks enrolling this node as a slave of the master at url. The master must be another
        /// machine, reachable with the credentials, and must report itself as the controller node.
        /// Changed ports must be free. For a node already enrolled with this master, its sync,
        /// quarantine and reporting channels are test-connected. Finally an AD node may not join an
        /// SMTP master.
        /// </summary>
        public bool TestSlaveSettings(string url, string username, string password, string configPort, string quarPort, bool isTransferToHost)
        {
            Trace.WriteLine("TestSlaveSettings...", centralizationLog);
            try
            {
                CentralizationObj centralizationSettings = GetCentralizationSettings();

                Trace.WriteLine("TestSlaveSettings...Test Connection to Master...", centralizationLog);
                var credentials = new NetworkCredential(username, password);
                // A CentralizationHost is built from url so its Server can be compared with this
                // machine.
                var host = new CentralizationHost();
                host.URL = url;
                string machine = host.Server;

                if (IsLocalMachine(machine))
                {
                    throw new Exception("Master machine is local");
                }
                string hostName = url;
                IFactory<IMultiNodeConfigurationService> channelFactory = MultiNodeConfigurationServiceFactory.Openfactory(hostName, credentials);

                IMultiNodeConfigurationService split = channelFactory.CreateInstance();
                if (split == null) throw new InvalidOperationException("Cannot connect with master");
                // Reaching the service is not enough: the remote node must also report itself as
                // the controller node.
                if (!split.IsControllerNode()) throw new Exception("Server is not set as a master");
                Trace.WriteLine("TestSlaveSettings...Test Connection to Master...ok", centralizationLog);

                bool testConfigPort = false;
                bool testQuarPort = false;
                // A node with no role checks both ports. Otherwise each port is checked only if it
                // differs from the one currently configured.
                if (centralizationSettings.MultiNodeSetup.Status == MultiNodeStatus.None)
                {
                    testConfigPort = testQuarPort = true;
                }
                else
                {
                    if (centralizationSettings.MultiNodeSetup.LocalPort != configPort)
                    {
                        testConfigPort = true;
                    }

                    if (centralizationSettings.QuarantineSettings.LocalPort != quarPort)
                    {
                        testQuarPort = true;
                    }
                }

                if (testConfigPort)
                {
                    Trace.WriteLine("TestSlaveSettings...Testing Config Port Availability...", centralizationLog);
                    if (!IsTCPPortAvailable(Int32.Parse(configPort)))
                        throw new Exception("The configuration port is in use.");
                    Trace.WriteLine("TestSlaveSettings...Testing Config Port Availability...ok", centralizationLog);
                }

                if (testQuarPort)
                {
                    Trace.WriteLine("TestSlaveSettings...Testing Quar and Reporting Port Availability...", centralizationLog);
                    if (!IsTCPPortAvailable(Int32.Parse(quarPort)))
                        throw new Exception("The quarantine port is in use.");
                    Trace.WriteLine("TestSlaveSettings...Testing Quar and Reporting Port Availability...ok", centralizationLog);
                }

                // The sync channel is tested only when this node is already a slave of the same
                // master, using the stored RemotePort.
                if (centralizationSettings.MultiNodeSetup.Status == MultiNodeStatus.Slave && IsMachinesTheSame(centralizationSettings.MultiNodeSetup.MasterServer, machine))
                {

                    Trace.WriteLine("TestSlaveSettings...Testing Config Sync...", centralizationLog);
                    var factory = GetSynchronizedConfigurationChannelFactory(machine, centralizationSettings.MultiNodeSetup.RemotePort, "LANDETROMailEssentials");
                    using (var channel = factory.GetClientChannel())
                    {
                        channel.Channel.TestConnection();
                    }
                    Trace.WriteLine("TestSlaveSettings...Testing Config Sync...ok", centralizationLog);

                    // When isTransferToHost is set, the remote quarantine host is also
                    // test-connected, unless it is this machine. The reporting block below does
                    // the same for the reporting host.
                    if (isTransferToHost && !IsLocalMachine(centralizationSettings.QuarantineSettings.RemoteServer))
                    {
                        Trace.WriteLine("TestSlaveSettings...Testing Quarantine Host...", centralizationLog);
                        var factoryQuar = GetQuarantineChannelFactory(centralizationSettings.QuarantineSettings.RemoteServer, centralizationSettings.QuarantineSettings.RemotePort, "LANDETROMailEssentials");
                        using (var channel = factoryQuar.GetClientChannel())
                        {
                            channel.Channel.TestConnection();
                        }
                        Trace.WriteLine("TestSlaveSettings...Testing Quarantine Host...ok", centralizationLog);
                    }

                    if (isTransferToHost && !IsLocalMachine(centralizationSettings.ReportingSettings.RemoteServer))
                    {
                        Trace.WriteLine("TestSlaveSettings...Testing Reporting Host...", centralizationLog);
                        var factoryQuar = GetReportingChannelFactory(centralizationSettings.ReportingSettings.RemoteServer, centralizationSettings.ReportingSettings.RemotePort, "LANDETROMailEssentials");
                        using (var channel = factoryQuar.GetClientChannel())
                        {
                            channel.Channel.TestConnection();
                        }
                        Trace.WriteLine("TestSlaveSettings...Testing Reporting Host...ok", centralizationLog);
                    }
                }

                // The install-type check runs last, through the already-opened master service.
                // Only AD-to-SMTP enrolment is refused; every other combination passes here.
                InstallType myType = GetInstallTypeEnum();
                InstallType masterType = split.GetMasterInstallType();

                if (myType == InstallType.ActiveDirectory && masterType == InstallType.Smtp)
                {
                    throw new Exception("You cannot enroll an AD slave to an SMTP Master");
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Warning: TestSlaveSettings...FAILED: - " + ex, centralizationLog);
                return false;
            }
            Trace.WriteLine("TestSlaveSettings...ok", centralizationLog);
            return true;
        }
        #endregion

        /// <summary>
        /// Fetched from _activator on first read and cached in _ruleDB, so later reads return the
        /// same instance.
        /// </summary>
        public IRuleDb RuleDB
        {
            get
            {
                if (_ruleDB == null)
                {
                    _ruleDB = (IRuleDb)_activator.GetObject(typeof(IRuleDb));
                }
                return _ruleDB;
            }
        }
    }
}
