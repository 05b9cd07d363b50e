/*
 * Drives the quarantine site's e-mail view page and notification-link agent end to end: each test
 * quarantines a fresh spam message into the fixture server's store and acts on it through
 * SiteClient sessions. It then checks the outcome through the server's remoting objects, the
 * allow-list databases under the server root and the copies QuarantineTests finds in the sink.
 * SiteClient.PostBack reuses the hidden fields of the session's last response, so every button
 * click follows a Get of the same view page. Being in the xUnit collection "Registry", these tests
 * do not run in parallel with other tests of that collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ContentSecurity.ML.Quar;
using MailEssentials.ControlLists;
using MEC.Configuration;
using MEC.Configuration.Base;
using MEC.Server.Quarantine;
using MEC.Sid;
using Xunit;

namespace MEC.Tests
{
    /// <summary>
    /// The e-mail view page and the notification-link agent of the quarantine site as setup/web.sh
    /// serves it, on items put into the store of the server the fixture starts.
    /// </summary>
    [Collection("Registry")]
    public class EmailViewPageTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture server;
        /// <summary>
        /// Remote quarantine object of the running server: a null from GetQuarItemProps is taken as
        /// the item having left the store, and GetUserId turns a recipient address into the uid the
        /// pages take.
        /// </summary>
        private readonly IQuar quar = (IQuar)new RemotingActivator().GetObject(typeof(IQuar));
        private readonly SiteClient admin = new SiteClient("Administrator");

        public EmailViewPageTests(ServerFixture server)
        {
            this.server = server;
        }

        /// <summary>Quarantines a spam message (an HTML body and an attachment) from the sender; returns its id.</summary>
        private string Add(string sender, out string msgId, string bodyType = "text/html")
        {
            // A random id per call is how a test finds its own released copy among those of other
            // tests; the view page shows it HTML-encoded with its angle brackets.
            msgId = Guid.NewGuid().ToString("N") + "@test";
            // The body carries a script element for the scrubbing check and the word now that any
            // charset shows; x.exe is the attachment that strip-approve removes.
            string eml = "From: Offers <" + sender + ">\r\nTo: <jsmith@landetro.local>, <jdoe@landetro.local>\r\nSubject: Cheap watches\r\nMessage-ID: <" + msgId + ">\r\n"
                + "MIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=b\r\n\r\n--b\r\nContent-Type: " + bodyType + "\r\n\r\n<p>Buy <b>now</b><script>alert(1)</script></p>\r\n"
                + "--b\r\nContent-Type: application/octet-stream\r\nContent-Disposition: attachment; filename=\"x.exe\"\r\n\r\nMZ\r\n--b--\r\n";
            var item = new QuarItem { Module = QuarItem.Spam, PlugInId = 3, Reason = "Keyword checking: watches", ServerName = "mail1" };
            // No recipient list is passed, and the tests expect the item's recipients to be the
            // two To addresses, jsmith first.
            return new QuarItemStore(server.Root).Add(Encoding.ASCII.GetBytes(eml), item, null);
        }

        /// <summary>Opens the item's view page and clicks one of its buttons.</summary>
        private void Click(string id, string button)
        {
            admin.Get("SpamEmailView.aspx?emailID=" + id);
            admin.PostBack(new Dictionary<string, string> { { button, "x" } });
        }

        [Fact]
        public void ViewShowsHeadersAttachmentsAndScrubbedBody()
        {
            string id = Add("offers@spam.example", out string msgId);

            string page = admin.Get("SpamEmailView.aspx?emailID=" + id);
            Assert.Contains("Cheap watches", page);
            Assert.Contains("&lt;" + msgId + "&gt;", page);
            Assert.Contains("x.exe", page);
            Assert.Contains("Keyword checking: watches", page);
            // The body comes from a separate page of the same session, after the view page has
            // chosen the item; the whole word script must be gone, so a merely escaped tag would
            // fail.
            string body = admin.Get("spamitemcontent.aspx");
            Assert.Contains("<b>now</b>", body);
            Assert.DoesNotContain("script", body);
        }

        [Theory]
        [InlineData("text/html; charset=x-no-such-charset")]
        [InlineData("text/plain; charset=x-no-such-charset")]
        public void BodyInAnUnknownCharsetShownInTheDefaultOne(string bodyType)
        {
            admin.Get("SpamEmailView.aspx?emailID=" + Add("offers@spam.example", out _, bodyType));
            Assert.Contains("now", admin.Get("spamitemcontent.aspx"));
        }

        [Fact]
        public void ApproveReleasesToTheSink()
        {
            string id = Add("offers@spam.example", out string msgId);

            Click(id, "btnApproveUp");
            Assert.Contains("approved and sent", admin.Html);
            // Both To addresses must be in the release's X-Sink-To header, in the message's order.
            Assert.Contains("X-Sink-To: <jsmith@landetro.local>, <jdoe@landetro.local>", QuarantineTests.Released(msgId));
            Assert.Null(quar.GetQuarItemProps(id));
        }

        [Fact]
        public void DeleteRemovesTheItem()
        {
            string id = Add("offers@spam.example", out string msgId);

            Click(id, "btnDeleteDown");
            Assert.Contains("The email was deleted.", admin.Html);
            Assert.Null(quar.GetQuarItemProps(id));
            Assert.Null(QuarantineTests.Released(msgId));
        }

        [Fact]
        public void ApproveAndAllowListTheSenderButNotALocalOne()
        {
            var helper = (RemotingHelper)new RemotingActivator().GetObject(typeof(RemotingHelper));
            SharedSettingsObj settings = helper.GetSharedSettingsInfo();
            settings.LocalDomains = new List<SharedSettingsDomainsObj> { new SharedSettingsDomainsObj { Domain = "landetro.local" } };
            helper.SetSharedSettingsInfo(settings);
            string id = Add("deals@allow.example", out string msgId);
            string local = Add("boss@landetro.local", out string localMsgId);

            Click(id, "btnWLApproveUp");
            Assert.Contains("its sender added to the allowed list", admin.Html);
            // The refused allow-listing also leaves the local sender's message unreleased and
            // still in the store, as the last asserts check.
            Click(local, "btnWLApproveUp");
            Assert.Contains("Addresses of a local domain cannot be listed.", admin.Html);
            var allowList = new CDBFactory().GetGlobalWhitelistDB();
            // The global allow list is read straight from the Data folder under the server root,
            // not through the site.
            allowList.Init(Path.Combine(server.Root, "Data"));
            Assert.Contains(allowList.GetAllGlobalWhitelist(), e => e.Email == "deals@allow.example");
            Assert.DoesNotContain(allowList.GetAllGlobalWhitelist(), e => e.Email == "boss@landetro.local");
            Assert.NotNull(QuarantineTests.Released(msgId));
            Assert.Null(QuarantineTests.Released(localMsgId));
            Assert.NotNull(quar.GetQuarItemProps(local));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("jsmith@landetro.local")]
        public void PersonalApproveAndAllowListForTheSignedInRecipientOnly(string uidOf)
        {
            SiteClient.AddBasicUser("jdoe");
            string id = Add("offers@personal.example", out string msgId);
            var user = new SiteClient("jdoe");

            // With no uid, or with the other recipient's uid, jdoe's own view still offers
            // approve-and-allow-list.
            Assert.Contains("btnWLApproveUp", user.Get("SpamEmailView.aspx?emailID=" + id + (uidOf == null ? "" : "&uid=" + quar.GetUserId(uidOf))));
            user.PostBack(new Dictionary<string, string> { { "btnWLApproveUp", "x" } });
            var personal = new CDBFactory().GetPersonalWhitelistDB();
            personal.Init(Path.Combine(server.Root, "Data"));
            Assert.True(personal.IsEmailWhitelisted(GetSId.GetSID("jdoe"), "offers@personal.example"));
            Assert.Contains("<td>offers@personal.example</td>", user.Get("pwlbl.aspx"));
            // Only jdoe gets the released copy, and jdoe is dropped from the item, which stays in
            // the store for jsmith alone.
            Assert.Contains("X-Sink-To: <jdoe@landetro.local>\r\n", QuarantineTests.Released(msgId));
            Assert.Equal("jsmith@landetro.local", quar.GetQuarItemProps(id).Recipients);
        }

        /// <summary>
        /// The digest report's link (id, approved by approve.aspx) and the site's (emailID), with a
        /// user id of the signed-in user's or another's: never released to the other user.
        /// </summary>
        [Theory]
        [InlineData("id", "jdoe@landetro.local", true)]
        [InlineData("id", "jsmith@landetro.local", false)]
        [InlineData("emailID", "jsmith@landetro.local", true)]
        public void ApproveWithAUserIdApprovesForTheSignedInUserOnly(string idKey, string uidOf, bool released)
        {
            SiteClient.AddBasicUser("jdoe");
            string id = Add("offers@digest.example", out string msgId);
            var user = new SiteClient("jdoe");

            user.Get("SpamEmailView.aspx?" + idKey + "=" + id + "&uid=" + quar.GetUserId(uidOf));
            Assert.Contains("The email was approved and sent to its recipients.", user.PostBack(new Dictionary<string, string> { { "btnApproveUp", "x" } }));
            // Worked case: for ("id", jsmith, false) the page still reports approval, but no
            // released copy may be addressed to jdoe; the check only looks for jdoe's address, so
            // it holds whether or not anything was released.
            Assert.Equal(released, QuarantineTests.Released(msgId)?.Contains("X-Sink-To: <jdoe@landetro.local>\r\n") == true);
            // StartsWith rather than Equal: where jdoe's copy was not released, jdoe may still be
            // listed after jsmith.
            Assert.StartsWith("jsmith@landetro.local", quar.GetQuarItemProps(id).Recipients);
        }

        [Fact]
        public void DeleteWithAnotherUsersIdDeletesTheSignedInUsersCopyOnly()
        {
            SiteClient.AddBasicUser("jdoe");
            string id = Add("offers@digest.example", out _);
            var user = new SiteClient("jdoe");

            user.Get("SpamEmailView.aspx?emailID=" + id + "&uid=" + quar.GetUserId("jsmith@landetro.local"));
            Assert.Contains("The email was deleted.", user.PostBack(new Dictionary<string, string> { { "btnDeleteDown", "x" } }));
            // Even with jsmith's uid in the link, the delete removes jdoe from the item and leaves
            // jsmith's copy in place.
            Assert.Equal("jsmith@landetro.local", quar.GetQuarItemProps(id).Recipients);
        }

        [Fact]
        public void DownloadGivesTheMessageAsEml()
        {
            string id = Add("offers@spam.example", out string msgId);
            Stream data = null;
            // The stored message is read through the server before the click, and the download
            // must equal it character for character.
            quar.GetItemData(id, ref data);

            Click(id, "btnDownloadUp");
            // The file name is the subject with its space URL-encoded as a plus sign, plus the
            // .eml extension.
            Assert.Equal("attachment; filename=\"Cheap+watches.eml\"", admin.Headers["Content-Disposition"]);
            Assert.Equal(new StreamReader(data).ReadToEnd(), admin.Html);
        }

        [Theory]
        [InlineData("approve", "approved", "The email was approved.", true)]
        [InlineData("stripapprove", "stripapproved", "The email was approved with its attachments removed.", true)]
        [InlineData("resubmit", "resubmitted", "The email was resubmitted for scanning.", true)]
        [InlineData("delete", "deleted", "The email was deleted.", false)]
        [InlineData("deletenotify", "deletenotified", "The email was deleted and its sender notified.", false)]
        public void NotificationLinkActsThenTellsTheDoneAction(string action, string done, string message, bool released)
        {
            string id = Add("offers@spam.example", out string msgId);
            // The sink is shared with other tests, so deletion notices are counted before and
            // after instead of expected to be absent.
            Func<int> deletedNotices = () => Directory.GetFiles(QuarantineTests.Sink).Count(f => File.ReadAllText(f).Contains("Quarantined message deleted"));
            int notices = deletedNotices();

            Assert.Contains(message, admin.Get("notificationAgent.aspx?longID=" + id + "&action=" + action));
            Assert.Null(quar.GetQuarItemProps(id));
            Assert.Equal(released, QuarantineTests.Released(msgId) != null);
            // Short-circuiting keeps Released from being read when nothing was released: for
            // delete both sides are false; for strip-approve the copy exists but must lack x.exe;
            // for approve and resubmit it must keep it.
            Assert.Equal(released && action != "stripapprove", released && QuarantineTests.Released(msgId).Contains("x.exe"));
            Assert.Equal(action == "deletenotify" ? notices + 1 : notices, deletedNotices());
            // A second request with the same action finds the item gone and says so, while the
            // past-tense name (for example approved) shows the done action's message again.
            Assert.Contains("may have been processed already", admin.Get("notificationAgent.aspx?longID=" + id + "&action=" + action));
            Assert.Contains(message, admin.Get("notificationAgent.aspx?longID=" + id + "&action=" + done));
        }
    }
}
