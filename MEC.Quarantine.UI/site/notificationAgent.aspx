<%@ Page Language="C#" AutoEventWireup="true" Inherits="MEC.Quarantine.UI.notificationAgent" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Quarantine</title></head>
<body>
<form id="Form1" runat="server">
<me:MEStringsProvider ID="StringsProvider1" runat="server" />
<p><asp:Label ID="Label1" runat="server" /></p>
<input type="button" id="btnClose" runat="server" value="Close" onclick="window.close()" />
</form>
</body>
</html>
