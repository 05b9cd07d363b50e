/*
 * Loads one quarantined e-mail for the spam e-mail view page and carries out the page's commands.
 * LoadQuarObject supplies the IQuar object. GetEmailFromQuarantine fetches the raw message into
 * _downloadStream and parses it through the LANDETRO.MimeCOM wrapper. That parse fills the header
 * labels, the body stream, its content type and charset, and the attachment list. GetIFrameSrc and
 * Download then hand those streams to other pages through the session. Delete and Approve run
 * quarantine commands either for all recipients or for the current user's own quarantine ids, and
 * then redirect to approve.aspx. The page must set the control properties and MimeTempPath before
 * GetEmailFromQuarantine runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using LANDETRO.MimeCOM;
using MEC.Configuration.Base;
using MEC.Quarantine.UI.Helpers;
using MEC.Sid;
using MailEssentials.StringsProvider;
using ContentSecurity.ML.Quar;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Telerik.Web.UI;
using StreamHelper;

namespace MEC.Quarantine.UI.Managers
{
    internal class SpamEmailViewPageManager
    {
        //Session keys
        private const string QuarObjectSessionKey = "IQUAR_OBJECT";
        /// <summary>
        /// Session keys read by the pages that show the body (spamitemcontent.aspx) and serve the
        /// download (SpamEmailDownload.aspx); the names must match what those pages read.
        /// </summary>
        private const string BodyStreamSessionKey = "Body_Stream";
        private const string ContentTypeCharsetSessionKey = "ContentType_Charset";
        private const string DownloadStreamSessionKey = "DOWNLOAD_STREAM";
        private const string DownloadFileNameSessionKey = "DOWNLOAD_FILENAME";

        //Other
        private const string FromQueryStringKey = "pfrom";
        private const string PersonalQueryStringKey = "personal";
        private const string UIdQueryStringKey = "uid";
        private const string DashboardFromValue = "dashboard";
        /// <summary>
        /// Download truncates longer file names to this many characters.
        /// </summary>
        private const int MaxFileNameLength = 250;

        private readonly string _loggingCategory;

        /// <summary>
        /// The content stream of the last non-multipart, non-attachment part seen by ProcessEmail,
        /// read from an in-memory copy, so it stays valid after Library.Uninit.
        /// </summary>
        private Stream _bodyStream;
        private string _streamContentType = string.Empty;
        private string _streamCharset = string.Empty;
        /// <summary>
        /// The raw message as returned by IQuar.GetItemData; it is replaced on each
        /// GetEmailFromQuarantine call and later handed to the download page.
        /// </summary>
        private Stream _downloadStream;
        /// <summary>
        /// Attachment file names, each followed by '|', e.g. "a.pdf|b.zip|"; DisplayAttachmentList
        /// splits it again and drops the empty last entry.
        /// </summary>
        private string _foundAttachments = string.Empty;

        #region Controls
        /// <summary>
        /// The controls have private getters: the page assigns them, and only this class reads
        /// them. They must be set before GetEmailFromQuarantine, or the label and panel writes
        /// throw.
        /// </summary>
        public PlaceHolder PlaceHolder1 { private get; set; }
        public Panel AttachmentsPanel { private get; set; }

        public Label MessageIDValueLabel { private get; set; }

        public Label DateTimeValueLabel { private get; set; }

        public Label EnvelopeFromValueLabel { private get; set; }

        public Label EnvelopeToValueLabel { private get; set; }

        public Label FromValueLabel { private get; set; }

        public Label CCValueLabel { private get; set; }

        public Label ToValueLabel { private get; set; }

        public Label SubjectValueLabel { private get; set; }

        public MEStringsProvider StringProvider { private get; set; }
        #endregion

        /// <summary>
        /// Set from the MIME Subject when one exists; it stays empty otherwise, unless the page
        /// assigns it.
        /// </summary>
        public string DownloadFileName { get; set; } = string.Empty;
        /// <summary>
        /// Folder for the MIME library's temporary files; Library.InitW creates it if needed.
        /// </summary>
        public string MimeTempPath { get; set; } = string.Empty;

        #region Constructor
        public SpamEmailViewPageManager(string loggingCategory)
        {
            _loggingCategory = loggingCategory;
        }
        #endregion

        //#GROUP# quarantine - spam email view

        #region Load quar object
        //quarantine-spam email view-load (build version 1357)
        public bool LoadQuarObject(ref IQuar quar)
        {
            // The IQuar object is cached in the session, so later requests reuse it. If
            // GetQuarInstance returned null, null is stored, and the next call asks again.
            try
            {
                //Try to obtain the quar object from the Session first (better performance)
                if (WebHelper.GetSessionValue(QuarObjectSessionKey) == null)
                {
                    quar = Common.GetQuarInstance();
                    WebHelper.SetSessionValue(QuarObjectSessionKey, quar);
                }
                else
                {
                    quar = (IQuar)WebHelper.GetSessionValue(QuarObjectSessionKey);
                }
                if (quar == null)
                {
                    LoggingHelper.ErrorLog("P16", "Cannot obtain IQuar object", _loggingCategory);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                LoggingHelper.ErrorLog("P1", ex, _loggingCategory);
                return false;
            }
        } 
        #endregion

        #region Check if recipient belongs to the local domain
        //quarantine-spam email view-check if current user is in a local domain - find out if email belongs to local domain
        //build version 1963
        public bool IsEmailLocalDomain(string inputEmail)
        {
            bool foundLocalDomain = false;
            int indexFromRight = inputEmail.IndexOf("@");
            if (indexFromRight != -1)
            {
                string domain = inputEmail.Substring(indexFromRight + 1);
                List<SharedSettingsDomainsObj> lItems = Common.GetRemotingHelperInstance().GetSharedSettingsDomainList();
                foreach (SharedSettingsDomainsObj ssd in lItems)
                {
                    if (domain.ToLower() == ssd.Domain.ToLower())
                    {
                        foundLocalDomain = true;
                        break;
                    }
                }
            }
            return foundLocalDomain;
        } 
        #endregion

        #region Get stream data
        public string GetIFrameSrc()
        {
            // Call after GetEmailFromQuarantine has set the body fields; otherwise null and empty
            // values are stored.
            LoggingHelper.FileLog("preview:GetIFrameSrc() invoked", _loggingCategory);
            WebHelper.SetSessionValue(BodyStreamSessionKey, _bodyStream);
            // Stored as "type;charset", e.g. "text/html;utf-8". A missing charset leaves
            // "text/html;".
            WebHelper.SetSessionValue(ContentTypeCharsetSessionKey, string.Format("{0};{1}", _streamContentType, _streamCharset));
            return "spamitemcontent.aspx";
        }
        #endregion

        #region Download email
        //quarantine-spam email view-get data-download email
        public void Download()
        {
            //Save stream object in session
            WebHelper.SetSessionValue(DownloadStreamSessionKey, _downloadStream);

            //In case of very long filename exception is thrown
            //Obs. Filename trim used to be after HttpUtility.HtmlEncode (in case of special characters being encoded) - this edge case has been removed
            if (DownloadFileName.Length > MaxFileNameLength)
            {
                // Example: a 300-character subject keeps its first 250 characters.
                DownloadFileName = DownloadFileName.Substring(0, MaxFileNameLength);
            }
            WebHelper.SetSessionValue(DownloadFileNameSessionKey, DownloadFileName);

            //Redirect to download page
            WebHelper.RedirectToPage("SpamEmailDownload.aspx", true);
        }
        #endregion

        #region  Get Mime message and process it
        //quarantine-spam email view-get data
        public bool GetEmailFromQuarantine(string itemId, IQuar quar, bool accessingWebsite, QuarItemProps itemProps)
        {
            try
            {
                LoggingHelper.FileLog(string.Format("preview:Getting email <{0}> from quarantine...", itemId), _loggingCategory);

                // Any stream left from an earlier call on this instance is closed first, so only
                // one raw message is held.
                if (_downloadStream != null)
                {
                    _downloadStream.Close();
                    _downloadStream.Dispose();
                }
                _downloadStream = null;
                quar.GetItemData(itemId, ref _downloadStream);

                // A null stream means the item could not be read. Site access only logs it;
                // otherwise the user is sent to the PreviewFailedFormat page, with pfrom=dashboard
                // kept so the dashboard flow can return.
                if (_downloadStream == null)
                {
                    //Cannot obtain stream object
                    if (accessingWebsite)
                    {
                        LoggingHelper.ErrorLog("P6", "Email stream is NULL", _loggingCategory);
                    }
                    else if (WebHelper.GetQueryString(FromQueryStringKey) != null && WebHelper.GetQueryString(FromQueryStringKey) == DashboardFromValue)
                    {
                        WebHelper.RedirectToPage(string.Format("approve.aspx?show=PreviewFailedFormat&id={0}&pfrom={1}", itemId, DashboardFromValue), false);
                    }
                    else
                    {
                        WebHelper.RedirectToPage(string.Format("approve.aspx?show=PreviewFailedFormat&id={0}", itemId), false);
                    }
                    return false;
                }

                // The result of parsing decides the return value; exceptions from GetItemData or
                // the parse are logged as P7 and give false.
                return CreateMimeMessage(itemProps);
            }
            catch (Exception ex)
            {
                LoggingHelper.ErrorLog("P7", ex, _loggingCategory);
                return false;
            }
        }
        #endregion

        #region Delete Spam Email
        //quarantine-spam email view-function bar-delete-delete email
        public void Delete(string itemId, IQuar quar)
        {
            try
            {
                bool success = false;
                // Not personal: delete the item for every recipient. Personal: delete only the
                // copies belonging to the chosen or current user (see IsSaveInPersonal).
                if (!IsSaveInPersonal)
                {
                    success = quar.DeleteQuarItem(itemId, null);
                }
                else
                {
                    object pRes = null;
                    string sids = string.Empty;
                    string userId = string.Empty;

                    //build version 1989
                    if (!String.IsNullOrEmpty(WebHelper.GetQueryString(UIdQueryStringKey)) && Common.MayActForUser(quar, WebHelper.GetQueryString(UIdQueryStringKey)))
                    {
                        userId = WebHelper.GetQueryString(UIdQueryStringKey);
                        success = quar.ExecCommand("deleteforall", itemId, userId, out pRes);
                    }
                    else
                    {
                        //Get Windows SID
                        GetSId.GetSID(WebHelper.GetContextUser().Identity.Name, out sids);

                        //Get quarantine user id (internal mec.quarantine.users id)
                        if (!String.IsNullOrEmpty(sids))
                        {
                            userId = quar.GetUserId(sids);
                        }

                        // Collects every quarantine user id of the signed-in user: the one mapped
                        // from the Windows SID plus one per known e-mail address. Ids that resolve
                        // to nothing are skipped, so the list can be empty.
                        List<string> lUIDs = new List<string>();

                        //Check winsid 
                        if (!String.IsNullOrEmpty(userId))
                        {
                            lUIDs.Add(userId);
                        }

                        //Get and check default email addresses
                        List<string> lstrDefaultEmails = Common.GetUserEmailAddresses(WebHelper.GetContextUser().Identity.Name);
                        foreach (string strDefEmail in lstrDefaultEmails)
                        {
                            userId = quar.GetUserId(strDefEmail);
                            if (!String.IsNullOrEmpty(userId))
                            {
                                lUIDs.Add(userId);
                            }
                        }
                        success = quar.ExecCommand("deleteformultipleuser", itemId, lUIDs, out pRes);
                    }
                }
                if (success)
                {
                    LoggingHelper.FileLog(string.Format("preview:Item <{0}> is deleted", itemId), _loggingCategory);
                }
                else
                {
                    LoggingHelper.ErrorLog("P2", string.Format("Item <{0}> failed to be deleted", itemId), _loggingCategory);
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged; the redirect below still runs, so the user always
                // lands on the DeleteFormat result page.
                LoggingHelper.ErrorLog("P3", ex, _loggingCategory);
            }

            //build version 2067
            if (WebHelper.GetQueryString(FromQueryStringKey) != null && WebHelper.GetQueryString(FromQueryStringKey) == DashboardFromValue)
            {
                WebHelper.RedirectToPage(string.Format("approve.aspx?show=DeleteFormat&id={0}&pfrom={1}", itemId, DashboardFromValue), true);
            }
            else
            {
                WebHelper.RedirectToPage(string.Format("approve.aspx?show=DeleteFormat&id={0}", itemId), true);
            }
        }
        #endregion

        #region Approve Spam Email
        //quarantine-spam email view-function bar-approve-approve email
        public void Approve(string itemId, IQuar quar, bool accessingWebsite, string userId)
        {
            // Only site access runs the approve command here; other callers are redirected to
            // approve.aspx with the item id and uid.
            if (accessingWebsite)
            {
                try
                {
                    object pRes = null;
                    bool success = false;
                    // Same choice as Delete: "approveall" releases the item for all recipients,
                    // otherwise only for the explicit uid or for the ids of the signed-in user.
                    if (!IsSaveInPersonal)
                    {
                        success = quar.ExecCommand("approveall", itemId, null, out pRes);
                    }
                    else
                    {
                        string sids = string.Empty;
                        string quarUserId = string.Empty;

                        //build version 1989
                        if (!String.IsNullOrEmpty(WebHelper.GetQueryString(UIdQueryStringKey)) && Common.MayActForUser(quar, WebHelper.GetQueryString(UIdQueryStringKey)))
                        {
                            quarUserId = WebHelper.GetQueryString(UIdQueryStringKey);
                            success = quar.ExecCommand("approveuser", itemId, quarUserId, out pRes);
                        }
                        else
                        {
                            // Unlike Delete, GetUserId is called even when no SID was found.
                            GetSId.GetSID(WebHelper.GetContextUser().Identity.Name, out sids);
                            quarUserId = quar.GetUserId(sids);

                            List<string> lUIDs = new List<string>();

                            //Check winsid 
                            if (!String.IsNullOrEmpty(quarUserId))
                            {
                                lUIDs.Add(quarUserId);
                            }

                            //Get and check default email addresses
                            List<string> lstrDefaultEmails = Common.GetUserEmailAddresses(WebHelper.GetContextUser().Identity.Name);
                            foreach (string strDefEmail in lstrDefaultEmails)
                            {
                                quarUserId = quar.GetUserId(strDefEmail);
                                if (!String.IsNullOrEmpty(quarUserId))
                                {
                                    lUIDs.Add(quarUserId);
                                }
                            }

                            success = quar.ExecCommand("approvemultipleusers", itemId, lUIDs, out pRes);
                        }
                    }

                    if (success)
                    {
                        LoggingHelper.FileLog(string.Format("preview:Item <{0}> is approved", itemId), _loggingCategory);
                    }
                    else
                    {
                        LoggingHelper.ErrorLog("P4", string.Format("Item <{0}> failed to be approved", itemId), _loggingCategory);
                    }
                }
                catch (Exception ex)
                {
                    LoggingHelper.ErrorLog("P5", ex, _loggingCategory);
                }
            }
            else if (WebHelper.GetQueryString(FromQueryStringKey) != null && WebHelper.GetQueryString(FromQueryStringKey) == DashboardFromValue)
            {
                WebHelper.RedirectToPage(string.Format("approve.aspx?id={0}&uid={1}&pfrom={2}", itemId, userId, DashboardFromValue), true);
            }
            else
            {
                WebHelper.RedirectToPage(string.Format("approve.aspx?id={0}&uid={1}", itemId, userId), true);
            }
            //build version 2067
            if (WebHelper.GetQueryString(FromQueryStringKey) != null && WebHelper.GetQueryString(FromQueryStringKey) == DashboardFromValue)
            {
                WebHelper.RedirectToPage(string.Format("approve.aspx?show=ApproveFormat&id={0}&uid={1}&pfrom={2}", itemId, userId, DashboardFromValue), true);
            }
            else
            {
                WebHelper.RedirectToPage(string.Format("approve.aspx?show=ApproveFormat&id={0}&uid={1}", itemId, userId), true);
            }
        } 
        #endregion

        #region Process email
        //quarantine-spam email view-get data
        private bool ProcessEmail(LANDETRO.MimeCOM.IMimeEntity mimeEntity)
        {
            try
            {
                // Walks the MIME tree depth-first. A leaf without a file name is taken as the
                // body, so when several such leaves exist the last one wins. In a
                // multipart/alternative with text/plain then text/html, the HTML part becomes the
                // body. A leaf with a file name is listed as an attachment.
                if (!mimeEntity.IsMultipart)
                {
                    //String.IsNullOrEmpty(mimeEntity.FileName)==false if this entity is an attachment (attachments seem to be treated as an IStream type by this wrapper)
                    if (String.IsNullOrEmpty(mimeEntity.FileName))
                    {
                        //This is either an IStream object or text

                        LoggingHelper.FileLog(String.Format("preview:Found IStream data"), _loggingCategory);

                        // GetData returns an in-memory IStream with the transfer encoding removed.
                        // An attached message (message/rfc822) has no file name here, so its text
                        // becomes the body candidate.
                        dynamic pStream = mimeEntity.GetData();
                        if (pStream != null)
                        {
                            _bodyStream = new StreamOnIStream((System.Runtime.InteropServices.ComTypes.IStream)pStream);
                        }

                        //ContentType can also contain charset i.e.
                        //multipart/related; type="multipart/alternative"; boundary="----=_NextPart_0133A6E0_775FB140_78B85340"text/plain; charset=US-ASCII
                        _streamCharset = mimeEntity.Charset; //us-ascii
                        // Only the bare media type is kept; the charset comes separately from the
                        // Content-Type parameter and may be null.
                        _streamContentType = mimeEntity.ContentType; //text/plain

                        LoggingHelper.FileLog(string.Format("preview:ContentType: {0};charset={1}", _streamContentType, _streamCharset), _loggingCategory);
                    }
                    else
                    {
                        LoggingHelper.FileLog(string.Format("preview:Found attachment: {0}", mimeEntity.FileName), _loggingCategory);
                        //This is an attachment
                        if (!String.IsNullOrEmpty(mimeEntity.FileName))
                        {
                            _foundAttachments += string.Format("{0}|", mimeEntity.FileName);
                        }
                    }
                }
                else
                {
                    //IStream
                    LoggingHelper.FileLog(string.Format("[preview:ProcessEmail] <MimeEntity is multipart>"), _loggingCategory);
                    // The children's results are not checked. A failing child is logged as P9
                    // inside its own call, and the walk goes on with the next one.
                    LANDETRO.MimeCOM.MimeEntityCollectionClass children = mimeEntity.Children;

                    if (children != null)
                    {
                        for (int i = 0; i < children.Length; i++)
                        {
                            LANDETRO.MimeCOM.IMimeEntity entity = children[i];
                            ProcessEmail(entity);
                        }
                    }
                    else
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                LoggingHelper.ErrorLog("P9", ex, _loggingCategory);
                return false;
            }
        } 
        #endregion

        #region Create mime message + Helper methods for create mime message
        //quarantine-spam email view-get data
        private bool CreateMimeMessage(QuarItemProps m_itemProps)
        {
            try
            {
                LoggingHelper.FileLog(String.Format("preview:Creating MIME message from stream..."), _loggingCategory);

                // The raw download stream is wrapped as an IStream because the MimeCOM Load API
                // takes one.
                ManagedIStream r = new ManagedIStream(_downloadStream);
                IntPtr tempPtr;

                //Resource leaks - In order to avoid resource leaks, the Library::Init() and Library::Uninit() methods must be called in pairs, on exactly the same threads. As a result of this, it may be necessary to call Init() on every request (passing the same temporary file path in each call), and to call Uninit() right before the request ends.
                Library.InitW(MimeTempPath, out tempPtr);

                // The message reads from a temporary file of this library context. Headers and
                // part data must therefore be read before Library.Uninit deletes those files,
                // which is why the labels and body are filled in between.
                IMimeMessage message = Library.CreateMimeMessage(tempPtr);
                message.Load(r);

                LANDETRO.MimeCOM.IMimeEntity mimeEntity = (LANDETRO.MimeCOM.IMimeEntity)message;
                LoggingHelper.FileLog(String.Format("preview:MIME message is loaded successfully"), _loggingCategory);

                // Header labels are filled before the body walk; both read the same parsed
                // message.
                FillMessageInfoLabels_SetDownloadFileName(mimeEntity, m_itemProps);
                ProcessEmail(mimeEntity);

                // An empty attachment list hides the panel instead of rendering an empty table.
                if (String.IsNullOrEmpty(_foundAttachments))
                {
                    AttachmentsPanel.Visible = false;
                }
                else
                {
                    DisplayAttachmentList();
                }

                //Resource leaks-Call Uninit() at the end of view email.
                Library.Uninit(tempPtr);

                // True only when the whole parse and display completed; the individual
                // ProcessEmail result does not change it.
                return true;
            }
            catch(Exception ex)
            {
                LoggingHelper.ErrorLog("P8", ex, _loggingCategory);
                return false;
            }
        }

        #region Fill header labels and set email filename
        //To, Cc, From, Date, Subject, Message-Id
        //quarantine-spam email view-get data
        private void FillMessageInfoLabels_SetDownloadFileName(LANDETRO.MimeCOM.IMimeEntity mimeEntity, QuarItemProps m_itemProps)
        {
            try
            {
                // Report Details
                MessageIDValueLabel.Text = HttpUtility.HtmlEncode(Convert.ToString(GetMIMEHeader(mimeEntity, "Message-ID")));
                // Envelope data comes from the quarantine record (QuarItemProps), not from the
                // MIME headers, which may differ from it.
                DateTimeValueLabel.Text = HttpUtility.HtmlEncode(m_itemProps.Received.ToString());
                EnvelopeFromValueLabel.Text = HttpUtility.HtmlEncode(m_itemProps.Sender);
                EnvelopeToValueLabel.Text = HttpUtility.HtmlEncode(m_itemProps.Recipients);
                FromValueLabel.Text = HttpUtility.HtmlEncode(Convert.ToString(GetMIMEHeader(mimeEntity, "From")));

                //build version 2061
                string[] recipients = m_itemProps.Recipients.Split(';');

                // A missing header becomes an empty string, so the matching below never sees null.
                string to = Convert.ToString(GetMIMEHeader(mimeEntity, "To")) ?? string.Empty;
                string cc = Convert.ToString(GetMIMEHeader(mimeEntity, "CC")) ?? string.Empty;
                // Angle brackets are stripped so that envelope addresses can be found by substring
                // in the header text.
                to = to.Replace("<", string.Empty).Replace(">", string.Empty);
                cc = cc.Replace("<", string.Empty).Replace(">", string.Empty);

                ToValueLabel.Text = CCValueLabel.Text = string.Empty;
                bool mimeToAdded = false;
                foreach (string recipient in recipients)
                {
                    if (!String.IsNullOrEmpty(to) && to.ToLower().Contains(recipient.ToLower().Trim()))
                    {
                        ToValueLabel.Text += string.Format("{0};", recipient);
                    }
                    else if (!String.IsNullOrWhiteSpace(to) && !to.ToLower().Contains(recipient.ToLower().Trim()) && !mimeToAdded)
                    {
                        string[] mimeTo = to.Split(',');
                        foreach (string toRec in mimeTo)
                        {
                            if (!String.IsNullOrWhiteSpace(toRec) && !ToValueLabel.Text.ToLower().Contains(toRec.ToLower().Trim()))
                            {
                                ToValueLabel.Text += string.Format("{0};", toRec);
                            }
                        }
                        mimeToAdded = true;
                    }

                    // CC gets only envelope recipients that also appear in the Cc header; other Cc
                    // addresses are not shown.
                    if (!String.IsNullOrEmpty(cc) && cc.ToLower().Contains(recipient.ToLower().Trim()))
                    {
                        CCValueLabel.Text += string.Format("{0};", recipient);
                    }
                }

                // The MIME subject is preferred over the stored one, and it also becomes the
                // download file name.
                string mimeSubject = GetMIMEHeader(mimeEntity, "Subject");

                //Subject - get mime email subject if available - prefer mime over m_itemProps.Subject
                if (!String.IsNullOrEmpty(mimeSubject))
                {
                    SubjectValueLabel.Text = HttpUtility.HtmlEncode(mimeSubject);
                    DownloadFileName = mimeSubject;
                }
                else
                {
                    // Without a subject, the localised "no subject" text is shown and
                    // DownloadFileName is left as it was.
                    SubjectValueLabel.Text = HttpUtility.HtmlEncode(StringProvider.GetString("/common..NoSubject"));
                    LoggingHelper.FileLog("preview:Subject not found - setting download filename to message-id", _loggingCategory);
                }
            }
            catch(Exception ex)
            {
                LoggingHelper.ErrorLog("P20", ex, _loggingCategory);
            }
        }

        private static string GetMIMEHeader(LANDETRO.MimeCOM.IMimeEntity mimeEntity, string header)
        {
            // Only the first header of that name is used. HeaderCollectionClass yields null past
            // its last entry, so an absent or empty header returns null.
            if (mimeEntity != null)
            {
                HeaderCollectionClass headers = mimeEntity.GetHeader(header);
                if (headers != null && headers[0] != null)
                {
                    string res = headers[0].Value;
                    if (!String.IsNullOrEmpty(res))
                    {
                        return res;
                    }
                }
            }
            return null;
        } 
        #endregion

        //Only super admin users and super viewers should be allowed to delete items from other users
        private bool IsSaveInPersonal
        {
            // Admins (QuarAdmin or FullConfigAdmin), or a request with an empty user name, act on
            // the whole item unless a uid is given. Everyone else, and any request with the
            // personal key, acts only on personal copies. Example: a QuarAdmin with neither
            // personal nor uid in the query gets false, so the item is deleted or approved for
            // all.
            get
            {
                //Check if request comes from personal quarantine
                //Only super admin users and super viewers should be allowed to delete items from other users
                //build version 2116
                if (WebHelper.GetQueryString(PersonalQueryStringKey) == null && (WebHelper.IsUserInRole("QuarAdmin") || WebHelper.IsUserInRole("FullConfigAdmin") || String.IsNullOrWhiteSpace(WebHelper.GetContextUser().Identity.Name)))
                {
                    //Check if request comes from executeForAll, ExecuteForMultipleUsers, executeForUser
                    if (!String.IsNullOrEmpty(WebHelper.GetQueryString(UIdQueryStringKey)))
                    {
                        return true;
                    }
                    return false;
                }
                return true;
            }
        }

        //quarantine-spam email view
        private void DisplayAttachmentList()
        {
            // Names are HTML-encoded here because they come from the message itself.
            string[] attachments = _foundAttachments.Split("|".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            Literal literal = new Literal();
            StringBuilder strBuilder = new StringBuilder("<table class=\"TblDefault\"><tr><td class=\"monitortable_cell_header\" style=\"width:10px\">&nbsp;</td><td class=\"monitortable_cell_header\">Filename</td></tr>");

            foreach (string attachment in attachments)
            {
                strBuilder.AppendLine(string.Format("<tr><td class=\"monitortable_cell_item\">&nbsp;</td><td class=\"monitortable_cell_item\">{0}</td></tr>", HttpUtility.HtmlEncode(attachment)));
            }
            strBuilder.AppendLine("</table>");

            literal.Text = strBuilder.ToString();
            // The table is appended to PlaceHolder1, so each call adds another table.
            PlaceHolder1.Controls.Add(literal);
        }
        #endregion

    }
}
