<%@ Page Language="C#" AutoEventWireup="true" Inherits="MEC.Quarantine.UI.Pwlbl" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server"><title>Personal lists</title></head>
<body>
<form id="form1" runat="server" enctype="multipart/form-data">
<telerik:RadScriptManager ID="RadScriptManager1" runat="server" />
<telerik:RadAjaxManager ID="radAjaxManager" runat="server" />
<me:MEStringsProvider ID="StringsProvider1" runat="server" />
<asp:Label ID="expiry_label" runat="server" />
<telerik:RadTabStrip ID="rtb1" runat="server" MultiPageID="RadMultiPage1">
  <Tabs><telerik:RadTab Value="pwlTab" /><telerik:RadTab Value="pblTab" /></Tabs>
</telerik:RadTabStrip>
<telerik:RadMultiPage ID="RadMultiPage1" runat="server">
<telerik:RadPageView ID="RadPageView1" runat="server">
<asp:Literal ID="WhitelistPrefixContainer" runat="server" />
<asp:Label ID="LbWLPageDesc" runat="server" Text="Mail from these addresses is never blocked as spam." />
<table id="dvWhiteList" runat="server"><tr><td>
  <asp:Label ID="lbQpwbWhiteList" runat="server" />
  <asp:Label ID="lbWhiteListDesc" runat="server" />
  <asp:Label ID="lbWhiteTxtAddEmail" runat="server" Text="Email address" />
  <asp:TextBox ID="TxtAddEmailWl" runat="server" />
  <asp:Button ID="BtnAddEmailWl" runat="server" Text="Add" OnClick="BtnAddEmailWlClick" />
  <asp:Button ID="BtnWhiteListUpdate" runat="server" Text="Replace selected" OnClick="BtnWhiteListUpdateClick" />
  <telerik:RadGrid ID="grdRulesPersonalWhitelist" runat="server" AllowPaging="true" AllowCustomPaging="true"
    OnDataBound="grdRulesPersonalWhitelist_DataBound" OnItemDataBound="grdRulesPersonalWhitelist_ItemDataBound" OnPageIndexChanged="grdRulesPersonalWhitelist_PageIndexChanged">
    <MasterTableView>
      <Columns>
        <telerik:GridTemplateColumn>
          <HeaderTemplate><asp:CheckBox ID="chkPersonalHeaderWhitelist" runat="server" AutoPostBack="true" OnCheckedChanged="ToggleSelectedStatePersonalWhitelist" /></HeaderTemplate>
          <ItemTemplate><asp:CheckBox ID="chkIsPersonalEnabledWhitelist" runat="server" /></ItemTemplate>
        </telerik:GridTemplateColumn>
        <telerik:GridClientSelectColumn />
        <telerik:GridBoundColumn DataField="SID" UniqueName="User" />
        <telerik:GridBoundColumn DataField="WhitelistedEmail" UniqueName="WhitelistedEmail" />
      </Columns>
    </MasterTableView>
  </telerik:RadGrid>
  <asp:Button ID="BtnWhiteListDelete" runat="server" Text="Delete checked" OnClick="BtnWhiteListDeleteClick" />
  <asp:Button ID="BtnExportWhiteList" runat="server" Text="Export" OnClick="BtnExportWhiteListClick" />
  <asp:Button ID="btnWhiteListDeleteAll" runat="server" Text="Delete all" OnClick="btnWhiteListDeleteAllClick" />
  <asp:Label ID="lbWhiteListError" runat="server" />
  <asp:Label ID="lbWhiteFu" runat="server" Text="Import from a .txt file" />
  <asp:FileUpload ID="FuWhiteList" runat="server" />
  <asp:Button ID="BtnAddWhiteList" runat="server" Text="Import" OnClick="BtnAddWhiteListClick" />
</td></tr></table>
<asp:Literal ID="WhitelistSuffixContainer" runat="server" />
</telerik:RadPageView>
<telerik:RadPageView ID="RadPageView2" runat="server">
<asp:Literal ID="BlocklistPrefixContainer" runat="server" />
<asp:Label ID="LbBLPageDesc" runat="server" Text="Mail from these addresses is always blocked as spam." />
<table id="dvBlacklist" runat="server"><tr><td>
  <asp:Label ID="lbQpwbBlackList" runat="server" />
  <asp:Label ID="lbBlockListDesc" runat="server" />
  <asp:Label ID="lbBlockTxtAddEmail" runat="server" Text="Email address" />
  <asp:TextBox ID="TxtAddEmailBl" runat="server" />
  <asp:Button ID="BtnAddEmailBl" runat="server" Text="Add" OnClick="BtnAddEmailBlClick" />
  <asp:Button ID="BtnBlockListUpdate" runat="server" Text="Replace selected" OnClick="BtnBlockListUpdateClick" />
  <telerik:RadGrid ID="grdRulesPersonalBlocklist" runat="server" AllowPaging="true" AllowCustomPaging="true"
    OnDataBound="grdRulesPersonalBlocklist_DataBound" OnItemDataBound="grdRulesPersonalBlocklist_ItemDataBound" OnPageIndexChanged="grdRulesPersonalBlocklist_PageIndexChanged">
    <MasterTableView>
      <Columns>
        <telerik:GridTemplateColumn>
          <HeaderTemplate><asp:CheckBox ID="chkPersonalHeaderBlocklist" runat="server" AutoPostBack="true" OnCheckedChanged="ToggleSelectedStatePersonalBlocklist" /></HeaderTemplate>
          <ItemTemplate><asp:CheckBox ID="chkIsPersonalEnabledBlocklist" runat="server" /></ItemTemplate>
        </telerik:GridTemplateColumn>
        <telerik:GridClientSelectColumn />
        <telerik:GridBoundColumn DataField="SID" UniqueName="User" />
        <telerik:GridBoundColumn DataField="BlocklistedEmail" UniqueName="BlocklistedEmail" />
      </Columns>
    </MasterTableView>
  </telerik:RadGrid>
  <asp:Button ID="BtnBlockLstDelete" runat="server" Text="Delete checked" OnClick="BtnBlockLstDeleteClick" />
  <asp:Button ID="BtnExportBlackList" runat="server" Text="Export" OnClick="BtnExportBlackListClick" />
  <asp:Button ID="btnBlockListDeleteAll" runat="server" Text="Delete all" OnClick="btnBlockListDeleteAllClick" />
  <asp:Label ID="lbErrorBlockList" runat="server" />
  <asp:Label ID="lbBlockFu" runat="server" Text="Import from a .txt file" />
  <asp:FileUpload ID="FuBlackList" runat="server" />
  <asp:Button ID="btnAddBlackList" runat="server" Text="Import" OnClick="BtnAddBlackListClick" />
</td></tr></table>
<asp:Literal ID="BlocklistSuffixContainer" runat="server" />
</telerik:RadPageView>
</telerik:RadMultiPage>
<asp:Timer ID="TmrWhitelistUploadStatus" runat="server" Interval="2000" Enabled="false" OnTick="TmrWhitelistUploadStatus_Tick" />
<asp:Timer ID="TmrBlocklistUploadStatus" runat="server" Interval="2000" Enabled="false" OnTick="TmrBlocklistUploadStatus_Tick" />
</form>
</body>
</html>
