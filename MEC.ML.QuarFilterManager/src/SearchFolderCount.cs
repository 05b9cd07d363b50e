using System;

namespace MEC.ML.QuarFilterManager
{
    /// <summary>One search folder in the folder-count tables, with its item counts.</summary>
    [Serializable]
    public class SearchFolderCount
    {
        public string FolderID { get; set; }
        public string FolderName { get; set; }
        public int MalwareCount { get; set; }
        public int SpamCount { get; set; }
        public bool AutoPurgeEnabled { get; set; }
        public int AutoPurgeInterval { get; set; }
    }
}
