/*
 * Lets a GridView bind a collection holding only the rows to show while paging is driven by a
 * separate total count. Assigning a collection to DataSource stores it and swaps in an
 * ObjectDataSource whose select and count methods resolve to VirtualItemCountTableAdapter. The
 * ObjectCreating handler builds that adapter from the stored collection and VirtualItemCount, so
 * the grid gets the same rows back and sizes its pager from the virtual count. While each pager
 * row is built, InitializePagers adds a leading ChangePageString cell and a trailing summary cell
 * made from DisplayString, so those strings and VirtualItemCount must be set before binding.
 */
namespace MEC.Quarantine.UI.Helpers
{
    using System.Collections;
    using System.Web.UI.WebControls;

    /// <summary>
    /// VirtualItemCountTableAdapter
    /// </summary>
    public class VirtualItemCountTableAdapter
    {
        /// <summary>
        /// Rows handed over by QuarGridView; returned unchanged by both GetData overloads.
        /// </summary>
        private ICollection m_coll;
        /// <summary>
        /// Total row count reported to ObjectDataSource as the select count, which sets PageCount.
        /// </summary>
        private int m_virtualItemCount;
        /// <summary>constructor</summary>
        /// <param name="collection">collection</param>
        /// <param name="virtualItemCount">virtualItemCount</param>
        public VirtualItemCountTableAdapter(ICollection collection, int virtualItemCount)
        {
            m_coll = collection;
            m_virtualItemCount = virtualItemCount;
        }

        /// <summary>return object collection
        /// <returns>object collection</returns>
        /// </summary>
        public ICollection GetData()
        {
            // Called by ObjectDataSource when paging is off.
            return m_coll;
        }
        /// <summary>return integer value of virtual item count
        /// <returns>integer</returns>
        /// </summary>
        public int GetVirtualItemCount()
        {
            return m_virtualItemCount;
        }
        /// <summary>return object collection
        /// <returns>object collection</returns>
        /// </summary>
        public ICollection GetData(int startRow, int maxRows)
        {
            // Called when paging is on; startRow and maxRows are ignored, so the stored collection
            // is what shows on every page.
            return m_coll;
        }
    }

    /// <summary>
    /// QuarGridView extends GridView
    /// for low-usage quarantine administration: when there are many entries, show page navigator on top of GridView
    /// </summary>
    public class QuarGridView : GridView
    {

        /// <summary>
        /// Collection last assigned through DataSource; InitializePagers adds its cells only when
        /// this is non-null.
        /// </summary>
        private ICollection m_al;
        private int m_virtualItemCount;

        /// <summary>
        /// Composite format string: {0} is the 1-based current page, {1} PageCount, {2} first row
        /// number, {3} last row number, {4} VirtualItemCount.
        /// </summary>
        private string m_sDisplayString;
        private string m_sChangePageString;

        #region properties setter and getter
        /// <summary>
        /// DataSource
        /// </summary>
        public override object DataSource
        {

            get { return base.DataSource; }

            set
            {
                // Only ICollection values are wrapped; null and other sources go straight to the
                // base GridView.
                if (value is ICollection)
                {
                    // save collection locally
                    m_al = (ICollection)value;

                    // create an ObjectDataSource
                    ObjectDataSource ods = new ObjectDataSource();
                    ods.ID = "ods_" + this.ID;
                    // With paging on, ObjectDataSource calls the GetData(startRow, maxRows)
                    // overload and GetVirtualItemCount; otherwise it calls the parameterless
                    // GetData.
                    ods.EnablePaging = this.AllowPaging;  // ObjectDataSource cannot be combined with manual collecion paging
                    // Must match the adapter's full type name, or ObjectDataSource cannot resolve
                    // its methods.
                    ods.TypeName = "MEC.Quarantine.UI.Helpers.VirtualItemCountTableAdapter";
                    ods.SelectMethod = "GetData";
                    ods.SelectCountMethod = "GetVirtualItemCount";
                    // These names must equal the parameter names of the two-argument GetData
                    // overload.
                    ods.StartRowIndexParameterName = "startRow";
                    ods.MaximumRowsParameterName = "maxRows";
                    ods.EnableViewState = false;
                    // Needed because the adapter has no parameterless constructor; the handler
                    // supplies the instance.
                    ods.ObjectCreating += new ObjectDataSourceObjectEventHandler(ods_ObjectCreating);

                    //let GridView bind the ObjectDataSource
                    base.DataSource = ods;
                }
                else
                {
                    base.DataSource = value;
                }
            }
        }

        /// <summary>
        /// VirtualItemCount
        /// </summary>
        public int VirtualItemCount
        {
            get { return m_virtualItemCount; }
            set { m_virtualItemCount = value; }
        }

        /// <summary>
        /// DisplayString
        /// </summary>
        public string DisplayString
        {
            set { m_sDisplayString = value; }
        }

        /// <summary>
        /// ChangePageString
        /// </summary>
        public string ChangePageString
        {
            set { m_sChangePageString = value; }
        }
        #endregion
        /// <summary>ods_ObjectCreating</summary>
        /// <param name="sender">sender</param>
        /// <param name="e">ObjectDataSourceEventArgs</param>
        private void ods_ObjectCreating(object sender, ObjectDataSourceEventArgs e)
        {
            // Set the objectInstance argument to an instance of the VirtualItemCountTableAdapter class
            e.ObjectInstance = new VirtualItemCountTableAdapter(this.m_al, this.m_virtualItemCount);
        }

        /// <summary>Initialize Pager position</summary>
        /// <param name="row">GridViewRow</param>
        /// <param name="columnSpan">columnSpan</param>
        /// <param name="pagedDataSource">PagedDataSource</param>
        protected override void InitializePager(GridViewRow row, int columnSpan, PagedDataSource pagedDataSource)
        {
            // The first child is the grid's inner table; while it has no rows, the pager being
            // built is the top one.
            if (this.Controls[0].Controls.Count == 0)
            {
                if (PagerSettings.Position == PagerPosition.Top || PagerSettings.Position == PagerPosition.TopAndBottom)
                {
                    base.InitializePager(row, columnSpan, pagedDataSource);
                    this.InitializePagers(row, columnSpan, pagedDataSource);
                    return;
                }
            }

            // Both paths run the base pager first and then add the extra cells, so top and bottom
            // pagers look alike.
            base.InitializePager(row, columnSpan, pagedDataSource);
            this.InitializePagers(row, columnSpan, pagedDataSource);
        }

        /// <summary>InitializeLeftPagers</summary>
        /// <param name="row">GridViewRow</param>
        /// <param name="columnSpan">columnSpan</param>
        /// <param name="pagedDataSource">PagedDataSource</param>
        protected virtual void InitializeLeftPagers(GridViewRow row, int columnSpan, PagedDataSource pagedDataSource)
        {
            Table tbl = new Table();

            TableCell tc = new TableCell();
            // ColumnSpan is left at its default for a single column.
            if (columnSpan > 1)
            {
                tc.ColumnSpan = columnSpan;
            }
            Literal l = new Literal();
            l.Text = "<span style='float:left'>Change page: </span>";
            tc.Controls.Add(l);
            row.Cells.Add(tc);

        }
        /// <summary>InitializePagers</summary>
        /// <param name="row">GridViewRow</param>
        /// <param name="columnSpan">columnSpan</param>
        /// <param name="pagedDataSource">PagedDataSource</param>
        protected virtual void InitializePagers(GridViewRow row, int columnSpan, PagedDataSource pagedDataSource)
        {

            // Skips decoration when the base pager produced no cells or when no collection came
            // through DataSource.
            if (row.Cells.Count > 0 && this.m_al != null)
            {
                TableCell tcLeft = new TableCell();
                Literal ltLeft = new Literal();
                ltLeft.Text = m_sChangePageString;
                tcLeft.Controls.Add(ltLeft);

                TableCell tc = new TableCell();
                Literal l = new Literal();
                int currentPage = PageIndex + 1;    // based one
                int multiple = currentPage * PageSize;

                // Example: PageIndex 2, PageSize 10 gives currentPage 3, multiple 30, startPoint
                // 21.
                int startPoint = 1 + multiple - PageSize;
                // Counts from the rows actually held, so 10 rows give 30 and a last page of 4 rows
                // gives 24; an empty collection gives startPoint minus 1.
                int endPoint = startPoint + (m_al.Count - 1);

                // DisplayString must be set first, since a null format makes string.Format throw
                // ArgumentNullException.
                l.Text = string.Format(m_sDisplayString, currentPage, PageCount, startPoint, endPoint, VirtualItemCount);
                tc.Controls.Add(l);

                // Relies on the base pager putting a Table as the first control of the first cell;
                // anything else makes this cast throw.
                Table tblNewPager = (Table)row.Cells[0].Controls[0];
                // Inserted at index 0 so the change-page text comes before the page links, while
                // the summary cell is appended after them.
                tblNewPager.Rows[0].Cells.AddAt(0, tcLeft);
                tblNewPager.Rows[0].Cells.Add(tc);

            }

        }
    }
}
