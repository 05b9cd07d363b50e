<%@ Page Language="C#" AutoEventWireup="true" Inherits="MEC.Quarantine.UI.NewSearch" %>
<%@ Register TagPrefix="quar" TagName="SearchFolderItemCountTable" Src="~/SearchFolderItemCountTable.ascx" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Quarantine search</title></head>
<body>
<form id="form1" runat="server">
<telerik:RadScriptManager ID="RadScriptManager1" runat="server" />
<me:MEStringsProvider ID="StringsProvider1" runat="server" />
<asp:HiddenField ID="hdnBeforeEditName" runat="server" />
<asp:Label ID="expiry_label" runat="server" Visible="false" />
<telerik:RadTabStrip ID="rtb1" runat="server" MultiPageID="RadMultiPage1">
  <Tabs><telerik:RadTab Value="Quarantine" /></Tabs>
</telerik:RadTabStrip>
<telerik:RadMultiPage ID="RadMultiPage1" runat="server">
<telerik:RadPageView ID="RadPageView1" runat="server">
<asp:Literal ID="PrefixContainer" runat="server" />
<asp:Label ID="lblSearchFor" runat="server" Text="Search for" />
<asp:DropDownList ID="ddlSearchFor" runat="server" onchange="showSearchFor()">
  <asp:ListItem Value="any" /><asp:ListItem Value="malware" /><asp:ListItem Value="spam" />
</asp:DropDownList>
<h3><asp:Label ID="lblGeneralTitle" runat="server" Text="General" /></h3>
<div id="SearchFolderDiv" runat="server">
  <asp:Label ID="lblSearchFolderName" runat="server" Text="Search folder name" />
  <asp:TextBox ID="txtSearchFolderName" runat="server" />
</div>
<asp:Label ID="lblDateTitle" runat="server" Text="Date" />
<asp:DropDownList ID="ddlDateTimeType" runat="server">
  <asp:ListItem Value="any" /><asp:ListItem Value="oneDay" /><asp:ListItem Value="sevenDays" /><asp:ListItem Value="thirtyDays" /><asp:ListItem Value="customDays" /><asp:ListItem Value="custom" />
</asp:DropDownList>
<div id="customDaysDiv" runat="server" style="display:none">
  <asp:Label ID="lblLastTitle" runat="server" Text="Last" />
  <asp:TextBox ID="txtCustomDays" runat="server" />
  <asp:Label ID="lblDaysTitle" runat="server" Text="days" />
</div>
<div id="dateDiv" runat="server" style="display:none">
  <asp:Label ID="lblFromTitle" runat="server" Text="From" /><telerik:RadDatePicker ID="radDTFrom" runat="server" />
  <asp:Label ID="lblToTitle" runat="server" Text="To" /><telerik:RadDatePicker ID="radDTTo" runat="server" />
</div>
<asp:Label ID="lblSearchSenderTitle" runat="server" Text="Sender" />
<asp:TextBox ID="txtSender" runat="server" />
<div id="RecipientDiv" runat="server">
  <asp:Label ID="lblSearchRecipientTitle" runat="server" Text="Recipient" />
  <asp:TextBox ID="txtRecipient" runat="server" />
</div>
<asp:Label ID="lblSearchSubjectTitle" runat="server" Text="Subject contains" />
<asp:TextBox ID="txtTextInSubject" runat="server" />
<div id="divServerSearch" runat="server">
  <asp:Label ID="lblSearchServerTitle" runat="server" Text="Server" />
  <asp:DropDownList ID="ddlServer" runat="server" />
</div>
<div id="spamDiv" runat="server" style="display:none">
  <h3><asp:Label ID="lblSpamTitle" runat="server" Text="Spam" /></h3>
  <asp:Label ID="lblSearchAntiSpamFilterTitle" runat="server" Text="Blocked by" />
  <asp:DropDownList ID="ddlSpamFilter" runat="server">
    <asp:ListItem Value="0" /><asp:ListItem Value="1" /><asp:ListItem Value="2" /><asp:ListItem Value="3" /><asp:ListItem Value="4" /><asp:ListItem Value="5" /><asp:ListItem Value="6" /><asp:ListItem Value="7" /><asp:ListItem Value="8" /><asp:ListItem Value="9" /><asp:ListItem Value="10" /><asp:ListItem Value="11" /><asp:ListItem Value="13" /><asp:ListItem Value="14" /><asp:ListItem Value="16" /><asp:ListItem Value="30" />
  </asp:DropDownList>
</div>
<div id="malwareDiv" runat="server" style="display:none">
  <h3><asp:Label ID="lblMalwareContentTitle" runat="server" Text="Malware and content" /></h3>
  <asp:Label ID="lblQuarReasonTitle" runat="server" Text="Reason contains" />
  <asp:TextBox ID="txtMalwareQuarReason" runat="server" />
  <asp:Label ID="lblItemSourceTitle" runat="server" Text="Source" />
  <asp:DropDownList ID="ddlItemSource" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlItemSource_SelectedIndexChanged">
    <asp:ListItem Value="Not Specified" /><asp:ListItem Value="VSAPI" /><asp:ListItem Value="EWS" /><asp:ListItem Value="Gateway" /><asp:ListItem Value="Transport" />
  </asp:DropDownList>
  <asp:Label ID="lblItemDirectionTitle" runat="server" Text="Direction" />
  <asp:DropDownList ID="ddlMalwareItemDirection" runat="server">
    <asp:ListItem Value="any" /><asp:ListItem Value="0" /><asp:ListItem Value="1" />
  </asp:DropDownList>
  <asp:Label ID="lblQuaranintedByTitle" runat="server" Text="Quarantined by" />
  <asp:DropDownList ID="ddlMalwareFilter" runat="server" />
  <asp:CheckBox ID="chkMalwarePluginOnly" runat="server" Text="This filter only" />
</div>
<div id="autoPurgeDiv" runat="server">
  <h3><asp:Label ID="lblAutoPurgingTitle" runat="server" Text="Auto-purge" /></h3>
  <asp:Label ID="lblAutoPurgingDesc" runat="server" Text="Delete the folder's items automatically." />
  <asp:CheckBox ID="chkEnableAutoPurge" runat="server" />
  <asp:Label ID="lblPurgeItemsOlderTitle" runat="server" Text="Delete items older than" />
  <telerik:RadNumericTextBox ID="txtAutoPurgeDays" runat="server" Text="30" />
  <asp:Label ID="lblDaysBracketTitle" runat="server" Text="(days)" />
</div>
<asp:Label ID="lblError" runat="server" />
<asp:CompareValidator ID="dateCompareValidator" runat="server" ControlToValidate="radDTTo" ControlToCompare="radDTFrom" Operator="GreaterThanEqual" Type="Date" Display="None" EnableClientScript="false" />
<asp:CustomValidator ID="CustomValidatorCustomDays" runat="server" ControlToValidate="txtCustomDays" Display="None" EnableClientScript="false" />
<asp:CustomValidator ID="CustomValidatorSenderLength" runat="server" ControlToValidate="txtSender" Display="None" EnableClientScript="false" />
<asp:CustomValidator ID="CustomValidatorRecipLength" runat="server" ControlToValidate="txtRecipient" Display="None" EnableClientScript="false" />
<asp:CustomValidator ID="CustomValidatorSubjectLength" runat="server" ControlToValidate="txtTextInSubject" Display="None" EnableClientScript="false" />
<asp:CustomValidator ID="CustomValidatorMalwareReasonLength" runat="server" ControlToValidate="txtMalwareQuarReason" Display="None" EnableClientScript="false" />
<asp:RegularExpressionValidator ID="regexValidatorNumberCustomDays" runat="server" ControlToValidate="txtCustomDays" ValidationExpression="\d+" Display="None" EnableClientScript="false" />
<asp:RequiredFieldValidator ID="reqValCustomDays" runat="server" ControlToValidate="txtCustomDays" Enabled="false" Display="None" EnableClientScript="false" />
<asp:RequiredFieldValidator ID="reqValToDate" runat="server" ControlToValidate="radDTTo" Enabled="false" Display="None" EnableClientScript="false" />
<asp:RequiredFieldValidator ID="reqValFromDate" runat="server" ControlToValidate="radDTFrom" Enabled="false" Display="None" EnableClientScript="false" />
<asp:RequiredFieldValidator ID="reqValSeachFolderName" runat="server" ControlToValidate="txtSearchFolderName" Display="None" />
<asp:Button ID="btnCreateSearchFolder" runat="server" Text="Create search folder" OnClick="btnCreateSearchFolder_Click" />
<asp:Button ID="btnQuickSearch" runat="server" Text="Search" OnClick="btnQuickSearch_Click" />
<asp:Button ID="btnUpdate" runat="server" Text="Update" OnClick="btnUpdate_Click" />
<asp:ValidationSummary ID="ValidationSummary1" runat="server" />
<quar:SearchFolderItemCountTable ID="SearchFolderGrid" runat="server" Visible="false" />
<asp:Literal ID="SuffixContainer" runat="server" />
</telerik:RadPageView>
</telerik:RadMultiPage>
<script type="text/javascript">
function show(id, on) { var e = document.getElementById(id); if (e) e.style.display = on ? 'block' : 'none'; }
function enableDateControls(list) { show('customDaysDiv', list.value == 'customDays'); show('dateDiv', list.value == 'custom'); }
function showSearchFor() { var list = document.getElementById('ddlSearchFor'); if (!list) return; show('malwareDiv', list.value != 'spam'); show('spamDiv', list.value != 'malware'); }
showSearchFor();
</script>
</form>
</body>
</html>
