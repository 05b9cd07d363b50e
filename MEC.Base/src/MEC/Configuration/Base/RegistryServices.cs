using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// Registry access of the configuration server over Microsoft.Win32.Registry (under Mono,
    /// its own registry store).
    /// </summary>
    public class RegistryServices : IRegistryServices
    {
        /// <summary>
        /// The value converted to T; default(T) when the key or the value is missing.
        /// </summary>
        public T GetValue<T>(RegistryHive hive, string key, string name, RegistryView view = RegistryView.Default)
        {
            T value;
            // The bool is dropped, so a missing value and a stored value equal to default(T) look
            // the same.
            TryGetValue(hive, key, name, out value, view);
            return value;
        }

        public bool TryGetValue<T>(RegistryHive hive, string key, string name, out T value, RegistryView view = RegistryView.Default)
        {
            value = default(T);
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
            using (RegistryKey subKey = baseKey.OpenSubKey(key))
            {
                // A missing subkey or a missing value gives false, and value stays default(T).
                object raw = subKey == null ? null : subKey.GetValue(name);
                if (raw == null)
                    return false;
                // Convert.ChangeType throws instead of returning false, for example when a string
                // "abc" is read as int.
                value = raw is T ? (T)raw : (T)Convert.ChangeType(raw, typeof(T));
                return true;
            }
        }

        public bool PathExists(RegistryHive hive, string key, RegistryView view = RegistryView.Default)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
            using (RegistryKey subKey = baseKey.OpenSubKey(key))
                return subKey != null;
        }

        public void CreateKey(RegistryHive hive, string key, RegistryView view = RegistryView.Default)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                baseKey.CreateSubKey(key).Dispose();
        }

        public void SetValues(RegistryHive hive, string key, Dictionary<string, object> values, RegistryView view = RegistryView.Default)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
            using (RegistryKey subKey = baseKey.CreateSubKey(key))
                foreach (KeyValuePair<string, object> value in values)
                    subKey.SetValue(value.Key, value.Value);
        }

        public bool TryDeleteKey(RegistryHive hive, string key, RegistryView view = RegistryView.Default)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                    baseKey.DeleteSubKeyTree(key);
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}
