using System;
using System.IO;
using System.Net;
using System.Xml.Serialization;

namespace MEC.AutoUpdate.AuBase
{
    /// <summary>
    /// A published build of the product, as the update server lists it.
    /// </summary>
    [Serializable]
    [XmlRoot("Release")]
    public class Release
    {
        public int Build { get; set; }
    }

    /// <summary>
    /// Reads the latest release from the update server: the file release.xml under UpdatesUri
    /// (a serialized Release, e.g. &lt;Release&gt;&lt;Build&gt;123&lt;/Build&gt;&lt;/Release&gt;).
    /// </summary>
    public class VersionChecker
    {
        public const string FeedFileName = "release.xml";

        public Uri UpdatesUri { get; set; }

        public IWebProxy Proxy { get; set; }

        public ICredentials Credentials { get; set; }

        /// <summary>
        /// False when the server cannot be reached or its answer is not a release.
        /// </summary>
        public bool TryGetLatestRelease(out Release release)
        {
            release = null;
            try
            {
                using (var client = new WebClient())
                {
                    client.Proxy = Proxy;
                    if (Credentials != null && Proxy != null)
                        Proxy.Credentials = Credentials;
                    byte[] data = client.DownloadData(new Uri(UpdatesUri, FeedFileName));
                    using (var stream = new MemoryStream(data))
                        release = (Release)new XmlSerializer(typeof(Release)).Deserialize(stream);
                }
                return release != null;
            }
            catch (WebException)
            {
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }
    }
}
