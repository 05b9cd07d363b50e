<%@ Application Inherits="MEC.Quarantine.UI.Global" %>
