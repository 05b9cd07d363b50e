/*
 * Holds two plain data types for a quarantine display: PriorityIndex pairs a position with a
 * priority and orders itself so higher priorities come first, and MalwareMailObj carries the
 * fields of one quarantined mail item as settable properties with no logic.
 */
using System;

namespace MEC.Quarantine.UI
{
    public class PriorityIndex : System.IComparable
    {
        public int index;
        private int priority;

        public PriorityIndex(int index, int priority)
        {
            this.index = index;
            this.priority = priority;
        }

        /// <summary>
        /// Ordering is reversed: a higher priority returns -1, so an ascending sort places it
        /// first; for example, priority 5 against 2 gives -1 and 2 against 5 gives 1. Equal
        /// priorities return 0, and the index never breaks ties.
        /// </summary>
        int IComparable.CompareTo(object obj)
        {
            PriorityIndex pri = (PriorityIndex)obj;
            if (priority > pri.priority)
            {
                return -1;
            }
            else
            {
                if (priority < pri.priority)
                {
                    return 1;
                }
                return 0;
            }
        }
    }

    public class MalwareMailObj
    {
        #region Properties

        public string ItemSubject { get; set; }

        public string ItemQuarStoreTime { get; set; }

        public string ItemSenderAddrType { get; set; }

        public string ItemDisplaySrcAddr { get; set; }

        public string ItemAddrTo { get; set; }

        public string ItemId { get; set; }

        public DateTime ItemDeliveryTime { get; set; }

        public string ItemTopThreatError { get; set; }

        public string ItemSenderEmailAddress { get; set; }

        public string ItemSourceClass { get; set; }

        public int ItemSourceClassID { get; set; }

        public string ItemIdShort { get; set; }

        public string ItemDisplayDstAddress { get; set; }

        public string ItemTopThreatPluginDisplayName { get; set; }

        public int ItemTopThreatPluginId { get; set; }

        public int ItemTopThreatParentPlugInId { get; set; }

        #endregion
    }
}
