using System;
using ContentSecurity.ML.QSS;

namespace ContentSecurity.ML.Quar
{
    /// <summary>
    /// The items a search selected, newest first, handed out in pages (kept in Session, so it
    /// travels by value).
    /// </summary>
    [Serializable]
    public class QuarSnapshot : IQuarSnapshot, IQuarSnapShotFromFilter
    {
        private readonly QuarItemProps[] items;

        public QuarSnapshot(QuarItemProps[] items, int itemsPerPage)
        {
            this.items = items;
            ItemsPerPage = itemsPerPage;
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
            return result;
        }

        public void getNumPages(ref int numPages)
        {
            numPages = Pages;
        }
    }
}
