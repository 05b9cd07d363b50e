/*
 * Static helpers shared by the quarantine web pages. They hold tables of search option keys, get
 * remote service proxies through RemotingActivator, check which user the signed-in person may act
 * for, and build HTML for page panels and coloured message bubbles. GetPageLicenseInfo and
 * GetLicenseWarnings fetch license state through IRemotingHelper and build each message from a
 * bubble start, a localized string and GetBubbleEnd. The only state is the static option arrays;
 * the properties return the arrays themselves, so a change made through one is seen by every later
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using ContentSecurity.ML.Quar;
using ContentSecurity.ML.QSS;
using MEC.Configuration.Base;
using MEC.ConfigurationServices;
using System.Resources;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Telerik.Web.UI;
using System.Web.Security;
using System.ComponentModel;
using MEC.Sid;
using MailEssentials.StringsProvider;

namespace MEC.Quarantine.UI
{
	/// <summary>
	/// Holds no instance state; every member is static.
	/// </summary>
	public class Common
	{
		private static string[] m_saSendRecpSearch = new string[] { "Any", "SendOrRecp", "Send", "Recp" };

		private static string[] m_saDateTimeSearch = new string[] { "AnyDateTime", "LastDay", "Last7Days", "Last30Days", "CustomDateRange" };

		/// <summary>
		/// The empty strings keep each later name at a fixed index, so "LD" sits at index 30.
		/// Adding or removing an entry shifts every later index.
		/// </summary>
		private static string[] m_saSpamFilterSearch = new string[] { "Any", "EMAILBL", "HC", "KC", "BA", "IPDNSBL", "SPF", "DH", "URIDNSBL", "NS", "PHISHURLBL", "SR", "GL", "AS", "PBL", "WL", "IPB", "", "", "", "", "", "", "", "", "", "", "", "", "", "LD" };

		/// <summary>
		/// Kept as strings; a caller that needs a number must parse the value.
		/// </summary>
		private static string[] m_saItemsPerPageValues = new string[] { "10", "25", "50", "100", "150", "200", "250" };

		internal static string[] SendRecpSearch
		{
			get {
				return m_saSendRecpSearch;
			}
		}

		internal static string[] DateTimeSearch
		{
			get
			{
				return m_saDateTimeSearch;
			}
		}

		internal static string[] SpamFilterSearch
		{
			get {
				return m_saSpamFilterSearch;
			}
		}
		
		internal static string[] ItemsPerPageValues
		{
			get {
				return m_saItemsPerPageValues;
			}
		}
		
		//--- Search Function List -------------------------------------------------------
		public static bool isSpecialFolderCase(string folderID)
		{
			// The match is exact and case-sensitive, so "Today" or " today" returns false.
			bool bResult = false;
			if (folderID == "today" || folderID == "yesterday" || folderID == "thisweek" || folderID == "allitems")
			{
				bResult = true;
			}
			else
			{
				bResult = false;
			}
			return bResult;
		}

		public static IRemotingHelper GetRemotingHelperInstance()
		{
			// Each factory creates a new RemotingActivator per call and casts what GetObject
			// returns to the requested type. The cast throws InvalidCastException if the object
			// does not implement that type.
			RemotingActivator objRemotingActivator = new RemotingActivator();
			IRemotingHelper objRemotingHelper = (IRemotingHelper)objRemotingActivator.GetObject(typeof(IRemotingHelper));
			return objRemotingHelper;
		}

		public static IQuarantineStore GetQuarantineStoreInstance()
		{
			RemotingActivator objRemotingActivator = new RemotingActivator();
			IQuarantineStore objQuarStore = (IQuarantineStore)objRemotingActivator.GetObject(typeof(IQuarantineStore));
			return objQuarStore;
		}

		public static IQuar GetQuarInstance()
		{
			RemotingActivator objRemotingActivator = new RemotingActivator();
			IQuar objQuar = (IQuar)objRemotingActivator.GetObject(typeof(IQuar));
			return objQuar;
		}

		public static ConfigurationService GetConfigurationServiceInstance()
		{
			RemotingActivator objRemotingActivator = new RemotingActivator();
			ConfigurationService objConfigurationService = (ConfigurationService)objRemotingActivator.GetObject(typeof(ConfigurationService));
			return objConfigurationService;
		}

		public static IRuleDb GetRuleDB()
		{
			RemotingActivator objRemotingActivator= new RemotingActivator();
			IRuleDb objRemoteRuleDb = (IRuleDb)objRemotingActivator.GetObject(typeof(IRuleDb));
			return objRemoteRuleDb;
		}

		private static void FileLog(string sMessage)
		{
			// Output goes under the "QuarWeb" category to whatever trace listeners are configured.
			Trace.WriteLine(sMessage, "QuarWeb");
		}


		#region GetUserEmailAddress
		/// <summary>
		/// This method will returns the user email addresses as a List of Stirng.
		/// </summary>
		/// <returns></returns>
		public static List<string> GetUserEmailAddresses(string username)
		{
			// There are three possible results: null for a null username, the list from
			// GetSId.GetUserEmails, or this empty list when that call throws. Callers must handle
			// null.
			List<string> EmailAddresses = new List<string>();
			try
			{
				// Logged before the null check, so a null username is logged as "Context User is:
				// ".
				FileLog("Context User is: " + username);

				if (username == null)
				{
					FileLog("Identity is not a windows identity");
					return null;
				}

				return GetSId.GetUserEmails(username);
			}
			catch (Exception ex)
			{
				FileLog("error: GetUserEmailAddresses" + ex);
			}
			return EmailAddresses;
		}

		#endregion

		/// <summary>
		/// Whether the signed-in user may act on the quarantined items of the user with this id
		/// (the uid of a digest report's link): an administrator for every user, anyone else only
		/// for an id of his own, his SID's or one of his addresses'.
		/// </summary>
		public static bool MayActForUser(IQuar quar, string userId)
		{
			// Either role grants access before any remote lookup is made.
			if (Helpers.WebHelper.IsUserInRole("QuarAdmin") || Helpers.WebHelper.IsUserInRole("FullConfigAdmin"))
			{
				return true;
			}
			string name = Helpers.WebHelper.GetContextUser().Identity.Name;
			// The user's SID is mapped to a quarantine user id. If the SID matches, the address
			// lookups are skipped.
			if (quar.GetUserId(GetSId.GetSID(name)) == userId)
			{
				return true;
			}
			// Exists stops at the first address whose id matches. For example, with addresses a
			// and b, where b maps to userId, GetUserId is called twice and the method returns
			// true.
			return GetUserEmailAddresses(name).Exists(address => quar.GetUserId(address) == userId);
		}
		
		public static string getTopContainerHeader(Page mp, string Title, string Icon)
		{
			// Opens a div and two tables and leaves the outer table cell open. The page content
			// goes inside that cell, and getLowContainerHeader must be written afterwards to close
			// the markup.
			string sHtml = "<DIV id=\"contentDIV\" style=\"WIDTH: 100%;\">";
			sHtml = sHtml + "<table class=\"paneltable\">";
			sHtml = sHtml + "<tr>";
			sHtml = sHtml + "<td class=\"paneltable_cell_item\">";

			sHtml = sHtml + "<table class=\"headertable\">";
			sHtml = sHtml + "<tr>";
			sHtml = sHtml + "<td class=\"headertable_cell_icon\">";
			sHtml = sHtml + "<IMG src=\"<%icon%>\">";
			sHtml = sHtml + "</td>";
			sHtml = sHtml + "<td class=\"headertable_cell_description\">";
			sHtml = sHtml + "<%Title%>";
			sHtml = sHtml + "</td>";
			sHtml = sHtml + "</tr>";
			sHtml = sHtml + "</table>";
			sHtml = sHtml + "<br>";
			
			
			sHtml = sHtml.Replace("<%Title%>",Title);
			// ResolveUrl turns an application-relative path such as "~/img/x.png" into a path the
			// browser can use.
			sHtml = sHtml.Replace("<%icon%>",mp.ResolveUrl(Icon));
			return sHtml;
		}
		public static string getLowContainerHeader()
		{
			// Closes, in order, the cell, row, table and div that getTopContainerHeader left open.
			return "</TD></TR></TABLE></DIV>";
		}
	
		/// <summary>
		/// Retrieves license information and sets the warning message appropriately
		/// </summary>
		/// <param name="message">The warning message pertaining to the license status</param>
		/// <param name="featureType">The feature for which license information is needed.</param>
		public static bool GetPageLicenseInfo(ref string message, FeatureType featureType,
                                              MEStringsProvider stringProvider)
		{
			try
			{
				// Starts as true, so any branch below that leaves it unchanged ends the method
				// with false. This covers the evaluation case and the remoting error case.
				bool isMustPreventAccess = true;
				message = "";
				IRemotingHelper objRemotingHelper = Common.GetRemotingHelperInstance();
				LicensingPageObj licensingInfoObj = null;
				bool isRemotingError = false;

				try
				{
					// If this call fails, licensingInfoObj stays null and only the isRemotingError
					// branch below can apply.
					licensingInfoObj = objRemotingHelper.GetLicensePageInfo();
				}
				catch (Exception ex)
				{
					FileLog("Error: " + ex);
					isRemotingError = true;//remoting error
				}

				bool isAccessPrevented = false;

				// Evaluation takes priority over every other check. The m0 message is set only for
				// a control-guard failure, but access is denied either way.
				if (licensingInfoObj != null && licensingInfoObj.IsWholeProductEvaluation)//evaluation case
				{
					if (licensingInfoObj.EmailSecurityStatus == EngineLicenseStatus.InvalidLicenseControlGuard)
                        message = GetErrorBubbleStart() +
                                  string.Format(stringProvider.GetString("LicenseMessage.m0"), "<a href='CallHome.aspx' target='_blank'>",
                                                "</a>" + GetBubbleEnd() + "<br/>");

				}
				else if (isRemotingError)//remoting error
				{
                    message = GetErrorBubbleStart() + stringProvider.GetString("LicenseMessage.m1") + GetBubbleEnd() + "<br/>";
				}
				else if (licensingInfoObj.IsGracePeriodExpired)//grace period expiry
				{
                    message = GetErrorBubbleStart() + string.Format(stringProvider.GetString("LicenseMessage.m3"), licensingInfoObj.NumberOfCurrentUsers) + GetBubbleEnd() + "<br/>";
					// Access is denied later, not here. The feature switch still runs first and
					// can return, or overwrite the message, before the isAccessPrevented check.
					isAccessPrevented = true;
					isMustPreventAccess = false;
				}
				else if (licensingInfoObj.IsNumberOfUsersExceeded)//number of users exceeded
				{
					// MinValue means no grace expiry date is known, so the m4.1 error without a
					// date is shown instead of the m4 warning.
					if (licensingInfoObj.GracePeriodExpiryDate != DateTime.MinValue)//this config file is set
					{
                        message = GetWarningBubbleStart() + string.Format(stringProvider.GetString("LicenseMessage.m4"),
                                                                          licensingInfoObj.GracePeriodExpiryDate.ToShortDateString(),
                                                                          licensingInfoObj.NumberOfCurrentUsers) + GetBubbleEnd()
                                  + "<br/>";
					}
					else
					{
                        message = GetErrorBubbleStart() + string.Format(stringProvider.GetString("LicenseMessage.m4.1"),
                                                                        licensingInfoObj.NumberOfCurrentUsers) + GetBubbleEnd() + "<br/>";
					}
					// Too many users only produces a message; access can still be allowed.
					isMustPreventAccess = false;
				}
				else if (!licensingInfoObj.IsSubscribed && !licensingInfoObj.IsSubscriptionPardoned)
				{
                    message = GetErrorBubbleStart() + stringProvider.GetString("LicenseMessage.m10") + GetBubbleEnd();
					isMustPreventAccess = true;
				}
				else
				{
					// Reached when subscribed or pardoned, with no message set yet.
					isMustPreventAccess = false;
				}

				if (isMustPreventAccess)
					return false;

				// The key is fetched but not used later in this method.
				string sLicenseKey = objRemotingHelper.GetLicenseKey();
				LicenseType licenseType = licensingInfoObj.LicenseType;

				switch (featureType)
				{
					case FeatureType.AntiSpamOnly:
					{
						// Whole-product licenses skip the anti-spam checks and go on to the
						// generic warnings at the end.
						if (licenseType == LicenseType.WholeProductPack || licenseType == LicenseType.WholeProductExpiringPack)
							break;

						bool isInvalidLicense = licensingInfoObj.AntiSpamStatus == EngineLicenseStatus.Invalid;
						bool isGCFailure = licensingInfoObj.AntiSpamStatus == EngineLicenseStatus.InvalidLicenseControlGuard;

						if (isGCFailure || isInvalidLicense)
						{
                            message = GetErrorBubbleStart() +
                                      string.Format("{0}<br/>", stringProvider.GetString("LicenseMessage.m5") + GetBubbleEnd());
							return false;
						}

						// Negative day counts are shown as 0. For example, -3 days left shows "0".
						// This return replaces any message set earlier, such as the users-exceeded
						// warning.
						int quarDaysLeft = licensingInfoObj.AntiSpamEvaluationDaysLeft;
						if (quarDaysLeft < 0)
							quarDaysLeft = 0;

                        message = GetWarningBubbleStart() +
                                  string.Format("{0}<br/>",
                                                string.Format(stringProvider.GetString("LicenseMessage.m7"), quarDaysLeft) +
                                                GetBubbleEnd());

						return true;
					}

				
				
					case FeatureType.EmailSecurityOnly:
					{
						// Only licenses outside the three listed types are checked here. Those
						// three break out of the switch without a message.
						if (licenseType != LicenseType.AntiSpamPack && licenseType != LicenseType.WholeProductPack && licenseType != LicenseType.WholeProductExpiringPack)
						{
							bool isInvalidLicense = licensingInfoObj.EmailSecurityStatus == EngineLicenseStatus.Invalid;
							bool isGCFailure = licensingInfoObj.EmailSecurityStatus == EngineLicenseStatus.InvalidLicenseControlGuard;

							if (isGCFailure || isInvalidLicense)
							{
                                message = GetErrorBubbleStart() +
                                          string.Format("{0}<br/>", stringProvider.GetString("LicenseMessage.m6") + GetBubbleEnd());
								return false;
							}

							int quarDaysLeft = licensingInfoObj.EmailSecurityEvaluationDaysLeft;
							if (quarDaysLeft < 0)
								quarDaysLeft = 0;

                            message = GetWarningBubbleStart() +
                                      string.Format("{0}<br/>", string.Format(stringProvider.GetString("LicenseMessage.m8"), quarDaysLeft) + GetBubbleEnd());

							return true;
						}
					}

					break;

					case FeatureType.Any:

					// This feature needs one of the three listed license types; any other type
					// denies access.
					if (licenseType != LicenseType.AntiSpamPack && licenseType != LicenseType.WholeProductPack && licenseType != LicenseType.WholeProductExpiringPack)
						return false;

					break;
				}
				
				// Reached only when the switch did not return. A grace-period expiry therefore
				// denies access here.
				if (isAccessPrevented)
					return false;

				// Extra warnings are added only when no earlier branch set a message, so at most
				// one bubble is shown.
				if (message == "")// we showed no license warnings as yet
                    message = GetLicenseWarnings(stringProvider);
			}
			catch (Exception ex)
			{
				FileLog("error: " + ex);
                // The exception text is appended inside the error bubble.
                message = GetErrorBubbleStart() + String.Format("{0}<br/>{1}", stringProvider.GetString("LicenseMessage.m1"), ex + GetBubbleEnd());
				return false; //in case of exception prevent access
			}

			// True means the page may be shown; a non-empty message is displayed alongside it.
			return true; //the caller will use the message variable to show the message as appropriate
		}

		/// <summary>
		/// Gets the license warnings.
		/// </summary>
		/// <param name="stringsProvider">String provider.</param>
		/// <returns>License warnings.</returns>
		public static string GetLicenseWarnings(MEStringsProvider stringsProvider)
		{
			// Makes its own remote calls and has no try/catch. When called from
			// GetPageLicenseInfo, a failure here is caught by that method's outer catch.
			IRemotingHelper remoteHelper = GetRemotingHelperInstance();
			string message = "";

			LicensingPageObj licPageObj = remoteHelper.GetLicensePageInfo();

			// The first matching branch wins. If none matches, the empty string is returned.
			if (licPageObj.IsWholeProductEvaluation && licPageObj.EmailSecurityStatus == EngineLicenseStatus.EvaluationExpired && licPageObj.EmailSecurityEvaluationDaysLeft <= 5)
			{
				string buyAddress = remoteHelper.GetBuyWebAddress();
                message = GetWarningBubbleStart() + string.Format(stringsProvider.GetString("LicenseMessage.m9"),
                                                                  licPageObj.EmailSecurityEvaluationDaysLeft, buyAddress) +
                          GetBubbleEnd();
			}
			else if (licPageObj.IsSubscribed && licPageObj.SubscriptionDaysLeft <= 30 && !licPageObj.IsWholeProductEvaluation)//case: show critical message
			{
			    message = GetErrorBubbleStart() +
                          string.Format(stringsProvider.GetString("LicenseMessage.m11"), licPageObj.SubscriptionDaysLeft) +
			              GetBubbleEnd();
			}
			else if (!licPageObj.IsSubscribed && licPageObj.IsSubscriptionPardoned)
			{
                message = GetErrorBubbleStart() +
                          string.Format(stringsProvider.GetString("LicenseMessage.m12"), licPageObj.SubscriptionPardonDaysLeft) +
                          GetBubbleEnd();
			}
			else if (!licPageObj.IsSubscribed && !licPageObj.IsSubscriptionPardoned)
			{
			    message = GetErrorBubbleStart() + stringsProvider.GetString("LicenseMessage.m10") + GetBubbleEnd();
			}
            
			return message;
		}

		/// <summary>
		/// Gets the html string needed to display a message inside an error bubble.
		/// </summary>
		/// <returns>The html string.</returns>
		public static string GetErrorBubbleStart()
		{
			// Opens a div that GetBubbleEnd must close. All three bubble starts use the same
			// element id.
			return "<div id='bubble' style='border:2px solid #b20000;padding:10px 40px;background:#ff0000;border-radius:5px;color:white;'>";
		}

		/// <summary>
		/// Gets the html string needed to display a message inside a warning bubble.
		/// </summary>
		/// <returns>The html string.</returns>
		public static string GetWarningBubbleStart()
		{
			return "<div id='bubble' style='border:2px solid #b56300;padding:10px 40px;background:#ff8c00;border-radius:5px;color:black'>";
		}

		/// <summary>
		/// Gets the html string needed to display a message inside an information bubble.
		/// </summary>
		/// <returns>The html string.</returns>
		public static string GetInfoBubbleStart()
		{
			return "<div id='bubble' style='border:2px solid #75AAFF;padding:10px 40px;background:#99DBFF;border-radius:5px;color:black'>";
		}

		/// <summary>
		/// Gets the html end string.
		/// </summary>
		/// <returns>The html string.</returns>
		public static string GetBubbleEnd()
		{
			return "</div>";
		}

		/// <summary>
		/// Determines whether the specified plugin group is enabled.
		/// </summary>
		/// <param name="plugin">Plugin group.</param>
		/// <returns>
		/// 	<c>true</c> the group is enabled; otherwise <c>false</c>.
		/// </returns>
		public static bool IsPluginGroupEnabled(GroupedPlugin plugin)
		{
			// Holds the plugin id key first, then is reused for the plugin group id read from the
			// membership record.
			string sKey = "";
			bool bResult = false;
			try
			{
				switch (plugin)
				{
					case GroupedPlugin.SpamSubject:
						sKey = "<20>"; //pluginid of Spam Subject.
						break;

					case GroupedPlugin.Blacklist:
						sKey = "<1>";
						break;

					// Both whitelist entries map to the same plugin id.
					case GroupedPlugin.WhitelistIntegrationUtility:
					case GroupedPlugin.WhiteList:
						sKey = "<2>";
						break;

					case GroupedPlugin.Virus:
						sKey = "<4>";//pluginid of virus.
						break;

					case GroupedPlugin.Spam:
						sKey = "<15>";//pluginid of Dyna.
						break;

					case GroupedPlugin.AttachmentControl:
						sKey = "<11>";//pluginid of attachment control.
						break;

					case GroupedPlugin.ContentFilter:
						sKey = "<13>";//pluginid of content filter.
						break;

					case GroupedPlugin.Extensions:
						sKey = "<6>";//pluginid of extensions.
						break;

					// Anti-spam is answered from the scanning groups info and skips the two
					// configuration reads below.
					case GroupedPlugin.AntiSpam:
						IRemotingHelper objRemotingHelper = Common.GetRemotingHelperInstance();
						ScanningGroupsManagerObj sggManager = new ScanningGroupsManagerObj();
						
						objRemotingHelper.GetScanningGroupsInfo(ref sggManager);
						return sggManager.IsAntiSpamEnabled;

					// Groups without a mapping count as disabled.
					default:
						return false;
				}
				//Firstly, find out the PluginGroupID
				ConfigurationService objConfigurationService = Common.GetConfigurationServiceInstance();
				// A two-step lookup: the membership record gives PLUGINGROUPID, whose plugingroups
				// record holds ENABLED.
				IRule ruleReader = objConfigurationService.Read("Rule://plugingroupmembership/" + sKey);
				sKey = Convert.ToString(ruleReader.GetValue("PLUGINGROUPID"));
				IRule ruleReader1 = objConfigurationService.Read("Rule://plugingroups/" + sKey);
				bResult = Convert.ToBoolean(ruleReader1.GetValue("ENABLED"));

				ruleReader.Close();
				ruleReader1.Close();
			}
			catch (Exception ex)
			{
				// Any failure, including a missing record, is logged and the method returns false.
				FileLog("IsPluginGroupEnabled - " + ex);
			}
			return bResult;
		}

		/// <summary>
		/// Gets the feature not enabled message.
		/// </summary>
		/// <param name="stringsProvider">String provider.</param>
		/// <returns>Feature message.</returns>
		public static string GetFeatureNotEnabledMessage(MEStringsProvider stringsProvider)
		{
            // The localized string takes the link's opening tag as {0} and its closing tag as {1},
            // so the text between them becomes a link to general.aspx.
            return GetErrorBubbleStart() + string.Format(stringsProvider.GetString("featureNotEnabled"),
                "<a href='general.aspx'>", "</a>") + GetBubbleEnd();
		}
	}
}
