<%@ Page Language="C#" %>
<script runat="server">
    // Given id and uid without a message to show (the e-mail view opened from the digest report),
    // approves the item for that user if the signed-in user may act for him, then shows the approve message.
    protected string Show()
    {
        string show = Request.QueryString["show"], id = Request.QueryString["id"], uid = Request.QueryString["uid"];
        if (show != null || string.IsNullOrEmpty(id) || string.IsNullOrEmpty(uid))
            return show;
        object result = "The signed-in user may not act for user " + uid;
        ContentSecurity.ML.Quar.IQuar quar = MEC.Quarantine.UI.Common.GetQuarInstance();
        if (!MEC.Quarantine.UI.Common.MayActForUser(quar, uid) || !quar.ExecCommand("approveuser", id, uid, out result))
            System.Diagnostics.Trace.WriteLine(string.Format("Item <{0}> failed to be approved: {1}", id, result), "QuarWeb");
        return "ApproveFormat";
    }
</script>
<!DOCTYPE html>
<html>
<head runat="server"><title>Quarantine</title></head>
<body>
<form runat="server">
<me:MEStringsProvider ID="StringsProvider1" runat="server" />
<p><%= HttpUtility.HtmlEncode(StringsProvider1.GetString("/approve_aspx." + Show())) %></p>
</form>
</body>
</html>
