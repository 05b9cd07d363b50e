<%@ Control Language="C#" AutoEventWireup="true" Inherits="MEC.Quarantine.UI.SearchFolderItemCountTable" %>
<me:MEStringsProvider ID="StringsProvider1" runat="server" />
<telerik:RadAjaxManager ID="radAjaxManager" runat="server" />
<asp:Timer ID="tmrCountSearchFolders" runat="server" Interval="2000" Enabled="false" OnTick="tmrCountSearchFolders_Tick" />
<h3><asp:Literal ID="LtDeSf" runat="server" Text="Default search folders" /></h3>
<asp:Label ID="lblDefaultSearchFolderCountBackground" runat="server" Text="Counting..." />
<telerik:RadGrid ID="RadGridDefaultSearchFolders" runat="server" OnItemDataBound="RadGridDefaultSearchFolders_ItemDataBound">
  <MasterTableView DataKeyNames="FolderID">
    <Columns>
      <telerik:GridTemplateColumn>
        <ItemTemplate><asp:HyperLink ID="HyperLink1" runat="server" NavigateUrl='<%# "QuarResults.aspx?FolderName=" + Server.UrlEncode((string)Eval("FolderName")) + "&SpamFilterID=" + Server.UrlEncode((string)Eval("FolderID")) + "&MalwareFilterID=" + Server.UrlEncode((string)Eval("FolderID")) %>' /></ItemTemplate>
      </telerik:GridTemplateColumn>
      <telerik:GridBoundColumn DataField="MalwareCount" />
      <telerik:GridBoundColumn DataField="SpamCount" />
    </Columns>
  </MasterTableView>
</telerik:RadGrid>
<h3><asp:Literal ID="LtCusSF" runat="server" Text="Custom search folders" /></h3>
<asp:Label ID="lblSearchFolderCountBackground" runat="server" Text="Counting..." />
<telerik:RadGrid ID="RadGridSearchFolders" runat="server">
  <MasterTableView DataKeyNames="FolderID">
    <Columns>
      <telerik:GridTemplateColumn>
        <ItemTemplate><asp:HyperLink runat="server" Text='<%# Eval("FolderName") %>' NavigateUrl='<%# "QuarResults.aspx?FolderName=" + Server.UrlEncode((string)Eval("FolderName")) + "&SpamFilterID=" + Server.UrlEncode((string)Eval("FolderID")) + "&MalwareFilterID=" + Server.UrlEncode((string)Eval("FolderID")) %>' /></ItemTemplate>
      </telerik:GridTemplateColumn>
      <telerik:GridBoundColumn DataField="MalwareCount" />
      <telerik:GridBoundColumn DataField="SpamCount" />
      <telerik:GridBoundColumn DataField="AutoPurgeInterval" />
    </Columns>
  </MasterTableView>
</telerik:RadGrid>
