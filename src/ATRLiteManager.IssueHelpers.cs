/*
 * Issue-side helpers for the manager: choosing the bins an item can be issued from, checking lot
 * expiry, item access codes and craft codes, building and recording issue transactions, saving
 * stations through their owning list, finding bins and items with serials not checked in, building
 * a receive filter, and pinging the server with a timeout. Many methods branch on Connected, and
 * when a server call throws they call SetDisconnected instead of letting the exception out, so the
 * manager falls back to its local path. Flags in Settings.Default switch most of the behaviour on
 * or off.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Csla;
using Csla.WORMapper;
using log4net;
using ValviVik.ATR.BOL;
using ValviVik.ATR.BOL.Properties;
using ValviVik.ATR.Data;
using ValviVik.ATR.Hardware;
using ValviVik.ATR.MachineManagement.MachineSpecificBL;
using ValviVik.CribMaster.BOL;
using ValviVik.CribMaster.BOL.Managers;
using ValviVik.CribMaster.BOL.Managers.IssueManager;
using ValviVik.CribMaster.BOL.Managers.Receiving;
using ValviVik.CribMaster.BOL.Util;
using ValviVik.CribMaster.Data;
using STATION = ValviVik.ATR.Data.STATION;

namespace ValviVik.ATR.BOL
{
	public partial class ATRLiteManager : IComponent
	{
		/// <summary>
		/// Runs only when ChecklistAfterOpen is set, the item's UseCheckList is 1 and the manager
		/// is connected. A null result from VerifyChecklist is reported as "Timed Out", so a
		/// confirmed run gives a message such as "Checklist Result: Confirmed in 12 seconds".
		/// </summary>
		private void CheckListAfterOpen(Inventry inv, AtrLiteTrans trans, bool saveTrans = false)
		{
			//checklist
			if (Settings.Default.ChecklistAfterOpen && inv.UseCheckList == 1 && Connected)
			{
				try
				{
					INVENTRY item = INVENTRY.Get(inv.ItemNumber);
					DateTime startTime = DateTime.Now;
					bool? result = VerifyChecklist(item, 0);

					if (Settings.Default.RecordChecklistDuration)
					{
						trans.Message = string.Format("Checklist Result: {0} in {1:0} seconds",
							result.HasValue ? (result.Value ? "Confirmed" : "Cancelled") : "Timed Out",
							DateTime.Now.Subtract(startTime).TotalSeconds);
						if (saveTrans)
						{
							trans = trans.Save();
						}
					}
				}
				catch (Exception ex)
				{
					// Any failure in the item fetch, the checklist or the save marks the manager
					// disconnected rather than reaching the caller.
					SetDisconnected(ex);
				}

			}
		}

		/// <summary>
		/// Returns true when the issue should be blocked because the bin's lot has expired or the
		/// offline warning was not acknowledged with OK; a bin with no lot number never blocks.
		/// </summary>
		private bool CheckLotNumberExpired(STATION cribBin)
		{
			if (cribBin.StationLotNo == null)
			{
				return false;
			}

			// Offline without lot confirmation the expiry cannot be looked up, so the user is only
			// warned and any result other than OK blocks.
			if (!Connected && !Settings.Default.IssueLotConfirmation)
			{
				DialogResult result = OnWarningMessage("Issuing in disconnected mode.\r\nCheck lot number for expiration",
					MessageBoxButtons.OK);

				return !(result == DialogResult.OK);
			}

			string msg = string.Empty;
			DateTime? lotExpirationDate = null;
			// Connected lookups read the server LotNumber; offline lookups read the LocalLotNumber
			// copy. Both fill the same date and message.
			if (Connected)
			{
				LotNumber lotNumber = LotNumber.Get(cribBin.StationLotNo.Value);
				if (lotNumber != null && lotNumber.LotExpirationDate != null)
				{
					lotExpirationDate = lotNumber.LotExpirationDate;
					msg = string.Format(CommonResources.ATRMessage.Item_0_is_associated_to_Lot_1_which_expires_2,
						lotNumber.LotItemNumber, lotNumber.LotNumberMember, lotExpirationDate.Value.ToShortDateString());
				}
			}
			else
			{
				LocalLotNumber localLotNumber = LocalLotNumber.Get(cribBin.StationLotNo.Value);
				if (localLotNumber != null)
				{
					if (localLotNumber.LotExpirationDate != null)
					{
						lotExpirationDate = localLotNumber.LotExpirationDate;
						msg = string.Format(CommonResources.ATRMessage.Item_0_is_associated_to_Lot_1_which_expires_2,
							localLotNumber.LotItemNumber, localLotNumber.LotNumberMember, lotExpirationDate.Value.ToShortDateString());
					}
				}
			}

			// The confirmation message is shown only for lots not yet expired; an expired lot is
			// not shown here and just returns true below.
			if (Settings.Default.IssueLotConfirmation)
			{
				if (lotExpirationDate != null && lotExpirationDate.Value >= DateTime.Now)
				{
					OnWarningMessage(msg, MessageBoxButtons.OK);
				}
			}
			// A lot with no expiration date returns false; one that expired yesterday returns
			// true.
			return lotExpirationDate != null && lotExpirationDate.Value < DateTime.Now;
		}

		/// <summary>
		/// Cribs that are not take-after-issue save the transaction, add it to checkout and lower
		/// the local bin count at once (10 on hand, issue 3, leaves 7; BinQuantity must have a
		/// value). Take-after-issue cribs keep the transaction pending, with its quantity zeroed
		/// unless TakeScreenSeedQuantity is set.
		/// </summary>
		private AtrLiteTrans HandleNewTrans(STATION cribBin, int quantity, AtrLiteTrans trans)
		{
			if (!MachineManager.GlobalManager.CribIsTakeAfterIssue(cribBin.CribBin))
			{
				trans = trans.Save();
				AddToCheckOut(trans);

				//adjust for OffLine mode; 
				cribBin.BinQuantity = cribBin.BinQuantity.Value - quantity;
			}
			else
			{

				if (!Settings.Default.TakeScreenSeedQuantity)
				{
					trans.Quantity = 0;
				}
				AddPendingTransaction(trans);
			}
			return trans;
		}

		/// <summary>
		/// Saves the station through whatever owns it. An editable root list saves just that item
		/// by index and returns the saved copy. A business list saves the whole list, and cribBin
		/// stays the instance passed in. Anything else saves itself.
		/// </summary>
		private static STATION SaveStation(STATION cribBin)
		{
			if (cribBin.GetRootObject() is WORMapperEditableRootList<STATION>)
			{
				var list = (WORMapperEditableRootList<STATION>)cribBin.GetRootObject();
				int indexOf = list.IndexOf(cribBin);

				list[indexOf] = cribBin;

				cribBin = list.SaveItem(indexOf);
			}
			else if (cribBin.GetRootObject() is WORMapperBusinessListBase<STATION>)
			{
				var rootList = (WORMapperBusinessListBase<STATION>)cribBin.GetRootObject();
				rootList = rootList.Save();
			}
			else
			{
				cribBin = cribBin.Save();
			}
			// Child stations are refreshed after the save so the returned object reflects stored
			// values.
			IChild child = cribBin;
			if (child != null && child.IsChild)
			{
				cribBin = cribBin.Refresh();
			}
			return cribBin;
		}

		/// <summary>
		/// A null quantity counts as 0, so rolling back 3 from null gives 3.
		/// </summary>
		private static void RollbackBinQty(STATION cribBin, int quantity)
		{
			cribBin.BinQuantity = cribBin.BinQuantity.GetValueOrDefault(0) + quantity;
		}

		/// <summary>
		/// Builds an unsaved issue transaction stamped WaitingForCribMaster, with the current
		/// employee, user fields and work order. The caller must save the transaction.
		/// </summary>
		private AtrLiteTrans CreateLocalSerialIssue(STATION cribBin, int quantity, string serialId,
			TimeSpan? checkListTimespan = null)
		{
			var trans = AtrLiteTrans.Create(cribBin.Crib);

			trans.CribBin = cribBin.CribBin;
			trans.EmployeeID = Global.CurrentEmployeeOrDefault;
			trans.Item = cribBin.Item;
			trans.SerialID = serialId;
			trans.UpdateStatus = (byte)UpdateStatus.WaitingForCribMaster;
			trans.Mode = (byte)RFIDTransType.Issue;
			trans.Quantity = quantity;
			trans.TransTime = LocalDateTimeHelper.CurrentTime;
			trans.TypeDescription = "ISSUE";
			trans.User1 = CurrentUser1;
			trans.User2 = CurrentUser2;
			trans.User3 = CurrentUser3;
			trans.User4 = CurrentUser4;
			trans.User5 = CurrentUser5;
			trans.User6 = CurrentUser6;
			trans.WONo = CurrentWO == null ? default(int?) : CurrentWO.WONo;

			// The duration message is written only when recording is enabled and a timespan was
			// passed in.
			if (Settings.Default.RecordChecklistDuration && checkListTimespan.HasValue)
			{
				trans.Message = string.Format(CommonResources.ATRMessage.Checklist_completed_in_0_seconds,
					checkListTimespan.Value.TotalSeconds);
			}
			// A serial that is known locally is marked status 2 and stamped with the time and
			// employee, then saved. An unknown serial leaves the transaction built with no serial
			// update.
			LocalSerial serial = LocalSerial.Get(trans.SerialID);
			if (serial != null)
			{
				serial.Status = 2;
				serial.StatusDate = LocalDateTimeHelper.CurrentTime;
				serial.SerialIDEmployee = trans.EmployeeID;
				serial = serial.Save();
			}
			return trans;
		}

		/// <summary>
		/// Offline always returns true. Only CraftCodeAccessFailure counts as a failure; other
		/// limit statuses pass. If the check throws, the result stays true and the manager is
		/// marked disconnected.
		/// </summary>
		public bool CurrentEmployeeHasItemCraftCode(string itemNumber, out string msg)
		{
			msg = string.Empty;
			if (!Connected) return true;
			bool hasCraftCode = true;

			try
			{
				hasCraftCode = IssueBin.CheckItemLimitsStatus(itemNumber, Global.CurrentEmployee, 1, null, ref msg) !=
				               IssueBin.ItemLimitStatus.CraftCodeAccessFailure;

			}
			catch (Exception ex)
			{
				SetDisconnected(ex);
			}

			return hasCraftCode;
		}

		/// <summary>
		/// Gets or sets the take after issue.
		/// </summary>
		/// <value>The take after issue.</value>
		public Func<IList<STATION>> TakeAfterIssue { get; set; }

		/// <summary>
		/// Gets the issue crib bins.
		/// </summary>
		/// <param name="inv">The inventory item.</param>
		/// <param name="kitIssue">if set to <c>true</c> [kit issue].</param>
		/// <returns></returns>
		public IEnumerable<STATION> GetIssueCribBins(Inventry inv, bool kitIssue)
		{
			// Each bin is checked against the first machine on its crib. When that machine
			// implements IExcludeBins it may drop the bin; a crib without such a machine keeps all
			// its bins.
			return GetIssueCribBins(inv, true, kitIssue).Select(s => new
			{
				s,
				m = MachineManager.GlobalManager
					                .Machines
					                .Where(mm => mm.Crib == s.Crib)
					                .FirstOrDefault() as IExcludeBins
			})
				.Where(a => a.m == null || !a.m.Exclude(a.s.CribBin))
				.Select(a => a.s);
		}

		/// <summary>
		/// Bins that hold serials not checked in, less any bin that also holds a checked-in serial.
		/// A bin with one serial out and one in is therefore removed.
		/// </summary>
		public List<string> GhostListBin()
		{


			var strList = new List<string>();

			LocalSerialList serialsOut = LocalSerial.GetList("STATUS != {0}", "SERIALID", new object[] { (int)ItemSerialStatus.CheckedIn });

			foreach (LocalSerial item in serialsOut)
			{
				strList.Add(item.CribBin);
			}

			LocalSerialList serialsIn = LocalSerial.GetList("STATUS = {0}", "SERIALID", new object[] { (int)ItemSerialStatus.CheckedIn });
			foreach (LocalSerial item in serialsIn)
			{
				strList.RemoveAll(item1 => item1 == item.CribBin);
			}

			// Blank bin values are dropped, and duplicates are removed on return.
			strList.RemoveAll(item => string.IsNullOrEmpty(item));

			return strList.Distinct().ToList();
		}

		/// <summary>
		/// Same rules as GhostListBin, applied to item numbers instead of bins.
		/// </summary>
		public List<string> GhostListItem()
		{


			var strList = new List<string>();

			LocalSerialList serialsOut = LocalSerial.GetList("STATUS != {0}", "SERIALID", new object[] { (int)ItemSerialStatus.CheckedIn });

			foreach (LocalSerial item in serialsOut)
			{
				strList.Add(item.ItemNumber);
			}

			LocalSerialList serialsIn = LocalSerial.GetList("STATUS = {0}", "SERIALID", new object[] { (int)ItemSerialStatus.CheckedIn });
			foreach (LocalSerial item in serialsIn)
			{
				strList.RemoveAll(item1 => item1 == item.ItemNumber);
			}

			strList.RemoveAll(item => string.IsNullOrEmpty(item));

			return strList.Distinct().ToList();
		}

		/// <summary>
		/// Bins are read from the local STATION table and ordered by DateLastReceipt. The
		/// permission filter is deferred and runs each time the result is enumerated.
		/// </summary>
		private IEnumerable<STATION> GetLocalIssueCribBins(Inventry inv, bool kitIssue)
		{
			bool checkSecurity = false;
			try
			{
				// Crib security applies only when connected, both security flags are set and at
				// least one crib is configured. If reading these throws, StopLoginOnDisconnect
				// decides instead.
				checkSecurity = Connected &&
				                Settings.Default.ATRTransSecurity &&
				                Settings.Default.CribSecurity &&
				                Settings.Default.MyCribs.Count > 0;
			}
			catch (Exception ex)
			{
				SetDisconnected(ex);
				checkSecurity = Settings.Default.StopLoginOnDisconnect;
			}
			Func<STATION, bool> checkItemPermission = st => true;
			if (checkSecurity)
			{
				var cribs = PermissionChecker.CheckAllCribsPermissions("Transaction:Issue Items");
				// With no permitted cribs and StopLoginOnDisconnect off, every bin is allowed.
				// With StopLoginOnDisconnect on, an empty crib list lets no bin through.
				if ((cribs.Count > 0) || Settings.Default.StopLoginOnDisconnect)
					checkItemPermission = (st) => cribs.Contains(st.Crib);
				else checkItemPermission = cb => true;
			}

			// Kit issues include empty bins; normal issues need BinQuantity above 0 and at least
			// the bin's EffectiveDefaultQty.
			if (kitIssue)
			{
				return STATION
					.GetEditableRootList("Item={0} AND (BINTYPE IS NULL OR BINTYPE <> 1) AND (StopIssue=0 OR StopIssue IS NULL)",
						"DateLastReceipt", inv.ItemNumber).Where((o) => checkItemPermission(o));
			}

			return STATION
				.GetEditableRootList(
				"Item={0} AND (BINTYPE IS NULL OR BINTYPE <> 1) AND BinQuantity > 0 AND (StopIssue=0 OR StopIssue IS NULL)",
				"DateLastReceipt", inv.ItemNumber).Where((o) => checkItemPermission(o) && (o.BinQuantity ?? 0) >= o.EffectiveDefaultQty);
		}

		/// <summary>
		/// Sums this bin's transactions that are not yet Complete. Issues add and other types
		/// subtract, so an issue of 5 and a return of 2 give 3; a null quantity counts as 0.
		/// </summary>
		private static int GetPendingTransQuantity(string cribBin)
		{
			var pendingTrans = AtrLiteTrans.GetReadOnlyList("CRIBBIN = {0} AND UPDATESTATUS <> {1}", "CRIBBIN",
				new object[] { cribBin, (byte)UploadStatus.Complete });

			//only consider +/- mode issues returns
			return
				pendingTrans.Select(o => o.TransType == RFIDTransType.Issue ? o.Quantity ?? 0 : -o.Quantity ?? 0).Sum();
		}

		/// <summary>
		/// Items the access check.
		/// </summary>
		/// <param name="inv">The inv.</param>
		/// <param name="msg">The MSG.</param>
		/// <returns></returns>
		public bool ItemAccessCheck(Inventry inv, out string msg)
		{
			// With no item there is no access code to check, so the check fails with its own
			// message.
			if (inv == null)
			{
				msg = CommonResources.ATRMessage.Unable_to_check_item_access_code_No_item_supplied;
				return false;
			}

			bool isValid = true;
			string itemAccessCode = inv.AccessCode;
			Employee empl = FetchCurrentEmployee();

			// When no employee is found, only an empty or "-" access code passes.
			if (empl == null)
			{
				//if item has no access code, or access code is -, no error
				if (!string.IsNullOrEmpty(itemAccessCode) && !itemAccessCode.Equals("-"))
				{
					isValid = false;
				}
			}
			else
			{
				// When an employee is present, the decision is left to the employee's
				// CanAccessItem rule.
				if (!empl.CanAccessItem(itemAccessCode))
					isValid = false;
			}

			if (!isValid)
			{
				msg = string.Format(CommonResources.ATRMessage.Employee_0_does_not_have_the_required_access_code_for_item_1,
					CurrentEmployee, inv.ItemNumber);
			}
			else
			{
				msg = string.Empty;
			}

			return isValid;
		}

		/// <summary>
		/// Gets or sets the serial id chooser.
		/// </summary>
		/// <value>The serial id chooser.</value>
		public Func<IList<LocalSerial>, string> SerialIdChooser { get; set; }

		/// <summary>
		/// Gets or sets the station chooser.
		/// </summary>
		/// <value>The station chooser.</value>
		public Func<IList<STATION>, string> StationChooser { get; set; }

		/// <summary>
		/// Gets the receive list.
		/// </summary>
		/// <returns></returns>
		public static ReceiveOneItemList GetReceiveList()
		{
			// The selector's receive filter is combined with a crib list built from MyCribs.
			var selector = ReceiveSelector.Create();
			selector.AllCribs = true;
			string filter = selector.GetReceiveFilter();

			var sb = new StringBuilder("ITEM IS NOT NULL AND CRIBBIN IS NOT NULL AND CRIB IN (");
			foreach (string crib in Settings.Default.MyCribs)
			{
				int cribNumber;
				if (int.TryParse(crib, out cribNumber))
					sb = sb.AppendFormat("{0},", cribNumber);
			}
			// Entries that are not numbers are skipped: "1","x","3" gives "CRIB IN (1,3)". If
			// nothing parses, the list becomes "(0)" so the SQL stays valid.
			sb = sb[sb.Length - 1] == ',' ? sb.Remove(sb.Length - 1, 1) : sb.Append("0");
			sb = sb.Append(")");

			// The selector's filter, when present, is placed in front and joined with AND.
			if (!string.IsNullOrEmpty(filter))
				filter = sb.Insert(0, string.Format("{0} AND ", filter)).ToString();
			else filter = sb.ToString();

			return ReceiveOneItemList.GetList(filter);
		}


		/// <summary>
		/// Pings the service.
		/// </summary>
		/// <param name="timeout">The timeout.</param>
		/// <returns></returns>
		public double PingService(int timeout)
		{
			// The lock serializes pings. Returns elapsed milliseconds, or -1 on a timeout, an
			// elapsed time over the timeout, or an error. The event is set only on a successful
			// ping, so a failed ping waits out the full timeout.
			lock (_pingLocker)
			{
				double roundTripMilliseconds = -1;

				try
				{
					DateTime sendTime = DateTime.Now;
					var resetEvent = new ManualResetEvent(false);
					var thread = new Thread(state =>
					{
						CallServerPing(state as ManualResetEvent);
						return;
					});
					thread.Start(resetEvent);
					if (resetEvent.WaitOne(timeout))
					{
						roundTripMilliseconds = DateTime.Now.Subtract(sendTime).TotalMilliseconds;
						Logger.DebugFormat("Ping returned in {0} milliseconds", roundTripMilliseconds);
						if (roundTripMilliseconds > timeout)
						{
							roundTripMilliseconds = -1;
						}
					}
					else
					{
						// A worker still running after the timeout is aborted so it cannot set the
						// event later.
						thread.Abort();
						roundTripMilliseconds = -1;
					}
					resetEvent.Dispose();
				}
				catch (Exception ex)
				{
					roundTripMilliseconds = -1;
					if (ex != null)
					{
						Exception innerEx = ex;
						for (; innerEx != null; innerEx = innerEx.InnerException)
						{
							Logger.Warn(
								String.Format("Error in SERVER PING COMMAND:\r\n{0}\n{1}", innerEx.Message, innerEx.StackTrace));
						}
					}
				}
				return roundTripMilliseconds;
			}
		}

		/// <summary>
		/// Sets the event only when Ping returns true. Exceptions are logged along with each inner
		/// exception and never rethrown.
		/// </summary>
		private static void CallServerPing(ManualResetEvent resetEvent)
		{
			try
			{
				if (ServerPingCommand.Ping(Settings.Default.PingReachesDb))
					resetEvent.Set();
			}
			catch (Exception ex)
			{
				if (ex != null)
				{
					Exception innerEx = ex;
					Logger.Warn(
						String.Format("Error in SERVER PING COMMAND:\r\n{0}\n{1}", innerEx.Message, innerEx.StackTrace));
					while (innerEx.InnerException != null)
					{
						innerEx = innerEx.InnerException;
						Logger.Warn(
							String.Format("Error in SERVER PING COMMAND:\r\n{0}\n{1}", innerEx.Message, innerEx.StackTrace));
					}
				}
			}
		}

		public DateTime? LastUploadTime
		{
			get { return _lastUploadTime; }
		}

		/// <summary>
		/// Records the current local time, which LastUploadTime then returns.
		/// </summary>
		public void RefreshUploadTime()
		{
			_lastUploadTime = LocalDateTimeHelper.CurrentTime;
		}

		/// <summary>
		/// Parses the first MyCribs entry, giving 0 when it is missing or not a number. Reading
		/// this property also updates ContextHelper.CurrentCrib when the parsed crib is positive
		/// and differs from it.
		/// </summary>
		public int ClientCrib
		{
			get
			{
				int cribFromConfig = 0;

				if (Settings.Default.MyCribs != null && Settings.Default.MyCribs.Count > 0)
					int.TryParse(Settings.Default.MyCribs[0], out cribFromConfig);

				if (cribFromConfig > 0 && cribFromConfig != ContextHelper.CurrentCrib)
				{
					ContextHelper.CurrentCrib = cribFromConfig;
				}

				return cribFromConfig;
			}
		}

		/// <summary>
		/// Gets the type of the issue mode.
		/// </summary>
		/// <value>The type of the issue mode.</value>
		public IssueMode IssueMode
		{
			get { return MachineManager.GlobalManager.IssueMode; }
		}


		public string BroadcastMessage { get; internal set; }
	}
}
