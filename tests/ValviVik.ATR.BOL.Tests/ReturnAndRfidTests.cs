/*
 * Exercises the kiosk's returns, kit inspection, items out, passive issue, tag assignment, label
 * printing, whoops, harvest, integrity report, discovery and foreign serial transfers. Each test
 * calls Kiosk.Start for fresh local and central stores and seeds rows with the helpers at the end
 * of the class. Tests change Settings and the static Connected flag as each case needs and restore
 * them in finally. Cabinets join MachineManager.GlobalManager through AddCabinet and leave through
 * RemoveCabinet, which also clears the shared RFID state, the pending transactions and the
 * logged-in employee, so the next test starts offline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DevExpress.XtraEditors.DXErrorProvider;
using ValviVik.ATR.BOL.DataIntegrity;
using ValviVik.ATR.BOL.Properties;
using ValviVik.ATR.Data;
using ValviVik.ATR.Hardware;
using ValviVik.ATR.Hardware.Hardware;
using ValviVik.ATR.MachineManagement.Hardware;
using ValviVik.ATR.MachineManagement.MachineSpecificBL;
using ValviVik.CribMaster.BOL.ATR;
using ValviVik.CribMaster.BOL.Managers.IssueManager;
using ValviVik.CribMaster.BOL.Util;
using Xunit;
using CM = ValviVik.CribMaster.Data;
using static ValviVik.ATR.BOL.ATRReturnManager;

namespace ValviVik.ATR.BOL.Tests
{
    /// <summary>Jobs 16-25: returns, kit inspection, items out, passive issue and the RFID jobs.</summary>
    public class ReturnAndRfidTests
    {
        // ---- job 16: return an item ----

        [Fact]
        public void OfflineReturnQueuesTheReturnRaisesTheBinAndReducesThenClosesTheCheckout()
        {
            ATRLiteManager m = Kiosk.Start();
            LocalBin("1-A1", 1, "I1", 5);
            Data.CHECKOUT checkout = LocalCheckout("1-A1", "I1", "E1", 2, null);
            // There are two open checkouts of I1, one for E1 and one for E2; only E1's is listed
            // because E1 is the logged-in employee.
            LocalCheckout("1-A1", "I1", "E2", 1, null);
            m.CurrentEmployee = "E1";
            try
            {
                ATRReturnManager returns = new ATRReturnManager();
                ATRReturnDisplayObject item = Assert.Single(returns.GetCheckouts(true));
                Assert.Equal(2, item.CheckoutQty);
                // Returning 1 of the 2 checked out gives one RTOPN transaction of mode ATRRTN and
                // quantity 1, raises the bin from 5 to 6 and lowers the checkout from 2 to 1.
                item.ReturnQty = 1;

                // the licence check refuses: the return is booked offline
                Assert.True(item.DoReturn(returns, ReturnCodes.NormalReturnOfUsedItem));

                AtrLiteTrans trans = AtrLiteTrans.GetAll().Single();
                Assert.Equal(new object[] { "RTOPN", (byte)ATRTransType.ATRRTN, 1, "E1", "I1" },
                    new object[] { trans.TypeDescription, trans.Mode, trans.Quantity, trans.EmployeeID, trans.Item });
                Assert.Equal(6, Data.STATION.Get("1-A1").BinQuantity);
                Assert.Equal((short)1, Data.CHECKOUT.Get(checkout.Id).Quantity);

                // A fresh GetCheckouts is needed to see the reduced checkout; returning its last
                // unit deletes the checkout row and lifts the bin from 6 to 7.
                item = Assert.Single(returns.GetCheckouts(true));
                Assert.True(item.DoReturn(returns, ReturnCodes.NormalReturnOfUsedItem));
                Assert.Null(Data.CHECKOUT.Get(checkout.Id));
                Assert.Equal(7, Data.STATION.Get("1-A1").BinQuantity);
            }
            finally
            {
                m.Logout();
            }
        }

        [Fact]
        public void ReturnCodesSetTheTransTypeSerialStatusAndWhetherTheBinOpens()
        {
            ATRLiteManager m = Kiosk.Start();
            LocalBin("1-S1", 1, "G1", 0, serialized: 1);
            LocalBin("5-S1", 5, "G1", 0, serialized: 1);
            // Serials S1 and S2 are out to E1 with status 2, and each has its own checkout of
            // quantity 1.
            LocalSerialOut("S1", "G1", "1-S1", "E1");
            LocalSerialOut("S2", "G1", "1-S1", "E1");
            LocalCheckout("1-S1", "G1", "E1", 1, "S1");
            LocalCheckout("1-S1", "G1", "E1", 1, "S2");
            LocalCheckout("5-S1", "G1", "E1", 1, null); // a crib this kiosk has no machine for
            m.CurrentEmployee = "E1";
            try
            {
                ATRReturnManager returns = new ATRReturnManager();
                List<ATRReturnDisplayObject> items = returns.GetCheckouts(true);
                // The serial IDs are sorted before comparing, so the check does not depend on list
                // order.
                Assert.Equal(new[] { "S1", "S2" }, items.Select(i => i.SerialId).OrderBy(s => s));

                // an unusable return whose required reason code nobody gave is not stored, so nothing else changes
                Settings.Default.RetUnusableReasonRequired = true;
                Assert.False(items.Single(i => i.SerialId == "S1").DoReturn(returns, ReturnCodes.UnusableReturn));
                // The requirement is turned off before the real returns; finally turns it off
                // again in case an assertion fails earlier.
                Settings.Default.RetUnusableReasonRequired = false;
                Assert.Equal(new object[] { 0, 3, 2 }, new object[] { Data.STATION.Get("1-S1").BinQuantity, Data.CHECKOUT.Count(""), LocalSerial.Get("S1").Status });

                Assert.True(items.Single(i => i.SerialId == "S1").DoReturn(returns, ReturnCodes.UnusableReturn));
                Assert.True(items.Single(i => i.SerialId == "S2").DoReturn(returns, ReturnCodes.InRepairReturn));

                AtrLiteTrans unusable = AtrLiteTrans.GetFirst("SERIALID = {0}", "", "S1");
                AtrLiteTrans inRepair = AtrLiteTrans.GetFirst("SERIALID = {0}", "", "S2");
                // An unusable return maps to mode ATRDMG and serial status 11; an in-repair return
                // maps to ATRREP and status 10.
                Assert.Equal((byte)ATRTransType.ATRDMG, unusable.Mode);
                Assert.Equal((byte)ATRTransType.ATRREP, inRepair.Mode);
                Assert.Equal(11, LocalSerial.Get("S1").Status);
                Assert.Equal(10, LocalSerial.Get("S2").Status);
                // The ?? lets both a null and an empty employee pass, since either means the
                // unusable serial is no longer held by E1.
                Assert.Equal(string.Empty, LocalSerial.Get("S1").SerialIDEmployee ?? string.Empty);
                // the unusable return opens the bin; an in-repair return does not (InRepairReturnOpensBin is off)
                Assert.Equal(1, Data.STATION.Get("1-S1").BinQuantity);
                // Only the crib 5 checkout is left out of the three.
                Assert.Equal(1, Data.CHECKOUT.Count(""));
            }
            finally
            {
                Settings.Default.RetUnusableReasonRequired = false;
                m.Logout();
            }
        }

        [Fact]
        public void OnlineUnlicensedReturnOfAnUninspectedKitIsBookedLocallyAsUnusable()
        {
            ATRLiteManager m = Kiosk.Start();
            SeedKit();
            CentralBin("1-K1", 1, "K1");
            // The kit checkout of KS1 to E1 is seeded in both stores because this test runs online
            // and checks results in both.
            Row<CM.CHECKOUT>(c => { c.CribBin = "1-K1"; c.Item = "K1"; c.SerialID = "KS1"; c.Employee = "E1"; c.Quantity = 1; });
            LocalBin("1-K1", 1, "K1", 0, (byte)CM.ItemTypes.Kit, 1);
            LocalCheckout("1-K1", "K1", "E1", 1, "KS1");
            m.CurrentEmployee = "E1";
            Settings.Default.ForceKitInspection = true;
            ATRLiteManager.Connected = true;
            ATRReturnManager.KitVerification = (item, serialId) => new KitInspection(item, serialId); // nothing ticked off
            try
            {
                ATRReturnManager returns = new ATRReturnManager();
                ATRReturnDisplayObject item = Assert.Single(returns.GetCheckouts(false));
                // The serialized kit's return quantity starts at 1 without being set.
                Assert.Equal(new object[] { "KS1", "E1", 1 }, new object[] { item.SerialId, item.IssuedTo, item.ReturnQty });

                // The inspection from KitVerification is saved with no part verified, so even a
                // normal return is booked as ATRDMG and the kit serial gets assembly status 2.
                Assert.True(item.DoReturn(returns, ReturnCodes.NormalReturnOfUsedItem));

                Assert.Equal((byte)ATRTransType.ATRDMG, AtrLiteTrans.GetAll().Single().Mode);
                Assert.Equal((byte)2, CM.ItemSerial.Get("KS1").AssemblyStatus);
                Assert.Equal(0, Data.CHECKOUT.Count(""));
                // Even booked as unusable, the return removes the local checkout and raises the
                // local kit bin from 0 to 1.
                Assert.Equal(1, Data.STATION.Get("1-K1").BinQuantity);
            }
            finally
            {
                // KitVerification is static, so it is set back to null for the other tests.
                ATRReturnManager.KitVerification = null;
                ATRLiteManager.Connected = false;
                Settings.Default.ForceKitInspection = false;
                m.Logout();
            }
        }

        // ---- job 17: kit inspection on return ----

        [Fact]
        public void KitInspectionMarksTheKitAndBooksMissingPartsUnlessAllIsVerified()
        {
            Kiosk.Start();
            SeedKit();
            Inventry kit = LocalItem("K1", (byte)CM.ItemTypes.Kit, 1);
            Assert.False(KitInspection.ItemNeedsInspection(kit)); // ForceKitInspection is off
            // A null item gives false rather than throwing.
            Assert.False(KitInspection.ItemNeedsInspection((Inventry)null));
            Settings.Default.ForceKitInspection = true;
            ATRLiteManager.Connected = true;
            try
            {
                // With ForceKitInspection on, the overload that takes an item number reports that
                // K1 needs inspection.
                Assert.True(KitInspection.ItemNeedsInspection("K1"));

                // KitBom holds the bill of materials from SeedKit: P1 with its child serial PS1,
                // and P2 with quantity 3.
                KitInspection inspection = new KitInspection("K1", "KS1");
                KitInspection.KitInspectionDisplayItem serialPart = inspection.KitBom.Single(k => k.ItemNumber == "P1");
                KitInspection.KitInspectionDisplayItem bulkPart = inspection.KitBom.Single(k => k.ItemNumber == "P2");
                Assert.Equal(new object[] { "PS1", 3 }, new object[] { serialPart.SerialId, bulkPart.Quantity });
                Assert.False(inspection.KitVerified());
                // A serialized part that has neither a status nor Verified set yields a critical
                // error naming the item and the serial.
                ErrorInfo info = new ErrorInfo();
                serialPart.GetError(info);
                Assert.Equal(ErrorType.Critical, info.ErrorType);
                Assert.Equal("Set Serial Status on Item P1, Serial ID PS1 or set it to Verified", info.ErrorText);

                // one part came back unusable, one of three bulk parts is missing
                serialPart.Status = CM.GaugeStatuses.Unusable;
                bulkPart.Quantity = 2;
                // Save returns false for the unusable part and the shortage but still writes its
                // results: KS1 gets assembly status 2, PS1 becomes Unusable, and a KITSHORT
                // transaction of 1 books the missing P2, since 3 were expected and 2 counted.
                Assert.False(inspection.SaveInspection());
                Assert.Equal((byte)2, CM.ItemSerial.Get("KS1").AssemblyStatus);
                Assert.Equal((int)CM.GaugeStatuses.Unusable, CM.ItemSerial.Get("PS1").Status);
                CM.TRANS shortage = CM.TRANS.GetAll().Cast<CM.TRANS>().Single();
                Assert.Equal(new object[] { "KITSHORT", "P2", 1 }, new object[] { shortage.TypeDescription, shortage.Item, shortage.Quantity });

                // A new inspection reads the parts again; with every part verified, save returns
                // true, KS1 goes back to assembly status 0 and no second KITSHORT row is written.
                inspection = new KitInspection("K1", "KS1");
                inspection.KitBom.ForEach(k => k.Verified = true);
                Assert.True(inspection.SaveInspection());
                Assert.Equal((byte)0, CM.ItemSerial.Get("KS1").AssemblyStatus);
                Assert.Single(CM.TRANS.GetAll());
            }
            finally
            {
                ATRLiteManager.Connected = false;
                Settings.Default.ForceKitInspection = false;
            }
        }

        // ---- job 18: items out and light bars ----

        [Fact]
        public void ItemsOutComeFromTheLocalTagsOfflineAndFromTheServerOnline()
        {
            Kiosk.Start();
            TestCabinet cabinet = AddCabinet();
            EventHandler<ATRLiteRFID.ItemsOutEventArgs> listener = (s, e) => { };
            try
            {
                LocalBin("2-A1", 2, "P", 1);
                LocalBin("2-X1", 2, "X", 1, itemType: 0); // expendable
                // T1 of the tool bin is out and T2 is in; T3 is also out, but its bin holds an
                // expendable item of type 0, so only T1 is listed offline.
                LocalTag("T1", "2-A1", LocalRFID.RFIDStatus.Out, "E1");
                LocalTag("T2", "2-A1", LocalRFID.RFIDStatus.In, null);
                LocalTag("T3", "2-X1", LocalRFID.RFIDStatus.Out, "E1", item: "X");
                LocalRFID.GlobalCache = null; // offline before the tag cache is made

                ItemsOutDisplayObject outItem = Assert.Single(ItemsOutDisplayObjectList.GetList(false, false));
                Assert.Equal(new object[] { "T1", "2-A1", "E1" }, new object[] { outItem.RFID, outItem.EffectiveCribBin, outItem.Employee });

                // The listener is attached here and detached in finally, because ItemsOut is an
                // event of the static RFID manager.
                ATRLiteRFID.GlobalManager.ItemsOut += listener;
                // With a tag out, CheckItemsOut sets ItemsCurrentlyOut, and the light bar call
                // reaches this cabinet through the GetLightBars hook set in Kiosk.Start.
                ATRLiteRFID.GlobalManager.CheckItemsOut();
                Assert.True(ATRLiteRFID.GlobalManager.ItemsCurrentlyOut);
                Assert.Contains("ItemsOut", cabinet.Lights);

                // online: the server's tag status view
                CentralItem("P", 1, 0);
                CentralBin("1-A1", 1, "P");
                // Centrally R1 has status 2 and R2 status 1; once online, only R1 is listed, and
                // the local tags no longer count.
                CentralTag("R1", "1-A1", 2);
                CentralTag("R2", "1-A1", 1);
                ATRLiteManager.Connected = true;
                outItem = Assert.Single(ItemsOutDisplayObjectList.GetList(false, false));
                Assert.Equal("R1", outItem.RFID);
                Assert.True(ItemsOutDisplayObjectList.ItemsOutExistInThisCrib());
            }
            finally
            {
                ATRLiteRFID.GlobalManager.ItemsOut -= listener;
                // The flag lives on the shared RFID manager, so it is cleared by hand.
                ATRLiteRFID.GlobalManager.ItemsCurrentlyOut = false;
                RemoveCabinet(cabinet);
            }
        }

        // ---- job 19: passive issue ----

        [Fact]
        public void PassiveIssueBooksTheTagTakenOutOfTheCabinet()
        {
            ATRLiteManager m = Kiosk.Start();
            LocalBin("2-A1", 2, "P", 3);
            // The cabinet starts holding T1 and T2; both tags are in, and the bin holds 3.
            TestCabinet cabinet = AddCabinet("T1", "T2");
            try
            {
                LocalTag("T1", "2-A1", LocalRFID.RFIDStatus.In, null);
                LocalTag("T2", "2-A1", LocalRFID.RFIDStatus.In, null);
                m.CurrentEmployee = "E1";
                // StopTransaction is cleared for this test; RemoveCabinet sets it back to true.
                ATRLiteRFID.GlobalManager.StopTransaction = false;
                // T1 leaves the cabinet before the passive issue begins.
                cabinet.TakeOut("T1");

                PassiveIssueManager passive = new PassiveIssueManager();
                ManualResetEvent done = new ManualResetEvent(false);
                // The test waits up to 5 s for EndPassiveIssue instead of checking right after
                // BeginPassiveIssue.
                passive.EndPassiveIssue += p => done.Set();
                passive.BeginPassiveIssue();
                Assert.True(done.WaitOne(5000));

                // One issue of mode 0 is booked for T1's bin, E1 and quantity 1; T1 is marked out
                // to E1, and the bin drops from 3 to 2.
                AtrLiteTrans issue = Assert.Single(m.GetPendingTransactionsInProgress());
                Assert.Equal(new object[] { (byte)0, "2-A1", "E1", 1 }, new object[] { issue.Mode, issue.CribBin, issue.EmployeeID, issue.Quantity });
                LocalRFID tag = ATRLiteRFID.GlobalManager.LocalRFIDCache.ReadCache("T1");
                Assert.Equal(new object[] { (short)LocalRFID.RFIDStatus.Out, "E1" }, new object[] { tag.Status, tag.LastEmployee });
                Assert.Equal(2, Data.STATION.Get("2-A1").BinQuantity);

                // a cabinet that cannot start ends the issue without waiting for the cabinet it left unstarted
                MachineManager.GlobalManager.Machines.Insert(0, new StuckCabinet(3));
                // The same event is reused, so it is reset before the second issue.
                done.Reset();
                passive = new PassiveIssueManager();
                passive.EndPassiveIssue += p => done.Set();
                passive.BeginPassiveIssue();
                Assert.True(done.WaitOne(5000));

                // without vending access (no offline logins) the issue does not start and the user is told
                Settings.Default.StopLoginOnDisconnect = true;
                new PassiveIssueManager().BeginPassiveIssue();
                // The error reaches Kiosk.Errors through the ErrorMessage callback set in
                // Kiosk.Start; SpinUntil waits up to 5 s for it.
                Assert.True(SpinWait.SpinUntil(() => Kiosk.Errors.Count > 0, 5000));
                Assert.EndsWith("User does not have vending access to this machine", Kiosk.Errors.Single());
            }
            finally
            {
                Settings.Default.StopLoginOnDisconnect = false;
                // RemoveAll drops the StuckCabinet, and RemoveCabinet handles the TestCabinet.
                MachineManager.GlobalManager.Machines.RemoveAll(c => c is StuckCabinet);
                RemoveCabinet(cabinet);
            }
        }

        [Fact]
        public void PassiveObjectsBookBinIssuesAndReturnsAndForeignTagsAndSkipABinMissingLocally()
        {
            ATRLiteManager m = Kiosk.Start();
            LocalBin("1-A1", 1, "P", 5);
            LocalRFID.GlobalCache = null;
            PassiveIssueManager passive = new PassiveIssueManager();
            // The four objects are an issue of 2 from 1-A1, an issue from 1-ZZ (which has no local
            // bin), a return of 1 to 1-A1 given as quantity -1, and tag FX with no bin.
            passive.Issues.Add(new PassiveIssueObject { CribBin = "1-A1", Quantity = 2 });
            passive.Issues.Add(new PassiveIssueObject { CribBin = "1-ZZ", Quantity = 1 });
            passive.Issues.Add(new PassiveIssueObject { CribBin = "1-A1", Quantity = -1 });
            passive.Issues.Add(new PassiveIssueObject { OtherId = "FX", Quantity = 1 });
            Settings.Default.RFIDReportMyTagsOnly = false;
            Settings.Default.WarnOnForeignTagReturn = true;
            ATRLiteRFID.GlobalManager.StopTransaction = false;
            try
            {
                // The end handler is called directly, without any cabinet scan.
                PassiveIssueManager.OnEndPassiveIssue(passive);

                // The -1 is booked as a return of 1, FX becomes a return with an empty bin, and
                // 1-ZZ yields nothing; the bin ends at 5 - 2 + 1 = 4.
                Assert.Equal(new[] { "Issued 2 1-A1", "Return 1 1-A1", "Return 1 " },
                    m.GetPendingTransactionsInProgress().Select(t => (ATRTransType)t.Mode + " " + t.Quantity + " " + t.CribBin));
                Assert.Equal(4, Data.STATION.Get("1-A1").BinQuantity);
                // With RFIDReportMyTagsOnly off and WarnOnForeignTagReturn on, FX raises one
                // warning and is written to the tag cache as in.
                Assert.Equal("Foreign tag detected: FX (status: Unknown)", Assert.Single(Kiosk.Warnings));
                Assert.Equal((short)LocalRFID.RFIDStatus.In, ATRLiteRFID.GlobalManager.LocalRFIDCache.ReadCache("FX").Status);
            }
            finally
            {
                // The settings go back to the values the other tests run with.
                Settings.Default.RFIDReportMyTagsOnly = true;
                Settings.Default.WarnOnForeignTagReturn = false;
                ATRLiteRFID.GlobalManager.StopTransaction = true;
                LocalRFID.GlobalCache = null;
                // This test adds no cabinet and so never reaches RemoveCabinet; its pending
                // transactions are cleared here instead.
                m.ClearPendingTransactions();
            }
        }

        // ---- job 20: tag assignment and unassignment ----

        [Fact]
        public void AssignSavesTheCapturedTagsForTheBinWithItsLotAndUnassignClearsThem()
        {
            ATRLiteManager m = Kiosk.Start();
            CentralItem("P", 1, 0);
            CM.STATION bin = CentralBin("2-A1", 2, "P");
            TestCabinet cabinet = AddCabinet();
            // Each tag the cabinet reports through Whoops is added to TagCapture, so a tag put in
            // while assigning is captured for the bin.
            Action<RFIDTagInfo> capture = tag => ATRLiteRFID.GlobalManager.TagCapture.AddTag(tag.TagNumber);
            string next = "A1";
            int approvals = 0;
            // The approval callback puts the next tag into the cabinet and agrees; approvals
            // counts how often Assign asks.
            Func<bool> approval = () => { approvals++; cabinet.PutIn(next); return true; };
            Func<string, int?, CM.LotNumber> lots = m.GetLotNumber;
            List<string> confirmations = new List<string>();
            ATRLiteRFID.GlobalManager.Whoops += capture;
            // Every unassign confirmation is recorded and answered Yes.
            ATRLiteRFID.GlobalManager.UnassignConfirmation = (msg, buttons) => { confirmations.Add(msg); return DialogResult.Yes; };
            try
            {
                // Assign ends with assign mode off, tag A1 bound centrally to 2-A1, and A1 cached
                // locally as in.
                List<RFIDTagAssignment> assigned = ATRLiteRFID.Assign(bin, approval);

                Assert.Equal("A1", Assert.Single(assigned).RFID);
                Assert.False(ATRLiteRFID.GlobalManager.AssignMode);
                Assert.Equal("2-A1", CM.RFID.GetFirst("RFID = {0}", "", "A1").CribBin);
                LocalRFID local = ATRLiteRFID.GlobalManager.LocalRFIDCache.ReadCache("A1");
                Assert.Equal(new object[] { "2-A1", (short)LocalRFID.RFIDStatus.In }, new object[] { local.CribBin, local.Status });

                // a bin of a lot-tracked item: the tags get the lot the UI gives
                CentralItem("L", 1, 0, trackLot: true);
                CM.LotNumber lot = CM.LotNumber.Create();
                lot.LotNo = 7;
                // The callback returns lot 7 only for item L, so tag L1 is saved with lot number
                // 7.
                m.GetLotNumber = (item, lotNo) => item == "L" ? lot : null;
                next = "L1";
                Assert.Equal("L1", Assert.Single(ATRLiteRFID.Assign(CentralBin("2-L1", 2, "L"), approval)).RFID);
                Assert.Equal(7, CM.RFID.GetFirst("RFID = {0}", "", "L1").LotNo);
                Assert.Equal(2, approvals); // each assignment asks its own approval once

                // After unassigning, A1 keeps its central row, but its CribBin is null.
                Assert.True(ATRLiteRFID.GlobalManager.Unassign(bin));
                Assert.Null(CM.RFID.GetFirst("RFID = {0}", "", "A1").CribBin);
                // a bin with no tag: only a message
                Assert.True(ATRLiteRFID.GlobalManager.Unassign(bin));
                // Both unassign calls went through the confirmation callback; the second call's
                // text says the bin has no tag.
                Assert.Equal(2, confirmations.Count);
                Assert.Contains("is not assigned to a tag", confirmations[1]);
            }
            finally
            {
                ATRLiteRFID.GlobalManager.Whoops -= capture;
                ATRLiteRFID.GlobalManager.UnassignConfirmation = null;
                m.GetLotNumber = lots;
                RemoveCabinet(cabinet);
            }
        }

        // ---- job 21: print RFID labels ----

        [Fact]
        public void PrintingAssignsNewTagsToTheItemUnlessTheUserCancelsAWarning()
        {
            ATRLiteManager m = Kiosk.Start();
            CM.INVENTRY item = CentralItem("P", 1, 0);
            CM.INVENTRY lotItem = CentralItem("L", 1, 0, trackLot: true);

            // Printing 2 labels for P adds 2 central tags of item P with status 1.
            RFIDPrinting.PrintRfids(item, 2);
            Assert.Equal(2, CM.RFID.Count("ITEMNUMBER = {0} AND STATUS = 1", "P"));

            Func<string, MessageBoxButtons, bool, DialogResult> warning = m.WarningMessage;
            List<string> warnings = new List<string>();
            // The lot warning is answered Cancel, which stops printing, so the central tag count
            // stays at the 2 from before.
            m.WarningMessage = (msg, buttons, timeout) => { warnings.Add(msg); return DialogResult.Cancel; };
            try
            {
                RFIDPrinting.PrintRfids(lotItem, 1);
            }
            finally
            {
                // The original WarningMessage is put back, since ATRLiteManager.Global is shared.
                m.WarningMessage = warning;
            }
            Assert.Contains("Item L is lot tracked but no lot number is given.", Assert.Single(warnings));
            Assert.Equal(2, CM.RFID.Count(""));
        }

        // ---- job 22: harvest, whoops and reconciliation ----

        [Fact]
        public void WhoopsTagBecomesAReturnButIsThrownAwayWhileDownloading()
        {
            ATRLiteManager m = Kiosk.Start();
            LocalBin("2-A1", 2, "P", 2);
            TestCabinet cabinet = AddCabinet();
            List<string> whoops = new List<string>();
            Action<RFIDTagInfo> listener = tag => whoops.Add(tag == null ? null : tag.TagNumber);
            ATRLiteRFID.GlobalManager.Whoops += listener;
            try
            {
                LocalTag("T1", "2-A1", LocalRFID.RFIDStatus.Out, "E1");
                LocalTag("T2", "2-A1", LocalRFID.RFIDStatus.Out, "E2");
                LocalTag("T9", null, LocalRFID.RFIDStatus.Out, "E9"); // a serial's tag, no bin, out from this crib
                LocalRFID serialTag = ATRLiteRFID.GlobalManager.LocalRFIDCache.ReadCache("T9");
                // ReadCache returns the cached row; the changed LastCrib only takes effect once it
                // is written back through WriteCache.
                serialTag.LastCrib = 1;
                ATRLiteRFID.GlobalManager.LocalRFIDCache.WriteCache(serialTag);
                // With this setting on and E2 logged in, the return of T1 is expected under E1,
                // the tag's last employee.
                Settings.Default.RfidReturnEmployeeTrumpsTag = true;
                m.CurrentEmployee = "E2"; // puts back the tag of E1
                ATRLiteRFID.InitializeRFID(); // a reader comes online again: a tag still makes one return

                // Putting T1 in raises Whoops once and books one Return to bin 2-A1; the bin goes
                // from 2 to 3 and T1 is now in.
                cabinet.PutIn("T1");
                AtrLiteTrans back = Assert.Single(m.GetPendingTransactionsInProgress());
                Assert.Equal(new object[] { (byte)CM.RFIDTransType.Return, "E1", "2-A1" }, new object[] { back.Mode, back.EmployeeID, back.CribBin });
                Assert.Equal((short)LocalRFID.RFIDStatus.In, ATRLiteRFID.GlobalManager.LocalRFIDCache.ReadCache("T1").Status);
                Assert.Equal(3, Data.STATION.Get("2-A1").BinQuantity);
                Assert.Equal(new[] { "T1" }, whoops);

                // While CurrentlyDownloading is true, putting T2 in makes no transaction, T2 stays
                // out in the cache, and T2 is not kept among the cabinet's current tags.
                m.CurrentlyDownloading = true;
                cabinet.PutIn("T2");
                m.CurrentlyDownloading = false;
                Assert.Single(m.GetPendingTransactionsInProgress());
                Assert.Equal((short)LocalRFID.RFIDStatus.Out, ATRLiteRFID.GlobalManager.LocalRFIDCache.ReadCache("T2").Status);
                Assert.DoesNotContain(cabinet.GetCurrentTags(), t => t.TagNumber == "T2");
            }
            finally
            {
                Settings.Default.RfidReturnEmployeeTrumpsTag = false;
                ATRLiteRFID.GlobalManager.Whoops -= listener;
                // This is reset again in case an assertion failed while the flag was still set.
                m.CurrentlyDownloading = false;
                RemoveCabinet(cabinet);
            }
        }

        [Fact]
        public void HarvestMergeReturnsTagsFoundAndMarksMissingTagsHarvested()
        {
            ATRLiteManager m = Kiosk.Start();
            LocalBin("2-A1", 2, "P", 0);
            // The cabinet holds T1 and T9 from the start.
            TestCabinet cabinet = AddCabinet("T1", "T9");
            try
            {
                LocalTag("T1", "2-A1", LocalRFID.RFIDStatus.Out, "E1"); // out, but in the cabinet
                LocalTag("T2", "2-A1", LocalRFID.RFIDStatus.In, null);  // in, but gone
                // T9 is no tag of this kiosk (RFIDReportMyTagsOnly): ignored

                DataSync.MergeHarvestListToLocalRfid();

                // The merge books one Return of T1 under E1 and marks T1 in, marks T2 Harvested
                // because it was not found, gives T9 no cache row, and raises the bin from 0 to 1.
                AtrLiteTrans back = Assert.Single(m.GetPendingTransactionsInProgress());
                Assert.Equal(new object[] { (byte)CM.RFIDTransType.Return, "E1" }, new object[] { back.Mode, back.EmployeeID });
                Assert.Equal((short)LocalRFID.RFIDStatus.In, ATRLiteRFID.GlobalManager.LocalRFIDCache.ReadCache("T1").Status);
                Assert.Equal((short)LocalRFID.RFIDStatus.Harvested, ATRLiteRFID.GlobalManager.LocalRFIDCache.ReadCache("T2").Status);
                Assert.Null(ATRLiteRFID.GlobalManager.LocalRFIDCache.ReadCache("T9"));
                Assert.Equal(1, Data.STATION.Get("2-A1").BinQuantity);
            }
            finally
            {
                RemoveCabinet(cabinet);
            }
        }

        // ---- job 23: data-integrity report ----

        [Fact]
        public void IntegrityReportComparesHarvestedTagsWithTheServerAndListsUntaggedBins()
        {
            Kiosk.Start();
            CentralItem("P", 1, 0);
            CentralBin("1-A1", 1, "P");
            CentralBin("1-B1", 1, "P");
            CentralTag("Q1", "1-A1", 1);
            // The cabinet holds Q1, which is known centrally in 1-A1, and QX, which is unknown;
            // bin 1-B1 has no tag.
            TestCabinet cabinet = AddCabinet("Q1", "QX");
            List<string> lines = new List<string>();
            Action<string> report = lines.Add;
            Queries.ReportLine += report;
            try
            {
                // RunQueries fills Results with one entry per harvested tag and sends report lines
                // through ReportLine.
                Queries.RunQueries();

                PerTagResult known = Queries.Results.Single(r => r.ExistsInDatabase);
                Assert.Equal(new object[] { "Q1", "1-A1", CM.RFID.TagTypes.Crib, true },
                    new object[] { known.Tag, known.AssignedCribBin, known.TagType, known.AssignedToThisCabinet });
                Assert.Equal(2, Queries.Results.Count);
                // QX is reported with the resource message for an unknown tag, 1-B1 appears as an
                // untagged bin, and no line starts with "Bin 1-A1" because that bin has a tag.
                Assert.Contains(string.Format(CommonResources.ATRMessage.Tag_0_does_not_exist_in_the_database, "QX"), lines);
                Assert.Contains(lines, l => l.Contains("1-B1"));
                Assert.DoesNotContain(lines, l => l.StartsWith("Bin 1-A1"));
            }
            finally
            {
                Queries.ReportLine -= report;
                RemoveCabinet(cabinet);
            }
        }

        // ---- job 24: discovery mode ----

        [Fact]
        public void DiscoveryVerifiesTagUserDataThenBuildsBinsAndAssignments()
        {
            Kiosk.Start();
            CentralItem("P", 1, 0);
            Row<CM.ItemSerial>(s => { s.SerialID = "S1"; s.ItemNumber = "P"; s.Status = 1; });
            TestCabinet cabinet = AddCabinet();
            // The user data of D1 names item P and serial S1, D2 names only item P, and D3 names
            // an item that does not exist.
            cabinet.Discovered.Add(new RFIDTagInfo { TagNumber = "D1", UserData = "P|S1" });
            cabinet.Discovered.Add(new RFIDTagInfo { TagNumber = "D2", UserData = "P" });
            cabinet.Discovered.Add(new RFIDTagInfo { TagNumber = "D3", UserData = "NOPE" });
            try
            {
                // No local tag exists yet, so a prompt is due; once D2 gets a local tag at the
                // end, none is.
                Assert.True(DiscoveryManager.ShouldPromptForDiscoveryMode());
                DiscoveryManager discovery = new DiscoveryManager { DrawerLabel = "D", CreationOption = RFIDDiscovery.BinCreationOption.CreateBins };
                int processed = 0;
                discovery.ProcessingComplete += (s, e) => processed++;
                // Processing before any verification raises no ProcessingComplete.
                discovery.DiscoveryProcessing(); // nothing verified yet
                Assert.Equal(0, processed);

                List<RFIDDiscovery.VerificationEventArgs> results = null;
                discovery.VerificationComplete += (s, e) => results = e.GetResults().ToList();
                discovery.DiscoveryVerification();
                // D1 and D2 pass verification; D3 fails because no item NOPE exists.
                Assert.Equal(new[] { true, true, false }, results.Select(r => r.IsValid));

                // With CreateBins and drawer label D, D2 is assigned to bin 1-D-P, and D1 is tied
                // to serial S1.
                discovery.DiscoveryProcessing();
                Assert.Equal(1, processed);
                Assert.Equal("1-D-P", CM.RFID.GetFirst("RFID = {0}", "", "D2").CribBin);
                Assert.Equal("S1", CM.RFID.GetFirst("RFID = {0}", "", "D1").SerialID);

                CM.ItemSerial gone = CM.ItemSerial.Get("S1"); // processing that fails is reported
                gone.Delete();
                gone.Save();
                // ProcessingComplete is still raised after the failure, and the failure adds one
                // entry to Kiosk.Errors.
                discovery.DiscoveryProcessing();
                Assert.Equal(2, processed);
                Assert.Single(Kiosk.Errors);

                LocalTag("D2", "1-D-P", LocalRFID.RFIDStatus.In, null);
                Assert.False(DiscoveryManager.ShouldPromptForDiscoveryMode());
            }
            finally
            {
                RemoveCabinet(cabinet);
            }
        }

        // ---- job 25: take foreign serial items in ----

        [Fact]
        public void TransferHereMovesAHomeCribOutSerialToThisCribOrFailsWithoutABin()
        {
            ATRLiteManager m = Kiosk.Start();
            // Item G is seeded with type 2 and as serialized.
            CentralItem("G", 2, 1);
            // S9 belongs to crib 3, bin 3-A1, with status HomeCribOut; its tag F9 has status 2.
            AtrLiteTrans trans = ForeignSerialTrans("S9", "F9", CM.GaugeStatuses.HomeCribOut);

            // Without a local bin for G, TransferHere throws, and the message names the item.
            Exception noBin = Assert.ThrowsAny<Exception>(() => KioskTransferHelper.TransferHere(new[] { trans }));
            Assert.Equal("No bin exists for item G in this crib.", noBin.Message);

            LocalBin("1-G1", 1, "G", 0, serialized: 1);
            // The transaction is queued as pending first, so the check below shows that a
            // successful transfer removes it.
            m.AddPendingTransaction(trans);
            KioskTransferHelper.TransferHere(new[] { trans });

            // S9 moves home to crib 1 in bin 1-G1, its tag goes to status 1, and one RETN
            // transaction is written centrally.
            CM.ItemSerial serial = CM.ItemSerial.Get("S9");
            Assert.Equal(new object[] { 1, "1-G1" }, new object[] { serial.HomeCrib, serial.CribBin });
            Assert.Equal((short)1, CM.RFID.Get(trans.RFIDNo).Status);
            Assert.Equal("RETN", CM.TRANS.GetAll().Cast<CM.TRANS>().Single().TypeDescription);
            Assert.Empty(m.GetPendingTransactionsInProgress());
        }

        [Fact]
        public void TransferHereCompletesAnOpenTransferRequestOrTransfersTheSerialAtOnce()
        {
            Kiosk.Start();
            CentralItem("G", 2, 1);
            LocalBin("1-G1", 1, "G", 0, serialized: 1);
            AtrLiteTrans requested = ForeignSerialTrans("S1", "F1", CM.GaugeStatuses.TransferInProgress);
            AtrLiteTrans unrequested = ForeignSerialTrans("S2", "F2", CM.GaugeStatuses.CheckedOut);
            // Only S1 has an open transfer request, to crib 1 and bin 1-G1.
            Row<CM.TransferRequest>(r => { r.SerialID = "S1"; r.CribTo = 1; r.CribBinTo = "1-G1"; r.Quantity = 1; });

            // Both serials end in 1-G1: S1 by completing its request, which is then deleted, and
            // S2 by an immediate transfer; both Transfers rows record 3-A1 as the source bin.
            KioskTransferHelper.TransferHere(new[] { requested, unrequested });

            Assert.Equal(new[] { "1-G1", "1-G1" }, new[] { "S1", "S2" }.Select(s => CM.ItemSerial.Get(s).CribBin));
            Assert.Equal(0, CM.TransferRequest.Count(""));
            Assert.Equal(new[] { "3-A1", "3-A1" }, CM.Transfers.GetAll().Cast<CM.Transfers>().Select(t => t.CribBinFrom));
        }

        // ---- seeding helpers ----

        /// <summary>A new row of the store of T, filled and saved.</summary>
        private static T Row<T>(Action<T> fill) where T : Csla.WORMapper.WORMapperBusinessBase<T>
        {
            // Row returns what Save returns, and callers use that object rather than the one they
            // filled.
            T row = Csla.WORMapper.WORMapperBusinessBase<T>.Create();
            fill(row);
            return row.Save();
        }

        /// <summary>A serial of item G from bin 3-A1 of another crib, tagged, and a kiosk transaction of its tag.</summary>
        private static AtrLiteTrans ForeignSerialTrans(string serialId, string tagNumber, CM.GaugeStatuses status)
        {
            Row<CM.ItemSerial>(s => { s.SerialID = serialId; s.ItemNumber = "G"; s.CribBin = "3-A1"; s.HomeCrib = 3; s.Status = (int)status; });
            CM.RFID tag = Row<CM.RFID>(r => { r.RFIDMember = tagNumber; r.SerialID = serialId; r.Status = 2; });
            // The transaction is created but not saved; callers either queue it or pass it
            // straight to TransferHere.
            AtrLiteTrans trans = AtrLiteTrans.Create();
            trans.RFIDNo = tag.RFIDNo;
            trans.EmployeeID = "E1";
            trans.TransTime = DateTime.Now;
            return trans;
        }

        /// <summary>An RFID cabinet for crib 2 holding the given tags from the start; the RFID manager is set up for it.</summary>
        private static TestCabinet AddCabinet(params string[] tagsInside)
        {
            // AddMachine builds the cabinet for crib 2 from its type; the cast expects it to
            // return that type.
            TestCabinet cabinet = (TestCabinet)MachineManager.GlobalManager.AddMachine(typeof(TestCabinet), 2);
            LocalRFID.GlobalCache = null; // the tag cache of this test's store
            ATRLiteRFID.InitializeRFID(); // hooks the cabinet's tag events (the first time also the initial harvest)
            // Harvesting is stopped and InitialHarvestTaken is cleared while the given tags are
            // put in, then both are restored, so those tags count as present from the start.
            cabinet.StopHarvesting();
            cabinet.InitialHarvestTaken = false;
            foreach (string tag in tagsInside)
            {
                cabinet.PutIn(tag);
            }
            cabinet.StartHarvesting();
            cabinet.InitialHarvestTaken = true;
            return cabinet;
        }

        private static void RemoveCabinet(TestCabinet cabinet)
        {
            // Each value reset here is static or belongs to a global manager, so leaving it set
            // would carry into the next test.
            MachineManager.GlobalManager.Machines.Remove(cabinet);
            ATRLiteManager.Connected = false;
            ATRLiteRFID.GlobalManager.StopTransaction = true;
            ATRLiteManager.Global.ClearPendingTransactions();
            ATRLiteManager.Global.CurrentEmployee = null;
            LocalRFID.GlobalCache = null;
        }

        private static Inventry LocalItem(string item, byte itemType, byte serialized)
        {
            // An existing local item is reused, so several bins of one item do not insert it
            // twice.
            return Inventry.Get(item) ?? Row<Inventry>(i => { i.ItemNumber = item; i.Description1 = "Item " + item; i.ItemType = itemType; i.Serialized = serialized; });
        }

        private static void LocalBin(string cribBin, int crib, string item, int quantity, byte itemType = 1, byte serialized = 0)
        {
            // By default the item is type 1 and not serialized.
            LocalItem(item, itemType, serialized);
            Row<Data.STATION>(b => { b.CribBin = cribBin; b.Crib = crib; b.Item = item; b.BinQuantity = quantity; });
        }

        private static Data.CHECKOUT LocalCheckout(string cribBin, string item, string employee, short quantity, string serialId)
        {
            // DateIssued is set to the current time for every seeded checkout.
            return Row<Data.CHECKOUT>(c => { c.CribBin = cribBin; c.Item = item; c.Employee = employee; c.Quantity = quantity; c.SerialID = serialId; c.DateIssued = DateTime.Now; });
        }

        private static void LocalSerialOut(string serialId, string item, string cribBin, string employee)
        {
            // The serial is seeded with status 2 and held by the given employee, as a serial out
            // on checkout.
            Row<LocalSerial>(s => { s.SerialID = serialId; s.ItemNumber = item; s.CribBin = cribBin; s.SerialIDEmployee = employee; s.Status = 2; });
        }

        /// <summary>A tag of crib 2 known to the kiosk (written through the tag cache, as the library writes tags).</summary>
        private static void LocalTag(string tag, string cribBin, LocalRFID.RFIDStatus status, string lastEmployee, string item = null)
        {
            LocalRFID rfid = LocalRFID.Create();
            rfid.RFID = tag;
            rfid.CribBin = cribBin;
            rfid.ItemNumber = item;
            rfid.AssignedCrib = 2;
            rfid.LastCrib = 2;
            rfid.Status = (short)status;
            rfid.LastEmployee = lastEmployee;
            ATRLiteRFID.GlobalManager.LocalRFIDCache.WriteCache(rfid);
        }

        private static CM.INVENTRY CentralItem(string item, byte itemType, byte serialized, bool trackLot = false)
        {
            return Row<CM.INVENTRY>(i => { i.ItemNumber = item; i.Description1 = "Item " + item; i.ItemType = itemType; i.Serialized = serialized; i.TrackLotNumber = trackLot; });
        }

        private static CM.STATION CentralBin(string cribBin, int crib, string item)
        {
            // Every central bin is seeded with BinQuantity 1, whatever the test.
            return Row<CM.STATION>(b => { b.CribBin = cribBin; b.Crib = crib; b.Item = item; b.BinQuantity = 1; });
        }

        private static void CentralTag(string tag, string cribBin, short status)
        {
            // Every central tag gets LastCrib 1.
            Row<CM.RFID>(r => { r.RFIDMember = tag; r.CribBin = cribBin; r.Status = status; r.LastCrib = 1; });
        }

        /// <summary>Kit K1 (serial KS1 in bin 1-K1) of one serialized part P1 (serial PS1) and three bulk parts P2.</summary>
        private static void SeedKit()
        {
            CentralItem("K1", (byte)CM.ItemTypes.Kit, 1);
            CentralItem("P1", 2, 1);
            CentralItem("P2", 1, 0);
            Row<CM.KIT>(k => { k.KitNumber = "K1"; k.ItemNumber = "P1"; k.Description1 = "Part P1"; k.Quantity = 1; });
            Row<CM.KIT>(k => { k.KitNumber = "K1"; k.ItemNumber = "P2"; k.Description1 = "Part P2"; k.Quantity = 3; });
            Row<CM.ItemSerial>(s => { s.SerialID = "KS1"; s.ItemNumber = "K1"; s.CribBin = "1-K1"; s.HomeCrib = 1; s.Status = 1; });
            // ParentID KS1 makes PS1 the serialized part inside kit serial KS1.
            Row<CM.ItemSerial>(s => { s.SerialID = "PS1"; s.ItemNumber = "P1"; s.ParentID = "KS1"; s.CribBin = "1-K1"; s.HomeCrib = 1; s.Status = 1; });
        }

        /// <summary>An RFID cabinet whose scan does not start.</summary>
        public class StuckCabinet : RfidCabinet, IPassiveIssue
        {
            public StuckCabinet(int crib) : base(crib)
            {
            }

            /// <summary>
            /// BeginIssue is implemented explicitly, so it is reached only through IPassiveIssue,
            /// and it always returns false.
            /// </summary>
            bool IPassiveIssue.BeginIssue() { return false; }
        }

        /// <summary>The RFID cabinet stand-in with a light bar that records its calls and a discovery reader.</summary>
        public class TestCabinet : RfidCabinet, ILightBar, IRFIDDiscover
        {
            public TestCabinet(int crib) : base(crib)
            {
            }

            /// <summary>
            /// Lights records each light bar call by name, in call order.
            /// </summary>
            public List<string> Lights { get; } = new List<string>();

            public List<RFIDTagInfo> Discovered { get; } = new List<RFIDTagInfo>();

            public event EventHandler<DiscoveryEventArgs> DiscoveryReport;

            /// <summary>
            /// ConnectivityChanged and UnusableReturned do nothing.
            /// </summary>
            public void ConnectivityChanged(bool connected) { }
            public void ItemsOut() { Lights.Add("ItemsOut"); }
            public void ItemsOutAndOutOfCalibration() { Lights.Add("ItemsOutAndOutOfCalibration"); }
            public void AllItemsIn() { Lights.Add("AllItemsIn"); }
            public void UnusableReturned(bool unusable) { }

            public void StartDiscovery()
            {
                // StartDiscovery reports the Discovered list at once, on the calling thread,
                // through DiscoveryReport.
                DiscoveryReport?.Invoke(this, new DiscoveryEventArgs { Tags = Discovered });
            }
        }
    }
}
