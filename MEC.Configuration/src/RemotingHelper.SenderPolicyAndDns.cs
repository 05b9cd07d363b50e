/*
 * Reads and writes anti-spam settings held in an OLE DB configuration database: sender policy
 * options with IP and email exception lists, Bayesian filter options, log rotation, DNS server
 * choice and perimeter SMTP servers. Each database method opens its own connection from
 * GetMEConfigConnString and closes it before returning, so no connection or transaction is shared
 * between calls. Setters turn enum choices into stored integers or flags, getters turn the same
 * values back, and every write method calls _antispamConfiguration.WriteRefresh once its writes
 * have succeeded. Most methods trace errors and return a default, partial or null result, while
 * SetSenderPolicyInfo rethrows. Perimeter SMTP changes are also sent to a management-server list
 * when the centralization status is not None, and two helpers test DNS servers and resolve local
 * domains to addresses.
 */
using System;
using System.Net;
using System.Data;
using System.Collections.Generic;
using System.Diagnostics;
using System.Data.OleDb;
using MEC.Configuration.Base;
using MailEssentials.ControlLists;
using MailEssentials.ControlLists.PerimeterSmtp;
using System.Net.NetworkInformation;
using MEC.ConfigurationServices;

namespace MEC.Configuration
{
    public partial class RemotingHelper : MarshalByRefObject, ML.Remoting.IRemotingComponent, IRemotingHelper
    {
        #region Sender Policy Framework

        /// <summary>
        /// Saves the sender policy settings and reconciles both exception lists against what is
        /// stored now. Any step that throws is traced and passed on to the caller. The settings and
        /// list changes run in one transaction and are rolled back on error; actions are saved after
        /// it commits. The refresh signal is then skipped.
        /// </summary>
        public void SetSenderPolicyInfo(SenderPolicyFrameworkObj senderPolicy)
        {
            // open a connection
            string connString = GetMEConfigConnString();
            // The connection lives for the whole save, so the settings update, both list
            // reconciliations, SaveActions and the refresh all use this one connection.
            using (OleDbConnection conn = new OleDbConnection(connString))
            {
                // Open sits outside the try, so a connection that cannot open reaches the caller
                // untraced, before any transaction exists.
                conn.Open();
                // Stays null until BeginTransaction succeeds and is reset to null right after
                // Commit, so the catch block rolls back only a transaction that is still pending.
                OleDbTransaction tx = null;
                try
                {
                    // Snapshot of what is stored now, read before the transaction starts; its
                    // IPExceptions and EmailExceptions are the baseline that the incoming lists
                    // are compared against.
                    SenderPolicyFrameworkObj _sPolicyObj = GetSenderPolicyInfo();
                    tx = conn.BeginTransaction();
                    // rejection level value
                    int rejVal = 0;
                    // Stored rejection levels are SoftFail 3, Neutral 2, Fail 1 and None 0; any
                    // other enum value falls through and keeps the initial 0, the same as None.
                    switch (senderPolicy.SenderPolicyBlockLevel)
                    {
                        case SenderPolicyBlockLevel.SoftFail:
                            rejVal = 3;
                            break;
                        case SenderPolicyBlockLevel.Neutral:
                            rejVal = 2;
                            break;
                        case SenderPolicyBlockLevel.Fail:
                            rejVal = 1;
                            break;
                        case SenderPolicyBlockLevel.None:
                            rejVal = 0;
                            break;
                    }

                    // update the general options for spf
                    using (OleDbCommand cmd = conn.CreateCommand())
                    {
                        // Every command run before Commit is given tx, because an OLE DB command
                        // on a connection with a pending local transaction must be enlisted in it
                        // or it fails.
                        cmd.Transaction = tx;
                        // rejection level
                        OleDbParameter prmRejLevel = cmd.CreateParameter();
                        prmRejLevel.DbType = DbType.Int32;
                        prmRejLevel.ParameterName = "@rejlevel";
                        prmRejLevel.Value = rejVal;
                        // is whitelist for ips enabled
                        OleDbParameter prmIsIPWhitelist = cmd.CreateParameter();
                        prmIsIPWhitelist.DbType = DbType.Int32;
                        prmIsIPWhitelist.ParameterName = "@IsIPExceptionListActive";
                        prmIsIPWhitelist.Value = GetIntDBValue(senderPolicy.IsIPExceptionListActive);
                        // is whitelist for emails enabled
                        OleDbParameter prmIsEmailWhitelist = cmd.CreateParameter();
                        prmIsEmailWhitelist.DbType = DbType.Int32;
                        prmIsEmailWhitelist.ParameterName = "@IsEmailExceptionList";
                        prmIsEmailWhitelist.Value = GetIntDBValue(senderPolicy.IsEmailExceptionList);
                        // sql statement
                        cmd.CommandText = "UPDATE [spfmain] SET [rejlevel] = ?, [ipwhitelist] = ?," +
                            " [recipwhitelist] = ?;";
                        // add parameters
                        cmd.Parameters.Add(prmRejLevel);
                        // OLE DB binds ? placeholders by position and ignores ParameterName, so
                        // the Add order must match the SET order: rejlevel, ipwhitelist,
                        // recipwhitelist. The UPDATE has no WHERE clause, so it sets these columns
                        // on every row of spfmain.
                        cmd.Parameters.Add(prmIsIPWhitelist);
                        cmd.Parameters.Add(prmIsEmailWhitelist);
                        // finally execute the update command
                        cmd.ExecuteNonQuery();
                    }

                    // update exceptions
                    // delete existing ip exceptions
                    foreach (SenderPolicyExceptionObj existingExcp in _sPolicyObj.IPExceptions)
                    {
                        // A stored row survives only if some incoming entry has the same Id. For
                        // stored ids {4, 7} and incoming ids {7, 0}, row 4 is deleted here, row 7
                        // is kept and the entry with Id 0 is inserted in the next loop.
                        bool deleteExcp = true;
                        foreach (SenderPolicyExceptionObj newExcp in senderPolicy.IPExceptions)
                        {
                            // The inner loop does not stop at the first match; a second incoming
                            // entry with the same Id only clears the flag again, so duplicates
                            // change nothing.
                            if (newExcp.Id == existingExcp.Id)
                                // do not delete it from the database
                                deleteExcp = false;
                        }
                        // Deletes run before inserts, so a new row inserted in this call can never
                        // be picked up by the delete pass.
                        if (deleteExcp)
                        {
                            // Each delete is its own command on the shared connection. A failure
                            // partway rolls back earlier deletes.
                            using (OleDbCommand cmd = conn.CreateCommand())
                            {
                                // set up the command parameters
                                OleDbParameter prmId = cmd.CreateParameter();
                                prmId.DbType = DbType.Int32;
                                prmId.ParameterName = "@id";
                                prmId.Value = existingExcp.Id;

                                // set the sql statement
                                cmd.CommandText = "DELETE FROM [spfipwlist] WHERE [id] = ?";
                                // The command joins tx, so this delete becomes permanent only at
                                // Commit and is undone with the rest if a later step throws.
                                cmd.Transaction = tx;
                                // insert the command parameters
                                cmd.Parameters.Add(prmId);
                                // execute the sql delete statement
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }
                    // add new ip exceptions
                    foreach (SenderPolicyExceptionObj newExpt in senderPolicy.IPExceptions)
                    {
                        // new expeptions dont have an id assigned to them
                        if (newExpt.Id == 0)
                        {
                            // Only entries with Id 0 are inserted. An entry with a nonzero Id is
                            // never written, whether or not a stored row has that id, and no
                            // UPDATE touches exception rows, so the stored Item and Description of
                            // a kept row stay as they were.
                            using (OleDbCommand cmd = conn.CreateCommand())
                            {
                                // set up the command parameters
                                OleDbParameter prmIP = cmd.CreateParameter();
                                prmIP.DbType = DbType.String;
                                prmIP.ParameterName = "@ip";
                                // Item goes into the entry column; the id column is left out of
                                // the INSERT, so its value comes from the table itself.
                                prmIP.Value = newExpt.Item;
                                OleDbParameter prmDescription = cmd.CreateParameter();
                                prmDescription.DbType = DbType.String;
                                prmDescription.ParameterName = "@description";
                                prmDescription.Value = newExpt.Description;

                                // set the sql statement
                                cmd.CommandText = "INSERT INTO [spfipwlist] ([entry], [description]) VALUES (?, ?) ";
                                cmd.Transaction = tx;
                                // insert the command parameters
                                cmd.Parameters.Add(prmIP);
                                cmd.Parameters.Add(prmDescription);
                                // execute the sql insert statement
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }

                    // delete existing email exceptions
                    foreach (SenderPolicyExceptionObj existingExcp in _sPolicyObj.EmailExceptions)
                    {
                        // Same reconciliation as the IP pass, against spfrecwlist and the
                        // EmailExceptions lists: stored rows whose id no incoming entry carries
                        // are deleted inside tx.
                        bool deleteExcp = true;
                        foreach (SenderPolicyExceptionObj newExcp in senderPolicy.EmailExceptions)
                        {
                            if (newExcp.Id == existingExcp.Id)
                                // do not delete it from the database
                                deleteExcp = false;
                        }
                        if (deleteExcp)
                        {
                            using (OleDbCommand cmd = conn.CreateCommand())
                            {
                                // set up the command parameters
                                OleDbParameter prmId = cmd.CreateParameter();
                                prmId.DbType = DbType.Int32;
                                prmId.ParameterName = "@id";
                                prmId.Value = existingExcp.Id;

                                // set the sql statement
                                cmd.CommandText = "DELETE FROM [spfrecwlist] WHERE [id] = ?";
                                cmd.Transaction = tx;
                                // insert the command parameters
                                cmd.Parameters.Add(prmId);
                                // execute the sql delete statement
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }
                    // Inserts the email entries that carry Id 0, following the same rules as the
                    // IP inserts above.
                    foreach (SenderPolicyExceptionObj newExpt in senderPolicy.EmailExceptions)
                    {
                        // new expeptions dont have an id assigned to them
                        if (newExpt.Id == 0)
                        {
                            using (OleDbCommand cmd = conn.CreateCommand())
                            {
                                // set up the command parameters
                                OleDbParameter prmIP = cmd.CreateParameter();
                                // The parameter keeps the name @ip from the IP insert; names have
                                // no effect because the ? placeholders bind by position.
                                prmIP.DbType = DbType.String;
                                prmIP.ParameterName = "@ip";
                                prmIP.Value = newExpt.Item;
                                OleDbParameter prmDescription = cmd.CreateParameter();
                                prmDescription.DbType = DbType.String;
                                prmDescription.ParameterName = "@description";
                                prmDescription.Value = newExpt.Description;

                                // set the sql statement
                                cmd.CommandText = "INSERT INTO [spfrecwlist] ([entry], [description]) VALUES (?, ?) ";
                                cmd.Transaction = tx;
                                // insert the command parameters
                                cmd.Parameters.Add(prmIP);
                                cmd.Parameters.Add(prmDescription);
                                // execute the sql insert statement
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }

                    // Commit makes the settings row and both list changes visible together; until
                    // here any failure undoes all of them.
                    tx.Commit();
                    // Cleared so that a failure in SaveActions or WriteRefresh, which run after
                    // the commit and outside any transaction, does not try to roll back a finished
                    // transaction; the committed changes stay, and WriteRefresh runs only if
                    // SaveActions returns without throwing.
                    tx = null;
                    // actions
                    SaveActions(senderPolicy.Actions, "spf", conn);
                    // write refresh
                    _antispamConfiguration.WriteRefresh();
                }
                catch (Exception ex)
                {
                    // The error is traced, uncommitted changes are rolled back and the error is
                    // passed on to the caller. WriteRefresh above is not reached.
                    Trace.WriteLine("Error: SetSenderPolicyInfo - " + ex, logCategory);
                    if (tx != null)
                        tx.Rollback();
                    // A bare throw passes the original exception and stack trace on to the caller,
                    // unlike the other setters here, which trace and swallow.
                    throw;
                }
                finally
                {
                    // Runs on success and on failure; the using block then disposes the connection
                    // as well.
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Reads every row of spfipwlist into exception objects holding id, entry and description.
        /// A read error is traced and the rows read so far are returned, so the result may be
        /// partial or empty; a failed Open is not caught and propagates.
        /// </summary>
        public List<SenderPolicyExceptionObj> LoadSenderPolicyIPExceptionList()
        {
            var excepList = new List<SenderPolicyExceptionObj>();
            // open connection
            string connString = GetMEConfigConnString();
            using (OleDbConnection conn = new OleDbConnection(connString))
            {
                conn.Open();
                try
                {
                    using (OleDbCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT [id], [entry], [description] FROM [spfipwlist]";
                        using (OleDbDataReader dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                // Convert.ToString turns a DBNull column into an empty string,
                                // while Convert.ToInt32 on a DBNull id throws, which ends the loop
                                // through the catch below with the rows already added.
                                excepList.Add(
                                    new SenderPolicyExceptionObj(
                                    Convert.ToInt32(dr["id"]),
                                    Convert.ToString(dr["entry"]),
                                    Convert.ToString(dr["description"])
                                    ));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Error: LoadSenderPolicyIPExceptionList - " + ex, logCategory);
                }
                finally
                {
                    // close the database connection
                    conn.Close();
                }
            }

            // The list is returned in whatever order the provider yielded rows, since the SELECT
            // has no ORDER BY.
            return excepList;
        }

        /// <summary>
        /// Same as LoadSenderPolicyIPExceptionList, reading spfrecwlist: partial or empty on a read
        /// error, and a failed Open propagates.
        /// </summary>
        public List<SenderPolicyExceptionObj> LoadSenderPolicyEmailExceptionList()
        {
            var excepList = new List<SenderPolicyExceptionObj>();
            // open connection
            string connString = GetMEConfigConnString();
            using (OleDbConnection conn = new OleDbConnection(connString))
            {
                conn.Open();
                try
                {
                    using (OleDbCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT [id], [entry], [description] FROM [spfrecwlist]";
                        using (OleDbDataReader dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                excepList.Add(
                                    new SenderPolicyExceptionObj(
                                    Convert.ToInt32(dr["id"]),
                                    Convert.ToString(dr["entry"]),
                                    Convert.ToString(dr["description"])
                                    ));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Error: LoadSenderPolicyEmailExceptionList - " + ex, logCategory);
                }
                finally
                {
                    // close the database connection
                    conn.Close();
                }
            }

            return excepList;
        }
        #endregion

        #region Bayesian Analysis

        /// <summary>
        /// Builds the Bayesian settings from the first antispam2_spamfilter row, the ham and spam
        /// counts reported for its weights file, and the bayesian updates and mailware actions.
        /// Returns null if any step throws; if the table has no row, it still returns an object
        /// holding updates, actions and default values.
        /// </summary>
        public BayesianAnalysisObj GetBayesianInfo()
        {
            var bayesianInfo = new BayesianAnalysisObj();
            try
            {
                // Getting the connection string and constructing the connection run under the
                // outer try, opening and reading under the inner one; either catch ends in a null
                // return.
                string dBAConnString = GetMEConfigConnString();
                using (OleDbConnection cn = new OleDbConnection(dBAConnString))
                {
                    try
                    {
                        cn.Open();

                        string strSql = "SELECT [weights_file], [enable], [autogen], [ham_tok_file], [spam_tok_file] FROM antispam2_spamfilter";

                        using (OleDbCommand objCmd = cn.CreateCommand())
                        {
                            objCmd.CommandText = strSql;
                            using (OleDbDataReader objDataReader = objCmd.ExecuteReader())
                            {
                                // Only the first row is used; further rows are ignored.
                                if (objDataReader.Read())
                                {
                                    // get weights file, retrieve ham and spam count
                                    string strWeightsFile = Convert.ToString(objDataReader["weights_file"]);
                                    UInt32 dwEnoughTokens = 0;
                                    UInt32 dwHamCount = 0;
                                    UInt32 dwSpamCount = 0;
                                    UInt32 dwThreshold = 0;

                                    // The wrapper reads the weights file named in the row and
                                    // fills four counts through out parameters; only the ham and
                                    // spam counts are copied below.
                                    _bayesianWrapper.FilterableWeightsFile(strWeightsFile, out dwEnoughTokens, out dwHamCount, out dwSpamCount, out dwThreshold);

                                    // Convert.ToInt32 on a UInt32 above Int32.MaxValue, for
                                    // example 2147483648, throws OverflowException, and the inner
                                    // catch then makes the whole method return null.
                                    bayesianInfo.HAMCount = Convert.ToInt32(dwHamCount);
                                    bayesianInfo.SpamCount = Convert.ToInt32(dwSpamCount);

                                    bayesianInfo.IsEnabled = GetBooleanDBValue(Convert.ToInt32(objDataReader["enable"]));
                                    bayesianInfo.IsAutoLearn = GetBooleanDBValue(Convert.ToInt32(objDataReader["autogen"]));
                                    bayesianInfo.HAMTokenPath = Convert.ToString(objDataReader["ham_tok_file"]);
                                    bayesianInfo.SpamTokenPath = Convert.ToString(objDataReader["spam_tok_file"]);
                                }
                            }
                        }
                        // Updates and actions are read on the same open connection, and are loaded
                        // even when the settings row was missing.
                        bayesianInfo.Updates = GetUpdates("bayesian", cn);
                        bayesianInfo.Actions = GetActions("mailware", cn);
                        // Returning inside the try still runs the finally, so the connection is
                        // closed before the caller gets the object.
                        return bayesianInfo;
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("Error: GetBayesianInfo() - " + ex, logCategory);
                    }
                    finally
                    {
                        cn.Close();
                    }
                }

                // Reached only after the inner catch traced an error, so a partly filled object is
                // never returned.
                return null;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: GetBayesianInfo() - " + ex, logCategory);
            }
            return null;
        }

        /// <summary>
        /// Writes the enabled and auto-learn flags to every antispam2_spamfilter row, then the
        /// updates and actions, then requests a refresh. There is no transaction, so a failure
        /// keeps earlier writes, skips later ones and the refresh, and is traced without being
        /// passed on.
        /// </summary>
        public void SetBayesianInfo(BayesianAnalysisObj bayesian)
        {
            string connString = GetMEConfigConnString();

            using (OleDbConnection conn = new OleDbConnection(connString))
            {
                // Open sits outside the try, so an open failure reaches the caller instead of
                // being traced.
                conn.Open();
                try
                {
                    using (OleDbCommand cmd = conn.CreateCommand())
                    {
                        // is enabled
                        OleDbParameter prmIsEnabled = cmd.CreateParameter();
                        prmIsEnabled.DbType = DbType.Int32;
                        prmIsEnabled.ParameterName = "@isEnabledParam";
                        prmIsEnabled.Value = GetIntDBValue(bayesian.IsEnabled);

                        // is auto learn
                        OleDbParameter prmIsAutoLearn = cmd.CreateParameter();
                        prmIsAutoLearn.DbType = DbType.Int32;
                        prmIsAutoLearn.ParameterName = "@phishing_keywords";
                        prmIsAutoLearn.Value = GetIntDBValue(bayesian.IsAutoLearn);

                        // sql statement
                        cmd.CommandText = "UPDATE antispam2_spamfilter SET [enable] = ?, [autogen] = ?;";
                        // add parameters
                        cmd.Parameters.Add(prmIsEnabled);
                        // Positional binding: IsEnabled fills [enable] and IsAutoLearn fills
                        // [autogen], in that order.
                        cmd.Parameters.Add(prmIsAutoLearn);
                        // finally execute the update command
                        cmd.ExecuteNonQuery();
                    }

                    // updates
                    SaveUpdates(bayesian.Updates, "bayesian", conn);
                    // actions
                    SaveActions(bayesian.Actions, "mailware", conn);

                    // write refresh
                    _antispamConfiguration.WriteRefresh();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Error: SetBayesianInfo - " + ex, logCategory);
                }
                finally
                {
                    // close the database connection
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Delegates to BAYUPDHLP_TriggerUpdate without reading or writing the configuration
        /// database and without calling WriteRefresh.
        /// </summary>
        public void UpdateBayesian()
        {
            BAYUPDHLP_TriggerUpdate();
        }

        #endregion

        #region Logging Information
        /// <summary>
        /// Reads the first log_settings row into the rotation flag, rotation type, time period and
        /// size. An inner error is traced and the partly filled object is still returned; only a
        /// failure getting the connection string or building the connection returns null.
        /// </summary>
        public AntiSpamLoggingObj GetLoggingInfo()
        {
            var logging = new AntiSpamLoggingObj();
            try
            {
                string dBAConnString = GetMEConfigConnString();
                using (OleDbConnection cn = new OleDbConnection(dBAConnString))
                {
                    try
                    {
                        cn.Open();

                        using (OleDbCommand objCmd = cn.CreateCommand())
                        {
                            objCmd.CommandText = "SELECT [enablelogrot], [logrotcriteria], [logrottimeperiod], [logrotsizeamount] FROM [log_settings]";

                            using (OleDbDataReader objDataReader = objCmd.ExecuteReader())
                            {
                                if (objDataReader.Read())
                                {
                                    logging.IsRotationEnabled = GetBooleanDBValue(Convert.ToInt32(objDataReader["enablelogrot"]));

                                    // Stored criteria 0 maps to NewLog and 1 to Size; any other
                                    // value leaves RotationType at its default.
                                    switch (Convert.ToInt32(objDataReader["logrotcriteria"]))
                                    {
                                        case 0:
                                            logging.RotationType = LogFileRotationType.NewLog;
                                            break;
                                        case 1:
                                            logging.RotationType = LogFileRotationType.Size;
                                            break;
                                    }

                                    // Stored 0 is Weekly, 1 Monthly and 2 Fortnightly, so the
                                    // numbers do not follow the length of the period; other values
                                    // leave LogFileTime at its default.
                                    switch (Convert.ToInt32(objDataReader["logrottimeperiod"]))
                                    {
                                        case 0:
                                            logging.LogFileTime = LogFileTime.Weekly;
                                            break;
                                        case 1:
                                            logging.LogFileTime = LogFileTime.Monthly;
                                            break;
                                        case 2:
                                            logging.LogFileTime = LogFileTime.Fortnightly;
                                            break;
                                    }

                                    // The size amount is copied as stored, with no change of unit.
                                    logging.RotationMB = Convert.ToInt32(objDataReader["logrotsizeamount"]);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("Error: GetLoggingInfo() - " + ex.ToString(), logCategory);
                    }
                    finally
                    {
                        cn.Close();
                    }
                }

                return logging;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: GetLoggingInfo() - " + ex.ToString(), logCategory);
            }
            return null;
        }

        /// <summary>
        /// Writes the four rotation settings to every log_settings row using the reverse of
        /// GetLoggingInfo's mappings, then requests a refresh; errors are traced and not passed on,
        /// and a failed Open propagates.
        /// </summary>
        public void SetLoggingInfo(AntiSpamLoggingObj logging)
        {
            string connString = GetMEConfigConnString();

            using (OleDbConnection conn = new OleDbConnection(connString))
            {
                conn.Open();
                try
                {
                    // Size is stored as 1 and NewLog as 0; an enum value not listed keeps 0, the
                    // same as NewLog.
                    int rotationTypeNumber = 0;
                    switch (logging.RotationType)
                    {
                        case LogFileRotationType.Size:
                            rotationTypeNumber = 1;
                            break;
                        case LogFileRotationType.NewLog:
                            rotationTypeNumber = 0;
                            break;
                    }

                    // Monthly is stored as 1 and Fortnightly as 2, matching GetLoggingInfo, so a
                    // save followed by a load gives back the same choice.
                    int timePeriodTypeNumber = 0;
                    switch (logging.LogFileTime)
                    {
                        case LogFileTime.Weekly:
                            timePeriodTypeNumber = 0;
                            break;
                        case LogFileTime.Monthly:
                            timePeriodTypeNumber = 1;
                            break;
                        case LogFileTime.Fortnightly:
                            timePeriodTypeNumber = 2;
                            break;
                    }

                    using (OleDbCommand cmd = conn.CreateCommand())
                    {
                        OleDbParameter prmIsLoggingEnabled = cmd.CreateParameter();
                        prmIsLoggingEnabled.DbType = DbType.Int32;
                        prmIsLoggingEnabled.ParameterName = "@IsRotationEnabled";
                        prmIsLoggingEnabled.Value = logging.IsRotationEnabled;
                        OleDbParameter prmrotationType = cmd.CreateParameter();
                        prmrotationType.DbType = DbType.Int32;
                        prmrotationType.ParameterName = "@rotationTypeNumber";
                        prmrotationType.Value = rotationTypeNumber;
                        OleDbParameter prmlogFileTime = cmd.CreateParameter();
                        prmlogFileTime.DbType = DbType.Int32;
                        prmlogFileTime.ParameterName = "@timePeriodTypeNumber";
                        prmlogFileTime.Value = timePeriodTypeNumber;
                        OleDbParameter prmRotationMB = cmd.CreateParameter();
                        prmRotationMB.DbType = DbType.Int32;
                        prmRotationMB.ParameterName = "@RotationMB";
                        prmRotationMB.Value = logging.RotationMB;

                        cmd.CommandText = "UPDATE [log_settings] SET [enablelogrot] = ?, [logrotcriteria] = ?," +
                            " [logrottimeperiod] = ?, [logrotsizeamount] = ?";

                        // The Add order matches the SET columns because the ? placeholders bind by
                        // position.
                        cmd.Parameters.Add(prmIsLoggingEnabled);
                        cmd.Parameters.Add(prmrotationType);
                        cmd.Parameters.Add(prmlogFileTime);
                        cmd.Parameters.Add(prmRotationMB);

                        cmd.ExecuteNonQuery();
                    }

                    // write refresh
                    _antispamConfiguration.WriteRefresh();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Error: SetLoggingInfo - " + ex, logCategory);
                }
                finally
                {
                    // close the database connection
                    conn.Close();
                }
            }
        }
        #endregion

        #region DNS
        /// <summary>
        /// Reads the server name and the use_default flag from the first dns_server row. Inner
        /// errors are traced and the default-filled object is returned; null comes back only when
        /// the connection string or the connection object fails.
        /// </summary>
        public DNSServerObj GetDNSInfo()
        {
            var dnsServer = new DNSServerObj();
            try
            {
                string dBAConnString = GetMEConfigConnString();
                using (OleDbConnection cn = new OleDbConnection(dBAConnString))
                {
                    try
                    {
                        cn.Open();

                        string strSql = "SELECT [name], [use_default] FROM [dns_server]";

                        using (OleDbCommand objCmd = cn.CreateCommand())
                        {
                            objCmd.CommandText = strSql;
                            using (OleDbDataReader objDataReader = objCmd.ExecuteReader())
                            {
                                if (objDataReader.Read())
                                {
                                    // The name is copied whatever use_default says, so a stored
                                    // server is still shown after a switch to automatic.
                                    dnsServer.SpecifiedDNS = Convert.ToString(objDataReader["name"]);

                                    bool useDefault = GetBooleanDBValue(Convert.ToInt32(objDataReader["use_default"]));
                                    if (useDefault)
                                    {
                                        dnsServer.DNSType = DNSType.AutomaticDNS;
                                    }
                                    else
                                    {
                                        dnsServer.DNSType = DNSType.SpecifiedDNS;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("Error: GetDNSInfo() - " + ex, logCategory);
                    }
                    finally
                    {
                        cn.Close();
                    }
                }

                return dnsServer;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: GetDNSInfo() - " + ex, logCategory);
            }
            return null;
        }

        /// <summary>
        /// Stores AutomaticDNS as use_default 1 and SpecifiedDNS as 0 on every dns_server row, then
        /// requests a refresh; errors are traced and not passed on.
        /// </summary>
        public void SetDNSInfo(DNSServerObj dnsServer)
        {
            string connString = GetMEConfigConnString();

            using (OleDbConnection conn = new OleDbConnection(connString))
            {
                conn.Open();
                try
                {
                    int useDefaultNumber = 0;
                    switch (dnsServer.DNSType)
                    {
                        case DNSType.AutomaticDNS:
                            useDefaultNumber = 1;
                            break;
                        case DNSType.SpecifiedDNS:
                            useDefaultNumber = 0;
                            break;
                    }

                    using (OleDbCommand cmd = conn.CreateCommand())
                    {
                        OleDbParameter prmSpecifiedDNS = cmd.CreateParameter();
                        prmSpecifiedDNS.DbType = DbType.String;
                        prmSpecifiedDNS.ParameterName = "@SpecifiedDNS";
                        prmSpecifiedDNS.Value = dnsServer.SpecifiedDNS;
                        OleDbParameter prmDNSTypeNumber = cmd.CreateParameter();
                        prmDNSTypeNumber.DbType = DbType.Int32;
                        prmDNSTypeNumber.ParameterName = "@useDefaultNumber";
                        prmDNSTypeNumber.Value = useDefaultNumber;

                        // The name is written in both modes, so the SpecifiedDNS text passed in
                        // replaces the stored name even when automatic is chosen.
                        cmd.CommandText = "UPDATE [dns_server] SET [name] = ?, [use_default] = ?";

                        cmd.Parameters.Add(prmSpecifiedDNS);
                        cmd.Parameters.Add(prmDNSTypeNumber);

                        cmd.ExecuteNonQuery();
                    }

                    // write refresh
                    _antispamConfiguration.WriteRefresh();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Error: SetDNSInfo - " + ex, logCategory);
                }
                finally
                {
                    // close the database connection
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// With isDefaultDns false, sends one MX query for a fixed host name to dnsAddress and
        /// succeeds only on a NoError reply. With true, dnsAddress is not used: the DNS servers of
        /// every network interface are collected and each is tested by a recursive call with false,
        /// stopping at the first success. Any exception gives false.
        /// </summary>
        public bool IsDNSTestSuccessful(string dnsAddress, bool isDefaultDns)
        {
            try
            {
                IPAddress dnsServer = null;

                List<string> dnsServerList = new List<string>();

                if (!isDefaultDns)
                {
                    // Parse throws FormatException for text that is not an IPv4 or IPv6 address,
                    // which the last catch turns into false.
                    dnsServer = IPAddress.Parse(dnsAddress);

                    IpRequest.Request r = new IpRequest.Request();
                    r.AddQuestion(new IpRequest.Question("landetro.com", IpRequest.DnsType.MX, IpRequest.DnsClass.IN));
                    // NoError only shows that the server answered without an error code; the
                    // answer records are not inspected.
                    IpRequest.Response response = IpRequest.Resolver.Lookup(r, dnsServer);

                    if (response.ReturnCode == IpRequest.ReturnCode.NoError)
                        return true;
                    else
                        return false;
                }
                else
                {
                    // get all dns servers
                    NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
                    // Every adapter is included whatever its state, and a server listed by two
                    // adapters is tested twice.
                    foreach (NetworkInterface adapter in adapters)
                    {
                        IPInterfaceProperties properties = adapter.GetIPProperties();
                        IPAddressCollection dnss = properties.DnsAddresses;
                        if (dnss.Count > 0)
                            foreach (IPAddress ip in dnss)
                            {
                                dnsServerList.Add(ip.ToString());
                            }
                    }

                    // test all dns servers now
                    foreach (string dns in dnsServerList)
                    {
                        // Each recursive call catches its own exceptions, so an unreachable server
                        // yields false and the loop moves on to the next one. With no adapters or
                        // no DNS addresses the list is empty and the result is false.
                        if (IsDNSTestSuccessful(dns, false)) return true;
                    }
                    return false;
                }
            }
            catch (IpRequest.NoResponseException)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion

        #region Perimeter SMTP Servers
        /// <summary>
        /// Reads two EDT settings: notperimetersmtp true gives AllPerimeterServers and false gives
        /// PerimeterServers, and usemaxperimeters becomes IsFilteredByMax. Inner errors are traced
        /// and the object is returned with whatever was set before the failure.
        /// </summary>
        public PerimeterSMTPServersObj GetPerimeterSMTPInfo()
        {
            PerimeterSMTPServersObj perimeterSmtp = new PerimeterSMTPServersObj();
            try
            {
                string MEConfigConnString = GetMEConfigConnString();

                using (OleDbConnection cn = new OleDbConnection(MEConfigConnString))
                {
                    try
                    {
                        cn.Open();

                        // The stored flag is the inverse sense of the receive choice: true selects
                        // AllPerimeterServers.
                        bool notPerimeterSmtp = GetEDTSetting("notperimetersmtp", cn);

                        if (notPerimeterSmtp)
                        {
                            perimeterSmtp.PerimeterSMTPRecieveType = PerimeterSMTPRecieveType.AllPerimeterServers;
                        }
                        else
                        {
                            perimeterSmtp.PerimeterSMTPRecieveType = PerimeterSMTPRecieveType.PerimeterServers;
                        }


                        perimeterSmtp.IsFilteredByMax = GetEDTSetting("usemaxperimeters", cn);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("Error: GetPerimeterSMTPInfo() - " + ex, logCategory);
                    }
                    finally
                    {
                        cn.Close();
                    }
                }

                return perimeterSmtp;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: GetPerimeterSMTPInfo() - " + ex, logCategory);
            }
            return null;
        }

        /// <summary>
        /// Deletes the local row by id and, in a multi-node setup, the management-server entry by
        /// IP, so id and server must describe the same entry. If the local delete throws, neither
        /// the refresh nor the multi-node step runs; errors are traced, not passed on.
        /// </summary>
        public void DeletePerimeterSMTP(int id, string server)
        {
            string connString = GetMEConfigConnString();

            using (OleDbConnection conn = new OleDbConnection(connString))
            {
                conn.Open();
                try
                {
                    using (OleDbCommand cmd = conn.CreateCommand())
                    {
                        // set up the command parameters
                        OleDbParameter prmId = cmd.CreateParameter();
                        prmId.DbType = DbType.Int32;
                        prmId.ParameterName = "@id";
                        prmId.Value = id;

                        // set the sql statement
                        cmd.CommandText = "DELETE FROM [perimetersmtpservers] WHERE [id] = ?";
                        // insert the command parameters
                        cmd.Parameters.Add(prmId);
                        // execute the sql delete statement
                        cmd.ExecuteNonQuery();
                    }

                    // write refresh
                    _antispamConfiguration.WriteRefresh();

                    // The management-server step runs after the refresh, so a failure here is
                    // traced while the local delete and the refresh have already happened.
                    if (GetCentralizationSettings().MultiNodeSetup.Status != MultiNodeStatus.None)
                    {
                        CPerSmtp_DBHandler perimeterDB = new MailEssentials.ControlLists.CDBFactory(SetupType.ManagementServer).GetPerimeterSmtpServerDB();
                        // Each use of the handler in this file calls Init with the antispam root
                        // path before any other call on it.
                        perimeterDB.Init(GetAntispamRootPath());
                        perimeterDB.Delete(new PerimeterSmtpServer { IP = server });
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Error: DeletePerimeterSMTP - " + ex, logCategory);
                }
                finally
                {
                    // close the database connection
                    conn.Close();
                }
            }
        }


        /// <summary>
        /// Inserts a local row from server and description, refreshes, then in a multi-node setup
        /// adds or updates the management-server entry for that IP. No duplicate check is made
        /// before the local insert.
        /// </summary>
        public void AddPerimeterSMTP(string server, string description)
        {
            string connString = GetMEConfigConnString();

            using (OleDbConnection conn = new OleDbConnection(connString))
            {
                conn.Open();
                try
                {
                    using (OleDbCommand cmd = conn.CreateCommand())
                    {
                        // set up the command parameters
                        OleDbParameter prmIP = cmd.CreateParameter();
                        prmIP.DbType = DbType.String;
                        prmIP.ParameterName = "@server";
                        // The server text goes into the ip column as given; it is not parsed or
                        // validated here.
                        prmIP.Value = server;

                        OleDbParameter prmDescription = cmd.CreateParameter();
                        prmDescription.DbType = DbType.String;
                        prmDescription.ParameterName = "@description";
                        prmDescription.Value = description;

                        // set the sql statement
                        cmd.CommandText = "INSERT INTO perimetersmtpservers ([ip], [description]) VALUES (?, ?) ";
                        // insert the command parameters
                        cmd.Parameters.Add(prmIP);
                        cmd.Parameters.Add(prmDescription);
                        // execute the sql insert statement
                        cmd.ExecuteNonQuery();
                    }

                    // write refresh
                    _antispamConfiguration.WriteRefresh();

                    if (GetCentralizationSettings().MultiNodeSetup.Status != MultiNodeStatus.None)
                    {
                        CPerSmtp_DBHandler perimeterDB = new MailEssentials.ControlLists.CDBFactory(SetupType.ManagementServer).GetPerimeterSmtpServerDB();
                        perimeterDB.Init(GetAntispamRootPath());
                        perimeterDB.AddOrUpdate(new PerimeterSmtpServer { IP = server, Description = description });
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Error: AddPerimeterSMTP - " + ex, logCategory);
                }
                finally
                {
                    // close the database connection
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Stores the receive type as the notperimetersmtp flag and IsFilteredByMax as
        /// usemaxperimeters, refreshes, then in a multi-node setup passes the flag to the
        /// management-server handler. There is no transaction: if the second SetEDTSetting throws,
        /// the first stays written.
        /// </summary>
        public void SetPerimeterSMTPInfo(PerimeterSMTPServersObj perimeterSmtp)
        {
            string connString = GetMEConfigConnString();

            using (OleDbConnection conn = new OleDbConnection(connString))
            {
                conn.Open();
                try
                {
                    // A receive type outside the two listed cases keeps false, the same as
                    // PerimeterServers.
                    bool notPerimeterSmtpValue = false;
                    switch (perimeterSmtp.PerimeterSMTPRecieveType)
                    {
                        case PerimeterSMTPRecieveType.PerimeterServers:
                            notPerimeterSmtpValue = false;
                            break;
                        case PerimeterSMTPRecieveType.AllPerimeterServers:
                            notPerimeterSmtpValue = true;
                            break;
                        default:
                            break;
                    }

                    // Must run with the computed flag before the handler call below, which sends
                    // that same value.
                    SetEDTSetting(notPerimeterSmtpValue, "notperimetersmtp", conn);

                    SetEDTSetting(perimeterSmtp.IsFilteredByMax, "usemaxperimeters", conn);

                    // write refresh
                    _antispamConfiguration.WriteRefresh();

                    if (GetCentralizationSettings().MultiNodeSetup.Status != MultiNodeStatus.None)
                    {
                        CPerSmtp_DBHandler perimeterDB = new MailEssentials.ControlLists.CDBFactory(SetupType.ManagementServer).GetPerimeterSmtpServerDB();
                        perimeterDB.Init(GetAntispamRootPath());
                        // Only the receive-type flag is sent to the handler; IsFilteredByMax is
                        // written to the local settings alone.
                        perimeterDB.Update(notPerimeterSmtpValue);
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Error: SetPerimeterSMTPInfo - " + ex, logCategory);
                }
                finally
                {
                    // close the database connection
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Reads every perimetersmtpservers row, mapping the ip column to Server. On a read error
        /// the rows read so far are returned; a failed Open propagates.
        /// </summary>
        public List<PerimeterSMTPServer> LoadPerimeterSMTPList()
        {
            var perimeterSmtpServerList = new List<PerimeterSMTPServer>();
            // open a connection
            string connString = GetMEConfigConnString();
            using (OleDbConnection conn = new OleDbConnection(connString))
            {
                conn.Open();
                try
                {
                    using (OleDbCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT [id], [ip], [description] FROM perimetersmtpservers";
                        using (OleDbDataReader dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                PerimeterSMTPServer tmpPerimeterSmtpServerObject = new PerimeterSMTPServer();

                                // Convert.ToInt32 throws on a DBNull id, which ends the loop
                                // through the catch with the rows already added.
                                tmpPerimeterSmtpServerObject.Id = Convert.ToInt32(dr["id"]);
                                tmpPerimeterSmtpServerObject.Server = Convert.ToString(dr["ip"]);
                                tmpPerimeterSmtpServerObject.Description = Convert.ToString(dr["description"]);

                                perimeterSmtpServerList.Add(tmpPerimeterSmtpServerObject);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Error: LoadPerimeterSMTPList - " + ex, logCategory);
                }
                finally
                {
                    // close the database connection
                    conn.Close();
                }
            }

            return perimeterSmtpServerList;
        }

        /// <summary>
        /// Resolves every LOCALDOMAIN value of the general rule and returns all addresses as
        /// strings, in rule order. A name that fails is logged and skipped, so the list may be
        /// short or empty, and an address shared by two domains appears twice.
        /// </summary>
        public List<string> LoadIpsFromDomainList()
        {
            List<string> hostIps = new List<string>();

            WriteToLogFile("LoadIpsFromDomainList()");

            // Creating the service and reading the rule sit outside any try, so errors there reach
            // the caller.
            ConfigurationService confService = ConfigurationService.CreateInstance();
            IRule rule = confService.Read("Rule://general/<General>");
            IRuleValueList ruleValues = rule.GetValueEx("LOCALDOMAIN");

            // With zero LOCALDOMAIN values the loop does not run and an empty list is returned.
            for (int i = 0; i < ruleValues.Count; i++)
            {
                // The cast is outside the per-host try, so a value that is not a string throws
                // InvalidCastException to the caller and ends the whole method.
                string host = (string)ruleValues.GetValue("LOCALDOMAIN", i);

                try
                {
                    // When host is already an IP address literal, GetHostAddresses returns that
                    // address without a lookup, so an IP in the rule passes straight through.
                    IPAddress[] addresses = Dns.GetHostAddresses(host);

                    foreach (IPAddress address in addresses)
                    {
                        hostIps.Add(address.ToString());
                    }
                }
                catch (System.Net.Sockets.SocketException)
                {
                    // A SocketException, the usual result for a name that cannot be resolved, is
                    // logged as a warning; any other error is logged with the host and the full
                    // exception. Both cases continue with the next domain.
                    WriteToLogFile("warning: Domain " + host + " could not be resolved");
                }
                catch (Exception ex)
                {
                    WriteToLogFile("Domain: " + host);
                    WriteToLogFile("error: LoadIpsFromDomainList() Dns.GetHostAddresses: " + ex);
                }
            }

            // Contains the addresses gathered from every domain that resolved.
            return hostIps;
        }
        #endregion
    }
}
