/*
 * Code-behind for a page that previews one quarantined email and lets the viewer approve, delete,
 * download or approve-and-whitelist it. Page_Init builds a SpamEmailViewPageManager wired to the
 * page's labels and panels. On every request, including postbacks, Page_Load sets up remoting and
 * picks the item from the session, the "emailID" query value or the "id" query value, and one of
 * three preview methods loads the quarantine object and fills the labels. The button handlers run
 * after Page_Load and rely on the item ID and quarantine object it has just restored. The
 * whitelist handler writes either to a global whitelist or to per-user personal whitelists, then
 * approves the item and redirects.
 */
namespace MEC.Quarantine.UI
{
    using ContentSecurity.ML.Quar;
    using MEC.Configuration.Base;
    using MEC.Quarantine.UI.Helpers;
    using MEC.Quarantine.UI.Managers;
    using MEC.Sid;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.Remoting;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.WebControls;

    /// <summary> 
    /// Code behind file for SpamEmailView.aspx
    /// </summary> 
    public partial class SpamEmailView : Page
    {
        #region local variables

        /// <summary>
        /// Quarantine item ID for the current request; it is set by the preview methods and then
        /// overridden from the query string in Page_Load.
        /// </summary>
        private string m_sItemID = string.Empty;

        /// <summary>
        /// Quarantine user ID from the "uid" query value; only the report path sets it, and Approve
        /// receives it.
        /// </summary>
        private string m_sUserID = string.Empty;

        /// <summary>
        /// Log category passed to every LoggingHelper call and to the page manager.
        /// </summary>
        private const string CATEGORY = "QuarWeb";

        /// <summary>
        /// Quarantine store handle; it is filled by reference through LoadQuarObject and stays null
        /// if no preview path ran.
        /// </summary>
        private IQuar m_quar;

        /// <summary>
        /// True when the item came from the session or "emailID"; it is assigned after the preview
        /// call, so the preview itself sees the initial false value.
        /// </summary>
        private bool m_bAccessingWebsite = false;

        /// <summary>
        /// Properties of the previewed item, cached by the preview methods.
        /// </summary>
        private QuarItemProps m_itemProps;

        /// <summary>
        /// Helper that does the actual rendering, approve, delete and download work for this page.
        /// </summary>
        private SpamEmailViewPageManager _pageManager;

        #endregion

        /// <summary>
        /// Initialize our control and it's event handlers
        /// </summary>
        protected void Page_Init()
        {
            // Created on every request, because the event handlers need it on postbacks. It gets
            // references to the page's own controls so that it can fill them directly.
            _pageManager = new SpamEmailViewPageManager(CATEGORY)
            {
                CCValueLabel = this.lblCCValue,
                DateTimeValueLabel = this.lblDateTimeValue,
                EnvelopeFromValueLabel = this.lblEnvelopeFromValue,
                EnvelopeToValueLabel = this.lblEnvelopeToValue,
                FromValueLabel = this.lblFromValue,
                MessageIDValueLabel = this.lblMessageIDValue,
                SubjectValueLabel = this.lblSubjectValue,
                ToValueLabel = this.lblToValue,
                PlaceHolder1 = this.placeHolder1,
                AttachmentsPanel = this.pnlAttachments,
                StringProvider = this.StringsProvider1
            };

            // The init marker is logged only on the first request, not on postbacks.
            if (!Page.IsPostBack)
            {
                LoggingHelper.FileLog("---------- SpamEmailView.aspx.cs PageInit----------", CATEGORY);
            }
            ((System.ComponentModel.ISupportInitialize)this.StringsProvider1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)this.StringsProvider1).EndInit();
            // Runs on every request, so the client-side confirm handlers are attached again after
            // each postback.
            InitControls();
        }

        /// <summary>
        /// Handles the PageLoad event of our control containing layout logic
        /// needed for isolation and modularity
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">event parameter</param>
        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                // Remoting is configured from web.config only once per application domain. A
                // non-empty list of registered client types means an earlier request has already
                // done it, so registering them again is avoided.
                if (System.Runtime.Remoting.RemotingConfiguration.GetRegisteredWellKnownClientTypes().Length == 0)
                {
                    RemotingConfiguration.Configure(Server.MapPath("~/web.config"), false);
                }

                // One helper instance serves the whitelist settings lookup below and the product
                // folder lookup.
                IRemotingHelper remotingHelper = Common.GetRemotingHelperInstance();
                if (!Page.IsPostBack)
                {                    
                    LoggingHelper.FileLog("---------- SpamEmailView.aspx.cs ----------", CATEGORY);
                    // Personal mode applies if "personal" is present, if a "uid" is given, or if
                    // the signed-in user has a name and is in neither the QuarAdmin nor the
                    // FullConfigAdmin role. Otherwise the global whitelist is used and the button
                    // visibility below is left as it is.
                    bool bPersonalWhitelist = this.Request.QueryString["personal"] != null 
                        || (this.Context.User.IsInRole("QuarAdmin") == false && this.Context.User.IsInRole("FullConfigAdmin") == false && string.IsNullOrWhiteSpace(this.Context.User.Identity.Name) == false)
                        || string.IsNullOrEmpty(this.Request.QueryString["uid"]) == false;
                    if (bPersonalWhitelist)
                    {
                        WhitelistObj whitelistobj = remotingHelper.GetWhiteListInfo();

                        //check for personal whitelist integration utility
                        bool bIsWhitelistIntegrationUtilityPluginAvailable = Common.IsPluginGroupEnabled(GroupedPlugin.WhitelistIntegrationUtility);
                        // In personal mode the whitelist buttons show only when personalized
                        // whitelisting is enabled and the whitelist integration plugin group is
                        // on.
                        if (whitelistobj.IsPersonalizedWhitelistEnabled == false || bIsWhitelistIntegrationUtilityPluginAvailable == false)
                        {
                            this.btnWLApproveDown.Visible = this.btnWLApproveUp.Visible = false;
                        }
                        else
                        {
                            this.btnWLApproveDown.Visible = this.btnWLApproveUp.Visible = true;
                        }
                    }
                }

                // Extracted MIME parts go to a "temp" folder under the product folder.
                string sProductFolder = remotingHelper.GetProductFolder();
                _pageManager.MimeTempPath = Path.Combine(sProductFolder, "temp");

                // The session entry takes priority over the "emailID" query value, which takes
                // priority over "id".
                string sItemSession = Convert.ToString(Session["ITEM_DETAILS"]);
                if (!string.IsNullOrEmpty(sItemSession))
                {
                    this.PreviewEmailFromWebsite(sItemSession);
                    m_bAccessingWebsite = true;
                }
                else if (Request.Params["emailID"] != null)
                {
                    this.PreviewEmail();
                    m_bAccessingWebsite = true;
                }
                else
                {
                    // The report path is opened from a link that carries "id" and possibly "uid",
                    // not from the main website.
                    m_bAccessingWebsite = false;
                    if (!string.IsNullOrEmpty(Request.QueryString["id"]))
                    {
                        this.PreviewEmailFromReport();
                    }
                    else
                    {
                        // If no item source is found, m_quar stays null, so the GetQuarItemProps
                        // call below throws and the outer catch logs P15.
                        LoggingHelper.ErrorLog("P14", "Session[ITEM_DETAILS]=null", CATEGORY);
                    }
                }

                // The query string overrides any item ID taken from the session. This keeps
                // m_sItemID right for the button handlers that run after this method.
                if (!string.IsNullOrEmpty(Request.QueryString["emailID"]))
                {
                    m_sItemID = Request.QueryString["emailID"];
                }
                else if (!string.IsNullOrEmpty(Request.QueryString["id"]))
                {
                    m_sItemID = Request.QueryString["id"];
                }

                // Properties are read again here only to find out whether the sender can be
                // whitelisted.
                QuarItemProps itemProps = m_quar.GetQuarItemProps(m_sItemID);
                string senderEmail = itemProps.Sender;
                if (senderEmail == null)
                {
                    senderEmail = string.Empty;
                }

                // For a display name in quotes, everything up to and including the last quote is
                // dropped. For example, "Name" <box@domain> becomes " <box@domain>".
                if (senderEmail.Contains("\""))
                {
                    int index = senderEmail.LastIndexOf("\"");
                    if (index != -1)
                    {
                        senderEmail = senderEmail.Substring(index+ 1);
                    }
                }

                // Next, the text from the first '<' onward is kept and both angle brackets are
                // removed, so " <box@domain>" becomes "box@domain". A bare address without
                // brackets passes through unchanged.
                if (senderEmail.Contains("<") && senderEmail.Contains(">"))
                {
                    int index = senderEmail.IndexOf("<");
                    if (index != -1)
                    {
                        senderEmail = senderEmail.Substring(index).Replace("<", "").Replace(">", "");
                    }
                }

                // If no usable sender address is left, both whitelist buttons get an onclick that
                // shows a localized alert and returns false. This replaces the confirm handler set
                // in InitControls and stops the postback.
                if (string.IsNullOrWhiteSpace(senderEmail))
                {
                    string sAlertMsg = ScriptsHelper.EncodeJsString(StringsProvider1.GetString("/SpamEmailView_aspx..CannotWhitelist"));
                    this.btnWLApproveUp.Attributes.Add("onclick", "alert(" + sAlertMsg + "); return false;");
                    this.btnWLApproveDown.Attributes.Add("onclick", "alert(" + sAlertMsg + "); return false;");
                }

                try
                {
                    LoggingHelper.FileLog("Initialising License Key management. ", CATEGORY);

                    string warnMsg = string.Empty;
                    // warnMsg is filled by reference with any licence warning for the anti-spam
                    // feature.
                    bool bIsLicensePage = Common.GetPageLicenseInfo(ref warnMsg, FeatureType.AntiSpamOnly, StringsProvider1);

                    if (warnMsg.Length > 0)
                    {
                        // Any warning is shown in a span with the message_warning class. An empty
                        // message clears the label.
                        expiry_label.Text = "<span class=\"message_warning\">" + warnMsg + "</span><br/><br/>";
                    }
                    else
                    {
                        expiry_label.Text = "";
                    }
                }
                catch (Exception exp1)
                {
                    // Licence errors are caught separately, so the preview still renders and a
                    // generic licence message is shown in their place.
                    Trace.Write(string.Format("Exception suppressed: {0}", exp1));
                    LoggingHelper.FileLog(string.Format("Error calling remote method :: {0}", exp1.Message), CATEGORY);
                    string nlicensemsg = StringsProvider1.GetString("LicenseMessage.m1") + "<br /><br />";
                    expiry_label.Text = "<span class=\"message_warning\">" + nlicensemsg + "</span><br/><br/>";
                }
            }
            catch (Exception e1)
            {
                // Any other failure in page setup is logged as P15 and the page still renders with
                // whatever was filled before the error.
                LoggingHelper.ErrorLog("P15", e1, CATEGORY);
            }
        }

        /// <summary>
        /// Initializes the control on the view
        /// </summary>
        private void InitControls()
        {
            // Each localized text is encoded as a JavaScript string literal, so it can be
            // concatenated straight into the onclick script.
            string sConfirmDlgApproveMsg = ScriptsHelper.EncodeJsString(StringsProvider1.GetString("/SpamEmailView_aspx..ConfirmDlgApproveMsg"));
            string sConfirmDlgWLApproveMsg = ScriptsHelper.EncodeJsString(StringsProvider1.GetString("/SpamEmailView_aspx..ConfirmDlgWLApproveMsg"));
            string sConfirmDlgDeleteMsg = ScriptsHelper.EncodeJsString(StringsProvider1.GetString("/SpamEmailView_aspx..ConfirmDlgDeleteMsg"));

            string sHideEnvelopeInfo = ScriptsHelper.EncodeJsString(StringsProvider1.GetString("/SpamEmailView_aspx..HideEnvelopeInfo"));
            string sShowEnvelopeInfo = ScriptsHelper.EncodeJsString(StringsProvider1.GetString("/SpamEmailView_aspx..ShowEnvelopeInfo"));

            // An onclick of the form "return confirm_dialog(...)" posts the button back only when
            // the dialog function returns true. Both the top and bottom copies of each button get
            // the same handler.
            this.btnApproveUp.Attributes.Add("onclick", "return confirm_dialog(" + sConfirmDlgApproveMsg + ");");
            this.btnApproveDown.Attributes.Add("onclick", "return confirm_dialog(" + sConfirmDlgApproveMsg + ");");

            this.btnWLApproveUp.Attributes.Add("onclick", "return confirm_dialog(" + sConfirmDlgWLApproveMsg + ");");
            this.btnWLApproveDown.Attributes.Add("onclick", "return confirm_dialog(" + sConfirmDlgWLApproveMsg + ");");

            this.btnDeleteUp.Attributes.Add("onclick", "return confirm_dialog(" + sConfirmDlgDeleteMsg + ");");
            this.btnDeleteDown.Attributes.Add("onclick", "return confirm_dialog(" + sConfirmDlgDeleteMsg + ");");                       

            // The script receives both the show and hide captions so it can switch the link text.
            // The link starts with the "show" caption set below.
            this.lnkEnvelopeInfo.Attributes.Add("onclick", "return envelope_info(" + sShowEnvelopeInfo + "," + sHideEnvelopeInfo + ");");
            this.lnkEnvelopeInfo.Text = StringsProvider1.GetString("/SpamEmailView_aspx..ShowEnvelopeInfo");
        }

        /// <summary>
        /// Preview the given email from the quarantine store (as accessed through
        /// the main website)
        /// </summary>
        /// <param name="sItemSession">Quarantine item with details stored in sessions</param>
        private void PreviewEmailFromWebsite(string sItemSession)
        {
            // The session value is split on ';' into item ID, spam filter index and reason text.
            // For example, "abc;2;reason text" gives ID "abc", filter index 2 and reason "reason
            // text".
            string[] sItemDetails = sItemSession.Split(";".ToCharArray());
            m_sItemID = sItemDetails[0];
            LoggingHelper.FileLog(string.Format("PreviewEmailFromWebsite quarItemID:{0}", m_sItemID), CATEGORY);

            // retrieve the Quarantine object
            if (_pageManager.LoadQuarObject(ref m_quar) == true)
            {
                // This runs only if LoadQuarObject returned true. Otherwise nothing is shown and
                // nothing is logged here.
                m_itemProps = m_quar.GetQuarItemProps(m_sItemID);
                if (m_itemProps != null)
                {
                    // The message ID becomes the file name the page manager uses for the download.
                    _pageManager.DownloadFileName = m_itemProps.MsgID;
                    LoggingHelper.FileLog(string.Format("preview:ItemMsgID={0}", m_itemProps.MsgID), CATEGORY);

                    // The page manager fetches the message and fills the header labels, attachment
                    // panel and placeholder it was given in Page_Init.
                    _pageManager.GetEmailFromQuarantine(m_sItemID,m_quar,m_bAccessingWebsite,m_itemProps);
                    
                    if (!this.Page.IsPostBack)
                    {
                        string[] spamFilterSearch = Common.SpamFilterSearch;

                        // The second session field is parsed as a short integer and used as an
                        // index into Common.SpamFilterSearch. The filter name found there forms
                        // the "/common.." string key for the label.
                        string stringFilter = spamFilterSearch[(int)Convert.ToInt16(sItemDetails[1])];
                        this.lblSpamFilterValue.Text = StringsProvider1.GetString("/common.." + stringFilter);
                        this.lblReasonValue.Text = sItemDetails[2];

                        // An item without a server name is shown with the current machine's name.
                        if (string.IsNullOrEmpty(m_itemProps.ServerName))
                        {
                            this.lblServerNameValue.Text = System.Environment.MachineName;
                        }
                        else
                        {
                            this.lblServerNameValue.Text = m_itemProps.ServerName;
                        }
                    }

                }
                else
                {
                    LoggingHelper.ErrorLog("P19", "QuarItemProps is null", CATEGORY);
                }
            }
        }

        /// <summary>
        /// Preview the given email from the quarantine store for first time
        /// </summary>
        private void PreviewEmail()
        {                      
            // Unlike the session path, the filter and the reason come from the stored item
            // properties, not from the session string.
            m_sItemID = Request.QueryString["emailID"];
            LoggingHelper.FileLog(string.Format("PreviewEmailFromReport quarItemID:{0}", m_sItemID), CATEGORY);

            // retrieve the Quarantine object
            if (_pageManager.LoadQuarObject(ref m_quar) == true)
            {
                m_itemProps = m_quar.GetQuarItemProps(m_sItemID);

                if (m_itemProps != null)
                {
                    _pageManager.DownloadFileName = m_itemProps.MsgID;
                    LoggingHelper.FileLog(string.Format("preview:ItemMsgID={0}", m_itemProps.MsgID), CATEGORY);

                    _pageManager.GetEmailFromQuarantine(m_sItemID, m_quar, m_bAccessingWebsite, m_itemProps);
                    
                    if (!this.Page.IsPostBack)
                    {
                        string[] spamFilterSearch = Common.SpamFilterSearch;
                       
                        // The item's Module number selects the filter name, in the same way as the
                        // session index in PreviewEmailFromWebsite.
                        string stringFilter = spamFilterSearch[m_itemProps.Module];

                        this.lblSpamFilterValue.Text = StringsProvider1.GetString("/common.." + stringFilter);
                        this.lblReasonValue.Text = m_itemProps.ThreatReport;

                        if (string.IsNullOrEmpty(m_itemProps.ServerName))
                        {
                            this.lblServerNameValue.Text = System.Environment.MachineName;
                        }
                        else
                        {
                            this.lblServerNameValue.Text = m_itemProps.ServerName;
                        }
                    }
                }
                else
                {
                    LoggingHelper.ErrorLog("P17", "QuarItemProps is null", CATEGORY);
                }
            }
            
        }

        /// <summary>
        /// Preview the given email from the quarantine store as append as a query string value
        /// </summary>
        private void PreviewEmailFromReport()
        {
            // The user ID from "uid" is kept for Approve, which gets it as its last argument.
            m_sItemID = Request.QueryString["id"];
            m_sUserID = Request.QueryString["uid"];
            LoggingHelper.FileLog(string.Format("PreviewEmailFromReport quarItemID:{0} userID:{1}", m_sItemID, m_sUserID), CATEGORY);

            // retrieve the Quarantine object
            if (_pageManager.LoadQuarObject(ref m_quar) == true)
            {
                m_itemProps = m_quar.GetQuarItemProps(m_sItemID);
                if (m_itemProps != null)
                {
                    _pageManager.DownloadFileName = m_itemProps.MsgID;
                    LoggingHelper.FileLog(string.Format("preview:ItemMsgID={0}", m_itemProps.MsgID), CATEGORY);

                    _pageManager.GetEmailFromQuarantine(m_sItemID, m_quar, m_bAccessingWebsite, m_itemProps);                    
                    
                    if (!this.Page.IsPostBack)
                    {
                        string[] spamFilterSearch = Common.SpamFilterSearch;

                        string stringFilter = spamFilterSearch[m_itemProps.Module];
                        this.lblSpamFilterValue.Text = StringsProvider1.GetString("/common.." + stringFilter);
                        this.lblReasonValue.Text = m_itemProps.ThreatReport;

                        // Delete is not offered when the item is opened through the "id" link.
                        this.btnDeleteUp.Visible = false;
                        this.btnDeleteDown.Visible = false;

                        if (string.IsNullOrEmpty(m_itemProps.ServerName))
                        {
                            this.lblServerNameValue.Text = System.Environment.MachineName;
                        }
                        else
                        {
                            this.lblServerNameValue.Text = m_itemProps.ServerName;
                        }
                    }
                }
                else
                {
                    LoggingHelper.ErrorLog("P17", "QuarItemProps is null", CATEGORY);
                }
            }
        }

        /// <summary>
        /// Event handler invoked when the user click on the Delete button
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">event parameter</param>
        protected void btnDelete_Click(object sender, EventArgs e)
        {
            // Uses the item ID and quarantine object that Page_Load restored earlier in this same
            // postback.
            _pageManager.Delete(m_sItemID, m_quar);
        }

        /// <summary>
        /// Event handler invoked when the user click on the Approve button
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">event parameter</param>
        protected void btnApprove_Click(object sender, EventArgs e)
        {
            // The website flag and the report user ID let the page manager choose how to approve
            // the item.
            _pageManager.Approve(m_sItemID,m_quar,m_bAccessingWebsite,m_sUserID);
        }

        /// <summary>
        /// Event handler invoked when the user click on the Whitelist Approve button
        /// </summary>
        /// <param name="sender">Method caller sender</param>
        /// <param name="e">Event parameter</param>
        protected void btnWLApprove_Click(object sender, EventArgs e)
        {
            // SQL Server Compact refuses to run under ASP.NET unless this application domain flag
            // is set. It must be set before the whitelist database handlers below are created.
            AppDomain.CurrentDomain.SetData("SQLServerCompactEditionUnderWebHosting", true);

            try
            {
                // Same test as in Page_Load, so the whitelist written to matches the mode the
                // buttons were shown for.
                bool bPersonalWhitelist = this.Request.QueryString["personal"] != null 
                    || (this.Context.User.IsInRole("QuarAdmin") == false && this.Context.User.IsInRole("FullConfigAdmin") == false && string.IsNullOrWhiteSpace(this.Context.User.Identity.Name) == false)
                    || string.IsNullOrEmpty(this.Request.QueryString["uid"]) == false;

                // Returning early here, or on the local-domain check, skips the redirect at the
                // end, so the page renders again.
                QuarItemProps itemProps = m_quar.GetQuarItemProps(m_sItemID);
                if (itemProps == null)
                {
                    LoggingHelper.ErrorLog("P18", "QuarItemProps is null",CATEGORY);
                    return;
                }                
                object objErr = null;

                string sFromEmail = HttpUtility.HtmlDecode(this.lblFromValue.Text.ToLower());
                if (sFromEmail.Contains("<") && sFromEmail.LastIndexOf('>') == sFromEmail.Length - 1)
                {
                    sFromEmail = sFromEmail.Substring(sFromEmail.IndexOf('<') + 1);
                    sFromEmail = sFromEmail.Substring(0, sFromEmail.LastIndexOf('>'));
                }
                string sSender = itemProps.Sender;
                if (sSender == null)
                {
                    sSender = string.Empty;
                }

                // The local-domain check uses the raw sender, before quotes and brackets are
                // removed. A local sender gets an error label and nothing is whitelisted.
                if (_pageManager.IsEmailLocalDomain(sSender))
                {
                    lblError.Text = StringsProvider1.GetString("/Pwlbl_EmailNotLocalDomain");
                    LoggingHelper.ErrorLog("P18.1", "Local emails cannot be whitelisted", CATEGORY);
                    return;
                }

                // The sender is reduced to a bare address in the same two steps as in Page_Load.
                if (sSender.Contains("\""))
                {
                    int index = sSender.LastIndexOf("\"");
                    if (index != -1)
                    {
                        sSender = sSender.Substring(index + 1);
                    }
                }

                if (sSender.Contains("<") && sSender.Contains(">"))
                {
                    int index = sSender.IndexOf("<");
                    if (index != -1)
                    {
                        sSender = sSender.Substring(index).Replace("<", "").Replace(">", "");
                    }
                }
                // Both whitelist databases are opened from the "Data" folder under the product
                // folder.
                string dbPath = System.IO.Path.Combine(Common.GetRemotingHelperInstance().MEProductFolder, "Data\\");

                // Global mode adds the sender to the global whitelist and approves the item for
                // all recipients with "approvesender". The approval runs only if the whitelist
                // write succeeded.
                if (bPersonalWhitelist == false)
                {
                    bool bSucceeded = false;
                    MailEssentials.ControlLists.GWL.CGWL_DBHandler dbGWL = new MailEssentials.ControlLists.CDBFactory(MailEssentials.ControlLists.SetupType.Quarantine_WebSite).GetGlobalWhitelistDB() as MailEssentials.ControlLists.GWL.CGWL_DBHandler;
                    dbGWL.Init(dbPath);
                    // The minimum code page constant is stored with the entry, and the last
                    // argument is an empty string.
                    bSucceeded = dbGWL.AddOrUpdate(sSender, MailEssentials.ControlLists.GWL.CGWL_DBHandler.DATASTRUCT_MIN_CODEPAGE, string.Empty);
                    if (bSucceeded == true)
                    {
                        bSucceeded = m_quar.ExecCommand("approvesender", sSender, m_sItemID, sSender, ref objErr);
                        if (bSucceeded == true)
                        {
                            LoggingHelper.FileLog(string.Format("preview:Item <{0}> approved & sender <{1}> whitelisted", m_sItemID, sSender), CATEGORY);
                        }
                        else
                        {
                            LoggingHelper.ErrorLog("P19", string.Format("Item <{0}> failed to be approved and whitelisted", m_sItemID), CATEGORY);
                        }
                    }
                    else
                    {
                        LoggingHelper.ErrorLog("P19", string.Format("Item <{0}> failed to be approved and whitelisted", m_sItemID), CATEGORY);
                    }
                }
                else
                {
                    // Personal mode writes one entry to the personal whitelist keyed by a user
                    // SID. It then approves the item for that user only.
                    MailEssentials.ControlLists.Personal.Whitelist.CPWL_DBHandler dbPWL = new MailEssentials.ControlLists.CDBFactory(MailEssentials.ControlLists.SetupType.Quarantine_WebSite).GetPersonalWhitelistDB() as MailEssentials.ControlLists.Personal.Whitelist.CPWL_DBHandler;
                    dbPWL.Init(dbPath);
                    
                    List<string> userAddresses = null;
                    // For a signed-in user, all of their mail addresses are collected so that any
                    // one of them can match a recipient of the item.
                    if (string.IsNullOrEmpty(this.Context.User.Identity.Name) == false)
                    {
                        userAddresses = Common.GetUserEmailAddresses(this.Context.User.Identity.Name);
                    }

                    string sUsrEmail = string.Empty;
                    string sUID = string.Empty;
                    string sSID = string.Empty;
                    bool bIsSetUid = false;

                    // retrieving uader emailid based on whether request is made by quarantine admin or a normal user
                    // if it is made by normal user, user email id is taken from logged in-user.
                    if (!string.IsNullOrEmpty(Request.QueryString["uid"]) && Common.MayActForUser(m_quar, Request.QueryString["uid"]))
                    {
                        // An admin acting for a quarantine user through "uid" gets no address list
                        // from the sign-in. The only address used is the one the quarantine store
                        // gives for that user ID.
                        bIsSetUid = true;
                        userAddresses = null;
                        sUID = Request.QueryString["uid"];
                        LoggingHelper.FileLog(string.Format("UID is not null - {0}", sUID), CATEGORY);
                        sUsrEmail = m_quar.GetUserAddress(sUID);
                        LoggingHelper.FileLog(string.Format("User email retrieved is for quarantine id is - {0}", sUsrEmail), CATEGORY);
                        string emailFromEntireId = string.Empty;
                        // The SID is resolved from the user's address. The second output of GetSID
                        // is not used on this path.
                        sSID = GetSId.GetSID(sUsrEmail, out emailFromEntireId);
                        LoggingHelper.FileLog(string.Format("SID retrieved is - {0}", sSID), CATEGORY);
                    }
                    else
                    {
                        LoggingHelper.FileLog(string.Format("UID not provided. Context user name - {0}", this.Context.User.Identity.Name), CATEGORY);
                        // Without a usable "uid", both the SID and the fallback address come from
                        // the signed-in identity name.
                        sSID = GetSId.GetSID(this.Context.User.Identity.Name, out sUsrEmail);
                        LoggingHelper.FileLog(string.Format("SID retrieved is - {0}", sSID), CATEGORY);
                        LoggingHelper.FileLog(string.Format("User email retrieved is for username - {0}",sUsrEmail), CATEGORY);
                    }

                    bool bApproveSucceeded = false;
                    // A null list covers the uid path, where the list was cleared, and an
                    // anonymous user; it becomes empty so the fallback below applies.
                    if (userAddresses == null)
                    {
                        userAddresses = new List<string>();
                    }

                    // With no known addresses, the single address found above is used. The loop
                    // below then runs exactly once.
                    if (userAddresses.Count == 0)
                    {
                        userAddresses.Add(sUsrEmail);
                    }

                    // Each candidate address is tried in turn; the SID stays the same for all of
                    // them.
                    foreach (string sAccount in userAddresses)
                    {
                        // Without a "uid", each address is mapped to its own quarantine user ID.
                        // An address with no quarantine user gives an empty ID and is skipped.
                        if (bIsSetUid == false)
                        {
                            sUID = m_quar.GetUserId(sAccount);
                        }
                        // Only addresses that appear in the To, CC or envelope To label text
                        // count. The test is a case-insensitive substring match on the trimmed
                        // address.
                        if (lblToValue.Text.ToLower().Contains(sAccount.ToLower().Trim()) || lblCCValue.Text.ToLower().Contains(sAccount.ToLower().Trim()) || lblEnvelopeToValue.Text.ToLower().Contains(sAccount.ToLower().Trim()))
                        {
                            if (!string.IsNullOrEmpty(sUID))
                            {
                                // The whitelist entry is keyed by SID and sender, so every
                                // matching address of the same user writes the same entry.
                                bool bSucceeded = dbPWL.Add(sSID, sSender);
                                // If the sender is already on the user's personal whitelist, that
                                // counts as success as well, so an existing entry does not block
                                // approval.
                                if (bSucceeded == true || dbPWL.IsEmailWhitelisted(sSID, sSender, false) == true)
                                {
                                    // The item is approved at most once: after the first success,
                                    // later matching addresses only write the whitelist entry.
                                    if (bApproveSucceeded == false)
                                    {
                                        // "approveuser" releases the item for that quarantine user
                                        // ID, and any error object comes back through objErr.
                                        bApproveSucceeded = m_quar.ExecCommand("approveuser", m_sItemID, sUID, out objErr);
                                        if (bApproveSucceeded == true)
                                        {
                                            LoggingHelper.FileLog(string.Format("preview:Item <{0}> approved & sender <{1}> whitelisted", m_sItemID, sSender), CATEGORY);
                                            bApproveSucceeded = true;
                                        }
                                        else
                                        {
                                            LoggingHelper.ErrorLog("P21", string.Format("Item <{0}> failed to be approved and whitelisted", m_sItemID), CATEGORY);
                                        }
                                    }
                                }
                                else
                                {
                                    LoggingHelper.ErrorLog("P20", string.Format("Item <{0}> failed to be approved and whitelisted", m_sItemID), CATEGORY);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // On an exception the handler returns without redirecting, so the current page is
                // shown again.
                LoggingHelper.ErrorLog("P12", exc, CATEGORY);
                return;
            }

            // After a normal finish the user is sent to the confirmation page, even if the
            // approval was logged as failed. "pfrom=dashboard" is passed on so that page can
            // return to the dashboard. Passing false to Redirect does not end the response at
            // once.
            if (Request.QueryString["pfrom"] != null && Request.QueryString["pfrom"] == "dashboard") {
                Response.Redirect("approve.aspx?show=WLApproveFormat&id=" + m_sItemID + "&pfrom=dashboard", false);
            } else {
                Response.Redirect("approve.aspx?show=WLApproveFormat&id=" + m_sItemID , false);
            }            
        }

        /// <summary>
        /// Get the source of the single email viewer iframe
        /// </summary>
        /// <returns>Returns a url to the single email preview page</returns>
        protected string GetIFrameSrc()
        {
            // Called from the page markup to set the address of the preview iframe.
            return _pageManager.GetIFrameSrc();
        }

        /// <summary>
        /// Event handler invoked when the user click on the Download button
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">event parameter</param>
        protected void btnDownload_Click(object sender, EventArgs e)
        {
            // The page manager uses the DownloadFileName set by the preview method that ran
            // earlier in this same request.
            _pageManager.Download();
        }
    }
}
