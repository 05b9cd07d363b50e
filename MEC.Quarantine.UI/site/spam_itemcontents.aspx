<%@ Page Language="C#" AutoEventWireup="true" Inherits="MEC.Quarantine.UI.SpamItemContent" %>
