/*
 * Loads and saves email disclaimers, their exclusions and the spam digest settings in the
 * configuration database over OleDb, using SQL with positional parameters. Each public method
 * opens its own connection from GetMEConfigConnString and closes it in a finally block. The write
 * methods build on the read methods: SetDisclaimerList calls GetDisclaimerList and
 * DeleteDisclaimerInfo, and SetDisclaimerInfo calls GetDisclaimerList and GetDisclaimerInfo, so
 * several connections can be open at once. The read methods and DeleteDisclaimerInfo log failures
 * and carry on, while SetDisclaimerList and SetDisclaimerInfo log and rethrow. After a write,
 * _antispamConfiguration.WriteRefresh is called.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

using ML.Remoting;
using MEC.Configuration.Base;
using OleDb = System.Data.OleDb;


namespace MEC.Configuration
{
    /// <summary>
    /// Represents the helper class of Configuration.
    /// </summary> 
    public partial class RemotingHelper : MarshalByRefObject, IRemotingComponent, IRemotingHelper
    {
        /// <summary>
        /// Gets the disclaimer list.
        /// </summary>
        /// <returns>The list of disclaimers</returns>
        public List<DisclaimerObj> GetDisclaimerList()
        {
            // The list is created before any database work, so every path returns a non-null list.
            // After a failure it holds only the rows read before the error, and an empty table
            // gives an empty list.
            List<DisclaimerObj> disclaimers = new List<DisclaimerObj>();

            // The outer try catches failures that happen before the inner one is entered, such as
            // building the connection string or constructing the connection. The inner try covers
            // opening the connection and reading the rows.
            try
            {
                // Open the connection
                using (OleDb.OleDbConnection conn = new OleDb.OleDbConnection(this.GetMEConfigConnString()))
                {
                    try
                    {
                        conn.Open();

                        // Create the command
                        using (OleDb.OleDbCommand cmd = conn.CreateCommand())
                        {
                            // Set the sql
                            cmd.CommandText = "SELECT [id], [object_id], [object_type], [text_disclaimer], [html_disclaimer], [disclaimer_pos], [displayname], [enabled], [encoding_html], [encoding_text], [priority] FROM [disclaimers] ORDER BY [priority] ASC";

                            // Read the disclaimers
                            using (OleDb.OleDbDataReader reader = cmd.ExecuteReader())
                            {
                                // Rows arrive in ascending priority. SetDisclaimerList renumbers
                                // priorities from list position, so this order is the one it
                                // writes back when a caller returns the list unchanged.
                                while (reader.Read())
                                {
                                    // Get the disclaimer
                                    DisclaimerObj item = new DisclaimerObj();
                                    // Only the summary columns are copied. The text, HTML and
                                    // encoding columns are selected, but list items leave those
                                    // properties unset. GetDisclaimerInfo fills them for a single
                                    // disclaimer.
                                    item.Id = Convert.ToInt32(reader["id"]);
                                    item.UserOrGroupOrDomain = Convert.ToString(reader["object_id"]);
                                    // The stored integer is cast straight to the enum. C# does not
                                    // check enum casts, so a number with no named member is kept
                                    // as that number.
                                    item.Type = (DisclaimerType)Convert.ToInt32(reader["object_type"]);
                                    item.Position = (DisclaimerPosition)Convert.ToInt32(reader["disclaimer_pos"]);
                                    item.Name = Convert.ToString(reader["displayname"]);

                                    // The enabled flag is stored as an integer and turned into a
                                    // bool by GetBooleanDBValue. The save methods use
                                    // GetIntDBValue for the reverse mapping.
                                    item.IsEnabled = this.GetBooleanDBValue(Convert.ToInt32(reader["enabled"]));
                                    item.Priority = Convert.ToInt32(reader["priority"]);

                                    // Resolve the user object
                                    switch (item.Type)
                                    {
                                        // Only user entries are resolved, with one
                                        // ResolveUserObject call per user-type row. The cost of
                                        // building the list therefore grows with the number of
                                        // user disclaimers.
                                        case DisclaimerType.User:
                                            item.ResolvedUserOrGroupOrDomain = this.ResolveUserObject(item.UserOrGroupOrDomain);
                                            break;

                                        // Domain entries use the raw value as their resolved form.
                                        // Any other type leaves ResolvedUserOrGroupOrDomain at
                                        // whatever DisclaimerObj starts with.
                                        case DisclaimerType.Domain:
                                            item.ResolvedUserOrGroupOrDomain = item.UserOrGroupOrDomain;
                                            break;
                                    }

                                    disclaimers.Add(item);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // This catch runs while the connection is still open, and the finally
                        // below then closes it. The method returns the rows gathered so far
                        // instead of throwing.
                        Trace.WriteLine(@"Error: GetDisclaimerList() - " + e, RemotingHelper.logCategory);
                    }
                    finally
                    {
                        // Close the connection.
                        conn.Close();
                    }
                }
            }
            catch (Exception e)
            {
                // This is reached only when the connection could not be created. The list is still
                // empty at that point.
                Trace.WriteLine(@"Error: GetDisclaimerList() - " + e, RemotingHelper.logCategory);
            }

            // A caller cannot tell an empty table from a read that failed, since both return an
            // empty list.
            return disclaimers;
        }

        /// <summary>
        /// Set the disclaimer list.
        /// </summary>
        /// <param name="disclaimers">The list of the disclaimers</param>
        public void SetDisclaimerList(List<DisclaimerObj> disclaimers)
        {
            // Open the connection
            using (OleDb.OleDbConnection conn = new OleDb.OleDbConnection(this.GetMEConfigConnString()))
            {
                // This connection is opened outside the try, so an open failure reaches the
                // caller. WriteRefresh below runs only when the save succeeds.
                conn.Open();

                // The previous state comes from GetDisclaimerList, which opens its own connection
                // while this one stays open. Ids present in the database but absent from the new
                // list are treated as removed.
                try
                {
                    // get the previous disclaimers
                    List<DisclaimerObj> previousDisclaimers = this.GetDisclaimerList();

                    // Get the deleted ids
                    IEnumerable<int> deletedDisclaimerIds = previousDisclaimers.Select(od => od.Id)
                        .Except(disclaimers.Select(d => d.Id));

                    // Delete the disclaimers
                    foreach (int deletedId in deletedDisclaimerIds)
                    {
                        // Example: previous ids {1, 2, 3} and new list ids {1, 3} give {2}.
                        // DeleteDisclaimerInfo uses its own connection, swallows its own errors
                        // and calls WriteRefresh for every id it removes. A failed delete
                        // therefore does not stop the updates that follow.
                        this.DeleteDisclaimerInfo(deletedId);
                    }

                    // Remove the disclaimers
                    List<DisclaimerObj> deletedDisclaimers = previousDisclaimers.Where(deletedDisclaimer => deletedDisclaimerIds.Contains(deletedDisclaimer.Id)).ToList();
                    foreach (DisclaimerObj deletedDisclaimer in deletedDisclaimers)
                    {
                        previousDisclaimers.Remove(deletedDisclaimer);
                    }

                    // Priorities are renumbered from list position, and each item's own Priority
                    // property is ignored. Example: a list ordered [id 7, id 2] stores priority 1
                    // for id 7 and priority 2 for id 2.
                    int priority = 1;

                    // Save the disclaimers
                    foreach (DisclaimerObj disclaimer in disclaimers)
                    {
                        // Create the command
                        using (OleDb.OleDbCommand cmd = conn.CreateCommand())
                        {
                            // Medium parameter                          
                            OleDb.OleDbParameter paramUserOrGroupOrDomain = cmd.CreateParameter();
                            // OleDb binds ? placeholders by the order in which parameters are
                            // added, and the names are only labels. The Add calls below must
                            // follow the SET column order, with the id last for the WHERE clause.
                            paramUserOrGroupOrDomain.DbType = System.Data.DbType.String;
                            paramUserOrGroupOrDomain.ParameterName = "@UserOrGroupOrDomain";
                            paramUserOrGroupOrDomain.Value = disclaimer.UserOrGroupOrDomain;

                            // Medium parameter                          
                            OleDb.OleDbParameter paramType = cmd.CreateParameter();
                            paramType.DbType = System.Data.DbType.Int32;
                            paramType.ParameterName = "@Type";
                            // Enums are stored as their integer values, matching the casts used
                            // when reading.
                            paramType.Value = (int)disclaimer.Type;

                            // Medium parameter                          
                            OleDb.OleDbParameter paramPosition = cmd.CreateParameter();
                            paramPosition.DbType = System.Data.DbType.Int32;
                            paramPosition.ParameterName = "@Position";
                            paramPosition.Value = (int)disclaimer.Position;

                            // Medium parameter                          
                            OleDb.OleDbParameter paramName = cmd.CreateParameter();
                            paramName.DbType = System.Data.DbType.String;
                            paramName.ParameterName = "@Name";
                            paramName.Value = disclaimer.Name;

                            // Medium parameter                          
                            OleDb.OleDbParameter paramIsEnabled = cmd.CreateParameter();
                            paramIsEnabled.DbType = System.Data.DbType.Int32;
                            paramIsEnabled.ParameterName = "@IsEnabled";
                            // IsEnabled is mapped back to the integer form that GetBooleanDBValue
                            // reads.
                            paramIsEnabled.Value = this.GetIntDBValue(disclaimer.IsEnabled);

                            // Medium parameter                          
                            OleDb.OleDbParameter paramPriority = cmd.CreateParameter();
                            paramPriority.DbType = System.Data.DbType.Int32;
                            paramPriority.ParameterName = "@Priority";
                            paramPriority.Value = priority;

                            // Medium parameter                          
                            OleDb.OleDbParameter paramId = cmd.CreateParameter();
                            paramId.DbType = System.Data.DbType.Int32;
                            paramId.ParameterName = "@Id";
                            // The id only selects the row to update. An item whose id has no row
                            // changes nothing and is not inserted, so new disclaimers must first
                            // be created through SetDisclaimerInfo.
                            paramId.Value = disclaimer.Id;

                            // Add the parameters
                            cmd.Parameters.Add(paramUserOrGroupOrDomain);
                            cmd.Parameters.Add(paramType);
                            cmd.Parameters.Add(paramPosition);
                            cmd.Parameters.Add(paramName);
                            cmd.Parameters.Add(paramIsEnabled);
                            cmd.Parameters.Add(paramPriority);
                            // The id is added last because it fills the final ?, the one in the
                            // WHERE clause.
                            cmd.Parameters.Add(paramId);

                            // Set the sql
                            cmd.CommandText = "UPDATE [disclaimers] SET [object_id] = ?, [object_type] = ?, [disclaimer_pos] = ?, [displayname] = ?, [enabled] = ?, [priority] = ? WHERE [id] = ?;";

                            // Execute
                            cmd.ExecuteNonQuery();
                        }

                        // Priority advances after every item, including one that matched no row.
                        // The assigned numbers therefore follow list positions exactly.
                        priority++;
                    }
                }
                catch (Exception e)
                {
                    // There is no transaction here. Deletes and updates that already ran stay in
                    // the database when a later statement fails.
                    Trace.WriteLine(@"Error: SetDisclaimerList - " + e, RemotingHelper.logCategory);
                    // Rethrowing keeps the original stack trace and skips the WriteRefresh call
                    // after the using block.
                    throw;
                }
                finally
                {
                    // Close the connection
                    conn.Close();
                }
            }


            // The refresh runs only when the save succeeded.
            this._antispamConfiguration.WriteRefresh();
        }

        /// <summary>
        /// Gets the disclaimer info.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns>Disclaimer info</returns>
        public DisclaimerObj GetDisclaimerInfo(int id)
        {
            // This object is returned both when no row matches and when an error occurs, never
            // null. A caller cannot use a null result to detect a missing id.
            DisclaimerObj disclaimer = new DisclaimerObj();

            // As in GetDisclaimerList, the outer try covers creating the connection and the inner
            // one covers the queries.
            try
            {
                // Open the connection
                using (OleDb.OleDbConnection conn = new OleDb.OleDbConnection(this.GetMEConfigConnString()))
                {
                    try
                    {
                        conn.Open();

                        // Create the command
                        using (OleDb.OleDbCommand cmd = conn.CreateCommand())
                        {
                            // Medium parameter                          
                            OleDb.OleDbParameter paramId = cmd.CreateParameter();
                            paramId.DbType = System.Data.DbType.Int32;
                            paramId.ParameterName = "@Id";
                            // The requested id fills the single ? in the WHERE clause.
                            paramId.Value = id;
                            cmd.Parameters.Add(paramId);

                            // Set the sql
                            cmd.CommandText = "SELECT [id], [object_id], [object_type], [text_disclaimer], [html_disclaimer], [disclaimer_pos], [displayname], [enabled], [encoding_html], [encoding_text], [priority] FROM [disclaimers] WHERE [id] = ?";

                            // Read the disclaimer
                            using (OleDb.OleDbDataReader reader = cmd.ExecuteReader())
                            {
                                // At most one row is read, since the id identifies a single
                                // disclaimer.
                                if (reader.Read())
                                {
                                    disclaimer.Id = Convert.ToInt32(reader["id"]);
                                    disclaimer.UserOrGroupOrDomain = Convert.ToString(reader["object_id"]);
                                    disclaimer.Type = (DisclaimerType)Convert.ToInt32(reader["object_type"]);
                                    // Unlike GetDisclaimerList, a Domain disclaimer keeps
                                    // ResolvedUserOrGroupOrDomain unset here. Only User entries
                                    // are resolved.
                                    switch (disclaimer.Type)
                                    {
                                        case DisclaimerType.Domain:
                                            break;
                                        case DisclaimerType.User:
                                            disclaimer.ResolvedUserOrGroupOrDomain = this.ResolveUserObject(disclaimer.UserOrGroupOrDomain);
                                            break;
                                    }
                                    // The full text and HTML bodies are loaded only here, never in
                                    // the list.
                                    disclaimer.Text = Convert.ToString(reader["text_disclaimer"]);
                                    disclaimer.HTML = Convert.ToString(reader["html_disclaimer"]);
                                    disclaimer.Position = (DisclaimerPosition)Convert.ToInt32(reader["disclaimer_pos"]);
                                    disclaimer.Name = Convert.ToString(reader["displayname"]);

                                    disclaimer.IsEnabled = this.GetBooleanDBValue(Convert.ToInt32(reader["enabled"]));
                                    // The encoding columns are cast to DisclaimerEncoding without
                                    // checking, just as the other enum columns are.
                                    disclaimer.HTMLEncoding = (DisclaimerEncoding)Convert.ToInt32(reader["encoding_html"]);
                                    disclaimer.TextEncoding = (DisclaimerEncoding)Convert.ToInt32(reader["encoding_text"]);
                                    disclaimer.Priority = Convert.ToInt32(reader["priority"]);

                                    // The exclusion query runs on the same connection while the
                                    // disclaimer reader is still open.
                                    using (OleDb.OleDbCommand cmd1 = conn.CreateCommand())
                                    {
                                        // Medium parameter                          
                                        OleDb.OleDbParameter cmd1Id = cmd1.CreateParameter();
                                        cmd1Id.DbType = System.Data.DbType.Int32;
                                        cmd1Id.ParameterName = "@Id";
                                        // The id read from the row is used as the key, and it
                                        // matches the requested id.
                                        cmd1Id.Value = disclaimer.Id;
                                        cmd1.Parameters.Add(cmd1Id);

                                        // Set the sql
                                        cmd1.CommandText = "SELECT [Object] FROM [Disclaimers_Exclusions] WHERE [Disclaimerid] = ?";

                                        // Get the exclusions
                                        using (OleDb.OleDbDataReader exclusionReader = cmd1.ExecuteReader())
                                        {
                                            // Each exclusion row becomes one DisclaimerExclusion,
                                            // tagged with the disclaimer id. SetDisclaimerInfo
                                            // later uses that tag to delete exclusions that were
                                            // removed.
                                            while (exclusionReader.Read())
                                            {
                                                DisclaimerExclusion exclusion = new DisclaimerExclusion();
                                                exclusion.DisclaimerId = disclaimer.Id;
                                                exclusion.Object = Convert.ToString(exclusionReader["Object"]);

                                                if (exclusion.Object.Contains('@'))
                                                {
                                                    exclusion.ObjectType = MailMonitoringObjectType.MailAddress;
                                                    exclusion.ResolvedObject = exclusion.Object;
                                                }
                                                else
                                                {
                                                    exclusion.ObjectType = MailMonitoringObjectType.User;
                                                    // One ResolveUserObject call is made for each user
                                                    // exclusion.
                                                    exclusion.ResolvedObject = this.ResolveUserObject(exclusion.Object);
                                                }

                                                disclaimer.Exclusions.Add(exclusion);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // The error is swallowed, and the object may be partly filled. For
                        // example, the disclaimer fields can be set while its exclusions are
                        // missing if the second query fails.
                        Trace.WriteLine(@"Error: GetDisclaimerInfo() - " + e, RemotingHelper.logCategory);
                    }
                    finally
                    {
                        // Close the connection.
                        conn.Close();
                    }
                }
            }
            catch (Exception e)
            {
                // This is reached only when the connection could not be created, so the default
                // object is returned.
                Trace.WriteLine(@"Error: GetDisclaimerInfo() - " + e, RemotingHelper.logCategory);
            }

            // SetDisclaimerInfo relies on this result for the previous name and the previous
            // exclusions.
            return disclaimer;
        }

        /// <summary>
        /// Sets the disclaimer info.
        /// </summary>
        /// <param name="disclaimerInfo">The disclaimer info.</param>
        /// <param name="isNew">if set to <c>true</c> [is new].</param>
        /// <returns>The Id of the disclaimer</returns>
        public int SetDisclaimerInfo(DisclaimerObj disclaimerInfo, bool isNew)
        {
            // Open the connection
            using (OleDb.OleDbConnection conn = new OleDb.OleDbConnection(this.GetMEConfigConnString()))
            {
                // The connection is opened outside the try, so an open failure reaches the caller
                // without being logged.
                conn.Open();

                try
                {
                    // This flag decides whether the uniqueness check below runs. It is always set
                    // for a new disclaimer, and for an update it is set only when the name differs
                    // ignoring case.
                    bool nameChanged = false;

                    // Trim the diclaimer name
                    disclaimerInfo.Name = disclaimerInfo.Name.Trim();

                    // Check if the name is unique
                    if (isNew) // new disclaimer
                    {
                        // set name changed flag
                        nameChanged = true;
                    }
                    else // update
                    {
                        // get the previous disclaimer
                        DisclaimerObj previousDisclaimer = this.GetDisclaimerInfo(disclaimerInfo.Id);

                        // The comparison ignores case, and both sides are trimmed. Renaming
                        // "Footer" to "FOOTER" therefore counts as unchanged and is saved as
                        // given, with no suffix.
                        if (previousDisclaimer.Name.ToLower().Trim() != disclaimerInfo.Name.ToLower())
                        {
                            // set name changed flag
                            nameChanged = true;
                        }
                    }

                    // suffix counts the clashes found so far, and nameToCheck holds the candidate
                    // name being tested.
                    int suffix = 0;
                    string nameToCheck = disclaimerInfo.Name;

                    // name was changed
                    if (nameChanged)
                    {
                        // While the name is not unique
                        bool exist = true;

                        // Each pass rereads every disclaimer through GetDisclaimerList on a new
                        // connection. Example: with "Footer" and "Footer (1)" stored, a new
                        // "footer" clashes, then "footer (1)" clashes, and "footer (2)" is
                        // accepted.
                        while (exist)
                        {
                            // get the disclaimers list
                            List<DisclaimerObj> disclaimers = this.GetDisclaimerList();

                            // Get the query
                            IEnumerable<DisclaimerObj> query = from disclaimer in disclaimers
                                                               where disclaimer.Name.ToLower().Trim() == nameToCheck.ToLower()
                                                               select disclaimer;

                            // For an update, the disclaimer's own row is in the list under its old
                            // name. That name differs from the candidate because the name changed,
                            // so the row cannot clash with itself.
                            if (query.Any())
                            {
                                suffix++;
                                // The candidate is always built from the base name and not from
                                // the previous candidate. This gives "Name (2)" rather than "Name
                                // (1) (2)".
                                nameToCheck = string.Format("{0} ({1})", disclaimerInfo.Name, suffix);
                            }
                            else // name is unique
                            {
                                exist = false;
                            }
                        }
                    }

                    // The final name is written back so the stored row and the caller's object
                    // agree.
                    disclaimerInfo.Name = nameToCheck;

                    // Create the command
                    using (OleDb.OleDbCommand cmd = conn.CreateCommand())
                    {
                        // Medium parameter                          
                        OleDb.OleDbParameter paramUserOrGroupOrDomain = cmd.CreateParameter();
                        // The nine shared parameters are added below in the column order used by
                        // both the INSERT and the UPDATE. OleDb binds them by position.
                        paramUserOrGroupOrDomain.DbType = System.Data.DbType.String;
                        paramUserOrGroupOrDomain.ParameterName = "@UserOrGroupOrDomain";
                        paramUserOrGroupOrDomain.Value = disclaimerInfo.UserOrGroupOrDomain;

                        // Medium parameter                          
                        OleDb.OleDbParameter paramType = cmd.CreateParameter();
                        paramType.DbType = System.Data.DbType.Int32;
                        paramType.ParameterName = "@Type";
                        paramType.Value = (int)disclaimerInfo.Type;

                        // Medium parameter                          
                        OleDb.OleDbParameter paramText = cmd.CreateParameter();
                        paramText.DbType = System.Data.DbType.String;
                        paramText.ParameterName = "@Text";
                        paramText.Value = disclaimerInfo.Text;

                        // Medium parameter                          
                        OleDb.OleDbParameter paramHTML = cmd.CreateParameter();
                        paramHTML.DbType = System.Data.DbType.String;
                        paramHTML.ParameterName = "@HTML";
                        paramHTML.Value = disclaimerInfo.HTML;

                        // Medium parameter                          
                        OleDb.OleDbParameter paramPosition = cmd.CreateParameter();
                        paramPosition.DbType = System.Data.DbType.Int32;
                        paramPosition.ParameterName = "@Position";
                        paramPosition.Value = (int)disclaimerInfo.Position;

                        // Medium parameter                          
                        OleDb.OleDbParameter paramName = cmd.CreateParameter();
                        paramName.DbType = System.Data.DbType.String;
                        paramName.ParameterName = "@Name";
                        paramName.Value = disclaimerInfo.Name;

                        // Medium parameter                          
                        OleDb.OleDbParameter paramIsEnabled = cmd.CreateParameter();
                        paramIsEnabled.DbType = System.Data.DbType.Int32;
                        paramIsEnabled.ParameterName = "@IsEnabled";
                        paramIsEnabled.Value = this.GetIntDBValue(disclaimerInfo.IsEnabled);

                        // Medium parameter                          
                        OleDb.OleDbParameter paramHTMLEncoding = cmd.CreateParameter();
                        paramHTMLEncoding.DbType = System.Data.DbType.Int32;
                        paramHTMLEncoding.ParameterName = "@HTMLEncoding";
                        paramHTMLEncoding.Value = (int)disclaimerInfo.HTMLEncoding;

                        // Medium parameter                          
                        OleDb.OleDbParameter paramTextEncoding = cmd.CreateParameter();
                        paramTextEncoding.DbType = System.Data.DbType.Int32;
                        paramTextEncoding.ParameterName = "@TextEncoding";
                        paramTextEncoding.Value = (int)disclaimerInfo.TextEncoding;

                        // Medium parameter                          
                        OleDb.OleDbParameter paramPriority = cmd.CreateParameter();
                        paramPriority.DbType = System.Data.DbType.Int32;
                        paramPriority.ParameterName = "@Priority";
                        // For an update, the priority passed in by the caller is kept. For a new
                        // disclaimer, this value is overwritten below.
                        paramPriority.Value = disclaimerInfo.Priority;

                        // Medium parameter                          
                        OleDb.OleDbParameter paramId = cmd.CreateParameter();
                        paramId.DbType = System.Data.DbType.Int32;
                        paramId.ParameterName = "@Id";
                        // The id is used only by the UPDATE's WHERE clause and is never bound for
                        // an insert.
                        paramId.Value = disclaimerInfo.Id;

                        // Add the parameters
                        cmd.Parameters.Add(paramUserOrGroupOrDomain);
                        cmd.Parameters.Add(paramType);
                        cmd.Parameters.Add(paramText);
                        cmd.Parameters.Add(paramHTML);
                        cmd.Parameters.Add(paramPosition);
                        cmd.Parameters.Add(paramName);
                        cmd.Parameters.Add(paramIsEnabled);
                        cmd.Parameters.Add(paramHTMLEncoding);
                        cmd.Parameters.Add(paramTextEncoding);

                        // For an update, priority and id become the tenth and eleventh values,
                        // matching the last two ? in the UPDATE statement.
                        if (!isNew)
                        {
                            cmd.Parameters.Add(paramPriority);
                            cmd.Parameters.Add(paramId);
                        }

                        // Check for the new disclaimer
                        if (isNew)
                        {
                            // get the priority
                            int priority;
                            // A new disclaimer is placed last, with a priority one above the
                            // current maximum.
                            using (OleDb.OleDbCommand cmd1 = conn.CreateCommand())
                            {
                                cmd1.CommandText = "SELECT MAX([priority]) FROM [disclaimers]";
                                object readPriority = cmd1.ExecuteScalar();

                                // On an empty table MAX yields DBNull, so the new disclaimer gets
                                // priority 1. With a maximum of 4 it gets 5.
                                if (readPriority == null || readPriority == DBNull.Value)
                                {
                                    priority = 0;
                                }
                                else
                                {
                                    // Unboxing only succeeds when the value is a boxed Int32. Any
                                    // other numeric type throws InvalidCastException, which is
                                    // logged and rethrown below.
                                    priority = (int)readPriority;
                                }
                            }

                            paramPriority.Value = priority + 1;
                            // The priority is added only now, as the tenth value, matching the
                            // INSERT column list.
                            cmd.Parameters.Add(paramPriority);

                            // Set the sql
                            cmd.CommandText = "INSERT INTO [disclaimers] ([object_id], [object_type], [text_disclaimer], [html_disclaimer], [disclaimer_pos], [displayname], [enabled], [encoding_html], [encoding_text], [priority]) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?);";
                        }
                        else // Update the disclaimer
                        {
                            // Set the sql
                            cmd.CommandText = "UPDATE [disclaimers] SET [object_id] = ?, [object_type] = ?, [text_disclaimer] = ?, [html_disclaimer] = ?, [disclaimer_pos] = ?, [displayname] = ?, [enabled] = ?, [encoding_html] = ?, [encoding_text] = ?, [priority] = ? WHERE [id] = ?;";
                        }

                        // Execute
                        cmd.ExecuteNonQuery();

                        // If is new - get the disclaimer id
                        if (isNew)
                        {
                            // @@Identity returns the last identity value generated on this
                            // connection. It is read right after the INSERT and before the
                            // exclusion inserts, which also run on this connection.
                            cmd.CommandText = "SELECT @@Identity";
                            // The same unboxing rule applies here. The identity value becomes the
                            // id that is returned and that the exclusions are keyed to.
                            disclaimerInfo.Id = (int)cmd.ExecuteScalar();
                        }
                    }

                    // This holds the exclusions that still have to be inserted.
                    List<DisclaimerExclusion> exclusions = null;

                    if (isNew) // new
                    {
                        // A new disclaimer has no stored exclusions, so all of the given ones are
                        // inserted.
                        exclusions = disclaimerInfo.Exclusions;
                    }
                    else // update
                    {
                        // Get the exclusions
                        DisclaimerObj previousDisclaimer = this.GetDisclaimerInfo(disclaimerInfo.Id);
                        List<DisclaimerExclusion> previousExclustions = previousDisclaimer.Exclusions;

                        // Except compares using DisclaimerExclusion's equality. Exclusions only in
                        // the new list are inserted, and those only in the previous list are
                        // deleted.
                        exclusions = disclaimerInfo.Exclusions.Except(previousExclustions).ToList();
                        List<DisclaimerExclusion> deletedExclusions = previousExclustions.Except(disclaimerInfo.Exclusions).ToList();

                        // Delete the removed exclusions
                        foreach (DisclaimerExclusion deletedExclusion in deletedExclusions)
                        {
                            // Create the delete exclusions comand
                            using (OleDb.OleDbCommand cmd = conn.CreateCommand())
                            {
                                // Medium parameter                          
                                OleDb.OleDbParameter paramUserOrGroupOrDomain = cmd.CreateParameter();
                                paramUserOrGroupOrDomain.DbType = System.Data.DbType.String;
                                paramUserOrGroupOrDomain.ParameterName = "@Object";
                                // A removed exclusion is matched by its object text together with
                                // its disclaimer id.
                                paramUserOrGroupOrDomain.Value = deletedExclusion.Object;

                                // Medium parameter                          
                                OleDb.OleDbParameter paramDisclaimerId = cmd.CreateParameter();
                                paramDisclaimerId.DbType = System.Data.DbType.Int32;
                                paramDisclaimerId.ParameterName = "@ID";
                                // GetDisclaimerInfo set this DisclaimerId to the disclaimer's id.
                                paramDisclaimerId.Value = deletedExclusion.DisclaimerId;

                                // Add the parameters
                                cmd.Parameters.Add(paramUserOrGroupOrDomain);
                                cmd.Parameters.Add(paramDisclaimerId);

                                // Set the sql
                                cmd.CommandText = "DELETE from [disclaimers_exclusions] WHERE [object] = ? and [DisclaimerId] = ?;";

                                // Execute
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }

                    // Add the new exclusions
                    foreach (DisclaimerExclusion exclusion in exclusions)
                    {
                        // Create the command
                        using (OleDb.OleDbCommand cmd = conn.CreateCommand())
                        {

                            // Medium parameter                          
                            OleDb.OleDbParameter paramId = cmd.CreateParameter();
                            paramId.DbType = System.Data.DbType.Int32;
                            paramId.ParameterName = "@Id";
                            // For a new disclaimer, this id is the identity value read above, so
                            // these inserts must run after that read.
                            paramId.Value = disclaimerInfo.Id;

                            // Medium parameter                          
                            OleDb.OleDbParameter paramObject = cmd.CreateParameter();
                            paramObject.DbType = System.Data.DbType.String;
                            paramObject.ParameterName = "@Object";
                            paramObject.Value = exclusion.Object;

                            // The stored type is 0 for a value that passes IsEmailValid with true
                            // as its second argument, and 1 otherwise.
                            int type = 0;
                            if (!IsEmailValid(exclusion.Object, true))
                            {
                                type = 1;
                            }

                            // Medium parameter                          
                            OleDb.OleDbParameter paramType = cmd.CreateParameter();
                            // The type is bound as a 16-bit integer.
                            paramType.DbType = System.Data.DbType.Int16;
                            paramType.ParameterName = "@TypeParam";
                            paramType.Value = type;

                            // Add the parameters
                            cmd.Parameters.Add(paramId);
                            cmd.Parameters.Add(paramObject);
                            cmd.Parameters.Add(paramType);

                            // Set the sql
                            cmd.CommandText = "INSERT INTO [disclaimers_exclusions] ([disclaimerid], [object], [type]) VALUES (?, ?, ?);";

                            // Execute
                            cmd.ExecuteNonQuery();
                        }
                    }

                    // The refresh only runs on success here, unlike DeleteDisclaimerInfo.
                    this._antispamConfiguration.WriteRefresh();
                }
                catch (Exception e)
                {
                    // The disclaimer row may already be saved when an exclusion step fails,
                    // because no transaction spans the statements. Rethrowing skips WriteRefresh
                    // and tells the caller.
                    Trace.WriteLine(@"Error: SetDisclaimerInfo - " + e, RemotingHelper.logCategory);
                    throw;
                }
                finally
                {
                    // Close the connection
                    conn.Close();
                }
            }

            // Return the diclaimer Id
            return disclaimerInfo.Id;
        }

        /// <summary>
        /// Deletes the disclaimer info.
        /// </summary>
        /// <param name="id">The identifier.</param>
        public void DeleteDisclaimerInfo(int id)
        {
            // Open the connection
            using (OleDb.OleDbConnection conn = new OleDb.OleDbConnection(this.GetMEConfigConnString()))
            {
                // Opening the connection happens inside this try, so every failure here is logged
                // and swallowed.
                try
                {
                    // Open the connection
                    conn.Open();

                    // Delete disclaimers
                    using (OleDb.OleDbCommand cmd = conn.CreateCommand())
                    {
                        // Medium parameter                          
                        OleDb.OleDbParameter paramId = cmd.CreateParameter();
                        paramId.DbType = System.Data.DbType.Int32;
                        paramId.ParameterName = "@Id";
                        // The id fills the single ? of the disclaimer DELETE.
                        paramId.Value = id;
                        cmd.Parameters.Add(paramId);

                        // Set the sql
                        cmd.CommandText = "DELETE FROM [disclaimers] WHERE [id] = ?";

                        // Execute
                        cmd.ExecuteNonQuery();
                    }

                    // Delete exclusions
                    using (OleDb.OleDbCommand cmd = conn.CreateCommand())
                    {
                        // Medium parameter                          
                        OleDb.OleDbParameter paramId = cmd.CreateParameter();
                        paramId.DbType = System.Data.DbType.Int32;
                        paramId.ParameterName = "@DisclaimerId";
                        // Exclusions are deleted only after the disclaimer delete succeeds. If
                        // that first delete throws, its exclusions remain in the database.
                        paramId.Value = id;
                        cmd.Parameters.Add(paramId);

                        // Set the sql
                        cmd.CommandText = "DELETE FROM [disclaimers_exclusions] WHERE [disclaimerid] = ?";

                        // Execute
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception e)
                {
                    // The caller is not told about the failure. An unknown id likewise deletes
                    // nothing and raises no error.
                    Trace.WriteLine(@"Error: DeleteDisclaimerInfo - " + e, RemotingHelper.logCategory);
                }
                finally
                {
                    // Close the connection
                    conn.Close();
                }
            }

            // The refresh runs whether or not the deletes succeeded. SetDisclaimerList calls this
            // method once per removed id, so each removal triggers its own refresh.
            this._antispamConfiguration.WriteRefresh();
        }

        /// <summary>
        /// Gets the digest info.
        /// </summary>
        /// <returns>The spam digest info</returns>
        public SpamDigestObj GetSpamDigestInfo()
        {
            // This object is returned after any failure inside the inner try, with whatever fields
            // were set by then.
            SpamDigestObj digestInfo = new SpamDigestObj();

            try
            {
                // The connection string is fetched inside the outer try, so a failure here makes
                // the method return null.
                string strConn = GetMEConfigConnString();

                // Open the connection
                using (OleDb.OleDbConnection conn = new OleDb.OleDbConnection(strConn))
                {
                    try
                    {
                        conn.Open();

                        // Create the command
                        using (OleDb.OleDbCommand cmd = conn.CreateCommand())
                        {
                            // Set the sql
                            cmd.CommandText = "SELECT [admin_enabled], [admin_when], [admin_day], [admin_time], [admin_counts], [admin_distribution], [recips_enabled], [recips_when], [recips_day], [recips_time], [recips_counts], [recips_distribution], [recips_list], [recips_reciplist] FROM [digest]";

                            // Only the first row of the digest table is read. An empty table
                            // leaves every setting at its default.
                            using (OleDb.OleDbDataReader reader = cmd.ExecuteReader())
                            {
                                if (reader.Read())
                                {
                                    digestInfo.IsSendAdminDigest = this.GetBooleanDBValue(Convert.ToInt32(reader["admin_enabled"]));
                                    // The stored frequency decides how admin_day is read.
                                    digestInfo.FrequencyForAdmin = (SpamDigestFrequency)(Convert.ToInt32(reader["admin_when"]));

                                    // PerMonth reads admin_day as a day number, and PerWeek casts
                                    // it to SpamDigestWeekFrequency. Example: PerWeek with
                                    // admin_day 3 gives (SpamDigestWeekFrequency)3. Any other
                                    // frequency leaves both properties unset and ignores
                                    // admin_day.
                                    switch (digestInfo.FrequencyForAdmin)
                                    {
                                        case SpamDigestFrequency.PerMonth:
                                            digestInfo.MonthFrequencyForAdmin = Convert.ToInt32(reader["admin_day"]);
                                            break;

                                        case SpamDigestFrequency.PerWeek:
                                            digestInfo.WeekFrequencyForAdmin = (SpamDigestWeekFrequency)Convert.ToInt32(reader["admin_day"]);
                                            break;
                                    }

                                    // The hour is copied for every frequency, including those that
                                    // ignore admin_day.
                                    digestInfo.HourFrequencyForAdmin = Convert.ToInt32(reader["admin_time"]);
                                    digestInfo.IsIncludeEmailAndSpamCountToAdmin = this.GetBooleanDBValue(Convert.ToInt32(reader["admin_counts"]));
                                    digestInfo.IsIncludeSpamPerFilterToAdmin = this.GetBooleanDBValue(Convert.ToInt32(reader["admin_distribution"]));

                                    // The recipient settings mirror the admin settings, using the
                                    // recips_ columns.
                                    digestInfo.IsSendRecipientDigest = this.GetBooleanDBValue(Convert.ToInt32(reader["recips_enabled"]));
                                    digestInfo.FrequencyForRecipient = (SpamDigestFrequency)(Convert.ToInt32(reader["recips_when"]));

                                    switch (digestInfo.FrequencyForRecipient)
                                    {
                                        case SpamDigestFrequency.PerMonth:
                                            digestInfo.MonthFrequencyForRecipient = Convert.ToInt32(reader["recips_day"]);
                                            break;

                                        case SpamDigestFrequency.PerWeek:
                                            digestInfo.WeekFrequencyForRecipient = (SpamDigestWeekFrequency)Convert.ToInt32(reader["recips_day"]);
                                            break;
                                    }

                                    digestInfo.HourFrequencyForRecipient = Convert.ToInt32(reader["recips_time"]);
                                    digestInfo.IsIncludeEmailAndSpamCountToRecipient = this.GetBooleanDBValue(Convert.ToInt32(reader["recips_counts"]));
                                    digestInfo.IsIncludeSpamPerFilterToRecipient = this.GetBooleanDBValue(Convert.ToInt32(reader["recips_distribution"]));
                                    digestInfo.IsIncludeBlockedSpamListToRecipient = this.GetBooleanDBValue(Convert.ToInt32(reader["recips_list"]));
                                    // recips_reciplist is cast to SpamDigestSendToList without
                                    // checking.
                                    digestInfo.SendToList = (SpamDigestSendToList)Convert.ToInt32(reader["recips_reciplist"]);
                                }
                            }
                        }

                        // The recipient query runs after the first reader has been disposed, on
                        // the same connection.
                        using (OleDb.OleDbCommand cmd = conn.CreateCommand())
                        {
                            // Set the sql
                            cmd.CommandText = "SELECT [id], [email] FROM [digest_recipients]";

                            using (OleDb.OleDbDataReader reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    int id = Convert.ToInt32(reader["id"]);
                                    string email = Convert.ToString(reader["email"]);
                                    // Each recipient address is added under its row id.
                                    digestInfo.RecepientList.Add(id, email);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // The error is swallowed, and the partly filled object is still returned
                        // by the statement after the using block.
                        Trace.WriteLine(@"Error: GetSpamDigestInfo() - " + e, RemotingHelper.logCategory);
                    }
                    finally
                    {
                        conn.Close();
                    }
                }

                // Because this return sits inside the outer try, failures in the inner try still
                // produce a non-null result.
                return digestInfo;
            }
            catch (Exception e)
            {
                Trace.WriteLine(@"Error: GetSpamDigestInfo() - " + e, RemotingHelper.logCategory);
            }

            // Null is returned only when the connection string or connection could not be created.
            // Callers must handle both null and a partly filled object.
            return null;
        }
    }
}
