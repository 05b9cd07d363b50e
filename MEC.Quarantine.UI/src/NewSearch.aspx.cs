/*
 * Serves the quarantine search page: it localizes and shows or hides the form by role and query
 * string, then turns the entered criteria into a malware filter tree (QuarComplexFilter with
 * QuarSimpleFilter leaves) and a serialized spam filter (FilterDefinitionXML). The create and
 * update buttons save both through SaveFilter under one filter ID and redirect to QuarResults.aspx
 * with that ID, while quick search stores them in Session instead. Edit mode runs the other way,
 * reading a saved definition back into the controls through FillCommonFields, ProcessFilter and
 * PopulateItemSourceClassId. The plugin table in Session must be filled by
 * PopulateMalwarePluginList before FillMalwareFilterDDL or BuildMalwareFilter read it. Defining
 * TRACE keeps the Trace.WriteLine call in the plugin loader compiled in.
 */
#define TRACE

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Text;
using System.Collections;
using System.Globalization;
using System.Linq.Expressions;
using System.Diagnostics;


using ContentSecurity.ML.Quar.Base;
using ContentSecurity.ML.QSS;
using MEC.Configuration.Base;
using MEC.Sid;

namespace MEC.Quarantine.UI
{
    public partial class NewSearch : System.Web.UI.Page
    {
        #region Private Fields

        /// <summary>
        /// Plugin details keyed by integer plugin ID, kept in Session so they outlive postbacks; it
        /// is null until PopulateMalwarePluginList runs for this session.
        /// </summary>
        private Hashtable htPlugins
        {
            get { return (Hashtable)Session["htPlugins"]; }
            set { Session["htPlugins"] = value; }
        }

        /// <summary>
        /// Exchange mode (ModExch) saved in ViewState by PopulateMalwarePluginList; Convert.ToInt32
        /// turns a missing entry into 0, which FillMalwareFilterDDL treats as standalone.
        /// </summary>
        private int ExchangeMode
        {
            get { return Convert.ToInt32(ViewState["MECExchangeMode"]); }
            set { ViewState["MECExchangeMode"] = value; }
        }

        /// <summary>
        /// Relative-date tokens written as ItemDeliveryDatePart values by GetRelativeDateRange and
        /// matched back by ProcessFilter and ProcessFilterGreaterEqual when a saved filter is
        /// edited.
        /// </summary>
        const string ParamToday = "#today";
        const string ParamYesterday = "#yesterday";
        const string ParamThisWeek2 = "#thisweek2";
        const string ParamThisWeek3 = "#thisweek3";
        const string ParamThisMonth = "#thismonth";
        /// <summary>
        /// Prefix for a relative day count, so a custom range of 5 days is stored as "#-5".
        /// </summary>
        const string ParamHash = "#";

        /// <summary>
        /// Item values of the date-type and direction dropdowns; the switch statements in the
        /// filter builders and in the edit path compare against these same strings.
        /// </summary>
        private const string ValueOneDay = "oneDay";
        private const string ValueCustom = "custom";
        private const string ValueCustomDays = "customDays";
        private const string ValueSevenDays = "sevenDays";
        private const string ValueThirdayDays = "thirtyDays";
        /// <summary>
        /// CSS display value used to show sections that the markup starts hidden.
        /// </summary>
        private const string ValueBlock = "block";
        private const string ValueAny = "any";
        #endregion

        #region Events

        /// <summary>
        /// Runs on every request, so localized texts, the centralization notice and the item-source
        /// pruning at the end are reapplied on each postback, while role checks, server list,
        /// plugin list and mode selection run only on the first load.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            ((Telerik.Web.UI.ControlItem)rtb1.Tabs.FindTabByValue("Quarantine")).Text = StringsProvider1.GetString("/NewSearch_aspx.QuarantineTab");

            ddlSearchFor.Items.FindByValue(ValueAny).Text = StringsProvider1.GetString("/NewSearch_aspx.ddlSearchForAny");
            ddlSearchFor.Items.FindByValue("malware").Text = StringsProvider1.GetString("/NewSearch_aspx.ddlSearchForMalware");
            ddlSearchFor.Items.FindByValue("spam").Text = StringsProvider1.GetString("/NewSearch_aspx.ddlSearchForSpam");
            ddlDateTimeType.Items.FindByValue(ValueAny).Text = StringsProvider1.GetString("/NewSearch_aspx.ddlDateTimeTypeAny");
            ddlDateTimeType.Items.FindByValue(ValueOneDay).Text = StringsProvider1.GetString("/NewSearch_aspx.ddlDateTimeType1Day");
            ddlDateTimeType.Items.FindByValue(ValueSevenDays).Text = StringsProvider1.GetString("/NewSearch_aspx.ddlDateTimeType7days");
            ddlDateTimeType.Items.FindByValue(ValueThirdayDays).Text = StringsProvider1.GetString("/NewSearch_aspx.ddlDateTimeType30Days");
            ddlDateTimeType.Items.FindByValue(ValueCustomDays).Text = StringsProvider1.GetString("/NewSearch_aspx.ddlDateTimeTypeCustomDays");
            ddlDateTimeType.Items.FindByValue(ValueCustom).Text = StringsProvider1.GetString("/NewSearch_aspx.ddlDateTimeTypeCustomRange");
            ddlSpamFilter.Items.FindByValue("0").Text = StringsProvider1.GetString("/NewSearch_aspx.ddlSpamFilterAny");
            ddlSpamFilter.Items.FindByValue("4").Text = StringsProvider1.GetString("/NewSearch_aspx.ddlSpamFilterBayesian");
            ddlSpamFilter.Items.FindByValue("7").Text = StringsProvider1.GetString("/NewSearch_aspx.ddlSpamFilterDirHarv");
            ddlSpamFilter.Items.FindByValue("1").Text = StringsProvider1.GetString("/NewSearch_aspx.ddlSpamFilterBlocklist");
            ddlSpamFilter.Items.FindByValue("5").Text = StringsProvider1.GetString("/NewSearch_aspx.ddlSpamFilterIPDNS");
            ddlSpamFilter.Items.FindByValue("2").Text = StringsProvider1.GetString("/NewSearch_aspx.ddlSpamFilterLanguage");
            ddlSpamFilter.Items.FindByValue("9").Text = StringsProvider1.GetString("/NewSearch_aspx.ddlSpamFilterNewSenders");
            ddlSpamFilter.Items.FindByValue("10").Text = StringsProvider1.GetString("/NewSearch_aspx.ddlSpamFilterPhishing");
            ddlSpamFilter.Items.FindByValue("11").Text = StringsProvider1.GetString("/NewSearch_aspx.ddlSpamFilterSpamRazer");
            ddlSpamFilter.Items.FindByValue("8").Text = StringsProvider1.GetString("/NewSearch_aspx.ddlSpamFilterURIDNS");
            ddlSpamFilter.Items.FindByValue("3").Text = StringsProvider1.GetString("/NewSearch_aspx.ddlSpamFilterSpamKeywordChecking");
            ddlSpamFilter.Items.FindByValue("6").Text = StringsProvider1.GetString("/NewSearch_aspx.ddlSpamFilterSPF");
            ddlSpamFilter.Items.FindByValue("13").Text = StringsProvider1.GetString("/NewSearch_aspx.ddlSpamFilterASpoofing");
            ddlSpamFilter.Items.FindByValue("16").Text = StringsProvider1.GetString("/NewSearch_aspx.ddlSpamIPBlocklist");
            ddlSpamFilter.Items.FindByValue("30").Text = StringsProvider1.GetString("/NewSearch_aspx.ddlSpamLanguageDetection");
            // Item "14" is renamed only when the list has it; the next block removes it when user
            // management is not on Active Directory.
            if (ddlSpamFilter.Items.FindByValue("14") != null)
            {
                ddlSpamFilter.Items.FindByValue("14").Text = StringsProvider1.GetString("/NewSearch_aspx.ddlSpamFilterPersonalBlocklist");
            }
            if (!Common.GetRemotingHelperInstance().GetUserManagementObject().UsingActiveDirectory)
            {
                ddlSpamFilter.Items.Remove(ddlSpamFilter.Items.FindByValue("14"));
            }
            // Each item-source entry is looked up before renaming because later code in this
            // method can remove entries from this list.
            if (ddlItemSource.Items.FindByValue("Not Specified") != null)
            {
                ddlItemSource.Items.FindByValue("Not Specified").Text = StringsProvider1.GetString("/NewSearch_aspx.ddlItemSourceAny");
            }
            if (ddlItemSource.Items.FindByValue("VSAPI") != null)
            {
                ddlItemSource.Items.FindByValue("VSAPI").Text = StringsProvider1.GetString("/NewSearch_aspx.ddlItemSourceVSAPI");
            }
            if (ddlItemSource.Items.FindByValue("EWS") != null)
            {
                ddlItemSource.Items.FindByValue("EWS").Text = StringsProvider1.GetString("/NewSearch_aspx.ddlItemSourceEWS");
            }
            if (ddlItemSource.Items.FindByValue("Gateway") != null)
            {
                ddlItemSource.Items.FindByValue("Gateway").Text = StringsProvider1.GetString("/NewSearch_aspx.ddlItemSourceSMTP");
            }
            if (ddlItemSource.Items.FindByValue("Transport") != null)
            {
                ddlItemSource.Items.FindByValue("Transport").Text = StringsProvider1.GetString("/NewSearch_aspx.ddlItemSourceTransport");
            }
            if (ddlMalwareItemDirection.Items.FindByValue(ValueAny) != null)
            {
                ddlMalwareItemDirection.Items.FindByValue(ValueAny).Text = StringsProvider1.GetString("/NewSearch_aspx.ddlMalwareItemDirectionAny");
            }
            if (ddlMalwareItemDirection.Items.FindByValue("0") != null)
            {
                ddlMalwareItemDirection.Items.FindByValue("0").Text = StringsProvider1.GetString("/NewSearch_aspx.ddlMalwareItemDirectionInbound");
            }
            if (ddlMalwareItemDirection.Items.FindByValue("1") != null)
            {
                ddlMalwareItemDirection.Items.FindByValue("1").Text = StringsProvider1.GetString("/NewSearch_aspx.ddlMalwareItemDirectionOutbound");
            }

            dateCompareValidator.ErrorMessage = StringsProvider1.GetString("/NewSearch_aspx.dateCompareValidatorErr");
            CustomValidatorCustomDays.ErrorMessage = StringsProvider1.GetString("/NewSearch_aspx.CustomValidatorCustomDaysErr");
            CustomValidatorSenderLength.ErrorMessage = StringsProvider1.GetString("/NewSearch_aspx.CustomValidatorSenderLengthErr");
            CustomValidatorSubjectLength.ErrorMessage = StringsProvider1.GetString("/NewSearch_aspx.CustomValidatorSubjectLengthErr");
            CustomValidatorMalwareReasonLength.ErrorMessage = StringsProvider1.GetString("/NewSearch_aspx.CustomValidatorMalwareReasonLengthErr");
            regexValidatorNumberCustomDays.ErrorMessage = StringsProvider1.GetString("/NewSearch_aspx.regexValidatorNumberCustomDaysErr");
            reqValCustomDays.ErrorMessage = StringsProvider1.GetString("/NewSearch_aspx.reqValCustomDaysErr");
            reqValToDate.ErrorMessage = StringsProvider1.GetString("/NewSearch_aspx.reqValToDateErr");
            reqValFromDate.ErrorMessage = StringsProvider1.GetString("/NewSearch_aspx.reqValFromDateErr");
            reqValSeachFolderName.ErrorMessage = StringsProvider1.GetString("/NewSearch_aspx.reqValSeachFolderNameErr");

            PrefixContainer.Text = Common.getTopContainerHeader(this.Page, StringsProvider1.GetString("/NewSearch_aspx.NewSearchPrefix"), "~/Img/Quarantine_Search.gif");
            SuffixContainer.Text = Common.getLowContainerHeader();
            //check if centralized settings do not allow new search
            CentralizationObj Central = Common.GetRemotingHelperInstance().GetCentralizationSettings();
            // When quarantine settings are centralized and the connection to the central server is
            // up, a notice links to the central server's quick search and the auto-purge controls
            // are disabled.
            if (Central.QuarantineSettings.Status == CentralizationStatus.Centralized && Common.GetRemotingHelperInstance().IsQuarAndReportingConnectionAlive)
            {
                string CentralActionLink = string.Format("<a href='{0}/pages/default.aspx?page=Quarantine/NewSearch.aspx?quicksearch=true' target='_blank' style='color:black'>{0}</a>", Central.QuarantineSettings.HostURL);
                expiry_label.Text = Common.GetInfoBubbleStart() +
                 string.Format(StringsProvider1.GetString("/ResultsDisplayControl_ascx.CentralizedQuarantineMessage"), CentralActionLink) +
                  Common.GetBubbleEnd() + "<br/>";
                expiry_label.Visible = true;
                chkEnableAutoPurge.Enabled = false;
                txtAutoPurgeDays.Enabled = false;
            }

            // For full configuration admins a non-empty license message replaces any text set just
            // above in the same label.
            if (Context.User.IsInRole("FullConfigAdmin"))
            {
                string message = "";
                Common.GetPageLicenseInfo(ref message, FeatureType.Any, StringsProvider1);
                if (message.Length > 0)
                {
                    expiry_label.Text = "<p>" + message + "</p>";
                    expiry_label.Visible = true;
                }
            }

            // Role gate on first load: quarantine or full admins get the whole form plus a
            // database check; basic users get only the quick, spam-only search; everyone else is
            // redirected.
            if (!IsPostBack)
            {
                // check permission
                if (Context.User.IsInRole("QuarAdmin") || Context.User.IsInRole("FullConfigAdmin"))
                {
                    RecipientDiv.Visible = true;
                    CheckDb();
                }
                else if (Context.User.IsInRole("BasicUser") && !Context.User.IsInRole("QuarAdmin") && !Context.User.IsInRole("FullConfigAdmin"))
                {
                    RecipientDiv.Visible = false;
                    btnQuickSearch.Visible = true;
                    btnCreateSearchFolder.Visible = false;
                    btnUpdate.Visible = false;
                    autoPurgeDiv.Visible = false;
                    ddlSearchFor.Visible = false;
                    SearchFolderDiv.Visible = false;
                    lblSearchFor.Visible = false;
                    spamDiv.Visible = true;
                    spamDiv.Attributes.CssStyle.Add("display", ValueBlock);

                }
                else
                {
                    // Response.Redirect with one argument ends the current response, so nothing
                    // after this line runs for an unauthorized user.
                    Response.Redirect("../../AccessDenied.aspx");
                }

                // Server names come from two sources; they are merged and de-duplicated without
                // regard to case so a name reported by both appears once.
                List<String> TempServerNames = Common.GetQuarInstance().GetAllServernames();
                List<String> AddonsServerNames = Common.GetQuarantineStoreInstance().getQuarInput().loadServernames();

                ddlServer.Items.Clear();
                // The "*" entry means all servers; the filter builders add no server condition for
                // it.
                ddlServer.Items.Add(new ListItem(StringsProvider1.GetString("/DashboardLogs_ascx.FilterAll"), "*"));

                TempServerNames.AddRange(AddonsServerNames);
                TempServerNames = TempServerNames.Distinct(StringComparer.CurrentCultureIgnoreCase).ToList();
                foreach (string s in TempServerNames)
                {
                    ddlServer.Items.Add(s);
                }
                // Except on a central server, the server picker is hidden when there is no server
                // or the only server is this machine, since the choice would not narrow anything.
                if (Central.QuarantineSettings.Status != CentralizationStatus.CentralServer)
                {
                    if (TempServerNames.Count == 1)
                    {
                        if (Common.GetRemotingHelperInstance().IsLocalMachine(TempServerNames[0]))
                        {
                            divServerSearch.Visible = false;
                        }
                    }
                    else if (TempServerNames.Count == 0)
                    {
                        divServerSearch.Visible = false;
                    }
                }
            }

            // Client script toggles the date controls when the date type changes; it is re-added
            // on every request.
            ddlDateTimeType.Attributes.Add("onchange", "enableDateControls(this)");

            // Second first-load block: sets up the plugin list and picks which buttons and
            // sections fit the page mode.
            if (!IsPostBack)
            {
                //Clearing session variables for quicksearch filter
                Session["QuickSearchMalwareFilter"] = null;
                // Stale quick-search filters from an earlier search are dropped so QuarResults
                // does not reuse them.
                Session["QuickSearchSpamFilter"] = null;
                // Order matters: PopulateMalwarePluginList fills htPlugins, which
                // FillMalwareFilterDDL reads to rebuild the plugin dropdown for the current item
                // source.
                PopulateMalwarePluginList();
                FillMalwareFilterDDL(string.Empty);
                // After a search folder is deleted the page is reloaded with fromDelete, and this
                // script asks the parent frame to remove the folder from its list.
                if (Convert.ToBoolean(Request.Params["fromDelete"]) == true)
                {
                    string jsCode = "<script language='Javascript'>";
                    jsCode += "parent.DeleteSelectedSearchFolder();";
                    jsCode += "</script>";

                    this.Page.ClientScript.RegisterClientScriptBlock(typeof(Page), "deleteFolder", jsCode);
                }
                // Quick-search mode hides folder naming and auto purge and turns off the
                // folder-name validator, leaving only the quick-search button.
                if (Convert.ToBoolean(Request.Params["quicksearch"]) == true)
                {
                    btnQuickSearch.Visible = true;
                    btnCreateSearchFolder.Visible = false;
                    btnUpdate.Visible = false;
                    autoPurgeDiv.Visible = false;
                    reqValSeachFolderName.Enabled = false;
                    SearchFolderDiv.Visible = false;
                    //For Admin
                    if (Context.User.IsInRole("QuarAdmin") || Context.User.IsInRole("FullConfigAdmin"))
                    {
                        // Without "personal" admins also see the search folder grid; with it they
                        // get the same spam-only view as basic users.
                        if (Request.QueryString["personal"] == null)
                        {
                            SearchFolderGrid.Visible = true;
                        }
                        else
                        {
                            RecipientDiv.Visible = false;
                            ddlSearchFor.Visible = false;
                            lblSearchFor.Visible = false;
                            spamDiv.Visible = true;
                            spamDiv.Attributes.CssStyle.Add("display", ValueBlock);
                        }
                    }
                }
                else if (Convert.ToBoolean(Request.Params["Edit"]) == true && (Context.User.IsInRole("QuarAdmin") || Context.User.IsInRole("FullConfigAdmin")))
                {
                    btnQuickSearch.Visible = false;
                    btnCreateSearchFolder.Visible = false;
                    btnUpdate.Visible = true;
                    autoPurgeDiv.Visible = true;
                    SearchFolderDiv.Visible = true;
                    LoadPageForEdit() ;
                }
                else if (Context.User.IsInRole("QuarAdmin") || Context.User.IsInRole("FullConfigAdmin"))
                {
                    btnQuickSearch.Visible = false;
                    btnCreateSearchFolder.Visible = true;
                    btnUpdate.Visible = false;
                    autoPurgeDiv.Visible = true;
                    SearchFolderDiv.Visible = true;
                }
            }
            IRemotingHelper remotingHelper = Common.GetRemotingHelperInstance();
            ExchangeInfoObj exchangeInfoObj = remotingHelper.GetExchangeInfo();
            // Item sources unavailable on this installation are removed on every request; EWS is
            // removed for the dashboard-management install type.
            if (Common.GetRemotingHelperInstance().GetInstallTypeEnum() == InstallType.DASHBOARD_MANAGEMENT
                && ddlItemSource.Items.FindByValue("EWS") != null)
            {
                ddlItemSource.Items.Remove(ddlItemSource.Items.FindByValue("EWS"));
            }
            // VSAPI is dropped for non-mailbox servers on the E2010 and E2013 versions and
            // whenever ModExch is 5 or more.
            if (((exchangeInfoObj.ExchangeVersion == ExchangeVersion.E2010 && !exchangeInfoObj.IsMailboxServer) ||
              ((exchangeInfoObj.ExchangeVersion == ExchangeVersion.E2013 && !exchangeInfoObj.IsMailboxServer) ||
               (exchangeInfoObj.ModExch >= 5))))
            {
                ddlItemSource.Items.Remove(ddlItemSource.Items.FindByValue("VSAPI"));
            }
            // Transport is dropped on edge servers when ModExch is 3 or more.
            if (exchangeInfoObj.ModExch >= 3 && exchangeInfoObj.IsEdgeServer)
            {
                ddlItemSource.Items.Remove(ddlItemSource.Items.FindByValue("Transport"));
            }
        }

        /// <summary>
        /// Fills the form from a saved filter; the filter ID comes from the query string, and if
        /// both IDs are present SpamFilterID wins since it is read second.
        /// </summary>
        private void LoadPageForEdit()
        {
            //Marking the hidden field so that the client script knows this is the edit page.
            hdnBeforeEditName.Value = "edit";

            // The flags record which parts of the saved filter exist; both true means the folder
            // was saved with "any" as the search type.
            bool isMalwareFilter = false;
            bool isSpamFilter = false;
            string filterID = string.Empty;

            if (Request.Params["MalwareFilterID"] != null)
            {
                isMalwareFilter = true;
                filterID = Request.Params["MalwareFilterID"];
            }
            if (Request.Params["SpamFilterID"] != null)
            {
                isSpamFilter = true;
                filterID = Request.Params["SpamFilterID"];
            }
            // With no ID in the query string the form is left as it is.
            if (!string.IsNullOrEmpty(filterID))
            {
                MEC.ML.QuarFilterManager.FilterManager FMgr = new MEC.ML.QuarFilterManager.FilterManager();
                // FillCommonFields must run after hdnBeforeEditName is set to "edit", since it
                // checks for that marker before replacing it with the saved name.
                IQuarFilterDef filterDef = FMgr.GetFilterDefinition(filterID);
                FillCommonFields(filterDef, isMalwareFilter, isSpamFilter);

                // The search-for index follows the parts present: both gives index 0, malware only
                // 1, spam only 2; the matching section is then shown.
                if (isMalwareFilter && isSpamFilter)
                {
                    //Search for Any
                    ddlSearchFor.SelectedIndex = 0;
                }
                else if (isMalwareFilter)
                {
                    //Search for malware
                    ddlSearchFor.SelectedIndex = 1;
                    malwareDiv.Attributes.CssStyle.Add(HtmlTextWriterStyle.Display, ValueBlock);
                }
                else if (isSpamFilter)
                {
                    //Search for spam
                    FilterDefinitionXML spamDef = FilterDefinitionXML.Deserialize(filterDef.SpamFilterDefString);
                    // The spam plugin is restored here rather than in FillCommonFields, so it is
                    // set only for spam-only folders.
                    ddlSpamFilter.SelectedValue = spamDef.Plugin;
                    ddlSearchFor.SelectedIndex = 2;
                    spamDiv.Attributes.CssStyle.Add(HtmlTextWriterStyle.Display, ValueBlock);
                }
                // The search type is locked while editing, since SaveFilter reuses the same ID and
                // the saved parts depend on this choice.
                ddlSearchFor.Enabled = false;
            }         
        }

        /// <summary>
        /// Copies a saved definition into the controls: name and auto-purge first, then either the
        /// spam fields or the malware conditions; when both flags are true only the spam branch
        /// runs.
        /// </summary>
        private void FillCommonFields(IQuarFilterDef filterDef, bool isMalware, bool isSpam)
        {
            txtSearchFolderName.Text = filterDef.FilterDisplayName;
            chkEnableAutoPurge.Checked = filterDef.AutoPurgeEnabled;
            txtAutoPurgeDays.Text = filterDef.AutoPurgeInterval.ToString();

            // Keeps the name the filter had before editing so client script can tell a renamed
            // folder from an unchanged one when checking uniqueness.
            if (hdnBeforeEditName.Value == "edit")
            {
                //storing pre edit name of filter to check for uniqueness
                hdnBeforeEditName.Value = filterDef.FilterDisplayName;
            }
            if (isSpam)
            {
                FilterDefinitionXML spamDef = FilterDefinitionXML.Deserialize(filterDef.SpamFilterDefString);
                txtSender.Text = spamDef.Sender;
                txtTextInSubject.Text = spamDef.Subject;
                ddlServer.SelectedValue = spamDef.ServerName;
                // A custom date range restores both date pickers; otherwise a non-zero
                // CustomDateRange is a day count written by BuildSpamFilter.
                if (spamDef.UseCustomDateRange == true)
                {
                    ddlDateTimeType.SelectedValue = ValueCustom;

                    radDTFrom.SelectedDate = spamDef.StartDate;
                    radDTTo.SelectedDate = spamDef.EndDate;

                    dateDiv.Attributes.CssStyle.Add(HtmlTextWriterStyle.Display, ValueBlock);
                }
                else if (spamDef.UseCustomDateRange == false && spamDef.CustomDateRange != 0)
                {
                    // Maps the stored count back to a choice: -1 is one day, -7 seven days, 30
                    // thirty days; any other value is a custom count, so -12 shows as 12 in the
                    // custom-days box.
                    int key = spamDef.CustomDateRange;
                    switch (key)
                    {
                        case -1:
                            ddlDateTimeType.SelectedValue = ValueOneDay;
                            break;
                        case -7:
                            ddlDateTimeType.SelectedValue = ValueSevenDays;
                            break;
                        case 30:
                            ddlDateTimeType.SelectedValue = ValueThirdayDays;
                            break;
                        default:
                            ddlDateTimeType.SelectedValue = ValueCustomDays;
                            int i = spamDef.CustomDateRange * -1;
                            txtCustomDays.Text = i.ToString();
                            customDaysDiv.Attributes.CssStyle.Add(HtmlTextWriterStyle.Display, ValueBlock);
                            break;
                    }
                }
                else
                {
                    // A zero range with no custom dates means the date was "any".
                    ddlDateTimeType.SelectedValue = ValueAny;
                }

                // Several recipients are joined as "a; b", and the Remove call cuts the final "; "
                // separator left by the loop.
                if (spamDef.Recipients.Count > 1)
                {
                    foreach (string recipient in spamDef.Recipients)
                    {
                        txtRecipient.Text += recipient + "; ";
                    }
                    txtRecipient.Text = txtRecipient.Text.Remove(txtRecipient.Text.Length - 2);
                }
                else if (spamDef.Recipients.Count == 1)
                {
                    txtRecipient.Text = spamDef.Recipients[0];
                }
                // BuildSpamFilter appends "*" to sender, subject and recipients; one trailing "*"
                // is removed from each box so saving again does not double it.
                if (txtSender.Text.Length > 0 && txtSender.Text.Substring(txtSender.Text.Length - 1, 1) == "*")
                {
                    txtSender.Text = txtSender.Text.Substring(0, txtSender.Text.Length - 1);
                }
                if (txtRecipient.Text.Length > 0 && txtRecipient.Text.Substring(txtRecipient.Text.Length - 1, 1) == "*")
                {
                    txtRecipient.Text = txtRecipient.Text.Substring(0, txtRecipient.Text.Length - 1);
                }
                if (txtTextInSubject.Text.Length > 0 && txtTextInSubject.Text.Substring(txtTextInSubject.Text.Length - 1, 1) == "*")
                {
                    txtTextInSubject.Text = txtTextInSubject.Text.Substring(0, txtTextInSubject.Text.Length - 1);
                }
            }
            else if (isMalware)
            {
                // The saved malware filter is an AND tree whose direct children are either simple
                // conditions or one-level complex groups such as date ranges, recipient lists,
                // server pairs and direction groups.
                QuarComplexFilter rootComplexCondition = (QuarComplexFilter)QuarFilterBase.LoadFromFilterDef(filterDef);
                IEnumerator rootIterator = rootComplexCondition.getConditions();
                while (rootIterator.MoveNext())
                {
                    QuarFilterBase rootCondition = (QuarFilterBase)rootIterator.Current;
                    if (rootCondition is QuarSimpleFilter)
                    {
                        QuarSimpleFilter quarSimpleFilter = (QuarSimpleFilter)rootCondition;
                        string filterProp = quarSimpleFilter.FilterProp;
                        string filterPropValue = quarSimpleFilter.FilterPropValue;
                        FILTEROPERATORS filterOperator = quarSimpleFilter.FilterOperator;

                        // Each property name selects the control it fills; several names may match
                        // in one pass only if the same property appears more than once.
                        if (filterProp == ItemSchema.PROPNAME_ThreatDetail)
                            txtMalwareQuarReason.Text = filterPropValue;
                        if (filterProp == ItemSchema.PROPNAME_ItemSubject)
                            txtTextInSubject.Text = filterPropValue;
                        if (filterProp == "ItemDisplaySrcAddr")
                            txtSender.Text = filterPropValue;
                        if (filterProp == "ItemDisplayDstAddr")
                            txtRecipient.Text = filterPropValue;
                        if (filterProp == ItemSchema.PROPNAME_ItemSourceClassId)
                            PopulateItemSourceClassId(filterPropValue);
                        if (filterProp == ItemSchema.PROPNAME_ThreatPlugInId ||
                            filterProp == ItemSchema.PROPNAME_ThreatParentPlugInId)
                        {
                            // The plugin dropdown may still be empty when the edit load reaches a
                            // plugin condition, so it is filled before selecting.
                            if (ddlMalwareFilter.Items.Count == 0)
                                PopulateMalwarePluginList();
                            // A stored plugin value of "17" is selected as the "13" entry in the
                            // dropdown.
                            if (filterPropValue == "17")
                                filterPropValue = "13";
                            ddlMalwareFilter.SelectedValue = filterPropValue;
                            // exactMatch is what BuildMalwareFilter writes when the plugin-only
                            // box is checked, so it restores that check.
                            if (filterOperator == FILTEROPERATORS.exactMatch)
                                chkMalwarePluginOnly.Checked = true;
                        }
                        if (filterProp == ItemSchema.PROPNAME_ItemDeliveryTime)
                        {
                            // A delivery time with a time part keeps only the text before the
                            // first space before being matched as a date.
                            filterPropValue = filterPropValue.Split(new char[1] { ' ' }, 2)[0];
                            ProcessFilter(filterPropValue, quarSimpleFilter);
                        }
                        if (filterProp == ItemSchema.PROPNAME_ItemDeliveryDatePart)
                        {
                            ProcessFilter(filterPropValue, quarSimpleFilter);
                        }
                        if (filterProp == ItemSchema.PROPNAME_ItemServerName)
                            ddlServer.SelectedValue = filterPropValue;
                    }
                    else
                    {
                        // Children of a nested group are cast straight to QuarSimpleFilter, which
                        // holds because CreateFilterDefinitionXML nests groups only one level
                        // deep.
                        QuarComplexFilter quarComplexFilter = (QuarComplexFilter)rootCondition;
                        IEnumerator iterator = quarComplexFilter.getConditions();
                        while (iterator.MoveNext())
                        {
                            QuarSimpleFilter quarSimpleFilter = (QuarSimpleFilter)iterator.Current;
                            string filterProp = quarSimpleFilter.FilterProp;
                            string filterPropValue = quarSimpleFilter.FilterPropValue;
                            if (filterProp == "ItemDisplayDstAddr")
                            {
                                // Each recipient in an OR group is appended, giving "a; b", the
                                // same format that CreateFilterDefinitionXML splits on ';'.
                                if (string.IsNullOrEmpty(txtRecipient.Text.Trim()))
                                    txtRecipient.Text = filterPropValue;
                                else
                                    txtRecipient.Text += "; " + filterPropValue;
                            }
                            if (filterProp == ItemSchema.PROPNAME_ItemDeliveryDatePart)
                            {
                                ProcessFilter(filterPropValue, quarSimpleFilter);
                            }
                            if (filterProp == ItemSchema.PROPNAME_ItemDeliveryTime)
                            {
                                filterPropValue = filterPropValue.Split(new char[1] { ' ' }, 2)[0];
                                ProcessFilter(filterPropValue, quarSimpleFilter);
                            }
                            if (filterProp == ItemSchema.PROPNAME_ItemSourceClassId)
                            {
                                PopulateItemSourceClassId(filterPropValue);
                            }
                            if (filterProp == ItemSchema.PROPNAME_ItemScanDirection)
                            {
                                // GetItemDirection always adds "4" and "5" next to the chosen
                                // direction, so only the other value tells which item to select.
                                if (filterPropValue != "4" && filterPropValue != "5")
                                    ddlMalwareItemDirection.SelectedIndex = mapDirectionIndex(Convert.ToInt32(filterPropValue));
                            }
                            if (filterProp == ItemSchema.PROPNAME_ThreatParentPlugInId)
                            {
                                if (quarSimpleFilter.FilterOperator == FILTEROPERATORS.exactMatch)
                                {
                                  chkMalwarePluginOnly.Checked = true;
                                }
                                 ddlMalwareFilter.SelectedValue  = filterPropValue;
                            }
                            else if (filterProp == ItemSchema.PROPNAME_ThreatPlugInId)
                            {
                                if (quarSimpleFilter.FilterOperator == FILTEROPERATORS.exactMatch)
                                {
                                    chkMalwarePluginOnly.Checked = true;
                                }
                                ddlMalwareFilter.SelectedValue = filterPropValue;
                            }

                            if (filterProp == ItemSchema.PROPNAME_ThreatDetail)
                                txtMalwareQuarReason.Text = filterPropValue;
                            if (filterProp == ItemSchema.PROPNAME_ItemServerName)
                                ddlServer.SelectedValue = filterPropValue;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps a stored item-source class ID back to the item-source dropdown, the reverse of the
        /// values BuildMalwareFilter writes: "1", "4", "10" and "20"; anything else selects "Not
        /// Specified".
        /// </summary>
        private void PopulateItemSourceClassId(string propValue)
        {
            // Direction is disabled by default and turned on only for the gateway source, matching
            // BuildMalwareFilter, which adds a direction only while its dropdown is enabled.
            ddlMalwareItemDirection.Enabled = false;
            switch (propValue)
            {
                case "1":
                    ddlItemSource.SelectedValue = "VSAPI";
                    ddlMalwareItemDirection.SelectedValue = ValueAny;
                    break;
                case "4":
                    ddlItemSource.SelectedValue = "EWS";
                    ddlMalwareItemDirection.SelectedValue = ValueAny;
                    break;
                case "10":
                    ddlItemSource.SelectedValue = "Gateway";
                    ddlMalwareItemDirection.Enabled = true;
                    break;
                case "20":
                    ddlItemSource.SelectedValue = "Transport";
                    ddlMalwareItemDirection.SelectedValue = ValueAny;
                    break;
                default:
                    ddlItemSource.SelectedValue = "Not Specified";
                    ddlMalwareItemDirection.SelectedValue = ValueAny;
                    break;
            }
            // Rebuilds the plugin list for the newly chosen source while keeping the current
            // plugin selected.
            FillMalwareFilterDDL(ddlMalwareFilter.SelectedValue);
        }

        /// <summary>
        /// Restores the date controls from one delivery-date condition according to its operator;
        /// ranges are stored as a greaterEqual/less pair, so this runs once per half.
        /// </summary>
        private void ProcessFilter(string propertyValue, QuarSimpleFilter quarSimpleFilter)
        {
            if (quarSimpleFilter.FilterOperator == FILTEROPERATORS.equal)
            {
                // An equal condition on "#today" selects one day; an equal on a real date fills
                // both pickers with that date as a one-day custom range.
                if (propertyValue.Equals(ParamToday, StringComparison.OrdinalIgnoreCase))
                {
                    ddlDateTimeType.SelectedValue = ValueOneDay;
                }
                else
                {
                    DateTime dt2res;
                    bool b2 = DateTime.TryParse(propertyValue, out dt2res);
                    if (b2 == true)
                    {
                        radDTTo.SelectedDate = dt2res;
                        radDTFrom.SelectedDate = dt2res;
                        ddlDateTimeType.SelectedValue = ValueCustom;
                        dateDiv.Attributes.CssStyle.Add(HtmlTextWriterStyle.Display, ValueBlock);
                        return;
                    }
                }
            }
            else if (quarSimpleFilter.FilterOperator == FILTEROPERATORS.greaterEqual)
            {
                ProcessFilterGreaterEqual(propertyValue);
            }
            else if (quarSimpleFilter.FilterOperator == FILTEROPERATORS.less)
            {
                // A less condition on "#today" closes every relative range and carries nothing to
                // show; any other value is the custom end date, and Convert.ToDateTime throws if
                // it cannot be parsed.
                if (propertyValue.Equals(ParamToday, StringComparison.OrdinalIgnoreCase) == false)
                {
                    radDTTo.SelectedDate = Convert.ToDateTime(propertyValue);
                }
            }
        }

        /// <summary>
        /// Turns the lower bound of a date range back into a date choice: named tokens,
        /// "#"-prefixed day counts or an absolute date.
        /// </summary>
        private void ProcessFilterGreaterEqual(string propertyValue)
        {
            if (propertyValue.Equals(ParamYesterday, StringComparison.OrdinalIgnoreCase))
            {
                ddlDateTimeType.SelectedValue = ValueOneDay;
            }
            else if (propertyValue.Equals(ParamThisWeek2,StringComparison.OrdinalIgnoreCase)
                    || propertyValue.Equals(ParamThisWeek3,StringComparison.OrdinalIgnoreCase))
            {
                ddlDateTimeType.SelectedValue = ValueSevenDays;
            }
            else if (propertyValue.Equals(ParamThisMonth,StringComparison.OrdinalIgnoreCase))
            {
                ddlDateTimeType.SelectedValue = ValueThirdayDays;
            }
            else if (propertyValue.StartsWith(ParamHash))
            {
                // "#-5" gives "-5" after the prefix, which is negated to 5 for the custom-days
                // box; a "#" value that does not parse falls back to "any".
                double dblResult;
                bool richDays = double.TryParse(propertyValue.Substring(1), out dblResult);
                if (richDays == true)
                {
                    dblResult *= -1;
                    ddlDateTimeType.SelectedValue = ValueCustomDays;
                    txtCustomDays.Text = dblResult.ToString();
                    customDaysDiv.Attributes.CssStyle.Add(HtmlTextWriterStyle.Display, ValueBlock);
                }
                else
                {
                    ddlDateTimeType.SelectedValue = ValueAny;
                }
            }
            else
            {
                // An absolute start date that cannot be parsed throws rather than leaving the form
                // half filled.
                ddlDateTimeType.SelectedValue = ValueCustom;
                DateTime dt1res;
                bool b1 = DateTime.TryParse(propertyValue, out dt1res);
                if (b1 == true)
                {
                    radDTFrom.SelectedDate = dt1res;
                }
                else
                {
                    throw new ArgumentException("propertyValue");
                }
                dateDiv.Attributes.CssStyle.Add(HtmlTextWriterStyle.Display, ValueBlock);
            }
        }

        /// <summary>
        /// Converts a stored scan direction to a dropdown index: 0 gives index 1, 1 gives index 2,
        /// and any other value gives index 0.
        /// </summary>
        private int mapDirectionIndex(int itemValue)
        {
            
            switch (itemValue)
            {
               case 0:
                     return 1;
                case 1:
                    return 2;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Creates a search folder: builds the malware part for "malware" or "any" and the spam
        /// part for "spam" or "any", saves both under one new ID and opens the results.
        /// </summary>
        protected void btnCreateSearchFolder_Click(object sender, EventArgs e)
        {
            QuarComplexFilter mainFilter = null;
            string spamString = string.Empty;

            if (ddlSearchFor.SelectedValue.Equals("malware") || ddlSearchFor.SelectedValue.Equals(ValueAny))
            {
                //Create malware definition
                mainFilter = CreateFilterDefinitionXML();
            }
            if (ddlSearchFor.SelectedValue.Equals("spam") || ddlSearchFor.SelectedValue.Equals(ValueAny))
            {
                spamString = BuildSpamFilter();
            }

            string qsMalwareFilter = string.Empty;
            string qsSpamFilter = string.Empty;
            // SaveFilter is called with isEdit false, so it creates a new definition under a fresh
            // GUID.
            string filterID = SaveFilter(mainFilter, spamString,false);
            if (mainFilter != null)
            {
                qsMalwareFilter = "MalwareFilterID=" + filterID;
            }
            // The query string lists whichever parts exist: with both it reads
            // "SpamFilterID=ID&MalwareFilterID=ID", with one part only that key.
            if (!spamString.Equals(string.Empty) && mainFilter != null)
            {
                qsSpamFilter = "SpamFilterID=" + filterID + "&";
            }
            else if (!spamString.Equals(string.Empty))
            {
                qsSpamFilter = "SpamFilterID=" + filterID;
            }
            qsSpamFilter += qsMalwareFilter;

            // The folder name is URL-encoded because it is free text typed by the user.
            Response.Redirect("QuarResults.aspx?FromNew=true" + "&" + "FolderName=" + Server.UrlEncode(txtSearchFolderName.Text) + "&" + qsSpamFilter);
        }

        /// <summary>
        /// This will save the new quick search folder on the quarantine store and return its filterID
        /// </summary>
        private string SaveFilter(QuarComplexFilter mainFilter, string spamFilter, bool isEdit)
        {
            // For an edit the existing definition is loaded and then purged before being saved
            // again under the same ID; loading comes first so the old definition is in hand before
            // its stored copy is removed.
            IQuarantineStore quarStore = Common.GetQuarantineStoreInstance();

            IQuarFilterDef ifilterdef = null;
            IQuarFilterManager mgr = quarStore.getQuarFilterManager();
            // A new GUID is made up front but kept only when creating; edits replace it with the
            // ID from the query string.
            string filterID = Guid.NewGuid().ToString();

            if (isEdit)
            {
                if (Request.Params["MalwareFilterID"] != null)
                {
                    filterID = Request.Params["MalwareFilterID"];
                }
                if (Request.Params["SpamFilterID"] != null)
                {
                    filterID = Request.Params["SpamFilterID"];
                }
                mgr.loadFilterDef(filterID, out ifilterdef);
                mgr.purgeFilterDef(filterID);
            }
            else
            {
                mgr.createFilterDefForMEC(out ifilterdef, filterID);
            }

            // The malware tree is written only when present, so a spam-only folder leaves the
            // definition's malware part as loaded or created.
            if (ifilterdef != null && mainFilter != null)
            {
                mainFilter.SaveToFilterDef(ifilterdef);
            }

            // RSS defaults and a new privacy GUID without braces are set only on creation; edited
            // definitions keep the values they had.
            if (!isEdit)
            {
                ifilterdef.RssFeedEnabled = false;
                ifilterdef.RssFeedMaxItems = 100;
                ifilterdef.RssFeedUpdateInterval = 10;
                ifilterdef.RssPrivacyGuidEnabled = true;
                ifilterdef.RssPrivacyGuid = System.Guid.NewGuid().ToString().Replace("{", "").Replace("}", "");
            }

            // An empty spam string leaves the existing spam part untouched.
            if (!spamFilter.Equals(string.Empty))
            {
                //Save spam filter
                ifilterdef.SpamFilterDefString = spamFilter;
            }
            ifilterdef.AutoPurgeEnabled = chkEnableAutoPurge.Checked;
            // The purge interval is read only when auto purge is on; Convert.ToInt32 throws a
            // FormatException if the box is not a whole number.
            if (chkEnableAutoPurge.Checked)
            {
                ifilterdef.AutoPurgeInterval = Convert.ToInt32(txtAutoPurgeDays.Text);
            }
            ifilterdef.FilterDisplayName = txtSearchFolderName.Text.Trim();

            //Save into quarantine
            mgr.saveFilterDef(ifilterdef);

            return filterID;
        }

        /// <summary>
        /// Builds the malware filter definition from the search criteria entered on the page.
        /// </summary>
        private QuarComplexFilter CreateFilterDefinitionXML()
        {
            // Every criterion is added as a child of this AND group, so a message must match all
            // filled-in fields; empty fields add nothing.
            QuarComplexFilter mainFilter = new QuarComplexFilter(EXPRESSIONOPERATORS.and);
            bool createComplexDate = false;
            DateTime startDate = new DateTime();
            DateTime endDate = new DateTime();

            //Date/Time
            string dateTimeType = ddlDateTimeType.SelectedValue;
            // Fixed ranges use named tokens; custom days are negated so 5 days becomes
            // GetRelativeDateRange(-5), which falls through to the "#-5" token.
            switch (dateTimeType)
            {
                case ValueAny:
                    createComplexDate = false;
                    break;
                case ValueOneDay:
                    mainFilter.addCondition(GetRelativeDateRange(1));
                    break;
                case ValueSevenDays:
                    mainFilter.addCondition(GetRelativeDateRange(7));
                    break;
                case ValueThirdayDays:
                    mainFilter.addCondition(GetRelativeDateRange(30));
                    break;
                case ValueCustomDays:
                    int days = Convert.ToInt32(txtCustomDays.Text) * -1;
                    mainFilter.addCondition(GetRelativeDateRange(days));
                    break;
                case ValueCustom:
                    // SelectedDate.Value throws if a picker is empty, so the custom range relies
                    // on the page's required-date validators.
                    startDate = radDTFrom.SelectedDate.Value;
                    endDate = radDTTo.SelectedDate.Value;
                    createComplexDate = true;
                    break;
            }
            if (createComplexDate)
            {
                mainFilter.addCondition(GetComplexDateRange(startDate, endDate));
            }

            //Sender
            string sender = txtSender.Text.Trim();
            // Sender, recipient and subject use beginsWith, so a partial address or subject start
            // is enough.
            if (sender.Length >= 1)
            {
                mainFilter.addCondition(new QuarSimpleFilter("ItemDisplaySrcAddr", FILTEROPERATORS.beginsWith, sender));
            }

            //Recipient condition may contain multiple recipients or groups
            if (Request.QueryString["personal"] == null)
            {
                // Splitting on ';' yields more than one part whenever a separator exists, even a
                // trailing one, and GetRecipients then skips the empty parts.
                string[] recips = txtRecipient.Text.Split(new char[1] { ';' });
                if (recips.Length > 1)
                {
                    mainFilter.addCondition(GetRecipients(recips));
                }
                else
                {
                    string recipient = txtRecipient.Text.Trim();
                    if (recipient.Length >= 1)
                    {
                        mainFilter.addCondition(new QuarSimpleFilter("ItemDisplayDstAddr", FILTEROPERATORS.beginsWith, recipient));
                    }
                }
            }
            else
            {
                // Personal searches ignore the recipient box and use the signed-in user's
                // addresses, falling back to the account SID when no address is found.
                List<string> emails = Common.GetUserEmailAddresses(HttpContext.Current.User.Identity.Name);

                if (emails == null || emails.Count == 0)
                {
                    string sid = string.Empty;
                    GetSId.GetSID(HttpContext.Current.User.Identity.Name, out sid);
                    if (!string.IsNullOrWhiteSpace(sid))
                    {
                        if (emails == null)
                        {
                            emails = new List<string>();
                        }
                        emails.Add(sid);
                    }
                }

                if (emails != null && emails.Count > 1)
                {
                    mainFilter.addCondition(GetRecipients(emails.ToArray()));
                }
                else if (emails != null && emails.Count == 1)
                {
                    mainFilter.addCondition(new QuarSimpleFilter("ItemDisplayDstAddr", FILTEROPERATORS.beginsWith, emails[0]));
                }
            }

            //Subject
            string subject = txtTextInSubject.Text.Trim();
            if (subject.Length >= 1)
            {
                mainFilter.addCondition(new QuarSimpleFilter("ItemSubject", FILTEROPERATORS.beginsWith, subject));
            }

            //Quar server
            //If "all" is selected then no condition is needed
            string server = ddlServer.SelectedValue;
            if (server != "*")
            {
                // For this machine the server condition also accepts the literal value "null", so
                // entries saved without a server name still match.
                if (server.ToUpperInvariant() == Environment.MachineName.ToUpperInvariant())
                {
                    // Former saved entries may use ItemServerName = <machinename>
                    // To prevent not finding such entries on select of entry search for itemservername = <machinename> OR itemservername = null
                    QuarComplexFilter byServerNameCondition = new QuarComplexFilter(EXPRESSIONOPERATORS.or);
                    byServerNameCondition.addCondition(new QuarSimpleFilter("ItemServerName", FILTEROPERATORS.equal, "null"));
                    byServerNameCondition.addCondition(new QuarSimpleFilter("ItemServerName", FILTEROPERATORS.equal, server));
                    mainFilter.addCondition(byServerNameCondition);
                }
                else
                {
                    mainFilter.addCondition(new QuarSimpleFilter("ItemServerName", FILTEROPERATORS.equal, server));
                }
            }

            // Plugin, reason, item source and direction are added only for a malware-only search,
            // not for "any".
            if (ddlSearchFor.SelectedValue.Equals("malware"))
            {
                BuildMalwareFilter(ref mainFilter);
            }
            return mainFilter;
        }

        /// <summary>
        /// Builds an OR group of beginsWith conditions, one per recipient; after trimming, entries
        /// of zero or one character are skipped, so "a@x; ;b@y" yields two conditions.
        /// </summary>
        private QuarComplexFilter GetRecipients(string[] recips)
        {
            QuarComplexFilter quarComplexFilter = new QuarComplexFilter(EXPRESSIONOPERATORS.or);
            for (int i = 0; i < recips.Length; i++)
            {
                string recipient = recips[i].Trim();
                if (recipient.Length > 1)
                {
                    quarComplexFilter.addCondition(new QuarSimpleFilter("ItemDisplayDstAddr", FILTEROPERATORS.beginsWith, recipient));
                }
            }
            return quarComplexFilter;
        }

        /// <summary>
        /// Returns an AND pair bounding the delivery date from a start token up to "#today"; 1, 7
        /// and 30 use named tokens and any other value is written as "#" plus the number, so -5
        /// gives "#-5".
        /// </summary>
        private QuarComplexFilter GetRelativeDateRange(int days)
        {
            QuarComplexFilter quarComplexFilter = new QuarComplexFilter(EXPRESSIONOPERATORS.and);

            switch (days)
            {
                case 1:
                    quarComplexFilter.addCondition(new QuarSimpleFilter("ItemDeliveryDatePart", FILTEROPERATORS.greaterEqual, ParamYesterday));
                    quarComplexFilter.addCondition(new QuarSimpleFilter("ItemDeliveryDatePart", FILTEROPERATORS.less, ParamToday));
                    break;
                case 7:
                    quarComplexFilter.addCondition(new QuarSimpleFilter("ItemDeliveryDatePart", FILTEROPERATORS.greaterEqual, ParamThisWeek3));
                    quarComplexFilter.addCondition(new QuarSimpleFilter("ItemDeliveryDatePart", FILTEROPERATORS.less, ParamToday));
                    break;
                case 30:
                    quarComplexFilter.addCondition(new QuarSimpleFilter("ItemDeliveryDatePart", FILTEROPERATORS.greaterEqual, ParamThisMonth));
                    quarComplexFilter.addCondition(new QuarSimpleFilter("ItemDeliveryDatePart", FILTEROPERATORS.less, ParamToday));
                    break;
                default:
                    quarComplexFilter.addCondition(new QuarSimpleFilter("ItemDeliveryDatePart", FILTEROPERATORS.greaterEqual, ParamHash + days));
                    quarComplexFilter.addCondition(new QuarSimpleFilter("ItemDeliveryDatePart", FILTEROPERATORS.less, ParamToday));
                    break;
            }
            return quarComplexFilter;
        }

        /// <summary>
        /// Writes both ends with the invariant "MM/dd/yyyy" format so the stored text does not
        /// depend on the server's culture; the upper bound uses less.
        /// </summary>
        private QuarComplexFilter GetComplexDateRange(DateTime dtFrom, DateTime dtTo)
        {
            QuarComplexFilter quarComplexFilter = new QuarComplexFilter(EXPRESSIONOPERATORS.and);
            quarComplexFilter.addCondition(new QuarSimpleFilter("ItemDeliveryDatePart", FILTEROPERATORS.greaterEqual, dtFrom.ToString("MM/dd/yyyy", DateTimeFormatInfo.InvariantInfo)));
            quarComplexFilter.addCondition(new QuarSimpleFilter("ItemDeliveryDatePart", FILTEROPERATORS.less, dtTo.ToString("MM/dd/yyyy", DateTimeFormatInfo.InvariantInfo)));
            return quarComplexFilter;
        }

        /// <summary>
        /// This will build spam filter string.
        /// </summary>
        private string BuildSpamFilter()
        {
            // Builds the spam filter object and returns it serialized; the edit path reads the
            // same fields back in FillCommonFields.
            FilterDefinitionXML filterDef = new FilterDefinitionXML();
            bool createComplexDate = true;
            bool useCustomDateRange = false;
            DateTime fromDate = new DateTime();
            DateTime toDate = new DateTime();
            
            int dayRange = 0;
            string dateTimeType = ddlDateTimeType.SelectedValue;
            // Day ranges are stored as -1, -7 and 30 for the fixed choices and as the negated
            // count for custom days, the values FillCommonFields maps back.
            switch (dateTimeType)
            {
                case ValueAny:
                    createComplexDate = false;
                    break;
                case ValueOneDay:
                    dayRange = -1;
                    break;
                case ValueSevenDays:
                    dayRange = -7;
                    break;
                case ValueThirdayDays:
                    dayRange = 30;
                    break;
                case ValueCustomDays:
                    dayRange = Convert.ToInt32(txtCustomDays.Text) * -1;
                    break;
                case ValueCustom:
                    // The end date is moved to 23:59:59 so messages from the whole last day fall
                    // inside the range.
                    TimeSpan ts = new TimeSpan(23, 59, 59);
                    fromDate = radDTFrom.SelectedDate.Value;
                    toDate = radDTTo.SelectedDate.Value;
                    toDate = toDate.Add(ts);
                    useCustomDateRange = true;
                    break;
            }
            // Three outcomes: explicit start and end dates, a relative day count, or "any" stored
            // as range 0 with no custom dates.
            if (createComplexDate && useCustomDateRange)
            {
                filterDef.StartDate = fromDate;
                filterDef.EndDate = toDate;
                filterDef.UseCustomDateRange = true;
            }
            else if (createComplexDate && (!useCustomDateRange))
            {
                filterDef.UseCustomDateRange = false;
                filterDef.CustomDateRange = dayRange;
            }
            else
            {
                filterDef.UseCustomDateRange = false;
                filterDef.CustomDateRange = 0;
            }

            //Recipient condition may contain multiple recipients or groups
            if ((Context.User.IsInRole("QuarAdmin") || Context.User.IsInRole("FullConfigAdmin")) && Request.QueryString["personal"] == null)
            {
                if (txtRecipient.Text.Trim().Length > 0)
                {
                    string[] recips = txtRecipient.Text.Split(new char[1] { ';' });
                    for (int i = 0; i < recips.Length; i++)
                    {
                        recips[i] = recips[i].Trim() + "*";
                    }
                    if (recips.Length > 0)
                    {
                        filterDef.Recipients.AddRange(recips);
                    }
                }
            }
            else
            {
                // Everyone else is limited to their own addresses, then their SID, then a fixed
                // placeholder recipient, so the recipient list is never left empty on this branch.
                List<string> emails = Common.GetUserEmailAddresses(HttpContext.Current.User.Identity.Name);
                if (emails != null && emails.Count > 0)
                {
                    filterDef.Recipients = emails;
                }
                else
                {
                    string sid = string.Empty;
                    GetSId.GetSID(HttpContext.Current.User.Identity.Name, out sid);
                    if (!string.IsNullOrEmpty(sid))
                    {
                        filterDef.Recipients.Add(sid);
                    }
                    else
                    {
                        filterDef.Recipients.Add("noaccesstogfimequarantine");
                    }
                }
                // In this branch the spam plugin is always taken from the dropdown, whatever the
                // search type.
                filterDef.Plugin = ddlSpamFilter.SelectedValue;
            }

            string sender = txtSender.Text.Trim();
            if (sender.Length > 0)
            {
                // Sender and subject get a trailing "*" so they match as prefixes, as the malware
                // conditions do with beginsWith.
                filterDef.Sender = sender + "*";
            }
            string subject = txtTextInSubject.Text.Trim();
            if (subject.Length > 0)
            {
                filterDef.Subject = subject + "*";
            }

            //Quar server
            //If "all" is selected then no condition is needed
            string server = ddlServer.SelectedValue;
            if (server != "*")
            {
                filterDef.ServerName = server;
            }
            // For spam-only searches the plugin is set here as well, covering the admin branch,
            // which does not set it.
            if (ddlSearchFor.SelectedValue.Equals("spam"))
            {
                filterDef.Plugin = ddlSpamFilter.SelectedValue;
            }

            return FilterDefinitionXML.Serialize(filterDef);
        }

        /// <summary>
        /// Adds the malware-only conditions to the root AND group; it reads htPlugins, so
        /// PopulateMalwarePluginList must have filled it for this session.
        /// </summary>
        private void BuildMalwareFilter(ref QuarComplexFilter mainFilter)
        {
            #region Filter Criteria

            if (!ddlMalwareFilter.SelectedValue.Equals(ValueAny))
            {
                // The dropdown value is the plugin ID used as the htPlugins key; the plugin's
                // useparent flag decides whether the condition targets the parent plugin ID
                // property or the plugin ID itself.
                PluginDetails pd = (PluginDetails)htPlugins[Convert.ToInt32(ddlMalwareFilter.SelectedValue)];
                bool useParent = pd.useparent;

                if (useParent)
                {
                    // The plugin-only box switches the operator from equal to exactMatch;
                    // FillCommonFields restores the box from that operator.
                    if (chkMalwarePluginOnly.Checked)
                    {
                        mainFilter.addCondition(new QuarSimpleFilter("ThreatParentPlugInId", FILTEROPERATORS.exactMatch, pd.id.ToString()));
                    }
                    else
                    {
                        mainFilter.addCondition(new QuarSimpleFilter("ThreatParentPlugInId", FILTEROPERATORS.equal, pd.id.ToString()));
                    }
                }
                else
                {
                    if (chkMalwarePluginOnly.Checked)
                    {
                        mainFilter.addCondition(new QuarSimpleFilter("ThreatPlugInId", FILTEROPERATORS.exactMatch, pd.id.ToString()));
                    }
                    else
                    {
                        mainFilter.addCondition(new QuarSimpleFilter("ThreatPlugInId", FILTEROPERATORS.equal, pd.id.ToString()));
                    }
                }
            }

            string malwareReason = txtMalwareQuarReason.Text.Trim();
            if (malwareReason.Length > 0)
            {
                mainFilter.addCondition(new QuarSimpleFilter("ThreatDetail", FILTEROPERATORS.beginsWith, malwareReason));
            }

            // The item source counts only while its dropdown is enabled, which is off in
            // standalone mode; each choice becomes an ItemSourceClassId condition, and "Not
            // Specified" adds none.
            if (ddlItemSource.Enabled)
            {
                if (ddlItemSource.SelectedValue == "Gateway")
                {
                    QuarSimpleFilter itemSourceClassIdFilter = new QuarSimpleFilter("ItemSourceClassId",
                                                  FILTEROPERATORS.equal, "10");
                    mainFilter.addCondition(itemSourceClassIdFilter);
                }
                else if (ddlItemSource.SelectedValue == "VSAPI")
                {
                    QuarSimpleFilter itemSourceClassIdFilter = new QuarSimpleFilter("ItemSourceClassId",
                                                  FILTEROPERATORS.equal, "1");
                    mainFilter.addCondition(itemSourceClassIdFilter);
                }
                else if (ddlItemSource.SelectedValue == "EWS")
                {
                    QuarSimpleFilter itemSourceClassIdFilter = new QuarSimpleFilter("ItemSourceClassId",
                                                  FILTEROPERATORS.equal, "4");
                    mainFilter.addCondition(itemSourceClassIdFilter);
                }
                else if (ddlItemSource.SelectedValue == "Transport")
                {
                    QuarSimpleFilter itemSourceClassIdFilter = new QuarSimpleFilter("ItemSourceClassId",
                                                  FILTEROPERATORS.equal, "20");
                    mainFilter.addCondition(itemSourceClassIdFilter);
                }

            }
            string direction = ddlMalwareItemDirection.SelectedValue;
            // Direction is added only when a direction is chosen and the dropdown is enabled,
            // which FillMalwareFilterDDL allows for the gateway source or standalone mode.
            if (!direction.Equals(ValueAny) && ddlMalwareItemDirection.Enabled)
            {
                mainFilter.addCondition(GetItemDirection(direction));
            }
            #endregion
        }


        /// <summary>
        /// The OR group matches the chosen direction and also "4" and "5", so items with those
        /// direction values are found whatever direction is picked.
        /// </summary>
        private QuarComplexFilter GetItemDirection(string itemDir)
        {
            QuarComplexFilter quarComplexFilter = new QuarComplexFilter(EXPRESSIONOPERATORS.or);
            quarComplexFilter.addCondition(new QuarSimpleFilter(ItemSchema.PROPNAME_ItemScanDirection, FILTEROPERATORS.equal, itemDir));
            quarComplexFilter.addCondition(new QuarSimpleFilter(ItemSchema.PROPNAME_ItemScanDirection, FILTEROPERATORS.equal, "4"));
            quarComplexFilter.addCondition(new QuarSimpleFilter(ItemSchema.PROPNAME_ItemScanDirection, FILTEROPERATORS.equal, "5"));
            return quarComplexFilter;
        }

        /// <summary>
        /// Reads the scan plugins from the rule database into htPlugins and the plugin dropdown,
        /// and stores the Exchange mode that later methods use.
        /// </summary>
        private void PopulateMalwarePluginList()
        {
            #region PopulatePluginList

            IRemotingHelper i = Common.GetRemotingHelperInstance();
            ExchangeInfoObj ie = i.GetExchangeInfo();
            ArrayList alPluginInfo = new ArrayList();
            MEC.ConfigurationServices.IRuleDb db = Common.GetRuleDB();
            ExchangeMode = ie.ModExch;
            // Mode 0 is standalone and disables the item source; otherwise direction is only
            // usable for the gateway source.
            if (ie.ModExch == 0)
            {
                //stand alone should not be able to scroll the drop down boxes.
                ddlItemSource.Enabled = false;
            }
            else if (ddlItemSource.SelectedValue != "Gateway")
            {
               ddlMalwareItemDirection.SelectedValue = ValueAny;
                ddlMalwareItemDirection.Enabled = false;
            }
            try
            {
                MEC.ConfigurationServices.IRule r;
                MEC.ConfigurationServices.IRuleValueList rvl;
                // Each row of the SCANPLUGIN value list gives an ID, a parent ID and a use-parent
                // flag, read by row index.
                r = db.Read("Rule://scanplugins/plugins");
                rvl = r.GetValueEx("SCANPLUGIN");

                ListItem pd = new ListItem();
                pd.Text = StringsProvider1.GetString("/NewSearch_aspx.ddlMalwareFilterAny"); ;
                pd.Value = ValueAny;
                ddlMalwareFilter.Items.Add(pd);

                // A fresh table replaces any earlier one in Session; a duplicate plugin ID would
                // make Hashtable.Add throw and end the load in the catch below.
                htPlugins = new Hashtable();

                for (int j = 0; j < rvl.Count; j++)
                {
                    bool usepid = (bool)rvl.GetValue("PLUGIN_USE_PARENT_ID", j);
                    int pid = (int)rvl.GetValue("PLUGIN_ID", j);
                    int ppid = (int)rvl.GetValue("PLUGIN_PARENT_ID", j);
                    string sShortName = StringsProvider1.GetString("QuarMalwareModule" + pid);
                    PluginDetails plugin = new PluginDetails(sShortName, pid, ppid, usepid);
                    htPlugins.Add(pid, plugin);

                    // Outside standalone mode only plugins with a non-zero parent ID are listed,
                    // though all are kept in htPlugins for BuildMalwareFilter.
                    if (ie.ModExch > 0)
                    {
                        if (ppid != 0)
                        {
                            pd = new ListItem();
                            pd.Value = plugin.id.ToString();
                            pd.Text = sShortName;
                            ddlMalwareFilter.Items.Add(pd);
                        }

                    }
                    else
                    {
                        pd = new ListItem();
                        pd.Value = plugin.id.ToString();
                        pd.Text = sShortName;
                        ddlMalwareFilter.Items.Add(pd);
                    }
                    alPluginInfo.Add(plugin);
                }
                // The rule objects are closed only when the loop completes.
                r.Close();
                rvl.Close();
            }
            catch (Exception ex)
            {
                // Failures are logged to trace and the page goes on with whatever was loaded so
                // far.
                System.Diagnostics.Trace.WriteLine("error: newsearch PopulateMalwarePluginList: " + ex, "QuarantineUI");
            }

            #endregion
        }

        /// <summary>
        /// Quick search saves nothing; the filters go into Session under the keys Page_Load clears,
        /// and QuarResults is opened with a quick-search flag.
        /// </summary>
        protected void btnQuickSearch_Click(object sender, EventArgs e)
        {
            if (Context.User.IsInRole("BasicUser") && !Context.User.IsInRole("QuarAdmin") && !Context.User.IsInRole("FullConfigAdmin"))
            {
                // Basic users always get a spam-only search, matching the spam-only form Page_Load
                // shows them.
                Session["QuickSearchSpamFilter"] = BuildSpamFilter();
            }
            else
            {
                if (ddlSearchFor.SelectedValue.Equals("malware") || ddlSearchFor.SelectedValue.Equals(ValueAny))
                {
                    //Create malware definition
                    Session["QuickSearchMalwareFilter"] = this.CreateFilterDefinitionXML();
                }
                if (ddlSearchFor.SelectedValue.Equals("spam") || ddlSearchFor.SelectedValue.Equals(ValueAny))
                {
                    //Create spam filter string and store it in session variables
                    Session["QuickSearchSpamFilter"] = this.BuildSpamFilter();
                }
            }
            string url = "QuarResults.aspx?FromQuickSearch=true";
            // The personal flag is passed on so the results page keeps the personal view.
            if (Request.Params["personal"] != null)
            {
                url += "&personal=true";
            }
            Response.Redirect(url);
        }

        /// <summary>
        /// Mirrors the create handler but saves over the existing ID; the role check is repeated
        /// because this handler can be posted without going through Page_Load's first-load gate.
        /// </summary>
        protected void btnUpdate_Click(object sender, EventArgs e)
        {
            if (!(Context.User.IsInRole("QuarAdmin") || Context.User.IsInRole("FullConfigAdmin")))
            {
                Response.Redirect("../../AccessDenied.aspx");
                return;
            }
            QuarComplexFilter mainFilter = null;
            string spamString = string.Empty;

            if (ddlSearchFor.SelectedValue.Equals("malware") || ddlSearchFor.SelectedValue.Equals(ValueAny))
            {
                //Create malware definition
                mainFilter = CreateFilterDefinitionXML();
            }
            if (ddlSearchFor.SelectedValue.Equals("spam") || ddlSearchFor.SelectedValue.Equals(ValueAny))
            {
                spamString = BuildSpamFilter();
            }

            string qsMalwareFilter = string.Empty;
            string qsSpamFilter = string.Empty;
            // With isEdit true, SaveFilter takes the ID from the query string and replaces the
            // stored definition.
            string filterID = SaveFilter(mainFilter, spamString,true);
            if (mainFilter != null)
            {
                qsMalwareFilter = "MalwareFilterID=" + filterID;
            }
            if (!spamString.Equals(string.Empty) && mainFilter != null)
            {
                qsSpamFilter = "SpamFilterID=" + filterID + "&";
            }
            else if (!spamString.Equals(string.Empty))
            {
                qsSpamFilter = "SpamFilterID=" + filterID;
            }
            qsSpamFilter += qsMalwareFilter;
            string url = "QuarResults.aspx?FolderName=" + Server.UrlEncode(txtSearchFolderName.Text) + "&" + "FromEdit=true&" + qsSpamFilter;
           
            Response.Redirect(url);
        }

        /// <summary>
        /// Changing the item source rebuilds the plugin list for that source and keeps the malware
        /// section shown after the postback.
        /// </summary>
        protected void ddlItemSource_SelectedIndexChanged(object sender, EventArgs e)
        {
            malwareDiv.Attributes.CssStyle.Add(HtmlTextWriterStyle.Display, ValueBlock);
            // htPlugins lives in Session and can be null here, so it is reloaded before
            // FillMalwareFilterDDL reads it.
            if (htPlugins == null)
            {
                PopulateMalwarePluginList();
            }
            FillMalwareFilterDDL(string.Empty);
        }

        #endregion

        /// <summary>
        /// The string provider is initialized before base.OnInit so localized strings are ready
        /// when Page_Load uses them.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            StringsProvider1.BeginInit();
            StringsProvider1.EndInit();
            base.OnInit(e);
        }

        /// <summary>
        /// Rebuilds the plugin dropdown from htPlugins for the current item source, checking IDs 1
        /// to 23, and sets whether the direction dropdown is usable; selectedFilter, when given, is
        /// selected again afterwards.
        /// </summary>
        private void FillMalwareFilterDDL(string selectedFilter)
        {
            #region Fill Malware Plugin list
            ddlMalwareFilter.Items.Clear();
            ListItem pd;

            pd = new ListItem(StringsProvider1.GetString("/NewSearch_aspx.ddlMalwareFilterAny"), ValueAny);
            ddlMalwareFilter.Items.Add(pd);
        
            // VSAPI and EWS list only plugins with a non-zero parent ID and force direction to
            // "any".
            if (ddlItemSource.SelectedValue == "VSAPI" || ddlItemSource.SelectedValue == "EWS")
            {
                for (int i = 1; i < 24; i++)
                {
                    PluginDetails pdtls = (PluginDetails)htPlugins[i];
                    if (pdtls != null)
                    {
                        string sShortName = StringsProvider1.GetString("QuarMalwareModule" + pdtls.id);
                        if (htPlugins.ContainsKey(i))
                        {
                            if (pdtls.parentid != 0)
                            {
                                pd = new ListItem(sShortName, pdtls.id.ToString());
                                ddlMalwareFilter.Items.Add(pd);
                            }
                        }
                    }
                }
                ddlMalwareItemDirection.SelectedValue = ValueAny;
                ddlMalwareItemDirection.Enabled = false;
            }
            else if (ddlItemSource.SelectedValue == "Not Specified")
            {
                ddlMalwareItemDirection.SelectedValue = ValueAny;
                ddlMalwareItemDirection.Enabled = false;
                for (int i = 1; i < 24; i++)
                {
                    if (htPlugins.ContainsKey(i))
                    {
                        PluginDetails pdtls = (PluginDetails)htPlugins[i];
                        if (pdtls != null)
                        {
                            string sShortName = StringsProvider1.GetString("QuarMalwareModule" + pdtls.id);
                            pd = new ListItem(sShortName, pdtls.id.ToString());
                            ddlMalwareFilter.Items.Add(pd);
                        }
                    }
                }
            }
            else
            {
                for (int i = 1; i < 24; i++)
                {
                    if (htPlugins.ContainsKey(i))
                    {
                        PluginDetails pdtls = (PluginDetails)htPlugins[i];
                        if (pdtls != null)
                        {
                            string sShortName = StringsProvider1.GetString("QuarMalwareModule" + pdtls.id);
                            pd = new ListItem(sShortName, pdtls.id.ToString());
                            ddlMalwareFilter.Items.Add(pd);
                        }
                    }
                }
                // Other sources list every plugin; only the gateway source enables direction.
                if (ddlItemSource.SelectedValue == "Gateway")
                {
                    ddlMalwareItemDirection.Enabled = true;
                }
                else
                {
                    ddlMalwareItemDirection.SelectedValue = ValueAny;
                    ddlMalwareItemDirection.Enabled = false;
                }
            }
            if (!string.IsNullOrEmpty(selectedFilter))
            {
                ddlMalwareFilter.SelectedValue = selectedFilter;
            }
            // In standalone mode direction is enabled whatever the source, overriding the branches
            // above.
            if (ExchangeMode == 0)
            {
                ddlMalwareItemDirection.Enabled = true;
            }
            #endregion
        }

        /// <summary>
        /// Checks the quarantine database; on failure it stores a localized error for error.aspx
        /// and redirects with endResponse false, so the current request keeps running after the
        /// redirect is set.
        /// </summary>
        private void CheckDb()
        {
            MEC.ML.QuarFilterManager.FilterManager filterMgr = new MEC.ML.QuarFilterManager.FilterManager();
            bool result = filterMgr.CheckESEDatabase();
            if (result == false)
            {
                Session["ERROR_DETAILS"] = StringsProvider1.GetString("/default_aspx..JetExceptionDBCorrupt");
                Response.Redirect("error.aspx", false);
            }
        }

    }
}
