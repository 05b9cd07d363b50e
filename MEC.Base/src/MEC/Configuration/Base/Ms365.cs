using System;
using System.Collections.Generic;
using System.Reflection;

namespace MEC.Configuration.Base
{
    [Serializable]
    public class Ms365GraphSettings
    {
        public bool IsEnabled { get; set; }
        public string TenantId { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public int SyncIntervalMinutes { get; set; }
        public Ms365QuarantineMode QuarantineMode { get; set; }
        public string GatewayPublicIPs { get; set; }
        public DateTime? ClientSecretEndDateUtc { get; set; }
    }

    /// <summary>Members that the sync state and its stored form share.</summary>
    [Serializable]
    public class Ms365GraphSyncStateBase
    {
        /// <summary>Copies the public settable properties that <paramref name="other"/> holds with the same name and type.</summary>
        public void CopyFrom(object other)
        {
            if (other == null)
                return;
            // GetType() is the runtime type, so on a Ms365GraphSyncState this also copies
            // LastSuccessfulSyncUtc.
            foreach (PropertyInfo target in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // GetProperty throws AmbiguousMatchException if the source has more than one
                // public property of that name.
                PropertyInfo source = other.GetType().GetProperty(target.Name, BindingFlags.Public | BindingFlags.Instance);
                // Types must match exactly, so a DateTime source does not fill a DateTime? target.
                // Indexers and read-only targets are skipped.
                if (target.CanWrite && source != null && source.CanRead && source.PropertyType == target.PropertyType && target.GetIndexParameters().Length == 0)
                    target.SetValue(this, source.GetValue(other));
            }
        }
    }

    [Serializable]
    public class Ms365GraphSyncState : Ms365GraphSyncStateBase
    {
        public DateTime? LastSuccessfulSyncUtc { get; set; }
    }
}
