/*
 * ASP.NET application class whose lifecycle and error handlers are all empty, so no
 * application-level or session-level setup, error handling or cleanup runs here.
 */
using System;
using System.Web;
using System.Web.SessionState;

namespace MEC.Quarantine.UI
{
	public class Global : System.Web.HttpApplication
	{
		private void Application_Start(Object sender, EventArgs e)
		{

		}

		private void Application_End(Object sender, EventArgs e)
		{

		}

		private void Application_Error(Object sender, EventArgs e)
		{

		}

		private void Session_Start(Object sender, EventArgs e)
		{

		}

		private void Session_End(Object sender, EventArgs e)
		{

		}

	}
}
