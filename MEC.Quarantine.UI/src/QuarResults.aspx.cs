/*
 * Quarantine results page, plus a small record holding a name, an ID, a parent ID and a flag. On
 * load it turns away users without one of three roles and keeps spam-filter views for the two
 * admin roles. It also sets up .NET Remoting clients from web.config; the results come from the
 * embedded ResultsDisplayControl.
 */
using System;
using System.Runtime.Remoting;
using MEC.Configuration.Base;

namespace MEC.Quarantine.UI
{
    public class PluginDetails
    {
        public string name;
        public int id;
        public int parentid;
        public bool useparent;
        public PluginDetails(string name, int id, int parentid, bool useparent)
        {
            this.name = name;
            this.id = id;
            this.parentid = parentid;
            this.useparent = useparent;
        }
        /// <summary>
        /// Returning the name makes the object show by its name wherever it is turned into text.
        /// </summary>
        public override string ToString()
        {
            return name;
        }
    }

    public class QuarResults : System.Web.UI.Page
    {
        protected System.Web.UI.HtmlControls.HtmlForm form1;
        protected ResultsDisplayControl QuarResultsDisplay;

        protected void Page_Load(object sender, EventArgs e)
        {
            if (!Context.User.IsInRole("BasicUser") &&
                !Context.User.IsInRole("FullConfigAdmin") &&
                !Context.User.IsInRole("QuarAdmin"))
            {
                // Response.Redirect with one argument ends the response, so a denied user never
                // reaches the later steps.
                Response.Redirect("../../AccessDenied.aspx");
            }

            if (Request.QueryString["SpamFilterID"] != null &&
                !Context.User.IsInRole("FullConfigAdmin") &&
                !Context.User.IsInRole("QuarAdmin"))
            {
                Response.Redirect("../../AccessDenied.aspx");
            }

            // Configuration runs only while no well-known client types are registered, so later
            // loads skip it once web.config has registered them.
            if (RemotingConfiguration.GetRegisteredWellKnownClientTypes().Length == 0)
            {
                RemotingConfiguration.Configure(Server.MapPath("~/web.config"), false);
            }
        }
    }
}
