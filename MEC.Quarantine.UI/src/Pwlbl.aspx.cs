/*
 * Lets a signed-in basic user view, add, replace, delete, bulk-import and export their own
 * personal allowed-address and blocked-address lists, each read and written through a
 * list-database object that a factory creates, opened on the product's Data folder and keyed by
 * the user's SID. Page_Load checks role and server settings, hides the tab of a disabled list,
 * fills the grid of each enabled list on the first request and shows the state of any server-side
 * import. Button handlers validate the typed address, write through a new database object and then
 * rebuild the affected grid with LoadWhitelist or LoadBlocklist, which fetch one page at a time.
 * File imports and the block-list delete-all continue past the click; their state, and the outcome
 * of both delete-all operations, is kept on the server or in two session values, and the timers
 * poll it on later postbacks until it settles. SID is looked up once and then kept in view state,
 * so later postbacks reuse the same key.
 */
#define TRACE

using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Diagnostics;
using System.Collections.Generic;
using System.Text;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using AjaxControlToolkit;
using Telerik;
using Telerik.Web;
using Telerik.Web.UI;
using System.Linq;
using System.Text.RegularExpressions;
using MailEssentials.StringsProvider;
using MailEssentials.ControlLists;
using MailEssentials.ControlLists.Personal.Whitelist;
using MailEssentials.ControlLists.Personal.Blacklist;
using MEC.Configuration.Base;
using MEC.Sid;



namespace MEC.Quarantine.UI
{	
	/// <summary>
	/// ASP.NET page code-behind; the protected fields are bound by ID to the server controls
	/// declared in the page markup, so renaming one needs the same change there.
	/// </summary>
	public class Pwlbl : System.Web.UI.Page
	{
		/// <summary>
		/// Category passed with every Trace.WriteLine call on this page; the TRACE symbol defined
		/// at the top keeps those calls compiled, since the Trace methods are conditional on it.
		/// </summary>
		private string TraceCategory = "PWlbl_ASPX";

		protected System.Web.UI.HtmlControls.HtmlHead Head1;
		protected System.Web.UI.HtmlControls.HtmlForm form1;
		protected RadScriptManager RadScriptManager1;
		protected RadAjaxManager radAjaxManager;
		protected System.Web.UI.WebControls.Label expiry_label;
		protected RadTabStrip rtb1;
		protected RadMultiPage RadMultiPage1;
		protected RadPageView RadPageView1;
		protected System.Web.UI.WebControls.Literal WhitelistPrefixContainer;
		protected System.Web.UI.WebControls.Label LbWLPageDesc;
		protected System.Web.UI.HtmlControls.HtmlTable dvWhiteList;
		protected System.Web.UI.WebControls.Label lbQpwbWhiteList;
		protected System.Web.UI.WebControls.Label lbWhiteListDesc;
		protected System.Web.UI.WebControls.Label lbWhiteTxtAddEmail;
		protected System.Web.UI.WebControls.TextBox TxtAddEmailWl;
		protected System.Web.UI.WebControls.Button BtnAddEmailWl;
		protected System.Web.UI.WebControls.Button BtnWhiteListUpdate;
		protected RadGrid grdRulesPersonalWhitelist;
		protected System.Web.UI.WebControls.Button BtnWhiteListDelete;
		protected System.Web.UI.WebControls.Button BtnExportWhiteList;
		protected System.Web.UI.WebControls.Button btnWhiteListDeleteAll;
		protected System.Web.UI.WebControls.Label lbWhiteListError;
		protected System.Web.UI.WebControls.Label lbWhiteFu;
		protected System.Web.UI.WebControls.FileUpload FuWhiteList;
		protected System.Web.UI.WebControls.Button BtnAddWhiteList;
		protected System.Web.UI.WebControls.Literal WhitelistSuffixContainer;
		protected RadPageView RadPageView2;
		protected System.Web.UI.WebControls.Literal BlocklistPrefixContainer;
		protected System.Web.UI.WebControls.Label LbBLPageDesc;
		protected System.Web.UI.HtmlControls.HtmlTable dvBlacklist;
		protected System.Web.UI.WebControls.Label lbQpwbBlackList;
		protected System.Web.UI.WebControls.Label lbBlockListDesc;
		protected System.Web.UI.WebControls.Label lbBlockTxtAddEmail;
		protected System.Web.UI.WebControls.TextBox TxtAddEmailBl;
		protected System.Web.UI.WebControls.Button BtnAddEmailBl;
		protected System.Web.UI.WebControls.Button BtnBlockListUpdate;
		protected RadGrid grdRulesPersonalBlocklist;
		protected System.Web.UI.WebControls.Button BtnBlockLstDelete;
		protected System.Web.UI.WebControls.Button BtnExportBlackList;
		protected System.Web.UI.WebControls.Button btnBlockListDeleteAll;
		protected System.Web.UI.WebControls.FileUpload FuBlackList;
		protected System.Web.UI.WebControls.Button btnAddBlackList;
		protected System.Web.UI.WebControls.Label lbErrorBlockList;
		protected System.Web.UI.WebControls.Label lbBlockFu;
		protected System.Web.UI.WebControls.Literal BlocklistSuffixContainer;
		/// <summary>
		/// Postback timers that poll background work: the allowed-list timer reports the
		/// allowed-list import and both delete-all operations, while the block-list timer reports
		/// only the block-list import.
		/// </summary>
		protected System.Web.UI.Timer TmrWhitelistUploadStatus;
		protected System.Web.UI.Timer TmrBlocklistUploadStatus;
		/// <summary>
		/// Source of every user-facing text on the page, looked up by key with GetString; it is
		/// initialised in OnInit before anything reads from it.
		/// </summary>
		protected MEStringsProvider StringsProvider1;
		
		/// <summary>
		/// Runs BeginInit and EndInit on the strings provider before base.OnInit, so the provider
		/// is ready before Load and the postback event handlers, all of which call GetString.
		/// </summary>
		protected override void OnInit(EventArgs e)
		{
			StringsProvider1.BeginInit();
			StringsProvider1.EndInit();
			base.OnInit(e);
		}

		/// <summary>
		/// Runs on every request, timer ticks included: header text and role checks happen each
		/// time, while grid loading and import-status display happen only on the first request;
		/// after that the event handlers rebuild a grid whenever they change its list.
		/// </summary>
		protected void Page_Load(object sender, System.EventArgs e)
		{
			AppDomain.CurrentDomain.SetData("SQLServerCompactEditionUnderWebHosting", true); //sqlce data provider fix: http://stackoverflow.com/a/6160531
            // The prefix and suffix literals wrap each tab's content with a header built from a
            // localised title and an icon; they are filled on every request.
            this.WhitelistPrefixContainer.Text = Common.getTopContainerHeader(this.Page, StringsProvider1.GetString("/Pwlbl_aspx.lbQpwlHeader"), "~/Img/personal_whitelist.gif");
            this.WhitelistSuffixContainer.Text = Common.getLowContainerHeader();
            this.BlocklistPrefixContainer.Text = Common.getTopContainerHeader(this.Page, StringsProvider1.GetString("/Pwlbl_aspx.lbQpblHeader"), "~/Img/personal_blocklist.gif");
            this.BlocklistSuffixContainer.Text = Common.getLowContainerHeader();
            
			// set tab headers
			this.rtb1.Tabs.FindTabByValue("pwlTab").Text = StringsProvider1.GetString("/Pwlbl_aspx.pwlTab");
			// The tab values "pwlTab" and "pblTab" used here are the same ones the code below uses
			// to hide and select tabs, so they must match the tab values in the markup.
			this.rtb1.Tabs.FindTabByValue("pblTab").Text = StringsProvider1.GetString("/Pwlbl_aspx.pblTab");

            // License information is shown only to the FullConfigAdmin role: a false return from
            // GetPageLicenseInfo disables the whole multi-page, and any returned text is shown
            // wrapped in a paragraph. Such a user still reaches the role check below and is
            // redirected unless also in BasicUser.
            if (this.Context.User.IsInRole("FullConfigAdmin"))
            {
				// determine license expiration date	
				string licenseInfoString = "";
				if (!Common.GetPageLicenseInfo(ref licenseInfoString, FeatureType.AntiSpamOnly, this.StringsProvider1)) this.RadMultiPage1.Enabled = false;
				if (licenseInfoString.Length > 0)
				{
					expiry_label.Text = "<p>" + licenseInfoString + "</p>";
					expiry_label.Visible = true;
				}
			}

            // Only BasicUser members may stay on the page; every other caller goes to
            // AccessDenied.aspx in the else branch.
            if (this.Context.User.IsInRole("BasicUser"))
            {
                try
                {
                    if (!IsPostBack)
                    {
                        bool isServerBasedWhiteListEnabled;
                        bool isServerBasedBlackListListEnabled;
                        // Reads whether the server has each of the two personal lists switched on;
                        // with both off the user is sent to AccessDenied.aspx.
                        Common.GetRemotingHelperInstance().GetWhiteListAndBlackListEnabledStatus(out isServerBasedWhiteListEnabled, out isServerBasedBlackListListEnabled);

                        if (!isServerBasedWhiteListEnabled && !isServerBasedBlackListListEnabled)
                        {
                            Response.Redirect("~/AccessDenied.aspx");
                        }

                        // A disabled list loses its page view and tab, the other tab is selected
                        // and the strip is left-aligned because one tab remains. An enabled list
                        // has its grid filled from the store instead.
                        if (isServerBasedBlackListListEnabled) this.LoadBlocklist();
                        else
                        {
                            // Chained assignment: the tab's Visible is set to false and that same
                            // value is then assigned to the page view's Visible.
                            this.RadPageView2.Visible = this.rtb1.Tabs.FindTabByValue("pblTab").Visible = false;
                            this.rtb1.Tabs.FindTabByValue("pwlTab").Selected = true;
                            this.RadPageView1.Selected = true;
                            this.rtb1.Align = TabStripAlign.Left;
                        }

                        if (isServerBasedWhiteListEnabled) this.LoadWhitelist();
                        else
                        {
                            this.RadPageView1.Visible = this.rtb1.Tabs.FindTabByValue("pwlTab").Visible = false;
                            this.rtb1.Tabs.FindTabByValue("pblTab").Selected = true;
                            this.RadPageView2.Selected = true;
                            this.rtb1.Align = TabStripAlign.Left;
                        }

                        // Appends, with +=, a synchronisation notice after any licence text
                        // already in the label; it appears only when a multi-node setup status is
                        // set and personal list sync is switched on.
                        MEC.Configuration.Base.CentralizationObj centObj = Common.GetRemotingHelperInstance().GetCentralizationSettings();
                        if (centObj.MultiNodeSetup.Status != MEC.Configuration.Base.MultiNodeStatus.NotSet &&
                            centObj.ConfigurationSync.IsPersonalWLBLEnabled) 
                        {
                            this.expiry_label.Text += Common.GetInfoBubbleStart() + string.Format(StringsProvider1.GetString("centralizedConfigurationSomeMessage"), "<img src='../../Img/feature_synced.gif' style='width:12px' />&nbsp;") + Common.GetBubbleEnd() + "<br/>";
                            this.expiry_label.Visible = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in this first-load setup is only traced; the page still renders
                    // with whatever was filled in before the exception.
                    System.Diagnostics.Trace.WriteLine(ex.ToString(), TraceCategory);
                }
            }
            else
            {
                // allow only the basic user
                Response.Redirect("~/AccessDenied.aspx");
            }

            // On the first request, restores the display of the last import of each list for this
            // SID, so a reload or the redirect made by a timer tick shows the outcome. Working
            // turns the matching timer back on so polling resumes; Completed turns it off; Failed
            // shows the processed count; NotRunning shows the count carried in the query string,
            // if any, and selects that list's tab.
            if (!IsPostBack)
            {
                MEC.Configuration.Base.ImportStatusObj status = Common.GetRemotingHelperInstance().GetImportStatus(MEC.Configuration.Base.ItemInProgress.PersonalWhiteList, SID);

                switch (status.CurrentStatus)
                {
                    case MEC.Configuration.Base.ImportStatus.Working:
                        TmrWhitelistUploadStatus.Enabled = true;
                        lbWhiteListError.Text = StringsProvider1.GetString("importBackground");
                        break;
                    
                    case MEC.Configuration.Base.ImportStatus.Failed:
                        lbWhiteListError.Text = String.Format(StringsProvider1.GetString("ImportFailed"), status.ProcessedItems);
                        break;

                    case MEC.Configuration.Base.ImportStatus.Completed:
                        lbWhiteListError.Text = String.Format(StringsProvider1.GetString("importedXItems"), status.ProcessedItems);
                        TmrWhitelistUploadStatus.Enabled = false;
                        break;
                    
                    case MEC.Configuration.Base.ImportStatus.NotRunning:
                        if (Request.QueryString["whitelistImport"] != null)
                        {
                            // The query-string value is HTML-encoded because Label text is written
                            // into the page as markup without encoding.
                            lbWhiteListError.Text = String.Format(StringsProvider1.GetString("LastImportComplete"), HttpUtility.HtmlEncode(Request.QueryString["whitelistImport"]));
                            rtb1.SelectedIndex = 0;
                            RadMultiPage1.SelectedIndex = 0;
                        }
                        break;
                }

                // Same handling for the block list, whose tab and page view are index 1; if both
                // lists have a query value, the block list's tab selection is applied last.
                status = Common.GetRemotingHelperInstance().GetImportStatus(MEC.Configuration.Base.ItemInProgress.PersonalBlockList, SID);
                switch (status.CurrentStatus)
                {
                    case MEC.Configuration.Base.ImportStatus.Working:
                        TmrBlocklistUploadStatus.Enabled = true;
                        lbErrorBlockList.Text = StringsProvider1.GetString("importBackground");
                        break;
                    
                    case MEC.Configuration.Base.ImportStatus.Failed:
                        lbErrorBlockList.Text = String.Format(StringsProvider1.GetString("ImportFailed"), status.ProcessedItems);
                        break;

                    case MEC.Configuration.Base.ImportStatus.Completed:
                        lbErrorBlockList.Text = String.Format(StringsProvider1.GetString("importedXItems"), status.ProcessedItems);
                        TmrBlocklistUploadStatus.Enabled = false;
                        break;

                    case MEC.Configuration.Base.ImportStatus.NotRunning:
                        if (Request.QueryString["blocklistImport"] != null)
                        {
                            lbErrorBlockList.Text = String.Format(StringsProvider1.GetString("LastImportComplete"), HttpUtility.HtmlEncode(Request.QueryString["blocklistImport"]));
                            rtb1.SelectedIndex = 1;
                            RadMultiPage1.SelectedIndex = 1;
                        }
                        break;
                }
            }
		}
		
		/// <summary>
		/// Adds the typed address to the allowed list: trims it and writes the trimmed text back to
		/// the box, checks its format, refuses addresses in a local domain, then calls Add, showing
		/// the not-added message when Add returns false or anything throws.
		/// </summary>
		protected void BtnAddEmailWlClick(object sender, System.EventArgs e)
		{
			// Each method here creates its own list-database object from the factory and
			// initialises it with the Data folder under the product folder; none is shared between
			// methods or requests.
			CPWL_DBHandler DBHandler = new MailEssentials.ControlLists.CDBFactory(SetupType.PROVIDER_MEGUI).GetPersonalWhitelistDB();
            String DBLocation = Path.Combine(Common.GetRemotingHelperInstance().MEProductFolder, "Data\\");
			DBHandler.Init(DBLocation);
			
			try
			{
                lbWhiteListError.Text = "";
				TxtAddEmailWl.Text = TxtAddEmailWl.Text.Trim();

				if (this.isEmail(TxtAddEmailWl.Text))
				{
                    // Addresses whose domain is one of the server's local domains cannot go on a
                    // personal list; see isEmailLocalDomain for the comparison.
                    if (this.isEmailLocalDomain(TxtAddEmailWl.Text))
					{
                        lbWhiteListError.Text = StringsProvider1.GetString("/Pwlbl_EmailNotLocalDomain");
					}
					else
					{
						if (!DBHandler.Add (SID,TxtAddEmailWl.Text))
						{
							lbWhiteListError.Text = StringsProvider1.GetString("/Pwlbl_EmailNotAdded");   
						}
					}
				}
				else
				{
					lbWhiteListError.Text = StringsProvider1.GetString("/Pwlbl_aspx.InvalidEmail");
				}
				
				// The grid is rebuilt after every outcome inside the try, rejected input included,
				// so the list shown next to the message matches the store.
				this.LoadWhitelist();
			}
			catch(Exception Ex)
			{
				lbWhiteListError.Text = StringsProvider1.GetString("/Pwlbl_EmailNotAdded");
				System.Diagnostics.Trace.WriteLine(Ex.ToString(), TraceCategory);
			}
            
		}

		/// <summary>
		/// Same steps as BtnAddEmailWlClick, on the block-list database and its error label.
		/// </summary>
		protected void BtnAddEmailBlClick(object sender, System.EventArgs e)
		{
			lbErrorBlockList.Text = "";
            CPBL_DBHandler DBHandler = new MailEssentials.ControlLists.CDBFactory(SetupType.PROVIDER_MEGUI).GetPersonalBlacklistDB();
            String DBLocation = Path.Combine(Common.GetRemotingHelperInstance().MEProductFolder, "Data\\");
			DBHandler.Init(DBLocation);
			
			try
			{
				TxtAddEmailBl.Text = TxtAddEmailBl.Text.Trim();

				if (this.isEmail(TxtAddEmailBl.Text))
				{
					if (this.isEmailLocalDomain(TxtAddEmailBl.Text))
					{
						lbErrorBlockList.Text = StringsProvider1.GetString("/Pwlbl_EmailNotLocalDomain");
					}
					else
					{
						if (!DBHandler.Add(SID,TxtAddEmailBl.Text))
						{
							lbErrorBlockList.Text = StringsProvider1.GetString("/Pwlbl_EmailNotAdded");   
						}
					}
				}
				else
				{
					lbErrorBlockList.Text = StringsProvider1.GetString("/Pwlbl_aspx.InvalidEmail");
				}
				
				this.LoadBlocklist();
			}
			catch(Exception Ex)
			{
				lbErrorBlockList.Text = StringsProvider1.GetString("/Pwlbl_EmailNotAdded");
				System.Diagnostics.Trace.WriteLine(Ex.ToString(), TraceCategory);
			}
		}

		/// <summary>
		/// Starts a background import of an uploaded text file into the allowed list. The guard
		/// compares the label with the "importBackground" text, which Page_Load or a tick puts
		/// there while the server reports Working; Label text carries over between postbacks in
		/// view state, so a second click during an import is refused with the
		/// importAlreadyInProgress message.
		/// </summary>
		protected void BtnAddWhiteListClick(object sender, System.EventArgs e)
		{
            if (this.lbWhiteListError.Text == StringsProvider1.GetString("importBackground"))
            {
                this.lbWhiteListError.Text = StringsProvider1.GetString("importAlreadyInProgress");
                return;
            }

            lbWhiteListError.Text = "";
            try
            {
                if (FuWhiteList.HasFile)
                {
                    // The lower-cased file name must end in "txt", so "List.TXT" passes; any other
                    // name starts nothing and leaves the label empty.
                    if (FuWhiteList.FileName.ToLowerInvariant().EndsWith("txt"))
                    {
                        // The posted stream is rewound and copied in 16384-byte chunks into
                        // memory; the whole file goes to the server as one byte array, and turning
                        // on the timer makes later ticks poll the import status.
                        FuWhiteList.PostedFile.InputStream.Position = 0;
                        using (MemoryStream ms = new MemoryStream())
                        {
                            byte[] buf = new byte[16384];
                            int bytes;
                            while ((bytes = FuWhiteList.PostedFile.InputStream.Read(buf, 0, buf.Length)) > 0)
                                ms.Write(buf, 0, bytes);
                            ms.Position = 0;

                            Common.GetRemotingHelperInstance().ImportPersonalWhitelist(ms.ToArray(), this.SID);
                            TmrWhitelistUploadStatus.Enabled = true;
                        }
                    }
                }
                else
                {
                    this.lbWhiteListError.Text = StringsProvider1.GetString("/AttachmentCheckingAdd1_ascx.NoFile");
                }
            }
            catch (Exception ex)
            {
                lbWhiteListError.Text = StringsProvider1.GetString("/Pwlbl_EmailNotAdded");
                System.Diagnostics.Trace.WriteLine(ex.ToString(), TraceCategory);
            }
		}

		/// <summary>
		/// Same as BtnAddWhiteListClick for the block list, polled by the block-list timer.
		/// </summary>
		protected void BtnAddBlackListClick(object sender, System.EventArgs e)
		{
            if (this.lbErrorBlockList.Text == StringsProvider1.GetString("importBackground"))
            {
                this.lbErrorBlockList.Text = StringsProvider1.GetString("importAlreadyInProgress");
                return;
            }

            lbErrorBlockList.Text = "";
            try
            {
                if (FuBlackList.HasFile)
                {
                    if (FuBlackList.FileName.ToLowerInvariant().EndsWith("txt"))
                    {
                        FuBlackList.PostedFile.InputStream.Position = 0;
                        using (MemoryStream ms = new MemoryStream())
                        {
                            byte[] buf = new byte[16384];
                            int bytes;
                            while ((bytes = FuBlackList.PostedFile.InputStream.Read(buf, 0, buf.Length)) > 0)
                                ms.Write(buf, 0, bytes);
                            ms.Position = 0;

                            Common.GetRemotingHelperInstance().ImportPersonalBlocklist(ms.ToArray(), SID);
                            TmrBlocklistUploadStatus.Enabled = true;
                        }
                    }
                }
                else
                {
                    this.lbErrorBlockList.Text = StringsProvider1.GetString("/AttachmentCheckingAdd1_ascx.NoFile");
                }
            }
            catch (Exception ex)
            {
                lbErrorBlockList.Text = StringsProvider1.GetString("/Pwlbl_EmailNotAdded");
                System.Diagnostics.Trace.WriteLine(ex.ToString(), TraceCategory);
            }
		}

		/// <summary>
		/// Sends every allowed-list entry for this SID, one per line ending in Environment.NewLine,
		/// as a plain-text download named AllowedList.txt; an empty list gives an empty file.
		/// Response.Clear drops any output already buffered so only the list is sent.
		/// </summary>
		protected void BtnExportWhiteListClick(object sender, System.EventArgs e)
		{
			CPWL_DBHandler DBHandler = new MailEssentials.ControlLists.CDBFactory(SetupType.PROVIDER_MEGUI).GetPersonalWhitelistDB();
            String DBLocation = Path.Combine(Common.GetRemotingHelperInstance().MEProductFolder, "Data\\");
			DBHandler.Init(DBLocation);

			try
			{
				List<string> data = DBHandler.GetWhitelistedEmails(SID);
				StringBuilder sb = new StringBuilder();
				foreach (string email in data)
				{
					sb.AppendLine(email);
				}
				Response.Clear();
				Response.AppendHeader("content-disposition", "attachment; filename=AllowedList.txt");
				Response.ContentType = "text/plain";
				Response.Write(sb.ToString());
				// Mono's Response.End at times lets the page render after the list: sent, then suppressed
				Response.Flush();
				Response.SuppressContent = true;
				// Response.End ends the request by throwing ThreadAbortException; the empty catch
				// below keeps that expected exception out of the trace, while any other error is
				// traced.
				Response.End();
			}
			catch(System.Threading.ThreadAbortException)
			{
			}
			catch(Exception Ex)
			{
		
				System.Diagnostics.Trace.WriteLine(Ex.ToString(), TraceCategory);
			}
		}

		/// <summary>
		/// Same download for the block list, named BlockList.txt.
		/// </summary>
		protected void BtnExportBlackListClick(object sender, System.EventArgs e)
		{
			CPBL_DBHandler DBHandler = new MailEssentials.ControlLists.CDBFactory(SetupType.PROVIDER_MEGUI).GetPersonalBlacklistDB();
            String DBLocation = Path.Combine(Common.GetRemotingHelperInstance().MEProductFolder, "Data\\");
			DBHandler.Init(DBLocation);

			try
			{
				List<string> data = DBHandler.GetBlacklistedEmails(SID);
				StringBuilder sb = new StringBuilder();
				foreach (string email in data)
				{
					sb.AppendLine(email);
				}
				Response.Clear();
				Response.AppendHeader("content-disposition", "attachment; filename=BlockList.txt");
				Response.ContentType = "text/plain";
				Response.Write(sb.ToString());
				Response.Flush();
				Response.SuppressContent = true;
				Response.End();
			}
			catch(System.Threading.ThreadAbortException)
			{
			}
			catch(Exception Ex)
			{
		
				System.Diagnostics.Trace.WriteLine(Ex.ToString(), TraceCategory);
			}
		}

		/// <summary>
		/// Replaces a selected allowed-list entry with the typed address. The new address is
		/// trimmed, format-checked, refused if local, and refused with the not-added message if
		/// already on the list. Then each row selected in the grid is tried in order: its entry is
		/// deleted and the new address added, and the first success clears the box and stops the
		/// loop. Example: rows A and B selected, A replaced, B stays. If Delete succeeds but Add
		/// fails, the old entry is already removed and the next selected row is tried.
		/// </summary>
		protected void BtnWhiteListUpdateClick(object sender, System.EventArgs e)
		{
			lbWhiteListError.Text = "";
			CPWL_DBHandler DBHandler = new MailEssentials.ControlLists.CDBFactory(SetupType.PROVIDER_MEGUI).GetPersonalWhitelistDB();
            String DBLocation = Path.Combine(Common.GetRemotingHelperInstance().MEProductFolder, "Data\\");
			DBHandler.Init(DBLocation);
			
			try
			{
				TxtAddEmailWl.Text = TxtAddEmailWl.Text.Trim();
				if (this.isEmail(TxtAddEmailWl.Text))
                {
                    if (this.isEmailLocalDomain(TxtAddEmailWl.Text))
					{
						lbWhiteListError.Text = StringsProvider1.GetString("/Pwlbl_EmailNotLocalDomain");
						return;
					}
					if (DBHandler.IsEmailWhitelisted(SID, TxtAddEmailWl.Text) == false)
					{
						int checkedCount = 0;
						// Uses the grid's row selection (item.Selected), not the row checkboxes
						// that the delete button reads.
						foreach (Telerik.Web.UI.GridDataItem item in grdRulesPersonalWhitelist.Items)
						{
							if (item.Selected)
							{
								checkedCount++;
								// The old entry is identified by the text of the row's
								// "WhitelistedEmail" cell, which is what is passed to Delete.
								string whitelistedEmail = item["WhitelistedEmail"].Text;
								if(DBHandler.Delete(SID, whitelistedEmail) == true)
								{
									if (DBHandler.Add(SID, TxtAddEmailWl.Text) == true)
									{
										TxtAddEmailWl.Text = "";
										break;
									}
									else
									{
										lbWhiteListError.Text = StringsProvider1.GetString("/Pwlbl_Update_Failed"); 
									}
								}
								else
								{
									lbWhiteListError.Text = StringsProvider1.GetString("/Pwlbl_Update_Failed"); 
								}
							}
						}
                        // checkedCount counts the selected rows reached before the loop stops;
                        // with none selected the user is asked to select one and the grid is not
                        // rebuilt.
                        if (checkedCount == 0)
						{
							lbWhiteListError.Text = StringsProvider1.GetString("/Pwlbl_Select_One_Item"); 
						}
						else
                        {
							this.LoadWhitelist();
						}
					}
					else
					{
						lbWhiteListError.Text = StringsProvider1.GetString("/Pwlbl_EmailNotAdded"); 
						return;
					}
				}
				else
				{
					lbWhiteListError.Text = StringsProvider1.GetString("/Pwlbl_aspx.InvalidEmail");
					return;
				}
			}
			catch(Exception)
			{
				lbWhiteListError.Text = StringsProvider1.GetString("/Pwlbl_Update_Failed"); 
			}
		}

		/// <summary>
		/// Same replacement flow as BtnWhiteListUpdateClick, on the block list and its
		/// "BlocklistedEmail" column.
		/// </summary>
		protected void BtnBlockListUpdateClick(object sender, System.EventArgs e)
		{
			lbErrorBlockList.Text = "";
			CPBL_DBHandler DBHandler = new MailEssentials.ControlLists.CDBFactory(SetupType.PROVIDER_MEGUI).GetPersonalBlacklistDB();
            String DBLocation = Path.Combine(Common.GetRemotingHelperInstance().MEProductFolder, "Data\\");
			DBHandler.Init(DBLocation);
			
			try
			{
				TxtAddEmailBl.Text = TxtAddEmailBl.Text.Trim();
				if (this.isEmail(TxtAddEmailBl.Text))
				{
					if (this.isEmailLocalDomain(TxtAddEmailBl.Text))
					{
						lbErrorBlockList.Text = StringsProvider1.GetString("/Pwlbl_EmailNotLocalDomain");
						return;
					}
					if (DBHandler.IsEmailBlacklisted(SID, TxtAddEmailBl.Text) == false)
					{
						int checkedCount = 0;
						foreach (Telerik.Web.UI.GridDataItem item in grdRulesPersonalBlocklist.Items)
						{
							if (item.Selected)
							{
								checkedCount++;
								string blacklistedEmail = item["BlocklistedEmail"].Text;
								if(DBHandler.Delete(SID, blacklistedEmail) == true)
								{
									if (DBHandler.Add(SID, TxtAddEmailBl.Text) == true)
									{
										TxtAddEmailBl.Text = "";
										break;
									}
									else
									{
										lbErrorBlockList.Text = StringsProvider1.GetString("/Pwlbl_Update_Failed"); 
									}
								}
								else
								{
									lbErrorBlockList.Text = StringsProvider1.GetString("/Pwlbl_Update_Failed"); 
								}
							}
						}
                        if (checkedCount == 0)
						{
							lbErrorBlockList.Text = StringsProvider1.GetString("/Pwlbl_Select_One_Item"); 
						}
						else
                        {
							this.LoadBlocklist();
						}
					}
					else
					{
						lbErrorBlockList.Text = StringsProvider1.GetString("/Pwlbl_EmailNotAdded"); 
						return;
					}
				}
				else
				{
					lbErrorBlockList.Text = StringsProvider1.GetString("/Pwlbl_aspx.InvalidEmail");
					return;
				}
			}
			catch(Exception)
			{
				lbErrorBlockList.Text = StringsProvider1.GetString("/Pwlbl_Update_Failed"); 
			}
		}

		/// <summary>
		/// Deletes every allowed-list entry whose row checkbox is ticked on the current grid page,
		/// in one Delete call with the collected list; the call is made even when nothing is
		/// ticked. The header-checkbox state in view state is reset to false so the header box
		/// comes back unticked when ItemDataBound runs during the reload.
		/// </summary>
		protected void BtnWhiteListDeleteClick(Object sender, System.EventArgs e)
		{
			CPWL_DBHandler DBHandler = new MailEssentials.ControlLists.CDBFactory(SetupType.PROVIDER_MEGUI).GetPersonalWhitelistDB();
            String DBLocation = Path.Combine(Common.GetRemotingHelperInstance().MEProductFolder, "Data\\");
			DBHandler.Init(DBLocation);

			try
			{
				lbWhiteListError.Text = "";
				List<string> toDelete = new List<string>();
				foreach (Telerik.Web.UI.GridDataItem item in grdRulesPersonalWhitelist.Items)
				{
					// The FindControl helper returns null when a row has no such checkbox, and the
					// null check skips that row.
					CheckBox chkIsEnabled = (CheckBox)FindControl(item, "chkIsPersonalEnabledWhitelist");
					if (chkIsEnabled != null && chkIsEnabled.Checked == true)
					{
						string whitelistedEmail = item["WhitelistedEmail"].Text;
						toDelete.Add(whitelistedEmail);
					}
				}
				if (DBHandler.Delete(SID, toDelete) == false)
				{
					lbWhiteListError.Text = StringsProvider1.GetString("/Pwlbl_EmailNotDeleted"); 
				}
				TxtAddEmailWl.Text = "";
                this.ViewState["personal_TopCheckBox_Whitelist"] = false;
				LoadWhitelist();
			}
			catch(Exception Ex)
			{
				lbWhiteListError.Text = StringsProvider1.GetString("/Pwlbl_EmailNotDeleted"); 
				System.Diagnostics.Trace.WriteLine(Ex.ToString(), TraceCategory);
			}
		}

		/// <summary>
		/// Same as BtnWhiteListDeleteClick for the block list and its checkbox
		/// "chkIsPersonalEnabledBlocklist".
		/// </summary>
		protected void BtnBlockLstDeleteClick(Object sender, System.EventArgs e)
		{
			CPBL_DBHandler DBHandler = new MailEssentials.ControlLists.CDBFactory(SetupType.PROVIDER_MEGUI).GetPersonalBlacklistDB();
            String DBLocation = Path.Combine(Common.GetRemotingHelperInstance().MEProductFolder, "Data\\");
			DBHandler.Init(DBLocation);

			try
			{
				lbErrorBlockList.Text = "";
				List<string> toDelete = new List<string>();
				foreach (Telerik.Web.UI.GridDataItem item in grdRulesPersonalBlocklist.Items)
				{
					CheckBox chkIsEnabled = (CheckBox)FindControl(item, "chkIsPersonalEnabledBlocklist");
					if (chkIsEnabled != null && chkIsEnabled.Checked == true)
					{
						string blacklistedEmail = item["BlocklistedEmail"].Text;
						toDelete.Add(blacklistedEmail);
					}
				}
				if (DBHandler.Delete(SID, toDelete) == false)
				{
					lbErrorBlockList.Text = StringsProvider1.GetString("/Pwlbl_EmailNotDeleted"); 
				}
				TxtAddEmailBl.Text = "";
                this.ViewState["personal_TopCheckBox_Blocklist"] = false;
				LoadBlocklist();
			}
			catch(Exception Ex)
			{
				lbErrorBlockList.Text = StringsProvider1.GetString("/Pwlbl_EmailNotDeleted"); 
				System.Diagnostics.Trace.WriteLine(Ex.ToString(), TraceCategory);
			}
		}

        /// <summary>
        /// Starts deleting the whole allowed list for this SID, tracked by
        /// DeleteAllWhitelistResult: the button is disabled, the result set to 0 and the
        /// allowed-list timer enabled, so a later tick shows the outcome, rebuilds the grid once no
        /// import is running and resets the result to -1.
        /// </summary>
        protected void btnWhiteListDeleteAllClick(object sender, EventArgs e)
        {
            if (this.DeleteAllWhitelistResult == 0) return; // there's one task already in execution

            this.lbWhiteListError.Text = StringsProvider1.GetString("/Pwlbl_aspx.DeleteProgress");
            
            DeleteAllWhitelistResult = 0;
            btnWhiteListDeleteAll.Enabled = false;
            TmrWhitelistUploadStatus.Enabled = true;

            // The delete runs on a separate thread, which the request waits for, so that its
            // reload of the grid comes before the page renders; the upload-status timer tick
            // later reads DeleteAllWhitelistResult from the session to show the outcome.
            Thread delAll = new Thread(DeleteAllWhitelist);
            delAll.Start();
            delAll.Join();
        }

        /// <summary>
        /// Session-backed state of the allowed-list delete-all, so it outlives the page instance
        /// and is read by timer ticks: -1 idle (also the value seeded when the session has none), 0
        /// running, 1 succeeded, 2 failed.
        /// </summary>
        public int DeleteAllWhitelistResult
        {
            get
            {
                if (this.Session["deleteAllWhitelistResult"] == null) this.Session["deleteAllWhitelistResult"] = -1;
                return (int)this.Session["deleteAllWhitelistResult"];
            }
            set
            {
                this.Session["deleteAllWhitelistResult"] = value;
            }
        }

        /// <summary>
        /// Runs outside the request thread, which waits for it: its writes to page controls are
        /// rendered with the page, and the session result reaches the user through the timer tick.
        /// </summary>
        private void DeleteAllWhitelist()
        {
            try
            {
                CPWL_DBHandler DBHandler = new MailEssentials.ControlLists.CDBFactory(SetupType.PROVIDER_MEGUI).GetPersonalWhitelistDB();
                String DBLocation = Path.Combine(Common.GetRemotingHelperInstance().MEProductFolder, "Data\\");
                DBHandler.Init(DBLocation);
                // Delete with only the SID is the call this page uses to clear the whole list; the
                // per-entry calls elsewhere pass an address or a list of addresses as well.
                DBHandler.Delete(SID);

                this.LoadWhitelist();
                // The result is set after the reload, so the next tick sees 1, rebuilds the grid
                // again if no import is running, clears the label and resets the result to -1.
                this.DeleteAllWhitelistResult = 1;
            }
            catch (Exception Ex)
            {
                this.lbWhiteListError.Text = StringsProvider1.GetString("/Pwlbl_EmailNotDeleted");
                System.Diagnostics.Trace.WriteLine(Ex.ToString(), TraceCategory);
                // Result 2 makes the next tick show the not-deleted message and, once no import is
                // running, rebuild the grid and reset to -1.
                this.DeleteAllWhitelistResult = 2;
            }
        }

        /// <summary>
        /// Starts deleting the whole block list the same way, but the worker thread is not joined,
        /// so the request finishes while the delete may still run and the page renders with the
        /// result still 0.
        /// </summary>
        protected void btnBlockListDeleteAllClick(object sender, EventArgs e)
        {
            if (this.DeleteAllBlocklistResult == 0) return; // there's one task already in execution

            this.lbErrorBlockList.Text = StringsProvider1.GetString("/Pwlbl_aspx.DeleteProgress");
            DeleteAllBlocklistResult = 0;
            btnBlockListDeleteAll.Enabled = false;
            // The allowed-list timer's tick reports both lists' delete-all.
            TmrWhitelistUploadStatus.Enabled = true;
            new Thread(DeleteAllBlocklist).Start();
        }

        /// <summary>
        /// Same states as DeleteAllWhitelistResult for the block list, in its own session key: -1
        /// idle, 0 running, 1 succeeded, 2 failed.
        /// </summary>
        public int DeleteAllBlocklistResult
        {
            get
            {
                if (this.Session["deleteAllBlocklistResult"] == null) this.Session["deleteAllBlocklistResult"] = -1;
                return (int)this.Session["deleteAllBlocklistResult"];
            }
            set
            {
                this.Session["deleteAllBlocklistResult"] = value;
            }
        }

        /// <summary>
        /// Runs without the request waiting for it and does not rebuild the grid; it reports only
        /// through DeleteAllBlocklistResult, and the allowed-list timer tick does the reload once
        /// it reads 1 or 2.
        /// </summary>
        private void DeleteAllBlocklist()
        {
            try
            {
                CPBL_DBHandler DBHandler = new MailEssentials.ControlLists.CDBFactory(SetupType.PROVIDER_MEGUI).GetPersonalBlacklistDB();
                String DBLocation = Path.Combine(Common.GetRemotingHelperInstance().MEProductFolder, "Data\\");
                DBHandler.Init(DBLocation);
                DBHandler.Delete(SID);

                this.DeleteAllBlocklistResult = 1;
            }
            catch (Exception Ex)
            {
                this.lbErrorBlockList.Text = StringsProvider1.GetString("/Pwlbl_EmailNotDeleted");
                System.Diagnostics.Trace.WriteLine(Ex.ToString(), TraceCategory);
                this.DeleteAllBlocklistResult = 2;
            }
        }

		/// <summary>
		/// Renames and widens the column at index 3 of the grid's master table, so it depends on
		/// the column order in the markup.
		/// </summary>
		protected void grdRulesPersonalWhitelist_DataBound(Object sender, EventArgs e)
		{
			grdRulesPersonalWhitelist.MasterTableView.Columns[3].HeaderText = StringsProvider1.GetString("/WhitelistPersonal_ascx.grdRulesPersonalWhitelistedEmail");
			grdRulesPersonalWhitelist.MasterTableView.Columns[3].HeaderStyle.Width = new Unit("99%");
		}

		protected void grdRulesPersonalBlocklist_DataBound(Object sender, EventArgs e)
		{
			grdRulesPersonalBlocklist.MasterTableView.Columns[3].HeaderText = StringsProvider1.GetString("/BlocklistPersonal_ascx.grdRulesPersonalEmail");
			grdRulesPersonalBlocklist.MasterTableView.Columns[3].HeaderStyle.Width = new Unit("99%");
		}

		/// <summary>
		/// Only the header item is changed. Because rebinding rebuilds the header, the header
		/// checkbox is set again from the view-state value that the toggle and delete handlers
		/// store; with no value stored it keeps its markup default. The header cells are then
		/// titled and sized 45% and 55%.
		/// </summary>
		protected void grdRulesPersonalWhitelist_ItemDataBound(Object sender, GridItemEventArgs e)
		{
			if (e.Item.GetType() == typeof(GridHeaderItem)) 
			{
                if (this.ViewState["personal_TopCheckBox_Whitelist"] != null)
                {
                    CheckBox chkTopPersonalWhitelist = (CheckBox)FindControl(e.Item, "chkPersonalHeaderWhitelist");
                    chkTopPersonalWhitelist.Checked = (bool)this.ViewState["personal_TopCheckBox_Whitelist"];
                }

				GridHeaderItem headerItem = (GridHeaderItem) e.Item;
				headerItem["User"].Text = StringsProvider1.GetString("/WhitelistPersonal_ascx.grdRulesPersonalUser");
				headerItem["WhitelistedEmail"].Text = StringsProvider1.GetString("/WhitelistPersonal_ascx.grdRulesPersonalWhitelistedEmail");

				headerItem["User"].Width = new Unit("45%");
				headerItem["WhitelistedEmail"].Width = new Unit("55%");
			}
		}

		/// <summary>
		/// Same header handling for the block-list grid, with its own view-state key and checkbox.
		/// </summary>
		protected void grdRulesPersonalBlocklist_ItemDataBound(Object sender, GridItemEventArgs e)
		{
			if (e.Item.GetType() == typeof(GridHeaderItem)) 
			{
                if (this.ViewState["personal_TopCheckBox_Blocklist"] != null)
                {
                    CheckBox chkTopPersonalBlocklist = (CheckBox)FindControl(e.Item, "chkPersonalHeaderBlocklist");
                    chkTopPersonalBlocklist.Checked = (bool)this.ViewState["personal_TopCheckBox_Blocklist"];
                }

				GridHeaderItem headerItem = (GridHeaderItem) e.Item;
                headerItem["User"].Text = StringsProvider1.GetString("/BlocklistPersonal_ascx.grdRulesPersonalUser");
                headerItem["BlocklistedEmail"].Text = StringsProvider1.GetString("/BlocklistPersonal_ascx.grdRulesPersonalEmail");

				headerItem["User"].Width = new Unit("45%");
				headerItem["BlocklistedEmail"].Width = new Unit("55%");
			}
		}

		/// <summary>
		/// The grid is fed one page at a time from the store, so a page change must store the new
		/// index and fetch again; LoadWhitelist turns index 2 into page number 3.
		/// </summary>
		protected void grdRulesPersonalWhitelist_PageIndexChanged(Object sender, Telerik.Web.UI.GridPageChangedEventArgs e)
		{
			grdRulesPersonalWhitelist.CurrentPageIndex = e.NewPageIndex;
			LoadWhitelist(); 
		}

		protected void grdRulesPersonalBlocklist_PageIndexChanged(Object sender, Telerik.Web.UI.GridPageChangedEventArgs e)
		{
			grdRulesPersonalBlocklist.CurrentPageIndex = e.NewPageIndex;
			LoadBlocklist(); 
		}

		/// <summary>
		/// Sets every row checkbox on the current grid page to the header checkbox's state, and
		/// remembers that state in view state so ItemDataBound can put it back on the header after
		/// a rebind.
		/// </summary>
		protected void ToggleSelectedStatePersonalWhitelist(Object sender, EventArgs e)
		{
			CheckBox headerCheckBox = (sender as CheckBox);
			foreach (Telerik.Web.UI.GridDataItem item in grdRulesPersonalWhitelist.Items)
			{
				CheckBox isPersonalChecked = (CheckBox)FindControl(item, "chkIsPersonalEnabledWhitelist");
				isPersonalChecked.Checked = headerCheckBox.Checked;
			}

            this.ViewState["personal_TopCheckBox_Whitelist"] = headerCheckBox.Checked;
		}

		protected void ToggleSelectedStatePersonalBlocklist(Object sender, EventArgs e)
		{
			CheckBox headerCheckBox = (sender as CheckBox);
			foreach (Telerik.Web.UI.GridDataItem item in grdRulesPersonalBlocklist.Items)
			{
				CheckBox isPersonalChecked = (CheckBox)FindControl(item, "chkIsPersonalEnabledBlocklist");
				isPersonalChecked.Checked = headerCheckBox.Checked;
			}

			this.ViewState["personal_TopCheckBox_Blocklist"] = headerCheckBox.Checked;
		}


		private static System.Text.RegularExpressions.Regex EmailValRegex = new System.Text.RegularExpressions.Regex(@"^[a-zA-Z0-9!$'*+/\-_#%?^`&=~}{|]+(\.[a-zA-Z0-9!$'*+/\-_#%?^`&=~}{|]+)*@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([\w\--['&_\]]]+)(\.[\w\--['&_\]]]+)*))(\]?)$", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

		private bool isEmail(string inputEmail)
		{
			return EmailValRegex.IsMatch(inputEmail);
		}

        private bool isEmailLocalDomain(string inputEmail, List<SharedSettingsDomainsObj> predefinedDomains = null)
		{
			bool isLocalDomain = false;
			int atSignPos = inputEmail.IndexOf("@");
			if ( atSignPos != -1 )
			{
				string inputEmailDomain = inputEmail.Substring(atSignPos + 1);

                List<SharedSettingsDomainsObj> domains = null;
                if (predefinedDomains == null)
                {
                    domains = Common.GetRemotingHelperInstance().GetSharedSettingsDomainList();
                }
                else
                {
                    domains = predefinedDomains;
                }

                int numberOfLocalDomains = (from domain in domains
										   where inputEmailDomain.ToLower() == domain.Domain.ToLower()
										   select domain).Count();

				isLocalDomain = (numberOfLocalDomains > 0 );
			}			
			return isLocalDomain;
		}

		/// <summary>
		/// Key passed to every list call. The first read takes the value in
		/// Context.Items["KeyLogged"], fetches the cache entry for it with GetSpecificCache and
		/// splits it on "|", which needs at least four fields: for "a|acct|b|sid" the second field
		/// is "acct" and the fourth "sid". The second field is used when
		/// GetSId.IsUserPartOfLocalDomain accepts it, otherwise the fourth. The choice is kept in
		/// view state under "cachedSID", so later reads and postbacks skip the lookup unless the
		/// stored value is blank.
		/// </summary>
		public string SID
		{
			get
			{
                string sid = null;
                if (this.ViewState["cachedSID"] != null) sid = this.ViewState["cachedSID"].ToString();

                if (!String.IsNullOrWhiteSpace(sid)) return sid; // return the SID from viewstate

                string KeyLogged = Context.Items["KeyLogged"].ToString();
                string cachedValue = Common.GetRemotingHelperInstance().GetSpecificCache(KeyLogged).ToString();
                string[] valArr = cachedValue.Split('|');
                string AccountId = valArr[1];
                string Sid = valArr[3];

                if (GetSId.IsUserPartOfLocalDomain(AccountId))
                {
                    this.ViewState["cachedSID"] = AccountId;
                    return AccountId;
                }
                else
                {
                    GetSId.IsUserPartOfLocalDomain(Sid);
                    this.ViewState["cachedSID"] = Sid;
                    return Sid;
                }
			}
		}

		/// <summary>
		/// Searches for a control by ID within the given control's naming container, such as one
		/// grid row, and returns null when there is none.
		/// </summary>
		private Control FindControl(Control control, string controlName)
		{
			Control result = control.FindControl(controlName);
			return result;
		}

		/// <summary>
		/// Re-entry guard for LoadWhitelist; it is volatile because the delete-all worker thread
		/// also calls LoadWhitelist while the request thread waits, and each read then sees the
		/// latest write from either thread.
		/// </summary>
		private volatile bool isLoadingWhitelist = false;
		/// <summary>
		/// Rebuilds the allowed-list grid from the store: asks for one page, using the grid's
		/// zero-based CurrentPageIndex plus one and its PageSize, plus the total count, which goes
		/// into VirtualItemCount so the pager covers the whole list while only one page is bound.
		/// Each address is wrapped with the SID in a WhitelistPersonalObj row. With a blank SID
		/// nothing is bound, and errors are only traced.
		/// </summary>
		private void LoadWhitelist()
		{
			CPWL_DBHandler DBHandler = new MailEssentials.ControlLists.CDBFactory(SetupType.PROVIDER_MEGUI).GetPersonalWhitelistDB();
            String DBLocation = Path.Combine(Common.GetRemotingHelperInstance().MEProductFolder, "Data\\");
			DBHandler.Init(DBLocation);

			try
			{
				// logic to stop LoadWhitelist being nested within itself (can occur when delete all is clicked)
				if (isLoadingWhitelist) return;
				isLoadingWhitelist = true;

				// reload the grid
				string sid_value = SID;
				if (!string.IsNullOrEmpty(sid_value))
				{
					int total = 0;
                    List<WhitelistPersonalObj> data = new List<WhitelistPersonalObj>();
                    List<string> tempData = DBHandler.GetWhitelistedEmails(SID, this.grdRulesPersonalWhitelist.CurrentPageIndex + 1, grdRulesPersonalWhitelist.PageSize);
                    total = DBHandler.GetNumberOfWhitelistedEmails(SID);
                    
					foreach (string email in tempData)
					{
						WhitelistPersonalObj dbInstance = new WhitelistPersonalObj();
						dbInstance.WhitelistedEmail = email;
						dbInstance.SID = sid_value;
						data.Add(dbInstance);
					}

                    // When entries exist but the current page came back empty, as after deleting
                    // the last rows of the last page, the index steps back one and the method runs
                    // again; the guard is cleared first so the nested call is not turned away.
                    // Example: page size 10, 21 entries, page index 2 showing entry 21; deleting
                    // it leaves 20, page 3 is empty, so index 1 shows entries 11 to 20.
                    if (total > 0 && data.Count == 0)
                    {
                        grdRulesPersonalWhitelist.CurrentPageIndex--;
                        isLoadingWhitelist = false;
                        LoadWhitelist();
                        return;
                    }

					grdRulesPersonalWhitelist.VirtualItemCount = total;
					grdRulesPersonalWhitelist.DataSource = data;
					grdRulesPersonalWhitelist.DataBind();
				}
				return;
			}
			catch(Exception Ex)
			{
				System.Diagnostics.Trace.WriteLine(Ex.ToString(), TraceCategory);
				return;
			}
            finally { isLoadingWhitelist = false; }
		}

		private volatile bool isLoadingBlocklist = false;
		/// <summary>
		/// Rebuilds the block-list grid the same way LoadWhitelist does, using the block-list
		/// database, BlocklistPersonalObj rows and its own guard.
		/// </summary>
		private void LoadBlocklist()
		{
			CPBL_DBHandler DBHandler = new MailEssentials.ControlLists.CDBFactory(SetupType.PROVIDER_MEGUI).GetPersonalBlacklistDB();
            String DBLocation = Path.Combine(Common.GetRemotingHelperInstance().MEProductFolder, "Data\\");
			DBHandler.Init(DBLocation);

			try
			{
				// logic to stop LoadBlocklist being nested within itself (can occur when delete all is clicked)
				if (isLoadingBlocklist) return;
				isLoadingBlocklist = true;

                
				// reload the grid
                string sid_value = SID;
				if (!string.IsNullOrEmpty(sid_value))
				{
					int total = 0;
                    List<BlocklistPersonalObj> data = new List<BlocklistPersonalObj>();
                    List<string> tempData = DBHandler.GetBlacklistedEmails(SID, this.grdRulesPersonalBlocklist.CurrentPageIndex + 1, grdRulesPersonalBlocklist.PageSize);
                    total = DBHandler.GetNumberOfBlacklistedEmails(SID);
                    
					foreach (string email in tempData)
					{
						BlocklistPersonalObj dbInstance = new BlocklistPersonalObj();
						dbInstance.BlocklistedEmail = email;
						dbInstance.SID = sid_value;
						data.Add(dbInstance);
					}

                    // Same step-back-one-page rule as the allowed list.
                    if (total > 0 && data.Count == 0)
                    {
                        grdRulesPersonalBlocklist.CurrentPageIndex--;
                        isLoadingBlocklist = false;
                        LoadBlocklist();
                        return;
                    }
             
					grdRulesPersonalBlocklist.VirtualItemCount = total;
					grdRulesPersonalBlocklist.DataSource = data;
					grdRulesPersonalBlocklist.DataBind();
				}
				return;
			}
			catch(Exception Ex)
			{
				System.Diagnostics.Trace.WriteLine(Ex.ToString(), TraceCategory);
				return;
			}
            finally { isLoadingBlocklist = false; }
		}

        /// <summary>
        /// Handles each tick of the allowed-list timer. It first fetches the allowed-list import
        /// status; if that throws, a new default ImportStatusObj is used. Then for each delete-all
        /// result: 0 rebuilds the grid when no import is running; 1 and 2 rebuild it and reset the
        /// result to -1 only when no import is running, so a running import delays the reset to a
        /// later tick, and set the label to empty or the not-deleted message. Last it reports the
        /// import status itself.
        /// </summary>
        protected void TmrWhitelistUploadStatus_Tick(object sender, EventArgs e)
        {
            MEC.Configuration.Base.ImportStatusObj status;
            try
            {
                status = Common.GetRemotingHelperInstance().GetImportStatus(MEC.Configuration.Base.ItemInProgress.PersonalWhiteList, SID);
            }
            catch (Exception Ex)
            {
                System.Diagnostics.Trace.WriteLine("Error: getting import status: " + Ex.ToString(), TraceCategory);
                status = new MEC.Configuration.Base.ImportStatusObj();
            }

            MEC.Configuration.Base.ImportStatus curStatus = status.CurrentStatus;

            switch (this.DeleteAllWhitelistResult)
            {
                case 0:
                    if (curStatus != MEC.Configuration.Base.ImportStatus.Working) 
                        this.LoadWhitelist();
                    break;
                case 1:
                    if (curStatus != MEC.Configuration.Base.ImportStatus.Working)
                    {
                        this.LoadWhitelist();
                        this.DeleteAllWhitelistResult = -1;
                    }
                    this.lbWhiteListError.Text = string.Empty;
                    break;
                case 2:
                    if (curStatus != MEC.Configuration.Base.ImportStatus.Working)
                    {
                        this.LoadWhitelist();
                        this.DeleteAllWhitelistResult = -1;
                    }
                    this.lbWhiteListError.Text = StringsProvider1.GetString("/Pwlbl_EmailNotDeleted");
                    break;
            }

            switch (this.DeleteAllBlocklistResult)
            {
                case 0:
                    if (curStatus != MEC.Configuration.Base.ImportStatus.Working)
                        this.LoadBlocklist();
                    break;
                case 1:
                    if (curStatus != MEC.Configuration.Base.ImportStatus.Working)
                    {
                        this.LoadBlocklist();
                        this.DeleteAllBlocklistResult = -1;
                    }
                    this.lbErrorBlockList.Text = string.Empty;
                    break;
                case 2:
                    if (curStatus != MEC.Configuration.Base.ImportStatus.Working)
                    {
                        this.LoadBlocklist();
                        this.DeleteAllBlocklistResult = -1;
                    }
                    this.lbErrorBlockList.Text = StringsProvider1.GetString("/Pwlbl_EmailNotDeleted");
                    break;
            }


            // Working shows the background message and rebuilds both grids. Failed shows the
            // processed count. Completed redirects to the page with the processed count in
            // "whitelistImport" whichever branch runs, so a fresh first request runs Page_Load's
            // status display. Unknown and NotFound show the unsupported-type and file-not-found
            // messages.
            switch (curStatus)
            {
                case MEC.Configuration.Base.ImportStatus.Working:
                    this.lbWhiteListError.Text = StringsProvider1.GetString("importBackground");
                    LoadWhitelist();
                    LoadBlocklist();
                    break;
                
                case MEC.Configuration.Base.ImportStatus.Failed:
                    this.lbWhiteListError.Text = String.Format(StringsProvider1.GetString("ImportFailed"), status.ProcessedItems);
                    break;                    

                case MEC.Configuration.Base.ImportStatus.Completed:
                    if (Request.QueryString["whitelistImport"] == null) Response.Redirect("pwlbl.aspx?whitelistImport=" + status.ProcessedItems);
                    else Response.Redirect("pwlbl.aspx?whitelistImport=" + status.ProcessedItems);
                    
                    break;

                case MEC.Configuration.Base.ImportStatus.Unknown:
                    this.lbWhiteListError.Text = StringsProvider1.GetString("fileTypeNotSupported");
                    break;

                case MEC.Configuration.Base.ImportStatus.NotFound:
                    this.lbWhiteListError.Text = StringsProvider1.GetString("ImportFileNotFound");
                    break;
            }
            // The timer stays on while the import is Working or either delete-all result is still
            // 0, and goes off otherwise. Example: import NotRunning, allowed-list result just
            // reset to -1, block-list result 0: the timer stays on for the block list.
            TmrWhitelistUploadStatus.Enabled = curStatus == MEC.Configuration.Base.ImportStatus.Working || this.DeleteAllWhitelistResult == 0 || this.DeleteAllBlocklistResult == 0;
        }

        /// <summary>
        /// Each tick of the block-list timer reports only the block-list import status, in the same
        /// way as the allowed-list tick does for its import, redirecting with "blocklistImport" on
        /// completion; delete-all results are not read here.
        /// </summary>
        protected void TmrBlocklistUploadStatus_Tick(object sender, EventArgs e)
        {
            MEC.Configuration.Base.ImportStatusObj status;
            try
            {
                status = Common.GetRemotingHelperInstance().GetImportStatus(MEC.Configuration.Base.ItemInProgress.PersonalBlockList, SID);
            }
            catch (Exception Ex)
            {
                System.Diagnostics.Trace.WriteLine("Error: getting import status: " + Ex.ToString(), TraceCategory);
                status = new MEC.Configuration.Base.ImportStatusObj();
            }

            switch (status.CurrentStatus)
            {
                case MEC.Configuration.Base.ImportStatus.Working:
                    this.lbErrorBlockList.Text = StringsProvider1.GetString("importBackground");
                    LoadBlocklist();
                    LoadWhitelist();
                    break;
                
                case MEC.Configuration.Base.ImportStatus.Failed:
                    this.lbErrorBlockList.Text = String.Format(StringsProvider1.GetString("ImportFailed"), status.ProcessedItems);
                    break;
                    
                case MEC.Configuration.Base.ImportStatus.Completed:
                    if (Request.QueryString["blocklistImport"] == null) Response.Redirect("pwlbl.aspx?blocklistImport=" + status.ProcessedItems);
                    else Response.Redirect("pwlbl.aspx?blocklistImport=" + status.ProcessedItems);
                    break;

                case MEC.Configuration.Base.ImportStatus.Unknown:
                    this.lbErrorBlockList.Text = StringsProvider1.GetString("fileTypeNotSupported");
                    break;

                case MEC.Configuration.Base.ImportStatus.NotFound:
                    this.lbErrorBlockList.Text = StringsProvider1.GetString("ImportFileNotFound");
                    break;
            }
            // The block-list timer stays on only while its import is Working.
            TmrBlocklistUploadStatus.Enabled = status.CurrentStatus == MEC.Configuration.Base.ImportStatus.Working;
        }
	}
}
