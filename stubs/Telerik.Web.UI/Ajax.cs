// Stands in for Telerik.Web.UI's script manager, ajax manager, code block and window manager.
// The ajax manager's request is a plain postback: the page calls
// window['<ClientID>'].ajaxRequest(argument) and the server raises AjaxRequest.
using System;
using System.Web;
using System.Web.UI;

namespace Telerik.Web.UI
{
    public delegate void RadAjaxControl_AjaxRequestEventHandler(object sender, AjaxRequestEventArgs e);

    public class AjaxRequestEventArgs : EventArgs
    {
        public AjaxRequestEventArgs(string argument) { Argument = argument; }
        public string Argument { get; }
    }

    /// <summary>The ASP.NET script manager (the timers need one on the page).</summary>
    public class RadScriptManager : ScriptManager
    {
    }

    /// <summary>Raises AjaxRequest on a postback its client object starts.</summary>
    public class RadAjaxManager : Control, IPostBackEventHandler
    {
        public event RadAjaxControl_AjaxRequestEventHandler AjaxRequest;

        public void RaisePostBackEvent(string eventArgument)
        {
            AjaxRequest?.Invoke(this, new AjaxRequestEventArgs(eventArgument));
        }

        protected override void Render(HtmlTextWriter writer)
        {
            string postBack = Page.ClientScript.GetPostBackEventReference(this, "ARG").Replace("'ARG'", "arg");
            writer.Write("<script type=\"text/javascript\">window['{0}'] = {{ ajaxRequest: function (arg) {{ {1}; }} }};</script>", ClientID, postBack);
        }
    }

    /// <summary>Renders its content, code blocks included.</summary>
    public class RadCodeBlock : Control
    {
    }

    /// <summary>The page's pop-up windows: none are opened by the pages, so it renders nothing.</summary>
    public class RadWindowManager : Control
    {
    }
}
