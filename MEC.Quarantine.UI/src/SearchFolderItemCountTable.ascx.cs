/*
 * Displays item counts for the default and custom search folders in two Telerik grids, filled in
 * two phases. On a first load whose request carries quicksearch=true, PopulateTable starts a full
 * folder count through the FilterManager field, binds the lists as they currently stand and
 * enables a timer. Each timer tick asks the manager whether counting is finished; once it is, the
 * tick rebinds both grids, hides the two background labels and stops the timer. Grid header texts
 * and per-row link texts come from the strings provider, which OnInit initializes before any load
 * handler runs.
 */
namespace MEC.Quarantine.UI
{
	using System;
	using System.Collections;
	using System.Data;
	using System.Web;
	using System.Web.UI.WebControls;
	using System.Web.UI;
	using System.Collections.Generic;
	using Telerik.Web.UI;
	using System.Text;  

	using ContentSecurity.ML.Quar.Base;
	using ContentSecurity.ML.QSS;

	/// <summary>
	///		Shows the item counts of the default and custom search folders.
	/// </summary>
	public class SearchFolderItemCountTable : System.Web.UI.UserControl
	{
		#region Controls
		protected System.Web.UI.WebControls.Literal LtDeSf;
		protected System.Web.UI.WebControls.Label lblDefaultSearchFolderCountBackground;
		protected Telerik.Web.UI.RadGrid RadGridDefaultSearchFolders;
		protected System.Web.UI.WebControls.Literal LtCusSF;
		protected System.Web.UI.WebControls.Label lblSearchFolderCountBackground;
		protected Telerik.Web.UI.RadGrid RadGridSearchFolders;
		protected MailEssentials.StringsProvider.MEStringsProvider StringsProvider1;
		protected Telerik.Web.UI.RadAjaxManager radAjaxManager;
		protected System.Web.UI.Timer tmrCountSearchFolders;
		#endregion

		#region Pricate Fields

		/// <summary>
		/// Created fresh with each page instance, as are the two lists below, which the manager's
		/// calls fill through ref parameters.
		/// </summary>
		MEC.ML.QuarFilterManager.FilterManager fm = new MEC.ML.QuarFilterManager.FilterManager();
		List<MEC.ML.QuarFilterManager.SearchFolderCount> defaultSearchFoldersList = new List<MEC.ML.QuarFilterManager.SearchFolderCount>();
		List<MEC.ML.QuarFilterManager.SearchFolderCount> customSearchFoldersList = new List<MEC.ML.QuarFilterManager.SearchFolderCount>();
		#endregion

		#region Control Events
		protected void Page_Load(object sender, System.EventArgs e)
		{
			// Headers are set on every request, postbacks included, before any binding; the
			// default grid has three columns and the custom grid has four.
			RadGridDefaultSearchFolders.MasterTableView.Columns[0].HeaderText = StringsProvider1.GetString("/SearchFolderItemCountTable_ascx.grdSfName");
			RadGridDefaultSearchFolders.MasterTableView.Columns[1].HeaderText = StringsProvider1.GetString("/SearchFolderItemCountTable_ascx.grdMalwareContent");
			RadGridDefaultSearchFolders.MasterTableView.Columns[2].HeaderText = StringsProvider1.GetString("/SearchFolderItemCountTable_ascx.grdSpam");

			RadGridSearchFolders.MasterTableView.Columns[0].HeaderText = StringsProvider1.GetString("/SearchFolderItemCountTable_ascx.grdSfName");
			RadGridSearchFolders.MasterTableView.Columns[1].HeaderText = StringsProvider1.GetString("/SearchFolderItemCountTable_ascx.grdMalwareContent");
			RadGridSearchFolders.MasterTableView.Columns[2].HeaderText = StringsProvider1.GetString("/SearchFolderItemCountTable_ascx.grdSpam");
			RadGridSearchFolders.MasterTableView.Columns[3].HeaderText = StringsProvider1.GetString("/SearchFolderItemCountTable_ascx.grdAutoPurging");			

			// A missing quicksearch parameter converts to false, so the table is only filled on an
			// initial request that explicitly asks for it.
			if(!IsPostBack && Convert.ToBoolean(Request.Params["quicksearch"]))
			{
				PopulateTable();
			}
		}

		void PopulateTable()
		{			
			ContentSecurity.ML.QSS.IQuarFilterManager quarFilterMgr = Common.GetQuarantineStoreInstance().getQuarFilterManager();

			//Check is there any custom search folder exist
			Hashtable hashTable ;
			quarFilterMgr.getFilterDefList(out hashTable);
			int iCustomSearchFolderCount = 0;

			// Counts the definitions whose SysFilter flag is false, that is, user-defined search
			// folders.
			foreach(DictionaryEntry dEntry in hashTable)
			{
				QuarFilterDef dFilter = (QuarFilterDef)dEntry.Value;								
				if(!dFilter.SysFilter)
				{
					iCustomSearchFolderCount++;					
				}
			}

			//Start counting all folder items within storage
			fm.TriggerFullFolderCount(ref customSearchFoldersList,ref defaultSearchFoldersList);	
			
			//Do the databind with zero value 
			RadGridDefaultSearchFolders.DataSource = defaultSearchFoldersList;
			// Binds whatever the count call has put in the lists so far, so the grids appear at
			// once while counting continues.
			RadGridDefaultSearchFolders.DataBind();

			RadGridSearchFolders.DataSource = customSearchFoldersList;
			RadGridSearchFolders.DataBind();

			//Get the counter status
			tmrCountSearchFolders.Enabled = true;
			
		}

		protected void tmrCountSearchFolders_Tick (object sender, System.EventArgs e)
		{
			// Polled on each tick; until the manager reports ready, the grids and labels stay as
			// they are and the timer keeps running.
			if(fm.IsFolderCounterReady(ref customSearchFoldersList,ref defaultSearchFoldersList))
			{
				//DataBind to display the result in UI
				//DataBind for default Search Folders
                RadGridDefaultSearchFolders.DataSource = defaultSearchFoldersList;
                RadGridDefaultSearchFolders.DataBind();
                
                //DataBind for custom Search Folders
				RadGridSearchFolders.DataSource = customSearchFoldersList;
				RadGridSearchFolders.DataBind();
				this.lblDefaultSearchFolderCountBackground.Visible = this.lblSearchFolderCountBackground.Visible  = false; 
				// Stopping the timer ends polling once the final counts are on screen.
				tmrCountSearchFolders.Enabled = false;
			}
		}

		#endregion 			

		#region Initialization
		protected override void OnInit(EventArgs e)
		{
			// Initializing the strings provider here, before base.OnInit, makes its strings
			// available to Page_Load and to the ItemDataBound handler.
			StringsProvider1.BeginInit();
			StringsProvider1.EndInit();
			base.OnInit(e);
		}
		protected void RadGridDefaultSearchFolders_ItemDataBound(object sender, Telerik.Web.UI.GridItemEventArgs e)
		{
			// Header rows are skipped because their texts are already set in Page_Load.
			if (e.Item.GetType() != typeof(Telerik.Web.UI.GridHeaderItem))
			{
				int index = e.Item.RowIndex;
				GridDataItem item = e.Item as GridDataItem;
				
                if (item != null)
				{
					MEC.ML.QuarFilterManager.SearchFolderCount dataItem = (MEC.ML.QuarFilterManager.SearchFolderCount) item.DataItem;
                    HyperLink hypLnk = (HyperLink)FindControlManually(item, "HyperLink1");
					// The resource key is the grid name followed by the folder name with its
					// spaces removed; for example, a folder named "Malware Content" reads the key
					// "/SearchFolderItemCountTable_ascx.RadGridDefaultSearchFoldersMalwareContent".
					hypLnk.Text = StringsProvider1.GetString("/SearchFolderItemCountTable_ascx.RadGridDefaultSearchFolders" + dataItem.FolderName.Replace(" ", ""));        
				}
			
			}
		}
		/// <summary>
		/// Checks every direct child before descending, then searches each child's subtree in order
		/// and returns the first hit, so a shallower match beats a deeper one; the parent itself is
		/// never compared, and null is returned when nothing in the subtree has the ID.
		/// </summary>
		private System.Web.UI.Control FindControlManually(System.Web.UI.Control parentControl, string controlID)
		{
			System.Web.UI.Control control = null;
			foreach (System.Web.UI.Control c in parentControl.Controls)
			{
				if (c.ID == controlID)
				{
					control = c;
					break;
				}  
			}

			if (control == null)
			{
				foreach (System.Web.UI.Control c in parentControl.Controls)
				{
					control = FindControlManually(c, controlID);
					if (control != null) break;
				}
			}
			return control;
		}
		
		#endregion
		
		
	}
}
