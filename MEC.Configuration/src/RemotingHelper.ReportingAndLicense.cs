/*
 * Reads and saves the reporting-database settings, and answers the licensing questions shown on
 * the configuration pages. The reporting settings live in row id=1 of the dledb table in
 * config.mdb under the suite folder. Some methods read that row through OLE DB and one through
 * ODBC. The stored password is written through SimpleEncrypt and turned back with SimpleDecrypt on
 * every read. The retention reader first checks the configuration service's auto-purge rule and
 * returns early when purge is off or the rule can't be read. Every licensing method asks
 * _licensingServiceFactory for a service built from globalProductId and a key, then copies or maps
 * that service's properties onto the object it returns.
 */
using System;
using System.ServiceProcess;
using System.Security;
using System.Data.OleDb;
using System.IO;
using System.Diagnostics;
using System.Data;
using System.Data.Odbc;
using System.Data.Sql;
using System.Data.SqlClient;
using System.Text;
using System.Timers;

using MEC.Configuration.Base;
using MEC.ConfigurationServices;
using MailEssentials.Utilities;
using ML.Remoting;


namespace MEC.Configuration 
{
	public partial class RemotingHelper : MarshalByRefObject, ML.Remoting.IRemotingComponent, MEC.Configuration.Base.IRemotingHelper
	{
        #region \\\\\\\\\ Public Methods ///////
        #region --------- Reporting tab ---------
        /// <summary>
        /// Populates the Reporting ConfigurationObj with details from the config database
        /// </summary>
        /// <returns></returns>
        public MEC.Configuration.Base.ReportingConfigurationObj GetReportingSettings()
        {
            // The object starts with its defaults. If the query finds no row, or the inner catch
            // swallows a failure, the caller gets those defaults back with no error.
            MEC.Configuration.Base.ReportingConfigurationObj rObj = new MEC.Configuration.Base.ReportingConfigurationObj();

            // Path.Combine adds the separator between SuitePath and the file name when SuitePath
            // has none, so SuitePath does not need a trailing backslash here.
            string ConString = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source="
                                + Path.Combine(SuitePath, "config.mdb") + ";User Id=admin;Password=;";

            try
            {
                using (OleDbConnection cn = new OleDbConnection(ConString))
                {
                    WriteToLogFile("GetReportingSettings() - ConnectionString: " + cn.ConnectionString, logCategory);

                    // The inner try logs and swallows failures to open or query, so the caller
                    // gets a partly filled or default object. Only exceptions outside it, such as
                    // building the connection from the string, reach the outer catch and are
                    // rethrown.
                    try
                    {
                        cn.Open();

                        // Get configured backend state settings from config database

                        using (OleDbCommand cmd = new OleDbCommand("SELECT dbbackend, dbpath, dbserver, dbdatabase, dbuser, dbpass FROM dledb WHERE id=1", cn))
                        {
                            using (OleDbDataReader reader = cmd.ExecuteReader())
                            {
                                // Each pass overwrites every field. If more than one row matched
                                // id=1, the last row read would decide the result.
                                while (reader.Read())
                                {
                                    // GetInt32 and the GetString calls below throw on DBNull or a
                                    // mismatched column type. The inner catch then keeps the
                                    // fields already set and leaves the rest at their defaults.
                                    int iReportingDatabaseType = reader.GetInt32(0);

                                    // Only two codes are mapped: 1 becomes SQLServer and 2 becomes
                                    // Firebird. Any other stored value, such as 0, leaves
                                    // ReportingDatabaseType at the object's default.
                                    if(iReportingDatabaseType == 1)
                                    {
                                        rObj.ReportingDatabaseType = ReportingDatabaseType.SQLServer;
                                    }
                                    else if (iReportingDatabaseType == 2)
                                    {
                                        rObj.ReportingDatabaseType = ReportingDatabaseType.Firebird;
                                    }
                                    
                                    // All columns are copied whatever the backend is. A Firebird
                                    // configuration therefore still carries the SQL server,
                                    // database and user last saved for the SQL backend.
                                    rObj.FirebirdPath = reader.GetString(1);
                                    rObj.SQLServer = reader.GetString(2);
                                    rObj.Database = reader.GetString(3);
                                    rObj.SQLUser = reader.GetString(4);
                                    // dbpass holds the SimpleEncrypt output written by
                                    // SetReportingSettings. SimpleDecrypt turns it back into the
                                    // plain password, which TestConnection and other callers
                                    // expect.
                                    rObj.SQLPassword = SimpleDecrypt(reader.GetString(5));
                                }
                            }
                        }

                        cn.Close();
                    }
                    catch (Exception ex)
                    {
                        WriteToLogFile("ERROR: " + ex.ToString(), logCategory);
                    }
                    finally
                    {
                        cn.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged here, on the remoting side, before it is rethrown to the
                // caller.
                WriteToLogFile("ERROR: " + ex.ToString(), logCategory);

                throw ex;
            }
            
            // Pass it back
            return rObj;
        }

        /// <summary>
        /// Gets reporting settings plus reads the retention policy from the configuration service xml.
        /// </summary>
        /// <returns></returns>
        public MEC.Configuration.Base.ReportingConfigurationObj GetReportingSettingsWithRetention()
        {
            WriteToLogFile(">>>>>>>>>GetReportingSettingsWithRetention<<<<<<<<<<<<<<<<", logCategory);

            //Object to return
            MEC.Configuration.Base.ReportingConfigurationObj rObj = new MEC.Configuration.Base.ReportingConfigurationObj();

            #region
            // Get reporting retention information.            

            int retentionSetting = -1;
            try
            {
                // A fresh configuration service instance is made on each call. Its rule is read
                // before the database is touched.
                ConfigurationService cs = ConfigurationService.CreateInstance();

                //<AutoPurge>-->ReportingRetention
                IRule outR = cs.Read("Rule://reportingautopurge/<AutoPurge>");

                // Convert.ToBoolean must understand the ENABLED value. A value it can't convert
                // throws and ends in the catch below, which gives the same -1 result.
                bool autoPurgeEnabled = Convert.ToBoolean(outR.GetValue("ENABLED"));

                // -1 means auto-purge is off. The method returns here without opening config.mdb,
                // so the database fields stay at their defaults.
                if (!autoPurgeEnabled)
                {
                    retentionSetting = -1;
                    rObj.RetentionPeriod = retentionSetting;

                    return rObj;
                }

                // RETENTIONPERIOD is read only when purge is enabled, and its number is passed
                // through as stored; for example "30" becomes 30.
                retentionSetting = Convert.ToInt32(outR.GetValue("RETENTIONPERIOD"));
                rObj.RetentionPeriod = retentionSetting;

            }
            catch (Exception ex
            )
            {
                // A failure to read the rule gives the same result as a disabled purge:
                // RetentionPeriod of -1 and no database fields.
                WriteToLogFile("error: getting information from configurationservice " + ex, logCategory);

                retentionSetting = -1;
                rObj.RetentionPeriod = retentionSetting;

                return rObj;
            }
            #endregion

            //Get the reporting info from the config database
            OdbcConnection cn = new OdbcConnection();
            // SuiteFolder is joined to the file name by plain concatenation. It must end with a
            // path separator for DBQ to name config.mdb inside that folder.
            cn.ConnectionString = "Driver={Microsoft Access Driver (*.mdb)};DBQ=" + SuiteFolder + "config.mdb";

            try
            {
                // A failed open is only logged. The State check below then skips the query, and
                // the caller gets RetentionPeriod set but default database fields.
                cn.Open();
            }
            catch (Exception ex)
            {
                WriteToLogFile("error: Error opening config db connection. " + ex, logCategory);
            }

            //Check the connection is open
            if (cn.State != ConnectionState.Closed)
            {
                //populate the Reporting ConfigurationObj with details from the config database
                OdbcCommand cmd = new OdbcCommand("SELECT dbbackend, dbpath, dbserver, dbdatabase, dbuser, dbpass FROM dledb WHERE id=1", cn);

                // This is the same query as in GetReportingSettings, so both methods read the same
                // single row and the same six columns.
                OdbcDataReader reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    int iReportingDatabaseType = reader.GetInt32(0);

                    // The mapping matches GetReportingSettings: 1 becomes SQLServer, 2 becomes
                    // Firebird, and anything else keeps the default.
                    if (iReportingDatabaseType == 1)
                    {
                        rObj.ReportingDatabaseType = ReportingDatabaseType.SQLServer;
                    }
                    else if (iReportingDatabaseType == 2)
                    {
                        rObj.ReportingDatabaseType = ReportingDatabaseType.Firebird;
                    }

                    rObj.FirebirdPath = reader.GetString(1);
                    rObj.SQLServer = reader.GetString(2);
                    rObj.Database = reader.GetString(3);
                    rObj.SQLUser = reader.GetString(4);
                    // The stored dbpass is passed through SimpleDecrypt here, as in
                    // GetReportingSettings, so the two readers give callers the same
                    // SQLPassword value for the same row.
                    rObj.SQLPassword = SimpleDecrypt(reader.GetString(5));

                }

                cn.Close();

            }
            // Reaching this return means auto-purge is enabled and RetentionPeriod holds the
            // configured number of the rule.
            return rObj;

        }


        //Takes the Reporting ConfigurationObj and pushes the settings out to the config database
        public void SetReportingSettings(MEC.Configuration.Base.ReportingConfigurationObj rSettings)
        {
            // Every failure, from opening config.mdb through WriteRefresh, is logged in the catch
            // below. The method returns normally either way, so callers can't tell from it whether
            // the save happened.
            try
            {
                string ConString = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source="
                                    + Path.Combine(SuitePath, "config.mdb") + ";User Id=admin;Password=;";

                using (OleDbConnection cn = new OleDbConnection(ConString))
                {
                    WriteToLogFile("SetReportingSettings() - ConnectionString: " + cn.ConnectionString, logCategory);

                    cn.Open();

                    using (OleDbCommand cmd = cn.CreateCommand())
                    {
                        // The backend type decides which columns change. Firebird sets dbbackend
                        // to 2 and updates dbpath only, leaving the stored SQL columns as they
                        // were. Any other type is saved as backend 1 with the SQL columns, leaving
                        // dbpath as it was. Switching between backends therefore keeps the other
                        // backend's last values.
                        if (rSettings.ReportingDatabaseType == MEC.Configuration.Base.ReportingDatabaseType.Firebird)
                        {
                            cmd.CommandText = "UPDATE dledb SET dbbackend = 2, dbpath = ? WHERE id=1";

                            // A null FirebirdPath is stored as an empty string rather than DBNull.
                            cmd.Parameters.Add(new OleDbParameter("dbpath", rSettings.FirebirdPath ?? string.Empty));
                        }
                        else
                        {
                            // OLE DB binds ? markers by position, not by parameter name. The
                            // parameters below must be added in the same order as the markers:
                            // backend, server, database, user, password.
                            cmd.CommandText =
                                "UPDATE dledb SET dbbackend = ?, dbserver = ?, dbdatabase = ?, dbuser = ?, dbpass = ? WHERE id = 1";

                            // The backend code 1 matches the SQLServer mapping in both readers.
                            cmd.Parameters.Add(new OleDbParameter("dbbackend", 1));
                            cmd.Parameters.Add(new OleDbParameter("dbserver", rSettings.SQLServer));
                            cmd.Parameters.Add(new OleDbParameter("dbdatabase", rSettings.Database));
                            cmd.Parameters.Add(new OleDbParameter("dbuser", rSettings.SQLUser));
                            // The password is stored in encrypted form. GetReportingSettings and
                            // GetReportingSettingsWithRetention reverse it with SimpleDecrypt.
                            cmd.Parameters.Add(new OleDbParameter("dbpass", SimpleEncryption.SimpleEncrypt(rSettings.SQLPassword)));
                        }

                        // Only the command text is logged. It holds ? markers rather than the
                        // bound values, so the password does not appear in this line.
                        WriteToLogFile("SetReportingSettings() - Executing: " + cmd.CommandText, logCategory);

                        cmd.ExecuteNonQuery();
                    }

                    cn.Close();

                    // WriteRefresh is reached only after ExecuteNonQuery succeeds. Any earlier
                    // exception skips it.
                    _antispamConfiguration.WriteRefresh();

                }
            }
            catch (Exception ex)
            {
                WriteToLogFile("Error: SetReportingSettings() - " + ex.ToString(), logCategory);

            }

        }


        // Validate the options passed
        public bool ValidateReportingSettings(MEC.Configuration.Base.ReportingConfigurationObj rSettings)
        {
            // The result is exactly that of TestConnection; no other checks are made on the
            // settings.
            if (TestConnection(rSettings))
            {
                return true;
            }
            else
            {
                return false;
            }
        }


        // Tests the connection to either the firebird file or SQL database.
        public bool TestConnection(MEC.Configuration.Base.ReportingConfigurationObj rSettings)
        {
            WriteToLogFile("TestConnection() - rSettings.ReportingDatabaseType: " + rSettings.ReportingDatabaseType, logCategory);

            //Firebird DB
            if (rSettings.ReportingDatabaseType == MEC.Configuration.Base.ReportingDatabaseType.Firebird)
            {
                //test the file exists
                if (File.Exists(rSettings.FirebirdPath))
                {
                    // An existing file counts as success at once; it is not opened or checked for
                    // being a database.
                    return true;
                }

                // When the file doesn't exist yet, the test passes if its folder accepts a new
                // file that can be written and deleted.
                try
                {
                    // Ensure that we can write to the containing folder of this database file.
                    string directory = Path.GetDirectoryName(rSettings.FirebirdPath);
                    // The GUID-based name keeps the probe file from clashing with, or overwriting,
                    // any existing file in that folder.
                    string testFilename = Path.Combine(directory, Guid.NewGuid().ToString() + ".txt");

                    // OpenOrCreate with ReadWrite plus writing one byte checks both the right to
                    // create a file and the right to write to it.
                    using (FileStream stream = File.Open(testFilename, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                    {                        
                        stream.WriteByte(0);
                        stream.Flush();
                        stream.Close();
                    }
                    // The probe file is removed again. A failure to delete it also ends in the
                    // catch and gives false.
                    File.Delete(testFilename);
                    return true;
                }
                catch (Exception ex)
                {
                    WriteToLogFile("TestConnection() - Firebird failed. Error: " + ex, logCategory);
                    // This also catches path errors. A null path gives a null directory, and
                    // Path.Combine then throws, so the result is false rather than an exception.
                    return false;
                }
            }
            //SQL DB
            else
            {
                //Build the connectionstring                            
                SqlConnection cn = new SqlConnection();
                // Each value is wrapped in double quotes, so a server, database, user or password
                // containing a semicolon stays one value. SQLPassword is used as given here, not
                // the encrypted stored form.
                cn.ConnectionString = "server=\"" + rSettings.SQLServer + "\";Database=\"" + rSettings.Database
                                        + "\";User ID=\"" + rSettings.SQLUser + "\";Pwd=\"" + rSettings.SQLPassword + "\";";

                // The logged string is built again with the password replaced by asterisks; the
                // real string is not logged.
                WriteToLogFile("TestConnection() - ConnectionString: " + "server=\"" + rSettings.SQLServer + "\";Database=\"" + rSettings.Database
                                        + "\";User ID=\"" + rSettings.SQLUser + "\";Pwd=\"" + "********" + "\";", logCategory);

                //Pass it a go
                try
                {
                    // The connection is only a probe and is closed at once. Any failure, such as a
                    // wrong server, a missing database or a bad login, returns false.
                    cn.Open();
                    cn.Close();

                    WriteToLogFile("TestConnection() - SqlConnection successful.", logCategory);

                    return true;
                }
                catch (Exception ex)
                {
                    WriteToLogFile("TestConnection() - SqlConnection failed. Error: " + ex, logCategory);

                    return false;
                }
            }

        }   

        #endregion        

        #region --------- Licensing tab ---------
        // Validates the product key
        public bool ValidateKey(string key)
        {
            try
            {
                // LicenseKeyServiceException from either building the service or running Execute
                // means a rejected key and gives false. Other exception types are not caught and
                // reach the caller.
                ILicensingService s = _licensingServiceFactory.GetLicenseService(globalProductId, key);

                s.Execute(globalProductId, key);

                // true is returned only when both the factory and Execute completed without
                // throwing.
                return true;
            }
            catch (MailEssentials.Utilities.LicenseKeyServiceException)
            {
                return false;
            }

        }

        ///<summary>
        /// returns the product folder
        ///</summary>
        ///<returns></returns>
        public string GetProductFolder()
        {
            // The public getter goes through the private one, which returns EmailSecurityFolder as
            // it is.
            return priv_GetProductFolder();
        }

        private string priv_GetProductFolder()
        {
            return EmailSecurityFolder;
        }

        ///<summary>
        /// returns the suite folder
        ///</summary>
        ///<returns></returns>
        public string GetSuiteFolder()
        {
            // The public getter goes through the private one, which returns SuiteFolder unchanged;
            // GetReportingSettingsWithRetention builds its database path from the same SuiteFolder
            // value.
            return priv_GetSuiteFolder();
        }

        private string priv_GetSuiteFolder()
        {
            return SuiteFolder;
        }


        /// <summary>
        /// This returns warning messages based on evaluation status, 
        /// updates subscription status and if the number of user licensed has been exceeded.
        /// </summary>
        /// <returns></returns>
        public MEC.Configuration.Base.LicensingObj GetLicenseWarnings()
        {
            ILicensingService licenseService = null;
            MEC.Configuration.Base.LicensingObj licenseInfo = new MEC.Configuration.Base.LicensingObj();

            // the defaults
            licenseInfo.IsLicenseValidKey = true;

            try
            {
                // When the stored key is rejected, licenseService stays null. IsLicenseValidKey
                // turns false, and the guard below keeps the null service from being used.
                licenseService = _licensingServiceFactory.GetLicenseService(globalProductId, GetLicenseKey());
            }
            catch (MailEssentials.Utilities.LicenseKeyServiceException)
            {
                licenseInfo.IsLicenseValidKey = false;
            }

            // An invalid key returns UpdateDaysLeft as double.MaxValue, because the branches below
            // that overwrite it run only for a valid key.
            licenseInfo.UpdateDaysLeft = double.MaxValue;

            try
            {

                if (licenseInfo.IsLicenseValidKey)
                {
                    // For an evaluation key the service's own figures are copied. UpdateDaysLeft
                    // then comes from SubscriptionDaysLeft.
                    licenseInfo.IsLicenseEvaluation = licenseService.IsEvaluation;

                    if (licenseInfo.IsLicenseEvaluation)
                    {
                        licenseInfo.IsLicenseEvaluationExpired = licenseService.IsEvaluationExpired;
                        licenseInfo.EvaluationDaysLeft = licenseService.EvaluationDaysLeft;
                        licenseInfo.IsAboutToExpire = licenseService.IsAboutToExpire;
                        licenseInfo.UpdateDaysLeft = licenseService.SubscriptionDaysLeft;
                    }
                    else
                    {
                        licenseInfo.IsLicenseEvaluationExpired = false;
                        // A non-evaluation key gets Int32.MaxValue for the day counts and false
                        // for the expiry flags, marking that no evaluation limit applies.
                        licenseInfo.EvaluationDaysLeft = Int32.MaxValue;
                        licenseInfo.IsAboutToExpire = false;
                        licenseInfo.UpdateDaysLeft = Int32.MaxValue;

                    }
                }
                else
                {
                    licenseInfo.IsLicenseValidKey = false;
                }
            }
            catch (Exception ex)
            {
                // Failures while reading service properties are logged. The object is returned
                // with whatever fields were set before the failure.
                WriteToLogFile("error:" + ex, logCategory);
            }
            return licenseInfo;
        }

        /// <summary>
        /// This returns information about the license - the information displayed on the license tab.
        /// </summary>
        /// <returns></returns>
        public MEC.Configuration.Base.LicensingPageObj GetLicensePageInfo()
        {
            ILicensingService licenseService = null;
            MEC.Configuration.Base.LicensingPageObj licenseInfo = new MEC.Configuration.Base.LicensingPageObj();

            try
            {
                // A rejected stored key goes to the catch, which fills in only the key and the two
                // statuses and returns at once.
                licenseService = _licensingServiceFactory.GetLicenseService(globalProductId, GetLicenseKey());
            } catch (MailEssentials.Utilities.LicenseKeyServiceException)
            {
                licenseInfo.LicenseKey = string.Empty;

                // Not licensed
                licenseInfo.AntiSpamStatus = MEC.Configuration.Base.EngineLicenseStatus.InvalidKey;
                licenseInfo.EmailSecurityStatus = MEC.Configuration.Base.EngineLicenseStatus.InvalidKey;

                return licenseInfo;
            }

            // The key shown is the one the service reports, not the raw string passed to the
            // factory.
            licenseInfo.LicenseKey = licenseService.ProductKey;

            // Initial value - everything is fine. Process each 
            licenseInfo.AntiSpamStatus = MEC.Configuration.Base.EngineLicenseStatus.FullyLicensed;
            licenseInfo.EmailSecurityStatus = MEC.Configuration.Base.EngineLicenseStatus.FullyLicensed;

            // An expired grace period sets both engines to NotLicensed. Each edition case below
            // first checks for NotLicensed, so its whole block is skipped and both engines stay
            // NotLicensed whatever the edition.
            licenseInfo.IsGracePeriodExpired = licenseService.IsGracePeriodExpired;

            //override licensing values for grace period expired for evaluation applications
            if (licenseInfo.IsGracePeriodExpired)
            //If grace period is expired then licensing turns everything off.
            {
                // Not Licensed
                licenseInfo.AntiSpamStatus = MEC.Configuration.Base.EngineLicenseStatus.NotLicensed;
                licenseInfo.EmailSecurityStatus = MEC.Configuration.Base.EngineLicenseStatus.NotLicensed;
            }

            // The subscription, pardon, user-count and address fields are copied in every case,
            // even when the grace period has expired.
            licenseInfo.GracePeriodExpiryDate = licenseService.GracePeriodExpiryDate;
            licenseInfo.IsSubscribed = licenseService.IsSubscribed;
            licenseInfo.SubscriptionExpiry = licenseService.SubscriptionExpiry;
            licenseInfo.SubscriptionDaysLeft = licenseService.SubscriptionDaysLeft;

            licenseInfo.IsSubscriptionPardoned = licenseService.IsSubscriptionPardoned;
            licenseInfo.SubscriptionPardonExpiry = licenseService.SubscriptionPardonExpiry;
            licenseInfo.SubscriptionPardonDaysLeft = licenseService.SubscriptionPardonDaysLeft;
            licenseInfo.SubscriptionPardonPeriod = licenseService.SubscriptionPardonPeriod;
            licenseInfo.NumberOfCurrentUsers = licenseService.CurrentUsers;
            licenseInfo.NumberOfLicensedUsers = licenseService.LicensedUsers;
            licenseInfo.IsNumberOfUsersExceeded = licenseService.IsAboveUserLimit;
            // The buy address, evaluation address and nagware flag come from this class's own
            // getters, not from the license service.
            licenseInfo.BuyAddress = GetBuyWebAddress();
            licenseInfo.EvaluationAddress = GetEvalExtendWebAddressPath();
            licenseInfo.IsShowNagware = GetStatusNotifications();
            licenseInfo.IsNotForRetail = licenseService.IsNFR;

            // An edition value not matched by any case leaves LicenseType at its default and keeps
            // the statuses set above.
            switch (licenseService.ProductEdition)
            {
                case MailEssentials.Utilities.ProductEdition.AntiSpam:
                    // On an AntiSpam-only key the anti-spam engine is FullyLicensed. The
                    // email-security engine can only be in evaluation through the partial
                    // evaluation.
                    licenseInfo.LicenseType = MEC.Configuration.Base.LicenseType.AntiSpamOnly;

                    // AntiSpam is do not set
                    if (licenseInfo.AntiSpamStatus != MEC.Configuration.Base.EngineLicenseStatus.NotLicensed)
                    {
                        licenseInfo.IsWholeProductEvaluation = false;
                        licenseInfo.IsWholeProductEvaluationExtended = false;

                        licenseInfo.AntiSpamStatus = MEC.Configuration.Base.EngineLicenseStatus.FullyLicensed;
                        licenseInfo.AntiSpamEvaluationDays = int.MaxValue;

                        // Although the Antispam licensing module internally uses the product's partial evaluation to check for its evaluation, 
                        // we need to check whether it is unlicensed or not to determine its evaluation status (in this case whether AV is unlicensed
                        // so that Antispam is in evaluation).
                        if (licenseService.IsPartialEvaluation)
                        {
                            // Trace: with partial evaluation on and IsAntiMalwareUnlicensed true,
                            // AntiSpam stays FullyLicensed and EmailSecurity becomes
                            // EvaluationExpired. With it false, EmailSecurity is InEvaluation.
                            if (licenseService.IsAntiMalwareUnlicensed)
                                licenseInfo.EmailSecurityStatus = MEC.Configuration.Base.EngineLicenseStatus.EvaluationExpired;
                            else
                                licenseInfo.EmailSecurityStatus = MEC.Configuration.Base.EngineLicenseStatus.InEvaluation;

                            // The other engine's days left come from PartialEvaluationDaysLeft.
                            // EvaluationPeriod and ExpiryDate are the service's shared values.
                            licenseInfo.EmailSecurityEvaluationDays = licenseService.EvaluationPeriod;
                            licenseInfo.EmailSecurityEvaluationDaysLeft = licenseService.PartialEvaluationDaysLeft;
                            licenseInfo.EmailSecurityEvalDate = licenseService.ExpiryDate;
                        }
                        else
                        {
                            // Without a partial evaluation, the engine not covered by the key is
                            // simply NotLicensed.
                            licenseInfo.EmailSecurityStatus = MEC.Configuration.Base.EngineLicenseStatus.NotLicensed;
                        }

                        // This check comes last, so a lapsed, unpardoned subscription overrides
                        // the FullyLicensed set above. It changes only the licensed engine; the
                        // other engine's evaluation status stays as set.
                        if (!licenseService.IsSubscribed && !licenseService.IsSubscriptionPardoned)
                        {
                        // If expired subscription, we need to disable the engine as we won't be able to license it
                            licenseInfo.AntiSpamStatus = MEC.Configuration.Base.EngineLicenseStatus.NotLicensed;
                        }
                    }
                    
                    break;
                case MailEssentials.Utilities.ProductEdition.EmailSecurity:
                    // This mirrors the AntiSpam case with the roles swapped. The email-security
                    // engine is the licensed one, and the anti-spam engine's status depends on the
                    // partial evaluation.
                    licenseInfo.LicenseType = MEC.Configuration.Base.LicenseType.EmailSecurityOnly;

                    // AntiMalware is donot set
                    if (licenseInfo.EmailSecurityStatus != MEC.Configuration.Base.EngineLicenseStatus.NotLicensed)
                    {
                        licenseInfo.IsWholeProductEvaluation = false;
                        licenseInfo.IsWholeProductEvaluationExtended = false;
                        licenseInfo.EmailSecurityStatus = MEC.Configuration.Base.EngineLicenseStatus.FullyLicensed;
                        licenseInfo.EmailSecurityEvaluationDays = int.MaxValue;

                        if (licenseService.IsPartialEvaluation)
                        {
                            // Although the Anti-Malware licensing module internally uses the product's partial evaluation to check for its evaluation, 
                            // we need to check whether it is unlicensed or not to determine its evaluation status (in this case whether Antispam 
                            //is unlicensed so that AV is in evaluation).
                            if (licenseService.IsAntiSpamUnlicensed)
                                licenseInfo.AntiSpamStatus = MEC.Configuration.Base.EngineLicenseStatus.EvaluationExpired;
                            else
                                licenseInfo.AntiSpamStatus = MEC.Configuration.Base.EngineLicenseStatus.InEvaluation;

                            // As in the AntiSpam case, the days left come from the partial
                            // evaluation, while the period and date are the shared service values.
                            licenseInfo.AntiSpamEvaluationDays = licenseService.EvaluationPeriod;
                            licenseInfo.AntiSpamEvaluationDaysLeft = licenseService.PartialEvaluationDaysLeft;
                            licenseInfo.AntiSpamEvalDate = licenseService.ExpiryDate;
                        }
                        else
                        {
                            licenseInfo.AntiSpamStatus = MEC.Configuration.Base.EngineLicenseStatus.NotLicensed;
                        }

                        // The subscription check runs last and can only turn the email-security
                        // engine off, leaving the anti-spam evaluation status as set.
                        if (!licenseService.IsSubscribed && !licenseService.IsSubscriptionPardoned)
                        {
                            //If expired subscription, we need to disable the engine as we won't be able to license it
                            licenseInfo.EmailSecurityStatus = MEC.Configuration.Base.EngineLicenseStatus.NotLicensed;
                        }
                    }

                    break;
                case MailEssentials.Utilities.ProductEdition.Both:
                    // The block runs only when neither engine was turned off by the grace-period
                    // check above.
                    licenseInfo.LicenseType = MEC.Configuration.Base.LicenseType.BothAntiSpamEmailSecurity;

                    // Check if not set
                    if ((licenseInfo.AntiSpamStatus != MEC.Configuration.Base.EngineLicenseStatus.NotLicensed) &&
                        (licenseInfo.EmailSecurityStatus != MEC.Configuration.Base.EngineLicenseStatus.NotLicensed))
                    {
                        // A whole-product evaluation is judged by the evaluation state alone. The
                        // subscription test in the else branch never applies to it.
                        licenseInfo.IsWholeProductEvaluation = licenseService.IsEvaluation;
                        licenseInfo.IsWholeProductEvaluationExtended = licenseService.IsExtendedEvaluation;

                        if (licenseInfo.IsWholeProductEvaluation)
                        {
                            // Expired or not, both engines get the same evaluation status because
                            // the evaluation covers the whole product.
                            if (licenseService.IsEvaluationExpired)
                            {
                                // Fine - let's show the evaluation expired UI as we of the company are not barbarians :-)
                                licenseInfo.AntiSpamStatus = MEC.Configuration.Base.EngineLicenseStatus.EvaluationExpired;
                                licenseInfo.EmailSecurityStatus = MEC.Configuration.Base.EngineLicenseStatus.EvaluationExpired;
                            }
                            else
                            {
                                licenseInfo.AntiSpamStatus = MEC.Configuration.Base.EngineLicenseStatus.InEvaluation;
                                licenseInfo.EmailSecurityStatus = MEC.Configuration.Base.EngineLicenseStatus.InEvaluation;
                            }

                            // Both engines show identical figures taken from the full evaluation:
                            // EvaluationDaysLeft here, not PartialEvaluationDaysLeft.
                            licenseInfo.AntiSpamEvaluationDays = licenseService.EvaluationPeriod;
                            licenseInfo.AntiSpamEvaluationDaysLeft = licenseService.EvaluationDaysLeft;
                            licenseInfo.AntiSpamEvalDate = licenseService.ExpiryDate;
                            licenseInfo.EmailSecurityEvaluationDays = licenseService.EvaluationPeriod;
                            licenseInfo.EmailSecurityEvaluationDaysLeft = licenseService.EvaluationDaysLeft;
                            licenseInfo.EmailSecurityEvalDate = licenseService.ExpiryDate;
                        }
                        else
                        {
                            // On a bought key both engines turn on or off together. For example,
                            // IsSubscribed false with IsSubscriptionPardoned true still gives
                            // FullyLicensed, and only both false gives NotLicensed.
                            if (!licenseService.IsSubscribed && !licenseService.IsSubscriptionPardoned)
                            {
                                //If expired subscription, we need to disable the engine as we won't be able to license it
                                licenseInfo.AntiSpamStatus = MEC.Configuration.Base.EngineLicenseStatus.NotLicensed;
                                licenseInfo.EmailSecurityStatus = MEC.Configuration.Base.EngineLicenseStatus.NotLicensed;
                            }
                            else
                            {
                                // Full license
                                licenseInfo.AntiSpamStatus = MEC.Configuration.Base.EngineLicenseStatus.FullyLicensed;
                                licenseInfo.EmailSecurityStatus = MEC.Configuration.Base.EngineLicenseStatus.FullyLicensed;
                            }
                        }
                    }

                    break;
            }

            return licenseInfo;
        }

        /// <summary>
        /// Generic function to retrieve licensing properties.
        /// </summary>
        public T GetLicenseProperty<T>(MEC.Configuration.Base.LicenseProperty property)
        {
            // Each call builds a fresh service from the stored key. A rejected key's exception
            // from the factory reaches the caller, since nothing here catches it.
            ILicensingService licenseService = _licensingServiceFactory.GetLicenseService(globalProductId, GetLicenseKey());

            // Each value goes through Convert.ChangeType, so T must be a type the value converts
            // to. A number asked for as string gives its text, such as 25 giving "25". A
            // conversion that isn't possible throws InvalidCastException.
            switch(property)
            {
                case MEC.Configuration.Base.LicenseProperty.CurrentUsers:
                    return (T)Convert.ChangeType(licenseService.CurrentUsers, typeof(T));
                case (MEC.Configuration.Base.LicenseProperty.EvaluationDaysLeft):
                    return (T)Convert.ChangeType(licenseService.EvaluationDaysLeft, typeof(T));
                case (MEC.Configuration.Base.LicenseProperty.EvaluationPeriod):
                    return (T)Convert.ChangeType(licenseService.EvaluationPeriod, typeof(T));
                case (MEC.Configuration.Base.LicenseProperty.ExpiryDate):
                    return (T)Convert.ChangeType(licenseService.ExpiryDate, typeof(T));
                case (MEC.Configuration.Base.LicenseProperty.GracePeriodExpiryDate):
                    return (T)Convert.ChangeType(licenseService.GracePeriodExpiryDate, typeof(T));
                case (MEC.Configuration.Base.LicenseProperty.InstallDateTime):
                    return (T)Convert.ChangeType(licenseService.InstallDateTime, typeof(T));
                case (MEC.Configuration.Base.LicenseProperty.IsAboutToExpire):
                    return (T)Convert.ChangeType(licenseService.IsAboutToExpire, typeof(T));
                case (MEC.Configuration.Base.LicenseProperty.IsAboveUserLimit):
                    return (T)Convert.ChangeType(licenseService.IsAboveUserLimit, typeof(T));
                case (MEC.Configuration.Base.LicenseProperty.IsAntiMalwareUnlicensed):
                    return (T)Convert.ChangeType(licenseService.IsAntiMalwareUnlicensed, typeof(T));
                case (MEC.Configuration.Base.LicenseProperty.IsAntiSpamUnlicensed):
                    return (T)Convert.ChangeType(licenseService.IsAntiSpamUnlicensed, typeof(T));
                case (MEC.Configuration.Base.LicenseProperty.IsEvaluation):
                    return (T)Convert.ChangeType(licenseService.IsEvaluation, typeof(T));
                case (MEC.Configuration.Base.LicenseProperty.IsEvaluationExpired):
                    return (T)Convert.ChangeType(licenseService.IsEvaluationExpired, typeof(T));
                case (MEC.Configuration.Base.LicenseProperty.IsExtendedEvaluation):
                    return (T)Convert.ChangeType(licenseService.IsExtendedEvaluation, typeof(T));
                case (MEC.Configuration.Base.LicenseProperty.IsGracePeriodExpired):
                    return (T)Convert.ChangeType(licenseService.IsGracePeriodExpired, typeof(T));
                case (MEC.Configuration.Base.LicenseProperty.IsNFR):
                    return (T)Convert.ChangeType(licenseService.IsNFR, typeof(T));
                case (MEC.Configuration.Base.LicenseProperty.IsPartialEvaluation):
                    return (T)Convert.ChangeType(licenseService.IsPartialEvaluation, typeof(T));
                case (MEC.Configuration.Base.LicenseProperty.IsPartialEvaluationExpired):
                    return (T)Convert.ChangeType(licenseService.IsPartialEvaluationExpired, typeof(T));
                case (MEC.Configuration.Base.LicenseProperty.IsProductUnlicensed):
                    return (T)Convert.ChangeType(licenseService.IsProductUnlicensed, typeof(T));
                case (MEC.Configuration.Base.LicenseProperty.IsSubscribed):
                    return (T)Convert.ChangeType(licenseService.IsSubscribed, typeof(T));
                case (MEC.Configuration.Base.LicenseProperty.IsSubscriptionPardoned):
                    return (T)Convert.ChangeType(licenseService.IsSubscriptionPardoned, typeof(T));
                case (MEC.Configuration.Base.LicenseProperty.LastCountedTime):
                    return (T)Convert.ChangeType(licenseService.LastCountedTime, typeof(T));
                case (MEC.Configuration.Base.LicenseProperty.LicensedUsers):
                    return (T)Convert.ChangeType(licenseService.LicensedUsers, typeof(T));
                case (MEC.Configuration.Base.LicenseProperty.PartialEvaluationDaysLeft):
                    return (T)Convert.ChangeType(licenseService.PartialEvaluationDaysLeft, typeof(T));
                case (MEC.Configuration.Base.LicenseProperty.ProductEdition):
                    return (T)Convert.ChangeType(licenseService.ProductEdition, typeof(T));
                case (MEC.Configuration.Base.LicenseProperty.ProductId):
                    return (T)Convert.ChangeType(licenseService.ProductId, typeof(T));
                case (MEC.Configuration.Base.LicenseProperty.ProductKey):
                    return (T)Convert.ChangeType(licenseService.ProductKey, typeof(T));
                case (MEC.Configuration.Base.LicenseProperty.PurchasedDate):
                    return (T)Convert.ChangeType(licenseService.PurchasedDate, typeof(T));
                case (MEC.Configuration.Base.LicenseProperty.SubscriptionDaysLeft):
                    return (T)Convert.ChangeType(licenseService.SubscriptionDaysLeft, typeof(T));
                case (MEC.Configuration.Base.LicenseProperty.SubscriptionExpiry):
                    return (T)Convert.ChangeType(licenseService.SubscriptionExpiry, typeof(T));
                case (MEC.Configuration.Base.LicenseProperty.SubscriptionPardonDaysLeft):
                    return (T)Convert.ChangeType(licenseService.SubscriptionPardonDaysLeft, typeof(T));
                case (MEC.Configuration.Base.LicenseProperty.SubscriptionPardonExpiry):
                    return (T)Convert.ChangeType(licenseService.SubscriptionPardonExpiry, typeof(T));
                case (MEC.Configuration.Base.LicenseProperty.SubscriptionPardonPeriod):
                    return (T)Convert.ChangeType(licenseService.SubscriptionPardonPeriod, typeof(T));
                default:
                    // With a null value, Convert.ChangeType returns null for a reference type T
                    // and throws InvalidCastException for a value type T.
                    return (T)Convert.ChangeType(null, typeof(T));
            }
        }

        /// <summary>
        /// Unlike ValidateKey, this method lets a rejected key's exception reach the caller.
        /// Invalid is returned only for an edition none of the cases below match.
        /// </summary>
        public MEC.Configuration.Base.LicenseType GetLicenseType(string licenseKey)
        {
            // Check if it is has valid format
            ILicensingService licenseService = _licensingServiceFactory.GetLicenseService(globalProductId, licenseKey);

            // Execute runs against the given key before its edition is read, the same pair of
            // calls ValidateKey uses.
            licenseService.Execute(globalProductId, licenseKey);

            switch (licenseService.ProductEdition)
            {
                case MailEssentials.Utilities.ProductEdition.AntiSpam:
                    return Base.LicenseType.AntiSpamOnly;
                case MailEssentials.Utilities.ProductEdition.EmailSecurity:
                    return Base.LicenseType.EmailSecurityOnly;
                case MailEssentials.Utilities.ProductEdition.Both:
                    return Base.LicenseType.BothAntiSpamEmailSecurity;
                default:
                    return Base.LicenseType.Invalid;
            }

        }

        /// <summary>
        /// Sophos Engine is licensed
        /// </summary>
        /// <returns></returns>
        public bool SophosEnabled()
        {
            // Each engine check builds a service from the stored key and asks whether one flag is
            // set. The three checks differ only in the LicenseKeyFlags value passed.
            ILicensingService licenseService = _licensingServiceFactory.GetLicenseService(globalProductId, GetLicenseKey());

            return licenseService.CheckIfAVEngineLicensed(LicenseKeyFlags.SasIsLicensed);
        }

        /// <summary>
        /// AVI is licensed
        /// </summary>
        /// <returns></returns>
        public bool AviraEnabled()
        {
            ILicensingService licenseService = _licensingServiceFactory.GetLicenseService(globalProductId, GetLicenseKey());

            // Same pattern as the check above with the AvlIsLicensed flag; a rejected stored key
            // throws from the factory rather than returning false.
            return licenseService.CheckIfAVEngineLicensed(LicenseKeyFlags.AvlIsLicensed);
        }

        /// <summary>
        /// BitDefender is licensed
        /// </summary>
        /// <returns></returns>
        public bool BitDefenderEnabled()
        {
            ILicensingService licenseService = _licensingServiceFactory.GetLicenseService(globalProductId, GetLicenseKey());

            // Same pattern with the BdlIsLicensed flag, so any change to how engine licensing is
            // read must be made in all three checks.
            return licenseService.CheckIfAVEngineLicensed(LicenseKeyFlags.BdlIsLicensed);
        }

        private void LicenceStatusLog()
        {
            // The status timer's Elapsed handler is run at once, outside the timer, with null
            // sender and event args. That handler must work without either argument.
            licenseStatusTimer_Elapsed(null, null);
        }

        #endregion
        #endregion

    }
}
