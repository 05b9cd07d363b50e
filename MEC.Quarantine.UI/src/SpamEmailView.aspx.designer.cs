namespace MEC.Quarantine.UI
{
    public partial class SpamEmailView
    {
        protected global::System.Web.UI.HtmlControls.HtmlHead Head1;

        protected global::System.Web.UI.WebControls.Literal litPageTitle;

        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.WebControls.Label expiry_label;

        protected global::System.Web.UI.WebControls.Label lblError;

        protected global::System.Web.UI.WebControls.Label lblTitle;

        protected global::System.Web.UI.WebControls.Button btnApproveUp;

        protected global::System.Web.UI.WebControls.Button btnWLApproveUp;

        protected global::System.Web.UI.WebControls.Button btnDeleteUp;

        protected global::System.Web.UI.WebControls.Button btnDownloadUp;

        protected global::System.Web.UI.WebControls.Literal LtEmailInformationTitle;

        protected global::System.Web.UI.WebControls.Label lblFrom;

        protected global::System.Web.UI.WebControls.Label lblFromValue;

        protected global::System.Web.UI.WebControls.Label lblDateTime;

        protected global::System.Web.UI.WebControls.Label lblDateTimeValue;

        protected global::System.Web.UI.WebControls.Label lblEnvelopeFrom;

        protected global::System.Web.UI.WebControls.Label lblEnvelopeFromValue;

        protected global::System.Web.UI.WebControls.Label lblEnvelopeTo;

        protected global::System.Web.UI.WebControls.Label lblEnvelopeToValue;

        protected global::System.Web.UI.WebControls.Label lblTo;

        protected global::System.Web.UI.WebControls.Label lblToValue;

        protected global::System.Web.UI.WebControls.LinkButton lnkEnvelopeInfo;

        protected global::System.Web.UI.WebControls.Label lblCC;

        protected global::System.Web.UI.WebControls.Label lblCCValue;

        protected global::System.Web.UI.WebControls.Label lblSubject;

        protected global::System.Web.UI.WebControls.Label lblSubjectValue;

        protected global::System.Web.UI.WebControls.Label lblServerName;

        protected global::System.Web.UI.WebControls.Label lblServerNameValue;

        protected global::System.Web.UI.WebControls.Label lblMessageId;

        protected global::System.Web.UI.WebControls.Label lblMessageIDValue;

        protected global::System.Web.UI.WebControls.Literal LtBlockedDetails;

        protected global::System.Web.UI.WebControls.Label lblSpamFilter;

        protected global::System.Web.UI.WebControls.Label lblReason;

        protected global::System.Web.UI.WebControls.Label lblSpamFilterValue;

        protected global::System.Web.UI.WebControls.Label lblReasonValue;

        protected global::System.Web.UI.WebControls.Panel pnlAttachments;

        protected global::System.Web.UI.WebControls.Literal lbAttachemtnsTitle;

        protected global::System.Web.UI.WebControls.PlaceHolder placeHolder1;

        protected global::System.Web.UI.WebControls.Literal LtMessageTextTitle;

        protected global::System.Web.UI.WebControls.Button btnApproveDown;

        protected global::System.Web.UI.WebControls.Button btnWLApproveDown;

        protected global::System.Web.UI.WebControls.Button btnDeleteDown;

        protected global::System.Web.UI.WebControls.Button btnDownloadDown;

        protected global::MailEssentials.StringsProvider.MEStringsProvider StringsProvider1;
    }
}
