using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Xml;
using System.Security.Cryptography;
using ContentSecurity.ML.QSS;
using ContentSecurity.ML.Quar;
using MEC.ConfigurationServices;
using MEC.Configuration.Base;
using MEC.Configuration.Base.ControlLists;
using ML.Remoting;
using System.ServiceProcess;
using LibSpamNET;
using MailEssentials.ControlLists.GBL;
using MEC.NotificationServices;
using MEC.AutoUpdate.Base;
using MailEssentials.ControlLists;
using System.Threading;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Security.Cryptography.X509Certificates;
using MEC.Configuration;

#if GENERATESIDS
using MEC.Sid;
using Microsoft.Clusters.COMAPI;
#endif


namespace MEC.Configuration
{
    public partial class RemotingHelper : MarshalByRefObject, IRemotingComponent, IRemotingHelper
    {

        #region IRemotingHelper Members


        public AntiSpoofingObj GetAntiSpoofing()
        {
            AntiSpoofingObj retObj = new AntiSpoofingObj();

            using (OleDbConnection connection = new OleDbConnection(GetMEConfigConnString()))
            {
                try
                {
                    connection.Open();
                    retObj.IsEnabled = GetEDTSetting("antispoofing_enabled", connection);

                    // Check that we are running in SMTP Pickup mode...
                    using (OleDbCommand command = connection.CreateCommand())
                    {
                        command.CommandText = "SELECT [engineid] FROM [ase_plugins] where [pluginid] = ?";

                        command.Parameters.AddWithValue("pluginId", 16);
                        int result = Convert.ToInt32(command.ExecuteScalar());
                        retObj.RunningInSmtpMode = !(result == 1);
                    }

                    using (OleDbCommand command = connection.CreateCommand())
                    {
                        command.CommandText = "Select [use_perimeter_list], [allow_auth_connections] from [antispoofing_plugin]";
                        command.CommandType = CommandType.Text;
                        OleDbDataReader reader = command.ExecuteReader();
                        reader.Read();
                        retObj.IsPermServerEnabled = GetBooleanDBValue(Convert.ToInt32(reader["use_perimeter_list"]));
                        retObj.IsAllowAuthenticatedConnections = GetBooleanDBValue(Convert.ToInt32(reader["allow_auth_connections"]));
                    }

                    retObj.Actions = GetActions("antispoofing", connection);

                    WriteToLogFile("Anti Spoofing Settings Set. Getting IP lists");
                    using (OleDbCommand command = connection.CreateCommand())
                    {
                        command.CommandText = "Select * FROM antispoofing_ip_list";
                        command.CommandType = CommandType.Text;
                        OleDbDataReader reader = command.ExecuteReader();
                        List<IpPermiterServer> ips = new List<IpPermiterServer>();
                        while (reader.Read())
                        {
                            ips.Add(new IpPermiterServer(Convert.ToInt32(reader["id"]), reader["ip"].ToString(), reader["Description"].ToString()));
                        }
                        retObj.Ips = ips;
                    }
                }
                catch (Exception ex)
                {
                    WriteToLogFile("error: GetAntiSpoofing: " + ex);
                }
                finally
                {
                    connection.Close();
                }
                WriteToLogFile("GetAntiSpoofing Done");
            }
            return retObj;
        }

        public void SaveAntiSpoofing(AntiSpoofingObj antiSpoofingInfo)
        {
            using (OleDbConnection connection = new OleDbConnection(GetMEConfigConnString()))
            {
                try
                {
                    connection.Open();

                    WriteToLogFile("Setting Anti Spoofing Enabled state");
                    SetEDTSetting(antiSpoofingInfo.IsEnabled, "antispoofing_enabled", connection);

                    WriteToLogFile("Saving Anti Spoofing Perimeter Setting");

                    using (OleDbCommand command = connection.CreateCommand())
                    {
                        command.CommandText = "UPDATE [antispoofing_plugin] SET [use_perimeter_list] = ?, [allow_auth_connections] = ?";
                        command.CommandType = CommandType.Text;

                        OleDbParameter p1 = command.CreateParameter();
                        p1.DbType = DbType.Int32;
                        p1.ParameterName = "@permValue";
                        p1.Value = GetIntDBValue(antiSpoofingInfo.IsPermServerEnabled);

                        OleDbParameter p2 = command.CreateParameter();
                        p2.DbType = DbType.Int32;
                        p2.ParameterName = "@allowAuthValue";
                        p2.Value = GetIntDBValue(antiSpoofingInfo.IsAllowAuthenticatedConnections);

                        command.Parameters.Add(p1);
                        command.Parameters.Add(p2);

                        command.ExecuteNonQuery();
                    }

                    WriteToLogFile("Will Add New IPs to DB");

                    foreach (IpPermiterServer ip in antiSpoofingInfo.Ips)
                    {
                        if (ip.Id <= 0)
                        {
                            AddAntiSpoofingIp(ip, connection);
                        }
                    }

                    WriteToLogFile(string.Format("Deleting {0} IPs from DB", antiSpoofingInfo.DeletedIps.Count));

                    foreach (int id in antiSpoofingInfo.DeletedIps)
                    {
                        DeleteAntiSpoofingIp(id, connection);
                    }

                    WriteToLogFile("Saving Actions");

                    SaveActions(antiSpoofingInfo.Actions, "antispoofing", connection, antiSpoofingInfo.RunningInSmtpMode);

                    _antispamConfiguration.WriteRefresh();
                }
                catch (Exception ex)
                {
                    WriteToLogFile("Error: Saving Anti Spoofing settings: " + ex);
                }
                finally
                {
                    connection.Close();
                }
                WriteToLogFile("SaveAntiSpoofing Done");
            }
        }
        
        private void AddAntiSpoofingIp(IpPermiterServer ipDetails, OleDbConnection connection)
        {
            using (OleDbCommand command = connection.CreateCommand())
            {
                command.CommandText = "insert into antispoofing_ip_list ([ip],[description]) values (?,?)";
                command.CommandType = CommandType.Text;
                command.Parameters.AddWithValue("@ip", ipDetails.IpAddress);
                command.Parameters.AddWithValue("@desc", ipDetails.Description);
                command.ExecuteNonQuery();
            }
        }

        private void DeleteAntiSpoofingIp(int id, OleDbConnection connection)
        {
            using (OleDbCommand command = connection.CreateCommand())
            {
                command.CommandText = "Delete from antispoofing_ip_list where [id]= ?";
                command.CommandType = CommandType.Text;
                command.Parameters.AddWithValue("@id", id);
                command.ExecuteNonQuery();
            }
        }

        #endregion

        #region Import docs

        public ImportStatusObj GetImportStatus(ItemInProgress item)
        {
            if (_itemsInProgress != null && _itemsInProgress.ContainsKey(item))
            {
                ImportStatusObj retValue = _itemsInProgress[item];
                switch (retValue.CurrentStatus)
                {
                    case ImportStatus.Done:
                    case ImportStatus.Fail:
                    case ImportStatus.InvalidXML:
                    case ImportStatus.Cancelled:
                        WriteToLogFile("Getting Progress " + retValue.CurrentStatus);
                        _itemsInProgress.Remove(item);
                        break;
                    case ImportStatus.InProgress:
                        break;
                    case ImportStatus.None:
                        break;
                }
                return retValue;
            }
            return new ImportStatusObj();
        }

        private void UpdateProgressStatus(ItemInProgress item, ImportStatus status, int itemsAdded, int totalItems)
        {
            try
            {
                lock (ImportLock)
                {
                    if (_itemsInProgress == null)
                    {
                        _itemsInProgress = new Dictionary<ItemInProgress, ImportStatusObj>();
                    }
                    if (_itemsInProgress.ContainsKey(item))
                    {
                        ImportStatusObj currStatusObj = _itemsInProgress[item];
                        currStatusObj.ProcessedItems = itemsAdded;
                        currStatusObj.CurrentStatus = status;
                        if (totalItems < itemsAdded)
                        {
                            currStatusObj.NumberOflines = itemsAdded + 2;
                        }
                        else
                        {
                            currStatusObj.NumberOflines = totalItems;
                        }

                        _itemsInProgress[item] = currStatusObj;
                    }
                    else
                    {
                        _itemsInProgress.Add(item, new ImportStatusObj(status, itemsAdded, totalItems));
                    }
                }
            }
            catch (Exception ex)
            {
                WriteToLogFile("Warning: Update Progress not updated: " + ex);
            }
        }

        public bool ImportSpamContentCheckBodyList(byte[] streamArray, string extension)
        {
            WriteToLogFile("Import ImportSpamContentCheckBodyList");
            UpdateProgressStatus(ItemInProgress.ContentCheckingSpamBodyList, ImportStatus.InProgress, 0, 0);
            // Convert to List to pass objects into thread start
            List<object> threadObjs = new List<object>();
            threadObjs.Add(streamArray);
            threadObjs.Add(extension);
            Thread thread = new Thread(ImportSpamContentBodyList);
            thread.Start(threadObjs);

            return true;
        }

        private void ImportSpamContentBodyList(object objectThreadObjs)
        {
            List<object> threadObjs = (List<object>)objectThreadObjs;
            byte[] streamArray = (byte[])threadObjs[0];
            string extension = (string)threadObjs[1];

            

            using (MemoryStream ms = new MemoryStream(streamArray))
            {
                int lineCount = 0;
                int itemscount = 0;
                try
                {
                    UpdateProgressStatus(ItemInProgress.ContentCheckingSpamBodyList, ImportStatus.InProgress, 0, lineCount);
                    using (StreamReader stream = new StreamReader(ms))
                    {
                        using (OleDbConnection connection = new OleDbConnection(GetMEConfigConnString()))
                        {
                            connection.Open();

                            if (extension.ToLowerInvariant() == "xml")
                            {
                                string xml = stream.ReadToEnd();
                                XmlDocument doc = new XmlDocument();
                                doc.XmlResolver = null;  //disable future external entity loading
                                doc.LoadXml(xml);
                                XmlNodeList nodeList = doc.GetElementsByTagName("rs:data");
                                if (nodeList.Count > 0)
                                {
                                    List<SpamContentCheckingConditionObj> scccc = new List<SpamContentCheckingConditionObj>();

                                    XmlNode data = nodeList.Item(0);
                                    lineCount = data.ChildNodes.Count;

                                    foreach (XmlNode well in data.ChildNodes)
                                    {
                                        if (well.Attributes["entry"] != null)
                                        {
                                            var line = well.Attributes["entry"].Value.Replace("&amp;", "&").Replace("&apos;", "'").Replace("&quot;", "\"").Replace("&lt;", "<").Replace("&gt;", ">");
                                            SpamContentCheckingConditionObj condition = new SpamContentCheckingConditionObj(false, line);
                                            scccc.Add(condition);
                                            if (!string.IsNullOrEmpty(line))
                                            {
                                                itemscount++;
                                                if (itemscount % 5 == 0)
                                                {
                                                    UpdateProgressStatus(ItemInProgress.ContentCheckingSpamBodyList, ImportStatus.InProgress, itemscount, lineCount);
                                                }
                                            }
                                            else
                                            {
                                                WriteToLogFile("Condition is invalid: " + line);
                                                lineCount--;
                                            }
                                        }
                                    }

                                    List<string> antispamBody = ParseStringListFromStream(GetStreamForAntispamFieldBlog(connection, "body"));
                                    List<uint> antispamBodyOp = ParseUintListFromStream(GetStreamForAntispamFieldBlog(connection, "bodyoperand"));

                                    List<string> body = new List<string>();
                                    List<uint>bodyOp = new List<uint>();

                                    SeperateWordsAndOperands(scccc, ref body, ref bodyOp);
                                    antispamBody.AddRange(body);
                                    antispamBodyOp.AddRange(bodyOp);
                                    SetStreamForAntispamFieldBlog(connection, "body", ParseStreamFromStreamStringList(antispamBody));
                                    SetStreamForAntispamFieldBlog(connection, "bodyoperand", ParseStreamFromStreamStringUint(antispamBodyOp));

                                    WriteToLogFile("Full XML Processed: " + itemscount);
                                }
                            }
                            if (extension.ToLowerInvariant() == "txt")
                            {
                                // Need to process the txt file
                                ImportSpamBodyProcessText(ref itemscount, ref lineCount, stream, connection);
                            }
                            connection.Close();
                        }
                    }
                    UpdateProgressStatus(ItemInProgress.ContentCheckingSpamBodyList, ImportStatus.Done, itemscount, itemscount);
                    _antispamConfiguration.WriteRefresh();
                }
                catch (Exception ex)
                {
                    WriteToLogFile("error: ImportSpamContentBodyList with error " + ex);
                    UpdateProgressStatus(ItemInProgress.ContentCheckingSpamBodyList, ImportStatus.Fail, itemscount, lineCount);
                }
            }
            
        }
        

        private void ImportSpamBodyProcessText(ref int addedCount, ref int lineCount, StreamReader streamReader, OleDbConnection connection)
        {
            ImportSpamProcessText(ref addedCount, ref lineCount, streamReader, connection, false);
        }

        public bool ImportSpamContentCheckSubjectList(byte[] streamArray, string extension)
        {
            if (string.IsNullOrWhiteSpace(extension))
            {
                throw new ArgumentNullException("extension");
            }
            if (streamArray == null)
            {
                throw new ArgumentNullException("streamArray");
            }

            return ImportSpamBlockList(streamArray, extension, false);
        }

        private void ImportSpamContentSubjectList(object objectThreadObjs)
        {
            List<object> threadObjs = (List<object>)objectThreadObjs;
            byte[] streamArray = (byte[])threadObjs[0];
            string extension = (string)threadObjs[1];

            using (MemoryStream ms = new MemoryStream(streamArray))
            {
                int lineCount = 0;
                int itemscount = 0;
                try
                {
                    UpdateProgressStatus(ItemInProgress.ContentCheckingSpamSubjectList, ImportStatus.InProgress, 0, lineCount);
                    using (StreamReader stream = new StreamReader(ms))
                    {
                        using (OleDbConnection connection = new OleDbConnection(GetMEConfigConnString()))
                        {
                            connection.Open();

                            if (extension.ToLowerInvariant() == "xml")
                            {
                                string xml = stream.ReadToEnd();
                                XmlDocument doc = new XmlDocument();
                                doc.XmlResolver = null;  //disable future external entity loading
                                doc.LoadXml(xml);
                                XmlNodeList nodeList = doc.GetElementsByTagName("rs:data");
                                if (nodeList.Count > 0)
                                {
                                    List<SpamContentCheckingConditionObj> scccc = new List<SpamContentCheckingConditionObj>();

                                    XmlNode data = nodeList.Item(0);
                                    lineCount = data.ChildNodes.Count;

                                    foreach (XmlNode well in data.ChildNodes)
                                    {
                                        if (well.Attributes["entry"] != null)
                                        {
                                            var line = well.Attributes["entry"].Value.Replace("&amp;", "&").Replace("&apos;", "'").Replace("&quot;", "\"").Replace("&lt;", "<").Replace("&gt;", ">");
                                            SpamContentCheckingConditionObj condition = new SpamContentCheckingConditionObj(false, line);
                                            scccc.Add(condition);
                                            if (!string.IsNullOrEmpty(line))
                                            {
                                                itemscount++;
                                                if (itemscount % 5 == 0)
                                                {
                                                    UpdateProgressStatus(ItemInProgress.ContentCheckingSpamSubjectList, ImportStatus.InProgress, itemscount, lineCount);
                                                }
                                            }
                                            else
                                            {
                                                WriteToLogFile("Condition is invalid: " + line);
                                                lineCount--;
                                            }
                                        }
                                    }

                                    List<string> antispamBody = ParseStringListFromStream(GetStreamForAntispamFieldBlog(connection, "subject"));
                                    List<uint> antispamBodyOp = ParseUintListFromStream(GetStreamForAntispamFieldBlog(connection, "subjectoperand"));

                                    List<string> body = new List<string>();
                                    List<uint> bodyOp = new List<uint>();

                                    SeperateWordsAndOperands(scccc, ref body, ref bodyOp);
                                    antispamBody.AddRange(body);
                                    antispamBodyOp.AddRange(bodyOp);
                                    SetStreamForAntispamFieldBlog(connection, "subject", ParseStreamFromStreamStringList(antispamBody));
                                    SetStreamForAntispamFieldBlog(connection, "subjectoperand", ParseStreamFromStreamStringUint(antispamBodyOp));

                                    WriteToLogFile("Full XML Processed: " + itemscount);
                                }
                            }
                            if (extension.ToLowerInvariant() == "txt")
                            {
                                // Need to process the txt file
                                ImportSpamSubjectProcessText(ref itemscount, ref lineCount, stream, connection);
                            }

                            connection.Close();
                        }
                    }
                    UpdateProgressStatus(ItemInProgress.ContentCheckingSpamSubjectList, ImportStatus.Done, itemscount, itemscount);
                    _antispamConfiguration.WriteRefresh();

                }
                catch (Exception ex)
                {
                    WriteToLogFile("error: ImportSpamContentSubject with error " + ex);
                    UpdateProgressStatus(ItemInProgress.ContentCheckingSpamSubjectList, ImportStatus.Fail, itemscount, lineCount);
                }
            }
        }

        private void ImportSpamSubjectProcessText(ref int addedCount, ref int lineCount, StreamReader streamReader, OleDbConnection connection)
        {
            ImportSpamProcessText(ref addedCount, ref lineCount, streamReader, connection, true);
        }

        private void ImportSpamProcessText(ref int addedCount, ref int lineCount, StreamReader streamReader,
            OleDbConnection connection, bool isSubject)
        {
            string fieldName = isSubject ? "subject" : "body";
            string fieldNameOp = isSubject ? "subjectoperand" : "bodyoperand";
            ItemInProgress progressItem = isSubject ? ItemInProgress.ContentCheckingSpamSubjectList : ItemInProgress.ContentCheckingSpamBodyList;

            List<SpamContentCheckingConditionObj> scccc = new List<SpamContentCheckingConditionObj>();
            while (!streamReader.EndOfStream)
            {
                string line = streamReader.ReadLine();
                if (!string.IsNullOrWhiteSpace(line) && line.Length > 2)
                {
                    SpamContentCheckingConditionObj condition = new SpamContentCheckingConditionObj(false, line);
                    scccc.Add(condition);
                    addedCount++;
                    if (addedCount % 5 == 0)
                    {
                        UpdateProgressStatus(progressItem, ImportStatus.InProgress, addedCount, lineCount);
                    }
                }
            }


            List<string> antispamSubject = ParseStringListFromStream(GetStreamForAntispamFieldBlog(connection, fieldName));
            List<uint> antispamSubjectOp = ParseUintListFromStream(GetStreamForAntispamFieldBlog(connection, fieldNameOp));

            List<string> subject = new List<string>();
            List<uint> subjectOp = new List<uint>();

            SeperateWordsAndOperands(scccc, ref subject, ref subjectOp);
            antispamSubject.AddRange(subject);
            antispamSubjectOp.AddRange(subjectOp);
            SetStreamForAntispamFieldBlog(connection, fieldName, ParseStreamFromStreamStringList(antispamSubject));
            SetStreamForAntispamFieldBlog(connection, fieldNameOp, ParseStreamFromStreamStringUint(antispamSubjectOp));

            WriteToLogFile("Full XML Processed: " + addedCount);
        }

        public bool ImportBlockList(byte[] streamArray, string extension)
        {
            if (string.IsNullOrWhiteSpace(extension))
            {
                throw new ArgumentNullException("extension");
            }
            if (streamArray == null)
            {
                throw new ArgumentNullException("streamArray");
            }

            return ImportSpamBlockList(streamArray, extension, true);
        }

        private bool ImportSpamBlockList(byte[] streamArray, string extension, bool isBlock)
        {
            string MethodName = isBlock ? "Import ImportBlockList" : "Import ImportSpamContentCheckSubjectList";
            WriteToLogFile(MethodName);
            ItemInProgress getProgressStatusAction = isBlock ? ItemInProgress.BlockList : ItemInProgress.ContentCheckingSpamSubjectList;
            UpdateProgressStatus(getProgressStatusAction , ImportStatus.InProgress, 0, 0);

            List<object> threadObjs = new List<object>();
            threadObjs.Add(streamArray);
            threadObjs.Add(extension);

            StartImportThread(threadObjs, isBlock);

            return true;
        }

        private void StartImportThread(List<object> threadObjs, bool isImportBlock)
        {
            Thread thread = null;
            if(isImportBlock)
            {
                thread = new Thread(ImportBlockList);
            }
            else
            {
                thread = new Thread(ImportSpamContentSubjectList);
            }
            thread.Start(threadObjs);
        }
 
        private void ImportBlockList(object objectThreadObjs)
        {
            List<object> threadObjs = (List<object>)objectThreadObjs;
            byte[] streamArray = (byte[])threadObjs[0];
            string extension = (string)threadObjs[1];

            using (MemoryStream ms = new MemoryStream(streamArray))
            {
                int lineCount = 0;

                int numItemsAdded = 0;
                try
                {
                    UpdateProgressStatus(ItemInProgress.BlockList, ImportStatus.InProgress, 0, lineCount);

                    List<GlobalBlacklist> emails = new List<GlobalBlacklist>();
                    using (CGBL_DBHandler globalBlacklist = new CDBFactory(SetupType.Standalone).GetGlobalBlacklistDB())
                    {
                        globalBlacklist.Init(AntiSpamDataFolderPath);
                        List<SharedSettingsDomainsObj> localDomains = GetSharedSettingsDomainList();

                        using (StreamReader sr = new StreamReader(ms))
                        {

                            using (OleDbConnection connection = new OleDbConnection(GetMEConfigConnString()))
                            {
                                connection.Open();

                                switch (extension.ToLowerInvariant())
                                {
                                    case "xml":
                                        string xml = sr.ReadToEnd();
                                        XmlDocument doc = new XmlDocument();
                                        doc.XmlResolver = null;  //disable future external entity loading
                                        doc.LoadXml(xml);
                                        XmlNodeList nodeList = doc.GetElementsByTagName("rs:data");
                                        if (nodeList.Count > 0)
                                        {
                                            XmlNode data = nodeList.Item(0);
                                            lineCount = data.ChildNodes.Count;
                                            for (int i = 0; i < data.ChildNodes.Count; i++)
                                            {
                                                XmlNode well = data.ChildNodes.Item(i);
                                                if (well.Attributes["entry"] != null
                                                    && well.Attributes["description"] != null
                                                    && well.Attributes["type"] != null)
                                                {
                                                    var email = well.Attributes["entry"].Value.Replace("&amp;", "&").Replace("&apos;", "'").Replace("&quot;", "\"").Replace("&lt;", "<").Replace("&gt;", ">");
                                                    var description = well.Attributes["description"].Value.Replace("&amp;", "&").Replace("&apos;", "'").Replace("&quot;", "\"").Replace("&lt;", "<").Replace("&gt;", ">");
                                                    int type = int.Parse(well.Attributes["type"].Value);
                                                    EmailType tType = (EmailType)type;
                                                    bool isLocal = false;
                                                    switch (tType)
                                                    {
                                                        case EmailType.DomainSpecified:
                                                        case EmailType.EmailGregexSpecified:
                                                        case EmailType.EmailRegexSpecified:
                                                            isLocal = isEmailLocalDomain(email, localDomains);
                                                            break;
                                                    }

                                                    if (IsEmailValid(email, false) && !isLocal)
                                                    {
                                                        GlobalBlacklist item = new GlobalBlacklist(email, tType, description);
                                                        if (!emails.Contains(item))
                                                        {
                                                            emails.Add(item);
                                                            numItemsAdded++;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        WriteToLogFile("Email is invalid: " + email);
                                                        lineCount--;
                                                    }
                                                    if (numItemsAdded % 5 == 0)
                                                    {
                                                        UpdateProgressStatus(ItemInProgress.BlockList, ImportStatus.InProgress, numItemsAdded, lineCount);
                                                    }
                                                }
                                            }
                                        }
                                        WriteToLogFile("Full XML Processed: " + numItemsAdded);
                                        break;
                                    case "txt":
                                        while (!sr.EndOfStream)
                                        {
                                            string email = sr.ReadLine();
                                            if (email != null && email.Length > 2)
                                            {
                                                if (IsEmailValid(email, false) && !isEmailLocalDomain(email, localDomains))
                                                {
                                                    GlobalBlacklist item = new
                                                        GlobalBlacklist(email, EmailType.EmailGregexSpecified, String.Empty);
                                                    if (!emails.Contains(item))
                                                    {
                                                        emails.Add(item);
                                                        numItemsAdded++;
                                                        if (numItemsAdded % 5 == 0)
                                                        {
                                                            UpdateProgressStatus(ItemInProgress.BlockList, ImportStatus.InProgress, numItemsAdded, lineCount);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        break;
                                    default:
                                        break;
                                }

                            }
                        }

                        if (!globalBlacklist.AddOrUpdate(emails))
                        {
                            throw new Exception("AddOrUpdate returned false");
                        }
                    }

                    WriteToLogFile("Number of emails added / updated: " + emails.Count);
                    UpdateProgressStatus(ItemInProgress.BlockList, ImportStatus.Done, emails.Count, emails.Count);
                    _antispamConfiguration.WriteRefresh();
                }
                catch (Exception ex)
                {
                    WriteToLogFile("error: ImportBlockList: " + ex);
                    UpdateProgressStatus(ItemInProgress.BlockList, ImportStatus.Fail, numItemsAdded, lineCount);
                }
            }
        }

        public bool ImportWhiteList(byte[] streamArray, string extension)
        {
            WriteToLogFile("Import ImportWhiteList");
            UpdateProgressStatus(ItemInProgress.WhiteList, ImportStatus.InProgress, 0, 0);

            List<object> threadObjs = new List<object>();
            threadObjs.Add(streamArray);
            threadObjs.Add(extension);
            Thread thread = new Thread(ImportWhiteList);
            thread.Start(threadObjs);
            return true;
        }


        #endregion
    }
}
