using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using MEC.Server.Quarantine;
using Mono.Data.Sqlite;
using Xunit;

namespace MEC.Tests
{
    /// <summary>The server of ServerFixture with two quarantined items: a spam and a malware one.</summary>
    public sealed class SearchPageFixture : IDisposable
    {
        /// <summary>
        /// The fixture owns its own server, so these tests see only the two items added below.
        /// </summary>
        public readonly ServerFixture Server = new ServerFixture();

        public SearchPageFixture()
        {
            // The search tests rely on these values: sender "offers", subject "Cheap" and reason
            // "Keyword checking".
            Add("offers@spam.example", "Cheap watches", new QuarItem { Module = QuarItem.Spam, PlugInId = 3, Reason = "Keyword checking: watches" });
            // Sender "friend", subject "Invoice" and reason "Virus" make this the one malware
            // item; plug-in 4 is also its parent.
            Add("friend@outside.example", "Invoice attached", new QuarItem { Module = QuarItem.Malware, PlugInId = 4, ParentPlugInId = 4, Reason = "Virus found: EICAR-Test" });
        }

        private void Add(string from, string subject, QuarItem item)
        {
            string eml = "From: <" + from + ">\r\nTo: <jsmith@landetro.local>, <jdoe@landetro.local>\r\nSubject: " + subject
                + "\r\nMessage-ID: <" + Guid.NewGuid().ToString("N") + "@test>\r\n\r\nBody.\r\n";
            new QuarItemStore(Server.Root).Add(Encoding.ASCII.GetBytes(eml), item, null);
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }

    /// <summary>
    /// The search pages (NewSearch.aspx, QuarResults.aspx) through the site that setup/web.sh serves,
    /// signed in as a domain administrator, against the server of the fixture.
    /// </summary>
    [Collection("Registry")]
    public class SearchPageTests : IClassFixture<SearchPageFixture>
    {
        private readonly SearchPageFixture fixture;
        private readonly SiteClient admin = new SiteClient("jsmith");

        public SearchPageTests(SearchPageFixture fixture)
        {
            this.fixture = fixture;
        }

        private static Dictionary<string, string> Form(params string[] pairs)
        {
            var form = new Dictionary<string, string>();
            // Arguments alternate name and value; an odd count runs past the end of the array.
            for (int i = 0; i < pairs.Length; i += 2)
                form[pairs[i]] = pairs[i + 1];
            return form;
        }

        /// <summary>The search-folder counts (malware, spam) of the folder, after the count timer is done; null if not listed.</summary>
        private string Counts(string folder)
        {
            admin.Get("NewSearch.aspx?quicksearch=true");
            // Counts arrive by timer postbacks, polled every 500 ms for at most 20 × 500 ms = 10
            // s.
            for (int i = 0; i < 20 && admin.Html.Contains("Counting..."); i++)
            {
                Thread.Sleep(500);
                admin.PostBack(Form(), "SearchFolderGrid$tmrCountSearchFolders");
            }
            // The folder name goes into the pattern unescaped; group 1 is the malware count and
            // group 2 the spam count.
            Match row = Regex.Match(admin.Html, ">" + folder + "</a></td><td>(\\d+)</td><td>(\\d+)</td>");
            // Null shows that the folder is no longer listed.
            return row.Success ? row.Groups[1].Value + "/" + row.Groups[2].Value : null;
        }

        private static string Field(string html, string name)
        {
            string input = Regex.Match(html, "<input[^>]*name=\"" + Regex.Escape(name) + "\"[^>]*>").Value;
            // This gives an empty string when the field or its value attribute is absent.
            return Regex.Match(input, "value=\"([^\"]*)\"").Groups[1].Value;
        }

        [Fact]
        public void SearchFolderCreatedEditedAndDeletedThroughTheForm()
        {
            // a browser refuses to post the form without a folder name
            var browser = new SiteClient("jsmith") { UserAgent = "Mozilla/5.0 (X11; Linux x86_64; rv:120.0) Gecko/20100101 Firefox/120.0" };
            Assert.Contains("onsubmit=\"javascript:return window.WebForm_OnSubmit();\"", browser.Get("NewSearch.aspx"));
            Assert.Matches("reqValSeachFolderName.controltovalidate = \"txtSearchFolderName\";\\s*reqValSeachFolderName.errormessage = \"Enter a name for the search folder.\"", browser.Html);

            admin.Get("NewSearch.aspx");
            // The sender "offers" matches only the spam item, which gives 0/1.
            admin.PostBack(Form("ddlSearchFor", "any", "txtSearchFolderName", "Offers", "txtSender", "offers", "btnCreateSearchFolder", "Create search folder"));
            Assert.Contains("parent.AddSearchFolder('Offers'", admin.Html);
            // The new folder id comes from the address the form redirected to.
            string id = Regex.Match(admin.Url, "SpamFilterID=([^&]+)").Groups[1].Value;
            Assert.Equal("0/1", Counts("Offers"));

            admin.Get("newsearch.aspx?Edit=true&MalwareFilterID=" + id + "&SpamFilterID=" + id);
            Assert.Equal("Offers", Field(admin.Html, "txtSearchFolderName"));
            // The sender is cleared and the subject "Invoice" is set, so the folder now holds the
            // malware item only (1/0).
            admin.PostBack(Form("txtSearchFolderName", "Invoices", "txtSender", "", "txtTextInSubject", "Invoice", "btnUpdate", "Update"));
            Assert.Contains("parent.EditSearchFolder('Invoices')", admin.Html);
            Assert.Equal("1/0", Counts("Invoices"));

            admin.Get("QuarResults.aspx?FolderName=Invoices&SpamFilterID=" + id + "&MalwareFilterID=" + id);
            admin.PostBack(Form("QuarResultsDisplay$btnDeleteSearchFolder", "Delete search folder"));
            Assert.Contains("parent.DeleteSelectedSearchFolder()", admin.Html);
            Assert.Null(Counts("Invoices"));
        }

        [Fact]
        public void SourceRefillsThePlugInList()
        {
            // Mode 3 gives item sources to pick, and the end of the test sets mode 0 back.
            ExchangeMode(3);
            admin.Get("NewSearch.aspx");
            Assert.Contains("value=\"4\">Virus", admin.Html);
            // no plug-in of the Exchange store has a parent plug-in here
            admin.PostBack(Form("ddlItemSource", "VSAPI"), "ddlItemSource");
            Assert.DoesNotContain("value=\"4\">Virus", admin.Html);
            admin.PostBack(Form("ddlItemSource", "Gateway"), "ddlItemSource");
            Assert.Contains("value=\"4\">Virus", admin.Html);
            Assert.DoesNotContain("name=\"ddlMalwareItemDirection\" disabled", admin.Html);
            ExchangeMode(0);
        }

        /// <summary>Sets the Exchange mode of the configuration (0: stand-alone, no item sources to pick).</summary>
        private void ExchangeMode(int mode)
        {
            // The configuration is a SQLite file, although it is named .mdb.
            using (var conn = new SqliteConnection("Data Source=" + Path.Combine(fixture.Server.Root, "Antispam", "config.mdb")))
            using (var cmd = new SqliteCommand("UPDATE tb_exchenv SET modexch = @mode", conn))
            {
                cmd.Parameters.AddWithValue("@mode", mode);
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        [Fact]
        public void QuickSearchResultsSavedAsFolderAndBackToSearch()
        {
            admin.Get("NewSearch.aspx?quicksearch=true");
            // "Cheap" matches the spam subject only.
            admin.PostBack(Form("ddlSearchFor", "any", "txtTextInSubject", "Cheap", "btnQuickSearch", "Search"));
            Assert.Contains("FromQuickSearch=true", admin.Url);
            Assert.Contains(">Malware and content(0)<", admin.Html);
            Assert.Contains(">Spam(1)<", admin.Html);
            Assert.Contains("<span id=\"QuarResultsDisplay_lblMessageLabel\"></span>", admin.Html); // no centralized-quarantine banner on a stand-alone server
            Assert.DoesNotContain("QuarResultsDisplay$btnDeleteSearchFolder", admin.Html);

            admin.PostBack(Form("QuarResultsDisplay$txtSearchFolderName", "Cheap", "QuarResultsDisplay$btnSaveSearchFolder", "Save"));
            Assert.Contains("parent.AddSearchFolder('Cheap'", admin.Html);
            Assert.Equal("0/1", Counts("Cheap"));

            admin.Get("QuarResults.aspx?FromQuickSearch=true");
            admin.PostBack(Form("QuarResultsDisplay$btnBackToSearch", "Back to search"));
            // The redirect address may differ in case.
            Assert.Contains("newsearch.aspx?quicksearch=true", admin.Url, StringComparison.OrdinalIgnoreCase);
        }

        [Theory]
        [InlineData("any", "txtSender", "friend", "Malware and content(1)", "Spam(0)")]
        [InlineData("spam", "txtSender", "offers", null, "Spam(1)")]
        [InlineData("malware", "txtMalwareQuarReason", "Virus", "Malware and content(1)", null)]
        [InlineData("malware", "ddlMalwareFilter", "11", "Malware and content(0)", null)]
        [InlineData("any", "txtRecipient", "nobody", "Malware and content(0)", "Spam(0)")]
        public void QuickSearchSelectsTheItemsOfTheForm(string searchFor, string field, string value, string malwareTab, string spamTab)
        {
            admin.Get("NewSearch.aspx?quicksearch=true");
            admin.PostBack(Form("ddlSearchFor", searchFor, field, value, "btnQuickSearch", "Search"));
            // Only the tabs of the kinds searched for are rendered.
            string tabs = Regex.Match(admin.Html, "RadTabStripResults\"[^>]*>(.*?)</div>", RegexOptions.Singleline).Groups[1].Value;
            Assert.Equal(malwareTab != null, tabs.Contains(">" + malwareTab + "<"));
            Assert.Equal(spamTab != null, tabs.Contains(">" + spamTab + "<"));
            // Each rendered tab ends in a link or bold tag, so the tag count equals the number of
            // tabs.
            Assert.Equal((malwareTab != null ? 1 : 0) + (spamTab != null ? 1 : 0), Regex.Matches(tabs, "</(a|b)>").Count);
        }
    }
}
