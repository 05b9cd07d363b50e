/*
 * Builds WCF channels to the multi-node configuration service, secured at message level with
 * username credentials. Openfactory derives the "_Services/" base URI, and the private constructor
 * does all the setup. It picks the .svc name from the scheme, reads proxy settings from a
 * configuration rule, and builds a custom binding from a WSHttpBinding. It then sets the client
 * credentials and downloads the service WSDL to take the service certificate from it. Construction
 * also changes process-wide ServicePointManager and WebRequest settings, and CreateInstance opens
 * channels from the shared factory.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;
using System.Xml;
using MEC.Configuration.Base;
using MEC.ConfigurationServices;

namespace MEC.Configuration
{
    /// <summary>
    /// Create a factory for the Configuration Service
    /// </summary>
    public class MultiNodeConfigurationServiceFactory : IFactory<IMultiNodeConfigurationService>
    {
        /// <summary>
        /// Trace category passed with every trace line this class writes.
        /// </summary>
        private const string CentralizationLog = "CentralizationConfiguration";
        private const SslProtocols TLS1_1Code = SslProtocols.Tls11;
        private const SslProtocols TLS1_2Code = SslProtocols.Tls12;
        private const SecurityProtocolType TLS1_1Protocol = SecurityProtocolType.Tls11;
        private const SecurityProtocolType TLS1_2Protocol = SecurityProtocolType.Tls12;
        /// <summary>
        /// Configured once in the constructor and shared by every channel that CreateInstance
        /// creates.
        /// </summary>
        private readonly ChannelFactory<IMultiNodeConfigurationService> _channelFactory;

        #region Ctor

        public static IFactory<IMultiNodeConfigurationService> Openfactory(string mesWebUiAddress, 
            NetworkCredential credentials)
        {
            System.Diagnostics.Trace.WriteLine("MultiNodeConfigurationServiceFactory::OpenFactory() >>",CentralizationLog);
            string mesServicesUri = mesWebUiAddress.TrimEnd(new[] { '/' });
            mesServicesUri += "_Services/";
            System.Diagnostics.Trace.WriteLine(String.Format("MES Services URI: {0}", mesServicesUri), CentralizationLog);
            // The constructor reads configuration and fetches the WSDL over the network, so
            // opening the factory throws if that request fails.
            var factory = new MultiNodeConfigurationServiceFactory(mesServicesUri, credentials);
            var svcAddress = factory._channelFactory.Endpoint.Address;
            System.Diagnostics.Trace.WriteLine(String.Format("MultiNodeConfiguration Service: {0}", svcAddress), CentralizationLog);
            System.Diagnostics.Trace.WriteLine("MultiNodeConfigurationServiceFactory::OpenFactory() <<",CentralizationLog);
            return factory;
        }

        /// <summary>
        /// Object factory with a WS HTTP channel secured at message level
        /// </summary>
        private MultiNodeConfigurationServiceFactory(string mesServicesUri, NetworkCredential credentials)
        {
            _channelFactory = new ChannelFactory<IMultiNodeConfigurationService>();
            var remotingActivator = new RemotingActivator();
            // The helper is resolved up front because it is needed later to decrypt the stored
            // proxy user name and password.
            var remotingHelper = (IRemotingHelper)remotingActivator.GetObject(typeof(IRemotingHelper));

            // The scheme test ignores case, and the https check is repeated later to choose the
            // transport element.
            if (mesServicesUri.StartsWith("https", StringComparison.InvariantCultureIgnoreCase))
            {
                mesServicesUri += "MultiNodeConfigurationServiceSecure.svc";
            }
            else
            {
                mesServicesUri += "MultiNodeConfigurationService.svc";
            }

            #region identity setting
            // The correct identiy should be obtained by parsing the certificate from the metadata instead of this static value.
            var epi = EndpointIdentity.CreateDnsIdentity("LANDETROMailEssentials");
            // The Uri is parsed after the .svc name is appended, so it points at the service file
            // and throws UriFormatException for a malformed address.
            var serviceUri = new Uri(mesServicesUri);
            EndpointAddress endpointAddress = null;
            #endregion

            // Appending "?wsdl" gives the metadata URL that is fetched at the end of the
            // constructor to obtain the service certificate.
            var svcAddress = String.Format("{0}{1}", mesServicesUri, "?wsdl");

            // Message security with UserName credentials, no service-credential negotiation and no
            // security context means the client must already hold the service certificate. That
            // certificate is set as DefaultCertificate from the WSDL below.
            var wsHttpBinding = new WSHttpBinding
            {
                Security = new WSHttpSecurity
                {
                    Mode = SecurityMode.Message,
                    Message = new NonDualMessageSecurityOverHttp
                    {
                        NegotiateServiceCredential = false,
                        EstablishSecurityContext = false,
                        ClientCredentialType = MessageCredentialType.UserName
                    }
                }
            };

            // proxy code
            bool isProxyEnabled = false;
            bool isProxyAuthEnabled = false;
            int proxyPort = 0;
            string proxyServer = "";
            string proxyUser = "";
            string proxyPw = "";

            // get proxy settings

            var configurationService = ConfigurationService.CreateInstance();
            // Proxy settings are read from the rule at this path. The rule is closed as soon as
            // all values are read.
            IRule proxyrule = configurationService.Read("Rule://autoupdate/<global>");

            // Convert maps a null value to false or 0, so a missing PROXYENABLED or PROXYPORT
            // entry reads as disabled or port 0.
            isProxyEnabled = Convert.ToBoolean(proxyrule.GetValue("PROXYENABLED"));
            proxyServer = Convert.ToString(proxyrule.GetValue("PROXYSERVER"));
            proxyPort = Convert.ToInt32(proxyrule.GetValue("PROXYPORT"));
            isProxyAuthEnabled = Convert.ToBoolean(proxyrule.GetValue("PROXYAUTHENABLED"));
            proxyUser = Convert.ToString(proxyrule.GetValue("PROXYUSER"));
            // Only non-empty stored values are decrypted, so an empty user name stays empty and is
            // never passed to the decryptor.
            if (!String.IsNullOrEmpty(proxyUser))
                proxyUser = remotingHelper.DecryptProxyString(proxyUser);
            proxyPw = (proxyrule.GetValue("PROXYPW")).ToString();
            if (!String.IsNullOrEmpty(proxyPw))
                proxyPw = remotingHelper.DecryptProxyString(proxyPw);

            proxyrule.Close();// safe to close read/write operation guardian

            // With the proxy disabled, the binding stops using the system default proxy, and
            // WebRequest.DefaultWebProxy is left unchanged.
            if ((!isProxyEnabled))
            {
                System.Diagnostics.Trace.WriteLine("Proxy is disabled. Bypassing local proxy.", CentralizationLog);

                wsHttpBinding.UseDefaultWebProxy = false;
                wsHttpBinding.BypassProxyOnLocal = true;
            }
            else
            {
                // Example: server "gw" and port 8080 give the address "gw:8080".
                var webProxyServerAddress = String.Format("{0}:{1}", proxyServer, proxyPort);
                System.Diagnostics.Trace.WriteLine(
                    String.Format("Proxy is enabled. Address is {0}", webProxyServerAddress), 
                    CentralizationLog);

                // The second argument, true, makes the proxy bypass local addresses.
                var webproxy = new WebProxy(webProxyServerAddress, true);
                if (isProxyAuthEnabled)
                {
                    System.Diagnostics.Trace.WriteLine(
                        String.Format("Proxy authentication is enabled. Proxy user is {0}", proxyUser), 
                        CentralizationLog);
                    webproxy.Credentials = new NetworkCredential(proxyUser, proxyPw);
                }
                else
                {
                    System.Diagnostics.Trace.WriteLine(
                        "Proxy authentication is disabled.", 
                        CentralizationLog);
                }

                // This replaces the process-wide default proxy. The WSDL download below uses it,
                // and so do the WCF channels, because UseDefaultWebProxy keeps its default value
                // of true in this branch.
                WebRequest.DefaultWebProxy = webproxy;
            }

            #region WCF configuration
            CustomBinding binding = null;

            if (mesServicesUri.StartsWith("https", StringComparison.InvariantCultureIgnoreCase))
            {
                // For https, the HTTP transport element is swapped for an HTTPS one so the
                // message-secured binding runs over TLS. Add appends the new element, which keeps
                // the transport as the last element in the stack.
                var httpsBinding = new CustomBinding(wsHttpBinding);
                httpsBinding.Elements.Remove(httpsBinding.Elements.Find<HttpTransportBindingElement>());
                httpsBinding.Elements.Add(new HttpsTransportBindingElement());
                binding = httpsBinding;
                endpointAddress = new EndpointAddress(serviceUri, epi);
            }
            else
            {
                binding = new CustomBinding(wsHttpBinding);
                endpointAddress = new EndpointAddress(serviceUri, epi);
            }
            
            _channelFactory.Endpoint.Binding = binding;
            _channelFactory.Endpoint.Address = endpointAddress;

            // TimeSpan(0, 5, 0) is hours, minutes and seconds, so this is a five-minute send
            // timeout.
            _channelFactory.Endpoint.Binding.SendTimeout = new TimeSpan(0, 5, 0);
            // TimeSpan(10, 0, 0, 0) is days, hours, minutes and seconds, so this is ten days. It
            // is applied to both the local client and the local service settings.
            var dfMaxShew = new TimeSpan(10, 0, 0, 0);
            // With this message-security setup, the custom binding contains a
            // SymmetricSecurityBindingElement. If it did not, Find would return null and the next
            // line would throw.
            SymmetricSecurityBindingElement element = binding.Elements.Find<SymmetricSecurityBindingElement>();
            element.LocalClientSettings.MaxClockSkew = dfMaxShew;
            element.LocalServiceSettings.MaxClockSkew = dfMaxShew;
            element.LocalServiceSettings.DetectReplays = false;
            #endregion

            // Example: domain "CORP" and user "svc" give "CORP\svc", while an empty or whitespace
            // domain sends the bare user name.
            if (String.IsNullOrWhiteSpace(credentials.Domain))
            {
                _channelFactory.Credentials.UserName.UserName = credentials.UserName;
            }
            else
            {
                _channelFactory.Credentials.UserName.UserName = String.Format("{0}\\{1}", credentials.Domain, credentials.UserName);
            }
            _channelFactory.Credentials.UserName.Password = credentials.Password;

            // Enable the TLS 1.1 and 1.2 protocols
            ServicePointManager.SecurityProtocol = 
                SecurityProtocolType.Ssl3 | 
                SecurityProtocolType.Tls | 
                TLS1_1Protocol | 
                TLS1_2Protocol;

            // Always accept the server cert, we depend on WIF.
            ServicePointManager.ServerCertificateValidationCallback -= AcceptServerCertificate;
            // Removing the callback before adding it leaves at most one registration, even when
            // several factories are built or CreateInstance runs repeatedly.
            ServicePointManager.ServerCertificateValidationCallback += AcceptServerCertificate;
            
            // Get the certificate and load it up.
            var myReq = WebRequest.Create(svcAddress);
            // The WSDL GET goes through WebRequest, so it uses any default proxy set above and
            // throws WebException if the request fails.
            var response = myReq.GetResponse();

            using (var responseStream = response.GetResponseStream())
            {
                var xml = new XmlDocument();
                // A null XmlResolver stops the loader from fetching external resources referenced
                // by the document.
                xml.XmlResolver = null;
                xml.Load(responseStream);
                // Only the first X509Certificate element is used. If there is none, the indexer
                // returns null and the next line throws NullReferenceException.
                var x509CertData = xml.GetElementsByTagName("X509Certificate")[0];
                var certdata = x509CertData.InnerText;
                var collection = new X509Certificate2Collection();
                // The element text is base64 certificate data. The first imported certificate
                // becomes the service certificate, and any others remain in the collection.
                collection.Import(Convert.FromBase64String(certdata));
                var cert = collection[0];
                collection.RemoveAt(0);
                EndpointIdentity.CreateX509CertificateIdentity(cert, collection);

                // The client needs DefaultCertificate to secure messages to the service, because
                // NegotiateServiceCredential is false.
                _channelFactory.Credentials.ServiceCertificate.DefaultCertificate = cert;
                _channelFactory.Credentials.ServiceCertificate.Authentication.CertificateValidationMode =
                    X509CertificateValidationMode.None;
            }
        }
        #endregion


        /// <summary>
        /// Re-registering the callback before each channel keeps exactly one copy attached to
        /// ServicePointManager, even if other code removed it after construction. A new channel is
        /// then created from the shared factory.
        /// </summary>
        public IMultiNodeConfigurationService CreateInstance()
        {
            // hack to avoid webproxy connection failure
            ServicePointManager.ServerCertificateValidationCallback -= AcceptServerCertificate;
            ServicePointManager.ServerCertificateValidationCallback += AcceptServerCertificate;

            return _channelFactory.CreateChannel();
        }

        private static bool AcceptServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            return true;
        }
    }
}
