<%@ Page Language="C#" AutoEventWireup="true" Inherits="MEC.Quarantine.UI.SpamEmailView" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server"><title><asp:Literal ID="litPageTitle" runat="server" Text="Quarantined email" /></title>
<script type="text/javascript">
function confirm_dialog(message) { return confirm(message); }
function envelope_info(showText, hideText) {
  var rows = document.getElementById('envelope'), link = document.getElementById('lnkEnvelopeInfo');
  var show = rows.style.display == 'none';
  rows.style.display = show ? '' : 'none';
  link.innerHTML = show ? hideText : showText;
  return false;
}
</script>
</head>
<body>
<form id="form1" runat="server">
<me:MEStringsProvider ID="StringsProvider1" runat="server" />
<asp:Label ID="expiry_label" runat="server" />
<asp:Label ID="lblError" runat="server" />
<h2><asp:Label ID="lblTitle" runat="server" /></h2>
<asp:Button ID="btnApproveUp" runat="server" Text="Approve" OnClick="btnApprove_Click" />
<asp:Button ID="btnWLApproveUp" runat="server" Text="Approve and allow sender" OnClick="btnWLApprove_Click" />
<asp:Button ID="btnDeleteUp" runat="server" Text="Delete" OnClick="btnDelete_Click" />
<asp:Button ID="btnDownloadUp" runat="server" Text="Download" OnClick="btnDownload_Click" />
<h3><asp:Literal ID="LtEmailInformationTitle" runat="server" Text="Email information" /></h3>
<table>
  <tr><td><asp:Label ID="lblFrom" runat="server" Text="From:" /></td><td><asp:Label ID="lblFromValue" runat="server" /></td></tr>
  <tr><td><asp:Label ID="lblDateTime" runat="server" Text="Date:" /></td><td><asp:Label ID="lblDateTimeValue" runat="server" /></td></tr>
  <tbody id="envelope" style="display:none">
    <tr><td><asp:Label ID="lblEnvelopeFrom" runat="server" Text="Envelope from:" /></td><td><asp:Label ID="lblEnvelopeFromValue" runat="server" /></td></tr>
    <tr><td><asp:Label ID="lblEnvelopeTo" runat="server" Text="Envelope to:" /></td><td><asp:Label ID="lblEnvelopeToValue" runat="server" /></td></tr>
  </tbody>
  <tr><td><asp:Label ID="lblTo" runat="server" Text="To:" /></td><td><asp:Label ID="lblToValue" runat="server" /> <asp:LinkButton ID="lnkEnvelopeInfo" runat="server" /></td></tr>
  <tr><td><asp:Label ID="lblCC" runat="server" Text="CC:" /></td><td><asp:Label ID="lblCCValue" runat="server" /></td></tr>
  <tr><td><asp:Label ID="lblSubject" runat="server" Text="Subject:" /></td><td><asp:Label ID="lblSubjectValue" runat="server" /></td></tr>
  <tr><td><asp:Label ID="lblServerName" runat="server" Text="Server:" /></td><td><asp:Label ID="lblServerNameValue" runat="server" /></td></tr>
  <tr><td><asp:Label ID="lblMessageId" runat="server" Text="Message-ID:" /></td><td><asp:Label ID="lblMessageIDValue" runat="server" /></td></tr>
</table>
<h3><asp:Literal ID="LtBlockedDetails" runat="server" Text="Blocked" /></h3>
<table>
  <tr><td><asp:Label ID="lblSpamFilter" runat="server" Text="Filter:" /></td><td><asp:Label ID="lblSpamFilterValue" runat="server" /></td></tr>
  <tr><td><asp:Label ID="lblReason" runat="server" Text="Reason:" /></td><td><asp:Label ID="lblReasonValue" runat="server" /></td></tr>
</table>
<asp:Panel ID="pnlAttachments" runat="server">
  <h3><asp:Literal ID="lbAttachemtnsTitle" runat="server" Text="Attachments" /></h3>
  <asp:PlaceHolder ID="placeHolder1" runat="server" />
</asp:Panel>
<h3><asp:Literal ID="LtMessageTextTitle" runat="server" Text="Message" /></h3>
<iframe src="<%= GetIFrameSrc() %>" width="100%" height="400"></iframe>
<asp:Button ID="btnApproveDown" runat="server" Text="Approve" OnClick="btnApprove_Click" />
<asp:Button ID="btnWLApproveDown" runat="server" Text="Approve and allow sender" OnClick="btnWLApprove_Click" />
<asp:Button ID="btnDeleteDown" runat="server" Text="Delete" OnClick="btnDelete_Click" />
<asp:Button ID="btnDownloadDown" runat="server" Text="Download" OnClick="btnDownload_Click" />
</form>
</body>
</html>
