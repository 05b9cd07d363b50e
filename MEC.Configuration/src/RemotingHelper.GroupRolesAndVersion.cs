/*
 * Builds a cache of user roles by walking group membership, and also holds version-check,
 * serialization and interop helpers for the remoting host. AssignRolesToGroupMembers finds the
 * members of a group by SID in one of three directory sources. It merges the group's roles into
 * the shared dictionary under lower-cased user SIDs, then recurses into nested groups.
 * GetUserRoles reads that dictionary and refills it first when the reset flag is 1. IsNewVersion
 * builds a checker from a registry URL and the proxy settings, then compares the release build
 * with the local build number.
 */
using MailEssentials.Logger;
using MEC.AutoUpdate.AuBase;
using MEC.Configuration.Base;
using MEC.Sid;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Serialization;

namespace MEC.Configuration
{
	public partial class RemotingHelper : MarshalByRefObject, ML.Remoting.IRemotingComponent, IRemotingHelper
	{
		/// <summary>
		/// The alreadyIteratedMembers list is shared across the whole recursion, so each group is
		/// visited once and membership cycles end. Its count gives the "group number" in the log.
		/// logLinesWritten keeps a user line from being logged twice.
		/// </summary>
		private void AssignRolesToGroupMembers(string groupSid, List<string> rolesStringList, ref ConcurrentDictionary<string, Roles> rolesToFill, 
			ref List<string> logLinesWritten, UserManagement userManagement, List<string> alreadyIteratedMembers = null, 
			string groupDNString = null)
		{
			if (alreadyIteratedMembers == null)
				alreadyIteratedMembers = new List<string>();

			if (alreadyIteratedMembers.Contains(groupSid))
				return;

			alreadyIteratedMembers.Add(groupSid);

			WriteToLogFile(string.Format("Searching in group number {0} - {1}", alreadyIteratedMembers.Count, groupSid), "PermissionCache");
			List<ADItem> foundMembers = null;

			if (userManagement.UsingActiveDirectory)
			{
				// Local AD, or a remote directory that is not LANDETRO, goes through the GetSId
				// helpers. A remote LANDETRO directory is searched directly over LDAP with the
				// stored credentials.
				if (GetADSettings().IsLocalAD || !GetADSettings().RemoteAD.IsLANDETRODirectory)
				{
					ADItem groupADItem = null;

					// A DN from the caller skips the lookup. Recursive calls pass none, so nested
					// groups are always resolved by SID here.
					if (string.IsNullOrWhiteSpace(groupDNString))
					{
						groupADItem = GetSId.GetADItems(new GetSId.FilterLogic(GetSId.ADFilters.SID, groupSid), new GetSId.ObjectClassLogic(GetSId.ObjectClassType.Group), new GetSId.SelectPopertiesCollection(GetSId.SelectProperties.DistinguishedName), 1, null).FirstOrDefault();
					}

					if (groupADItem != null && !string.IsNullOrWhiteSpace(groupADItem.DistinguishedName))
					{
						groupDNString = groupADItem.DistinguishedName;
					}

					if (!string.IsNullOrWhiteSpace(groupDNString))
					{
						foundMembers = GetSId.GetADItems(new GetSId.FilterLogic(GetSId.ADFilters.MemberOf, groupDNString), null, new GetSId.SelectPopertiesCollection(GetSId.SelectProperties.SID, GetSId.SelectProperties.ObjectClass), -1, null);
						groupADItem = null;
					}
				}
				else
				{
					using (var entry = new DirectoryEntry())
					{
						entry.Path = string.Format("LDAP://{0}:{1}/CN=LANDETROPartition,DC=LANDETRODomain", GetADSettings().RemoteAD.Server, GetADSettings().RemoteAD.Port);
						entry.Username = GetADSettings().RemoteAD.Username;
						entry.Password = GetADSettings().RemoteAD.Password;

						// This first search resolves the group's distinguishedName from its SID.
						// The second search then lists objects whose memberOf equals that DN.
						using (var searcher = new DirectorySearcher(entry, string.Format("((objectSid={0}))", EscapeLdapFilterValue(groupSid)), new[] { "distinguishedName" }))
						{
							SearchResult result = searcher.FindOne();

							if (result != null)
							{
								if (result.Properties.Contains("distinguishedName"))
								{
									string dn = result.Properties["distinguishedName"][0].ToString();
									using (var entry2 = new DirectoryEntry())
									{
										entry2.Path = string.Format("LDAP://{0}:{1}/CN=LANDETROPartition,DC=LANDETRODomain", GetADSettings().RemoteAD.Server, GetADSettings().RemoteAD.Port);
										entry2.Username = GetADSettings().RemoteAD.Username;
										entry2.Password = GetADSettings().RemoteAD.Password;

										using (DirectorySearcher searcher2 = new DirectorySearcher(entry2, string.Format("((memberOf={0}))", EscapeLdapFilterValue(dn)), new[] { "objectSid", "objectClass" }))
										{
											using (SearchResultCollection results = searcher2.FindAll())

											if (results != null)
											{
												foundMembers = new List<ADItem>();
												foreach (SearchResult sResult in results)
												{
													if (sResult.Properties.Contains("objectSid") && sResult.Properties.Contains("objectClass"))
													{
														// objectSid comes back as raw bytes and is turned
														// into its string form from offset 0. Any
														// objectClass value other than user, group or person
														// is ignored.
														ADItem newMember = new ADItem()
														{
															SID = new SecurityIdentifier((byte[])sResult.Properties["objectSid"][0], 0).ToString()
														};

														foreach (object p in sResult.Properties["objectClass"])
														{
															if (p.ToString() == "user")
																newMember.ObjectClasses.Add(GetSId.ObjectClassType.User);
															else if (p.ToString() == "group")
																newMember.ObjectClasses.Add(GetSId.ObjectClassType.Group);
															else if (p.ToString() == "person")
																newMember.ObjectClasses.Add(GetSId.ObjectClassType.Person);
														}

														foundMembers.Add(newMember);
													}
												}

											}
											else
											{
												WriteToLogFile(string.Format("not found memberOf={0}", dn), "PermissionCache");
											}
										}
									}
								}
								else
								{
									WriteToLogFile(string.Format("not found groupSid={0}", groupSid), "PermissionCache");
								}
							}
							else
							{
								WriteToLogFile(string.Format("not found groupSid={0}", groupSid), "PermissionCache");
							}
						}
					}
				}
			}
			else
			{
				// Without Active Directory, the SID is translated to an account name so the group
				// can be found in the local machine context.
				string ntAccount = new SecurityIdentifier(groupSid).Translate(typeof(NTAccount)).ToString();
				using (System.DirectoryServices.AccountManagement.PrincipalContext principalContext = new System.DirectoryServices.AccountManagement.PrincipalContext(ContextType.Machine))
				{
					using (GroupPrincipal group = GroupPrincipal.FindByIdentity(principalContext, IdentityType.Name, ntAccount))
					{
						if (group != null)
						{
							foundMembers = new List<ADItem>();
							foreach (Principal member in group.GetMembers(true))
							{
								using (member)
								{
									ADItem newMember = new ADItem()
									{
										SID = member.Sid.Value
									};

									if (member is GroupPrincipal)
									{
										newMember.ObjectClasses.Add(GetSId.ObjectClassType.Group);
									}
									else if (member is UserPrincipal)
									{
										newMember.ObjectClasses.Add(GetSId.ObjectClassType.User);
									}

									foundMembers.Add(newMember);
								}
							}
						}
					}
				}
			}

			// foundMembers stays null when the group or its DN was not found, so nothing is
			// assigned for that group.
			if (foundMembers != null)
			{
				List<ADItem> foundUsers = foundMembers.Where(member => member.ObjectClasses.Contains(GetSId.ObjectClassType.User)).ToList();
				int oldUserCacheObjCount = rolesToFill.Count;
				foreach (ADItem foundUser in foundUsers)
				{
					// Keys are lower-cased so GetUserRoles matches them however the SID is cased.
					// An existing entry is passed to ConvertRoles along with this group's roles.
					rolesToFill.AddOrUpdate(foundUser.SID.ToLowerInvariant(), sid => ConvertRoles(rolesStringList), (sid, role) => ConvertRoles(rolesStringList, role));
					string logLine = string.Format("User SID: {0} - Roles: {1}", foundUser.SID.ToLowerInvariant(), rolesToFill[foundUser.SID.ToLowerInvariant()]);
					if (!logLinesWritten.Contains(logLine))
					{
						logLinesWritten.Add(logLine);
						WriteToLogFile(logLine, "PermissionCache");
					}
				}

				// The total is logged only when this group added at least one new user SID.
				if (oldUserCacheObjCount != rolesToFill.Count)
				{
					WriteToLogFile(string.Format("Total number of users roles so far: {0}", rolesToFill.Count), "PermissionCache");
				}

				List<ADItem> groups = foundMembers.Where(member => member.ObjectClasses.Contains(GetSId.ObjectClassType.Group)).ToList();
				foreach (ADItem group in groups)
				{
					// Users are handled before nested groups. Each subgroup is then walked
					// depth-first with the same visited list.
					AssignRolesToGroupMembers(group.SID, rolesStringList, ref rolesToFill, ref logLinesWritten, userManagement, alreadyIteratedMembers);
				}

				foundMembers.Clear();
				foundMembers = null;
			}
		}

		/// <summary>
		/// Escapes LDAP filter metacharacters as backslash plus hex code. The backslash is replaced
		/// first so the escapes added later are not escaped again. For example, "a*b" becomes
		/// "a\2ab". Null or empty input is returned unchanged.
		/// </summary>
		private static string EscapeLdapFilterValue(string value)
		{
			if (string.IsNullOrEmpty(value))
				return value;

			return value.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
		}

		public Roles GetUserRoles(string sid)
		{
			// A CompareExchange of 1 with 1 only reads the flag atomically, so the cache is
			// rebuilt whenever the flag is 1.
			if (Interlocked.CompareExchange(ref ResetUserRoleCache, 1, 1) == 1)
			{
				FillUserRoleCache(false);
			}

			// The key is lower-cased to match how the cache is filled. A null sid throws here, and
			// an unknown SID yields Roles.None.
			if (rolesCache.ContainsKey(sid.ToLowerInvariant()))
			{
				return rolesCache[sid.ToLowerInvariant()];
			}
			return Roles.None;
		}

		public bool GlobalIsNewVersion
		{
			get;
			set;
		}
		public Release GlobalLatestVersion
		{
			get;
			set;
		}
		[XmlRoot("Ms365GraphSyncState")]
		[Serializable]
		public class Ms365GraphSyncStateXml : Ms365GraphSyncStateBase
		{
			public string LastSuccessfulSyncUtc { get; set; }

			/// <summary>
			/// XmlSerializer needs this public parameterless constructor.
			/// </summary>
			public Ms365GraphSyncStateXml() { }
		}
		/// <summary>
		/// Static, so every instance of the helper shares one value, and it starts as null.
		/// </summary>
		private static DateTime? lastADSettingsModified = null;

		/// <summary>
		/// The local part takes runs of allowed characters separated by single dots. The domain is
		/// either a bracketed start of a dotted IPv4 address or word-character labels, with an
		/// optional closing bracket.
		/// </summary>
		static Regex EmailValregex = new Regex(@"^[a-zA-Z0-9!$'*+/\-_#%?^`&=~}{|]+(\.[a-zA-Z0-9!$'*+/\-_#%?^`&=~}{|]+)*@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([\w\--['&_\]]]+)(\.[\w\--['&_\]]]+)*))(\]?)$",
		RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);

		private int CurrentBuildNumber
		{
			get
			{
				// Parses the second element of the version information as an int. A non-numeric
				// value throws FormatException.
				return int.Parse(GetVersionInformation()[1]);
			}
		}
		private Uri GetVersionCheckUri()
		{
			string updatedUrl = string.Empty;
			try
			{
				using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
				using (RegistryKey subKey = hklm.OpenSubKey(SuiteRegistryPath + "\\StandardSchema\\CSEC\\Miscellaneous"))
				{
					// A missing key or value makes a call here throw NullReferenceException, which
					// the catch turns into the fixed fallback address.
					updatedUrl = subKey.GetValue("NewVersionCheck").ToString();
				}
			}
			catch (NullReferenceException nre)
			{
				updatedUrl = "http://updates.example/me/";
				Trace.WriteLine(string.Format("Exception in getting version {0}", nre));
			}
			return new Uri(updatedUrl);
		}
		public bool IsNewVersion(out Release latestRelease)
		{
			Trace.WriteLine("IsNewVersion() >>", logCategory);
			var versionChecker = new VersionChecker
			{
				UpdatesUri = GetVersionCheckUri(),
			};

			SharedSettingsObj sharedSettings = GetSharedSettingsInfo();

			// Credentials are set only when the proxy and its authentication are both enabled.
			if (sharedSettings.IsEnableProxy)
			{
				versionChecker.Proxy = new WebProxy(sharedSettings.ProxyServer, sharedSettings.ProxyPort);
				if (sharedSettings.IsEnableProxyAuthentication)
					versionChecker.Credentials = new NetworkCredential(sharedSettings.ProxyUsername, sharedSettings.ProxyPassword);
			}

			// The && short-circuits, so Build is compared only after a successful fetch. The
			// result is true only for a strictly higher build.
			var result = versionChecker.TryGetLatestRelease(out latestRelease) && latestRelease.Build > CurrentBuildNumber;
			Trace.WriteLine(string.Format("Is New Version? {0}", result), VersionCheckerKey);
			Trace.WriteLine("IsNewVersion() <<", logCategory);
			return result;
		}

		private static readonly string ProductUsageMinutesAppSettingName = "ProductUsageMinutes";
		private static readonly ILoggerEx Log = LogManager.GetLogger("RemotingHelperSmtpRelay");

		/// <summary>
		/// The fixed character buffers of 257 and 261 are marshalled inline in the native
		/// sequential layout. The caller is expected to set dwSize to the marshalled size of the
		/// struct.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		private struct RASENTRYNAME
		{
			public int dwSize;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)]
			public string szEntryName;
			public int dwFlags;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 261)]
			public string szPhonebook;
		}
	}
}
