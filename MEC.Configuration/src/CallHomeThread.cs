using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Threading;
using System.Net;
using MEC.ConfigurationServices;
using MEC.AutoUpdate.AuBase;

namespace MEC.Configuration
{
    /// <summary>
    /// Call Home Thread
    /// </summary>
    public class CallHomeThread
    {
        /// <summary>
        /// Check Types
        /// </summary>
        private int checkType;

        /// <summary>
        /// URL to call home
        /// </summary>
        private string url;

        /// <summary>
        /// Product Code
        /// </summary>
        private string productCode;

        /// <summary>
        /// Language ID
        /// </summary>
        private string langid;

        /// <summary>
        /// Installer
        /// </summary>
        private string key;

        /// <summary>
        /// Install ID
        /// </summary>
        private string installid;

        /// <summary>
        /// Evaluation Days
        /// </summary>
        private int evaldays;

        /// <summary>
        /// Evaluation
        /// </summary>
        private int eval;

        /// <summary>
        /// XVal
        /// </summary>
        private string valueX;

        /// <summary>
        /// Product LeadId
        /// </summary>
        private string productLeadId;

        /// <summary>
        /// Remoting Config Log Category
        /// </summary>
        private const string logCategory = "RemotingHelper";

        /// <summary>
        /// Reads a named value from a native library at run time; the name is passed as a BSTR and
        /// the result comes back as a BSTR.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("landetroCentralizedVarManager.dll", EntryPoint = "GetCentralizedConstant", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        private static extern string GetCentralizedConstant(
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string name);
        
        /// <summary>
        /// Initializes values 
        /// </summary>
        /// <param name="checkType">Check Type</param>
        /// <param name="url">URL</param>
        /// <param name="productCode">Product Code</param>
        /// <param name="langid">Language Id</param>
        /// <param name="key">Installer</param>
        /// <param name="installid">Install Id</param>
        /// <param name="evaldays">Evaluation Days</param>
        /// <param name="eval">Evaluation</param>
        /// <param name="valueX">X Value</param>
        /// <param name="productLeadId">Product Lead Id</param>
        public CallHomeThread(int checkType, string url, string productCode, string langid, string key, string installid, int evaldays, int eval, string valueX, string productLeadId)
        {
            // The constructor only stores its arguments; nothing is checked until Post builds the
            // query string from them.
            this.checkType = checkType;
            this.url = url;
            this.productCode = productCode;
            this.langid = langid;
            this.key = key;
            this.installid = installid;
            this.evaldays = evaldays;
            this.eval = eval;
            this.valueX = valueX;
            this.productLeadId = productLeadId;

        }

        /// <summary>
        ///  Calls home.
        /// </summary>
        public void CallHome()
        {
            // Any failure from Post, including a network error or a bad configuration value, is
            // caught and traced here, so CallHome never throws to its caller.
            try
            {
                Trace.WriteLine("Values passed to call home: " + url + " " + productCode + " "
                    + key + " " + eval + " " + langid + " " + checkType + " "
                    + valueX + " " + installid + " " + evaldays + " " + productLeadId, logCategory);
                Post();
                Trace.WriteLine("CH Successful", logCategory);

            }
            
            catch (Exception e)
            {
                Trace.WriteLine("error:CH Native Exception: " + e, logCategory);
            }
        }
        
        /// <summary>
        /// Sends the parameters to the server with a GET request
        /// </summary>

        public void Post()
        {
            // The request URL is the configured url followed by the nine query parameters in the
            // order shown. The values are inserted as given, without URL encoding.
            ConfigurationService myconfig = ConfigurationService.CreateInstance();

            RemotingHelper helper = new RemotingHelper();

            //specifying the parameters
            string remoteURl = string.Format("{8}?prodcode={0}&checktype={1}&langid={2}&value={3}&eval={4}&evaldays={5}&key={6}&installid={7}&ProductLeadId={9}",
                                             productCode, checkType, langid, valueX, eval, evaldays, key,
                                             installid, url, productLeadId);

            Trace.WriteLine("remoteURl: " + remoteURl, logCategory);

            // The Basic credentials for the update server come from the native constant store and
            // are not read from configuration.
            string uname = GetCentralizedConstant("URLLIST_USR");
            string passwd = GetCentralizedConstant("URLLIST_PWD");

            /***********    Proxy and client common code  ***********/
            bool bProxyEnable = false;
            bool bProxyAuth = false;
            int port = 0;
            string proxyserver = "";
            string username = "";
            string pass = "";

            //for retrieving the proxy settings and decrypting the credentials
            IRule rule = myconfig.Read("Rule://autoupdate/<global>");
            
            // Convert.ToBoolean and Convert.ToInt32 throw if a stored value cannot be parsed. The
            // throw ends the call before any request is sent.
            bProxyEnable = Convert.ToBoolean(rule.GetValue("PROXYENABLED"));
            proxyserver = Convert.ToString(rule.GetValue("PROXYSERVER"));
            port = System.Convert.ToInt32(rule.GetValue("PROXYPORT"));
            bProxyAuth = Convert.ToBoolean(rule.GetValue("PROXYAUTHENABLED"));
            username = Convert.ToString(rule.GetValue("PROXYUSER"));

            // The proxy user and password are stored encrypted, so only non-empty values are
            // passed to DecryptProxyString.
            if (!string.IsNullOrEmpty(username))
            {
                username = helper.DecryptProxyString(username);
            }
            // Unlike the other values, this one uses ToString directly, so a missing PROXYPW value
            // throws a NullReferenceException.
            pass = rule.GetValue("PROXYPW").ToString();
            if (!string.IsNullOrEmpty(pass))
            {
                pass = helper.DecryptProxyString(pass);
            }

            // The rule is closed once all proxy values have been read and before any network work
            // starts.
            rule.Close();

            string updateServerUrl = GetCentralizedConstant("MEUPDATE_SRV");

            HttpWebRequest webRequest;

            webRequest = (HttpWebRequest)WebRequest.Create(remoteURl);

            CredentialCache cc = new CredentialCache();
            // The same credentials are registered for both the request URL and the update server
            // URL. The Uri constructor throws if either string is not an absolute URI.
            cc.Add(new Uri(remoteURl), "Basic", new NetworkCredential(uname, passwd));
            cc.Add(new Uri(updateServerUrl), "Basic", new NetworkCredential(uname, passwd));
            webRequest.Credentials = cc;

            // PreAuthenticate sends the Basic header on later requests to the same URI without
            // waiting for a 401 challenge first.
            webRequest.PreAuthenticate = true;

            Trace.WriteLine(string.Format("isProxyEnabled - {0}", bProxyEnable), logCategory);
            
            if (bProxyEnable == true)
            {
                // The proxy address is built as "server:port". For example, "proxy1" with port
                // 8080 gives "proxy1:8080".
                WebProxy px = new WebProxy(String.Format("{0}:{1}", proxyserver, port));
                
                Trace.WriteLine(String.Format("{0}:{1}", proxyserver, port), logCategory);
                Trace.WriteLine(string.Format("isProxyAuthenabled - {0}", bProxyAuth), logCategory);


                if (bProxyAuth == true)
                {
                    NetworkCredential myNetworkCredential = new NetworkCredential(username, pass,"");
                    px.Credentials = myNetworkCredential;
                }
                else
                {
                    // Without proxy authentication, the current process's Windows credentials are
                    // offered to the proxy.
                    px.Credentials = CredentialCache.DefaultCredentials;
                }

                webRequest.Proxy = px;
            }
            else
            {
                // An empty proxy forces a direct connection, so any system-wide proxy is ignored.
                webRequest.Proxy = GlobalProxySelection.GetEmptyWebProxy();
            }
            /**************** Actual request ****************/


            /********** End Proxy and Client common code *********/

            webRequest.Method = "GET";
            webRequest.ContentType = "application/x-www-form-urlencoded";
            // Turning off Expect100Continue avoids the extra round trip of sending a 100-continue
            // header.
            webRequest.ServicePoint.Expect100Continue = false;

            // The response is only fetched, so a non-success HTTP status surfaces as a
            // WebException. The response is not read; it is closed at once.
            WebResponse webResponse = webRequest.GetResponse();
            webResponse.Close();
        }
    }
}
