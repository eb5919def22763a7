using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
#if !WindowsCE
using System.Data.SqlClient;
#endif
using System.IO;
using System.ComponentModel;
using System.Data;
using CommonResources;
using Csla;
using Csla.WORMapper;
using log4net;
using ValviVik.ATR.Data;
using ValviVik.CribMaster.BOL;
using ValviVik.CribMaster.BOL.Managers;
using ValviVik.CribMaster.BOL.Managers.IssueManager;
using ValviVik.CribMaster.Data;
using ValviVik.CribMaster.Data.Util;
using ValviVik.ATR.BOL;
using ValviVik.ATR.Hardware;
using ValviVik.ATR.MachineManagement.MachineSpecificBL;
using STATION = ValviVik.ATR.Data.STATION;

namespace ValviVik.ATR.BOL
{
    public partial class ATRLiteManager : IComponent, IDisposable
    {
        /// <summary>
        /// Creates a new instance of the ATR manager.
        /// </summary>
        private class Creator
        {
            internal static readonly ATRLiteManager _instance;

            private Creator()
            {
            }

            // Explicit static constructor to tell C# compiler
            // not to mark type as beforefieldinit
            static Creator()
            {
                _instance = new ATRLiteManager();
            }
        }

        public IssueBin.ItemLimitStatus CheckItemLimits(Inventry inv, int quantity, out string failMessage)
        {
            IssueBin.ItemLimitStatus status = IssueBin.ItemLimitStatus.Clear;
            // Initialize output parameter - ss#61705
            failMessage = string.Empty;
            // #27384 - enabled by default
            if (GlobalSettingsCache.Get("Options", "EnableItemLimits", false))
            {
                // Grab basic item info
                string itemNumber = inv.ItemNumber;
                Logger.InfoFormat("Checking item limits for item {0}", itemNumber);

                /* Task #11921
                 * Here we need to determine two pending issue quantities.
                 * One for the specified item and one for the entire item 
                 * class.  If item doesn't have a class then just get
                 * all the pending transactions.  Otherwise if pending
                 * transaction is for the specified item OR item class then
                 * add it to the running total for item class.
                 */
                int pendingItemQty = 0;
                int pendingGroupQty = 0;
                // Get issues that haven't yet been committed
                IList<AtrLiteTrans> pendingTrans;
                if (String.IsNullOrEmpty(inv.ItemClass))
                {
                    pendingTrans = AtrLiteTrans.GetReadOnlyList("Item = {0} AND UpdateStatus = {1}", "",
                                                        itemNumber, (byte)UpdateStatusValues.PendingTransaction);
                }
                else
                {
                    pendingTrans = AtrLiteTrans.GetReadOnlyList(
                        "UpdateStatus = {0} AND (Item = {1} OR EXISTS (SELECT * FROM INVENTRY WHERE ITEM=ITEMNUMBER AND ITEMCLASS={2}))", "",
                        (byte)UpdateStatusValues.PendingTransaction, itemNumber, inv.ItemClass);
                }
                pendingItemQty += pendingTrans.Where(o => o.Item.Equals(itemNumber, StringComparison.OrdinalIgnoreCase)).Select(o => o.NetQuantity).Sum();
                pendingItemQty += _pendingTrans.Where(o => o.Item.Equals(itemNumber, StringComparison.OrdinalIgnoreCase)).Select(o => o.NetQuantity).Sum();
                Logger.DebugFormat("Pending quantity of {0} found for item {1}", pendingItemQty, itemNumber);
                if (!String.IsNullOrEmpty(inv.ItemClass))
                {
                    pendingGroupQty += pendingTrans.Select(o => o.NetQuantity).Sum();
                    pendingGroupQty += _pendingTrans.Where(o => o.ItemClass.Equals(inv.ItemClass, StringComparison.OrdinalIgnoreCase)).Select(o => o.NetQuantity).Sum();
                    Logger.DebugFormat("Pending quantity of {0} found for group {1}", pendingGroupQty, inv.ItemClass);
                }
                try
                {
                    status = IssueBin.CheckItemLimitsStatus(itemNumber, CurrentEmployee, quantity, pendingItemQty, pendingGroupQty, null, out failMessage);
                    Logger.DebugFormat("CheckItemLimitStatus: Item '{0}', Employee '{1}', Qty {2}, Pending Qty {3}, Pending Group Qty {4} : status is {5} ({6})", itemNumber, CurrentEmployee, quantity, pendingItemQty, pendingGroupQty, status, failMessage);
                }
                catch (Exception ex)
                {
                    SetDisconnected(ex);
                    failMessage = string.Format(ATRMessage.Unable_to_check_Item_Limits_0_, ex.Message);
                }
            }
            return status;
        }

        #region lookup recent issue bin
        public string MostRecentIssueBin { get; set; }

		#endregion



        public IEnumerable<AtrLiteTrans> CreateTakeData()
        {

            foreach (ItemNumber item in ItemNumber.GetList())
            {
                AtrLiteTrans trans = AtrLiteTrans.NewAtrLiteTrans(UpdateStatusValues.PendingTransaction);
                trans.Item = item.ItemNo;
                trans.ReferenceNumber = DateTime.Now.ToString();
                trans.Received = 9;
                trans.ReceiveBy = "Jordan";
                if (item.SerialNo > 0)
                {
                    SerialNumber serial = SerialNumber.GetListByItem(item.ItemNo).FirstOrDefault();
                    if (serial != null)
                    {
                        IndivItemSerial serialItem = IndivItemSerial.NewIndivItemSerial();
                        serialItem.SerialNumber = serial.SerialNo;
                        trans.AddIndivItemSerials(serialItem);
                    }
                }

                yield return trans;
            }
        }

        #region events
        public class MultiIssueEventargs : EventArgs
        {
            public string CribBin { get; set; }
            public string ItemNumber { get; set; }
            public int Quantity { get; set; }
            public bool BeginIssue { get; set; }
            public bool Successful { get; set; }
        }

        #endregion
        private EventHandler _disposedHandlers;
        public event EventHandler Disposed
        {
            add { _disposedHandlers += value; }
            remove { _disposedHandlers -= value; }
        }

        public ISite Site { get;  set; }



        #region transaction history, adjustment
        public IList<TRANS> GetTransactionHistory(DateTime? beginDate, bool issuesOnly, bool allCribs)
        {
            if (string.IsNullOrEmpty(CurrentEmployee)) return null;

            SQLFilterBuilder builder = new SQLFilterBuilder();
            builder.AppendFormat("ISSUEDTO = {0}", CurrentEmployee);
            if (issuesOnly)
            {
                builder.Append(" AND TYPEDESCRIPTION IN ('ISSUE','ISSRT')");
            }
            else
            {
                builder.Append(" AND TYPEDESCRIPTION IN ('ISSUE','ISSRT','RETN','RETNW')");
            }
            if (!allCribs)
            {
                builder.Append("AND CRIB IN (");
                foreach (string crib in ATR.BOL.Properties.Settings.Default.MyCribs)
                    builder.AppendFormat("{0},", int.Parse(crib));
                builder.Remove(builder.Length - 1, 1);
                builder.Append(')');
            }
            if (beginDate.HasValue)
            {
                builder.AppendFormat(" AND TRANSDATE >= {0}", beginDate.Value);
            }
            return TRANS.GetReadOnlyList(builder.GetFilterString(), "TRANSDATE DESC", builder.Parameters);
        }



        #region adjust quantity
        /// <summary>
        /// Adjust the quantity after issue fails
        /// </summary>
        /// <param name="station"></param>
        public bool AdjustQuantity(ValviVik.CribMaster.Data.STATION station, bool adjustNotCount)
        {
            bool success = false;
            try
            {
                bool performUsageAdjustment = GlobalSettingsCache.Get("Purchasing", "AdjustUsage", false);

                CountFlags flags = CountFlags.None;
                if (!adjustNotCount)
                    flags |= CountFlags.Counting;
                if (performUsageAdjustment)
                    flags |= CountFlags.DoUsageAdjustment;

                BinQuantityChanger binQuantityAdjustment = BinQuantityChanger.Create(station);
                station.BinQuantityChanger = binQuantityAdjustment;
                binQuantityAdjustment.EmployeeId = string.IsNullOrEmpty(Global.CurrentEmployee) ? DefaultEmployee : Global.CurrentEmployee;      //task 4172: employee cleared 
                binQuantityAdjustment.CountOptions = flags;

                if (GetBinAdjustmentInfo != null)
                {
                    bool gotInput = GetBinAdjustmentInfo(adjustNotCount, binQuantityAdjustment);
                    bool isLotProcessing = ATR.BOL.Properties.Settings.Default.CribBinLotNoProcess;


                    bool setOkToChecK = false;
                    bool lotChecked = false;

                    if (isLotProcessing)
                    {
                        if (station.StationLotNo.GetValueOrDefault() == 0 && binQuantityAdjustment.NewBinQuantity == 0)
                        {
                            if (station.BinQuantity.GetValueOrDefault() == 0)
                            {
                                setOkToChecK = true;
                                lotChecked = true;
                            }
                        }
                    }

                    if (isLotProcessing && !lotChecked)
                    {

                        if (station.StationLotNo.GetValueOrDefault(0) != 0)
                        {
                            if (binQuantityAdjustment.NewBinQuantity <= station.BinQuantity.GetValueOrDefault(0))
                            {
                                var tlot = LotNumber.Get(station.StationLotNo.Value);
                                if (tlot != null)
                                    binQuantityAdjustment.LotNo = tlot.LotNo;
                                setOkToChecK = true;
                                lotChecked = true;
                            }
                        }
                    }
                    if (!lotChecked)
                    {
                        LotNumber lotNumber = null;
                        setOkToChecK = TestForLotNumber(station, null, out lotNumber);
                        if (setOkToChecK && lotNumber != null)
                        {
                            binQuantityAdjustment.LotNo = lotNumber.LotNo;
                        }
                    }

                    if (setOkToChecK)
                    {
                        if (gotInput)
                        {
                            //NOTE:  no input if a station employee terminal is being used,
                            //       or if canceled 

                            if (MachineManager.GlobalManager.Adjust(station.CribBin, binQuantityAdjustment.NewBinQuantity))
                            {
                                bool @continue;
                                if (binQuantityAdjustment.BrokenRulesCollection.ErrorCount > 0)
                                {
                                    Global.OnErrorMessage(string.Format(@ATRMessage.Unable_to_adjust_quantity_0_, binQuantityAdjustment.BrokenRulesCollection));
                                    @continue = false;
                                }
                                else if (binQuantityAdjustment.BrokenRulesCollection.WarningCount > 0)
                                {
                                    @continue = DialogResult.Yes == Global.OnWarningMessage(string.Format(ATRMessage._0_Do_you_want_to_continue, binQuantityAdjustment.BrokenRulesCollection), MessageBoxButtons.YesNo);
                                }
                                else
                                {
                                    @continue = true;
                                }

                                if (@continue)
                                {
                                    station = station.Save();
                                    success = true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // 3053 - if this fails we'd better let the user know!
                success = false;
                // 5496 - Also probably want to see the exception that caused the problem!
                Global.OnErrorMessage(ATRMessage.Unable_to_adjust_bin_quantity, ex.Message, true, ex);
            }


            //9156 
            var dbsta = STATION.Get(station.CribBin);
            if (success && dbsta != null)
            {
                if (station.BinQuantity > dbsta.BinQuantity)
                {
                    dbsta.DateLastReceipt = LocalDateTimeHelper.CurrentTime;
                    dbsta = dbsta.Save();
                }
            }

            return success;
        }


        public bool TestForLotNumber(STATION station, out LotNumber lotNumber)
        {
            bool success = true;
            lotNumber = null;
            if (ATR.BOL.Properties.Settings.Default.CribBinLotNoProcess && station != null && station.InventryObject != null)
            {
                int lotNo = station.StationLotNo ?? 0;
                bool trackLot = (station.InventryObject.TrackLotNumber ?? false);
                var typ = station.InventryObject.GetItemType();

                int binQty = station.BinQuantity ?? 0;

                if (trackLot)
                {
                    success = false;
                    lotNumber = this.GetLotNumber(station.InventryObject.ItemNumber, station.StationLotNo);
                    if (lotNumber != null)
                    {
                        if (trackLot && lotNo != 0 && lotNumber.LotNo != 0 && lotNumber.LotNo != lotNo)
                        {
                            var currentLotNumber = LotNumber.GetField<string>("LOTNUMBER", lotNo);
                            if (binQty > 0)
                            {
                                int howMany = STATION.Count("PRIMARYCRIBBIN = {0}", station.CribBin);
                                if (howMany == 0)
                                {
                                    string msg = string.Format(ValviVik.CribMaster.BOL.Properties.Resources.IDS_BIN_0_CONTAINSLOT_1_ONLYONELOTNUMBERCANBEASSOCIATEDTOABINATTIME, station.CribBin, currentLotNumber);
                                    OnWarningMessage(msg);
                                }
                            }
                            else
                            {

                                var newLotNumber = LotNumber.GetField<string>("LOTNUMBER", lotNumber.LotNo);
                                string msg = string.Format(ValviVik.CribMaster.BOL.Properties.Resources.IDS_BIN_0_ASSIGNEDTOLOT_1_WILLREASSIGNTOLOT_2_, station.CribBin, currentLotNumber, newLotNumber);
                                if (OnWarningMessage(msg, MessageBoxButtons.OKCancel) == DialogResult.OK)
                                {
                                    station.StationLotNo = lotNumber.LotNo;
                                    success = true;
                                }
                            }
                        }
                        else
                        {
                            bool mustBeEmpty = false;
                            if (trackLot && binQty != 0)
                            {
                                if (station.StationLotNo.GetValueOrDefault(0) == 0)
                                {
                                    string msgQueText = string.Format(ValviVik.CribMaster.BOL.Properties.Resources.IDS_BIN_0_MUSTBEEMPTYTOASSIGNLOTNUMBER, station.CribBin);
                                    OnWarningMessage(msgQueText);
                                    mustBeEmpty = true;
                                }
                            }
                            if (!mustBeEmpty)
                            {
                                station.StationLotNo = lotNumber.LotNo;
                                success = true;
                            }
                        }

                        if (success)
                        {
                            //2880...lot activation/deactivation
                            if (GlobalSettingsCache.Get("Options", "LotActivation", false) && lotNumber.LotNo != 0 && lotNumber.LotInactive == true)
                            {
                                string msg = string.Format(ValviVik.CribMaster.BOL.Properties.Resources.IDS_LOT_0_INACTIVEWILLACTIVATELOT, lotNumber.LotNumberMember);
                                if (OnWarningMessage(msg, MessageBoxButtons.OKCancel) ==
                                    DialogResult.OK)
                                {
                                    lotNumber.LotInactive = false;
                                    success = true;
                                }
                                else
                                {
                                    return false;
                                }
                            }
                        }
                    }
                }

            }
            return success;
        }


        public bool TestForLotNumber(ValviVik.CribMaster.Data.STATION station, string binFrom, out LotNumber lotNumber)
        {
            bool success = true;
            lotNumber = null;
            if (ATR.BOL.Properties.Settings.Default.CribBinLotNoProcess && station != null && station.InventoryItem != null)
            {
                int lotNo = station.StationLotNo ?? 0;
                bool trackLot = (station.InventoryItem.TrackLotNumber);
                var typ = station.InventoryItem.GetItemType();

                int binQty = station.BinQuantity ?? 0;

                if (trackLot)
                {
                    success = false;
                    ValviVik.CribMaster.Data.STATION toBin = null;
                    bool lotFromBin = false;
                    if (!string.IsNullOrEmpty(binFrom))
                    {
                        toBin = ValviVik.CribMaster.Data.STATION.Get(binFrom);
                        if (toBin != null && toBin.StationLotNo.GetValueOrDefault(0) != 0)
                        {
                            lotNumber = LotNumber.Get(toBin.StationLotNo);
                            lotFromBin = true;
                        }
                    }
                    if (!lotFromBin) lotNumber = this.GetLotNumber(station.InventoryItem.ItemNumber, station.StationLotNo);
                    if (lotNumber != null)
                    {
                        if (station.InventoryItem.TrackLotNumber && lotNo != 0 && lotNumber.LotNo != 0 && lotNumber.LotNo != lotNo)
                        {
                            var currentLotNumber = LotNumber.GetField<string>("LOTNUMBER", lotNo);
                            if (binQty > 0)
                            {
                                string msg = string.Format(ValviVik.CribMaster.BOL.Properties.Resources.IDS_BIN_0_CONTAINSLOT_1_ONLYONELOTNUMBERCANBEASSOCIATEDTOABINATTIME, station.CribBin, currentLotNumber);
                                OnWarningMessage(msg);
                            }
                            else
                            {

                                var newLotNumber = LotNumber.GetField<string>("LOTNUMBER", lotNumber.LotNo);
                                string msg = string.Format(ValviVik.CribMaster.BOL.Properties.Resources.IDS_BIN_0_ASSIGNEDTOLOT_1_WILLREASSIGNTOLOT_2_, station.CribBin, currentLotNumber, newLotNumber);
                                if (OnWarningMessage(msg, MessageBoxButtons.OKCancel) == DialogResult.OK)
                                {
                                    station.StationLotNo = lotNumber.LotNo;
                                    success = true;
                                }
                            }
                        }
                        else
                        {
                            bool mustBeEmpty = false;
                            if (station.IsTrackLotNumber && binQty != 0)
                            {
                                if (station.StationLotNo.GetValueOrDefault() == 0)
                                {
                                    if (station.BinQuantityChanger == null || station.BinQuantityChanger.NewBinQuantity > 0)
                                    {
                                        string msgQueText = string.Format(ValviVik.CribMaster.BOL.Properties.Resources.IDS_BIN_0_MUSTBEEMPTYTOASSIGNLOTNUMBER, station.CribBin);
                                        OnWarningMessage(msgQueText);
                                        mustBeEmpty = true;
                                    }
                                }

                            }
                            if (!mustBeEmpty)
                            {
                                station.StationLotNo = lotNumber.LotNo;
                                success = true;
                            }
                        }

                        if (AutoLocalContext<bool>.GetCurrent("SKIPLOTACTIVATIONRULE") == false)
                        {
                            //2880...lot activation/deactivation
                            if (success && GlobalSettingsCache.Get("Options", "LotActivation", false) && lotNumber.LotNo != 0 && lotNumber.LotInactive == true)
                            {
                                string msg = string.Format(ValviVik.CribMaster.BOL.Properties.Resources.IDS_LOT_0_INACTIVEWILLACTIVATELOT, lotNumber.LotNumberMember);
                                if (OnWarningMessage(msg, MessageBoxButtons.OKCancel) == DialogResult.OK)
                                {
                                    lotNumber.LotInactive = false;
                                    success = true;
                                }
                                else
                                {
                                    return false;
                                }
                            }
                        }
                    }
                }

            }
            return success;
        }

        public Func<string, int?, LotNumber> GetLotNumber { get; set; }

        public Func<bool, BinQuantityChanger, bool> GetBinAdjustmentInfo { get; set; }
        #endregion

        #endregion


        /// <summary>
        /// Returns the number of linked files 
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="tableType"></param>
        /// <returns></returns>
        public int CountLinkedFiles(string keyName, ValviVik.CribMaster.Data.LinkedFiles.TableTypes tableType)
        {
            string filter = string.Format("KEYNAME = {{0}} AND TABLETYPE = {0}", (int)tableType);
            return ValviVik.ATR.Data.LinkedFiles.Count(filter, keyName);
        }

        /// <summary>
        /// Returns a collection of linked files
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="tableType"></param>
        /// <param name="imagesOnly"></param>
        /// <returns></returns>
        public IEnumerable<string> GetLinkedFiles(string keyName, ValviVik.CribMaster.Data.LinkedFiles.TableTypes tableType, bool imagesOnly)
        {
            IList<ValviVik.ATR.Data.LinkedFiles> links = ValviVik.ATR.Data.LinkedFiles.GetList("KEYNAME = {0} AND TABLETYPE = {1}", keyName, (int)tableType);
            foreach (ValviVik.ATR.Data.LinkedFiles link in links)
            {
                if (!imagesOnly || IsSupportedImage(link.LinkName))
                    yield return link.LinkName;
            }
            if (tableType == ValviVik.CribMaster.Data.LinkedFiles.TableTypes.Inventory && keyName.StartsWith("KIT.", StringComparison.CurrentCultureIgnoreCase))
            {
                links = ValviVik.ATR.Data.LinkedFiles.GetList("KEYNAME = {0} AND TABLETYPE = {1}", keyName.Substring(4), (int)tableType);
                foreach (ValviVik.ATR.Data.LinkedFiles link in links)
                {
                    if (!imagesOnly || IsSupportedImage(link.LinkName))
                        yield return link.LinkName;
                }
            }
        }

        /// <summary>
        /// Checks extension to determine if it's a supported image
        /// </summary>
        /// <param name="link"></param>
        /// <returns></returns>
        public bool IsSupportedImage(string link)
        {
            return !string.IsNullOrEmpty(link) &&
                   (link.EndsWith(".jpg", StringComparison.CurrentCultureIgnoreCase) ||
                    link.EndsWith(".jpeg", StringComparison.CurrentCultureIgnoreCase) ||
                    link.EndsWith(".bmp", StringComparison.CurrentCultureIgnoreCase) ||
                    link.EndsWith(".gif", StringComparison.CurrentCultureIgnoreCase) ||
                    link.EndsWith(".png", StringComparison.CurrentCultureIgnoreCase) ||
                    link.EndsWith(".tif", StringComparison.CurrentCultureIgnoreCase) ||
                    link.EndsWith(".pdf", StringComparison.CurrentCultureIgnoreCase));
        }

        internal void ClearCache()
        {
            _cachedStationFilteredList = null;
        }

        #region inventory counting
        public bool BinsToBeCounted()
        {
            bool has = false;
            if (ATRLiteManager.Connected)
            {
                try
                {

                    SQLFilterBuilder builder = new SQLFilterBuilder("ItemInventory.Crib in (");
                    foreach (ValviVik.ATR.MachineManagement.IMachine machine in MachineManager.GlobalManager.Machines)
                        builder.AppendFormat("{0},", machine.Crib);
                    builder.Remove(builder.Length - 1, 1);
                    builder.Append(")");
                    has = ItemInventory.Count(builder.GetFilterString(), builder.Parameters) > 0;
                }
                catch (Exception ex)
                {
                    SetDisconnected(ex);
                }
            }
            return has;
        }

        #endregion

        /// <summary>
        /// Event raised when the updater information is set
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="eventargs"></param>
        private void UpdaterReady(object sender, EventArgs eventargs)
        {
            _upgradeReady = true;
        }

        private static void UpgradeChecker_Logging(object sender, string message)
        {
            ATRLiteManager.Logger.Info(message);
        }

        private static void UpgradeChecker_LoggingExtended(object sender, string message)
        {
            ATRLiteManager.Logger.Debug(message);
        }

        /// <summary>
        /// Looks up the station address for the crib
        /// </summary>
        /// <param name="crib"></param>
        /// <returns></returns>
        private static int GetStationAddress(int crib)
        {
            //Look through active machines to find the model
            Type stationType = MachineManager.GlobalManager.Machines.Where(m => m.Crib == crib).Select(m => m.GetType()).FirstOrDefault();
            ATR.BOL.Properties.Settings settings = (ATR.BOL.Properties.Settings)ATR.BOL.Properties.Settings.Default.GetCribSettings(crib, stationType);
            return settings.StationAddress;
        }
        /// <summary>
        /// Returns true if the bin is a virtual crib bin
        /// </summary>
        /// <param name="cb"></param>
        /// <returns></returns>
        private static bool IsVirtualCrib(string cb)
        {
            return false;
        }

    }


}
