using System.Net;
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
            SiteClient.AddBasicUser("jdoe");

            var wrong = new SiteClient("jdoe", "wrong");
            wrong.Get("pwlbl.aspx");
            Assert.Equal(HttpStatusCode.Unauthorized, wrong.Status);
            var user = new SiteClient("jdoe");
            Assert.Contains("Allowed list", user.Get("pwlbl.aspx"));
            Assert.Equal(HttpStatusCode.OK, user.Status);
        }
    }
}
