/*
 * Runs a passive issue session on a thread-pool worker across every machine the current user has
 * vending access to. For each IPassiveIssue machine it hooks the Scan and EndIssue events and
 * calls BeginIssue. It then blocks the worker until every started crib has scanned and handed back
 * its issues. Per-crib manual-reset wait handles in two dictionaries are the state that the event
 * handlers set and the worker waits on. The collected PassiveIssueObjects go to an ender callback,
 * by default OnEndPassiveIssue, which turns them into bin transactions or RFID tag issues and
 * returns before raising EndPassiveIssue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Text;
using System.Threading;
using System.Windows.Forms;

using ValviVik.ATR.Data;

using ValviVik.ATR.Hardware;
using ValviVik.ATR.MachineManagement.Hardware;
using ValviVik.ATR.MachineManagement.MachineSpecificBL;
using ValviVik.CribMaster.Data;
using ValviVik.CribMaster.BOL.ATR;
using STATION = ValviVik.ATR.Data.STATION;

namespace ValviVik.ATR.BOL
{
	public class PassiveIssueManager
	{
		public PassiveIssueManager()
		{
			_issues.Clear();
		}

		/// <summary>
		/// Holds the countdown from the most recent Scan of any machine; it is passed on to
		/// Scanning subscribers.
		/// </summary>
		private TimeSpan _lastCountdown;

		/// <summary>
		/// Issues is only cleared in the constructor, so an instance reused for another session
		/// still holds the issues of earlier sessions.
		/// </summary>
		private List<PassiveIssueObject> _issues = new List<PassiveIssueObject>();
		public List<PassiveIssueObject> Issues
		{
			get { return _issues; }
		}
		/// <summary>
		/// Keyed by crib; a crib's handle is set by its first Scan, and being manual-reset it stays
		/// signaled through later scans.
		/// </summary>
		private Dictionary<int, EventWaitHandle> _scanningWaitHandles = new Dictionary<int, EventWaitHandle>();
		/// <summary>
		/// Keyed by crib; a crib's handle is set when that machine's EndIssue delivers its issues.
		/// </summary>
		private Dictionary<int, EventWaitHandle> _endingWaitHandles = new Dictionary<int, EventWaitHandle>();

		public void BeginPassiveIssue()
		{
			BeginPassiveIssue(OnEndPassiveIssue);
		}

		/// <summary>
		/// The ender runs on the worker thread after every wait completes, while Scanning and
		/// EndPassiveIssue are still attached.
		/// </summary>
		public void BeginPassiveIssue(Action<PassiveIssueManager> ender)
		{
			System.Threading.ThreadPool.QueueUserWorkItem(delegate(object state)
			{
				bool success = false;
				// The query is deferred, so each Count, foreach and SkipWhile below re-enumerates
				// the global machine list and re-runs the permission check.
				var machines = MachineManager.GlobalManager.Machines.Where(m => PermissionChecker.HasVendingAccess(m.Crib));

				if (machines.Count() > 0)
				{
					_scanningWaitHandles.Clear();
					_endingWaitHandles.Clear();

					foreach (var machine in machines)
					{
						// Removing before adding leaves exactly one subscription per handler even
						// if an earlier session left handlers attached.
						if (machine is IPassiveIssue)
						{
							((IPassiveIssue)machine).EndIssue -= PassiveIssueManager_EndIssue;
							((IPassiveIssue)machine).Scan -= PassiveIssueManager_Scan;
							((IPassiveIssue)machine).EndIssue += PassiveIssueManager_EndIssue;
							((IPassiveIssue)machine).Scan += PassiveIssueManager_Scan;
							// Dictionary.Add throws if two IPassiveIssue machines report the same
							// crib.
							_scanningWaitHandles.Add(machine.Crib, new EventWaitHandle(false, EventResetMode.ManualReset));
							_endingWaitHandles.Add(machine.Crib, new EventWaitHandle(false, EventResetMode.ManualReset));
						}
					}
					foreach (var machine in machines)
					{
						if (machine is IPassiveIssue)
						{
							try
							{
								// success is overwritten for each machine, so after the loop it
								// reflects only the last BeginIssue attempted.
								success = ((IPassiveIssue)machine).BeginIssue();
							}
							catch (Exception ex)
							{
								ATRLiteManager.Global.OnErrorMessage(String.Format(CommonResources.ATRMessage.Unable_to_begin_passive_issue_on_crib_0, machine.Crib), ex);
								success = false;
							}
							if (!success)
							{
								// SkipWhile yields the failing machine and every machine after it.
								// With machines A, B, C and B failing, A keeps its handles, B and
								// C lose theirs, and the break means C is never begun. Without
								// this the worker would wait forever on cribs that never started.
								foreach (var unstarted in machines.SkipWhile(m => m != machine).OfType<IPassiveIssue>())
								{
									_scanningWaitHandles.Remove(unstarted.Crib);
									_endingWaitHandles.Remove(unstarted.Crib);
								}
								((IPassiveIssue)machine).EndIssue -= PassiveIssueManager_EndIssue;
								((IPassiveIssue)machine).Scan -= PassiveIssueManager_Scan;
								break;
							}
						}
					}

					// The unlock is logged only when the last attempted BeginIssue succeeded.
					if (success && Properties.Settings.Default.RFIDLogUnlock && !String.IsNullOrEmpty(ATRLiteManager.Global.CurrentEmployee))
					{
						var message = "Crib {0} Employee Unlock {1}";
						EventLogger.Log(message, EventLogTypes.Normal, "PASSIVE ISSUE", ATRLiteManager.Global.CurrentEmployee, ATRLiteManager.Global.ClientCrib, ATRLiteManager.Global.FetchCurrentEmployee().Name);
					}

					// There is no timeout. A machine that never raises Scan, or EndIssue below,
					// keeps this worker blocked.
					if (_scanningWaitHandles.Count > 0)
					{
						//I don't want to block the UI thread here, but I want to not do anything else in this thread until I know all machines are done scanning.
						WaitHandle.WaitAll(_scanningWaitHandles.Values.ToArray());
					}
					ATRLiteManager.Logger.Debug("Passive Issue machines started scanning");
					if (_endingWaitHandles.Count > 0)
					{
						//I don't want to block the UI thread here, but I want to not do anything else in this thread until I know all machines are done scanning.
						WaitHandle.WaitAll(_endingWaitHandles.Values.ToArray());
					}
					ATRLiteManager.Logger.Debug("All passive issue machines done scanning - ending issue");
					// Waiting on both handle sets first guarantees that every started crib's
					// issues are in Issues before the ender reads them.
					ender(this);
					foreach (var machine in machines)
					{
						if (machine is IPassiveIssue)
						{
							((IPassiveIssue)machine).EndIssue -= PassiveIssueManager_EndIssue;
							((IPassiveIssue)machine).Scan -= PassiveIssueManager_Scan;
						}
					}
					// Clearing the events means UI subscribers must attach again before each
					// session.
					Scanning = null;
					EndPassiveIssue = null;
					// Machines are already unsubscribed, and the handlers check ContainsKey, so a
					// late event finds no handle once these are cleared.
					foreach (var handle in _scanningWaitHandles.Values.Concat(_endingWaitHandles.Values))
						handle.Close();
					_scanningWaitHandles.Clear();
					_endingWaitHandles.Clear();
				}
				else
				{
					// Reached when no machine passes the vending permission check; the error names
					// the client crib, not a machine crib.
					ATRLiteManager.Global.OnErrorMessage(String.Format(CommonResources.ATRMessage.Unable_to_begin_passive_issue_on_crib_0, ATRLiteManager.Global.ClientCrib) +
						 "\r\nUser does not have vending access to this machine");
				}
			});
		}

		/// <summary>
		/// Counts tags currently reported by all RFID machines. A tag not seen since the door
		/// closed counts as OUT, and a tag added since then counts as IN. With five tags, two
		/// unseen and one added, the message reports 1 IN and 2 OUT.
		/// </summary>
		string RFIDScanningMessage(TimeSpan countdown)
		{
			ATRLiteManager.Global.EnforceUICulture();
			double seconds = countdown.TotalSeconds;
			if (seconds < 0.0)
			{
				seconds = 0.0;
			}

			int OUT = 0;
			int IN = 0;
			List<RFIDTagInfo> tagsSeen = new List<RFIDTagInfo>(global::ValviVik.ATR.Hardware.MachineManager.GlobalManager.GetRfidMachines().SelectMany(m => m.GetCurrentTags(), (m, t) => t));
			OUT = tagsSeen.Count(t => !t.SeenSinceDoorClosed);
			IN = tagsSeen.Count(t => t.AddedSinceDoorClosed);
			return String.Format(CommonResources.ATRMessage._0_items_IN_1_items_OUT, IN, OUT);
		}

		/// <summary>
		/// Runs on whatever thread the machine raises Scan on. It signals that crib's scanning
		/// handle and raises Scanning with either the generic scanning text or the RFID IN/OUT
		/// counts.
		/// </summary>
		void PassiveIssueManager_Scan(IPassiveIssue machine, TimeSpan countdown)
		{
			_lastCountdown = countdown;
			if (_scanningWaitHandles.ContainsKey(machine.Crib))
			{
				_scanningWaitHandles[machine.Crib].Set();
			}

			ATRLiteManager.Logger.InfoFormat("Crib {0} scanning", machine.Crib);

			string message = CommonResources.ATRMessage.Scanning_Cabinet;
			if (global::ValviVik.ATR.Hardware.MachineManager.GlobalManager.HaveRFIDMachine())
			{
				message = RFIDScanningMessage(_lastCountdown);
				ATRLiteManager.Logger.Debug(String.Format("Passive issue mgr scanning: {0}", message));
			}

			OnScanning(_lastCountdown, message);
		}
		/// <summary>
		/// Detaching here limits each machine to one delivery of issues per session. The issues are
		/// appended before the ending handle is set, so the worker never resumes ahead of the data.
		/// </summary>
		public void PassiveIssueManager_EndIssue(IPassiveIssue machine, IList<PassiveIssueObject> issues)
		{
			ATRLiteManager.Logger.InfoFormat("Passive Issue Mgr processing issues from crib {0}", machine.Crib);
			machine.Scan -= PassiveIssueManager_Scan;
			machine.EndIssue -= PassiveIssueManager_EndIssue;
			_issues.AddRange(issues);
			ATRLiteManager.Logger.InfoFormat("Added {0} transactions to our trans queue at:\r\n{1}", issues.Count, new System.Diagnostics.StackTrace());
			if (_endingWaitHandles.ContainsKey(machine.Crib))
			{
				_endingWaitHandles[machine.Crib].Set();
			}
		}

		public event Action<PassiveIssueManager, TimeSpan, string> Scanning;

		public event Action<PassiveIssueManager> EndPassiveIssue;
		private void OnScanning(TimeSpan countdown, string msg)
		{
			if (Scanning != null)
			{
				Scanning(this, countdown, msg);
			}
		}
		/// <summary>
		/// Default ender; any exception escaping an issue's processing is caught per issue, so one
		/// bad issue does not stop the rest.
		/// </summary>
		public static void OnEndPassiveIssue(PassiveIssueManager mgr)
		{
			ATRLiteManager.Logger.InfoFormat("Almost done!  {0} transactions to process!", mgr.Issues.Count);
			// Three outcomes are possible. With employee logging on, no issues and a current
			// employee, it only logs the entry. Otherwise, if an RFID machine exists and
			// StopTransaction is set, the issues are dropped. In every other case each issue is
			// processed.
			if (Properties.Settings.Default.RFIDLogEmployees && mgr.Issues.Count == 0 && !String.IsNullOrEmpty(ATRLiteManager.Global.CurrentEmployee))
			{
				var message = "Crib {0} Employee Enter {1} - No Transaction";
				EventLogger.Log(message, EventLogTypes.Normal, "PASSIVE ISSUE", ATRLiteManager.Global.CurrentEmployee, ATRLiteManager.Global.ClientCrib, ATRLiteManager.Global.FetchCurrentEmployee().Name);
			}
			else if (global::ValviVik.ATR.Hardware.MachineManager.GlobalManager.HaveRFIDMachine() && ATRLiteRFID.GlobalManager.StopTransaction)
			{
				//Do nothing - they pulled out their card
			}
			else
			{
				foreach (var issue in mgr.Issues)
				{
					ATRLiteManager.Logger.InfoFormat("Creating a transaction: {0}", issue);
					try
					{
						Inventry inventory = null;
						STATION bin = null;
						// An issue with a CribBin becomes a bin transaction, one with only an
						// OtherId is treated as an RFID tag, and one with neither is skipped.
						if (!String.IsNullOrEmpty(issue.CribBin))
						{
							var trans = AtrLiteTrans.Create();
							//get a few pieces of the transaction needed to create the transaction
							if (!String.IsNullOrEmpty(issue.CribBin))
							{
								trans.Crib = MachineManagement.Utilities.CribOf(issue.CribBin);
							}
							trans.CribBin = issue.CribBin;
							bin = STATION.Get(issue.CribBin);
							if (bin == null)
								throw new NullReferenceException(String.Format(CommonResources.ATRMessage.CribBin_0_does_not_exist_in_the_local_DB, issue.CribBin));
							trans.Item = bin.Item;
							inventory = Inventry.Get(trans.Item);
							if (inventory == null)
								throw new NullReferenceException(String.Format(CommonResources.ATRMessage.Item_0_does_not_exist_in_the_local_DB, bin.Item));

							// A positive quantity is an issue. Zero or negative becomes a Fill
							// when the item type is Expendable (null counts as 0) and the crib is
							// not FOD; otherwise it is a Return. For example, -2 on an expendable
							// item in a non-FOD crib gives Fill.
							var transType = issue.Quantity > 0 ? ATRTransType.Issued : ((inventory.ItemType ?? 0) == (int)ItemTypes.Expendable && !Properties.Settings.Default.FODCrib) ? ATRTransType.Fill : ATRTransType.Return;
							trans.EmployeeID = ATRLiteManager.Global.CurrentEmployeeOrDefault;
							trans.User1 = ATRLiteManager.Global.CurrentUser1;
							trans.User2 = ATRLiteManager.Global.CurrentUser2;
							trans.User3 = ATRLiteManager.Global.CurrentUser3;
							trans.User4 = ATRLiteManager.Global.CurrentUser4;
							trans.User5 = ATRLiteManager.Global.CurrentUser5;
							trans.User6 = ATRLiteManager.Global.CurrentUser6;
							trans.TransTime = LocalDateTimeHelper.CurrentTime;
							trans.UpdateStatus = (byte)UpdateStatus.PROCESSING; //local
							trans.WONo = ATRLiteManager.Global.CurrentWO == null ? (int?)null : ATRLiteManager.Global.CurrentWO.WONo;
							trans.Mode = (Byte)transType;
							if (bin != null)
								trans.LotNo = bin.StationLotNo;

							ATRLiteManager.Logger.InfoFormat("About to get to the saving part...just need quantity (quant = {0})", issue.Quantity);
							// The stored quantity is unsigned; the direction travels in Mode.
							trans.Quantity = Math.Abs(issue.Quantity);
							if (!String.IsNullOrEmpty(issue.Comment))
								trans.SetTrimmedMessage(issue.Comment);
							ATRLiteManager.Logger.InfoFormat("Attempting to save transaction: {0}", trans);
							// Suppressed returns and fills are skipped after the transaction is
							// built, so nothing is saved and the bin is left unchanged.
							if (transType != ATRTransType.Issued)
							{
								if (issue.SuppressReturns || !Properties.Settings.Default.AllowReturns || Properties.Settings.Default.SuppressReturns)
								{
									//just on to the next transaction
									continue;
								}
							}
							if (trans.IsSavable)
							{
								//add to the ATR
								ATRLiteManager.Logger.InfoFormat("Saving transaction: {0}", trans);
								ATRLiteManager.Global.AddPendingTransaction(trans);

								//update the bin
								bin.BinQuantity = (bin.BinQuantity ?? 0) - issue.Quantity;
								bin = bin.Save();
							}
							else
							{
								throw new Exception(CommonResources.ATRMessage.Unable_to_save_transaction);
							}
						}
						else if (!String.IsNullOrEmpty(issue.OtherId))
						{
							// For tags, a quantity of 1 means the tag came back and -1 means it
							// left; any other value does nothing.
							var needsMine = Properties.Settings.Default.RFIDReportMyTagsOnly;
							var connected = ATRLiteManager.Connected;
							if (issue.Quantity == 1)
							{
								// For an unknown tag, an optional warning is shown first. The tag
								// is then either added to the local cache or, when only own tags
								// are reported, flagged as an incoming invader while connected and
								// skipped.
								var tag = ATRLiteRFID.GlobalManager.LocalRFIDCache.ReadCache(issue.OtherId);
								if (tag == null)
								{
									if (Properties.Settings.Default.WarnOnForeignTagReturn)
									{
										var warningMessage = new StringBuilder();

										VRFIDSTATUS status = null;
										try
										{
											status = VRFIDSTATUS.GetFirst("RFID = {0}", "RFID", issue.OtherId);
										}
										catch (Exception ex)
										{
											// A failed status lookup marks the manager
											// disconnected and the warning shows Unknown. The
											// connected value read above is not refreshed.
											ATRLiteManager.SetDisconnected(ex);
										}
										warningMessage = warningMessage.AppendFormat(CommonResources.ATRMessage.Foreign_Tag_detected,
												issue.OtherId,
												status == null ? CommonResources.ATRMessage.Unknown : status.ToString());


										ATRLiteManager.Global.OnWarningMessage(warningMessage.ToString(), MessageBoxButtons.OK,
												 true);
									}
									if (!needsMine)
									{
										tag = ATRLiteRFID.GlobalManager.LocalRFIDCache.AddNew(issue.OtherId);
									}
									else
									{
										if (connected)
										{
											ATRLiteRFID.GlobalManager.InvaderDetected(issue.OtherId, LocalRFID.RFIDStatus.InvaderIn);
										}
										continue;
									}
								}

								tag = ATRLiteRFID.GlobalManager.CreateTagReturn(tag, ATRLiteManager.Global.CurrentEmployee, false);
							}
							else if (issue.Quantity == -1)
							{
								var tag = ATRLiteRFID.GlobalManager.LocalRFIDCache.ReadCache(issue.OtherId);
								// For an unknown outgoing tag, it is added to the cache unless
								// only own tags are reported.
								if (tag == null && !needsMine)
								{
									tag = ATRLiteRFID.GlobalManager.LocalRFIDCache.AddNew(issue.OtherId);
								}
								else if (tag == null)
								{
									// needsMine is always true here because the branch above
									// handles the other case.
									if (needsMine)
									{
										if (connected)
										{
											ATRLiteRFID.GlobalManager.InvaderDetected(issue.OtherId, LocalRFID.RFIDStatus.InvaderOut);
										}
										continue;
									}
								}
								tag = ATRLiteRFID.GlobalManager.CreateTagIssue(tag, ATRLiteManager.Global.CurrentEmployee, ATRLiteManager.Global.CurrentUser1,
														ATRLiteManager.Global.CurrentUser2, ATRLiteManager.Global.CurrentUser3,
														ATRLiteManager.Global.CurrentUser4, ATRLiteManager.Global.CurrentUser5, ATRLiteManager.Global.CurrentUser6);
							}
						}
						else
						{
							// An issue with neither a CribBin nor an OtherId is skipped without
							// logging.
							continue;
						}
					}
					catch (Exception ex)
					{
						ATRLiteManager.Logger.Error(String.Format("Unable to create a transaction: CribBin: {0}, Quantity: {1}", issue.CribBin, issue.Quantity), ex);
					}
				}
			}
			// Raised on the worker thread after every branch, including the logging-only and
			// dropped cases, so handlers that touch WinForms controls must marshal to the UI
			// thread.
			if (mgr.EndPassiveIssue != null)
			{
				ATRLiteManager.Logger.Info("Done creating transactions: notifying the UI!");
				mgr.EndPassiveIssue(mgr);
			}
			else
			{
				ATRLiteManager.Logger.WarnFormat("No subscribers to EndPassiveIssue in PassiveIssueManager");
			}
		}
	}
}
