/*
 * Builds the data behind dashboard email charts and engine update panels, and saves templates and
 * antivirus rules. For email stats, GetEmailStatsAllDates first creates evenly spaced time points
 * and a matching entry in each category list. PopulateEmailStats then reads Firebird rows, shifts
 * each row's time with RoundRetrievedScanDate, finds its point with GetDateIndex and adds the
 * counts through FillEmailStats. For antivirus engines, GetVSEngineUpdates builds one status
 * object per engine from autoupdate rules, keyed "avx", "avira" and "sophos". When licensed it
 * overlays live states from the poll table, then orders the engines by the plugin priority list.
 * GetASEngineUpdates reads three anti-spam update records over one OleDb connection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Diagnostics;
using System.IO;
using FirebirdSql.Data.FirebirdClient;
using LANDETRO.Common.AutoUpdate.Base;
using MailEssentials.Utilities;
using ML.Remoting;
using MEC.Configuration.Base;
using MEC.Configuration.Model;
using MEC.ConfigurationServices;

namespace MEC.Configuration
{
	public partial class RemotingHelper : MarshalByRefObject, IRemotingComponent, IRemotingHelper
	{
		#region Utility Methods

		/// <summary>
		/// Moves a row's time onto the point GetEmailStatsAllDates made for it. For DAILY and
		/// EVERY_HOUR it adds one hour, so a 10:00 row matches the 11:00 point. For WEEKELY it adds
		/// one day. An unknown rate is logged and the date is returned unchanged.
		/// </summary>
		DateTime RoundRetrievedScanDate(REFRESH refreshRate, DateTime date)
		{
			CheckNullArgument(date, nameof(date));

			switch (refreshRate)
			{
				case REFRESH.DAILY:
				case REFRESH.EVERY_HOUR:
					date = date.AddHours(1);
					break;
				case REFRESH.EVERY_2_HOURS:
					int total_hours;
					// Odd hours round down to the even hour that starts their two-hour slot.
					if (date.Hour % 2 != 0)
					{
						total_hours = date.Hour - 1;
					}
					else
					{
						total_hours = date.Hour;
					}
					// Subtracting the hour goes back to hour 0 of the same day but keeps minutes
					// and seconds. For 13:25 this gives 00:25, then 12:25, then 14:25.
					// GetDateIndex compares only day and hour, so the minutes do not matter. A
					// 22:xx row lands on 00:xx of the next day.
					DateTime tmp = date.AddHours(-date.Hour);
					tmp = tmp.AddHours(total_hours);
					date = tmp.AddHours(2);
					break;
				case REFRESH.WEEKELY:
					date = date.AddDays(1);
					break;
				default:
					Trace.TraceError("Unknown value in refreshRate: " + refreshRate);
					break;
			}

			return date;
		}

		/// <summary>
		/// Scans allDates from the start and stops at the first match. dateIndex is incremented
		/// before each test, so on success it is that match's position. On failure it is Count - 1,
		/// or -1 for an empty list. Month and year are never compared, so the first point with the
		/// same day of month, and hour where relevant, wins.
		/// </summary>
		bool GetDateIndex(List<DateTime> allDates, REFRESH refreshRate, DateTime date,
			out int dateIndex)
		{
			CheckNullArgument(allDates, nameof(allDates));
			CheckNullArgument(date, nameof(date));

			dateIndex = -1;

			bool found = false;
			foreach (DateTime d in allDates)
			{
				++dateIndex;

				// we have day & hour for DAILY, EVERY_HOUR & EVERY_2_HOURS
				// we have just day for WEEKELY
				switch (refreshRate)
				{
					case REFRESH.DAILY:
					case REFRESH.EVERY_HOUR:
					case REFRESH.EVERY_2_HOURS:
						if ((d.Day == date.Day) && (d.Hour == date.Hour))
						{
							found = true;
						}
						break;
					case REFRESH.WEEKELY:
						if (d.Day == date.Day)
						{
							found = true;
						}
						break;
					default:
						Trace.TraceError("Unknown value in refreshRate: " + refreshRate);
						break;
				}

				if (found == true)
					break;
			}

			return found;
		}

		/// <summary>
		/// Creates emailStatsModel.Points dates starting at MinimumDate. The step is one hour for
		/// DAILY and EVERY_HOUR, two hours for EVERY_2_HOURS and one day for WEEKELY. For example,
		/// MinimumDate 08:00 with 3 points at EVERY_2_HOURS gives 08:00, 10:00 and 12:00. With an
		/// unknown rate every point is DateTime.MinValue.
		/// </summary>
		List<DateTime> GetEmailStatsAllDates(DashboardEmailStatsObj emailStats,
			EmailStatsModel emailStatsModel,
			REFRESH refreshRate)
		{
			CheckNullArgument(emailStats, nameof(emailStats));
			CheckNullArgument(emailStatsModel, nameof(emailStatsModel));

			List<DateTime> allDates = new List<DateTime>();
			for (int i = 0; i < emailStatsModel.Points; ++i)
			{
				DateTime currentDate = DateTime.MinValue;
				switch (refreshRate)
				{
					case REFRESH.DAILY:
					case REFRESH.EVERY_HOUR:
						currentDate = emailStatsModel.MinimumDate.AddHours(i);
						break;
					case REFRESH.EVERY_2_HOURS:
						currentDate = emailStatsModel.MinimumDate.AddHours(i * 2);
						break;
					case REFRESH.WEEKELY:
						currentDate = emailStatsModel.MinimumDate.AddDays(i);
						break;
					default:
						Trace.TraceError("Unknown value in refreshRate: " + refreshRate);
						break;
				}

				// One entry per date is appended to each of the five category lists, so index i in
				// each list matches allDates[i]. This only holds if the lists start empty;
				// FillEmailStats relies on it.
				emailStats.ContentFilteringPoints.Add(new DashboardEmailCategoryStatsObj(currentDate));
				emailStats.LegitimatePoints.Add(new DashboardEmailCategoryStatsObj(currentDate));
				emailStats.MalwarePoints.Add(new DashboardEmailCategoryStatsObj(currentDate));
				emailStats.ProcessedPoints.Add(new DashboardEmailCategoryStatsObj(currentDate));
				emailStats.SpamPoints.Add(new DashboardEmailCategoryStatsObj(currentDate));

				allDates.Add(currentDate);
			}

			return allDates;
		}

		/// <summary>
		/// Adds one row's counts to the point at dateIndex, so several rows that map to the same
		/// point add up. Failed is kept as a single total rather than per point. dateIndex must be
		/// valid in all five lists, or the indexer throws ArgumentOutOfRangeException.
		/// </summary>
		void FillEmailStats(DashboardEmailStatsObj emailStats, int dateIndex,
			EmailDetailCountResult countResult)
		{
			CheckNullArgument(emailStats, nameof(emailStats));
			CheckNullArgument(countResult, nameof(countResult));

			emailStats.LegitimatePoints[dateIndex].Count += countResult.Legitimate;
			emailStats.ProcessedPoints[dateIndex].Count += countResult.Processed;
			emailStats.ContentFilteringPoints[dateIndex].Count += countResult.Content;
			emailStats.SpamPoints[dateIndex].Count += countResult.Spam;
			emailStats.FailedCount += countResult.Failed;
			emailStats.MalwarePoints[dateIndex].Count += countResult.Malware;
		}

		/// <summary>
		/// Opens its own Firebird connection and runs sql as plain text. The query must return an
		/// Hour column, or a Day column for WEEKELY, plus Legitimate_Count, Failed_Count,
		/// Content_Count, Malware_Count and Spam_Count. allDates must come from
		/// GetEmailStatsAllDates on the same emailStats so the indices line up. Rows whose shifted
		/// date matches no point are dropped.
		/// </summary>
		void PopulateEmailStats(DashboardEmailStatsObj emailStats, string sql,
			REFRESH refreshRate, List<DateTime> allDates)
		{
			CheckNullArgument(emailStats, nameof(emailStats));
			CheckNullArgument(sql, nameof(sql));
			CheckNullArgument(allDates, nameof(allDates));

			using (IDbConnection conn = new FbConnection(FBConnString))
			{
				conn.Open();
				using (IDbCommand cmd = conn.CreateCommand())
				{
					cmd.CommandText = sql;
					cmd.CommandType = CommandType.Text;
					using (IDataReader reader = cmd.ExecuteReader())
					{
						while (reader.Read())
						{
							// With an unknown rate the row keeps the default DateTime before it is
							// shifted and matched.
							DateTime retrievedScanDate = new DateTime();
							switch (refreshRate)
							{
								case REFRESH.DAILY:
								case REFRESH.EVERY_HOUR:
								case REFRESH.EVERY_2_HOURS:
									retrievedScanDate = TryParseDateTime(reader["Hour"].ToString());
									break;
								case REFRESH.WEEKELY:
									retrievedScanDate = TryParseDateTime(reader["Day"].ToString());
									break;
								default:
									Trace.TraceError("Unknown value in refreshRate: " + refreshRate);
									break;
							}

							EmailDetailCountResult countResult = new EmailDetailCountResult
							{
								Legitimate = TryParseInt(reader["Legitimate_Count"].ToString()),
								Failed = TryParseInt(reader["Failed_Count"].ToString()),
								Content = TryParseInt(reader["Content_Count"].ToString()),
								Malware = TryParseInt(reader["Malware_Count"].ToString()),
								Spam = TryParseInt(reader["Spam_Count"].ToString())
							};

							retrievedScanDate = RoundRetrievedScanDate(refreshRate, retrievedScanDate);
							int dateIndex;
							bool foundDate = GetDateIndex(allDates, refreshRate, retrievedScanDate,
								out dateIndex);
							if (foundDate)
							{
								FillEmailStats(emailStats, dateIndex, countResult);
							}
						}
					}
				}
			}
		}
		#endregion Utility Methods

		#region GetVSEngineUpdates

		/// <summary>
		/// Builds the ordered antivirus engine list. The license and configuration services are
		/// packed into a GetUpdateModel that every per-engine builder reads. vsUpdates is only
		/// reassigned at the last step, so any exception logged below returns an empty list.
		/// </summary>
		public List<EngineUpdatesObj> GetVSEngineUpdates()
		{
			List<EngineUpdatesObj> vsUpdates = new List<EngineUpdatesObj>();

			try
			{
				ILicensingService licensingService =
					_licensingServiceFactory.GetLicenseService(globalProductId,
					GetLicenseKey());
				ConfigurationService configurationService =
					ConfigurationService.CreateInstance();

				Hashtable hashTable = GetHashTablePollComponentsStatus();

				// Only the anti-malware license flag decides licensing here.
				bool isLicensed = !licensingService.IsAntiMalwareUnlicensed;
				// The starting status is UnLicensed even when licensed. UpdateStatuses replaces it
				// only for engines that have an entry in the poll table.
				UpdateStatusMessage defaultStatus = UpdateStatusMessage.UnLicensed;
				LicensingStatus defaultLicense = LicensingStatus.Invalid;
				if (isLicensed)
				{
					defaultLicense = LicensingStatus.Valid;
				}

				GetUpdateModel model = new GetUpdateModel(configurationService,
					licensingService, isLicensed, defaultStatus, defaultLicense);
				Dictionary<string, EngineUpdatesObj> updateDictionary =
					GetUpdateDictinary(model);

				if (isLicensed)
				{
					UpdateStatuses(hashTable, updateDictionary);
				}

				ArrayList priorityList = GetPriorityList(configurationService);

				vsUpdates = GetEngineUpdates(configurationService, priorityList,
					updateDictionary);
			}
			catch (Exception e)
			{
				Trace.WriteLine("Error: GetVSEngineUpdates - " + e, logCategory);
			}

			return vsUpdates;
		}

		/// <summary>
		/// Parses LASTUPDATE as "month/day/year hour:minute:second". The text is split on '/', the
		/// third part is split on a space into year and time, and the time is split on ':'. Extra
		/// tokens are ignored. If the time part is missing, hour, minute and second stay -1 and the
		/// DateTime constructor throws ArgumentOutOfRangeException to the caller. A null or
		/// whitespace value leaves LastUpdate untouched.
		/// </summary>
		private static void SetLastUpdate(IRule vsUpdateRule, EngineUpdatesObj updateObject)
		{
			CheckNullArgument(vsUpdateRule, "vsUpdateRule");
			CheckNullArgument(updateObject, "updateObject");

			object lastUpdateObj = vsUpdateRule.GetValue("LASTUPDATE");
			if (lastUpdateObj == null) return;
			string lastUpdate = lastUpdateObj.ToString();

			if (!string.IsNullOrWhiteSpace(lastUpdate))
			{
				string[] dates = lastUpdate.Split('/');
				int day = -1;
				int month = -1;
				int year = -1;

				int minute = -1;
				int hour = -1;
				int second = -1;

				foreach (string date in dates)
				{
					if (month == -1)
						month = TryParseInt(date);
					else if (day == -1)
						day = TryParseInt(date);
					else if (year == -1)
					{
						string[] yearandtime = date.Split(' ');
						foreach (string yt in yearandtime)
						{
							if (year == -1)
								year = TryParseInt(yt);
							else
							{
								string[] h_m_s = yt.Split(':');

								foreach (string hms in h_m_s)
								{
									if (hour == -1)
										hour = TryParseInt(hms);
									else if (minute == -1)
										minute = TryParseInt(hms);
									else if (second == -1)
										second = TryParseInt(hms);
								}
							}
						}
					}
				}
				updateObject.LastUpdate = new DateTime(year, month, day, hour, minute, second);
			}
		}

		/// <summary>
		/// Returns the live update status of one engine. The key is trimmed, upper-cased and
		/// compared case-insensitively with each trimmed poll table key. It returns UnLicensed when
		/// the table is null or no key matches. If several keys match, the last one wins. Errors
		/// inside the try, such as a value that is not an ENGINESTATE, are logged and the mapping
		/// of Failed is returned.
		/// </summary>
		public UpdateStatusMessage GetVSEngineUpdates(string key)
		{
			CheckNullArgument(key, "key");
			// The key check and normalisation happen before the try, so their exceptions reach the
			// caller.
			key = key.ToUpper().Trim();
			WriteToLogFile(string.Format("GetVSEngineUpdates({0})", key));

			try
			{
				UpdateStatusMessage updateStatus = UpdateStatusMessage.UnLicensed;
				Hashtable hashTable = GetHashTablePollComponentsStatus();

				if (hashTable == null)
				{
					WriteToLogFile("hashTable is null");
					return updateStatus;
				}

				foreach (DictionaryEntry entry in hashTable)
				{
					if (string.Equals(entry.Key.ToString().Trim(), key, StringComparison.InvariantCultureIgnoreCase))
					{
						ENGINESTATE engineState = (ENGINESTATE)entry.Value;
						updateStatus = ConvertUpdateStatusConstToEnum(engineState.updatestate);
					}
				}

				return updateStatus;
			}
			catch (Exception ex)
			{
				WriteToLogFile("error: GetVSEngineUpdates(string key): " + ex);
			}

			return ConvertUpdateStatusConstToEnum(UPDATESTATE.Failed);
		}

		#endregion GetVSEngineUpdates

		#region GetASEngineUpdates

		/// <summary>
		/// The license service is fetched outside the try, so its failures reach the caller. The
		/// list is built in the order SpamRazer, AntiPhishing, Bayesian, all using one open
		/// connection. If one builder throws, only the entries added before it are returned.
		/// </summary>
		public List<EngineUpdatesObj> GetASEngineUpdates()
		{
			ILicensingService licensingService =
				_licensingServiceFactory.GetLicenseService(globalProductId, GetLicenseKey());

			List<EngineUpdatesObj> asUpdates = new List<EngineUpdatesObj>();

			string connectionString = GetMEConfigConnString();
			using (OleDbConnection connection = new OleDbConnection(connectionString))
			{
				try
				{
					connection.Open();

					GetLicensePageInfo();

					// The anti-spam license flag, not the anti-malware one, decides licensing
					// here.
					bool isLicensed = !licensingService.IsAntiSpamUnlicensed;

					EngineUpdatesObj spamRazerUpdate = GetSpamRazerUpdate(connection, isLicensed);
					asUpdates.Add(spamRazerUpdate);

					EngineUpdatesObj antiPhishingUpdate = GetAntiPhishingUpdate(connection, isLicensed);
					asUpdates.Add(antiPhishingUpdate);

					EngineUpdatesObj bayesianUpdate =
						GetBayesianUpdate(connection, isLicensed);
					asUpdates.Add(bayesianUpdate);
				}
				catch (Exception e)
				{
					Trace.WriteLine("Error: GetASEngineUpdates() - " + e, logCategory);
				}
				finally
				{
					connection.Close();
				}
			}

			return asUpdates;
		}

		private EngineUpdatesObj GetAviraUpdate(GetUpdateModel model)
		{
			CheckNullArgument(model, nameof(model));
			CheckNullArgument(model.ConfigurationService, "ConfigurationService");
			CheckNullArgument(model.LicensingService, "LicensingService");

			EngineUpdatesObj aviraUpdate = new EngineUpdatesObj()
			{
				Engine = EngineEnum.Avira,
				Status = model.DefaultStatus,
				Logo = "<img src='../../Img/tree_av_avira.gif' />",
				License = model.DefaultLicense
			};

			IRule vsUpdateRule = model.ConfigurationService.Read(string.Format("{0}{1}{2}{3}", "Rule://",
				"autoupdate", "/", "Avira"));
			CheckNullArgument(vsUpdateRule, "vsUpdateRule");
			SetLastUpdate(vsUpdateRule, aviraUpdate);
			vsUpdateRule.Close();

			if (model.IsLicensed)
			{
				LicensingObj licensing = new LicensingObj() { LicenseKey = GetLicenseKey() };

				IRule aviraFlagRule = model.ConfigurationService.Read(string.Format("{0}{1}{2}{3}",
					"Rule://", "autoupdate", "/", "Avira"));
				CheckNullArgument(aviraFlagRule, "flagRule");
				// GetValue("FLAGS") is dereferenced directly, so a missing value throws here.
				licensing.EngineFlag = TryParseInt(aviraFlagRule.GetValue("FLAGS").ToString());
				licensing.ComponentId = "avira";
				aviraFlagRule.Close();

				bool isLicensed = !model.LicensingService.IsAntiMalwareUnlicensed && AviraEnabled();
				if (!isLicensed)
				{
					aviraUpdate.License = LicensingStatus.Invalid;
				}

				aviraUpdate.IsEnabled = isLicensed;
			}

			return aviraUpdate;
		}

		/// <summary>
		/// Maps the "auantiphish2" record's last result. Valid gives LastAttempt_Valid,
		/// NoConnection or Invalid gives the maintenance-renewal status, and any other result gives
		/// UnLicensed. An update in progress overrides all of these with Updating. License follows
		/// isLicensed alone, independent of Status.
		/// </summary>
		private EngineUpdatesObj GetAntiPhishingUpdate(OleDbConnection connection, bool isLicensed)
		{
			CheckNullArgument(connection, "connection");

			GenericUpdatesObj genericUpdates = GetUpdates("auantiphish2", connection);

			EngineUpdatesObj antiPhishingUpdate = new EngineUpdatesObj
			{
				Engine = EngineEnum.AntiPhishing
			};

			CheckNullArgument(genericUpdates, "genericUpdates");

			switch (genericUpdates.LastAttemptResult)
			{
				case AttempResult.Valid:
					antiPhishingUpdate.Status = UpdateStatusMessage.LastAttempt_Valid;
					break;
				case AttempResult.NoConnection:
				case AttempResult.Invalid:
					antiPhishingUpdate.Status = UpdateStatusMessage.Purchase_or_Renew_LANDETROSoftwareMaintenance;
					break;
				default:
					antiPhishingUpdate.Status = UpdateStatusMessage.UnLicensed;
					break;
			}

			if (APUPDHLP_IsUpdateInProgress())
			{
				antiPhishingUpdate.Status = UpdateStatusMessage.Updating;
			}

			antiPhishingUpdate.License = isLicensed ? LicensingStatus.Valid : LicensingStatus.Invalid;
			antiPhishingUpdate.Logo = "<img src='../../Img/tree_phishing.gif' />";
			antiPhishingUpdate.LastUpdate = genericUpdates.LastAttempt;

			return antiPhishingUpdate;
		}

		/// <summary>
		/// Same mapping as GetAntiPhishingUpdate, but for the "spamscore" record, with
		/// IsUpdateInProgress deciding the Updating override.
		/// </summary>
		private EngineUpdatesObj GetSpamRazerUpdate(OleDbConnection connection, bool isLicensed)
		{
			CheckNullArgument(connection, "connection");

			GenericUpdatesObj genericUpdates = GetUpdates("spamscore", connection);

			EngineUpdatesObj spamRazerUpdate = new EngineUpdatesObj
			{
				Engine = EngineEnum.SpamRazer
			};

			CheckNullArgument(genericUpdates, "genericUpdates");

			switch (genericUpdates.LastAttemptResult)
			{
				case AttempResult.Valid:
					spamRazerUpdate.Status = UpdateStatusMessage.LastAttempt_Valid;
					break;
				case AttempResult.NoConnection:
				case AttempResult.Invalid:
					spamRazerUpdate.Status = UpdateStatusMessage.Purchase_or_Renew_LANDETROSoftwareMaintenance;
					break;
				default:
					spamRazerUpdate.Status = UpdateStatusMessage.UnLicensed;
					break;
			}

			if (IsUpdateInProgress())
			{
				spamRazerUpdate.Status = UpdateStatusMessage.Updating;
			}

			spamRazerUpdate.License = isLicensed ? LicensingStatus.Valid : LicensingStatus.Invalid;
			spamRazerUpdate.Logo = "<img src='../../Img/tree_spamrazer.gif' />";
			spamRazerUpdate.LastUpdate = genericUpdates.LastAttempt;

			return spamRazerUpdate;
		}

		/// <summary>
		/// Same mapping as GetAntiPhishingUpdate, but for the "bayesian" record, with
		/// BAYUPDHLP_IsUpdateInProgress deciding the Updating override.
		/// </summary>
		private EngineUpdatesObj GetBayesianUpdate(OleDbConnection connection, bool isLicensed)
		{
			CheckNullArgument(connection, "connection");

			GenericUpdatesObj genericUpdates = GetUpdates("bayesian", connection);

			EngineUpdatesObj bayesianUpdate = new EngineUpdatesObj
			{
				Engine = EngineEnum.Bayesian
			};

			CheckNullArgument(genericUpdates, "genericUpdates");

			switch (genericUpdates.LastAttemptResult)
			{
				case AttempResult.Valid:
					bayesianUpdate.Status = UpdateStatusMessage.LastAttempt_Valid;
					break;
				case AttempResult.NoConnection:
				case AttempResult.Invalid:
					bayesianUpdate.Status = UpdateStatusMessage.Purchase_or_Renew_LANDETROSoftwareMaintenance;
					break;
				default:
					bayesianUpdate.Status = UpdateStatusMessage.UnLicensed;
					break;
			}

			if (BAYUPDHLP_IsUpdateInProgress())
			{
				bayesianUpdate.Status = UpdateStatusMessage.Updating;
			}

			bayesianUpdate.License = isLicensed ? LicensingStatus.Valid : LicensingStatus.Invalid;
			bayesianUpdate.Logo = "<img src='../../Img/tree_bayesian.gif' />";
			bayesianUpdate.LastUpdate = genericUpdates.LastAttempt;

			return bayesianUpdate;
		}

		private EngineUpdatesObj GetSophosUpdate(GetUpdateModel model)
		{
			CheckNullArgument(model, "model");
			CheckNullArgument(model.ConfigurationService, "ConfigurationService");
			CheckNullArgument(model.LicensingService, "LicensingService");

			EngineUpdatesObj sophosUpdate = new EngineUpdatesObj()
			{
				Engine = EngineEnum.Sophos,
				Status = model.DefaultStatus,
				Logo = "<img src='../../Img/tree_av_sophos.gif' />",
				License = model.DefaultLicense
			};

			IRule vsUpdateRule = model.ConfigurationService.Read(string.Format("{0}{1}{2}{3}", "Rule://",
				"autoupdate", "/", "sophos"));
			CheckNullArgument(vsUpdateRule, "vsUpdateRule");
			SetLastUpdate(vsUpdateRule, sophosUpdate);
			vsUpdateRule.Close();

			if (model.IsLicensed)
			{
				LicensingObj licensing = new LicensingObj() { LicenseKey = GetLicenseKey() };

				IRule sophosFlagRule = model.ConfigurationService.Read(string.Format("{0}{1}{2}Sophos",
					"Rule://", "autoupdate", "/"));
				CheckNullArgument(sophosFlagRule, "flagRule");
				licensing.EngineFlag = TryParseInt(sophosFlagRule.GetValue("FLAGS").ToString());
				licensing.ComponentId = "sophos";
				sophosFlagRule.Close();

				bool isLicensed = !model.LicensingService.IsAntiMalwareUnlicensed && SophosEnabled();
				if (!isLicensed)
				{
					sophosUpdate.License = LicensingStatus.Invalid;
				}

				sophosUpdate.IsEnabled = isLicensed;
			}

			return sophosUpdate;
		}

		/// <summary>
		/// Same steps as GetAviraUpdate, using the "AVX" autoupdate rule and BitDefenderEnabled().
		/// The result is stored under the key "avx".
		/// </summary>
		private EngineUpdatesObj GetBitDefenderUpdate(GetUpdateModel model)
		{
			CheckNullArgument(model, "model");
			CheckNullArgument(model.ConfigurationService, "ConfigurationService");
			CheckNullArgument(model.LicensingService, "LicensingService");

			EngineUpdatesObj bitDefenderUpdate = new EngineUpdatesObj()
			{
				Engine = EngineEnum.BitDefender,
				Status = model.DefaultStatus,
				Logo = "<img src='../../Img/tree_av_bitdefender.gif' />",
				License = model.DefaultLicense
			};

			IRule vsUpdateRule = model.ConfigurationService.Read(string.Format("{0}{1}{2}{3}",
				"Rule://", "autoupdate", "/", "AVX"));
			CheckNullArgument(vsUpdateRule, "vsUpdateRule");
			SetLastUpdate(vsUpdateRule, bitDefenderUpdate);
			vsUpdateRule.Close();

			if (model.IsLicensed)
			{
				LicensingObj licensing = new LicensingObj() { LicenseKey = GetLicenseKey() };

				IRule bitdefenderFlagRule = model.ConfigurationService.Read(string.Format(
					"{0}{1}{2}{3}", "Rule://", "autoupdate", "/", "AVX"));
				CheckNullArgument(bitdefenderFlagRule, "flagRule");
				licensing.EngineFlag = TryParseInt(bitdefenderFlagRule.GetValue("FLAGS").ToString());
				licensing.ComponentId = "avx";
				bitdefenderFlagRule.Close();

				bool isLicensed = !model.LicensingService.IsAntiMalwareUnlicensed && BitDefenderEnabled();
				if (!isLicensed)
				{
					bitDefenderUpdate.License = LicensingStatus.Invalid;
				}

				bitDefenderUpdate.IsEnabled = isLicensed;
			}

			return bitDefenderUpdate;
		}

		/// <summary>
		/// The keys are lower case because GetEngineUpdates and UpdateStatuses lower-case the names
		/// they look up. If any one builder throws, no dictionary is returned.
		/// </summary>
		private Dictionary<string, EngineUpdatesObj> GetUpdateDictinary(GetUpdateModel model)
		{
			CheckNullArgument(model, nameof(model));

			EngineUpdatesObj bitDefenderUpdate = GetBitDefenderUpdate(model);
			EngineUpdatesObj aviraUpdate = GetAviraUpdate(model);

			EngineUpdatesObj sophosUpdate = GetSophosUpdate(model);

			Dictionary<string, EngineUpdatesObj> updateDictionary =
				new Dictionary<string, EngineUpdatesObj>
				{
					{"avx", bitDefenderUpdate},
					{"avira", aviraUpdate},
					{"sophos", sophosUpdate}
				};

			return updateDictionary;
		}

		private ArrayList GetPriorityList(ConfigurationService configurationService)
		{
			CheckNullArgument(configurationService, "configurationService");

			IRule vsePluginsRule = configurationService.Read(string.Format("{0}{1}{2}{3}",
				"Rule://", "vse_plugins", "/", "plugins"));
			CheckNullArgument(vsePluginsRule, "vsePlugins");

			//  List of the following: {priority};{ruleName}

			IRuleValueList vsePluginsRuleValueList = vsePluginsRule.GetValueEx("VSE_PLUGIN");
			CheckNullArgument(vsePluginsRuleValueList, "vseRules");

			ArrayList priorityRuleNameList = new ArrayList();
			for (int i = 0; i < vsePluginsRuleValueList.Count; ++i)
			{
				string ruleId = vsePluginsRuleValueList.GetValue("PLUGINRULEID", i).ToString();

				if (ruleId.ToUpperInvariant().Contains("CYREN"))
				{
					// skip Cyren
					continue;
				}

				// A missing name becomes empty, so only the rule id filter can exclude such a
				// plugin.
				var name = vsePluginsRuleValueList.GetValue("PLUGINNAME", i)?.ToString() ?? string.Empty;
				if (name.IndexOf("CYREN", StringComparison.OrdinalIgnoreCase) >= 0)
				{
					continue;
				}

				int priority = TryParseInt(vsePluginsRuleValueList.GetValue("PLUGININDEX", i).ToString());

				// Any Sophos plugin is given priority 2 whatever its PLUGININDEX says.
				if (ruleId.ToUpperInvariant().Contains("SOPHOS"))
				{
					priority = 2;
				}

				priorityRuleNameList.Add(string.Format("{0};{1}", priority.ToString(), ruleId));
			}

			// The strings are sorted as text, not as numbers. "10;x" therefore comes before "2;y",
			// because '1' sorts below '2'.
			priorityRuleNameList.Sort();

			return priorityRuleNameList;
		}

		/// <summary>
		/// Walks the priority list in order and reads each rule id. The last '/' segment of its
		/// RECORDID, lower-cased, is looked up in updateDictionary. Engines without a dictionary
		/// entry are skipped. Entries without ';' are ignored. If two plugins resolve to the same
		/// key, the same object is added twice.
		/// </summary>
		private List<EngineUpdatesObj> GetEngineUpdates(ConfigurationService configurationService,
			ArrayList priorityList, Dictionary<string, EngineUpdatesObj> updateDictionary)
		{
			CheckNullArgument(configurationService, "configurationService");
			CheckNullArgument(priorityList, "priorityList");
			CheckNullArgument(updateDictionary, "updateDictionary");

			List<EngineUpdatesObj> vsUpdates = new List<EngineUpdatesObj>();
			foreach (string priorityAndRuleName in priorityList)
			{
				string[] priorityRuleName = priorityAndRuleName.Split(';');
				if (priorityRuleName.Length > 1)
				{
					IRule rule = configurationService.Read(priorityRuleName[1]);
					CheckNullArgument(rule, "rule");

					string recordId = rule.GetValue("RECORDID").ToString()
						.Replace("<", "&lt;")
						.Replace(">", "&gt;");
					CheckNullArgument(recordId, "recordId");

					// A RECORDID ending in "/AVX" gives "avx". If there is no '/', LastIndexOf
					// returns -1 and the whole id is used.
					string updateDictionaryKey = recordId.Substring(recordId.LastIndexOf("/", StringComparison.Ordinal) + 1).ToLowerInvariant();
					CheckNullArgument(updateDictionaryKey, "updateDictionaryKey");

					EngineUpdatesObj update;
					if (updateDictionary.TryGetValue(updateDictionaryKey, out update))
					{
						CheckNullArgument(update, "update");
						vsUpdates.Add(update);
					}
				}
			}

			return vsUpdates;
		}

		/// <summary>
		/// Maps each poll table state to a status and writes it onto the engine with the same
		/// trimmed, lower-cased key. commonUpdateStatus lives outside the loop, so an unknown state
		/// reuses the previous entry's status, or UnLicensed for the first entry. A null table
		/// leaves every status unchanged.
		/// </summary>
		private void UpdateStatuses(Hashtable hashTable, IDictionary<string,
			EngineUpdatesObj> updateDictionary)
		{
			CheckNullArgument(updateDictionary, "updateDictionary");

			UpdateStatusMessage commonUpdateStatus = UpdateStatusMessage.UnLicensed;

			if (hashTable != null)
			{
				foreach (DictionaryEntry entry in hashTable)
				{
					ENGINESTATE engineState = (ENGINESTATE)entry.Value;
					string engineKey = entry.Key.ToString().ToLower().Trim();
					switch (engineState.updatestate)
					{
						case UPDATESTATE.InitialUpdate:
							commonUpdateStatus = UpdateStatusMessage.Updating;
							break;
						case UPDATESTATE.Updating:
							commonUpdateStatus = UpdateStatusMessage.Downloading;
							break;
						case UPDATESTATE.Failed:
							commonUpdateStatus = UpdateStatusMessage.UnLicensed;
							break;
						case UPDATESTATE.ServerNotResponding:
							commonUpdateStatus = UpdateStatusMessage.Purchase_or_Renew_LANDETROSoftwareMaintenance;
							break;
						case UPDATESTATE.Success:
							commonUpdateStatus = UpdateStatusMessage.LastAttempt_Valid;
							break;
						case UPDATESTATE.Disabled:
							commonUpdateStatus = UpdateStatusMessage.Disabled;
							break;
						case UPDATESTATE.NotStarted:
							commonUpdateStatus = UpdateStatusMessage.LastAttempt_Invalid;
							break;
						case UPDATESTATE.Stopped:
							commonUpdateStatus = UpdateStatusMessage.LastAttempt_Invalid;
							break;
						default:
							Trace.TraceError("Unknown value in engineState.updatestate: " + engineState.updatestate);
							break;
					}

					if (updateDictionary.ContainsKey(engineKey))
					{
						updateDictionary[engineKey].Status = commonUpdateStatus;
					}
				}
			}
		}

		#endregion GetASEngineUpdates

		#region Manage Reports/Templates

		public TemplateObj GetTemplate(string templateId)
		{
			return new TemplateObj(templateId);
		}

		/// <summary>
		/// Each non-null part overwrites its file, and a null part leaves the existing file as it
		/// is. With withImages set, each image's bytes are written to the path in its key. The
		/// files are written before the multi-node step, so they stay even if that step throws.
		/// </summary>
		public void SaveTemplate(TemplateObj template, bool withImages)
		{
			if (template.Subject != null)
			{
				File.WriteAllText(template.SubjectFilePath, template.Subject);
			}
			if (template.Text != null)
			{
				File.WriteAllText(template.TextFilePath, template.Text);
			}
			if (template.HTML != null)
			{
				File.WriteAllText(template.HtmlFilePath, template.HTML);
			}
			if (withImages)
			{
				foreach (var image in template.Images)
				{
					File.WriteAllBytes(image.Key, image.Value);
				}
			}

            var centralizationSettings = GetCentralizationSettings();

            // The template name is added to the multi-node database only when a multi-node setup
            // is configured.
            if (centralizationSettings.MultiNodeSetup.Status != MultiNodeStatus.NotConfigured)
			{
				// Add Template Name into MultiNodeDB
                MailEssentials.ControlLists.CMultiNodeHandler.AddEntry(new TemplateName
				{
					Name = template.Name
				}, Module.m_Templates, MultiNodeAction.ADDSTRING);
			}
		}

		/// <summary>
		/// Returns null, not an empty array, when the file does not exist.
		/// </summary>
		public byte[] FileContent(string filePath)
		{
			byte[] fileContent = null;
			if (File.Exists(filePath))
			{
				fileContent = File.ReadAllBytes(filePath);
			}
			return fileContent;
		}

		/// <summary>
		/// Writes the rule to the multi-node database only when multi-node is configured and AV
		/// configuration sync is enabled; otherwise it does nothing.
		/// </summary>
		public void SetVirusScan(AntiVirusRules.VirusScan virusScan)
		{
			CentralizationObj centralizationSettings = GetCentralizationSettings();
			if (centralizationSettings.MultiNodeSetup.Status != MultiNodeStatus.NotConfigured && centralizationSettings.ConfigurationSync.IsAvConfigurationEnabled)
			{
				var dbFactory = new MailEssentials.ControlLists.CDBFactory(
					MailEssentials.ControlLists.SetupType.MultiNodeSetup);

				var dbHandler = dbFactory.GetVirusScanDB();
				dbHandler.UpdateRule(virusScan);
			}
		}

		/// <summary>
		/// Follows the same conditions as SetVirusScan, but for the virus scan list.
		/// </summary>
		public void SetVirusScanList(AntiVirusRules.VirusScanList virusScanList)
		{
			CentralizationObj centralizationSettings = GetCentralizationSettings();
			if (centralizationSettings.MultiNodeSetup.Status != MultiNodeStatus.NotConfigured && centralizationSettings.ConfigurationSync.IsAvConfigurationEnabled)
			{
				var dbFactory = new MailEssentials.ControlLists.CDBFactory(
					MailEssentials.ControlLists.SetupType.MultiNodeSetup);

				var dbHandler = dbFactory.GetVirusScanListDB();
				dbHandler.UpdateRule(virusScanList);
			}
		}

        #endregion
	}
}
