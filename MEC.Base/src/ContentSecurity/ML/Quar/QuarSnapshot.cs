using System;
using ContentSecurity.ML.QSS;

namespace ContentSecurity.ML.Quar
{
    /// <summary>
    /// The items a search selected, newest first, handed out in pages (kept in Session, so it
    /// travels by value). An item that has since left the quarantine, for all its recipients or
    /// some, comes back as processed: props with no ID.
    /// </summary>
    [Serializable]
    public class QuarSnapshot : IQuarSnapshot, IQuarSnapShotFromFilter
    {
        private readonly QuarItemProps[] items;
        private readonly IQuar quar;

        public QuarSnapshot(QuarItemProps[] items, int itemsPerPage, IQuar quar)
        {
            this.items = items;
            ItemsPerPage = itemsPerPage;
            this.quar = quar;
        }

        public int TotalItems => items.Length;

        /// <summary>Items per page; below 1, one page holds them all.</summary>
        public int ItemsPerPage { get; set; }

        public int Pages => ItemsPerPage < 1 ? (items.Length > 0 ? 1 : 0) : (items.Length + ItemsPerPage - 1) / ItemsPerPage;

        public QuarItemProps[] GetPage(int page)
        {
            if (page < 1 || page > Pages)
                return new QuarItemProps[0];
            int size = ItemsPerPage < 1 ? items.Length : ItemsPerPage;
            int start = (page - 1) * size;
            var result = new QuarItemProps[Math.Min(size, items.Length - start)];
            Array.Copy(items, start, result, 0, result.Length);
            for (int i = 0; i < result.Length; i++)
            {
                QuarItemProps now = quar.GetQuarItemProps(result[i].ID);
                if (now == null || now.Recipients != result[i].Recipients)
                    result[i] = new QuarItemProps();
            }
            return result;
        }

        public void getNumPages(ref int numPages)
        {
            numPages = Pages;
        }
    }
}
