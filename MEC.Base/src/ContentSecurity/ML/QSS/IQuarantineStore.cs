using System;
using System.Collections;
using System.Collections.Generic;

namespace ContentSecurity.ML.QSS
{
    /// <summary>The quarantine store, served by the configuration server.</summary>
    public interface IQuarantineStore
    {
        IQuarFilterManager getQuarFilterManager();
        IQuarManageItem getQuarManageItem();
        IQuarInput getQuarInput();
    }

    /// <summary>Saved search filters of the quarantine store and snapshots taken through them.</summary>
    public interface IQuarFilterManager
    {
        void createFilterDef(out IQuarFilterDef filterDef);
        void createFilterDefForMEC(out IQuarFilterDef filterDef, string id);
        void loadFilterDef(string id, out IQuarFilterDef filterDef);
        void saveFilterDef(IQuarFilterDef filterDef);
        void purgeFilterDef(string id);
        IQuarSnapShotFromFilter getQuarSnapShotFromFilter(IQuarFilterDef filterDef, object sortDef, int pageSize);
        /// <summary>Filter id to <see cref="QuarFilterDef"/>.</summary>
        void getFilterDefList(out Hashtable filterDefs);
    }

    /// <summary>A search filter (search folder) the store evaluates.</summary>
    public interface IQuarFilterDef
    {
        string FilterDisplayName { get; set; }
        string SpamFilterDefString { get; set; }
        /// <summary>The item filter (a QuarComplexFilter as XML).</summary>
        string FilterDefString { get; set; }
        bool AutoPurgeEnabled { get; set; }
        int AutoPurgeInterval { get; set; }
        bool RssFeedEnabled { get; set; }
        int RssFeedMaxItems { get; set; }
        int RssFeedUpdateInterval { get; set; }
        bool RssPrivacyGuidEnabled { get; set; }
        string RssPrivacyGuid { get; set; }
    }

    /// <summary>A stored filter definition; system filters are the store's own.</summary>
    [Serializable]
    public class QuarFilterDef : IQuarFilterDef
    {
        /// <summary>The id the store keeps the definition under.</summary>
        public string FilterId { get; set; }
        public string FilterDisplayName { get; set; }
        public string SpamFilterDefString { get; set; }
        public string FilterDefString { get; set; }
        public bool AutoPurgeEnabled { get; set; }
        public int AutoPurgeInterval { get; set; }
        public bool RssFeedEnabled { get; set; }
        public int RssFeedMaxItems { get; set; }
        public int RssFeedUpdateInterval { get; set; }
        public bool RssPrivacyGuidEnabled { get; set; }
        public string RssPrivacyGuid { get; set; }
        public bool SysFilter { get; set; }
    }

    /// <summary>The items a filter selects, in pages.</summary>
    public interface IQuarSnapShotFromFilter
    {
        void getNumPages(ref int numPages);
    }

    /// <summary>Actions on one quarantined item (approval links of notifications).</summary>
    public interface IQuarManageItem
    {
        QSSRESULT approveItem(string itemId);
        QSSRESULT approveItem(string itemId, Hashtable parameters);
        QSSRESULT discardItem(string itemId);
        QSSRESULT resubmitItem(string itemId);
    }

    /// <summary>Sources that feed the store.</summary>
    public interface IQuarInput
    {
        List<string> loadServernames();
    }

    public enum QSSRESULT
    {
        OOK = 0,
        OINVALIDVALUE = 1
    }

    public enum EXPRESSIONOPERATORS
    {
        AND = 0, and = AND,
        or = 1
    }

    public enum FILTEROPERATORS
    {
        equal,
        exactMatch,
        beginsWith,
        greaterEqual,
        less
    }

    /// <summary>Item property names the store filters on.</summary>
    public static class ItemSchema
    {
        public const string PROPNAME_ItemSubject = "ItemSubject";
        public const string PROPNAME_ItemSourceClassId = "ItemSourceClassId";
        public const string PROPNAME_ItemDeliveryTime = "ItemDeliveryTime";
        public const string PROPNAME_ItemDeliveryDatePart = "ItemDeliveryDatePart";
        public const string PROPNAME_ItemServerName = "ItemServerName";
        public const string PROPNAME_ItemScanDirection = "ItemScanDirection";
        public const string PROPNAME_ThreatDetail = "ThreatDetail";
        public const string PROPNAME_ThreatPlugInId = "ThreatPlugInId";
        public const string PROPNAME_ThreatParentPlugInId = "ThreatParentPlugInId";
    }
}
