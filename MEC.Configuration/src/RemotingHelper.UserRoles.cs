/*
 * Looks up users and groups for access-control lists, reads the access-control settings file,
 * reports when that file changes on disk, queues user changes for other nodes and rebuilds a cache
 * of roles keyed by SID. Searches go to Active Directory through GetSId or to the local machine's
 * WinNT directory, chosen by the UsingActiveDirectory setting. GetUserManagementSettings parses
 * the XML file at _filename and stores its write time in the static LastModifiedTime, which
 * AclXmlUpdated compares against the file later. FillUserRoleCache runs under
 * rolesCacheSyncObject, either from the timer or on demand when ResetUserRoleCache is set. It
 * builds a new dictionary through ResolvePermissions and ConvertRoles and then swaps it into
 * rolesCache in one step.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using System.Xml;
using System.DirectoryServices;

using Microsoft.Win32;

using ML.Remoting;

using MEC.Configuration.Base;
using MailEssentials.ControlLists;
using MEC.Sid;

namespace MEC.Configuration {
    /// <summary>
    /// If names or namespace for classes or methods are changed will create erros on Unserialization and or Serialization
    /// </summary>
    public partial class RemotingHelper : MarshalByRefObject
                                            , IRemotingComponent
                                            , IRemotingHelper
    {

        #region perm and acl xml
        #region Set and Get ACL
        /// <summary>
        /// Serch for user by name
        /// </summary>
        /// <param name="name">Name of user</param>
        /// <returns>The list of users</returns>
        private List<SidInfo> GetUsersFromAD(string name, bool isReturnOneUser)
        {
            // Results build up here and are returned even when the lookup throws, so callers get
            // an empty or partial list rather than an exception.
            List<SidInfo> infoSids = new List<SidInfo>();

            // Passed to GetADItems as its count argument: 1 when a single user is wanted, as the
            // availability probe in FillUserRoleCache asks, otherwise -1.
            int maxUsers = -1;
            if (isReturnOneUser)
                maxUsers = 1;

            try
            {
                List<ADItem> userList = null;
                // With an empty or null name every pattern stays "*" and the domain stays null, so
                // the query matches any user or group in any domain.
                string allDomains = "*";
                string userName = allDomains;
                string domain = null;
                if (!string.IsNullOrEmpty(name))
                {
                    string domainNameOnly = name;

                    string fallbackDomainName = null;
                    // The backslash must come after at least one character; a name starting with a
                    // backslash falls to the '@' branch. "CORP\jdoe" gives domain "CORP", and both
                    // patterns become "*jdoe*". Only the first two parts of the split are used.
                    if (name.IndexOf(@"\") > 0)
                    {
                        var names = name.Split('\\');
                        fallbackDomainName = names[0];
                        domainNameOnly = names[1];
                        userName = string.Format("*{0}*", domainNameOnly);
                    }
                    else
                    {
                        // "jdoe@corp" gives domain "corp", account pattern "*jdoe*" and
                        // display-name pattern "*jdoe@corp*", the whole input. A plain "jdoe" has
                        // no second part, so the domain stays null and every domain is searched.
                        var names = name.Split('@');
                        domainNameOnly = names[0];
                        if (names.Length > 1)
                        {
                            fallbackDomainName = names[1];
                        }
                        userName = string.Format("*{0}*", name);
                    }
                    // allDomains is reused here as the pattern for email, proxy address and
                    // account name. userName only feeds the display-name filter.
                    allDomains = string.Format("*{0}*", domainNameOnly);
                    domain = fallbackDomainName;
                }

                //in case of for example administrator if domain is left null it searches all domains
                userList = GetSId.GetADItems(new GetSId.FilterLogic(GetSId.ADOperator.Or
                    , new KeyValuePair<GetSId.ADFilters, string>(GetSId.ADFilters.UserEmail, allDomains)
                    , new KeyValuePair<GetSId.ADFilters, string>(GetSId.ADFilters.UserProxyAddress, allDomains)
                    , new KeyValuePair<GetSId.ADFilters, string>(GetSId.ADFilters.UserAccountName, allDomains)
                    , new KeyValuePair<GetSId.ADFilters, string>(GetSId.ADFilters.UserDisplayName, userName)
                    , new KeyValuePair<GetSId.ADFilters, string>(GetSId.ADFilters.Domain, domain)
                ), new GetSId.ObjectClassLogic(GetSId.ADOperator.Or, GetSId.ObjectClassType.GROUP, GetSId.ObjectClassType.USER)
                , new GetSId.SelectPopertiesCollection(GetSId.SelectProperties.ObjectClass, GetSId.SelectProperties.EmailAddresses, GetSId.SelectProperties.Domain, GetSId.SelectProperties.Name, GetSId.SelectProperties.UserPrincipalName, GetSId.SelectProperties.SID)
                , maxUsers, (GetSId.ADSettings)null);

                // The query ORs the email, proxy-address, account-name and display-name patterns
                // together with the domain, and takes only user or group objects. It loads the
                // object class, addresses, domain, name, UPN and SID of each match.
                foreach (ADItem item in userList)
                {
                    SidInfo infoSid = new SidInfo();

                    // The first address goes into the display text as-is, so a value such as
                    // "DOMAIN\Name (SMTP:...)" keeps any prefix the directory returns.
                    if (item.EmailAddresses.Count > 0)
                        infoSid.DisplayName = String.Format(@"{0}\{1} ({2})", item.Domain, item.Name, item.EmailAddresses[0]);
                    else
                        infoSid.DisplayName = String.Format(@"{0}\{1}", item.Domain, item.Name);

                    infoSid.Sid = item.SID;
                    // Groups get empty alias, email and username. Only users have their addresses
                    // and UPN read.
                    infoSid.IsGroup = item.ObjectClasses.Contains(GetSId.ObjectClassType.GROUP);

                    if (infoSid.IsGroup)
                    {
                        infoSid.Alias = string.Empty;
                        infoSid.Email = string.Empty;
                        infoSid.Username = string.Empty;
                    }
                    else
                    {
                        // The first address becomes Email, lower-cased and stripped of "smtp:" by
                        // RemoveSmtp. Later differing addresses are joined with ';' into Alias
                        // without being stripped. For ["SMTP:a@x","smtp:b@x","smtp:c@x"] this
                        // gives Email "a@x" and Alias "smtp:b@x;smtp:c@x".
                        infoSid.Email = string.Empty;
                        bool isDefaultEmail = true;
                        foreach (string proxyAddress in item.EmailAddresses)
                        {
                            if (proxyAddress.ToLower() != infoSid.Email.ToLower())
                            {
                                if (isDefaultEmail)
                                {
                                    if (String.IsNullOrEmpty(infoSid.Email))
                                        infoSid.Email = RemoveSmtp(proxyAddress);
                                    else if (infoSid.Email.ToLower() != proxyAddress.ToLower())
                                    {
                                        infoSid.Alias = proxyAddress;
                                        isDefaultEmail = false;
                                    }
                                }
                                else if (infoSid.Email.ToLower() != proxyAddress.ToLower())
                                    infoSid.Alias = infoSid.Alias + ";" + proxyAddress;
                            }
                        }

                        // Username is assigned only when the UPN has text; otherwise it is left at
                        // whatever SidInfo starts with.
                        if (!String.IsNullOrWhiteSpace(item.UserPrincipalName))
                        {
                            infoSid.Username = item.UserPrincipalName;
                        }
                    }

                    infoSids.Add(infoSid);
                }
            }
            catch (Exception e)
            {
                // Any failure, including one partway through the loop, is only traced. Items added
                // before it stay in the returned list.
                System.Diagnostics.Trace.WriteLine("error: GetUsersFromAD :" + e, logCategory);
            }
            return infoSids;
        }

        /// <summary>
        /// Lists the local machine's WinNT directory and keeps children whose name contains the
        /// search text, ignoring case. An empty name matches every child, and a null name throws,
        /// which SearchByName catches.
        /// </summary>
        private List<SidInfo> GetUsersFromSMTP(string name)
        {
            List<SidInfo> infoSids = new List<SidInfo>();
            String parameters = String.Format("WinNT://{0}", System.Environment.MachineName);

            DirectoryEntry directoryEntry = new DirectoryEntry(parameters);

            foreach (DirectoryEntry child in directoryEntry.Children)
            {
                if (child.Name.ToLower().Contains(name.ToLower()))
                {
                    // The group test compares SchemaClassName with "Group" case-sensitively, the
                    // same test used for IsGroup below.
                    WriteToLogFile(string.Format("Showing Name: {0} and is part of a group? {1}", child.Name, child.SchemaClassName == "Group"));

                    //check if item found is a user and not a computer
                    var isUser = true;
                    // If reading objectClass fails, the error is logged and isUser stays true, so
                    // the entry is still considered.
                    try
                    {
                        var classTypes = child.Properties["objectClass"];
                        // A single "computer" value among the object classes is enough to exclude
                        // the entry.
                        for (var icount = 0; icount < classTypes.Count; icount++)
                        {
                            WriteToLogFile("objectClass: " + classTypes[icount].ToString());
                            if (classTypes[icount].ToString() == "computer")
                            {
                                isUser = false;
                                break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteToLogFile("error: Local Mode Checking if found item is a user or computer" + ex);
                    }

                    if (isUser)
                    {
                        WriteToLogFile("Name Found Getting more details ");
                        bool isGroup = child.SchemaClassName == "Group";
                        var sidProperty = child.Properties["objectSid"];
                        // Entries without an objectSid value are skipped silently. The raw bytes
                        // are turned into the string SID form, read from offset 0.
                        if (sidProperty != null && sidProperty.Value != null)
                        {
                            SecurityIdentifier sid = new SecurityIdentifier((byte[])sidProperty.Value, 0);
                            WriteToLogFile("Sid Value: " + sid.Value);
                            String userName = String.Empty;
                            //systems like windows 7 do not have the username inside child so we just use the Name instead.
                            if (String.IsNullOrEmpty(child.Username))
                            {
                                userName = child.Name;
                            }
                            else
                            {
                                userName = child.Username;
                            }
                            // Local entries get the bare child name as DisplayName, with no domain
                            // prefix, and empty Email and Alias.
                            infoSids.Add(new SidInfo() { DisplayName = child.Name, IsGroup = isGroup, Sid = sid.Value, Email = String.Empty, Alias = String.Empty, Username = userName });
                        }
                    }
                }
            }

            return infoSids;
        }

        /// <summary>
        /// Check if the username and password authenticate
        /// </summary>
        /// <param name="username">Username to authenticate</param>
        /// <param name="password">Password for the username</param>
        /// <param name="isAD">If true check against ActiveDirectory otherwise check against local machine</param>
        /// <returns>True if login is authenticate</returns>
        public bool IsAuthenticate(string username, string password, bool isAD)
        {
            // Passes straight through to GetSId; isAD chooses directory or local-machine
            // authentication there.
            return GetSId.IsAuthenticate(username, password, isAD);
        }

        /// <summary>
        /// Serch for user by name
        /// </summary>
        /// <param name="name">Name of user</param>
        /// <returns>The list of users</returns>
        public List<SidInfo> SearchByName(string name)
        {
            // Reads UsingActiveDirectory from the current access-control object to pick the
            // source. The directory search is asked for all matches, not just one.
            List<SidInfo> infoSids = new List<SidInfo>();
            WriteToLogFile("Search Name: " + name);

            try
            {
                if (GetUserManagementObject().UsingActiveDirectory)
                {
                    infoSids = GetUsersFromAD(name, false);
                }
                else
                {
                    infoSids = GetUsersFromSMTP(name);
                }
            }
            catch (Exception ex)
            {
                // GetUsersFromAD already catches its own errors, so this mainly catches failures
                // from the local search or from getting the settings object. The result is then an
                // empty list.
                WriteToLogFile("error: SearchByName for acl: " + ex);
            }
            return infoSids;
        }

        /// <summary>
        /// Remove smtp from proxy address string
        /// </summary>
        /// <param name="proxyaddress">Proxy string</param>
        /// <returns>Email address</returns>
        internal string RemoveSmtp(string proxyaddress)
        {
            // The whole string is lower-cased even when no prefix is present: "SMTP:John@X"
            // becomes "john@x", and "X400:ABC" comes back as "x400:abc".
            proxyaddress = proxyaddress.ToLower();
            if (proxyaddress.StartsWith("smtp:"))
            {
                return (proxyaddress.Substring(proxyaddress.IndexOf(@":") + 1));
            }

            return (proxyaddress);
        }


        /// <summary>
        /// Reports a change whenever the file's write time differs from the one stored at the last
        /// load, earlier or later. It does not update the stored time, so it keeps returning true
        /// until GetUserManagementSettings reads the file again.
        /// </summary>
        public bool AclXmlUpdated()
        {
            FileInfo fileInfo = new FileInfo(this._filename);
            if (fileInfo.Exists)
            {
                if (RemotingHelper.LastModifiedTime != fileInfo.LastWriteTime)
                {
                    WriteToLogFile("ACL Xml Updated");
                    return true;
                }
                return false;
            }
            else
                return false;//No file is an error so do not return true;
        }
        #endregion
        #endregion

        /// <summary>
        /// Keep list users changed, removed or added
        /// </summary>
        /// <param name="currentUserManagementObject">The object currently saved in the file</param>
        /// <param name="newUserManagementObject">The new object</param>
        public void SynchronizeMultiserverUserManagementObject(UserManagement currentUserManagementObject, UserManagement newUserManagementObject)
        {
            // The entry log line is written even when sync is off. The comparison, the queuing and
            // the closing log line happen only for a multi-node setup with access-control sync
            // enabled.
            CentralizationObj objCentralizationSettings = GetCentralizationSettings();

            WriteToLogFile(">>>SynchronizeMultiserverUserManagementObject() multi server is enabled for access control", "MEC.Configuration.UserManagement");

            if (objCentralizationSettings.MultiNodeSetup.Status != MultiNodeStatus.None
                && objCentralizationSettings.ConfigurationSync.IsAccessControlEnabled)
            {
                //holds the list of added users
                List<User> addedUsers = new List<User>();
                //holds the list of deleted users
                List<User> deletedUsers = new List<User>();
                //holds the list of updated users
                List<User> updatedUsers = new List<User>();

                //Get deleted users
                foreach (User user in currentUserManagementObject.UserList)
                {
                    // Users are matched only by SID through ContainsUser. A user whose SID is
                    // missing from the new list counts as deleted, even if another entry has the
                    // same username.
                    if (ContainsUser(user, newUserManagementObject.UserList) < 0)
                    {
                        deletedUsers.Add(user);
                        WriteToLogFile(String.Format("Removed access control user: sid ({0}), name ({1})", user.Sid, user.Username), "MEC.Configuration.UserManagement");
                    }
                }

                //Get added users
                foreach (User user in newUserManagementObject.UserList)
                {
                    if (ContainsUser(user, currentUserManagementObject.UserList) < 0)
                    {
                        addedUsers.Add(user);
                        WriteToLogFile(String.Format("Added access control user: sid ({0}), name ({1})", user.Sid, user.Username), "MEC.Configuration.UserManagement");
                    }
                }

                //Get updated users
                foreach (User user in newUserManagementObject.UserList)
                {
                    // A newly added SID has no earlier entry, so HasUserChanged returns false for
                    // it and it is not queued again as an update.
                    if (HasUserChanged(user, currentUserManagementObject, newUserManagementObject))
                    {
                        updatedUsers.Add(user);
                        WriteToLogFile(String.Format("Updated access control user: sid ({0}), name ({1})", user.Sid, user.Username), "MEC.Configuration.UserManagement");
                    }
                }

                // Each list is queued with CMultiNodeHandler only when it has entries: deletions
                // first, then additions, then updates.
                if (deletedUsers.Count > 0)
                {
                    CMultiNodeHandler.AddEntry(deletedUsers, MEC.Configuration.Base.Module.UserManagement, MultiNodeAction.Delete);
                    WriteToLogFile("Deleted users enqueued for transfer", "MEC.Configuration.UserManagement");
                }

                if (addedUsers.Count > 0)
                {
                    CMultiNodeHandler.AddEntry(addedUsers, MEC.Configuration.Base.Module.UserManagement, MultiNodeAction.Add);
                    WriteToLogFile("Added users enqueued for transfer", "MEC.Configuration.UserManagement");
                }

                if (updatedUsers.Count > 0)
                {
                    CMultiNodeHandler.AddEntry(updatedUsers, MEC.Configuration.Base.Module.UserManagement, MultiNodeAction.Update);
                    WriteToLogFile("Updated users enqueued for transfer", "MEC.Configuration.UserManagement");
                }

                WriteToLogFile("<<<SynchronizeMultiserverUserManagementObject", "MEC.Configuration.UserManagement");
            }
        }

        /// <summary>
        /// Find the position of the user with the same sid in the list
        /// </summary>
        /// <param name="user">User to look for</param>
        /// <param name="users">List to search</param>
        /// <returns>The index of the user, -1 if not found</returns>
        private int ContainsUser(User user, List<User> users)
        {
            // Exact, case-sensitive string comparison of SIDs. The first match wins, so with
            // duplicate SIDs later entries are never found.
            for (int i = 0; i < users.Count; i++)
            {
                if (users[i].Sid == user.Sid)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Check if the user is updated
        /// </summary>
        private bool HasUserChanged(User user, UserManagement previousUserObject, UserManagement newUserObject)
        {
            foreach (User newUser in newUserObject.UserList)
            {
                // The earlier entry is found by SID. A user with no earlier entry never counts as
                // changed.
                int previousUserIndex = ContainsUser(user, previousUserObject.UserList);
                if (previousUserIndex >= 0)
                {
                    User previousUser = previousUserObject.UserList[previousUserIndex];
                    // A different username, role count, group flag or lock state reports a change
                    // without looking at the role names.
                    if (user.Username != previousUser.Username
                        || user.RoleName.Count != previousUser.RoleName.Count
                        || user.IsGroup != previousUser.IsGroup
                        || user.Locked != previousUser.Locked)
                    {
                        return true;
                    }

                    //Check for inner list change
                    bool hasList2ChangedInList1 = user.RoleName.All(previousUser.RoleName.Contains);
                    if (!hasList2ChangedInList1)
                    {
                        return true;
                    }

                }
            }

            return false;
        }


        #region Get User Management serttings, recursive
        /// <summary>
        /// Get user management settings
        /// </summary>
        public UserManagement GetUserManagementSettings()
        {
            // The outer catch returns null, so callers must handle null. Parse errors inside the
            // file are handled below and give a default object instead.
            try
            {
                //what should be the setting for access control
                Boolean installationType = GetInstallType() == "GFIADCACHE";
                // installationType is true only for one specific install-type string. It seeds the
                // default object and is the fallback when UsingActiveDirectory cannot be parsed.
                UserManagement userManagement = new UserManagement(installationType);

                FileInfo fileInfo = new FileInfo(this._filename);
                // A missing file returns the defaults and leaves LastModifiedTime as it was.
                if (fileInfo.Exists)
                {
                    try
                    {
                        //memorize the last modification
                        RemotingHelper.LastModifiedTime = fileInfo.LastWriteTime;

                        // The write time is stored before parsing, so even if parsing fails,
                        // AclXmlUpdated stops reporting this version of the file as new.
                        XmlDocument document = new XmlDocument();
                        document.Load(this._filename);

                        #region Get Users
                        // Only the first UserList element is read. Its children are taken as users
                        // when their name is "user" in any case.
                        XmlNodeList nodelist = document.GetElementsByTagName("UserList");
                        if (nodelist.Count > 0)
                        {
                            XmlNode xmlNode = nodelist.Item(0);
                            foreach (XmlNode item in xmlNode.ChildNodes)
                            {
                                //Get user at a time
                                if (item.Name.ToLowerInvariant() == "user")
                                {
                                    User user = new User();

                                    //Get user data
                                    foreach (XmlNode node in item.ChildNodes)
                                    {
                                        // Element names are matched in any case, and unknown
                                        // elements are ignored, so extra fields in the file do no
                                        // harm.
                                        switch (node.Name.ToLowerInvariant())
                                        {
                                            case "sid":
                                                user.Sid = node.InnerText;
                                                break;
                                            case "isgroup":
                                                Boolean installType = false;
                                                // Text that does not parse gives false. Writing the
                                                // normalised value back changes only the in-memory
                                                // document, which is never saved here.
                                                Boolean.TryParse(node.InnerText, out installType);
                                                user.IsGroup = installType;
                                                node.InnerText = installType.ToString();
                                                break;
                                            case "locked":
                                                Boolean locked = false;
                                                Boolean.TryParse(node.InnerText, out locked);
                                                user.Locked = locked;
                                                node.InnerText = locked.ToString();
                                                break;
                                            case "username":
                                                user.Username = node.InnerText;
                                                break;
                                            case "rolename":
                                                // Several rolename elements add to the same list.
                                                // Only children named "string" count as roles.
                                                if (user.RoleName == null)
                                                    user.RoleName = new List<String>();
                                                //Get user roles
                                                foreach (XmlNode itemRole in node.ChildNodes)
                                                {
                                                    if (itemRole.Name.ToLowerInvariant() == "string")
                                                    {
                                                        user.RoleName.Add(itemRole.InnerText);
                                                    }
                                                }
                                                break;
                                            default:
                                                break;
                                        }
                                    }

                                    // Users are added even when no sid element was present.
                                    userManagement.UserList.Add(user);
                                }
                            }
                        }

                        //Set property
                        nodelist = document.GetElementsByTagName("UsingActiveDirectory");
                        // The default from the constructor stays unless the element exists. Text
                        // that does not parse falls back to the install type.
                        if (nodelist != null && nodelist.Count > 0)
                        {
                            XmlNode xmlNode = nodelist[0];

                            Boolean bUsingActiveDirectory = false;

                            if (!Boolean.TryParse(xmlNode.InnerText, out bUsingActiveDirectory))
                            {
                                // Failed parsing the value - defaulting it to the installation type.
                                bUsingActiveDirectory = installationType;
                            }
                            userManagement.UsingActiveDirectory = bUsingActiveDirectory;
                            xmlNode.InnerText = bUsingActiveDirectory.ToString();
                        }
                        #endregion
                        System.Diagnostics.Trace.WriteLine("GetUserManagementSettings Successful", logCategory);
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine("error: GetUserManagementSettings Failed with " + ex, logCategory);
                        // Any parse error discards users already read and returns a fresh default
                        // object.
                        userManagement = new UserManagement(installationType);
                    }
                }
                return userManagement;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("Error: GetUserManagementSettings: " + ex, logCategory);
                return null;
            }
        }
        #endregion

        private void permissionsCacheTimer_Elapsed(Object sender, ElapsedEventArgs e)
        {
            // Timer runs pass fromTimer true, so they rebuild the cache whether or not a reset was
            // requested.
            FillUserRoleCache(true);
        }

        private void FillUserRoleCache(bool fromTimer)
        {
            bool bStarted = false;
            try
            {
                // The lock allows one rebuild at a time. An early return still runs the finally,
                // which releases the lock but does not restart the timer, because bStarted is
                // still false.
                Monitor.Enter(rolesCacheSyncObject);
                if (!fromTimer)
                {
                    // CompareExchange with equal values is an atomic read. Calls that are not from
                    // the timer do nothing unless ResetUserRoleCache is non-zero.
                    if (Interlocked.CompareExchange(ref ResetUserRoleCache, 0, 0) == 0)
                    {
                        return;
                    }
                }
                // Stopping the timer keeps Elapsed from firing while the rebuild runs. The finally
                // starts it again.
                permissionsCacheTimer.Stop();
                bStarted = true;
                // Probes the directory for one user with the match-all search. GetUsersFromAD
                // swallows errors, so a failed query also counts as unavailable.
                bool available = this.GetUsersFromAD(string.Empty, true).Count > 0;
                isGlobalActiveDirectoryAvailable = available;

                // Roles are built in a new dictionary and swapped in with one atomic exchange, so
                // readers of rolesCache see the old cache or the complete new one. If
                // ResolvePermissions throws, the swap is skipped and the old cache stays.
                var tmpDictionary = new ConcurrentDictionary<string, Roles>();

                ResolvePermissions(tmpDictionary);
                Interlocked.Exchange(ref rolesCache, tmpDictionary);

                // If AD is gone or on the way back - refreshing the cache more rgearly. If no action required - cache will be updated once per 20 mins.
                WriteToLogFile(String.Format("Finished permission resolving. AD available: {0}. Applying long cache refresh period. <<<<<<<<<<", available)
                                                                                                                            , "PermissionCache");
                // After a successful rebuild the next timer run comes in 20 minutes.
                permissionsCacheTimer.Interval = TimeSpan.FromMinutes(20).TotalMilliseconds;

                // The reset flag is cleared only after success, so a failed rebuild leaves it set
                // and the next on-demand call tries again.
                Interlocked.Exchange(ref ResetUserRoleCache, 0);
            }
            catch (Exception ex)
            {
                WriteToLogFile(String.Format("Finished permission resolving with ERROR. AD available: {0}. Applying short cache refresh period. <<<<<<<<<<", isGlobalActiveDirectoryAvailable)
                                                                                                                        , "PermissionCache");
                // After a failure the timer is shortened to one minute so a rebuild is tried again
                // soon.
                permissionsCacheTimer.Interval = TimeSpan.FromMinutes(1).TotalMilliseconds;
                WriteToLogFile("permissionsCacheTimer_Elapsed - " + ex, "PermissionCache");
            }
            finally
            {
                if (bStarted)
                {
                    permissionsCacheTimer.Start();
                }
                // Not checking for the locking's success (Monitor_TryEnter) as the code doesn't exit if the locking fails...
                Monitor.Exit(rolesCacheSyncObject);
            }
        }

        /// <summary>
        /// The argument must be a ConcurrentDictionary&lt;string, Roles&gt;; any other type throws
        /// InvalidCastException, which is not caught here. Errors other than thread aborts
        /// propagate to FillUserRoleCache.
        /// </summary>
        private void ResolvePermissions(Object rolesToFillObj)
        {
            List<string> addedSids = new List<string>();
            UserManagement userManagement = null;
            try
            {
                var rolesToFill = (ConcurrentDictionary<string, Roles>)rolesToFillObj;
                WriteToLogFile("Starting permission resolving >>>>>>>>>>", "PermissionCache");

                //Get AccessControl Acl object
                userManagement = GetUserManagementObject();

                List<User> userList = userManagement.UserList;
                foreach (User user in userList)
                {
                    var rolesStringList = user.RoleName;
                    if (!user.IsGroup)
                    {
                        // Keys are lower-cased SIDs. When the same SID appears again, its roles
                        // are merged into the existing value through ConvertRoles rather than
                        // replacing it.
                        rolesToFill.AddOrUpdate(user.Sid.ToLowerInvariant(), (sid) => ConvertRoles(rolesStringList), (sid, role) => ConvertRoles(rolesStringList, role));

                        // Log lines are deduplicated by their full text, so the same SID is logged
                        // again when its merged roles differ.
                        var resolvedSID = string.Format("User SID: {0} - Roles: {1}", user.Sid.ToLowerInvariant(), rolesToFill[user.Sid.ToLowerInvariant()]);
                        if (!addedSids.Contains(resolvedSID))
                        {
                            addedSids.Add(resolvedSID);

                            WriteToLogFile(resolvedSID, "PermissionCache");
                        }
                    }
                    else
                        //For each user inside of the group
                    {
                        WriteToLogFile(String.Format("Looking for users in ACL group - {0}", user.Sid), "PermissionCache");
                        // Groups are passed to AssignRolesToGroupMembers with the same dictionary
                        // and log list, both by reference.
                        AssignRolesToGroupMembers(user.Sid, rolesStringList, ref rolesToFill, ref addedSids, userManagement, null, null);
                    }
                }
            }
            catch (ThreadAbortException)
            {
                WriteToLogFile("Warning: Resolving Permissions has stopped. This can be because the service is being stopped.", "PermissionCache");
                //Return right away since there is no reason to want to assign roles if the thread is aborting
                return;
            }
            finally
            {
                try
                {
                    // Clears the log list and the settings object's user list, drops the
                    // references and forces a full garbage collection. Any error during this
                    // cleanup is swallowed.
                    if (addedSids != null)
                    {
                        addedSids.Clear();
                        addedSids = null;
                    }
                    if (userManagement != null)
                    {
                        if (userManagement.UserList != null)
                        {
                            userManagement.UserList.Clear();
                            userManagement.UserList = null;
                        }
                        userManagement = null;
                    }
                    GC.Collect();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Maps role-name strings onto Roles flags, starting from role (default 0, no flags). Names
        /// are matched case-sensitively and unknown names are ignored. ["BasicUser","QuarAdmin"]
        /// gives Basic|Quarantine.
        /// </summary>
        private Roles ConvertRoles(List<string> aclRoles, Roles role = 0)
        {
            foreach (var aclRole in aclRoles)
            {
                switch (aclRole)
                {
                    // A flag that is already set, or already implied by Admin, is left as it is.
                    // This is how merging into an existing value keeps it stable.
                    case "BasicUser":
                        if (role.HasFlag(Roles.Basic) || role.HasFlag(Roles.Admin))
                        {
                            break;
                        }
                        role |= Roles.Basic;
                        break;
                    case "FullConfigAdmin":
                        if (role.HasFlag(Roles.Admin))
                        {
                            break;
                        }
                        // Admin replaces the whole value, dropping earlier flags, and every later
                        // name is skipped. ["BasicUser","FullConfigAdmin","RssAccess"] gives Admin
                        // alone.
                        role = Roles.Admin;
                        break;
                    case "QuarAdmin":
                        if (role.HasFlag(Roles.Quarantine) || role.HasFlag(Roles.Admin))
                        {
                            break;
                        }
                        role |= Roles.Quarantine;
                        break;
                    case "ReportingAdmin":
                        if (role.HasFlag(Roles.Reporting) || role.HasFlag(Roles.Admin))
                        {
                            break;
                        }
                        role |= Roles.Reporting;
                        break;
                    case "RssAccess":
                        if (role.HasFlag(Roles.RssFeeds) || role.HasFlag(Roles.Admin))
                        {
                            break;
                        }
                        role |= Roles.RssFeeds;
                        break;
                }
            }
            return role;
        }


    }
}
