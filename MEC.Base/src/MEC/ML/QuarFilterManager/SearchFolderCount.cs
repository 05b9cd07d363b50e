using System;

namespace MEC.ML.QuarFilterManager
{
    /// <summary>One quarantine search folder in the folder-count table.</summary>
    [Serializable]
    public class SearchFolderCount
    {
        public string FolderName { get; set; }
    }
}
