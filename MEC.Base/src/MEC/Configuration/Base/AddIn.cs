using System;
using System.Collections.Generic;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// A flat set of add-in switches; every flag is false in a new instance.
    /// </summary>
    [Serializable]
    public class OutlookPluginConfigurationSettings
    {
        public int ContextValue { get; set; }
        public bool IsAddDomainToPBLEnabled { get; set; }
        public bool IsAddDomainToPWLEnabled { get; set; }
        public bool IsAddEmailToDiscussionEnabled { get; set; }
        public bool IsAddSenderToPBLEnabled { get; set; }
        public bool IsAddSenderToPWLEnabled { get; set; }
        public bool IsAddToGlobalBLEnabled { get; set; }
        public bool IsAddToGlobalWLEnabled { get; set; }
        public bool IsAddToLegitEnabled { get; set; }
        public bool IsAddToSpamEnabled { get; set; }
        public bool IsLicensed { get; set; }
        public bool IsMoveToInboxEnabled { get; set; }
        public bool IsMoveToJunkEnabled { get; set; }
        public bool IsOutlookContactsToMEPWL { get; set; }
        public bool IsOutlookJunkSettingToME { get; set; }
        public bool IsOverrideOutlookJunkEnabled { get; set; }
        public bool IsShowConsoleButton { get; set; }
    }

    /// <summary>
    /// The counters start as empty dictionaries, not null, so a new instance can be filled without
    /// null checks. Keys use the default case-sensitive comparer.
    /// </summary>
    [Serializable]
    public class OutlookPluginStats
    {
        public Dictionary<string,int> OSCount { get; set; } = new Dictionary<string,int>();
        public Dictionary<string,int> OutlookBitnessCount { get; set; } = new Dictionary<string,int>();
        public Dictionary<string,int> OutlookVersionCount { get; set; } = new Dictionary<string,int>();
        public int TotalBlocklist { get; set; }
        public int TotalHam { get; set; }
        public int TotalSpam { get; set; }
        public int TotalWhitelist { get; set; }
    }
}
