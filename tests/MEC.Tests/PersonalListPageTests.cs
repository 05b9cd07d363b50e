using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using MEC.Sid;
using Xunit;

namespace MEC.Tests
{
    /// <summary>
    /// The configuration server (as ServerFixture starts it) with jdoe a basic user and both
    /// personal lists switched on.
    /// </summary>
    public sealed class PersonalListFixture : IDisposable
    {
        /// <summary>
        /// A server of its own, started with this fixture and disposed with it.
        /// </summary>
        private readonly ServerFixture server = new ServerFixture();

        public PersonalListFixture()
        {
            SiteClient.AddBasicUser("jdoe", true);
        }

        public void Dispose()
        {
            server.Dispose();
        }
    }

    /// <summary>
    /// jdoe's personal allowed and blocked lists on pwlbl.aspx, as served by setup/web.sh.
    /// </summary>
    [Collection("Registry")]
    public class PersonalListPageTests : IClassFixture<PersonalListFixture>
    {
        /// <summary>
        /// Control ids of each list, so every test runs the same steps on either list by picking
        /// the dictionary.
        /// </summary>
        private static readonly Dictionary<string, string> AllowList = new Dictionary<string, string>
        {
            ["text"] = "TxtAddEmailWl", ["add"] = "BtnAddEmailWl", ["update"] = "BtnWhiteListUpdate", ["delete"] = "BtnWhiteListDelete",
            ["deleteAll"] = "btnWhiteListDeleteAll", ["label"] = "lbWhiteListError", ["grid"] = "grdRulesPersonalWhitelist",
            ["check"] = "chkIsPersonalEnabledWhitelist", ["file"] = "FuWhiteList", ["import"] = "BtnAddWhiteList",
            ["timer"] = "TmrWhitelistUploadStatus", ["export"] = "BtnExportWhiteList", ["exportFile"] = "AllowedList.txt"
        };

        private static readonly Dictionary<string, string> BlockList = new Dictionary<string, string>
        {
            ["text"] = "TxtAddEmailBl", ["add"] = "BtnAddEmailBl", ["update"] = "BtnBlockListUpdate", ["delete"] = "BtnBlockLstDelete",
            ["deleteAll"] = "btnBlockListDeleteAll", ["label"] = "lbErrorBlockList", ["grid"] = "grdRulesPersonalBlocklist",
            ["check"] = "chkIsPersonalEnabledBlocklist", ["file"] = "FuBlackList", ["import"] = "btnAddBlackList",
            ["timer"] = "TmrBlocklistUploadStatus", ["export"] = "BtnExportBlackList", ["exportFile"] = "BlockList.txt"
        };

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void EntriesAddedReplacedDeletedAndDeletedAll(bool block)
        {
            var list = block ? BlockList : AllowList;
            var page = new SiteClient("jdoe");
            page.Get("pwlbl.aspx");
            // A fresh page has no upload-status timer on.
            Assert.Empty(TimersOn(page));
            page.PostBack(new Dictionary<string, string> { [list["text"]] = "a@partner.example", [list["add"]] = "Add" });
            page.PostBack(new Dictionary<string, string> { [list["text"]] = "b@partner.example", [list["add"]] = "Add" });
            // An invalid address is refused with a message on the list's label.
            page.PostBack(new Dictionary<string, string> { [list["text"]] = "not an address", [list["add"]] = "Add" });
            Assert.Equal("The email address is not valid.", Label(page, list));
            Assert.Contains("a@partner.example", Listed(page, list));
            Assert.Contains("b@partner.example", Listed(page, list));

            page.PostBack(new Dictionary<string, string>
                { [list["text"]] = "c@partner.example", [list["update"]] = "Replace selected", [list["grid"] + "$sel"] = Row(page, list, "b@partner.example").Groups[2].Value });
            Assert.DoesNotContain("b@partner.example", Listed(page, list));
            Assert.Contains("c@partner.example", Listed(page, list));

            page.PostBack(new Dictionary<string, string> { [list["delete"]] = "Delete checked", [Row(page, list, "a@partner.example").Groups[1].Value] = "on" });
            // Only this test's addresses count; the list is jdoe's in every test of this class.
            Assert.Equal(new[] { "c@partner.example" }, Listed(page, list).Where(e => e.EndsWith("@partner.example")));

            // Delete all runs in the background; the page's status timer reports its end.
            page.PostBack(new Dictionary<string, string> { [list["deleteAll"]] = "Delete all" });
            Assert.Equal("Deleting all entries...", Label(page, list));
            Assert.Equal(new[] { AllowList["timer"] }, TimersOn(page));
            // Polls up to 10 s (20 × 500 ms) until the label is empty.
            for (int i = 0; i < 20 && Label(page, list) != ""; i++)
            {
                Thread.Sleep(500);
                page.PostBack(new Dictionary<string, string>(), AllowList["timer"]);
            }
            Assert.Empty(Listed(page, list));
            Assert.Empty(TimersOn(page));
        }

        [Fact]
        public void DeletingTheLastPagesRowsShowsThePageBefore()
        {
            var page = new SiteClient("jdoe");
            page.Get("pwlbl.aspx");
            // The list is emptied first, so the page counts below are exact.
            page.PostBack(new Dictionary<string, string> { [AllowList["deleteAll"]] = "Delete all" });
            for (int i = 0; i < 20 && Label(page, AllowList) != ""; i++, Thread.Sleep(500))
                page.PostBack(new Dictionary<string, string>(), AllowList["timer"]);
            // Twelve entries: ten on the grid's first page, two on the second.
            for (int i = 0; i < 12; i++)
                page.PostBack(new Dictionary<string, string> { [AllowList["text"]] = "p" + i + "@page.example", [AllowList["add"]] = "Add" });
            // "Page$1" is the second page; page indexes start at 0.
            page.PostBack(new Dictionary<string, string> { ["__EVENTARGUMENT"] = "Page$1" }, AllowList["grid"]);
            Assert.Equal(2, Listed(page, AllowList).Count);

            page.PostBack(new Dictionary<string, string> { [AllowList["delete"]] = "Delete checked",
                [Row(page, AllowList, Listed(page, AllowList)[0]).Groups[1].Value] = "on", [Row(page, AllowList, Listed(page, AllowList)[1]).Groups[1].Value] = "on" });
            // With the last page emptied, the grid shows the ten rows of the page before.
            Assert.Equal(10, Listed(page, AllowList).Count);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DeletingAnEntryAnotherPageDeletedIsReported(bool block)
        {
            var list = block ? BlockList : AllowList;
            var first = new SiteClient("jdoe");
            first.Get("pwlbl.aspx");
            first.PostBack(new Dictionary<string, string> { [list["text"]] = "gone@partner.example", [list["add"]] = "Add" });
            var second = new SiteClient("jdoe");
            second.Get("pwlbl.aspx");
            // The checkbox name is taken before the first page deletes the entry, so the second
            // page posts a stale row.
            string check = Row(second, list, "gone@partner.example").Groups[1].Value;
            first.PostBack(new Dictionary<string, string> { [list["delete"]] = "Delete checked", [check] = "on" });
            Assert.DoesNotContain("gone@partner.example", Listed(first, list));

            second.PostBack(new Dictionary<string, string> { [list["delete"]] = "Delete checked", [check] = "on" });
            Assert.Equal("The email addresses could not be deleted.", Label(second, list));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ImportedTextFileAddsValidLinesWithProgress(bool block)
        {
            var list = block ? BlockList : AllowList;
            var page = new SiteClient("jdoe");
            page.Get("pwlbl.aspx");
            page.PostBack(new Dictionary<string, string> { [list["import"]] = "Import" }, null,
                new[] { list["file"], "senders.txt", "one@import.example\r\nnot an address\r\ntwo@import.example\r\n" });
            Assert.Equal(new[] { list["timer"] }, TimersOn(page));
            // The page's URL gains Import= when the import ends.
            for (int i = 0; i < 20 && !page.Url.Contains("Import="); i++)
            {
                Thread.Sleep(500);
                page.PostBack(new Dictionary<string, string>(), list["timer"]);
            }
            Assert.Equal("The last import added 2 items.", Label(page, list));
            Assert.Contains("one@import.example", Listed(page, list));
            Assert.Contains("two@import.example", Listed(page, list));
            Assert.DoesNotContain("not an address", Listed(page, list));
            Assert.Empty(TimersOn(page));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ExportedListIsTextAttachment(bool block)
        {
            var list = block ? BlockList : AllowList;
            var page = new SiteClient("jdoe");
            page.Get("pwlbl.aspx");
            page.PostBack(new Dictionary<string, string> { [list["text"]] = "kept@export.example", [list["add"]] = "Add" });
            // The export answers with the list's text instead of the page.
            string text = page.PostBack(new Dictionary<string, string> { [list["export"]] = "Export" });
            Assert.StartsWith("text/plain", page.Headers["Content-Type"]);
            Assert.Equal("attachment; filename=" + list["exportFile"], page.Headers["content-disposition"]);
            Assert.Contains("kept@export.example", text.Split('\n').Select(l => l.Trim()));
            Assert.DoesNotContain("<html", text);
        }

        private static string Label(SiteClient page, Dictionary<string, string> list)
        {
            return Regex.Match(page.Html, "id=\"" + list["label"] + "\">([^<]*)<").Groups[1].Value;
        }

        /// <summary>The upload-status timers the page switches on.</summary>
        private static List<string> TimersOn(SiteClient page)
        {
            // Each timer the page switches on is written as JSON with enabled true and a 2000 ms
            // interval.
            return Regex.Matches(page.Html, "\\{\"enabled\":true,\"interval\":2000,\"uniqueID\":\"(\\w+)\"\\}").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
        }

        /// <summary>The addresses the list's grid shows.</summary>
        private static List<string> Listed(SiteClient page, Dictionary<string, string> list)
        {
            string grid = Regex.Match(page.Html, "<div id=\"" + list["grid"] + "\">.*?</table>", RegexOptions.Singleline).Value;
            // Every grid row starts with a cell holding jdoe's SID, then the address.
            return Regex.Matches(grid, "<td>" + GetSId.GetSID("jdoe") + "</td><td>([^<]*)</td>").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
        }

        /// <summary>An address's row: the name of its checkbox (1) and its selection value (2).</summary>
        private static Match Row(SiteClient page, Dictionary<string, string> list, string email)
        {
            // A row holds the delete checkbox, whose name ends in the list's check id, then the
            // selection checkbox with its numeric value, another cell, and the address.
            return Regex.Match(page.Html, "name=\"([^\"]*\\$" + list["check"] + ")\" /></td><td><input type=\"checkbox\" name=\"[^\"]*\" value=\"(\\d+)\" /></td><td>[^<]*</td><td>" + Regex.Escape(email) + "</td>");
        }
    }
}
