/*
 * Reads and writes mail-monitoring profiles and auto-reply entries in a configuration database
 * over OLE DB, as one part of the partial RemotingHelper class. Every public method opens its own
 * connection from GetMEConfigConnString, builds commands with positional '?' markers, and closes
 * the connection in a finally block. Each method that writes calls
 * _antispamConfiguration.WriteRefresh after its database work. The two Set...Info methods refresh
 * only when every write succeeds, return the row id, and rethrow failures after tracing them. The
 * delete methods and SetAutoReplyList trace and swallow errors from their commands and refresh
 * regardless, while the getters trace errors and return whatever they had filled in.
 */
#region Usings
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Data;
using System.Linq;
using ML.Remoting;
using System.Diagnostics;
using ContentSecurity.ML.MECS;
using MEC.NotificationServices;
using MEC.Configuration.Base;
#endregion
namespace MEC.Configuration
{
    /// <summary>
    /// Remoting Helper
    /// </summary>
    public partial class RemotingHelper : MarshalByRefObject, IRemotingComponent, IRemotingHelper
    {
        /// <summary>
        /// Set Mail Monitoring Info
        /// </summary>
        /// <param name="mailMonitoringInfo">Mail Monitoring Object</param>
        /// <param name="isNew">Is new object?</param>
        /// <returns>Object Id</returns>
        public int SetMailMonitoringInfo(MailMonitoringObj mailMonitoringInfo, bool isNew)
        {
            // Persists one mail-monitoring profile and its rules, sender exceptions and recipient
            // exceptions over a single connection. For an existing profile only the differences
            // from the stored copy are written: removed rows are deleted and new rows inserted.
            // Any exception is traced and then passed on to the caller.
            using (OleDbConnection connection = new OleDbConnection(GetMEConfigConnString()))
            {
                // Opened before the try, so a failure to open reaches the caller directly, without
                // being traced and without entering the finally block; the using still disposes
                // the connection.
                connection.Open();
                // No transaction wraps the commands below; each runs on its own. An exception
                // partway through leaves the earlier inserts and deletes in the database, and the
                // caller still receives the exception.
                try
                {

                    //Get details of current selected rule
                    MailMonitoringObj oldMailMonitoringRule = null;

                    //If its not new get the old prof list
                    if (!isNew) oldMailMonitoringRule = GetMailMonitoringInfo(mailMonitoringInfo.Id);
                    // For an existing profile, the stored copy drives both the rename check and
                    // the row diffs below. A rename that differs only in case or in surrounding
                    // spaces does not count as a rename.
                    bool checkForUniqueName = false;

                    //A profile template has to be unique, so we will always check if the name is same as somebody else's

                    mailMonitoringInfo.Name = mailMonitoringInfo.Name.Trim();

                    // New profiles always go through the clash check. Existing ones go through it
                    // only when the trimmed, lower-cased stored name differs from the new name,
                    // which was trimmed just above and is lower-cased here. Example: stored "Sales
                    // " renamed to "sales" skips the check.
                    if (isNew)
                        checkForUniqueName = true;

                    else if (oldMailMonitoringRule.Name.ToLower().Trim() != mailMonitoringInfo.Name.ToLower())
                        checkForUniqueName = true;

                    //Adding copy(x) is display name already exists
                    int nameCopies = 0;
                    // Starts as the trimmed name and becomes the first free "<name> (n)" candidate
                    // if the loop below finds clashes.
                    string nameToCheck = mailMonitoringInfo.Name;

                    //// QA Exception: If user did not make any changes to template name, do not check for name conflicts
                    if (checkForUniqueName)
                    {
                        // Loops until no stored profile matches the candidate. Example: with
                        // "Report" and "Report (1)" stored, a new "Report" tries "Report", then
                        // "Report (1)", and settles on "Report (2)".
                        bool nameClash = true;
                        while (nameClash)
                        {
                            // The list is fetched again on every pass, separately from this
                            // method's open connection; the loop carries no state between passes
                            // beyond nameCopies and nameToCheck.
                            List<MailMonitoringObj> listMailMonitoringRule = GetMailMonitoringList();
                            // Matching is case-insensitive and ignores surrounding spaces on the
                            // stored names; the candidate itself is already trimmed.
                            if (listMailMonitoringRule.Where(mailMonitoring => mailMonitoring.Name.ToLower().Trim() == nameToCheck.ToLower()).Count() == 0)
                            {
                                nameClash = false;
                            }
                            else
                            {
                                nameCopies++;
                                // Each candidate is built from the original trimmed name, so
                                // suffixes never stack: the next try after "Report (1)" is "Report
                                // (2)", not "Report (1) (1)".
                                nameToCheck = string.Format("{0} ({1})", mailMonitoringInfo.Name, nameCopies);
                            }
                        }
                    }

                    // Writes the resolved name back into the caller's object, so the caller sees
                    // any "(n)" suffix that was added. When no check ran, this is just the trimmed
                    // name.
                    mailMonitoringInfo.Name = nameToCheck;

                    //Save general tab settings
                    using (OleDbCommand cmd = connection.CreateCommand())
                    {
                        // OLE DB binds '?' markers by position, not by parameter name, so the Add
                        // order below must match the column order in both the INSERT and the
                        // UPDATE text.
                        OleDbParameter nameParam = cmd.CreateParameter();
                        nameParam.DbType = DbType.String;
                        nameParam.ParameterName = "@Name";
                        nameParam.Value = mailMonitoringInfo.Name;

                        OleDbParameter isEnabledParam = cmd.CreateParameter();
                        isEnabledParam.DbType = DbType.Int32;
                        isEnabledParam.ParameterName = "@IsEnabled";
                        isEnabledParam.Value = GetIntDBValue(mailMonitoringInfo.IsEnabled);

                        OleDbParameter directionParam = cmd.CreateParameter();
                        directionParam.DbType = DbType.Int32;
                        directionParam.ParameterName = "@Direction";
                        directionParam.Value = (int)mailMonitoringInfo.Direction;

                        OleDbParameter objectParam = cmd.CreateParameter();
                        objectParam.DbType = DbType.String;
                        objectParam.ParameterName = "@Object";
                        objectParam.Value = mailMonitoringInfo.User.Object;

                        OleDbParameter objectTypeParam = cmd.CreateParameter();
                        objectTypeParam.DbType = DbType.Int32;
                        objectTypeParam.ParameterName = "@ObjectType";
                        objectTypeParam.Value = (int)mailMonitoringInfo.User.ObjectType;

                        OleDbParameter idParam = cmd.CreateParameter();
                        idParam.DbType = DbType.Int32;
                        idParam.ParameterName = "@Id";
                        idParam.Value = mailMonitoringInfo.Id;

                        cmd.Parameters.Add(nameParam);
                        cmd.Parameters.Add(isEnabledParam);
                        cmd.Parameters.Add(directionParam);
                        cmd.Parameters.Add(objectParam);
                        cmd.Parameters.Add(objectTypeParam);
                        // The id is bound only for UPDATE, where it fills the trailing WHERE
                        // marker. The INSERT has five markers and leaves the id to the database.
                        if (!isNew)
                        {
                            cmd.Parameters.Add(idParam);
                        }

                        if (isNew)
                            cmd.CommandText = "INSERT INTO [mm_profiles] ([displayname], [enabled], " +
                                                "[direction], [object_id], [object_type]) VALUES (?, ?, ?, ?, ?);";

                        else
                            cmd.CommandText = "UPDATE [mm_profiles] SET [displayname] = ?, [enabled] = ?, " +
                                                "[direction] = ?, [object_id] = ?, [object_type] = ? WHERE [id] = ?;";

                        cmd.ExecuteNonQuery();
                        if (isNew)
                        {
                            // @@Identity is read on the same open connection right after the
                            // INSERT, which ties it to the row just added. The command is reused,
                            // so its earlier parameters stay attached.
                            cmd.CommandText = "SELECT @@Identity";
                            // ExecuteScalar returns object, and the (int) cast is an unboxing
                            // conversion: it succeeds only when the provider hands back a boxed
                            // Int32, and it throws InvalidCastException for any other numeric
                            // type. The new id goes into the caller's object and is used for all
                            // child rows below.
                            mailMonitoringInfo.Id = (int)cmd.ExecuteScalar();
                        }
                    }

                    //Save rules tab settings
                    {
                        // Rules are diffed by Id alone. A rule whose Id already exists in the
                        // stored copy is left as stored, even if its sender or recipient has
                        // changed.
                        List<MailMonitoringRule> idsToAdd = null;
                        if (isNew)
                        {
                            // A new profile has no stored rows, so every rule in the list is
                            // inserted as given, duplicates included.
                            idsToAdd = mailMonitoringInfo.Rules;
                        }
                        else
                        {
                            List<MailMonitoringRule> oldMailMonitoringRules = oldMailMonitoringRule.Rules;
                            // Example: stored rule Ids {1, 2} and submitted Ids {2, 5} give
                            // newItemIds {5} and deletedIds {1}. Where then keeps every submitted
                            // rule whose Id is new, so two submitted rules sharing an unseen Id
                            // are both inserted.
                            var newItemIds = mailMonitoringInfo.Rules.Select(od => od.Id).Except(oldMailMonitoringRules.Select(d => d.Id));
                            idsToAdd = mailMonitoringInfo.Rules.Where(rule => newItemIds.Contains(rule.Id)).ToList();

                            var deletedIds = oldMailMonitoringRules.Select(od => od.Id).Except(mailMonitoringInfo.Rules.Select(d => d.Id));
                            List<MailMonitoringRule> idsToRemove = oldMailMonitoringRules.Where(rule => deletedIds.Contains(rule.Id)).ToList();

                            // Deletes run before inserts, one command per removed rule, keyed by
                            // the rule's own row id rather than by the profile id.
                            foreach (MailMonitoringRule currentRule in idsToRemove)
                            {
                                using (OleDbCommand cmd = connection.CreateCommand())
                                {
                                    OleDbParameter idParam = cmd.CreateParameter();
                                    idParam.DbType = DbType.String;
                                    idParam.ParameterName = "@Id";
                                    idParam.Value = currentRule.Id;

                                    cmd.Parameters.Add(idParam);
                                    cmd.CommandText = "DELETE from [mm_rules] WHERE [id] = ?;";
                                    int rowCount = cmd.ExecuteNonQuery();
                                }
                            }

                        }

                        // Inserted rules take their row id from the database, not from
                        // currentRule.Id. They are tied to the profile through
                        // mailMonitoringInfo.Id, which for a new profile is the value just read
                        // from @@Identity.
                        foreach (MailMonitoringRule currentRule in idsToAdd)
                        {
                            using (OleDbCommand cmd = connection.CreateCommand())
                            {
                                OleDbParameter senderObjectParam = cmd.CreateParameter();
                                senderObjectParam.DbType = DbType.String;
                                senderObjectParam.ParameterName = "@SenderObject";
                                senderObjectParam.Value = currentRule.Sender.Object;

                                OleDbParameter senderObjectTypeParam = cmd.CreateParameter();
                                senderObjectTypeParam.DbType = DbType.Int32;
                                senderObjectTypeParam.ParameterName = "@SenderObjectType";
                                senderObjectTypeParam.Value = (int)currentRule.Sender.ObjectType;

                                OleDbParameter recipientObjectParam = cmd.CreateParameter();
                                recipientObjectParam.DbType = DbType.String;
                                recipientObjectParam.ParameterName = "@RecipientObject";
                                recipientObjectParam.Value = currentRule.Recipient.Object;

                                OleDbParameter recipientObjectTypeParam = cmd.CreateParameter();
                                recipientObjectTypeParam.DbType = DbType.Int32;
                                recipientObjectTypeParam.ParameterName = "@RecipientObjectType";
                                recipientObjectTypeParam.Value = (int)currentRule.Recipient.ObjectType;

                                OleDbParameter mailType = cmd.CreateParameter();
                                mailType.DbType = DbType.Int32;
                                // mailType carries the profile id and, because it is added last,
                                // fills the profile_id marker.
                                mailType.ParameterName = "@Id";
                                mailType.Value = mailMonitoringInfo.Id;


                                // The Add order follows the column list: sender id, sender type,
                                // recipient id, recipient type, profile id.
                                cmd.Parameters.Add(senderObjectParam);
                                cmd.Parameters.Add(senderObjectTypeParam);
                                cmd.Parameters.Add(recipientObjectParam);
                                cmd.Parameters.Add(recipientObjectTypeParam);
                                cmd.Parameters.Add(mailType);
                                cmd.CommandText = "INSERT INTO [mm_rules] ([sender_object_id], " +
                                                "[sender_object_type], [recipient_object_id], [recipient_object_type], " +
                                                "[profile_id]) " +
                                                "VALUES (?, ?, ?, ?, ?);";

                                cmd.ExecuteNonQuery();

                            }
                        }


                        {
                            //Save sender exceptions tab settings
                            List<MailMonitoringUserObj> idsToAdd1 = null;
                            // Exceptions are diffed with Except on whole MailMonitoringUserObj
                            // values, using whatever equality that type defines through Equals and
                            // GetHashCode, not an Id comparison as for rules.
                            if (isNew)
                            {
                                // New profiles insert every sender exception as given, with no
                                // de-duplication.
                                idsToAdd1 = mailMonitoringInfo.SenderExceptions;
                            }
                            else
                            {
                                List<MailMonitoringUserObj> oldSenderExceptions = oldMailMonitoringRule.SenderExceptions;
                                // Except also yields distinct items, so an exception submitted
                                // twice for an existing profile is inserted once.
                                idsToAdd1 = mailMonitoringInfo.SenderExceptions.Except(oldSenderExceptions).ToList();
                                // Stored exceptions that have no equal in the submitted list,
                                // under the same equality, are the ones deleted.
                                List<MailMonitoringUserObj> idsToRemove = oldSenderExceptions.Except(mailMonitoringInfo.SenderExceptions).ToList();

                                // Removed exceptions are deleted by their own row id before the
                                // additions are inserted.
                                foreach (MailMonitoringUserObj currentRule in idsToRemove)
                                {
                                    using (OleDbCommand cmd = connection.CreateCommand())
                                    {
                                        OleDbParameter idParam = cmd.CreateParameter();
                                        idParam.DbType = DbType.String;
                                        idParam.ParameterName = "@Id";
                                        idParam.Value = currentRule.Id;

                                        cmd.Parameters.Add(idParam);
                                        cmd.CommandText = "DELETE from [mm_sender_exclude] WHERE [id] = ?;";
                                        cmd.ExecuteNonQuery();
                                    }
                                }
                            }

                            // Shared with the recipient branch below; only the target table
                            // differs.
                            AddSenderRecipient(idsToAdd1, connection,
                                mailMonitoringInfo.Id,"mm_sender_exclude");

                            //Save recipient exceptions tab settings
                            {
                                List<MailMonitoringUserObj> idsToAdd2 = null;
                                // Same add-and-remove scheme as the sender exceptions, applied to
                                // the recipient table.
                                if (isNew)
                                {
                                    idsToAdd2 = mailMonitoringInfo.RecipientExceptions;
                                }
                                else
                                {
                                    List<MailMonitoringUserObj> oldRecipientExceptions = oldMailMonitoringRule.RecipientExceptions;
                                    // Example: stored {A, B} and submitted {B, C} give C to insert
                                    // and A to delete, leaving B untouched. Whether a freshly
                                    // submitted copy counts as equal to a stored one depends on
                                    // the type's equality.
                                    idsToAdd2 = mailMonitoringInfo.RecipientExceptions.Except(oldRecipientExceptions).ToList();
                                    List<MailMonitoringUserObj> idsToRemove = oldRecipientExceptions.Except(mailMonitoringInfo.RecipientExceptions).ToList();

                                    foreach (MailMonitoringUserObj currentRule in idsToRemove)
                                    {
                                        using (OleDbCommand cmd = connection.CreateCommand())
                                        {
                                            OleDbParameter idParam = cmd.CreateParameter();
                                            idParam.DbType = DbType.String;
                                            idParam.ParameterName = "@Id";
                                            idParam.Value = currentRule.Id;
                                            
                                            cmd.Parameters.Add(idParam);
                                            cmd.CommandText = "DELETE from [mm_recipient_exclude] WHERE [id] = ?;";
                                            cmd.ExecuteNonQuery();
                                        }
                                    }
                                }
                                // After these inserts the configuration refresh follows, still
                                // inside the try, so it runs only when every profile, rule and
                                // exception write has succeeded.
                                AddSenderRecipient(idsToAdd2, connection,
                                 mailMonitoringInfo.Id, "mm_recipient_exclude");

                                //Refresh Configuration class.
                                _antispamConfiguration.WriteRefresh();

                            }
                        }

                    }
                }
                catch (Exception ex)
                {
                    // The error is traced with the full exception text and rethrown with throw;,
                    // which keeps the original stack trace. The return below is then never
                    // reached.
                    Trace.WriteLine("Error: SetMailMonitoringInfo - " + ex, logCategory);
                    throw;
                }
                finally
                {
                    // Closing here and again through the using disposal is harmless, because Close
                    // on an already closed connection does nothing.
                    connection.Close();
                }
            }//Connection using clause
            // Returns the id the child rows were written under: the database's new id for an
            // insert, or the submitted id for an update.
            return mailMonitoringInfo.Id;
        }

        /// <summary>
        /// To insert Mail Monitoring Sender and Recipent rule info
        /// </summary>
        /// <param name="mailMonitoringItems">Generic List of MailMonitoringUserObj</param>
        /// <param name="connection">OledDB connection object</param>
        /// <param name="mailMonitoringId">Mail monitoring profile id</param>
        /// <param name="tableName">Table name where the values will ber inserted</param>
        private void AddSenderRecipient(IList<MailMonitoringUserObj> mailMonitoringItems, OleDbConnection connection,
                                        int mailMonitoringId, string tableName)
        {
            // Runs one INSERT per item on the caller's already open connection, and an empty list
            // writes nothing. The first failing insert stops the loop and propagates to
            // SetMailMonitoringInfo, leaving earlier items inserted.
            foreach (MailMonitoringUserObj currentRule in mailMonitoringItems)
            {
                using (OleDbCommand cmd = connection.CreateCommand())
                {
                    // Bound in column order: object id, object type, then profile id.
                    OleDbParameter objectParam = GetRecipientParam(cmd, DbType.String, "@Object", currentRule.Object);
                    OleDbParameter objectTypeParam = GetRecipientParam(cmd, DbType.Int32, "@ObjectType", (int)currentRule.ObjectType);
                    OleDbParameter mailType = GetRecipientParam(cmd, DbType.Int32, "@Id", mailMonitoringId);

                    cmd.Parameters.Add(objectParam);
                    cmd.Parameters.Add(objectTypeParam);
                    cmd.Parameters.Add(mailType);

                    // The table name goes into the command text because identifiers cannot be
                    // bound as '?' parameters; both callers pass one of two fixed table names.
                    cmd.CommandText = string.Format("INSERT INTO [{0}] ([object_id], " +
                                "[object_type], [profile_id]) " +
                                "VALUES (?, ?, ?);", tableName);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// get the oledb parameters for recipients
        /// </summary>
        /// <param name="command">OleDb command object</param>
        /// <param name="dbType">Database type</param>
        /// <param name="paramName">Parameter name</param>
        /// <param name="paramValue">Parameter value</param>
        /// <returns>Parameter of Type OleDB</returns>
        private OleDbParameter GetRecipientParam(OleDbCommand command, DbType dbType, string paramName, object paramValue)
        {
            // Only builds the parameter and does not add it to the command, so the caller's Add
            // order decides which '?' it fills.
            OleDbParameter objectTypeParam = command.CreateParameter();
            objectTypeParam.DbType = dbType;
            objectTypeParam.ParameterName = paramName;
            objectTypeParam.Value = paramValue;
            return objectTypeParam;
        }

        /// <summary>
        /// Delete Mail Monitoring Information
        /// </summary>
        /// <param name="id">Object Id</param>
        public void DeleteMailMonitoringInfo(int id)
        {
            using (OleDbConnection connection = new OleDbConnection(GetMEConfigConnString()))
            {
                // Open sits inside the try here, so errors from opening or from any delete are
                // traced and swallowed. The refresh after the using block still runs, so a failed
                // delete returns to the caller like a success.
                try
                {
                    //delete from mm_profiles
                    connection.Open();
                    // The profile row is deleted first, then its rules and both exception tables
                    // by profile_id, each as a separate command with no transaction. If one
                    // throws, the remaining deletes are skipped.
                    using (OleDbCommand cmd = connection.CreateCommand())
                    {
                        OleDbParameter idParam = cmd.CreateParameter();
                        idParam.DbType = DbType.Int32;
                        idParam.ParameterName = "@Id";
                        idParam.Value = id;

                        cmd.Parameters.Add(idParam);

                        cmd.CommandText = "DELETE FROM [mm_profiles] WHERE [id] = ?";
                        cmd.ExecuteNonQuery();
                    }

                    //delete from mm_rule
                    using (OleDbCommand cmd = connection.CreateCommand())
                    {
                        OleDbParameter idParam = cmd.CreateParameter();
                        idParam.DbType = DbType.Int32;
                        idParam.ParameterName = "@Id";
                        idParam.Value = id;
                                                
                        cmd.Parameters.Add(idParam);

                        // Child tables are matched on profile_id, unlike the per-row deletes in
                        // SetMailMonitoringInfo, which match on id. An id with no rows simply
                        // affects nothing and raises no error.
                        cmd.CommandText = "DELETE FROM [mm_rules] WHERE [profile_id] = ?";
                        cmd.ExecuteNonQuery();
                    }

                    //delete from mm_sender_exclude
                    using (OleDbCommand cmd = connection.CreateCommand())
                    {
                        OleDbParameter idParam = cmd.CreateParameter();
                        idParam.DbType = DbType.Int32;
                        idParam.ParameterName = "@Id";
                        idParam.Value = id;

                        cmd.Parameters.Add(idParam);

                        cmd.CommandText = "DELETE FROM [mm_sender_exclude] WHERE [profile_id] = ?";
                        cmd.ExecuteNonQuery();
                    }

                    //delete from mm_recipient_exclude
                    using (OleDbCommand cmd = connection.CreateCommand())
                    {
                        OleDbParameter idParam = cmd.CreateParameter();
                        idParam.DbType = DbType.Int32;
                        idParam.ParameterName = "@Id";
                        idParam.Value = id;

                        cmd.Parameters.Add(idParam);

                        cmd.CommandText = "DELETE FROM [mm_recipient_exclude] WHERE [profile_id] = ?";
                        cmd.ExecuteNonQuery();
                    }

                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Error: DeleteMailMonitoringInfo - " + ex, logCategory);
                }
                finally
                {
                    connection.Close();
                }
            }//Connection using clause
            // Outside the try, so it runs after success and after a swallowed failure alike.
            _antispamConfiguration.WriteRefresh();
        }

        /// <summary>
        /// Get a complete list of autoreplies
        /// </summary>
        /// <returns>List of autoreplies</returns>
        public AutoRepliesObj GetAutoReplyList()
        {
            // Created before anything can fail, so the caller always receives an object. On error,
            // it holds whatever was read before the exception, for example the enabled flag with a
            // partly filled list.
            AutoRepliesObj autoReplies = new AutoRepliesObj();
            try
            {
                // The outer try catches failures raised before the inner one is entered, such as
                // building the connection from the connection string; the inner one catches open
                // and query errors.
                using (OleDbConnection connection = new OleDbConnection(GetMEConfigConnString()))
                {
                    try
                    {
                        connection.Open();
                        //get the global enabled state
                        using (OleDbCommand cmd = connection.CreateCommand())
                        {
                            // ExecuteScalar reads the first column of the first row. If the table
                            // has no rows it returns null, and Convert.ToInt32 turns that into 0
                            // before the boolean conversion.
                            cmd.CommandText = "SELECT [enabled] FROM [autoreplies_settings]";
                            autoReplies.IsEnabled = GetBooleanDBValue(Convert.ToInt32(cmd.ExecuteScalar()));

                        }
                        //Get a list of autoreplies
                        using (OleDbCommand cmd = connection.CreateCommand())
                        {


                            // Only id and recipient are loaded for the list; the full entry is
                            // read one at a time by GetAutoReplyInfo. Ordering by id keeps the
                            // list order stable across calls.
                            cmd.CommandText = "SELECT [id], [recipient] " +
                                              "FROM [autoreplies] ORDER BY [id] ASC";

                            using (OleDbDataReader reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    AutoReplyObj autoReplyObj = new AutoReplyObj();
                                    autoReplyObj.SentTo = Convert.ToString(reader["recipient"]);
                                    // The reader's indexer tries an exact name match first and
                                    // then a case-insensitive one, so "Id" finds the [id] column.
                                    autoReplyObj.Id = Convert.ToInt32(reader["Id"]);
                                    autoReplies.AutoReplies.Add(autoReplyObj);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("Error: GetAutoReplyList() - " + ex, logCategory);
                    }
                    finally
                    {
                        connection.Close();
                    }
                }//Connection using clause
            }
            catch (Exception ex)
            {
                // Errors are traced and not rethrown, so a caller cannot tell a failed read from
                // an empty list except through the trace output.
                Trace.WriteLine("Error: GetAutoReplyList() - " + ex, logCategory);
            }
            return autoReplies;
        }

        /// <summary>
        /// Set a complete list of autoreplies
        /// </summary>
        /// <param name="autoReplies">IsEnabled flag</param>
        public void SetAutoReplyList(AutoRepliesObj autoReplies)
        {
            using (OleDbConnection connection = new OleDbConnection(GetMEConfigConnString()))
            {
                // Open is outside the try, so an open failure propagates and skips the refresh.
                // Errors from the update itself are traced and swallowed, and the refresh still
                // runs.
                connection.Open();
                try
                {
                    // Only the global enabled flag is written; the entries in
                    // autoReplies.AutoReplies are not touched here.
                    using (OleDbCommand cmd = connection.CreateCommand())
                    {
                        OleDbParameter isEnabledParam = cmd.CreateParameter();
                        isEnabledParam.DbType = DbType.Int32;
                        isEnabledParam.ParameterName = "@IsEnabled";
                        isEnabledParam.Value = GetIntDBValue(autoReplies.IsEnabled);

                        cmd.Parameters.Add(isEnabledParam);
                        // With no WHERE clause, the UPDATE sets the flag on every row of the
                        // settings table.
                        cmd.CommandText = "UPDATE [autoreplies_settings] SET [enabled] = ?;";

                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Error: SetAutoReplyList - " + ex, logCategory);

                }
                finally
                {
                    connection.Close();
                }
            }//Connection using clause
            _antispamConfiguration.WriteRefresh();
        }

        /// <summary>
        /// Get autoreply information
        /// </summary>
        /// <param name="id">Object Id</param>
        /// <returns>Autoreply</returns>
        public AutoReplyObj GetAutoReplyInfo(int id)
        {
            // When no row matches id, this object is returned with its fields at their defaults,
            // so callers receive an empty entry rather than null.
            AutoReplyObj autoReplyInfo = new AutoReplyObj();
            try
            {
                using (OleDbConnection connection = new OleDbConnection(GetMEConfigConnString()))
                {
                    try
                    {
                        connection.Open();
                        using (OleDbCommand cmd = connection.CreateCommand())
                        {
                            //Build parameters
                            OleDbParameter idParam = cmd.CreateParameter();
                            idParam.DbType = DbType.Int32;
                            idParam.ParameterName = "@Id";
                            idParam.Value = id;

                            cmd.Parameters.Add(idParam);

                            cmd.CommandText = "SELECT [recipient], [include_subject], [subject], [auto_reply_from], [auto_reply_subject], [auto_reply_text], [auto_reply_attach], [include_tracking_no], [include_email_sent], [id] FROM [autoreplies] WHERE [id] = ?";

                            using (OleDbDataReader reader = cmd.ExecuteReader())
                            {
                                // Only the first matching row is read, since id is expected to
                                // match at most one.
                                if (reader.Read())
                                {
                                    // Convert.ToString maps a database NULL to an empty string, so
                                    // the text fields read here never come back null.
                                    autoReplyInfo.SentTo = Convert.ToString(reader["recipient"]);
                                    // Flag columns go through Convert.ToInt32, which throws on a
                                    // database NULL. The inner catch then traces the error, and
                                    // the fields after the failing one stay unset.
                                    autoReplyInfo.IsSubjectContains = GetBooleanDBValue(Convert.ToInt32(reader["include_subject"]));
                                    autoReplyInfo.SubjectContainsText = Convert.ToString(reader["subject"]);
                                    autoReplyInfo.From = Convert.ToString(reader["auto_reply_from"]);
                                    autoReplyInfo.Subject = Convert.ToString(reader["auto_reply_subject"]);
                                    autoReplyInfo.Text = Convert.ToString(reader["auto_reply_text"]);
                                    // Attachments are stored as one ';'-separated string, in the
                                    // form SetAutoReplyInfo writes them.
                                    string attachments = Convert.ToString(reader["auto_reply_attach"]);
                                    if (!String.IsNullOrWhiteSpace(attachments))
                                    {
                                        // Blank or whitespace-only pieces are skipped, so
                                        // "a.txt;;b.pdf;" becomes ["a.txt", "b.pdf"]. A name that
                                        // itself contains ';' comes back split in two.
                                        string[] array = attachments.Split(';');
                                        foreach (string item in array)
                                        {
                                            if (!String.IsNullOrWhiteSpace(item))
                                            {
                                                autoReplyInfo.Attachments.Add(item);
                                            }
                                        }
                                    }
                                    autoReplyInfo.IsGenerateTrackingNumber = GetBooleanDBValue(Convert.ToInt32(reader["include_tracking_no"]));
                                    autoReplyInfo.IsIncludeEmailSent = GetBooleanDBValue(Convert.ToInt32(reader["include_email_sent"]));
                                    autoReplyInfo.Id = Convert.ToInt32(reader["Id"]);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("Error: GetAutoReplyInfo() - " + ex, logCategory);
                    }
                    finally
                    {
                        connection.Close();
                    }
                }//Connection using clause
            }
            catch (Exception ex)
            {
                // Traced and swallowed like the inner catch, so the caller still receives
                // autoReplyInfo.
                Trace.WriteLine("Error: GetAutoReplyInfo() - " + ex, logCategory);
            }

            return autoReplyInfo;

        }


        /// <summary>
        /// Set autoreply information
        /// </summary>
        /// <param name="autoReplyInfo">Autoreply object</param>
        /// <param name="isNew">Is object new?</param>
        /// <returns>Object Id</returns>
        public int SetAutoReplyInfo(AutoReplyObj autoReplyInfo, bool isNew)
        {
            using (OleDbConnection connection = new OleDbConnection(GetMEConfigConnString()))
            {
                // Unlike the read methods, errors after opening are traced and rethrown, and the
                // refresh runs only after a successful write.
                connection.Open();
                try
                {
                    using (OleDbCommand cmd = connection.CreateCommand())
                    {
                        OleDbParameter sentToParam = cmd.CreateParameter();
                        sentToParam.DbType = DbType.String;
                        sentToParam.ParameterName = "@SentTo";
                        sentToParam.Value = autoReplyInfo.SentTo;

                        OleDbParameter isSubjectContainsParam = cmd.CreateParameter();
                        isSubjectContainsParam.DbType = DbType.Int32;
                        isSubjectContainsParam.ParameterName = "@IsSubjectContains";
                        isSubjectContainsParam.Value = GetIntDBValue(autoReplyInfo.IsSubjectContains);

                        OleDbParameter subjectContainsTextParam = cmd.CreateParameter();
                        subjectContainsTextParam.DbType = DbType.String;
                        subjectContainsTextParam.ParameterName = "@SubjectContainsText";
                        subjectContainsTextParam.Value = autoReplyInfo.SubjectContainsText;

                        OleDbParameter fromParam = cmd.CreateParameter();
                        fromParam.DbType = DbType.String;
                        fromParam.ParameterName = "@AutoReplyFrom";
                        fromParam.Value = autoReplyInfo.From;

                        OleDbParameter subjectParam = cmd.CreateParameter();
                        subjectParam.DbType = DbType.String;
                        subjectParam.ParameterName = "@AutoReplySubject";
                        subjectParam.Value = autoReplyInfo.Subject;

                        OleDbParameter textParam = cmd.CreateParameter();
                        textParam.DbType = DbType.String;
                        textParam.ParameterName = "@Text";
                        textParam.Value = autoReplyInfo.Text;

                        // Each attachment is followed by ';', which gives "a.txt;b.pdf;" for two
                        // items and an empty string for none. GetAutoReplyInfo drops the trailing
                        // empty piece when it reads the value back.
                        string attachmentsString = string.Empty;
                        foreach (string item in autoReplyInfo.Attachments)
                        {
                            attachmentsString += item + ";";
                        }
                        OleDbParameter attachmentsParam = cmd.CreateParameter();
                        attachmentsParam.DbType = DbType.String;
                        attachmentsParam.ParameterName = "@Attachments";
                        attachmentsParam.Value = attachmentsString;

                        OleDbParameter isGenerateTrackingNumberParam = cmd.CreateParameter();
                        isGenerateTrackingNumberParam.DbType = DbType.Int32;
                        isGenerateTrackingNumberParam.ParameterName = "@IsGenerateTrackingNumber";
                        isGenerateTrackingNumberParam.Value = GetIntDBValue(autoReplyInfo.IsGenerateTrackingNumber);

                        OleDbParameter isIncludeEmailSentParam = cmd.CreateParameter();
                        isIncludeEmailSentParam.DbType = DbType.Int32;
                        isIncludeEmailSentParam.ParameterName = "@IsIncludeEmailSent";
                        isIncludeEmailSentParam.Value = GetIntDBValue(autoReplyInfo.IsIncludeEmailSent);


                        OleDbParameter idParam = cmd.CreateParameter();
                        idParam.DbType = DbType.Int32;
                        idParam.ParameterName = "@Id";
                        idParam.Value = autoReplyInfo.Id;

                        // The Add order must match the marker order: nine values for the INSERT,
                        // plus the id as a tenth for the UPDATE's WHERE marker.
                        cmd.Parameters.Add(sentToParam);
                        cmd.Parameters.Add(isSubjectContainsParam);
                        cmd.Parameters.Add(subjectContainsTextParam);
                        cmd.Parameters.Add(fromParam);
                        cmd.Parameters.Add(subjectParam);
                        cmd.Parameters.Add(textParam);
                        cmd.Parameters.Add(attachmentsParam);
                        cmd.Parameters.Add(isGenerateTrackingNumberParam);
                        cmd.Parameters.Add(isIncludeEmailSentParam);
                        if (!isNew)
                        {
                            cmd.Parameters.Add(idParam);
                        }

                        // The INSERT leaves out [id], which the database assigns and which is then
                        // read back through @@Identity.
                        if (isNew)
                            cmd.CommandText = "INSERT INTO [autoreplies] ([recipient], [include_subject], " +
                                              "[subject], [auto_reply_from], [auto_reply_subject], [auto_reply_text], [auto_reply_attach], [include_tracking_no], [include_email_sent]) " +
                                              "VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?);";
                        else
                            cmd.CommandText = "UPDATE [autoreplies] SET [recipient] = ?, " +
                                              "[include_subject] = ?, [subject] = ?, [auto_reply_from] = ?, " +
                                              "[auto_reply_subject] = ?, [auto_reply_text] = ?, [auto_reply_attach] = ?, [include_tracking_no] = ?, [include_email_sent] = ? WHERE [id] = ?;";

                        // An UPDATE for an id that no longer exists affects zero rows without an
                        // error, and the method still returns the submitted id.
                        int rowsAffected = cmd.ExecuteNonQuery();
                        if (isNew)
                        {
                            // Read on the same connection straight after the INSERT, so it returns
                            // this insert's id.
                            cmd.CommandText = "SELECT @@Identity";
                            // The same unboxed-Int32 requirement applies as for profiles. If this
                            // throws, the refresh below is skipped and the caller gets the error.
                            autoReplyInfo.Id = (int)cmd.ExecuteScalar();
                        }
                    }

                    //Refresh Configuration class.
                    _antispamConfiguration.WriteRefresh();

                }
                catch (Exception ex)
                {
                    // Traced, then rethrown so the caller sees the failure; the refresh inside the
                    // try has been skipped.
                    Trace.WriteLine("Error: SetAutoReplyInfo - " + ex, logCategory);
                    throw;
                }
                finally
                {
                    connection.Close();
                }
            }//Connection using clause
            // The new row's id for an insert, or the submitted id for an update; the caller's
            // object also carries the new id.
            return autoReplyInfo.Id;
        }

        /// <summary>
        /// Delete Autpreply Information
        /// </summary>
        /// <param name="id">object Id</param>
        public void DeleteAutoReplyInfo(int id)
        {
            using (OleDbConnection connection = new OleDbConnection(GetMEConfigConnString()))
            {
                // Open is inside the try, so open and delete failures are both traced and
                // swallowed, and the refresh after the block still runs.
                try
                {
                    connection.Open();
                    using (OleDbCommand cmd = connection.CreateCommand())
                    {
                        OleDbParameter idParam = cmd.CreateParameter();
                        idParam.DbType = DbType.Int32;
                        idParam.ParameterName = "@Id";
                        idParam.Value = id;

                        cmd.Parameters.Add(idParam);

                        // Removes only the single autoreply row; an unknown id affects no rows and
                        // raises no error.
                        cmd.CommandText = "DELETE FROM [autoreplies] WHERE [id] = ?";
                        cmd.ExecuteNonQuery(); //delete
                    }




                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Error: DeleteAutoReplyInfo - " + ex, logCategory);
                }
                finally
                {
                    connection.Close();
                }
            }//Connection using clause
            // Runs whether or not the delete succeeded.
            _antispamConfiguration.WriteRefresh();
        }


    }
}
