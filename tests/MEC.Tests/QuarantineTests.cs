using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using ContentSecurity.ML.Quar;
using ContentSecurity.ML.Quar.Base;
using ContentSecurity.ML.QSS;
using MailEssentials.ControlLists;
using MEC.Configuration.Base;
using MEC.ML.QuarFilterManager;
using MEC.Server.Quarantine;
using Xunit;

namespace MEC.Tests
{
    /// <summary>
    /// The quarantine jobs through the running server (RemotingActivator), as the web site and the
    /// configuration server call them; items are put in as the scanning engine does. Released mail
    /// goes to the SMTP sink of setup/smtpsink.sh.
    /// </summary>
    [Collection("Registry")]
    public class QuarantineTests : IClassFixture<ServerFixture>
    {
        internal const string Sink = "/var/spool/mec-smtpsink";
        private readonly ServerFixture server;
        /// <summary>
        /// xunit builds a new instance for each test, so every test gets fresh proxies to the
        /// running server.
        /// </summary>
        private readonly IQuar quar = (IQuar)new RemotingActivator().GetObject(typeof(IQuar));
        private readonly IQuarantineStore store = (IQuarantineStore)new RemotingActivator().GetObject(typeof(IQuarantineStore));

        public QuarantineTests(ServerFixture server)
        {
            this.server = server;
        }

        /// <summary>Quarantines a new message (with an attachment) for two recipients; returns its id.</summary>
        private string Add(string module, string server, out string msgId, int plugIn = 3)
        {
            // A fresh Message-ID for each call lets Released pick out this message even though the
            // sink keeps the mail of every earlier test.
            msgId = Guid.NewGuid().ToString("N") + "@test";
            // Two recipients, so approving or deleting for one user leaves the item in place for
            // the other.
            string eml = "From: <sender@spam.example>\r\nTo: <jsmith@landetro.local>, <jdoe@landetro.local>\r\nSubject: Cheap watches\r\nMessage-ID: <" + msgId + ">\r\n"
                + "MIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=b\r\n\r\n--b\r\nContent-Type: text/plain\r\n\r\nBuy now.\r\n"
                + "--b\r\nContent-Type: application/octet-stream\r\nContent-Disposition: attachment; filename=\"x.exe\"\r\n\r\nMZ\r\n--b--\r\n";
            var item = new QuarItem { Module = module, PlugInId = plugIn, Reason = "test", ServerName = server };
            // The item goes straight into the store under the fixture root, without the server's
            // scanning path.
            return new QuarItemStore(this.server.Root).Add(Encoding.ASCII.GetBytes(eml), item, null);
        }

        /// <summary>The message the SMTP sink received that holds this text, or null.</summary>
        internal static string Released(string text)
        {
            // FirstOrDefault gives null when no file holds the text, which is how a test proves a
            // message was not released.
            return Directory.GetFiles(Sink, "*.eml").Select(File.ReadAllText).FirstOrDefault(m => m.Contains(text));
        }

        private QuarItemProps[] Select(QuarComplexFilter itemFilter, FilterDefinitionXML spamFilter)
        {
            // With no spam filter, SpamFilterDefString stays null and only the item filter
            // selects.
            var filterDef = new QuarFilterDef { SpamFilterDefString = spamFilter == null ? null : FilterDefinitionXML.Serialize(spamFilter) };
            itemFilter?.SaveToFilterDef(filterDef);
            // Only the first page is read, so each test keeps its result set small by filtering on
            // a server name of its own.
            return ((IQuarSnapshot)store.getQuarFilterManager().getQuarSnapShotFromFilter(filterDef, null, 0)).GetPage(1);
        }

        [Fact]
        public void ListsThroughQuickSearchAndFolderFilter()
        {
            // A unique server name keeps the other tests' items out of this test's results.
            string server = Guid.NewGuid().ToString("N");
            string spam = Add(QuarItem.Spam, server, out _);
            string malware = Add(QuarItem.Malware, server, out _);

            // Both items match the sender pattern, yet the spam XML filter returns only the spam
            // item.
            IQuarSnapshot snapshot = new FilterManager().GetSnapshotWithXML(FilterDefinitionXML.Serialize(new FilterDefinitionXML { ServerName = server, Sender = "sender@*" }), 10);
            var folder = new QuarComplexFilter(EXPRESSIONOPERATORS.and);
            folder.addCondition(new QuarSimpleFilter("ItemServerName", FILTEROPERATORS.equal, server));
            var either = new QuarComplexFilter(EXPRESSIONOPERATORS.or);
            either.addCondition(new QuarSimpleFilter("ItemSubject", FILTEROPERATORS.beginsWith, "no such subject"));
            // The subject branch never matches, so ThreatDetail alone decides. Equal ignores case
            // (see SimpleFilterOperators), and only the malware item is selected.
            either.addCondition(new QuarSimpleFilter("ThreatDetail", FILTEROPERATORS.equal, "TEST"));
            folder.addCondition(either);

            Assert.Equal(new[] { spam }, snapshot.GetPage(1).Select(p => p.ID));
            Assert.Equal(new[] { malware }, Select(folder, null).Select(p => p.ID));
        }

        [Fact]
        public void ApproveReleasesToTheSinkAndLeavesTheStore()
        {
            string id = Add(QuarItem.Spam, "approve", out string msgId);
            object result;
            // The count is taken first because earlier tests leave items in the same store; only
            // the difference is checked.
            quar.ExecCommand("quarinfo", null, null, out result);
            int before = ((IQuarInfo)result).GetNumberItems();
            Stream data = null;
            quar.GetItemData(id, ref data);
            Assert.Contains(msgId, new StreamReader(data).ReadToEnd());

            // Approving for one user releases to that user only; the other recipient stays on the
            // item.
            Assert.True(quar.ExecCommand("approveuser", id, quar.GetUserId("jsmith@landetro.local"), out result));
            Assert.Equal("jdoe@landetro.local", quar.GetQuarItemProps(id).Recipients);
            // The sink writes the envelope recipients into an X-Sink-To header.
            Assert.Contains("X-Sink-To: <jsmith@landetro.local>\r\n", Released(msgId));
            Assert.True(quar.ExecCommand("approveall", id, null, out result));
            quar.ExecCommand("quarinfo", null, null, out result);

            Assert.Null(quar.GetQuarItemProps(id));
            // The item is counted once, and it leaves the count only when approveall removes it,
            // not on the per-user approval.
            Assert.Equal(before - 1, ((IQuarInfo)result).GetNumberItems());
            // A second approveall on an id that is gone returns false.
            Assert.False(quar.ExecCommand("approveall", id, null, out result));
        }

        [Fact]
        public void DeleteRemovesForOneUserThenAll()
        {
            string id = Add(QuarItem.Spam, "delete", out string msgId);
            object result;

            // The list holds the item id followed by the id of the user whose copy is deleted.
            Assert.True(quar.ExecCommand("deleteformultipleuser", id, new List<string> { id, quar.GetUserId("jdoe@landetro.local") }, out result));
            Assert.Equal("jsmith@landetro.local", quar.GetQuarItemProps(id).Recipients);
            Assert.True(quar.DeleteQuarItem(id, null));
            Assert.Null(quar.GetQuarItemProps(id));
            // Deleting an id that is no longer stored returns false.
            Assert.False(quar.DeleteQuarItem(id, null));
            // Deleting never sends mail to the sink.
            Assert.Null(Released(msgId));
        }

        [Fact]
        public void ApproveSenderAllowsTheSenderAndReleases()
        {
            string id = Add(QuarItem.Spam, "sender", out string msgId);
            object result = null;

            Assert.True(quar.ExecCommand("approvesender", "sender@spam.example", id, "sender@spam.example", ref result));
            var allowList = new CDBFactory().GetGlobalWhitelistDB();
            // The allow list is read from the Data folder under the fixture root, where the server
            // wrote it.
            allowList.Init(Path.Combine(server.Root, "Data"));

            Assert.Contains(allowList.GetAllGlobalWhitelist(), e => e.Email == "sender@spam.example");
            Assert.NotNull(Released(msgId));
            Assert.Null(quar.GetQuarItemProps(id));
        }

        [Fact]
        public void SearchFolderSaveLoadPurge()
        {
            IQuarFilterManager manager = store.getQuarFilterManager();
            string id = Guid.NewGuid().ToString();
            IQuarFilterDef filterDef;
            manager.createFilterDefForMEC(out filterDef, id);
            filterDef.FilterDisplayName = "Watches";
            filterDef.SpamFilterDefString = FilterDefinitionXML.Serialize(new FilterDefinitionXML { Subject = "cheap*" });
            manager.saveFilterDef(filterDef);

            IQuarFilterDef loaded;
            manager.loadFilterDef(id, out loaded);
            Hashtable list;
            manager.getFilterDefList(out list);
            Assert.Equal("cheap*", FilterDefinitionXML.Deserialize(loaded.SpamFilterDefString).Subject);
            // Custom folders of other tests are filtered out, and the names are sorted because
            // Hashtable order is undefined.
            Assert.Equal(new[] { "All Items", "This Week", "Today", "Watches", "Yesterday" },
                list.Values.Cast<QuarFilterDef>().Where(f => f.SysFilter || f.FilterId == id).Select(f => f.FilterDisplayName).OrderBy(n => n));

            manager.purgeFilterDef(id);
            manager.loadFilterDef(id, out loaded);
            Assert.Null(loaded);
        }

        [Fact]
        public void FolderCountsOfDefaultAndCustomFolders()
        {
            IQuarFilterManager manager = store.getQuarFilterManager();
            string server = Guid.NewGuid().ToString("N");
            Add(QuarItem.Spam, server, out _);
            Add(QuarItem.Malware, server, out _);
            IQuarFilterDef filterDef;
            // The folder id is the server name, so it can be found in the count results.
            manager.createFilterDefForMEC(out filterDef, server);
            filterDef.FilterDisplayName = server;
            filterDef.SpamFilterDefString = FilterDefinitionXML.Serialize(new FilterDefinitionXML { ServerName = server });
            manager.saveFilterDef(filterDef);
            var custom = new List<SearchFolderCount>();
            var defaults = new List<SearchFolderCount>();

            var counter = new FilterManager();
            // Counting runs in the background; readiness is polled every 100 ms, for at most 100 ×
            // 100 ms = 10 s.
            counter.TriggerFullFolderCount(ref custom, ref defaults);
            for (int i = 0; i < 100 && !new FilterManager().IsFolderCounterReady(ref custom, ref defaults); i++)
                Thread.Sleep(100);

            SearchFolderCount folder = custom.Single(f => f.FolderID == server);
            // The folder is defined by a spam XML filter, so it counts the spam item and not the
            // malware one.
            Assert.Equal(new[] { 1, 0 }, new[] { folder.SpamCount, folder.MalwareCount });
            SearchFolderCount today = defaults.Single(f => f.FolderID == "today");
            // At least one of each, because the today folder also counts items of other tests.
            Assert.True(today.SpamCount >= 1 && today.MalwareCount >= 1);
        }

        /// <summary>
        /// The item has subject "Cheap watches" and plug-in 10 and was delivered yesterday at noon.
        /// Equal ignores case, exactMatch does not, and beginsWith matches only at the start.
        /// </summary>
        [Theory]
        [InlineData("ItemSubject", FILTEROPERATORS.beginsWith, "cheap", true)]
        [InlineData("ItemSubject", FILTEROPERATORS.beginsWith, "watches", false)]
        [InlineData("ItemSubject", FILTEROPERATORS.equal, "CHEAP WATCHES", true)]
        [InlineData("ItemSubject", FILTEROPERATORS.exactMatch, "CHEAP WATCHES", false)]
        [InlineData("ItemSubject", FILTEROPERATORS.exactMatch, "Cheap watches", true)]
        [InlineData("ItemDisplayDstAddr", FILTEROPERATORS.beginsWith, "jdoe@", true)]
        [InlineData("ThreatDetail", FILTEROPERATORS.equal, "null", false)]
        [InlineData("ThreatPlugInId", FILTEROPERATORS.greaterEqual, "9", true)]
        [InlineData("ThreatPlugInId", FILTEROPERATORS.less, "10", false)]
        [InlineData("ItemDeliveryDatePart", FILTEROPERATORS.equal, "#yesterday", true)]
        [InlineData("ItemDeliveryDatePart", FILTEROPERATORS.less, "#today", true)]
        [InlineData("ItemDeliveryDatePart", FILTEROPERATORS.greaterEqual, "#today", false)]
        [InlineData("ItemDeliveryDatePart", FILTEROPERATORS.greaterEqual, "#-1", true)]
        [InlineData("ItemDeliveryTime", FILTEROPERATORS.less, "#yesterday", false)]
        public void SimpleFilterOperators(string prop, FILTEROPERATORS op, string value, bool selected)
        {
            string server = Guid.NewGuid().ToString("N");
            string id = Add(QuarItem.Malware, server, out _, 10);
            var items = new QuarItemStore(this.server.Root);
            QuarItem item = items.Get(id);
            // Noon, so the delivery time sits well away from either day boundary.
            item.Delivered = DateTime.Today.AddDays(-1).AddHours(12);
            items.Save(item);
            var filter = new QuarComplexFilter(EXPRESSIONOPERATORS.and);
            filter.addCondition(new QuarSimpleFilter("ItemServerName", FILTEROPERATORS.equal, server));
            filter.addCondition(new QuarSimpleFilter(prop, op, value));

            // The unique server name leaves at most this one item to select.
            Assert.Equal(selected, Select(filter, null).Length == 1);
        }

        [Fact]
        public void RelativeDaysStartWhereTheyName()
        {
            DateTime today = DateTime.Today;
            // Sunday is 0 in DayOfWeek. On a Wednesday (3), "#thisweek2" goes back (3+6)%7 = 2
            // days to Monday and "#thisweek3" goes back (3+5)%7 = 1 day to Tuesday; on a Monday,
            // "#thisweek3" goes back 6 days.
            var starts = new Dictionary<string, DateTime>
            {
                { "#today", today }, { "#yesterday", today.AddDays(-1) }, { "#-3", today.AddDays(-3) },
                { "#thisweek2", today.AddDays(-(((int)today.DayOfWeek + 6) % 7)) },
                { "#thisweek3", today.AddDays(-(((int)today.DayOfWeek + 5) % 7)) },
                { "#thismonth", new DateTime(today.Year, today.Month, 1) }
            };
            var items = new QuarItemStore(server.Root);
            foreach (var start in starts)
            {
                // Each start value gets a server name of its own, so its pair of items is selected
                // alone.
                string name = Guid.NewGuid().ToString("N");
                // one item on the first day the value names, one on the day before
                foreach (DateTime day in new[] { start.Value, start.Value.AddDays(-1) })
                {
                    QuarItem item = items.Get(Add(QuarItem.Malware, name, out _));
                    item.Delivered = day.AddHours(1);
                    items.Save(item);
                }
                var filter = new QuarComplexFilter(EXPRESSIONOPERATORS.and);
                filter.addCondition(new QuarSimpleFilter("ItemServerName", FILTEROPERATORS.equal, name));
                filter.addCondition(new QuarSimpleFilter("ItemDeliveryDatePart", FILTEROPERATORS.greaterEqual, start.Key));

                // Only the item on the named day is selected: greaterEqual includes that day from
                // midnight and excludes the day before.
                Assert.Equal(new[] { start.Value.AddHours(1) }, Select(filter, null).Select(p => p.Received));
            }
        }

        [Fact]
        public void SpamFilterDateRangeRecipientsAndPlugin()
        {
            string server = Guid.NewGuid().ToString("N");
            var items = new QuarItemStore(this.server.Root);
            QuarItem old = items.Get(Add(QuarItem.Spam, server, out _, 5));
            old.Delivered = DateTime.Today.AddDays(-10);
            items.Save(old);
            string recent = Add(QuarItem.Spam, server, out _, 3);

            // A CustomDateRange of -7 covers the last seven days, which leaves out the item ten
            // days old.
            Assert.Equal(new[] { recent }, Select(null, new FilterDefinitionXML { ServerName = server, CustomDateRange = -7 }).Select(p => p.ID));
            // With UseCustomDateRange, the range from day -11 to day -9 takes in only the item ten
            // days old.
            Assert.Equal(new[] { old.Id }, Select(null, new FilterDefinitionXML { ServerName = server, UseCustomDateRange = true, StartDate = DateTime.Today.AddDays(-11), EndDate = DateTime.Today.AddDays(-9) }).Select(p => p.ID));
            // The recipient pattern matches regardless of case, and plug-in 5 picks the older
            // item.
            Assert.Equal(new[] { old.Id }, Select(null, new FilterDefinitionXML { ServerName = server, Plugin = "5", Recipients = { "JDOE@*" } }).Select(p => p.ID));
            Assert.Empty(Select(null, new FilterDefinitionXML { ServerName = server, Recipients = { "nobody@*" } }));
        }
    }
}
