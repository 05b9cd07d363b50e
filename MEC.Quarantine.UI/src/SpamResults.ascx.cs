/*
 * Shows the spam part of a quarantine search as a paged grid and lets the user approve or delete
 * the selected messages. Page_Load reads the page size from a cookie. When a spam filter id is in
 * the query string or a quick-search filter is in session, it loads the quarantine object and
 * builds or reuses a paged snapshot. The quarantine object and the snapshot are cached in session
 * under QUAR_OBJ and QUAR_SNP, so postbacks, paging and page-size changes reuse them instead of
 * searching again. UpdateDataSourceAndBind turns one snapshot page into grid rows. Approve and
 * delete record each handled row in view state by its global row index, and FillDeletedItems uses
 * that record to redraw those rows struck through after each bind. Full configuration admins also
 * see an evaluation notice, built from licensing data fetched through a remoting helper.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Telerik.Web.UI;
using AjaxControlToolkit;

using MEC.Quarantine.UI.Helpers;
using ContentSecurity.ML.Quar;
using ContentSecurity.ML.Quar.Base;
using MEC.ML.QuarFilterManager;
using System.Text;
using System.Threading;

using System.Xml.Serialization;
using MEC.Configuration.Base;


namespace MEC.Quarantine.UI
{
    /// <summary>
    /// User control for the spam results tab; the grid, the two pairs of approve/delete buttons and
    /// the evaluation notice labels are declared in its markup and bound to the protected fields
    /// below by name.
    /// </summary>
    public class SpamResults : System.Web.UI.UserControl
    {
        /// <summary>
        /// Trace category for every FileLog message, so this control's output can be filtered in
        /// the trace listeners.
        /// </summary>
        private const string CATEGORY = "QuarWeb";

        /// <summary>
        /// Quarantine access object, set only by LoadQuarObject, which runs when Page_Load finds a
        /// filter id or a quick-search filter; the approve and delete handlers call through it.
        /// </summary>
        private IQuar m_quar = null;
        /// <summary>
        /// Paged search result; set by GetQuarItems or GetQuarItemsXML, or restored from session. A
        /// null value tells NeedDataSource that no search was set up in this request.
        /// </summary>
        private IQuarSnapshot m_snapshot = null;
        /// <summary>
        /// One-based page number passed to the snapshot's GetPage, while the grid's
        /// CurrentPageIndex is zero-based; grid index 2 means snapshot page 3.
        /// </summary>
        private int m_iSnapshotPage;

        /// <summary>
        /// Session key under which the quarantine object is cached for the whole session.
        /// </summary>
        private const string QUAR_OBJ = "IQUAR_OBJECT";
        /// <summary>
        /// Session key for the current snapshot; cleared on each first load so that a new visit
        /// runs a new search.
        /// </summary>
        private const string QUAR_SNP = "IQUAR_SNAPSHOT";

        /// <summary>
        /// Instance field, so it starts false on every request; it lets the body of the page-size
        /// handler run only once when that handler is raised twice in one request.
        /// </summary>
        private bool pageChangeCalled;

        /// <summary>
        /// Controls and components from the markup; the strings provider supplies every localized
        /// text used below.
        /// </summary>
        protected Telerik.Web.UI.RadScriptManager RadScriptManager1;
        protected Telerik.Web.UI.RadCodeBlock RadCodeBlock1;
        protected System.Web.UI.WebControls.Literal PrefixContainer;
        protected System.Web.UI.WebControls.PlaceHolder placeHolder1;
        protected System.Web.UI.WebControls.Label lb_nagware;
        protected System.Web.UI.WebControls.Image btn_buynow;
        protected System.Web.UI.WebControls.Label lb_scripttag;
        protected System.Web.UI.WebControls.Button btnApproveUp;
        protected System.Web.UI.WebControls.Button btnDeleteUp;
        protected Telerik.Web.UI.RadGrid RadGridSpamResults;
        protected System.Web.UI.WebControls.Button btnApproveDown;
        protected System.Web.UI.WebControls.Button btnDeleteDown;
        protected System.Web.UI.WebControls.Literal SuffixContainer;
        protected MailEssentials.StringsProvider.MEStringsProvider StringsProvider1;
        protected Telerik.Web.UI.RadAjaxManager RadAjaxManager1;
        protected System.Web.UI.WebControls.Button BtnRebindForSpam;
        protected Telerik.Web.UI.RadWindowManager RadWindowManager1;

        #region Page_Init

        /// <summary>
        /// Auto-wired Init handler; runs on first loads and postbacks alike, so the confirm prompts
        /// are attached to the buttons on every request.
        /// </summary>
        protected void Page_Init()
        {
            if(!Page.IsPostBack)
            {
                // Trace marker written only on first loads, to separate one visit from the next in
                // the trace output.
                FileLog("---------- quarresult.aspx.cs ----------");
            }
            InitControls();
        }

        /// <summary>
        /// The strings provider is initialized before base.OnInit because base.OnInit raises Init
        /// and so runs Page_Init, whose InitControls already needs localized texts.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            StringsProvider1.BeginInit();
            StringsProvider1.EndInit();
            base.OnInit(e);
        }

        #endregion Page_Init

        #region Page_Load

        protected void Page_Load(object sender, System.EventArgs e)
        {
            if (!IsPostBack)
            {
                // The default is 10 rows; a cookie written by the page-size handler overrides it,
                // for example a cookie value of "50" gives 50 rows. This runs only on first loads,
                // because on postbacks the grid keeps its own page size.
                int pageSize = 10;
                HttpCookie pageSizeCookie = Request.Cookies["spam_quar_page_size"];

                if (pageSizeCookie != null && !String.IsNullOrEmpty(pageSizeCookie.Value))
                    pageSize = int.Parse(pageSizeCookie.Value);

                // The size is assigned only when it differs, so an unchanged grid keeps its
                // current paging state.
                if (RadGridSpamResults.PageSize != pageSize)
                    RadGridSpamResults.PageSize = pageSize;

            }

            // Search work is done only when a saved filter id is in the request or a quick search
            // is stored in session; otherwise the quarantine object is not loaded and m_snapshot
            // stays null.
            if (this.Session["QuickSearchSpamFilter"] != null || this.Request.Params["SpamFilterID"] != null)
            {
                // A page number stored under SNAPSHOT_CURRENT_PAGE is one-based and used once: a
                // stored 3 opens grid index 2, and clearing the key lets later requests follow the
                // grid's own index.
                if (this.Session["SNAPSHOT_CURRENT_PAGE"] != null)
                {
                    m_iSnapshotPage = Convert.ToInt32(this.Session["SNAPSHOT_CURRENT_PAGE"]);
                    RadGridSpamResults.CurrentPageIndex = m_iSnapshotPage - 1;
                    this.Session["SNAPSHOT_CURRENT_PAGE"] = null;
                }
                else
                {
                    // Without a stored page, the snapshot page follows the grid, one ahead of its
                    // zero-based index.
                    m_iSnapshotPage = RadGridSpamResults.CurrentPageIndex + 1;

                }
                // The snapshot is built only when the quarantine object could be obtained;
                // LoadQuarObject has already logged the reason if it failed.
                if (LoadQuarObject())
                {
                    SetLabelsAndGetSnapshot();
                }
            }

            // The framed header and footer around the control are rebuilt on every request.
            PrefixContainer.Text = Common.getTopContainerHeader(this.Page,
                                                StringsProvider1.GetString("/SpamResults_ascx.PrefixTitle"),
                                                "~/Img/quarantined_email.gif");
            SuffixContainer.Text = Common.getLowContainerHeader();

            // Runs on postbacks too, when the grid rows come back from view state without a
            // rebind, so rows approved or deleted earlier are struck through again.
            FillDeletedItems();

            //add for nagware 
            if (this.Context.User.IsInRole("FullConfigAdmin"))
            {
                try
                {
                    // Licensing data comes from a helper obtained through the remoting activator;
                    // any exception here, including a failed connection, falls to the catch below,
                    // which hides the notice.
                    RemotingActivator remotingActivator = new RemotingActivator();
                    IRemotingHelper rh = (IRemotingHelper)remotingActivator.GetObject(typeof(IRemotingHelper));
                    LicensingPageObj helper = rh.GetLicensePageInfo();
                    // The notice appears only when status notifications are on and the whole
                    // product is in evaluation; in every other case the label is cleared and the
                    // buy button is hidden.
                    if (rh.GetStatusNotifications())
                    {
                        if (helper.IsWholeProductEvaluation)
                        {
                            FileLog("------------Nagware is in Evaluation---------");
                            btn_buynow.Visible = true;
                            string link = Server.HtmlEncode(rh.GetBuyWebAddress());
                            StringBuilder sb = new StringBuilder();
                            // The notice is an HTML table whose bold alert text is followed by a
                            // span that the branches below fill in.
                            sb.Append("<TABLE cellSpacing='0' cellPadding='2' width='100%' border='0'> <TBODY><TR><TD><b>" + StringsProvider1.GetString("/spamresults_ascx.NagAlert") + "</b>&nbsp;<SPAN>");

                            // An expired anti-spam licence or no subscription shows the licence
                            // message; the localized format gets an opening link tag as {0} and
                            // the closing tag as {1}, so the link wraps whatever text the format
                            // places between them.
                            if (helper.AntiSpamStatus == EngineLicenseStatus.Expired || helper.IsSubscribed == false)
                            {
                                string msg = string.Format(StringsProvider1.GetString("LicenseMessage.m0"),
                                                                  "<a href='..\\MailSecurity\\CallHome.aspx' target='_blank'>",
                                                                  "</a>");
                                sb.Append("<font color='red'><b>" + msg + "</b></font><br>");
                                sb.Append(StringsProvider1.GetString("ExpiredMessage.expired"));
                             }
                            else
                            {
                                // In a running trial, the token "XXX" in the localized text is
                                // replaced by the days left; with 12 days left, "XXX" becomes
                                // "12".
                                String content = StringsProvider1.GetString("ExpiredMessage.trialexpire");
                                int days = helper.EmailSecurityEvaluationDaysLeft;
                                sb.Append("<font color='red'><b>" + content.Replace("XXX", days.ToString()) + "</b></font><br>");
                                sb.Append(StringsProvider1.GetString("ExpiredMessage.expired"));
                              }

                            // Not-for-retail licences get their own closing text instead of the
                            // buy-now text.
                            if (helper.IsNotForRetail)
                            {
                                sb.Append("&nbsp;");
                                sb.Append(StringsProvider1.GetString("ExpiredMessage.nfr"));
                              }
                            else
                            {
                                sb.Append("&nbsp;");
                                sb.Append(StringsProvider1.GetString("ExpiredMessage.buynow"));
                            }

                            sb.Append("</SPAN>	</TD></TR></TBODY> </TABLE>");

                            // The injected script makes the element with id 'evalpart' visible;
                            // for not-for-retail it also hides 'btnnags', and the buy button is
                            // hidden on the server. The try/catch keeps pages without those
                            // elements free of script errors.
                            if (helper.IsNotForRetail)
                            {
                                btn_buynow.Visible = false;
                                lb_scripttag.Text = "<script> try { document.getElementById('evalpart').style.display = ''; document.getElementById('btnnags').style.display = 'none'; } catch (err) { } </script>";
                                lb_scripttag.Visible = true;
                             }
                            else
                            {
                                lb_scripttag.Text = "<script> try { document.getElementById('evalpart').style.display = ''; } catch (err) { } </script>";
                                lb_scripttag.Visible = true;
                             }


                            // The label is filled and shown only in this evaluation branch.
                            lb_nagware.Text = sb.ToString();
                            lb_nagware.Visible = true;
                         }
                        else
                        {
                            lb_nagware.Text = "";
                            lb_nagware.Visible = false;

                            btn_buynow.Visible = false;
                        }
                    }
                    else
                    {
                        // Status notifications are off, so the notice and the buy button are
                        // hidden.
                        lb_nagware.Text = "";
                        lb_nagware.Visible = false;

                        btn_buynow.Visible = false;
                    }

                }
                catch (Exception ne)
                {
                    // Any licensing failure is traced and the notice hidden, so the results page
                    // still loads.
                    FileLog("error:Nagware error :: " + ne);
                    lb_nagware.Text = "";
                    lb_nagware.Visible = false;

                    btn_buynow.Visible = false;
                }
            }

            // Headers are set by column position, 1 to 4, so reordering grid columns in the markup
            // changes which header receives which text; UpdateDataSourceAndBind sets the same
            // texts again.
            RadGridSpamResults.MasterTableView.Columns[1].HeaderText = StringsProvider1.GetString("/spamresults_ascx.grdDataTime");
            RadGridSpamResults.MasterTableView.Columns[2].HeaderText = StringsProvider1.GetString("/spamresults_ascx.grdSender");
            RadGridSpamResults.MasterTableView.Columns[3].HeaderText = StringsProvider1.GetString("/spamresults_ascx.grdRecipients");
            RadGridSpamResults.MasterTableView.Columns[4].HeaderText = StringsProvider1.GetString("/spamresults_ascx.grdSubject");

        }

        /// <summary>
        /// Both the upper and lower button pairs ask for confirmation. The localized message is
        /// JavaScript-encoded so it can be passed as a literal argument, and when the onclick
        /// handler returns false the browser cancels the postback.
        /// </summary>
        private void InitControls()
        {
            string confirmApproveMessage = ScriptsHelper.EncodeJsString(StringsProvider1.GetString("/spamresults_ascx.spamResultsTab.ConfirmDlgApproveMsg"));
            string confirmDeleteMessage = ScriptsHelper.EncodeJsString(StringsProvider1.GetString("/spamresults_ascx.spamResultsTab.ConfirmDlgDeleteMsg"));
            btnApproveUp.Attributes.Add("onclick", "return confirm_dialog(" + confirmApproveMessage + ");");
            btnApproveDown.Attributes.Add("onclick", "return confirm_dialog(" + confirmApproveMessage + ");");

            btnDeleteUp.Attributes.Add("onclick", "return confirm_dialog(" + confirmDeleteMessage + ");");
            btnDeleteDown.Attributes.Add("onclick", "return confirm_dialog(" + confirmDeleteMessage + ");");
        }

        /// <summary>
        /// Walks the rendered rows and, for rows marked as handled, replaces cells 3 to 6 with the
        /// values saved at approve or delete time, wrapped in a line-through span. Data cell
        /// indexes run two ahead of the column indexes used for the headers: cell 3 holds the date
        /// shown under column 1.
        /// </summary>
        private void FillDeletedItems()
        {
            foreach (GridDataItem item in RadGridSpamResults.Items)
            {
                int index = item.ItemIndex;
                int currIndex = RadGridSpamResults.CurrentPageIndex;
                int pageSize = RadGridSpamResults.PageSize;
                // An ItemIndex of -1 and any row without exactly 7 cells are skipped, so only data
                // rows with the expected layout are touched.
                if (index != -1 && item.Cells.Count == 7)
                {
                    string itemText = item.Cells[3].Text;
                    // Only rows whose date cell is empty or already struck through are looked up;
                    // rows still showing live data are left alone.
                    if (String.IsNullOrEmpty(itemText) || itemText.IndexOf("line-through") > -1)
                    {
                        // The global index matches the one stored by the approve and delete
                        // handlers: page index 2 with page size 10 and row 4 gives 24.
                        int globalIndex = currIndex * pageSize + index;
                        QuarItemProps quarItemProps = GetSpecificDeletedQuarItem(globalIndex);
                        if (quarItemProps != null)
                        {
                          string sopen = @"<span style='text-decoration:line-through;'>";
                          string sclose = @"</span>";
                          item.Cells[3].Text = sopen + quarItemProps.ReceivedSTR + sclose;
                          item.Cells[4].Text = sopen +quarItemProps.Sender + sclose;
                          item.Cells[5].Text = sopen + quarItemProps.Recipients + sclose;
                          // Angle brackets are removed from the saved subject before it is wrapped
                          // in the span markup.
                          item.Cells[6].Text = sopen + quarItemProps.Subject.Replace("<","").Replace(">","") + sclose;
                          
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the handled-row list from view state, or a new empty list that is not stored
        /// until AddDeletedSpamQuar writes it back. Items kept in view state must be serializable
        /// for the list to survive postbacks.
        /// </summary>
        private List<DeleteQuarantineSpamItem> GetDeletedSpamQuar()
        {
            List<DeleteQuarantineSpamItem> deleteSpamQuar = new List<DeleteQuarantineSpamItem>();
            if (ViewState["deleteSpamQuar"] != null)
            {
                deleteSpamQuar = (List<DeleteQuarantineSpamItem>)ViewState["deleteSpamQuar"];
            }
            return deleteSpamQuar;
        }

        /// <summary>
        /// Read, append and write back; nothing filters duplicates, so the same global index can be
        /// recorded twice, and the lookup returns the first one.
        /// </summary>
        private void AddDeletedSpamQuar(DeleteQuarantineSpamItem deleteSpamQuar)
        {
            List<DeleteQuarantineSpamItem> quar = GetDeletedSpamQuar();
            quar.Add(deleteSpamQuar);
            ViewState["deleteSpamQuar"] = quar;
        }

        /// <summary>
        /// Linear search by global row index; returns the first saved props that match, or null
        /// when that row was never approved or deleted on this page's view state.
        /// </summary>
        private QuarItemProps GetSpecificDeletedQuarItem(int globalRowIndex)
        {
            List<DeleteQuarantineSpamItem> quar = GetDeletedSpamQuar();
            foreach (DeleteQuarantineSpamItem item in quar)
            {
                if (item.GlobalIndex == globalRowIndex)
                {
                    return item.QuarItemProps;
                }
            }
            return null;
        }

        /// <summary>
        /// A HyperLink child wins over the cell text; the type check is exact, so controls derived
        /// from HyperLink are not matched. With no link, the cell's own Text is returned, which on
        /// a struck row includes the span markup, or an empty string.
        /// </summary>
        private String GetCellText(TableCell cell)
        {
            foreach (System.Web.UI.Control ctrl in cell.Controls)
            {
                if (ctrl.GetType() == typeof(System.Web.UI.WebControls.HyperLink))
                {
                    System.Web.UI.WebControls.HyperLink hl = (System.Web.UI.WebControls.HyperLink)ctrl;
                    return hl.Text;
                }
            }
            if (cell.Text.Length > 0)
            {
                return cell.Text;
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Hides the grid and disables all four action buttons; the approve and delete handlers
        /// re-enable the buttons when they finish.
        /// </summary>
        private void NoSnapshotFound()
        {
            RadGridSpamResults.Visible = false;
            btnApproveDown.Enabled = false;
            btnApproveUp.Enabled = false;

            btnDeleteDown.Enabled = false;
            btnDeleteUp.Enabled = false;
        }

        /// <summary>
        /// Converts the current snapshot page into the grid's data source. doBinding is true when
        /// the caller needs an immediate DataBind; NeedDataSource and the page-size handler pass
        /// false because the grid binds the data source itself after those events.
        /// </summary>
        private void UpdateDataSourceAndBind(bool doBinding)
        {
            RadGridSpamResults.MasterTableView.Columns[1].HeaderText = StringsProvider1.GetString("/spamresults_ascx.grdDataTime");
            RadGridSpamResults.MasterTableView.Columns[2].HeaderText = StringsProvider1.GetString("/spamresults_ascx.grdSender");
            RadGridSpamResults.MasterTableView.Columns[3].HeaderText = StringsProvider1.GetString("/spamresults_ascx.grdRecipients");
            RadGridSpamResults.MasterTableView.Columns[4].HeaderText = StringsProvider1.GetString("/spamresults_ascx.grdSubject");
            
            // Any failure while reading the snapshot is logged under Q-code
            // "UpdateDataSourceAndBind" and stored in session; the grid keeps whatever it showed
            // before.
            try
            {
                // With no snapshot in this request there is nothing to show, so the grid is hidden
                // and the actions are disabled.
                if (m_snapshot == null)
                {                    
                    NoSnapshotFound();
                    return;
                }

                // An empty result still shows the grid with an empty list, while the buttons stay
                // disabled; VirtualItemCount 0 lets the DataBound handler write "(0)" on the Spam
                // tab.
                if (m_snapshot.TotalItems == 0)
                {
                    NoSnapshotFound();
                    RadGridSpamResults.Visible = true;
                    RadGridSpamResults.DataSource = new List<QuarItemProps>();                    
                    RadGridSpamResults.VirtualItemCount = 0;
                    if (doBinding)
                    {
                        RadGridSpamResults.DataBind();
                    }

                    return;
                }
                // Only the requested one-based page is fetched from the snapshot, not the whole
                // result.
                QuarItemProps[] quarItems = m_snapshot.GetPage(m_iSnapshotPage);
                List<QuarItemProps> quarList = new List<QuarItemProps>();               
                 foreach (QuarItemProps quarItem in quarItems)
                {                                       
                    // Items with an ID are real messages: brackets are stripped from the subject,
                    // sender and recipients are HTML-encoded, and an empty subject or "N\A" in any
                    // case is replaced by the localized no-subject text.
                    if (quarItem.ID != null)
                    {
                       quarItem.itemsubject = quarItem.itemsubject.Replace("<", "").Replace(">", "");
                       quarItem.itemsender = HttpUtility.HtmlEncode(quarItem.itemsender);
                       quarItem.itemrecipients = HttpUtility.HtmlEncode(quarItem.itemrecipients);
                       if (String.IsNullOrEmpty(quarItem.Subject))
                       {
                         quarItem.itemsubject =
                                      HttpUtility.HtmlEncode(StringsProvider1.GetString("/common..NoSubject"));
                       }
                       else if (quarItem.Subject.Equals("N\\A", StringComparison.InvariantCultureIgnoreCase))
                       {
                           quarItem.itemsubject = 
                               HttpUtility.HtmlEncode(StringsProvider1.GetString("/common..NoSubject"));
                       }
                        
                    }
                    else
                    {
                        // Items without an ID get the localized "processed" text as sender; with a
                        // null key they are also skipped by approve and delete, whose ToString
                        // call on the missing key throws and is caught.
                        quarItem.itemsender = HttpUtility.HtmlEncode(StringsProvider1.GetString("/spamresults_ascx.Processed"));
                    }
                    // Subjects longer than 200 characters are cut to 200 plus "..."; a
                    // 250-character subject becomes 203 characters. This applies to both branches
                    // above.
                    if ((quarItem.itemsubject != null) && (quarItem.itemsubject.Length > 200))
                    {
                        quarItem.itemsubject = quarItem.itemsubject.Substring(0, 200) + "...";
                    }
                    quarList.Add(quarItem);
                }


                // When the page yields no items, the grid's data source and visibility are left
                // unchanged.
                if (quarList.Count > 0)
                {
                    RadGridSpamResults.Visible = true;
                    RadGridSpamResults.DataSource = quarList;
                    // The virtual count is the total across all pages, so the pager can offer
                    // every page while only one is loaded: 45 items with 10 per page give 5 pages.
                    RadGridSpamResults.VirtualItemCount = m_snapshot.TotalItems;
                    if (doBinding)
                    {
                        RadGridSpamResults.DataBind();
                    }
                }
            }

            catch (Exception ex)
            {
                ErrorLog("UpdateDataSourceAndBind", ex);
            }

        }//UpdateDataSource

        /// <summary>
        /// Traces the code with the full exception and keeps "code;message" in session under
        /// ERROR_DETAILS, replacing any earlier entry; for example ("Q5", ex) stores "Q5;" followed
        /// by ex.Message.
        /// </summary>
        private void ErrorLog(string sErrorCode, Exception ex)
        {
            FileLog(String.Format("ERROR[{0}]: {1}", sErrorCode, ex));
            this.Session["ERROR_DETAILS"] = String.Format("{0};{1}", sErrorCode, ex.Message);
        }

        /// <summary>
        /// Same as the exception overload, for failures that have only a text message.
        /// </summary>
        private void ErrorLog(string sErrorCode, string sMessage)
        {
            FileLog(String.Format("ERROR[{0}]: {1}", sErrorCode, sMessage));
            this.Session["ERROR_DETAILS"] = String.Format("{0};{1}", sErrorCode, sMessage);
        }

        /// <summary>
        /// All logging goes through Trace.WriteLine, so the output reaches whatever trace listeners
        /// the application configures.
        /// </summary>
        private void FileLog(string sMessage)
        {
            System.Diagnostics.Trace.WriteLine(sMessage, CATEGORY);
        }

        /// <summary>
        /// Uses the session-cached quarantine object or creates one and caches it. A null instance
        /// is also stored, but a null session entry makes the next request try again. Returns
        /// false, logged as Q14 or Q1, when no object is available.
        /// </summary>
        private bool LoadQuarObject()
        {
            try
            {
                if (this.Session[QUAR_OBJ] == null)
                {
                    m_quar = Common.GetQuarInstance();
                    this.Session[QUAR_OBJ] = m_quar;
                }
                else
                {
                    m_quar = (IQuar)this.Session[QUAR_OBJ];
                }

                if (m_quar == null)
                {
                    ErrorLog("Q14", "Cannot obtain IQuar object");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                ErrorLog("Q1", ex);
                return false;
            }
        }

        private void GetQuarItems(String FilterID)
        {
            try
            {
                // m_snapshot is lazy loading
                FilterManager fm = new FilterManager();
                // Builds the snapshot for a saved filter id with the grid's current page size,
                // caches it for later postbacks, and restarts at page 1 with an immediate bind.
                m_snapshot = fm.GetSnapshot(FilterID, RadGridSpamResults.PageSize);
                this.Session[QUAR_SNP] = m_snapshot;
                m_iSnapshotPage = 1;
                UpdateDataSourceAndBind(true);
            }
            catch (Exception ex)
            {
                ErrorLog("Q5", ex);
            }

        }

        /// <summary>
        /// Same flow as GetQuarItems, but the filter comes as an XML filter definition, either the
        /// quick-search filter or one built for a canned folder; failures share the Q5 code.
        /// </summary>
        private void GetQuarItemsXML(String xmlString)
        {
            try
            {
                FilterManager fm = new FilterManager();
                m_snapshot = fm.GetSnapshotWithXML(xmlString, RadGridSpamResults.PageSize);
                this.Session[QUAR_SNP] = m_snapshot;
                m_iSnapshotPage = 1;
                UpdateDataSourceAndBind(true);
            }
            catch (Exception ex)
            {
                ErrorLog("Q5", ex);
            }

        }

        /// <summary>
        /// Chooses the snapshot source, in this order: a NO_QUARITEMS_FOUND flag, the SpamFilterID
        /// query value, then the quick-search XML in session. It also draws the search-criteria
        /// panel.
        /// </summary>
        private void SetLabelsAndGetSnapshot()
        {
            try
            {
                // A first load drops any cached snapshot so that opening the page always runs a
                // new search; postbacks keep it for paging.
                if (!IsPostBack)
                {
                    Session[QUAR_SNP] = null;
                }

                // With the flag set, m_snapshot is still null in this request, so the bind only
                // hides the grid and disables the buttons.
                if (Session["NO_QUARITEMS_FOUND"] != null)
                {
                    UpdateDataSourceAndBind(true);
                    return;
                }

                Filter[] filtersRecpsWithEmail = null;
                Filter[] tempfiltersRecpsWithEmail = null;
                Filter[] filtersOthers = null;
                bool send_or_recp = false;

                // Recipient and other filters saved in session by the search page feed only the
                // criteria panel here.
                if (Session["FILTERS_RECPS_WITH_EMAIL"] != null)
                {
                    filtersRecpsWithEmail = (Filter[])Session["FILTERS_RECPS_WITH_EMAIL"];

                    tempfiltersRecpsWithEmail = new Filter[filtersRecpsWithEmail.Length];
                    for (int i = 0; i < tempfiltersRecpsWithEmail.Length; i++)
                    {
                        tempfiltersRecpsWithEmail[i] = new Filter(filtersRecpsWithEmail[i].FieldName, filtersRecpsWithEmail[i].Value, filtersRecpsWithEmail[i].Value);
                    }
                }
                if (Session["FILTERS_OTHERS"] != null)
                {
                    filtersOthers = (Filter[])Session["FILTERS_OTHERS"];
                }
                if (Session["SEND_OR_RECP"] != null)
                {
                    send_or_recp = (bool)Session["SEND_OR_RECP"];
                }

                // display the search criteria
                SetSearchCriteriaLabels(filtersRecpsWithEmail, filtersOthers);

                string FilterID = string.Empty;

                // A filter id in the query string takes precedence over a stored quick search.
                if (Request.Params["SpamFilterID"] != null)
                {
                    FilterID = Request.Params["SpamFilterID"].ToString();

                    // Canned folder ids are turned into a date-range XML filter; any other id is
                    // passed on as a saved filter id.
                    if (Common.isSpecialFolderCase(FilterID))
                    {
                        if (Session[QUAR_SNP] == null)
                        {
                            GetCannedFilterDefinition(FilterID);
                        }
                        else
                        {
                            // On a postback the cached snapshot is restored so that NeedDataSource
                            // and the action handlers work on the same result set.
                            m_snapshot = (IQuarSnapshot)Session[QUAR_SNP];
                            if (!Page.IsPostBack)
                                UpdateDataSourceAndBind(true);
                        }
                    }
                    else
                    {
                        if (Session[QUAR_SNP] == null)
                        {
                            GetQuarItems(FilterID);
                        }
                        else
                        {
                            m_snapshot = (IQuarSnapshot)Session[QUAR_SNP];
                            if (!Page.IsPostBack)
                                UpdateDataSourceAndBind(true);
                        }
                    }
                }
                else if (Session["QuickSearchSpamFilter"] != null)
                {
                    // set the quickSearch XMLString as FilterID to get snapshot
                    string xmlString = Session["QuickSearchSpamFilter"].ToString();
                    // The quick-search XML is passed straight to the snapshot builder, and the
                    // cached snapshot is reused on postbacks.
                    if (Session[QUAR_SNP] == null)
                    {
                        GetQuarItemsXML(xmlString);
                    }
                    else
                    {
                        m_snapshot = (IQuarSnapshot)Session[QUAR_SNP];
                        if (!Page.IsPostBack)
                            UpdateDataSourceAndBind(true);
                    }
                }
                else
                {
                    // Neither a filter id nor a quick search: the grid is hidden and the actions
                    // are disabled.
                    NoSnapshotFound();
                }

            }
            catch (Exception ex)
            {
                ErrorLog("Q2", ex);
            }
        }

        /// <summary>
        /// Turns a canned folder id into a filter definition: "today" spans 00:00:00 to 23:59:59,
        /// "yesterday" the same shifted back one day, and "thisweek" Monday 00:00:00 to today
        /// 23:59:59. "allitems" and any other id keep the default definition with no custom range.
        /// The result is serialized to XML, traced and searched.
        /// </summary>
        private void GetCannedFilterDefinition(string folderID)
        {
            string xmlstr = String.Empty;
            string startdtstr = String.Empty;
            string enddtstr = String.Empty;

            ContentSecurity.ML.Quar.Base.FilterDefinitionXML filter = new ContentSecurity.ML.Quar.Base.FilterDefinitionXML();
            DateTime startdt;
            DateTime enddt;
            TimeSpan activefullday = new TimeSpan(23, 59, 59); //23:59:59  
            TimeSpan activefirstsecond = new TimeSpan(0, 0, 1);
            // The id must match exactly, since Equals here is case-sensitive.
            if (folderID.Equals("today"))
            {
                startdt = System.DateTime.Today;
                enddt = System.DateTime.Today.Add(activefullday);

                filter.UseCustomDateRange = true;
                filter.StartDate = startdt;
                filter.EndDate = enddt;
            }
            else if (folderID.Equals("yesterday"))
            {
                startdt = System.DateTime.Today.AddDays(-1);
                enddt = (System.DateTime.Today.AddDays(-1)).Add(activefullday);

                filter.UseCustomDateRange = true;
                filter.StartDate = startdt;
                filter.EndDate = enddt;

            }
            else if (folderID.Equals("allitems"))
            {
                //NA
            }
            else if (folderID.Equals("thisweek"))
            {
                // Steps back one day at a time to Monday: from a Wednesday it steps two days, from
                // a Sunday six, and on a Monday not at all.
                enddt = System.DateTime.Today.Add(activefullday);
                DayOfWeek dow = System.DateTime.Today.DayOfWeek;
                DateTime dtw = System.DateTime.Today;
                while (!DayOfWeek.Monday.Equals(dtw.DayOfWeek))
                {
                    dtw = dtw.AddDays(-1);
                }
                startdt = dtw;
                filter.UseCustomDateRange = true;
                filter.StartDate = startdt;
                filter.EndDate = enddt;
            }

            // The serialized XML goes through the same path as a quick search, so the snapshot is
            // cached under the same session key.
            xmlstr = ContentSecurity.ML.Quar.Base.FilterDefinitionXML.Serialize(filter);
            FileLog("---------------------------------------------------");
            FileLog(xmlstr);
            GetQuarItemsXML(xmlstr);
        }

        // set the labels that display the search criteria
        private void SetSearchCriteriaLabels(Filter[] filtersRecpsWithEmail, Filter[] filterOthers)
        {
            // Four fixed slots keep the display order: 0 date range, 1 sender/recipient, 2 spam
            // filter, 3 subject, whatever order the filters arrive in. Each slot fills the
            // localized row format with a label and a value.
            string criteriaTitle = StringsProvider1.GetString("/spamresults_ascx.SearchCriteriaRowFormat");
            string[] criteria = new string[4];

            try
            {
                bool found = false;
                bool hasReceipients = false;
                bool hasSender = false;
                string senderOrRec = null;

                // Every recipient filter adds its Value2 plus a space; two filters give "a@x b@y
                // ".
                if (filtersRecpsWithEmail != null)
                {
                    hasReceipients = true;
                    senderOrRec = "";
                    foreach (Filter fil in filtersRecpsWithEmail)
                    {
                        senderOrRec += fil.Value2 + " ";
                    }

                    found = true;
                }

                if (filterOthers != null)
                {
                    foreach (Filter fil in filterOthers)
                    {
                        // Field names are compared case-insensitively. A sender value is used as
                        // the display text only when no recipients were collected, so the combined
                        // row shows the recipients.
                        if (String.Compare(fil.FieldName, "itemsender", true) == 0)
                        {
                            hasSender = true;
                            if (String.IsNullOrEmpty(senderOrRec))
                            {
                                senderOrRec = fil.Value;
                            }

                            found = true;
                        }
                        if (String.Compare(fil.FieldName, "itemdtrec", true) == 0)
                        {
                            // Both date bounds are parsed from the filter strings and shown in the
                            // current UI culture.
                            string startDate = DateTime.Parse(fil.Value).ToString(Thread.CurrentThread.CurrentUICulture as System.IFormatProvider);
                            string endDate = DateTime.Parse(fil.Value2).ToString(Thread.CurrentThread.CurrentUICulture as System.IFormatProvider);
                            string fromToFormat = String.Format(StringsProvider1.GetString("/spamresults_ascx.FromToFormat"), startDate, endDate);
                            criteria[0] = String.Format(criteriaTitle,
                                                        StringsProvider1.GetString("/spamresults_ascx.lblDateTime"),
                                                        fromToFormat);                                                    
                            found = true;
                        }
                        if (String.Compare(fil.FieldName, "itemmodule", true) == 0)
                        {
                            // The module filter's value is an index into the SpamFilterSearch
                            // list; the entry found is then looked up as a localized string under
                            // the "/common.." prefix.
                            String[] module = MEC.Quarantine.UI.Helpers.Lists.SpamFilterSearch;
                            String moduleString = module[Convert.ToInt32(fil.Value)];
                            String localizedModuleString = StringsProvider1.GetString("/common.." + moduleString);
                            criteria[2] = String.Format(criteriaTitle,
                                                    StringsProvider1.GetString("/spamresults_ascx.lblSpamFilter"),
                                                    localizedModuleString);
                            found = true;
                        }
                        if (String.Compare(fil.FieldName, "itemsubject", true) == 0)
                        {
                            criteria[3] = String.Format(criteriaTitle,
                                                        StringsProvider1.GetString("/spamresults_ascx.lblSubject"),
                                                        fil.Value);
                            found = true;
                        }
                    }
                }

                // Recipients plus sender use the combined label, and either one alone uses its own
                // label followed by a colon.
                if (hasReceipients && hasSender)
                {
                    criteria[1] = String.Format(criteriaTitle,
                                                StringsProvider1.GetString("/spamresults_ascx.SenderRecp"),
                                                senderOrRec);
                }
                else if (hasReceipients)
                {
                    criteria[1] = String.Format(criteriaTitle,
                                                StringsProvider1.GetString("/spamresults_ascx.Recp") + ":",
                                                senderOrRec);
                }
                else if (hasSender)
                {
                    criteria[1] = String.Format(criteriaTitle,
                                        StringsProvider1.GetString("/spamresults_ascx.Sender") + ":",
                                        senderOrRec);
                }

                // The panel is created only when at least one criterion was recognized; it is
                // added dynamically, so it is rebuilt on every request that calls this method.
                if (found)
                {
                    string finalFormat = "";
                    foreach (string criteriaRow in criteria)
                    {
                        if (!String.IsNullOrEmpty(criteriaRow))
                        {
                            finalFormat += criteriaRow;
                        }
                    }

                    System.Web.UI.WebControls.Label label = new System.Web.UI.WebControls.Label();
                    // The joined rows fill the localized table format, and the panel's grouping
                    // text captions the box.
                    label.Text = String.Format(StringsProvider1.GetString("/spamresults_ascx.SearchCriteriaTableFormat"), finalFormat);


                    System.Web.UI.WebControls.Panel panel = new System.Web.UI.WebControls.Panel();
                    panel.GroupingText = StringsProvider1.GetString("/spamresults_ascx.SearchCriteria");

                    panel.Controls.Add(label);
                    placeHolder1.Controls.Add(panel);

                }

            }
            catch (Exception ex)
            {
                // A criteria failure, such as an unparsable date or an out-of-range module index,
                // is logged as Q4 and only the panel is lost.
                ErrorLog("Q4", ex);
            }

        }

        #endregion Page_Load

        #region some util methods

        //recursively find controls
        private System.Web.UI.Control FindControlManually(System.Web.UI.Control parentControl, string controlID)
        {
            // Searches the direct children first, then descends into each child in turn, returning
            // the first match or null. Unlike Control.FindControl it crosses naming containers,
            // which lets it reach the page's tab strip and multi-page from inside this control.
            System.Web.UI.Control foundControl = null;
            foreach (System.Web.UI.Control control in parentControl.Controls)
            {
                if (control.ID == controlID)
                {
                    foundControl = control;
                    break;
                }
            }
            if (foundControl == null)
            {
                foreach (System.Web.UI.Control control in parentControl.Controls)
                {
                    foundControl = FindControlManually(control, controlID);
                    if (foundControl != null)
                        break;
                }
            }
            return foundControl;


        }

        #endregion some util methods

        #region pagesize change and push data

        /// <summary>
        /// After each bind, re-strikes handled rows and writes the total count onto the Spam tab.
        /// </summary>
        protected void RadGridSpamResults_DataBound(object sender, EventArgs e)
        {
            FillDeletedItems();
            RadTabStrip tabs = (RadTabStrip)FindControlManually(Page, "RadTabStripResults");
            string oldText = tabs.FindTabByValue("Spam").Text;
            // This removes the old "(n)" count, if any, before appending the new one.
            tabs.FindTabByValue("Spam").Text = oldText.Split('(')[0];

            RadTab spamResults = tabs.FindTabByValue("Spam");
            spamResults.Text = spamResults.Text + string.Format("({0})", RadGridSpamResults.VirtualItemCount);

            // When the malware/content tab shows "(0)" and the Spam tab does not, the Spam tab and
            // its page view are selected, so the user lands on the tab that has results.
            if (tabs.FindTabByValue("Malware and Content") != null && tabs.FindTabByValue("Malware and Content").Text.IndexOf("(0)") != -1 && tabs.FindTabByValue("Spam").Text.IndexOf("(0)") == -1)
            {
                RadMultiPage multiPageResults = (RadMultiPage)FindControlManually(Page, "RadMultiPageResults");
                tabs.FindTabByValue("Spam").Selected = true;
                multiPageResults.FindPageViewByID("SpamResults").Selected = true;

            }
        }

        /// <summary>
        /// Applies a new page size: restores or rebuilds the snapshot, sets its items per page,
        /// returns to the first page, binds without an explicit DataBind and remembers the size in
        /// a cookie.
        /// </summary>
        protected void RadGridSpamResults_PageSizeChanged(object source, GridPageSizeChangedEventArgs e)
        {
            // The first call in a request does the work and sets the flag; a second call in the
            // same request only clears it.
            if (!pageChangeCalled)
            {
                m_snapshot = (IQuarSnapshot)Session[QUAR_SNP];

                if (m_snapshot == null)
                {
                    // With no snapshot in session, the search is run again to recreate it before
                    // the size is applied.
                    SetLabelsAndGetSnapshot();
                    m_snapshot = (IQuarSnapshot)Session[QUAR_SNP];
                }

                m_iSnapshotPage = 1;

                // Errors while resizing, including a missing snapshot, are ignored, and the grid
                // is still reset and bound below.
                try
                {
                    m_snapshot.ItemsPerPage = e.NewPageSize;

                    if (m_snapshot.Pages > 0)
                    {
                        m_snapshot.GetPage(1); // Force it to refresh the data on the last page.
                    }
                }
                catch
                {
                }

                RadGridSpamResults.CurrentPageIndex = 0;

                UpdateDataSourceAndBind(false);

                pageChangeCalled = true;

                // Long-lived cookie read by Page_Load on later first loads; 999 days keeps the
                // choice effectively permanent.
                HttpCookie pageSizeCookie = new HttpCookie("spam_quar_page_size");
                pageSizeCookie.Value = e.NewPageSize.ToString();
                pageSizeCookie.Expires = DateTime.Now.AddDays(999);
                Response.Cookies.Add(pageSizeCookie);
            }
            else
            {
                pageChangeCalled = false;
            }
        }

        /// <summary>
        /// The grid asks for data when paging or rebinding. This works only when a search was set
        /// up earlier in this request; the snapshot is then re-read from session so a size change
        /// made in this request is included.
        /// </summary>
        protected void RadGridSpamResults_NeedDataSource(object source, GridNeedDataSourceEventArgs e)
        {
            if (m_snapshot != null)
            {
                int currentPage = RadGridSpamResults.CurrentPageIndex;
                m_snapshot = (IQuarSnapshot)Session[QUAR_SNP];
                // The grid's zero-based index becomes the snapshot's one-based page: index 0 reads
                // page 1.
                m_iSnapshotPage = currentPage + 1;
                UpdateDataSourceAndBind(false);
            }
            else
            {
                FileLog("m_snapshot empty");
            }
        }

        #endregion pagesize change and push data

        #region processing request which user wants

        /// <summary>
        /// Deletes every selected row: admins delete by item key alone, other users only within
        /// their own quarantine ids. Each success is recorded so the row stays struck through, each
        /// failure is logged as Q10, and an exception stops the loop as Q11.
        /// </summary>
        protected void btnDelete_Click(object sender, System.EventArgs e)
        {
            try
            {
                // Treated as personal when the query string has a "personal" key or the user is
                // neither a quarantine admin nor a full configuration admin.
                bool personal
                    = ((Request.QueryString["personal"]) != null) ||
                      (!(Context.User.IsInRole("QuarAdmin") || Context.User.IsInRole("FullConfigAdmin")));
                //Loop through the collection of selected items
                foreach (GridDataItem item in RadGridSpamResults.SelectedItems)
                {
                    //keyvalues = integer
                    string keyvalue = "";
                    try
                    {
                        // Rows without a key value, such as the "processed" rows with a null ID,
                        // throw here and are skipped.
                        keyvalue = item.GetDataKeyValue("ID").ToString();
                    }
                    catch
                    {
                        //if there is not any data key value ,pass it.
                        continue;
                    }

                    bool DeleteStatus = false;
                    if (!personal)
                    {
                        DeleteStatus = m_quar.DeleteQuarItem(keyvalue, null);
                    }
                    else
                    {
                        object oErrMsg = null;
                        string TempSId = string.Empty;
                        // Resolves the signed-in user's SID; it can come back empty, in which case
                        // no SID-based id is added.
                        MEC.Sid.GetSId.GetSID(Context.User.Identity.Name, out TempSId);

                        List<string> list = new List<string>();
                        string userID;

                        // In this branch the quarantine user id is added to the list only when the
                        // user's SID resolves to one. The ids for each of the user's
                        // addresses are added after it.
                        if (!string.IsNullOrEmpty(TempSId))
                        {
                            userID = m_quar.GetUserId(TempSId);
                            if (!string.IsNullOrEmpty(userID))
                            {
                                list.Add(userID);
                            }
                        }

                        //get all this user's email address
                        List<string> myEmailAddresses = Common.GetUserEmailAddresses(Context.User.Identity.Name);

                        // Each address that maps to a quarantine user id adds that id, so the
                        // command covers every mailbox the user owns.
                        foreach (string emailaddr in myEmailAddresses)
                        {
                            userID = m_quar.GetUserId(emailaddr);
                            if (!string.IsNullOrEmpty(userID))
                            {
                                list.Add(userID);
                            }
                        }
                        DeleteStatus = m_quar.ExecCommand("deleteformultipleuser", keyvalue, list, out oErrMsg);
                    }

                    if (DeleteStatus)                    
                    {
                        FileLog("quarresult:Item <" + keyvalue + "> is deleted");
                        DeleteQuarantineSpamItem quar = new DeleteQuarantineSpamItem();
                        // Same global index formula as FillDeletedItems: page index 1, page size
                        // 20 and row 3 give 23.
                        quar.GlobalIndex = RadGridSpamResults.CurrentPageIndex * RadGridSpamResults.PageSize +
                                               item.ItemIndex;
                        QuarItemProps quarItemProps = new QuarItemProps();
                        // The saved values are read back from the rendered cells 3 to 6; the date
                        // text is parsed with DateTime.Parse in the current culture, and a failure
                        // ends the loop in the catch.
                        quarItemProps.dtrec =
                            DateTime.Parse(GetCellText(item.Cells[3]));
                        quarItemProps.itemsender = GetCellText(item.Cells[4]);
                        quarItemProps.itemrecipients = GetCellText(item.Cells[5]);
                        quarItemProps.itemsubject = GetCellText(item.Cells[6]);
                        quar.QuarItemProps = quarItemProps;
                        AddDeletedSpamQuar(quar);
                        // Rebinding after each success refreshes the snapshot page, and the
                        // DataBound handler then applies the strike-through.
                        UpdateDataSourceAndBind(true);
                    }
                    else
                    {
                        ErrorLog("Q10", "Item <" + keyvalue + "> failed to be deleted");
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog("Q11", ex);
            }

            //resume button enable State
            btnApproveUp.Attributes.Remove("disabled");
            // Whatever happened above, including an exception, all four buttons lose any disabled
            // attribute and are enabled again.
            btnApproveDown.Attributes.Remove("disabled");
            btnDeleteUp.Attributes.Remove("disabled");
            btnDeleteDown.Attributes.Remove("disabled");
            btnDeleteUp.Enabled = btnDeleteDown.Enabled = true;
            btnApproveUp.Enabled = btnApproveDown.Enabled = true;

        }

        /// <summary>
        /// Approves every selected row using the same structure as delete: admins run "approveall"
        /// on the key, personal users run "approvemultipleusers" with their quarantine ids.
        /// Approved rows go into the same handled-row list, so they are also shown struck through.
        /// Failures are Q8 and exceptions Q9.
        /// </summary>
        protected void btnApprove_Click(object sender, System.EventArgs e)
        {
            try
            {
                bool personal
                    = ((Request.QueryString["personal"]) != null) ||
                      (!(Context.User.IsInRole("QuarAdmin") || Context.User.IsInRole("FullConfigAdmin")));

                foreach (GridDataItem item in RadGridSpamResults.SelectedItems)
                {
                    //keyvalues = integer
                    string keyvalue = "";
                    try
                    {
                        keyvalue = item.GetDataKeyValue("ID").ToString();
                    }
                    catch
                    {
                        //if there is not any data key value ,pass it.
                        continue;

                    }

                    object oErrMsg;
                    bool ApproStatus = false;

                    if (!personal)
                    {
                        ApproStatus = m_quar.ExecCommand("approveall", keyvalue, null, out oErrMsg);
                    }
                    else
                    {
                        string TempSId = string.Empty;
                        MEC.Sid.GetSId.GetSID(Context.User.Identity.Name, out TempSId);

                        // The SID-based id is requested straight away; only a non-empty result is
                        // placed first in the list.
                        string userID = m_quar.GetUserId(TempSId);
                        List<string> list = new List<string>();

                        // The SID-based user id goes at the front of the list only when the SID
                        // gives one. Address-based ids follow.
                        if (!string.IsNullOrEmpty(userID))
                        {
                            list.Add(userID);
                        }


                        //get all this user's email address
                        List<string> myEmailAddresses = Common.GetUserEmailAddresses(Context.User.Identity.Name);

                        // Address-based ids follow the SID-based one, in address order.
                        foreach (string emailaddr in myEmailAddresses)
                        {
                            userID = m_quar.GetUserId(emailaddr);
                            if (!string.IsNullOrEmpty(userID))
                            {
                                list.Add(userID);
                            }
                        }

                        ApproStatus = m_quar.ExecCommand("approvemultipleusers", keyvalue, list, out oErrMsg);
                    }
                    if (ApproStatus)                    
                    {
                        FileLog("quarresult:Item <" + keyvalue + "> is approved");
                        DeleteQuarantineSpamItem quar = new DeleteQuarantineSpamItem();
                        // Recorded with the same global index rule as delete, so FillDeletedItems
                        // cannot tell an approved row from a deleted one.
                        quar.GlobalIndex = RadGridSpamResults.CurrentPageIndex * RadGridSpamResults.PageSize +
                                               item.ItemIndex;
                        QuarItemProps quarItemProps = new QuarItemProps();
                        quarItemProps.dtrec =
                            DateTime.Parse(GetCellText(item.Cells[3]));
                        quarItemProps.itemsender = GetCellText(item.Cells[4]);
                        quarItemProps.itemrecipients = GetCellText(item.Cells[5]);
                        quarItemProps.itemsubject = GetCellText(item.Cells[6]);
                        quar.QuarItemProps = quarItemProps;
                        AddDeletedSpamQuar(quar);
                        UpdateDataSourceAndBind(true);
                    }
                    else
                    {
                        ErrorLog("Q8", "Item <" + keyvalue + "> failed to be approved");
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog("Q9", ex);
            }

            //resume button enable state
            btnApproveUp.Attributes.Remove("disabled");
            btnApproveDown.Attributes.Remove("disabled");
            btnDeleteUp.Attributes.Remove("disabled");
            btnDeleteDown.Attributes.Remove("disabled");
            btnDeleteUp.Enabled = btnDeleteDown.Enabled = true;
            // The buttons are re-enabled here as in the delete handler.
            btnApproveUp.Enabled = btnApproveDown.Enabled = true;

        }

        #endregion changing pagesize and processing request  which user wants

        /// <summary>
        /// Rebuilds the pager's page-size combo with 10, 20, 50 and 100 each time the pager binds;
        /// each entry carries the master table view's client id as an ownerTableViewId attribute
        /// for the client side.
        /// </summary>
        protected void RadGridSpamResults_ItemDataBound(object sender, GridItemEventArgs e)
        {
            if (e.Item is GridPagerItem)
            {
                RadComboBox combo = (RadComboBox)e.Item.FindControl("PageSizeComboBox");

                combo.Items.Clear();

                combo.Items.Add(new RadComboBoxItem("10"));
                combo.FindItemByText("10").Attributes.Add("ownerTableViewId", RadGridSpamResults.MasterTableView.ClientID);
                combo.Items.Add(new RadComboBoxItem("20"));
                combo.FindItemByText("20").Attributes.Add("ownerTableViewId", RadGridSpamResults.MasterTableView.ClientID);
                combo.Items.Add(new RadComboBoxItem("50"));
                combo.FindItemByText("50").Attributes.Add("ownerTableViewId", RadGridSpamResults.MasterTableView.ClientID);
                combo.Items.Add(new RadComboBoxItem("100"));
                combo.FindItemByText("100").Attributes.Add("ownerTableViewId", RadGridSpamResults.MasterTableView.ClientID);

                // The entry whose text equals the table's current page size is selected, so the
                // pager reflects a size restored from the cookie.
                combo.FindItemByText(e.Item.OwnerTableView.PageSize.ToString()).Selected = true;
            }
        }

        /// <summary>
        /// Handles AJAX requests raised from the client; only the argument "Rebind" is acted on,
        /// and any other argument does nothing.
        /// </summary>
        protected void RadAjaxManager1_AjaxRequest(object sender, Telerik.Web.UI.AjaxRequestEventArgs e)
        {
            // triggered when an element html event on client side is invoked
            if (e.Argument == "Rebind")
            {
                // Sorting and grouping are cleared before Rebind, which makes the grid raise
                // NeedDataSource and reload the current snapshot page.
                RadGridSpamResults.MasterTableView.SortExpressions.Clear();
                RadGridSpamResults.MasterTableView.GroupByExpressions.Clear();
                RadGridSpamResults.Rebind();
            }
        }

        /// <summary>
        /// Reloads the page with selectIndex=1 in the query string. An existing query gets
        /// "selectIndex=0" switched to 1, or "&amp;selectIndex=1" appended;
        /// "/q.aspx?SpamFilterID=today" becomes "/q.aspx?SpamFilterID=today&amp;selectIndex=1". A
        /// URL without '?' gets "?selectIndex=1".
        /// </summary>
        protected void BtnRebind_Click(object sender, EventArgs e)
        {
            if (Request.RawUrl.LastIndexOf('?') > 0)
            {
                string redirecturl = Request.RawUrl;
                // Any selectIndex value other than 0 is left as it is, so the redirect keeps that
                // value.
                if (redirecturl.Contains("selectIndex"))
                {
                    redirecturl = redirecturl.Replace("selectIndex=0", "selectIndex=1");
                }
                else
                {
                    redirecturl = redirecturl + "&selectIndex=1";
                }
                // Response.Redirect ends the current response, so nothing after it in this request
                // runs.
                Response.Redirect(redirecturl);
            }
            else
            {
                Response.Redirect(Request.RawUrl + "?" + "selectIndex=1");
            }
        }
    }
}
