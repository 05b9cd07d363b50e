using System;
using System.Collections.Generic;
using System.Linq;

namespace MEC.Configuration.Base
{
    [Serializable]
    public class CentralizationObj
    {
        public ConfigurationSyncObj ConfigurationSync { get; set; } = new ConfigurationSyncObj();
        public MultiNodeSetupObj MultiNodeSetup { get; set; } = new MultiNodeSetupObj();
        public CentralizationSettingsObj QuarantineSettings { get; set; } = new CentralizationSettingsObj();
        public CentralizationSettingsObj ReportingSettings { get; set; } = new CentralizationSettingsObj();
    }

    [Serializable]
    public class ConfigurationSyncObj
    {
        public bool IsAdvancedFilteringEnabled { get; set; }
        public bool IsAttachmentFilteringEnabled { get; set; }
        public bool IsAutoWhitelistEnabled { get; set; }
        public bool IsDecompressionEnabled { get; set; }
        public bool IsGlobalBLEnabled { get; set; }
        public bool IsGlobalWLEnabled { get; set; }
        public bool IsKeywordFilteringEnabled { get; set; }
        public bool IsPersonalWLBLEnabled { get; set; }
        public bool IsGeneralSettingsEnabled { get; set; }
        public bool IsLocalDomainsEnabled { get; set; }
        public bool IsAccessControlEnabled { get; set; }
        public bool IsPerimeterSmtpServersEnabled { get; set; }
        public bool IsAvConfigurationEnabled { get; set; }
        public bool IsAdvancedEmailSecuritySettingsEnabled { get; set; }
        public bool IsTemplatesEnabled { get; set; }
    }

    [Serializable]
    public class CentralizationSettingsObj
    {
        public CentralizationStatus Status { get; set; }
        /// <summary>
        /// The ports are kept as strings; nothing here checks that they are numeric.
        /// </summary>
        public string LocalPort { get; set; }
        public string RemotePort { get; set; }
        public string RemoteServer { get; set; }
        public string HostURL { get; set; }
    }

    [Serializable]
    public class CentralizationHost
    {
        public CentralizationHost()
        {
        }

        public CentralizationHost(string url, string quarantinePort, string reportingPort, string configurationPort, CentralizedServerStatus status)
        {
            URL = url;
            QuarantinePort = quarantinePort;
            ReportingPort = reportingPort;
            ConfigurationPort = configurationPort;
            // Only OK (1) marks the host alive; None and any unnamed value give false. The status
            // itself is not kept.
            IsConnectionAlive = status == CentralizedServerStatus.OK;
        }

        public string URL { get; set; }

        /// <summary>The host name of URL (URL itself when it is not an absolute URI).</summary>
        public string Server
        {
            get
            {
                Uri uri;
                return Uri.TryCreate(URL, UriKind.Absolute, out uri) ? uri.Host : URL;
            }
        }
        public string QuarantinePort { get; set; }
        public string ReportingPort { get; set; }
        public string ConfigurationPort { get; set; }
        public bool IsConnectionAlive { get; set; }
    }

    [Serializable]
    public class MultiNodeSetupObj
    {
        public MultiNodeStatus Status { get; set; }
        public List<CentralizationHost> HostNames { get; set; } = new List<CentralizationHost>();
        public string LocalPort { get; set; }
        public string RemotePort { get; set; }
        public string MasterURL { get; set; }
        public string MasterServer { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }

        /// <summary>The listed host whose server is <paramref name="server"/> (case-insensitive), or null.</summary>
        public CentralizationHost GetHost(string server)
        {
            // Matches on the host name taken from URL, so a full URL and a bare name for the same
            // host both match. With duplicates the first listed host wins, and a null server
            // matches hosts whose Server is null.
            return HostNames.FirstOrDefault(host => string.Equals(host.Server, server, StringComparison.OrdinalIgnoreCase));
        }

        public bool IsHostNameExist(string server)
        {
            return GetHost(server) != null;
        }
    }
}
