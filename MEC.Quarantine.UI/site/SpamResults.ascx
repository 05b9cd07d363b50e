<%@ Control Language="C#" AutoEventWireup="true" Inherits="MEC.Quarantine.UI.SpamResults" %>
<telerik:RadScriptManager ID="RadScriptManager1" runat="server" />
<me:MEStringsProvider ID="StringsProvider1" runat="server" />
<telerik:RadCodeBlock ID="RadCodeBlock1" runat="server">
<script type="text/javascript">
function confirm_dialog(message) { return confirm(message); }
function rebindSpam() { window['<%= RadAjaxManager1.ClientID %>'].ajaxRequest('Rebind'); }
</script>
</telerik:RadCodeBlock>
<telerik:RadAjaxManager ID="RadAjaxManager1" runat="server" OnAjaxRequest="RadAjaxManager1_AjaxRequest" />
<telerik:RadWindowManager ID="RadWindowManager1" runat="server" />
<asp:Literal ID="PrefixContainer" runat="server" />
<div id="evalpart" style="display:none">
  <asp:Label ID="lb_nagware" runat="server" Visible="false" />
  <span id="btnnags"><asp:Image ID="btn_buynow" runat="server" Visible="false" AlternateText="Buy now" /></span>
</div>
<asp:Label ID="lb_scripttag" runat="server" Visible="false" />
<asp:PlaceHolder ID="placeHolder1" runat="server" />
<asp:Button ID="btnApproveUp" runat="server" Text="Approve" OnClick="btnApprove_Click" />
<asp:Button ID="btnDeleteUp" runat="server" Text="Delete" OnClick="btnDelete_Click" />
<telerik:RadGrid ID="RadGridSpamResults" runat="server" AllowPaging="true" AllowCustomPaging="true" AllowMultiRowSelection="true"
  OnNeedDataSource="RadGridSpamResults_NeedDataSource" OnDataBound="RadGridSpamResults_DataBound"
  OnItemDataBound="RadGridSpamResults_ItemDataBound" OnPageSizeChanged="RadGridSpamResults_PageSizeChanged">
  <MasterTableView DataKeyNames="ID">
    <Columns>
      <telerik:GridClientSelectColumn />
      <telerik:GridBoundColumn DataField="ReceivedSTR" />
      <telerik:GridBoundColumn DataField="Sender" />
      <telerik:GridBoundColumn DataField="Recipients" />
      <telerik:GridBoundColumn DataField="Subject" />
    </Columns>
  </MasterTableView>
</telerik:RadGrid>
<asp:Button ID="btnApproveDown" runat="server" Text="Approve" OnClick="btnApprove_Click" />
<asp:Button ID="btnDeleteDown" runat="server" Text="Delete" OnClick="btnDelete_Click" />
<asp:Button ID="BtnRebindForSpam" runat="server" Text="Refresh" OnClick="BtnRebind_Click" />
<asp:Literal ID="SuffixContainer" runat="server" />
