<%@ Page Language="C#" AutoEventWireup="true" Inherits="MEC.Quarantine.UI.SpamEmailDownload" %>
<form id="form1" runat="server"></form>
