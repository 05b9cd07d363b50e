/*
 * Builds WCF channels to the client access version service. Openfactory trims trailing slashes
 * from the web UI address, appends "_Services/", and hands the result to the constructor. The
 * constructor picks the .svc file name and the binding security from the URI scheme, then fixes
 * the endpoint address. CreateInstance opens a new channel from the one shared ChannelFactory on
 * each call.
 */
using System;
using MEC.Configuration.Base;
using System.ServiceModel;

namespace MEC.Configuration
{
    /// <summary>
    /// Create a factory for the GetClientAccessVersionServiceServiceFactory
    /// </summary>
    public class ClientAccessVersionServiceFactory : IFactory<IClientAccessVersionService>
    {
        private readonly ChannelFactory<IClientAccessVersionService> _channelFactory;

        #region Ctor

        public static IFactory<IClientAccessVersionService> Openfactory(string mesWebUiAddress)
        {
            string mesServicesUri = mesWebUiAddress.TrimEnd(new[] { '/' });

            mesServicesUri += "_Services/";
            var factory = new ClientAccessVersionServiceFactory(mesServicesUri);

            var svcAddress = factory._channelFactory.Endpoint.Address;
            
            return factory;
        }

        /// <summary>
        /// Object factory with a basic HTTP channel
        /// </summary>
        public ClientAccessVersionServiceFactory(string mesServicesUri)
        {
            _channelFactory = new ChannelFactory<IClientAccessVersionService>();

            BasicHttpBinding binding = new BasicHttpBinding();

            _channelFactory.Endpoint.Binding = binding;

            if (mesServicesUri.StartsWith("https", StringComparison.InvariantCultureIgnoreCase))
            {
                mesServicesUri += "ClientAccessVersionServiceHttps.svc";
                binding.Security = new BasicHttpSecurity
                {
                    Mode = BasicHttpSecurityMode.Transport,
                    Transport = new HttpTransportSecurity { ClientCredentialType = HttpClientCredentialType.None }
                };
            }
            else
            {
                mesServicesUri += "ClientAccessVersionService.svc";
                // The plain-HTTP branch replaces the binding set earlier with a new default
                // BasicHttpBinding, so this endpoint keeps default binding settings.
                _channelFactory.Endpoint.Binding = new BasicHttpBinding();
            }

            _channelFactory.Endpoint.Address = new EndpointAddress(mesServicesUri);
        }
        #endregion


        public IClientAccessVersionService CreateInstance()
        {

            // Each call creates a separate channel from the shared factory, using the binding and
            // address fixed in the constructor.
            return _channelFactory.CreateChannel();
        }
    }
}
