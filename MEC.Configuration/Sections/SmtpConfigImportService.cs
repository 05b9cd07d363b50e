using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MailEssentials.Configuration.Sections
{
    /// <summary>
    /// How INI values meet the stored ones.
    /// </summary>
    public enum ImportStrategy
    {
        /// <summary>INI keys are added or take the INI value; keys only in the database stay.</summary>
        MergeStrategy
    }

    /// <summary>
    /// One key compared between the database and an INI file (or a rollback target).
    /// </summary>
    [Serializable]
    public class ConfigComparisonItem
    {
        public const string ActionAdd = "Add";
        public const string ActionUpdate = "Update";
        public const string ActionNoChange = "No Change";
        public const string ActionKeep = "Keep";
        public const string ActionRestore = "Restore";

        public string Key { get; set; }
        public string CurrentValue { get; set; }
        public string IniValue { get; set; }
        public string Action { get; set; }
        public string FinalValue { get; set; }
    }

    /// <summary>
    /// Outcome of an INI import; ImportedConfig holds the values to save.
    /// </summary>
    [Serializable]
    public class ImportResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public int KeysImported { get; set; }
        public int KeysSkipped { get; set; }
        public int KeysUpdated { get; set; }
        public List<string> Errors { get; set; } = new List<string>();
        public List<string> Warnings { get; set; } = new List<string>();
        public Hashtable ImportedConfig { get; set; }
    }

    /// <summary>
    /// Reads the SMTP relay's INI file against the current configuration.
    /// </summary>
    public static class SmtpConfigImportService
    {
        public static ImportResult ImportFromIniFile(string iniFilePath, Hashtable currentConfig, ImportStrategy strategy)
        {
            var result = new ImportResult();
            // A missing file is reported, not thrown: Success stays false and ImportedConfig stays
            // null.
            if (!File.Exists(iniFilePath))
            {
                result.Message = "INI file not found: " + iniFilePath;
                result.Errors.Add(result.Message);
                return result;
            }

            List<ConfigComparisonItem> comparison = Compare(iniFilePath, currentConfig, strategy, result.Warnings);
            // Only added and updated keys go in, so saving ImportedConfig leaves keys kept from
            // the database untouched.
            result.ImportedConfig = new Hashtable(StringComparer.OrdinalIgnoreCase);
            foreach (ConfigComparisonItem item in comparison)
            {
                // Keep and Restore items are counted nowhere.
                switch (item.Action)
                {
                    case ConfigComparisonItem.ActionAdd:
                        result.KeysImported++;
                        result.ImportedConfig[item.Key] = item.FinalValue;
                        break;
                    case ConfigComparisonItem.ActionUpdate:
                        result.KeysUpdated++;
                        result.ImportedConfig[item.Key] = item.FinalValue;
                        break;
                    case ConfigComparisonItem.ActionNoChange:
                        result.KeysSkipped++;
                        break;
                }
            }
            result.Success = true;
            result.Message = string.Format("Imported {0} new and {1} changed setting(s), {2} unchanged", result.KeysImported, result.KeysUpdated, result.KeysSkipped);
            return result;
        }

        /// <summary>
        /// What an import would do to each key (dry run).
        /// </summary>
        public static List<ConfigComparisonItem> PreviewImport(string iniFilePath, Hashtable currentConfig, ImportStrategy strategy)
        {
            // Parser warnings are dropped here; ImportFromIniFile returns them.
            return Compare(iniFilePath, currentConfig, strategy, new List<string>());
        }

        private static List<ConfigComparisonItem> Compare(string iniFilePath, Hashtable currentConfig, ImportStrategy strategy, List<string> warnings)
        {
            Dictionary<string, string> ini = SmtpIniParser.Parse(iniFilePath, warnings);
            // Keys are folded without case; of two current keys differing only in case, the one
            // enumerated last wins.
            var current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (currentConfig != null)
                foreach (DictionaryEntry entry in currentConfig)
                    current[entry.Key.ToString()] = Convert.ToString(entry.Value);

            var items = new List<ConfigComparisonItem>();
            foreach (KeyValuePair<string, string> entry in ini)
            {
                string currentValue;
                bool exists = current.TryGetValue(entry.Key, out currentValue);
                // The current value is trimmed and the INI value is not, and both are compared
                // with case: stored "25 " against INI "25" is No Change, "True" against "true" is
                // Update.
                items.Add(new ConfigComparisonItem
                {
                    Key = entry.Key,
                    CurrentValue = exists ? currentValue : null,
                    IniValue = entry.Value,
                    Action = !exists ? ConfigComparisonItem.ActionAdd
                        : string.Equals((currentValue ?? string.Empty).Trim(), entry.Value, StringComparison.Ordinal) ? ConfigComparisonItem.ActionNoChange
                        : ConfigComparisonItem.ActionUpdate,
                    FinalValue = entry.Value
                });
            }
            // Keys found only in the database are listed as Keep with their current value.
            foreach (KeyValuePair<string, string> entry in current.Where(c => !ini.ContainsKey(c.Key)))
                items.Add(new ConfigComparisonItem { Key = entry.Key, CurrentValue = entry.Value, Action = ConfigComparisonItem.ActionKeep, FinalValue = entry.Value });
            // Sorted by key without case, so the list reads alphabetically whatever the source
            // order.
            items.Sort((a, b) => string.Compare(a.Key, b.Key, StringComparison.OrdinalIgnoreCase));
            return items;
        }
    }
}
