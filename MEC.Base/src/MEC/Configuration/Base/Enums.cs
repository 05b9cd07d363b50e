using System;

namespace MEC.Configuration.Base
{
    // Enums of the configuration server and its clients. Where the files spell one member two
    // ways, each spelling is a name for the same value.

    /// <summary>Multi-node role of this server.</summary>
    public enum MultiNodeStatus
    {
        /// <summary>
        /// All these names are 0. Parsing any of them gives the same value, but ToString on 0 may
        /// return any of them, so compare and store the number, not the name. A switch can use only
        /// one name for each value.
        /// </summary>
        None = 0, NotConfigured = None, Off = None, Disabled = None, Standalone = None, NA = None, NotSet = None, NoOperation = None,
        Master = 1, ControllerNode = Master,
        Slave = 2
    }

    /// <summary>Quarantine/reporting centralisation of this server.</summary>
    public enum CentralizationStatus
    {
        None = 0,
        /// <summary>This server hosts the store for others.</summary>
        Host = 1, CentralServer = Host,
        /// <summary>This server uses the store of a remote host.</summary>
        Joined = 2, LocalHost = Joined, Centralized = Joined, Connected = Joined,
        MisConfigured = 3
    }

    /// <summary>
    /// CentralizationHost counts only OK as alive; every other value reads as not alive.
    /// </summary>
    public enum CentralizedServerStatus { None = 0, OK = 1 }

    /// <summary>User source of the install ("usermode"): SMTP/database users or Active Directory.</summary>
    public enum InstallType
    {
        /// <summary>
        /// Three names share 0 and three share 1, so a stored 0 reads back as whichever name
        /// ToString picks.
        /// </summary>
        AutoDetected = 0, ADO = AutoDetected, Smtp = AutoDetected, Perimeter = AutoDetected,
        ActiveDirectory = 1, LANDETRO = ActiveDirectory, ADBackend = ActiveDirectory,
        DASHBOARD_MANAGEMENT = 2
    }

    /// <summary>
    /// Bit flags combined with |: Quarantine | Reporting is 6, and all five roles together are 31.
    /// Admin's three names differ only in spelling or case.
    /// </summary>
    [Flags]
    public enum Roles
    {
        None = 0,
        Basic = 1,
        Quarantine = 2,
        Reporting = 4,
        RssFeeds = 8,
        Admin = 16, Administrator = Admin, administrator = Admin
    }

    /// <summary>List-server subscriber database (ls_settings.dbtype).</summary>
    public enum DBType { Access = 0, JET = Access, SQL = 1 }

    public enum ImportStatus
    {
        /// <summary>
        /// false_import_in_progress is 0 like None, and Unknown shares 4 with InvalidXML.
        /// </summary>
        None = 0, NotRunning = None, false_import_in_progress = None,
        InProgress = 1, Running = InProgress, Working = InProgress,
        Done = 2, Completed = Done, Finished = Done,
        Fail = 3, Error = Fail, Failed = Fail,
        InvalidXML = 4, Unknown = InvalidXML,
        Cancelled = 5,
        NotFound = 6
    }

    /// <summary>
    /// Values are implicit. An alias repeats the previous number and the next member goes on from
    /// it, so WhiteList and GlobalWhitelist are 3, WhitelistBodyKeyword is 4, and so on up to
    /// ContentFilteringSubject at 10. Inserting a member renumbers everything after it.
    /// </summary>
    public enum ItemInProgress
    {
        ContentCheckingSpamBodyList,
        ContentCheckingSpamSubjectList,
        BlockList,
        WhiteList, GlobalWhitelist = WhiteList,
        WhitelistBodyKeyword,
        WhitelistSubjectKeyword,
        ImpersonationProtectionKeywords, Phising = ImpersonationProtectionKeywords,
        PersonalWhitelist, PersonalWhiteList = PersonalWhitelist,
        PersonalBlacklist, PersonalBlockList = PersonalBlacklist,
        ContentFilteringBody,
        ContentFilteringSubject
    }

    public enum UpdateResults
    {
        URR_Success = 0, Success = URR_Success, UPDATE_SUCCESS = URR_Success,
        URR_Failed = 1, Failure = URR_Failed, UPDATE_ERROR = URR_Failed,
        URR_Success_Delete = 2,
        /// <summary>
        /// The only negative value; a stored number outside -1 to 2 casts to an unnamed value.
        /// </summary>
        URR_OtherError = -1
    }

    /// <summary>DNS block list entry state.</summary>
    public enum Status { Disabled = 0, disable = Disabled, Enabled = 1, enable = Enabled }

    /// <summary>digest.admin_when / recips_when.</summary>
    public enum SpamDigestFrequency { Daily = 0, Weekly = 1, PerWeek = Weekly, Monthly = 2, PerMonth = Monthly }

    public enum SpamDigestWeekFrequency { }

    public enum SpamDigestSendToList { }

    /// <summary>spfmain.rejlevel; each pair of names shares the stored code that reads and writes give it.</summary>
    public enum SenderPolicyBlockLevel
    {
        None = 0, IdentityFail = None,
        Fail = 1, BlockUnverified = Fail,
        Neutral = 2, BlockInvalid = Neutral,
        SoftFail = 3, DoNotBlock = SoftFail
    }

    public enum DirectoryHarvestingLookupType { activeDirectory = 0, AD = activeDirectory, ldap = 1 }

    /// <summary>edt.notperimetersmtp: false = the listed perimeter servers, true = all.</summary>
    public enum PerimeterSMTPRecieveType { PerimeterServers = 0, Manual = PerimeterServers, Enabled = PerimeterServers, AllPerimeterServers = 1 }

    public enum MailMonitoringObjectType { MailAddress = 0, User = 1, USER = User }

    public enum MailMonitoringDirection { }

    /// <summary>ase_plugins.engineid.</summary>
    public enum FilterLevelType { Imapt2 = 1, Deep = Imapt2, Lib = 5 }

    /// <summary>tb_exchenv.modexch as a version.</summary>
    public enum ExchangeVersion { Gateway = 0, Pre2000x64 = 1, E2010 = 4, E2013 = 5 }

    public enum MultiNodeAction
    {
        Add = 0, Added = Add, ADDSTRING = Add,
        Update = 1, Modified = Update,
        Delete = 2, Deleted = Delete
    }

    public enum Module { m_Templates, Antispam, GeneralSettings, Autoupdate, PluginGroup, LocalDomains, UserManagement }

    /// <summary>
    /// Bitdefender is the same value as BitDefender (2), so SpamRazer is 3 and Bayesian is 5.
    /// </summary>
    public enum EngineEnum { Avira, Sophos, BitDefender, Bitdefender = BitDefender, SpamRazer, AntiPhishing, Bayesian }

    /// <summary>
    /// Numbered implicitly from 0, with each alias repeating its member's number, so
    /// LastAttempt_Valid is 3 and Unknown_status_message_returned is 12.
    /// </summary>
    public enum UpdateStatusMessage
    {
        UnLicensed,
        Updating, Applying_update_in_progress = Updating,
        Downloading, Downloading_in_progress = Downloading,
        LastAttempt_Valid,
        LastAttempt_Invalid,
        Purchase_or_Renew_LANDETROSoftwareMaintenance,
        Disabled,
        Downloading_completed,
        Applying_update_completed,
        No_updates_currently_in_progress,
        No_updates_currently_in_progress_last_update_failed,
        No_updates_currently_in_progress_last_update_succeeded,
        Unknown_status_message_returned
    }

    public enum LicensingStatus
    {
        Invalid = 0, unlicensed = Invalid,
        Valid = 1, Licensed = Valid, licensed = Valid,
        TrialLicense = 2,
        LicenseDisabled = 3,
        notSubscribed = 4,
        subscribed = 5
    }

    /// <summary>
    /// Numbered differently from LicensingStatus: not_subscribed is 5 here but 4 there, and 5 there
    /// is subscribed. Convert between the two by name, not by casting.
    /// </summary>
    public enum EngineLicenseStatus
    {
        InvalidKey = 0, Invalid = InvalidKey,
        FullyLicensed = 1, licensed = FullyLicensed,
        NotLicensed = 2, not_licensed = NotLicensed,
        InEvaluation = 3,
        EvaluationExpired = 4, Expired = EvaluationExpired,
        not_subscribed = 5,
        subscribed = 6,
        InvalidLicenseControlGuard = 7
    }

    public enum LicenseType
    {
        Invalid = 0,
        AntiSpamOnly = 1, AntiSpam = AntiSpamOnly, AntiSpamPack = AntiSpamOnly,
        EmailSecurityOnly = 2, EmailSecurity = EmailSecurityOnly,
        BothAntiSpamEmailSecurity = 3, FullVersion = BothAntiSpamEmailSecurity, WholeProductPack = BothAntiSpamEmailSecurity,
        WholeProductExpiringPack = 4,
        // Editions as the usage report names them.
        v_8_11_0 = 5,
        v_9_0_0 = 6,
        v_9_0_0_Complete_Business_Edition = 7
    }

    /// <summary>au_profiles.lastattemptresult.</summary>
    public enum AttempResult { Success = 0, Valid = Success, Warnings = 1, Failed = 2, Invalid = Failed, Undetermined = 3, NoConnection = 4 }

    /// <summary>Dashboard statistics period.</summary>
    public enum REFRESH { DAILY, EVERY_HOUR, EVERY_2_HOURS, WEEKELY }

    public enum DisclaimerType { User = 0, Domain = 1 }
    public enum DisclaimerPosition { }
    public enum DisclaimerEncoding { }

    public enum LogFileRotationType { NewLog = 0, Size = 1 }
    public enum LogFileTime { Weekly = 0, Monthly = 1, Fortnightly = 2 }
    public enum DNSType { AutomaticDNS, SpecifiedDNS }
    /// <summary>pf_config.select_pf.</summary>
    public enum PublicFolderPollingType { MAPI = 1, IMAP = 2, WebDAV = 3, WebServices = 4 }
    public enum LanguageListBlockingType { ExcludeListContainsLanguagesAllowedToBeSent, BlockEmailsInsteadofIncludeList }
    /// <summary>
    /// Starts at 1, so a default 0 is neither sender nor recipient.
    /// </summary>
    public enum GreyListExclusionDirection { sender = 1, recipient = 2 }
    public enum ActionType { Ignore, Delete, SendToQuarantineNotifyRecipient }
    public enum ActionTagType { AddXHeader, BeginningOfSubject, EndOfSubject }
    public enum ActionDeliveryType { ExchangeMailbox, IMAPv4Folder, MSPublicFolder }
    /// <summary>dledb.dbbackend.</summary>
    public enum ReportingDatabaseType { SQLServer = 1, Firebird = 2 }
    /// <summary>
    /// Where mail the gateway quarantines ends up: in its own quarantine (0), or passed through
    /// to Microsoft 365's quarantine (SCANACTION.MS365_PASSTHROUGH_QUARANTINE).
    /// </summary>
    public enum Ms365QuarantineMode { Gateway = 0, PassThrough = 1 }
    public enum ClientAccessResult { Success, Failure }
    public enum ClientAccessCountIncrementer { Whitelist, Blocklist, Spam, Ham }

    /// <summary>Names of the licence service's properties, read through GetLicenseProperty.</summary>
    public enum LicenseProperty
    {
        CurrentUsers, LicensedUsers, IsAboveUserLimit, IsGracePeriodExpired, GracePeriodExpiryDate, LastCountedTime,
        IsEvaluation, IsEvaluationExpired, EvaluationDaysLeft, ExpiryDate, EvaluationPeriod, IsAboutToExpire,
        IsPartialEvaluation, IsPartialEvaluationExpired, PartialEvaluationDaysLeft, IsExtendedEvaluation,
        IsProductUnlicensed, IsAntiMalwareUnlicensed, IsAntiSpamUnlicensed, IsSubscribed, SubscriptionExpiry,
        SubscriptionDaysLeft, IsSubscriptionPardoned, SubscriptionPardonPeriod, SubscriptionPardonExpiry,
        SubscriptionPardonDaysLeft, IsNFR, InstallDateTime, PurchasedDate, ProductId, ProductKey, ProductEdition
    }

    // Dashboard log of one scanned message (the monitoring plug-in -> RemotingHelper.InsertLogItem).
    public enum SCANRESULT { CLEAN = 0, SPAM = 1, VIRUS_FOUND = 2, ANALYSIS_FAIL = 3, BUD_USER_QUARANTINE = 4, BUD_RECIPIENTS_REMOVED = 5 }
    /// <summary>
    /// Only 2 is named; other stored numbers still cast to this type but have no name.
    /// </summary>
    public enum SCANDIRECTION { OUTGOING = 2 }
    /// <summary>
    /// Bit flags, so one value can hold several actions: BLOCK | PROP_QUARANTINE is 3.
    /// </summary>
    [Flags]
    public enum SCANACTION { NO_ACTION = 0, BLOCK = 1, PROP_QUARANTINE = 2, ENCRYPT = 4, MS365_PASSTHROUGH_QUARANTINE = 8 }
    public enum SCANACTIONCAT { NO_ACTION = 0, CLEAN = 1, QUARANTINE = 2, DELETE = 3 }
    /// <summary>Module that decided a message's result; -1 when none.</summary>
    public enum SCANMODULE { }

    /// <summary>Plug-in groups the quarantine pages test for.</summary>
    public enum GroupedPlugin { SpamSubject, Blacklist, WhiteList, Virus, Spam, AttachmentControl, ContentFilter, Extensions, AntiSpam, WhitelistIntegrationUtility }
}
