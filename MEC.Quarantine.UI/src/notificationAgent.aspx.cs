/*
 * Handles the link a quarantine notification points to. It reads an item ID and an action from the
 * request and, for present-tense actions, approves, discards or resubmits the item through the
 * quarantine store's item manager. It then shows a localized result in Label1. Page_Init readies
 * the strings provider before Page_Load looks up any text. Any exception, or any status other than
 * OOK, ends in the failure message.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using ContentSecurity.ML.QSS;
using MailEssentials.StringsProvider;

namespace MEC.Quarantine.UI
{
	/// <summary>
	/// Approve notification page.
	/// When resubmit, deletion or approval operation is done, a notification will be sent 
	/// to submitter or the suspend items' recipients.
	/// This notification page will be opened when submitter or recievers click the links 
	/// in the notification.
	/// </summary>
	public class notificationAgent : System.Web.UI.Page
	{
        /// <summary>
        /// Looks the key up under the notificationAgent_aspx prefix and returns that string, or
        /// null when the provider has none. The lookup runs twice when the key is found.
        /// </summary>
        public string getValueFromKey(string key)
        {
            if (StringsProvider1.GetString("/notificationAgent_aspx." + key) != null)
            {
                return StringsProvider1.GetString("/notificationAgent_aspx." + key);
            }

            return null;
        }

		private void Page_Load(object sender, System.EventArgs e)
		{
            // A pfrom value of dashboard hides the close button; any other or missing value leaves
            // it shown.
            if (Request.QueryString["pfrom"] != null)
            {
                if (Request.QueryString["pfrom"] == "dashboard")
                {
                    btnClose.Visible = false;
                }
            }

            // Zero means success and one means failure, and this value alone picks the message at
            // the end.
            int resultvalue = 0 ;

			try
			{
				Title = StringsProvider1.GetString("/approve_aspx.litPageTitle");
				// A missing longID or action parameter makes Trim throw, which the catch turns
				// into the failure message.
				itemID = Request.Params["longID"];
				itemID = itemID.Trim();
				// Storing itemID and action in ViewState carries them with the page across
				// postbacks.
				this.ViewState ["itemID"]=itemID;
				action = Request.Params["action"];
				action=action.Trim();
				this.ViewState ["action"]=action;
				
				serverClass = Common.GetQuarantineStoreInstance();				
				manager = serverClass.getQuarManageItem();

				QSSRESULT status=QSSRESULT.OOK;
				

				// Past-tense actions pass this check and then match no branch below, so status
				// stays OOK and only a message is shown. Present-tense actions such as approve
				// fail it, but the matching branch then replaces status and resultvalue with the
				// manager's result. With an empty itemID no branch runs, so the page fails.
				if(!action.Equals("deleted")  &&
				   !action.Equals("deletenotified") &&
				   !action.Equals("stripapproved") &&
				   !action.Equals("approved") && !action.Equals("resubmitted"))
				{
					status=QSSRESULT.OINVALIDVALUE;
					resultvalue =1;
			  }

				if (itemID.Length>0 && action.Equals("approve"))
				{
					status = manager.approveItem(itemID);
					resultvalue =0;
				}
				else if (itemID.Length>0 && action.Equals("delete"))
				{
					status = manager.discardItem(itemID);
					resultvalue =0;
				}
				else if (itemID.Length>0 && action.Equals("resubmit"))
				{
					status = manager.resubmitItem(itemID);
					resultvalue =0;
				}
				else if (itemID.Length>0 && action.Equals("deletenotify"))
				{
					// deletenotify and stripapprove both go through approveItem and differ only by
					// the action entry in this table.
					Hashtable parames = new Hashtable();
					parames.Add("action","deletenotify");
					status = manager.approveItem(itemID,parames);
					resultvalue =0;
				}
				else if (itemID.Length>0 && action.Equals("stripapprove"))
				{
					Hashtable parames = new Hashtable();
					parames.Add("action","stripapprove");
					status = manager.approveItem(itemID,parames);
					resultvalue =0;
				}
				
				// Any result other than OOK, including the OINVALIDVALUE set above, counts as
				// failure.
				if(!status.Equals(QSSRESULT.OOK))
				{
					resultvalue =1;
				}
			}
			catch
			{
				resultvalue =1;
			}

			if(resultvalue == 0)
			{
				// Each present-tense action and its past-tense form share one message key; for
				// example, approve and approved both show aps.
				if(action.Equals("approve"))
				{
                    Label1.Text = StringsProvider1.GetString("/notificationAgent_aspx.aps");
				}				
				else if (action.Equals("delete"))
				{
                    Label1.Text = StringsProvider1.GetString("/notificationAgent_aspx.des");
				}
				else if (action.Equals("stripapprove"))
				{
                    Label1.Text = StringsProvider1.GetString("/notificationAgent_aspx.apstrips");
				}
				else if (action.Equals("deletenotify"))
				{
                    Label1.Text = StringsProvider1.GetString("/notificationAgent_aspx.denotifs");
				}
				else if (action.Equals("resubmit"))
				{
                    Label1.Text = StringsProvider1.GetString("/notificationAgent_aspx.res");
				}
				else if (action.Equals("deletenotified"))
				{
                    Label1.Text = StringsProvider1.GetString("/notificationAgent_aspx.denotifs");
				}
				else if (action.Equals("stripapproved"))
				{
                    Label1.Text = StringsProvider1.GetString("/notificationAgent_aspx.apstrips");
				}
				else if(action.Equals("approved"))
				{
                    Label1.Text = StringsProvider1.GetString("/notificationAgent_aspx.aps");
				}				
				else if (action.Equals("deleted"))
				{
                    Label1.Text = StringsProvider1.GetString("/notificationAgent_aspx.des");
				}
				else if (action.Equals("resubmitted"))
				{
                    Label1.Text = StringsProvider1.GetString("/notificationAgent_aspx.res");
				}
			}
			else
			{
                Label1.Text = StringsProvider1.GetString("/notificationAgent_aspx.failed");
			}

		}

        public string itemID;
        public string action;
        public IQuarantineStore serverClass;
        public Type serverType;
        public string remotingURI;

        protected MailEssentials.StringsProvider.MEStringsProvider StringsProvider1;
        protected System.Web.UI.WebControls.Label Label1;
        public IQuarManageItem manager;

        protected System.Web.UI.HtmlControls.HtmlForm Form1;
        protected System.Web.UI.HtmlControls.HtmlInputButton btnClose;

        /// <summary>
        /// Brackets the strings provider with BeginInit and EndInit before Page_Load reads strings
        /// from it.
        /// </summary>
        protected void Page_Init()
        {
            ((ISupportInitialize)this.StringsProvider1).BeginInit();


            ((ISupportInitialize)this.StringsProvider1).EndInit();
        }
	}
}
