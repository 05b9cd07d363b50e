/*
 * Serves one QuarItemStore to remoting clients through four interfaces, and each get…Manager/Input
 * call hands back this same object. Folder definitions come from two sources: system folders,
 * rebuilt with the current date on every call, and folders the store saves. A snapshot runs one
 * folder over every stored item, newest first. Malware items go through the folder's item filter
 * and all other modules through its spam filter. Item actions look the item up by id and return
 * OINVALIDVALUE when it is gone, otherwise act on it through the store and return OOK.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ContentSecurity.ML.Quar;
using ContentSecurity.ML.Quar.Base;
using ContentSecurity.ML.QSS;
using MEC.Configuration.Base;
using MimeKit;

namespace MEC.Server.Quarantine
{
    /// <summary>
    /// The quarantine store as the web site and the configuration server reach it
    /// (IQuarantineStore): search folders and the snapshots they select, actions on one item
    /// (notification links), the servers that feed it. A folder's item filter (FilterDefString)
    /// selects malware items, its spam filter (SpamFilterDefString) spam items.
    /// </summary>
    public class QuarantineStore : MarshalByRefObject, IQuarantineStore, IQuarFilterManager, IQuarManageItem, IQuarInput
    {
        /// <summary>
        /// The only state; every folder and item operation goes through this store.
        /// </summary>
        private readonly QuarItemStore store;

        public QuarantineStore(QuarItemStore store)
        {
            this.store = store;
        }

        public override object InitializeLifetimeService()
        {
            // A null lease keeps the remoted instance alive for as long as the server runs.
            return null;
        }

        public IQuarFilterManager getQuarFilterManager() => this;
        public IQuarManageItem getQuarManageItem() => this;
        public IQuarInput getQuarInput() => this;

        public void createFilterDef(out IQuarFilterDef filterDef)
        {
            // The folder gets a fresh random id and is not stored until saveFilterDef is called.
            filterDef = new QuarFilterDef { FilterId = Guid.NewGuid().ToString() };
        }

        public void createFilterDefForMEC(out IQuarFilterDef filterDef, string id)
        {
            // The id is used exactly as given, with no check against saved or system ids.
            filterDef = new QuarFilterDef { FilterId = id };
        }

        /// <summary>The saved or system folder; null if the id names none.</summary>
        public void loadFilterDef(string id, out IQuarFilterDef filterDef)
        {
            // System folders are searched first, so a saved folder whose id equals a system id is
            // never returned here.
            filterDef = SystemFolders().FirstOrDefault(f => f.FilterId == id) ?? store.LoadFolder(id);
        }

        public void saveFilterDef(IQuarFilterDef filterDef)
        {
            var def = filterDef as QuarFilterDef;
            // System folders are rebuilt on each call rather than stored, so they and foreign
            // implementations are refused.
            if (def == null || def.SysFilter)
                throw new ArgumentException("Not a search folder of this store", "filterDef");
            store.SaveFolder(def);
        }

        public void purgeFilterDef(string id)
        {
            store.DeleteFolder(id);
        }

        public void getFilterDefList(out Hashtable filterDefs)
        {
            filterDefs = new Hashtable();
            // Saved folders are added after system ones, so a saved folder sharing a system id
            // overwrites it in the table.
            foreach (QuarFilterDef def in SystemFolders().Concat(store.Folders()))
                filterDefs[def.FilterId] = def;
        }

        /// <summary>The items the folder selects, newest first (no sort order is offered).</summary>
        public IQuarSnapShotFromFilter getQuarSnapShotFromFilter(IQuarFilterDef filterDef, object sortDef, int pageSize)
        {
            // A null item filter makes no malware item match.
            QuarFilterBase itemFilter = QuarFilterBase.LoadFromFilterDef(filterDef);
            // An empty spam string gives null, and then no non-malware item matches.
            FilterDefinitionXML spamFilter = string.IsNullOrEmpty(filterDef.SpamFilterDefString) ? null : FilterDefinitionXML.Deserialize(filterDef.SpamFilterDefString);
            // sortDef is ignored. The item's Module alone picks the filter: Malware uses the item
            // filter, any other value uses the spam filter.
            QuarItemProps[] items = store.All()
                .Where(i => i.Module == QuarItem.Malware ? itemFilter != null && QuarFilters.Matches(itemFilter, i) : spamFilter != null && QuarFilters.Matches(spamFilter, i))
                .OrderByDescending(i => i.Delivered)
                .Select(i => i.ToProps())
                .ToArray();
            // the served spam quarantine, as its clients reach it, tells the snapshot which items are processed
            return new QuarSnapshot(items, pageSize, (IQuar)new RemotingActivator().GetObject(typeof(IQuar)));
        }

        /// <summary>
        /// The store's own folders, as the pages name them (today, yesterday, thisweek: from
        /// Monday, allitems).
        /// </summary>
        private static IEnumerable<QuarFilterDef> SystemFolders()
        {
            // For a call on Wednesday, today spans Wednesday 00:00 to 23:59:59, and yesterday
            // spans the same times shifted back one day.
            DateTime today = DateTime.Today;
            DateTime endOfDay = today.Add(new TimeSpan(23, 59, 59));
            // The same token the this-week condition uses, so the spam range starts where the item
            // filter does.
            DateTime monday = QuarFilters.ParseDate("#thisweek2");
            yield return SystemFolder("today", "Today", today, endOfDay, new QuarSimpleFilter(QuarFilters.DeliveryDay, FILTEROPERATORS.equal, "#today"));
            yield return SystemFolder("yesterday", "Yesterday", today.AddDays(-1), endOfDay.AddDays(-1), new QuarSimpleFilter(QuarFilters.DeliveryDay, FILTEROPERATORS.equal, "#yesterday"));
            yield return SystemFolder("thisweek", "This Week", monday, endOfDay, new QuarSimpleFilter(QuarFilters.DeliveryDay, FILTEROPERATORS.greaterEqual, "#thisweek2"));
            // No condition, so no date range on the spam side and an empty item filter.
            yield return SystemFolder("allitems", "All Items", null, null, null);
        }

        /// <summary>
        /// Whenever condition is non-null, start and end must be non-null too, because .Value is
        /// read on both.
        /// </summary>
        private static QuarFilterDef SystemFolder(string id, string name, DateTime? start, DateTime? end, QuarSimpleFilter condition)
        {
            // SysFilter makes saveFilterDef refuse this definition.
            var def = new QuarFilterDef { FilterId = id, FilterDisplayName = name, SysFilter = true };
            var itemFilter = new QuarComplexFilter(EXPRESSIONOPERATORS.and);
            var spamFilter = new FilterDefinitionXML();
            if (condition != null)
            {
                itemFilter.addCondition(condition);
                spamFilter.UseCustomDateRange = true;
                spamFilter.StartDate = start.Value;
                spamFilter.EndDate = end.Value;
            }
            // Each system folder carries both filters: the condition for malware items and the
            // date range for spam items.
            itemFilter.SaveToFilterDef(def);
            def.SpamFilterDefString = FilterDefinitionXML.Serialize(spamFilter);
            return def;
        }

        public QSSRESULT approveItem(string itemId)
        {
            // With no parameters, this is a plain release to all recipients.
            return approveItem(itemId, null);
        }

        /// <summary>
        /// Releases the item to all its recipients. Action "stripapprove": without its
        /// attachments; "deletenotify": deletes it and tells the recipients.
        /// </summary>
        public QSSRESULT approveItem(string itemId, Hashtable parameters)
        {
            QuarItem item = store.Get(itemId);
            // A missing table, a missing key or a non-string value all leave action null, which
            // means a plain approve.
            string action = parameters == null ? null : parameters["action"] as string;
            // An unknown action returns OINVALIDVALUE without touching the item.
            if (item == null || (action != null && action != "stripapprove" && action != "deletenotify"))
                return QSSRESULT.OINVALIDVALUE;
            if (action == "deletenotify")
            {
                // The notice goes out before the item is deleted, from postmaster at this
                // machine's name.
                var notice = new MimeMessage();
                notice.From.Add(new MailboxAddress("Quarantine", "postmaster@" + Environment.MachineName));
                notice.Subject = "Quarantined message deleted: " + item.Subject;
                notice.Body = new TextPart("plain") { Text = string.Format("The message \"{0}\" from {1}, quarantined on {2} ({3}), was deleted.", item.Subject, item.Sender, item.Delivered, item.Reason) };
                QuarItemStore.Send(notice, string.Empty, item.Recipients.Select(r => r.Address));
                store.Delete(item);
                return QSSRESULT.OOK;
            }
            MimeMessage message;
            // The stored raw bytes are parsed back into a MIME message so the body can be changed
            // before release.
            using (var stream = new MemoryStream(store.GetMessage(item)))
                message = MimeMessage.Load(stream);
            // Only stripapprove changes the message; a plain approve releases it as parsed.
            if (action == "stripapprove")
                message.Body = Strip(message.Body);
            store.Release(item, message, item.Recipients.ToList());
            return QSSRESULT.OOK;
        }

        /// <summary>The body without its attachment parts.</summary>
        private static MimeEntity Strip(MimeEntity entity)
        {
            // A body that is not multipart is returned unchanged.
            var multipart = entity as Multipart;
            if (multipart == null)
                return entity;
            // ToList takes a copy because the loop removes children. Non-attachments are re-added
            // after their own strip, in their original order; for example [text, pdf] becomes
            // [text].
            foreach (MimeEntity part in multipart.ToList())
            {
                multipart.Remove(part);
                if (!part.IsAttachment)
                    multipart.Add(Strip(part));
            }
            return multipart;
        }

        public QSSRESULT discardItem(string itemId)
        {
            // Discard deletes the item with no notice to anyone.
            QuarItem item = store.Get(itemId);
            if (item == null)
                return QSSRESULT.OINVALIDVALUE;
            store.Delete(item);
            return QSSRESULT.OOK;
        }

        /// <summary>Puts the message back into the mail flow: the same SMTP path as a release.</summary>
        public QSSRESULT resubmitItem(string itemId)
        {
            QuarItem item = store.Get(itemId);
            if (item == null)
                return QSSRESULT.OINVALIDVALUE;
            // Unlike approveItem, this passes no parsed message to the store's Release.
            store.Release(item, item.Recipients.ToList());
            return QSSRESULT.OOK;
        }

        /// <summary>This machine and the servers named by the malware items.</summary>
        public List<string> loadServernames()
        {
            // This machine comes first, then each malware item's server name. Empty names are
            // dropped, and the case-insensitive Distinct keeps the first spelling, so "MX1" and
            // "mx1" give only "MX1".
            return new[] { Environment.MachineName }.Concat(store.All().Where(i => i.Module == QuarItem.Malware).Select(i => i.ServerName))
                .Where(n => !string.IsNullOrEmpty(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
    }
}
