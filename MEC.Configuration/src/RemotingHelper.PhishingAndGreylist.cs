/*
 * Reads and writes the anti-spam settings for the IP/DNS blocklist, phishing, greylisting, spam
 * signatures and directory harvesting in the configuration database over OLE DB, turning each
 * group of rows into one settings object and back. The Get methods open one connection and fill a
 * new object from EDT setting flags, update options, actions and the group's own tables. They log
 * failures instead of throwing; some then return null and others return a partly filled object.
 * The Set methods write the object back, often by deleting a table's rows and inserting the list
 * again, and then call WriteRefresh on the shared _antispamConfiguration to signal the change. The
 * blocklist path is different: it compares the incoming list by name with what LoadIPDNSBlockList
 * returns, then adds, updates or deletes rows one at a time, each on its own connection.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Diagnostics;
using System;
using ML.Remoting;
using MEC.Configuration.Base;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices;
using MEC.NotificationServices;
using MailEssentials.Logger;
using MEC.ConfigurationServices;


using MailEssentials.Utilities;


namespace MEC.Configuration
{
    public partial class RemotingHelper : MarshalByRefObject, IRemotingComponent, IRemotingHelper
    {
        #region IP/DNS Blocklist
		#region SetIPDNSBlocklistInfo
		/// <summary>
		/// Save
		/// </summary>
		/// <param name="ipDNSBlocklist">The IP/DNS blocklist information</param>
		public void SetIPDNSBlocklistInfo(IPDNSBlocklistObj ipDNSBlocklist)
		{
			string connectionString = null;
			connectionString = this.GetMEConfigConnString();
			using (OleDbConnection connection = new OleDbConnection(connectionString))
			{				
				// Open is outside the try, so a failure to connect reaches the caller instead of
				// being traced.
				connection.Open();

				try
				{
                    using (OleDbCommand command = connection.CreateCommand())
                    {
                        // The global enable flag goes into the [checkopenrelay] column of
                        // [antispam2]. The UPDATE has no WHERE, so every row of that table gets
                        // the same value. OLE DB binds ? placeholders by position, so the
                        // parameter name is only a label.
                        OleDbParameter param1 = command.CreateParameter();
                        param1.DbType = DbType.Int32;
                        param1.ParameterName = "@checkopenrelay";
                        // GetIntDBValue turns the bool into the integer form this column stores;
                        // LoadIPDNSBlockList reverses it with GetBooleanDBValue.
                        param1.Value = this.GetIntDBValue(ipDNSBlocklist.IsEnabled);

                        command.CommandText = "UPDATE [antispam2] SET [checkopenrelay] = ?";
                        command.Parameters.Add(param1);

                        command.ExecuteReader();
                    }

                    //update the IP/DNS Blocklist table in the DB
                    //with adding/deleting/updating new settings
                    List<IPDNS> ipDNSBlocklistFromRecord = this.LoadIPDNSBlockList();

                    // This is the add/update pass. If the stored list could not be read,
                    // LoadIPDNSBlockList returns an empty or partial list; every incoming entry it
                    // lacks is then treated as new and inserted, and none are deleted.
                    foreach (IPDNS eachIPDNSBlocklistInList in ipDNSBlocklist.IPDNSs)
                    {                                                                        //find out what needs to be updated or added, we look for a matched item in the record list,
                        bool isFound = false;
                        foreach (IPDNS eachIPDNSFromDB in ipDNSBlocklistFromRecord)
                        {
                            // Names are compared after ToLower on both sides, so 'Zen' and 'zen'
                            // count as the same entry. A stored entry and an incoming entry must
                            // both have a non-null Name for this comparison.
                            if (eachIPDNSFromDB.Name.ToLower() == eachIPDNSBlocklistInList.Name.ToLower())
                            {
                                //if found a matching RBL
                                isFound = true;
                                // The stored id is copied onto the incoming object so UpdateIPDNS
                                // can find the row by [id]. As a result, the caller's incoming
                                // objects are changed in place.
                                eachIPDNSBlocklistInList.Id = eachIPDNSFromDB.Id;

                                //check if this rule has been changed
                                if ((eachIPDNSFromDB.Status== eachIPDNSBlocklistInList.Status)
                                    && (eachIPDNSFromDB.Priority == eachIPDNSBlocklistInList.Priority))
                                {
                                    // Status and priority are unchanged, so nothing is written.
                                    // The search stops at the first name match, which is the
                                    // lowest-priority-number row because the stored list is
                                    // ordered by priority.
                                    break;
                                }
                                else
                                {
                                    // Status or priority differ (for example, stored priority 1
                                    // and incoming 3), so enabled and priority are rewritten under
                                    // the stored id. The name is not written, so a change that
                                    // only alters letter case keeps the stored spelling.
                                    this.UpdateIPDNS(eachIPDNSBlocklistInList);
                                    break;
                                }
                            }
                            else
                            {
                                //not relavent rule, continue to find a matched one.
                                continue;
                            }
                        } //foreach

                        // No stored entry has this name, so a new row is inserted. The incoming
                        // object's Id is not updated afterwards, because AddIPDNS does not read
                        // back the id the database assigns.
                        if (!isFound)
                        {
                            //if not found a matching one (its a new one), then we add it.
                            this.AddIPDNS(eachIPDNSBlocklistInList);
                        }
                    } //end of adding and updating


                    //Below is to find out what needs to be delete, we look for an matched item in the updated list, if not found, it should be deleted
                    foreach (IPDNS eachIPDNSFromDB in ipDNSBlocklistFromRecord)
                    {                                                                   
                        // This is the delete pass. A stored entry survives only if some incoming
                        // entry has the same name, again ignoring case.
                        bool isFound = false;
                        foreach (IPDNS eachIPDNSBlocklistInList in ipDNSBlocklist.IPDNSs)
                        {
                            if (eachIPDNSFromDB.Name.ToLower() == eachIPDNSBlocklistInList.Name.ToLower())
                            {                        
                                isFound = true;
                                break;
                            }
                            else
                            {
                                //not relavent rule, continue to find a matched one.
                                continue;
                            }
                        }

                        // Worked example: stored 'a' and 'b' with incoming 'b' and 'c' gives an
                        // update check for 'b', an insert for 'c' in the first pass, and here a
                        // delete of 'a' by its stored id.
                        if (!isFound)
                        {
                            //if not found a matching one (it was removed), then we delete it.
                            this.DeleteIPDNS(eachIPDNSFromDB.Id);
                        }

                    } //end of deleting

					// save the actions Monitor, Log, Delay, quarantine, delate
                    this.SaveActions(ipDNSBlocklist.Actions, "dnsbl", connection);

					//send a refresh signal
                    _antispamConfiguration.WriteRefresh();

				}//try
				catch (Exception ex)
				{
					// Errors after the first UPDATE are only traced. Nothing wraps these steps in
					// a transaction, so the adds, updates and deletes already made stay in the
					// database.
					Trace.WriteLine("Error: SetIPDNSBlocklistInfo - " + ex, logCategory);
				}
				finally
				{
					// The using block disposes the connection as well; closing it twice is
					// harmless.
					connection.Close();
				}

			}// using conneciton
		}

        /// <summary>
        /// Writes the enabled flag and priority of one blocklist row, found by the Id the caller
        /// copied from the stored list. Status.enable maps to true and any other status to false
        /// before GetIntDBValue converts it. Unlike AddIPDNS and DeleteIPDNS, it does not call
        /// WriteRefresh; SetIPDNSBlocklistInfo sends one at its end.
        /// </summary>
        private void UpdateIPDNS(IPDNS updatedIpDNS)
        {
            string connectionString = null;
            connectionString = this.GetMEConfigConnString();
            // Each helper opens its own connection, so while SetIPDNSBlocklistInfo runs, its own
            // connection and the helper's are open at the same time.
            using (OleDbConnection connection = new OleDbConnection(connectionString))
            {
                connection.Open();

                try
                {
                    bool isEnabled = false;
                    if (updatedIpDNS.Status == Status.enable)
                    {
                        isEnabled = true;
                    }

                    using (OleDbCommand command = connection.CreateCommand())
                    {
                        OleDbParameter param1 = command.CreateParameter();
                        param1.DbType = DbType.Int32;
                        param1.ParameterName = "@enabled";
                        param1.Value = this.GetIntDBValue(isEnabled); ;

                        OleDbParameter param2 = command.CreateParameter();
                        param2.DbType = DbType.Int32;
                        param2.ParameterName = "@priority";
                        param2.Value = updatedIpDNS.Priority;

                        OleDbParameter param3 = command.CreateParameter();
                        param3.DbType = DbType.Int32;
                        param3.ParameterName = "@id";
                        param3.Value = updatedIpDNS.Id;

                        // Parameters are added in the order enabled, priority, id to match the
                        // three positional ? marks; adding them in another order would write the
                        // id into [priority] or the priority into the WHERE.
                        command.CommandText = "UPDATE [antispam2_openrelay] SET [enabled] = ?, [priority] = ? WHERE [id] = ?";
                        command.Parameters.Add(param1);
                        command.Parameters.Add(param2);
                        command.Parameters.Add(param3);
                        // An Id that matches no row updates nothing and raises no error.
                        command.ExecuteNonQuery();
                    }

                }//try
                catch (Exception ex)
                {
                    Trace.WriteLine("Error: UpdateIPDNS - " + ex, logCategory);
                }
                finally
                {
                    connection.Close();
                }

            }// using conneciton

        }

        /// <summary>
        /// Removes one blocklist row by id and signals a refresh. An id with no matching row
        /// deletes nothing and raises no error. Failures after the connection opens are traced, not
        /// thrown.
        /// </summary>
        public void DeleteIPDNS(int id)
        {
            string connectionString = null;
            connectionString = this.GetMEConfigConnString();
            using (OleDbConnection connection = new OleDbConnection(connectionString))
            {
                connection.Open();

                try
                {
                    using (OleDbCommand command = connection.CreateCommand())
                    {
                        OleDbParameter param1 = command.CreateParameter();
                        param1.DbType = DbType.Int32;
                        param1.ParameterName = "@id";
                        param1.Value = id;

                        // The id is bound as the single positional parameter, so the id value
                        // never becomes part of the SQL text.
                        command.CommandText = "DELETE FROM [antispam2_openrelay] WHERE [id] = ?";
                        command.Parameters.Add(param1);
                        command.ExecuteNonQuery();


                    }

                    // The refresh is sent after each single delete, so SetIPDNSBlocklistInfo can
                    // trigger several refreshes in one save.
                    _antispamConfiguration.WriteRefresh();
                }//try
                catch (Exception ex)
                {
                    Trace.WriteLine("Error: DeleteIPDNS - " + ex, logCategory);
                }
                finally
                {
                    connection.Close();
                }

            }// using conneciton

        }

        /// <summary>
        /// Reads every blocklist row in ascending priority order. An error after the connection
        /// opens is traced, and whatever had been collected so far, possibly nothing, is returned.
        /// A caller therefore cannot tell a failed read from an empty table.
        /// </summary>
        public List<IPDNS> LoadIPDNSBlockList()
        {
            List<IPDNS> ipDNSBlocklist = new List<IPDNS>();
            string connectionString = null;
            connectionString = this.GetMEConfigConnString();
            using (OleDbConnection connection = new OleDbConnection(connectionString))
            {
                connection.Open();

                try
                {
                    string query = "SELECT [id], [entry], [enabled], [priority] FROM [antispam2_openrelay] ORDER BY [priority] ASC";

                    using (OleDbCommand command = connection.CreateCommand())
                    {
                        command.CommandText = query;
                        using (OleDbDataReader records = command.ExecuteReader())
                        {
                            while (records.Read())
                            {
                                IPDNS eachIPDNS = new IPDNS();
                                eachIPDNS.Id = Convert.ToInt32(records["id"]);
                                eachIPDNS.Name = Convert.ToString(records["entry"]);

                                // The stored integer goes through GetBooleanDBValue and then
                                // becomes Status.enable or Status.disable; the save paths turn
                                // that status back into an integer.
                                bool isEnabled = this.GetBooleanDBValue(Convert.ToInt32(records["enabled"]));
                                if (isEnabled)
                                {
                                    eachIPDNS.Status = Status.enable;
                                }
                                else
                                {
                                    eachIPDNS.Status = Status.disable;
                                }

                                // Priority is copied as stored; the list order comes from the
                                // ORDER BY, not from sorting here.
                                eachIPDNS.Priority = Convert.ToInt32(records["priority"]);

                                ipDNSBlocklist.Add(eachIPDNS);
                            }
                        }
                    }
                }//try
                catch (Exception ex)
                {
                    Trace.WriteLine("Error: LoadIPDNSBlockList - " + ex, logCategory);
                }
                finally
                {
                    connection.Close();
                }

            }// using conneciton

            return ipDNSBlocklist;
        }

        /// <summary>
        /// Inserts one blocklist row with name, enabled flag and priority, leaving [id] to the
        /// database, and then signals a refresh. It performs no duplicate check;
        /// SetIPDNSBlocklistInfo calls it only for names it did not find in the stored list.
        /// </summary>
        private void AddIPDNS(IPDNS ipDNS)
        {
            string connectionString = null;
            connectionString = this.GetMEConfigConnString();
            using (OleDbConnection connection = new OleDbConnection(connectionString))
            {
                connection.Open();

                try
                {
                    bool isEnabled = false;
                    if (ipDNS.Status == Status.enable)
                    {
                        isEnabled = true;
                    }

                    using (OleDbCommand command = connection.CreateCommand())
                    {
                        OleDbParameter param1 = command.CreateParameter();
                        param1.DbType = DbType.String;
                        param1.ParameterName = "@entry";
                        param1.Value = ipDNS.Name;

                        OleDbParameter param2 = command.CreateParameter();
                        param2.DbType = DbType.Int32;
                        param2.ParameterName = "@enabled";
                        param2.Value = this.GetIntDBValue(isEnabled);

                        OleDbParameter param3 = command.CreateParameter();
                        param3.DbType = DbType.Int32;
                        param3.ParameterName = "@priority";
                        param3.Value = ipDNS.Priority;

                        // The column order entry, enabled, priority matches the order in which
                        // param1 to param3 are added.
                        command.CommandText = "INSERT INTO [antispam2_openrelay] ([entry], [enabled], [priority]) VALUES (?, ?, ?) ";
                        command.Parameters.Add(param1);
                        command.Parameters.Add(param2);
                        command.Parameters.Add(param3);
                        command.ExecuteNonQuery();
                    }

                 
                    _antispamConfiguration.WriteRefresh();
                }//try
                catch (Exception ex)
                {
                    Trace.WriteLine("Error: AddIPDNS - " + ex, logCategory);
                }
                finally
                {
                    connection.Close();
                }

            }// using conneciton

        }
		#endregion
        #endregion

        #region Phishing Protection
        /// <summary>
        /// Get Phishing Information
        /// </summary>
        /// <returns>The phishing information</returns>
        public PhishingObj GetPhishingInfo()
        {
            // The object is returned only if every read succeeds. Any exception, including one
            // from Open, makes the method log it and return null.
            PhishingObj phishing = new PhishingObj();
            try
            {
                //Check if we got a connection to the ME Config Database (works with attachments)
                string connectionString = null;
                connectionString = this.GetMEConfigConnString();

                using (OleDbConnection connection = new OleDbConnection(connectionString))
                {
                    try
                    {
                        //Open for read-write access
                        connection.Open();

                       
                        // The enable flags come from the EDT settings named purbl and
                        // phishing_keywords. SetPhishingInfo writes the same names, so the two
                        // methods must use matching keys.
                        phishing.IsEnabled = this.GetEDTSetting("purbl",connection);
                        phishing.IsCheckForKeywords = this.GetEDTSetting("phishing_keywords", connection);

                        // Update options are kept under auantiphish2, the same key SetPhishingInfo
                        // passes to SaveUpdates.
                        phishing.Updates = this.GetUpdates("auantiphish2", connection);
                        
                        // Get actions on Phishing Mail
                        phishing.Actions = GetActions("purbl", connection);

                        //Get phishing keywords 
                        string query = "SELECT [entry] FROM [phishing_keywords]";

                        using (OleDbCommand command = connection.CreateCommand())
                        {
                            command.CommandText = query;
                            using (OleDbDataReader records = command.ExecuteReader())
                            {
                                while (records.Read())
                                {
                                    // Each stored keyword is appended to phishing.Keywords. No
                                    // ORDER BY is given, so the order is whatever the database
                                    // returns.
                                    phishing.Keywords.Add(Convert.ToString(records["entry"]));
                                }
                            }
                        }

                        //check license status

                        if (this.IsAntiPhishingAndSpamRazerLicensed())
                        {
                            // The first license status comes from
                            // IsAntiPhishingAndSpamRazerLicensed, which is true only for an active
                            // or pardoned subscription where anti-spam is not unlicensed.
                            phishing.LicenseStatus = LicensingStatus.licensed;
                        }
                        else
                        {
                            phishing.LicenseStatus = LicensingStatus.unlicensed;
                        }

                        LicensingPageObj licensingPageObj = this.GetLicensePageInfo();
                        // The anti-spam status from the license page then replaces that first
                        // value for each of the four listed statuses. Any other status leaves the
                        // first value in place.
                        switch (licensingPageObj.AntiSpamStatus)
                        {
                            case EngineLicenseStatus.not_licensed:
                                phishing.LicenseStatus = LicensingStatus.unlicensed;
                                break;
                            case EngineLicenseStatus.licensed:
                                phishing.LicenseStatus = LicensingStatus.unlicensed;
                                break;
                            case EngineLicenseStatus.not_subscribed:
                                phishing.LicenseStatus = LicensingStatus.notSubscribed;
                                break;
                            case EngineLicenseStatus.subscribed:
                                phishing.LicenseStatus = LicensingStatus.subscribed;
                                break;
                        }//switch


                        // Returning inside the try still runs the finally, so the connection is
                        // closed before the caller receives the object.
                        return phishing;
                    }//try
                    catch (Exception ex)
                    {
                        this.WriteToLogFile("Error: GetPhishingInfo() - " + ex);
                    }
                    finally
                    {
                        connection.Close();
                    }
                }// using conneciton
                // This point is reached only after the inner catch has logged an error.
                return null;
            } //try
            catch (Exception ex)
            {
                // This catches failures outside the inner try, such as reading the connection
                // string or constructing the connection.
                this.WriteToLogFile("Error: GetPhishingInfo() - " + ex.ToString());
            }
            return null;
        }

        /// <summary>
        /// Set Phishing Information
        /// </summary>
        /// <param name="phishing">Phishing information</param>
        public void SetPhishingInfo(PhishingObj phishing)
        {
            //Check if we got a connection to the ME Config Database (works with attachments)
            string connectionString = null;
            connectionString = this.GetMEConfigConnString();

            using (OleDbConnection connection = new OleDbConnection(connectionString))
            {
                //Open for read-write access
                connection.Open();

                // Flags, update options and actions are each written by the shared helpers on this
                // one connection, without a transaction. An error part-way through leaves the
                // earlier writes in place.
                try
                {
                    // Update the EDT settings
                    this.SetEDTSetting(phishing.IsEnabled, "purbl", connection);

                    this.SetEDTSetting(phishing.IsCheckForKeywords, "phishing_keywords", connection);

                    // Save Updates
                    this.SaveUpdates(phishing.Updates, "auantiphish2", connection);

                    // Save Actions
                    this.SaveActions(phishing.Actions, "purbl", connection);

                    //Update the phishing keywords
                    ImportStatusObj status = this.GetImportStatus(ItemInProgress.Phising);
                    // Keywords are replaced only when the phishing import status reads
                    // false_import_in_progress. For any other status the stored keywords are left
                    // unchanged, while the flags, updates and actions above are still saved.
                    if (status.CurrentStatus == ImportStatus.false_import_in_progress)
                    {
                        using (OleDbCommand command = connection.CreateCommand())
                        {
                            // delete all existing entries
                            command.CommandText = "DELETE FROM [phishing_keywords];";
                            // Replacement means deleting all rows and then inserting each keyword.
                            // An empty Keywords list leaves the table empty, and duplicate
                            // keywords are inserted as given.
                            command.ExecuteNonQuery();
                        }

                        // Each keyword gets its own command and is bound as a parameter, so quotes
                        // in a keyword do not affect the SQL.
                        foreach (string eachKeyword in phishing.Keywords)
                        {
                            using (OleDbCommand command = connection.CreateCommand())
                            {
                                OleDbParameter param1 = command.CreateParameter();
                                param1.DbType = DbType.String;
                                param1.ParameterName = "@entry";
                                param1.Value = eachKeyword;

                                command.CommandText = "INSERT INTO phishing_keywords ([entry]) VALUES(?);";
                                command.Parameters.Add(param1);
                                command.ExecuteNonQuery();
                            }                            
                        }// foreach
                    }

                    // The refresh is sent whether or not the keyword list was rewritten.
                    _antispamConfiguration.WriteRefresh();
                }//try
                catch (Exception ex)
                {
                    Trace.WriteLine("Error: SetPhishingInfo - " + ex, logCategory);
                }
                finally
                {
                    connection.Close();
                }

            }// using conneciton
        }

        /// <summary>
        /// Adds one keyword on the caller's already open connection, but only if no row has an
        /// equal [entry]. It returns true when it inserted the keyword and false when the keyword
        /// was already present. Example: saving 'invoice' twice inserts one row and returns true,
        /// then false. If the count cannot be parsed, keywordExist stays 0 and the keyword is
        /// inserted.
        /// </summary>
        private bool SavePhisingKeywordToDb(string keyword, OleDbConnection connection)
        {
            Int32 keywordExist = 0;
            using (OleDbCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT Count(*) FROM phishing_keywords WHERE [entry] = ?;";
                OleDbParameter paramEntryParam = new OleDbParameter("@entry", keyword);
                command.Parameters.Add(paramEntryParam);
                var result = command.ExecuteScalar();
                Int32.TryParse(result.ToString(), out keywordExist);
            }
            
            if (keywordExist == 0)
            {
                 using (OleDbCommand command = connection.CreateCommand())
                 {
                    OleDbParameter param1 = command.CreateParameter();
                    param1.DbType = DbType.String;
                    param1.ParameterName = "@entry";
                    param1.Value = keyword;

                    command.CommandText = "INSERT INTO phishing_keywords ([entry]) VALUES(?);";
                    command.Parameters.Add(param1);
                    command.ExecuteNonQuery();
                 }
                return true;
            } 
            else
            {
                return false;
            }
        }		

		/// <summary>
        /// Update Phishing
		/// </summary>
		public void UpdatePhishing()
		{
			//trigger the APupdate helper to start updating the phishing
            APUPDHLP_TriggerUpdate();
		}
        #endregion

        #region Greylisting
        /// <summary>
        /// Get Greylist Information
        /// </summary>
        /// <returns>The greylist information</returns>        
        public GreylistObj GetGreylistInfo()
        {
            // An error while reading is logged and the object is still returned with whatever had
            // been filled. This differs from GetPhishingInfo. Null comes back only when the
            // connection string or the connection object cannot be set up.
            GreylistObj greylist = new GreylistObj();
            try
            {
                // Check if we got a connection to the ME Config Database (works with attachments)
                string connectionString = null;
                connectionString = this.GetMEConfigConnString();

                using (OleDbConnection connection = new OleDbConnection(connectionString))
                {
                    try
                    {
                        // Open for read-write access
                        connection.Open();

                       
                        // The enable flag is the EDT setting 'greylist', while actions are stored
                        // under 'greylisting'. SetGreylistInfo uses the same two keys.
                        greylist.IsEnabled = this.GetEDTSetting("greylist", connection);

                        // Get actions when a spam mail is detected
                        greylist.Actions = GetActions("greylisting", connection);


                        string query1 = "SELECT [UseIPWhitelist], [UseEmailWhitelist] FROM [greylisting]";

                        using (OleDbCommand command = connection.CreateCommand())
                        {
                            command.CommandText = query1;
                            using (OleDbDataReader records = command.ExecuteReader())
                            {
                                // Only the first row of [greylisting] is read. If the table has no
                                // row, both exclusion switches keep the values the new object
                                // starts with.
                                if (records.Read())
                                {
                                    greylist.IsIPExlude = this.GetBooleanDBValue(Convert.ToInt32(records["UseIPWhitelist"]));

                                    greylist.IsEmailExlude = this.GetBooleanDBValue(Convert.ToInt32(records["UseEmailWhitelist"]));
                                    
                                }
                            }
                        }

                        string query2 = "SELECT [Type], [String] FROM [greylisting_exclusions]";

                        using (OleDbCommand command = connection.CreateCommand())
                        {
                            command.CommandText = query2;
                            using (OleDbDataReader records = command.ExecuteReader())
                            {
                                while (records.Read())
                                {
                                    int Type = Convert.ToInt32(records["Type"]);
                                    string String = Convert.ToString(records["String"]);

                                    // Rows whose Type is not 0, 1 or 2 match no case and are
                                    // dropped without a log entry. SetGreylistInfo writes these
                                    // same codes.
                                    switch (Type)
                                    {
                                        case 0:
                                            //for ip exclusion
                                            greylist.IpExclusions.Add(new GreyListExclusion(Convert.ToString(records["String"])));
                                            break;
                                        case 1:
                                            //for sender
                                            greylist.EmailExclusions.Add(new GreyListExclusion(Convert.ToString(records["String"]), GreyListExclusionDirection.sender));
                                            break;
                                        case 2:
                                            //for recipient 
                                            greylist.EmailExclusions.Add(new GreyListExclusion(Convert.ToString(records["String"]), GreyListExclusionDirection.recipient));
                                            break;
                                    }
                                  
                                }
                            }
                        } //end of reading greylist_exclusion table
                    }//try
                    catch (Exception ex)
                    {
                        // Trace.Write is used here, so no line break follows the message, unlike
                        // the WriteLine calls elsewhere.
                        Trace.Write("Error: GetGreylistInfo() - " + ex.ToString(), logCategory);
                    }
                    finally
                    {
                        connection.Close();
                    }
                }// using conneciton
                return greylist;
            } //try
            catch (Exception ex)
            {
                Trace.Write("Error: GetGreylistInfo() - " + ex.ToString(), logCategory);
            }
            return null;
        }

        /// <summary>
        /// Set Greylist Informatioin
        /// </summary>
        /// <param name="greylist">Greylist information</param>
        public void SetGreylistInfo(GreylistObj greylist)
        {
            // Check if we got a connection to the ME Config Database (works with attachments)
            string connectionString = null;
            connectionString = this.GetMEConfigConnString();

            using (OleDbConnection connection = new OleDbConnection(connectionString))
            {
                //Open for read-write access
                connection.Open();

                try
                {
                    // Update the EDT settings
                    this.SetEDTSetting(greylist.IsEnabled, "greylist", connection);

                    // Save Actions
                    this.SaveActions(greylist.Actions, "greylisting", connection, true);

                    // Both whitelist switches are written with no WHERE clause, so every row of
                    // [greylisting] receives them; GetGreylistInfo reads back only the first row.
                    using (OleDbCommand command = connection.CreateCommand())
                    {
                        OleDbParameter param1 = command.CreateParameter();
                        param1.DbType = DbType.Int32;
                        param1.ParameterName = "@UseIPWhitelist";
                        param1.Value = this.GetIntDBValue(greylist.IsIPExlude);

                        OleDbParameter param2 = command.CreateParameter();
                        param2.DbType = DbType.Int32;
                        param2.ParameterName = "@UseEmailWhitelist";
                        param2.Value = this.GetIntDBValue(greylist.IsEmailExlude);

                        command.CommandText = "UPDATE [greylisting] SET [UseIPWhitelist] = ?, [UseEmailWhitelist] = ?;";

                        command.Parameters.Add(param1);
                        command.Parameters.Add(param2);
                        command.ExecuteNonQuery();
                    }

                    // All exclusions are deleted and then rewritten from the two lists. An
                    // exclusion missing from the object is removed, and an empty list clears that
                    // kind of exclusion. No transaction joins the delete and the inserts, so a
                    // failure part-way keeps only the rows inserted before it.
                    using (OleDbCommand command = connection.CreateCommand())
                    {
                        string commandText = @"DELETE FROM [greylisting_exclusions];";
                        command.CommandText = commandText;
                        command.ExecuteNonQuery();
                    }

                    //save the IP exclusions
                    foreach (GreyListExclusion eachIPExclusion in greylist.IpExclusions)
                    {
                        using (OleDbCommand command = connection.CreateCommand())
                        {
                            OleDbParameter param1 = command.CreateParameter();
                            param1.DbType = DbType.Int32;
                            param1.ParameterName = "@Type";
                            param1.Value = 0;      //for ip exclusion

                            OleDbParameter param2 = command.CreateParameter();
                            param2.DbType = DbType.String;
                            param2.ParameterName = "@String";
                            param2.Value = eachIPExclusion.Exclusion;

                            command.CommandText = "INSERT INTO [greylisting_exclusions] ([Type], [String]) VALUES(?, ?);";
                            command.Parameters.Add(param1);
                            command.Parameters.Add(param2);
                            command.ExecuteNonQuery();
                        }
                    }


                    //save the Email exclusions
                    foreach (GreyListExclusion eachEmailExclusion in greylist.EmailExclusions)
                    {
                        // The exclusion type starts at 0; the switch sets 2 for a recipient and 1
                        // for a sender. These are the codes GetGreylistInfo decodes.
                        int exclusionType = 0;
                        switch (eachEmailExclusion.GreyListExclusionDirection)
                        {
                            case GreyListExclusionDirection.recipient:
                                exclusionType = 2;
                                break;

                            case GreyListExclusionDirection.sender:
                                exclusionType = 1;
                                break;
                        }


                        using (OleDbCommand command = connection.CreateCommand())
                        {
                            OleDbParameter param1 = command.CreateParameter();
                            param1.DbType = DbType.Int32;
                            param1.ParameterName = "@Type";
                            param1.Value = exclusionType;

                            OleDbParameter param2 = command.CreateParameter();
                            param2.DbType = DbType.String;
                            param2.ParameterName = "@String";
                            param2.Value = eachEmailExclusion.Exclusion;

                            command.CommandText = "INSERT INTO [greylisting_exclusions] ([Type], [String]) VALUES(?, ?);"; 
                            command.Parameters.Add(param1);
                            command.Parameters.Add(param2);
                            command.ExecuteNonQuery();
                        }
                    }


                    // The refresh is sent only when every write above succeeded; otherwise the
                    // catch skips it.
                    _antispamConfiguration.WriteRefresh();
                }//try
                catch (Exception ex)
                {
                    Trace.WriteLine("Error: SetGreylistInfo - " + ex, logCategory);
                }
                finally
                {
                    connection.Close();
                }

            }// using conneciton

        }
        #endregion


        #region SPAM Signature
        /// <summary>
        /// Get SPAM Signatures Information
        /// </summary>
        /// <returns>The spamRazer info</returns>   
        public SpamRazerObj GetSpamRazerInfo()
        {
            // This method has no inner try. Any failure, including Open, goes to the outer catch,
            // is traced and yields null. The using block still disposes the connection.
            SpamRazerObj spamRazer = new SpamRazerObj();
            try
            {
                //Check if we got a connection to the ME Config Database (works with attachments)
                string connectionString = null;
                connectionString = this.GetMEConfigConnString();

                using (OleDbConnection connection = new OleDbConnection(connectionString))
                {
                    //Open for read-write access
                    connection.Open();

                    // There are two EDT flags: 'spamscore' for the engine and 'spamscorespf' for
                    // its SPF check. Update options are read under both 'spamscore' and
                    // 'spamscoresettings'.
                    spamRazer.IsEnabled = this.GetEDTSetting("spamscore",connection);
                    spamRazer.IsSPFEnabled = this.GetEDTSetting("spamscorespf",connection);

                    spamRazer.Updates = this.GetUpdates("spamscore", connection);
                    spamRazer.SpamscoresettingsUpdates = this.GetUpdates("spamscoresettings", connection);

                    // Get actions for the Spam Razer
                    spamRazer.Actions = GetActions("spamscore", connection);

                    //check license status
                    if (this.IsAntiPhishingAndSpamRazerLicensed())
                    {
                        spamRazer.LicenseStatus = LicensingStatus.licensed;
                    }
                    else
                    {
                        spamRazer.LicenseStatus = LicensingStatus.unlicensed;
                    }

                    // This is the same two-step license status as in GetPhishingInfo. The license
                    // page's anti-spam status replaces the first value for each listed case.
                    LicensingPageObj licensingPageObj = this.GetLicensePageInfo();
                    switch (licensingPageObj.AntiSpamStatus)
                    {
                        case EngineLicenseStatus.not_licensed:
                            spamRazer.LicenseStatus = LicensingStatus.unlicensed;
                            break;
                        case EngineLicenseStatus.licensed:
                            spamRazer.LicenseStatus = LicensingStatus.unlicensed;
                            break;
                        case EngineLicenseStatus.not_subscribed:
                            spamRazer.LicenseStatus = LicensingStatus.notSubscribed;
                            break;
                        case EngineLicenseStatus.subscribed:
                            spamRazer.LicenseStatus = LicensingStatus.subscribed;
                            break;
                    }//switch

                    // Returning inside the using block disposes the connection before the object
                    // reaches the caller.
                    return spamRazer;
                }// using conneciton

            } //try
            catch (Exception ex)
            {
                Trace.WriteLine("Error: GetSpamRazerInfo() - " + ex.ToString(), logCategory);
            }
            return null;
        }

        /// <summary>
        /// Set SPAM Signature Information
        /// </summary>
        /// <param name="spamRazer">The spamrazer information</param>
        public void SetSpamRazerInfo(SpamRazerObj spamRazer)
        {
            //Check if we got a connection to the ME Config Database (works with attachments)
            string connectionString = null;
            connectionString = this.GetMEConfigConnString();
            // Up to three attempts are made, each with a new connection and transaction. Example:
            // an OleDbException on attempt 1 rolls back and retries; success on attempt 2 commits
            // and exits. Any other exception type sets isRetry to false, so the loop stops after
            // that attempt.
            int maxTries = 3;
            bool isRetry = true;
            int retryCounter = 0;

            while (retryCounter < maxTries && isRetry)
            {
                // Open comes before the try, so an exception from it leaves the method at once,
                // with no retry and no log entry here.
                using (OleDbConnection connection = new OleDbConnection(connectionString))
                {
                    //Open for read-write access
                    connection.Open();
                    // A single ReadCommitted transaction is passed to every helper, so the flags,
                    // updates and actions are committed together or rolled back together.
                    using (OleDbTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
                    {
                        try
                        {
                            // Update the EDT settings
                            this.SetEDTSetting(spamRazer.IsEnabled, "spamscore", connection, transaction);
                            this.SetEDTSetting(spamRazer.IsSPFEnabled, "spamscorespf", connection, transaction);

                            // Save Updates
                            this.SaveUpdates(spamRazer.Updates, "spamscore", connection,transaction);
                            this.SaveUpdates(spamRazer.SpamscoresettingsUpdates, "spamscoresettings", connection, transaction);

                            // Save Actions
                            this.SaveActions(spamRazer.Actions, "spamscore", connection, false, transaction);

                            //ensure we commit everything or nothing
                            transaction.Commit();
                            // isRetry is cleared so the loop condition would also end the loop;
                            // the break then skips the counter increment.
                            isRetry = false;

                            // A refresh is sent only after a successful commit, never after an
                            // attempt that was rolled back.
                            _antispamConfiguration.WriteRefresh();
                            break;
                        }//try
                        catch (Exception ex)
                        {
                            this.WriteToLogFile("Error: SetSpamRazerInfo - " + ex);
                            transaction.Rollback();

                            // Only OleDbException leads to another attempt. After the last failed
                            // attempt the method returns without throwing and without sending a
                            // refresh.
                            isRetry= ex is OleDbException;
                        }
                        finally
                        {
                            // The connection is closed before the transaction's using block
                            // disposes it; the next attempt opens a new connection.
                            connection.Close();
                        }
                    }
                }// using conneciton
                // The counter rises only after a failed attempt, because success leaves the loop
                // through the break.
                retryCounter++;
            }//while
        }
       

        /// <summary>
        /// Update Spam Razer
        /// </summary>
        public void UpdateSpamRazer()
        {
            TriggerUpdate();
        }
        #endregion

        #region Utility functions
        /// <summary>
        /// Returns true only when the license service, built from globalProductId and the stored
        /// license key, reports an active or pardoned subscription and does not report anti-spam as
        /// unlicensed. Example: subscribed but anti-spam unlicensed gives false, and a lapsed,
        /// unpardoned subscription gives false whatever the anti-spam flag says.
        /// </summary>
        public bool IsAntiPhishingAndSpamRazerLicensed()
        {
            ILicensingService licenseService = _licensingServiceFactory.GetLicenseService(globalProductId, this.GetLicenseKey());
            if (licenseService.IsSubscribed || licenseService.IsSubscriptionPardoned)
            {
                if (!licenseService.IsAntiSpamUnlicensed)
                {
                    return true;
                }
            }
            return false;
        }

        #endregion

        #region Directory Harvesting
        /// <summary>
        /// Get Directory Harvesting Information
        /// </summary>
        /// <returns>The Directory Harvesting information</returns>        
        public DirectoryHarvestingObj GetDirectoryHarvestingInfo()
        {
            // Errors inside, including from Open, are traced, and the object is still returned as
            // filled so far. Null comes back only if the connection string or connection object
            // cannot be set up.
            DirectoryHarvestingObj directoryHarvestingObj = new DirectoryHarvestingObj();
            try
            {
                //Check if we got a connection to the ME Config Database (works with attachments)
                string connectionString = null;
                connectionString = this.GetMEConfigConnString();

                using (OleDbConnection connection = new OleDbConnection(connectionString))
                {
                    try
                    {
                        //Open for read-write access
                        connection.Open();

                        string query1 = "SELECT [enabled], [threshold] FROM [userexists]";

                        using (OleDbCommand command = connection.CreateCommand())
                        {
                            command.CommandText = query1;
                            using (OleDbDataReader records = command.ExecuteReader())
                            {
                                // Only the first [userexists] row counts: [enabled] becomes
                                // IsEnabled and [threshold] becomes BlockNonExistentNumber.
                                if (records.Read())
                                {

                                    //state
                                    directoryHarvestingObj.IsEnabled = this.GetBooleanDBValue(Convert.ToInt32(records["enabled"]));

                                    //bad email count
                                    directoryHarvestingObj.BlockNonExistentNumber = Convert.ToInt32(records["threshold"]);
                                }
                            }
                        }


                        string query2 = "SELECT [enabled], [server], [port], [protoversion], [basedn], [ssl], [bind_method], [user], [password] FROM [ldap_settings]";

                        using (OleDbCommand command = connection.CreateCommand())
                        {
                            command.CommandText = query2;
                            using (OleDbDataReader records = command.ExecuteReader())
                            {
                                // Only the first [ldap_settings] row is read; with no row, the
                                // lookup fields keep the values the new object starts with.
                                if (records.Read())
                                {
                                    //Lookup Type: Active directory , LDAP
                                    int LdapEnabled = Convert.ToInt32(records["enabled"]);
                                    // An [enabled] value of exactly 1 selects LDAP lookups; 0 or
                                    // any other value selects Active Directory.
                                    if (LdapEnabled == 1)
                                    {
                                        directoryHarvestingObj.DirectoryHarvestingLookupType = DirectoryHarvestingLookupType.ldap;
                                    }
                                    else
                                    {
                                        directoryHarvestingObj.DirectoryHarvestingLookupType = DirectoryHarvestingLookupType.activeDirectory;
                                    }

                                    directoryHarvestingObj.Server = Convert.ToString(records["server"]);
                                    directoryHarvestingObj.Port = Convert.ToInt32(records["port"]);
                                    directoryHarvestingObj.Version = Convert.ToInt32(records["protoversion"]);
                                    directoryHarvestingObj.IsSLL = this.GetBooleanDBValue(Convert.ToInt32(records["ssl"]));

                                    //authentication
                                    int isAnonymouseBind= Convert.ToInt32(records["bind_method"]);
                                    // A bind_method of 0 marks an anonymous bind; any other value
                                    // sets IsAnonymouseBind to false.
                                    if (isAnonymouseBind == 0)
                                    {
                                        directoryHarvestingObj.IsAnonymouseBind = true;
                                    }
                                    else
                                    {
                                        directoryHarvestingObj.IsAnonymouseBind = false;
                                    }

                                    directoryHarvestingObj.BaseDN = Convert.ToString(records["basedn"]);
                                    
                                    directoryHarvestingObj.UserName = Convert.ToString(records["user"]);
                                    // The stored password is decrypted with the LDAPLookups key
                                    // before it is set, so the returned object holds the decrypted
                                    // value.
                                    directoryHarvestingObj.Password = DecryptMEPassword(MEEncryptKeys.LDAPLookups, Convert.ToString(records["password"]));
                                }
                            }
                        }


                        // Get actions on invalid receiptant
                        directoryHarvestingObj.Actions = GetActions("usrexist", connection);

                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("Error: GetDirectoryHarvestingInfo() - " + ex, logCategory);
                    }
                    finally
                    {
                        connection.Close();
                    }
                }// using conneciton
                // This return is reached even after the inner catch logged an error, so the caller
                // may receive a partly filled object.
                return directoryHarvestingObj;
            } //try
            catch (Exception ex)
            {
                Trace.WriteLine("Error: GetDirectoryHarvestingInfo() - " + ex, logCategory);
            }
            return null;
        }
        #endregion
    }
}
