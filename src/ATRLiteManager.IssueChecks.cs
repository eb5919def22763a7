using ValviVik.ATR.BOL.Properties;
using ValviVik.ATR.Data;
using Csla;
using Csla.Validation;
using Csla.WORMapper;

using CommonResources;
using System.Collections.Generic;
using System.Windows.Forms;
using System;
using System.Linq;
using System.ComponentModel;
using ValviVik.CribMaster.Data;
using ValviVik.CribMaster.BOL.Managers.IssueManager;
using ValviVik.ATR.Data.BOL.Managers.WitWorkSheetManager;
using System.Text;
using System.IO;

using MachineManager = ValviVik.ATR.Hardware.MachineManager;
using STATION = ValviVik.ATR.Data.STATION;

namespace ValviVik.ATR.BOL
{
public partial class ATRLiteManager : IComponent
{
	/// <summary>
	/// Asks the user to remove items from kits, and goes down the line based on the quantity given.
	/// </summary>
	/// <param name="cribBin">The bin that the issue is occurring on.</param>
	/// <param name="kitInv">The kit inventry object.</param>
	/// <param name="quantity">The quantity to be issued</param>
	private bool IssueKit(STATION cribBin, Inventry kitInv, int quantity, out bool hardwareError, out bool notEnoughQuantity,
		ref List<string> itemsAlreadyPrompted )
	{
		notEnoughQuantity = false;
		hardwareError = false;

		if (cribBin == null)
		{
			OnWarningMessage(ATRMessage.Selected_item_unavailable, MessageBoxButtons.OK);
			return false;
		}

		if ( Settings.Default.EnforceDoorRestrictions && !Global.IsDoorAccessible( cribBin ) )
			return false;

		// A kit bin is handed to the overload without out flags and is always reported as a
		// success; both out flags stay false.
		if (cribBin.IsKitBin) {
			//We know it will not hardwareError or notEnoughQuantity, we are recursively
			//calling this anyway since it's a kit bin
			IssueKit(cribBin, kitInv, quantity, ref itemsAlreadyPrompted);
			return true;
		}

		//Get the amt of times we need to go through the BIN,
		//based on the Defauly Qty for the BIN
		int amt = quantity / cribBin.EffectiveDefaultQty;

		//Do it non-prompt way
		if (!MachineManager.GlobalManager.AskForIssueQuantity(cribBin.CribBin)) {
			int i;
			// i is declared outside the loop so the return can tell a full run (i ends at 0) from
			// a break (i stays at 1 or more).
			for (i = amt; i > 0; i--) {
				// we know that even if we are re-issuing from the same bin, we still want to refresh because 
				// the last refresh happened _before_ the last issue, and therefore, our store allocated qty
				// is most likely wrong.  
				cribBin = cribBin.Refresh();

				if (!Issue(cribBin, kitInv, cribBin.EffectiveDefaultQty, out hardwareError))
					break; // we check whether this succeeded, if it fails, we break, so that i < 0
			}
			// Success needs every pass to have issued and quantity to be an exact multiple: 12
			// with a default of 4 passes, 10 does not. A quantity below the default gives amt 0
			// and fails unless quantity is 0.
			return i <= 0 && amt * cribBin.EffectiveDefaultQty == quantity; // we were successfully able to iterate through all the needed qty
		}

		//Do it the prompt way
		else {
			var sb = new StringBuilder(
				string.Format( "Please take {0} items\r\n{1} - {2}\r\nfrom each bin",
						amt, cribBin.Item, cribBin.Description1 ) );
			sb.AppendLine();
			sb.AppendFormat(ATRMessage.Header_Item_Number, cribBin.Item);

			// Each item is prompted at most once per kit, compared upper-cased. Cancel stops the
			// issue before anything is taken.
			if ( !itemsAlreadyPrompted.Contains( cribBin.Item.ToUpper() ) &&
				OnWarningMessage(sb.ToString(), MessageBoxButtons.OKCancel )
					== DialogResult.Cancel )
				return false;
			itemsAlreadyPrompted.Add( cribBin.Item.ToUpper() );
			// In prompt mode the whole quantity is issued in one call, not one default quantity at
			// a time.
			return Issue(cribBin, kitInv, quantity, out hardwareError);
		}
	}

	public int AskUserQuantity( string askText )
	{
		return _askQuantity(askText);
	}

	private Func<ItemLimitOverride, string, bool> _itemLimitOverrideRequested;
	public event Func<ItemLimitOverride, string, bool> ItemLimitOverrideRequested
	{
		add { _itemLimitOverrideRequested += value; }
		remove { _itemLimitOverrideRequested -= value; }
	}

	/// <summary>
	/// Null when nobody subscribed. With several handlers, invoking the delegate returns only the
	/// last handler's result.
	/// </summary>
	private Func<ItemLimitOverride, string, bool> PromptForIssueOverride
	{
		get { return _itemLimitOverrideRequested; }
	}

	/// <summary>
	///To check whether we can issue
	/// </summary>
	public bool CanIssue(Inventry inv, bool isKit, out string msg)
	{
		// Checks run in order and the first failure decides msg. The craft-code and access checks
		// fill msg themselves.
		bool returnValue = false;

		if (inv == null)
			msg = ATRMessage.No_Item_Selected;
		else if(!isKit && (inv.Quantity < inv.DefaultQty.GetValueOrDefault(1)) )
			msg = ATRMessage.Not_Enough_Quantity_Available;
		else if (!Connected && inv.Serialized.GetValueOrDefault() == 1)
			msg = ATRMessage.Unable_to_issue_serialized_items_while_disconnected;
		else if (Connected && !Global.CurrentEmployeeHasItemCraftCode(inv.ItemNumber, out msg))
			return false;
		else if( !Global.ItemAccessCheck(inv, out msg))
			return false;
		else {
			msg = string.Empty;
			returnValue = true;
		}

		return returnValue;
	}


	bool CurrentEmployeeHasOverdueItems( out RuleSeverity severity, out string msg )
	{
		severity = RuleSeverity.Information;
		msg = string.Empty;
		// Disconnected, no employee, or the Ignore option all report no overdue items.
		if ( !Connected )
			return false;

		if ( string.IsNullOrEmpty( CurrentEmployee ) )
			return false;

		bool returnValue = false;

		try {
			IssueManager manager;
			manager = IssueManager.Create();

			if ( IssueManager.OverdueOption == IssueManager.OverdueOptionType.Ignore )
				returnValue = false;
			else {

				manager.EmployeeID = CurrentEmployee;
				// Only the broken rule whose name contains "OverdueCheckoutItems" matters. Its
				// severity and text go back to the caller.
				var rule = manager.BrokenRulesCollection
										.Where( o => o.RuleName.Contains( "OverdueCheckoutItems" ) )
										.FirstOrDefault();

				if ( rule != null ) {
					severity = rule.Severity;
					msg = rule.Description;
					returnValue = true;
				} else {
					returnValue = false;
				}
			}

		} catch ( Exception ex ) {
			// A server failure marks the manager disconnected and reports no overdue items instead
			// of blocking the issue.
			SetDisconnected( ex );
			returnValue = false;
		}

		return returnValue;
	}

	/// <summary>
	///To check whether we can issue
	/// </summary>
	public bool CanIssue(STATION station, out string msg)
	{
		bool returnValue = false;

		if (station == null)
			msg = ATRMessage.No_bin_selected;
		else if (station.InventryObject == null)
			msg = ATRMessage.No_item_in_bin;
		else if (station.StopIssue.GetValueOrDefault(false))
			msg = ATRMessage.Issue_disabled_for_the_selected_bin;
		//When it is a kit it does not matter whether quantity is enough in the bin and headuqaters
		else if(station.IsKitBin && CanIssue(station.InventryObject, station.IsKitBin, out msg))
			returnValue = true;
		else if (station.BinQuantity < station.EffectiveDefaultQty && station.BinQuantity != null)
			msg = ATRMessage.Not_enough_quantity_in_selected_bin;
		else if (CanIssue(station.InventryObject, station.IsKitBin, out msg)) {
			msg = string.Empty;
			returnValue = true;
		}

		return returnValue;
	}

	public bool BulkIssue(STATION cribBin, Inventry inv)
	{
		#region Preconditions
		// Child bins are refreshed so the quantity checks below see current stock.
		var child = cribBin as IChild;

		if (child != null && child.IsChild) {
			cribBin = cribBin.Refresh();
		}

		if (cribBin == null)
		{
			OnWarningMessage(ATRMessage.Selected_item_unavailable, MessageBoxButtons.OK);
			return false;
		}

		// A bin with no quantity, or one below its order point, cannot be bulk issued.
		if (!cribBin.BinQuantity.HasValue || cribBin.BinQuantity < cribBin.EffectiveOrderPoint.GetValueOrDefault(0))
		{
			OnErrorMessage(ATRMessage.The_selected_bin_does_not_have_enough_quantity_for_issue);
			return false;
		}

		#endregion

		#region Log ATRLiteTrans
		AtrLiteTrans issueTransaction = AtrLiteTrans.Create(cribBin.Crib);
		issueTransaction.CribBin = cribBin.CribBin;
		issueTransaction.EmployeeID = Global.CurrentEmployeeOrDefault;
		issueTransaction.Item = cribBin.Item;
		issueTransaction.UpdateStatus = (byte)UpdateStatus.WaitingForCribMaster;
		issueTransaction.Mode = (byte)LOGTRANSACTIONTYPE.BULK_ISSUE;
		// Bulk issues carry no quantity on the transaction. The amount is taken from the bin
		// below.
		issueTransaction.Quantity = null;
		issueTransaction.TransTime = LocalDateTimeHelper.CurrentTime;
		issueTransaction.TypeDescription = "BULK";
		issueTransaction.User1 = CurrentUser1;
		issueTransaction.User2 = CurrentUser2;
		issueTransaction.User3 = CurrentUser3;
		issueTransaction.User4 = CurrentUser4;
		issueTransaction.User5 = CurrentUser5;
		issueTransaction.User6 = CurrentUser6;
		issueTransaction.WONo = CurrentWO == null ? default(int?) : CurrentWO.WONo;
		issueTransaction.LotNo = cribBin.StationLotNo;
		#endregion

		// Issues everything above the order point and leaves the bin at it: 50 on hand with an
		// order point of 10 issues 40.
		issueTransaction = HandleNewTrans(cribBin, cribBin.BinQuantity.GetValueOrDefault(0) - cribBin.EffectiveOrderPoint.GetValueOrDefault(0), issueTransaction);
		cribBin = SaveStation(cribBin);

		if ( String.IsNullOrEmpty( CurrentEmployee ) )  // we need to save this without the employee session.
			issueTransaction = issueTransaction.Save();

		return true;
	}

	/// <summary>
	/// Check if serial can be issued, based on its status
	/// </summary>
	/// <param name="serial">Serial</param>
	/// <returns>true or false</returns>
	public bool IsAllowedIssueSerialStatus(LocalSerial serial)
	{
		return
			Settings.Default.AllowIssueInactiveGauge
				? serial.IsStatus(GaugeStatuses.Available) || serial.IsStatus(GaugeStatuses.Inactive)
				: serial.IsStatus(GaugeStatuses.Available);
	}
}
}
