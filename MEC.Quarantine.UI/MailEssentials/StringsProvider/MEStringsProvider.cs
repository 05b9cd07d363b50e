using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Web;
using System.Web.UI;

namespace MailEssentials.StringsProvider
{
	/// <summary>
	/// Server control giving the pages their texts by key, from the site's strings file
	/// (~/settings/strings.txt: one "key=text" a line). It renders nothing.
	/// </summary>
	public class MEStringsProvider : Control, ISupportInitialize
	{
		private static Dictionary<string, string> strings;
		private static readonly object sync = new object();

		/// <summary>
		/// Gets the text of a key, or null when the strings file has none.
		/// </summary>
		public string GetString(string key)
		{
			string text;
			return Strings.TryGetValue(key, out text) ? text : null;
		}

		public void BeginInit()
		{
		}

		/// <summary>
		/// Loads the strings file, once per application.
		/// </summary>
		public void EndInit()
		{
			Dictionary<string, string> loaded = Strings;
		}

		private static Dictionary<string, string> Strings
		{
			get
			{
				lock (sync)
				{
					if (strings == null)
					{
						Dictionary<string, string> map = new Dictionary<string, string>();
						foreach (string line in File.ReadAllLines(HttpRuntime.AppDomainAppPath + "settings/strings.txt"))
						{
							int separator = line.IndexOf('=');
							if (separator > 0 && !line.StartsWith("#"))
								map[line.Substring(0, separator)] = line.Substring(separator + 1);
						}
						strings = map;
					}
					return strings;
				}
			}
		}

		protected override void Render(HtmlTextWriter writer)
		{
		}
	}
}
