/*
 * Moves the items in pending kiosk transactions into the client crib, then drops each transaction
 * from the manager's pending list. A transaction is acted on only when its RFID number can be
 * resolved and the matching VRFIDSTATUS row has a serial id. A destination bin is chosen from
 * STATION and one of three routes runs. A gauge that is out from its home crib is re-homed and
 * binned, an RFID In transaction is saved, and the RFID is marked available. Otherwise an existing
 * transfer request for the serial is completed, or a new transfer is built and run at once.
 * Exceptions propagate, so a failing transaction and those after it stay pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValviVik.ATR.Data;
using CommonResources;
using ValviVik.CribMaster.BOL.ATR;
using ValviVik.CribMaster.BOL.Managers;
using Csla.WORMapper;
using ValviVik.CribMaster.Data;
using ValviVik.CribMaster.Data.Util;

namespace ValviVik.ATR.BOL
{
    public class KioskTransferHelper
    {
        public static void TransferHere(IEnumerable<AtrLiteTrans> transes)
        {
            // The loop runs over a copy, so changes that RemovePendingTransaction makes to any
            // collection behind transes do not affect it.
            List<AtrLiteTrans> transList = new List<AtrLiteTrans>(transes);
            foreach (AtrLiteTrans trans in transList)
            {
                ConvertTransToTransfer(trans);
                // Removal comes after conversion, so a thrown exception leaves this transaction
                // pending.
                ATRLiteManager.Global.RemovePendingTransaction(trans);
            }
        }

        static void ConvertTransToTransfer(AtrLiteTrans t)
        {
            // A transaction with no resolvable RFID number, or whose row lacks a serial id, is not
            // converted but is still removed by the caller.
            if (t.TryToFindRFIDNo())
            {
                VRFIDSTATUS rfid = VRFIDSTATUS.GetFirst("RFIDNO = {0}", "RFIDNO", t.RFIDNo.GetValueOrDefault(0));
                if (rfid != null && !string.IsNullOrEmpty(rfid.SERIALID))
                {
                    // GetABinTo can throw before anything is saved, so no record is written for
                    // that transaction.
                    string cribBinTo = GetABinTo(rfid);
                    string serialid = rfid.SERIALID;

                    if (rfid.SERIALSTATUS == (int)GaugeStatuses.HomeCribOut)
                    {
                        // Select home crib for the gauge
                        ItemSerial itemSerial = ItemSerial.Get(rfid.SERIALID);
                        // The home crib changes only when one is already set and differs from the
                        // client crib; a null home crib stays null.
                        if (itemSerial.HomeCrib.HasValue && itemSerial.HomeCrib != ATRLiteManager.Global.ClientCrib)
                        {
                            itemSerial.HomeCrib = ATRLiteManager.Global.ClientCrib;
                        }
                        itemSerial.CribBin = cribBinTo;
                        // Save returns the saved instance, which replaces the local reference.
                        itemSerial = itemSerial.Save();
                        
                        var transSet = TransactionableObject<RFIDTransactionSet>.Create();
                        var trans = RFIDTransaction.Create();
                        trans.Crib = ATRLiteManager.Global.ClientCrib;
                        // A transaction without an employee is recorded under the default
                        // employee.
                        trans.EmployeeID = string.IsNullOrEmpty(t.EmployeeID) ? ATRLiteManager.DefaultEmployee : t.EmployeeID;
                        trans.User1 = t.User1;
                        trans.User2 = t.User2;
                        trans.User3 = t.User3;
                        trans.User4 = t.User4;
                        trans.User5 = t.User5;
                        trans.User6 = t.User6;
                        trans.RFIDNo = t.RFIDNo.Value;
                        // Uses the kiosk's transaction time, or the current local time when none
                        // was recorded.
                        trans.TransDate = t.TransTime ?? LocalDateTimeHelper.CurrentTime;
                        trans.TransType = RFIDTransType.In;
                        trans.DeviceID = DataUploader.GetDeviceId();
                        // The kiosk transaction's Id becomes the device sequence number alongside
                        // this device's id.
                        trans.DeviceSequenceNo = t.Id;

                        transSet.TransactionList.Add(trans);
                        transSet.Save(out transSet);

                        // Looks up the RFID by the view row's number first, then by the
                        // transaction's number.
                        RFID actRFID = RFID.Get(rfid.RFIDNO);
                        if (actRFID == null)
                            actRFID = RFID.Get(t.RFIDNo.Value);
                        if (actRFID != null)
                        {
                            // LastTransaction takes TransTime as it is, without the current-time
                            // fallback used for TransDate.
                            actRFID.LastTransaction = t.TransTime;
                            actRFID.Status = (short)RFIDStatus.RFIDAvailable;
                            actRFID = actRFID.Save();
                        }
                    }
                    else
                    {
                        // Take off connote transfer
                        if (rfid.SERIALSTATUS == (int)GaugeStatuses.TransferInProgress)
                        {
                            // The gauge's serial status is set to HomeCribIn before the transfer
                            // is handled.
                            var serialStatusSetter = CribMaster.BOL.Managers.SerialItemManager.StatusSetter.Create(rfid.SERIALID, GaugeStatuses.HomeCribIn);
                            serialStatusSetter.Save();
                        }
                        TransferRequestList transferRequestList = TransferRequestList.GetList("SERIALID = {0}", "", serialid);
                        if (transferRequestList.Count > 0)
                        {
                            TransferRequest transferRequest;
                            if (transferRequestList.Count > 1)
                            {
                                // With several requests, prefers one whose destination is the
                                // client crib, otherwise takes the first.
                                transferRequest = transferRequestList.Where(transfer => transfer.CribTo == ATRLiteManager.Global.ClientCrib).FirstOrDefault();
                                if (transferRequest == null)
                                {
                                    transferRequest = transferRequestList.FirstOrDefault();
                                }
                            }
                            else
                            {
                                transferRequest = transferRequestList.FirstOrDefault();
                            }
                            // Only a request aimed at another crib has its destination bin
                            // replaced; one already aimed here keeps its own bin.
                            if (transferRequest.CribTo != ATRLiteManager.Global.ClientCrib)
                            {
                                transferRequest.CribBinTo = cribBinTo;
                            }
                            // The transfer quantity is set to the full requested quantity.
                            transferRequest.TsfQuantity = transferRequest.Quantity;
                            try
                            {
                                TransferManager transferManager = TransferManager.Create();
                                transferManager.AddTransfer(transferRequest);
                                transferManager.Save();
                            }
                            catch (Exception e)
                            {
                                // The error is reported to the user, then rethrown so the
                                // transaction stays pending.
                                ATRLiteManager.Global.OnErrorMessage(
                                    ATRMessage.Error_saving_one_transfer,
                                    e.Message, e);
                                throw;
                            }
                        }
                        else
                        {
                            // With no request on file, an immediate transfer is made from the
                            // serial's current bin to the chosen bin.
                            TransferBuilder transferBuilder = TransferBuilder.Create();
                            transferBuilder.SerialId = rfid.SERIALID;
                            transferBuilder.CribBinFrom = rfid.SERIALIDCRIBBIN;
                            transferBuilder.CribBinTo = cribBinTo;
                            transferBuilder.TransferNow();
                        }
                    }
                }
            }
        }

        static string GetABinTo(ValviVik.CribMaster.Data.VRFIDSTATUS rfid)
        {
            // Candidate bins are stations stocking the item, excluding the bin the serial
            // currently sits in. One candidate is used directly, and several go to StationChooser.
            var cribBins = ValviVik.ATR.Data.STATION.GetList("ITEM = {0} AND CRIBBIN <> {1}", "", rfid.ITEMNUMBER, rfid.SERIALIDCRIBBIN);
            if (cribBins == null || cribBins.Count == 0)
            {
                throw new Exception(string.Format("No bin exists for item {0} in this crib.", rfid.ITEMNUMBER));
            }
            else if (cribBins.Count == 1)
            {
                return cribBins[0].CribBin;
            }
            else if (cribBins.Count > 1)
            {
                return ATRLiteManager.Global.StationChooser(cribBins);
            }
            return string.Empty;
        }


    }
}
