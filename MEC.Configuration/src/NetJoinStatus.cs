namespace MEC.Configuration
{
    /// <summary>
    /// Values mirror the Windows NETSETUP_JOIN_STATUS codes and must not be renumbered.
    /// </summary>
    internal enum NetJoinStatus : int
    {
        NetSetupUnknownStatus = 0,
        NetSetupUnjoined = 1,
        NetSetupWorkgroupName = 2,
        NetSetupDomainName = 3
    }
}
