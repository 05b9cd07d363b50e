/*
 * Imports uploaded list data into the anti-spam configuration and queues settings changes for
 * multi-server synchronization. Each public Import method logs, reports a Running status, packs
 * its arguments into a List<object> and starts a thread on the private overload of the same name.
 * It then returns true at once, so callers learn the outcome only through UpdateProgressStatus.
 * The workers read the bytes either as XML, taking rows under the first "rs:data" element, or as
 * one entry per line. They store entries through the list handlers or the open OLE DB connection,
 * and the global imports finish with WriteRefresh. The Synchronize methods queue CMultiNodeHandler
 * entries only while a multi-node setup is active and the matching sync option is enabled.
 */
using System;
using System.Threading;
using System.IO;
using System.Collections.Generic;
using MECS = ContentSecurity.ML.MECS;
using System.Xml;
using System.Xml.XPath;
using System.Data.OleDb;
using System.Data.Common;
using System.Linq;
using System.DirectoryServices;
using System.Security.Principal;
using System.Net.NetworkInformation;
using System.Collections;
using System.Xml.Xsl;
using System.DirectoryServices.AccountManagement;
using System.Data;
using ContentSecurity.ML.QSS;
using MailEssentials.ControlLists;

using MailEssentials.ControlLists.GWL;
using MailEssentials.ControlLists.Personal.Blacklist;
using MailEssentials.ControlLists.Personal.Whitelist;
using MEC.Configuration.Base;
using MEC.Configuration.Base.ControlLists;
using Microsoft.Win32;
using LANDETRO.Common.Win.Localization;

using ML.Remoting;


namespace MEC.Configuration
{
    public partial class RemotingHelper : MarshalByRefObject, IRemotingComponent, IRemotingHelper
    {
        #region Antispam

        /// <summary>
        /// Thread worker for the global whitelist. It collects every accepted row into
        /// gwlToBeImported and writes them in a single AddOrUpdate call after all parsing is done.
        /// An exception during parsing, such as malformed XML or a non-numeric type, therefore
        /// reaches the catch before anything is passed to the handler.
        /// </summary>
        private void ImportWhiteList(object objectThreadObjs)
        {
            // The argument must be a List<object> holding the byte array at index 0 and the
            // extension string at index 1, the layout the public starters build. These casts run
            // outside the try, so a wrong shape is not turned into an Error status.
            List<object> objectThreadObjList = ((List<object>)objectThreadObjs);
            byte[] streamArray = (byte[])objectThreadObjList[0];
            string extension = (string)objectThreadObjList[1];

            using (MemoryStream importStream = new MemoryStream(streamArray))
            {
                // countItems is only set in the XML branch and itemsProcessed stays 0 here. Both
                // are reported only on the Error path, while Completed reports the batch size.
                int countItems = 0;
                int itemsProcessed = 0;
                try
                {
                    UpdateProgressStatus(ItemInProgress.GlobalWhitelist, ImportStatus.Running, 0, countItems);
                    List<GlobalWhitelist> gwlToBeImported = new List<GlobalWhitelist>();
                    // The handler comes from a factory keyed on the current machine role, and Init
                    // receives the anti-spam data folder before the handler is used by
                    // AddOrUpdate.
                    CGWL_DBHandler gwl = new CDBFactory((SetupType)MachineRole.CurrentMachineRole).GetGlobalWhitelistDB();
                    gwl.Init(this.AntiSpamDataFolderPath);

                    // The shared-settings domain list is loaded once and reused for every row's
                    // local-domain check, instead of being re-read per entry.
                    List<SharedSettingsDomainsObj> sharedSettingsDomainList = GetSharedSettingsDomainList();

                    using (StreamReader readerFile = new StreamReader(importStream))
                    {
                        using (OleDbConnection connMe = new OleDbConnection(GetMEConfigConnString()))
                        {
                            connMe.Open();

                            // The extension is compared case-insensitively, so "XML" and "Xml"
                            // also take the XML branch. Any other value, including "txt", is read
                            // line by line, and a null extension throws and ends in the Error
                            // status.
                            switch (extension.ToLowerInvariant())
                            {
                                case "xml":
                                    string str = readerFile.ReadToEnd();

                                    // Clearing XmlResolver stops the parser from fetching external
                                    // DTDs or entities that the uploaded document refers to.
                                    XmlDocument doc = new XmlDocument { XmlResolver = null };
                                    doc.LoadXml(str);

                                    // GetElementsByTagName matches the qualified name, so the
                                    // element must use the exact prefix "rs". Only the first match
                                    // is used, and its child nodes are the rows.
                                    XmlNodeList nds = doc.GetElementsByTagName("rs:data");

                                    if (nds.Count > 0)
                                    {
                                        XmlNode node = nds.Item(0);
                                        // This counts every child node, including nodes later
                                        // skipped by the attribute check.
                                        countItems = node.ChildNodes.Count;

                                        foreach (XmlNode nd in node.ChildNodes)
                                        {
                                            // A row needs all three attributes, entry, description
                                            // and type. A row missing any of them is skipped
                                            // without a log line.
                                            if (nd.Attributes != null && nd.Attributes["entry"] != null && nd.Attributes["description"] != null && nd.Attributes["type"] != null)
                                            {
                                                // The attribute value is already unescaped by the
                                                // XML parser, so these Replace calls run a second
                                                // pass; text such as "&amp;lt;" in the file ends up
                                                // as "<" rather than "&lt;".
                                                string email = nd.Attributes["entry"].Value.Replace("&amp;", "&").Replace("&apos;", "'").Replace("&quot;", "\"").Replace("&lt;", "<").Replace("&gt;", ">");
                                                string description = nd.Attributes["description"].Value.Replace("&amp;", "&").Replace("&apos;", "'").Replace("&quot;", "\"").Replace("&lt;", "<").Replace("&gt;", ">");
                                                // Int32.Parse throws on a missing number or
                                                // non-numeric text, which aborts the whole import
                                                // through the catch rather than skipping just that
                                                // row.
                                                int type = Int32.Parse(nd.Attributes["type"].Value);

                                                bool isLocalDomain = false;
                                                // The three email-type cases all run the same
                                                // local-domain check. Any other type value leaves
                                                // isLocalDomain false, so such rows only have to
                                                // pass IsEmailValid. For example, a type-Email row
                                                // whose domain is in the shared local domains is
                                                // logged and left out.
                                                switch (type)
                                                {
                                                    case (int)EmailType.Email:
                                                        isLocalDomain = isEmailLocalDomain(email, sharedSettingsDomainList);
                                                        if (isLocalDomain)
                                                        {
                                                            WriteToLogFile("Sender is local domain! : " + email);
                                                        }
                                                        break;
                                                    case (int)EmailType.WildcardLocalPart:
                                                        isLocalDomain = isEmailLocalDomain(email, sharedSettingsDomainList);
                                                        if (isLocalDomain)
                                                        {
                                                            WriteToLogFile("Sender is local domain! : " + email);
                                                        }
                                                        break;
                                                    case (int)EmailType.WildcardDomain:
                                                        isLocalDomain = isEmailLocalDomain(email, sharedSettingsDomainList);
                                                        if (isLocalDomain)
                                                        {
                                                            WriteToLogFile("Sender is local domain! : " + email);
                                                        }
                                                        break;
                                                    default:
                                                        //nothing
                                                        break;
                                                }
                                                

                                                // Rows rejected for being in a local domain also
                                                // reach this else branch, so they are logged as
                                                // "Email is invalid" as well.
                                                if (IsEmailValid(email, true) && !isLocalDomain)
                                                {
                                                    // The integer is cast to EmailType without a range
                                                    // check, so a type value from the default case is
                                                    // stored as given.
                                                    GlobalWhitelist pb = new GlobalWhitelist(email, (EmailType)type, description);
                                                    gwlToBeImported.Add(pb);
                                                }
                                                else
                                                {
                                                    WriteToLogFile("Email is invalid: "+ email);
                                                }
                                            }
                                        }
                                    }
                                    
                                    WriteToLogFile("Full XML Processed: " + itemsProcessed);

                                    break;

                                default:
                                    
                                    // In the text branch every line longer than two characters is
                                    // one entry, stored as WildcardDomain with an empty
                                    // description. Lines are not trimmed, and rejected lines are
                                    // dropped without logging.
                                    while (!readerFile.EndOfStream)
                                    {
                                        string line = readerFile.ReadLine();
                         
                                        if (line != null && line.Length > 2)
                                        {
                                            if (IsEmailValid(line, true) && !isEmailLocalDomain(line, sharedSettingsDomainList))
                                            {
                                                GlobalWhitelist pb = new GlobalWhitelist(line, EmailType.WildcardDomain, string.Empty);
                                                gwlToBeImported.Add(pb);
                                            }
                                        }
                                    }

                                    break;
                            }
                        }
                    }

                    // A false result becomes an exception so that it lands in the same catch, and
                    // Error is reported instead of Completed.
                    if (!gwl.AddOrUpdate(gwlToBeImported))
                        throw new Exception("AddOrUpdate returned false");

                    // The batch size is used as both the processed and the total count, so
                    // rejected rows do not appear in the completed figures.
                    UpdateProgressStatus(ItemInProgress.GlobalWhitelist, ImportStatus.Completed, gwlToBeImported.Count, gwlToBeImported.Count);
                    // This is only reached after a successful AddOrUpdate; the error path skips
                    // the refresh.
                    _antispamConfiguration.WriteRefresh();
                }
                catch (Exception ex)
                {
                    this.WriteToLogFile("error: ImportWhiteList: " + ex);
                    UpdateProgressStatus(ItemInProgress.GlobalWhitelist, ImportStatus.Error, itemsProcessed, countItems);
                }
            }
        }

        /// <summary>
        /// Of the two overloads named ImportWhiteListBodyKeyword, only the private (object) one
        /// matches ParameterizedThreadStart, so the thread runs the worker and not this method. The
        /// Running status is set here before the thread starts, so it is visible as soon as this
        /// returns true.
        /// </summary>
        public bool ImportWhiteListBodyKeyword(byte[] streamArray, string extension)
        {
            this.WriteToLogFile("Import ImportWhiteListBodyKeyword");
            UpdateProgressStatus(ItemInProgress.WhitelistBodyKeyword, ImportStatus.Running, 0, 0);
            List<object> objectThreadObjs = new List<object>();
            objectThreadObjs.Add(streamArray);
            objectThreadObjs.Add(extension);
            // A thread created this way is a foreground thread, so a running import keeps the
            // process alive until it finishes.
            Thread thread = new Thread(ImportWhiteListBodyKeyword);
            thread.Start(objectThreadObjs);
            return true;
        }

        /// <summary>
        /// Thread worker for body keywords. Unlike the global whitelist, each entry is written at
        /// once through AddWhiteListBodyKeyword on the shared connection, so an exception midway
        /// leaves the entries written before it in place.
        /// </summary>
        private void ImportWhiteListBodyKeyword(object objectThreadObjs)
        {
            List<object> objectThreadObjList = ((List<object>)objectThreadObjs);
            byte[] streamArray = (byte[])objectThreadObjList[0];
            string extension = (string)objectThreadObjList[1];

            using (MemoryStream importStream = new MemoryStream(streamArray))
            {
                int countItems = 0;
                int itemsProcessed = 0;
                try
                {
                    UpdateProgressStatus(ItemInProgress.WhitelistBodyKeyword, ImportStatus.Running, 0, countItems);
                    using (StreamReader readerFile = new StreamReader(importStream))
                    {
                        // One connection serves every AddWhiteListBodyKeyword call and is closed
                        // when the block exits, including on an exception.
                        using (OleDbConnection connMe = new OleDbConnection(this.GetMEConfigConnString()))
                        {
                            connMe.Open();

                            // Only "xml" and "txt" are handled here. Any other extension reads
                            // nothing and still reports Completed with zero items.
                            switch (extension.ToLowerInvariant())
                            {
                                case "xml":
                                    string str = readerFile.ReadToEnd();

                                    XmlDocument doc = new XmlDocument { XmlResolver = null };
                                    doc.LoadXml(str);

                                    XmlNodeList nds = doc.GetElementsByTagName("rs:data");

                                    if (nds.Count > 0)
                                    {
                                        XmlNode node = nds.Item(0);
                                        // The total starts at the child-node count and is lowered
                                        // for each empty or rejected entry, so it moves toward the
                                        // stored count. For example, 10 rows with 2 rejected end
                                        // at 8 of 8.
                                        countItems = node.ChildNodes.Count;

                                        foreach (XmlNode nd in node.ChildNodes)
                                        {
                                            if (nd.Attributes["entry"] != null)
                                            {
                                                // The same second unescape pass as in the global
                                                // whitelist import is applied to each entry.
                                                string entry = nd.Attributes["entry"].Value.Replace("&amp;", "&").Replace("&apos;", "'").Replace("&quot;", "\"").Replace("&lt;", "<").Replace("&gt;", ">");

                                                if (!string.IsNullOrEmpty(entry))
                                                {
                                                    var infoAdded = this.AddWhiteListBodyKeyword(connMe, entry);
                                                    // A result above zero counts as stored; zero or less
                                                    // only lowers the expected total.
                                                    if (infoAdded > 0)
                                                    {
                                                        itemsProcessed++;
                                                        // Progress updates are throttled: every second
                                                        // stored entry in XML and every fifth in text. For
                                                        // example, 7 stored text lines trigger one Running
                                                        // update at 5, then the final Completed.
                                                        if (itemsProcessed % 2 == 0)
                                                        {
                                                            UpdateProgressStatus(ItemInProgress.WhitelistBodyKeyword, ImportStatus.Running, itemsProcessed, countItems);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        countItems--;
                                                    }
                                                }
                                                else
                                                {
                                                    countItems--;
                                                    this.WriteToLogFile("entry is invalid: " + entry);
                                                }
                                            }
                                        }

                                        WriteToLogFile("Full XML Processed: " + itemsProcessed);
                                    }

                                    break;

                                case "txt":

                                    while (!readerFile.EndOfStream)
                                    {
                                        string line = readerFile.ReadLine();

                                        if (!string.IsNullOrEmpty(line))
                                        {
                                            // No total is known in advance for text, so the total
                                            // shown while Running is built up as lines are read.
                                            countItems++;
                                            var infoAdded = this.AddWhiteListBodyKeyword(connMe, line);
                                            WriteToLogFile("Info count: " + infoAdded);
                                            if (infoAdded > 0)
                                            {
                                                itemsProcessed++;
                                                if (itemsProcessed % 5 == 0)
                                                {
                                                    UpdateProgressStatus(ItemInProgress.WhitelistBodyKeyword, ImportStatus.Running, itemsProcessed, countItems);
                                                }
                                            }
                                            else
                                            {
                                                countItems--;
                                            }
                                        }
                                        else
                                        {
                                            countItems--;
                                            this.WriteToLogFile("entry is invalid: " + line);
                                        }
                                    }

                                    break;
                            }
                        }
                    }

                    // Completed reports the stored count as both processed and total.
                    UpdateProgressStatus(ItemInProgress.WhitelistBodyKeyword, ImportStatus.Completed, itemsProcessed, itemsProcessed);
                    this._antispamConfiguration.WriteRefresh();
                }
                catch (Exception ex)
                {
                    this.WriteToLogFile("error: ImportWhiteListSubjectKeyword: " + ex);
                    UpdateProgressStatus(ItemInProgress.WhitelistBodyKeyword, ImportStatus.Error, itemsProcessed, countItems);
                }
            }
        }

        /// <summary>
        /// Same starter pattern as the body-keyword import, reporting under
        /// WhitelistSubjectKeyword. The thread runs the private (object) overload.
        /// </summary>
        public bool ImportWhiteListSubjectKeyword(byte[] streamArray, string extension)
        {
            this.WriteToLogFile("Import ImportWhiteListSubjectKeyword");
            UpdateProgressStatus(ItemInProgress.WhitelistSubjectKeyword, ImportStatus.Running, 0, 0);
            List<object> objectThreadObjs = new List<object>();
            objectThreadObjs.Add(streamArray);
            objectThreadObjs.Add(extension);
            Thread thread = new Thread(ImportWhiteListSubjectKeyword);
            thread.Start(objectThreadObjs);
            return true;
        }

        /// <summary>
        /// Follows the body-keyword worker step for step. It differs only in storing through
        /// AddWhiteListSubjectKeyword and reporting under WhitelistSubjectKeyword, so the counting
        /// and throttling rules described there apply here too.
        /// </summary>
        private void ImportWhiteListSubjectKeyword(object objectThreadObjs)
        {
            List<object> objectThreadObjList = ((List<object>)objectThreadObjs);
            byte[] streamArray = (byte[])objectThreadObjList[0];
            string extension = (string)objectThreadObjList[1];

            using (MemoryStream importStream = new MemoryStream(streamArray))
            {
                int countItems = 0;
                int itemsProcessed = 0;
                try
                {
                    UpdateProgressStatus(ItemInProgress.WhitelistSubjectKeyword, ImportStatus.Running, 0, countItems);
                    using (StreamReader readerFile = new StreamReader(importStream))
                    {
                        using (OleDbConnection connMe = new OleDbConnection(this.GetMEConfigConnString()))
                        {
                            connMe.Open();

                            switch (extension.ToLowerInvariant())
                            {
                                case "xml":
                                    string str = readerFile.ReadToEnd();

                                    XmlDocument doc = new XmlDocument { XmlResolver = null };
                                    doc.LoadXml(str);

                                    XmlNodeList nds = doc.GetElementsByTagName("rs:data");

                                    if (nds.Count > 0)
                                    {
                                        XmlNode node = nds.Item(0);
                                        // The expected total starts at the child-node count and is
                                        // lowered for each entry that is empty or not added.
                                        countItems = node.ChildNodes.Count;

                                        foreach (XmlNode nd in node.ChildNodes)
                                        {
                                            if (nd.Attributes["entry"] != null)
                                            {
                                                string entry = nd.Attributes["entry"].Value.Replace("&amp;", "&").Replace("&apos;", "'").Replace("&quot;", "\"").Replace("&lt;", "<").Replace("&gt;", ">");

                                                if (!string.IsNullOrEmpty(entry))
                                                {
                                                    var infoAdded = this.AddWhiteListSubjectKeyword(connMe, entry);
                                                    if (infoAdded > 0)
                                                    {
                                                        itemsProcessed++;
                                                        // Every second stored XML entry triggers a Running
                                                        // update.
                                                        if (itemsProcessed % 2 == 0)
                                                        {
                                                            UpdateProgressStatus(ItemInProgress.WhitelistSubjectKeyword, ImportStatus.Running, itemsProcessed, countItems);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        countItems--;
                                                    }
                                                }
                                                else
                                                {
                                                    countItems--;
                                                    this.WriteToLogFile("entry is invalid: " + entry);
                                                }
                                            }
                                        }

                                        WriteToLogFile("Full XML Processed: " + itemsProcessed);
                                    }

                                    break;

                                case "txt":

                                    while (!readerFile.EndOfStream)
                                    {
                                        string line = readerFile.ReadLine();

                                        if (!string.IsNullOrEmpty(line))
                                        {
                                            // The text total grows one line at a time, and a line
                                            // the add call does not store takes its count back
                                            // off.
                                            countItems++;
                                            var infoAdded = this.AddWhiteListSubjectKeyword(connMe, line);
                                            WriteToLogFile("Info count: " + infoAdded);
                                            if (infoAdded > 0)
                                            {
                                                itemsProcessed++;
                                                // Every fifth stored text line triggers a Running
                                                // update.
                                                if (itemsProcessed % 5 == 0)
                                                {
                                                    UpdateProgressStatus(ItemInProgress.WhitelistSubjectKeyword, ImportStatus.Running, itemsProcessed, countItems);
                                                }
                                            }
                                            else
                                            {
                                                countItems--;
                                            }
                                        }
                                        else
                                        {
                                            countItems--;
                                            this.WriteToLogFile("entry is invalid: " + line);
                                        }
                                    }
                                    
                                    break;
                            }
                        }
                    }

                    // Completed uses the stored count for both values, and the refresh runs only
                    // when no exception occurred.
                    UpdateProgressStatus(ItemInProgress.WhitelistSubjectKeyword, ImportStatus.Completed, itemsProcessed, itemsProcessed);
                    this._antispamConfiguration.WriteRefresh();
                }
                catch (Exception ex)
                {
                    this.WriteToLogFile("error: ImportWhiteListSubjectKeyword: " + ex);
                    UpdateProgressStatus(ItemInProgress.WhitelistSubjectKeyword, ImportStatus.Error, itemsProcessed, countItems);
                }
            }
        }

        /// <summary>
        /// Starts the phishing-keyword import on its own thread, reporting under
        /// ImpersonationProtectionKeywords; it returns true before any keyword is read.
        /// </summary>
        public bool ImportAntiPhisingKeywordList(byte[] streamArray, string extension)
        {
            this.WriteToLogFile("Import ImportAntiPhisingKeywordList");
            UpdateProgressStatus(ItemInProgress.ImpersonationProtectionKeywords, ImportStatus.Running, 0, 0);
            List<object> objectThreadObjs = new List<object>();
            objectThreadObjs.Add(streamArray);
            objectThreadObjs.Add(extension);
            Thread thread = new Thread(ImportAntiPhisingKeywordList);
            thread.Start(objectThreadObjs);
            return true;
        }

        /// <summary>
        /// Thread worker for phishing keywords. Each entry is saved immediately through
        /// SavePhisingKeywordToDb, which returns a bool, and progress is reported after every
        /// stored entry with no throttling.
        /// </summary>
        private void ImportAntiPhisingKeywordList(object objectThreadObjs)
        {
            List<object> objectThreadObjList = ((List<object>)objectThreadObjs);
            byte[] streamArray = (byte[])objectThreadObjList[0];
            string extension = (string)objectThreadObjList[1];


            using (MemoryStream importStream = new MemoryStream(streamArray))
            {
                try
                {
                    // These counters are declared inside the try, so the catch cannot see them and
                    // reports 0 and 0 on error.
                    int itemsSuccessfull = 0;
                    int itemsFounds = 0;
                    using (StreamReader readerFile = new StreamReader(importStream))
                    {
                        using (OleDbConnection connMe = new OleDbConnection(this.GetMEConfigConnString()))
                        {
                            connMe.Open();

                            switch (extension.ToLowerInvariant())
                            {
                                case "xml":
                                    string str = readerFile.ReadToEnd();

                                    XmlDocument doc = new XmlDocument { XmlResolver = null };
                                    doc.LoadXml(str);

                                    XmlNodeList nds = doc.GetElementsByTagName("rs:data");

                                    if (nds.Count > 0)
                                    {
                                        XmlNode node = nds.Item(0);
                                        // The XML total starts at the child-node count and is
                                        // lowered once for each failed save.
                                        itemsFounds = node.ChildNodes.Count;

                                        foreach (XmlNode nd in node.ChildNodes)
                                        {
                                            if (nd.Attributes["entry"] != null)
                                            {
                                                // Empty entries are not filtered out here as they
                                                // are in the keyword whitelists. Whether they are
                                                // stored depends only on what SavePhisingKeywordToDb
                                                // returns.
                                                string entry = nd.Attributes["entry"].Value.Replace("&amp;", "&").Replace("&apos;", "'").Replace("&quot;", "\"").Replace("&lt;", "<").Replace("&gt;", ">");
                                                var insertionSuccessful = this.SavePhisingKeywordToDb(entry, connMe);
                                                if (insertionSuccessful)
                                                {
                                                    itemsSuccessfull++;
                                                    UpdateProgressStatus(ItemInProgress.ImpersonationProtectionKeywords, ImportStatus.Running, itemsSuccessfull, itemsFounds);
                                                }
                                                else
                                                {
                                                    itemsFounds--;
                                                }
                                            }
                                        }

                                        WriteToLogFile("Full XML Processed: " + itemsSuccessfull);
                                    }

                                    break;

                                case "txt":

                                    while (!readerFile.EndOfStream)
                                    {
                                        string line = readerFile.ReadLine();

                                        // Text lines shorter than three characters are skipped
                                        // without affecting either counter. Lines are passed
                                        // untrimmed.
                                        if (line != null && line.Length > 2)
                                        {
                                            var insertionSuccessful = this.SavePhisingKeywordToDb(line, connMe);
                                            if (insertionSuccessful)
                                            {
                                                itemsSuccessfull++;
                                                UpdateProgressStatus(ItemInProgress.ImpersonationProtectionKeywords, ImportStatus.Running, itemsSuccessfull, itemsFounds);
                                            }
                                            else
                                            {
                                                itemsFounds--;
                                            }
                                        }
                                    }

                                    break;
                            }
                        }
                    }

                    // The success count is reported as both processed and total, followed by the
                    // refresh.
                    UpdateProgressStatus(ItemInProgress.ImpersonationProtectionKeywords, ImportStatus.Completed, itemsSuccessfull, itemsSuccessfull);
                    _antispamConfiguration.WriteRefresh();
                }
                catch (Exception ex)
                {
                    this.WriteToLogFile("error: ImportAntiPhisingKeywordList with error " + ex);
                    UpdateProgressStatus(ItemInProgress.ImpersonationProtectionKeywords, ImportStatus.Error, 0, 0);
                }
            }
        }
        
        /// <summary>
        /// Starts the personal whitelist import for one user. The SID goes both to the status call,
        /// which tracks progress per user, and into the argument list for the worker.
        /// </summary>
        public bool ImportPersonalWhitelist(byte[] streamArray, string SID)
        {
            this.WriteToLogFile("Import ImportPersonalWhitelist ");
            UpdateProgressStatus(ItemInProgress.PersonalWhitelist, SID, ImportStatus.Running, 0, 0);
            List<object> objectThreadObjs = new List<object>();
            objectThreadObjs.Add(streamArray);
            objectThreadObjs.Add(SID);
            Thread thread = new Thread(ImportPersonalWhitelist);
            thread.Start(objectThreadObjs);
            return true;
        }

        /// <summary>
        /// Thread worker for one user's personal whitelist. Every line is read as one address, and
        /// the accepted addresses are stored with a single AddOrUpdate. There is no XML branch, so
        /// the input is always treated as plain text.
        /// </summary>
        private void ImportPersonalWhitelist(object objectThreadObjs)
        {
            List<object> objectThreadObjList = ((List<object>)objectThreadObjs);
            byte[] streamArray = (byte[])objectThreadObjList[0];
            using (MemoryStream importStream = new MemoryStream(streamArray))
            {
                // The SID is read before the try, so the catch can report the error under the
                // right user.
                string SID = (string)objectThreadObjList[1];
                try
                {
                    // The handler is chosen by machine role and initialized with the anti-spam
                    // data folder before AddOrUpdate.
                    CPWL_DBHandler pwl = new CDBFactory((SetupType)MachineRole.CurrentMachineRole).GetPersonalWhitelistDB();
                    pwl.Init(this.AntiSpamDataFolderPath);
                    List<PersonalWhitelist> pwlToBeImported = new List<PersonalWhitelist>();
                    int itemsProcessed = 0;
                    using (StreamReader readerFile = new StreamReader(importStream))
                    {
                        List<SharedSettingsDomainsObj> sharedSettingsDomainList = GetSharedSettingsDomainList();

                        while (!readerFile.EndOfStream)
                        {
                            // Trimming first means leading or trailing spaces do not fail
                            // validation or the local-domain check.
                            string email = readerFile.ReadLine().Trim();
                            // Validation without the wildcard flag does not replace '*', so the
                            // regex sees the address as written.
                            bool valid = IsEmailValid(email, false);
                            bool isEmailLocalDomainBool = this.isEmailLocalDomain(email, sharedSettingsDomainList);
                            // itemsProcessed counts every line read, including blank and rejected
                            // ones, and becomes the total in the Completed status.
                            itemsProcessed++;
                            if (valid && !isEmailLocalDomainBool)
                            {
                                pwlToBeImported.Add(new PersonalWhitelist(email, SID));
                            }
                        }
                    }

                    // With nothing accepted, AddOrUpdate is not called and Completed reports 0 of
                    // 0. For example, a file of 5 invalid lines reports 0 of 0, not 0 of 5.
                    if (pwlToBeImported.Count > 0)
                    {
                        // A false result reports Error with zero counts directly, without throwing
                        // and without a log line.
                        if (!pwl.AddOrUpdate(pwlToBeImported))
                        {
                            UpdateProgressStatus(ItemInProgress.PersonalWhitelist, SID, ImportStatus.Error, 0, 0);
                        }
                        else
                        {
                            // Reports the stored count against the number of lines read, for
                            // example 8 of 10.
                            UpdateProgressStatus(ItemInProgress.PersonalWhitelist, SID, ImportStatus.Completed, pwlToBeImported.Count, itemsProcessed);
                        }
                    }
                    else
                    {
                        UpdateProgressStatus(ItemInProgress.PersonalWhitelist, SID, ImportStatus.Completed, 0, 0);
                    }
                }
                catch (Exception ex)
                {
                    this.WriteToLogFile("error: ImportPersonalWhitelist with error " + ex);
                    UpdateProgressStatus(ItemInProgress.PersonalWhitelist, SID, ImportStatus.Error, 0, 0);
                }
            }
        }
        
        /// <summary>
        /// Starts the personal blocklist import for one user, reporting under PersonalBlacklist
        /// with the given SID.
        /// </summary>
        public bool ImportPersonalBlocklist(byte[] streamArray, string SID)
        {
            this.WriteToLogFile("Import ImportPersonalBlocklist ");
            UpdateProgressStatus(ItemInProgress.PersonalBlacklist, SID, ImportStatus.Running, 0, 0);
            List<object> objectThreadObjs = new List<object>();
            objectThreadObjs.Add(streamArray);
            objectThreadObjs.Add(SID);
            Thread thread = new Thread(ImportPersonalBlocklist);
            thread.Start(objectThreadObjs);
            return true;
        }

        /// <summary>
        /// Same flow as the personal whitelist worker, but it builds PersonalBlacklist entries and
        /// stores them through the personal blacklist handler.
        /// </summary>
        private void ImportPersonalBlocklist(object objectThreadObjs)
        {
            List<object> objectThreadObjList = ((List<object>)objectThreadObjs);
            byte[] streamArray = (byte[])objectThreadObjList[0];
            using (MemoryStream importStream = new MemoryStream(streamArray))
            {
                string SID = (string)objectThreadObjList[1];
                try
                {
                    CPBL_DBHandler pbl = new CDBFactory((SetupType)MachineRole.CurrentMachineRole).GetPersonalBlacklistDB();
                    pbl.Init(this.AntiSpamDataFolderPath);
                    List<PersonalBlacklist> pblToBeImported = new List<PersonalBlacklist>();
                    int itemsProcessed = 0;
                    using (StreamReader readerFile = new StreamReader(importStream))
                    {
                        List<SharedSettingsDomainsObj> sharedSettingsDomainList = GetSharedSettingsDomainList();

                        while (!readerFile.EndOfStream)
                        {
                            string email = readerFile.ReadLine().Trim();
                            // Like the personal whitelist, the check runs without the wildcard
                            // flag, so '*' is not replaced before matching.
                            bool valid = IsEmailValid(email, false);
                            bool isEmailLocalDomainBool = this.isEmailLocalDomain(email, sharedSettingsDomainList);
                            // Every line read is counted, whether or not it is accepted.
                            itemsProcessed++;
                            if (valid && !isEmailLocalDomainBool)
                            {
                                pblToBeImported.Add(new PersonalBlacklist(email, SID));
                            }
                        }
                    }

                    // An empty batch skips AddOrUpdate and reports Completed with 0 of 0.
                    if (pblToBeImported.Count > 0)
                    {
                        if (!pbl.AddOrUpdate(pblToBeImported))
                        {
                            UpdateProgressStatus(ItemInProgress.PersonalBlacklist, SID, ImportStatus.Error, 0, 0);
                        }
                        else
                        {
                            // Reports the stored count against the number of lines read.
                            UpdateProgressStatus(ItemInProgress.PersonalBlacklist, SID, ImportStatus.Completed, pblToBeImported.Count, itemsProcessed);
                        }
                    }
                    else
                    {
                        UpdateProgressStatus(ItemInProgress.PersonalBlacklist, SID, ImportStatus.Completed, 0, 0);
                    }
                }
                catch (Exception ex)
                {
                    this.WriteToLogFile("error: ImportPersonalBlocklist with error " + ex);
                    UpdateProgressStatus(ItemInProgress.PersonalBlacklist, SID, ImportStatus.Error, 0, 0);
                }
            }
        }

        private static bool IsEmailValid(string inputEmail, bool includesDomainWildCard)
        {
            if (includesDomainWildCard)
            {
                inputEmail = inputEmail.Replace("*", "a");
            }
            bool result = EmailValregex.IsMatch(inputEmail);
            return result;
        }

        #endregion

        #region Global Settings - Antispam responsible

        /// <summary>
        /// Queues the changed general settings as Modified entries for the other servers: the
        /// anti-spam enable flag, the administrator email, the proxy settings and the two
        /// plugin-group flags. Nothing is queued unless a multi-node setup is active and
        /// general-settings sync is on. ProxyPassword on bdInfo and ProxyUsername on previousBdInfo
        /// are changed in place, so the caller sees those changes.
        /// </summary>
        public void SynchronizeMultiServerGeneralSettings(SharedSettingsObj bdInfo, SharedSettingsObj previousBdInfo)
        {
            CentralizationObj centralizationObj = GetCentralizationSettings();
            if (centralizationObj.MultiNodeSetup.Status != MultiNodeStatus.Disabled &&
                centralizationObj.ConfigurationSync.IsGeneralSettingsEnabled)
            {
                // Engine settings
                MailEssentials.ControlLists.CMultiNodeHandler.AddEntry(new GeneralSettings.Antispam { IsEnabled = Convert.ToInt32(bdInfo.SharedGroupsManager.IsAntiSpamEnabled) }, Module.Antispam, MultiNodeAction.Modified);

                // A null previous username is normalized to an empty string.
                if (previousBdInfo.ProxyUsername == null)
                {
                    previousBdInfo.ProxyUsername = string.Empty;
                }

                // sub masked password step
                if(bdInfo.ProxyPassword == null)
                {
                    // A null incoming password falls back to the previously stored one, so the
                    // synced settings keep the old password instead of clearing it.
                    bdInfo.ProxyPassword = previousBdInfo.ProxyPassword;
                }

                // General settings sync
                MailEssentials.ControlLists.CMultiNodeHandler.AddEntry(new GeneralSettings.GeneralSettingsSync {
                    AdministratorEmail = bdInfo.AdministratorEmail
                }, Module.GeneralSettings, MultiNodeAction.Modified);


                if(previousBdInfo.ProxyUsername == null)
                {
                    previousBdInfo.ProxyUsername = string.Empty;
                }

                // sub masked password step
                if(bdInfo.ProxyPassword == null)
                {
                    bdInfo.ProxyPassword = previousBdInfo.ProxyPassword;
                }

                // If the previous password was also null, an empty string is sent instead of null.
                if(bdInfo.ProxyPassword == null)
                {
                    bdInfo.ProxyPassword = string.Empty;
                }

                var proxyUID = bdInfo.ProxyUsername;
                var proxyPass = bdInfo.ProxyPassword;

                // Empty or whitespace-only values are sent as they are; any other value goes
                // through EncryptProxyString first. For example, a username of "" stays "", while
                // "proxyuser" is sent encrypted.
                if (!String.IsNullOrWhiteSpace(proxyUID))
                {
                    proxyUID = EncryptProxyString(proxyUID);
                }
                if (!String.IsNullOrWhiteSpace(proxyPass))
                {
                    proxyPass = EncryptProxyString(proxyPass);
                }

                // Convert.ToInt32 turns each bool flag into 1 or 0 for the queued entry.
                MailEssentials.ControlLists.CMultiNodeHandler.AddEntry(new GeneralSettings.Autoupdate {
                    IsProxyEnabled = Convert.ToInt32(bdInfo.IsEnableProxy),
                    IsProxyAuthenticationEnabled = Convert.ToInt32(bdInfo.IsEnableProxyAuthentication),
                    ProxyServer = bdInfo.ProxyServer, ProxyUsername = proxyUID,
                    ProxyPassword = proxyPass, ProxyPort = bdInfo.ProxyPort
                }, Module.Autoupdate, MultiNodeAction.Modified);

                // Plugin groups
                MailEssentials.ControlLists.CMultiNodeHandler.AddEntry(new GeneralSettings.PluginGroup { ID = "<AntiMalware>", IsEnabled = Convert.ToInt32(bdInfo.SharedGroupsManager.IsAntiMalwareEnabled) }, Module.PluginGroup, MultiNodeAction.Modified);
                // These plugin-group IDs match the rule paths that GetScanningGroupsManagerObj
                // reads.
                MailEssentials.ControlLists.CMultiNodeHandler.AddEntry(new GeneralSettings.PluginGroup { ID = "<ContentFiltering>", IsEnabled = Convert.ToInt32(bdInfo.SharedGroupsManager.IsContentFilteringEnabled) }, Module.PluginGroup, MultiNodeAction.Modified);
            }
        }

        /// <summary>
        /// Queues only the serial key as a Modified GeneralSettingsSync entry, under the same
        /// multi-node and general-settings conditions as the general settings sync.
        /// </summary>
        public void SynchronizeMultiServerLicenseSettings(string serialKey)
        {
            CentralizationObj centralizationObj = GetCentralizationSettings();

            if (centralizationObj.MultiNodeSetup.Status != MultiNodeStatus.Disabled &&
                centralizationObj.ConfigurationSync.IsGeneralSettingsEnabled)
            {
                // save serial
                MailEssentials.ControlLists.CMultiNodeHandler.AddEntry(
                    new GeneralSettings.GeneralSettingsSync { Serial = serialKey },
                    Module.GeneralSettings,
                    MultiNodeAction.Modified);
            }
        }
        #endregion Global Settings - Antispam responsible

        #region Local Domains Synchronization

        /// <summary>
        /// Diffs the old and new local-domain lists and queues the removed domains as Deleted and
        /// the new ones as Added. The diff is computed whether or not sync is enabled; only the
        /// queuing depends on the settings.
        /// </summary>
        public void SynchronizeMultiServerLocalDomains(List<MELocalDomain> oldLocalDomains, List<MELocalDomain> newLocalDomains)
        {
            CentralizationObj centralizationObj = GetCentralizationSettings();

            // The code relies on MergeArrayLists returning a Hashtable with the keys
            // "deletedItems" (an ArrayList of indexes into oldLocalDomains) and "addedItems" (a
            // List<MELocalDomain>). Other key names or types fail the casts.
            Hashtable addedDeletedResults = MergeArrayLists(oldLocalDomains, newLocalDomains);
            ArrayList deletedItems = (ArrayList)addedDeletedResults["deletedItems"];
            List<MELocalDomain> addedItems = (List<MELocalDomain>)addedDeletedResults["addedItems"];

            List<MELocalDomain> deletedItemsList = new List<MELocalDomain>();
            // The loop walks the indexes from last to first, so indexes [0, 2] produce [old[2],
            // old[0]]. Only Entry and Description are copied into each new object.
            for (int index = deletedItems.Count - 1; index >= 0; index--)
            {
                int itemPosition = Convert.ToInt32(deletedItems[index]);
                MELocalDomain subDomain = oldLocalDomains[itemPosition];
                deletedItemsList.Add(new MELocalDomain { Entry = subDomain.Entry, Description = subDomain.Description });
            }

            if (centralizationObj.MultiNodeSetup.Status != MultiNodeStatus.Disabled &&
                    centralizationObj.ConfigurationSync.IsLocalDomainsEnabled)
            {
                // Empty lists are skipped so that no empty change set is queued.
                if (deletedItemsList.Count > 0)
                {
                    // save deleted domains
                    MailEssentials.ControlLists.CMultiNodeHandler.AddEntry(deletedItemsList, Module.LocalDomains, MultiNodeAction.Deleted);
                }
                if (addedItems.Count > 0)
                {
                    // save added domains
                    MailEssentials.ControlLists.CMultiNodeHandler.AddEntry(addedItems, Module.LocalDomains, MultiNodeAction.Added);
                }
            }
        }

        #endregion Local Domains Synchronization

        #region Plugins Groups

        /// <summary>
        /// Builds the plugin-group state from two configuration rules, reading the ENABLED value of
        /// the anti-malware and content-filtering groups. GetScanningGroupsInfo then fills in the
        /// remaining fields through the ref parameter before the object is returned.
        /// </summary>
        private ScanningGroupsManagerObj GetScanningGroupsManagerObj()
        {
            ScanningGroupsManagerObj result = new ScanningGroupsManagerObj();

            MEC.ConfigurationServices.ConfigurationService creader = MEC.ConfigurationServices.ConfigurationService.CreateInstance();

            MEC.ConfigurationServices.IRule IGroupAntiMalewarePlugin = creader.Read(@"Rule://plugingroups/<AntiMalware>");
            // Convert.ToBoolean gives false for a null value and throws FormatException for a
            // string other than "True" or "False".
            result.IsAntiMalwareEnabled = Convert.ToBoolean(IGroupAntiMalewarePlugin.GetValue("ENABLED"));

            MEC.ConfigurationServices.IRule IGroupContentFilteringPlugin = creader.Read(@"Rule://plugingroups/<ContentFiltering>");
            result.IsContentFilteringEnabled = Convert.ToBoolean(IGroupContentFilteringPlugin.GetValue("ENABLED"));

            IGroupContentFilteringPlugin.Close();

            GetScanningGroupsInfo(ref result);
            return result;
        }
        
        #endregion Plugins Groups
    }
}
