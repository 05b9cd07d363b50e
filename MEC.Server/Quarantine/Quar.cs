using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ContentSecurity.ML.Quar;
using MailEssentials.ControlLists;
using MailEssentials.ControlLists.GWL;

namespace MEC.Server.Quarantine
{
    /// <summary>
    /// The spam quarantine as the web site and the configuration server reach it (IQuar): items,
    /// their raw messages, user ids, and the commands by name.
    /// </summary>
    public class Quar : MarshalByRefObject, IQuar
    {
        private readonly QuarItemStore store;
        private readonly string root;

        public Quar(QuarItemStore store, string root)
        {
            this.store = store;
            this.root = root;
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// approveall (param1: item id), approveuser (item id, user id), approvemultipleusers
        /// (item id, list of user ids), deleteforall (item id), deleteformultipleuser (item id,
        /// list of user ids): true when done, else false with the reason in result.
        /// quarinfo: result is the spam quarantine's IQuarInfo.
        /// </summary>
        public bool ExecCommand(string command, object param1, object param2, out object result)
        {
            result = null;
            if (command == "quarinfo")
            {
                result = new QuarInfo(store);
                return true;
            }
            QuarItem item = store.Get(param1 as string);
            if (item == null)
            {
                result = "No quarantined item " + param1;
                return false;
            }
            var userIds = param2 as List<string> ?? new List<string> { param2 as string };
            List<QuarRecipient> forUsers = item.Recipients.Where(r => userIds.Contains(r.UserId)).ToList();
            try
            {
                switch (command)
                {
                    case "approveall":
                        store.Release(item, item.Recipients.ToList());
                        return true;
                    case "deleteforall":
                        store.Delete(item);
                        return true;
                    case "approveuser":
                    case "approvemultipleusers":
                    case "deleteformultipleuser":
                        if (forUsers.Count == 0)
                        {
                            result = "Not a recipient of item " + item.Id;
                            return false;
                        }
                        if (command == "deleteformultipleuser")
                            store.Remove(item, forUsers);
                        else
                            store.Release(item, forUsers);
                        return true;
                }
            }
            catch (Exception ex)
            {
                result = ex.Message;
                return false;
            }
            result = "Unknown command " + command;
            return false;
        }

        /// <summary>
        /// approvesender (sender, item id, ...): adds the sender to the global allow list and
        /// releases the item to all its recipients.
        /// </summary>
        public bool ExecCommand(string command, string param1, string param2, string param3, ref object result)
        {
            if (command != "approvesender")
            {
                result = "Unknown command " + command;
                return false;
            }
            QuarItem item = store.Get(param2);
            if (item == null)
            {
                result = "No quarantined item " + param2;
                return false;
            }
            CGWL_DBHandler allowList = new CDBFactory(MachineRole.CurrentMachineRole).GetGlobalWhitelistDB();
            allowList.Init(Path.Combine(root, "Data"));
            if (!allowList.AddOrUpdate(param1, CGWL_DBHandler.DATASTRUCT_MIN_CODEPAGE, string.Empty))
            {
                result = "Not added to the allow list: " + param1;
                return false;
            }
            object error;
            bool approved = ExecCommand("approveall", param2, null, out error);
            result = error;
            return approved;
        }

        public bool DeleteQuarItem(string itemId, object reserved)
        {
            QuarItem item = store.Get(itemId);
            if (item == null)
                return false;
            store.Delete(item);
            return true;
        }

        /// <summary>The item's properties; null for an unknown id.</summary>
        public QuarItemProps GetQuarItemProps(string itemId)
        {
            return store.Get(itemId)?.ToProps();
        }

        /// <summary>The raw message; null for an unknown id.</summary>
        public void GetItemData(string itemId, ref Stream data)
        {
            QuarItem item = store.Get(itemId);
            data = item == null ? null : new QuarItemStream(store.GetMessage(item));
        }

        public string GetUserId(string sidOrEmail)
        {
            return QuarItemStore.UserId(sidOrEmail);
        }

        /// <summary>The address of a recipient with this user id; empty if none has it.</summary>
        public string GetUserAddress(string userId)
        {
            return store.All().SelectMany(i => i.Recipients).Where(r => r.UserId == userId).Select(r => r.Address).FirstOrDefault() ?? string.Empty;
        }

        /// <summary>The servers named by the spam items.</summary>
        public List<string> GetAllServernames()
        {
            return store.All().Where(i => i.Module == QuarItem.Spam).Select(i => i.ServerName)
                .Where(n => !string.IsNullOrEmpty(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>The spam quarantine's size, counted when asked.</summary>
        private class QuarInfo : MarshalByRefObject, IQuarInfo
        {
            private readonly QuarItemStore store;

            public QuarInfo(QuarItemStore store)
            {
                this.store = store;
            }

            public int GetNumberItems()
            {
                return store.All().Count(i => i.Module == QuarItem.Spam);
            }
        }
    }
}
