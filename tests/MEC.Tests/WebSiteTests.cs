using System.Net;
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

            var wrong = new SiteClient("jdoe", "wrong");
            wrong.Get("pwlbl.aspx");
            Assert.Equal(HttpStatusCode.Unauthorized, wrong.Status);
            var user = new SiteClient("jdoe");
            Assert.Contains("Allowed list", user.Get("pwlbl.aspx"));
            Assert.Equal(HttpStatusCode.OK, user.Status);
        }
    }
}
