/*
 * Saves one list server's configuration and returns its id, or an empty string when a step inside
 * the try fails. The settings row and its footer row go to the product's configuration database
 * over OleDb. Permissions are synced by id in that same database. Subscribers are written to the
 * list's own Access or SQL Server table, which is created first if it is missing. For an existing
 * list, the incoming object is diffed against the stored settings (GetListServerInfo) and the
 * stored subscribers (GetSubscribersFromDBSettings) to decide which rows to delete, update or
 * insert. New lists skip the settings diff and get a fresh lowercase GUID as their id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.ServiceProcess;
using System.IO;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;


using MEC.Configuration.Base;
using MEC.AutoUpdate.AuBase;
using MEC.Sid;
using MailEssentials.Logger;
using MailEssentials.Utilities;
using MEC.NotificationServices;
using MailEssentials.ControlLists;
using FirebirdSql.Data.FirebirdClient;
using MEC.Configuration;
using Microsoft.Win32;
using System.Security;

namespace MEC.Configuration
{
    public partial class RemotingHelper : MarshalByRefObject, ML.Remoting.IRemotingComponent, IRemotingHelper
    {
        #region IRemotingHelper Members

        /// <summary>
        /// The steps run in a fixed order: name check, settings, footer, permissions, then
        /// subscribers. The id is fixed during the settings step and is then reused by every later
        /// step. isNew selects INSERT statements and skips every diff against stored data. When
        /// isNew is false, listServerInfo.Id must already name a stored list, because the old
        /// settings are looked up by it.
        /// </summary>
        public string SetListServerInfo(ListServerObj listServerInfo, bool isNew)
        {
            using (OleDbConnection conn = new OleDbConnection(GetMEConfigConnString()))
            {
                // Open runs before the try block. A failure to open the configuration database
                // therefore reaches the caller as an exception instead of turning into the
                // empty-string return.
                conn.Open();

                try
                {
                    /* Read the old settings if the list exists */
                    ListServerObj oldSettings = null;
                    if (!isNew)
                    {
                        // The stored copy is needed both to tell whether the name changed and to
                        // diff permissions. If it came back null, the dereference at the name
                        // comparison would throw, and the outer catch would return an empty
                        // string.
                        oldSettings = GetListServerInfo(listServerInfo.Id);
                    }

                    /* Find name and change it (add a meaning count) */
                    bool isNameToBeChecked = false;
                    // Trimming here makes every later comparison and the stored display name use
                    // the trimmed form.
                    listServerInfo.Name = listServerInfo.Name.Trim();
                    if (isNew)
                    {
                        isNameToBeChecked = true;
                    }
                    else
                    {
                        // The check compares lowercase forms, so a rename that only changes letter
                        // case, such as "sales" to "Sales", is not checked for uniqueness.
                        if (oldSettings.Name.ToLower().Trim() != listServerInfo.Name.ToLower())
                        {
                            isNameToBeChecked = true;
                        }
                    }
                    int count = 0;
                    string nameToCheck = listServerInfo.Name;
                    if (isNameToBeChecked)
                    {
                        bool isExistingName = true;
                        // The full list is re-read on each pass and compared case-insensitively,
                        // with stored names trimmed. Example: if "Sales" and "Sales (1)" both
                        // exist, "Sales" fails the check, "Sales (1)" fails, and "Sales (2)" is
                        // kept. The suffix is always added to the original trimmed name, never
                        // stacked onto an earlier suffix.
                        while (isExistingName)
                        {
                            List<ListServerObj> existingListServers = GetListServerList();
                            var existingListServer = existingListServers.Where(listServer => listServer.Name.ToLower().Trim() == nameToCheck.ToLower());
                            if (existingListServer.Count() == 0)
                            {
                                isExistingName = false;
                            }
                            else
                            {
                                count++;
                                nameToCheck = string.Format("{0} ({1})", listServerInfo.Name, count);
                            }
                        }
                    }
                    // When no check ran, nameToCheck still equals the trimmed input, so this
                    // leaves the name unchanged.
                    listServerInfo.Name = nameToCheck;

                    /* Settings insert */
                    using (OleDbCommand command = conn.CreateCommand())
                    {
                        OleDbParameter paramListName = command.CreateParameter();
                        paramListName.DbType = DbType.String;
                        paramListName.ParameterName = "@ListName";
                        paramListName.Value = listServerInfo.ListName;

                        OleDbParameter paramDisplayName = command.CreateParameter();
                        paramDisplayName.DbType = DbType.String;
                        paramDisplayName.ParameterName = "@Name";
                        paramDisplayName.Value = listServerInfo.Name;

                        OleDbParameter paramDomain = command.CreateParameter();
                        paramDomain.DbType = DbType.String;
                        paramDomain.ParameterName = "@Domain";
                        paramDomain.Value = listServerInfo.Domain;

                        OleDbParameter paramType = command.CreateParameter();
                        paramType.DbType = DbType.Int32;
                        paramType.ParameterName = "@Type";
                        paramType.Value = (int)listServerInfo.Type;

                        OleDbParameter paramDBBackend = command.CreateParameter();
                        paramDBBackend.DbType = DbType.Int32;
                        paramDBBackend.ParameterName = "@DBBackend";
                        // Both the dbbackend column and the dbtype column receive the same
                        // DBSetting.Type value.
                        paramDBBackend.Value = (int)listServerInfo.DBSetting.Type;

                        OleDbParameter paramDBType = command.CreateParameter();
                        paramDBType.DbType = DbType.Int32;
                        paramDBType.ParameterName = "@DBType";
                        paramDBType.Value = (int)listServerInfo.DBSetting.Type;

                        OleDbParameter paramDBPath = command.CreateParameter();
                        paramDBPath.DbType = DbType.String;
                        paramDBPath.ParameterName = "@DBPath";
                        paramDBPath.Value = listServerInfo.DBSetting.Path;

                        OleDbParameter paramDBServer = command.CreateParameter();
                        paramDBServer.DbType = DbType.String;
                        paramDBServer.ParameterName = "@DBServer";
                        paramDBServer.Value = listServerInfo.DBSetting.Server;

                        OleDbParameter paramDBDatabase = command.CreateParameter();
                        paramDBDatabase.DbType = DbType.String;
                        paramDBDatabase.ParameterName = "@DBDatabase";
                        paramDBDatabase.Value = listServerInfo.DBSetting.Database;

                        OleDbParameter paramDBUser = command.CreateParameter();
                        paramDBUser.DbType = DbType.String;
                        paramDBUser.ParameterName = "@DBUser";
                        paramDBUser.Value = listServerInfo.DBSetting.User;

                        OleDbParameter paramDBPassword = command.CreateParameter();
                        paramDBPassword.DbType = DbType.String;
                        paramDBPassword.ParameterName = "@DBPassword";
                        // The database password is stored encrypted under the ListServerDatabase
                        // key, and a null result is stored as an empty string. The plain
                        // DBSetting.Password is still used further down to build the SQL Server
                        // connection string.
                        paramDBPassword.Value = this.EncryptMEPassword(MEEncryptKeys.ListServerDatabase, listServerInfo.DBSetting.Password);
                        if (paramDBPassword.Value == null)
                        {
                            paramDBPassword.Value = string.Empty;
                        }

                        OleDbParameter paramDBJetTable = command.CreateParameter();
                        paramDBJetTable.DbType = DbType.String;
                        paramDBJetTable.ParameterName = "@DBJetTable";
                        paramDBJetTable.Value = listServerInfo.DBSetting.JetTable;

                        OleDbParameter paramDBSQLTable = command.CreateParameter();
                        paramDBSQLTable.DbType = DbType.String;
                        paramDBSQLTable.ParameterName = "@DBSQLTable";
                        paramDBSQLTable.Value = listServerInfo.DBSetting.SQLTable;

                        OleDbParameter paramIsPasswordRequired = command.CreateParameter();
                        paramIsPasswordRequired.DbType = DbType.Int32;
                        paramIsPasswordRequired.ParameterName = "@IsPasswordRequired";
                        paramIsPasswordRequired.Value = GetIntDBValue(listServerInfo.IsPermissionPasswordRequired);

                        OleDbParameter paramPassword = command.CreateParameter();
                        paramPassword.DbType = DbType.String;
                        paramPassword.ParameterName = "@PermissionPassword";
                        // The permission password uses a separate key, ListServerPermissions, from
                        // the database password, and a null result is likewise stored as an empty
                        // string.
                        paramPassword.Value = this.EncryptMEPassword(MEEncryptKeys.ListServerPermissions, listServerInfo.PermissionPassword);
                        if (paramPassword.Value == null)
                        {
                            paramPassword.Value = string.Empty;
                        }

                        OleDbParameter paramIsUnsubscribeNDR = command.CreateParameter();
                        paramIsUnsubscribeNDR.DbType = DbType.Int32;
                        paramIsUnsubscribeNDR.ParameterName = "@IsUnsubscribeNDR";
                        paramIsUnsubscribeNDR.Value = GetIntDBValue(listServerInfo.IsUnsubscribeNDR);

                        OleDbParameter paramNDRFolder = command.CreateParameter();
                        paramNDRFolder.DbType = DbType.String;
                        paramNDRFolder.ParameterName = "@NDRFolder";
                        paramNDRFolder.Value = listServerInfo.NDRFolder;

                        OleDbParameter paramIsDeleteUserWhenUnsubscribe = command.CreateParameter();
                        paramIsDeleteUserWhenUnsubscribe.DbType = DbType.Int32;
                        paramIsDeleteUserWhenUnsubscribe.ParameterName = "@IsDeleteUserWhenUnsubscribe";
                        paramIsDeleteUserWhenUnsubscribe.Value = GetIntDBValue(listServerInfo.IsDeleteUserWhenUnsubscribe);
                        if (isNew)
                        {
                            // Guid.ToString() gives the 36-character hyphenated form, and the
                            // result is kept in lowercase. The id is written back onto
                            // listServerInfo, so the footer, the permission rows and the return
                            // value all use this same id.
                            listServerInfo.Id = Guid.NewGuid().ToString().ToLowerInvariant().Replace("{", "").Replace("}", "");
                        }
                        OleDbParameter paramID = command.CreateParameter();
                        paramID.DbType = DbType.String;
                        paramID.ParameterName = "@Id";
                        paramID.Value = listServerInfo.Id;

                        // OleDb text commands bind "?" placeholders by position, not by
                        // ParameterName. This Add order must therefore match the column order of
                        // the INSERT and the SET list of the UPDATE, with the id last, because
                        // listid is the last column of the INSERT and the key in the UPDATE's
                        // WHERE.
                        command.Parameters.Add(paramListName);
                        command.Parameters.Add(paramDisplayName);
                        command.Parameters.Add(paramDomain);
                        command.Parameters.Add(paramType);
                        command.Parameters.Add(paramDBBackend);
                        command.Parameters.Add(paramDBType);
                        command.Parameters.Add(paramDBPath);
                        command.Parameters.Add(paramDBServer);
                        command.Parameters.Add(paramDBDatabase);
                        command.Parameters.Add(paramDBUser);
                        command.Parameters.Add(paramDBPassword);
                        command.Parameters.Add(paramDBJetTable);
                        command.Parameters.Add(paramDBSQLTable);
                        command.Parameters.Add(paramIsPasswordRequired);
                        command.Parameters.Add(paramPassword);
                        command.Parameters.Add(paramIsUnsubscribeNDR);
                        command.Parameters.Add(paramNDRFolder);
                        command.Parameters.Add(paramIsDeleteUserWhenUnsubscribe);
                        command.Parameters.Add(paramID);

                        if (isNew)
                        {
                            // The VALUES order matches the Add order above, with 19 placeholders
                            // for 19 parameters.
                            command.CommandText = "INSERT INTO [ls_settings] ([listname], [displayname], [domain], [listmode], [dbbackend], [dbtype], [dbpath], [dbserver], [dbdatabase], [dbuser], [dbpass], [jettable], [sqltable], [passrequired], [password], [unsubndr], [ndrfolder], [deluser], [listid]) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?);";
                        }
                        else
                        {
                            // The same parameter list serves the UPDATE, because the SET columns
                            // follow the INSERT order and listid moves into the WHERE clause.
                            command.CommandText = "UPDATE [ls_settings] SET [listname] = ?, [displayname] = ?, [domain] = ?, [listmode] = ?, [dbbackend] = ?, [dbtype] = ?, [dbpath] = ?, [dbserver] = ?, [dbdatabase] = ?, [dbuser] = ?, [dbpass] = ?, [jettable] = ?, [sqltable] = ?, [passrequired] = ?, [password] = ?, [unsubndr] = ?, [ndrfolder] = ?, [deluser] = ? WHERE [listid] = ?;";
                        }
                        int effectedRows = command.ExecuteNonQuery();
                    }

                    /* List Server footers insert */
                    using (OleDbCommand command = conn.CreateCommand())
                    {
                        // The id is created first but added last, because "?" is bound by position
                        // and listid is the last placeholder in both footer statements.
                        OleDbParameter paramID = command.CreateParameter();
                        paramID.DbType = DbType.String;
                        paramID.ParameterName = "@Id";
                        paramID.Value = listServerInfo.Id;

                        OleDbParameter paramPlainTextFooter = command.CreateParameter();
                        paramPlainTextFooter.DbType = DbType.String;
                        paramPlainTextFooter.ParameterName = "@PlainTextFooter";
                        paramPlainTextFooter.Value = listServerInfo.PlainTextFooter;

                        OleDbParameter paramHTMLFooter = command.CreateParameter();
                        paramHTMLFooter.DbType = DbType.String;
                        paramHTMLFooter.ParameterName = "@HTMLFooter";
                        paramHTMLFooter.Value = listServerInfo.HTMLFooter;

                        OleDbParameter paramIsEnabled = command.CreateParameter();
                        paramIsEnabled.DbType = DbType.Int32;
                        paramIsEnabled.ParameterName = "@Enabled";
                        // The footer row is written as enabled on every save, whatever its earlier
                        // state was.
                        paramIsEnabled.Value = GetIntDBValue(true);

                        command.Parameters.Add(paramPlainTextFooter);
                        command.Parameters.Add(paramHTMLFooter);
                        command.Parameters.Add(paramIsEnabled);
                        command.Parameters.Add(paramID);

                        // A new list gets a new footer row. An edit updates the footer row matched
                        // by listid.
                        if (isNew)
                        {
                            command.CommandText = "INSERT INTO [ls_footer] ([footer_text], [footer_html], [enabled], [listid]) VALUES (?, ?, ?, ?);";
                        }
                        else
                        {
                            command.CommandText = "UPDATE [ls_footer] SET [footer_text] = ?, [footer_html] = ?, [enabled] = ? WHERE [listid] = ?;";
                        }
                        command.ExecuteNonQuery();
                    }

                    /* List Server permissions insert */
                    {
                        // Permissions are only inserted or deleted, never updated in place.
                        // Entries whose id appears in both the old and the new list are left
                        // untouched.
                        List<ListServerPermission> newItems = null;
                        if (isNew)
                        {
                            newItems = listServerInfo.Permissions;
                        }
                        else
                        {
                            // The diff is by id. Example: old ids {a, b} and new ids {b, c} give c
                            // as new and a as deleted, and b is not touched.
                            IEnumerable<string> newItemIds = listServerInfo.Permissions.Select<ListServerPermission, string>(od => od.Id).Except(oldSettings.Permissions.Select<ListServerPermission, string>(d => d.Id));
                            newItems = listServerInfo.Permissions.Where<ListServerPermission>(rule => newItemIds.Contains<string>(rule.Id)).ToList<ListServerPermission>();

                            IEnumerable<string> deletedIds = oldSettings.Permissions.Select<ListServerPermission, string>(od => od.Id).Except(listServerInfo.Permissions.Select<ListServerPermission, string>(d => d.Id));
                            List<ListServerPermission> deletedPermissions = oldSettings.Permissions.Where<ListServerPermission>(rule => deletedIds.Contains<string>(rule.Id)).ToList<ListServerPermission>();
                            // Deletions run only for edits, since a new list has no stored
                            // permissions.
                            foreach (ListServerPermission deletedPermission in deletedPermissions)
                            {
                                using (OleDbCommand command = conn.CreateCommand())
                                {
                                    OleDbParameter paramID = command.CreateParameter();
                                    paramID.DbType = DbType.String;
                                    paramID.ParameterName = "@Id";
                                    paramID.Value = deletedPermission.Id;
                                    command.Parameters.Add(paramID);

                                    // Each removed permission is deleted by its own row id, not by
                                    // listid.
                                    command.CommandText = "DELETE from [ls_permissions] WHERE [id] = ?;";
                                    command.ExecuteNonQuery();
                                }
                            }
                        }

                        // Each inserted permission row gets a freshly generated id rather than
                        // row.Id. That generated id is what later loads return and later diffs
                        // compare against.
                        foreach (ListServerPermission row in newItems)
                        {
                            using (OleDbCommand command = conn.CreateCommand())
                            {
                                OleDbParameter paramID = command.CreateParameter();
                                paramID.DbType = DbType.String;
                                paramID.ParameterName = "@ID";
                                paramID.Value = Guid.NewGuid().ToString().ToLowerInvariant().Replace("{", "").Replace("}", "");

                                OleDbParameter paramEmail = command.CreateParameter();
                                paramEmail.DbType = DbType.String;
                                paramEmail.ParameterName = "@Email";
                                paramEmail.Value = row.Email;

                                OleDbParameter paramListID = command.CreateParameter();
                                paramListID.DbType = DbType.String;
                                paramListID.ParameterName = "@ParamId";
                                paramListID.Value = listServerInfo.Id;

                                // These three parameters are added in the same order as [id],
                                // [email], [listid] in the INSERT, as positional binding requires.
                                command.Parameters.Add(paramID);
                                command.Parameters.Add(paramEmail);
                                command.Parameters.Add(paramListID);

                                command.CommandText = "INSERT INTO [ls_permissions] ([id], [email], [listid]) VALUES (?, ?, ?);";
                                command.ExecuteNonQuery();
                            }
                        }
                    }

                    /* List Server subscribers insert */
                    {
                        List<ListServerSubcriber> newItems = null;
                        List<ListServerSubcriber> oldItems = null;
                        List<ListServerSubcriber> deletedItems = null;
                        List<ListServerSubcriber> updatedItems = null;

                        /* Create table if it does not exist */
                        List<string> existingTables = LoadTablesInListServerDB(listServerInfo.DBSetting);
                        string proposedTable = null;
                        // The table to check depends on the backend: JetTable for Access, SQLTable
                        // for SQL Server.
                        switch (listServerInfo.DBSetting.Type)
                        {
                            case DBType.Access:
                                proposedTable = listServerInfo.DBSetting.JetTable;
                                break;
                            case DBType.SQL:
                                proposedTable = listServerInfo.DBSetting.SQLTable;
                                break;
                        }

                        // The table lookup ignores letter case, so "Subscribers" matches an
                        // existing "subscribers".
                        bool isProposedTableAvailable = existingTables.Where<string>(existingTable => existingTable.ToLowerInvariant() == proposedTable.ToLowerInvariant()).Count() > 0;
                        if (!isProposedTableAvailable)
                        {
                            // The table is created before any subscriber is read or written. For
                            // Access, a missing database file means the database and the table are
                            // created together. A failed create throws, and the outer catch turns
                            // that into an empty-string return.
                            switch (listServerInfo.DBSetting.Type)
                            {
                                case DBType.Access:
                                    if (!File.Exists(listServerInfo.DBSetting.Path))
                                    {
                                        if (!CreateListServerAccessDatabase(listServerInfo))
                                        {
                                            throw new Exception("Unable to create list server db & table");
                                        }
                                    }
                                    else
                                    {
                                        if (!CreateListServerAccessTable(listServerInfo))
                                        {
                                            throw new Exception("Unable to create list server table");
                                        }
                                    }
                                    break;
                                case DBType.SQL:
                                    if (!CreateListServerSQLTable(listServerInfo))
                                    {
                                        throw new Exception("Unable to create list server table");
                                    }
                                    break;
                            }
                        }


                        List<ListServerSubcriber> unsubscribers = null;
                        // unsubscribers is searched further down only for rows flagged
                        // IsUnsubscribed, and only when a new subscriber's email matches one of
                        // them.
                        unsubscribers = GetAllSubscribersFromDBSettings(listServerInfo.DBSetting);
                        oldItems = GetSubscribersFromDBSettings(listServerInfo.DBSetting);

                        // Subscribers are diffed by id against the stored rows. Example: stored
                        // ids {1, 2} and incoming ids {1, 3} give 3 as new, 2 as deleted and 1 as
                        // updated.
                        IEnumerable<string> newItemIds = listServerInfo.Subscribers.Select<ListServerSubcriber, string>(od => od.Id).Except(oldItems.Select<ListServerSubcriber, string>(d => d.Id));
                        newItems = listServerInfo.Subscribers.Where<ListServerSubcriber>(rule => newItemIds.Contains<string>(rule.Id)).ToList<ListServerSubcriber>();

                        IEnumerable<string> deletedIds = oldItems.Select<ListServerSubcriber, string>(od => od.Id).Except(listServerInfo.Subscribers.Select<ListServerSubcriber, string>(d => d.Id));
                        deletedItems = oldItems.Where<ListServerSubcriber>(rule => deletedIds.Contains<string>(rule.Id)).ToList<ListServerSubcriber>();
                        // A deleted row that is already flagged unsubscribed is dropped from the
                        // deletions, so it is neither deleted nor flagged again.
                        deletedItems = deletedItems.Where<ListServerSubcriber>(deletedItem => !deletedItem.IsUnsubscribed).ToList<ListServerSubcriber>();

                        // Every subscriber present on both sides is rewritten, whether or not its
                        // fields changed.
                        IEnumerable<string> updatedIds = listServerInfo.Subscribers.Select<ListServerSubcriber, string>(od => od.Id).Where<string>(updatedId => oldItems.Select<ListServerSubcriber, string>(od => od.Id).Contains<string>(updatedId));
                        updatedItems = listServerInfo.Subscribers.Where<ListServerSubcriber>(rule => updatedIds.Contains<string>(rule.Id)).ToList<ListServerSubcriber>();

                        // Without hard delete, a removed subscriber stays in the table. Its
                        // IsUnsubscribed flag is set, and it joins the updates so that the UPDATE
                        // writes the flag. In the example above, row 2 is then updated rather than
                        // deleted.
                        if (listServerInfo.IsDeleteUserWhenUnsubscribe == false)
                        {
                            foreach (ListServerSubcriber deletedItem in deletedItems)
                            {
                                deletedItem.IsUnsubscribed = true;
                            }
                            updatedItems.AddRange(deletedItems);
                        }

                        // A new subscriber whose email exactly matches an unsubscribed row, with
                        // case-sensitive string equality, takes the id of the first such row. It
                        // is then written as an update of that row, using the new subscriber's own
                        // IsUnsubscribed value, instead of as an insert.
                        foreach (ListServerSubcriber newItem in newItems)
                        {
                            var unsubscribersMatchingNewItems = unsubscribers.Where<ListServerSubcriber>(unsubscriber => (newItem.Email == unsubscriber.Email) && (unsubscriber.IsUnsubscribed == true));
                            if (unsubscribersMatchingNewItems.Count() > 0)
                            {
                                newItem.Id = unsubscribersMatchingNewItems.ToList<ListServerSubcriber>()[0].Id;
                                updatedItems.Add(newItem);
                            }
                        }

                        // This removes from the inserts the subscribers just turned into updates,
                        // so each one is written once, by id, through UPDATE.
                        foreach (ListServerSubcriber updatedItem in updatedItems)
                        {
                            if (newItems.Contains(updatedItem))
                                newItems.Remove(updatedItem);
                        }

                        if (listServerInfo.DBSetting.Type == DBType.Access)
                        {
                            // Access subscriber rows are written over a separate OleDb connection
                            // opened on DBSetting.Path, not over the configuration connection.
                            using (OleDbConnection connListServer = new OleDbConnection(GetCustomConfigConnString(listServerInfo.DBSetting.Path)))
                            {
                                connListServer.Open();
                                // Hard delete applies only when IsDeleteUserWhenUnsubscribe is
                                // true. Otherwise the removed rows were already moved into the
                                // updates. Statements run in this order: deletes, then updates,
                                // then inserts.
                                if (listServerInfo.IsDeleteUserWhenUnsubscribe == true)
                                {
                                    foreach (ListServerSubcriber deletedItem in deletedItems)
                                    {
                                        using (OleDbCommand command = connListServer.CreateCommand())
                                        {
                                            /* Params */
                                            OleDbParameter param_ID = command.CreateParameter();
                                            param_ID.DbType = DbType.String;
                                            param_ID.ParameterName = "@ID";
                                            param_ID.Value = deletedItem.Id;
                                            command.Parameters.Add(param_ID);
                                            // A table name cannot be bound as a parameter, so it
                                            // is placed in brackets with any "]" doubled, which
                                            // keeps the name as a single identifier.
                                            command.CommandText = "DELETE FROM [" + listServerInfo.DBSetting.JetTable.Replace("]", "]]") + "] WHERE [ls_id] = ?";
                                            command.ExecuteNonQuery();
                                        }
                                    }
                                }
                                foreach (ListServerSubcriber updatedItem in updatedItems)
                                {
                                    using (OleDbCommand command = connListServer.CreateCommand())
                                    {
                                        OleDbParameter paramID = command.CreateParameter();
                                        paramID.DbType = DbType.String;
                                        paramID.ParameterName = "@ID";
                                        paramID.Value = updatedItem.Id;

                                        OleDbParameter paramFirstName = command.CreateParameter();
                                        paramFirstName.DbType = DbType.String;
                                        paramFirstName.ParameterName = "@FirstName";
                                        paramFirstName.Value = updatedItem.FirstName;

                                        OleDbParameter paramLastName = command.CreateParameter();
                                        paramLastName.DbType = DbType.String;
                                        paramLastName.ParameterName = "@LastName";
                                        paramLastName.Value = updatedItem.LastName;

                                        OleDbParameter paramEmail = command.CreateParameter();
                                        paramEmail.DbType = DbType.String;
                                        paramEmail.ParameterName = "@Email";
                                        paramEmail.Value = updatedItem.Email;

                                        OleDbParameter paramIsUnsubscribed = command.CreateParameter();
                                        paramIsUnsubscribed.DbType = DbType.Int32;
                                        paramIsUnsubscribed.ParameterName = "@IsUnsubscribed";
                                        paramIsUnsubscribed.Value = GetIntDBValue(updatedItem.IsUnsubscribed);

                                        OleDbParameter paramCompany = command.CreateParameter();
                                        paramCompany.DbType = DbType.String;
                                        paramCompany.ParameterName = "@Company";
                                        paramCompany.Value = updatedItem.Company;

                                        // The id is added last to match the trailing "WHERE
                                        // [ls_id] = ?". The other parameters follow the SET order,
                                        // because binding is positional.
                                        command.Parameters.Add(paramFirstName);
                                        command.Parameters.Add(paramLastName);
                                        command.Parameters.Add(paramEmail);
                                        command.Parameters.Add(paramIsUnsubscribed);
                                        command.Parameters.Add(paramCompany);
                                        command.Parameters.Add(paramID);


                                        command.CommandText = "UPDATE [" + listServerInfo.DBSetting.JetTable.Replace("]", "]]") + "] SET [ls_first] = ?, [ls_last] = ?, [ls_email] = ?, [ls_unsubscribed] = ?, [ls_company] = ? WHERE [ls_id] = ?";
                                        command.ExecuteNonQuery();
                                    }
                                }

                                foreach (ListServerSubcriber newItem in newItems)
                                {
                                    using (OleDbCommand command = connListServer.CreateCommand())
                                    {
                                        OleDbParameter paramID = command.CreateParameter();
                                        paramID.DbType = DbType.String;
                                        paramID.ParameterName = "@ID";
                                        // Inserted subscribers always get a freshly generated id,
                                        // not newItem.Id.
                                        paramID.Value = Guid.NewGuid().ToString().ToLowerInvariant().Replace("{", "").Replace("}", "");

                                        OleDbParameter paramFirstName = command.CreateParameter();
                                        paramFirstName.DbType = DbType.String;
                                        paramFirstName.ParameterName = "@FirstName";
                                        paramFirstName.Value = newItem.FirstName;

                                        OleDbParameter paramLastName = command.CreateParameter();
                                        paramLastName.DbType = DbType.String;
                                        paramLastName.ParameterName = "@LastName";
                                        paramLastName.Value = newItem.LastName;

                                        OleDbParameter paramEmail = command.CreateParameter();
                                        paramEmail.DbType = DbType.String;
                                        paramEmail.ParameterName = "@Email";
                                        paramEmail.Value = newItem.Email;

                                        OleDbParameter paramIsUnsubscribed = command.CreateParameter();
                                        paramIsUnsubscribed.DbType = DbType.Int32;
                                        paramIsUnsubscribed.ParameterName = "@IsUnsubscribed";
                                        paramIsUnsubscribed.Value = GetIntDBValue(newItem.IsUnsubscribed);

                                        OleDbParameter paramCompany = command.CreateParameter();
                                        paramCompany.DbType = DbType.String;
                                        paramCompany.ParameterName = "@Company";
                                        paramCompany.Value = newItem.Company;

                                        // Here the id is added first, because [ls_id] is the first
                                        // column of the INSERT.
                                        command.Parameters.Add(paramID);
                                        command.Parameters.Add(paramFirstName);
                                        command.Parameters.Add(paramLastName);
                                        command.Parameters.Add(paramEmail);
                                        command.Parameters.Add(paramIsUnsubscribed);
                                        command.Parameters.Add(paramCompany);

                                        command.CommandText = "INSERT INTO [" + listServerInfo.DBSetting.JetTable.Replace("]", "]]") + "] ([ls_id], [ls_first], [ls_last], [ls_email], [ls_unsubscribed], [ls_company]) VALUES (?, ?, ?, ?, ?, ?);";
                                        command.ExecuteNonQuery();
                                    }
                                }
                            }
                        }
                        else
                        {
                            // The connection string is built from DBSetting's server, database and
                            // user, with the password in plain form, not the encrypted value
                            // stored in the settings row.
                            using (SqlConnection connListServer = new SqlConnection(GetCustomSQLServerConnString(listServerInfo.DBSetting.Server, listServerInfo.DBSetting.Database, listServerInfo.DBSetting.User, listServerInfo.DBSetting.Password)))
                            {
                                // Errors in the SQL Server branch are traced here and then passed
                                // on to the outer catch, so the method returns an empty string, as
                                // it does for Access errors.
                                try
                                {
                                    connListServer.Open();
                                    // The SQL Server branch follows the same order as the Access
                                    // branch: hard deletes only when IsDeleteUserWhenUnsubscribe
                                    // is true, then updates, then inserts.
                                    if (listServerInfo.IsDeleteUserWhenUnsubscribe == true)
                                    {
                                        foreach (ListServerSubcriber deletedItem in deletedItems)
                                        {
                                            using (SqlCommand command = connListServer.CreateCommand())
                                            {
                                                /* Params */
                                                SqlParameter param_ID = command.CreateParameter();
                                                param_ID.DbType = DbType.String;
                                                param_ID.ParameterName = "@ID";
                                                param_ID.Value = deletedItem.Id;

                                                command.Parameters.Add(param_ID);
                                                // SqlClient binds parameters by name, so "@ID" in
                                                // the text must match ParameterName exactly.
                                                command.CommandText = "DELETE FROM [" + listServerInfo.DBSetting.SQLTable.Replace("]", "]]") + "] WHERE [ls_id] = @ID";
                                                command.ExecuteNonQuery();
                                            }
                                        }
                                    }

                                    foreach (ListServerSubcriber updatedItem in updatedItems)
                                    {
                                        using (SqlCommand command = connListServer.CreateCommand())
                                        {
                                            SqlParameter paramID = command.CreateParameter();
                                            paramID.DbType = DbType.String;
                                            paramID.ParameterName = "@ID";
                                            paramID.Value = updatedItem.Id;

                                            SqlParameter paramFirstName = command.CreateParameter();
                                            paramFirstName.DbType = DbType.String;
                                            paramFirstName.ParameterName = "@FirstName";
                                            paramFirstName.Value = updatedItem.FirstName;

                                            SqlParameter paramLastName = command.CreateParameter();
                                            paramLastName.DbType = DbType.String;
                                            paramLastName.ParameterName = "@LastName";
                                            paramLastName.Value = updatedItem.LastName;

                                            SqlParameter paramEmail = command.CreateParameter();
                                            paramEmail.DbType = DbType.String;
                                            paramEmail.ParameterName = "@Email";
                                            paramEmail.Value = updatedItem.Email;

                                            SqlParameter paramIsUnsubscribed = command.CreateParameter();
                                            paramIsUnsubscribed.DbType = DbType.Int32;
                                            paramIsUnsubscribed.ParameterName = "@IsUnsubscribed";
                                            paramIsUnsubscribed.Value = GetIntDBValue(updatedItem.IsUnsubscribed);

                                            SqlParameter paramCompany = command.CreateParameter();
                                            paramCompany.DbType = DbType.String;
                                            paramCompany.ParameterName = "@Company";
                                            paramCompany.Value = updatedItem.Company;

                                            // With named binding, adding the id last has no effect
                                            // on which value each placeholder receives.
                                            command.Parameters.Add(paramFirstName);
                                            command.Parameters.Add(paramLastName);
                                            command.Parameters.Add(paramEmail);
                                            command.Parameters.Add(paramIsUnsubscribed);
                                            command.Parameters.Add(paramCompany);
                                            command.Parameters.Add(paramID);

                                            command.CommandText = "UPDATE [" + listServerInfo.DBSetting.SQLTable.Replace("]", "]]") + "] SET [ls_first] = @FirstName, [ls_last] = @LastName, [ls_email] = @Email, [ls_unsubscribed] = @IsUnsubscribed, [ls_company] = @Company WHERE [ls_id] = @ID";
                                            command.ExecuteNonQuery();
                                        }
                                    }

                                    foreach (ListServerSubcriber newItem in newItems)
                                    {
                                        using (SqlCommand command = connListServer.CreateCommand())
                                        {
                                            SqlParameter paramID = command.CreateParameter();
                                            paramID.DbType = DbType.String;
                                            paramID.ParameterName = "@ID";
                                            // As in the Access branch, a fresh lowercase GUID
                                            // becomes the new row's ls_id.
                                            paramID.Value = Guid.NewGuid().ToString().ToLowerInvariant().Replace("{", "").Replace("}", "");

                                            SqlParameter paramFirstName = command.CreateParameter();
                                            paramFirstName.DbType = DbType.String;
                                            paramFirstName.ParameterName = "@FirstName";
                                            paramFirstName.Value = newItem.FirstName;

                                            SqlParameter paramLastName = command.CreateParameter();
                                            paramLastName.DbType = DbType.String;
                                            paramLastName.ParameterName = "@LastName";
                                            paramLastName.Value = newItem.LastName;

                                            SqlParameter paramEmail = command.CreateParameter();
                                            paramEmail.DbType = DbType.String;
                                            paramEmail.ParameterName = "@Email";
                                            paramEmail.Value = newItem.Email;

                                            SqlParameter paramIsUnsubscribed = command.CreateParameter();
                                            paramIsUnsubscribed.DbType = DbType.Int32;
                                            paramIsUnsubscribed.ParameterName = "@IsUnsubscribed";
                                            paramIsUnsubscribed.Value = GetIntDBValue(newItem.IsUnsubscribed);

                                            SqlParameter paramCompany = command.CreateParameter();
                                            paramCompany.DbType = DbType.String;
                                            paramCompany.ParameterName = "@Company";
                                            paramCompany.Value = newItem.Company;

                                            command.Parameters.Add(paramID);
                                            command.Parameters.Add(paramFirstName);
                                            command.Parameters.Add(paramLastName);
                                            command.Parameters.Add(paramEmail);
                                            command.Parameters.Add(paramIsUnsubscribed);
                                            command.Parameters.Add(paramCompany);

                                            command.CommandText = "INSERT INTO [" + listServerInfo.DBSetting.SQLTable.Replace("]", "]]") + "] ([ls_id], [ls_first], [ls_last], [ls_email], [ls_unsubscribed], [ls_company]) VALUES (@ID, @FirstName, @LastName, @Email, @IsUnsubscribed, @Company);";
                                            command.ExecuteNonQuery();
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Trace.WriteLine("Error: SetListServerInfo() - " + ex, logCategory);
                                    throw;
                                }
                                finally
                                {
                                    // This closes the SQL Server connection on both success and
                                    // rethrow, before the using block disposes it.
                                    connListServer.Close();
                                }
                            }
                        }
                    }

                    // WriteRefresh runs only after every write above has completed. It does not
                    // run when an exception reaches the outer catch.
                    _antispamConfiguration.WriteRefresh();
                }
                catch (Exception ex)
                {
                    // Any failure in the try is traced and reported only as an empty string.
                    // Statements that already ran stay committed, because no transaction wraps
                    // them, and WriteRefresh is not called.
                    Trace.WriteLine("Error: SetListServerInfo - " + ex, logCategory);
                    return string.Empty;
                }
            }

            // For a new list this is the GUID generated at the settings step. For an edit it is
            // the caller's own id.
            return listServerInfo.Id;
        }
        #endregion
    }
}
