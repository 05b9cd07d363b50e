using System;
using System.Collections.Generic;

namespace MEC.Configuration.Base
{
    [Serializable]
    public class EngineUpdatesObj
    {
        public EngineEnum Engine { get; set; }
        public UpdateStatusMessage Status { get; set; }
        public string Logo { get; set; }
        public LicensingStatus License { get; set; }
        /// <summary>
        /// Null when no update time is known. LastUpdateString is a separate field and is not
        /// derived from it here.
        /// </summary>
        public DateTime? LastUpdate { get; set; }
        public string LastUpdateString { get; set; }
        public bool IsEnabled { get; set; }
    }

    [Serializable]
    public class GenericUpdatesObj
    {
        public bool IsAutoUpdateCheck { get; set; }
        public int Interval { get; set; }
        public bool IsNotifyOnSuccess { get; set; }
        public bool IsNotifyOnFail { get; set; }
        /// <summary>
        /// Nullable, so an attempt that never happened is null rather than DateTime.MinValue.
        /// </summary>
        public DateTime? LastAttempt { get; set; }
        public string CurrentVersion { get; set; }
        public AttempResult LastAttemptResult { get; set; }
    }
}
