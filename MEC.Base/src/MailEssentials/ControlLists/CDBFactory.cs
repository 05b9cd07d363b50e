using System;
using System.Configuration;
using MailEssentials.ControlLists.AWL;
using MailEssentials.ControlLists.ContentFiltering.ContentChecking;
using MailEssentials.ControlLists.GBL;
using MailEssentials.ControlLists.GWL;
using MailEssentials.ControlLists.PerimeterSmtp;
using MailEssentials.ControlLists.Personal.Blacklist;
using MailEssentials.ControlLists.Personal.Whitelist;
using MEC.Configuration.Base;

namespace MailEssentials.ControlLists
{
    /// <summary>
    /// Who works on the lists; it picks the store the handlers open.
    /// </summary>
    public enum SetupType
    {
        Standalone = 0,
        MultiNodeSetup,
        SubNodeSetup,
        ManagementServer,
        MEDataCollection,
        Firebird,
        PROVIDER_MEGUI,
        Quarantine_WebSite
    }

    /// <summary>
    /// Kinds of list entries (two spellings of each).
    /// </summary>
    public enum EmailType
    {
        /// <summary>One address.</summary>
        Email = 0,
        EmailGregexSpecified = Email,
        /// <summary>A pattern on the local part.</summary>
        WildcardLocalPart = 1,
        EmailRegexSpecified = WildcardLocalPart,
        /// <summary>A whole domain.</summary>
        WildcardDomain = 2,
        DomainSpecified = WildcardDomain
    }

    /// <summary>
    /// Hands out the list handlers for one setup type; each handler opens its store on Init.
    /// </summary>
    public class CDBFactory
    {
        private readonly SetupType setupType;

        public CDBFactory() : this(SetupType.Standalone)
        {
        }

        public CDBFactory(SetupType setupType)
        {
            this.setupType = setupType;
        }

        public CGBL_DBHandler GetGlobalBlacklistDB() { return new CGBL_DBHandler(setupType); }
        public CPBL_DBHandler GetPersonalBlacklistDB() { return new CPBL_DBHandler(setupType); }
        public CGWL_DBHandler GetGlobalWhitelistDB() { return new CGWL_DBHandler(setupType); }
        public CPWL_DBHandler GetPersonalWhitelistDB() { return new CPWL_DBHandler(setupType); }
        public CAWL_DBHandler GetAutoWhitelistDB() { return new CAWL_DBHandler(setupType); }
        public CPerSmtp_DBHandler GetPerimeterSmtpServerDB() { return new CPerSmtp_DBHandler(setupType); }
        public CContCheck_DBHandler GetKeywordFilteringDB() { return new CContCheck_DBHandler(setupType); }
        public SmtpUser.CSmtpUser_DBHandler GetSmtpUserDB() { return new SmtpUser.CSmtpUser_DBHandler(setupType); }
        public AntiVirus.CVirusScan_DBHandler<AntiVirusRules.VirusScan> GetVirusScanDB() { return new AntiVirus.CVirusScan_DBHandler<AntiVirusRules.VirusScan>(setupType); }
        public AntiVirus.CVirusScan_DBHandler<AntiVirusRules.VirusScanList> GetVirusScanListDB() { return new AntiVirus.CVirusScan_DBHandler<AntiVirusRules.VirusScanList>(setupType); }
    }

    /// <summary>
    /// The role of this machine, from the setting MachineRole (a SetupType name); Standalone
    /// when unset.
    /// </summary>
    public static class MachineRole
    {
        public static SetupType CurrentMachineRole
        {
            get
            {
                string role = ConfigurationManager.AppSettings["MachineRole"];
                return string.IsNullOrEmpty(role) ? SetupType.Standalone : (SetupType)Enum.Parse(typeof(SetupType), role, true);
            }
        }
    }
}
