using System;
using System.Collections.Generic;

namespace MEC.Configuration.Base
{
    [Serializable]
    public class ReportingConfigurationObj
    {
        public ReportingDatabaseType ReportingDatabaseType { get; set; }
        public string FirebirdPath { get; set; }
        public string SQLServer { get; set; }
        public string Database { get; set; }
        public string SQLUser { get; set; }
        public string SQLPassword { get; set; }
        public int RetentionPeriod { get; set; }
    }

    [Serializable]
    public class VSAPIObj
    {
        public bool IsEnabled { get; set; }
        public bool IsBackgroundScanningEnabled { get; set; }
        public bool IsProactiveScanningEnabled { get; set; }
        public bool IsReloadNow { get; set; }
    }

    [Serializable]
    public class TemplateName
    {
        public string Name { get; set; }
    }

    [Serializable]
    public class DashboardEmailStatsObj
    {
        /// <summary>
        /// The five point lists start empty. FailedCount is a single total, not a list of points.
        /// </summary>
        public List<DashboardEmailCategoryStatsObj> ContentFilteringPoints { get; set; } = new List<DashboardEmailCategoryStatsObj>();
        public List<DashboardEmailCategoryStatsObj> LegitimatePoints { get; set; } = new List<DashboardEmailCategoryStatsObj>();
        public List<DashboardEmailCategoryStatsObj> MalwarePoints { get; set; } = new List<DashboardEmailCategoryStatsObj>();
        public List<DashboardEmailCategoryStatsObj> ProcessedPoints { get; set; } = new List<DashboardEmailCategoryStatsObj>();
        public List<DashboardEmailCategoryStatsObj> SpamPoints { get; set; } = new List<DashboardEmailCategoryStatsObj>();
        public int FailedCount { get; set; }
    }

    [Serializable]
    public class DashboardEmailCategoryStatsObj
    {
        /// <summary>
        /// Declaring the other constructor removes the implicit one. This keeps new
        /// DashboardEmailCategoryStatsObj() working, along with serializers that need a
        /// parameterless constructor.
        /// </summary>
        public DashboardEmailCategoryStatsObj()
        {
        }

        /// <summary>
        /// Only Date is set, and Count starts at 0.
        /// </summary>
        public DashboardEmailCategoryStatsObj(DateTime date)
        {
            Date = date;
        }

        public DateTime Date { get; set; }
        public int Count { get; set; }
    }
}
