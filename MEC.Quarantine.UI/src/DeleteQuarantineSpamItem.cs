using System;
using ContentSecurity.ML.Quar;

namespace MEC.Quarantine.UI
{
    /// <summary>A result row deleted from the spam grid, kept in ViewState so it stays shown as deleted.</summary>
    [Serializable]
    public class DeleteQuarantineSpamItem
    {
        /// <summary>Row number across pages (page size times page index plus row index).</summary>
        public int GlobalIndex { get; set; }
        public QuarItemProps QuarItemProps { get; set; }
    }
}
