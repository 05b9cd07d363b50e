using System;
using System.Collections.Generic;

namespace MEC.Sid
{
    /// <summary>One directory object as GetSId.GetADItems reads it.</summary>
    public class ADItem
    {
        public string SID { get; set; }
        public string Domain { get; set; }
        public string Name { get; set; }
        public string UserPrincipalName { get; set; }
        public string DistinguishedName { get; set; }
        public List<string> EmailAddresses { get; } = new List<string>();
        public List<GetSId.ObjectClassType> ObjectClasses { get; } = new List<GetSId.ObjectClassType>();
    }

    /// <summary>A user or group found for the access-control list, as the console shows it.</summary>
    [Serializable]
    public class SidInfo
    {
        public string DisplayName { get; set; }
        public bool IsGroup { get; set; }
        public string Sid { get; set; }
        public string Email { get; set; }
        public string Alias { get; set; }
        public string Username { get; set; }
    }
}
