using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using MEC.Configuration;
using MEC.Configuration.Base;
using MEC.Sid;

namespace MEC.Tests
{
    /// <summary>
    /// A signed-in browser session on the quarantine site (http://127.0.0.1:8080/): keeps the
    /// session cookie, follows redirects, and posts a page back with the hidden fields (view state,
    /// event validation) of its last response, as a browser does.
    /// </summary>
    public sealed class SiteClient
    {
        public const string Site = "http://127.0.0.1:8080/";
        private readonly CookieContainer cookies = new CookieContainer();
        private readonly string credentials;
        private readonly NetworkCredential credential;

        public SiteClient(string user, string password = "Passw0rd")
        {
            credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
            credential = new NetworkCredential(user, password);
        }

        public HttpStatusCode Status { get; private set; }
        public string Url { get; private set; }
        public string Html { get; private set; }
        public WebHeaderCollection Headers { get; private set; }
        /// <summary>The browser's User-Agent header (none if null): pages render their client-side checks for a known browser.</summary>
        public string UserAgent { get; set; }

        /// <summary>
        /// Makes an account a basic user of the site through the server, with the personal
        /// allowed list (and, if asked, the personal blocked list) switched on.
        /// </summary>
        public static void AddBasicUser(string account, bool blockList = false)
        {
            var helper = (RemotingHelper)new RemotingActivator().GetObject(typeof(RemotingHelper));
            UserManagement users = helper.GetUserManagementObject();
            users.AddUser(GetSId.GetSID(account), "BasicUser", false, false);
            helper.SaveUserManagementObject(users);
            WhitelistObj allow = helper.GetWhiteListInfo();
            allow.IsPersonalizedWhitelistEnabled = true;
            helper.SetWhitelistInfo(allow);
            if (!blockList)
                return;
            BlocklistObj block = helper.GetBlocklistInfo();
            block.IsPersonalizedBlocklistEnabled = true;
            helper.SetBlocklistInfo(block);
        }

        /// <summary>Opens a page (path under the site, with its query).</summary>
        public string Get(string page)
        {
            return Send(Site + page, null);
        }

        /// <summary>
        /// Posts the last page back: its hidden fields, then the given fields (control name to
        /// value; a button's name with its text clicks it), with __EVENTTARGET for a postback link;
        /// with a file (input name, file name, content), as multipart form data.
        /// </summary>
        public string PostBack(IDictionary<string, string> fields, string eventTarget = null, string[] file = null)
        {
            var form = new Dictionary<string, string>();
            foreach (Match hidden in Regex.Matches(Html, "<input[^>]*type=\"hidden\"[^>]*>", RegexOptions.IgnoreCase))
            {
                Match name = Regex.Match(hidden.Value, "name=\"([^\"]*)\"");
                Match value = Regex.Match(hidden.Value, "value=\"([^\"]*)\"");
                if (name.Success)
                    form[name.Groups[1].Value] = HttpUtility.HtmlDecode(value.Groups[1].Value);
            }
            if (eventTarget != null)
                form["__EVENTTARGET"] = eventTarget;
            foreach (KeyValuePair<string, string> field in fields)
                form[field.Key] = field.Value;
            Match action = Regex.Match(Html, "<form[^>]*action=\"([^\"]*)\"", RegexOptions.IgnoreCase);
            var target = action.Success ? new Uri(new Uri(Url), HttpUtility.HtmlDecode(action.Groups[1].Value)).ToString() : Url;
            if (file == null)
                return Send(target, string.Join("&", form.Select(f => HttpUtility.UrlEncode(f.Key) + "=" + HttpUtility.UrlEncode(f.Value))));
            string boundary = Guid.NewGuid().ToString("N");
            var body = new StringBuilder();
            foreach (KeyValuePair<string, string> field in form)
                body.Append("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + field.Key + "\"\r\n\r\n" + field.Value + "\r\n");
            body.Append("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + file[0] + "\"; filename=\"" + file[1] + "\"\r\nContent-Type: text/plain\r\n\r\n" + file[2] + "\r\n--" + boundary + "--\r\n");
            return Send(target, body.ToString(), "multipart/form-data; boundary=" + boundary);
        }

        private string Send(string url, string body, string contentType = "application/x-www-form-urlencoded")
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.CookieContainer = cookies;
            request.AllowAutoRedirect = false;
            request.UserAgent = UserAgent;
            request.Headers["Authorization"] = "Basic " + credentials;
            // a redirect drops the header: the credentials answer the site's challenge after it
            request.Credentials = credential;
            if (body != null)
            {
                request.Method = "POST";
                request.ContentType = contentType;
                byte[] data = Encoding.UTF8.GetBytes(body);
                using (Stream stream = request.GetRequestStream())
                    stream.Write(data, 0, data.Length);
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                response = (HttpWebResponse)ex.Response;
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                Status = response.StatusCode;
                Url = response.ResponseUri.ToString();
                Headers = response.Headers;
                Html = reader.ReadToEnd();
            }
            // followed here: a redirect followed by the request itself loses the sign-in header
            string location = Headers["Location"];
            return (int)Status / 100 == 3 && location != null ? Send(new Uri(new Uri(Url), location).ToString(), null) : Html;
        }
    }
}
