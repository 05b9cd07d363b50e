/*
 * Manages the keyword rows behind content-checking rules, kept in two ODBC tables, one for message
 * bodies and one for subjects, keyed by the rule's parent id. Callers add, delete, list and
 * bulk-import rows, and each change ends with a configuration refresh. Imports run on a new thread
 * that turns each line or XML row into operand-tagged sub-items through Parse, skips conditions
 * that GetKeywordFilteringBodyList shows already exist, and reports progress into a shared
 * dictionary under ImportLock that GetImportStatus polls. When multi-node setup is not Disabled,
 * adds and deletes are mirrored into a Firebird keyword database labelled with the rule's display
 * name. A repeating timer retries pending EULA acceptance.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.ServiceProcess;
using System.Configuration;
using System.Data;
using System.Data.Odbc;
using System.IO;
using System.Threading;
using System.Xml;
using System.Diagnostics;
using System.Security;
using ML.Remoting;
using Microsoft.Win32;
using System.DirectoryServices;
using System.Xml.XPath;
using System.DirectoryServices.AccountManagement;  

using MEC.ConfigurationServices;            // Configuration Services
using MailEssentials.Configuration;

using MEC.Configuration.Base;
using MailEssentials.Logger;
using MailEssentials.Utilities;

using MailEssentials.ControlLists;

namespace MEC.Configuration
{
    /// <summary>
    /// Main remoting object for Configuration services
    /// </summary>
    public partial class RemotingHelper : MarshalByRefObject, IRemotingComponent, IRemotingHelper
    {
        #region Content Checking

        #region delete
        /// <summary>
        /// Removes content checking body rules item
        /// </summary>
        /// <param name="itemsToDelete"></param>
        /// <returns></returns>
        public UpdateResults DeleteContentCheckBodyList(List<ContCheckSubBodyObj> itemsToDelete)
        {
            // Deletions run one parameterized command per item on a single open connection with no
            // transaction, so a failure partway leaves the earlier rows already deleted.
            WriteToLogFile("Deleting from Content Checking Body");

            string strConnection = this.GetMSecConfigConnString();
            // Each ExecuteNonQuery result overwrites this value, so the returned result follows
            // the row count of the last item deleted.
            int iRowState = 0;

            using (OdbcConnection conn = new OdbcConnection(strConnection))
            {
                try
                {
                    conn.Open();
                    foreach (ContCheckSubBodyObj obj in itemsToDelete)
                    {
                        using (OdbcCommand cmd = conn.CreateCommand())
                        {
                            // Rows match on parent id, word text and numeric operand together, so
                            // an item whose operand differs from the stored value deletes nothing.
                            // ODBC binds ? markers by position, so the parameter names below are
                            // ignored and only the order of the adds matters.
                            cmd.CommandText = "Delete from tb_contcheck_body_list where " +
                                                        "parent_id = ? and words = ? and operand = ?";
                            cmd.CommandType = CommandType.Text;

                            cmd.Parameters.AddWithValue("@parent_id", obj.ParentId);
                            cmd.Parameters.AddWithValue("@words", obj.Word);
                            // A non-numeric operand string throws here; the catch below logs it
                            // and the remaining items are skipped.
                            cmd.Parameters.AddWithValue("@operandId", Convert.ToInt32(obj.Operand));

                            iRowState = cmd.ExecuteNonQuery();
                        }
                    }

                    // The Firebird mirror is reached only after every ODBC delete in the loop has
                    // run without an exception, and only when multi-node status is anything other
                    // than Disabled.
                    if (this.GetCentralizationSettings().MultiNodeSetup.Status != MultiNodeStatus.Disabled)
                    {
                        string ruleDisplayName = string.Empty;
                        // The display name is read once from the first item's rule and applied to
                        // every item in the batch; with an empty list it stays empty and the loop
                        // below does nothing.
                        if (itemsToDelete.Count > 0)
                        {
                            ConfigurationService confService = ConfigurationService.CreateInstance();
                            IRule rule = confService.Read(string.Format("Rule://contentchecking/{0}", itemsToDelete[0].ParentId));
                            ruleDisplayName = rule.GetValue("DISPLAYNAME").ToString();
                            rule.Close();
                        }

                        MailEssentials.ControlLists.ContentFiltering.ContentChecking.CContCheck_DBHandler keywordFilteringDb =
                                                        new CDBFactory(SetupType.Firebird).GetKeywordFilteringDB();
                        // The handler is initialised with the data folder before any DeleteBody
                        // call is made on it.
                        keywordFilteringDb.Init(this.EmailSecurityDataFolder);
                        foreach (ContCheckSubBodyObj item in itemsToDelete)
                        {
                            // The Firebird copy is matched by words, numeric operand and rule
                            // display name rather than by parent id.
                            keywordFilteringDb.DeleteBody(new Base.ContentFilteringRules.CCBody
                            {
                                Words = item.Word,
                                Operand = Convert.ToInt32(item.Operand),
                                RuleDisplayName = ruleDisplayName
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and swallowed, so callers learn of a failure only through
                    // the returned result.
                    this.WriteToLogFile("error: DeleteContentCheckBodyList " + ex);
                }
                finally
                {
                    conn.Close();
                }
            }

            // Success needs a positive row count; only then is a refresh triggered. Example:
            // deleting an item that no longer exists gives 0 and returns UPDATE_ERROR without a
            // refresh.
            if (iRowState > 0)
            {
                this.CsForceRefresh();
                return UpdateResults.UPDATE_SUCCESS;
            }
            else
            {
                return UpdateResults.UPDATE_ERROR;
            }
        }
      
        #endregion

        #region Import

        /// <summary>
        /// Adds Content Checking item from an import operation
        /// </summary>
        /// <param name="streamArray"></param>
        /// <param name="parentId"></param>
        /// <param name="records"></param>
        /// <param name="extension"></param>
        /// <returns></returns>
        public bool ImportContentCheckBodyList(byte[] streamArray, string parentId, int records, string extension)
        {
            WriteToLogFile("Import ImportContentCheckBodyList");
            // A progress entry is registered before the worker starts, so a status poll issued
            // right after this call finds an InProgress entry instead of a default object.
            UpdateProgressStatus(ItemInProgress.ContentFilteringBody, parentId, ImportStatus.InProgress, 0, 0);

            // The worker receives its arguments through one object list; the order here (bytes,
            // parent id, records, extension) must match the index casts in the worker.
            List<object> objectThreadObjs = new List<object>();
            objectThreadObjs.Add(streamArray);
            objectThreadObjs.Add(parentId);
            objectThreadObjs.Add(records);
            objectThreadObjs.Add(extension);

            // The import runs on a newly created thread and this method returns true at once;
            // results are only visible through GetImportStatus. A new Thread is a foreground
            // thread by default, so it keeps the process alive until it ends.
            Thread thread = new Thread(ImportContentCheckBodyList);
            thread.Start(objectThreadObjs);
            
			return true;
        }

        /// <summary>
        /// Imports file from the user. 
        /// Processes the import file and write to database
        /// </summary>
        /// <param name="objectThreadObjs"></param>
        private void ImportContentCheckBodyList(object objectThreadObjs)
        {
            // The caller's records value becomes the starting operand counter, which Parse adds to
            // every stored operand and which advances once per inserted sub-item.
            List<object> newObjectThreadObjs = (List<object>)objectThreadObjs;
            byte[] streamArray = (byte[])newObjectThreadObjs[0];
            string parentId = (string)newObjectThreadObjs[1];
            int operatorCount = (int)newObjectThreadObjs[2];
            string extension = (string)newObjectThreadObjs[3];

            using (MemoryStream streamMemory = new MemoryStream(streamArray))
            {
                // For XML, recordsFound is set to the row count and then decremented for each row
                // that is blank, "||" or yields no insert; rows skipped as duplicates or lacking
                // an entry attribute are not subtracted.
                int recordsFound = 0;
                int recordsProcessed = 0;
                try
                {
                    UpdateProgressStatus(ItemInProgress.ContentFilteringBody, parentId, ImportStatus.InProgress, 0, recordsFound);

                    // StreamReader detects a byte order mark and otherwise decodes the bytes as
                    // UTF-8.
                    using (StreamReader sReader = new StreamReader(streamMemory))
                    {
                        using (OdbcConnection conn = new OdbcConnection(this.GetMSecConfigConnString()))
                        {
                            conn.Open();
                            // The extension is compared case-insensitively; any value other than
                            // xml or txt inserts nothing yet still ends with a Finished status and
                            // a refresh.
                            if (extension.ToLowerInvariant() == "xml")
                            {
                                string body = sReader.ReadToEnd();

                                // With a null resolver the loader does not fetch external DTDs or
                                // entities referenced by the document.
                                XmlDocument doc = new XmlDocument { XmlResolver = null };
                                doc.LoadXml(body);

                                // Only the first element with the qualified name rs:data is read;
                                // each of its child elements is one row whose entry attribute
                                // holds the condition text.
                                XmlNodeList block = doc.GetElementsByTagName("rs:data");
                                if (block.Count > 0)
                                {
                                    // Existing conditions are rebuilt as whole joined strings, so
                                    // an imported row equal to a complete stored condition,
                                    // ignoring case, is skipped.
                                    List<KeywordFilteringBody> existingKeywordFilteringBodyList = GetKeywordFilteringBodyList(parentId,
                                                                "BODY", "BODY", "OPERAND");

                                    XmlNode node = block.Item(0);
                                    // The expected total starts as the number of child nodes of
                                    // that element.
                                    recordsFound = node.ChildNodes.Count;
                                    foreach (XmlNode rowNode in node.ChildNodes)
                                    {
                                        // Rows without an entry attribute are passed over.
                                        if (rowNode.Attributes["entry"] != null)
                                        {
                                            // Entity text left in the attribute value after XML
                                            // parsing is unescaped once more. Example: a stored
                                            // "&amp;lt;" arrives as "&lt;" and becomes "<".
                                            string entry = rowNode.Attributes["entry"].Value.Replace("&amp;", "&").Replace("&apos;",
                                                                "'").Replace("&quot;", "\"").Replace("&lt;", "<").Replace("&gt;", ">");

                                            // Both sides are lowered with culture-sensitive
                                            // ToLower; a match leaves the row skipped but still
                                            // counted in recordsFound.
                                            int foundAt = existingKeywordFilteringBodyList.FindIndex(key => key.Word.ToLower().Equals(entry.ToLower()));
                                            if (foundAt == -1)
                                            {
                                                // "||" and empty entries are ignored and removed
                                                // from the expected total.
                                                if (entry != "||" && !string.IsNullOrEmpty(entry))
                                                {
                                                    // Parse throws FormatException for a condition that
                                                    // starts or ends with an operator; that exception
                                                    // leaves the loop, so the whole import stops with
                                                    // Error status while rows already inserted remain.
                                                    List<ContCheckSubBodyObj> sublistinsert = this.Parse(operatorCount, entry, parentId);
                                                    int lastId = 0;
                                                    foreach (ContCheckSubBodyObj relatedItem in sublistinsert)
                                                    {
                                                        // Each sub-item is inserted on the shared open
                                                        // connection and the returned values are summed, so
                                                        // a positive total means at least one part of the
                                                        // condition was stored.
                                                        lastId += this.AddContentCheckBodyList(relatedItem, conn);
                                                        // The counter advances per sub-item, so consecutive
                                                        // conditions get distinct offsets. Example: starting
                                                        // at 10, a three-part condition uses 10, 11 and 12,
                                                        // and the next condition starts at 13.
                                                        operatorCount++;
                                                    }
                                                    if (lastId > 0)
                                                    {
                                                        recordsProcessed++;
                                                        // Progress is pushed only on every second processed
                                                        // row, while the text branch below pushes after each
                                                        // row.
                                                        if (recordsProcessed % 2 == 0)
                                                        {
                                                            UpdateProgressStatus(ItemInProgress.ContentFilteringBody, parentId, ImportStatus.InProgress, recordsProcessed, recordsFound);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        recordsFound--;
                                                    }
                                                }
                                                else
                                                {
                                                    recordsFound--;
                                                }
                                            }
                                        }
                                    }
                                    WriteToLogFile("Full XML Processed: " + recordsProcessed);
                                }
                              
                            }
                            // This is a separate if rather than else-if, but the lowered extension
                            // cannot equal both values.
                            if (extension.ToLowerInvariant() == "txt")
                            {
                                List<KeywordFilteringBody> existingKeywordFilteringBodyList = GetKeywordFilteringBodyList(parentId,
                                                                "BODY", "BODY", "OPERAND");
                               
                                while (!sReader.EndOfStream)
                                {
                                    // Each line is one condition. recordsFound is never set from a
                                    // line count here, so it only falls to zero or below, and
                                    // UpdateProgressStatus then reports processed plus two as the
                                    // line total.
                                    string entry = sReader.ReadLine();
                                    // ReadLine cannot return null here because EndOfStream was
                                    // checked first.
                                    int foundAt = existingKeywordFilteringBodyList.FindIndex(key => key.Word.ToLower().Equals(entry.ToLower()));
                                    if (foundAt == -1)
                                    {
                                        if (entry != "||" && !string.IsNullOrEmpty(entry))
                                        {
                                            List<ContCheckSubBodyObj> sublist = this.Parse(operatorCount, entry, parentId);
                                            int lastId = 0;
                                            foreach (ContCheckSubBodyObj relatedItem in sublist)
                                            {
                                                lastId += this.AddContentCheckBodyList(relatedItem, conn);
                                                operatorCount++;
                                            }
                                            if (lastId > 0)
                                            {
                                                recordsProcessed++;
                                                UpdateProgressStatus(ItemInProgress.ContentFilteringBody, parentId, ImportStatus.InProgress, recordsProcessed, recordsFound);
                                            }
                                            else
                                            {
                                                recordsFound--;
                                            }
                                        }
                                        else
                                        {
                                            recordsFound--;
                                        }
                                    }
                                }
                            }

                            conn.Close();
                        }
                    }
                    // On completion both counts are set to recordsProcessed, so the status shows
                    // every counted row as done; GetImportStatus removes this entry the next time
                    // it is read.
                    UpdateProgressStatus(ItemInProgress.ContentFilteringBody, parentId, ImportStatus.Finished, recordsProcessed, recordsProcessed);
                    // Imports finish with WriteRefresh on the antispam configuration, whereas
                    // single adds and deletes use CsForceRefresh.
                    this._antispamConfiguration.WriteRefresh();
                }
                catch (Exception ex)
                {
                    // Any failure, such as a parse FormatException, an XML load error or a
                    // database error, is logged and recorded as Error with the counts reached so
                    // far; inserted rows are not rolled back.
                    WriteToLogFile("error: ImportContentCheckBodyList with error " + ex);
                    UpdateProgressStatus(ItemInProgress.ContentFilteringBody, parentId, ImportStatus.Error, recordsProcessed, recordsFound);
                }
            }
        }

        /// <summary>
        /// Splits one condition string into rows, each carrying the parent id, a word and an
        /// operand string that is an operator code plus a running counter. A plain word becomes one
        /// row. A condition joined by AND, OR, AND NOT or OR NOT becomes one row per part: the
        /// first tagged with the left-bracket code, later ones with the code of the operator before
        /// them, and the last one also carrying the right-bracket code.
        /// </summary>
        List<ContCheckSubBodyObj> Parse(int operatorCount, string conditionString, string parentId)
        {
            // Basic input checking
            conditionString = conditionString.Trim();
            // Rejects a bare operator or a condition that starts or ends with one next to a space.
            // Example: "OR spam" and "spam AND" throw, while "ORDER" passes because the check
            // needs the space. The length guards keep every Substring within range.
            int textLen = conditionString.Length;
            if (((textLen == 2 && conditionString == "OR") ||
                 (textLen >= 3 && (conditionString == "AND" ||
                                   conditionString == "NOT" ||
                                   conditionString.Substring(0, 3) == "OR " ||
                                   conditionString.Substring(textLen - 3) == " OR")) ||
                 (textLen >= 4 && ((conditionString.Substring(0, 4) == "AND "
                                   || conditionString.Substring(0, 4) == "NOT "
                                   || conditionString.Substring(textLen - 4) == " AND"
                                   || conditionString.Substring(textLen - 4) == " NOT")))))
            {

                string message = "Condition cannot start or end with an operator: " + conditionString;
                throw new FormatException(message);
            }

            List<ContCheckSubBodyObj> items = new List<ContCheckSubBodyObj>();
            // Operators are recognised only in upper case and surrounded by single spaces, so
            // "spam and eggs" is stored as one word.
            if (conditionString.IndexOf(" AND ") == -1
                && conditionString.IndexOf(" OR ") == -1
                && conditionString.IndexOf(" AND NOT ") == -1
                && conditionString.IndexOf(" OR NOT ") == -1)
            {
                //we have no operators

                items.Add(new ContCheckSubBodyObj(
                                              parentId,
                                              conditionString,
                                              (operatorCount).ToString()));
                operatorCount++;
            }
            else
            {
                //we have a complex conditional
                //split by operator
                string operatorString = conditionString.Replace(" AND NOT ", "\x04");
                // The two-word operators are replaced before the single-word ones; otherwise " AND
                // " would consume the front of " AND NOT " and leave "NOT x" as a part. Each
                // operator becomes one control character used as the split point.
                operatorString = operatorString.Replace(" OR NOT ", "\x05");
                operatorString = operatorString.Replace(" OR ", "\x03");
                operatorString = operatorString.Replace(" AND ", "\x02");
                // Example: "cheap AND pills OR NOT spam" becomes "cheap\x02pills\x05spam" and
                // splits into the three parts cheap, pills and spam.
                string[] parts = operatorString.Split('\x02', '\x03', '\x04', '\x05');
                for (int i = 0; i < parts.Length; i++)
                {
                    int operandId = 0;
                    if (i == 0)
                    {
                        //this is the first item
                        operandId = CsopLeftBracket;
                    }
                    else
                    {
                        // operatorString has already lost everything up to the end of the previous
                        // part, so its first character is the separator before this part. In the
                        // example, pills sees \x02 (AND) and spam sees \x05 (OR NOT).
                        switch (operatorString.Substring(0, 1))
                        {
                            case "\x02":
                                operandId = CsopAnd;
                                break;
                            case "\x03":
                                // OR adds no code, so an OR part carries only the counter plus any
                                // right-bracket code.
                                operandId = 0;
                                break;
                            case "\x04":
                                // AND NOT is encoded as the sum of the NOT and AND codes.
                                operandId = CsopNot + CsopAnd;
                                break;
                            case "\x05":
                                operandId = CsopNot;
                                break;
                        }
                    }
                    // The last part adds the right-bracket code on top of its operator, so "a OR
                    // b" stores the left-bracket code for a and the right-bracket code alone for
                    // b.
                    if (i == parts.Length - 1)
                    {
                        //this is the last item
                        operandId = operandId + CsopRightBracket;
                    }

                    // Every stored operand is a code plus the running counter. GetFilterOperator
                    // decodes operands only by range, so a counter large enough to cross into the
                    // next range would be read back as a different operator.
                    items.Add(new ContCheckSubBodyObj(
                                                 parentId,
                                                 parts[i],
                                                 (operandId + operatorCount).ToString()));

                    operatorCount++;
                    // Removes the text through the current part, so the first character of what
                    // remains is the separator for the next part.
                    operatorString = operatorString.Remove(0, operatorString.IndexOf(parts[i]) + parts[i].Length);
                }
            }
            return items;
        }

        #endregion

        #region retrieve
        /// <summary>
        /// Gets list from the database for display in the list view
        /// </summary>
        /// <param name="parentId"></param>
        /// <returns></returns>
        public List<string> GetContentCheckBodyList(string parentId)
        {
            // Rows come back ordered by id, each flattened to word, "~div~", operand. Example:
            // word "pills" with operand 12 gives "pills~div~12". A database error is logged and
            // whatever was read before it is returned, possibly an empty list.
            List<string> returnList = new List<string>();
            using (OdbcConnection conn = new OdbcConnection(GetMSecConfigConnString()))
            {
                try
                {
                    conn.Open();

                    using (OdbcCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT " +
                                                    "`id`, `words`, `operand` " +
                                            "FROM `tb_contcheck_body_list` " +
                                                "WHERE `parent_id` = ? " +
                                                "ORDER BY `id`";

                        cmd.CommandType = CommandType.Text;

                        // The single ? marker is bound by position to this parent id.
                        cmd.Parameters.AddWithValue("@parent_id", parentId);

                        using (OdbcDataReader sqlReader = cmd.ExecuteReader())
                        {
                            while (sqlReader.Read())
                            {
                                KeywordFilteringBody item = new KeywordFilteringBody();
                                item.Word = Convert.ToString(sqlReader["words"]);
                                item.Operand = Convert.ToString(sqlReader["operand"]);

                                returnList.Add(item.Word + "~div~" + item.Operand );
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    this.WriteToLogFile("error: GetContentCheckBodyList " + ex);
                }
                finally
                {
                    conn.Close();
                }
            }
            return returnList;
        }

        #endregion
        #endregion

        #region content checking 2

        #region subject

        #region addSubject

        /// <summary>
        /// Adds item to database for Content Checking Subject Rules
        /// </summary>
        /// <param name="itemsToAdd"></param>
        /// <returns></returns>
        public UpdateResults AddContentCheckSubjectList(List<ContCheckSubBodyObj> itemsToAdd)
        {
            // Inserts each item through the per-item overload on one connection and sums their
            // results. The first exception stops the batch, is logged with its message only, and
            // leaves earlier inserts in place. A positive total returns success and triggers a
            // refresh.
            string strConnection = this.GetMSecConfigConnString();
            int iRowState = 0;

            using (OdbcConnection conn = new OdbcConnection(strConnection))
            {
                try
                {
                    conn.Open();
                    foreach (ContCheckSubBodyObj obj in itemsToAdd)
                    {
                        iRowState += this.AddContentCheckSubjectList(obj, conn);
                    }
                }
                catch (Exception ex)
                {
                    this.WriteToLogFile("error: AddContentCheckSubjectList " + ex.Message);
                }
                finally
                {
                    conn.Close();
                }
            }


            if (iRowState > 0)
            {
                this.CsForceRefresh();

                return UpdateResults.UPDATE_SUCCESS;
            }
            else
            {
                return UpdateResults.UPDATE_ERROR;
            }
        }

        /// <summary>
        /// Adds item to content checking rules
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="connection"></param>
        private int AddContentCheckSubjectList(ContCheckSubBodyObj obj, OdbcConnection connection)
        {
            // Inserts one subject row and returns ExecuteNonQuery's affected count; exceptions are
            // not caught here, so both the batch add and the import worker receive them.
            int returnCode = 0;
            using (OdbcCommand cmd = connection.CreateCommand())
            {
                // ODBC binds by position, so the parameters must be added in the column order
                // parent id, words, operand.
                cmd.CommandText = "Insert into tb_contcheck_subject_list " +
                                            "(parent_id,words,operand) Values(?,?,?)";

                cmd.CommandType = CommandType.Text;

                cmd.Parameters.AddWithValue("@parent_id",
                                                                            obj.ParentId);
                cmd.Parameters.AddWithValue("@words",
                                                                            obj.Word);
                cmd.Parameters.AddWithValue("@operandId",
                                                                            Convert.ToInt32(obj.Operand));

                returnCode = cmd.ExecuteNonQuery();
            }

            // In multi-node mode the row is also written to the Firebird subject store, labelled
            // with the rule's display name read from the configuration service for every item.
            // This runs after the ODBC insert, so an exception here still leaves the ODBC row
            // added.
            if (this.GetCentralizationSettings().MultiNodeSetup.Status != MultiNodeStatus.Disabled)
            {
                string ruleDisplayName = string.Empty;
                ConfigurationService confService = ConfigurationService.CreateInstance();
                IRule rule = confService.Read(string.Format("Rule://contentchecking/{0}", obj.ParentId));
                ruleDisplayName = rule.GetValue("DISPLAYNAME").ToString();
                rule.Close();

                MailEssentials.ControlLists.ContentFiltering.ContentChecking.CContCheck_DBHandler keywordFilteringDb =
                                                new CDBFactory(SetupType.Firebird).GetKeywordFilteringDB();
                keywordFilteringDb.Init(this.EmailSecurityDataFolder);
                keywordFilteringDb.AddSubject(new Base.ContentFilteringRules.CCSubject
                {
                    Words = obj.Word,
                    Operand = Convert.ToInt32(obj.Operand),
                    RuleDisplayName = ruleDisplayName
                });
            }

            return returnCode;
        }
        #endregion

        #region deleteSubject

        /// <summary>
        /// Removes content checking subject rules item
        /// </summary>
        /// <param name="itemsToDelete"></param>
        /// <returns></returns>
        public UpdateResults DeleteContentCheckSubjectList(List<ContCheckSubBodyObj> itemsToDelete)
        {
            // Same flow as the body delete, against the subject table and the Firebird subject
            // store.
            WriteToLogFile("Deleting from Content Checking Subject");

            string strConnection = this.GetMSecConfigConnString();
            int iRowState = 0;

            using (OdbcConnection conn = new OdbcConnection(strConnection))
            {
                try
                {
                    conn.Open();
                    foreach (ContCheckSubBodyObj obj in itemsToDelete)
                    {
                        using (OdbcCommand cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = "Delete from tb_contcheck_subject_list where " +
                                                        "parent_id = ? and words = ? and operand = ?";
                            cmd.CommandType = CommandType.Text;

                            cmd.Parameters.AddWithValue("@parent_id", obj.ParentId);
                            cmd.Parameters.AddWithValue("@words", obj.Word);
                            cmd.Parameters.AddWithValue("@operandId", Convert.ToInt32(obj.Operand));

                            // Each result replaces the previous count, as in the body delete.
                            iRowState = cmd.ExecuteNonQuery();
                        }
                    }

                    if (this.GetCentralizationSettings().MultiNodeSetup.Status != MultiNodeStatus.Disabled)
                    {
                        string ruleDisplayName = string.Empty;
                        if (itemsToDelete.Count > 0)
                        {
                            ConfigurationService confService = ConfigurationService.CreateInstance();
                            // The first item's rule supplies the display name used for every item
                            // in the batch.
                            IRule rule = confService.Read(string.Format("Rule://contentchecking/{0}", itemsToDelete[0].ParentId));
                            ruleDisplayName = rule.GetValue("DISPLAYNAME").ToString();
                            rule.Close();
                        }

                        MailEssentials.ControlLists.ContentFiltering.ContentChecking.CContCheck_DBHandler keywordFilteringDb =
                                                        new CDBFactory(SetupType.Firebird).GetKeywordFilteringDB();
                        keywordFilteringDb.Init(this.EmailSecurityDataFolder);
                        foreach (ContCheckSubBodyObj item in itemsToDelete)
                        {
                            keywordFilteringDb.DeleteSubject(new Base.ContentFilteringRules.CCSubject
                            {
                                Words = item.Word,
                                Operand = Convert.ToInt32(item.Operand),
                                RuleDisplayName = ruleDisplayName
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    this.WriteToLogFile("error: DeleteContentCheckBodyList " + ex);
                }
                finally
                {
                    conn.Close();
                }
            }

            // Success and refresh depend on the count left by the last delete in the loop.
            if (iRowState > 0)
            {
                this.CsForceRefresh();
                return UpdateResults.UPDATE_SUCCESS;
            }
            else
            {
                return UpdateResults.UPDATE_ERROR;
            }
        }

        #endregion

        #region importSubject
        /// <summary>
        /// Adds Content Checking item from an import operation
        /// </summary>
        /// <param name="streamArray"></param>
        /// <param name="parentId"></param>
        /// <param name="records"></param>
        /// <param name="extension"></param>
        /// <returns></returns>
        public bool ImportContentCheckSubjectList(byte[] streamArray, string parentId, int records, string extension)
        {
            WriteToLogFile("Import ImportContentCheckSubjectList");
            // Subject imports use their own ItemInProgress key, so a body import and a subject
            // import for the same rule are tracked side by side.
            UpdateProgressStatus(ItemInProgress.ContentFilteringSubject, parentId, ImportStatus.InProgress, 0, 0);

            List<object> objectThreadObjs = new List<object>();
            objectThreadObjs.Add(streamArray);
            objectThreadObjs.Add(parentId);
            objectThreadObjs.Add(records);
            objectThreadObjs.Add(extension);

            Thread thread = new Thread(ImportContentCheckSubjectList);
            thread.Start(objectThreadObjs);

            return true;
        }

        /// <summary>
        /// Imports file from the user. 
        /// Processes the import file and write to database
        /// </summary>
        /// <param name="objectThreadObjs"></param>
        private void ImportContentCheckSubjectList(object objectThreadObjs)
        {
            // Same worker as the body import, but it reads existing conditions from the rule's
            // SUBJECT values and inserts into the subject table.
            List<object> newObjectThreadObjs = (List<object>)objectThreadObjs;
            byte[] streamArray = (byte[])newObjectThreadObjs[0];
            string parentId = (string)newObjectThreadObjs[1];
            int operatorCount = (int)newObjectThreadObjs[2];
            string extension = (string)newObjectThreadObjs[3];

            using (MemoryStream streamMemory = new MemoryStream(streamArray))
            {
                int recordsFound = 0;
                int recordsProcessed = 0;
                try
                {
                    UpdateProgressStatus(ItemInProgress.ContentFilteringSubject, parentId, ImportStatus.InProgress, 0, recordsFound);

                    using (StreamReader sReader = new StreamReader(streamMemory))
                    {
                        using (OdbcConnection conn = new OdbcConnection(this.GetMSecConfigConnString()))
                        {
                            conn.Open();
                            if (extension.ToLowerInvariant() == "xml")
                            {
                                string body = sReader.ReadToEnd();

                                XmlDocument doc = new XmlDocument { XmlResolver = null };
                                doc.LoadXml(body);

                                XmlNodeList block = doc.GetElementsByTagName("rs:data");
                                if (block.Count > 0)
                                {
                                    // The helper's list type says body, but here it holds the
                                    // rule's existing subject conditions.
                                    List<KeywordFilteringBody> existingKeywordFilteringBodyList = GetKeywordFilteringBodyList(parentId,
                                                                "SUBJECT", "SUBJECT", "OPERAND");

                                    XmlNode node = block.Item(0);
                                    recordsFound = node.ChildNodes.Count;
                                    foreach (XmlNode rowNode in node.ChildNodes)
                                    {
                                        if (rowNode.Attributes["entry"] != null)
                                        {
                                            // The same extra entity unescaping as the body import
                                            // is applied to the attribute value.
                                            string entry = rowNode.Attributes["entry"].Value.Replace("&amp;", "&").Replace("&apos;",
                                                                "'").Replace("&quot;", "\"").Replace("&lt;", "<").Replace("&gt;", ">");

                                            int foundAt = existingKeywordFilteringBodyList.FindIndex(key => key.Word.ToLower().Equals(entry.ToLower()));
                                            if (foundAt == -1)
                                            {
                                                if (entry != "||" && !string.IsNullOrEmpty(entry))
                                                {
                                                    List<ContCheckSubBodyObj> sublistinsert = this.Parse(operatorCount, entry, parentId);
                                                    int lastId = 0;
                                                    foreach (ContCheckSubBodyObj relatedItem in sublistinsert)
                                                    {
                                                        lastId += this.AddContentCheckSubjectList(relatedItem, conn);
                                                        operatorCount++;
                                                    }
                                                    if (lastId > 0)
                                                    {
                                                        recordsProcessed++;
                                                        // Every second processed row updates progress; the
                                                        // final counts are written after the loop.
                                                        if (recordsProcessed % 2 == 0)
                                                        {
                                                            UpdateProgressStatus(ItemInProgress.ContentFilteringSubject, parentId, ImportStatus.InProgress, recordsProcessed, recordsFound);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        recordsFound--;
                                                    }
                                                }
                                                else
                                                {
                                                    recordsFound--;
                                                }
                                            }
                                        }
                                    }
                                    WriteToLogFile("Full XML Processed: " + recordsProcessed);
                                }

                            }
                            if (extension.ToLowerInvariant() == "txt")
                            {
                                List<KeywordFilteringBody> existingKeywordFilteringBodyList = GetKeywordFilteringBodyList(parentId,
                                                                "SUBJECT", "SUBJECT", "OPERAND");

                                while (!sReader.EndOfStream)
                                {
                                    string entry = sReader.ReadLine();
                                    // The same case-insensitive whole-condition duplicate check as
                                    // the body import.
                                    int foundAt = existingKeywordFilteringBodyList.FindIndex(key => key.Word.ToLower().Equals(entry.ToLower()));
                                    if (foundAt == -1)
                                    {
                                        if (entry != "||" && !string.IsNullOrEmpty(entry))
                                        {
                                            List<ContCheckSubBodyObj> sublist = this.Parse(operatorCount, entry, parentId);
                                            int lastId = 0;
                                            foreach (ContCheckSubBodyObj relatedItem in sublist)
                                            {
                                                lastId += this.AddContentCheckSubjectList(relatedItem, conn);
                                                operatorCount++;
                                            }
                                            if (lastId > 0)
                                            {
                                                recordsProcessed++;
                                                // Text imports update progress after every processed
                                                // line.
                                                UpdateProgressStatus(ItemInProgress.ContentFilteringSubject, parentId, ImportStatus.InProgress, recordsProcessed, recordsFound);
                                            }
                                            else
                                            {
                                                recordsFound--;
                                            }
                                        }
                                        else
                                        {
                                            recordsFound--;
                                        }
                                    }
                                }
                            }

                            conn.Close();
                        }
                    }
                    // Completion sets processed and total to the same value.
                    UpdateProgressStatus(ItemInProgress.ContentFilteringSubject, parentId, ImportStatus.Finished, recordsProcessed, recordsProcessed);
                    this._antispamConfiguration.WriteRefresh();
                }
                catch (Exception ex)
                {
                    WriteToLogFile("error: ImportContentCheckSubjectList with error " + ex);
                    // The import stops at the first failure and records Error with the counts
                    // reached so far.
                    UpdateProgressStatus(ItemInProgress.ContentFilteringSubject, parentId, ImportStatus.Error, recordsProcessed, recordsFound);
                }
            }
        }
        #endregion

        #region retrieveSubject

        /// <summary>
        /// Gets list from the database for display in the list view
        /// </summary>
        /// <param name="parentId"></param>
        /// <returns></returns>
        public List<string> GetContentCheckSubjectList(string parentId)
        {
            // Subject rows use the same word~div~operand format as the body list.
            List<string> returnList = new List<string>();
            using (OdbcConnection conn = new OdbcConnection(GetMSecConfigConnString()))
            {
                try
                {
                    conn.Open();
                    using (OdbcCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT " +
                                                    "`id`, `words`, `operand` " +
                                            "FROM `tb_contcheck_subject_list` " +
                                                "WHERE `parent_id` = ? " +
                                                "ORDER BY `id`";

                        cmd.CommandType = CommandType.Text;

                        cmd.Parameters.AddWithValue("@parent_id", parentId);

                        using (OdbcDataReader sqlReader = cmd.ExecuteReader())
                        {
                            while (sqlReader.Read())
                            {
                                KeywordFilteringBody item = new KeywordFilteringBody();
                                item.Word = Convert.ToString(sqlReader["words"]);
                                item.Operand = Convert.ToString(sqlReader["operand"]);

                                returnList.Add(item.Word + "~div~" + item.Operand);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    this.WriteToLogFile("error: GetContentCheckSubjectList " + ex);
                }
                finally
                {
                    conn.Close();
                }
            }
            return returnList;
        }

        #endregion

        #endregion

        #endregion

        /// <summary>
        /// Triggers a USN update through the configuration service after a successful add or
        /// delete. Failures are only logged, so a failed refresh never turns a completed database
        /// change into an error result.
        /// </summary>
        internal void CsForceRefresh()
        {
            try
            {
                ConfigurationService service = ConfigurationService.CreateInstance();
                service.TriggerUSNUpdate();
            }
            catch (Exception ex)
            {
                this.WriteToLogFile("error: EnableRuleForceRefresh"
                                            + ex);
            }
        }


        /// <summary>
        /// Rebuilds the stored conditions of a rule as readable strings for the import workers'
        /// duplicate check. It reads the value list named by ruleValueExId and walks its rows in
        /// order, taking the word and operand by the given column ids. Rows from a left-bracket
        /// operand through a right-bracket operand are joined with their decoded operators into one
        /// entry whose operand text lists each row's operand separated by semicolons; a row outside
        /// any bracket is emitted on its own.
        /// </summary>
        static List<KeywordFilteringBody> GetKeywordFilteringBodyList(string parentId,
                string ruleValueExId,
                string ruleValueListBodyId,
                string ruleValueListOperandId)
        {
            List<KeywordFilteringBody> returnList = new List<KeywordFilteringBody>();
            ConfigurationService confService = ConfigurationService.CreateInstance();

            IRule rule = confService.Read("Rule://contentchecking/" + parentId);
            IRuleValueList ruleValueList = rule.GetValueEx(ruleValueExId);

            // openedBracket is shared with GetFilterOperator by ref and carries across rows, so a
            // bracket opened on one row keeps accumulating until a right-bracket operand closes
            // it.
            bool openedBracket = false;
            StringBuilder stringBuilder = new StringBuilder();
            StringBuilder stringBuilderOperand = new StringBuilder();
            for (int i = 0; i < ruleValueList.Count; i++)
            {
                string body = ruleValueList.GetValue(ruleValueListBodyId, i).ToString();
                int operandId = Convert.ToInt32(ruleValueList.GetValue(ruleValueListOperandId, i));

                string filterOperator = GetFilterOperator(operandId, ref openedBracket);

                // The first row of a group adds its word with no prefix, because the opening
                // branch returns an empty operator; each later row adds its decoded operator
                // before its word.
                stringBuilder.Append(string.Format("{0}{1}",
                                                                            filterOperator,
                                                                            body));
                stringBuilderOperand.Append(operandId);

                // While the bracket is open the operand gets a semicolon separator; once it
                // closes, or if none was open, the accumulated text becomes one entry and both
                // builders reset.
                if (openedBracket)
                {
                    stringBuilderOperand.Append(";");
                }
                else
                {
                    returnList.Add(new KeywordFilteringBody(stringBuilder.ToString(),
                                                                                                    stringBuilderOperand.ToString()));
                    stringBuilder.Clear();
                    stringBuilderOperand.Clear();
                }

            }

            // The value list and rule are closed only on the normal path; an exception above
            // propagates to the import worker.
            ruleValueList.Close();
            rule.Close();
            return returnList;
        }

        /// <summary>
        /// Decodes one stored operand into the operator text that goes before its word and updates
        /// the bracket state. Branches are tested in order and the first range holding the operand
        /// wins. The opening range yields no text, the plain operator ranges yield text only while
        /// a bracket is open, and the right-bracket ranges yield text and close the bracket. An
        /// operand matching no branch yields an empty string and leaves the state unchanged.
        /// </summary>
        static string GetFilterOperator(int operandId, ref bool openedBracket)
        {
            string filterOperator = string.Empty;

            if (operandId >= CsopLeftBracket && operandId < CsopNot)
            {
                openedBracket = true;
            }
            else if (operandId >= 0 && operandId < CsopAnd && openedBracket)
            {
                //OR
                filterOperator = " OR ";
            }
            else if (operandId >= CsopAnd && operandId < CsopAndBound && openedBracket)
            {
                //AND
                filterOperator = " AND ";
            }
            else if (operandId >= CsopNot && operandId < CsopNot + CsopAnd && openedBracket)
            {
                //OR NOT
                filterOperator = " OR NOT ";
            }
            else if (operandId >= CsopNot + CsopAnd && operandId < CsopNot + CsopRightBracket && openedBracket)
            {
                //AND NOT
                filterOperator = " AND NOT ";
            }
            else if (operandId >= CsopRightBracket && operandId < CsopRightBracket + CsopAnd)
            {
                // Closing ranges start at the right-bracket code plus each operator's code,
                // matching how Parse adds the bracket code on top of the operator code for the
                // last part.
                filterOperator = " OR ";
                openedBracket = false;
            }
            else if (operandId >= CsopRightBracket + CsopAnd && operandId < CsopRightBracket + CsopAndBound)
            {
                filterOperator = " AND ";
                openedBracket = false;
            }
            else if (operandId >= CsopNot + CsopRightBracket && operandId < CsopNot + CsopRightBracket + CsopAnd)
            {
                filterOperator = " OR NOT ";
                openedBracket = false;
            }
            else if (operandId >= CsopNot + CsopRightBracket + CsopAnd)
            {
                // This range has no upper bound, so any larger operand is read as a closing AND
                // NOT.
                filterOperator = " AND NOT ";
                openedBracket = false;
            }
            return filterOperator;
        }

        /// <summary>
        /// Returns the current status of the import process
        /// </summary>
        /// <param name="type"></param>
        /// <param name="ruleid"></param>
        /// <returns></returns>
        public ImportStatusObj GetImportStatus(ItemInProgress type, string ruleid)
        {
            // The key is the enum name followed by the rule id, so type ContentFilteringBody with
            // rule 12 gives "ContentFilteringBody12"; UpdateProgressStatus builds it the same way.
            string uniquekey = type.ToString() + ruleid;
            // The lock is shared with UpdateProgressStatus, which the import thread calls while
            // callers poll here.
            lock (this.ImportLock)
            {
                if (this._contentFilteringItemsInProgress != null && _contentFilteringItemsInProgress.ContainsKey(uniquekey))
                {
                    ImportStatusObj found = this._contentFilteringItemsInProgress[uniquekey];
                    // A Finished entry is returned once and then removed, so the next poll gets a
                    // new default object; entries in InProgress or Error state remain.
                    if (found.CurrentStatus == ImportStatus.Finished)
                    {
                        this.WriteToLogFile("Getting Progress Done");
                        this._contentFilteringItemsInProgress.Remove(uniquekey);
                    }
                    return found;
                }
                else
                {
                    // With no entry, before any import or after a Finished entry was consumed, a
                    // default-constructed status object is returned.
                    return new ImportStatusObj();
                }
            }
        }

        /// <summary>
        /// Updates Content Filtering relating items in progress
        /// </summary>
        /// <param name="type"></param>
        /// <param name="ruleid"></param>
        /// <param name="status"></param>
        /// <param name="itemsAdded"></param>
        /// <param name="totalItems"></param>
        void UpdateProgressStatus(ItemInProgress type, string ruleid, ImportStatus status, int itemsAdded, int totalItems)
        {
            // Uses the same key scheme as GetImportStatus, so one rule can have body and subject
            // imports tracked separately.
            string uniquekey = type.ToString() + ruleid;

            try
            {
                lock (this.ImportLock)
                {
                    // The dictionary is created lazily inside the lock, so the first update from
                    // any thread creates it once.
                    if (this._contentFilteringItemsInProgress == null)
                    {
                        this._contentFilteringItemsInProgress = new Dictionary<string, ImportStatusObj>();
                    }

                    if (this._contentFilteringItemsInProgress.ContainsKey(uniquekey))
                    {
                        ImportStatusObj found = this._contentFilteringItemsInProgress[uniquekey];
                        found.ProcessedItems = itemsAdded;
                        found.CurrentStatus = status;
                        // When the total is below the processed count, as in text imports where
                        // the total only counts down from zero, the line count becomes processed
                        // plus two. Example: 5 added with total -1 reports 7 lines; 5 added with
                        // total 9 reports 9.
                        if (totalItems < itemsAdded)
                        {
                            found.NumberOflines = itemsAdded + 2;
                        }
                        else
                        {
                            found.NumberOflines = totalItems;
                        }
                        this._contentFilteringItemsInProgress[uniquekey] = found;

                    }
                    else
                    {
                        // A new entry takes the given counts directly, with no adjustment for a
                        // total below the processed count.
                        this._contentFilteringItemsInProgress.Add(uniquekey, new ImportStatusObj(status, itemsAdded, totalItems));
                    }
                }
            }
            catch (Exception ex)
            {
                // Progress failures are only logged, so they never abort an import.
                this.WriteToLogFile("Warning: Update Progress not updated: " + ex);
            }
        }

        /// <summary>
        /// Initialize the EULA retry timer
        /// </summary>
        private void EulaRetryInit()
        {
            // Reads the retry interval in minutes from appSettings and starts a repeating timer
            // that calls EulaRetry_Tick.
            try
            {
                //Use standard set of appSettings
                string eulaRetryAppSettingRaw =
                      System.Configuration.ConfigurationManager.AppSettings[EulaRetryMinutesAppSettingName];

                int eulaRetryMinutes = DefaultEulaRetryMinutes;

                if (eulaRetryAppSettingRaw != null)
                {
                    // When the value does not parse, TryParse sets the minutes to 0, which the
                    // next check turns back into the default. "abc", "0" and "-5" all give the
                    // default, while "15" gives a 900000 ms interval.
                    int.TryParse(eulaRetryAppSettingRaw, out eulaRetryMinutes);
                }

                if (eulaRetryMinutes <= 0)
                {
                    eulaRetryMinutes = DefaultEulaRetryMinutes;
                }

                //Create the timer and wire its event
                System.Timers.Timer eulaRetryTimer = new System.Timers.Timer(new TimeSpan(0, eulaRetryMinutes, 0).TotalMilliseconds);
                // A System.Timers.Timer repeats by default and raises Elapsed on a thread-pool
                // thread, so a tick can run alongside other calls on this object.
                eulaRetryTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.EulaRetry_Tick);

                //start it now
                eulaRetryTimer.Start();
            }
            catch (Exception ex)
            {
                // A failure only writes a trace line, so no retry timer runs.
                Trace.WriteLine("Error: EulaRetryInit failed: " + ex, logCategory);
            }
        }

        /// <summary>
        /// Event handler that fires when we want to retry pending EULAs
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void EulaRetry_Tick(object sender, System.Timers.ElapsedEventArgs args)
        {
            // Each tick catches every exception so a failed retry does not escape onto the timer
            // thread; the next interval tries again.
            try
            {
                this.RetryPendingEulaAcceptance();
            }
            catch (System.Threading.ThreadAbortException)
            {
                // A thread abort is traced as a stop rather than an error; the runtime re-raises
                // ThreadAbortException when this catch block ends.
                Trace.WriteLine("EulaRetry stopped", logCategory);
            }
            catch (Exception ex)
            {
                // Any other failure is traced with its full exception text and the timer keeps
                // running.
                Trace.WriteLine("Error: EulaRetry_Tick - " + ex, logCategory);
            }
        }
    }
}
