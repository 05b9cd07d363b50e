// Stands in for Telerik.Web.UI's RadGrid: a table of header, data and pager rows with data keys,
// row selection (a check box column), custom paging (VirtualItemCount, page-size combo) and the
// grid events, rendered as plain HTML through the WebForms base controls. Paging and page-size
// changes are plain postbacks.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Telerik.Web.UI
{
    public delegate void GridItemEventHandler(object sender, GridItemEventArgs e);
    public delegate void GridNeedDataSourceEventHandler(object sender, GridNeedDataSourceEventArgs e);
    public delegate void GridPageChangedEventHandler(object sender, GridPageChangedEventArgs e);
    public delegate void GridPageSizeChangedEventHandler(object sender, GridPageSizeChangedEventArgs e);

    public class GridItemEventArgs : EventArgs
    {
        public GridItemEventArgs(GridItem item) { Item = item; }
        public GridItem Item { get; }
    }

    public class GridNeedDataSourceEventArgs : EventArgs
    {
    }

    public class GridPageChangedEventArgs : EventArgs
    {
        public GridPageChangedEventArgs(int newPageIndex) { NewPageIndex = newPageIndex; }
        public int NewPageIndex { get; }
    }

    public class GridPageSizeChangedEventArgs : EventArgs
    {
        public GridPageSizeChangedEventArgs(int newPageSize) { NewPageSize = newPageSize; }
        public int NewPageSize { get; }
    }

    /// <summary>The grid: header row, one row per item of the bound page, pager row.</summary>
    [ParseChildren(true), PersistChildren(false)]
    public class RadGrid : WebControl, INamingContainer, IPostBackEventHandler
    {
        private GridTableView masterTableView;
        private Table table;
        private readonly List<GridDataItem> items = new List<GridDataItem>();
        private HashSet<string> postedSelection;

        public RadGrid() : base(HtmlTextWriterTag.Div) { }

        [PersistenceMode(PersistenceMode.InnerProperty)]
        public GridTableView MasterTableView => masterTableView ?? (masterTableView = new GridTableView(this));

        public event GridNeedDataSourceEventHandler NeedDataSource;
        public event GridItemEventHandler ItemDataBound;
        public event EventHandler DataBound;
        public event GridPageChangedEventHandler PageIndexChanged;
        public event GridPageSizeChangedEventHandler PageSizeChanged;

        public object DataSource { get; set; }
        public bool AllowPaging { get => (bool?)ViewState["AllowPaging"] ?? false; set => ViewState["AllowPaging"] = value; }
        public bool AllowCustomPaging { get => (bool?)ViewState["AllowCustomPaging"] ?? false; set => ViewState["AllowCustomPaging"] = value; }
        public bool AllowMultiRowSelection { get => (bool?)ViewState["AllowMultiRowSelection"] ?? false; set => ViewState["AllowMultiRowSelection"] = value; }
        public int PageSize { get => (int?)ViewState["PageSize"] ?? 10; set => ViewState["PageSize"] = value; }
        public int CurrentPageIndex { get => (int?)ViewState["CurrentPageIndex"] ?? 0; set => ViewState["CurrentPageIndex"] = value; }
        public int VirtualItemCount { get => (int?)ViewState["VirtualItemCount"] ?? 0; set => ViewState["VirtualItemCount"] = value; }

        /// <summary>The data rows of the current page (bound now or rebuilt from view state).</summary>
        public IList<GridDataItem> Items
        {
            get { EnsureChildControls(); return items; }
        }

        public IList<GridDataItem> SelectedItems => Items.Where(i => i.Selected).ToList();

        internal string SelectName => UniqueID + "$sel";

        internal string TableClientID { get { if (table == null) EnsureChildControls(); return table.ClientID; } }

        /// <summary>Asks the page for its data (NeedDataSource) and binds it.</summary>
        public void Rebind()
        {
            NeedDataSource?.Invoke(this, new GridNeedDataSourceEventArgs());
            if (DataSource != null)
                DataBind();
        }

        public override void DataBind()
        {
            OnDataBinding(EventArgs.Empty);
            Build(true);
            ChildControlsCreated = true;
            DataBound?.Invoke(this, EventArgs.Empty);
        }

        protected override void LoadViewState(object savedState)
        {
            base.LoadViewState(savedState);
            ChildControlsCreated = false;
        }

        protected override void CreateChildControls()
        {
            Build(false);
        }

        internal bool IsPostedSelected(string index)
        {
            if (postedSelection == null)
            {
                string[] values = Page != null && Page.IsPostBack ? Page.Request.Form.GetValues(SelectName) : null;
                postedSelection = new HashSet<string>(values ?? new string[0]);
            }
            return postedSelection.Contains(index);
        }

        /// <summary>Creates the rows: from the data source when binding, else as many as view state counts.</summary>
        private void Build(bool binding)
        {
            Controls.Clear();
            items.Clear();
            table = new Table { ID = "ctl00", CellSpacing = 0, Width = Unit.Percentage(100) };
            Controls.Add(table);

            GridHeaderItem header = new GridHeaderItem(MasterTableView);
            AddItem(header, null, binding);

            List<string> keys = new List<string>();
            IEnumerable rows = binding ? (DataSource as IEnumerable ?? new object[0]) : new object[(int?)ViewState["ItemCount"] ?? 0];
            string[] savedKeys = (string[])ViewState["Keys"] ?? new string[0];
            int index = 0;
            foreach (object dataItem in rows)
            {
                GridDataItem item = new GridDataItem(MasterTableView, index);
                foreach (string name in MasterTableView.DataKeyNames)
                {
                    if (binding)
                        keys.Add(Convert.ToString(DataBinder.GetPropertyValue(dataItem, name)));
                    item.Keys[name] = binding ? keys[keys.Count - 1] : savedKeys[index * MasterTableView.DataKeyNames.Length + Array.IndexOf(MasterTableView.DataKeyNames, name)];
                }
                items.Add(item);
                AddItem(item, dataItem, binding);
                index++;
            }
            if (binding)
            {
                ViewState["ItemCount"] = index;
                ViewState["Keys"] = keys.ToArray();
            }

            if (AllowPaging)
                AddItem(new GridPagerItem(MasterTableView), null, binding);
        }

        private void AddItem(GridItem item, object dataItem, bool binding)
        {
            // Fixed ids (the table is ctl00), so that a rebuilt row posts to the same names.
            item.ID = "ctl" + (table.Rows.Count + 1).ToString("00");
            table.Rows.Add(item);
            item.Build(dataItem, binding);
            if (binding)
                ItemDataBound?.Invoke(this, new GridItemEventArgs(item));
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            Page.ClientScript.GetPostBackEventReference(this, "");
        }

        public void RaisePostBackEvent(string eventArgument)
        {
            string[] parts = eventArgument.Split('$');
            int value = int.Parse(parts[1]);
            if (parts[0] == "Page")
            {
                CurrentPageIndex = value;
                PageIndexChanged?.Invoke(this, new GridPageChangedEventArgs(value));
            }
            else
            {
                PageSize = value;
                CurrentPageIndex = 0;
                PageSizeChanged?.Invoke(this, new GridPageSizeChangedEventArgs(value));
            }
            if (NeedDataSource != null)
                Rebind();
        }
    }

    /// <summary>The grid's table: its columns and data keys.</summary>
    [ParseChildren(true), PersistChildren(false)]
    public class GridTableView
    {
        private readonly GridColumnCollection columns = new GridColumnCollection();

        public GridTableView(RadGrid owner) { OwnerGrid = owner; }

        public RadGrid OwnerGrid { get; }

        [PersistenceMode(PersistenceMode.InnerProperty)]
        public GridColumnCollection Columns => columns;

        [TypeConverter(typeof(StringArrayConverter))]
        public string[] DataKeyNames { get; set; } = new string[0];

        public string NoMasterRecordsText { get; set; }

        public int PageSize => OwnerGrid.PageSize;

        public string ClientID => OwnerGrid.TableClientID;

        /// <summary>The grid does not sort: the list is always empty.</summary>
        public ArrayList SortExpressions { get; } = new ArrayList();

        /// <summary>The grid does not group: the list is always empty.</summary>
        public ArrayList GroupByExpressions { get; } = new ArrayList();
    }

    public class GridColumnCollection : List<GridColumn>
    {
    }

    /// <summary>A column: its header and how it fills a cell.</summary>
    public abstract class GridColumn
    {
        private string uniqueName;
        private readonly TableItemStyle headerStyle = new TableItemStyle();

        public string HeaderText { get; set; }
        public virtual string UniqueName { get => uniqueName; set => uniqueName = value; }

        [PersistenceMode(PersistenceMode.InnerProperty)]
        public TableItemStyle HeaderStyle => headerStyle;

        internal virtual void InitializeCell(TableCell cell, GridItem item)
        {
            if (item is GridHeaderItem)
            {
                cell.Text = HeaderText;
                cell.ApplyStyle(HeaderStyle);
            }
        }

        internal virtual void BindCell(TableCell cell, object dataItem)
        {
        }
    }

    /// <summary>A column showing one property of the data item.</summary>
    public class GridBoundColumn : GridColumn
    {
        public string DataField { get; set; }
        public string DataFormatString { get; set; }

        public override string UniqueName { get => base.UniqueName ?? DataField; set => base.UniqueName = value; }

        internal override void BindCell(TableCell cell, object dataItem)
        {
            object value = DataBinder.GetPropertyValue(dataItem, DataField);
            cell.Text = string.IsNullOrEmpty(DataFormatString) ? Convert.ToString(value) : string.Format(DataFormatString, value);
        }
    }

    /// <summary>A column built from templates.</summary>
    public class GridTemplateColumn : GridColumn
    {
        [PersistenceMode(PersistenceMode.InnerProperty), TemplateContainer(typeof(GridItem))]
        public ITemplate ItemTemplate { get; set; }

        [PersistenceMode(PersistenceMode.InnerProperty), TemplateContainer(typeof(GridItem))]
        public ITemplate HeaderTemplate { get; set; }

        internal override void InitializeCell(TableCell cell, GridItem item)
        {
            ITemplate template = item is GridHeaderItem ? HeaderTemplate : ItemTemplate;
            if (template != null)
                template.InstantiateIn(cell);
            else
                base.InitializeCell(cell, item);
        }
    }

    /// <summary>The column of row check boxes that selects rows.</summary>
    public class GridClientSelectColumn : GridColumn
    {
        internal override void InitializeCell(TableCell cell, GridItem item)
        {
            if (item is GridDataItem dataItem)
                cell.Controls.Add(new SelectBox(dataItem));
            else
                base.InitializeCell(cell, item);
        }

        private sealed class SelectBox : Control
        {
            private readonly GridDataItem item;

            public SelectBox(GridDataItem item) { this.item = item; }

            protected override void Render(HtmlTextWriter writer)
            {
                writer.Write("<input type=\"checkbox\" name=\"{0}\" value=\"{1}\"{2} />", item.OwnerTableView.OwnerGrid.SelectName,
                    item.ItemIndex, item.Selected ? " checked=\"checked\"" : "");
            }
        }
    }

    /// <summary>A row of the grid; two leading cells (expand, row indicator) come before the columns' cells.</summary>
    public abstract class GridItem : TableRow, INamingContainer, IDataItemContainer
    {
        protected GridItem(GridTableView owner, int itemIndex)
        {
            OwnerTableView = owner;
            ItemIndex = itemIndex;
        }

        public GridTableView OwnerTableView { get; }
        public int ItemIndex { get; }
        public object DataItem { get; private set; }
        public int RowIndex => Parent == null ? -1 : Parent.Controls.IndexOf(this);
        int IDataItemContainer.DataItemIndex => ItemIndex;
        int IDataItemContainer.DisplayIndex => ItemIndex;

        /// <summary>The cell of the column with this unique name.</summary>
        public TableCell this[string columnUniqueName]
        {
            get
            {
                int index = OwnerTableView.Columns.FindIndex(c => c.UniqueName == columnUniqueName);
                return Cells[index + 2];
            }
        }

        internal virtual void Build(object dataItem, bool binding)
        {
            for (int i = 0; i < 2; i++)
                Cells.Add(new TableCell { Visible = false });
            foreach (GridColumn column in OwnerTableView.Columns)
            {
                TableCell cell = this is GridHeaderItem ? new TableHeaderCell() : new TableCell();
                Cells.Add(cell);
                column.InitializeCell(cell, this);
            }
            if (binding)
            {
                DataItem = dataItem;
                DataBind();
                if (dataItem != null)
                    for (int i = 0; i < OwnerTableView.Columns.Count; i++)
                        OwnerTableView.Columns[i].BindCell(Cells[i + 2], dataItem);
            }
        }
    }

    public class GridHeaderItem : GridItem
    {
        public GridHeaderItem(GridTableView owner) : base(owner, -1) { }
    }

    public class GridDataItem : GridItem
    {
        private bool? selected;

        public GridDataItem(GridTableView owner, int itemIndex) : base(owner, itemIndex) { }

        internal Dictionary<string, string> Keys { get; } = new Dictionary<string, string>();

        /// <summary>Checked in the select column of the posted form, unless set.</summary>
        public bool Selected
        {
            get => selected ?? OwnerTableView.OwnerGrid.IsPostedSelected(ItemIndex.ToString());
            set => selected = value;
        }

        /// <summary>
        /// This gives the key as the string it was converted to when binding, unlike Telerik's
        /// RadGrid, which gives the key's original value.
        /// </summary>
        public object GetDataKeyValue(string keyName) => Keys[keyName];
    }

    /// <summary>The pager row: page links and the page-size combo box (id PageSizeComboBox).</summary>
    public class GridPagerItem : GridItem
    {
        public GridPagerItem(GridTableView owner) : base(owner, -1) { }

        internal override void Build(object dataItem, bool binding)
        {
            TableCell cell = new TableCell { ColumnSpan = OwnerTableView.Columns.Count };
            Cells.Add(cell);
            cell.Controls.Add(new PagerLinks(OwnerTableView.OwnerGrid));
            cell.Controls.Add(new RadComboBox { ID = "PageSizeComboBox" });
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            RadGrid grid = OwnerTableView.OwnerGrid;
            RadComboBox combo = (RadComboBox)FindControl("PageSizeComboBox");
            if (combo.Items.Count == 0)
            {
                foreach (string size in new[] { "10", "20", "50" })
                    combo.Items.Add(new RadComboBoxItem(size));
                RadComboBoxItem current = combo.FindItemByText(grid.PageSize.ToString());
                if (current != null)
                    current.Selected = true;
            }
            combo.Attributes["onchange"] = Page.ClientScript.GetPostBackEventReference(grid, "PageSize$").Replace("'PageSize$'", "'PageSize$'+this.value");
        }

        private sealed class PagerLinks : Control
        {
            private readonly RadGrid grid;

            public PagerLinks(RadGrid grid) { this.grid = grid; }

            protected override void Render(HtmlTextWriter writer)
            {
                int total = grid.VirtualItemCount > 0 ? grid.VirtualItemCount : grid.Items.Count;
                int pages = Math.Max(1, (total + grid.PageSize - 1) / grid.PageSize);
                StringBuilder html = new StringBuilder();
                for (int i = 0; i < pages; i++)
                {
                    if (i == grid.CurrentPageIndex)
                        html.AppendFormat("<span>{0}</span> ", i + 1);
                    else
                        html.AppendFormat("<a href=\"javascript:{0}\">{1}</a> ", HttpUtility.HtmlAttributeEncode(Page.ClientScript.GetPostBackEventReference(grid, "Page$" + i)), i + 1);
                }
                writer.Write(html.ToString());
            }
        }
    }
}
