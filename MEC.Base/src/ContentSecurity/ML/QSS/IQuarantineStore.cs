using System.Collections;

namespace ContentSecurity.ML.QSS
{
    /// <summary>The quarantine store, served by the configuration server.</summary>
    public interface IQuarantineStore
    {
        IQuarFilterManager getQuarFilterManager();
    }

    /// <summary>Saved search filters of the quarantine store and snapshots taken through them.</summary>
    public interface IQuarFilterManager
    {
        void createFilterDef(out IQuarFilterDef filterDef);
        IQuarSnapShotFromFilter getQuarSnapShotFromFilter(IQuarFilterDef filterDef, object sortDef, int pageSize);
        void getFilterDefList(out Hashtable filterDefs);
    }

    /// <summary>A filter definition the store evaluates.</summary>
    public interface IQuarFilterDef
    {
    }

    /// <summary>The items a filter selects, in pages.</summary>
    public interface IQuarSnapShotFromFilter
    {
        void getNumPages(ref int numPages);
    }

    public enum EXPRESSIONOPERATORS
    {
        AND
    }
}
