using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ContentSecurity.ML.Quar;
using MEC.Configuration;
using MEC.Configuration.Base;
using MEC.Server.Quarantine;
using MEC.Sid;
using Xunit;

namespace MEC.Tests
{
    /// <summary>
    /// The result lists of the quarantine site (QuarResults.aspx: the Spam tab and the Malware and
    /// content tab) through HTTP, as setup/web.sh serves it, on items put into the quarantine of
    /// the server the fixture starts; released mail goes to the SMTP sink.
    /// </summary>
    [Collection("Registry")]
    public class ResultListTests : IClassFixture<ServerFixture>
    {
        /// <summary>
        /// This is the name prefix of the Spam tab's controls in postback fields.
        /// </summary>
        private const string Spam = "QuarResultsDisplay$spamResultsTab$";
        private readonly ServerFixture server;
        private readonly IQuar quar = (IQuar)new RemotingActivator().GetObject(typeof(IQuar));

        public ResultListTests(ServerFixture server)
        {
            this.server = server;
        }

        /// <summary>Quarantines a message with this subject (also its Message-ID) for the recipients; returns its id.</summary>
        private string Add(string module, int plugIn, string subject, params string[] to)
        {
            // The subject doubles as the Message-ID, so Released can find a message by its
            // subject.
            string eml = "From: <offers@spam.example>\r\nTo: " + string.Join(", ", to) + "\r\nSubject: " + subject + "\r\nMessage-ID: <" + subject + "@test>\r\n\r\nBuy now.\r\n";
            var item = new QuarItem { Module = module, PlugInId = plugIn, Reason = "test reason", ServerName = "mx1" };
            return new QuarItemStore(server.Root).Add(Encoding.ASCII.GetBytes(eml), item, null);
        }

        private static string Released(string subject)
        {
            return QuarantineTests.Released("<" + subject + "@test>");
        }

        /// <summary>Selects the spam row with this subject and clicks the button (btnApproveUp, btnDeleteUp).</summary>
        private static void Click(SiteClient site, string subject, string button)
        {
            // The subject is the fifth cell, after the checkbox cell and three other cells. It is
            // put into the pattern unescaped, so it must not hold regex metacharacters.
            string row = Regex.Match(site.Html, "value=\"(\\d+)\" /></td>(<td>[^<]*</td>){3}<td>" + subject + "</td>").Groups[1].Value;
            site.PostBack(new Dictionary<string, string> { [Spam + "RadGridSpamResults$sel"] = row, [Spam + button] = "x" });
        }

        [Fact]
        public void SpamListPagesApprovesAndDeletesForAdministrator()
        {
            string approve = Guid.NewGuid().ToString("N"), delete = Guid.NewGuid().ToString("N");
            string approved = Add(QuarItem.Spam, 3, approve, "jsmith@landetro.local", "jdoe@landetro.local");
            string deleted = Add(QuarItem.Spam, 3, delete, "jsmith@landetro.local");
            // Eleven new items, plus any left by earlier tests; the tab count check below expects
            // 10 to 19 in total.
            for (int i = 0; i < 9; i++)
                Add(QuarItem.Spam, 3, "filler" + i, "jsmith@landetro.local");
            var admin = new SiteClient("Administrator");

            // The first view does not show the item added first; the Page$1 postback brings it in.
            admin.Get("QuarResults.aspx?SpamFilterID=allitems&selectIndex=1");
            Assert.Matches("Spam\\(1\\d\\)", admin.Html);
            Assert.DoesNotContain(approve, admin.Html);
            Assert.DoesNotContain("Licence:", admin.Html);
            admin.PostBack(new Dictionary<string, string> { ["__EVENTARGUMENT"] = "Page$1" }, Spam + "RadGridSpamResults");
            Assert.Contains(approve, admin.Html);
            admin.PostBack(new Dictionary<string, string> { ["__EVENTARGUMENT"] = "PageSize$20" }, Spam + "RadGridSpamResults");
            // The chosen page size is kept in a cookie and shown as the selected option.
            Assert.Contains("spam_quar_page_size=20", admin.Headers["Set-Cookie"]);
            Assert.Contains("<option value=\"20\" selected=\"selected\">", admin.Html);
            // With 20 rows on the page, both items are listed for the two clicks.
            Click(admin, approve, "btnApproveUp");
            Click(admin, delete, "btnDeleteUp");

            // Handled rows stay on the page with a line through the subject.
            Assert.Contains("line-through;'>" + approve + "</span>", admin.Html);
            Assert.Contains("line-through;'>" + delete + "</span>", admin.Html);
            // An approval by the administrator releases the mail to all recipients at once.
            Assert.Contains("X-Sink-To: <jsmith@landetro.local>, <jdoe@landetro.local>\r\n", Released(approve));
            Assert.Null(Released(delete));
            Assert.Null(quar.GetQuarItemProps(approved));
            Assert.Null(quar.GetQuarItemProps(deleted));
        }

        [Fact]
        public void SpamListOfBasicUserApprovesAndDeletesOwnItems()
        {
            var helper = (RemotingHelper)new RemotingActivator().GetObject(typeof(RemotingHelper));
            UserManagement users = helper.GetUserManagementObject();
            // The user must be saved back through the helper before the site applies the BasicUser
            // rights.
            users.AddUser(GetSId.GetSID("jdoe"), "BasicUser", false, false);
            helper.SaveUserManagementObject(users);
            string shared = Guid.NewGuid().ToString("N"), own = Guid.NewGuid().ToString("N"), other = Guid.NewGuid().ToString("N");
            string sharedId = Add(QuarItem.Spam, 3, shared, "jsmith@landetro.local", "jdoe@landetro.local");
            string ownId = Add(QuarItem.Spam, 3, own, "jdoe@landetro.local");
            Add(QuarItem.Spam, 3, other, "jsmith@landetro.local");
            var user = new SiteClient("jdoe");

            user.Get("NewSearch.aspx?quicksearch=true");
            // A quick search with no criteria lists only items addressed to the signed-in user.
            user.PostBack(new Dictionary<string, string> { ["btnQuickSearch"] = "x" });
            Assert.Contains(shared, user.Html);
            Assert.DoesNotContain(other, user.Html);
            Click(user, shared, "btnApproveUp");
            Click(user, own, "btnDeleteUp");

            // The basic user's approval releases to that user's own address only; the other
            // recipient keeps the item.
            Assert.Contains("X-Sink-To: <jdoe@landetro.local>\r\n", Released(shared));
            Assert.Equal("jsmith@landetro.local", quar.GetQuarItemProps(sharedId).Recipients);
            // The only recipient deleted it, so the item leaves the store and nothing is released.
            Assert.Null(quar.GetQuarItemProps(ownId));
            Assert.Null(Released(own));
        }

        [Fact]
        public void MalwareListShowsTheSearchsItemsPageByPage()
        {
            string virus = Guid.NewGuid().ToString("N"), content = Guid.NewGuid().ToString("N");
            // Plug-in 4 is shown as "Virus scanning engines" and plug-in 11 as "Content
            // filtering".
            Add(QuarItem.Malware, 4, virus, "jdoe@landetro.local");
            for (int i = 0; i < 9; i++)
                Add(QuarItem.Malware, 13, "filler" + i, "jdoe@landetro.local");
            Add(QuarItem.Malware, 11, content, "jsmith@landetro.local");
            // This spam subject contains the virus subject; it is cut out of the page before the
            // absence check below.
            Add(QuarItem.Spam, 3, "spam" + virus, "jdoe@landetro.local");
            var admin = new SiteClient("Administrator");

            admin.Get("QuarResults.aspx?MalwareFilterID=allitems&SpamFilterID=allitems");
            // Eleven items: the virus one, nine fillers and the content one.
            Assert.Contains("Malware and content(11)", admin.Html);
            Assert.Contains("<td>offers@spam.example</td><td>jsmith@landetro.local</td><td>" + content + "</td><td>Content filtering</td><td>test reason</td>", admin.Html);
            Assert.DoesNotContain(virus, admin.Html.Replace("spam" + virus, ""));
            // The virus item was added first and appears only on the second page.
            admin.PostBack(new Dictionary<string, string> { ["__EVENTARGUMENT"] = "Page$2" }, "QuarResultsDisplay$malwareResultsTab$grdMalwareResults");
            Assert.Contains("<td>" + virus + "</td><td>Virus scanning engines</td>", admin.Html);
        }
    }
}
