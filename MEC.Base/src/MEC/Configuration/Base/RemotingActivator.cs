using System;
using System.Collections.Generic;
using System.IO;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// Client side of the configuration server: returns the proxy for the URL that the server's
    /// settings file (remoting.settings, shared with the server) gives for a type.
    /// Lines read "&lt;type full name&gt; = &lt;url&gt;"; '#' starts a comment.
    /// </summary>
    public class RemotingActivator : IRemotingActivator
    {
        public const string SettingsFileName = "remoting.settings";

        public object GetObject(Type type)
        {
            if (type == null)
                throw new ArgumentNullException(nameof(type));

            string url;
            if (!ReadSettings().TryGetValue(type.FullName, out url))
                throw new InvalidOperationException(string.Format("No remoting URL for {0} in {1}", type.FullName, SettingsPath));

            return Activator.GetObject(type, url);
        }

        public T GetObject<T>()
        {
            return (T)GetObject(typeof(T));
        }

        public static string SettingsPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SettingsFileName);

        /// <summary>Type full name to URL, as the settings file lists them.</summary>
        public static Dictionary<string, string> ReadSettings()
        {
            var urls = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string raw in File.ReadAllLines(SettingsPath))
            {
                int hash = raw.IndexOf('#');
                string line = (hash >= 0 ? raw.Substring(0, hash) : raw).Trim();
                int eq = line.IndexOf('=');
                if (eq <= 0)
                    continue;
                urls[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return urls;
        }
    }
}
