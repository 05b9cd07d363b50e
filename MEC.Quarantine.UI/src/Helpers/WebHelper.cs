namespace MEC.Quarantine.UI.Helpers
{
    using System.Security.Principal;
    using System.Web;

    /// <summary>
    /// Web UI Helper.
    /// </summary>
    internal static class WebHelper
    {
        /// <summary>
        /// Gets session value.
        /// </summary>
        /// <param name="key">Key of session value.</param>
        /// <returns>The session value.</returns>
        public static object GetSessionValue(string key)
        {
            // Every member here requires a current HTTP request; Session is also null when session
            // state is not available.
            return HttpContext.Current.Session[key];
        }

        /// <summary>
        /// Sets session value.
        /// </summary>
        /// <param name="key">Key of session value.</param>
        /// <param name="value">The value to set.</param>
        public static void SetSessionValue(string key, object value)
        {
            HttpContext.Current.Session[key] = value;
        }
        
        /// <summary>
        /// Redirects to specified page.
        /// </summary>
        /// <param name="url">Specified page url.</param>
        /// <param name="endResponse">Determines whether or not ending current response.</param>
        public static void RedirectToPage(string url, bool endResponse)
        {
            // When endResponse is true, the response is ended by raising a ThreadAbortException,
            // so code after this call does not run.
            HttpContext.Current.Response.Redirect(url, endResponse);
        }
        
        /// <summary>
        /// Gets query string.
        /// </summary>
        /// <param name="key">Key of query string.</param>
        /// <returns>Query string value.</returns>
        public static string GetQueryString(string key)
        {
            // Returns null when the key is absent from the query string.
            return HttpContext.Current.Request.QueryString[key];
        }

        /// <summary>
        /// Determines whether current user is in specified role.
        /// </summary>
        /// <param name="role">Role name.</param>
        /// <returns>Role of current user.</returns>
        public static bool IsUserInRole(string role)
        {
            return HttpContext.Current.User.IsInRole(role);
        }

        /// <summary>
        /// Gets current user.
        /// </summary>
        /// <returns>Current user.</returns>
        public static IPrincipal GetContextUser()
        {
            return HttpContext.Current.User;
        }
    }
}
