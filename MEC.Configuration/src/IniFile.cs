using System.Collections;
using System.Runtime.InteropServices;
using System.Text;

namespace MEC.Configuration
{
    /// <summary>
    /// This class is used to support IIS 64 Configuration Handling
    /// </summary>
    class IniFile
    {
        /// <summary>
        /// Section of the configuration file that is read and written.
        /// </summary>
        public string Section { get => currentSection; set => currentSection = value; }
        string iniFileName;
        Hashtable settings = new Hashtable();
        string currentSection = "Settings";

        /// <summary>
        /// Initialized the configuration reader / writer
        /// </summary>
        public IniFile(string fn)
        {
            this.iniFileName = fn;
        }

        /// <summary>
        /// These Win32 calls work on the file named in the constructor. Each call uses the section
        /// current at that moment, which is "Settings" unless Section is changed.
        /// </summary>
        [DllImport("Kernel32.dll")]
        private static extern bool
        WritePrivateProfileString(string section, string key, string val, string filename);

        [DllImport("Kernel32.dll")]
        private static extern int
        GetPrivateProfileInt(string section, string key, int dflt, string filename);

        [DllImport("Kernel32.dll")]
        private static extern int
        GetPrivateProfileString(string section, string key, string dflt,
                    StringBuilder buf, int nBufLen, string filename);
        
        #region public
        /// <summary>
        /// Returns an integer value
        /// </summary>
        public int GetIntVal(string key, int dflt)
        {
            // Returns dflt when the key or section is missing.
            return GetPrivateProfileInt(currentSection, key, dflt, iniFileName);
        }

        /// <summary>
        /// Returns a string value
        /// </summary>
        public string GetStrVal(string key, string dflt)
        {
            // The buffer holds 256 characters including the terminating null, so stored values
            // longer than 255 characters come back cut short.
            StringBuilder sb = new StringBuilder(256);
            GetPrivateProfileString(currentSection, key, dflt, sb, sb.Capacity, iniFileName);
            return sb.ToString();
        }

        /// <summary>
        /// Saves a value to a key in the rule file
        /// </summary>
        public void SetVal(string key, string val)
        {
            // WritePrivateProfileString creates the file, section or key as needed. A null val
            // deletes the key.
            WritePrivateProfileString(currentSection, key, val, iniFileName);
        }

        /// <summary>
        /// Saes an integer value to a key in the rule file
        /// </summary>
        public void SetVal(string key, int val)
        {
            WritePrivateProfileString(currentSection, key, val.ToString(), iniFileName);
        }
        #endregion
    }
}
