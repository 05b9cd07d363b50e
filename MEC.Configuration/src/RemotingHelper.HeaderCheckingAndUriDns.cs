/*
 * Moves the antispam settings for the header checking, new senders, URI DNS blocklist and IP DNS
 * blocklist screens between OLE DB tables and the data objects that remoting callers exchange.
 * Each Get method opens a connection from GetMEConfigConnString, fills a new object from its
 * tables and from the shared GetEDTSetting and GetActions helpers, and traces failures instead of
 * throwing them. Each Set method writes the object back through direct SQL, SetEDTSetting and
 * SaveActions, then calls _antispamConfiguration.WriteRefresh; that call is skipped when a step
 * throws. No transaction spans the statements, so a failure partway leaves the earlier writes in
 * the database. The URI DNS helpers each open their own connection, so one save can use several
 * connections.
 */
using System;
using System.Diagnostics;
using System.Data.OleDb;
using ML.Remoting;
using System.Collections.Generic;
using System.Data;
using System.Configuration;
using MEC.Configuration.Base;

namespace MEC.Configuration
{
    #region RemotingHelper

    public partial class RemotingHelper : MarshalByRefObject, IRemotingComponent, IRemotingHelper
    {
        #region Antispam HeaderChecking

        /// <summary>
        /// A method that returns the Antispam Checking properties from the DB
        /// </summary>
        /// <returns>HeaderCheckingObj object</returns>
        public HeaderCheckingObj GetHeaderCheckingInfo()
        {
            // The object is created before any database work, so a failure inside the inner try
            // still returns it with the fields set before the error. An exception while getting
            // the connection string or building the connection reaches the outer catch instead,
            // and the method then returns null.
            HeaderCheckingObj headerCheckingObj = new HeaderCheckingObj();

            try
            {
                string connString = GetMEConfigConnString();
                using (OleDbConnection conn = new OleDbConnection(connString))
                {
                    try
                    {
                        // Open sits inside the inner try, so a failed open is traced and the
                        // caller receives a default object rather than null.
                        conn.Open();
                        #region HeaderChecking tab

                        //retrieve values from antispam2 table
                        string sqlItems = "SELECT [charsets_mode], [enable_charsets], [checkemptyfrom], [checkemailformat], "
                                          + "[checkrecipcount], [maxrecipcount], [checkvalidto], [enable_remoteimage], "
                                          + "[remoteimage_bytecount], [checkdnslookup], [enable_numaddr], [numaddr], [enable_encodedip], "
                                          + "[enable_recipientinsubject] FROM [antispam2]";
                        using (OleDbCommand command = conn.CreateCommand())
                        {
                            command.CommandText = sqlItems;
                            using (OleDbDataReader dr = command.ExecuteReader())
                            {
                                // Only the first row of antispam2 is read. If the table is empty,
                                // none of these fields are set and they keep the values
                                // HeaderCheckingObj starts with. A DBNull column makes
                                // Convert.ToInt32 throw, which drops to the inner catch and leaves
                                // this field, every later field and both lists unset.
                                if (dr.Read())
                                {
                                    headerCheckingObj.IsBlockMailThatUseLanguage = GetBooleanDBValue(Convert.ToInt32(dr["enable_charsets"]));

                                    // Stored mode 0 and 1 map to the two enum values, and
                                    // SetHeaderCheckingInfo writes the same mapping back. Any
                                    // other stored number leaves LanguageListBlockingType at its
                                    // initial value.
                                    switch (Convert.ToInt32(dr["charsets_mode"]))
                                    {
                                        case 0:
                                            headerCheckingObj.LanguageListBlockingType = LanguageListBlockingType.ExcludeListContainsLanguagesAllowedToBeSent;
                                            break;
                                        case 1:
                                            headerCheckingObj.LanguageListBlockingType = LanguageListBlockingType.BlockEmailsInsteadofIncludeList;
                                            break;
                                    }


                                    headerCheckingObj.IsCheckEmailHeaderContainsEmptyMIMEFrom = GetBooleanDBValue(Convert.ToInt32(dr["checkemptyfrom"]));
                                    headerCheckingObj.IsCheckEmailHeaderContainsMalformedMIMEFrom = GetBooleanDBValue(Convert.ToInt32(dr["checkemailformat"]));
                                    headerCheckingObj.IsMaximumNumberOfRecipientsLimit = GetBooleanDBValue(Convert.ToInt32(dr["checkrecipcount"]));
                                    // The limit is read whether or not its enabling flag is set,
                                    // so a limit saved earlier is kept while the check is off; the
                                    // same holds for remoteimage_bytecount and numaddr below.
                                    headerCheckingObj.MaximumNumberOfRecipientsLimit = Convert.ToInt32(dr["maxrecipcount"]);

                                    // checkvalidto is a bit field: bit 0 (value 1) drives the To
                                    // check and bit 1 (value 2) the From check. For example, 3
                                    // sets both, 2 sets only IsMarkEmailWithDifSMTPMIMEFrom and 0
                                    // clears both. Higher bits are ignored.
                                    int smtpSenderCheckType = Convert.ToInt32(dr["checkvalidto"]);
                                    headerCheckingObj.IsMarkEmailWithDifSMTPMIMETo = Convert.ToBoolean(smtpSenderCheckType & 0x1);
                                    headerCheckingObj.IsMarkEmailWithDifSMTPMIMEFrom = Convert.ToBoolean(smtpSenderCheckType & 0x2);

                                    headerCheckingObj.IsCheckEmailContainsRemoteImagesOnly = GetBooleanDBValue(Convert.ToInt32(dr["enable_remoteimage"]));
                                    headerCheckingObj.MinimumHTMLBodySize = Convert.ToInt32(dr["remoteimage_bytecount"]);
                                    headerCheckingObj.IsVerifySenderValid = GetBooleanDBValue(Convert.ToInt32(dr["checkdnslookup"]));
                                    headerCheckingObj.IsCheckMaximumNumbersAllowedInFrom = GetBooleanDBValue(Convert.ToInt32(dr["enable_numaddr"]));
                                    headerCheckingObj.MaximumNumbersAllowedInFrom = Convert.ToInt32(dr["numaddr"]);
                                    headerCheckingObj.IsCheckEmailContainsIPEncodedAddressed = GetBooleanDBValue(Convert.ToInt32(dr["enable_encodedip"]));
                                    headerCheckingObj.IsCheckEmailSubjectContainsFirstPartOfExcludeList = GetBooleanDBValue(Convert.ToInt32(dr["enable_recipientinsubject"]));
                                }

                            }
                        }

                        // Each row adds its id and group id to whatever Languages already holds.
                        // SetHeaderCheckingInfo writes back only the group id.
                        string sqlLanguages = "SELECT [id], [grpid] FROM [antispam2_charsets]";
                        using (OleDbCommand command = conn.CreateCommand())
                        {
                            command.CommandText = sqlLanguages;

                            using (OleDbDataReader dr = command.ExecuteReader())
                            {
                                while (dr.Read())
                                {
                                    headerCheckingObj.Languages.Add(new HeaderCheckingLangauage(Convert.ToInt32(dr["id"]), Convert.ToInt32(dr["grpid"])));
                                }
                            }
                        }

                        using (OleDbCommand command = conn.CreateCommand())
                        {
                            // Exclude list entries are keyed by their database id.
                            // SetHeaderCheckingInfo compares these keys with the stored ones to
                            // find added and removed entries.
                            command.CommandText = "SELECT [id], [mime_email] FROM [antispam2_recinsubjex]";

                            using (OleDbDataReader dr = command.ExecuteReader())
                            {
                                while (dr.Read())
                                {
                                    headerCheckingObj.EmailExcludeList.Add(Convert.ToInt32(dr["id"]), Convert.ToString(dr["mime_email"]));
                                }
                            }
                        }

                        // These two flags come from the shared EDT settings, not from antispam2,
                        // and the actions are loaded under the "antispam2" key.
                        // SetHeaderCheckingInfo saves them under the same names.
                        headerCheckingObj.IsCheckEmailContainsGIF = GetEDTSetting("embeddedgifblocker_enabled", conn);
                        headerCheckingObj.IsCheckEmailContainsAttachSpam = GetEDTSetting("checkpdfspam_enabled", conn);
                        headerCheckingObj.Actions = GetActions("antispam2", conn);
                        #endregion
                    }
                    catch (Exception ex)
                    {
                        // The error is swallowed here, so the caller gets a partly filled object
                        // with no sign of the failure beyond the trace.
                        Trace.WriteLine("Error: GetHeaderCheckingInfo() - " + ex.ToString(), logCategory);
                    }
                    finally
                    {
                        conn.Close();
                    }
                }
                return headerCheckingObj;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: GetHeaderCheckingInfo() - " + ex.ToString(), logCategory);
            }
            return null;
        }

        /// <summary>
        /// A method that stores the Antispam Checking properties to the DB
        /// </summary>
        /// <param name="headerChecking">Header Checking object</param>
        public void SetHeaderCheckingInfo(HeaderCheckingObj headerChecking)
        {
            // Unlike the Get methods, this method lets errors reach the caller. Open sits outside
            // the try, so a failed open propagates without a trace, and errors inside the try are
            // traced and rethrown.
            string connString = GetMEConfigConnString();

            using (OleDbConnection conn = new OleDbConnection(connString))
            {
                conn.Open();
                try
                {
                    // Any enum value other than the two handled cases is stored as 0, the same
                    // code as ExcludeListContainsLanguagesAllowedToBeSent.
                    int languageListBlockingType = 0;
                    switch (headerChecking.LanguageListBlockingType)
                    {
                        case LanguageListBlockingType.ExcludeListContainsLanguagesAllowedToBeSent:
                            languageListBlockingType = 0;
                            break;
                        case LanguageListBlockingType.BlockEmailsInsteadofIncludeList:
                            languageListBlockingType = 1;
                            break;
                    }

                    #region Summary Tab

                    // OleDbCommand binds the ? placeholders by position, not by ParameterName. The
                    // parameters must therefore be added in the same order as the columns in the
                    // SET list below, and their names are labels only.
                    using (OleDbCommand updateCommand = conn.CreateCommand())
                    {
                        OleDbParameter parm = updateCommand.CreateParameter();
                        parm.DbType = DbType.Int32;
                        parm.ParameterName = "@isBlockMailThatUseLanguage";
                        parm.Value = GetIntDBValue(headerChecking.IsBlockMailThatUseLanguage);
                        updateCommand.Parameters.Add(parm);


                        parm = updateCommand.CreateParameter();
                        parm.DbType = DbType.Int32;
                        parm.ParameterName = "@languageListBlockingType";
                        parm.Value = languageListBlockingType;
                        updateCommand.Parameters.Add(parm);

                        parm = updateCommand.CreateParameter();
                        parm.DbType = DbType.Int32;
                        parm.ParameterName = "@IsCheckEmailHeaderContainsEmptyMIMEFromParam";
                        parm.Value = GetIntDBValue(headerChecking.IsCheckEmailHeaderContainsEmptyMIMEFrom);
                        updateCommand.Parameters.Add(parm);

                        parm = updateCommand.CreateParameter();
                        parm.DbType = DbType.Int32;
                        parm.ParameterName = "@IsCheckEmailHeaderContainsMalformedMIMEFromParam";
                        parm.Value = GetIntDBValue(headerChecking.IsCheckEmailHeaderContainsMalformedMIMEFrom);
                        updateCommand.Parameters.Add(parm);

                        parm = updateCommand.CreateParameter();
                        parm.DbType = DbType.Int32;
                        parm.ParameterName = "@IsMaximumNumberOfRecipientsLimit";
                        parm.Value = GetIntDBValue(headerChecking.IsMaximumNumberOfRecipientsLimit);
                        updateCommand.Parameters.Add(parm);

                        parm = updateCommand.CreateParameter();
                        parm.DbType = DbType.Int32;
                        parm.ParameterName = "@MaximumNumberOfRecipientsLimit";
                        // The numeric limits are written as given, with no range check;
                        // GetHeaderCheckingInfo reads them back through Convert.ToInt32.
                        parm.Value = headerChecking.MaximumNumberOfRecipientsLimit;
                        updateCommand.Parameters.Add(parm);

                        // Packs the two flags into the bit field that GetHeaderCheckingInfo
                        // decodes: To gives 1 and From gives 2. For example, both true gives 1 | 2
                        // = 3, and only From gives 2. Despite this parameter's name, the value
                        // fills the seventh placeholder, checkvalidto.
                        int smtpSenderCheckType = Convert.ToInt32(headerChecking.IsMarkEmailWithDifSMTPMIMETo)|
                            2 * Convert.ToInt32(headerChecking.IsMarkEmailWithDifSMTPMIMEFrom);

                        parm = updateCommand.CreateParameter();
                        parm.DbType = DbType.Int32;
                        parm.ParameterName = "@IsMarkEmailWithDifSMTPMIMETo";
                        parm.Value = smtpSenderCheckType;
                        updateCommand.Parameters.Add(parm);

                        parm = updateCommand.CreateParameter();
                        parm.DbType = DbType.Int32;
                        parm.ParameterName = "@IsCheckEmailContainsRemoteImagesOnly";
                        parm.Value = GetIntDBValue(headerChecking.IsCheckEmailContainsRemoteImagesOnly);
                        updateCommand.Parameters.Add(parm);

                        parm = updateCommand.CreateParameter();
                        parm.DbType = DbType.Int32;
                        parm.ParameterName = "@MinimumHTMLBodySizeParam";
                        parm.Value = headerChecking.MinimumHTMLBodySize;
                        updateCommand.Parameters.Add(parm);

                        parm = updateCommand.CreateParameter();
                        parm.DbType = DbType.Int32;
                        parm.ParameterName = "@IsVerifySenderValid";
                        parm.Value = GetIntDBValue(headerChecking.IsVerifySenderValid);
                        updateCommand.Parameters.Add(parm);

                        parm = updateCommand.CreateParameter();
                        parm.DbType = DbType.Int32;
                        parm.ParameterName = "@IsCheckMaximumNumbersAllowedInFrom";
                        parm.Value = GetIntDBValue(headerChecking.IsCheckMaximumNumbersAllowedInFrom);
                        updateCommand.Parameters.Add(parm);

                        parm = updateCommand.CreateParameter();
                        parm.DbType = DbType.Int32;
                        parm.ParameterName = "@MaximumNumbersAllowedInFrom";
                        parm.Value = headerChecking.MaximumNumbersAllowedInFrom;
                        updateCommand.Parameters.Add(parm);

                        parm = updateCommand.CreateParameter();
                        parm.DbType = DbType.Int32;
                        parm.ParameterName = "@IsCheckEmailContainsIPEncodedAddressed";
                        parm.Value = GetIntDBValue(headerChecking.IsCheckEmailContainsIPEncodedAddressed);
                        updateCommand.Parameters.Add(parm);

                        parm = updateCommand.CreateParameter();
                        parm.DbType = DbType.Int32;
                        parm.ParameterName = "@IsCheckEmailSubjectContainsFirstPartOfExcludeList";
                        parm.Value = GetIntDBValue(headerChecking.IsCheckEmailSubjectContainsFirstPartOfExcludeList);
                        updateCommand.Parameters.Add(parm);

                        // The statement has no WHERE clause, so every row in antispam2 gets these
                        // values, while GetHeaderCheckingInfo reads back only the first.
                        updateCommand.CommandText = "UPDATE [antispam2] SET [enable_charsets] = ?, [charsets_mode] = ?, [checkemptyfrom] = ?, [checkemailformat] = ?, "
                                                    + "[checkrecipcount] = ?, [maxrecipcount] = ?, [checkvalidto] = ?, [enable_remoteimage] = ?, "
                                                    + "[remoteimage_bytecount] = ?, [checkdnslookup] = ?, [enable_numaddr] = ?, [numaddr] = ?, [enable_encodedip] = ?, "
                                                    + "[enable_recipientinsubject] = ?";
                        updateCommand.ExecuteNonQuery();
                    }

                    #endregion

                    #region Languages Tab

                    //1. Remove all languages
                    using (OleDbCommand cmdDeleteLanguages = conn.CreateCommand())
                    {
                        // The languages table is replaced entirely: all rows are deleted and each
                        // language in the object is inserted again. An empty Languages list leaves
                        // the table empty.
                        cmdDeleteLanguages.CommandText = "DELETE FROM [antispam2_charsets];";
                        cmdDeleteLanguages.ExecuteNonQuery();
                    }

                    //2. Add new languages
                    foreach (HeaderCheckingLangauage langauage in headerChecking.Languages)
                    {
                        using (OleDbCommand insertLanguageCommand = conn.CreateCommand())
                        {

                            OleDbParameter param = insertLanguageCommand.CreateParameter();
                            param.DbType = DbType.Int32;
                            param.ParameterName = "@GroupId";
                            param.Value = langauage.GroupId;
                            // Only the group id is inserted and the language's own Id is not
                            // written, so ids read back later come from the database, not from
                            // this object.
                            insertLanguageCommand.CommandText = "INSERT INTO [antispam2_charsets] ([grpid]) VALUES(?);";
                            insertLanguageCommand.Parameters.Add(param);

                            insertLanguageCommand.ExecuteNonQuery();
                        }
                    }

                    #endregion

                    #region RecipientExcludeFrom Tab

                    // Reads the exclude list as it is stored now, over the second connection that
                    // GetHeaderCheckingInfo opens, to compare it with the incoming keys. If that
                    // call returns null, accessing its list throws NullReferenceException, which
                    // is traced and rethrown below.
                    HeaderCheckingObj oldHeaderCheckingInfo = GetHeaderCheckingInfo();

                    foreach (KeyValuePair<int, string> newValuePair in headerChecking.EmailExcludeList)
                    {
                        // An incoming key that is not among the stored ids counts as a new entry.
                        // Only its text is inserted, so the incoming key itself is not kept. A key
                        // present on both sides keeps its stored text even if the incoming text
                        // differs.
                        if (!oldHeaderCheckingInfo.EmailExcludeList.ContainsKey(newValuePair.Key))
                        {
                            using (OleDbCommand insertCommand = conn.CreateCommand())
                            {
                                insertCommand.CommandText = "INSERT INTO [antispam2_recinsubjex] ([mime_email]) VALUES (?);";
                                OleDbParameter parm = insertCommand.CreateParameter();
                                parm.DbType = DbType.String;
                                parm.ParameterName = "@isBlockMailThatUseLanguage";
                                parm.Value = newValuePair.Value;
                                insertCommand.Parameters.Add(parm);

                                insertCommand.ExecuteNonQuery();
                            }
                        }
                    }

                    // Stored entries whose id is missing from the incoming list are deleted by id.
                    // For example, stored {4:"a", 7:"b"} and incoming {4:"a", 0:"c"} inserts "c",
                    // deletes id 7 and leaves id 4 untouched.
                    foreach (KeyValuePair<int, string> oldValuePair in oldHeaderCheckingInfo.EmailExcludeList)
                    {
                        if (!headerChecking.EmailExcludeList.ContainsKey(oldValuePair.Key))
                        {
                            using (OleDbCommand deleteCommand = conn.CreateCommand())
                            {
                                deleteCommand.CommandText = "DELETE FROM [antispam2_recinsubjex] WHERE [id] = ?";
                                OleDbParameter parm = deleteCommand.CreateParameter();
                                parm.DbType = DbType.Int32;
                                parm.ParameterName = "@isBlockMailThatUseLanguage";
                                parm.Value = oldValuePair.Key;
                                deleteCommand.Parameters.Add(parm);

                                deleteCommand.ExecuteNonQuery();
                            }
                        }
                    }


                    #endregion

                    #region Actions Tab

                    // The GIF and attachment flags and the actions go to the same EDT setting
                    // names and "antispam2" actions key that GetHeaderCheckingInfo reads.
                    SetEDTSetting(headerChecking.IsCheckEmailContainsGIF, "embeddedgifblocker_enabled", conn);
                    SetEDTSetting(headerChecking.IsCheckEmailContainsAttachSpam, "checkpdfspam_enabled", conn);

                    SaveActions(headerChecking.Actions, "antispam2", conn);
                    #endregion

                    // Signals the filtering engine to reload; it is skipped when any earlier step
                    // throws.
                    _antispamConfiguration.WriteRefresh();
                }
                catch (Exception ex)
                {
                    // Errors are traced and passed on to the caller; statements already
                    // executed stay in place since no transaction is used.
                    Trace.WriteLine("Error: SetHeaderCheckingInfo - " + ex, logCategory);
                    throw;
                }
                finally
                {
                    conn.Close();
                }
            }
        }

        #endregion Antispam HeaderChecking

        #region Antispam NewsSenders

        /// <summary>
        /// A method that returns the Antispam NewSenders properties from the DB
        /// </summary>
        /// <returns>NewSenders object</returns>
        public NewSendersObj GetNewSendersInfo()
        {
            // Unlike the other Get methods, both exit paths return this object, so callers never
            // receive null here. After an error it holds whatever was set before the failure.
            NewSendersObj newSender = new NewSendersObj();
            try
            {
                string connString = GetMEConfigConnString();
                using (OleDbConnection conn = new OleDbConnection(connString))
                {
                    try
                    {
                        conn.Open();

                        // CanBeEnabled comes from GetWhiteListEnabledInfo, which does not use this
                        // connection. The other values come from the shared settings and actions
                        // stored under the "newsenders" keys.
                        newSender.CanBeEnabled = GetWhiteListEnabledInfo();
                        newSender.isEnabled = GetEDTSetting("newsenders", conn);
                        newSender.isNewSendersExceptionListEnabled = GetEDTSetting("newsenders_mimeexceptions", conn);
                        newSender.Actions = GetActions("newsenders", conn);

                        string sqlGetSettings = "SELECT [id], [entry] FROM [newsenders_mimeexceptionlist]";
                        using (OleDbCommand cmdGetSettings = conn.CreateCommand())
                        {
                            cmdGetSettings.CommandText = sqlGetSettings;
                            using (OleDbDataReader dr = cmdGetSettings.ExecuteReader())
                            {
                                while (dr.Read())
                                {
                                    // Each exception entry carries its database id and the text of
                                    // its entry column.
                                    newSender.NewSenderExceptionList.Add(new NewSenderException(Convert.ToInt32(dr["id"]), Convert.ToString(dr["entry"])));
                                }
                            }

                        }


                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("Error: GetNewSendersInfo() - " + ex.ToString(), logCategory);
                    }
                    finally
                    {
                        conn.Close();
                    }
                }
                return newSender;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: GetNewSendersInfo() - " + ex.ToString(), logCategory);
            }
            return newSender;
        }

        /// <summary>
        /// A method that stores the Antispam NewSenders properties to the DB
        /// </summary>
        /// <param name="newSender">NewSenders object</param>

        public void SetNewSendersInfo(NewSendersObj newSender)
        {
            string connString = GetMEConfigConnString();

            using (OleDbConnection conn = new OleDbConnection(connString))
            {
                // As in SetHeaderCheckingInfo, a failed open propagates untraced, and later errors
                // are traced and rethrown, which skips WriteRefresh.
                conn.Open();
                try
                {
                    // The flags and actions are saved before the exception list is replaced, so a
                    // failure in the list steps leaves them already written.
                    SetEDTSetting(newSender.isEnabled, "newsenders", conn);
                    SetEDTSetting(newSender.isNewSendersExceptionListEnabled, "newsenders_mimeexceptions", conn);

                    SaveActions(newSender.Actions, "newsenders", conn);
                    #region NewSenders tab
                    // The exception list is replaced entirely: every row is deleted, then each
                    // entry's Email is inserted. Entry ids from the object are not written, and an
                    // empty list leaves the table empty.
                    using (OleDbCommand cmdDelete = conn.CreateCommand())
                    {
                        string sqlDelete = "DELETE FROM [newsenders_mimeexceptionlist];";
                        cmdDelete.CommandText = sqlDelete;
                        cmdDelete.ExecuteNonQuery();
                    }

                    foreach (NewSenderException entry in newSender.NewSenderExceptionList)
                    {
                        using (OleDbCommand cmdInsert = conn.CreateCommand())
                        {
                            OleDbParameter parm = cmdInsert.CreateParameter();
                            parm.DbType = DbType.String;
                            parm.ParameterName = "@entry";
                            parm.Value = entry.Email;
                            cmdInsert.CommandText = "INSERT INTO [newsenders_mimeexceptionlist] ([entry]) VALUES(?);";
                            cmdInsert.Parameters.Add(parm);
                            cmdInsert.ExecuteNonQuery();
                        }
                    }

                    #endregion

                    _antispamConfiguration.WriteRefresh();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Error: SetNewSendersInfo - " + ex, logCategory);
                    throw;
                }
                finally
                {
                    conn.Close();
                }
            }
        }

        #endregion Antispam NewsSenders

        #region Antispam URIDNSBlocklist

        /// <summary>
        /// A method that returns the Antispam URIDNSBlocklist properties from the DB
        /// </summary>
        /// <returns>URIDNSBlocklist object</returns>
        public URIDNSBlocklistObj GetURIDNSBlocklistInfo()
        {
            // Uses the same error pattern as GetHeaderCheckingInfo. Errors inside the inner try
            // return a partly filled object, while failing to get the connection string or build
            // the connection returns null.
            URIDNSBlocklistObj uriDNSBlocklist = new URIDNSBlocklistObj();
            try
            {
                string connString = GetMEConfigConnString();
                using (OleDbConnection conn = new OleDbConnection(connString))
                {
                    try
                    {
                        conn.Open();

                        uriDNSBlocklist.IsEnabled = GetEDTSetting("surbl", conn);

                        // LoadURIDNSBlockList opens its own connection instead of using conn. It
                        // traces its own read errors and returns the rows read so far, so a
                        // partial list never reaches the catch below; an exception from its Open
                        // does.
                        uriDNSBlocklist.URIDNSs = LoadURIDNSBlockList();
                        uriDNSBlocklist.Actions = GetActions("surbl", conn);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("Error: GetURIDNSBlocklistInfo() - " + ex.ToString(), logCategory);
                    }
                    finally
                    {
                        conn.Close();
                    }
                }
                return uriDNSBlocklist;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: GetURIDNSBlocklistInfo() - " + ex.ToString(), logCategory);
            }
            return null;
        }

        /// <summary>
        /// A method that stores the Antispam URIDNSBlocklist properties to the DB
        /// </summary>
        /// <param name="uriDNSBlocklist">URIDNSBlocklist object</param>
        public void SetURIDNSBlocklistInfo(URIDNSBlocklistObj uriDNSBlocklist)
        {
            string connString = GetMEConfigConnString();

            using (OleDbConnection conn = new OleDbConnection(connString))
            {
                // Open sits outside the try, so a failed open is the one error from this method
                // that reaches the caller.
                conn.Open();
                try
                {
                    #region URIDNS

                    SetEDTSetting(uriDNSBlocklist.IsEnabled, "surbl", conn);
                    // Incoming entries are matched to the stored list by name, compared after
                    // ToLower, so names that differ only in case count as the same entry.
                    // Unmatched incoming entries are inserted, and stored entries with no incoming
                    // name are deleted. For example, stored [x.org id 5, Enabled, priority 1] with
                    // incoming [X.org Enabled priority 2, y.org] updates id 5 to priority 2, adds
                    // y.org and deletes nothing.
                    List<URIDNS> oldList = LoadURIDNSBlockList();
                    foreach (URIDNS updatedURIDNS in uriDNSBlocklist.URIDNSs)
                    {
                        bool isEntriesFound = false;
                        foreach (URIDNS oldURIDNS in oldList)
                        {

                            if (oldURIDNS.Name.ToLower() == updatedURIDNS.Name.ToLower())
                            {
                                isEntriesFound = true;
                                // The stored Id is written into the caller's URIDNS object, so
                                // UpdateUriDNS can find the stored row by id.
                                updatedURIDNS.Id = oldURIDNS.Id;
                                // When status and priority both match, no write is issued for this
                                // entry.
                                if (oldURIDNS.Status == updatedURIDNS.Status &&
                                    oldURIDNS.Priority == updatedURIDNS.Priority)
                                {
                                    break;
                                }
                                // UpdateUriDNS, AddURIDNS and DeleteURIDNS each open a separate
                                // connection and trace their own errors without rethrowing them. A
                                // failed row change therefore does not stop the loop or the
                                // WriteRefresh at the end.
                                UpdateUriDNS(updatedURIDNS);

                                break;
                            }
                        }
                        if (!isEntriesFound)
                        {
                            // AddURIDNS calls WriteRefresh for each inserted row, in addition to
                            // the single refresh at the end of this method.
                            AddURIDNS(updatedURIDNS);
                        }
                    }

                    // This pass also compares lowercase names, not ids. A name the caller renamed
                    // is therefore treated as the old name being deleted here plus the new name
                    // inserted above.
                    foreach (URIDNS oldURIDNS in oldList)
                    {
                        bool isIdExist = false;
                        foreach (URIDNS updatedURIDNS in uriDNSBlocklist.URIDNSs)
                        {
                            if (oldURIDNS.Name.ToLower() == updatedURIDNS.Name.ToLower())
                            {
                                isIdExist = true;
                                break;
                            }
                        }
                        if(!isIdExist)
                        {
                            DeleteURIDNS(oldURIDNS.Id);
                        }
                    }

                    #endregion

                    #region Actions

                    SaveActions(uriDNSBlocklist.Actions, "surbl", conn);

                    #endregion

                    _antispamConfiguration.WriteRefresh();
                }
                catch (Exception ex)
                {
                    // Unlike the other Set methods, this catch does not rethrow, so callers see no
                    // error beyond the trace, and WriteRefresh is skipped.
                    Trace.WriteLine("Error: SetURIDNSBlocklistInfo - " + ex, logCategory);
                }
                finally
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Writes the enabled flag and priority of one stored row, found by the Id that
        /// SetURIDNSBlocklistInfo copied from the stored list. It opens its own connection, does
        /// not call WriteRefresh, and traces errors without rethrowing them.
        /// </summary>
        private void UpdateUriDNS(URIDNS updatedUriDNS)
        {
            string connString = GetMEConfigConnString();

            using (OleDbConnection conn = new OleDbConnection(connString))
            {
                conn.Open();
                try
                {
                    // Every Status other than Enabled is stored as the false value.
                    bool val = false;
                    if (updatedUriDNS.Status == Status.Enabled)
                    {
                        val = true;
                    }
                    using (OleDbCommand cmdUpdate = conn.CreateCommand())
                    {
                        OleDbParameter parm = cmdUpdate.CreateParameter();
                        parm.DbType = DbType.Int32;
                        parm.ParameterName = "@enabled";
                        parm.Value = GetIntDBValue(val);

                        OleDbParameter parm1 = cmdUpdate.CreateParameter();
                        parm1.DbType = DbType.Int32;
                        parm1.ParameterName = "@priority";
                        parm1.Value = updatedUriDNS.Priority;

                        OleDbParameter parm2 = cmdUpdate.CreateParameter();
                        parm2.DbType = DbType.Int32;
                        parm2.ParameterName = "@id";
                        parm2.Value = updatedUriDNS.Id;

                        // The placeholders run enabled, priority, id, which matches the order of
                        // the Add calls below; this order is what binds each value.
                        cmdUpdate.CommandText = "UPDATE [surbl] SET [enabled] = ?, [priority] = ? WHERE [id] = ?";
                        cmdUpdate.Parameters.Add(parm);
                        cmdUpdate.Parameters.Add(parm1);
                        cmdUpdate.Parameters.Add(parm2);
                        cmdUpdate.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Error: UpdateUriDNS - " + ex, logCategory);
                }
                finally
                {
                    conn.Close();
                }
            }

        }

        /// <summary>
        /// A method that deletes a DNS entry from the DB
        /// </summary>
        /// <param name="id">Id of the DNS entry</param>
        public void DeleteURIDNS(int id)
        {
            // This method is public and can be called on its own; a failed open propagates, and
            // later errors are traced and swallowed.
            string connString = GetMEConfigConnString();

            using (OleDbConnection conn = new OleDbConnection(connString))
            {
                conn.Open();
                try
                {
                    using (OleDbCommand cmdDelete = conn.CreateCommand())
                    {
                        OleDbParameter parm = cmdDelete.CreateParameter();
                        parm.DbType = DbType.Int32;
                        parm.ParameterName = "@id";
                        parm.Value = id;
                        cmdDelete.CommandText = "DELETE FROM [surbl] WHERE [id] = ?";
                        cmdDelete.Parameters.Add(parm);
                        cmdDelete.ExecuteNonQuery();
                    }

                    // The refresh runs after each deletion, even when no row had this id.
                    // SetURIDNSBlocklistInfo can therefore trigger one refresh per removed entry.
                    _antispamConfiguration.WriteRefresh();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Error: DeleteURIDNS - " + ex, logCategory);
                }
                finally
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// A method that retrieves all the DNS entries from the DB
        /// </summary>
        /// <returns>A generic List with the DNS entries</returns>
        public List<URIDNS> LoadURIDNSBlockList()
        {
            List<URIDNS> uriDNSBlockList = new List<URIDNS>();

            string connString = GetMEConfigConnString();

            using (OleDbConnection conn = new OleDbConnection(connString))
            {
                // A failed open propagates to the caller. Read errors are traced, and the rows
                // read so far are returned.
                conn.Open();
                try
                {

                    // Rows come back in ascending priority order, so the list order follows
                    // priority, not id.
                    string sql = "SELECT [id], [entry], [enabled], [priority] FROM [surbl] ORDER BY [priority] ASC";
                    using (OleDbCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = sql;
                        using (OleDbDataReader dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                URIDNS curURIDNS = new URIDNS();
                                curURIDNS.Id = Convert.ToInt32(dr["id"]);
                                curURIDNS.Name = Convert.ToString(dr["entry"]);
                                // The stored enabled value is turned into a bool by
                                // GetBooleanDBValue, and that bool selects the Status.
                                bool val = GetBooleanDBValue(Convert.ToInt32(dr["enabled"]));
                                if (val)
                                {
                                    curURIDNS.Status = Status.Enabled;
                                }
                                else
                                {
                                    curURIDNS.Status = Status.Disabled;
                                }
                                curURIDNS.Priority = Convert.ToInt32(dr["priority"]);
                                uriDNSBlockList.Add(curURIDNS);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Error: LoadURIDNSBlockList - " + ex, logCategory);
                }
                finally
                {
                    conn.Close();
                }
            }
            return uriDNSBlockList;
        }

        /// <summary>
        /// A method that stores a DNS entry to the DB
        /// </summary>
        /// <param name="uriDNS">Generic object that contains a DNS to be inserted to the DB</param>
        private void AddURIDNS(URIDNS uriDNS)
        {
            string connString = GetMEConfigConnString();

            using (OleDbConnection conn = new OleDbConnection(connString))
            {
                conn.Open();
                try
                {
                    // As in UpdateUriDNS, every Status other than Enabled is stored as the false
                    // value.
                    bool val = false;
                    if (uriDNS.Status == Status.Enabled)
                    {
                        val = true;
                    }
                    using (OleDbCommand cmdInsert = conn.CreateCommand())
                    {
                        OleDbParameter parm = cmdInsert.CreateParameter();
                        parm.DbType = DbType.String;
                        parm.ParameterName = "@entry";
                        parm.Value = uriDNS.Name;


                        OleDbParameter parm1 = cmdInsert.CreateParameter();
                        parm1.DbType = DbType.Int32;
                        parm1.ParameterName = "@enabled";
                        parm1.Value = GetIntDBValue(val);

                        OleDbParameter parm2 = cmdInsert.CreateParameter();
                        parm2.DbType = DbType.Int32;
                        parm2.ParameterName = "@priority";
                        parm2.Value = uriDNS.Priority;

                        // The new row's id is not read back, so uriDNS.Id keeps whatever value it
                        // had before the insert.
                        cmdInsert.CommandText = "INSERT INTO surbl ([entry], [enabled], [priority]) VALUES (?, ?, ?) ";
                        cmdInsert.Parameters.Add(parm);
                        cmdInsert.Parameters.Add(parm1);
                        cmdInsert.Parameters.Add(parm2);
                        cmdInsert.ExecuteNonQuery();
                    }

                    // The refresh runs once per inserted row, so a save that adds several entries
                    // triggers several refreshes.
                    _antispamConfiguration.WriteRefresh();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Error: AddURIDNS - " + ex, logCategory);
                }
                finally
                {
                    conn.Close();
                }
            }
        }


        #endregion Antispam URIDNSBlocklist

        #region Antispam IPDNSBlocklist

        /// <summary>
        /// A method that returns the Antispam IPDNSBlocklist properties from the DB
        /// </summary>
        /// <returns>IPDNSBlocklist object</returns>
        public IPDNSBlocklistObj GetIPDNSBlocklistInfo()
        {
            // Uses the same error pattern as the other Get methods: inner errors return a partly
            // filled object, and null comes back only through the outer catch.
            IPDNSBlocklistObj ipDNSBlocklist = new IPDNSBlocklistObj();
            try
            {
                string connString = GetMEConfigConnString();
                using (OleDbConnection conn = new OleDbConnection(connString))
                {
                    try
                    {
                        conn.Open();
                        #region Antispam

                        // The IP blocklist on/off flag is the checkopenrelay column of the first
                        // antispam2 row, the same table that header checking reads. If the table
                        // is empty, IsEnabled keeps its initial value.
                        string sql = "SELECT [checkopenrelay] FROM [antispam2]";
                        using (OleDbCommand cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = sql;
                            using (OleDbDataReader dr = cmd.ExecuteReader())
                            {
                                if (dr.Read())
                                {
                                    ipDNSBlocklist.IsEnabled = GetBooleanDBValue(Convert.ToInt32(dr["checkopenrelay"]));
                                }
                            }
                        }

                        #endregion Antispam

                        // LoadIPDNSBlockList is called without conn, and the actions come from the
                        // "dnsbl" key, which differs from this method's table name.
                        ipDNSBlocklist.IPDNSs = LoadIPDNSBlockList();
                        ipDNSBlocklist.Actions = GetActions("dnsbl", conn);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("Error: GetIPDNSBlocklistInfo() - " + ex.ToString(), logCategory);
                    }
                    finally
                    {
                        conn.Close();
                    }
                }
                return ipDNSBlocklist;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: GetIPDNSBlocklistInfo() - " + ex.ToString(), logCategory);
            }
            return null;
        }
        #endregion Antispam IPDNSBlocklist
    }
    #endregion RemotingHelper
}
