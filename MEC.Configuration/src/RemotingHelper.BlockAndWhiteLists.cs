/*
 * Reads and writes the block list, whitelist and SPF settings of the anti-spam configuration. It
 * works partly through OLE DB queries on the configuration database named by
 * GetMEConfigConnString, and partly through list handlers from CDBFactory that are initialised
 * with AntiSpamDataFolderPath. Each public method opens its own connection, while the private
 * keyword helpers work on a connection the caller has already opened. The two setters first call
 * the matching getter so that they can compare values, then save actions, close their connection
 * and call _antispamConfiguration.WriteRefresh. Most failures are logged or traced and turned into
 * null, false, an empty list or an UpdateResults code, but a failed connection open in either
 * setter reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Diagnostics;
using System.Linq;
using ContentSecurity.ML.MECS;
using MailEssentials.ControlLists;
using MailEssentials.ControlLists.AWL;
using MailEssentials.ControlLists.GBL;
using MailEssentials.ControlLists.GWL;
using MailEssentials.ControlLists.Personal.Blacklist;
using MailEssentials.ControlLists.Personal.Whitelist;
using MEC.Configuration.Base;
using ML.Remoting;

namespace MEC.Configuration
{
    public partial class RemotingHelper : MarshalByRefObject, IRemotingComponent, IRemotingHelper
    {
        #region IRemotingHelper Members

        #region BLOCKLIST

        /// <summary>
        /// Gets Blocklist Info
        /// </summary>
        /// <returns>BlocklistObj Object</returns>
        public BlocklistObj GetBlocklistInfo()
        {
            // The object is filled step by step and returned from inside the inner try, so the
            // caller only receives it if every step succeeds.
            BlocklistObj blocklist = new BlocklistObj();
            try
            {
                // The outer try catches failures that happen before the inner try, such as getting
                // the connection string or constructing the connection.
                string connString = GetMEConfigConnString();
                using (OleDbConnection connection = new OleDbConnection(connString))
                {
                    try
                    {
                        // This connection is used only by GetActions below; the two switches come
                        // from the list handlers, which read through AntiSpamDataFolderPath.
                        connection.Open();
                        // Each handler is initialised with the data folder before it is queried.
                        // The rest of this file always uses a fresh handler from CDBFactory in
                        // this same order.
                        CGBL_DBHandler gbl = new CDBFactory().GetGlobalBlacklistDB();
                        gbl.Init(AntiSpamDataFolderPath);
                        blocklist.IsEnabled = gbl.GetIsGlobalBlocklistEnabled();

                        CPBL_DBHandler pbl = new CDBFactory().GetPersonalBlacklistDB();
                        pbl.Init(AntiSpamDataFolderPath);
                        blocklist.IsPersonalizedBlocklistEnabled = pbl.GetIsPersonalBlocklistEnabled();
                        // Actions are read under the key "blacklist", which is the same key
                        // SetBlocklistInfo passes to SaveActions.
                        blocklist.Actions = GetActions("blacklist", connection);
                        // Returning here still runs the finally block, so the connection is closed
                        // before the caller gets the object.
                        return blocklist;
                    }
                    catch (Exception exc)
                    {
                        // After this is logged, control leaves the using block and reaches the
                        // final return null, so the partly filled object is discarded.
                        WriteToLogFile("Error: GetBlockListInfo() - " + exc);
                    }
                    finally
                    {
                        // Close runs on both success and failure, before the using block disposes
                        // the connection.
                        connection.Close();
                    }
                }
            }
            catch (Exception exc)
            {
                WriteToLogFile("Error: GetBlockListInfo() - " + exc);
            }
            // Null is returned only after an error has been logged, and SetBlocklistInfo relies on
            // this as its failure signal.
            return null;
        }

        /// <summary>
        /// Sets Blocklist  Info
        /// </summary>
        /// <param name="blocklist">BlocklistObj Object</param>
        public void SetBlocklistInfo(BlocklistObj blocklist)
        {
            // The connection string is read before the baseline call, and that call opens and
            // closes its own separate connection.
            string connString = GetMEConfigConnString();
            // If GetBlocklistInfo fails it returns null, and every switch below is then written.
            BlocklistObj blocklistObj = GetBlocklistInfo();
            using (var connection = new OleDbConnection(connString))
            {
                // The open sits outside the try, so if it fails the exception reaches the caller
                // and WriteRefresh is skipped.
                connection.Open();
                try
                {
                    // Only a changed switch goes to the handler. For example, if the stored value
                    // is true and the incoming value is true, no Update call is made for the
                    // global list.
                    if (blocklistObj == null || blocklistObj.IsEnabled != blocklist.IsEnabled)
                    {
                        Trace.WriteLine("Change detected in Global Blocklist, saving changes", logCategory);

                        CGBL_DBHandler gbl = new CDBFactory().GetGlobalBlacklistDB();
                        gbl.Init(AntiSpamDataFolderPath);
                        // The handler persists the new global switch through the data folder, not
                        // through the OLE DB connection opened above.
                        gbl.Update(blocklist.IsEnabled);
                    }

                    // This is the same compare-then-write rule as above, applied to the personal
                    // block list switch.
                    if (blocklistObj == null || blocklistObj.IsPersonalizedBlocklistEnabled != blocklist.IsPersonalizedBlocklistEnabled)
                    {
                        Trace.WriteLine("Change detected in Personal Blocklist, saving changes", logCategory);

                        CPBL_DBHandler pbl = new CDBFactory().GetPersonalBlacklistDB();
                        pbl.Init(AntiSpamDataFolderPath);
                        pbl.Update(blocklist.IsPersonalizedBlocklistEnabled);
                    }
                    // Actions are saved on every call, even when neither switch changed, using the
                    // "blacklist" key that GetBlocklistInfo reads.
                    SaveActions(blocklist.Actions, "blacklist", connection);
                }
                catch (Exception ex)
                {
                    // An error here is only traced, so the caller gets no signal, and WriteRefresh
                    // below still runs.
                    Trace.WriteLine("Error: SetBlocklistInfo - " + ex, logCategory);
                }
                finally
                {
                    connection.Close();
                }
            }

            // The refresh runs after the connection has been closed and disposed, whether or not
            // the try block finished.
            _antispamConfiguration.WriteRefresh();
        }
        #endregion

        #region WHITELIST
        /// <summary>
        /// Gets Whitelist Info
        /// </summary>
        /// <returns>WhitelistObj Object</returns>
        public WhitelistObj GetWhiteListInfo()
        {
            // Each region below fills its own part of this object. If a step throws, the remaining
            // parts keep the values the new object started with.
            WhitelistObj whitelist = new WhitelistObj();
            try
            {
                // Only failures from this line or the connection constructor reach the outer catch
                // and produce a null result.
                string connString = GetMEConfigConnString();
                using (OleDbConnection connection = new OleDbConnection(connString))
                {
                    try
                    {
                        connection.Open();

                        #region General Settings
                        using (OleDbCommand cmd = connection.CreateCommand())
                        {
                            // Exec command
                            cmd.CommandText = "SELECT [checkwhitelist] FROM [antispam2]";

                            // Get results
                            using (OleDbDataReader reader = cmd.ExecuteReader())
                            {
                                // Read results
                                if (reader.Read())
                                {
                                    // Only the first row is read, and an empty table leaves the
                                    // property unset. A NULL column makes Convert.ToInt32 throw,
                                    // which sends control to the inner catch.
                                    whitelist.IsGeneralWhitelistEnabled = GetBooleanDBValue(Convert.ToInt32(reader["checkwhitelist"]));
                                }
                            }
                        }
                        #endregion

                        #region Personalized WhiteList Enabled
                        using (OleDbCommand cmd = connection.CreateCommand())
                        {
                            // Exec command
                            cmd.CommandText = "SELECT [pwl_enabled] FROM [tb_personal_wlbl]";

                            // Get results
                            using (OleDbDataReader reader = cmd.ExecuteReader())
                            {
                                // Read results
                                if (reader.Read())
                                {
                                    // The personal whitelist switch is read from tb_personal_wlbl,
                                    // the same table GetWhiteListAndBlackListEnabledStatus
                                    // queries.
                                    whitelist.IsPersonalizedWhitelistEnabled = GetBooleanDBValue(Convert.ToInt32(reader["pwl_enabled"]));
                                }
                            }
                        }
                        #endregion

                        #region Auto WhiteList
                        // One row holds both auto whitelist switches and the record limit;
                        // SetWhitelistInfo writes all three of them together through the handler.
                        using (OleDbCommand cmd = connection.CreateCommand())
                        {
                            // Exec command
                            cmd.CommandText = "SELECT [enable_autowhitelist], [enable_autowhitelistfiltering], [max_records] FROM [autowhitelistplugin]";

                            // Get results
                            using (OleDbDataReader reader = cmd.ExecuteReader())
                            {
                                // Read results
                                if (reader.Read())
                                {
                                    whitelist.IsAutoWhitelistEnabled = GetBooleanDBValue(Convert.ToInt32(reader["enable_autowhitelist"]));
                                    whitelist.IsEmailAutoWhitelistEnabled = GetBooleanDBValue(Convert.ToInt32(reader["enable_autowhitelistfiltering"]));
                                    // max_records is copied as a plain integer, without the
                                    // boolean conversion used for the other columns.
                                    whitelist.AutoWhitelistLimit = Convert.ToInt32(reader["max_records"]);
                                }
                            }
                        }
                        #endregion

                        #region Keywords
                        using (OleDbCommand cmd = connection.CreateCommand())
                        {
                            // Exec command
                            cmd.CommandText = "SELECT [chkbody], [chksubject], [chkrunonwords] FROM [kwhite]";

                            // Get results
                            using (OleDbDataReader reader = cmd.ExecuteReader())
                            {
                                // Read results
                                if (reader.Read())
                                {
                                    // The three keyword switches share the single row of kwhite,
                                    // which SetWhitelistInfo overwrites with one UPDATE.
                                    whitelist.IsBodyKeywordWhitelistEnabled = GetBooleanDBValue(Convert.ToInt32(reader["chkbody"]));
                                    whitelist.IsSubjectKeywordWhitelistEnabled = GetBooleanDBValue(Convert.ToInt32(reader["chksubject"]));
                                    // The whole-word flag comes from chkrunonwords and is only
                                    // converted to a boolean here.
                                    whitelist.IsBodyKeywordMatchWhole = GetBooleanDBValue(Convert.ToInt32(reader["chkrunonwords"]));
                                }
                            }
                        }

                        // Body Keywords
                        using (OleDbCommand cmd = connection.CreateCommand())
                        {
                            // Exec command
                            cmd.CommandText = "SELECT [word] FROM [kwhitebody]";

                            // Get results
                            using (OleDbDataReader reader = cmd.ExecuteReader())
                            {
                                // Read results
                                while (reader.Read())
                                {
                                    // Each row becomes one keyword object appended to the list, so
                                    // duplicate rows in the table show up as duplicate entries.
                                    WhitelistKeywordObj key = new WhitelistKeywordObj() { Keyword = Convert.ToString(reader["word"]) };
                                    whitelist.BodyKeywords.Add(key);
                                }
                            }
                        }
                        // Subject Keywords
                        using (OleDbCommand cmd = connection.CreateCommand())
                        {
                            // Exec command
                            cmd.CommandText = "SELECT [word] FROM [kwhitesubject]";

                            // Get results
                            using (OleDbDataReader reader = cmd.ExecuteReader())
                            {
                                // Read results
                                while (reader.Read())
                                {
                                    // Subject keywords are read from a separate table with the
                                    // same single column as the body keywords.
                                    WhitelistKeywordObj key = new WhitelistKeywordObj() { Keyword = Convert.ToString(reader["word"]) };
                                    whitelist.SubjectKeywords.Add(key);
                                }
                            }
                        }


                        #endregion

                        #region IP Whitelist
                        // The id column is read so that each entry carries the database id, but
                        // SetWhitelistInfo does not write Id back when it rebuilds the table.
                        using (OleDbCommand cmd = connection.CreateCommand())
                        {
                            // Exec command
                            cmd.CommandText = "SELECT [id], [ip], [mask], [description]  FROM [ipwhitelist]";

                            // Get results
                            using (OleDbDataReader reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    // Convert.ToString turns NULL ip, mask or description columns
                                    // into empty strings instead of throwing.
                                    IPWhitelistObj ipEntry = new IPWhitelistObj()
                                    {
                                        Id = Convert.ToInt32(reader["id"]),
                                        Address = Convert.ToString(reader["ip"]),
                                        Mask = Convert.ToString(reader["mask"]),
                                        Description = Convert.ToString(reader["description"])
                                    };
                                    whitelist.IPWhiteList.Add(ipEntry);
                                }
                            }
                        }

                        // The IP whitelist switch is not a column of ipwhitelist. It is read with
                        // GetEDTSetting under the "ipwhitelist" key, which SetWhitelistInfo writes
                        // back with SetEDTSetting.
                        whitelist.IsIPWhitelistEnabled = GetEDTSetting("ipwhitelist", connection);
                        #endregion

                        // Actions use the "whitelist" key, which matches the key passed to
                        // SaveActions in SetWhitelistInfo.
                        whitelist.Actions = GetActions("whitelist", connection);
                    }
                    catch (Exception exc)
                    {
                        // The error is traced and then control falls through to the return below,
                        // so a partly filled object is still returned.
                        Trace.WriteLine("Error: GetWhiteListInfo() - " + exc,
                            logCategory);
                    }
                    finally
                    {
                        connection.Close();
                    }
                }
                // Unlike GetBlocklistInfo and GetSenderPolicyInfo, this return runs even after an
                // inner error.
                return whitelist;
            }
            catch (Exception exc)
            {
                Trace.WriteLine("Error: GetWhiteListInfo() - " + exc,
                    logCategory);
            }
            // Null is reached only when the outer try catches an error.
            return null;
        }

        /// <summary>
        /// Sets Whitelist Info
        /// </summary>
        /// <param name="whitelist">WhitelistObj Object</param>
        public void SetWhitelistInfo(WhitelistObj whitelist)
        {
            // The stored state is read first through its own connection, and the comparisons below
            // use it to decide which handler updates to run.
            WhitelistObj whitelistObj = GetWhiteListInfo();

            string connString = GetMEConfigConnString();
            using (OleDbConnection connection = new OleDbConnection(connString))
            {
                // The open is outside the try, so an open failure propagates to the caller and
                // WriteRefresh is not called.
                connection.Open();
                try
                {
                    // Handler-managed switches are written only when they differ from the stored
                    // values.
                    if (whitelistObj.IsGeneralWhitelistEnabled != whitelist.IsGeneralWhitelistEnabled)
                    {
                        Trace.WriteLine("Change detected in Global Whitelist, saving changes", logCategory);

                        CGWL_DBHandler gwl = new CDBFactory().GetGlobalWhitelistDB();
                        gwl.Init(AntiSpamDataFolderPath);
                        gwl.Update(whitelist.IsGeneralWhitelistEnabled);
                    }

                    if (whitelistObj.IsPersonalizedWhitelistEnabled != whitelist.IsPersonalizedWhitelistEnabled)
                    {
                        Trace.WriteLine("Change detected in Personal Whitelist, saving changes", logCategory);

                        CPWL_DBHandler pwl = new CDBFactory().GetPersonalWhitelistDB();
                        pwl.Init(AntiSpamDataFolderPath);
                        pwl.Update(whitelist.IsPersonalizedWhitelistEnabled);
                    }

                    // The three auto whitelist values are written together when any one of them
                    // differs. For example, if only the limit changes from 100 to 200, Update
                    // still receives both switches and 200.
                    if (whitelistObj.IsEmailAutoWhitelistEnabled != whitelist.IsEmailAutoWhitelistEnabled ||
                        whitelistObj.IsAutoWhitelistEnabled != whitelist.IsAutoWhitelistEnabled ||
                        whitelistObj.AutoWhitelistLimit != whitelist.AutoWhitelistLimit)
                    {
                        Trace.WriteLine("Change detected in Autowhitelist, saving changes", logCategory);

                        CAWL_DBHandler awl = new CDBFactory().GetAutoWhitelistDB();
                        awl.Init(AntiSpamDataFolderPath);
                        // The arguments go in this order: email filtering switch, enable switch,
                        // then limit.
                        awl.Update(whitelist.IsEmailAutoWhitelistEnabled, whitelist.IsAutoWhitelistEnabled, whitelist.AutoWhitelistLimit);
                    }

                    #region Keyword Whitelist
                    // Update body and subject whitelist settings
                    using (OleDbCommand cmd = connection.CreateCommand())
                    {
                        // Create command parameters
                        OleDbParameter p1 = cmd.CreateParameter();
                        // OLE DB binds parameters by position, so the parameter names below only
                        // aid reading and the Add order must match the ? order.
                        p1.DbType = System.Data.DbType.Int32;
                        p1.ParameterName = "@IsBodyKeywordWhitelistEnabled";
                        p1.Value = GetIntDBValue(whitelist.IsBodyKeywordWhitelistEnabled);

                        OleDbParameter p2 = cmd.CreateParameter();
                        p2.DbType = System.Data.DbType.Int32;
                        p2.ParameterName = "@IsSubjectKeywordWhitelistEnabled";
                        p2.Value = GetIntDBValue(whitelist.IsSubjectKeywordWhitelistEnabled);

                        OleDbParameter p3 = cmd.CreateParameter();
                        p3.DbType = System.Data.DbType.Int32;
                        p3.ParameterName = "@IsBodyKeywordMatchWhole";
                        p3.Value = GetIntDBValue(whitelist.IsBodyKeywordMatchWhole);


                        //  Add command Paramters
                        cmd.CommandText = "UPDATE [kwhite] SET [chkbody] = ?, [chksubject] = ?, [chkrunonwords] = ?";
                        // The parameters are added in the same order as chkbody, chksubject and
                        // chkrunonwords in the SET list. The UPDATE has no WHERE clause, so every
                        // row of kwhite is set.
                        cmd.Parameters.Add(p1);
                        cmd.Parameters.Add(p2);
                        cmd.Parameters.Add(p3);

                        // The keyword switches are written on every call, whether or not they
                        // changed. The BodyKeywords and SubjectKeywords lists are not saved here;
                        // the add and delete keyword methods manage them.
                        cmd.ExecuteNonQuery();
                    }
                    #endregion

                    #region IP Whitelist

                    // Because a local transaction is pending on this connection, every command run
                    // on it must have Transaction set, or OLE DB refuses to execute it.
                    OleDbTransaction ipTransaction = connection.BeginTransaction();
                    using (OleDbCommand cmd = connection.CreateCommand())
                    {
                        cmd.Transaction = ipTransaction;
                        // All existing rows are removed and the table is rebuilt from the caller's
                        // list, so an empty IPWhiteList leaves the table empty after commit.
                        cmd.CommandText = "DELETE FROM [ipwhitelist];";
                        cmd.ExecuteNonQuery();
                    }


                    // The delete and this loop run in one transaction. If an insert fails, the error
                    // is only traced, and closing the connection rolls back to the earlier rows.
                    foreach (IPWhitelistObj ipEntry in whitelist.IPWhiteList)
                    {
                        // One parameterised INSERT is made per entry; the id column is not
                        // written, so the caller's Id values are not stored.
                        using (OleDbCommand cmd = connection.CreateCommand())
                        {
                            OleDbParameter p1 = cmd.CreateParameter();
                            p1.DbType = System.Data.DbType.String;
                            p1.ParameterName = "@Address";
                            p1.Value = ipEntry.Address;

                            OleDbParameter p2 = cmd.CreateParameter();
                            p2.DbType = System.Data.DbType.String;
                            p2.ParameterName = "@Mask";
                            p2.Value = ipEntry.Mask;

                            OleDbParameter p3 = cmd.CreateParameter();
                            p3.DbType = System.Data.DbType.String;
                            p3.ParameterName = "@Description";
                            p3.Value = ipEntry.Description;


                            //  Add command Paramters
                            cmd.CommandText = "INSERT INTO [ipwhitelist] ([ip], [mask], [description])";
                            // The VALUES order matches the column list ip, mask, description,
                            // which is also the order the parameters are added below.
                            cmd.CommandText += "VALUES(?, ?, ?);";
                            // Without this assignment the insert would not run under the pending
                            // transaction.
                            cmd.Transaction = ipTransaction;
                            cmd.Parameters.Add(p1);
                            cmd.Parameters.Add(p2);
                            cmd.Parameters.Add(p3);

                            cmd.ExecuteNonQuery();
                        }
                    }

                    // The commit happens only after every insert has succeeded. SetEDTSetting and
                    // SaveActions below run outside this transaction.
                    ipTransaction.Commit();

                    #region Enable/Disable IP Whitelist Exceptions

                    // The IP whitelist switch is written with SetEDTSetting under the same
                    // "ipwhitelist" key that the getters read.
                    SetEDTSetting(whitelist.IsIPWhitelistEnabled, "ipwhitelist", connection);
                    #endregion
                    #endregion
                    // Actions are saved on every call, under the "whitelist" key that
                    // GetWhiteListInfo reads.
                    SaveActions(whitelist.Actions, "whitelist", connection, true);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Error: SetWhitelistInfo - " + ex,
                        logCategory);
                }
                finally
                {
                    connection.Close();
                }
            }
            // The refresh runs after the connection is closed, including after a traced error.
            _antispamConfiguration.WriteRefresh();
        }

        #region Whitelist Body/Subject Keywords
        /// <summary>
        /// This helper expects an already open connection. It returns -1 when the keyword already
        /// exists in kwhitebody, and otherwise returns the row count reported by the INSERT.
        /// </summary>
        int AddWhiteListBodyKeyword(OleDbConnection connection, string keyword)
        {
            int flag = 0;
            using (OleDbCommand cmd = connection.CreateCommand())
            {
                OleDbParameter p1 = cmd.CreateParameter();
                p1.DbType = System.Data.DbType.String;
                p1.ParameterName = "@Keyword";
                p1.Value = keyword;
                // A count is taken first so that an existing word is never inserted a second time
                // by this method.
                cmd.CommandText = "Select Count(*) from [kwhitebody] where [word] =?;";
                cmd.Parameters.Add(p1);

                // Convert.ToInt32 turns the scalar count into an int; any value above zero means
                // the word is already present.
                flag = Convert.ToInt32(cmd.ExecuteScalar());
            }

            // A duplicate returns -1 before the insert is attempted, which the public wrapper
            // treats as not greater than zero.
            if (flag > 0)
                return -1;

            using (OleDbCommand cmd = connection.CreateCommand())
            {
                OleDbParameter p1 = cmd.CreateParameter();
                p1.DbType = System.Data.DbType.String;
                p1.ParameterName = "@Keyword";
                p1.Value = keyword;
                cmd.CommandText = "INSERT INTO [kwhitebody] ([word]) VALUES(?);";
                cmd.Parameters.Add(p1);

                // A successful single-row insert makes flag 1.
                flag = cmd.ExecuteNonQuery();
            }
            return flag;
        }

        /// <summary>
        /// This works the same way as AddWhiteListBodyKeyword but checks and inserts in
        /// kwhitesubject.
        /// </summary>
        int AddWhiteListSubjectKeyword(OleDbConnection connection, string keyword)
        {
            int flag = 0;
            using (OleDbCommand cmd = connection.CreateCommand())
            {
                OleDbParameter p1 = cmd.CreateParameter();
                p1.DbType = System.Data.DbType.String;
                p1.ParameterName = "@Keyword";
                p1.Value = keyword;
                cmd.CommandText = "Select Count(*) from [kwhitesubject] where [word] =?;";
                cmd.Parameters.Add(p1);

                flag = Convert.ToInt32(cmd.ExecuteScalar());
            }

            if (flag > 0)
                return -1;

            using (OleDbCommand cmd = connection.CreateCommand())
            {
                OleDbParameter p1 = cmd.CreateParameter();
                p1.DbType = System.Data.DbType.String;
                p1.ParameterName = "@Keyword";
                p1.Value = keyword;
                cmd.CommandText = "INSERT INTO [kwhitesubject] ([word]) VALUES(?);";
                cmd.Parameters.Add(p1);

                flag = cmd.ExecuteNonQuery();
            }
            return flag;
        }

        /// <summary>
        /// Success is reported only when the helper returns more than zero. A duplicate (-1) leaves
        /// URR_Failed, and an exception gives URR_OtherError.
        /// </summary>
        public UpdateResults AddWhiteListSubjectKeyword(string itemsToAdd)
        {
            UpdateResults res = UpdateResults.URR_Failed;
            using (OleDbConnection connection = new OleDbConnection(GetMEConfigConnString()))
            {
                try
                {
                    // The open sits inside the try here, so an open failure becomes URR_OtherError
                    // instead of propagating.
                    connection.Open();
                    if (AddWhiteListSubjectKeyword(connection, itemsToAdd) > 0)
                        res = UpdateResults.URR_Success;
                }
                catch (Exception ex)
                {
                    res = UpdateResults.URR_OtherError;
                    WriteToLogFile("error: AddWhiteListSubjectKeyword : " + ex);
                }
                finally
                {
                    connection.Close();
                }
            }
            return res;
        }


        /// <summary>
        /// Deletes every subject keyword row equal to the given word and reports the outcome as an
        /// UpdateResults value.
        /// </summary>
        public UpdateResults DeleteWhiteListSubjectKeyword(string itemsToDelete)
        {
            UpdateResults res = UpdateResults.URR_Failed;
            using (OleDbConnection connection = new OleDbConnection(GetMEConfigConnString()))
            {
                try
                {
                    connection.Open();
                    using (OleDbCommand cmd = connection.CreateCommand())
                    {
                        cmd.CommandText = "DELETE FROM [kwhitesubject] where [word]=?;";
                        // The parameter name is ignored by OLE DB; only its position matters for
                        // the single ? in the query.
                        cmd.Parameters.AddWithValue("@word", itemsToDelete);
                        // If no row matched, the result is URR_OtherError, the same code used when
                        // an exception is caught.
                        if (cmd.ExecuteNonQuery() > 0)
                            res = UpdateResults.URR_Success_Delete;
                        else
                            res = UpdateResults.URR_OtherError;
                    }
                }
                catch (Exception exc)
                {
                    res = UpdateResults.URR_OtherError;
                    WriteToLogFile("error: DeleteWhiteListSubjectKeyword: " + exc);
                }
                finally
                {
                    connection.Close();
                }
            }
            return res;
        }


        /// <summary>
        /// This is the body keyword counterpart of AddWhiteListSubjectKeyword, with the same
        /// mapping of duplicate, success and exception results.
        /// </summary>
        public UpdateResults AddWhiteListBodyKeyword(string itemsToAdd)
        {
            UpdateResults res = UpdateResults.URR_Failed;
            using (OleDbConnection connection = new OleDbConnection(GetMEConfigConnString()))
            {
                try
                {
                    connection.Open();
                    if (AddWhiteListBodyKeyword(connection, itemsToAdd) > 0)
                        res = UpdateResults.URR_Success;
                }
                catch (Exception ex)
                {
                    res = UpdateResults.URR_OtherError;
                    WriteToLogFile("error: AddWhiteListBodyKeyword : " + ex);
                }
                finally
                {
                    connection.Close();
                }
            }
            return res;
        }

        /// <summary>
        /// This is the body keyword counterpart of DeleteWhiteListSubjectKeyword: a removed row
        /// gives URR_Success_Delete, and no match or an exception gives URR_OtherError.
        /// </summary>
        public UpdateResults DeleteWhiteListBodyKeyword(string itemsToDelete)
        {
            UpdateResults res = UpdateResults.URR_Failed;
            using (OleDbConnection connection = new OleDbConnection(GetMEConfigConnString()))
            {
                try
                {
                    connection.Open();
                    using (OleDbCommand cmd = connection.CreateCommand())
                    {
                        cmd.CommandText = "DELETE FROM [kwhitebody] where [word]=?;";
                        cmd.Parameters.AddWithValue("@word", itemsToDelete);
                        if (cmd.ExecuteNonQuery() > 0)
                            res = UpdateResults.URR_Success_Delete;
                        else
                            res = UpdateResults.URR_OtherError;
                    }
                }
                catch (Exception exc)
                {
                    res = UpdateResults.URR_OtherError;
                    WriteToLogFile("error: DeleteWhiteListBodyKeyword : " + exc);
                }
                finally
                {
                    connection.Close();
                }
            }
            return res;
        }

        #endregion

        /// <summary>
        /// Counts whitelist entries per domain by merging the global whitelist and the auto
        /// whitelist, both read through handlers rather than the OLE DB connection.
        /// </summary>
        public List<WhitelistBlocklistDomainObj> GetWhiteListAndAutoWhitelistStatistics()
        {
            List<WhitelistBlocklistDomainObj> result = new List<WhitelistBlocklistDomainObj>();
            try
            {
                // Both handlers are created and then initialised with the data folder before
                // anything is read from them.
                CGWL_DBHandler gwl = new CDBFactory().GetGlobalWhitelistDB();
                CAWL_DBHandler awl = new CDBFactory().GetAutoWhitelistDB();

                gwl.Init(AntiSpamDataFolderPath);
                awl.Init(AntiSpamDataFolderPath);

                List<MEC.Configuration.Base.ControlLists.GlobalWhitelist> gwlEntries = gwl.GetAllGlobalWhitelist();
                Dictionary<int, string> awlEntries = awl.GetAllAutoWhitelist();

                result = awlEntries.Select(x => x.Value.Split('@').Last().ToLowerInvariant())
                    .Concat(gwlEntries.Select(item => item.Email.Split('@').Last().ToLowerInvariant()))
                    .GroupBy(x => x).Select(x => new WhitelistBlocklistDomainObj()
                    {
                        Email = x.Key,
                        TotalEntries = x.Count()
                    }).OrderBy(x => x.Email).ToList();
            }
            catch (Exception ex)
            {
                // Result is only assigned after the whole query finishes, so any exception leaves
                // the empty list created at the start.
                WriteToLogFile("error: GetWhiteListAndAutoWhitelistStatistics: " + ex);
            }
            return result;
        }

        /// <summary>
        /// Reads the personal whitelist and block list switches into the out parameters, and
        /// returns true only when both are on.
        /// </summary>
        public bool GetWhiteListAndBlackListEnabledStatus(out bool pwblWhitelistEnabled, out bool pwblBlockListEnabled)
        {
            string connString = GetMEConfigConnString();
            // The out values start as false, so an empty table or an early error reports both
            // lists as off.
            pwblWhitelistEnabled = false;
            pwblBlockListEnabled = false;
            using (OleDbConnection connection = new OleDbConnection(connString))
            {
                try
                {
                    connection.Open();

                    using (OleDbCommand cmd = connection.CreateCommand())
                    {
                        // Exec command
                        cmd.CommandText = "SELECT pwl_enabled, pbl_enabled FROM tb_personal_wlbl";

                        // Get results
                        using (OleDbDataReader reader = cmd.ExecuteReader())
                            // Read results
                            if (reader.Read())
                            {
                                // Only the first row is read; if pbl_enabled throws, the whitelist
                                // value read just before it is kept.
                                pwblWhitelistEnabled = GetBooleanDBValue(Convert.ToInt32(reader["pwl_enabled"]));
                                pwblBlockListEnabled = GetBooleanDBValue(Convert.ToInt32(reader["pbl_enabled"]));
                            }
                    }
                }
                catch (Exception exc)
                {
                    Trace.WriteLine("Error: GetWhiteListAndBlackListEnabledStatus() - " + exc,
                        logCategory);
                }
                finally
                {
                    connection.Close();
                }
            }
            // For example, with the whitelist on and the block list off, the method returns false
            // while pwblWhitelistEnabled is true.
            return pwblBlockListEnabled && pwblWhitelistEnabled;
        }

        /// <summary>
        /// Returns true as soon as any whitelist source is found on, checking them in this order:
        /// general whitelist, email auto whitelist filtering, keyword switches, then the IP
        /// whitelist setting. The personal whitelist is not consulted.
        /// </summary>
        public bool GetWhiteListEnabledInfo()
        {
            bool retVal = false;
            bool closeConnection = false;
            try
            {
                string connString = GetMEConfigConnString();
                using (OleDbConnection connection = new OleDbConnection(connString))
                {
                    try
                    {
                        // A connection just created is in the Closed state, so this branch opens
                        // it and marks it to be closed in the finally block.
                        if (connection.State == System.Data.ConnectionState.Closed)
                        {
                            connection.Open();
                            closeConnection = true;
                        }

                        #region General Settings
                        using (OleDbCommand cmd = connection.CreateCommand())
                        {
                            // Exec command
                            cmd.CommandText = "SELECT [checkwhitelist] FROM [antispam2]";

                            // Get results
                            using (OleDbDataReader reader = cmd.ExecuteReader())
                            {
                                // Read results
                                if (reader.Read())
                                {
                                    retVal = GetBooleanDBValue(Convert.ToInt32(reader["checkwhitelist"]));
                                }
                            }
                        }
                        #endregion

                        // The first enabled source ends the method, so later queries run only
                        // while everything checked so far is off.
                        if (retVal)
                            return true;

                        #region Auto WhiteList

                        using (OleDbCommand cmd = connection.CreateCommand())
                        {
                            // Exec command
                            cmd.CommandText =
                                "SELECT [enable_autowhitelist], [enable_autowhitelistfiltering] FROM [autowhitelistplugin]";

                            // Get results
                            using (OleDbDataReader reader = cmd.ExecuteReader())
                            {
                                // Read results
                                if (reader.Read())
                                {
                                    // Only the enable_autowhitelistfiltering column decides this
                                    // step.
                                    bool autoWhitelist = GetBooleanDBValue(Convert.ToInt32(reader["enable_autowhitelistfiltering"]));
                                    if (autoWhitelist)
                                        return true;
                                }
                            }
                        }
                        #endregion

                        #region Keywords
                        using (OleDbCommand cmd = connection.CreateCommand())
                        {
                            // Exec command
                            cmd.CommandText = "SELECT [chkbody], [chksubject], [chkrunonwords] FROM [kwhite]";

                            // Get results
                            using (OleDbDataReader reader = cmd.ExecuteReader())
                            {
                                // Read results
                                if (reader.Read())
                                {
                                    bool chkbody = GetBooleanDBValue(Convert.ToInt32(reader["chkbody"]));
                                    bool chksubject = GetBooleanDBValue(Convert.ToInt32(reader["chksubject"]));
                                    bool chkrunonwords = GetBooleanDBValue(Convert.ToInt32(reader["chkrunonwords"]));
                                    // Any one of the three keyword switches, including the
                                    // whole-word flag, is enough to count the whitelist as
                                    // enabled.
                                    if (chkbody || chksubject || chkrunonwords)
                                        return true;
                                }
                            }
                        }
                        #endregion

                        #region IP Whitelist
                        // The IP whitelist is checked last, through the same EDT setting key that
                        // the getter and setter use.
                        if (GetEDTSetting("ipwhitelist", connection))
                            return true;
                        #endregion


                    }
                    catch (Exception exc)
                    {
                        // After an error, control falls through to return false, so a failure
                        // reads the same as everything being off.
                        Trace.WriteLine("Error: GetWhiteListEnabledInfo() - " + exc,
                            logCategory);
                    }
                    finally
                    {
                        if (closeConnection)
                            connection.Close();

                    }
                }
            }
            catch (Exception exc)
            {
                Trace.WriteLine("Error: GetWhiteListEnabledInfo() - " + exc,
                      logCategory);
            }
            // False is returned when no source is enabled or when an error was traced.
            return false;
        }

        #endregion

        #region SPF

        /// <summary>
        /// Builds the SPF settings from spfmain, adds the IP and recipient exception lists and the
        /// "spf" actions, and returns null if any step fails.
        /// </summary>
        public SenderPolicyFrameworkObj GetSenderPolicyInfo()
        {
            SenderPolicyFrameworkObj spf = new SenderPolicyFrameworkObj();
            try
            {
                string connString = GetMEConfigConnString();
                using (OleDbConnection connection = new OleDbConnection(connString))
                {
                    try
                    {
                        connection.Open();
                        using (OleDbCommand cmd = connection.CreateCommand())
                        {
                            // Exec command
                            cmd.CommandText = "SELECT [rejlevel], [ipwhitelist], [recipwhitelist] FROM [spfmain]";

                            // Get results
                            using (OleDbDataReader reader = cmd.ExecuteReader())
                            {
                                // Read results
                                if (reader.Read())
                                {
                                    // rejlevel is mapped to a block level: 0 becomes IdentityFail,
                                    // 1 BlockUnverified, 2 BlockInvalid and 3 DoNotBlock.
                                    switch (Convert.ToInt32(reader["rejlevel"]))
                                    {
                                        case 0:
                                            spf.SenderPolicyBlockLevel = SenderPolicyBlockLevel.IdentityFail;
                                            break;
                                        case 1:
                                            spf.SenderPolicyBlockLevel = SenderPolicyBlockLevel.BlockUnverified;
                                            break;
                                        case 2:
                                            spf.SenderPolicyBlockLevel = SenderPolicyBlockLevel.BlockInvalid;
                                            break;
                                        case 3:
                                            spf.SenderPolicyBlockLevel = SenderPolicyBlockLevel.DoNotBlock;
                                            break;
                                        // Any other value leaves SenderPolicyBlockLevel as the new
                                        // object set it.
                                        default:
                                            break;
                                    }

                                    // Only the first row of spfmain is read for the block level
                                    // and the two exception switches.
                                    spf.IsIPExceptionListActive = GetBooleanDBValue(Convert.ToInt32(reader["ipwhitelist"]));
                                    spf.IsEmailExceptionList = GetBooleanDBValue(Convert.ToInt32(reader["recipwhitelist"]));
                                }
                            }
                        }

                        // Exceptions
                        using (OleDbCommand cmd = connection.CreateCommand())
                        {
                            // Exec command
                            cmd.CommandText = "SELECT [id], [entry], [description] FROM [spfipwlist]";

                            // Get results
                            using (OleDbDataReader reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    // Every row of spfipwlist becomes one IP exception carrying
                                    // its id, entry and description.
                                    spf.IPExceptions.Add(new SenderPolicyExceptionObj(Convert.ToInt32(reader["id"]),
                                        Convert.ToString(reader["entry"]), Convert.ToString(reader["description"])));
                                }
                            }
                        }

                        using (OleDbCommand cmd = connection.CreateCommand())
                        {
                            // Exec command
                            cmd.CommandText = "SELECT [id], [entry], [description] FROM [spfrecwlist]";

                            // Get results
                            using (OleDbDataReader reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    // Every row of spfrecwlist becomes one recipient exception in
                                    // the same form.
                                    spf.EmailExceptions.Add(new SenderPolicyExceptionObj(Convert.ToInt32(reader["id"]),
                                        Convert.ToString(reader["entry"]), Convert.ToString(reader["description"])));
                                }
                            }
                        }

                        // Actions are read under the "spf" key through the same connection.
                        spf.Actions = GetActions("spf", connection);

                        // Returning here still runs the finally block, so the connection is closed
                        // first.
                        return spf;
                    }
                    catch (Exception exc)
                    {
                        // Unlike GetWhiteListInfo, an inner error here discards the partly built
                        // object and leads to the null return below.
                        Trace.WriteLine("Error: GetSenderPolicyInfo() - " + exc,
                            logCategory);
                    }
                    finally
                    {
                        connection.Close();
                    }
                }
                // This is reached only after the inner catch, so the caller gets null rather than
                // partial settings.
                return null;
            }
            catch (Exception exc)
            {
                Trace.WriteLine("Error: GetSenderPolicyInfo() - " + exc,
                    logCategory);
            }
            // This is reached when the outer try catches an error, for example while getting the
            // connection string.
            return null;
        }

        #endregion

        #endregion
    }
}
