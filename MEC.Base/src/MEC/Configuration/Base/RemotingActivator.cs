using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Serialization;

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

            return RemotingServices.Unmarshal(ServiceReference.Create(type, url));
        }

        public T GetObject<T>()
        {
            return (T)GetObject(typeof(T));
        }

        /// <summary>
        /// Reference to a served object by its URL. Unlike the well-known reference of
        /// Activator.GetObject, whose proxy Mono takes for any interface, it does not take its
        /// proxy for an IObjectReference: Mono's deserializer would call that on the server
        /// wherever the proxy is passed or returned (the allow-list sink's check, the formatter,
        /// a client reading a returned object), and the served object has no such method.
        /// </summary>
        [Serializable]
        private sealed class ServiceReference : ObjRef
        {
            private ServiceReference(SerializationInfo info, StreamingContext context) : base(info, context)
            {
            }

            public static ServiceReference Create(Type type, string url)
            {
                var info = new SerializationInfo(typeof(ServiceReference), new FormatterConverter());
                info.AddValue("uri", url);
                info.AddValue("typeInfo", new ServiceType { TypeName = type.AssemblyQualifiedName });
                info.AddValue("objrefFlags", 0);
                return new ServiceReference(info, new StreamingContext(StreamingContextStates.Remoting));
            }
        }

        /// <summary>The requested type; the served object's own types are known to the server only.</summary>
        [Serializable]
        private sealed class ServiceType : IRemotingTypeInfo
        {
            public string TypeName { get; set; }

            public bool CanCastTo(Type fromType, object o)
            {
                return fromType != typeof(IObjectReference);
            }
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
