using System;
using System.Collections.Generic;

namespace MEC.Configuration.Base
{
    [Serializable]
    public class SharedSettingsObj
    {
        public string AdministratorEmail { get; set; }
        public bool IsEnableProxy { get; set; }
        public string ProxyServer { get; set; }
        public int ProxyPort { get; set; }
        public bool IsEnableProxyAuthentication { get; set; }
        public string ProxyUsername { get; set; }
        public string ProxyPassword { get; set; }
        /// <summary>
        /// Both start non-null for a new object.
        /// </summary>
        public List<SharedSettingsDomainsObj> LocalDomains { get; set; } = new List<SharedSettingsDomainsObj>();
        public ScanningGroupsManagerObj SharedGroupsManager { get; set; } = new ScanningGroupsManagerObj();
    }

    [Serializable]
    public class SharedSettingsDomainsObj
    {
        public string Domain { get; set; }
        public string Description { get; set; }
        public int Id { get; set; }
    }

    [Serializable]
    public class MELocalDomain
    {
        public int ID { get; set; }
        public string Entry { get; set; }
        public string Description { get; set; }
        public bool DkimEnabled { get; set; }
        public string DkimPrivateKeyStore { get; set; }
        public string DkimPrivateKeyInfo { get; set; }
        public string DkimCertificateName { get; set; }
        public int DkimSignatureTtl { get; set; }
        public bool DkimHeadersFrom { get; set; }
        public bool DkimHeadersTo { get; set; }
        public bool DkimHeadersSubject { get; set; }
        public bool DkimHeadersDate { get; set; }
        public bool DkimHeadersMessageId { get; set; }
    }

    [Serializable]
    public class GenericActionsObj
    {
        public string LogPath { get; set; }
        public bool IsLog { get; set; }
        public bool IsSaveToSpecifiedFolder { get; set; }
        public string SaveToSpecifiedFolder { get; set; }
        public bool IsSendToEmail { get; set; }
        public string SendToEmail { get; set; }
        public bool IsTagEmailWithText { get; set; }
        public string TagEmailWithText { get; set; }
        public string ExchangeMailboxSubfolder { get; set; }
        public bool IsAppendBlockReasonToSubject { get; set; }
        public bool IsDeliverEmailToMailbox { get; set; }
        public ActionType ActionType { get; set; }
        public ActionTagType ActionTagType { get; set; }
        public ActionDeliveryType ActionDeliveryType { get; set; }
    }

    [Serializable]
    public class AntiSpoofingObj
    {
        public bool IsEnabled { get; set; }
        public bool RunningInSmtpMode { get; set; }
        public bool IsPermServerEnabled { get; set; }
        public bool IsAllowAuthenticatedConnections { get; set; }
        /// <summary>
        /// Unlike the lists below, this starts null and must be created before use.
        /// </summary>
        public GenericActionsObj Actions { get; set; }
        public List<IpPermiterServer> Ips { get; set; } = new List<IpPermiterServer>();
        /// <summary>
        /// This holds ints, the same type as IpPermiterServer.Id.
        /// </summary>
        public List<int> DeletedIps { get; set; } = new List<int>();
    }

    [Serializable]
    public class IpPermiterServer
    {
        /// <summary>
        /// Declaring the three-argument constructor removes the implicit one. This keeps
        /// parameterless creation, which serializers may need.
        /// </summary>
        public IpPermiterServer()
        {
        }

        public IpPermiterServer(int id, string ipAddress, string description)
        {
            Id = id;
            IpAddress = ipAddress;
            Description = description;
        }

        public int Id { get; set; }
        public string IpAddress { get; set; }
        public string Description { get; set; }
    }

    [Serializable]
    public class ImportStatusObj
    {
        public ImportStatusObj()
        {
        }

        /// <summary>
        /// Nothing checks processedItems against numberOflines. A reader dividing them must handle
        /// a zero total and a count above the total.
        /// </summary>
        public ImportStatusObj(ImportStatus currentStatus, int processedItems, int numberOflines)
        {
            CurrentStatus = currentStatus;
            ProcessedItems = processedItems;
            NumberOflines = numberOflines;
        }

        public ImportStatus CurrentStatus { get; set; }
        public int ProcessedItems { get; set; }
        public int NumberOflines { get; set; }
    }

    [Serializable]
    public class ContCheckSubBodyObj
    {
        public ContCheckSubBodyObj()
        {
        }

        public ContCheckSubBodyObj(string parentId, string word, string operand)
        {
            ParentId = parentId;
            Word = word;
            Operand = operand;
        }

        public string ParentId { get; set; }
        public string Word { get; set; }
        /// <summary>
        /// This Operand is a string, while the Operand of CCBody and CCSubject is an int.
        /// Converting between them is left to callers.
        /// </summary>
        public string Operand { get; set; }
    }

    [Serializable]
    public class ExchangeInfoObj
    {
        public string Id { get; set; }
        /// <summary>
        /// ExchangeVersion reads this value. 0 gives Gateway, and anything below 3, negatives
        /// included, gives Pre2000x64. Higher values are cast directly, so 5 becomes
        /// (ExchangeVersion)5 whether or not a member is named for it.
        /// </summary>
        public int ModExch { get; set; }
        public int ModRole { get; set; }
        public bool IsMailboxServer { get; set; }
        public bool IsHubTransportServer { get; set; }
        public bool IsEdgeServer { get; set; }
        public bool IsUnifiedMessagingServer { get; set; }
        public bool IsClientAccessServer { get; set; }
        public bool MoveToExchangeFodlerEnabled { get; set; }

        /// <summary>Version from ModExch: 0 no Exchange, 1-2 before the 64-bit versions, otherwise ModExch itself.</summary>
        public ExchangeVersion ExchangeVersion => ModExch == 0 ? ExchangeVersion.Gateway : ModExch < 3 ? ExchangeVersion.Pre2000x64 : (ExchangeVersion)ModExch;
    }

    /// <summary>Settings sent to the other nodes of a multi-node setup.</summary>
    public static class GeneralSettings
    {
        [Serializable]
        public class Antispam
        {
            /// <summary>
            /// This is an int, not a bool, and nothing here limits it to 0 and 1. Readers should
            /// not assume only those values.
            /// </summary>
            public int IsEnabled { get; set; }
        }

        [Serializable]
        public class GeneralSettingsSync
        {
            public string AdministratorEmail { get; set; }
            public string Serial { get; set; }
        }

        [Serializable]
        public class Autoupdate
        {
            /// <summary>
            /// Like Antispam.IsEnabled, this and the next flag are ints that are not limited to 0
            /// and 1.
            /// </summary>
            public int IsProxyEnabled { get; set; }
            public int IsProxyAuthenticationEnabled { get; set; }
            public string ProxyServer { get; set; }
            public string ProxyUsername { get; set; }
            public string ProxyPassword { get; set; }
            public int ProxyPort { get; set; }
        }

        [Serializable]
        public class PluginGroup
        {
            public string ID { get; set; }
            /// <summary>
            /// Like Antispam.IsEnabled, this is an int flag that is not limited to 0 and 1.
            /// </summary>
            public int IsEnabled { get; set; }
        }
    }

    /// <summary>Licences of the third-party components (component_license.xml).</summary>
    [Serializable]
    public class ThirdPartyLicenseListObj
    {
    }

    /// <summary>Keyword-filtering entries as the keyword list store takes them.</summary>
    public static class ContentFilteringRules
    {
        /// <summary>
        /// CCBody has the same members as CCSubject but is a distinct type. Code that takes one
        /// does not accept the other.
        /// </summary>
        [Serializable]
        public class CCBody
        {
            public string Words { get; set; }
            public int Operand { get; set; }
            public string RuleDisplayName { get; set; }
        }

        [Serializable]
        public class CCSubject
        {
            public string Words { get; set; }
            public int Operand { get; set; }
            public string RuleDisplayName { get; set; }
        }
    }
}
