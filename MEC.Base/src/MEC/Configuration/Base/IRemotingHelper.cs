using System.Collections.Generic;

namespace MEC.Configuration.Base
{
    /// <summary>The configuration server's remote surface, as its clients call it.</summary>
    public interface IRemotingHelper
    {
        string MEProductFolder { get; }
        bool IsQuarAndReportingConnectionAlive { get; }

        void AddOrUpdateSpecificCache(string key, object value);
        string DecryptProxyString(string strDec);
        string GetBuyWebAddress();
        CentralizationObj GetCentralizationSettings();
        ExchangeInfoObj GetExchangeInfo();
        ImportStatusObj GetImportStatus(ItemInProgress type, string ruleid);
        InstallType GetInstallTypeEnum();
        Roles GetUserRoles(string sid);
        string GetLicenseKey();
        LicensingPageObj GetLicensePageInfo();
        string GetProductFolder();
        /// <summary>
        /// Because the argument is ref, the call may swap in another instance. Read the variable
        /// after the call, not an earlier copy.
        /// </summary>
        void GetScanningGroupsInfo(ref ScanningGroupsManagerObj scanningGroups);
        List<SharedSettingsDomainsObj> GetSharedSettingsDomainList();
        object GetSpecificCache(string key);
        bool GetStatusNotifications();
        UserManagement GetUserManagementObject();
        /// <summary>
        /// C# makes every implementation assign both out flags, whatever the returned bool.
        /// </summary>
        bool GetWhiteListAndBlackListEnabledStatus(out bool pwblWhitelistEnabled, out bool pwblBlockListEnabled);
        WhitelistObj GetWhiteListInfo();
        bool ImportPersonalBlocklist(byte[] streamArray, string SID);
        bool ImportPersonalWhitelist(byte[] streamArray, string SID);
        bool IsAuthenticate(string username, string password, bool isAD);
        bool IsLocalMachine(string hostNameOrAddress);
    }
}
