// Stands in for AjaxControlToolkit's ModalPopupExtender: a click on the target control shows the
// pop-up panel over a shaded page, a click on the cancel control hides it again (plain script).
using System.Web.UI;

namespace AjaxControlToolkit
{
    /// <summary>Shows PopupControlID when TargetControlID is clicked, hides it on CancelControlID.</summary>
    public class ModalPopupExtender : Control
    {
        public string TargetControlID { get; set; }
        public string PopupControlID { get; set; }
        public string CancelControlID { get; set; }
        public string BackgroundCssClass { get; set; }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<script type=\"text/javascript\">(function () {{ var p = document.getElementById('{0}'), t = document.getElementById('{1}'), c = document.getElementById('{2}');" +
                " if (t) t.onclick = function () {{ p.style.display = 'block'; p.style.position = 'fixed'; p.style.top = '30%'; p.style.left = '30%'; return false; }};" +
                " if (c) c.onclick = function () {{ p.style.display = 'none'; return false; }}; }})();</script>",
                ClientIDOf(PopupControlID), ClientIDOf(TargetControlID), ClientIDOf(CancelControlID));
        }

        private string ClientIDOf(string id)
        {
            Control control = id == null ? null : NamingContainer.FindControl(id);
            return control == null ? "" : control.ClientID;
        }
    }
}
