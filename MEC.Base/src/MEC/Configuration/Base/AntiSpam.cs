using System;
using System.Collections.Generic;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// In a new instance the keyword lists start empty but Actions is null until assigned, as in
    /// every settings class in this file.
    /// </summary>
    [Serializable]
    public class SpamContentCheckingObj
    {
        public bool IsBlockBody { get; set; }
        public bool IsBlockSubject { get; set; }
        public bool IsMatchWholeWords { get; set; }
        public bool IsScanSendersDisplayNames { get; set; }
        public List<SpamContentCheckingConditionObj> BodyItems { get; set; } = new List<SpamContentCheckingConditionObj>();
        public List<SpamContentCheckingConditionObj> SubjectItems { get; set; } = new List<SpamContentCheckingConditionObj>();
        public GenericActionsObj Actions { get; set; }
    }

    [Serializable]
    public class SpamContentCheckingConditionObj
    {
        /// <summary>
        /// Declaring the two-argument constructor removes the implicit parameterless one, so it is
        /// written out for serializers that create the object before setting its properties.
        /// </summary>
        public SpamContentCheckingConditionObj()
        {
        }

        public SpamContentCheckingConditionObj(bool isNew, string condition)
        {
            IsNew = isNew;
            Condition = condition;
        }

        public bool IsNew { get; set; }
        public string Condition { get; set; }
    }

    [Serializable]
    public class FilterPriorityObj
    {
        public List<FilterObj> Filters { get; set; } = new List<FilterObj>();
    }

    [Serializable]
    public class FilterObj
    {
        public int Id { get; set; }
        public int Priority { get; set; }
        public string Name { get; set; }
        public bool IsMultipleFilterLevels { get; set; }
        /// <summary>
        /// FilterLevelType names only 1 and 5, so a new FilterObj holds 0, which matches no member
        /// until FilterLevel is set.
        /// </summary>
        public FilterLevelType FilterLevel { get; set; }
    }

    [Serializable]
    public class BlocklistObj
    {
        public bool IsEnabled { get; set; }
        public bool IsPersonalizedBlocklistEnabled { get; set; }
        public GenericActionsObj Actions { get; set; }
    }

    [Serializable]
    public class WhitelistObj
    {
        public bool IsGeneralWhitelistEnabled { get; set; }
        public bool IsPersonalizedWhitelistEnabled { get; set; }
        public bool IsAutoWhitelistEnabled { get; set; }
        public bool IsEmailAutoWhitelistEnabled { get; set; }
        public bool IsBodyKeywordWhitelistEnabled { get; set; }
        public bool IsSubjectKeywordWhitelistEnabled { get; set; }
        public bool IsIPWhitelistEnabled { get; set; }
        public int AutoWhitelistLimit { get; set; }
        public bool IsBodyKeywordMatchWhole { get; set; }
        public List<WhitelistKeywordObj> BodyKeywords { get; set; } = new List<WhitelistKeywordObj>();
        public List<WhitelistKeywordObj> SubjectKeywords { get; set; } = new List<WhitelistKeywordObj>();
        /// <summary>
        /// Address and Mask are kept as text; nothing here parses or checks them.
        /// </summary>
        public List<IPWhitelistObj> IPWhiteList { get; set; } = new List<IPWhitelistObj>();
        public GenericActionsObj Actions { get; set; }
    }

    [Serializable]
    public class WhitelistKeywordObj
    {
        public string Keyword { get; set; }
    }

    [Serializable]
    public class IPWhitelistObj
    {
        public int Id { get; set; }
        public string Address { get; set; }
        public string Mask { get; set; }
        public string Description { get; set; }
    }

    [Serializable]
    public class WhitelistBlocklistDomainObj
    {
        public string Email { get; set; }
        public int TotalEntries { get; set; }
    }

    [Serializable]
    public class SenderPolicyFrameworkObj
    {
        /// <summary>
        /// Several level names share one number (Fail and BlockUnverified are both 1), so the
        /// stored value cannot tell which name was meant.
        /// </summary>
        public SenderPolicyBlockLevel SenderPolicyBlockLevel { get; set; }
        public bool IsIPExceptionListActive { get; set; }
        public bool IsEmailExceptionList { get; set; }
        public List<SenderPolicyExceptionObj> IPExceptions { get; set; } = new List<SenderPolicyExceptionObj>();
        public List<SenderPolicyExceptionObj> EmailExceptions { get; set; } = new List<SenderPolicyExceptionObj>();
        public GenericActionsObj Actions { get; set; }
    }

    [Serializable]
    public class SenderPolicyExceptionObj
    {
        public SenderPolicyExceptionObj()
        {
        }

        public SenderPolicyExceptionObj(int id, string item, string description)
        {
            Id = id;
            Item = item;
            Description = description;
        }

        public int Id { get; set; }
        public string Item { get; set; }
        public string Description { get; set; }
    }

    [Serializable]
    public class BayesianAnalysisObj
    {
        public int HAMCount { get; set; }
        public int SpamCount { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsAutoLearn { get; set; }
        public string HAMTokenPath { get; set; }
        public string SpamTokenPath { get; set; }
        public GenericUpdatesObj Updates { get; set; }
        public GenericActionsObj Actions { get; set; }
    }

    [Serializable]
    public class AntiSpamLoggingObj
    {
        public bool IsRotationEnabled { get; set; }
        public LogFileRotationType RotationType { get; set; }
        public LogFileTime LogFileTime { get; set; }
        public int RotationMB { get; set; }
    }

    [Serializable]
    public class DNSServerObj
    {
        public string SpecifiedDNS { get; set; }
        public DNSType DNSType { get; set; }
    }

    [Serializable]
    public class PerimeterSMTPServersObj
    {
        /// <summary>
        /// PerimeterServers (0) limits this to the listed PerimeterSMTPServer entries;
        /// AllPerimeterServers (1) takes all servers.
        /// </summary>
        public PerimeterSMTPRecieveType PerimeterSMTPRecieveType { get; set; }
        public bool IsFilteredByMax { get; set; }
    }

    [Serializable]
    public class PerimeterSMTPServer
    {
        public int Id { get; set; }
        public string Server { get; set; }
        public string Description { get; set; }
    }

    [Serializable]
    public class GeneralObj
    {
        public bool IsEnabledBlockReason { get; set; }
    }

    [Serializable]
    public class PublicFolderScanningObj
    {
        public bool IsExchange2003 { get; set; }
        public bool IsEnabled { get; set; }
        public int Interval { get; set; }
        /// <summary>
        /// Chooses which of the blocks below applies, and MAPI has no block of its own. All three
        /// blocks are created up front, so switching the type never meets a null. The enum starts
        /// at 1, so a new instance holds 0, which is no polling type.
        /// </summary>
        public PublicFolderPollingType PublicFolderPollingType { get; set; }
        public PublicFolderIMAP PublicFolderIMAP { get; set; } = new PublicFolderIMAP();
        public PublicFolderWebDAV PublicFolderWebDAV { get; set; } = new PublicFolderWebDAV();
        public PublicFolderWebServices PublicFolderWebServices { get; set; } = new PublicFolderWebServices();
    }

    [Serializable]
    public class PublicFolderIMAP
    {
        public string Server { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public int Port { get; set; }
        public bool IsUseSSL { get; set; }
    }

    [Serializable]
    public class PublicFolderWebDAV
    {
        public string Server { get; set; }
        public string Domain { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public bool IsUseSSL { get; set; }
        public string URL { get; set; }
    }

    /// <summary>Public-folder access through Exchange Web Services; same settings as WebDAV.</summary>
    [Serializable]
    public class PublicFolderWebServices : PublicFolderWebDAV
    {
    }

    [Serializable]
    public class RemoteCommandsObj
    {
        public bool IsEnabled { get; set; }
        public string SendEmail { get; set; }
        public bool IsSharedPassword { get; set; }
        public string SharedPassword { get; set; }
        public bool IsSecurityBasedOnSenderEmail { get; set; }
        public List<string> Senders { get; set; } = new List<string>();
    }

    [Serializable]
    public class HeaderCheckingObj
    {
        public bool IsBlockMailThatUseLanguage { get; set; }
        public bool IsCheckEmailHeaderContainsEmptyMIMEFrom { get; set; }
        public bool IsCheckEmailHeaderContainsMalformedMIMEFrom { get; set; }
        public bool IsMaximumNumberOfRecipientsLimit { get; set; }
        public bool IsMarkEmailWithDifSMTPMIMETo { get; set; }
        public bool IsMarkEmailWithDifSMTPMIMEFrom { get; set; }
        public bool IsCheckEmailContainsRemoteImagesOnly { get; set; }
        public bool IsCheckEmailContainsIPEncodedAddressed { get; set; }
        public bool IsCheckEmailContainsGIF { get; set; }
        public bool IsCheckEmailContainsAttachSpam { get; set; }
        public bool IsVerifySenderValid { get; set; }
        public bool IsCheckMaximumNumbersAllowedInFrom { get; set; }
        public bool IsCheckEmailSubjectContainsFirstPartOfExcludeList { get; set; }
        public int MaximumNumberOfRecipientsLimit { get; set; }
        public int MinimumHTMLBodySize { get; set; }
        public int MaximumNumbersAllowedInFrom { get; set; }
        public LanguageListBlockingType LanguageListBlockingType { get; set; }
        public List<HeaderCheckingLangauage> Languages { get; set; } = new List<HeaderCheckingLangauage>();
        /// <summary>
        /// Keyed by int, so Dictionary.Add with an existing key throws, while the indexer replaces
        /// the entry.
        /// </summary>
        public Dictionary<int, string> EmailExcludeList { get; set; } = new Dictionary<int, string>();
        public GenericActionsObj Actions { get; set; }
    }

    [Serializable]
    public class HeaderCheckingLangauage
    {
        public HeaderCheckingLangauage()
        {
        }

        public HeaderCheckingLangauage(int id, int groupId)
        {
            Id = id;
            GroupId = groupId;
        }

        public int Id { get; set; }
        public int GroupId { get; set; }
    }

    [Serializable]
    public class NewSendersObj
    {
        public bool CanBeEnabled { get; set; }
        /// <summary>
        /// Property names are what serializers write. Renaming one, including the lower-case
        /// isEnabled, stops data stored under the old name from binding to it.
        /// </summary>
        public bool isEnabled { get; set; }
        public bool isNewSendersExceptionListEnabled { get; set; }
        public List<NewSenderException> NewSenderExceptionList { get; set; } = new List<NewSenderException>();
        public GenericActionsObj Actions { get; set; }
    }

    [Serializable]
    public class NewSenderException
    {
        public NewSenderException()
        {
        }

        public NewSenderException(int id, string email)
        {
            Id = id;
            Email = email;
        }

        public int Id { get; set; }
        public string Email { get; set; }
    }

    [Serializable]
    public class URIDNSBlocklistObj
    {
        public bool IsEnabled { get; set; }
        public List<URIDNS> URIDNSs { get; set; } = new List<URIDNS>();
        public GenericActionsObj Actions { get; set; }
    }

    [Serializable]
    public class IPDNSBlocklistObj
    {
        public bool IsEnabled { get; set; }
        public List<IPDNS> IPDNSs { get; set; } = new List<IPDNS>();
        public GenericActionsObj Actions { get; set; }
    }

    /// <summary>
    /// Has the same fields as IPDNS but is a separate type, so URI and IP block list entries cannot
    /// share one list.
    /// </summary>
    [Serializable]
    public class URIDNS
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public Status Status { get; set; }
        public int Priority { get; set; }
    }

    [Serializable]
    public class IPDNS
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public Status Status { get; set; }
        public int Priority { get; set; }
    }

    [Serializable]
    public class PhishingObj
    {
        public bool IsEnabled { get; set; }
        public bool IsCheckForKeywords { get; set; }
        public GenericUpdatesObj Updates { get; set; }
        public List<string> Keywords { get; set; } = new List<string>();
        public LicensingStatus LicenseStatus { get; set; }
        public GenericActionsObj Actions { get; set; }
    }

    [Serializable]
    public class SpamRazerObj
    {
        public bool IsEnabled { get; set; }
        public bool IsSPFEnabled { get; set; }
        public GenericUpdatesObj Updates { get; set; }
        /// <summary>
        /// A second schedule kept apart from Updates, so the two downloads keep their own interval,
        /// version and last result.
        /// </summary>
        public GenericUpdatesObj SpamscoresettingsUpdates { get; set; }
        public LicensingStatus LicenseStatus { get; set; }
        public GenericActionsObj Actions { get; set; }
    }

    [Serializable]
    public class GreylistObj
    {
        public bool IsEnabled { get; set; }
        public bool IsIPExlude { get; set; }
        public bool IsEmailExlude { get; set; }
        public List<GreyListExclusion> IpExclusions { get; set; } = new List<GreyListExclusion>();
        public List<GreyListExclusion> EmailExclusions { get; set; } = new List<GreyListExclusion>();
        public GenericActionsObj Actions { get; set; }
    }

    [Serializable]
    public class GreyListExclusion
    {
        public GreyListExclusion()
        {
        }

        /// <summary>
        /// Leaves the direction at 0, which is neither sender (1) nor recipient (2).
        /// </summary>
        public GreyListExclusion(string exclusion)
        {
            Exclusion = exclusion;
        }

        public GreyListExclusion(string exclusion, GreyListExclusionDirection direction)
        {
            Exclusion = exclusion;
            GreyListExclusionDirection = direction;
        }

        public string Exclusion { get; set; }
        public GreyListExclusionDirection GreyListExclusionDirection { get; set; }
    }

    [Serializable]
    public class DirectoryHarvestingObj
    {
        public bool IsEnabled { get; set; }
        public int BlockNonExistentNumber { get; set; }
        public DirectoryHarvestingLookupType DirectoryHarvestingLookupType { get; set; }
        public string Server { get; set; }
        public int Port { get; set; }
        public int Version { get; set; }
        public bool IsSLL { get; set; }
        public bool IsAnonymouseBind { get; set; }
        public string BaseDN { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public GenericActionsObj Actions { get; set; }
    }

    [Serializable]
    public class ScanningGroupsManagerObj
    {
        public bool IsAntiSpamEnabled { get; set; }
        public bool IsAntiMalwareEnabled { get; set; }
        public bool IsContentFilteringEnabled { get; set; }
    }
}
