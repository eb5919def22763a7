/*
 * Reconciles the locally cached RFID tags with the server's domestic tag list for this client
 * crib. The constructor captures both lists sorted by RFID string and hands them to the
 * ListMergeEngine base through GetLeftList, GetRightList and Compare, with each pair or lone item
 * routed to MatchedItem, UnmatchedLeftItem or UnmatchedRightItem. For a matched pair, descriptive
 * fields are copied down from the server and then whichever side has the later transaction time
 * wins: a newer local record is pushed to the server RFID row, a newer server record changes the
 * local status. Local tags the server lacks are deleted or flagged, and server tags missing
 * locally are created in the cache. Each handler catches and logs its own exceptions, so a failing
 * tag does not reach the engine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Csla.WORMapper;
using ValviVik.ATR;
using ValviVik.ATR.Data;
using ValviVik.CribMaster.Data;
using ValviVik.CribMaster.Util;

namespace ValviVik.ATR.BOL {
    public class DBLocalMerger : ListMergeEngine<LocalRFID, VRFIDSTATUS> {
        private IEnumerable<LocalRFID> _leftList;
        private IEnumerable<VRFIDSTATUS> _rightList;

        public DBLocalMerger() {
            // The local side is copied into a List at construction, so later cache changes made
            // during the merge do not alter what the engine walks.
            _leftList = new List<LocalRFID>(
                ATRLiteRFID.GlobalManager.LocalRFIDCache.GetCacheContents(false).OrderBy(r=>r.RFID)
            );
            // The server side stays a LINQ query, so its sort runs when the engine enumerates it
            // rather than here.
            _rightList = from r in DataDownloader.GetDomesticTags(ATRLiteManager.Global.ClientCrib)
                         orderby r.RFID 
                         select r;
        }

        /// <summary>
        /// Uses the default culture-sensitive string comparison, the same ordering OrderBy applies
        /// to both lists, so the merge order and this comparison agree; a null RFID sorts before
        /// any string.
        /// </summary>
        protected override int Compare(LocalRFID leftItem, VRFIDSTATUS rightItem) {
            return string.Compare(leftItem.RFID, rightItem.RFID);
        }

        protected override IEnumerable<LocalRFID> GetLeftList() {
            return _leftList;
        }

        protected override IEnumerable<VRFIDSTATUS> GetRightList() {
            return _rightList;
        }
        
        /// <summary>
        /// Lifted comparisons on nullable DateTime return false when either side is null, which is
        /// why each branch adds an explicit null test. When both times are equal, or both null,
        /// neither branch runs and only the property copy, stale marking and cache write happen.
        /// </summary>
        protected override AdvanceFlag MatchedItem(LocalRFID leftItem, VRFIDSTATUS rightItem) {
            try {
                // Copy down simple properties from the merged cribmaster dataset; definitely needed for health of ATR Lite
                CopyRfidProperties(leftItem, rightItem);

                // Handle special cases where original states are clearly out of sync

                if ((rightItem.LASTTRANSACTION == null && leftItem.LastTransaction != null)
                    || leftItem.LastTransaction > rightItem.LASTTRANSACTION)
                {
                    // Local is newer: the server RFID row is loaded by tag and overwritten with
                    // the local crib, employee, transaction time and status.
                    ATRLiteManager.Logger.DebugFormat("Updating RFID record: Local LastTrans: {0}, BigDB RFID Last Trans: {1}",
                                                    leftItem.LastTransaction, rightItem.LASTTRANSACTION);
                    try
                    {
                        // A failure to load or update the row marks the manager disconnected,
                        // while a failure of the save alone is only logged.
                        RFID rfid = Csla.WORMapper.WORMapperBusinessBase<CribMaster.Data.RFID>.GetFirst("RFID={0}", "RFID", rightItem.RFID);
                        rfid.LastCrib = leftItem.LastCrib;
                        rfid.LastEmployee = leftItem.LastEmployee;
                        rfid.LastTransaction = leftItem.LastTransaction;
                        rfid.Status = leftItem.Status;
                        try
                        {
                            rfid = rfid.Save();
                        }
                        catch (System.Exception ex)
                        {
                            ATRLiteManager.Logger.Error(string.Format("Unable to save RFID: {0}", rfid), ex);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        ATRLiteManager.SetDisconnected(ex);
                    }
                }
                else if ((leftItem.LastTransaction == null && rightItem.LASTTRANSACTION != null)
                         || leftItem.LastTransaction < rightItem.LASTTRANSACTION)
                {
                    // The server counts as holding the tag for this machine only when its status
                    // is 1 and its last crib is this client crib; null values are read as 0 and so
                    // never match.
                    bool updateServer = ((rightItem.STATUS ?? 0) == 1 && (rightItem.LASTCRIB ?? 0) == ATRLiteManager.Global.ClientCrib);

                    // Server is newer and the local record says the tag is in the cabinet.
                    if ((short)LocalRFID.RFIDStatus.InCabinet == leftItem.Status)
                    {
                        if (updateServer)
                        {
                            bool connected = ATRLiteManager.Connected;
                            Exception ex = null;
                            // LASTTRANSACTION.Value cannot be null here: this branch is reached
                            // only when the server time is non-null, either because local is null
                            // or because the lifted < returned true, which needs both values.
                            leftItem.StatusChange(LocalRFID.RFIDStatus.InCabinet,
                                                  rightItem.LASTEMPLOYEE,
                                                  rightItem.LASTCRIB ?? ATRLiteManager.Global.ClientCrib, 
                                                  null, 
                                                  rightItem.LASTTRANSACTION.Value, 
                                                  ref connected, 
                                                  out ex);
                            if (ex != null)
                                ATRLiteManager.SetDisconnected(ex);

                            leftItem.LastTransaction = rightItem.LASTTRANSACTION;
                        }
                        else
                        {
                            // When the manager is not yet initialized, an offline staged
                            // transaction, already marked stale, is built from the local
                            // LastStatusChange before StatusChange can alter it, and is saved
                            // after the change.
                            AtrLiteTrans trans = null;
                            if (!ATRLiteManager.Global.Initialized)
                            {
                                trans = AtrLiteTrans.Create();
                                trans.EmployeeID = ATRLiteManager.DefaultEmployee;
                                trans.Mode = (byte)AtrLiteTrans.TransMode.Offline;
                                trans.RFIDNo = leftItem.RFIDNo;
                                trans.TransTime = leftItem.LastStatusChange;
                                trans.UpdateStatus = (byte)AtrLiteTrans.AtrLiteTransState.Staged;
                                trans.Stale = (byte)AtrLiteTrans.AtrLiteTransStale.Stale;
                            }

                            bool connected = ATRLiteManager.Connected;
                            Exception ex = null;
                            // The tag is recorded as replaced by the default employee at this crib
                            // at the current local time.
                            leftItem.StatusChange(LocalRFID.RFIDStatus.Replaced,
                                                  ATRLiteManager.DefaultEmployee,
                                                  ATRLiteManager.Global.ClientCrib,
                                                  null,
                                                  LocalDateTimeHelper.CurrentTime,
                                                  ref connected,
                                                  out ex);
                            if (ex != null)
                                ATRLiteManager.SetDisconnected(ex);

                            // Takes the local LastTransaction, which this branch does not
                            // overwrite with the server value.
                            leftItem.LastStatusChange = leftItem.LastTransaction;

                            if (!ATRLiteManager.Global.Initialized)
                                trans = trans.Save();
                        }
                    }
                    else if ((short)LocalRFID.RFIDStatus.Replaced == leftItem.Status)
                    {
                        // Local says replaced but the server places it in this machine, so the
                        // local record moves back to in cabinet, stamped with the current time.
                        if (updateServer)
                        {
                            bool connected = ATRLiteManager.Connected;
                            Exception ex = null;
                            leftItem.StatusChange(LocalRFID.RFIDStatus.InCabinet,
                                            rightItem.LASTEMPLOYEE,
                                            rightItem.LASTCRIB ?? ATRLiteManager.Global.ClientCrib,
                                            null,
                                            LocalDateTimeHelper.CurrentTime,
                                            ref connected,
                                            out ex);

                            if (ex != null)
                                ATRLiteManager.SetDisconnected(ex);
                        }
                        // In this branch both local timestamps adopt the server's transaction time
                        // whether or not the status changed.
                        leftItem.LastTransaction = rightItem.LASTTRANSACTION;
                        leftItem.LastStatusChange = rightItem.LASTTRANSACTION;
                    }
                }

                // Runs after every timestamp case, so queued transactions for the tag are checked
                // against the server's latest time even when nothing changed.
                MarkTransesStaleForRfid(rightItem);
                // WriteCache's result is assigned only to the parameter; the caller does not see
                // the returned object.
                leftItem = ATRLiteRFID.GlobalManager.LocalRFIDCache.WriteCache(leftItem);
            }
            catch (Exception ex) {
                ATRLiteManager.Logger.Error(string.Format(
                    "DBLocalMerge failed for one pair of *matched domestic tag/local tag* items: Tag # {0}",
                    rightItem.RFID), ex);
            }
            // A match consumes one item from each list, even when handling failed and was logged.
            return AdvanceFlag.AdvanceBothLists;
        }

        /// <summary>
        /// Copies the server's descriptive fields, not its transaction state, onto the local tag.
        /// LotNo is fetched from the server RFID row only when the item has a number and its
        /// inventory record tracks lot numbers; otherwise the old LotNo is kept. SerialIdCribBin
        /// falls back to CRIBBIN, so a serial bin of "" with CRIBBIN "A1" yields "A1".
        /// </summary>
        public static void CopyRfidProperties(LocalRFID leftItem, VRFIDSTATUS rightItem)
        {
            leftItem.AssignedCrib = GetAssignedCrib(rightItem);
            leftItem.CribBin = rightItem.CRIBBIN;
            leftItem.EmployeeID = rightItem.EMPLOYEEID;
            leftItem.SerialID = rightItem.SERIALID;
            leftItem.ItemNumber = rightItem.ITEMNUMBER;
            if (!string.IsNullOrEmpty(leftItem.ItemNumber) && Inventry.GetField<bool>("TrackLotNumber", leftItem.ItemNumber))
                leftItem.LotNo = CribMaster.Data.RFID.GetField<int>("LOTNO", rightItem.RFIDNO);
            leftItem.RFIDNo = rightItem.RFIDNO;

            leftItem.SerialIdCribBin = !string.IsNullOrEmpty(rightItem.SERIALIDCRIBBIN) ? rightItem.SERIALIDCRIBBIN : rightItem.CRIBBIN;

            leftItem.SerialStatus = rightItem.SERIALSTATUS;
        }

        /// <summary>
        /// Loads the tag's transactions not yet sent and marks stale each one more than five
        /// seconds older than the RFID's last transaction; for example, with a last transaction at
        /// 10:00:00, a transaction at 09:59:54 is stale and one at 09:59:56 is not.
        /// </summary>
        internal static void MarkTransesStaleForRfid(RFID rfid) {
            WORMapperBusinessListBase<AtrLiteTrans> transes = AtrLiteTrans.GetList("RFIDNo={0} AND UpdateStatus <> {1}", "",
                                                            rfid.RFIDNo, (byte) AtrLiteTrans.AtrLiteTransState.Sent);
            if (transes != null && transes.Count > 0) {
                foreach (AtrLiteTrans trans in transes) {
                    if (rfid.LastTransaction != null && trans.TransTime < rfid.LastTransaction.Value.Subtract(TimeSpan.FromSeconds(5)))
                    { trans.Stale = (byte)AtrLiteTrans.AtrLiteTransStale.Stale; continue; }
                    // Transactions that survive the time check are compared with the serial's
                    // status date; a missing date becomes DateTime.MinValue, which no transaction
                    // time precedes, so nothing is marked on that ground.
                    if (!string.IsNullOrEmpty(rfid.SerialID))
                    {
                        DateTime ItemSerialStatusDate = ItemSerial.GetField<DateTime?>("StatusDate", rfid.SerialID) ?? DateTime.MinValue;
                        if (trans.TransTime < ItemSerialStatusDate)
                            trans.Stale = (byte)AtrLiteTrans.AtrLiteTransStale.Stale;
                    }
                }
            }
            // The whole list is saved in one call after the loop, including entries left
            // unchanged.
            transes = transes.Save();
        }

        /// <summary>
        /// Same staleness rules as the RFID overload, applied to the server status row's RFIDNO,
        /// LASTTRANSACTION and SERIALID.
        /// </summary>
        internal static void MarkTransesStaleForRfid(VRFIDSTATUS rfid)
        {
            WORMapperBusinessListBase<AtrLiteTrans> transes = AtrLiteTrans.GetList("RFIDNo={0} AND UpdateStatus <> {1}", "",
                                                            rfid.RFIDNO, (byte)AtrLiteTrans.AtrLiteTransState.Sent);
            if (transes != null && transes.Count > 0)
            {
                foreach (AtrLiteTrans trans in transes)
                {
                    if (rfid.LASTTRANSACTION != null && trans.TransTime < rfid.LASTTRANSACTION.Value.Subtract(TimeSpan.FromSeconds(5)))
                    { trans.Stale = (byte)AtrLiteTrans.AtrLiteTransStale.Stale; continue; }
                    if (!string.IsNullOrEmpty(rfid.SERIALID))
                    {
                        DateTime ItemSerialStatusDate = ItemSerial.GetField<DateTime?>("StatusDate", rfid.SERIALID) ?? DateTime.MinValue;
                        if (trans.TransTime < ItemSerialStatusDate)
                            trans.Stale = (byte)AtrLiteTrans.AtrLiteTransStale.Stale;
                    }
                }
            }
            transes = transes.Save();
        }

        /// <summary>
        /// Picks the crib by precedence: HOMECRIB, then CRIB, then the crib of CRIBBIN, then the
        /// crib of SERIALIDCRIBBIN, and null when all are empty.
        /// </summary>
        protected static int? GetAssignedCrib(VRFIDSTATUS rightItem)
        {
            return rightItem.HOMECRIB ?? rightItem.CRIB
                ?? (string.IsNullOrEmpty(rightItem.CRIBBIN)
                    ? (string.IsNullOrEmpty(rightItem.SERIALIDCRIBBIN) ? (int?)null : (int?)MachineManagement.Utilities.CribOf(rightItem.SERIALIDCRIBBIN))
                    : (int?)MachineManagement.Utilities.CribOf(rightItem.CRIBBIN)
                    );
        }

        /// <summary>
        /// Handles a local tag with no server counterpart. Under the RFIDReportMyTagsOnly setting,
        /// any tag not of type MyTag is dropped outright; an in-cabinet tag is kept, and any other
        /// status is dropped.
        /// </summary>
        protected override AdvanceFlag UnmatchedLeftItem(LocalRFID leftItem) {
            try {
                if (Properties.Settings.Default.RFIDReportMyTagsOnly && (leftItem.TagType != RFID.TagTypes.MyTag))
                {
                    // Delete marks the record, RemoveKey drops it from the cache by RFID, and Save
                    // commits the deletion, in that order.
                    leftItem.Delete();
                    ATRLiteRFID.GlobalManager.LocalRFIDCache.RemoveKey(leftItem.RFID);
                    leftItem.Save();
                }
                else if ((short)LocalRFID.RFIDStatus.InCabinet == leftItem.Status)
                {
                    // Local ATRLite says that it's in a cab, but crib.tag.status doesn't include it.
                    if (!ATRLiteManager.Global.Initialized)
                    {
                        // As in MatchedItem, an uninitialized manager gets an offline staged
                        // transaction, marked stale, timed at the local last status change.
                        AtrLiteTrans trans = AtrLiteTrans.Create();
                        trans.EmployeeID = ATRLiteManager.DefaultEmployee;
                        trans.Mode = (byte)AtrLiteTrans.TransMode.Offline;
                        trans.RFIDNo = leftItem.RFIDNo;
                        trans.TransTime = leftItem.LastStatusChange;
                        trans.UpdateStatus = (byte)AtrLiteTrans.AtrLiteTransState.Staged;
                        trans.Stale = (byte)AtrLiteTrans.AtrLiteTransStale.Stale;
                        trans = trans.Save();
                    }

                    // If crib.tag doesn't have a RFIDNo, or the tag has no crib bin, item or serial,
                    // then this tag is marked as foreign.
                    if (leftItem.RFIDNo == null || string.IsNullOrEmpty(string.Format("{0}{1}{2}", leftItem.CribBin, leftItem.ItemNumber, leftItem.SerialID)))
                        leftItem.CribBin = "Foreign";
                }
                // If crib.tag doesn't know about it, and it's due for deletion
                else if ((short)LocalRFID.RFIDStatus.InCabinet != leftItem.Status)
                {
                    // Not in crib.tag and we don't even know it, delete this local record
                    leftItem.Delete();
                    ATRLiteRFID.GlobalManager.LocalRFIDCache.RemoveKey(leftItem.RFID);
                    leftItem.Save();
                }
            }
            catch (Exception ex) {
                ATRLiteManager.Logger.Error(string.Format(
                    "DBLocalMerge failed for one *unmatched local tag* item: Tag # {0}",
                    leftItem.RFID), ex);
            }
            // The base engine's flag decides how the merge advances after an unmatched local item.
            return base.UnmatchedLeftItem(leftItem);
        }

        /// <summary>
        /// Handles a server tag missing from the local list. A null from AddNew is treated as the
        /// tag already existing in the cache, and that record is merged through MatchedItem
        /// instead.
        /// </summary>
        protected override AdvanceFlag UnmatchedRightItem(VRFIDSTATUS rightItem) {
            try {
                LocalRFID localRFID = ATRLiteRFID.GlobalManager.LocalRFIDCache.AddNew(rightItem.RFID);
                if (null == localRFID)
                {
                    localRFID = ATRLiteRFID.GlobalManager.LocalRFIDCache.ReadCache(rightItem.RFID);
                    // MatchedItem catches and logs its own failures, and its advance flag is
                    // discarded here.
                    MatchedItem(localRFID, rightItem);
                }
                else
                {
                    // Same in-machine test as in MatchedItem: status 1 and last crib equal to this
                    // client crib.
                    bool inMachine = (rightItem.STATUS ?? 0) == 1 && ATRLiteManager.Global.ClientCrib == (rightItem.LASTCRIB ?? 0);
                    // A tag in this machine takes the status BestGuessRFIDStatus derives from the
                    // server row; any other tag starts as replaced.
                    LocalRFID.RFIDStatus newStatus = inMachine ? (LocalRFID.RFIDStatus) rightItem.BestGuessRFIDStatus() : LocalRFID.RFIDStatus.Replaced;
                    bool connected = ATRLiteManager.Connected;
                    Exception exError = null;
                    // A missing server transaction time falls back to the current local time.
                    localRFID.StatusChange(newStatus, ATRLiteManager.DefaultEmployee, ATRLiteManager.Global.ClientCrib, null,
                                            rightItem.LASTTRANSACTION.GetValueOrDefault(LocalDateTimeHelper.CurrentTime), ref connected, out exError);
                    if (exError != null) ATRLiteManager.SetDisconnected(exError);
                    // Repeats CopyRfidProperties' field copy, except LotNo, and additionally takes
                    // the server's last crib, employee and transaction time.
                    localRFID.AssignedCrib = GetAssignedCrib(rightItem);
                    localRFID.CribBin = rightItem.CRIBBIN;
                    localRFID.EmployeeID = rightItem.EMPLOYEEID;
                    localRFID.SerialID = rightItem.SERIALID;
                    localRFID.ItemNumber = rightItem.ITEMNUMBER;
                    localRFID.RFIDNo = rightItem.RFIDNO;
                    localRFID.LastCrib = rightItem.LASTCRIB;
                    localRFID.LastEmployee = rightItem.LASTEMPLOYEE;
                    localRFID.LastTransaction = rightItem.LASTTRANSACTION;
                    localRFID.SerialIdCribBin = !string.IsNullOrEmpty(rightItem.SERIALIDCRIBBIN) ? rightItem.SERIALIDCRIBBIN : rightItem.CRIBBIN;
                    localRFID.SerialStatus = rightItem.SERIALSTATUS;
                    localRFID = ATRLiteRFID.GlobalManager.LocalRFIDCache.WriteCache(localRFID);
                }
            }
            catch (Exception ex) {
                ATRLiteManager.Logger.Error(string.Format(
                    "DBLocalMerge failed for one *unmatched domestic tag* item: Tag # {0}",
                    rightItem.RFID), ex);
            }
            // The base engine's flag decides how the merge advances after an unmatched server
            // item.
            return base.UnmatchedRightItem(rightItem);
        }
    }
}
