using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Text;
using System.Web;
using MEC.Configuration.Base;
using MEC.Sid;

namespace MEC.Quarantine.UI
{
	/// <summary>
	/// Signs the user in on each request: takes the credentials (HTTP Basic, in place of the
	/// Windows sign-in of IIS), checks them with the configuration server, sets Context.User with
	/// the role names the pages test (BasicUser, QuarAdmin, FullConfigAdmin) from the user's roles
	/// on the server, and keeps the user's record ("name|account id|roles|SID") in the server's
	/// cache under the key Context.Items["KeyLogged"]. A missing or wrong password gets 401.
	/// </summary>
	public class SignInModule : IHttpModule
	{
		public void Init(HttpApplication application)
		{
			application.AuthenticateRequest += OnAuthenticateRequest;
		}

		public void Dispose()
		{
		}

		private static void OnAuthenticateRequest(object sender, EventArgs e)
		{
			HttpContext context = ((HttpApplication)sender).Context;
			string name, password;
			if (!ReadCredentials(context.Request.Headers["Authorization"], out name, out password))
			{
				Refuse(context);
				return;
			}

			IRemotingHelper helper = Common.GetRemotingHelperInstance();
			if (!helper.IsAuthenticate(name, password, helper.GetUserManagementObject().UsingActiveDirectory))
			{
				Refuse(context);
				return;
			}

			string sid = GetSId.GetSID(name);
			Roles roles = helper.GetUserRoles(sid);
			List<string> roleNames = new List<string>();
			if (roles.HasFlag(Roles.Basic))
				roleNames.Add("BasicUser");
			if (roles.HasFlag(Roles.Quarantine))
				roleNames.Add("QuarAdmin");
			if (roles.HasFlag(Roles.Admin))
				roleNames.Add("FullConfigAdmin");

			string key = "KeyLogged|" + sid;
			helper.AddOrUpdateSpecificCache(key, string.Join("|", name, name, roles, sid));
			context.Items["KeyLogged"] = key;
			context.User = new GenericPrincipal(new GenericIdentity(name, "Basic"), roleNames.ToArray());
		}

		/// <summary>
		/// Reads "Basic base64(name:password)".
		/// </summary>
		private static bool ReadCredentials(string header, out string name, out string password)
		{
			name = password = null;
			if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
				return false;
			string pair;
			try
			{
				pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
			}
			catch (FormatException)
			{
				return false;
			}
			int colon = pair.IndexOf(':');
			if (colon <= 0)
				return false;
			name = pair.Substring(0, colon);
			password = pair.Substring(colon + 1);
			return true;
		}

		private static void Refuse(HttpContext context)
		{
			context.Response.StatusCode = 401;
			context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"Quarantine\"");
			context.ApplicationInstance.CompleteRequest();
		}
	}
}
