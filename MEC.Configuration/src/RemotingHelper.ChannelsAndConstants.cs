/*
 * Builds WCF net.tcp channel factories for the Quarantine, Reporting and synchronized
 * Configuration services, and reads product settings for the remoting host. Every factory uses
 * transport security with client certificates, streamed transfer and no revocation check. The
 * constructors fill each dependency field with a passed-in or default object and assign INSTANCE,
 * which CreateInstance hands back. Settings come from the registry under key paths read from
 * registrykey.ini files in the folders named by the ProductPath and SuitePath app settings.
 * Higher-level getters such as the buy and evaluation URLs combine several of these registry
 * reads, and most fall back to a default when a read throws.
 */
#region Using directives

using System;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using Microsoft.Win32;
using MEC.Configuration.Base;
using MEC.ConfigurationServices;
using ML.Remoting;

#endregion

namespace MEC.Configuration
{

    /// <summary>
	/// Configuration class for MailEssentials. This class represents a Remoting component
    /// that provides methods that the MailEssentials Remoting Host can call.
	/// </summary>
    public partial class RemotingHelper : MarshalByRefObject, IRemotingComponent, IRemotingHelper
    {
		#region attributes

		/// <summary>
		/// Creates a channel factory for the Quarantine service at the given endpoint,
		/// secured with the client certificate found in the local machine store.
		/// </summary>
		/// <param name="endpointAddress">The endpoint address, e.g. "net.tcp://servername:808/Quarantine"</param>
		/// <returns>The quarantine channel factory.</returns>
		private static IChannelFactory<IQuarantine> GetQuarantineChannelFactory(EndpointAddress endpointAddress, string certName = "LANDETROMailEssentials")
		{
			// The receive limit is the largest Int32 value, so large streamed replies are not cut
			// off by WCF's default limit; the client must present a certificate over TLS.
			var binding = new NetTcpBinding { MaxReceivedMessageSize = 2147483647, Security = new NetTcpSecurity { Mode = SecurityMode.Transport, Transport = new TcpTransportSecurity { ClientCredentialType = TcpClientCredentialType.Certificate } }, TransferMode = TransferMode.Streamed };
			var channelFactory = new ChannelFactory<IQuarantine>(binding);
			// The caller's address is used unchanged, including any endpoint identity it carries.
			channelFactory.Endpoint.Address = endpointAddress;

			try
			{
                // Candidate client certificates are looked up by subject name in the local
                // machine's personal store.
                var certificates = X509CertificateManager.GetCertificate(certName, X509FindType.FindBySubjectName, StoreName.My, StoreLocation.LocalMachine);
                // Only certificates with a private key can authenticate the client; among those,
                // the one with the latest NotBefore wins, so a renewed certificate is chosen over
                // an older one with the same subject.
                var clientCert = certificates
                    .Where(c => c != null && c.HasPrivateKey)
                    .OrderByDescending(c => c.NotBefore)
                    .FirstOrDefault();

				// Selecting by thumbprint pins exactly one certificate, even when several
				// certificates in the store share the subject name.
				if (clientCert != null)
				{
					Trace.WriteLine(string.Format("Using client certificate thumbprint for Reporting channel: {0}", clientCert.Thumbprint), centralizationLog);
					channelFactory.Credentials.ClientCertificate.SetCertificate(
						StoreLocation.LocalMachine, StoreName.My, X509FindType.FindByThumbprint, clientCert.Thumbprint);
				}
				else
				{
					// With no usable candidate, the choice is left to WCF's own subject-name
					// search, the same path the catch block takes when the lookup throws.
					Trace.WriteLine("No suitable client certificate found; falling back to subject-name selection.", centralizationLog);
					channelFactory.Credentials.ClientCertificate.SetCertificate(
						StoreLocation.LocalMachine, StoreName.My, X509FindType.FindBySubjectName, certName);
				}
			}
			catch
			{
				// fallback to subject filter
				channelFactory.Credentials.ClientCertificate.SetCertificate(
					StoreLocation.LocalMachine, StoreName.My, X509FindType.FindBySubjectName, certName);
			}

			// The server certificate is accepted if it passes either peer validation or chain
			// validation.
			channelFactory.Credentials.ServiceCertificate.Authentication.CertificateValidationMode = System.ServiceModel.Security.X509CertificateValidationMode.PeerOrChainTrust;
			// this will allow the use of a CA certificate that has no online certificate database to check RegVoke list
			channelFactory.Credentials.ServiceCertificate.Authentication.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck;

			// The factory is returned unopened; the caller creates channels from it and is
			// responsible for closing it.
			return channelFactory;
		}
		/// <summary>
		/// Creates a channel factory for the Reporting service at the given endpoint,
		/// secured with the client certificate found in the local machine store.
		/// </summary>
		/// <param name="endpointAddress">The endpoint address, e.g. "net.tcp://servername:808/Reporting"</param>
		/// <returns>The reporting channel factory.</returns>
		private static IChannelFactory<IReporting> GetReportingChannelFactory(EndpointAddress endpointAddress, string certName = "LANDETROMailEssentials")
		{
			// Same binding and certificate selection as the Quarantine factory, applied to the
			// Reporting contract.
			var binding = new NetTcpBinding { MaxReceivedMessageSize = 2147483647, Security = new NetTcpSecurity { Mode = SecurityMode.Transport, Transport = new TcpTransportSecurity { ClientCredentialType = TcpClientCredentialType.Certificate } }, TransferMode = TransferMode.Streamed };
			var channelFactory = new ChannelFactory<IReporting>(binding);
			channelFactory.Endpoint.Address = endpointAddress;

			try
			{
				// Newest certificate that has a private key, as in the Quarantine factory.
				var certificates = X509CertificateManager.GetCertificate(certName, X509FindType.FindBySubjectName, StoreName.My, StoreLocation.LocalMachine);
				var clientCert = certificates
					.Where(c => c != null && c.HasPrivateKey)
					.OrderByDescending(c => c.NotBefore)
					.FirstOrDefault();

				if (clientCert != null)
				{
					// Thumbprint pinning avoids an ambiguous match when several certificates share
					// the subject name.
					Trace.WriteLine(string.Format("Using client certificate thumbprint for Sync channel: {0}", clientCert.Thumbprint), centralizationLog);
					channelFactory.Credentials.ClientCertificate.SetCertificate(
						StoreLocation.LocalMachine, StoreName.My, X509FindType.FindByThumbprint, clientCert.Thumbprint);
				}
				else
				{
					// Subject-name fallback, also used when the lookup throws.
					Trace.WriteLine("No suitable client certificate found; falling back to subject-name selection.", centralizationLog);
					channelFactory.Credentials.ClientCertificate.SetCertificate(
						StoreLocation.LocalMachine, StoreName.My, X509FindType.FindBySubjectName, certName);
				}
			}
			catch
			{
				channelFactory.Credentials.ClientCertificate.SetCertificate(
					StoreLocation.LocalMachine, StoreName.My, X509FindType.FindBySubjectName, certName);
			}

			// Server certificate validation and revocation settings match the Quarantine factory.
			channelFactory.Credentials.ServiceCertificate.Authentication.CertificateValidationMode = System.ServiceModel.Security.X509CertificateValidationMode.PeerOrChainTrust;
			// this will allow the use of a CA certificate that has no online certificate database to check RegVoke list
			channelFactory.Credentials.ServiceCertificate.Authentication.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck;

			return channelFactory;
		}
		/// <summary>
		/// Unlike the private overloads, this one builds the address itself and selects the client
		/// certificate by subject name only, with no thumbprint pinning.
		/// </summary>
		internal ChannelFactory<IReporting> GetReportingChannelFactory(string server, string port, string certName = "LANDETROMailEssentials")
		{
			string endpoint;
			if ("0".Equals(port))
			{
				// port not properly defined in registry
				endpoint = string.Format(@"net.tcp://{0}/Reporting", server);
			}
			else
			{
				endpoint = string.Format(@"net.tcp://{0}:{1}/Reporting", server, port);
			}
			Trace.WriteLine(string.Format("Endpoint: {0}", endpoint), centralizationLog);
			// The DNS identity is set to certName, so the service must present a certificate for
			// that name; a malformed server string makes the Uri constructor throw here.
			var endpointAddress = new EndpointAddress(new Uri(endpoint), new DnsEndpointIdentity(certName));
			var binding = new NetTcpBinding { MaxReceivedMessageSize = 2147483647, Security = new NetTcpSecurity { Mode = SecurityMode.Transport, Transport = new TcpTransportSecurity { ClientCredentialType = TcpClientCredentialType.Certificate } }, TransferMode = TransferMode.Streamed };
			var channelFactory = new ChannelFactory<IReporting>(binding);
			channelFactory.Endpoint.Address = endpointAddress;
			// If several certificates in the store share this subject, WCF's subject-name search
			// has no thumbprint to single one out.
			channelFactory.Credentials.ClientCertificate.SetCertificate(
				StoreLocation.LocalMachine, StoreName.My, X509FindType.FindBySubjectName, certName);
			channelFactory.Credentials.ServiceCertificate.Authentication.CertificateValidationMode = System.ServiceModel.Security.X509CertificateValidationMode.PeerOrChainTrust;
			// this will allow the use of a CA certificate that has no online certificate database to check RegVoke list
			channelFactory.Credentials.ServiceCertificate.Authentication.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck;
			return channelFactory;
		}
		/// <summary>
		/// Same construction as the string-based Reporting factory, but for the Configuration path
		/// and contract.
		/// </summary>
		internal ChannelFactory<ISynchronizedConfiguration> GetSynchronizedConfigurationChannelFactory(string server, string port, string certName = "LANDETROMailEssentials")
		{
			string endpoint;
			// Port "0" again means the port is left out of the URI.
			if ("0".Equals(port))
			{
				// port not properly defined in registry
				endpoint = string.Format(@"net.tcp://{0}/Configuration", server);
			}
			else
			{
				endpoint = string.Format(@"net.tcp://{0}:{1}/Configuration", server, port);
			}
			Trace.WriteLine(string.Format("Endpoint: {0}", endpoint), centralizationLog);
			// The service certificate must match certName, as with Reporting.
			var endpointAddress = new EndpointAddress(new Uri(endpoint), new DnsEndpointIdentity(certName));
			var binding = new NetTcpBinding { MaxReceivedMessageSize = 2147483647, Security = new NetTcpSecurity { Mode = SecurityMode.Transport, Transport = new TcpTransportSecurity { ClientCredentialType = TcpClientCredentialType.Certificate } }, TransferMode = TransferMode.Streamed };
			var channelFactory = new ChannelFactory<ISynchronizedConfiguration>(binding);
			channelFactory.Endpoint.Address = endpointAddress;
			channelFactory.Credentials.ClientCertificate.SetCertificate(
				StoreLocation.LocalMachine, StoreName.My, X509FindType.FindBySubjectName, certName);
			channelFactory.Credentials.ServiceCertificate.Authentication.CertificateValidationMode = System.ServiceModel.Security.X509CertificateValidationMode.PeerOrChainTrust;
			// this will allow the use of a CA certificate that has no online certificate database to check RegVoke list
			channelFactory.Credentials.ServiceCertificate.Authentication.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck;

			return channelFactory;
		}
		/// <summary>
		/// GetServerConstant reads every lookup through this object, so replacing it changes where
		/// server constants come from.
		/// </summary>
		public CentralizedConstants.ICentralizedConstants CentralizedConstantsInst { get; set; }
		/// <summary>
		/// Creates a RemotingHelper instance
		/// </summary>
        public RemotingHelper()
        {
			// The parameterless constructor always creates the default implementation of every
			// dependency and never initialises ConfigurationService.
			_licensingServiceFactory = new LicensingServiceFactory();
			_antispamConfiguration = ContentSecurity.ML.MECS.Configuration.CreateInstance();
			_landetroDbLookupHelperFactory = new LandetroDbLookupHelperFactory();
			_activator = new RemotingActivator();
			_auCoreHelper = new AuCoreHelper();
			_dataProtectorFactory = new DataProtectorFactory();
			_cryptoWrapper = new LANDETROCryptoWrapper();
			_bayesianWrapper = new BayesianWrapper();
			_imaptObjFactories = new IMAPTObjectsFactory();
			// Only this constructor sets CentralizedConstantsInst; with the other constructor it
			// must be set before GetServerConstant is called.
			this.CentralizedConstantsInst = new MEC.Configuration.CentralizedConstants.CentralizedConstants();

            // At some point in my attemps to get a singleton pattern, I wrote the singleton class as an instance
			// of itself. If you check the references in ConfigMEC.cs you see that it references it, and the 
			// constuctor never gets called. There is no harm with keeping it this way as it functions exactly how 
			// it would have before, however there is no need to spin up a copy of it. So just set the singleton 
			// pointer to point to this new object when it is made.
            INSTANCE = this;
        }

        /// <summary>
        /// `new RemotingHelper()` binds to the parameterless constructor, so this one runs only
        /// when at least one argument is passed; each null argument is replaced by the same default
        /// the other constructor uses.
        /// </summary>
        public RemotingHelper(ContentSecurity.ML.MECS.IConfiguration antispamConfiguration = null
	        , IRemotingActivator remotingActivator = null
	        , ILicensingServiceFactory licensingServiceFactory = null
			, IGfidbWrapper gfidbWrapperwrapper = null
			, ILandetroDbLookupHelperFactory landetroUserLookupHelperFactory = null
			, IAuCoreHelper auCoreHelper = null
			, IDataProtectorFactory dataProtectorFactory = null
			, IGFICryptoWrapper cryptoWrapper = null
			, IBayesianWrapper bayesianWrapper = null
			, IIMAPTObjectsFactory imaptObjFactories = null)
        {
            // At some point in my attemps to get a singleton pattern, I wrote the singleton class as an instance
            // of itself. If you check the references in CentralizedConstants.cs you see that it references it, and the 
            // constuctor never gets called. There is no harm with keeping it this way as it functions exactly how 
            // it would have before, however there is no need to spin up a copy of it. So just set the singleton 
            // pointer to point to this new object when it is made.
            INSTANCE = this;

	        // INSTANCE is already assigned above, so it points at this object before any of its
	        // fields are filled.
	        _landetroDbLookupHelperFactory = landetroUserLookupHelperFactory ?? new LandetroDbLookupHelperFactory();
			_antispamConfiguration = antispamConfiguration ?? ContentSecurity.ML.MECS.Configuration.CreateInstance();
			_licensingServiceFactory = licensingServiceFactory ?? new LicensingServiceFactory();
			_auCoreHelper = auCoreHelper ?? new AuCoreHelper();

			// Only a supplied wrapper triggers configuration-service setup; PreInit must run
			// before Init.
			if (gfidbWrapperwrapper != null)
			{
				var configService = ConfigurationService.CreateInstance();
				configService.PreInit(gfidbWrapperwrapper);
				configService.Init(null);
			}

	        // Same effect as the null-coalescing pattern used for the other fields.
	        IRemotingActivator activatorInstance = remotingActivator;
			if (remotingActivator == null)
			{
				activatorInstance = new RemotingActivator();
			}

	        _activator = activatorInstance;
			_dataProtectorFactory = dataProtectorFactory ?? new DataProtectorFactory();
			_cryptoWrapper = cryptoWrapper ?? new LANDETROCryptoWrapper();
			_bayesianWrapper = bayesianWrapper ?? new BayesianWrapper();
			_imaptObjFactories = imaptObjFactories ?? new IMAPTObjectsFactory();
		}
		
		#endregion

		#region General

		/// <summary>
		/// Creates an instance of this remoting component.
		/// </summary>
		public RemotingHelper CreateInstance()
		{
            // Both constructors assign INSTANCE, so this returns the most recently constructed
            // helper; a new one is built only if INSTANCE is null.
            if (INSTANCE != null)
                return INSTANCE;

            return new RemotingHelper();
		}

		/// <summary>
		/// check if MES itself using Landetro SMTP.
		/// </summary>
		public bool IsUsingGFIMESMTP()
		{
		    // The Exchange environment rule decides first; the registry value is consulted only
		    // for lower modes.
		    var configService = ConfigurationService.CreateInstance();
		    var exchEnvRule = configService.Read("Rule://exchenv/exchenv");
		    var currentExchMode = Convert.ToInt32(exchEnvRule.GetValue("MODEXCH"));
		    const int seperateServerMode = 3;
		    // Modes 3 and above return false without reading the registry; e.g. mode 1 continues
		    // to the use_local_smtp check.
		    if (currentExchMode >= seperateServerMode)
		    {
		        Trace.WriteLine($"IsUsingGFIMESMTP: Exchange mode [{currentExchMode}] returning", logCategory);
		        return false;
		    }
		    int smtpUsage = 0;
			string suiteRegistryPath = $"{SuiteRegistryPath}\\Config";
            // A use_local_smtp value that is missing or unreadable counts as not using local SMTP.
            if (_registryServices.TryGetValue<int>(RegistryHive.LocalMachine, suiteRegistryPath, "use_local_smtp", out smtpUsage, RegistryView.Default) == false)
            {
                return false;
            }
            Trace.WriteLine($"IsUsingGFIMESMTP use_local_smtp [{smtpUsage}]", logCategory);

            // Any non-zero value means true, not just 1.
            return smtpUsage != 0;
        }

		/// <summary>
		/// Gets the installed language.
		/// </summary>
		public string GetInstalledLanguage()
		{
			try
			{
				// After the first successful call the cached code is returned at once, and the
				// thread culture is not set again on later calls.
				if (!string.IsNullOrEmpty(_returnLang))
					return _returnLang;

				// The thread is switched to English first, so a failed registry read leaves it in
				// the same culture as the "en" returned from the catch.
				var culture = new CultureInfo("en", false);
				Thread.CurrentThread.CurrentCulture = culture;
				Thread.CurrentThread.CurrentUICulture = culture;

				var productNamePath = SuiteRegistryPath;
			    // A missing or unrecognised language value, including null, falls to the default
			    // case and gives "en".
			    switch (_registryServices.GetValue<string>(RegistryHive.LocalMachine, productNamePath + @"\Config", "language", RegistryView.Default))
				{
					case "english":
						_returnLang = "en";
						break;
					case "german":
						_returnLang = "de-DE";
						break;
					case "spanish":
						_returnLang = "es-ES";
						break;
					case "italian":
						_returnLang = "it-IT";
						break;
					case "russian":
						_returnLang = "ru";
						break;
				    case "polish":
				        _returnLang = "pl-PL";
				        break;
					default:
						_returnLang = "en";
						break;
				}

				// The thread culture is set to the mapped language; OSLanguage later reads it from
				// the current culture.
				culture = new CultureInfo(_returnLang, false);
				Thread.CurrentThread.CurrentCulture = culture;
				Thread.CurrentThread.CurrentUICulture = culture;
			}
			catch (Exception err)
			{
				// The failure result is not cached, so the next call reads the registry again.
				WriteToLogFile("Error Getting Language from registry. Returning English - " + err.ToString());
				return "en";
			}

			return _returnLang;
		}

		/// <summary>
		/// Every access re-reads registrykey.ini; nothing is cached, and a missing key gives an
		/// empty path.
		/// </summary>
		private string EmailSecurityRegistryPath
		{
			get
			{
				string productPath = ConfigurationManager.AppSettings["ProductPath"];
				IniFile insFile = new IniFile(productPath + @"\registrykey.ini");
				insFile.Section = "registrykey";
				string s = insFile.GetStrVal("emailsecuritykey", "");

				return s;
			}
		}

		/// <summary>
		/// Same ini file as EmailSecurityRegistryPath, different key.
		/// </summary>
		private string AntiSpamRegistryPath
		{
			get
			{
				string productPath = ConfigurationManager.AppSettings["ProductPath"];
				IniFile insFile = new IniFile(productPath + @"\registrykey.ini");
				insFile.Section = "registrykey";
				string s = insFile.GetStrVal("antispamkey", "");

				return s;
			}
		}

		/// <summary>
		/// The Ecom key is a fixed subkey appended to suitekey; with an empty suitekey the result
		/// starts with a backslash.
		/// </summary>
		private string EcomRegistryPath
		{
			get
			{
				string s = "";
				string productPath = ConfigurationManager.AppSettings["ProductPath"];
				IniFile insFile = new IniFile(productPath + @"\registrykey.ini");
				insFile.Section = "registrykey";
				s = insFile.GetStrVal("suitekey", "");
				s += @"\StandardSchema\CSEC\Websites\Ecom";

				return s;
			}
		}

		/// <summary>
		/// Reads suitekey from the ini file under ProductPath.
		/// </summary>
		private string ProductNamePath
		{
			get
			{
				string s = "";
				string productPath = ConfigurationManager.AppSettings["ProductPath"];
				IniFile insFile = new IniFile(productPath + @"\registrykey.ini");
				insFile.Section = "registrykey";
				s = insFile.GetStrVal("suitekey", "");

				return s;
			}
		}

		/// <summary>
		/// Reads the same key name as ProductNamePath but from the ini file under SuitePath, so the
		/// two can differ.
		/// </summary>
		private string SuiteRegistryPath
		{
			get
			{
				string s = "";
				string suitePath = ConfigurationManager.AppSettings["SuitePath"];
				IniFile insFile = new IniFile(suitePath + @"\registrykey.ini");
				insFile.Section = "registrykey";
				s = insFile.GetStrVal("suitekey", "");

				return s;
			}
		}

		public string SuitePath => ConfigurationManager.AppSettings["SuitePath"];

		/// <summary>
		/// The folder path is read from the registry on every access.
		/// </summary>
		public string EmailSecurityFolder => _registryServices.GetValue<string>(RegistryHive.LocalMachine, EmailSecurityRegistryPath, "Path", RegistryView.Default);

		/// <summary>
		/// Data folder under EmailSecurityFolder; Path.Combine throws ArgumentNullException if the
		/// folder value is null.
		/// </summary>
		public string EmailSecurityDataFolder => Path.Combine(EmailSecurityFolder, "Data");

		public string MEProductFolder => _registryServices.GetValue<string>(RegistryHive.LocalMachine, AntiSpamRegistryPath, "Path", RegistryView.Default);

		private string SuiteFolder => _registryServices.GetValue<string>(RegistryHive.LocalMachine, SuiteRegistryPath, "Path", RegistryView.Default);

		private string InstallationGuid => _registryServices.GetValue<string>(RegistryHive.LocalMachine, EmailSecurityRegistryPath, "ID", RegistryView.Default);

		/// <summary>
		/// InstanceId lives under the Setup subkey of the suite key; any read failure gives an
		/// empty string.
		/// </summary>
		private string InstanceId
		{
			get
			{
                try
                {
                    return _registryServices.GetValue<string>(RegistryHive.LocalMachine, SuiteRegistryPath + "\\Setup", "InstanceId", RegistryView.Default);
                }
                catch
                {
                    return string.Empty;
                }
			}
		}

		private string WebAddress => _registryServices.GetValue<string>(RegistryHive.LocalMachine, EmailSecurityRegistryPath, "WebAddress", RegistryView.Default);

		/// <summary>
		/// Only the exact string "0" disables the feature; any other value, or any exception during
		/// the read or comparison, enables it.
		/// </summary>
		private bool AdvancedRequests
		{
			get
			{
				try
				{
					string keyName = EmailSecurityRegistryPath + "\\Config";
				    var advancedRequests = _registryServices.GetValue<string>(RegistryHive.LocalMachine, keyName, "AdvancedRequests", RegistryView.Default);
					return (!advancedRequests.Equals("0"));
				}
				catch
				{
					return true;
				}
			}
		}

		/// <summary>
		/// Same rule as AdvancedRequests: only "0" is false, and errors give true.
		/// </summary>
		private bool StatusNotifications
		{
			get
			{
				try
				{
					string keyName = EmailSecurityRegistryPath + "\\Config";
				    var statusNotifications = _registryServices.GetValue<string>(RegistryHive.LocalMachine, keyName, "StatusNotifications", RegistryView.Default);
					return (!statusNotifications.Equals("0"));
				}
				catch
				{
					return true;
				}
			}
		}
		/// <summary>
		/// There is no fallback: a non-numeric value makes int.Parse throw to the caller, though
		/// the URL properties below catch it.
		/// </summary>
		private int PFBase
		{
			get
			{
				string keyName = EmailSecurityRegistryPath + "\\Config";
			    var pfBaseString = _registryServices.GetValue<string>(RegistryHive.LocalMachine, keyName, "PFBase", RegistryView.Default);
				return int.Parse(pfBaseString);
			}
		}

		private string RssWebAddress => _registryServices.GetValue<string>(RegistryHive.LocalMachine, EmailSecurityRegistryPath, "RssWebAddress", RegistryView.Default);

		/// <summary>
		/// Major version is read from the product key; MajorVersYear reads the same value name
		/// under a deeper subkey.
		/// </summary>
		private string MajorVers => _registryServices.GetValue<string>(RegistryHive.LocalMachine, ProductNamePath, "MajorVer", RegistryView.Default);

		internal string MajorVersYear => _registryServices.GetValue<string>(RegistryHive.LocalMachine, ProductNamePath + "\\StandardSchema\\CSEC\\ProductName", "MajorVer", RegistryView.Default);

		/// <summary>
		/// Builds the evaluation-extension URL from registry values; values are concatenated
		/// without URL encoding.
		/// </summary>
		private string EvalExtendWebAddress
		{
			get
			{
				string phyPath;
				try
				{
					phyPath = _registryServices.GetValue<string>(RegistryHive.LocalMachine, EcomRegistryPath, "URL", RegistryView.Default);
					// E.g. URL "u", ID "G", language "EN", version "V", PFBase 2 gives
					// u?page=exteval&iid=G&pid=ME&lid=EN&vid=V&key=&src=1&pfb=2.
					phyPath += @"?page=exteval&iid=" + InstallationGuid + "&pid=ME&lid=" + OSLanguage + "&vid=" + MajorVers + "&key=&src=1&pfb=" + PFBase;
				}
				catch
				{
					// Any failure in the reads above, including PFBase parsing, gives this fixed
					// default address.
					phyPath = @"http://www.vendor.example";
				}

				return phyPath;
			}
		}

		private string OSLanguage
		{
	        get
	        {
	            // This uses the current thread's culture, which GetInstalledLanguage may have
	            // changed; e.g. "de-DE" becomes "DE".
	            var lang = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
	            lang = lang.ToUpper(CultureInfo.InvariantCulture);

	            return lang;
	        }
	    }

		/// <summary>
		/// Same construction as the evaluation URL, but with page=shop and the license key filled
		/// in; failures are traced before the default is returned.
		/// </summary>
		private string BuyWebAddress
		{
			get
			{
				string phyPath;
				try
				{
					phyPath = _registryServices.GetValue<string>(RegistryHive.LocalMachine, EcomRegistryPath, "URL", RegistryView.Default);
					phyPath += @"?page=shop&iid=" + InstallationGuid + "&pid=ME&lid=" + OSLanguage + "&vid=" + MajorVers + "&key=" + GetLicenseKey() + "&src=1&pfb=" + PFBase;
				}
				catch (Exception err)
				{
					Trace.WriteLine("Error: " + err, logCategory);
					phyPath = @"http://www.vendor.example";
				}

				return phyPath;
			}
		}

		/// <summary>
		/// Cluster state comes from ConfigRemoting.Clustering on every read.
		/// </summary>
		public bool IsCluster => ConfigRemoting.Clustering.IsCluster;

		public bool IsClusterActive => ConfigRemoting.Clustering.IsClusterActive;

		/// <summary>
		/// Each public getter goes through a private wrapper to a property, so every call re-reads
		/// the registry.
		/// </summary>
		public bool GetAdvancedRequests()
		{
			return priv_getAdvancedRequests();
		}
		private bool priv_getAdvancedRequests()
		{
			return AdvancedRequests;
		}
		private int priv_GetPFBase()
		{
			return PFBase;
		}

		public int GetPFBase()
		{
			return priv_GetPFBase();
		}
		public bool GetStatusNotifications()
		{
			return priv_GetStatusNotifications();
		}
		private bool priv_GetStatusNotifications()
		{
			return StatusNotifications;
		}

		public string GetOSLanguage()
		{
			return priv_GetOSLanguage();
		}
		private string priv_GetOSLanguage()
		{
			return OSLanguage;
		}

		public string GetMajorVers()
		{
			return priv_GetMajorVers();
		}

		private string priv_GetMajorVers()
		{
			return MajorVers;
		}

		public string GetInstallationGuid()
		{
			return priv_GetInstallionGuid();
		}
		private string priv_GetInstallionGuid()
		{
			return InstallationGuid;
		}

		public string GetWebAddressPath()
		{
			return priv_GetWebAddressPath();
		}
		private string priv_GetWebAddressPath()
		{
			return WebAddress;
		}

		private string priv_GetEvalExtendWebAddressPath()
		{
			return EvalExtendWebAddress;
		}

	    private string priv_GetBuyWebAddressPath()
	    {
	        return BuyWebAddress;
	    }

	    public string GetEvalExtendWebAddressPath()
	    {
	        return priv_GetEvalExtendWebAddressPath();
	    }

		public string GetBuyWebAddress()
		{
			return priv_GetBuyWebAddressPath();
		}
		/// <summary>
		/// The call-home URL comes from the Ecom key; any exception gives a fixed default address.
		/// </summary>
		public string GetCallHomeWebAddress()
		{
			try
			{
				return _registryServices.GetValue<string>(RegistryHive.LocalMachine, EcomRegistryPath, "CHURL", RegistryView.Default);
			}
			catch (Exception)
			{
				return @"https://www.vendor.example";
			}
		}

		/// <summary>
		/// Fails with a null reference if CentralizedConstantsInst has not been set.
		/// </summary>
		public string GetServerConstant(string constantName)
	    {
	        return CentralizedConstantsInst.Get(constantName);
	    }

		/// <summary>
		/// If the registry read throws, the address is built from the MEUPDATE_SRV server constant
		/// plus a fixed key path.
		/// </summary>
		internal string GetLANDETROKeyAddress()
		{
			try
			{
				return _registryServices.GetValue<string>(RegistryHive.LocalMachine, EcomRegistryPath, "CHUPDATEURL", RegistryView.Default);
			}
			catch (Exception ex)
			{
				Trace.WriteLine("Error: GetLANDETROKeyAddress() - " + ex, logCategory);
				return GetServerConstant("MEUPDATE_SRV") + "/license/landetro.key";
			}
		}
		#endregion
	}
}
