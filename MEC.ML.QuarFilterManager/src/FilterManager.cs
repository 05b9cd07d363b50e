using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ContentSecurity.ML.Quar;
using ContentSecurity.ML.QSS;
using MEC.Configuration.Base;

namespace MEC.ML.QuarFilterManager
{
    /// <summary>
    /// The quarantine pages' view of the quarantine store (reached through RemotingActivator):
    /// spam snapshots of a search folder or a search, folder definitions, and the item counts
    /// of every search folder. A search folder's item filter selects malware items, its spam
    /// filter spam items.
    /// </summary>
    public class FilterManager
    {
        private static readonly object countLock = new object();
        // One count at a time for the whole site: the pages create a FilterManager per request.
        private static Task<List<SearchFolderCount>> counting;

        private static IQuarFilterManager Store()
        {
            var store = (IQuarantineStore)new RemotingActivator().GetObject(typeof(IQuarantineStore));
            return store.getQuarFilterManager();
        }

        /// <summary>The spam items of a search folder.</summary>
        public IQuarSnapshot GetSnapshot(string filterId, int pageSize)
        {
            return GetSnapshotWithXML(GetFilterDefinition(filterId).SpamFilterDefString, pageSize);
        }

        /// <summary>The spam items a FilterDefinitionXML search selects.</summary>
        public IQuarSnapshot GetSnapshotWithXML(string xml, int pageSize)
        {
            return Count(Store(), null, xml, pageSize);
        }

        public IQuarFilterDef GetFilterDefinition(string filterId)
        {
            IQuarFilterDef filterDef;
            Store().loadFilterDef(filterId, out filterDef);
            return filterDef;
        }

        /// <summary>True when the quarantine store answers.</summary>
        public bool CheckESEDatabase()
        {
            try
            {
                Hashtable filterDefs;
                Store().getFilterDefList(out filterDefs);
                return filterDefs != null;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("error: CheckESEDatabase: " + ex, "QuarantineUI");
                return false;
            }
        }

        /// <summary>
        /// Lists the search folders (counts 0) and starts counting their items in the background.
        /// </summary>
        public void TriggerFullFolderCount(ref List<SearchFolderCount> customFolders, ref List<SearchFolderCount> defaultFolders)
        {
            IQuarFilterManager store = Store();
            Hashtable filterDefs;
            store.getFilterDefList(out filterDefs);
            var folders = filterDefs.Values.Cast<QuarFilterDef>().Select(f => new SearchFolderCount
            {
                FolderID = f.FilterId,
                FolderName = f.FilterDisplayName,
                AutoPurgeEnabled = f.AutoPurgeEnabled,
                AutoPurgeInterval = f.AutoPurgeInterval
            }).ToList();
            Split(folders, filterDefs, ref customFolders, ref defaultFolders);
            lock (countLock)
            {
                counting = Task.Run(() =>
                {
                    foreach (SearchFolderCount folder in folders)
                    {
                        var filterDef = (QuarFilterDef)filterDefs[folder.FolderID];
                        folder.MalwareCount = string.IsNullOrEmpty(filterDef.FilterDefString) ? 0 : Count(store, filterDef.FilterDefString, null, 1).TotalItems;
                        folder.SpamCount = string.IsNullOrEmpty(filterDef.SpamFilterDefString) ? 0 : Count(store, null, filterDef.SpamFilterDefString, 1).TotalItems;
                    }
                    return folders;
                });
            }
        }

        /// <summary>
        /// When the count started by TriggerFullFolderCount is done, fills the lists with its
        /// result and returns true. A failed count is reported once and leaves the lists as they are.
        /// </summary>
        public bool IsFolderCounterReady(ref List<SearchFolderCount> customFolders, ref List<SearchFolderCount> defaultFolders)
        {
            Task<List<SearchFolderCount>> task;
            lock (countLock)
                task = counting;
            if (task == null || !task.IsCompleted)
                return false;
            if (task.IsFaulted)
            {
                System.Diagnostics.Trace.WriteLine("error: folder count: " + task.Exception, "QuarantineUI");
                return true;
            }
            Hashtable filterDefs;
            Store().getFilterDefList(out filterDefs);
            Split(task.Result, filterDefs, ref customFolders, ref defaultFolders);
            return true;
        }

        private static void Split(List<SearchFolderCount> folders, Hashtable filterDefs, ref List<SearchFolderCount> customFolders, ref List<SearchFolderCount> defaultFolders)
        {
            customFolders = new List<SearchFolderCount>();
            defaultFolders = new List<SearchFolderCount>();
            foreach (SearchFolderCount folder in folders)
            {
                var filterDef = filterDefs[folder.FolderID] as QuarFilterDef;
                if (filterDef == null)
                    continue;
                (filterDef.SysFilter ? defaultFolders : customFolders).Add(folder);
            }
        }

        private static QuarSnapshot Count(IQuarFilterManager store, string itemFilter, string spamFilter, int pageSize)
        {
            var filterDef = new QuarFilterDef { FilterDefString = itemFilter, SpamFilterDefString = spamFilter };
            return (QuarSnapshot)store.getQuarSnapShotFromFilter(filterDef, null, pageSize);
        }
    }
}
