/*
 * Records, for each message id, whether signing has been reported, and holds logs that arrive
 * before that report so they can be handed back once it comes. Ids are reduced to canonical GUID
 * text. Every public call takes one lock, drops entries older than Retention relative to the
 * caller-supplied now, and then touches the message. A FIFO queue capped at Capacity drives
 * eviction: each touch enqueues a new entry with a fresh sequence number, and a message's state is
 * removed only when its newest entry leaves the queue.
 */
using System;
using System.Collections.Generic;
using MEC.Configuration.Base;

namespace MEC.Configuration
{
    internal sealed class DkimLogStatusTracker
    {
        /// <summary>
        /// Shared empty result for the no-logs case; because it is an array, calling Add on it
        /// throws NotSupportedException, so callers cannot fill it.
        /// </summary>
        private static readonly IList<WaitingLog> NoLogs = new WaitingLog[0];

        private readonly object sync = new object();
        private readonly Dictionary<string, MessageState> messages = new Dictionary<string, MessageState>();
        /// <summary>
        /// Touches in arrival order, so expiry and capacity eviction both take from the front.
        /// </summary>
        private readonly Queue<Entry> entries = new Queue<Entry>();
        /// <summary>
        /// A counter that only increases, stamped on each touch so Remove can tell a stale queue
        /// entry from a message's current one.
        /// </summary>
        private long lastSequence;

        /// <summary>
        /// Defaults to a one hour retention and at most 100000 queued entries.
        /// </summary>
        public DkimLogStatusTracker()
            : this(TimeSpan.FromHours(1), 100000)
        {
        }

        public DkimLogStatusTracker(TimeSpan retention, int capacity)
        {
            if (retention <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException("retention");
            }
            if (capacity <= 0)
            {
                throw new ArgumentOutOfRangeException("capacity");
            }

            Retention = retention;
            Capacity = capacity;
        }

        public TimeSpan Retention { get; private set; }

        public int Capacity { get; private set; }

        /// <summary>
        /// Returns false for an id that is not a GUID, was never seen, or has expired; it does not
        /// touch the message, so querying does not extend its life.
        /// </summary>
        public bool IsReportedSigned(string uniqueEmailId, TimeSpan now)
        {
            var key = NormalizeKey(uniqueEmailId);
            if (key == null)
            {
                return false;
            }

            lock (sync)
            {
                RemoveExpired(now);

                MessageState state;
                return messages.TryGetValue(key, out state) && state.Signed;
            }
        }

        /// <summary>
        /// Returns true when signing was already reported; otherwise it keeps the log and returns
        /// false. Every call renews the message and queues another entry, even for repeated ids.
        /// </summary>
        public bool RegisterLog(string uniqueEmailId, EmailLog log, TimeSpan now)
        {
            var key = NormalizeKey(uniqueEmailId);
            if (key == null || log == null)
            {
                return false;
            }

            lock (sync)
            {
                RemoveExpired(now);
                var state = Touch(key, now);
                if (state.Signed)
                {
                    return true;
                }

                if (state.WaitingLogs == null)
                {
                    state.WaitingLogs = new List<WaitingLog>(1);
                }

                state.WaitingLogs.Add(new WaitingLog(log));
                return false;
            }
        }

        /// <summary>
        /// Hands back the waiting logs only once, because the list is cleared; a later call gets
        /// NoLogs. An unseen id becomes a signed entry, so a later RegisterLog returns true.
        /// </summary>
        public IList<WaitingLog> ReportSigned(string uniqueEmailId, TimeSpan now)
        {
            var key = NormalizeKey(uniqueEmailId);
            if (key == null)
            {
                return NoLogs;
            }

            lock (sync)
            {
                RemoveExpired(now);
                var state = Touch(key, now);
                state.Signed = true;

                var waitingLogs = state.WaitingLogs;
                var logs = waitingLogs ?? NoLogs;
                state.WaitingLogs = null;
                return logs;
            }
        }

        /// <summary>
        /// Example: " {12345678-ABCD-1234-ABCD-1234567890AB} " is trimmed, parsed, and becomes
        /// "12345678-abcd-1234-abcd-1234567890ab". Null, empty or non-GUID text gives null.
        /// </summary>
        internal static string NormalizeKey(string uniqueEmailId)
        {
            Guid guid;
            if (string.IsNullOrEmpty(uniqueEmailId) || !Guid.TryParse(uniqueEmailId.Trim(), out guid))
            {
                return null;
            }

            return guid.ToString("D");
        }

        private MessageState Touch(string key, TimeSpan now)
        {
            MessageState state;
            if (!messages.TryGetValue(key, out state))
            {
                state = new MessageState();
                messages.Add(key, state);
            }

            // The new sequence is stamped before eviction, so if the full queue's oldest entry
            // belongs to this same key, its older sequence no longer matches and the state
            // survives.
            var sequence = ++lastSequence;
            state.Sequence = sequence;
            while (entries.Count >= Capacity)
            {
                Remove(entries.Dequeue());
            }

            entries.Enqueue(new Entry { Key = key, Added = now, Sequence = sequence });
            return state;
        }

        private void RemoveExpired(TimeSpan now)
        {
            // Stops at the first unexpired entry, which assumes callers pass a now that never
            // decreases. Example: with Retention of 1h, an entry added at 10:00 is dropped at
            // 11:00, because the difference equals Retention.
            while (entries.Count > 0 && now - entries.Peek().Added >= Retention)
            {
                Remove(entries.Dequeue());
            }
        }

        private void Remove(Entry entry)
        {
            MessageState state;
            // A key touched again later holds a higher sequence, so its older entries leave
            // without deleting its state.
            if (messages.TryGetValue(entry.Key, out state) && state.Sequence == entry.Sequence)
            {
                messages.Remove(entry.Key);
            }
        }

        internal sealed class WaitingLog
        {
            /// <summary>
            /// Held weakly, so the tracker does not keep a log alive; Log turns null after
            /// collection while Id remains.
            /// </summary>
            private readonly WeakReference log;

            public WaitingLog(EmailLog log)
            {
                Id = log.Id;
                this.log = new WeakReference(log);
            }

            public int Id { get; private set; }

            public EmailLog Log { get { return log.Target as EmailLog; } }
        }

        private sealed class MessageState
        {
            public long Sequence;
            public bool Signed;
            public List<WaitingLog> WaitingLogs;
        }

        private struct Entry
        {
            public string Key;
            public TimeSpan Added;
            public long Sequence;
        }
    }
}
