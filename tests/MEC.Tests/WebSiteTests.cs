using System;
using System.Net;
using System.Text;
using MEC.Configuration;
using MEC.Configuration.Base;
using MEC.Sid;
using Xunit;

namespace MEC.Tests
{
    /// <summary>
    /// The quarantine web site as setup/web.sh serves it (http://127.0.0.1:8080/), signed in
    /// through the configuration server the fixture starts.
    /// </summary>
    [Collection("Registry")]
    public class WebSiteTests : IClassFixture<ServerFixture>
    {
        [Fact]
        public void PersonalListsServedToBasicUserSignedInThroughServer()
        {
            var helper = (RemotingHelper)new RemotingActivator().GetObject(typeof(RemotingHelper));
            UserManagement users = helper.GetUserManagementObject();
            users.AddUser(GetSId.GetSID("jdoe"), "BasicUser", false, false);
            helper.SaveUserManagementObject(users);
            WhitelistObj allow = helper.GetWhiteListInfo();
            allow.IsPersonalizedWhitelistEnabled = true;
            helper.SetWhitelistInfo(allow);

            Assert.Equal(HttpStatusCode.Unauthorized, Get("pwlbl.aspx", "jdoe:wrong").StatusCode);
            using (HttpWebResponse page = Get("pwlbl.aspx", "jdoe:Passw0rd"))
            {
                Assert.Equal(HttpStatusCode.OK, page.StatusCode);
                Assert.Contains("Allowed list", new System.IO.StreamReader(page.GetResponseStream()).ReadToEnd());
            }
        }

        private static HttpWebResponse Get(string page, string credentials)
        {
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:8080/" + page);
            request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials));
            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                return (HttpWebResponse)ex.Response;
            }
        }
    }
}
