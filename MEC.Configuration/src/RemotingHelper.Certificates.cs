/*
 * Keeps this server's multi-node settings in step with a master and handles the certificates the
 * nodes exchange. On each timer tick it checks the configuration and quarantine/reporting links
 * and opens a service to the stored master URL with the stored credentials. A slave copies any
 * differing master values into its local CentralizationObj and saves only when something changed.
 * The tick then fetches certificates this node lacks, deserializes them through a type-restricted
 * binder and installs them, and starts a thread that tests each slave's configuration channel when
 * this node is master. The rest of the class answers local questions (free TCP ports, master
 * settings, whether a quarantine or reporting host is set), exports the local certificate as PFX
 * and recreates it when its key is missing or unusable, and builds net.tcp endpoints whose DNS
 * identity is the certificate name. Settings are read with GetCentralizationSettings and written
 * back whole with SetCentralizationSettings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Net.NetworkInformation;
using MEC.Configuration.Base;
using MailEssentials.Utilities.WCF;
using System.ServiceModel.Channels;
using System.Net;
using System.ServiceModel;
using System.Diagnostics;
using System.Threading;
using System.DirectoryServices.AccountManagement;
using System.Runtime.InteropServices;
using MEC.Sid;
using ML.Remoting;

namespace MEC.Configuration
{
    /// <summary>
    /// Helper class to create remoting channels 
    /// </summary>
    public partial class RemotingHelper : MarshalByRefObject , IRemotingComponent, IRemotingHelper
    {
        #region Timer to check slaves

        /// <summary>
        /// Timer handler for one sync round. The outer try catches anything the inner blocks let
        /// through, logs it and marks the configuration connection as dead, so the timer thread
        /// never sees an exception.
        /// </summary>
        private void syncWithMasterTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                // The settings are read once here; every comparison and change below works on this
                // one object until it is saved.
                CentralizationObj localCentralizationSettings = GetCentralizationSettings();
                // A node whose multi-node status is None skips the whole round, so both liveness
                // flags keep whatever values they had before.
                if (localCentralizationSettings.MultiNodeSetup.Status != MultiNodeStatus.None)
                {
                    Trace.WriteLine("syncWithMasterTimer_Elapsed...", centralizationLog);

                    // Declared outside the sync block so the certificate import and host
                    // registration further down reuse the service instance created there.
                    IMultiNodeConfigurationService configSvc = null;
                    // Each link probe has its own try, so a failure sets only that probe's flag to
                    // false and the remaining steps still run.
                    try
                    {
                        if (localCentralizationSettings.MultiNodeSetup.Status != MultiNodeStatus.None)
                        {
                            IsConfigurationConnectionAlive = TestConfigurationConnection();
                        }
                        else
                        {
                            IsConfigurationConnectionAlive = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("Error: syncWithMasterTimer_Elapsed config status - " + ex, centralizationLog);
                        IsConfigurationConnectionAlive = false;
                    }

                    try
                    {
                        // With quarantine centralization set to None there is no remote link to
                        // reach, so the link is reported as alive.
                        if (localCentralizationSettings.QuarantineSettings.Status != CentralizationStatus.None)
                        {
                            IsQuarAndReportingConnectionAlive = TestQuarantineAndReportingConnection();
                        }
                        else
                        {
                            IsQuarAndReportingConnectionAlive = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("Error: syncWithMasterTimer_Elapsed quar status - " + ex, centralizationLog);
                        IsQuarAndReportingConnectionAlive = false;
                    }

                    // Any failure in this block is logged by its catch and swallowed, so the round
                    // still goes on to the certificate import.
                    try
                    {
                        CentralizationObj masterCentralizationSettings = null;

                        // The master is reached with the username and password stored in the local
                        // multi-node settings.
                        var credentials = new NetworkCredential(localCentralizationSettings.MultiNodeSetup.Username, localCentralizationSettings.MultiNodeSetup.Password);
                        var serviceFactory = MultiNodeConfigurationServiceFactory.Openfactory(localCentralizationSettings.MultiNodeSetup.MasterURL, credentials);
                        configSvc = serviceFactory.CreateInstance();
                        if (configSvc == null)
                            throw new InvalidOperationException("Cannot create instace");

                        //Test connection
                        configSvc.TestConnection();
                        
                        // Only a slave pulls settings from the master; a master goes straight on
                        // to the certificate import and the slave checks.
                        if (localCentralizationSettings.MultiNodeSetup.Status == MultiNodeStatus.Slave)
                        {
                            bool valuedSettingsUpdated = false;
                            InstallType localInstallType = GetInstallTypeEnum();
                            var masterInstallType = configSvc.GetMasterInstallType();

                            // The exception lands in the catch of this block, so nothing from the
                            // master is applied this round while the certificate import still
                            // runs.
                            if (localInstallType == InstallType.ADBackend && masterInstallType == InstallType.Perimeter)
                            {
                                // wilful break of flow, cannot enroll ad-backend to SMTP 2 tier Master...
                                throw new Exception("You cannot enroll an AD slave to an SMTP Master");
                            }

                            bool result = false;
                            // Describes this node to the master: its web address and its local
                            // quarantine, reporting and multi-node ports. UpdateHost returns the
                            // master's settings and reports in result whether the master knows
                            // this host.
                            var serverMachine = new CentralizationHost(WebAddress, localCentralizationSettings.QuarantineSettings.LocalPort, localCentralizationSettings.ReportingSettings.LocalPort, localCentralizationSettings.MultiNodeSetup.LocalPort, CentralizedServerStatus.None);
                            masterCentralizationSettings = configSvc.UpdateHost(serverMachine, out result);
                            if (!result)
                            {
                                // The node demotes itself to a stand-alone node and saves, and the
                                // return ends the round, so no certificate import, slave check or
                                // registration happens.
                                Trace.WriteLine("Host does not exist on the master! Setting the local multinode status to none.", centralizationLog);
                           
                                //Remote host does not exist. Set multinode status to none.
                                localCentralizationSettings.MultiNodeSetup.Status = MultiNodeStatus.None;

                                Trace.WriteLine("Saving locally...", centralizationLog);
                                SetCentralizationSettings(localCentralizationSettings);
                                Trace.WriteLine("Saving locally...ok", centralizationLog);
                                return;
                            }

                            // For a perimeter slave under an AD-backend master, four sync flags
                            // are forced off on the master's copy before the comparison below, so
                            // the slave ends with them off even when the master has them on.
                            if (masterInstallType == InstallType.ADBackend && localInstallType == InstallType.Perimeter)
                            {
                                masterCentralizationSettings.ConfigurationSync.IsAdvancedFilteringEnabled = false;
                                masterCentralizationSettings.ConfigurationSync.IsAttachmentFilteringEnabled = false;
                                masterCentralizationSettings.ConfigurationSync.IsKeywordFilteringEnabled = false;
                                masterCentralizationSettings.ConfigurationSync.IsPersonalWLBLEnabled = false;
                            }

                            //Configuration Settings
                            if (localCentralizationSettings.ConfigurationSync.IsAdvancedFilteringEnabled != masterCentralizationSettings.ConfigurationSync.IsAdvancedFilteringEnabled ||
                                localCentralizationSettings.ConfigurationSync.IsAttachmentFilteringEnabled != masterCentralizationSettings.ConfigurationSync.IsAttachmentFilteringEnabled ||
                                localCentralizationSettings.ConfigurationSync.IsAutoWhitelistEnabled != masterCentralizationSettings.ConfigurationSync.IsAutoWhitelistEnabled ||
                                localCentralizationSettings.ConfigurationSync.IsDecompressionEnabled != masterCentralizationSettings.ConfigurationSync.IsDecompressionEnabled ||
                                localCentralizationSettings.ConfigurationSync.IsTemplatesEnabled != masterCentralizationSettings.ConfigurationSync.IsTemplatesEnabled ||
                                localCentralizationSettings.ConfigurationSync.IsGlobalBLEnabled != masterCentralizationSettings.ConfigurationSync.IsGlobalBLEnabled ||
                                localCentralizationSettings.ConfigurationSync.IsGlobalWLEnabled != masterCentralizationSettings.ConfigurationSync.IsGlobalWLEnabled ||
                                localCentralizationSettings.ConfigurationSync.IsKeywordFilteringEnabled != masterCentralizationSettings.ConfigurationSync.IsKeywordFilteringEnabled ||
                                localCentralizationSettings.ConfigurationSync.IsPersonalWLBLEnabled != masterCentralizationSettings.ConfigurationSync.IsPersonalWLBLEnabled ||
                                localCentralizationSettings.ConfigurationSync.IsGeneralSettingsEnabled != masterCentralizationSettings.ConfigurationSync.IsGeneralSettingsEnabled ||
                                localCentralizationSettings.ConfigurationSync.IsLocalDomainsEnabled != masterCentralizationSettings.ConfigurationSync.IsLocalDomainsEnabled ||
                                localCentralizationSettings.ConfigurationSync.IsAccessControlEnabled != masterCentralizationSettings.ConfigurationSync.IsAccessControlEnabled ||
                                localCentralizationSettings.ConfigurationSync.IsPerimeterSmtpServersEnabled != masterCentralizationSettings.ConfigurationSync.IsPerimeterSmtpServersEnabled ||
                                localCentralizationSettings.ConfigurationSync.IsAvConfigurationEnabled != masterCentralizationSettings.ConfigurationSync.IsAvConfigurationEnabled ||
                                localCentralizationSettings.ConfigurationSync.IsAdvancedEmailSecuritySettingsEnabled != masterCentralizationSettings.ConfigurationSync.IsAdvancedEmailSecuritySettingsEnabled)
                            {
                                // If any one of the fifteen sync flags differs, all fifteen are
                                // copied from the master in one go and the change is marked for
                                // saving.
                                Trace.WriteLine("Reporting Settings updated in master. Syncing locally...", centralizationLog);
                                localCentralizationSettings.ConfigurationSync.IsAdvancedFilteringEnabled = masterCentralizationSettings.ConfigurationSync.IsAdvancedFilteringEnabled;
                                localCentralizationSettings.ConfigurationSync.IsAttachmentFilteringEnabled = masterCentralizationSettings.ConfigurationSync.IsAttachmentFilteringEnabled;
                                localCentralizationSettings.ConfigurationSync.IsAutoWhitelistEnabled = masterCentralizationSettings.ConfigurationSync.IsAutoWhitelistEnabled;
                                localCentralizationSettings.ConfigurationSync.IsDecompressionEnabled = masterCentralizationSettings.ConfigurationSync.IsDecompressionEnabled;
                                localCentralizationSettings.ConfigurationSync.IsTemplatesEnabled = masterCentralizationSettings.ConfigurationSync.IsTemplatesEnabled;
                                localCentralizationSettings.ConfigurationSync.IsGlobalBLEnabled = masterCentralizationSettings.ConfigurationSync.IsGlobalBLEnabled;
                                localCentralizationSettings.ConfigurationSync.IsGlobalWLEnabled = masterCentralizationSettings.ConfigurationSync.IsGlobalWLEnabled;
                                localCentralizationSettings.ConfigurationSync.IsKeywordFilteringEnabled = masterCentralizationSettings.ConfigurationSync.IsKeywordFilteringEnabled;
                                localCentralizationSettings.ConfigurationSync.IsPersonalWLBLEnabled = masterCentralizationSettings.ConfigurationSync.IsPersonalWLBLEnabled;
                                localCentralizationSettings.ConfigurationSync.IsGeneralSettingsEnabled = masterCentralizationSettings.ConfigurationSync.IsGeneralSettingsEnabled;
                                localCentralizationSettings.ConfigurationSync.IsLocalDomainsEnabled = masterCentralizationSettings.ConfigurationSync.IsLocalDomainsEnabled;
                                localCentralizationSettings.ConfigurationSync.IsAccessControlEnabled = masterCentralizationSettings.ConfigurationSync.IsAccessControlEnabled;
                                localCentralizationSettings.ConfigurationSync.IsPerimeterSmtpServersEnabled = masterCentralizationSettings.ConfigurationSync.IsPerimeterSmtpServersEnabled;
                                localCentralizationSettings.ConfigurationSync.IsAvConfigurationEnabled = masterCentralizationSettings.ConfigurationSync.IsAvConfigurationEnabled;
                                localCentralizationSettings.ConfigurationSync.IsAdvancedEmailSecuritySettingsEnabled = masterCentralizationSettings.ConfigurationSync.IsAdvancedEmailSecuritySettingsEnabled;
                                valuedSettingsUpdated = true;
                            }

                            //General Settings
                            if (localCentralizationSettings.MultiNodeSetup.RemotePort != masterCentralizationSettings.MultiNodeSetup.LocalPort ||                            
                                localCentralizationSettings.MultiNodeSetup.MasterURL != masterCentralizationSettings.MultiNodeSetup.MasterURL)
                            {
                                // The master's LocalPort becomes this slave's RemotePort, the port
                                // it dials. For example, a master LocalPort of 9000 against a
                                // local RemotePort of 8000 sets RemotePort to 9000.
                                Trace.WriteLine("MultiNodeSetup Setting updated in master. Syncing locally...", centralizationLog);
                                localCentralizationSettings.MultiNodeSetup.RemotePort = masterCentralizationSettings.MultiNodeSetup.LocalPort;
                                localCentralizationSettings.MultiNodeSetup.MasterURL = masterCentralizationSettings.MultiNodeSetup.MasterURL;
                                valuedSettingsUpdated = true;
                            }

                            //Verify if the remote hasts exist
                            if (masterCentralizationSettings.QuarantineSettings.Status == CentralizationStatus.None) // Quarantine status None in master, so also update the local status to none.
                            {
                                // Status changes made here do not set valuedSettingsUpdated, so
                                // they reach storage only when another change in this round
                                // triggers the save.
                                localCentralizationSettings.QuarantineSettings.Status = CentralizationStatus.None;
                            }
                            else if (masterCentralizationSettings.QuarantineSettings.RemoteServer != localCentralizationSettings.QuarantineSettings.RemoteServer
                                && !IsLocalMachine(masterCentralizationSettings.QuarantineSettings.RemoteServer)
                                && localCentralizationSettings.QuarantineSettings.Status == CentralizationStatus.LocalHost) // Local is remote in local but the master's status is Local or a different remote host, change to misconfigured
                            {
                                // Chosen only when all three hold: this node hosts quarantine
                                // itself (LocalHost), the master names a different remote server,
                                // and that server is not this machine. For example, local
                                // LocalHost, master pointing at another host, gives MisConfigured.
                                localCentralizationSettings.QuarantineSettings.Status = CentralizationStatus.MisConfigured;
                            }

                            if (masterCentralizationSettings.ReportingSettings.Status == CentralizationStatus.None) // Reporting status None in master, so also update the local status to none.
                            {
                                localCentralizationSettings.ReportingSettings.Status = CentralizationStatus.None;
                            }
                            else if (masterCentralizationSettings.ReportingSettings.RemoteServer != localCentralizationSettings.ReportingSettings.RemoteServer
                                && !IsLocalMachine(masterCentralizationSettings.ReportingSettings.RemoteServer)
                                && localCentralizationSettings.ReportingSettings.Status == CentralizationStatus.LocalHost) // Local is remote in local but the master's status is Local or a different remote host, change to misconfigured
                            {
                                // Same three-part test as for quarantine, applied to the reporting
                                // settings.
                                localCentralizationSettings.ReportingSettings.Status = CentralizationStatus.MisConfigured;
                            }

                            // Runs unless both quarantine and reporting are hosted locally. In
                            // that case the remote port, server and host URL of both are refreshed
                            // from the master.
                            if (localCentralizationSettings.QuarantineSettings.Status != CentralizationStatus.LocalHost ||
                                localCentralizationSettings.ReportingSettings.Status != CentralizationStatus.LocalHost)
                            {
                                //Sync Quarantine Settings
                                if (localCentralizationSettings.QuarantineSettings.RemotePort != masterCentralizationSettings.QuarantineSettings.RemotePort ||
                                    localCentralizationSettings.QuarantineSettings.RemoteServer != masterCentralizationSettings.QuarantineSettings.RemoteServer ||
                                    localCentralizationSettings.QuarantineSettings.HostURL != masterCentralizationSettings.QuarantineSettings.HostURL)
                                {
                                    Trace.WriteLine("Quarantine Settings updated in master. Syncing locally...", centralizationLog);
                                    localCentralizationSettings.QuarantineSettings.RemotePort = masterCentralizationSettings.QuarantineSettings.RemotePort;
                                    localCentralizationSettings.QuarantineSettings.RemoteServer = masterCentralizationSettings.QuarantineSettings.RemoteServer;
                                    localCentralizationSettings.QuarantineSettings.HostURL = masterCentralizationSettings.QuarantineSettings.HostURL;
                                    valuedSettingsUpdated = true;
                                }

                                //Sync Reporting Settings
                                if (localCentralizationSettings.ReportingSettings.RemotePort != masterCentralizationSettings.ReportingSettings.RemotePort ||
                                    localCentralizationSettings.ReportingSettings.RemoteServer != masterCentralizationSettings.ReportingSettings.RemoteServer ||
                                    localCentralizationSettings.ReportingSettings.HostURL != masterCentralizationSettings.ReportingSettings.HostURL)
                                {
                                    Trace.WriteLine("Reporting Settings updated in master. Syncing locally...", centralizationLog);
                                    localCentralizationSettings.ReportingSettings.RemotePort = masterCentralizationSettings.ReportingSettings.RemotePort;
                                    localCentralizationSettings.ReportingSettings.RemoteServer = masterCentralizationSettings.ReportingSettings.RemoteServer;
                                    localCentralizationSettings.ReportingSettings.HostURL = masterCentralizationSettings.ReportingSettings.HostURL;
                                    valuedSettingsUpdated = true;
                                }
                            }
                            // Runs when either service is hosted locally, and then checks both. A
                            // blank remote server on the master resets the matching local status
                            // to None.
                            if (localCentralizationSettings.QuarantineSettings.Status == CentralizationStatus.LocalHost || localCentralizationSettings.ReportingSettings.Status == CentralizationStatus.LocalHost)
                            {
                                if (string.IsNullOrWhiteSpace(masterCentralizationSettings.QuarantineSettings.RemoteServer)) //If the master updates its Remote Quarantine server to null, update our local setting.
                                {
                                    localCentralizationSettings.QuarantineSettings.Status = CentralizationStatus.None;
                                    valuedSettingsUpdated = true;
                                }
                                if (string.IsNullOrWhiteSpace(masterCentralizationSettings.ReportingSettings.RemoteServer)) //If the master updates its Remote Reporting server to null, update our local setting.
                                {
                                    localCentralizationSettings.ReportingSettings.Status = CentralizationStatus.None;
                                    valuedSettingsUpdated = true;
                                }
                            }


                            // The save happens only when a tracked change was made, so a round
                            // with no master changes writes nothing.
                            if (valuedSettingsUpdated)
                            {
                                Trace.WriteLine("Syncing locally...", centralizationLog);
                                SetCentralizationSettings(localCentralizationSettings);
                                Trace.WriteLine("Syncing locally...ok", centralizationLog);
                            }
                        }
                    }
                    catch (Exception ex2)
                    {
                        Trace.WriteLine("Error: syncWithMasterTimer_Elapsed sync - " + ex2, centralizationLog);                       
                    }

                    //Import certificates
                    List<X509Certificate2> trustedCertList = GetCertificates("LANDETROMailEssentials", X509FindType.FindBySubjectName, StoreName.TrustedPeople);
                    // The serial numbers of the certificates already trusted here are sent to the
                    // master so it can return only the certificates this node lacks.
                    List<string> serialNumberList = new List<string>();
                    foreach (X509Certificate2 cert in trustedCertList)
                    {
                        serialNumberList.Add(cert.SerialNumber);
                    }
                    // The master answers with a stream holding a serialized certificate list.
                    Stream stream = configSvc.CheckForNewCertificates(serialNumberList);

                    // The response is copied in 10000-byte chunks until Read returns 0, so the
                    // whole list is in memory before it is deserialized.
                    var certBytes = new MemoryStream();
                    var buffer = new byte[10000];
                    int dataRead = 0;
                    do
                    {
                        dataRead = stream.Read(buffer, 0, buffer.Length);
                        certBytes.Write(buffer, 0, dataRead);
                    }
                    while (dataRead > 0);
                    // The buffer is rewound after writing, because deserialization has to start
                    // from the first byte.
                    certBytes.Position = 0;

                    if (certBytes != null)
                    {
                        using (certBytes)
                        {
                            // The binder makes any type other than the certificate list, a
                            // certificate or a certificate array throw SerializationException,
                            // which the outer catch logs.
                            BinaryFormatter binForm = new BinaryFormatter();
                            binForm.Binder = new CertificateListBinder();
                            certBytes.Seek(0, SeekOrigin.Begin);
                            List<X509Certificate2> newcertList = (List<X509Certificate2>)binForm.Deserialize(certBytes);
                            foreach (X509Certificate2 item in newcertList)
                            {
                                // Each received certificate is installed into the LocalMachine
                                // TrustedPeople store under the shared subject name.
                                Trace.WriteLine("syncWithMasterTimer_Elapsed...Installing certificate: " + item.SerialNumber, centralizationLog);
                                X509CertificateManager.CreateCertificate(item, "LANDETROMailEssentials", X509FindType.FindBySubjectName, StoreName.TrustedPeople, StoreLocation.LocalMachine);

                                // Check if the OS is Windows 2003 or lower... if so... we need to update the trusted issuer store!
                                if (Environment.OSVersion.Version.Major == 5 && Environment.OSVersion.Version.Minor == 2)
                                    X509CertificateManager.CreateCertificate(item, "LANDETROMailEssentials", X509FindType.FindBySubjectName, StoreName.Root, StoreLocation.LocalMachine);
                            }
                        }
                    }                                       
                    // Check if slaves are OK
                    Thread th = new Thread(GetSlavesStatus);
                    // The slave checks run on their own thread, so this handler does not wait for
                    // each slave's channel test. The thread reads the settings itself.
                    th.Start();

                    // && binds tighter than ||, so this reads as: slave and (quarantine local or
                    // reporting local). Once it matches, both registrations are sent, whichever
                    // service matched.
                    if (localCentralizationSettings.MultiNodeSetup.Status == MultiNodeStatus.Slave && localCentralizationSettings.QuarantineSettings.Status == CentralizationStatus.LocalHost ||
                        localCentralizationSettings.MultiNodeSetup.Status == MultiNodeStatus.Slave && localCentralizationSettings.ReportingSettings.Status == CentralizationStatus.LocalHost)
                    {
                        //ensure that we are registered in master
                        configSvc.RegisterAsQuarantineHostNode(WebAddress, localCentralizationSettings.QuarantineSettings.LocalPort);
                        configSvc.RegisterAsReportingHostNode(WebAddress, localCentralizationSettings.ReportingSettings.LocalPort);
                    }

                    if (localCentralizationSettings.MultiNodeSetup.Status == MultiNodeStatus.Master)
                    {
                        // A master writes its current WebAddress into the host entry that GetHost
                        // returns for this machine's DNS host name.
                        localCentralizationSettings.MultiNodeSetup.GetHost(Dns.GetHostName()).URL = WebAddress;
                    }
                    Trace.WriteLine("syncWithMasterTimer_Elapsed...ok", centralizationLog);
                }
            }
            catch (Exception ex)
            {
                // Any failure not caught inside marks the configuration connection as dead until a
                // later round sets it again.
                Trace.WriteLine("Error: syncWithMasterTimer_Elapsed - " + ex, centralizationLog);
                IsConfigurationConnectionAlive = false;
            }
        }
        /// <summary>
        /// On a master, opens a configuration channel to every listed remote host, calls
        /// TestConnection and records the result in that host's IsConnectionAlive flag. The
        /// settings are saved once, at the end, and only if some flag changed value.
        /// </summary>
        void GetSlavesStatus()
        {
            CentralizationObj localCentralizationSettings = GetCentralizationSettings();

            bool hostUpdated = false;
            if (localCentralizationSettings.MultiNodeSetup.Status == MultiNodeStatus.Master)
            {
                foreach (var item in localCentralizationSettings.MultiNodeSetup.HostNames)
                {
                    try
                    {
                        if (!IsLocalMachine(item.Server))
                        {
                            // A host with no server name or a port of "0" counts as unreachable:
                            // the exception goes to the catch below, which marks the host dead.
                            if (String.IsNullOrWhiteSpace(item.Server) || item.ConfigurationPort == "0")
                                throw new Exception("Host settings are not set");

                            // The channel factory is built for the host's server and configuration
                            // port, with the shared certificate name as the expected identity.
                            var configChannelFactory = GetSynchronizedConfigurationChannelFactory(item.Server, item.ConfigurationPort, "LANDETROMailEssentials");
                            Trace.WriteLine(string.Format("Testing Slave [{0}] Config Channel...",item.Server), centralizationLog);
                            // The channel is disposed right after its single TestConnection call.
                            using (var configChannel = configChannelFactory.GetClientChannel())
                            {
                                configChannel.Channel.TestConnection();
                            }
                            // hostUpdated is set only on a change of state. A host that stays
                            // alive causes no save, while one going from dead to alive does.
                            if (!item.IsConnectionAlive)
                                hostUpdated = true;

                            item.IsConnectionAlive = true;   
                            Trace.WriteLine("Testing Slave Config Channel...ok" , centralizationLog);
                        }
                        else
                        {
                            // The local machine is marked alive without any network test.
                            if (!item.IsConnectionAlive)
                                hostUpdated = true;

                            item.IsConnectionAlive = true; // Connection alive because its local
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("Error: syncWithMasterTimer_Elapsed slaves status - " + ex, centralizationLog);
                        if (item.IsConnectionAlive) // Only to update if the connection status is changing...
                            hostUpdated = true;

                        item.IsConnectionAlive = false;   
                    }
                }
            }
            // A single save covers every host whose flag changed in the loop.
            if (hostUpdated)
            {
                Trace.WriteLine("Saving host test changes locally...", centralizationLog);
                SetCentralizationSettings(localCentralizationSettings);
                Trace.WriteLine("Saving host test changes ...ok", centralizationLog);
            }
        }
        #endregion

        #region MultiNode Functions (local)
        
        /// <summary>
        /// A port counts as free only when no active TCP connection uses it as its local port and
        /// no listener is bound to it. Listeners must be checked separately because a port that is
        /// listening but has no connections does not appear among the active connections. The
        /// answer is a snapshot taken at the moment of the call.
        /// </summary>
        public bool IsTCPPortAvailable(int port)
        {
            bool isAvailable = true;
            // Evaluate current system tcp connections. This is the same information provided
            // by the netstat command line application, just in .Net strongly-typed object
            // form.  We will look through the list, and if our port we would like to use
            // in our TcpClient is occupied, we will set isAvailable to false.
            IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            TcpConnectionInformation[] tcpConnInfoArray = ipGlobalProperties.GetActiveTcpConnections();

            isAvailable = tcpConnInfoArray.Where(tcpi => tcpi.LocalEndPoint.Port == port).Count() == 0; // Port not used if no points found!
            isAvailable = isAvailable && ipGlobalProperties.GetActiveTcpListeners().All(ep => ep.Port != port);

            return isAvailable;
        }
        
        /// <summary>
        /// Return the Master if exist or the Localhost parameters if not exist
        /// </summary>
        /// <returns></returns>
        public CentralizationObj GetMasterCentralizationSettings()
        {
            // A slave asks the master's service for its settings, and any other node returns its
            // own. If anything throws, a new default CentralizationObj is returned instead of the
            // exception.
            CentralizationObj centralizationSettings = null;
            try
            {
                CentralizationObj localCentralizationSettings = GetCentralizationSettings();

                if (localCentralizationSettings.MultiNodeSetup.Status == MultiNodeStatus.Slave)
                {
                    var credentials = new NetworkCredential(localCentralizationSettings.MultiNodeSetup.Username, localCentralizationSettings.MultiNodeSetup.Password);
                    var serviceFactory = MultiNodeConfigurationServiceFactory.Openfactory(localCentralizationSettings.MultiNodeSetup.MasterURL, credentials);
                    var configSvcs = serviceFactory.CreateInstance();
                    if (configSvcs == null)
                        throw new InvalidOperationException("Cannot create instance");
                    centralizationSettings = configSvcs.GetCentralizationHost();
                }
                else
                {
                    centralizationSettings = localCentralizationSettings;
                }
            }
            catch (Exception ex)
            {
                if (centralizationSettings == null)
                    centralizationSettings = new CentralizationObj();

                Trace.WriteLine(string.Format("Error: GetMasterCentralizationSettings: {0}", ex), centralizationLog);
            }
            return centralizationSettings;
        }

        /// <summary>
        /// Reports whether a remote quarantine server is configured. A stand-alone node answers
        /// false, a master checks its own RemoteServer, and a slave asks the master. Errors are
        /// logged and give false.
        /// </summary>
        public bool IsQuarantineHostAlreadyExist()
        {
            bool resp = false;
            IMultiNodeConfigurationService configSvc = null;
            try
            {
                CentralizationObj localCentralizationSettings = GetCentralizationSettings();
                switch(localCentralizationSettings.MultiNodeSetup.Status)
                {
                    case MultiNodeStatus.None:
                        break;
                    case MultiNodeStatus.Master:
                        // A non-blank RemoteServer counts as an existing host, while null, empty
                        // or whitespace does not.
                        if (!String.IsNullOrWhiteSpace(localCentralizationSettings.QuarantineSettings.RemoteServer))
                        {
                            resp = true;
                        }
                        break;
                    case MultiNodeStatus.Slave: // If slave we need to check the master, because we are already in a node...
                        var credentials = new NetworkCredential(localCentralizationSettings.MultiNodeSetup.Username, localCentralizationSettings.MultiNodeSetup.Password);
                        var masterUrl = localCentralizationSettings.MultiNodeSetup.MasterURL;
                        var serviceFactory = MultiNodeConfigurationServiceFactory.Openfactory(masterUrl, credentials);
                        configSvc = serviceFactory.CreateInstance();
                        if (configSvc == null)
                            throw new InvalidOperationException("Cannot un-enroll with master");

                        // A slave answers from the master's settings, not its own, so every node
                        // in the group gets the same answer.
                        var masterConfSettings = configSvc.GetCentralizationHost();

                        if (!String.IsNullOrWhiteSpace(masterConfSettings.QuarantineSettings.RemoteServer))
                        {
                            resp = true;
                        }
                        break;
                }              
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: IsQuarantineHostAlreadyExist - " + ex, centralizationLog);
            }

            return resp;
        }

        /// <summary>
        /// Mirrors IsQuarantineHostAlreadyExist for the reporting server, with the same three cases
        /// and false on error.
        /// </summary>
        public bool IsReportingHostAlreadyExist()
        {
            bool resp = false;
            IMultiNodeConfigurationService configSvc = null;
            try
            {
                CentralizationObj localCentralizationSettings = GetCentralizationSettings();
                switch (localCentralizationSettings.MultiNodeSetup.Status)
                {
                    case MultiNodeStatus.None:
                        break;
                    case MultiNodeStatus.Master:
                        if (!String.IsNullOrWhiteSpace(localCentralizationSettings.ReportingSettings.RemoteServer))
                        {
                            resp = true;
                        }
                        break;
                    case MultiNodeStatus.Slave: // If slave we need to check the master, because we are already in a node...
                        var credentials = new NetworkCredential(localCentralizationSettings.MultiNodeSetup.Username, localCentralizationSettings.MultiNodeSetup.Password);
                        var masterUrl = localCentralizationSettings.MultiNodeSetup.MasterURL;
                        var serviceFactory = MultiNodeConfigurationServiceFactory.Openfactory(masterUrl, credentials);
                        configSvc = serviceFactory.CreateInstance();
                        if (configSvc == null)
                            throw new InvalidOperationException("Cannot un-enroll with master");

                        var masterConfSettings = configSvc.GetCentralizationHost();

                        if (!String.IsNullOrWhiteSpace(masterConfSettings.ReportingSettings.RemoteServer))
                        {
                            resp = true;
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: IsReportingHostAlreadyExist - " + ex, centralizationLog);
            }

            return resp;
        }
        #endregion

        #region Certificates funtions
        /// <summary>
        /// Looks only in the LocalMachine Personal store and returns the first match, or null when
        /// nothing matches.
        /// </summary>
        public X509Certificate2 GetCertificate(string subjectName = "LANDETROMailEssentials")
        {
            var result = X509CertificateManager.GetCertificate(subjectName, X509FindType.FindBySubjectName, StoreName.My, StoreLocation.LocalMachine);
            if (result.Count > 0)
                return result[0];
            return null;
        }
        /// <summary>
        /// Returns the manager's full result list, which the sync round uses to collect trusted
        /// serial numbers.
        /// </summary>
        public List<X509Certificate2> GetCertificates(string subjectName = "LANDETROMailEssentials", X509FindType type = X509FindType.FindBySubjectName, StoreName storeName = StoreName.My, StoreLocation location = StoreLocation.LocalMachine)
        {
            var result = X509CertificateManager.GetCertificate(subjectName, type, storeName, location);
            return result;
        }
        /// <summary>
        /// Returns the local certificate as PFX bytes. A certificate that is missing or has no
        /// private key is recreated first, and null is returned if recreation fails. A recoverable
        /// export error triggers one recreation and one retry; any other CryptographicException
        /// reaches the caller.
        /// </summary>
        byte[] GetLocalCertificateBytesForExport(string subjectName = "LANDETROMailEssentials")
        {
            // Unit Tests may mock "GetCertificateForExport" to avoid touching real certificate stores.
            var cert = GetCertificateForExport(subjectName);
            if (cert == null)
            {
                Trace.WriteLine(string.Format("ExchangeMultiNodeCertificates...certificate '{0}' not found. Recreating.", subjectName), centralizationLog);
                cert = RecreateLocalCertificate(subjectName);
            }
            else if (!cert.HasPrivateKey)
            {
                Trace.WriteLine(string.Format("ExchangeMultiNodeCertificates...certificate '{0}' has no private key. Recreating.", subjectName), centralizationLog);
                cert = RecreateLocalCertificate(subjectName);
            }

            if (cert == null)
            {
                Trace.WriteLine(string.Format("ExchangeMultiNodeCertificates...failed to obtain certificate '{0}'.", subjectName), centralizationLog);
                return null;
            }

            try
            {
                // A PFX export includes the private key, which is why a certificate without one is
                // replaced before this point.
                return ExportCertificate(cert, X509ContentType.Pfx);
            }
            catch (CryptographicException ex) when (IsRecoverableCertificateExportException(ex))
            {
                // The retry below is not wrapped in a try, so a second export failure reaches the
                // caller.
                Trace.WriteLine(string.Format("ExchangeMultiNodeCertificates...certificate '{0}' private key cannot be exported ({1}). Recreating.", subjectName, ex.Message), centralizationLog);
                cert = RecreateLocalCertificate(subjectName);
                if (cert == null)
                {
                    Trace.WriteLine(string.Format("ExchangeMultiNodeCertificates...failed to recreate certificate '{0}'.", subjectName), centralizationLog);
                    return null;
                }
                return ExportCertificate(cert, X509ContentType.Pfx);
            }
        }

        /// <summary>
        /// Returns null when no certificate matches, which GetLocalCertificateBytesForExport
        /// handles by recreating it.
        /// </summary>
        internal protected virtual X509Certificate2 GetCertificateForExport(string subjectName)
        {
            // Strong name certificates are stored in Personal store
            return GetCertificate(subjectName);
        }

        /// <summary>
        /// Because it is virtual, an override can make the export throw and so drive the recovery
        /// path in GetLocalCertificateBytesForExport.
        /// </summary>
        internal protected virtual byte[] ExportCertificate(X509Certificate2 certificate, X509ContentType contentType)
        {
            return certificate.Export(contentType);
        }

        /// <summary>
        /// Turns the exception into its HRESULT and accepts only the two key-state codes held in
        /// this class's constants. Null gives false, so the catch filter does not match.
        /// </summary>
        private static bool IsRecoverableCertificateExportException(CryptographicException ex)
        {
            if (ex == null)
            {
                return false;
            }

            int hr = Marshal.GetHRForException(ex);
            return hr == KeyNotValidForUseInSpecifiedStateHResult || hr == KeysetDoesNotExistHResult;
        }

        /// <summary>
        /// Removing first leaves at most the newly created certificate under this subject in the
        /// Personal store. The result may be null, and both callers check for that.
        /// </summary>
        internal protected virtual X509Certificate2 RecreateLocalCertificate(string subjectName)
        {
            // Clean up any stale cert before generating a new one.
            X509CertificateManager.RemoveCertificate(subjectName, X509FindType.FindBySubjectName, StoreName.My, StoreLocation.LocalMachine);
            return X509CertificateManager.CreateCertificate(null, subjectName, X509FindType.FindBySubjectName, StoreName.My, StoreLocation.LocalMachine, true);
        }

        #region WCF Actions
        /// <summary>
        /// Forwards to the certificate manager with the same arguments; by default it replaces an
        /// existing certificate.
        /// </summary>
        public X509Certificate2 CreateCertificate(X509Certificate2 preDefinedCertificate = null, string findValue = "LANDETROMailEssentials", X509FindType type = X509FindType.FindBySubjectName, StoreName storeName = StoreName.My, StoreLocation location = StoreLocation.LocalMachine, bool isRemoveIfExist = true)
        {
            return X509CertificateManager.CreateCertificate(preDefinedCertificate, findValue, type, storeName, location, isRemoveIfExist);
        }
        /// <summary>
        /// Forwards the removal with the same search value, find type, store and location.
        /// </summary>
        public void RemoveCertificate(string findValue = "LANDETROMailEssentials", X509FindType type = X509FindType.FindBySubjectName, StoreName storeName = StoreName.My, StoreLocation location = StoreLocation.LocalMachine)
        {
            X509CertificateManager.RemoveCertificate(findValue, type, storeName, location);
        }
        #endregion
        #endregion

        #region Internal function

        /// <summary>
        /// Builds the quarantine endpoint with the certificate name as its identity and passes it
        /// to the overload that creates the factory.
        /// </summary>
        internal IChannelFactory<IQuarantine> GetQuarantineChannelFactory(string server, string port, string certName = "LANDETROMailEssentials")
        {
            var endpoint = BuildQuarantineEndpointAddress(server, port, certName);
            return GetQuarantineChannelFactory(endpoint, certName);
        }

        private static EndpointAddress BuildQuarantineEndpointAddress(string server, string port, string certName = "LANDETROMailEssentials")
        {
            string address;
            if (port == "0")
                address = string.Format("net.tcp://{0}/Quarantine", server);
            else
                address = string.Format("net.tcp://{0}:{1}/Quarantine", server, port);

            Trace.WriteLine(string.Format("Endpoint: {0}", address), centralizationLog);
            // The DNS identity is the certificate name, so the client expects the service to
            // present an identity with that name, not the host name.
            var endpoint = new EndpointAddress(new Uri(address), new DnsEndpointIdentity(certName), new AddressHeader[0]);
            return endpoint;
        }

        /// <summary>
        /// Same scheme as the quarantine endpoint, with the path /Reporting.
        /// </summary>
        private static EndpointAddress BuildReportingEndpointAddress(string server, string port, string certName = "LANDETROMailEssentials")
        {
            string address;
            if (port == "0")
                address = string.Format("net.tcp://{0}/Reporting", server);
            else
                address = string.Format("net.tcp://{0}:{1}/Reporting", server, port);

            Trace.WriteLine(string.Format("Endpoint: {0}", address), centralizationLog);
            var endpoint = new EndpointAddress(new Uri(address), new DnsEndpointIdentity(certName), new AddressHeader[0]);
            return endpoint;
        }
        #endregion

        /// <summary>
        /// Only lets the certificate list sent by the master be deserialized
        /// </summary>
        private sealed class CertificateListBinder : SerializationBinder
        {
            /// <summary>
            /// Resolves the name as "type, assembly". A name that cannot be resolved gives null,
            /// which matches none of the three allowed types and so throws as well.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = Type.GetType(string.Format("{0}, {1}", typeName, assemblyName));
                if (type == typeof(List<X509Certificate2>) || type == typeof(X509Certificate2) || type == typeof(X509Certificate2[]))
                    return type;

                throw new SerializationException("Unexpected type in certificate list: " + typeName);
            }
        }
    }
}
