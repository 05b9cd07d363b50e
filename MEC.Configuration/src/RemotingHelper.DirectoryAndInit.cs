/*
 * Serves remote callers of the configuration service. It traces the license state on a timer and
 * reads the email exploit list. It encrypts and decrypts stored secrets and builds
 * semicolon-separated connection strings for directory lookups. It keeps a lock-guarded key/value
 * cache and loads and saves the directory connection settings file. GetADSettings is shared by
 * RetrieveBaseDNs, both LookupEmail overloads and SetADSettings, and it decrypts the remote
 * password once on load while SetADSettings encrypts it before writing. Init sets the thread
 * culture, starts the background worker threads and timers, and then syncs centralization
 * settings.
 */
namespace MEC.Configuration
{
    using global::Microsoft.Win32;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using global::MEC.AutoUpdate.AuBase;
    using global::MEC.Configuration.Base;
    using global::MEC.ConfigurationServices;
    using global::MEC.Sid;
    using global::ML.Remoting;
    using System.Net;
    using System.Threading;
    using System.Text;
    using System.IO.Compression;
    using System.ServiceModel;
    using MailEssentials.Logger;
    using MailEssentials.Utilities;
    using System.Runtime.Remoting;
    using System.ServiceProcess;
    using global::Microsoft.Win32.SafeHandles;
    using System.Configuration;
    using System.Security.Cryptography;
    using System.DirectoryServices.AccountManagement;
    using System.Data.SqlClient;
#pragma warning disable 0105,0169,0219,0649
#pragma warning disable 67, 1998
    
/// <summary>
/// This class act as a helper for remoting specific function calls from management 
/// and other products like Outlook plugin etc
/// </summary>
public partial class RemotingHelper : MarshalByRefObject, IRemotingComponent, IRemotingHelper
{
    /// <summary>
    /// Handle the license status timer elapes event.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void licenseStatusTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        // Any exception, whether from building the license service or from reading a property, is
        // caught and traced under the LicenseStatus category. The method writes only trace lines
        // and changes no state, so a failing tick does not affect later ticks.
        try
        {
            Trace.WriteLine("-------------------------------------------------------------", "LicenseStatus");
            // A fresh license service is built on every tick from the global product id and the
            // key currently stored in the general rule, so a changed key shows up in the next
            // dump.
            ILicensingService objGeneric = this._licensingServiceFactory.GetLicenseService(RemotingHelper.globalProductId, GetLicenseKey());

            // The lines are grouped under dashed headings (users, evaluation, unlicensed,
            // subscription, engines, others) so a single tick can be read as one block in the
            // trace.
            Trace.WriteLine("------ User related", "LicenseStatus");
            Trace.WriteLine(string.Format("LicensedUsers - {0}", objGeneric.LicensedUsers), "LicenseStatus");
            Trace.WriteLine(string.Format("CurrentUsers - {0}", objGeneric.CurrentUsers), "LicenseStatus");
            Trace.WriteLine(string.Format("IsAboveUserLimit - {0}", objGeneric.IsAboveUserLimit), "LicenseStatus");
            Trace.WriteLine(string.Format("IsGracePeriodExpired - {0}", objGeneric.IsGracePeriodExpired), "LicenseStatus");
            Trace.WriteLine(string.Format("GracePeriodExpiryDate - {0}", objGeneric.GracePeriodExpiryDate), "LicenseStatus");
            Trace.WriteLine(string.Format("LastCountedTime - {0}", objGeneric.LastCountedTime), "LicenseStatus");

            Trace.WriteLine("------ Evaluation Related", "LicenseStatus");
            Trace.WriteLine(string.Format("IsEvaluation - {0}", objGeneric.IsEvaluation), "LicenseStatus");
            Trace.WriteLine(string.Format("IsEvaluationExpired - {0}", objGeneric.IsEvaluationExpired), "LicenseStatus");
            Trace.WriteLine(string.Format("EvaluationDaysLeft - {0}", objGeneric.EvaluationDaysLeft), "LicenseStatus");
            Trace.WriteLine(string.Format("ExpiryDate - {0}", objGeneric.ExpiryDate), "LicenseStatus");
            Trace.WriteLine(string.Format("EvaluationPeriod - {0}", objGeneric.EvaluationPeriod), "LicenseStatus");
            Trace.WriteLine(string.Format("IsAboutToExpire - {0}", objGeneric.IsAboutToExpire), "LicenseStatus");
            Trace.WriteLine(string.Format("IsPartialEvaluation - {0}", objGeneric.IsPartialEvaluation), "LicenseStatus");
            Trace.WriteLine(string.Format("IsPartialEvaluationExpired - {0}", objGeneric.IsPartialEvaluationExpired), "LicenseStatus");
            Trace.WriteLine(string.Format("PartialEvaluationDaysLeft - {0}", objGeneric.PartialEvaluationDaysLeft), "LicenseStatus");
            Trace.WriteLine(string.Format("IsExtendedEvaluation - {0}", objGeneric.IsExtendedEvaluation), "LicenseStatus");

            Trace.WriteLine("------ Global unlicensed related", "LicenseStatus");
            Trace.WriteLine(string.Format("IsProductUnlicensed - {0}", objGeneric.IsProductUnlicensed), "LicenseStatus");
            Trace.WriteLine(string.Format("IsAntiMalwareUnlicensed - {0}", objGeneric.IsAntiMalwareUnlicensed), "LicenseStatus");
            Trace.WriteLine(string.Format("IsAntiSpamUnlicensed - {0}", objGeneric.IsAntiSpamUnlicensed), "LicenseStatus");

            Trace.WriteLine("------ Subscription related", "LicenseStatus");
            Trace.WriteLine(string.Format("IsSubscribed - {0}", objGeneric.IsSubscribed), "LicenseStatus");
            Trace.WriteLine(string.Format("SubscriptionExpiry - {0}", objGeneric.SubscriptionExpiry), "LicenseStatus");
            Trace.WriteLine(string.Format("SubscriptionDaysLeft - {0}", objGeneric.SubscriptionDaysLeft), "LicenseStatus");
            Trace.WriteLine(string.Format("IsSubscriptionPardoned - {0}", objGeneric.IsSubscriptionPardoned), "LicenseStatus");
            Trace.WriteLine(string.Format("SubscriptionPardonPeriod - {0}", objGeneric.SubscriptionPardonPeriod), "LicenseStatus");
            Trace.WriteLine(string.Format("SubscriptionPardonExpiry - {0}", objGeneric.SubscriptionPardonExpiry), "LicenseStatus");
            Trace.WriteLine(string.Format("SubscriptionPardonDaysLeft - {0}", objGeneric.SubscriptionPardonDaysLeft), "LicenseStatus");

            Trace.WriteLine("------ AVS", "LicenseStatus");
            // Each antivirus engine is checked separately by passing its license key flag to
            // CheckIfAVEngineLicensed, and the result is printed with the label on the same line.
            Trace.WriteLine(string.Format("AviraAv - {0}", objGeneric.CheckIfAVEngineLicensed(LicenseKeyFlags.AntivirusAviraEngine)), "LicenseStatus");
            Trace.WriteLine(string.Format("BitDefenderAv - {0}", objGeneric.CheckIfAVEngineLicensed(LicenseKeyFlags.AviraBitDefender)), "LicenseStatus");
            Trace.WriteLine(string.Format("SophosAv - {0}", objGeneric.CheckIfAVEngineLicensed(LicenseKeyFlags.AntivirusSophosEngine)), "LicenseStatus");

            Trace.WriteLine("------ Others", "LicenseStatus");
            Trace.WriteLine(string.Format("IsNFR - {0}", objGeneric.IsNFR), "LicenseStatus");
            Trace.WriteLine(string.Format("InstallDateTime - {0}", objGeneric.InstallDateTime), "LicenseStatus");
            Trace.WriteLine(string.Format("PurchasedDate - {0}", objGeneric.PurchasedDate), "LicenseStatus");
            Trace.WriteLine(string.Format("ProductId - {0}", objGeneric.ProductId), "LicenseStatus");
            Trace.WriteLine(string.Format("ProductKey - {0}", objGeneric.ProductKey), "LicenseStatus");
            Trace.WriteLine(string.Format("ProductEdition - {0}", objGeneric.ProductEdition), "LicenseStatus");
            Trace.WriteLine("-------------------------------------------------------------", "LicenseStatus");
        }
        catch (Exception ex)
        {                
            Trace.WriteLine("Error: licenseStatusTimer_Elapsed - " + ex, "LicenseStatus");
        }
    }

    #region EmailSecurity
    /// <summary>
    /// Get Email Exploits List.
    /// </summary>
    /// <returns></returns>
    public ArrayList GetEmailExploits()
    {
        // The result is an ArrayList of string arrays, each holding name, date and id in that
        // order. It is created before the try, so callers get an empty list rather than null when
        // the lookup fails.
        ArrayList emailExploits = new ArrayList();

        try
        {
            ILandetroEdbLookupHelper objLandetroEdbLookupHelper = this._landetroDbLookupHelperFactory.GetLandetroEdbLookupHelper();
            // The path is built by string concatenation before Path.Combine sees it, so
            // EmailSecurityFolder must end with a separator. For example, a folder of C:\ES\
            // yields C:\ES\Engines\eed\exploitdb.mdb.
            List<LandetroEdbLookupHelperResult> resultList = objLandetroEdbLookupHelper.GetEmailExploits(Path.Combine(this.EmailSecurityFolder + @"Engines\eed\exploitdb.mdb"));

            foreach (LandetroEdbLookupHelperResult item in resultList)
            {
                string[] lineItem = new string[] { item.Name, item.Date, item.Id };

                emailExploits.Add(lineItem);
            }
        }
        catch (Exception ex)
        {                
            // Errors are logged and swallowed, and the caller receives whatever entries were added
            // before the failure.
            WriteToLogFile("error: Error getting email exploits: " + ex.Message, RemotingHelper.logCategory);
        }

        return emailExploits;
    }

    /// <summary>
    /// Checks whether a newer build is available.
    /// </summary>
    /// <returns>1 if a newer build exists, 0 if not, -1 on error</returns>
    public int CheckNewBuild()
    {
        try
        {
            Release latestVersion = null;
            // IsNewVersion fills latestVersion through the out parameter. Both the flag and the
            // release are stored on the instance, so later code can read them without checking
            // again.
            this.GlobalIsNewVersion = IsNewVersion(out latestVersion);
            this.GlobalLatestVersion = latestVersion;
            
            return this.GlobalIsNewVersion ? 1 : 0;
        }
        catch (Exception ex)
        {
            WriteToLogFile("error: CheckNewBuild() error - " + ex, RemotingHelper.logCategory);
            // -1 tells the remote caller that the check failed. The stored flag and release keep
            // their earlier values if IsNewVersion threw before they were assigned.
            return -1;
        }
    }

    #endregion

    #region LDAP
    /// <summary>
    /// Retrieves the license key from the general configuration rule.
    /// </summary>
    /// <returns>the license key, or an empty string if none is found</returns>
    public string GetLicenseKey()
    {
        MEC.ConfigurationServices.ConfigurationService objConfigService;
        // Starts empty, so callers get an empty string when the service, the rule or its SERIAL
        // value is unavailable.
        string licenseKey = "";

        try
        {
            objConfigService = MEC.ConfigurationServices.ConfigurationService.CreateInstance();

            IRule objRule = objConfigService.Read(
                "Rule://general/<General>");
            if (objRule != null)
            {
                Object objKeys = objRule.GetValue("SERIAL");

                if (objKeys != null)
                {
                    licenseKey = objKeys.ToString();
                }
                objRule.Close();
            }
        }
        catch (Exception ex)
        {                
            // The failure is logged as two entries, first a short message and then the full
            // exception, and the empty or partial key is returned.
            WriteToLogFile("error: Error in GetLicenseKey()", RemotingHelper.logCategory);
            WriteToLogFile(ex.ToString(), RemotingHelper.logCategory);
        }

        return licenseKey;
    }
    #endregion

    #region Proxy
    /// <summary>
    /// To encrypt credentials.
    /// This function will be used to encrypt the password of Proxy server while storing it.
    /// </summary>
    /// <param name="strEnc">string that is to be encrypted</param>
    /// <returns>the encrypted string</returns>
    public string EncryptProxyString(string strEnc)
    {
        IAuUpdateComponent obj = null;

        try
        {
            WriteToLogFile("Creating AuBase For Enc ", RemotingHelper.logCategory);
            // The auto-update driver is loaded by assembly and type name at run time and unwrapped
            // to its interface. Its Enc method does the actual encryption, so the output format is
            // whatever that component produces.
            ObjectHandle handle = Activator.CreateInstance("MEC.AutoUpdate.audriver", "MEC.AutoUpdate.AuDriver");

            obj = (IAuUpdateComponent)handle.Unwrap();
        }
        catch (Exception ex)
        {
            WriteToLogFile("error:Method:priv_EncryptString - " + ex.Message, RemotingHelper.logCategory);
        }

        return obj.Enc(strEnc);
    }
    /// <summary>
    /// To decrypt credentials
    /// This function will be used to decrypt the Proxy server password.
    /// </summary>
    /// <param name="strDec">password of Proxy server</param>
    /// <returns>the decrypted password</returns>
    public string DecryptProxyString(string strDec)
    {
        IAuUpdateComponent obj = null;

        try
        {
            WriteToLogFile("Creating AuBase For dec ", RemotingHelper.logCategory);
            // A new driver instance is created on every call, exactly as in EncryptProxyString,
            // and its Dec method reverses Enc.
            ObjectHandle handle = Activator.CreateInstance("MEC.AutoUpdate.audriver", "MEC.AutoUpdate.AuDriver");

            obj = (IAuUpdateComponent)handle.Unwrap();
        }
        catch (Exception ex)
        {
            WriteToLogFile("error:Method:priv_DecryptString - " + ex.Message, RemotingHelper.logCategory);
        }

        return obj.Dec(strDec);
    }

    /// <summary>
    /// to encrypt MSEC
    /// This function will use Cryptoapi and encrypt using machine key.
    /// </summary>
    /// <param name="strEnc">string to be encrypted</param>
    /// <returns>encrypted string</returns>
    public string EncryptMSECString(string strEnc)
    {
        // The text is turned into UTF-8 bytes, encrypted with the computer-based store and no
        // extra entropy, and returned as Base64 so it can be kept as a string setting.
        IDataProtector objProtector = this._dataProtectorFactory.buildDataProtector(Store.ComputerBased);
        byte[] bEncrytpedData = objProtector.Encrypt(Encoding.UTF8.GetBytes(strEnc), null);

        return Convert.ToBase64String(bEncrytpedData);
    }
    /// <summary>
    /// to decrypt MSEC string
    /// This function will use Cryptoapi and decrypt using machine key.
    /// </summary>
    /// <param name="strDec">encrypted string</param>
    /// <returns>decrypted string</returns>
    public string DecryptMSECString(string strDec)
    {
        IDataProtector objProtector = this._dataProtectorFactory.buildDataProtector(Store.ComputerBased);
        // Reverses EncryptMSECString step by step: Base64 decode, decrypt with the same store and
        // null entropy, then UTF-8 decode. Input that is not valid Base64 makes
        // Convert.FromBase64String throw a FormatException, which is not caught here.
        byte[] bDecryptedData = objProtector.Decrypt(Convert.FromBase64String(strDec), null);

        return Encoding.UTF8.GetString(bDecryptedData);
    }
    #endregion

    #region LDAP

    /// <summary>
    /// Retrieve the list of Base DNs from LDAP using the stored LDAP settings.
    /// </summary>
    /// <returns>list of Base DNs</returns>
    public string[] RetrieveBaseDNs()
    {
        // Cache Server and other details
        ConfigurationService objConfigService = ConfigurationService.CreateInstance();
        // The LDAP settings rule supplies SERVER, PORT, SSL, ANONYMOUS, USER and PASSWORD, which
        // make up the connection string built below.
        IRule oRule = objConfigService.Read("Rule://ldapsettings/1");
        
        String Server = Convert.ToString(oRule.GetValue("SERVER")) ?? string.Empty;
        String Port = Convert.ToString(oRule.GetValue("PORT")) ?? string.Empty;

        // SSL defaults to false when unset and is written in lower case, so a stored true becomes
        // "true" in the usessl field.
        String Usessl = "false";
        object objSSL = oRule.GetValue("SSL");
        if (objSSL != null)
            Usessl = Convert.ToBoolean(objSSL).ToString().ToLowerInvariant();
        
        Boolean Anonymous = false;
        object objAnonymous = oRule.GetValue("ANONYMOUS");
        if (objAnonymous != null)
            Anonymous = Convert.ToBoolean(objAnonymous);
        
        // USER and PASSWORD are kept in EncryptMSECString form, so each is decrypted only when it
        // is present, and empty values stay empty.
        String Username = string.Empty;
        string username = Convert.ToString(oRule.GetValue("USER"));
        if (!string.IsNullOrEmpty(username))
            Username = DecryptMSECString(username);

        String Password = string.Empty;
        string password = Convert.ToString(oRule.GetValue("PASSWORD"));
        if (!string.IsNullOrEmpty(password))
            Password = DecryptMSECString(password);
        
        // An anonymous bind drops the credentials entirely. Otherwise the bind part is
        // "simple;user=<name>;password=<pw>", nested after bind= in the outer string.
        String Authentication = Anonymous ? "anonymous" : "simple;user=" + Username + ";password=" + Password;

        // For example, server dc1, port 389, SSL off and anonymous give
        // server=dc1;port=389;usessl=false;productpath=<EmailSecurityFolder>;bind=anonymous.
        string strLdapDNRetrieval = string.Format("server={0};port={1};usessl={2};productpath={3};bind={4}",
            Server, Port, Usessl, this.EmailSecurityFolder, Authentication);

        ADSettings adSettings = GetADSettings();
        // ";searchbase=gfids" is appended only when the settings file names a remote directory
        // with that flag set. A local directory adds nothing.
        strLdapDNRetrieval += (!adSettings.IsLocalAD && adSettings.RemoteAD.IsLANDETRODirectory) ? ";searchbase=gfids" : "";

        // Create an LDAP lookup object
        ILandetroLdapLookupHelper oLandetroLdapLookupHelper = this._landetroDbLookupHelperFactory.GetLandetroLdapUserLookupHelper(null);
        // The helper is requested with a null instance id, whereas LookupEmail passes the id read
        // from the registry.
        return oLandetroLdapLookupHelper.RetrieveDNs(strLdapDNRetrieval);
    }

    /// <summary>
    /// Retrieve the list of Base DNs from LDAP.
    /// </summary>
    /// <param name="server">Server name</param>
    /// <param name="port">port</param>
    /// <param name="anon">is this anonymous</param>
    /// <param name="ssl">is SSL?</param>
    /// <param name="user">user name</param>
    /// <param name="pw">password</param>
    /// <returns>list of Base DNs</returns>
    ///
    public string[] RetrieveBaseDNs(string server, string port, bool anon, bool ssl, string user, string pw)
    {
        string strServer = server;
        string strPort = port;
        string strUssl;
        // Lower-cased so the helper receives "true" or "false" rather than "True" or "False".
        strUssl = ssl.ToString().ToLowerInvariant();

        bool bAnon = anon;
        string strUser = user;
        // pw arrives in EncryptMSECString form and is decrypted here, even when anon is true and
        // the password goes unused.
        string strPW = DecryptMSECString(pw);

        string strAuthentication = "";
        if (bAnon)
        {
            strAuthentication = "anonymous";
        }
        else
        {
            strAuthentication = "simple;user=" + 
                strUser + ";password=" + strPW ?? "";
        }

        // Create an LDAP lookup object
        ILandetroLdapLookupHelper oLandetroLdapLookupHelper = this._landetroDbLookupHelperFactory.GetLandetroLdapUserLookupHelper(null);

        // Uses the same layout as the parameterless overload, but takes its values from the
        // arguments and adds no searchbase suffix.
        return  oLandetroLdapLookupHelper.RetrieveDNs(
                "server=" + strServer + ";port=" + strPort +
                ";usessl=" + strUssl + ";productpath=" + this.EmailSecurityFolder +
                ";bind=" + strAuthentication);
    }
    #endregion

    /// <summary>
    /// Lookup if email exists in the local database(source 51) or via ldap/AD.
    /// </summary>
    /// <param name="email">email to search</param>
    /// <param name="ldap">true if the source is LDAP, false if the source is Active Directory</param>
    /// <returns>true if email exist, false if not</returns>
    public bool LookupEmail(string email, bool ldap)
    {
        WriteToLogFile("Method::LookupEmail(" + email + ", " + ldap +") >>", RemotingHelper.logCategory);

        InstallType installationType = GetInstallTypeEnum();
        string registryPath = GetEmailSecurityRegistryPath();

        // Both values come from the source 51 registry key under the product path. The first is
        // the base connection string; the second is the instance id handed to the helper factory.
        string strRegString = this._registryServices.GetValue<string>(RegistryHive.LocalMachine, registryPath + @"\Sources\51", "connectionstring", RegistryView.Default);
        string strInstanceID = this._registryServices.GetValue<string>(RegistryHive.LocalMachine, registryPath + @"\Sources\51", "ul", RegistryView.Default);

        ILandetroLdapLookupHelper objLandetroLdapLookupHelper = this._landetroDbLookupHelperFactory.GetLandetroLdapUserLookupHelper(strInstanceID);
        bool isUserFound = false;

        // it's a local database lookup (source 51)
        if (!ldap)
        {
            WriteToLogFile("Method::LookupEmail()::Active Directory lookup", RemotingHelper.logCategory);

            // Active Directory lookup            
            ADSettings adSettings = GetADSettings();
            // For a remote directory the stored settings are appended to the registry connection
            // string. For example, server dc1 and port 636 add
            // ";server=dc1:636;user=...;password=...;ssl=True", with the bool printed by its
            // default ToString. GetADSettings has already decrypted the password.
            if (!adSettings.IsLocalAD)
            {
                strRegString += ";server=" + adSettings.RemoteAD.Server + ":" + adSettings.RemoteAD.Port 
                    + ";user=" + adSettings.RemoteAD.Username
                    + ";password=" + adSettings.RemoteAD.Password
                    + ";ssl=" + adSettings.RemoteAD.IsSSL;

                strRegString += GetADSettings().RemoteAD.IsLANDETRODirectory ? ";searchbase=gfids" : "";
            }
            
            // For a local directory the registry connection string is passed unchanged.
            isUserFound = objLandetroLdapLookupHelper.IsFindUser(strRegString, email, false); // async = false for Active Directory
        }
        else
        {
            WriteToLogFile("Method::LookupEmail()::LDAP lookup", RemotingHelper.logCategory);

            WriteToLogFile("Method::LookupEmail()::Reading configuration settings", RemotingHelper.logCategory);
            
            ConfigurationService objConfigService = ConfigurationService.CreateInstance();
            // LDAP mode discards the registry string and starts from "directorytype=ldap". The
            // helper receives that default when the rule is missing, when the server or port is
            // empty, or when reading fails.
            IRule oRule = objConfigService.Read("Rule://ldapsettings/1"); // note that we only have one LDAP setting per system

            strRegString = "directorytype=ldap";

            try
            {
                if (oRule != null)
                {
                    string sServer = Convert.ToString(oRule.GetValue("SERVER")) ;
                    string sPort =  Convert.ToString(oRule.GetValue("PORT")) ;
                    // Missing SSL and ANONYMOUS values go straight through Convert.ToBoolean,
                    // which returns false for null. The password is always decrypted, so a value
                    // that fails to decrypt lands in the catch below and leaves the default
                    // string.
                    string sUsessl = Convert.ToBoolean(oRule.GetValue("SSL")).ToString().ToLowerInvariant();
                    bool sAnonymous = Convert.ToBoolean(oRule.GetValue("ANONYMOUS"));
                    string sUsername = Convert.ToString(oRule.GetValue("USER"));
                    string sPassword = DecryptMSECString(Convert.ToString(oRule.GetValue("PASSWORD")));
                    string sBaseDN = Convert.ToString(oRule.GetValue("BASEDN"));

                    // Both server and port must be non-empty before the full string replaces the
                    // default.
                    if (!string.IsNullOrEmpty(sServer) && !string.IsNullOrEmpty(sPort))
                    {
                        string sAuthentication = sAnonymous ? "anonymous" : string.Format("simple;user={0};password={1}", sUsername, sPassword);
                        // Unlike the Base DN retrieval string, this form also carries basedn,
                        // which limits where the user is searched.
                        strRegString = string.Format("server={0};port={1};basedn={2};usessl={3};productpath={4};bind={5}",
                            sServer, sPort, sBaseDN, sUsessl, this.EmailSecurityFolder, sAuthentication);

                        ADSettings adSettings = GetADSettings();
                        strRegString += (!adSettings.IsLocalAD && adSettings.RemoteAD.IsLANDETRODirectory) ? ";searchbase=gfids" : string.Empty;
                    }
                }
            }
            catch (Exception ex)
            {
                WriteToLogFile(string.Format("Method::LookupEmail()::LDAP configuration read failed – using default settings. Exception: {0}", ex), RemotingHelper.logCategory);
            }

            isUserFound = objLandetroLdapLookupHelper.IsFindUser(strRegString, email, true); // LDAP is async                
        }

        WriteToLogFile("Method::LookupEmail(...) <<", RemotingHelper.logCategory);
        return isUserFound;
    }

    /// <summary>
    /// Lookup if email exists through LDAP/AD.
    /// </summary>
    /// <param name="server">LDAP server</param>
    /// <param name="port">LDAP port</param>
    /// <param name="anon">LDAP anonymous</param>
    /// <param name="uname">LDAP username</param>
    /// <param name="pw">LDAP password</param>
    /// <param name="bdn">LDAP BaseDN</param>
    /// <param name="email">email to search</param>
    /// <param name="ldap">true if the source is LDAP, false if the source is Active Directory</param>
    /// <returns>true if email exist, false if not</returns>
    public bool LookupEmail(string server, string port, bool anon, bool ssl, string uname, string pw, string bdn, string email, int version, bool ldap)
    {
        // The pw argument is logged as the fixed text "(encrypted)" and never as its value.
        WriteToLogFile("Method::LookupEmail(" + server + ", " + port + ", " + anon + ", " + ssl + ", " + uname + ", (encrypted), " + bdn + ", " + email + ", " + ldap + ") >>", RemotingHelper.logCategory);

        InstallType installationType = GetInstallTypeEnum();
        string registryPath = GetEmailSecurityRegistryPath();

        string strRegString = this._registryServices.GetValue<string>(RegistryHive.LocalMachine, registryPath + @"\Sources\51", "connectionstring", RegistryView.Default);
        string strInstanceID = this._registryServices.GetValue<string>(RegistryHive.LocalMachine, registryPath + @"\Sources\51", "ul", RegistryView.Default);

        // GetInstance from Database Handling DLL
        ILandetroLdapLookupHelper objLandetroLdapLookupHelper = this._landetroDbLookupHelperFactory.GetLandetroLdapUserLookupHelper(strInstanceID);
        bool isUserFound = false;

        // it's a local database lookup (source 51)
        if (!ldap)
        {
            WriteToLogFile("Method::LookupEmail()::Active Directory lookup", RemotingHelper.logCategory);

            // if not ldap, then it's an active directory lookup
            // Active Directory lookup            
            
            ADSettings adSettings = GetADSettings();
            if (!adSettings.IsLocalAD)
            {
                // Same remote-directory suffix as the stored-settings overload: server:port, user,
                // the decrypted password and ssl as True or False.
                strRegString += ";server=" + adSettings.RemoteAD.Server + ":" + adSettings.RemoteAD.Port 
                    + ";user=" + adSettings.RemoteAD.Username
                    + ";password=" + adSettings.RemoteAD.Password
                    + ";ssl=" + adSettings.RemoteAD.IsSSL;
                strRegString += GetADSettings().RemoteAD.IsLANDETRODirectory ? ";searchbase=gfids" : "";
            }
            
            isUserFound = objLandetroLdapLookupHelper.IsFindUser(strRegString, email, false); // async = false for Active Directory
        }
        else
        {
            WriteToLogFile("Method::LookupEmail()::LDAP lookup", RemotingHelper.logCategory);

            string sAuthentication;
            if (anon)
            {
                sAuthentication = "anonymous";
            }
            else
            {
                // pw is expected in EncryptMSECString form and is decrypted only for a simple
                // bind.
                sAuthentication = "simple;user=" + uname + ";password=" + DecryptMSECString(pw);                   
            }

            // The string is built only from the arguments and adds a version field that the
            // stored-settings overload lacks. For example, version 3 adds ";version=3" just before
            // bind.
            strRegString = string.Format("server={0};port={1};basedn={2};usessl={3};productpath={4};version={5};bind={6}",
                server, port, bdn, ssl.ToString().ToLowerInvariant(), this.EmailSecurityFolder, version, sAuthentication);

            ADSettings adSettings = GetADSettings();
            strRegString += (!adSettings.IsLocalAD && adSettings.RemoteAD.IsLANDETRODirectory) ? ";searchbase=gfids" : "";

            isUserFound = objLandetroLdapLookupHelper.IsFindUser(strRegString, email, true); // LDAP is async
        }

        WriteToLogFile("Method::LookupEmail(...) <<", RemotingHelper.logCategory);
        return isUserFound;
    }

    /// <summary>
    /// Retrieve the specific cache by key name.
    /// </summary>
    /// <param name="key">Key</param>
    /// <returns>Dictionary string object</returns>
    public object GetSpecificCache(string key)
    {
        // All three cache methods lock cacheLock and create the dictionary lazily, so any of them
        // can be the first call.
        lock(this.cacheLock)
        {
            if (this.cache == null)
            {
                this.cache = new Dictionary<string, object>();
            }

            // A missing key returns null, so callers cannot tell a stored null value from an
            // absent key.
            if (this.cache.ContainsKey(key))
            {
                return this.cache[key];
            }
            else
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Adds or updates the specific cache disctionary string.
    /// </summary>
    /// <param name="key">Key</param>
    /// <param name="value">Value</param>
    public void AddOrUpdateSpecificCache(string key, object value)
    {
        lock(this.cacheLock)
        {
            if (this.cache == null)
            {
                this.cache = new Dictionary<string, object>();
            }
            // An existing key has its value replaced, because Dictionary.Add would throw on a
            // duplicate key.
            if (this.cache.ContainsKey(key))
            {
                this.cache[key] = value;
            }
            else
            {
                this.cache.Add(key, value);
            }
        }
    }

    /// <summary>
    /// Removes the spefific cache dictionary string
    /// </summary>
    /// <param name="key">Key</param>
    public void RemoveSpecificCache(string key)
    {
        lock(this.cacheLock)
        {
            if (this.cache == null)
            {
                this.cache = new Dictionary<string, object>();
            }

            // Removing a key that is not present does nothing; Dictionary.Remove just returns
            // false.
            this.cache.Remove(key);
        }
    }

    /// <summary>
    /// This function overrides InitializeLifetime Service Method.
    /// This is to make sure that the Object does not timeout, if remoting object is called
    /// after the initial 5 minutes(default). We need to Override this method.
    /// </summary>
    /// <returns>The original Object</returns>
    public override object InitializeLifetimeService()
    {
        // A null lease means the remoting lease never expires for this object.
        return null;
    }

    /// <summary>
    /// Gets the HTML from URL
    /// </summary>
    /// <param name="url">URL</param>
    /// <returns>HTML of URL</returns>
    public string GetHtmlFromUrl(string url, bool isProxyAuthEnabled, string proxyUser, string proxyPassword, string proxyServer, int smtpPort)
    {
        // WebRequest.Create returns an HttpWebRequest only for http and https URLs; any other
        // scheme makes this cast throw.
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);

        if (isProxyAuthEnabled)
        {
            // The proxy port comes from the smtpPort argument. Setting WebRequest.DefaultWebProxy
            // makes this proxy and its credentials the default for later requests created in the
            // process.
            WebProxy proxy = new WebProxy(proxyServer, smtpPort);
            proxy.Credentials = new NetworkCredential(proxyUser, proxyPassword);
            req.Proxy = proxy;
            WebRequest.DefaultWebProxy = proxy;
        }
        else
        {
            // Without proxy authentication the request keeps its default proxy and is given the
            // credentials of the account the process runs under.
            req.Proxy.Credentials = CredentialCache.DefaultCredentials;
        }

        WebResponse response = req.GetResponse();
        StreamReader sRead = new StreamReader(response.GetResponseStream());
        string documentText = sRead.ReadToEnd();
        return documentText;
    }

    /// <summary>
    /// WriteRefresh unfier
    /// </summary>
    public void AntiSpamWriteRefresh()
    {
        // Delegates straight to the anti-spam configuration object held by this instance.
        this._antispamConfiguration.WriteRefresh();
    }

    /// <summary>
    /// Checks if a specific user is authenticated.
    /// </summary>
    /// <param name="userName">Username of the user to authenticate.</param>
    /// <param name="password">Password of the user to authenticate.</param>
    /// <param name="domain">Domain of the user to authenticate.</param>
    /// <returns>Indicates whether the users credentials are valid.</returns>
    public bool IsAuthenticate(string userName, string password, string domain)
    {
        // A blank user name, password or domain returns false before the domain is contacted, so
        // empty credentials are never tried.
        if (string.IsNullOrWhiteSpace(userName))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(password))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(domain))
        {
            return false;
        }

        // A domain context for the named domain checks the credentials, and the using block
        // disposes the context once ValidateCredentials returns.
        using (PrincipalContext context = new PrincipalContext(ContextType.Domain, domain))
        {
            return context.ValidateCredentials(userName, password);
        }
    }

    /// <summary>
    /// Gets AD Connection settings
    /// </summary>
    /// <returns>ADSettings</returns>
    public ADSettings GetADSettings()
    {
        // The file is reread only when nothing is cached yet or the file's last-modified stamp
        // differs from the stored one. Otherwise the cached object is returned as is, shared by
        // every caller.
        if (cachedADSettings == null || lastADSettingsModified != GetADSettingsLastModified())
        {
            string path = Path.Combine(SuiteFolder, "Data/ADSettings.xml");
            if (File.Exists(path))
            {
                lock (adSettingsLocker)
                {
                    // The file is opened read-only with FileShare.Read, under the same lock that
                    // SetADSettings holds while writing.
                    using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(ADSettings));
                        cachedADSettings = (ADSettings) serializer.Deserialize(file);

                        if (cachedADSettings != null && cachedADSettings.RemoteAD != null 
                            && !string.IsNullOrWhiteSpace(cachedADSettings.RemoteAD.Password))
                        {
                            // The password is stored encrypted and is decrypted once on load, so
                            // every caller of GetADSettings sees the plain password in RemoteAD.
                            cachedADSettings.RemoteAD.Password = DecryptMEPassword(MEEncryptKeys.RemoteAD, cachedADSettings.RemoteAD.Password);
                        }
                    }
                }
            }
            else
            {
                // When there is no file, a default object marked as a local directory is cached,
                // so lookups skip their remote-directory branches.
                cachedADSettings = new ADSettings();
                cachedADSettings.IsLocalAD = true;
            }                       
            lastADSettingsModified = GetADSettingsLastModified();
        }
        return cachedADSettings;
    }

    /// <summary>
    /// Set AD Connection settings
    /// </summary>
    /// <param name="settings">ADSettings</param>
    public void SetADSettings(ADSettings settings)
    {
        try
        {
            string path = Path.Combine(SuiteFolder, "Data/ADSettings.xml");

            lock (adSettingsLocker)
            {
                // Truncate empties an existing file before the new XML is written. OpenOrCreate is
                // used only when the file does not exist yet, so shorter XML cannot leave old
                // content at the end.
                FileMode fm = FileMode.OpenOrCreate;

                if (File.Exists(path))
                {
                    fm = FileMode.Truncate;
                }

                bool isWriteComplete = false;
                int count = 1;

                // Up to three attempts are made, 500 ms apart. count is incremented in finally, so
                // the third failure (count 3) rethrows to the outer catch, which only traces it.
                while (!isWriteComplete)
                {
                    try
                    {
                        using (FileStream file = new FileStream(path, fm, FileAccess.Write, FileShare.Read))
                        {
                            if (settings != null && settings.RemoteAD != null && !string.IsNullOrWhiteSpace(settings.RemoteAD.Password))
                            {
                                // The encryption overwrites RemoteAD.Password on the settings
                                // object the caller passed in.
                                settings.RemoteAD.Password = EncryptMEPassword(MEEncryptKeys.RemoteAD, settings.RemoteAD.Password);
                            }

                            System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(ADSettings));
                            serializer.Serialize(file, settings);
                        }

                        isWriteComplete = true;
                    }
                    catch (Exception)
                    {
                        if (count >= 3)
                        {
                            throw;
                        }

                        Thread.Sleep(500);
                    }
                    finally
                    {
                        count++;
                    }
                }

                // After the write, the settings are read back through GetADSettings. When a remote
                // directory is configured, or user management already uses Active Directory, each
                // administrator SID not yet in the user list is added as FullConfigAdmin.
                UserManagement userManagement = this.GetUserManagementObject();
                ADSettings adSettings = this.GetADSettings();

                if (!adSettings.IsLocalAD || userManagement.UsingActiveDirectory)
                {
                    List<string> listAdmins = GetSId.GetAdministratorID();
                    bool isModified = false;
                    foreach (string adminID in listAdmins)
                    {
                        // SIDs are compared case-insensitively by lower-casing both sides.
                        bool isExist = userManagement.UserList.Where(user => user.Sid.ToLowerInvariant() == adminID.ToLowerInvariant()).Count() > 0;
                        if (!isExist)
                        {
                            // The third argument is false only for SIDs ending in "500"; all other
                            // administrator SIDs pass true.
                            userManagement.AddUser(adminID, "FullConfigAdmin", !adminID.EndsWith("500"), true);

                            Trace.WriteLine(string.Format("Added user - {0}", adminID), RemotingHelper.logCategory);
                            isModified = true;
                        }
                    }

                    // The user list is saved once, and only if at least one administrator was
                    // added.
                    if (isModified)
                    {
                        this.SaveUserManagementObject(userManagement, false);
                        Trace.WriteLine(string.Format("Saved Change"), RemotingHelper.logCategory);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine("Error: " + ex, RemotingHelper.logCategory);
        }
    }

    /// <summary>
    /// Gets last date the ADSettings.xml was modified.
    /// </summary>
    /// <returns>last date in which ADSettings.xml was modified</returns>
    private DateTime? GetADSettingsLastModified()
    {
        // does not need to check every time
        // one hit per minute is fine
        if ((DateTime.Now - lastCheckedADSettingsXMLStamp).Minutes < 1)
        {
            return lastADSettingsModified;
        }

        lastADSettingsModified = DateTime.Now;
        string path = Path.Combine(SuiteFolder, "Data/ADSettings.xml");
        if (File.Exists(path))
        {
            // Returns the file's last write time, or null when the file is absent. GetADSettings
            // compares this value with its stored stamp to decide whether to reload.
            return File.GetLastWriteTime(path);
        }

        return null;
    }
    #region Remote Helper
    /// <summary>
    /// This function gets called when component is loaded to perform initialization
    /// This function will be used to cache some of the basic variables
    /// </summary>
    /// <param name="ConfigDir">Config file directory</param>
    /// <returns>always true</returns>
    public bool Init(string ConfigDir)
    {
        try
        {
            // Setup runs in this order: culture, background threads, the license timer, the
            // permissions timer, then the centralization sync. An exception skips the remaining
            // steps and is only logged.
            bindingstateobject = new BindingStateObject();
            WriteToLogFile("Initialized", RemotingHelper.logCategory);

            stopEvent = new ManualResetEvent(false);

            string strLang = GetInstalledLanguage();
            // The installed language sets both CurrentCulture and CurrentUICulture for the calling
            // thread only.
            CultureInfo loc = new CultureInfo(strLang, false);
            Thread.CurrentThread.CurrentCulture = loc;
            Thread.CurrentThread.CurrentUICulture = loc;

            // Cache registry variables
            Thread LogsThread = new Thread(new ThreadStart(CacheLogs));
            // Each worker thread is started without keeping a reference, so none of them is joined
            // or stopped from this class.
            LogsThread.Start();

            Thread ThreadMalwareQuarantineSize = new Thread(new ParameterizedThreadStart(GetMalwareQuarantineStoreSizeThread));
            // false is passed to GetMalwareQuarantineStoreSizeThread as its thread state argument.
            ThreadMalwareQuarantineSize.Start(false);

            // For the Dashboard (Summary.aspx), generate the cache of counts 
            // (calculates number of emails processed per day and number of 
            // emails currently in the quarantine store)
            Thread GenerateCountCacheThread = new Thread(new ThreadStart(GenerateCountCaches));
            GenerateCountCacheThread.Start();

            // perform the maintenance work that was originally in the E-E Management Console
            Thread MaintenanceWorkThread = new Thread(new ThreadStart(MaintenanceWork));
            MaintenanceWorkThread.Start();

            // upload usage info the first time it is detected (for logging purposes) 
            // and once a month afterwards
            Thread UploadUsageInfoThread = new Thread(new ThreadStart(UploadUsageInfoInit));
            UploadUsageInfoThread.Start();
            
            // retry eula download if needed
            Thread RetryEulaDownloadThread = new Thread(new ThreadStart(EulaRetryInit));
            RetryEulaDownloadThread.Start();

            Thread CheckClientAccessSettingsThread = new Thread(new ThreadStart(StartClientAccessSettingsCheck));
            CheckClientAccessSettingsThread.Start();

            Thread LANDETROCloudDataUpdaterThread = new Thread(new ThreadStart(StartLANDETROCloudDataUpdater));
            LANDETROCloudDataUpdaterThread.Start();

            // Start up the license status timer.
            System.Timers.Timer licenseStatusTimer = new System.Timers.Timer(600000);
            licenseStatusTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.licenseStatusTimer_Elapsed);
            licenseStatusTimer.Start();

            Thread LicenceStatusLogThread = new Thread(new ThreadStart(LicenceStatusLog));
            LicenceStatusLogThread.Start();

            this.permissionsCacheTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.permissionsCacheTimer_Elapsed);
            // With AutoReset set to false the permissions timer fires only once, unless its
            // handler starts it again.
            this.permissionsCacheTimer.AutoReset = false;
            this.permissionsCacheTimer.Start();

            // The centralization sync runs synchronously on the calling thread, after all the
            // background work has been started.
            this.SyncCentralizationSettingsWithMaster();

            return true;
        }
        catch (Exception ex)
        {
            WriteToLogFile("Error: Init - " + ex, RemotingHelper.logCategory);

            // true is returned on failure as well, so whatever calls Init never sees it fail and
            // must check the log instead.
            return true;
        }
    }

    /// <summary>
    /// This function gets called when component is unloaded
    /// </summary>
    public void UnInit()
    {
        // Only writes a log entry; the threads and timers started in Init are not touched here.
        WriteToLogFile("Uninitialized", RemotingHelper.logCategory);
    }

    #endregion
}
#pragma warning restore 0105,0169,0219,0649
}
