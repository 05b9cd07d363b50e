using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MEC.Configuration;
using MEC.Configuration.Base;
using MEC.Configuration.ConfigurationSchema;
using MEC.ConfigurationServices;
using MEC.QAS;
using MessageQueue;
using ML.Svc;
using Mono.Data.Sqlite;
using Xunit;

namespace MEC.Tests
{
    /// <summary>
    /// The monitoring plug-in's dashboard log, stored by the running configuration server.
    /// </summary>
    [Collection("Registry")]
    public class MonitoringTests : IClassFixture<ServerFixture>, IServiceHost
    {
        private readonly ServerFixture server;
        private readonly MonitoringActivity activity;
        private readonly MonitoringActivityThread thread;
        private readonly List<MonitoringActivityErrorEnum> logged = new List<MonitoringActivityErrorEnum>();

        public MonitoringTests(ServerFixture server)
        {
            this.server = server;
            // The server's configuration on the fixture root makes the plug-in write the
            // emaillog.db that Log reads.
            ConfigurationService.CreateInstance().Init(server.Root);
            activity = new MonitoringActivity(this, new FolderQueue(ServicesTests.NewFolder("queue")));
            // This class is the service host, so the plug-in's errors land in logged through
            // LogException.
            thread = new MonitoringActivityThread(activity, new ReaderWriterLock(), new ManualResetEvent(false), this);
        }

        public void LogException(string pluginName, Exception exception)
        {
            // Only the error code is kept; the tests compare the sequence of codes.
            logged.Add(((MonitoringActivityException)exception).Error);
        }

        [Fact]
        public void QueuedMessagesLoggedAndOutgoingMarkedSignedOnItsDkimReport()
        {
            var queue = new FolderQueue(ServicesTests.NewFolder("queue"));
            var plugin = new MonitoringActivity(this, queue);
            string id = Guid.NewGuid().ToString(), unique = Guid.NewGuid().ToString();
            queue.Send(Message(id, SCANRESULT.CLEAN, ItemSchema.PROPID_ItemScanDirection, (int)SCANDIRECTION.OUTGOING, ItemSchema.PROPID_ItemUniqueEmailId, unique,
                ItemSchema.PROPID_ItemAddrTo, "smtp:Partner@Example.com", ItemSchema.PROPID_ItemAddrCc, "jdoe@landetro.local;"));
            // A message without a scan result fails and stays queued.
            queue.Send(new Hashtable { [ItemSchema.PROPID_ItemMessageId] = id + "-no-result" });

            Assert.True(plugin.Start());
            // Waits up to 5 s (50 × 100 ms) for both the failure and the row.
            for (int i = 0; i < 50 && (!logged.Any() || Log(id) == null); i++)
                Thread.Sleep(100);
            plugin.Stop();

            // With no module property the module is logged as -1; signed stays 0 until reported.
            Assert.Equal("sender@example.com|partner@example.com;jdoe@landetro.local|subject|0|-1|0|0|0", Log(id));
            new RemotingActivator().GetObject<RemotingHelper>().ReportDkimSigned(unique);
            Assert.EndsWith("|1", Log(id));
            Assert.Equal(MonitoringActivityErrorEnum.PluginProcessingFailed, logged[0]);
            Assert.Null(Log(id + "-no-result"));
            // The failed message is still at the queue's head, marked as retried.
            Assert.True(queue.Peek().Retried);
        }

        [Fact]
        public void RestartedPlugInLogsTheMessagesQueuedWhileStopped()
        {
            var queue = new FolderQueue(ServicesTests.NewFolder("queue"));
            var plugin = new MonitoringActivity(this, queue);
            Assert.True(plugin.Start());
            plugin.Stop();
            string id = Guid.NewGuid().ToString();
            // Queued while stopped; the restart must pick it up.
            queue.Send(Message(id, SCANRESULT.CLEAN));

            Assert.True(plugin.Start());
            for (int i = 0; i < 50 && Log(id) == null; i++)
                Thread.Sleep(100);
            plugin.Stop();

            Assert.NotNull(Log(id));
        }

        [Theory]
        [InlineData("13:2,4:1,11:2", "4|2|2")]
        [InlineData("11:2,13:1", "11|1|3")]
        [InlineData("4:1,4:2", "4|1|3")]
        public void HighestThreatPriorityWinsAndOnATieABlockingRule(string threats, string moduleActionCategory)
        {
            // "13:2,4:1" becomes one threat for plug-in 13 with rule 2 and one for plug-in 4 with
            // rule 1.
            string report = "<ThreatReport>" + string.Concat(threats.Split(',').Select(t => t.Split(':')).Select(t =>
                "<threat><threatpluginid>" + t[0] + "</threatpluginid><threatinfringedruleid>" + t[1] + "</threatinfringedruleid></threat>")) + "</ThreatReport>";
            string id = Guid.NewGuid().ToString();

            Assert.True(thread.ProcessItem(Item(Message(id, SCANRESULT.VIRUS_FOUND, ItemSchema.PROPID_ItemThreatReport, report)), new Hashtable()));
            // The expected fields are module|action|category, between the result and the signed
            // flag.
            Assert.Contains("|2|" + moduleActionCategory + "|0", Log(id));
        }

        [Theory]
        [InlineData(2, null, "2|2")]
        [InlineData(10, null, "10|2")]
        [InlineData(2, "True", "10|2")]
        [InlineData(1, "True", "1|3")]
        public void QuarantinePassesThroughOnTheActionBitOrTheProperty(int dashAction, string passThrough, string actionCategory)
        {
            string id = Guid.NewGuid().ToString();

            // A null passThrough leaves the property out, since Message skips null values.
            Assert.True(thread.ProcessItem(Item(Message(id, SCANRESULT.CLEAN, ItemSchema.PROPID_DashScanAction, dashAction, ItemSchema.PROPID_ItemPassThroughQuarantine, passThrough)), new Hashtable()));
            Assert.EndsWith("|0|-1|" + actionCategory + "|0", Log(id));
        }

        [Theory]
        [InlineData(0, "7|0|0")]
        [InlineData(4, "7|4|1")]
        [InlineData(6, "7|6|2")]
        [InlineData(1, "7|1|3")]
        public void CategoryFromTheAction(int dashAction, string moduleActionCategory)
        {
            string id = Guid.NewGuid().ToString();

            Assert.True(thread.ProcessItem(Item(Message(id, SCANRESULT.CLEAN, ItemSchema.PROPID_DashScanModule, 7, ItemSchema.PROPID_DashScanAction, dashAction)), new Hashtable()));
            Assert.EndsWith("|0|" + moduleActionCategory + "|0", Log(id));
        }

        [Theory]
        [InlineData(15, "", true, true)]
        [InlineData(7, "not-a-guid", true, false)]
        [InlineData(7, "", false, false)]
        public void ExcludedModuleSkippedUnparsableItemIdOrMissingResultFails(int module, string itemId, bool withResult, bool processed)
        {
            // Module 15 is excluded: its item succeeds without a row; a bad item id or a missing
            // result fails. No case logs a row.
            activity.excludedModules.Add(15);
            string id = Guid.NewGuid().ToString();
            Hashtable message = Message(id, SCANRESULT.SPAM, ItemSchema.PROPID_DashScanModule, module, ItemSchema.PROPID_ItemId, itemId);
            if (!withResult)
                message.Remove(ItemSchema.PROPID_DashScanResult);

            Assert.Equal(processed, thread.ProcessItem(Item(message), new Hashtable()));
            Assert.Null(Log(id));
        }

        [Fact]
        public void FifthFailureStopsTheLoggingUntilACommit()
        {
            // A successful commit first resets the failure count left by earlier tests.
            Commit();
            for (int i = 0; i < 6; i++)
                thread.ProcessMessage("not a queued message");
            Commit();
            thread.ProcessMessage(null);

            // Failures one to four log MiddleManObjectCorrupt, the fifth LoggingStopped, the sixth
            // nothing; after the commit a failure is logged again.
            Assert.Equal(Enumerable.Repeat(MonitoringActivityErrorEnum.MiddleManObjectCorrupt, 4)
                .Concat(new[] { MonitoringActivityErrorEnum.LoggingStopped, MonitoringActivityErrorEnum.MiddleManObjectCorrupt }), logged);
        }

        private void Commit()
        {
            var queue = new FolderQueue(ServicesTests.NewFolder("queue"));
            queue.Send(Message(Guid.NewGuid().ToString(), SCANRESULT.CLEAN));
            var context = new ProcessContext(queue, queue.Peek());
            thread.ProcessMessage(context);
            Assert.True(context.bSuccess);
        }

        private static Hashtable Message(string id, SCANRESULT result, params object[] properties)
        {
            var message = new Hashtable
            {
                [ItemSchema.PROPID_ItemMessageId] = id,
                [ItemSchema.PROPID_ItemSenderEmailAddress] = "sender@example.com",
                [ItemSchema.PROPID_ItemSubject] = "subject",
                [ItemSchema.PROPID_DashScanResult] = result
            };
            // Extra properties come in key/value pairs; a null value leaves its key out.
            for (int i = 0; i < properties.Length; i += 2)
                if (properties[i + 1] != null)
                    message[properties[i]] = properties[i + 1];
            return message;
        }

        private static Item Item(Hashtable message)
        {
            // Each item is sent through a queue folder of its own and read back from its head.
            var queue = new FolderQueue(ServicesTests.NewFolder("queue"));
            queue.Send(message);
            return new Item(queue.Peek());
        }

        /// <summary>sender|recipients|subject|result|module|action|category|signed of the stored event; null when none.</summary>
        private string Log(string messageId)
        {
            using (var conn = new SqliteConnection("Data Source=" + Path.Combine(server.Root, "Data", "emaillog.db")))
            using (var cmd = new SqliteCommand("SELECT sender, recipient, subject, scan_result, scan_module, scan_action, scan_action_cat, dkim_signed FROM email_log WHERE message_id = @id", conn))
            {
                conn.Open();
                cmd.Parameters.AddWithValue("@id", messageId);
                using (SqliteDataReader reader = cmd.ExecuteReader())
                    return reader.Read() ? string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => reader[i])) : null;
            }
        }
    }
}
