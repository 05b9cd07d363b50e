/*
 * User control that shows quarantine search results in two tabs, malware/content and spam, and
 * manages saved search folders. The first load reads query and form parameters (FromQuickSearch,
 * MalwareFilterID, SpamFilterID, FromEdit, FromNew, FolderName) to decide which tabs and buttons
 * show. It also emits script that calls EditSearchFolder or AddSearchFolder on the parent window.
 * Saving a quick search stores the session filters as one new filter definition, then redirects
 * back here with FromNew=true so the new folder is added through that script. Edit, delete and
 * back buttons redirect to newsearch.aspx with the matching parameters.
 */
using System;
using System.Security.Cryptography;
using System.Web.Mail;
using ContentSecurity.ML.Quar.Base;
using System.Web;
using System.Web.UI;
using ContentSecurity.ML.QSS;
using MEC.Configuration.Base;

namespace MEC.Quarantine.UI
{
    public class ResultsDisplayControl :
       	System.Web.UI.UserControl
    {
        protected System.Web.UI.WebControls.Label lblMessageLabel;
        protected System.Web.UI.WebControls.Button btnBackToSearch;
        protected System.Web.UI.WebControls.Button btnEditSearchFolder;
        protected System.Web.UI.WebControls.Button btnSaveQuickSearch;
        protected System.Web.UI.WebControls.Button btnDeleteSearchFolder;
        protected System.Web.UI.WebControls.Label lblError;
        protected Telerik.Web.UI.RadTabStrip RadTabStripResults;
        protected Telerik.Web.UI.RadMultiPage RadMultiPageResults;
        protected Telerik.Web.UI.RadPageView MalwareResults;
        protected MalwareResults malwareResultsTab;
        protected Telerik.Web.UI.RadPageView SpamResults;
        protected SpamResults spamResultsTab;
        protected AjaxControlToolkit.ModalPopupExtender ModalPopupSaveQuickSearch;
        protected System.Web.UI.WebControls.Panel pnlSaveQuickSearch;
        protected System.Web.UI.HtmlControls.HtmlGenericControl SearchFolderDivModal;
        protected System.Web.UI.WebControls.Label lblSearchFolderName;
        protected System.Web.UI.WebControls.TextBox txtSearchFolderName;
        protected System.Web.UI.WebControls.RequiredFieldValidator RequiredFieldValidatorSearchFolderName;
        protected System.Web.UI.WebControls.Button btnSaveSearchFolder;
        protected System.Web.UI.WebControls.Button btnCancel;
        protected MailEssentials.StringsProvider.MEStringsProvider StringsProvider1;

        protected void Page_Load(object sender, System.EventArgs e)
        {
            // Tab texts, visibility and client script are set only on the first request; postbacks
            // rely on view state for them.
            if (!IsPostBack)
            {            

                ((Telerik.Web.UI.ControlItem)RadTabStripResults.Tabs.FindTabByValue("Malware and Content")).Text = StringsProvider1.GetString("/ResultsDisplayControl_ascx.MalwareAndContentTab");
                ((Telerik.Web.UI.ControlItem)RadTabStripResults.Tabs.FindTabByValue("Spam")).Text = StringsProvider1.GetString("/ResultsDisplayControl_ascx.SpamTab");

                try
                {
                    if (Request.QueryString["selectIndex"] != null)
                    {
                        string selectIndex = Request.QueryString["selectIndex"];
                        // Only the first character is used, so "12" becomes "1" and selects tab 1.
                        if (selectIndex.Length > 1)
                        {
                            selectIndex = selectIndex[0].ToString();
                        }

                        // A non-numeric value throws here; the empty catch leaves the default tab
                        // selected.
                        int index = Convert.ToInt32(selectIndex);
                        RadTabStripResults.SelectedIndex = index;
                        RadMultiPageResults.SelectedIndex = index;
                    }
                }
                catch (Exception)
                {              
                }
        
                string malwareQueryString = String.Empty;
                string spamQueryString = String.Empty;

                // A missing parameter converts to false, so only an explicit "true" takes the
                // quick-search branch.
                if (Convert.ToBoolean(Request.Params["FromQuickSearch"]))
                {
                    //this is actually used in case of temporary quicksearch views
                    btnSaveQuickSearch.Visible = true;
                    btnBackToSearch.Visible = true;
                    btnEditSearchFolder.Visible = false;
                    btnDeleteSearchFolder.Visible = false;

                    // Tab 0 is the malware tab and tab 1 the spam tab; without a malware filter in
                    // session the spam tab is selected instead. If neither filter exists, both
                    // tabs end up hidden.
                    if (Session["QuickSearchMalwareFilter"] == null)
                    {
                        RadTabStripResults.Tabs[0].Visible = false;
                        RadMultiPageResults.PageViews[0].Visible = false;
                        RadTabStripResults.Tabs[1].Selected = true;
                        RadMultiPageResults.PageViews[1].Selected = true;
                    }

                    if (Session["QuickSearchSpamFilter"] == null)
                    {
                        RadTabStripResults.Tabs[1].Visible = false;
                        RadMultiPageResults.PageViews[1].Visible = false;
                    }

                
                    if (Context.User.IsInRole("BasicUser"))
                    {
                        btnEditSearchFolder.Visible = false;
                        btnDeleteSearchFolder.Visible = false;
                    }
                }
                else
                {
                    btnSaveQuickSearch.Visible = false;
                    btnBackToSearch.Visible = false;
                    btnEditSearchFolder.Visible = true;
                    btnDeleteSearchFolder.Visible = true;

                    // Saved folders carry their filters in the URL rather than the session, so
                    // here tab visibility follows the presence of each filter ID.
                    if (Request.Params["MalwareFilterID"] == null)
                    {
                       
                        RadTabStripResults.Tabs[0].Visible = false;
                        RadMultiPageResults.PageViews[0].Visible = false;
                        RadTabStripResults.Tabs[1].Selected = true;
                        RadMultiPageResults.PageViews[1].Selected = true;
                    }

                    if (Request.Params["SpamFilterID"] == null)
                    {
                        RadTabStripResults.Tabs[1].Visible = false;
                        RadMultiPageResults.PageViews[1].Visible = false;
                    }
            
                }




        
                if (Request.Params["MalwareFilterID"] != null)
                {
                    // When Common.isSpecialFolderCase reports the ID as special, edit and delete
                    // are hidden even for a saved folder.
                    if (Common.isSpecialFolderCase(Request.Params["MalwareFilterID"]))
                    {
                        btnEditSearchFolder.Visible = false;
                        btnDeleteSearchFolder.Visible = false;
                    }
                    malwareQueryString = Request.Params["MalwareFilterID"];
                }

                if (Request.Params["SpamFilterID"] != null)
                {
                    if (Common.isSpecialFolderCase(Request.Params["SpamFilterID"]))
                    {
                        btnEditSearchFolder.Visible = false;
                        btnDeleteSearchFolder.Visible = false;
                    }
                    spamQueryString = Request.Params["SpamFilterID"];
                }

                if (Convert.ToBoolean(Request.Params["FromEdit"]))
                {
                 
                    // FolderName arrives URL-encoded. It is decoded, then JavaScript-encoded so it
                    // can sit inside the single-quoted string literal of the script.
                    string scriptString = HttpUtility.JavaScriptStringEncode(Server.UrlDecode(Request.Params["FolderName"]));

                    string call = "<script language='Javascript'>";
                    call += string.Format("parent.EditSearchFolder('{0}');", scriptString);
                    call += "</script>";
                    
                    Page.ClientScript.RegisterClientScriptBlock(typeof(Page), "editFolder", call);
                }
                else if (Convert.ToBoolean(Request.Params["FromNew"]))
                {
                    //redirect from NewSearch.aspx and add genereted search folder in Search Folders section
                    string call = "<script language='Javascript'>";
                    String queryStringParam = String.Empty;

                    // Builds the folder's query string from the IDs present, e.g.
                    // "MalwareFilterID=a&SpamFilterID=a" with both, or "SpamFilterID=a" with spam
                    // only.
                    if (!String.IsNullOrEmpty(malwareQueryString))
                    {
                        queryStringParam = queryStringParam + "MalwareFilterID=" + Request.Params["MalwareFilterID"];

                        if (!String.IsNullOrEmpty(spamQueryString))
                        {
                            queryStringParam += "&";
                        }
                    }

                    if (!String.IsNullOrEmpty(spamQueryString))
                    {
                        queryStringParam = queryStringParam + "SpamFilterID=" + Request.Params["SpamFilterID"];
                    }


                    // The folder link and the query string are both JavaScript-encoded before
                    // being put into the call to the parent window.
                    call += String.Format("parent.AddSearchFolder('{0}','quarantine/quarresults.aspx?{1}');", HttpUtility.JavaScriptStringEncode(Server.UrlDecode(Request.Params["FolderName"])), HttpUtility.JavaScriptStringEncode(queryStringParam));
                    call += "</script>";
                    this.Page.ClientScript.RegisterClientScriptBlock(typeof(Page), "createFolder", call);
                }
            }

            //for user only not for statul folder
            //in this case personal parameter is true.
            if((Context.User.IsInRole("BasicUser") && 
                !(Context.User.IsInRole("QuarAdmin")) &&
                !(Context.User.IsInRole("FullConfigAdmin"))) ||
                 (Request.Params["personal"] != null) 
            )
            {
                btnSaveQuickSearch.Visible = false;
            }

            CentralizationObj MECSettings = Common.GetRemotingHelperInstance().GetCentralizationSettings();

            // The notice needs both a Connected status in the settings and a live connection
            // reported by the remoting helper.
            if(
                MECSettings.QuarantineSettings.Status == CentralizationStatus.Connected 
                && Common.GetRemotingHelperInstance().IsQuarAndReportingConnectionAlive)
            {
                // HostURL is used twice, as the link target and as the link text. The link opens
                // NewSearch.aspx in quick-search mode in a new window.
                string URL = String.Format(
                    "<a href='{0}/pages/default.aspx?page=Quarantine/NewSearch.aspx?quicksearch=true' target='_blank' style='color:black'>{0}</a>",
                    MECSettings.QuarantineSettings.HostURL);


                // The localized message is a format string whose {0} receives the link, wrapped in
                // the info-bubble markup.
                lblMessageLabel.Text = MEC.Quarantine.UI.Common.GetInfoBubbleStart() + String.Format(StringsProvider1.GetString("/ResultsDisplayControl_ascx.CentralizedQuarantineMessage"),URL) + MEC.Quarantine.UI.Common.GetBubbleEnd()+"<br/>";               lblMessageLabel.Visible = true;                
            }                 
        }


        protected void btnSaveSearchFolder_Click(object sender, System.EventArgs e)
        {
            // Saving only happens for quick-search results, whose filters live in the session and
            // not in the URL.
            if (Convert.ToBoolean(Request.Params["FromQuickSearch"]))
            {
                QuarComplexFilter malwareFilter = null;
                string spamFilter = String.Empty;

                if (Session["QuickSearchMalwareFilter"] != null) malwareFilter = (QuarComplexFilter)Session["QuickSearchMalwareFilter"];
                if (Session["QuickSearchSpamFilter"] != null) spamFilter = Session["QuickSearchSpamFilter"].ToString();

                // Both filters go into one filter definition, so the same ID names both in the
                // redirect.
                string id = SaveNewFilter(malwareFilter, spamFilter);

                string malwarePart = string.Empty;
                string spamPart = string.Empty;
            
                if (malwareFilter!=null)
                {
                    malwarePart = "MalwareFilterID=" + id;
                }

                // With both filters the result is "SpamFilterID=id&MalwareFilterID=id". With only
                // spam it is "SpamFilterID=id", and with only malware "MalwareFilterID=id".
                if (!String.Empty.Equals(spamFilter) && malwareFilter != null)
                {
                    spamPart = "SpamFilterID=" + id +"&";
                }
                else if (!spamFilter.Equals(string.Empty))
                {
                    spamPart = "SpamFilterID=" + id;    
                }

                string parameter = spamPart + malwarePart;
                // FromNew=true makes the next Page_Load register the script that adds the folder
                // to the parent's Search Folders list.
                Response.Redirect("QuarResults.aspx?FromNew=true&FolderName=" + Server.UrlEncode(txtSearchFolderName.Text) + "&" + parameter);
            }
        }

        /// <summary>
        /// Creates and stores a filter definition whose ID is a fresh GUID and returns that ID. The
        /// malware filter, the spam filter string and the trimmed folder name each fill part of it.
        /// </summary>
        private string SaveNewFilter(QuarComplexFilter mainFilter, string spamFilter)
        {
            ContentSecurity.ML.QSS.IQuarantineStore store = Common.GetQuarantineStoreInstance();
            ContentSecurity.ML.QSS.IQuarFilterDef filter = null;

            ContentSecurity.ML.QSS.IQuarFilterManager QA = store.getQuarFilterManager();
            string id = Guid.NewGuid().ToString();
            // The manager creates the definition under the given ID and hands it back through the
            // out parameter.
            QA.createFilterDefForMEC(out filter, id);

            if (filter != null && mainFilter != null)
            {
                mainFilter.SaveToFilterDef(filter);
            }

            // New folders get RSS defaults: the feed is off, with 100 items and an update interval
            // of 10. A privacy GUID is generated and enabled.
            filter.RssFeedEnabled = false;
            filter.RssFeedMaxItems = 100;
            filter.RssFeedUpdateInterval = 10;
            filter.RssPrivacyGuidEnabled = true;
            filter.RssPrivacyGuid = Guid.NewGuid().ToString().Replace("{","").Replace("}","");

            // An empty spam string means the folder has no spam part, so SpamFilterDefString stays
            // as created.
            if (!spamFilter.Equals(string.Empty))
            {
                filter.SpamFilterDefString = spamFilter;
            }

            filter.FilterDisplayName = txtSearchFolderName.Text.Trim();

            QA.saveFilterDef(filter);
           
            return id;
        }

        /// <summary>
        /// Sends the folder's filter IDs back to the search page in edit mode, each prefixed with
        /// "&amp;" after Edit=true.
        /// </summary>
        protected void btnEditSearchFolder_Click(object sender, System.EventArgs e)
        {
            string malwareQueryStringID = string.Empty;
            string spamQueryStringID = string.Empty;

            if (Request.Params["MalwareFilterID"] != null)
            {
                malwareQueryStringID = "&MalwareFilterID=" + Request.Params["MalwareFilterID"];
            }

            if (Request.Params["SpamFilterID"] != null)
            {
                spamQueryStringID = "&SpamFilterID=" + Request.Params["SpamFilterID"];
            }
            Response.Redirect("newsearch.aspx?Edit=true" + malwareQueryStringID + spamQueryStringID);
        }

        protected void btnDeleteSearchFolder_Click(object sender, System.EventArgs e)
        {
            string ID = string.Empty;

            // The spam ID is preferred when both are present; a folder saved here uses the same ID
            // for both.
            if (Request.Params["SpamFilterID"] != null)
            {
                ID = Request.Params["SpamFilterID"];
            }
            else if (Request.Params["MalwareFilterID"] != null)
            {
                ID = Request.Params["MalwareFilterID"];
            }


            ContentSecurity.ML.QSS.IQuarantineStore store = Common.GetQuarantineStoreInstance();
            ContentSecurity.ML.QSS.IQuarFilterManager QA = store.getQuarFilterManager();
            // purgeFilterDef removes the definition, then the user is sent to the search page with
            // fromDelete=true.
            QA.purgeFilterDef(ID);

            Response.Redirect("newsearch.aspx?fromDelete=true");
        }

        protected void btnBackToSearch_Click(object sender, System.EventArgs e)
        {
            // Keeps the personal flag so the search page opens in the same mode it came from.
            if (Request.QueryString["personal"] != null)
            {
                Response.Redirect("newsearch.aspx?quicksearch=true&personal=true");
            }
            else
            {
                Response.Redirect("newsearch.aspx?quicksearch=true");
            }
        }

        protected override void OnInit(System.EventArgs e)
        {
            // Init runs before Load, so the strings provider is initialized before Page_Load reads
            // the localized tab and message texts.
            StringsProvider1.BeginInit();
            StringsProvider1.EndInit();
            base.OnInit(e);
        }
    }
}
