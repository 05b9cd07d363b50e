using System;

namespace MEC.Configuration.Model
{
    public class EmailStatsModel
    {
        
        public DateTime MinimumDate { get; set; }
        public DateTime MaximumDate { get; set; }
        public int Points { get; set; }
        public TimeSpan Discrepancy { get; set; }
    }

    public enum ControlRecordCacheType
    {
        /// <summary>
        /// Hour is 0, so an unset value means Hour.
        /// </summary>
        Hour,
        Day
    }
}
