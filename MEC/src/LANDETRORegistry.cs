/*
 * At construction, opens the HKEY_LOCAL_MACHINE subkey named by the "usekey" entry in the
 * "registrykey" section of the given INI file. Values are then read from that key, or from a
 * subkey relative to it; an empty path means the key itself.
 */
using System;
using Microsoft.Win32;
namespace MEC 
{
	internal class LANDETRORegistry
	{
		private RegistryKey regKey;

		public LANDETRORegistry(string reginifile)
		{
			IniFile iniFile = new IniFile(reginifile);
			iniFile.Section = "registrykey";
			regKey = Registry.LocalMachine.OpenSubKey(iniFile.GetStrVal("usekey", ""));			
		}

		public Int32 GetIntVal(string relPath, string key)
		{
			RegistryKey rk = null;
			if (relPath != "")
			{            
				rk = regKey.OpenSubKey(relPath);
			}
			else
			{
				rk = regKey;
			}
			return (Int32)rk.GetValue(key);
		}
		public String GetStringVal(string relPath, string key)
		{
			RegistryKey rk = null;
			if (relPath != "")
			{            
				rk = regKey.OpenSubKey(relPath);
			}
			else
			{
				rk = regKey;
			}
			return rk.GetValue(key).ToString();
		}
	}
}
