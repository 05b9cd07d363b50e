using System;
using System.Configuration;
using System.Globalization;
using System.IO;

namespace ContentSecurity.ML.MECS
{
    /// <summary>
    /// The anti-spam engine's side of the configuration.
    /// </summary>
    public interface IConfiguration
    {
        /// <summary>Tells the filtering engine that its settings changed, so it reloads them.</summary>
        void WriteRefresh();

        /// <summary>The account the engine uses to move mail into Exchange folders (empty when none is set).</summary>
        void GetMoveToExchangeUsernamePassword(out string username, out string password);
    }

    /// <summary>
    /// The engine reads its refresh mark from the file "antispam.refresh" in the product folder
    /// (setting ProductPath, else the program's folder): WriteRefresh writes the time of the
    /// change there. The move-to-Exchange account comes from the settings MoveToExchangeUsername
    /// and MoveToExchangePassword.
    /// </summary>
    public class Configuration : IConfiguration
    {
        public const string RefreshFileName = "antispam.refresh";
        private static readonly object refreshLock = new object();

        public static IConfiguration CreateInstance()
        {
            return new Configuration();
        }

        public static string RefreshFile
        {
            get
            {
                string folder = ConfigurationManager.AppSettings["ProductPath"];
                if (string.IsNullOrEmpty(folder))
                    folder = AppDomain.CurrentDomain.BaseDirectory;
                return Path.Combine(folder, RefreshFileName);
            }
        }

        public void WriteRefresh()
        {
            lock (refreshLock)
            {
                File.WriteAllText(RefreshFile, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            }
        }

        public void GetMoveToExchangeUsernamePassword(out string username, out string password)
        {
            username = ConfigurationManager.AppSettings["MoveToExchangeUsername"] ?? string.Empty;
            password = ConfigurationManager.AppSettings["MoveToExchangePassword"] ?? string.Empty;
        }
    }
}
