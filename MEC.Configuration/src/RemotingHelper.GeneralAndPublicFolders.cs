/*
 * Reads and writes the general, public folder scanning, remote command and global action settings
 * in the configuration database that GetMEConfigConnString points to, and runs IMAP and MAPI
 * public folder tests and scans through wrapper objects built by _imaptObjFactories. Each getter
 * opens its own OleDb connection and fills a new data object from the settings tables. Errors are
 * logged through Trace, and the getter returns the object as far as it was filled. The general,
 * public folder and remote command setters run positional UPDATE statements with no WHERE clause,
 * then call _antispamConfiguration.WriteRefresh once all their writes have succeeded. Booleans are
 * stored as integers and converted with GetBooleanDBValue and GetIntDBValue, and public folder
 * passwords pass through DecryptMEPassword and EncryptMEPassword with the PublicFolders key.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Diagnostics;
using System.Text.RegularExpressions;
using ML.Remoting;
using MEC.Configuration.Base;

namespace MEC.Configuration
{
    public partial class RemotingHelper : MarshalByRefObject, IRemotingComponent, IRemotingHelper
    {
        #region Methods
        /// <summary>
        /// Loads the block-reason switch from general_config. A failure inside the connection block
        /// still returns an object with default values, not null.
        /// </summary>
        public GeneralObj GetGeneralInfo()
        {
            // Created before any database work, so every path that reaches the first return hands
            // back this instance, even when the query failed.
            GeneralObj obj = new GeneralObj();
            try
            {
                String connectionString = GetMEConfigConnString();
                using (OleDbConnection oraConn = new OleDbConnection(connectionString))
                {
                    try
                    {
                        oraConn.Open();
                        String sqlQuery = "SELECT [enabledBlockReason] FROM [general_config]";
                        using (OleDbCommand com = oraConn.CreateCommand())
                        {
                            com.CommandText = sqlQuery;
                            using (OleDbDataReader reader = com.ExecuteReader())
                            {
                                // Only the first row is read. If general_config is empty,
                                // IsEnabledBlockReason keeps its default value.
                                if (reader.Read())
                                {
                                    // The column is converted to an int before GetBooleanDBValue
                                    // maps it to a bool. A DBNull value makes Convert.ToInt32
                                    // throw, and the inner catch handles that.
                                    obj.IsEnabledBlockReason = GetBooleanDBValue(Convert.ToInt32(reader["enabledBlockReason"]));
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Logging here swallows the error, so control continues past the using
                        // block and returns the partly filled object.
                        Trace.WriteLine("Error: GetGeneralInfo() - " + ex, logCategory);
                    }
                    finally
                    {
                        oraConn.Close();
                    }
                }
                return obj;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: GetGeneralInfo() - " + ex, logCategory);
            }
            // Reached only when the outer try throws outside the inner handler, such as while
            // getting the connection string or constructing the connection.
            return null;
        }

        /// <summary>
        /// Writes the block-reason switch back to general_config. Open sits outside the try, so a
        /// connection failure goes unlogged to the caller, while a failed update is only logged.
        /// </summary>
        public void SetGeneralInfo(GeneralObj general)
        {
            String connectionString = GetMEConfigConnString();
            using (OleDbConnection oraConn = new OleDbConnection(connectionString))
            {
                oraConn.Open();
                try
                {
                    using (OleDbCommand com = oraConn.CreateCommand())
                    {
                        OleDbParameter isEnabledParam = com.CreateParameter();
                        // OleDb binds the ? placeholders by the order in which parameters are
                        // added. The parameter name is only a label and does not take part in the
                        // match.
                        isEnabledParam.DbType = DbType.Int32;
                        isEnabledParam.ParameterName = "@isEnabledParam";
                        isEnabledParam.Value = GetIntDBValue(general.IsEnabledBlockReason);
                        // With no WHERE clause, the statement sets the column on every row of
                        // general_config, while GetGeneralInfo reads only the first.
                        com.CommandText = "UPDATE [general_config] SET [enabledBlockReason] = ?";
                        com.Parameters.Add(isEnabledParam);
                        com.ExecuteNonQuery();
                    }
                    // Runs only after the update succeeded. An exception from the update jumps to
                    // the catch and skips the refresh.
                    _antispamConfiguration.WriteRefresh();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Error: SetGeneralInfo - " + ex, logCategory);
                }
                finally
                {
                    oraConn.Close();
                }
            }
        }

        /// <summary>
        /// Builds the public folder scanning view from the Exchange version rule and the pf_config,
        /// imap_settings and webdav_settings tables, read in that order on one connection. An error
        /// at any step stops the remaining steps, and the object is returned with whatever was set
        /// before the error.
        /// </summary>
        public PublicFolderScanningObj GetPublicFolderScanningInfo()
        {
            PublicFolderScanningObj obj = new PublicFolderScanningObj();
            try
            {
                String connectionString = GetMEConfigConnString();
                using (OleDbConnection oraConn = new OleDbConnection(connectionString))
                {
                    try
                    {
                        oraConn.Open();

                        // The Exchange version comes from the configuration service, not from the
                        // database. If this read throws, none of the table values are loaded,
                        // although the connection is already open.
                        var configurationService = MEC.ConfigurationServices.ConfigurationService.CreateInstance();
                        var r1 = configurationService.Read("Rule://exchenv/exchenv");
                        int v1 = Convert.ToInt32(r1.GetValue("MODEXCH"));
                        if (v1 == 2) // exchange 2003
                        {
                            obj.IsExchange2003 = true;
                        }
                        else // exchange != 2003
                        {
                            obj.IsExchange2003 = false; 
                        }

                        String sqlQuery = "SELECT [enabled], [timeout], [select_pf] FROM [pf_config]";
                        using (OleDbCommand com = oraConn.CreateCommand())
                        {
                            com.CommandText = sqlQuery;
                            using (OleDbDataReader reader = com.ExecuteReader())
                            {
                                if (reader.Read())
                                {
                                    obj.IsEnabled = GetBooleanDBValue(Convert.ToInt32(reader["enabled"]));
                                    // The timeout column holds the interval multiplied by 60, and
                                    // integer division drops the remainder. For example, a stored
                                    // 300 gives 5 and a stored 90 gives 1.
                                    obj.Interval = Convert.ToInt32(reader["timeout"]) / 60;
                                    // Stored codes 1 to 4 map to MAPI, IMAP, WebDAV and
                                    // WebServices, the same table SetPublicFolderScanningInfo uses
                                    // in reverse. Any other code, including the 0 that setter
                                    // writes for an unmatched type, leaves PublicFolderPollingType
                                    // at its default.
                                    switch (Convert.ToInt32(reader["select_pf"]))
                                    {
                                        case 1:
                                            obj.PublicFolderPollingType = PublicFolderPollingType.MAPI;
                                            break;
                                        case 2:
                                            obj.PublicFolderPollingType = PublicFolderPollingType.IMAP;
                                            break;
                                        case 3:
                                            obj.PublicFolderPollingType = PublicFolderPollingType.WebDAV;
                                            break;
                                        case 4:
                                            obj.PublicFolderPollingType = PublicFolderPollingType.WebServices;
                                            break;
                                    }
                                }
                            }
                        }

                        // Set to null first, so an empty imap_settings table shows up to the
                        // caller as a null PublicFolderIMAP rather than an empty object.
                        obj.PublicFolderIMAP = null;
                        using (OleDbCommand com = oraConn.CreateCommand())
                        {
                            com.CommandText = @"SELECT [server], [username], [password], [port], [usessl] FROM imap_settings";
                            using (OleDbDataReader reader = com.ExecuteReader())
                            {
                                if (reader.Read())
                                {
                                    obj.PublicFolderIMAP = new PublicFolderIMAP();
                                    obj.PublicFolderIMAP.Server = Convert.ToString(reader["server"]);
                                    obj.PublicFolderIMAP.Username = Convert.ToString(reader["username"]);
                                    // The password is stored encrypted and is decrypted with the
                                    // PublicFolders key before it goes into the object.
                                    obj.PublicFolderIMAP.Password = DecryptMEPassword(MEEncryptKeys.PublicFolders, Convert.ToString(reader["password"]));
                                    obj.PublicFolderIMAP.Port = Convert.ToInt32(reader["port"]);
                                    obj.PublicFolderIMAP.IsUseSSL = GetBooleanDBValue(Convert.ToInt32(reader["usessl"]));
                                }
                            }
                        }

                        // Both objects stay null unless webdav_settings has a row, because both
                        // are filled from that same table.
                        obj.PublicFolderWebDAV = null;
                        obj.PublicFolderWebServices = null;
                        using (OleDbCommand com = oraConn.CreateCommand())
                        {
                            com.CommandText = @"SELECT [server], [domain], [username], [password], [usessl], [url] FROM webdav_settings";
                            using (OleDbDataReader reader = com.ExecuteReader())
                            {
                                if (reader.Read())
                                {
                                    // Two separate instances are filled from the same row, so they
                                    // start with identical values but can be edited independently
                                    // afterwards.
                                    obj.PublicFolderWebDAV = new PublicFolderWebDAV();
                                    obj.PublicFolderWebServices = new PublicFolderWebServices();

                                    obj.PublicFolderWebDAV.Server = Convert.ToString(reader["server"]);
                                    obj.PublicFolderWebServices.Server = Convert.ToString(reader["server"]);

                                    obj.PublicFolderWebDAV.Domain = Convert.ToString(reader["domain"]);
                                    obj.PublicFolderWebServices.Domain = Convert.ToString(reader["domain"]);

                                    obj.PublicFolderWebDAV.Username = Convert.ToString(reader["username"]);
                                    obj.PublicFolderWebServices.Username = Convert.ToString(reader["username"]);

                                    // DecryptMEPassword runs once for each object on the same
                                    // stored value, so each object gets its own decrypted string.
                                    obj.PublicFolderWebDAV.Password = DecryptMEPassword(MEEncryptKeys.PublicFolders, Convert.ToString(reader["password"]));
                                    obj.PublicFolderWebServices.Password = DecryptMEPassword(MEEncryptKeys.PublicFolders, Convert.ToString(reader["password"]));

                                    obj.PublicFolderWebDAV.IsUseSSL = GetBooleanDBValue(Convert.ToInt32(reader["usessl"]));
                                    obj.PublicFolderWebServices.IsUseSSL = GetBooleanDBValue(Convert.ToInt32(reader["usessl"]));

                                    obj.PublicFolderWebDAV.URL = Convert.ToString(reader["url"]);
                                    obj.PublicFolderWebServices.URL = Convert.ToString(reader["url"]);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("Error: GetPublicFolderScanningInfo() - " + ex, logCategory);
                    }
                    finally
                    {
                        oraConn.Close();
                    }
                }
                // Returned even when the inner catch fired, so a caller may receive an object with
                // only the first few steps applied.
                return obj;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: GetPublicFolderScanningInfo() - " + ex, logCategory);
            }
            // Reached only when the outer try throws outside the inner handler, in which case the
            // caller gets null.
            return null;
        }
        /// <summary>
        /// Saves the scanning switch, interval and polling type to pf_config, then updates only the
        /// settings table for the selected polling type. MAPI has no settings table here and writes
        /// nothing further. Open is outside the try, so connection failures go to the caller, while
        /// statement failures are only logged.
        /// </summary>
        public void SetPublicFolderScanningInfo(PublicFolderScanningObj publicFolderScanning)
        {
            String connectionString = GetMEConfigConnString();
            using (OleDbConnection oraConn = new OleDbConnection(connectionString))
            {
                oraConn.Open();
                try
                {
                    using (OleDbCommand com = oraConn.CreateCommand())
                    {
                        // Stays 0 when the enum value matches none of the four cases.
                        // GetPublicFolderScanningInfo maps a stored 0 to no polling type.
                        int pollingTypeNumber = 0;
                        switch (publicFolderScanning.PublicFolderPollingType)
                        {
                            case PublicFolderPollingType.MAPI:
                                pollingTypeNumber = 1;
                                break;
                            case PublicFolderPollingType.IMAP:
                                pollingTypeNumber = 2;
                                break;
                            case PublicFolderPollingType.WebDAV:
                                pollingTypeNumber = 3;
                                break;
                            case PublicFolderPollingType.WebServices:
                                pollingTypeNumber = 4;
                                break;
                        }
                        OleDbParameter isEnabledParam = com.CreateParameter();
                        isEnabledParam.DbType = DbType.Int32;
                        isEnabledParam.ParameterName = "@isEnabledParam";
                        isEnabledParam.Value = GetIntDBValue(publicFolderScanning.IsEnabled);
                        OleDbParameter intervalParam = com.CreateParameter();
                        intervalParam.DbType = DbType.Int32;
                        intervalParam.ParameterName = "@Interval";
                        // The interval is stored multiplied by 60, the reverse of the division in
                        // the getter. For example, 5 is written as 300 and reads back as 5.
                        intervalParam.Value = publicFolderScanning.Interval * 60;
                        OleDbParameter pollingTypeNumberParam = com.CreateParameter();
                        pollingTypeNumberParam.DbType = DbType.Int32;
                        pollingTypeNumberParam.ParameterName = "@pollingTypeNumber";
                        pollingTypeNumberParam.Value = pollingTypeNumber;
                        // The three parameters are added below in the same order as the SET
                        // columns, because OleDb matches ? by position. Like the other updates
                        // here, this statement has no WHERE clause and writes every row.
                        com.CommandText = "UPDATE [pf_config] SET [enabled] = ?, [timeout] = ?, [select_pf] = ?";
                        com.Parameters.Add(isEnabledParam);
                        com.Parameters.Add(intervalParam);
                        com.Parameters.Add(pollingTypeNumberParam);
                        com.ExecuteNonQuery();
                    }

                    // This block reads PublicFolderIMAP without a null check. A null object throws
                    // after pf_config has already been written, the error is logged, and
                    // WriteRefresh does not run.
                    if (publicFolderScanning.PublicFolderPollingType == PublicFolderPollingType.IMAP)
                    {
                        using (OleDbCommand com = oraConn.CreateCommand())
                        {
                            // always update non-password info
                            OleDbParameter serverParam = com.CreateParameter();
                            serverParam.DbType = DbType.String;
                            serverParam.ParameterName = "@Server";
                            serverParam.Value = publicFolderScanning.PublicFolderIMAP.Server;
                            OleDbParameter usernameParam = com.CreateParameter();
                            usernameParam.DbType = DbType.String;
                            usernameParam.ParameterName = "@Username";
                            usernameParam.Value = publicFolderScanning.PublicFolderIMAP.Username;
                            OleDbParameter portParam = com.CreateParameter();
                            portParam.DbType = DbType.Int32;
                            portParam.ParameterName = "@Port";
                            // The port is written as an int column, the same type the getter reads
                            // back with Convert.ToInt32.
                            portParam.Value = publicFolderScanning.PublicFolderIMAP.Port;
                            OleDbParameter isUseSSLParam = com.CreateParameter();
                            isUseSSLParam.DbType = DbType.Int32;
                            isUseSSLParam.ParameterName = "@IsUseSSLNumber";
                            isUseSSLParam.Value = GetIntDBValue(publicFolderScanning.PublicFolderIMAP.IsUseSSL);

                            // A null or empty password means the stored one is kept. The statement
                            // in the else branch leaves the password column out, so the old
                            // encrypted value stays.
                            if (!String.IsNullOrEmpty(publicFolderScanning.PublicFolderIMAP.Password))
                            {
                                OleDbParameter passwordParam = com.CreateParameter();
                                passwordParam.DbType = DbType.String;
                                passwordParam.ParameterName = "@Password";
                                // The password is encrypted before storage.
                                passwordParam.Value = EncryptMEPassword(MEEncryptKeys.PublicFolders, publicFolderScanning.PublicFolderIMAP.Password);
                                // The parameters are added in column order: server, username,
                                // password, port, usessl. Changing the SQL column order needs the
                                // same change in the Add calls.
                                com.CommandText = "UPDATE [imap_settings] SET [server] = ?, [username] = ?, [password] = ?, [port] = ?, [usessl] = ?";
                                com.Parameters.Add(serverParam);
                                com.Parameters.Add(usernameParam);
                                com.Parameters.Add(passwordParam);
                                com.Parameters.Add(portParam);
                                com.Parameters.Add(isUseSSLParam);
                            }
                            else
                            {
                                // This version has four placeholders and no password column, so it
                                // gets four parameters in matching order.
                                com.CommandText = "UPDATE [imap_settings] SET [server] = ?, [username] = ?, [port] = ?, [usessl] = ?";
                                com.Parameters.Add(serverParam);
                                com.Parameters.Add(usernameParam);
                                com.Parameters.Add(portParam);
                                com.Parameters.Add(isUseSSLParam);
                            }
                            // Runs one statement, whichever branch built it. No WHERE clause means
                            // every row of imap_settings is updated.
                            com.ExecuteNonQuery();
                        }
                    }



                    // Same pattern as the IMAP block, but for the WebDAV object. It also reads
                    // that object without a null check.
                    if (publicFolderScanning.PublicFolderPollingType == PublicFolderPollingType.WebDAV)
                    {
                        using (OleDbCommand com = oraConn.CreateCommand())
                        {
                            // always update non-password info
                            OleDbParameter serverParam = com.CreateParameter();
                            serverParam.DbType = DbType.String;
                            serverParam.ParameterName = "@Server";
                            serverParam.Value = publicFolderScanning.PublicFolderWebDAV.Server;
                            OleDbParameter domainParam = com.CreateParameter();
                            domainParam.DbType = DbType.String;
                            domainParam.ParameterName = "@Domain";
                            domainParam.Value = publicFolderScanning.PublicFolderWebDAV.Domain;
                            OleDbParameter usernameParam = com.CreateParameter();
                            usernameParam.DbType = DbType.String;
                            usernameParam.ParameterName = "@Username";
                            usernameParam.Value = publicFolderScanning.PublicFolderWebDAV.Username;
                            OleDbParameter isUseSSLParam = com.CreateParameter();
                            isUseSSLParam.DbType = DbType.Int32;
                            isUseSSLParam.ParameterName = "@IsUseSSLNumber";
                            isUseSSLParam.Value = GetIntDBValue(publicFolderScanning.PublicFolderWebDAV.IsUseSSL);
                            OleDbParameter urlParam = com.CreateParameter();
                            urlParam.DbType = DbType.String;
                            urlParam.ParameterName = "@URL";
                            urlParam.Value = publicFolderScanning.PublicFolderWebDAV.URL;
                            // As with IMAP, an empty password leaves the stored encrypted password
                            // unchanged.
                            if (!String.IsNullOrEmpty(publicFolderScanning.PublicFolderWebDAV.Password))
                            {
                                OleDbParameter passwordParam = com.CreateParameter();
                                passwordParam.DbType = DbType.String;
                                passwordParam.ParameterName = "@Password";
                                passwordParam.Value = EncryptMEPassword(MEEncryptKeys.PublicFolders, publicFolderScanning.PublicFolderWebDAV.Password);
                                // The placeholders run server, domain, username, password, usessl,
                                // url, and the Add calls below follow that order.
                                com.CommandText = "UPDATE [webdav_settings] SET [server] = ?, [domain] = ?, [username] = ?, [password] = ?, [usessl] = ?, [url] = ?";
                                com.Parameters.Add(serverParam);
                                com.Parameters.Add(domainParam);
                                com.Parameters.Add(usernameParam);
                                com.Parameters.Add(passwordParam);
                                com.Parameters.Add(isUseSSLParam);
                                com.Parameters.Add(urlParam);
                            }
                            else
                            {
                                // This version has five placeholders without a password, so the
                                // five parameters are added in matching order.
                                com.CommandText = "UPDATE [webdav_settings] SET [server] = ?, [domain] = ?, [username] = ?, [usessl] = ?, [url] = ?";
                                com.Parameters.Add(serverParam);
                                com.Parameters.Add(domainParam);
                                com.Parameters.Add(usernameParam);
                                com.Parameters.Add(isUseSSLParam);
                                com.Parameters.Add(urlParam);
                            }
                            com.ExecuteNonQuery();
                        }
                    }

                    // web services settings are stored in the same table as the webdav settings
                    if (publicFolderScanning.PublicFolderPollingType == PublicFolderPollingType.WebServices)
                    {
                        // Because this writes the same webdav_settings row as the WebDAV block,
                        // saving WebServices settings replaces what WebDAV reads back, and the
                        // reverse is also true. The getter fills both objects from this one row.
                        using (OleDbCommand com = oraConn.CreateCommand())
                        {
                            // always update non-password info
                            OleDbParameter serverParam = com.CreateParameter();
                            serverParam.DbType = DbType.String;
                            serverParam.ParameterName = "@Server";
                            serverParam.Value = publicFolderScanning.PublicFolderWebServices.Server;
                            OleDbParameter domainParam = com.CreateParameter();
                            domainParam.DbType = DbType.String;
                            domainParam.ParameterName = "@Domain";
                            domainParam.Value = publicFolderScanning.PublicFolderWebServices.Domain;
                            OleDbParameter usernameParam = com.CreateParameter();
                            usernameParam.DbType = DbType.String;
                            usernameParam.ParameterName = "@Username";
                            usernameParam.Value = publicFolderScanning.PublicFolderWebServices.Username;
                            OleDbParameter isUseSSLParam = com.CreateParameter();
                            isUseSSLParam.DbType = DbType.Int32;
                            isUseSSLParam.ParameterName = "@IsUseSSLNumber";
                            isUseSSLParam.Value = GetIntDBValue(publicFolderScanning.PublicFolderWebServices.IsUseSSL);
                            OleDbParameter urlParam = com.CreateParameter();
                            urlParam.DbType = DbType.String;
                            urlParam.ParameterName = "@URL";
                            urlParam.Value = publicFolderScanning.PublicFolderWebServices.URL;
                            // As in the other blocks, an empty password leaves the stored one in
                            // place.
                            if (!String.IsNullOrEmpty(publicFolderScanning.PublicFolderWebServices.Password))
                            {
                                OleDbParameter passwordParam = com.CreateParameter();
                                passwordParam.DbType = DbType.String;
                                passwordParam.ParameterName = "@Password";
                                passwordParam.Value = EncryptMEPassword(MEEncryptKeys.PublicFolders, publicFolderScanning.PublicFolderWebServices.Password);
                                // The SQL is identical to the WebDAV update, and only the source
                                // object differs, so the parameter order must match it the same
                                // way.
                                com.CommandText = "UPDATE [webdav_settings] SET [server] = ?, [domain] = ?, [username] = ?, [password] = ?, [usessl] = ?, [url] = ?";
                                com.Parameters.Add(serverParam);
                                com.Parameters.Add(domainParam);
                                com.Parameters.Add(usernameParam);
                                com.Parameters.Add(passwordParam);
                                com.Parameters.Add(isUseSSLParam);
                                com.Parameters.Add(urlParam);
                            }
                            else
                            {
                                // Five placeholders without a password, matching the five
                                // parameters that follow.
                                com.CommandText = "UPDATE [webdav_settings] SET [server] = ?, [domain] = ?, [username] = ?,  [usessl] = ?, [url] = ?";
                                com.Parameters.Add(serverParam);
                                com.Parameters.Add(domainParam);
                                com.Parameters.Add(usernameParam);
                                com.Parameters.Add(isUseSSLParam);
                                com.Parameters.Add(urlParam);
                            }
                            com.ExecuteNonQuery();
                        }
                    }
                    // Runs once, after pf_config and any type-specific table have been written. An
                    // exception anywhere above skips it.
                    _antispamConfiguration.WriteRefresh();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Error: SetPublicFolderScanningInfo - " + ex, logCategory);
                }
                finally
                {
                    oraConn.Close();
                }
            }
        }

        /// <summary>
        /// Runs a connection test against an IMAP server through a new test wrapper and reports
        /// success as a bool. Failure details are written to the trace rather than returned.
        /// </summary>
        public bool TestPublicFolderIMAP(string server, string username, string password, int port, bool useSSL)
        {
            IIMAPTTestWrapper testIMAPT = _imaptObjFactories.buildIMAPTTest();
            // The product folder path has MSECProductName replaced by MEProductName, ignoring
            // case. Regex.Replace treats MSECProductName as a regular expression pattern and
            // replaces every match.
            String productFolder2 = Regex.Replace(GetProductFolder(), MSECProductName, MEProductName, RegexOptions.IgnoreCase);
            // The wrapper gets the adjusted folder before StartTest, so the test runs against that
            // folder.
            testIMAPT.SetProductFolder(productFolder2);
            // The caller's arguments are passed through unchanged. The password is used as given
            // here, with no encryption or decryption.
            UInt32 ret = testIMAPT.StartTest(
                server,
                username,
                password,
                port,
                useSSL);
            // StartTest returns 0 on success. Any other value makes the method log GetLastError
            // and return false.
            if (ret == 0)
            {
                return true;
            }
            else
            {
                if (ret != 0)
                {
                    // Written with Trace.Write and no logCategory, unlike the other log lines in
                    // this class.
                    Trace.Write(String.Format("error: {0}", testIMAPT.GetLastError()));
                }
            }
            return false;
        }

        /// <summary>
        /// Starts an immediate IMAP scan with the given connection details on a new scan wrapper
        /// and returns its result. There is no exception handling here, so wrapper errors reach the
        /// caller.
        /// </summary>
        public bool ScanPublicFolderIMAP(string server, string username, string password, int port, bool useSSL)
        {
            IIMAPScanWrapper imapScan = _imaptObjFactories.buildIMAPScan();
            return imapScan.ScanNow(
                server,
                username,
                password,
                port,
                useSSL);
        }

        /// <summary>
        /// Starts an immediate MAPI scan through a new wrapper and returns its result. It takes no
        /// arguments, so the wrapper supplies its own connection details.
        /// </summary>
        public bool ScanPublicFolderMAPI()
        {
            IMAPIScanWrapper imapiScan = _imaptObjFactories.buildMAPIScan();
            return imapiScan.ScanNow();
        }

        /// <summary>
        /// Loads the remote command settings from the first adbr_config row and the list of allowed
        /// senders from adbr_users. Errors are logged, and the object is returned as far as it was
        /// filled.
        /// </summary>
        public RemoteCommandsObj GetRemoteCommandsInfo()
        {
            RemoteCommandsObj obj = new RemoteCommandsObj();
            try
            {
                String connectionString = GetMEConfigConnString();
                using (OleDbConnection oraConn = new OleDbConnection(connectionString))
                {
                    try
                    {
                        oraConn.Open();
                        String sqlQuery = "SELECT [passwd], [robotaddress], [securitylevel], [enable], [pwdenabled] FROM [adbr_config]";
                        using (OleDbCommand com = oraConn.CreateCommand())
                        {
                            com.CommandText = sqlQuery;
                            using (OleDbDataReader reader = com.ExecuteReader())
                            {
                                // Only the first configuration row is read. If the table is empty,
                                // the settings keep their defaults, but the sender list is still
                                // loaded.
                                if (reader.Read())
                                {
                                    obj.IsEnabled = GetBooleanDBValue(Convert.ToInt32(reader["enable"]));
                                    obj.SendEmail = Convert.ToString(reader["robotaddress"]);
                                    obj.IsSharedPassword = GetBooleanDBValue(Convert.ToInt32(reader["pwdenabled"]));
                                    // The shared password is copied as stored, without
                                    // DecryptMEPassword. SetRemoteCommandsInfo writes it
                                    // unencrypted as well.
                                    obj.SharedPassword = Convert.ToString(reader["passwd"]);
                                    obj.IsSecurityBasedOnSenderEmail = GetBooleanDBValue(Convert.ToInt32(reader["securitylevel"]));
                                }
                            }
                        }

                        using (OleDbCommand com = oraConn.CreateCommand())
                        {
                            com.CommandText = "SELECT [username], [blist_allowed], [spam_allowed], [keyword_allowed], [wlist_allowed] FROM [adbr_users];";
                            using (OleDbDataReader reader = com.ExecuteReader())
                            {
                                // Every row of adbr_users adds one entry to Senders, in the order
                                // the reader returns them.
                                while (reader.Read())
                                {
                                    string UserName = Convert.ToString(reader["username"]);
                                    
                                    #region SID check
                                    bool ifSID = false;
                                    if (UserName.Length >= 4)
                                    {
                                        if (UserName.Substring(0, 4) == "SID=")
                                        {
                                            ifSID = true;
                                        }
                                    }
                                    #endregion

                                    // Starts empty, so a ResolveUser failure, which the empty
                                    // catch below swallows, falls through to using the stored
                                    // name.
                                    string resolvedUser = "";
                                    try
                                    {
                                        resolvedUser = ResolveUser(UserName);
                                    }
                                    catch
                                    {
                                    }
                                    // An empty resolution, from an exception or from ResolveUser
                                    // returning "", falls back to the raw stored username. That
                                    // way every row still adds an entry.
                                    if (resolvedUser.Length == 0)
                                    {
                                        resolvedUser = UserName;
                                    }
                                    obj.Senders.Add(resolvedUser);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("Error: GetRemoteCommandsInfo() - " + ex, logCategory);
                    }
                    finally
                    {
                        oraConn.Close();
                    }
                }
                return obj;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: GetRemoteCommandsInfo() - " + ex, logCategory);
            }
            return null;
        }

        /// <summary>
        /// Saves the remote command settings to adbr_config, then rebuilds adbr_users from the
        /// Senders list. Unlike the other setters, it rethrows after logging, so the caller sees
        /// failures from the statements.
        /// </summary>
        public void SetRemoteCommandsInfo(RemoteCommandsObj remoteCommands)
        {
            String connectionString = GetMEConfigConnString();
            using (OleDbConnection oraConn = new OleDbConnection(connectionString))
            {
                oraConn.Open();
                try
                {
                    using (OleDbCommand com = oraConn.CreateCommand())
                    {
                        #region Parameters

                        // All five parameters are built up front. Only the shared password
                        // parameter is optional, and it is added only when a password was
                        // supplied.
                        OleDbParameter sharedPasswordParam = com.CreateParameter();
                        sharedPasswordParam.DbType = DbType.String;
                        sharedPasswordParam.ParameterName = "@SharedPassword";
                        sharedPasswordParam.Value = remoteCommands.SharedPassword;
                        OleDbParameter sendEmailParam = com.CreateParameter();
                        sendEmailParam.DbType = DbType.String;
                        sendEmailParam.ParameterName = "@SendEmail";
                        sendEmailParam.Value = remoteCommands.SendEmail;
                        OleDbParameter isSecurityBasedOnSenderEmailParam = com.CreateParameter();
                        isSecurityBasedOnSenderEmailParam.DbType = DbType.Int32;
                        isSecurityBasedOnSenderEmailParam.ParameterName = "@IsSecurityBasedOnSenderEmail";
                        isSecurityBasedOnSenderEmailParam.Value = GetIntDBValue(remoteCommands.IsSecurityBasedOnSenderEmail);
                        OleDbParameter isEnabledParam = com.CreateParameter();
                        isEnabledParam.DbType = DbType.Int32;
                        isEnabledParam.ParameterName = "@IsEnabled";
                        isEnabledParam.Value = GetIntDBValue(remoteCommands.IsEnabled);
                        OleDbParameter isSharedPasswordParam = com.CreateParameter();
                        isSharedPasswordParam.DbType = DbType.Int32;
                        isSharedPasswordParam.ParameterName = "@IsSharedPassword";
                        isSharedPasswordParam.Value = GetIntDBValue(remoteCommands.IsSharedPassword);
                        
                        #endregion

                        // A null or empty SharedPassword leaves the stored passwd column
                        // untouched, because the else statement leaves it out.
                        if (!String.IsNullOrEmpty(remoteCommands.SharedPassword))
                        {
                            com.CommandText = "UPDATE [adbr_config] SET [passwd] = ?, [robotaddress] = ?, [securitylevel] = ?, [enable] = ?, [pwdenabled] = ?";
                            // The password is added first because its ? comes first. The four
                            // shared parameters are then added after either statement, in column
                            // order: robotaddress, securitylevel, enable, pwdenabled.
                            com.Parameters.Add(sharedPasswordParam);
                        }
                        else
                        {
                            com.CommandText = "UPDATE [adbr_config] SET [robotaddress] = ?, [securitylevel] = ?, [enable] = ?, [pwdenabled] = ?";
                        }
                        com.Parameters.Add(sendEmailParam);
                        com.Parameters.Add(isSecurityBasedOnSenderEmailParam);
                        com.Parameters.Add(isEnabledParam);
                        com.Parameters.Add(isSharedPasswordParam);
                        com.ExecuteNonQuery();
                    }

                    // The sender list is replaced, not merged. Every existing row is deleted, then
                    // one row is inserted per entry in Senders.
                    using (OleDbCommand com = oraConn.CreateCommand())
                    {
                        com.CommandText = "DELETE FROM [adbr_users];";
                        com.ExecuteNonQuery();
                    }

                    // Each statement runs on its own. If an insert throws, the rows inserted
                    // before it remain and the rest are missing, and the exception propagates
                    // through the rethrow below.
                    foreach (String sender in remoteCommands.Senders)
                    {
                        using (OleDbCommand com = oraConn.CreateCommand())
                        {
                            OleDbParameter senderParam = com.CreateParameter();
                            senderParam.DbType = DbType.String;
                            senderParam.ParameterName = "@sender";
                            senderParam.Value = sender;
                            // Each sender gets all four permission columns set to 1. Duplicate
                            // entries in Senders become duplicate rows.
                            com.CommandText = "INSERT INTO [adbr_users] ([username], [blist_allowed], [spam_allowed], [keyword_allowed], [wlist_allowed]) VALUES(?, 1, 1, 1, 1);";
                            com.Parameters.Add(senderParam);
                            com.ExecuteNonQuery();
                        }
                    }
                    // Runs only after the config update, the delete and every insert have
                    // succeeded.
                    _antispamConfiguration.WriteRefresh();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Error: SetRemoteCommandsInfo - " + ex, logCategory);
                    // Rethrowing after the log sends the failure to the caller. The finally block
                    // still closes the connection.
                    throw;
                }
                finally
                {
                    oraConn.Close();
                }
            }
        }

        /// <summary>
        /// Loads the actions stored under the "global" scope through GetActions on a connection
        /// opened here.
        /// </summary>
        public GenericActionsObj GetGlobalActionsInfo()
        {
            GenericActionsObj obj = new GenericActionsObj();

            try
            {
                String connectionString = GetMEConfigConnString();

                using (OleDbConnection oraConn = new OleDbConnection(connectionString))
                {
                    try
                    {
                        oraConn.Open();

                        // GetActions builds the object. If it throws, obj stays the empty instance
                        // created above, and that instance is returned.
                        obj = GetActions("global", oraConn);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("Error: GetGlobalActionsInfo() - " + ex, logCategory);
                    }
                    finally
                    {
                        oraConn.Close();
                    }
                }

                return obj;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: GetGlobalActionsInfo() - " + ex, logCategory);
            }
            return null;
        }

        /// <summary>
        /// Passes the actions to SaveActions under the "global" scope on an open connection.
        /// Failures inside SaveActions are logged and swallowed, while a failure to open the
        /// connection reaches the caller.
        /// </summary>
        public void SetGlobalActionsInfo(GenericActionsObj actions)
        {
            String connectionString = GetMEConfigConnString();
            using (OleDbConnection oraConn = new OleDbConnection(connectionString))
            {
                oraConn.Open();
                try
                {
                    SaveActions(actions, "global", oraConn, false, null);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Error: SetGlobalActionsInfo - " + ex, logCategory);
                }
                finally
                {
                    oraConn.Close();
                }
            }
        }
        #endregion
    }
}
