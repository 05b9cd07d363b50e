/*
 * Reads and writes mail-security settings kept in an OLE DB configuration database, plus a few
 * registry values, for callers reached through remoting. Most methods build a fresh connection
 * from GetMEConfigConnString and run SQL with positional parameters. They catch and trace any
 * exception under logCategory instead of throwing, and close the connection in a finally block.
 * The write methods for directory harvesting, scanning groups, reporting and the serial number
 * call _antispamConfiguration.WriteRefresh after their writes. SetSharedSettingsInfo first
 * snapshots the stored settings through GetSharedSettingsInfo, GetScanningGroupsManagerObj and
 * GetSharedSettingsDomainList, then overwrites them. This lets the multi-server sync calls that
 * follow receive both the old and the new values.
 */
#region Using directives


using System;
using System.Data;
using System.Data.OleDb;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using ML.Remoting;
using MEC.Configuration.Base;
using Microsoft.Win32;
using MailEssentials.Utilities;




#endregion

namespace MEC.Configuration
{
	/// <summary>
	/// Remoting interface - provides access to listed methods from within other application domains
	/// </summary>
	public partial class RemotingHelper : MarshalByRefObject, IRemotingComponent, MEC.Configuration.Base.IRemotingHelper
	{
		#region IMailEssentialsConfiguration Members

		/// <summary>
		/// Stores directory-harvesting settings with two updates, one on [userexists] and one on
		/// [ldap_settings], then saves the actions and refreshes. Neither UPDATE has a WHERE
		/// clause, so each rewrites every row of its table. Open runs before the try, so a
		/// connection failure reaches the caller. Any later failure is only traced, and the
		/// statements that already ran stay in place.
		/// </summary>
		public void SetDirectoryHarvestingInfo(DirectoryHarvestingObj directoryHarvesting)
		{
			var sConnString = GetMEConfigConnString();

			using (var myConnection = new OleDbConnection(sConnString))
			{
				myConnection.Open();
				try
				{
					#region Update DLE
					using (var myCommand = myConnection.CreateCommand())
					{
						var paramenabled = myCommand.CreateParameter();
						paramenabled.DbType = DbType.Int32;
						paramenabled.ParameterName = "@enabled";
						paramenabled.Value = GetIntDBValue(directoryHarvesting.IsEnabled);

						var paramthreshold = myCommand.CreateParameter();
						paramthreshold.DbType = DbType.Int32;
						paramthreshold.ParameterName = "@threshold";
						paramthreshold.Value = directoryHarvesting.BlockNonExistentNumber;

						// OleDb binds ? placeholders by position and ignores ParameterName, so the
						// Add calls below must follow the column order in this text.
						myCommand.CommandText = "UPDATE [userexists] SET [enabled] = ?, [threshold] = ?;";

						myCommand.Parameters.Add(paramenabled);
						myCommand.Parameters.Add(paramthreshold);

						myCommand.ExecuteNonQuery();
					}
					#endregion

					#region Update LDAP Settings
					// The lookup type is stored in the [enabled] column. LDAP becomes 1 and any
					// other lookup type becomes 0.
					var adaptertype = 0;
					if(directoryHarvesting.DirectoryHarvestingLookupType == DirectoryHarvestingLookupType.ldap)
					{
						adaptertype = 1;
					}
					// The bind method written to [bind_method] is 1 unless an anonymous bind is
					// requested, which writes 0.
					var authtype = 1;
					if(directoryHarvesting.IsAnonymouseBind)
					{
						authtype = 0;
					}

					using (var myCommand = myConnection.CreateCommand())
					{
						var paramenabled = myCommand.CreateParameter();
						paramenabled.DbType = DbType.Int32;
						paramenabled.ParameterName = "@enabled";
						paramenabled.Value = adaptertype;

						var paramserver = myCommand.CreateParameter();
						paramserver.DbType = DbType.String;
						paramserver.ParameterName = "@server";
						paramserver.Value = directoryHarvesting.Server;

						var paramport = myCommand.CreateParameter();
						paramport.DbType = DbType.Int32;
						paramport.ParameterName = "@port";
						paramport.Value = directoryHarvesting.Port;

						var paramprotoversion = myCommand.CreateParameter();
						paramprotoversion.DbType = DbType.Int32;
						paramprotoversion.ParameterName = "@protoversion";
						paramprotoversion.Value = directoryHarvesting.Version;

						var parambasedn = myCommand.CreateParameter();
						parambasedn.DbType = DbType.String;
						parambasedn.ParameterName = "@basedn";
						parambasedn.Value = directoryHarvesting.BaseDN;

						var paramssl = myCommand.CreateParameter();
						paramssl.DbType = DbType.Int32;
						paramssl.ParameterName = "@ssl";
						paramssl.Value = GetIntDBValue(directoryHarvesting.IsSLL);

						var parambinding = myCommand.CreateParameter();
						parambinding.DbType = DbType.Int32;
						parambinding.ParameterName = "@bind_method";
						parambinding.Value = authtype;

						var paramuser = myCommand.CreateParameter();
						paramuser.DbType = DbType.String;
						paramuser.ParameterName = "@user";
						paramuser.Value = directoryHarvesting.UserName;

						// An empty or null password leaves the stored [password] column untouched,
						// so saving again without retyping the password keeps the old one. A
						// non-empty password is encrypted with the LDAPLookups key and bound to a
						// ninth placeholder.
						if (string.IsNullOrEmpty(directoryHarvesting.Password))
						{
							myCommand.CommandText = "UPDATE [ldap_settings] SET [enabled] = ?, [server] = ?, [port] = ?, [protoversion] = ?, [basedn] = ?, [ssl] = ?, [bind_method] = ?, [user] = ?;";

							myCommand.Parameters.Add(paramenabled);
							myCommand.Parameters.Add(paramserver);
							myCommand.Parameters.Add(paramport);
							myCommand.Parameters.Add(paramprotoversion);
							myCommand.Parameters.Add(parambasedn);
							myCommand.Parameters.Add(paramssl);
							myCommand.Parameters.Add(parambinding);
							myCommand.Parameters.Add(paramuser);
						}
						else
						{
							var parampassword = myCommand.CreateParameter();
							parampassword.DbType = DbType.String;
							parampassword.ParameterName = "@password";

							parampassword.Value = EncryptMEPassword(MEEncryptKeys.LDAPLookups, directoryHarvesting.Password);

							myCommand.CommandText = "UPDATE [ldap_settings] SET [enabled] = ?, [server] = ?, [port] = ?, [protoversion] = ?, [basedn] = ?, [ssl] = ?, [bind_method] = ?, [user] = ?, [password] = ?;";

							myCommand.Parameters.Add(paramenabled);
							myCommand.Parameters.Add(paramserver);
							myCommand.Parameters.Add(paramport);
							myCommand.Parameters.Add(paramprotoversion);
							myCommand.Parameters.Add(parambasedn);
							myCommand.Parameters.Add(paramssl);
							myCommand.Parameters.Add(parambinding);
							myCommand.Parameters.Add(paramuser);
							myCommand.Parameters.Add(parampassword);
						}
						myCommand.ExecuteNonQuery();
					}
					#endregion

					// The actions are saved through the same open connection that ran the two
					// updates above.
					SaveActions(directoryHarvesting.Actions, "usrexist",myConnection, false, null);

					// The refresh runs only when every write above succeeded; a failure jumps to
					// the catch and skips it.
					_antispamConfiguration.WriteRefresh();
				}
				catch (Exception error)
				{
					Trace.WriteLine("Error: SetDirectoryHarvestingInfo - " + error, logCategory);
				}
				finally
				{
					myConnection.Close();
				}
			}

		}

		/// <summary>
		/// Sets IsAntiSpamEnabled on the caller's object from the enabled flag of the plugin group
		/// that holds the antispam engine. The other members of scanningGroups are left as they
		/// were, and so is this one when no row matches or the query fails.
		/// </summary>
		public void GetScanningGroupsInfo(ref ScanningGroupsManagerObj scanningGroups)
		{
			//Get antispam plugin id
			var aseString = _registryServices.GetValue<string>(RegistryHive.LocalMachine, $"{SuiteRegistryPath}\\antispam\\Engines\\INBOUND", "ASE", RegistryView.Default);
			// The registry value is expected to start with the numeric plugin id followed by ';'.
			// For example "12;..." gives an index of 2 and an id of 12. These steps run outside
			// the try, so a value with no ';' (Substring with length -1) or a non-numeric prefix
			// throws to the caller.
			var seperatorIndex = aseString.IndexOf(';');
			var aseID = int.Parse(aseString.Substring(0, seperatorIndex));

			var myConnectionString = GetMEConfigConnString();

			using (var myConnection = new OleDbConnection(myConnectionString))
			{
				try
				{
					myConnection.Open();

					using (var myCommand = myConnection.CreateCommand())
					{
						var paramaseID = myCommand.CreateParameter();
						paramaseID.DbType = DbType.Int32;
						paramaseID.ParameterName = "@aseID";
						paramaseID.Value = aseID;

						myCommand.CommandText = "SELECT plugingroups.[enabled] FROM [plugingroups] INNER JOIN plugingroupmembership ON plugingroups.[id]=plugingroupmembership.[plugingroupid] WHERE plugingroupmembership.[pluginid] = ?";

						myCommand.Parameters.Add(paramaseID);

						using (var dr = myCommand.ExecuteReader())
						{
							// Only the first row is read, so if the plugin belongs to several
							// groups the others are ignored here; SetScanningGroupsInfo updates
							// all of them.
							if (dr.Read())
							{
								scanningGroups.IsAntiSpamEnabled = GetBooleanDBValue(Convert.ToInt32(dr["enabled"]));
							}
						}
					}
				}
				catch (Exception error)
				{
					Trace.WriteLine("Error: GetScanningGroupsInfo() - " + error, logCategory);
				}
				finally
				{
					myConnection.Close();
				}
			}
		}

		/// <summary>
		/// Writes the antispam on/off state to every plugin group that contains the antispam
		/// engine, then refreshes. The engine is found through the same registry lookup and ';'
		/// parsing as in GetScanningGroupsInfo.
		/// </summary>
		public void SetScanningGroupsInfo(ScanningGroupsManagerObj scanningGroups)
		{

			//Get antispam plugin id
			var aseString = _registryServices.GetValue<string>(RegistryHive.LocalMachine, $"{SuiteRegistryPath}\\antispam\\Engines\\INBOUND", "ASE", RegistryView.Default);
			var seperatorIndex = aseString.IndexOf(';');
			var aseID = int.Parse(aseString.Substring(0, seperatorIndex));

			var myConnectionString = GetMEConfigConnString();

			using (var myConnection = new OleDbConnection(myConnectionString))
			{
				// Unlike in GetScanningGroupsInfo, Open sits outside the try here, so a connection
				// failure reaches the caller instead of being traced.
				myConnection.Open();
				try
				{
					using (var myCommand = myConnection.CreateCommand())
					{
						var paramenabled = myCommand.CreateParameter();
						paramenabled.DbType = DbType.Int32;
						paramenabled.ParameterName = "@enabled";
						paramenabled.Value = GetIntDBValue(scanningGroups.IsAntiSpamEnabled);

						var paramaseID = myCommand.CreateParameter();
						paramaseID.DbType = DbType.Int32;
						paramaseID.ParameterName = "@aseID";
						paramaseID.Value = aseID;

						// The UPDATE joins the membership table to pick the groups. The first ? is
						// the enabled value and the second the plugin id, matching the Add order
						// below.
						myCommand.CommandText = "UPDATE [plugingroups] INNER JOIN [plugingroupmembership] ON plugingroups.[id]=plugingroupmembership.[plugingroupid]  SET plugingroups.[enabled] = ? WHERE plugingroupmembership.[pluginid] = ?;";

						myCommand.Parameters.Add(paramenabled);
						myCommand.Parameters.Add(paramaseID);

						myCommand.ExecuteNonQuery();
					}

					_antispamConfiguration.WriteRefresh();
				}
				catch (Exception error)
				{
					Trace.WriteLine("Error: SetScanningGroupsInfo - " + error, logCategory);
				}
				finally
				{
					myConnection.Close();
				}
			}
		}

		/// <summary>
		/// Builds an ExchangeInfoObj from the first [tb_exchenv] row and decides whether moving
		/// mail to an Exchange folder is available. Failures inside the connection block are traced
		/// and the partly filled object is still returned. Null comes back only when something
		/// outside that block throws, such as getting the connection string or creating the
		/// connection.
		/// </summary>
		public ExchangeInfoObj GetExchangeInfo()
		{
			var exchangeInfo = new ExchangeInfoObj();
			exchangeInfo.MoveToExchangeFodlerEnabled = false;

			try
			{
				var myConnectionString = GetMEConfigConnString();

				using (var myConnection = new OleDbConnection(myConnectionString))
				{
					try
					{
						myConnection.Open();

						var strSql = "SELECT [id], [modexch], [modrole], [ismailboxserver], [ishubtransportserver], [isedgeserver], [isunifiedmessagingserver], [isclientaccessserver] FROM [tb_exchenv]";

						using (var myCommand = myConnection.CreateCommand())
						{
							myCommand.CommandText = strSql;

							using (OleDbDataReader dr = myCommand.ExecuteReader())
							{
								// If the table is empty, the fields keep the values of a new
								// ExchangeInfoObj, and the branch below runs on those.
								if (dr.Read())
								{
									exchangeInfo.Id = Convert.ToString(dr["id"]);
									exchangeInfo.ModExch = Convert.ToInt32(dr["modexch"]);
									exchangeInfo.ModRole = Convert.ToInt32(dr["modrole"]);
									exchangeInfo.IsMailboxServer = GetBooleanDBValue(Convert.ToInt32(dr["ismailboxserver"]));
									exchangeInfo.IsHubTransportServer = GetBooleanDBValue(Convert.ToInt32(dr["ishubtransportserver"]));
									exchangeInfo.IsEdgeServer = GetBooleanDBValue(Convert.ToInt32(dr["isedgeserver"]));
									exchangeInfo.IsUnifiedMessagingServer = GetBooleanDBValue(Convert.ToInt32(dr["isunifiedmessagingserver"]));
									exchangeInfo.IsClientAccessServer = GetBooleanDBValue(Convert.ToInt32(dr["isclientaccessserver"]));
								}
							}
						}

						// There are three outcomes. With ModExch of 4 or more on a non-edge
						// server, the feature depends on a stored move-to-Exchange user name being
						// non-empty. Otherwise it is on for a non-edge Pre2000x64 install, or for
						// ModExch 3 or more on a mailbox server. For example, ModExch 3 with
						// IsMailboxServer true fails the first test (3 < 4) and passes the second,
						// giving true. ModExch 4 on an edge server also flagged as mailbox falls
						// to the second test and likewise gives true.
						if (exchangeInfo.ModExch >= 4 && !exchangeInfo.IsEdgeServer)
						{
							var rse = ContentSecurity.ML.MECS.Configuration.CreateInstance();
							// Only the returned user name is checked; the password returned
							// alongside it is not used.
							rse.GetMoveToExchangeUsernamePassword(out var user, out var pass);

							if (string.IsNullOrEmpty(user))
							{
								exchangeInfo.MoveToExchangeFodlerEnabled = false;
							}
							else
							{
								exchangeInfo.MoveToExchangeFodlerEnabled = true;
							}
						}
						else if ((!exchangeInfo.IsEdgeServer && exchangeInfo.ExchangeVersion == ExchangeVersion.Pre2000x64) || (exchangeInfo.ModExch >= 3 && exchangeInfo.IsMailboxServer))
						{
							exchangeInfo.MoveToExchangeFodlerEnabled = true;
						}
						else
						{
							exchangeInfo.MoveToExchangeFodlerEnabled = false;
						}
					}
					catch (Exception error)
					{
						Trace.WriteLine("Error: GetExchangeInfo() - " + error, logCategory);
					}
					finally
					{
						myConnection.Close();
					}
				}

				return exchangeInfo;
			}
			catch (Exception error)
			{
				Trace.WriteLine("Error: GetExchangeInfo() - " + error, logCategory);
			}

			return null;
		}

		private bool isEmailLocalDomain(string inputEmail, List<SharedSettingsDomainsObj> predefinedDomainlist = null)
		{
			var isLocalDomain = false;
			var index = inputEmail.IndexOf("@");
			if (index != -1)
			{ 
				var inputEmailDomain = inputEmail.Substring(index + 1);

				List<SharedSettingsDomainsObj> domainList = null;

				// Passing predefinedDomainlist lets a caller that checks many addresses avoid one
				// database read per call. Without it the list comes from
				// GetSharedSettingsDomainList, which returns an empty list on a read failure, so
				// every address then counts as not local.
				if (predefinedDomainlist == null) domainList = GetSharedSettingsDomainList();
				else domainList = predefinedDomainlist;
				
				isLocalDomain = (domainList.Where((domain) => inputEmailDomain.ToLower() == domain.Domain.ToLower()).Count() > 0);
			}
			return isLocalDomain;
		}

		/// <summary>
		/// Reads each [domain_list] row as a Domain and Description pair. Errors are traced and the
		/// rows gathered before the failure are returned, so the result may be empty or partial,
		/// but the returned list is never null.
		/// </summary>
		public List<SharedSettingsDomainsObj> GetSharedSettingsDomainList()
		{
			var domainsList = new List<SharedSettingsDomainsObj>();

			var myConnectionString = GetMEConfigConnString();

			using (var myConnection = new OleDbConnection(myConnectionString))
			{
				try
				{
					myConnection.Open();

					using (var myCommand = myConnection.CreateCommand())
					{
						myCommand.CommandText = "SELECT [entry], [description] FROM [domain_list]";

						using (var dr = myCommand.ExecuteReader())
						{
							while (dr.Read())
							{
								var domain = new SharedSettingsDomainsObj();

								domain.Domain = Convert.ToString(dr["entry"]);
								domain.Description = Convert.ToString(dr["description"]);

								domainsList.Add(domain);
							}
						}
					}
				}
				catch (Exception error)
				{
					Trace.WriteLine("Error: GetSharedSettingsDomainList() - " + error, logCategory);
				}
				finally
				{
					myConnection.Close();
				}
			}
			return domainsList;
		}

		/// <summary>
		/// Saves the administrator address, the proxy settings and the local domain list, then
		/// pushes the change to other servers. Open runs before the try and propagates its errors;
		/// every later failure is traced. The statements run one by one on the connection without a
		/// transaction. A failure part-way therefore leaves the writes made so far in place and
		/// skips the multi-server sync.
		/// </summary>
		public void SetSharedSettingsInfo(SharedSettingsObj sharedSettings)
		{
			var myConnectionString = GetMEConfigConnString();

			using (var myConnection = new OleDbConnection(myConnectionString))
			{
				myConnection.Open();
				try
				{
					// The snapshot must be taken before any UPDATE below, because
					// SynchronizeMultiServerGeneralSettings receives it together with the new
					// values. GetSharedSettingsInfo opens its own connection alongside
					// myConnection.
					var oldSharedSettings = GetSharedSettingsInfo();
					oldSharedSettings.SharedGroupsManager = GetScanningGroupsManagerObj();

					#region Part 1 - Store data
					//update administrator
					using (var myCommand = myConnection.CreateCommand())
					{
						var paramaste = myCommand.CreateParameter();
						paramaste.DbType = DbType.String;
						paramaste.ParameterName = "@AdministratorEmail";
						paramaste.Value = sharedSettings.AdministratorEmail;

						// Only the row with [object_type] 1 holds the administrator address;
						// GetSharedSettingsInfo reads the same row.
						myCommand.CommandText = "UPDATE [administrator] SET [object_id] = ? WHERE [object_type] = 1;";

						myCommand.Parameters.Add(paramaste);

						myCommand.ExecuteNonQuery();
					}

					//update Proxy
					using (var myCommand = myConnection.CreateCommand())
					{
						var paramisEnableProxy = myCommand.CreateParameter();
						paramisEnableProxy.DbType = DbType.Int32;
						paramisEnableProxy.ParameterName = "@IsEnableProxy";
						paramisEnableProxy.Value = GetIntDBValue(sharedSettings.IsEnableProxy);

						var paramproxyServer = myCommand.CreateParameter();
						paramproxyServer.DbType = DbType.String;
						paramproxyServer.ParameterName = "@ProxyServer";
						paramproxyServer.Value = sharedSettings.ProxyServer;

						var paramproxyPort = myCommand.CreateParameter();
						paramproxyPort.DbType = DbType.Int32;
						paramproxyPort.ParameterName = "@ProxyPort";
						paramproxyPort.Value = sharedSettings.ProxyPort;

						var paramisEnableProxyAuthentication = myCommand.CreateParameter();
						paramisEnableProxyAuthentication.DbType = DbType.Int32;
						paramisEnableProxyAuthentication.ParameterName = "@IsEnableProxyAuthentication";
						paramisEnableProxyAuthentication.Value = GetIntDBValue(sharedSettings.IsEnableProxyAuthentication);

						var paramproxyUsername = myCommand.CreateParameter();
						paramproxyUsername.DbType = DbType.String;
						paramproxyUsername.ParameterName = "@ProxyUsername";
						paramproxyUsername.Value = sharedSettings.ProxyUsername;

						// As with the LDAP password, an empty ProxyPassword leaves
						// [proxy_password] as stored. A non-empty one is encrypted with the
						// Updates key, the same key GetSharedSettingsInfo uses to decrypt it.
						if (string.IsNullOrEmpty(sharedSettings.ProxyPassword))
						{
							myCommand.CommandText = "UPDATE [proxy_settings] SET [proxy_enabled] = ?, [proxy_address] = ?, [proxy_port] = ?, [use_credentials] = ?, [proxy_username] = ?;";

							myCommand.Parameters.Add(paramisEnableProxy);
							myCommand.Parameters.Add(paramproxyServer);
							myCommand.Parameters.Add(paramproxyPort);
							myCommand.Parameters.Add(paramisEnableProxyAuthentication);
							myCommand.Parameters.Add(paramproxyUsername);
						}
						else
						{
							var paramproxyPassword = myCommand.CreateParameter();
							paramproxyPassword.DbType = DbType.String;
							paramproxyPassword.ParameterName = "@ProxyPassword";

							paramproxyPassword.Value = EncryptMEPassword(MEEncryptKeys.Updates, sharedSettings.ProxyPassword);

							myCommand.CommandText = "UPDATE [proxy_settings] SET [proxy_enabled] = ?, [proxy_address] = ?, [proxy_port] = ?, [use_credentials] = ?, [proxy_username] = ?, [proxy_password] = ?;";

							myCommand.Parameters.Add(paramisEnableProxy);
							myCommand.Parameters.Add(paramproxyServer);
							myCommand.Parameters.Add(paramproxyPort);
							myCommand.Parameters.Add(paramisEnableProxyAuthentication);
							myCommand.Parameters.Add(paramproxyUsername);
							myCommand.Parameters.Add(paramproxyPassword);
						}

						myCommand.ExecuteNonQuery();
					}

					// The old and new domain lists and the per-domain DKIM settings are captured
					// before the DELETE below, because the rows it removes also carry the DKIM
					// columns that are re-inserted further down.
					var newPrimaryDomains = sharedSettings.LocalDomains.Select(x => new MELocalDomain {Entry = x.Domain, Description = x.Description, ID = x.Id}).ToList();
					var oldDomainDkimSettings = GetDomainDKIMSettings();
					var oldPrimaryDomains = GetSharedSettingsDomainList().Select(x => new MELocalDomain {Entry = x.Domain, Description = x.Description, ID = x.Id}).ToList();

					// ToDictionary throws on a repeated Entry. That happens before the DELETE, so
					// the domain table is left unchanged and the error is only traced. The keys
					// use the default string comparer, so lookups are case-sensitive.
					var oldDKIMSettingsDictionary = oldDomainDkimSettings.ToDictionary(x => x.Entry, x => x);
					
					//update Local Domain
					using (var myCommand = myConnection.CreateCommand())
					{
						// The domain list is replaced, not merged: all rows are deleted, then each
						// entry of sharedSettings.LocalDomains is inserted in order. An empty
						// LocalDomains leaves the table empty.
						myCommand.CommandText = "DELETE FROM [domain_list];";
						myCommand.ExecuteNonQuery();
					}

					for (var i = 0; i < sharedSettings.LocalDomains.Count; i++)
					{
						using (var myCommand = myConnection.CreateCommand())
						{
							var domain = sharedSettings.LocalDomains[i].Domain;
							var description = sharedSettings.LocalDomains[i].Description;

							var paramdomain = myCommand.CreateParameter();
							paramdomain.DbType = DbType.String;
							paramdomain.ParameterName = "@domain";
							paramdomain.Value = domain;

							var paramdescription = myCommand.CreateParameter();
							paramdescription.DbType = DbType.String;
							paramdescription.ParameterName = "@description";
							paramdescription.Value = description;

							MELocalDomain dkimSettings = null;
							// A domain spelled exactly like an old entry keeps its DKIM settings,
							// with null strings stored as empty. A new domain, or one whose case
							// changed (example.com vs Example.com), is inserted with only entry
							// and description, and its DKIM columns are not set by this insert.
							oldDKIMSettingsDictionary.TryGetValue(domain, out dkimSettings);

							if (dkimSettings != null && dkimSettings.Entry == domain)
							{
								var paramdkimEnabled = myCommand.CreateParameter();
								paramdkimEnabled.DbType = DbType.Boolean;
								paramdkimEnabled.ParameterName = "@dkimEnabled";
								paramdkimEnabled.Value = dkimSettings.DkimEnabled;

								var paramdkimPrivateKeyStore = myCommand.CreateParameter();
								paramdkimPrivateKeyStore.DbType = DbType.String;
								paramdkimPrivateKeyStore.ParameterName = "@dkimPrivateKeyStore";
								paramdkimPrivateKeyStore.Value = dkimSettings.DkimPrivateKeyStore ?? "";

								var paramdkimPrivateKeyInfo = myCommand.CreateParameter();
								paramdkimPrivateKeyInfo.DbType = DbType.String;
								paramdkimPrivateKeyInfo.ParameterName = "@dkimPrivateKeyInfo";
								paramdkimPrivateKeyInfo.Value = dkimSettings.DkimPrivateKeyInfo ?? "";

								var paramdkimCertificateName = myCommand.CreateParameter();
								paramdkimCertificateName.DbType = DbType.String;
								paramdkimCertificateName.ParameterName = "@dkimCertificateName";
								paramdkimCertificateName.Value = dkimSettings.DkimCertificateName ?? "";

								var paramdkimSignatureTtl = myCommand.CreateParameter();
								paramdkimSignatureTtl.DbType = DbType.Int32;
								paramdkimSignatureTtl.ParameterName = "@dkimSignatureTtl";
								paramdkimSignatureTtl.Value = dkimSettings.DkimSignatureTtl;

								var paramdkimHeadersFrom = myCommand.CreateParameter();
								paramdkimHeadersFrom.DbType = DbType.Boolean;
								paramdkimHeadersFrom.ParameterName = "@dkimHeadersFrom";
								paramdkimHeadersFrom.Value = dkimSettings.DkimHeadersFrom;

								var paramdkimHeadersTo = myCommand.CreateParameter();
								paramdkimHeadersTo.DbType = DbType.Boolean;
								paramdkimHeadersTo.ParameterName = "@dkimHeadersTo";
								paramdkimHeadersTo.Value = dkimSettings.DkimHeadersTo;

								var paramdkimHeadersSubject = myCommand.CreateParameter();
								paramdkimHeadersSubject.DbType = DbType.Boolean;
								paramdkimHeadersSubject.ParameterName = "@dkimHeadersSubject";
								paramdkimHeadersSubject.Value = dkimSettings.DkimHeadersSubject;

								var paramdkimHeadersDate = myCommand.CreateParameter();
								paramdkimHeadersDate.DbType = DbType.Boolean;
								paramdkimHeadersDate.ParameterName = "@dkimHeadersDate";
								paramdkimHeadersDate.Value = dkimSettings.DkimHeadersDate;

								var paramdkimHeadersMessageId = myCommand.CreateParameter();
								paramdkimHeadersMessageId.DbType = DbType.Boolean;
								paramdkimHeadersMessageId.ParameterName = "@dkimHeadersMessageId";
								paramdkimHeadersMessageId.Value = dkimSettings.DkimHeadersMessageId;

								// Twelve ? placeholders, bound in the order of the twelve Add
								// calls that follow.
								myCommand.CommandText = "INSERT INTO [domain_list] ([entry], [description], [dkim_enabled], [dkim_private_key_store], [dkim_private_key_info], [dkim_certificate_name], [dkim_signature_ttl], [dkim_headers_from], [dkim_headers_to], [dkim_headers_subject], [dkim_headers_date], [dkim_headers_message_id]) VALUES(?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?);";
								myCommand.Parameters.Add(paramdomain);
								myCommand.Parameters.Add(paramdescription);
								myCommand.Parameters.Add(paramdkimEnabled);
								myCommand.Parameters.Add(paramdkimPrivateKeyStore);
								myCommand.Parameters.Add(paramdkimPrivateKeyInfo);
								myCommand.Parameters.Add(paramdkimCertificateName);
								myCommand.Parameters.Add(paramdkimSignatureTtl);
								myCommand.Parameters.Add(paramdkimHeadersFrom);
								myCommand.Parameters.Add(paramdkimHeadersTo);
								myCommand.Parameters.Add(paramdkimHeadersSubject);
								myCommand.Parameters.Add(paramdkimHeadersDate);
								myCommand.Parameters.Add(paramdkimHeadersMessageId);
							}
							else
							{
								myCommand.CommandText = "INSERT INTO [domain_list] ([entry], [description]) VALUES(?, ?);";
								myCommand.Parameters.Add(paramdomain);
								myCommand.Parameters.Add(paramdescription);
							}

							myCommand.ExecuteNonQuery();
						}
					}
					#endregion

					#region Part 2 - Synchronizd with Multiserver
					// The sync runs only after every local write succeeded. It receives the
					// snapshot taken at the start and the domain lists captured before the delete.
					SynchronizeMultiServerGeneralSettings(sharedSettings, oldSharedSettings);
					
					SynchronizeMultiServerLocalDomains(oldPrimaryDomains, newPrimaryDomains);
					#endregion
				}
				catch (Exception error)
				{
					Trace.WriteLine("Error: SetSharedSettingsInfo - " + error, logCategory);
				}
				finally
				{
					myConnection.Close();
				}
			}
		}

		/// <summary>
		/// Assembles the administrator address, the proxy settings (with the password decrypted)
		/// and the local domains from three queries on one connection. A failure is traced and the
		/// partly filled object is returned. For example, with no [object_type] 1 row ExecuteScalar
		/// gives null and ToString throws, so the proxy settings and domains are never read.
		/// </summary>
		public SharedSettingsObj GetSharedSettingsInfo()
		{
			var sharedSettings = new SharedSettingsObj();

			var myConnectionString = GetMEConfigConnString();

			using (var myConnection = new OleDbConnection(myConnectionString))
			{
				myConnection.Open();

				try
				{
					#region Get AdministratorEmail

					using (var myCommand = myConnection.CreateCommand())
					{
						myCommand.CommandText = "SELECT [object_id] FROM [administrator] WHERE [object_type] = 1;";

						// A DBNull value converts to an empty string here. A missing row throws
						// instead, ending the reads that follow.
						sharedSettings.AdministratorEmail = myCommand.ExecuteScalar().ToString();
					}

					#endregion

					#region Proxy
					using (var myCommand = myConnection.CreateCommand())
					{
						myCommand.CommandText = "SELECT [proxy_enabled], [proxy_address], [proxy_port], [use_credentials], [proxy_username],  [proxy_password] FROM [proxy_settings];";

						using (OleDbDataReader dr = myCommand.ExecuteReader())
						{
							if (dr.Read())
							{
								sharedSettings.IsEnableProxy = GetBooleanDBValue(Convert.ToInt32(dr["proxy_enabled"]));
								sharedSettings.ProxyServer = Convert.ToString(dr["proxy_address"]);
								sharedSettings.ProxyPort = Convert.ToInt32(dr["proxy_port"]);
								sharedSettings.IsEnableProxyAuthentication = GetBooleanDBValue(Convert.ToInt32(dr["use_credentials"]));
								sharedSettings.ProxyUsername = Convert.ToString(dr["proxy_username"]);
								sharedSettings.ProxyPassword = Convert.ToString(dr["proxy_password"]);
							}
						}

						// Only a non-empty stored value is decrypted, so an unset password stays
						// empty instead of being passed to DecryptMEPassword.
						if (!string.IsNullOrEmpty(sharedSettings.ProxyPassword))
						{
							sharedSettings.ProxyPassword = DecryptMEPassword(MEEncryptKeys.Updates, sharedSettings.ProxyPassword);
						}
					}
					#endregion

					#region LocalDomains
					using (var myCommand = myConnection.CreateCommand())
					{
						myCommand.CommandText = "SELECT [entry], [description] FROM [domain_list];";

						// LocalDomains receives a new list only at this point, so it is filled
						// only when the earlier queries succeeded.
						sharedSettings.LocalDomains = new List<SharedSettingsDomainsObj>();

						using (var dr = myCommand.ExecuteReader())
						{
							while (dr.Read())
							{
								var domain = new SharedSettingsDomainsObj();

								domain.Domain = Convert.ToString(dr["entry"]);
								domain.Description = Convert.ToString(dr["description"]);

								sharedSettings.LocalDomains.Add(domain);
							}
						}
					}
					#endregion
				}
				catch (Exception error)
				{
					Trace.WriteLine("Error: GetSharedSettingsInfo - " + error, logCategory);
				}
				finally
				{
					myConnection.Close();
				}
			}

			return sharedSettings;
		}
		/// <summary>
		/// Writes the serial to every [registration] row, syncs it to other servers, then
		/// refreshes. The refresh is outside the try, so it still runs after a traced update or
		/// sync failure. It does not run when Open throws, because Open is also outside the try.
		/// </summary>
		public void SetSharedSerialNumber(string serial)
		{
			var myConnectionString = GetMEConfigConnString();

			using (var myConnection = new OleDbConnection(myConnectionString))
			{
				myConnection.Open();

				try
				{
					//update Serial
					using (var myCommand = myConnection.CreateCommand())
					{
						var param = myCommand.CreateParameter();
						param.DbType = DbType.String;
						param.ParameterName = "@serial";
						param.Value = serial;

						myCommand.CommandText = "UPDATE [registration] SET [serial_number] = ?;";

						myCommand.Parameters.Add(param);

						myCommand.ExecuteNonQuery();
					}

					SynchronizeMultiServerLicenseSettings(serial);
				}
				catch (Exception error)
				{
					Trace.WriteLine("Error: SetSharedSerialNumber - " + error, logCategory);
				}
				finally
				{
					myConnection.Close();
				}
			}

			_antispamConfiguration.WriteRefresh();
		}

		/// <summary>
		/// Sets [enabled] only on the [dledb] row with Id 1, then refreshes. The refresh shares the
		/// try with the update, so it is skipped when the update throws.
		/// </summary>
		public void SetReportingEnabled(bool enabled)
		{
			var myConnectionString = GetMEConfigConnString();

			using (var myConnection = new OleDbConnection(myConnectionString))
			{
				myConnection.Open();
				try
				{
					using (var myCommand = myConnection.CreateCommand())
					{
						var param = myCommand.CreateParameter();
						param.DbType = DbType.String;
						param.ParameterName = "@enabled";
						param.Value = GetIntDBValue(enabled);

						myCommand.CommandText = "UPDATE [dledb] SET [enabled] = ? Where [Id]=1;";

						myCommand.Parameters.Add(param);

						myCommand.ExecuteNonQuery();
					}

					_antispamConfiguration.WriteRefresh();
				}
				catch (Exception error)
				{
					Trace.WriteLine("Error: SetReportingEnabled - " + error, logCategory);
				}
				finally
				{
					myConnection.Close();
				}
			}
		}

		/// <summary>
		/// Both path methods read the same antispam "Path" registry value. This one appends the
		/// Data folder, so a root of D:\AS gives D:\AS\Data.
		/// </summary>
		public string GetAntispamDataPath()
		{
			var antispamPath = _registryServices.GetValue<string>(RegistryHive.LocalMachine, $"{SuiteRegistryPath}\\antispam", "Path", RegistryView.Default);
			antispamPath = Path.Combine(antispamPath, "Data");
			return antispamPath;
		}

		/// <summary>
		/// Returns the registry value as it is, with no folder appended.
		/// </summary>
		public string GetAntispamRootPath()
		{
			var antispamPath = _registryServices.GetValue<string>(RegistryHive.LocalMachine, $"{SuiteRegistryPath}\\antispam", "Path", RegistryView.Default);
			return antispamPath;
		}

		#endregion

	}
}
