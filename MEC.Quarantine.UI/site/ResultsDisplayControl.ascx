<%@ Control Language="C#" AutoEventWireup="true" Inherits="MEC.Quarantine.UI.ResultsDisplayControl" %>
<%@ Register TagPrefix="quar" TagName="SpamResults" Src="~/SpamResults.ascx" %>
<%@ Register TagPrefix="quar" TagName="MalwareResults" Src="~/MalwareResults.ascx" %>
<me:MEStringsProvider ID="StringsProvider1" runat="server" />
<asp:Label ID="lblMessageLabel" runat="server" />
<asp:Button ID="btnBackToSearch" runat="server" Text="Back to search" OnClick="btnBackToSearch_Click" />
<asp:Button ID="btnEditSearchFolder" runat="server" Text="Edit search folder" OnClick="btnEditSearchFolder_Click" />
<asp:Button ID="btnSaveQuickSearch" runat="server" Text="Save as search folder" />
<asp:Button ID="btnDeleteSearchFolder" runat="server" Text="Delete search folder" OnClick="btnDeleteSearchFolder_Click" />
<asp:Label ID="lblError" runat="server" />
<telerik:RadTabStrip ID="RadTabStripResults" runat="server" MultiPageID="RadMultiPageResults">
  <Tabs><telerik:RadTab Value="Malware and Content" /><telerik:RadTab Value="Spam" /></Tabs>
</telerik:RadTabStrip>
<telerik:RadMultiPage ID="RadMultiPageResults" runat="server">
  <telerik:RadPageView ID="MalwareResults" runat="server"><quar:MalwareResults ID="malwareResultsTab" runat="server" /></telerik:RadPageView>
  <telerik:RadPageView ID="SpamResults" runat="server"><quar:SpamResults ID="spamResultsTab" runat="server" /></telerik:RadPageView>
</telerik:RadMultiPage>
<asp:Panel ID="pnlSaveQuickSearch" runat="server" style="display:none; background:#fff; border:1px solid #888; padding:1em">
  <div id="SearchFolderDivModal" runat="server">
    <asp:Label ID="lblSearchFolderName" runat="server" Text="Search folder name" />
    <asp:TextBox ID="txtSearchFolderName" runat="server" />
    <asp:RequiredFieldValidator ID="RequiredFieldValidatorSearchFolderName" runat="server" ControlToValidate="txtSearchFolderName" ValidationGroup="SaveSearch" Text="*" />
  </div>
  <asp:Button ID="btnSaveSearchFolder" runat="server" Text="Save" ValidationGroup="SaveSearch" OnClick="btnSaveSearchFolder_Click" />
  <asp:Button ID="btnCancel" runat="server" Text="Cancel" />
</asp:Panel>
<ajaxToolkit:ModalPopupExtender ID="ModalPopupSaveQuickSearch" runat="server" TargetControlID="btnSaveQuickSearch" PopupControlID="pnlSaveQuickSearch" CancelControlID="btnCancel" />
