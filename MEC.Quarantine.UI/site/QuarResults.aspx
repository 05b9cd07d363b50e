<%@ Page Language="C#" AutoEventWireup="true" Inherits="MEC.Quarantine.UI.QuarResults" %>
<%@ Register TagPrefix="quar" TagName="ResultsDisplayControl" Src="~/ResultsDisplayControl.ascx" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Quarantine</title></head>
<body>
<form id="form1" runat="server">
<quar:ResultsDisplayControl ID="QuarResultsDisplay" runat="server" />
</form>
</body>
</html>
