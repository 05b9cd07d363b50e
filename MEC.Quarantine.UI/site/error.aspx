<%@ Page Language="C#" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Quarantine</title></head>
<body>
<form runat="server">
<me:MEStringsProvider ID="StringsProvider1" runat="server" />
<p><%= HttpUtility.HtmlEncode(StringsProvider1.GetString("/default_aspx..JetExceptionDBCorrupt")) %></p>
</form>
</body>
</html>
