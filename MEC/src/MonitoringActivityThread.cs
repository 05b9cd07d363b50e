/*
 * Turns queued message contexts into dashboard email-log records and sends them to a remoting
 * server object. ProcessMessage checks the stop event and the context, takes the shared reader
 * lock and begins the context's transaction. It clears the static rule cache when the
 * configuration USN changes and calls ProcessItem, then commits on success or aborts with the
 * item's properties on failure. ProcessItem reads dates, sender, subject, recipients, direction,
 * scan result, module and action from the message's property bag, derives an action category,
 * skips excluded modules and hands the record to InsertLogItem. Failures raise a static counter
 * that caps event logging and is reset after each commit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.Remoting;
using System.Security.Permissions;
using System.Xml;
using System.Runtime.CompilerServices;
using ML.Svc;
using MEC.QAS;
using MEC.ConfigurationServices;
using MEC.Configuration;
using MEC.Configuration.Base;
using MEC.Configuration.ConfigurationSchema;
using MailEssentials.Logger;

namespace MEC
{
	// ---------------------------------------------------------------------
	public class MonitoringActivityThread
	{
		readonly static ILoggerEx Log = LogManager.GetLogger("ReportingActivityPerf");

		/// <summary>
		/// Lock shared with the owner of this object. ProcessMessage holds a reader lock on it for
		/// the whole of one message, waiting at most one second, so a writer holding it keeps
		/// messages from being processed.
		/// </summary>
		protected ReaderWriterLock		_stoplock;
		protected MonitoringActivity	_monitoringActivity;
		/// <summary>
		/// Stop signal tested at the start of ProcessMessage. Once it is set, messages are returned
		/// untouched, with no commit or abort.
		/// </summary>
		protected ManualResetEvent		_evStop;
		protected IServiceHost			_host;

		/// <summary>
		/// Static, so consecutive failures are counted across every instance; a committed message
		/// resets it to 0.
		/// </summary>
		protected static int			_iExceptionCount	= 0;

		/// <summary>
		/// Configuration USN that the static rule cache belongs to; the initial -1 makes the first
		/// message clear the cache.
		/// </summary>
		private static int				_iUSN				= -1;
		private static ReaderWriterLock _cacheLock			= new ReaderWriterLock();
		/// <summary>
		/// Static rule cache shared by all instances and guarded by _cacheLock. ProcessMessage
		/// disposes each non-null entry and empties the cache when the USN changes.
		/// </summary>
		private static Hashtable		_hashRules			= new Hashtable();

		private List<EmailLog> elCache = new List<EmailLog>();

		private const string _cat		= "MonitoringActivity";
		private const string logCategory = "Dashboard";
		/// <summary>
		/// Failure counts 1 to 4 each log their own exception to the host, and count 5 logs a
		/// single LoggingStopped. Counts from 6 on log nothing until a success resets the counter.
		/// </summary>
		protected const int  _iMaxExceptionsLog = 5;

		// ---------------------------------------------------------------------
		// Constructors ...
		// ---------------------------------------------------------------------
		public MonitoringActivityThread(MonitoringActivity monitoringActivity, ReaderWriterLock StopLock, ManualResetEvent ev, IServiceHost host)
		{
			_monitoringActivity = monitoringActivity;
			_stoplock = StopLock;
			_evStop = ev;
			_host = host;
			// Gets the RemotingHelper through which InsertLogItem sends every dashboard record
			// that ProcessItem builds.
			RemotingActivator ra = new RemotingActivator();
			remoteServerClass = (RemotingHelper)ra.GetObject(typeof(RemotingHelper));			
		}

		private const string _plugname = "MonitoringActivity";

		private RemotingHelper remoteServerClass;
		/// <summary>
		/// Processes one queued message context and writes its dashboard log entry.
		/// </summary>
		/// <param name="objContext"></param>
		public void ProcessMessage(
			object objContext
		)
		{
			Trace.WriteLine("ProcessMessage: >>", _plugname);

			// A zero timeout tests the stop event without waiting.
			if (_evStop.WaitOne(0, false))
			{
				Trace.WriteLine("ProcessMessage: stop signaled, exiting", _plugname);
				return;
			}

			ProcessContext context = objContext as ProcessContext;
			if (null == context)
			{
				Trace.WriteLine(string.Format("ERROR: ProcessMessage: context type is wrong[{0}]", null == objContext ? "null" : objContext.GetType().ToString()), _plugname);

				// Log to Event Log
				int iExCount = Interlocked.Increment(ref _iExceptionCount);
				// Interlocked.Increment returns the new count, so only one caller sees the value 5
				// and logs LoggingStopped, even when several threads fail at once.
				if (iExCount < _iMaxExceptionsLog)
				{
					_host.LogException(_plugname, new MonitoringActivityException(MonitoringActivityErrorEnum.MiddleManObjectCorrupt));
				}
				else if (iExCount == _iMaxExceptionsLog)
				{
					_host.LogException(_plugname, new MonitoringActivityException(MonitoringActivityErrorEnum.LoggingStopped));
				}

				return;
			}

			Trace.WriteLine("ProcessMessage: querying for IMiddleManRxMessage...", _plugname);
			// A context of the right type but with no message is counted and reported the same way
			// as a wrong context type; no transaction has begun, so nothing is rolled back.
			if (null == context.Message)
			{
				Trace.WriteLine("ERROR: ProcessMessage: item's type is wrong[null]", _plugname);

				// Log to Event Log
				int iExCount = Interlocked.Increment(ref _iExceptionCount);
				if (iExCount < _iMaxExceptionsLog)
				{
					_host.LogException(_plugname, new MonitoringActivityException(MonitoringActivityErrorEnum.MiddleManObjectCorrupt));
				}
				else if (iExCount == _iMaxExceptionsLog)
				{
					_host.LogException(_plugname, new MonitoringActivityException(MonitoringActivityErrorEnum.LoggingStopped));
				}

				return;
			}
			
			Trace.WriteLine("ProcessMessage: acquiring reader lock...", _plugname);
			Item item = null;
			try
			{
				// If the lock is not granted within one second the call throws, and only the outer
				// catch traces it. The message is then neither committed nor aborted, and the
				// failure count is unchanged.
				_stoplock.AcquireReaderLock(TimeSpan.FromSeconds(1));	// wait for change reconfiguration lock
				try
				{
					// process context
					if (context.bSubmitToFailed)
					{
						Trace.WriteLine("ProcessMessage: normal item...", _plugname);
					}
					else
					{
						Trace.WriteLine("ProcessMessage: previously failed item...", _plugname);
					}

					// Begin transaction
					context.BeginTrans();
					// From here every path ends either in CommitTrans or in AbortTrans from the
					// catch below, so the queued message is either consumed or rolled back.
					Trace.WriteLine("ProcessMessage: transaction started", _plugname);

					// get properties
					LANDETRO.ML.MiddleMan.IMiddleManPropertyBagEnum pBagMiddleMan = (context.Message as LANDETRO.ML.MiddleMan.IMiddleManPropertyBagEnum);
					
					item = new Item(pBagMiddleMan);

					Trace.WriteLine(string.Format("ProcessMessage: message-id[{0}]", item.Properties[ItemSchema.PROPID_ItemMessageId]), _plugname);

					// check if usn has modified ...
					ConfigurationService cs = ConfigurationService.CreateInstance();
					// The USN is read from the configuration database for every message.
					int iCurrUSN = (int)cs.GetDBValue(DbField.USN);
					// Example: with _iUSN at -1 and a database USN of 17, the cache is cleared and
					// _iUSN becomes 17. A later message that reads 17 leaves the cache alone,
					// while a database value of -1 clears it every time.
					if (iCurrUSN != _iUSN || iCurrUSN == -1)
					{
						Trace.WriteLine("ProcessMessage: usn changed, clearing cache...", _plugname);
						// clear all cache ...
						try
						{
							// The writer lock waits without a timeout. The finally releases it
							// even if a rule's Dispose throws, and such an exception still fails
							// the message.
							_cacheLock.AcquireWriterLock(-1);
                            foreach (IDisposable rule in _hashRules.Values)
                            {
                                if (null != rule)
                                    rule.Dispose();
                            }
							_hashRules.Clear();
							_iUSN = iCurrUSN;
							Trace.WriteLine("ProcessMessage: cache cleaned", _plugname);
						}
						finally
						{
							_cacheLock.ReleaseWriterLock();
						}
					}

					// Each rule collected here is closed after ProcessItem succeeds and before the
					// commit.
					Hashtable infringedRules = new Hashtable();

					Trace.WriteLine("ProcessMessage: loading infringed rules...", _plugname);
					// A false return and any exception from ProcessItem both end as one
					// ApplicationException carrying the full exception text, which sends the
					// message down the abort path. The exception thrown for a false return is
					// itself caught and wrapped again.
					try
					{
						// build hash table of applicable rules ...
						if (!ProcessItem(item, infringedRules))
						{
							throw new ApplicationException("ERROR: failed to process item");
						}
					}
					catch (Exception e)
					{
						throw new ApplicationException(string.Format("ERROR: ProcessItem: exception [{0}]", e));
					}

					Trace.WriteLine("ProcessMessage: finished processing", _plugname);

					// ok, done with all plugins
					foreach (IRule rule in infringedRules.Values)
					{
						rule.Close();
					}

					Trace.WriteLine("ProcessMessage: committing transaction...", _plugname);
					// bSuccess is set only after the commit succeeds; a failing commit reaches the
					// catch, which sets it to false and aborts.
					context.CommitTrans();
					context.bSuccess = true;

					Trace.WriteLine("ProcessMessage: trans commited", _plugname);

					// Reset exception counter if no errors occured
					Interlocked.Exchange(ref _iExceptionCount, 0);
				}
				catch (Exception ex)
				{
					// Any failure while the lock is held lands here. The transaction is aborted
					// and the failure is counted; within the logging limit it is also reported to
					// the host, with the original exception inside.
					Trace.WriteLine("ERROR: ProcessMessage: " + ex.Message, _plugname);

					try
					{
						Trace.WriteLine("ProcessMessage: aborting MSMQ transaction...", _plugname);
						// rollback item from queue if there is any error ...
						context.bSuccess = false;
						// A null item passes no properties; any failure here is traced by the
						// inner catch and the exception count still goes up.
						context.AbortTrans(item != null ? item.Properties : null);
						Trace.WriteLine("ProcessMessage: aborting MSMQ transaction...ok", _plugname);
					}
					catch (Exception ex2)
					{
						// A failed abort is only traced, and the failure is still counted and
						// reported below.
						Trace.WriteLine("ERROR: ProcessMessage: failed to abort MSMQ transaction: " + ex2.Message, _plugname);
					}

					// Log to Event Log
					int iExCount = Interlocked.Increment(ref _iExceptionCount);
					if (iExCount < _iMaxExceptionsLog)
					{
						_host.LogException(_plugname, new MonitoringActivityException(MonitoringActivityErrorEnum.PluginProcessingFailed, ex));
					}
					else if (iExCount == _iMaxExceptionsLog)
					{
						_host.LogException(_plugname, new MonitoringActivityException(MonitoringActivityErrorEnum.LoggingStopped));
					}
				}
				finally
				{
					// Released in the finally, so the lock is held only while one message is
					// processed, whatever the outcome.
					_stoplock.ReleaseReaderLock();
				}
			}
			catch (Exception ex)
			{
				// Reached when the reader lock cannot be taken, or when host logging or the lock
				// release throws; this catch only traces.
				Trace.WriteLine(string.Format("ERROR: ProcessMessage, AcquireReaderLock[{0}]", ex.Message), _plugname);
			}
		}

		//Validate unicode string for Xml processing

		private string ValidateUnicodeString(string s)
		{
			StringBuilder sb = new StringBuilder(s.Length);

			for (int i = 0, n = s.Length; i < n; i++)
			{
				char c = s[i];

				//Detect surrogate high
				if ((c >= '\uD800') && (c <= '\uDBFF'))
				{
					if (i + 1 < n)
					{
						char next = s[i + 1];

						//If following surrgate low
						if ((next < '\uDC00') || (next > '\uDFFF'))
							c = ' ';
					}
					else
						c = ' ';
				}
				//Else if valid but in C0 controls
				else if ((c < '\x20') && (c != '\t') && (c != '\r') && (c != '\n'))
					c = ' ';
				//Else if surrogate low
				else if ((c >= '\uDC00') && (c <= '\uDFFF'))
				{
					if (i > 0)
					{
						char previous = s[i - 1];

						//If preceeding surrogate high
						if ((previous < '\uD800') || (previous > '\uDBFF'))
							c = ' ';
					}
					else
						c = ' ';
				}

				//Else if non-characters
				else if (c == '\uFFFF' || c == '\uFFFE')
					c = ' ';

				//Else if Noncharacters U+FDD0 - U+FDEF
				else if (c >= '\uFDD0' && c <= '\uFDEF')
					c = ' ';

				sb.Append(c);
			}
			return sb.ToString();
		}

		// ---------------------------------------------------------------------

		public bool ProcessItem(
			Item item
			, Hashtable infringedRules
		)
		{
			// The whole method runs in one try. Any exception is traced and turned into a false
			// return, which ProcessMessage treats as a failure and aborts.
			try
			{
				Trace.WriteLine("================================================================", _plugname);
				Trace.WriteLine("ProcessItem: >>", _plugname);

				// Every property of the bag is traced with its value and runtime type before any
				// field is derived.
				foreach (var key in item.Properties.Keys)
				{
					var val = item.Properties[key];
					Trace.WriteLine(string.Format("[{0}] = '{1}' ({2})", key, val, val.GetType()), _plugname);
				}

				string messageId = (string)item.Properties[ItemSchema.PROPID_ItemMessageId];
				Trace.WriteLine(string.Format("ProcessItem: message-id[{0}]", messageId), _plugname);

				#region Compute scan datetime ...
				// Scan time defaults to now. It is replaced by the property when that is a
				// DateTime, or by text parsed at fixed positions.
				DateTime dtScanDateTime = DateTime.Now;
				object objScanDateTime = item.Properties[ItemSchema.PROPID_ItemScanDateTime];
				if (null == objScanDateTime)
					Trace.WriteLine("WARN: PROPID_ItemScanDateTime: NULL", _plugname);
				else if(objScanDateTime is DateTime)
					dtScanDateTime = (DateTime)objScanDateTime;
				else
				{
					string strScanDateTime = objScanDateTime.ToString();
					try
					{
						// The text is read as dd?MM?yyyy?HH?mm?ss with any separator characters:
						// day from characters 0-1, month 3-4, year 6-9, hour 11-12, minute 14-15
						// and second 17-18. A short, non-numeric or out-of-range string throws,
						// and the time stays at now.
						DateTime dtTemp = new DateTime(
							int.Parse(strScanDateTime.Substring(6, 4)),
							int.Parse(strScanDateTime.Substring(3, 2)),
							int.Parse(strScanDateTime.Substring(0, 2)),
							int.Parse(strScanDateTime.Substring(11, 2)),
							int.Parse(strScanDateTime.Substring(14, 2)),
							int.Parse(strScanDateTime.Substring(17, 2))
						);
						dtScanDateTime = dtTemp;
                        //Adding the possibly updated value to the item property so that we have the same value for both absolute values and trends and as the value will be used by the API
                        //to update latest StatusDateTime
                        item.Properties[ItemSchema.PROPID_ItemScanDateTime] = dtScanDateTime;
					}
					catch
					{
						// On a failed parse the property keeps its original text, and the record
						// uses the current time.
						Trace.WriteLine(string.Format("WARN: Could not read scan date/time from pbag"), _plugname);
					}
				}
				// Traced in the same fixed layout the parser above expects, using the invariant
				// culture.
				Trace.WriteLine(string.Format("Scan Date Time: {0}", dtScanDateTime.ToString("dd/MM/yyyy HH:mm:ss", DateTimeFormatInfo.InvariantInfo)), _plugname);
				#endregion

				#region Compute received datetime ...				
				DateTime dtReceivedDateTime = DateTime.Now;
				try
				{
					// A missing property (unboxing null) or one that is not a DateTime throws
					// here, so the delivery time falls back to now.
					dtReceivedDateTime = (DateTime)item.Properties[ItemSchema.PROPID_ItemDeliveryTime];
				}
				catch (Exception ex)
				{
					Trace.WriteLine(string.Format("Delivery Date/Time: defaulting to now (exception: {0})", ex.Message), _plugname);
				}

				Trace.WriteLine(string.Format("Received Date/Time: {0}", dtReceivedDateTime.ToString("dd/MM/yyyy HH:mm:ss", DateTimeFormatInfo.InvariantInfo)), _plugname);
				#endregion

				#region Compute Sender ...
				// Sender is the email address, or the sender name when the address is null or
				// empty; a null name becomes an empty string.
				string sender = (string)item.Properties[ItemSchema.PROPID_ItemSenderEmailAddress];
				if (null == sender || sender.Length == 0)
				{
					sender = (string)item.Properties[ItemSchema.PROPID_ItemSenderName];
				}
				if (null == sender)
				{
					sender = string.Empty;
				}
				Trace.WriteLine("Sender: " + sender, _plugname);
				#endregion
				#region Compute Subject ...
				string subject = (string)item.Properties[ItemSchema.PROPID_ItemSubject];
				if (string.IsNullOrEmpty(subject))
				{
					subject = string.Empty;
				}
				Trace.WriteLine("Subject: " + subject, _plugname);
				#endregion

				#region Compute Recipient ...
				// Process recipient as list separated by a semicolon
				string sRecipient = string.Empty;
				// Recipients join To and Cc, both lower-cased, so the later 'smtp:' removal
				// matches any letter case. Example: To 'A' and Cc 'SMTP:B;' give 'a;', then
				// 'a;smtp:b;', then 'a;smtp:b' after trimming, and 'a;b' after the removal. With
				// neither present, the result is empty.
				if (item.Properties[ItemSchema.PROPID_ItemAddrTo] != null)
				{
					sRecipient = item.Properties[ItemSchema.PROPID_ItemAddrTo].ToString().ToLower();
				}
				if (!sRecipient.EndsWith(";"))
				{
					sRecipient += ";";
				}
				if (item.Properties[ItemSchema.PROPID_ItemAddrCc] != null)
				{
					sRecipient += item.Properties[ItemSchema.PROPID_ItemAddrCc].ToString().ToLower();
				}
				// TrimEnd removes every trailing ';', so when Cc is missing, the separator added
				// above is dropped again.
				if (sRecipient.EndsWith(";"))
				{
					// -----------------------------------------------------------------
					// remove trailing ';'
					// -----------------------------------------------------------------
					sRecipient = sRecipient.TrimEnd(new char[] { ';' });
				}
				// -----------------------------------------------------------------
				// remove "smtp:" for exchange 2007
				// -----------------------------------------------------------------
				sRecipient = sRecipient.Replace("smtp:", "");

				Trace.WriteLine("Recipients: " + sRecipient, _plugname);
				#endregion

				// Direction falls back to 5 when the property is missing; Convert.ToInt32 accepts
				// any numeric value or numeric string.
				SCANDIRECTION scanDirection = (SCANDIRECTION)Convert.ToInt32(item.Properties[ItemSchema.PROPID_ItemScanDirection] ?? 5);
				Trace.WriteLine("Scan Direction: " + (int)scanDirection + " / " + scanDirection, _plugname);

				// The scan result must be present as a boxed value that unboxes to SCANRESULT.
				// Null or another type throws, and the method returns false.
				SCANRESULT scanResult = (SCANRESULT)item.Properties[ItemSchema.PROPID_DashScanResult];
				Trace.WriteLine("Dashboard ScanResult: " + (int)scanResult + " / " + scanResult, _plugname);

				#region Set scan module ...
				// Module and action start at 0 and stay there for results not listed in the
				// switch.
				SCANACTION scanAction = 0;
				SCANMODULE scanModule = 0;

				switch (scanResult)
				{
					case SCANRESULT.VIRUS_FOUND:
						{
							Trace.WriteLine("AV block, checking for threat report", _plugname);

							// A missing threat report becomes empty, so only a non-empty report is
							// parsed as XML.
							string threatReport = (string)(item.Properties[ItemSchema.PROPID_ItemThreatReport] ?? string.Empty);
							if (string.IsNullOrEmpty(threatReport))
							{
								Trace.WriteLine("Warning: Threat report empty ...", _plugname);
							}
							else
							{
								using (ThreatReport threats = new ThreatReport())
								using (System.IO.StringReader readerThreat = new System.IO.StringReader(threatReport))
								{
									threats.ReadXml(readerThreat);
									
									MalwarePluginInfo.PluginInfo topThreat = null;
									ThreatReport.threatRow tr = null;
									Trace.WriteLine("Threat count: " + threats.threat.Count, _plugname);

									// Picks the threat with the highest ThreatPriority; on a tie,
									// a later threat replaces the current one only if its
									// infringed rule's action is BLOCK. Example: with priorities
									// 2, 3, then 3 with a BLOCK rule, the first is taken, the
									// second replaces it as higher, and the third replaces that as
									// a BLOCK tie.
									foreach (ThreatReport.threatRow threat in threats.threat)
									{
										MalwarePluginInfo.PluginInfo t =
											MalwarePluginInfo.WithId(threat.threatpluginid);

										if (null == topThreat)
										{
											// First threat found, define it first.
											topThreat = t;
											tr = threat;
										}
										else
										{
											if (t.ThreatPriority == topThreat.ThreatPriority)
											{
												// Use BLOCK action if we have two threats with 
												// the same priority.
												if (MalwarePluginInfo.GetAction(threat.threatinfringedruleid) == SCANACTION.BLOCK)
												{
													topThreat = t;
													tr = threat;
													// continue skips the greater-than test, which a tie
													// could not pass anyway.
													continue;
												}
											}

											if (t.ThreatPriority > topThreat.ThreatPriority)
											{
												topThreat = t;
												tr = threat;
											}
										}
									}

									// When no threat was chosen, module and action stay at 0.
									if (null != topThreat && null != tr)
									{
										// The module comes from the chosen threat's plug-in info,
										// and the action from its infringed rule.
										scanModule = topThreat.DashboardPluginId;
										scanAction = MalwarePluginInfo.GetAction(tr.threatinfringedruleid);
									}
									else
									{
										Trace.WriteLine("Warning: Top threat not found", _plugname);
									}
								}
							}
						}
						break;
					case SCANRESULT.CLEAN:
					case SCANRESULT.ANALYSIS_FAIL:
						{
							// GetValue is given -1 as the module default, and a missing
							// DashScanAction gives action 0 because Convert.ToInt32 maps null to
							// 0.
							scanModule = item.GetValue<SCANMODULE>(ItemSchema.PROPID_DashScanModule, (SCANMODULE)(-1));
							scanAction = (SCANACTION)Convert.ToInt32(item.Properties[ItemSchema.PROPID_DashScanAction]);
						}
						break;
					case SCANRESULT.SPAM:
					case SCANRESULT.BUD_USER_QUARANTINE:
					case SCANRESULT.BUD_RECIPIENTS_REMOVED:
						// These results set only the module; the action stays 0.
						scanModule = item.GetValue<SCANMODULE>(ItemSchema.PROPID_DashScanModule, (SCANMODULE)(-1));
						break;
					default:
						break;
				}

				// If the quarantine action contains 'Send to MS365', we need to set the appropriate pass through quarantine action flag which will report appropriately in MSEC reports.
				// Source of truth is DashScanAction from the queue (set by Dashboard plugin from DispatchFilter action). If missing, fall back to a pass-through property.
				if ((scanAction & SCANACTION.PROP_QUARANTINE) == SCANACTION.PROP_QUARANTINE)
				{
					try
					{
						bool setPassThrough = false;

						// Prefer explicit action bit from queue if present
						if (item.Properties.ContainsKey(ItemSchema.PROPID_DashScanAction))
						{
							// DashScanAction is read again here even when the action came from the
							// threat report, so its pass-through bit is merged into any quarantine
							// action.
							int dashAction = Convert.ToInt32(item.Properties[ItemSchema.PROPID_DashScanAction]);
							Trace.WriteLine("Dashboard MSEC: DashScanAction from queue: " + dashAction, _plugname);
							if ((dashAction & (int)SCANACTION.MS365_PASSTHROUGH_QUARANTINE) != 0)
							{
								Trace.WriteLine("Dashboard MSEC: merging MS365_PASSTHROUGH_QUARANTINE bit from DashScanAction", _plugname);
								scanAction |= SCANACTION.MS365_PASSTHROUGH_QUARANTINE;
								setPassThrough = true;
							}
						}
						else
						{
							Trace.WriteLine("Dashboard MSEC: DashScanAction missing from queue item properties", _plugname);
						}

						// Fallback: if flag not set above, check the pass-through property and set the bit if true
						if (!setPassThrough && item.Properties.ContainsKey(ItemSchema.PROPID_ItemPassThroughQuarantine))
						{
							object val = item.Properties[ItemSchema.PROPID_ItemPassThroughQuarantine];
							bool isPassThrough = false;
							// A bool is used as it is. Any other value is parsed as text, and
							// anything but 'true' or 'false' in any letter case counts as false.
							if (val is bool) isPassThrough = (bool)val; else bool.TryParse(val != null ? val.ToString() : string.Empty, out isPassThrough);

							if (isPassThrough)
							{
								Trace.WriteLine("Dashboard MSEC: pass-through property true; setting MS365_PASSTHROUGH_QUARANTINE bit", _plugname);
								scanAction |= SCANACTION.MS365_PASSTHROUGH_QUARANTINE;
							}
						}
					}
					catch (Exception ex)
					{
						// A failure here is only traced, and scanAction keeps whatever bits were
						// merged before it.
						Trace.WriteLine("WARNING: Failed to merge MS365 pass-through bit for MSEC. " + ex.ToString(), _plugname);
					}
				}

				Trace.WriteLine("Dashboard ScanModule: " + (int)scanModule + " / " + scanModule, _plugname);
				Trace.WriteLine("Dashboard ScanAction: " + (int)scanAction + " / " + scanAction, _plugname);
				#endregion

				#region Get ScanActionCat ...
				SCANACTIONCAT scanActionCat = 0;
				bool isEncryptionScan = false;
				// BUD_RECIPIENTS_REMOVED keeps category 0. Otherwise the order of tests decides:
				// all PROP_QUARANTINE bits win over ENCRYPT, ENCRYPT gives CLEAN marked as an
				// encryption scan, an action equal to NO_ACTION gives NO_ACTION, and any other
				// action gives DELETE.
				if (scanResult != SCANRESULT.BUD_RECIPIENTS_REMOVED)
				{
					if ((scanAction & SCANACTION.PROP_QUARANTINE) == SCANACTION.PROP_QUARANTINE)
						scanActionCat = SCANACTIONCAT.QUARANTINE;
					else if ((scanAction & SCANACTION.ENCRYPT) == SCANACTION.ENCRYPT)
					{
						scanActionCat = SCANACTIONCAT.CLEAN;
						isEncryptionScan = true;
					}
					else if (scanAction == SCANACTION.NO_ACTION)
						scanActionCat = SCANACTIONCAT.NO_ACTION;
					else
						scanActionCat = SCANACTIONCAT.DELETE;
				}
				#endregion

				// check exclusion ...
				IEnumerable<int> exclusions = _monitoringActivity.excludedModules.Where(excludedModule => excludedModule == (int)scanModule);
				if (exclusions.Count() > 0)
				{
					Trace.WriteLine("Dashboard log will be skipped.", _plugname);
					return true; // skip
				}

				#region If the category is clean and no encryption was done, replace scanModule for "not_detected" and perform no "translation"
				// Clean results without encryption are recorded with module -1, so the module that
				// passed them is not kept.
				if (scanActionCat == SCANACTIONCAT.CLEAN && isEncryptionScan == false)
				{
					scanModule = (SCANMODULE)(-1);
					Trace.WriteLine("Dashboard ScanModule changed to: " + (int)scanModule + " / " + scanModule, _plugname);
				}
				#endregion

				Trace.WriteLine("Dashboard ScanAction Category: " + (int)scanActionCat, _plugname);

				#region GUID ...
				string guid = Convert.ToString(item.Properties[ItemSchema.PROPID_ItemId] ?? string.Empty);
				// An empty item id is allowed and leaves the record without a quarantine link. A
				// non-empty id that is not a valid GUID fails the message.
				if (string.IsNullOrEmpty(guid))
				{
					Trace.WriteLine("Property PROPID_ItemId was empty. No link to Quarantine Store.", _plugname);
				}
				else
				{
					Trace.WriteLine("GUID: " + guid + " (raw) ", _plugname);
					Guid g;

					if (!Guid.TryParse(guid, out g))
					{
						Trace.WriteLine("Warn: GUID (" + guid + ") is not valid, failing ....", _plugname);
						return false;
					}
					// Normalised to the 36-character hyphenated lower-case form.
					guid = g.ToString("D");
					Trace.WriteLine("GUID: " + guid, _plugname);
				}
				#endregion

				#region insert to dashboard and update stats ...
				EmailLog el = new EmailLog();
				el.MessageId = messageId;
				el.ScanDateTime = dtScanDateTime;
				el.ReceivedDateTime = dtReceivedDateTime;
				el.Sender = sender;
				el.Recipient = sRecipient;
				el.Subject = subject;
				el.ScanResult = scanResult;
				el.ScanDirection = scanDirection;
				el.ScanAction = (int)scanAction;
				el.ScanActionCat = scanActionCat;
				el.ScanModule = scanModule;
				el.Guid = guid;
				// Set to false at insert time; only the two-argument insert receives the unique
				// email id.
				el.IsDkimSigned = false;
				
				// Only outgoing messages pass a unique email id. For other directions it stays
				// null, and InsertLogItem uses the one-argument call.
				string uniqueEmailId = null;
				if (scanDirection==SCANDIRECTION.OUTGOING) {
					uniqueEmailId = Convert.ToString(item.Properties[ItemSchema.PROPID_ItemUniqueEmailId] ?? string.Empty);
				}
				InsertLogItem(el, uniqueEmailId);


				#endregion update stats ...

				Trace.WriteLine("ProcessItem: <<", _plugname);
			}
			catch (Exception e)
			{
				Trace.WriteLine(string.Format("Error: Exception encountered: {0}", e.ToString()), _plugname);
				return false;
			}
			return true;
		}

		// this flag is set to true if remotingHelper doesnt have implementation for InsertLogItem with the unique e-mail id as the parameter
		private static volatile bool _dkimInsertMissing;

		/// <summary>
		/// Tries the two-argument insert when an id is present and the flag is clear. A
		/// MissingMethodException sets the static flag, so every instance uses the one-argument
		/// insert from then on. Any other exception goes up to ProcessItem, which returns false.
		/// </summary>
		private void InsertLogItem(EmailLog el, string uniqueEmailId)
		{
			if (!_dkimInsertMissing && !String.IsNullOrEmpty(uniqueEmailId))
			{
				try
				{
					InsertLogItemWaitingForDkim(el, uniqueEmailId);
					return;
				}
				catch (MissingMethodException ex)
				{
					_dkimInsertMissing = true;
					Trace.WriteLine("Warning: InsertLogItem without the DKIM status: " + ex.Message, _plugname);
				}
			}

			remoteServerClass.InsertLogItem(el);
		}


		// inlining disabled so that a missing overload surfaces as MissingMethodException in the caller
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void InsertLogItemWaitingForDkim(EmailLog el, string uniqueEmailId)
		{
			remoteServerClass.InsertLogItem(el, uniqueEmailId);
		}
	}
}
