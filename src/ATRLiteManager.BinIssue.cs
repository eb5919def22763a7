/*
 * Dispenses a quantity of an item from a machine bin and records the issue transaction, returning
 * whether it succeeded and reporting hardware failures separately through an out flag. The partial
 * class runs a fixed chain of checks first: bin stock, item access, overdue items, item limits
 * when connected, expired lot, a pre-open checklist and the delayed-issue interval, each of which
 * can stop the issue. Serialized bins then pick a serial either from serials both available in
 * CribMaster and present locally (connected) or from local serials without pending transactions
 * (offline). Regular bins build an AtrLiteTrans, optionally authorize a card payment, dispense and
 * undo the records on failure. The shared crib context is switched for serialized issues and
 * restored afterwards, and the station is saved at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ValviVik.ATR.MachineManagement.Hardware;
using ValviVik.ATR.Data;
using ValviVik.ATR.Hardware;
using ValviVik.ATR.BOL;
using ValviVik.CribMaster.Data;
using ValviVik.CribMaster.BOL;
using Csla.WORMapper;
using Csla.Validation;
using Managers = ValviVik.CribMaster.BOL.Managers;
using IssueManager = ValviVik.CribMaster.BOL.Managers.IssueManager.IssueManager;
using IssueBin = ValviVik.CribMaster.BOL.Managers.IssueManager.IssueBin;
using ItemLimitOverride = ValviVik.CribMaster.BOL.Managers.IssueManager.ItemLimitOverride;
using IssueBinFlags = ValviVik.CribMaster.BOL.Managers.IssueManager.IssueBinFlags;
using Actions = ValviVik.CribMaster.BOL.Managers.IssueManager.Actions;
using STATION = ValviVik.ATR.Data.STATION;
using Settings = ValviVik.ATR.BOL.Properties.Settings;
using Resources = ValviVik.CribMaster.BOL.Properties.Resources;
using ValviVik.CribMaster.Data.Util;
using log4net;

namespace ValviVik.ATR.BOL
{
	public partial class ATRLiteManager
	{
		/// <summary>
		/// Issue the quantity to the selected bin
		/// </summary>
		public bool Issue(STATION cribBin, Inventry inv, int quantity, out bool hardwareError)
		{
			bool successful = true;

			var child = cribBin as IChild;
			// A child station is refreshed before use; for a null cribBin the "as" cast gives
			// null, so this is skipped and the null case is handled below.
			if (child != null && child.IsChild) cribBin = cribBin.Refresh();

			hardwareError = false;

			// A zero or negative quantity fails silently with no message, but still falls through
			// to SaveStation at the end.
			if (quantity <= 0)
			{
				successful = false;
			}
			else if (cribBin == null)
			{
				OnWarningMessage(CommonResources.ATRMessage.Selected_item_unavailable, MessageBoxButtons.OK);
				// Returns before SaveStation, since there is no station to save.
				return false;
			}
			else
			{
				// The do/while(false) block lets every failing check "break" out to the
				// crib-context reset and SaveStation below; the "return false" statements inside
				// leave immediately and bypass both.
				do
				{
					Logger.InfoFormat("Issuing {0} items from cribbin {1}", quantity, cribBin.CribBin);
					var ruleSeverity = RuleSeverity.Information;
					var msg = string.Empty;

					#region check bin qty
					// A null BinQuantity counts as empty; e.g. a bin holding 3 with quantity 5
					// stops here.
					if (cribBin.BinQuantity == null || cribBin.BinQuantity.Value < quantity)
					{
						OnErrorMessage(CommonResources.ATRMessage.The_selected_bin_does_not_have_enough_quantity_for_issue);
						successful = false;
						break;
					}
					#endregion

					#region check allow issue
					if (!ItemAccessCheck(inv, out msg))
					{
						OnErrorMessage(msg);
						successful = false;
						break;
					}
					#endregion

					#region check overdue status
					if (CurrentEmployeeHasOverdueItems(out ruleSeverity, out msg))
					{
						var itemClass = ITEMCLASS.GetFirst("ItemClass={0}", string.Empty, inv.ItemClass);

						// Overdue-item prompts apply only when the item's class has no restriction
						// option (null class or option 0); any non-zero option skips them.
						if (((itemClass == null ? (byte?)null : itemClass.ItemRestrictionOption) ?? 0) == 0)
						{
							if (ruleSeverity == RuleSeverity.Warning)
							{
								// A Warning lets the user continue with OK; an Error always stops
								// the issue.
								if (OnWarningMessage(msg, MessageBoxButtons.OKCancel) == DialogResult.Cancel)
								{
									successful = false;
									break;
								}
							}
							else if (ruleSeverity == RuleSeverity.Error)
							{
								OnWarningMessage(msg, MessageBoxButtons.OK);
								successful = false;
								break;
							}
						}
					}
					#endregion

					// Item limits are checked only while connected, because the override needs the
					// CribMaster station record.
					if (Connected)
					{
						#region check item limits
						// If the limit is reached but the station cannot be fetched, no prompt is
						// shown and the issue continues.
						if (CheckItemLimits(inv, quantity, out msg) == IssueBin.ItemLimitStatus.LimitReached)
						{
							var station = ValviVik.CribMaster.Data.STATION.Get(cribBin.CribBin);
							if (station != null)
							{
								//the item limit status check requires a filled in IssueBin() object
								//build an IssueBin(), check the limits, if limit exceeded build the 
								//ItemLimitOverride and ask the user to approve
								var iBin = IssueBin.Create();
								iBin.Initialize(station, quantity, IssueBinFlags.Normal, Actions.None);
								var limitOverride = iBin.ItemLimitOverride;

								if (limitOverride == null) limitOverride = ItemLimitOverride.Create(iBin);
								else limitOverride.Initialize(iBin);

								limitOverride.IssueToEmployee = CurrentEmployee;

								// A missing override prompt handler is treated the same as the
								// user refusing the override.
								if (PromptForIssueOverride == null || !PromptForIssueOverride(limitOverride, msg))
								{
									successful = false;
									break;
								}
							}
						}
						#endregion
					}

					if (CheckLotNumberExpired(cribBin))
					{
						string expiredLotMessage;
						// Offline with lot confirmation enabled, the lot details come from the
						// local lot cache; otherwise the lot is read through LotNumber.
						if (!Connected && Settings.Default.IssueLotConfirmation)
						{
							LocalLotNumber localLot = LocalLotNumber.Get(cribBin.StationLotNo);
							expiredLotMessage = string.Format(
									"{0}\r\nPress OK to continue or Cancel to stop issue",
									string.Format(Resources.IDS_MSG_LOTEXPIRED, localLot.LotNumberMember, localLot.LotExpirationDate));

						}
						else
						{
							LotNumber lot = LotNumber.Get(cribBin.StationLotNo);
							expiredLotMessage = string.Format(
									"{0}\r\nPress OK to continue or Cancel to stop issue",
									string.Format(Resources.IDS_MSG_LOTEXPIRED, lot.LotNumberMember, lot.LotExpirationDate));
						}

						if (OnWarningMessage(expiredLotMessage, MessageBoxButtons.OKCancel) == DialogResult.Cancel)
						{
							successful = false;
							break;
						}
					}

					TimeSpan? checkListDuration = null;
					bool? confirmed = null;

					// The checklist runs before the bin opens only when the item uses one, the
					// manager is connected and ChecklistAfterOpen is off; otherwise
					// CheckListAfterOpen handles it after the transaction is created.
					if (inv.UseCheckList == 1 && Connected && !Settings.Default.ChecklistAfterOpen)
					{
						#region set checklist

						try
						{
							INVENTRY csInventry = INVENTRY.Get(inv.ItemNumber);

							var checkListDateStart = DateTime.Now;

							confirmed = VerifyChecklist(csInventry, 0);

							// Any result other than true, including null, stops the issue.
							if (confirmed != true)
							{
								successful = false;
								break;
							}

							if (Settings.Default.RecordChecklistDuration)
							{
								// The duration is recorded only after a confirmed checklist and is
								// later written into the regular-bin transaction message.
								checkListDuration = DateTime.Now.Subtract(checkListDateStart);
							}
						}
						catch (Exception ex)
						{
							// A failure while loading or verifying the checklist marks the manager
							// disconnected, and the issue carries on without a confirmed
							// checklist.
							SetDisconnected(ex);
						}

						#endregion
					}

					#region check delayed issue interval
					// The bin's own interval takes precedence over the item's; if both are null
					// the delay check is skipped.
					int? delayedTime = cribBin.DelayedIssueInterval != null ? cribBin.DelayedIssueInterval : inv.DelayedIssueInterval;

					var delayIssueInterval = delayedTime.HasValue ? delayedTime.Value : 0;

					if (cribBin.DateLastReceipt != null && delayIssueInterval != 0)
					{
						// Example: interval 30, last receipt 12 minutes ago gives totMinutes 12,
						// so the warning reports 18 minutes left.
						var totMinutes = (int)LocalDateTimeHelper.CurrentTime.Subtract(cribBin.DateLastReceipt.Value).TotalMinutes;
						if (totMinutes < delayIssueInterval)
						{
							msg = string.Format(CommonResources.ATRMessage.Item_0_has_an_1_minutes_left_to_reach_its_issue_delay_time,
								cribBin.Item, delayIssueInterval - totMinutes);
							if (OnWarningMessage(msg, MessageBoxButtons.OKCancel) == DialogResult.Cancel)
							{
								successful = false;
								break;
							}
						}
					}
					#endregion

					if (cribBin.Serialized == 1)
					{
						#region serialized issue
						ValviVik.CribMaster.BOL.ContextHelper.CurrentCrib = MachineManagement.Utilities.CribOf(cribBin.CribBin);
						// localSerials keeps only serials whose status allows issue;
						// pendingTranses holds local transactions that carry a serial and have an
						// update status other than 2.
						var ctx = new
						{
							localSerials = cribBin.SerialIDCollection.Where(s => IsAllowedIssueSerialStatus(s)),
							pendingTranses = AtrLiteTrans.GetList("SERIALID IS NOT NULL AND UPDATESTATUS <> 2"),
						};

						if (CheckStopLoginOnDisconnectLogout())
							return false;

						if (Connected)
						{
							#region serial ids are retrieved from cribmaster

							IssueBin issueBin = new IssueBin();
							var station = ValviVik.CribMaster.Data.STATION.Get(cribBin.CribBin);
							if (station == null)
							{
								throw new Exception(CommonResources.ATRMessage.Unable_to_fetch_bin_from_CribMaster_database);
							}
							// The IssueBin is initialized with the station's effective default
							// quantity so that AvailableSerialIDList can be read from it.
							issueBin.Initialize(station, station.EffectiveDefaultQty, IssueBinFlags.Normal, Actions.None);

							var im = IssueManager.Create();
							im.EmployeeID = CurrentEmployee;
							im.WONo = CurrentWO == null ? (int?)null : CurrentWO.WONo;

							var userTableInfos = Data.BinaryImage.GetUserTableInfo();

							UserTableInfo csUser1 = GetUserTableInfo(userTableInfos, 1);
							UserTableInfo csUser2 = GetUserTableInfo(userTableInfos, 2);
							UserTableInfo csUser3 = GetUserTableInfo(userTableInfos, 3);
							UserTableInfo csUser4 = GetUserTableInfo(userTableInfos, 4);
							UserTableInfo csUser5 = GetUserTableInfo(userTableInfos, 5);
							UserTableInfo csUser6 = GetUserTableInfo(userTableInfos, 6);

							// Each user field is copied to the issue manager only if that field is
							// used in the current user-table context.
							if (csUser1.IsUsed(Global.CurrentUserTableContext))
								im.User1 = CurrentUser1;

							if (csUser2.IsUsed(Global.CurrentUserTableContext))
								im.User2 = CurrentUser2;

							if (csUser3.IsUsed(Global.CurrentUserTableContext))
								im.User3 = CurrentUser3;

							if (csUser4.IsUsed(Global.CurrentUserTableContext))
								im.User4 = CurrentUser4;

							if (csUser5.IsUsed(Global.CurrentUserTableContext))
								im.User5 = CurrentUser5;

							if (csUser6.IsUsed(Global.CurrentUserTableContext))
								im.User6 = CurrentUser6;

							#region get available serial number
							// The cross join filtered on SerialID keeps local serials that
							// CribMaster also lists as available; e.g. CribMaster [A,B,C] and
							// local [B,C,D] give [B,C].
							var avSerialIDList = issueBin.AvailableSerialIDList;
							var availableSerialStates =
								from i in avSerialIDList
								from j in ctx.localSerials
								select new { i, j };
							var availableIssueBin = new List<LocalSerial>(from a in availableSerialStates
																		  where a.i.SerialID == a.j.SerialID
																		  select a.j);
							#endregion

							if (availableIssueBin.Count == 0)
							{
								OnErrorMessage(CommonResources.ATRMessage.No_serial_ids_available);
								successful = false;
								break;
							}
							// Rule identifiers passed to OnWarningOrError; both the issue bin and
							// the issue manager must pass them for the serial to be issued.
							var appliedRules = new[]
								{
								"rule://IssuePermissionRequiredExceptOnATR/CribBin",
								"rule://ValidateUserField/User1",
								"rule://ValidateUserField/User2",
								"rule://ValidateUserField/User3",
								"rule://ValidateUserField/User4",
								"rule://ValidateUserField/User5",
								"rule://ValidateUserField/User6",
								"rule://CheckListRequired/RequiresCheckList",
							};
							// With a single candidate the rules are checked before dispensing, and
							// the bin is asked for exactly one unit.
							if (availableIssueBin.Count == 1)
							{
								issueBin.SerialID = availableIssueBin[0].SerialID;
								if (OnWarningOrError(issueBin, appliedRules) && OnWarningOrError(im, appliedRules))
								{
									#region attempt issue
									MostRecentIssueBin = cribBin.CribBin;
									try
									{
										if (CheckStopLoginOnDisconnectLogout())
										{
											return false;
										}
										// With BookOnHardwareFailure set, the serial transaction
										// is recorded even when the machine reports a failed
										// dispense.
										if (MachineManager.GlobalManager.Issue(cribBin.CribBin, 1,
											cribBin.BinQuantity.HasValue ? cribBin.BinQuantity.Value : 0)
											|| Settings.Default.BookOnHardwareFailure)
										{
											var t = CreateLocalSerialIssue(cribBin, quantity, issueBin.SerialID, checkListDuration);
											CheckListAfterOpen(inv, t);
											t = HandleNewTrans(cribBin, quantity, t);
										}
										else
										{
											hardwareError = true;
											successful = false;
											break;
										}
									}
									catch (Exception ex)
									{
										OnErrorMessage(CommonResources.ATRMessage.Error_issuing_serialized_item, ex);
										RollbackBinQty(cribBin, quantity);
										successful = false;
										break;
									}
									#endregion
								}
								else
								{
									successful = false;
									break;
								}
							}
							else if (!availableIssueBin.Any(s => IsAllowedIssueSerialStatus(s)))
							{
								ErrorMessage(CommonResources.ATRMessage.Error_issuing_serialized_item, msg, MessageBoxButtons.OK, true);
								break;
							}
							else
							{
								#region transmit
								if (CheckStopLoginOnDisconnectLogout())
								{
									return false;
								}
								// This dispense uses the bin's effective default quantity, not the
								// requested quantity.
								if (MachineManager.GlobalManager.Issue(
									cribBin.CribBin, cribBin.EffectiveDefaultQty,
									cribBin.BinQuantity.HasValue ? cribBin.BinQuantity.Value : 0))
								{
									MostRecentIssueBin = cribBin.CribBin;

									issueBin.SerialID = SerialIdChooser(availableIssueBin);

									// Each serial that fails the rules has its bin quantity rolled
									// back, is removed and triggers a new dispense; e.g. [B,C]
									// where B fails leaves [C] and a second dispense before C is
									// validated.
									while (availableIssueBin.Count > 0 &&
											(!OnWarningOrError(issueBin, appliedRules) || !OnWarningOrError(im, appliedRules)))
									{
										#region remove invalid serial
										RollbackBinQty(cribBin, cribBin.EffectiveDefaultQty);

										availableIssueBin.RemoveAll(e => issueBin.SerialID == e.SerialID);

										if (availableIssueBin.Count > 0 && MachineManager.GlobalManager.Issue(
											cribBin.CribBin, cribBin.EffectiveDefaultQty,
											cribBin.BinQuantity.HasValue ? cribBin.BinQuantity.Value : 0))
										{
											MostRecentIssueBin = cribBin.CribBin;
											issueBin.SerialID = SerialIdChooser(availableIssueBin);
										}
										else
										{
											// A hardware error is reported only when serials
											// remained but the re-dispense failed; running out of
											// valid serials is a plain failure.
											hardwareError = availableIssueBin.Count > 0;
											successful = false;
											availableIssueBin.Clear();
										}
										#endregion
									}

									//local ids are available for issue
									#region attempt issue
									if (availableIssueBin.Count > 0)
									{
										try
										{
											var t = CreateLocalSerialIssue(cribBin, quantity, issueBin.SerialID, checkListDuration);
											CheckListAfterOpen(inv, t);
											t = HandleNewTrans(cribBin, quantity, t);
										}
										catch (Exception ex)
										{
											OnErrorMessage(CommonResources.ATRMessage.Error_issuing_serialized_item, ex);
											// When booking on hardware failure, the bin quantity
											// is kept even though recording the issue failed.
											if (!Settings.Default.BookOnHardwareFailure)
												RollbackBinQty(cribBin, quantity);
											successful = false;
											break;
										}
									}
									#endregion
								}
								else
								{
									#region cant transmit
									var status = MachineManager.GlobalManager.QueryStatus(cribBin.CribBin);
									Logger.ErrorFormat("Machine error: {0}", status.ToString());
									hardwareError = true;
									successful = false;
									break;
									#endregion
								}
								#endregion
							}
							#endregion
						}
						else
						{
							#region connectionless issue

							// Offline, a local serial is available only if no pending transaction
							// already uses it; e.g. local [B,C] with a pending transaction for C
							// gives [B].
							var availableIssueBin = new List<LocalSerial>(ctx.localSerials.Where(l => !ctx.pendingTranses.Any(pt => pt.SerialID.Equals(l.SerialID))));

							if (availableIssueBin.Count == 0)
							{
								OnErrorMessage(CommonResources.ATRMessage.No_serial_ids_available);
								successful = false;
								break;
							}

							if (availableIssueBin.Count == 1)
							{
								var serial = availableIssueBin[0].SerialID;

								MostRecentIssueBin = cribBin.CribBin;

								#region attempt issue
								try
								{
								// Unlike the connected single-serial path, no issue rules are
								// checked offline, and the bin quantity is not rolled back if
								// recording throws.
								if (MachineManager.GlobalManager.Issue(cribBin.CribBin, 1,
									cribBin.BinQuantity.HasValue ? cribBin.BinQuantity.Value : 0)
									|| Settings.Default.BookOnHardwareFailure)
									{
										var t = CreateLocalSerialIssue(cribBin, quantity, serial, checkListDuration);
										CheckListAfterOpen(inv, t);
										t = HandleNewTrans(cribBin, quantity, t);
									}
									else
									{
										hardwareError = true;
										successful = false;
										break;
									}
								}
								catch (Exception ex)
								{
									OnErrorMessage(CommonResources.ATRMessage.Error_issuing_serialized_item, ex);
									successful = false;
									break;
								}
								#endregion
							}
							else
							{
								// Offline multi-serial issues dispense one unit, then choose the
								// serial.
								if (MachineManager.GlobalManager.Issue(
											cribBin.CribBin, 1,
											cribBin.BinQuantity.HasValue ? cribBin.BinQuantity.Value : 0))
								{
									MostRecentIssueBin = cribBin.CribBin;

									var serial = SerialIdChooser(availableIssueBin);

									#region attempt issue
									try
									{
										var t = CreateLocalSerialIssue(cribBin, quantity, serial, checkListDuration);
										CheckListAfterOpen(inv, t);
										t = HandleNewTrans(cribBin, quantity, t);
									}
									catch (Exception ex)
									{
										OnErrorMessage(CommonResources.ATRMessage.Error_issuing_serialized_item, ex);
										if (!Settings.Default.BookOnHardwareFailure)
											RollbackBinQty(cribBin, quantity);
										successful = false;
										break;
									}
									#endregion
								}
								else
								{
									#region cant dispense
									var status = MachineManager.GlobalManager.QueryStatus(cribBin.CribBin);
									Logger.ErrorFormat("Machine error: {0}", status.ToString());

									hardwareError = true;
									successful = false;
									break;
									#endregion
								}
							}
							#endregion
						}
						#endregion
					}
					else
					{
						#region issue regular bin

						if (CheckStopLoginOnDisconnectLogout())
						{
							return false;
						}
						Logger.InfoFormat("About to Issue {0} items from bin {1}", quantity, cribBin.CribBin);
						// t, payment and vended record how far the issue got so the catch block
						// below undoes only what was actually done.
						AtrLiteTrans t = null;
						CCAuthArgs payment = null;
						var vended = false;
						try
						{
							MostRecentIssueBin = cribBin.CribBin;
							t = ValviVik.ATR.Data.AtrLiteTrans.Create(cribBin.Crib);
							t.CribBin = cribBin.CribBin;
							t.EmployeeID = Global.CurrentEmployeeOrDefault;
							t.Item = cribBin.Item;
							// The transaction is stored as waiting for CribMaster so it can be
							// sent later.
							t.UpdateStatus = (byte)UpdateStatus.WaitingForCribMaster;
							t.Mode = (byte)RFIDTransType.Issue;
							t.Quantity = quantity;
							t.TransTime = LocalDateTimeHelper.CurrentTime;
							t.TypeDescription = "ISSUE";
							t.User1 = CurrentUser1;
							t.User2 = CurrentUser2;
							t.User3 = CurrentUser3;
							t.User4 = CurrentUser4;
							t.User5 = CurrentUser5;
							t.User6 = CurrentUser6;
							t.WONo = CurrentWO == null ? (int?)null : CurrentWO.WONo;
							t.LotNo = cribBin.StationLotNo;
							if (Settings.Default.RecordChecklistDuration && checkListDuration != null)
							{
								t.Message = string.Format("Checklist Result: {0} in {1:0} seconds",
									confirmed == null ? "Timed Out" : confirmed == true ? "Confirmed" : "Cancelled", checkListDuration.Value.TotalSeconds);
							}
							// qty is the bin level read before HandleNewTrans and is passed to the
							// machine with the dispense request.
							var qty = cribBin.BinQuantity.HasValue ? cribBin.BinQuantity.Value : 0;
							t = HandleNewTrans(cribBin, quantity, t);
							if (Settings.Default.PaymentKiosk)
							{
								// Payment is authorized after the transaction exists but before
								// the machine opens, so a decline or a missing result removes the
								// transaction, its card batch rows and the quantity change without
								// dispensing.
								payment = AuthorizePayment(new List<AtrLiteTrans>(new[] { t }));
								if (payment == null || payment.Status == CCAuthArgs.ApprovalStatus.Declined)
								{
									RemovePendingTransaction(t);
									ValviVik.ATR.Data.CCBatchTrans.DeleteAllDirect("ATRLiteTransID = {0}", t.Id);
									ValviVik.ATR.Data.AtrLiteTrans.DeleteByKey(t.Id);
									RollbackBinQty(cribBin, quantity);
									successful = false;
									break;
								}
							}
							// With BookOnHardwareFailure set, a failed dispense keeps the
							// transaction and payment, and successful stays true while
							// hardwareError is set.
							if (!MachineManager.GlobalManager.Issue(cribBin.CribBin, quantity, qty))
							{
								var status = MachineManager.GlobalManager.QueryStatus(cribBin.CribBin);
								Logger.ErrorFormat("Machine error: {0}", status.ToString());

								hardwareError = true;
								if (!Settings.Default.BookOnHardwareFailure)
								{
									if (Settings.Default.PaymentKiosk)
									{
										ValviVik.ATR.Data.CCBatchTrans.DeleteAllDirect("ATRLITETRANSID = {0}", t.Id);
										VoidPayment(payment);
									}
									RemovePendingTransaction(t);
									ValviVik.ATR.Data.AtrLiteTrans.DeleteByKey(t.Id);
									RollbackBinQty(cribBin, quantity);
									successful = false;
								}
							}
							else
							{
								vended = true;
								// Only an accepted authorization is captured, and only once the
								// machine reported a successful dispense.
								if (Settings.Default.PaymentKiosk && payment.Status == CCAuthArgs.ApprovalStatus.Accepted)
								{
									CapturePayment(payment);
								}
								CheckListAfterOpen(inv, t, true);
								successful = true;
							}
						}
						catch (Exception ex)
						{
							OnErrorMessage(CommonResources.ATRMessage.Error_Issuing_Item, true, ex);
							// Records are undone only if a transaction was created, nothing was
							// vended and no hardware error occurred; the bin quantity is rolled
							// back only for a transaction that is no longer new.
							if (t != null && !vended && !hardwareError)
							{
								if (payment != null)
									VoidPayment(payment);
								RemovePendingTransaction(t);
								ValviVik.ATR.Data.CCBatchTrans.DeleteAllDirect("ATRLITETRANSID = {0}", t.Id);
								ValviVik.ATR.Data.AtrLiteTrans.DeleteByKey(t.Id);
								if (!t.IsNew)
									RollbackBinQty(cribBin, quantity);
							}
							successful = false;
						}
						#endregion
					}
				}
				while (false);
				// Restores the client's crib context changed at the start of the serialized
				// branch; skipped when a return left the method earlier.
				if (cribBin.Serialized == 1) ValviVik.CribMaster.BOL.ContextHelper.CurrentCrib = ClientCrib;
			}
			// Every path that reaches here saves the station, including the silent failure for a
			// non-positive quantity.
			cribBin = SaveStation(cribBin);
			return successful;
		}
	}
}
