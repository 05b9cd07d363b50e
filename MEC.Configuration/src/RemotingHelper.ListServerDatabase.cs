/*
 * Creates, probes and reads list-server subscriber stores, and reads and writes mail monitoring
 * profiles, as one part of the remoting helper class. Subscriber data lives either in a Jet file
 * reached through OLE DB or in a SQL Server database, and the provider follows from the method
 * called or from the Type in the settings passed in. Connection strings come from the GetCustom...
 * helpers, while profiles and list settings live in the configuration database opened through
 * GetMEConfigConnString. The two methods that change that configuration data, DeleteListServerInfo
 * and SetMailMonitoringList, call _antispamConfiguration.WriteRefresh after their connection is
 * closed. Most methods catch their own errors, write them to Trace under logCategory and report
 * failure as false or as an empty or partly filled result. Table and database names enter SQL text
 * through QuoteIdentifier, and row values enter through positional parameters.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Messaging;
using System.ServiceModel;
using System.ServiceProcess;
using System.Xml.XPath;
using LANDETRO.Common.AutoUpdate;
using MEC.AutoUpdate.AuBase;
using MEC.Configuration.Base;
using MEC.Sid;
using ML.Remoting;
using MEC.ConfigurationServices;
using MEC.NotificationServices;
using FirebirdSql.Data.FirebirdClient;

using IConfiguration = ContentSecurity.ML.MECS.IConfiguration;


namespace MEC.Configuration
{
    public partial class RemotingHelper : MarshalByRefObject, IRemotingComponent, IRemotingHelper
    {
		/// <summary>
		/// Reports whether a connection built from these four values can be opened, without running
		/// any query. Any exception while building or opening the connection is logged as a warning
		/// and gives false. It behaves the same as IsTestSQLDatabaseSuccessful.
		/// </summary>
		public bool IsSQLServerExist(string server, string database, string user, string password)
        {
            bool isExist = false;

            try
            {
                using (SqlConnection connection = new SqlConnection(GetCustomSQLServerConnString(server, database, user, password)))
                {
                    connection.Open();
                    // Reached only when Open did not throw; leaving the using block disposes the
                    // connection, which also closes it.
                    isExist = true;
                }
            }
            catch (Exception exception)
            {
                Trace.WriteLine("WARNING: - " + exception, logCategory);
            }

            return isExist;
        }

		/// <summary>
		/// Creates a new Jet file at DBSetting.Path through the ADOX COM catalog, then opens that
		/// file again over OLE DB and creates the subscriber table named by DBSetting.JetTable.
		/// Returns true only when both steps finish. If either step fails, the error is logged and
		/// false is returned.
		/// </summary>
		public bool CreateListServerAccessDatabase(ListServerObj listServer)
        {
            bool ok = false;

            ADOX.Catalog cat = new ADOX.Catalog();
            try
            {
                // The catalog gets its own provider string with the path appended as is, while the
                // later OLE DB connection builds its string for the same path through
                // GetCustomConfigConnString.
                cat.Create(@"Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + listServer.DBSetting.Path +"; Jet OLEDB:Engine Type=5");

                // Create leaves the catalog holding an open ADODB connection to the new file. That
                // connection is closed and the COM objects released before the file is opened
                // again through OLE DB below, so the catalog no longer holds it.
                ADODB.Connection cnAccess = cat.ActiveConnection as ADODB.Connection;
                if (cnAccess != null)
                {
                    cnAccess.Close();
                }

                // FinalReleaseComObject drops all runtime references to a COM object at once;
                // Tables is released before the catalog that owns it.
                if (Marshal.IsComObject(cat.Tables)) Marshal.FinalReleaseComObject(cat.Tables);
                if (Marshal.IsComObject(cat)) Marshal.FinalReleaseComObject(cat);

                using (var connection = new OleDbConnection(GetCustomConfigConnString(listServer.DBSetting.Path)))
                {
                    connection.Open();


                    using (var command = connection.CreateCommand())
                    {

                            // ls_id is the primary key, so each subscriber id can appear once.
                            // ls_unsubscribed is NOT NULL with default 0 here, unlike in the SQL
                            // Server table. The constraint name is PK_ plus the table name, quoted
                            // as a whole; for example, JetTable news gives table [news] with
                            // constraint [PK_news].
                            command.CommandText = "CREATE TABLE " + QuoteIdentifier(listServer.DBSetting.JetTable) + " ([ls_id] VarChar(100), [ls_first] Varchar(250), [ls_last] VarChar(250), [ls_email] VarChar(250), [ls_unsubscribed] long NOT NULL DEFAULT 0, [ls_company] VarChar(250), CONSTRAINT " + QuoteIdentifier("PK_" + listServer.DBSetting.JetTable) + " PRIMARY KEY ([ls_id]))";
                            command.ExecuteNonQuery();
                    }
                    connection.Close();
                }

                ok = true;
            }
            catch (Exception exception)
            {
                Trace.WriteLine("Error: CreateListServerAccessDatabase - " + exception, logCategory);
                ok = false;
            }

            cat = null;

            return ok;
        }

        /// <summary>
        /// Creates the database named by DBSetting.Database on DBSetting.Server, then the
        /// subscriber table named by DBSetting.SQLTable inside it, using two separate connections.
        /// The first step connects to master because the target database does not exist yet. If
        /// that step fails, false is returned at once and no table is attempted. Failures inside
        /// the try blocks are logged and set the result to false.
        /// </summary>
        public bool CreateListServerSQLServerDatabase(ListServerObj listServer)
        {
            bool ok = true;

            using (SqlConnection connection = new SqlConnection(GetCustomSQLServerConnString(listServer.DBSetting.Server, "master", listServer.DBSetting.User, listServer.DBSetting.Password)))
            {
                using (SqlCommand command = connection.CreateCommand())
                {
                    try
                    {
                        connection.Open();

                        // The database name is bracket-quoted, so a name with spaces is passed as
                        // one identifier; all other creation options are left to the server.
                        command.CommandText = @"CREATE DATABASE " + QuoteIdentifier(listServer.DBSetting.Database);
                        command.ExecuteNonQuery();
                    }
                    catch (Exception exception)
                    {
                        Trace.WriteLine("Error: CreateListServerSQLServerDatabase - " + exception, logCategory);                        
                        ok = false;
                    }
                    finally
                    {
                        // Runs after a failed Open or a failed command too; the using block then
                        // disposes the connection as well.
                        connection.Close();
                    }
                }
            }

            // Stops after a failed CREATE DATABASE so the table step does not run against a
            // database that was not created.
            if (!ok)
            {
                return ok;
            }

            // This second connection targets the new database itself, so the table is created
            // there rather than in master.
            using (SqlConnection connection = new SqlConnection(GetCustomSQLServerConnString(listServer.DBSetting.Server, listServer.DBSetting.Database, listServer.DBSetting.User, listServer.DBSetting.Password)))
            {
                using (SqlCommand command = connection.CreateCommand())
                {
                    try
                    {
                        connection.Open();

                        // Unlike in the Jet table, ls_unsubscribed is nullable here, which is one
                        // reason the readers below treat NULL like 0. The constraint name PKeyMyId
                        // is fixed, and SQL Server requires constraint names to be unique within a
                        // schema.
                        command.CommandText = @"CREATE TABLE " + QuoteIdentifier(listServer.DBSetting.SQLTable) + " (ls_id VarChar(100) CONSTRAINT PKeyMyId PRIMARY KEY, ls_first NVarChar(250), ls_last NVarChar(250), ls_email NVarChar(250), ls_unsubscribed int Default 0, ls_company NVarChar(250))";
                        command.ExecuteNonQuery();
                    }
                    catch (Exception exception)
                    {
                        Trace.WriteLine("Error: CreateListServerSQLServerDatabase - " + exception, logCategory);
                        ok = false;
                    }
                    finally
                    {
                        connection.Close();
                    }
                }
            }

            return ok;
        }

        /// <summary>
        /// Creates only the subscriber table, with the same layout as in
        /// CreateListServerSQLServerDatabase, inside a database that must already exist. It returns
        /// false and logs the error when opening or CREATE TABLE fails, for example because the
        /// table already exists.
        /// </summary>
        public bool CreateListServerSQLTable(ListServerObj listServer)
        {
            bool ok = true;

            using (SqlConnection connection = new SqlConnection(GetCustomSQLServerConnString(listServer.DBSetting.Server, listServer.DBSetting.Database, listServer.DBSetting.User, listServer.DBSetting.Password)))
            {
                using (SqlCommand command = connection.CreateCommand())
                {
                    try
                    {
                        connection.Open();

                        // This statement matches the one in CreateListServerSQLServerDatabase. A
                        // column change must be made in both places and in the readers in
                        // GetListServerSubscribers.
                        command.CommandText = @"CREATE TABLE " + QuoteIdentifier(listServer.DBSetting.SQLTable) + " (ls_id VarChar(100) CONSTRAINT PKeyMyId PRIMARY KEY, ls_first NVarChar(250), ls_last NVarChar(250), ls_email NVarChar(250), ls_unsubscribed int Default 0, ls_company NVarChar(250))";
                        command.ExecuteNonQuery();
                    }
                    catch (Exception exception)
                    {
                        Trace.WriteLine("Error: CreateListServerSQLServerDatabase - " + exception, logCategory);
                        ok = false;
                    }
                    finally
                    {
                        connection.Close();
                    }
                }
            }

            return ok;
        }

		/// <summary>
		/// Adds the subscriber table to an existing Jet file at DBSetting.Path, using the same
		/// columns as CreateListServerAccessDatabase but without creating the file. Returns false
		/// and logs the error on any failure.
		/// </summary>
		internal bool CreateListServerAccessTable(ListServerObj listServer)
        {
            bool ok = true;

            try
            {
                using (OleDbConnection connection = new OleDbConnection(GetCustomConfigConnString(listServer.DBSetting.Path)))
                {
                    connection.Open();

                    using (OleDbCommand command = connection.CreateCommand())
                    {
                        // Same table text as in CreateListServerAccessDatabase, so the two must be
                        // changed together.
                        command.CommandText = "CREATE TABLE " + QuoteIdentifier(listServer.DBSetting.JetTable) + " ([ls_id] VarChar(100), [ls_first] Varchar(250), [ls_last] VarChar(250), [ls_email] VarChar(250), [ls_unsubscribed] long NOT NULL DEFAULT 0, [ls_company] VarChar(250), CONSTRAINT " + QuoteIdentifier("PK_" + listServer.DBSetting.JetTable) + " PRIMARY KEY ([ls_id]))";
                        command.ExecuteNonQuery();
                    }
                    connection.Close();
                }
            }
            catch (Exception exception)
            {
                Trace.WriteLine("Error: CreateListServerAccessTable - " + exception.ToString(), logCategory);
                ok = false;
            }

            return ok;
        }
        #region test database

		/// <summary>
		/// Returns true when an OLE DB connection to the Jet file at path opens. It checks only
		/// that the file can be opened, not that any subscriber table exists. Failures are logged
		/// as warnings and give false.
		/// </summary>
		public bool IsTestAccessDatabaseSuccessful(string path)
        {


            bool isSuccessful = false;

            try
            {
                using (OleDbConnection connection = new OleDbConnection(GetCustomConfigConnString(path)))
                {
                    connection.Open();
                    isSuccessful = true;
                    connection.Close();
                }
            }
            catch (Exception exception)
            {
                Trace.WriteLine("WARNING: - " + exception.ToString(), logCategory);
            }

            return isSuccessful;
        }

		/// <summary>
		/// Same open-only probe as IsSQLServerExist: true when the connection opens, otherwise
		/// false with a logged warning.
		/// </summary>
		public bool IsTestSQLDatabaseSuccessful(string server, string database, string user, string password)
        {
            bool isSuccessful = false;

            try
            {
                using (SqlConnection connection = new SqlConnection(GetCustomSQLServerConnString(server, database, user, password)))
                {
                    connection.Open();
                    isSuccessful = true;
                    connection.Close();
                }
            }
            catch (Exception exception)
            {
                Trace.WriteLine("WARNING: - " + exception.ToString(), logCategory);
            }

            return isSuccessful;
        }

        #endregion

        #region List Server functions

		/// <summary>
		/// Removes every row for the list id from ls_settings, ls_footer and ls_permissions in the
		/// configuration database, in that order, on one connection. The three deletes run as
		/// separate statements. If one fails, the error is logged, the later deletes are skipped
		/// and the earlier ones stay done. An id with no rows changes nothing.
		/// </summary>
		public void DeleteListServerInfo(string id)
        {
            using (OleDbConnection connection = new OleDbConnection(GetMEConfigConnString()))
            {
                try
                {
                    connection.Open();

                    using (OleDbCommand command = connection.CreateCommand())
                    {
                        // OLE DB binds parameters by position to the ? marks, so the name @Id is
                        // not matched against the SQL. Each command gets its own parameter object
                        // because a parameter can belong to only one parameter collection.
                        OleDbParameter idParam = command.CreateParameter();
                        idParam.DbType = DbType.String;
                        idParam.ParameterName = "@Id";
                        idParam.Value = id;

                        command.Parameters.Add(idParam);

                        command.CommandText = "DELETE FROM [ls_settings] WHERE [listid] = ?";
                        command.ExecuteNonQuery();
                    }

                    using (OleDbCommand command = connection.CreateCommand())
                    {
                        OleDbParameter idParam = command.CreateParameter();
                        idParam.DbType = DbType.String;
                        idParam.ParameterName = "@Id";
                        idParam.Value = id;

                        command.Parameters.Add(idParam);

                        command.CommandText = "DELETE FROM [ls_footer] WHERE [listid] = ?";
                        command.ExecuteNonQuery();
                    }

                    using (OleDbCommand command = connection.CreateCommand())
                    {
                        OleDbParameter idParam = command.CreateParameter();
                        idParam.DbType = DbType.String;
                        idParam.ParameterName = "@Id";
                        idParam.Value = id;

                        command.Parameters.Add(idParam);

                        command.CommandText = "DELETE FROM [ls_permissions] WHERE [listid] = ?";
                        command.ExecuteNonQuery();
                    }
                }
                catch (Exception exception)
                {
                    Trace.WriteLine("Error: DeleteListServerInfo - " + exception, logCategory);
                }
                finally
                {
                    connection.Close();
                }
            }
		    // Called after the using block, so it also runs when the deletes failed and were only
		    // logged.
		    _antispamConfiguration.WriteRefresh();
        }

		/// <summary>
		/// Reads the subscribers still on the list, from a Jet file or a SQL Server database as
		/// settings.Type says. The query returns only rows whose ls_unsubscribed is 0 or NULL. On
		/// an error, the rows read so far are returned and nothing is thrown to the caller. A Type
		/// other than JET or SQL gives an empty list.
		/// </summary>
		public List<ListServerSubcriber> GetListServerSubscribers(ListServerDBSettings settings)
        {
            List<ListServerSubcriber> cols = new List<ListServerSubcriber>();

            try
            {
                switch (settings.Type)
                {
                    case DBType.JET:
                        using (OleDbConnection connection = new OleDbConnection(GetCustomConfigConnString(settings.Path)))
                        {
                            try
                            {
                                connection.Open();

                                using (OleDbCommand command = connection.CreateCommand())
                                {
                                    // A Jet table name that is null, empty or only white space
                                    // falls back to a name derived from the file.
                                    if (!string.IsNullOrWhiteSpace(settings.JetTable))
                                    {
                                        command.CommandText = "SELECT [ls_id], [ls_first], [ls_last], [ls_email], [ls_unsubscribed], [ls_company] FROM " + QuoteIdentifier(settings.JetTable) + " WHERE [ls_unsubscribed] = 0 OR [ls_unsubscribed] is Null";
                                    }
                                    else
                                    {
                                        // Example: Path data\news.mdb gives dbName news and the
                                        // table [news_subscribers].
                                        string dbName = Path.GetFileNameWithoutExtension(settings.Path);
                                        command.CommandText = "SELECT [ls_id], [ls_first], [ls_last], [ls_email], [ls_unsubscribed], [ls_company] FROM " + QuoteIdentifier(dbName + "_subscribers") + " WHERE [ls_unsubscribed] = 0 OR [ls_unsubscribed] is Null";
                                    }

                                    using (OleDbDataReader reader = command.ExecuteReader())
                                    {
                                        while (reader.Read())
                                        {
                                            ListServerSubcriber subscriber = new ListServerSubcriber();

                                            subscriber.Id = Convert.ToString(reader["ls_id"]);
                                            // Id and Email go through Convert.ToString, which
                                            // turns DBNull into an empty string. The optional name
                                            // and company fields test for DBNull explicitly and
                                            // get the same empty result.
                                            subscriber.FirstName = reader["ls_first"] == DBNull.Value ? string.Empty : Convert.ToString(reader["ls_first"]);
                                            subscriber.LastName = reader["ls_last"] == DBNull.Value ? string.Empty : Convert.ToString(reader["ls_last"]);
                                            subscriber.Email = Convert.ToString(reader["ls_email"]);
                                            // The DBNull test runs first because Convert.ToInt32
                                            // cannot convert DBNull; a NULL value therefore reads
                                            // as not unsubscribed.
                                            subscriber.IsUnsubscribed = reader["ls_unsubscribed"] != DBNull.Value && GetBooleanDBValue(Convert.ToInt32(reader["ls_unsubscribed"]));
                                            subscriber.Company = reader["ls_company"] == DBNull.Value ? string.Empty : Convert.ToString(reader["ls_company"]);

                                            cols.Add(subscriber);
                                        }
                                    }
                                }
                            }
                            catch (Exception exception)
                            {
                                // The Jet branch stops its error here, so the outer catch never
                                // sees it and the partial list is returned.
                                Trace.WriteLine("Error: GetListServerSubscribers() - " + exception, logCategory);
                            }
                            finally
                            {
                                connection.Close();
                            }
                        }
                        break;

                    case DBType.SQL:
                        using (SqlConnection connection = new SqlConnection(GetCustomSQLServerConnString(settings.Server, settings.Database, settings.User, settings.Password)))
                        {
                            try
                            {
                                connection.Open();

                                using (SqlCommand command = connection.CreateCommand())
                                {
                                    // Only null or empty triggers the fallback here, so a table
                                    // name of spaces is quoted and used as is. Fallback example:
                                    // Database news gives [news_subscribers].
                                    if (!string.IsNullOrEmpty(settings.SQLTable))
                                    {
                                        command.CommandText = "SELECT [ls_id], [ls_first], [ls_last], [ls_email], [ls_unsubscribed], [ls_company] FROM " + QuoteIdentifier(settings.SQLTable) + " WHERE [ls_unsubscribed] = 0 OR [ls_unsubscribed] is Null";
                                    }
                                    else
                                    {
                                        command.CommandText = "SELECT [ls_id], [ls_first], [ls_last], [ls_email], [ls_unsubscribed], [ls_company] FROM " + QuoteIdentifier(settings.Database + "_subscribers") + " WHERE [ls_unsubscribed] = 0 OR [ls_unsubscribed] is Null";
                                    }

                                    using (SqlDataReader reader = command.ExecuteReader())
                                    {
                                        while (reader.Read())
                                        {
                                            ListServerSubcriber subscriber = new ListServerSubcriber();

                                            subscriber.Id = Convert.ToString(reader["ls_id"]);
                                            subscriber.FirstName = reader["ls_first"] == DBNull.Value ? string.Empty : Convert.ToString(reader["ls_first"]);
                                            subscriber.LastName = reader["ls_last"] == DBNull.Value ? string.Empty : Convert.ToString(reader["ls_last"]);
                                            subscriber.Email = Convert.ToString(reader["ls_email"]);
                                            subscriber.IsUnsubscribed = reader["ls_unsubscribed"] != DBNull.Value && GetBooleanDBValue(Convert.ToInt32(reader["ls_unsubscribed"]));
                                            subscriber.Company = reader["ls_company"] == DBNull.Value ? string.Empty : Convert.ToString(reader["ls_company"]);
                                            
                                            cols.Add(subscriber);
                                        }
                                    }
                                }
                            }
                            catch (Exception exception)
                            {
                                Trace.WriteLine("Error: GetListServerSubscribers()-0 - " + exception, logCategory);
                                // Unlike the Jet branch, the error is thrown on after logging. The
                                // outer catch then logs it a second time and the rows read so far
                                // are still returned.
                                throw exception;
                            }
                            finally
                            {
                                connection.Close();
                            }
                        }
                        break;
                }
            }
            catch (Exception exception)
            {
                // Also catches errors raised before either branch opens a connection, such as
                // reading Type from a null settings object.
                Trace.WriteLine("Error: GetListServerSubscribers() - " + exception, logCategory);
            }

            return cols;
        }

		/// <summary>
		/// Lists the table names in a list-server store. A Jet path whose file does not exist, any
		/// error, or an unknown Type all give an empty list, and errors are only logged.
		/// </summary>
		public List<string> LoadTablesInListServerDB(ListServerDBSettings dbSettings)
        {
            var tables = new List<string>();

            switch (dbSettings.Type)
            {
                case DBType.JET:
                    // A missing file returns before any connection is made, so nothing is logged.
                    if (!File.Exists(dbSettings.Path))
                        return tables;

                    using (OleDbConnection conn = new OleDbConnection(GetCustomConfigConnString(dbSettings.Path)))
                    {
                        try
                        {
                            conn.Open();

                            // The four restrictions filter the OLE DB Tables schema by catalog,
                            // schema, name and type. Only the type is set, to TABLE, so views and
                            // system tables are left out.
                            string[] restrictions = { null, null, null, "TABLE" };

                            DataTable populationTable = conn.GetSchema("tables", restrictions);
                            foreach (DataRow row in populationTable.Rows)
                            {
                                // The TABLE_NAME column is found by name rather than by position,
                                // which adds exactly one name per row.
                                foreach (DataColumn column in populationTable.Columns)
                                {
                                    if (column.ColumnName == "TABLE_NAME")
                                    {
                                        tables.Add(row[column].ToString());
                                    }
                                }
                            }
                        }
                        catch (Exception exception)
                        {
                            Trace.WriteLine("Error: LoadTablesInDB() - " + exception, logCategory);
                        }
                        finally
                        {
                            conn.Close();
                        }
                    }
                    break;

                case DBType.SQL:
                    using (SqlConnection conn = new SqlConnection(GetCustomSQLServerConnString(
                        dbSettings.Server, dbSettings.Database, dbSettings.User, dbSettings.Password)))
                    {
                        try
                        {
                            conn.Open();

                            using (SqlCommand command = conn.CreateCommand())
                            {
                                // INFORMATION_SCHEMA.TABLES lists views as well as base tables,
                                // and only those the login is allowed to see.
                                command.CommandText = "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES";
                                using (SqlDataReader reader = command.ExecuteReader())
                                {
                                    while (reader.Read())
                                    {
                                        // The lookup by name falls back to a case-insensitive
                                        // match, so table_name finds the TABLE_NAME column.
                                        tables.Add(reader["table_name"].ToString());
                                    }
                                }
                            }
                        }
                        catch (Exception exception)
                        {
                            Trace.WriteLine("Error: LoadTablesInDB() - " + exception, logCategory);
                        }
                        finally
                        {
                            conn.Close();
                        }
                    }
                    break;
            }

            return tables;
        }

        #endregion

        #region Mail Monitoring
		/// <summary>
		/// Returns the form of a user object that ResolveUser gives, cut just after its first
		/// closing parenthesis. For example, Display (Name) more becomes Display (Name), and a
		/// result with no ) is returned whole. A user that is not found becomes [DELETED]. Any
		/// other exception from ResolveUser is not caught here and reaches the caller.
		/// </summary>
		public string ResolveUserObject(string user)
        {
            string name = string.Empty;
            try
            {
                name = ResolveUser(user);
                
                int index = name.IndexOf(")"); // Only leave the display name with the pattern (DISPLAY_NAME)
                
                if (index != -1)
                    name = name.Substring(0, index + 1);
            }
            catch (UserNotFoundException e)
            {
                // name is still empty here, because ResolveUser threw before its result could be
                // assigned.
                Trace.WriteLine("ResolveUserObject::UserObject (" + user + ") not found => " + name + ". Ex: " + e, logCategory);
                
                name = "[DELETED]";
            }

            return name;
        }

        #region GET

		/// <summary>
		/// Loads every row from mm_profiles in ascending id order, without rules or exceptions;
		/// GetMailMonitoringInfo loads those for one profile. Only user-type objects are resolved
		/// to display names. On an error, the profiles read so far are returned and the error is
		/// logged.
		/// </summary>
		public List<MailMonitoringObj> GetMailMonitoringList()
        {
            List<MailMonitoringObj> mailMonitoringList = new List<MailMonitoringObj>();

            try
            {
                using (OleDbConnection connection = new OleDbConnection(GetMEConfigConnString()))
                {
                    try
                    {
                        connection.Open();

                        using (OleDbCommand command = connection.CreateCommand())
                        {
                            command.CommandText = "SELECT [id], [displayname], [enabled], [direction], [object_id], [object_type] FROM [mm_profiles] ORDER BY [id] ASC";
                            using (OleDbDataReader reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    MailMonitoringObj mailMonitoringObj = new MailMonitoringObj();

                                    mailMonitoringObj.Id = Convert.ToInt32(reader["id"]);
                                    mailMonitoringObj.Name = Convert.ToString(reader["displayname"]);
                                    // enabled, direction and object_type are stored as integers.
                                    // The enum casts accept any stored number, even one with no
                                    // named member. A NULL in these columns makes Convert.ToInt32
                                    // throw, which ends the read at that row.
                                    mailMonitoringObj.IsEnabled = GetBooleanDBValue(Convert.ToInt32(reader["enabled"]));
                                    mailMonitoringObj.Direction = (MailMonitoringDirection)Convert.ToInt32(reader["direction"]);
                                    mailMonitoringObj.User.Object = Convert.ToString(reader["object_id"]);
                                    mailMonitoringObj.User.ObjectType = (MailMonitoringObjectType)Convert.ToInt32(reader["object_type"]);

                                    // ResolveUserObject is called once per user-type profile.
                                    // Profiles of other types keep ResolvedObject as constructed.
                                    if (mailMonitoringObj.User.ObjectType == MailMonitoringObjectType.USER)
                                        mailMonitoringObj.User.ResolvedObject = ResolveUserObject(mailMonitoringObj.User.Object);

                                    mailMonitoringList.Add(mailMonitoringObj);
                                }
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        Trace.WriteLine("Error: GetMailMonitoringList() - " + exception, logCategory);
                    }
                    finally
                    {
                        connection.Close();
                    }
                }
            }
            catch (Exception exception)
            {
                Trace.WriteLine("Error: GetMailMonitoringList() - " + exception, logCategory);
            }

            return mailMonitoringList;
        }

		/// <summary>
		/// Saves the list to mm_profiles. Stored profiles whose ids are not in the list are passed
		/// to DeleteMailMonitoringInfo, then each listed profile's row is updated by id. The UPDATE
		/// changes only existing rows, so a listed id with no stored row changes nothing. Errors
		/// after opening are logged and stop the remaining work. A failure to open the connection
		/// is thrown to the caller and also skips the refresh.
		/// </summary>
		public void SetMailMonitoringList(List<MailMonitoringObj> mailMonitoringList)
        {
            using (OleDbConnection connection = new OleDbConnection(GetMEConfigConnString())) 
            {
                connection.Open();

                try
                {
                    // The stored list is read before any change, through its own connection, so
                    // the set difference below compares against what is in the database now.
                    // Example: stored ids 1, 2, 3 and listed ids 2, 3 delete profile 1 only.
                    var oldList = GetMailMonitoringList();
                    var ids = from od in oldList select od.Id;
                    var ids_set = from d in mailMonitoringList select d.Id;

                    // Except yields distinct ids, so each removed id is passed to
                    // DeleteMailMonitoringInfo once.
                    foreach (var delId in ids.Except(ids_set))
                    {
                        DeleteMailMonitoringInfo(delId);    
                    }

                    // update
                    foreach (MailMonitoringObj mailMonitoringObj in mailMonitoringList)
                    {
                        // A new command per profile keeps each parameter set apart, while all
                        // commands share the one open connection.
                        using (OleDbCommand command = connection.CreateCommand())
                        {
                            OleDbParameter nameParam = command.CreateParameter();
                            nameParam.DbType = DbType.String;
                            nameParam.ParameterName = "@Name";
                            nameParam.Value = mailMonitoringObj.Name;

                            OleDbParameter isEnabledParam = command.CreateParameter();
                            isEnabledParam.DbType = DbType.Int32;
                            isEnabledParam.ParameterName = "@IsEnabled";
                            // GetIntDBValue turns the flag into the integer form that the readers
                            // here turn back through GetBooleanDBValue.
                            isEnabledParam.Value = GetIntDBValue(mailMonitoringObj.IsEnabled);

                            OleDbParameter directionParam = command.CreateParameter();
                            directionParam.DbType = DbType.Int32;
                            directionParam.ParameterName = "@Direction";
                            directionParam.Value = (int) mailMonitoringObj.Direction;


                            OleDbParameter objectParam = command.CreateParameter();
                            objectParam.DbType = DbType.String;
                            objectParam.ParameterName = "@Object";
                            objectParam.Value = mailMonitoringObj.User.Object;

                            OleDbParameter objectTypeParam = command.CreateParameter();
                            objectTypeParam.DbType = DbType.Int32;
                            objectTypeParam.ParameterName = "@ObjectType";
                            objectTypeParam.Value = (int)mailMonitoringObj.User.ObjectType;


                            OleDbParameter idParam = command.CreateParameter();
                            idParam.DbType = DbType.Int32;
                            idParam.ParameterName = "@Id";
                            idParam.Value = mailMonitoringObj.Id;

                            // The add order must match the order of the ? marks in the UPDATE:
                            // name, enabled, direction, object id, object type, then id in the
                            // WHERE clause. OLE DB ignores the parameter names.
                            command.Parameters.Add(nameParam);
                            command.Parameters.Add(isEnabledParam);
                            command.Parameters.Add(directionParam);
                            command.Parameters.Add(objectParam);
                            command.Parameters.Add(objectTypeParam);
                            command.Parameters.Add(idParam);

                            command.CommandText = "UPDATE [mm_profiles] SET [displayname] = ?, [enabled] = ?, [direction] = ?, [object_id] = ?, [object_type] = ? WHERE [id] = ?;";
                            command.ExecuteNonQuery();
                        }
                    }
                    
                }
                catch (Exception exception)
                {
                    Trace.WriteLine("Error: SetMailMonitoringList - " + exception, logCategory);
                }
                finally
                {
                    connection.Close();
                }
            }

            // Runs after the using block, both on success and after an error that was only logged.
            _antispamConfiguration.WriteRefresh();
        }

		/// <summary>
		/// Loads one profile by id, together with its rules, sender exceptions and recipient
		/// exceptions. If no row has that id, a newly constructed MailMonitoringObj is returned and
		/// no child rows are read. On an error, the object is returned as filled up to that point
		/// and the error is logged.
		/// </summary>
		public MailMonitoringObj GetMailMonitoringInfo(int id)
        {
            MailMonitoringObj mailMonitoringObj = new MailMonitoringObj();

            try
            {
                using (OleDbConnection connection = new OleDbConnection(GetMEConfigConnString()))
                {
                    try
                    {
                        connection.Open();

                        using (OleDbCommand command = connection.CreateCommand())
                        {
                            OleDbParameter idParam = command.CreateParameter();
                            idParam.DbType = DbType.Int32;
                            idParam.ParameterName = "@Id";
                            idParam.Value = id;

                            command.Parameters.Add(idParam);

                            command.CommandText = "SELECT [id], [displayname], [enabled], [direction], [object_id], [object_type] FROM [mm_profiles] WHERE [id] = ?;";
                            using (OleDbDataReader reader = command.ExecuteReader())
                            {
                                // The child queries run only when the profile row exists, on the
                                // same connection while this reader is still open.
                                if (reader.Read())
                                {
                                    mailMonitoringObj.Id = Convert.ToInt32(reader["id"]);
                                    mailMonitoringObj.Name = Convert.ToString(reader["displayname"]);
                                    mailMonitoringObj.IsEnabled = GetBooleanDBValue(Convert.ToInt32(reader["enabled"]));
                                    mailMonitoringObj.Direction = (MailMonitoringDirection)Convert.ToInt32(reader["direction"]);
                                    mailMonitoringObj.User.Object = Convert.ToString(reader["object_id"]);
                                    mailMonitoringObj.User.ObjectType = (MailMonitoringObjectType)Convert.ToInt32(reader["object_type"]);

                                    if (mailMonitoringObj.User.ObjectType == MailMonitoringObjectType.USER)
                                        mailMonitoringObj.User.ResolvedObject = ResolveUserObject(mailMonitoringObj.User.Object);

                                    using (OleDbCommand command_2 = connection.CreateCommand())
                                    {
                                        OleDbParameter idParam2 = command_2.CreateParameter();
                                        idParam2.DbType = DbType.Int32;
                                        idParam2.ParameterName = "@Id";
                                        // The id read back from the row is used for the child
                                        // queries; it is the one the WHERE clause matched.
                                        idParam2.Value = mailMonitoringObj.Id;

                                        command_2.Parameters.Add(idParam2);

                                        // Each rule pairs a sender object with a recipient object,
                                        // and either side is resolved to a display name only when
                                        // it is of user type.
                                        command_2.CommandText = "SELECT [id], [sender_object_id], [sender_object_type], [recipient_object_id], [recipient_object_type] FROM [mm_rules] WHERE [profile_id] = ?";
                                        using (OleDbDataReader reader_2 = command_2.ExecuteReader())
                                        {
                                            while (reader_2.Read())
                                            {
                                                MailMonitoringRule rule = new MailMonitoringRule();

                                                rule.Id = Convert.ToInt32(reader_2["id"]);
                                                rule.Sender.Object = Convert.ToString(reader_2["sender_object_id"]);
                                                rule.Sender.ObjectType = (MailMonitoringObjectType)Convert.ToInt32(reader_2["sender_object_type"]);

                                                if (rule.Sender.ObjectType == MailMonitoringObjectType.USER)
                                                    rule.Sender.ResolvedObject = ResolveUserObject(rule.Sender.Object);

                                                rule.Recipient.Object = Convert.ToString(reader_2["recipient_object_id"]);
                                                rule.Recipient.ObjectType = (MailMonitoringObjectType)Convert.ToInt32(reader_2["recipient_object_type"]);

                                                if (rule.Recipient.ObjectType == MailMonitoringObjectType.USER)
                                                    rule.Recipient.ResolvedObject = ResolveUserObject(rule.Recipient.Object);

                                                mailMonitoringObj.Rules.Add(rule);
                                            }
                                        }
                                    }

                                    using (OleDbCommand command_3 = connection.CreateCommand())
                                    {
                                        OleDbParameter idParam3 = command_3.CreateParameter();
                                        idParam3.DbType = DbType.Int32;
                                        idParam3.ParameterName = "@Id";
                                        idParam3.Value = mailMonitoringObj.Id;

                                        command_3.Parameters.Add(idParam3);

                                        // Sender and recipient exceptions come from two tables
                                        // with the same columns and are read the same way, into
                                        // SenderExceptions here and RecipientExceptions below.
                                        command_3.CommandText = "SELECT [id], [object_id], [object_type] FROM [mm_sender_exclude] WHERE [profile_id] = ?";
                                        using (OleDbDataReader reader_3 = command_3.ExecuteReader())
                                        {
                                            while (reader_3.Read())
                                            {
                                                MailMonitoringUserObj senderExcep = new MailMonitoringUserObj();

                                                senderExcep.Id = Convert.ToInt32(reader_3["id"]);
                                                senderExcep.Object = Convert.ToString(reader_3["object_id"]);
                                                senderExcep.ObjectType = (MailMonitoringObjectType)Convert.ToInt32(reader_3["object_type"]);

                                                if (senderExcep.ObjectType == MailMonitoringObjectType.USER)
                                                    senderExcep.ResolvedObject = ResolveUserObject(senderExcep.Object);

                                                mailMonitoringObj.SenderExceptions.Add(senderExcep);
                                            }
                                        }
                                    }

                                    using (OleDbCommand command_4 = connection.CreateCommand())
                                    {
                                        OleDbParameter idParam4 = command_4.CreateParameter();
                                        idParam4.DbType = DbType.Int32;
                                        idParam4.ParameterName = "@Id";
                                        idParam4.Value = mailMonitoringObj.Id;

                                        command_4.Parameters.Add(idParam4);

                                        command_4.CommandText = "SELECT [id], [object_id], [object_type] FROM [mm_recipient_exclude] WHERE [profile_id] = ?";
                                        using (OleDbDataReader reader_4 = command_4.ExecuteReader())
                                        {
                                            while (reader_4.Read())
                                            {
                                                MailMonitoringUserObj recipientExcep = new MailMonitoringUserObj();

                                                recipientExcep.Id = Convert.ToInt32(reader_4["id"]);
                                                recipientExcep.Object = Convert.ToString(reader_4["object_id"]);
                                                recipientExcep.ObjectType = (MailMonitoringObjectType)Convert.ToInt32(reader_4["object_type"]);

                                                if (recipientExcep.ObjectType == MailMonitoringObjectType.USER)
                                                    recipientExcep.ResolvedObject = ResolveUserObject(recipientExcep.Object);

                                                mailMonitoringObj.RecipientExceptions.Add(recipientExcep);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        Trace.WriteLine("Error: GetMailMonitoringInfo() - " + exception, logCategory);
                    }
                    finally
                    {
                        connection.Close();
                    }
                }
            }
            catch (Exception exception)
            {
                Trace.WriteLine("Error: GetMailMonitoringInfo() - " + exception, logCategory);
            }

            return mailMonitoringObj;
        }

        #endregion

#endregion

        /// <summary>
        /// Wraps a name in square brackets and doubles any ] inside it, so the whole name stays one
        /// bracketed identifier for Jet and SQL Server. Example: a]b becomes [a]]b], and null
        /// becomes [].
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
        }
    }
}
