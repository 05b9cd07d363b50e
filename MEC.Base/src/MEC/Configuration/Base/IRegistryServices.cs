using System.Collections.Generic;
using Microsoft.Win32;

namespace MEC.Configuration.Base
{
    /// <summary>Registry access of the configuration server.</summary>
    public interface IRegistryServices
    {
        /// <summary>
        /// RegistryServices returns default(T) for a missing key or value. Use TryGetValue where a
        /// stored default must be told apart from a missing one.
        /// </summary>
        T GetValue<T>(RegistryHive hive, string key, string name, RegistryView view = RegistryView.Default);
        bool TryGetValue<T>(RegistryHive hive, string key, string name, out T value, RegistryView view = RegistryView.Default);
        bool PathExists(RegistryHive hive, string key, RegistryView view = RegistryView.Default);
        void CreateKey(RegistryHive hive, string key, RegistryView view = RegistryView.Default);
        void SetValues(RegistryHive hive, string key, Dictionary<string, object> values, RegistryView view = RegistryView.Default);
        /// <summary>
        /// RegistryServices returns false for a missing key.
        /// </summary>
        bool TryDeleteKey(RegistryHive hive, string key, RegistryView view = RegistryView.Default);
    }
}
