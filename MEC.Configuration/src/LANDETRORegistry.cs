/*
 * Opens a LocalMachine registry key whose path comes from the emailsecuritykey entry of an INI
 * file's registrykey section. It then reads named values from that key or from a subkey relative
 * to it.
 */
namespace MEC.Configuration
{
    internal class LANDETRORegistry
    {
        private Microsoft.Win32.RegistryKey regKey;

        public LANDETRORegistry(string reginifile)
        {

            IniFile f = new IniFile(reginifile);
            f.Section = "registrykey";
            regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(f.GetStrVal("emailsecuritykey", ""));

        }

        public int GetIntVal(string relPath, string key)
        {
            Microsoft.Win32.RegistryKey t = null;
            // An empty relPath reads straight from the key opened in the constructor.
            if (relPath != "")
            {
                t = regKey.OpenSubKey(relPath);
            }
            else
            {
                t = regKey;
            }

            // The unboxing cast succeeds only for a value stored as a 32-bit integer.
            return (int)t.GetValue(key);
        }


        public string GetStringVal(string relPath, string key)
        {
            Microsoft.Win32.RegistryKey t = null;
            if (relPath != "")
            {
                t = regKey.OpenSubKey(relPath);
            }
            else
            {
                t = regKey;
            }

            return t.GetValue(key).ToString();
        }



    }
}
