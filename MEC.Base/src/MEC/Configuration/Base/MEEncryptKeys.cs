namespace MEC.Configuration.Base
{
    /// <summary>
    /// Purpose keys of the stored passwords: each kind of secret is encrypted under its own key,
    /// so one kind cannot be decrypted as another.
    /// </summary>
    public static class MEEncryptKeys
    {
        public static readonly string RemoteAD = "MEC.RemoteAD";
        public static readonly string ListServerDatabase = "MEC.ListServerDatabase";
        public static readonly string ListServerPermissions = "MEC.ListServerPermissions";
        public static readonly string PublicFolders = "MEC.PublicFolders";
        public static readonly string LDAPLookups = "MEC.LDAPLookups";
        public static readonly string Updates = "MEC.Updates";
        public static readonly string Ms365GraphClientSecret = "MEC.Ms365GraphClientSecret";
        public static readonly string Ms365GraphSyncStateSecret = "MEC.Ms365GraphSyncStateSecret";
    }
}
