/*
 * Reads and writes values of an INI file through the Kernel32 profile functions. Every call uses
 * the section held by Section, which starts as "Settings", and integers are written as decimal
 * text.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
namespace MEC 
{
	internal class IniFile
	{
		[DllImport("Kernel32.dll")]
		private static extern bool WritePrivateProfileString(string section,string key,
			string val,string filename);
		[DllImport("Kernel32.dll")]
		private static extern int GetPrivateProfileInt(string section,string key,int dflt,string filename);
		[DllImport("Kernel32.dll")]
		private static extern int GetPrivateProfileString(string section, string key, string dflt, StringBuilder buf, 
			int nBufLen, string filename);
		private string currentSection = "Settings";
		public string Section
		{
			get
			{
				return currentSection;
			}
			set
			{
				currentSection = value;
			}
		}
		private string iniFileName;
		public IniFile(string fn)
		{
			iniFileName = fn;
		}
		public int GetIntVal(string key,int dflt)
		{
			return GetPrivateProfileInt(currentSection,key,dflt,iniFileName);
		}
		public string GetStrVal(string key,string dflt)
		{
			// The API fills at most the 256-character capacity, terminator included, so longer
			// values come back cut to 255 characters.
			StringBuilder buf = new StringBuilder(256);
			GetPrivateProfileString(currentSection,key,dflt,buf,buf.Capacity,iniFileName);
			return buf.ToString();
		}
		public void SetVal(string key,string val)
		{
			WritePrivateProfileString(currentSection,key,val,iniFileName);
		}
		public void SetVal(string key,int val)
		{
			WritePrivateProfileString(currentSection,key,val.ToString(),iniFileName);
		}
	}
}
