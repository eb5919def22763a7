/*
 * Tests for the kiosk's issue work through ATRLiteManager: which items and bins the issue screen
 * lists, item details and serial search, the checks before an issue, issues from a bin, of an
 * item, of serials, tool bags, kits and bulk amounts, payment around a vend, and the in-memory
 * pending list. Each test starts the kiosk, seeds the local tables through the helpers at the end
 * (Item, Bin, Employee, Serial, Link, Pending, Trans) and, when it needs the server, the central
 * tables through the CM alias. TempSettings changes Settings.Default values and puts them back on
 * Dispose; the connection flag, callbacks and event handlers are set and reset in finally blocks.
 * Bins in crib 2 are used where a test needs a vend to fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonResources;
using ValviVik.ATR.BOL.Properties;
using ValviVik.ATR.Data;
using ValviVik.ATR.Data.BOL.Managers.WitWorkSheetManager;
using ValviVik.ATR.Hardware;
using ValviVik.ATR.MachineManagement;
using ValviVik.ATRLite.BOL;
using ValviVik.CribMaster.BOL.Managers.IssueManager;
using ValviVik.CribMaster.Data.Util;
using Xunit;
using CM = ValviVik.CribMaster.Data;
using STATION = ValviVik.ATR.Data.STATION;

namespace ValviVik.ATR.BOL.Tests
{
    /// <summary>Jobs 8-15: the issue screen lists, item details, issue checks, issues of bins, lists, kits and bulk, payment, pending list.</summary>
    public class IssueTests
    {
        // ---------- job 8: what the employee may issue ----------

        [Fact]
        public void IssueScreenListsLocalItemsAndIssuableBins()
        {
            // Bin names begin with the crib number, which the Bin helper parses, so every bin here
            // is in crib 1.
            ATRLiteManager m = Kiosk.Start();
            Inventry drill = Item("DRILL");
            Item("TAP");
            Bin("1-A-1", "DRILL", 5);
            Bin("1-A-2", "DRILL", 0);
            Bin("1-A-3", "DRILL", 9, stopIssue: true);
            Bin("1-B-1", "TAP", 3, binType: 1);
            Bin("1-B-2", null, 0);
            Bin("1-B-3", "TAP", 3);

            // Results are sorted before comparing, so the assert does not depend on the order the
            // manager returns.
            Assert.Equal(new[] { "DRILL", "TAP" }, m.GetIssueScreenItems().Select(i => i.ItemNumber).OrderBy(i => i));
            // Bins with a zero quantity or with issue stopped are still listed; bin type 1 and the
            // bin with no item are not.
            Assert.Equal(new[] { "1-A-1", "1-A-2", "1-A-3", "1-B-3" }, m.GetIssueScreenBins().Select(b => b.CribBin).OrderBy(b => b));
            Assert.False(m.IsCribAccessible());
            // an issue takes only open bins holding a package; a kit issue also takes the empty ones
            Assert.Equal(new[] { "1-A-1" }, m.GetIssueCribBins(drill, false).Select(b => b.CribBin));
            // 1-A-1 is the only bin holding stock that is open for issue; the kit variant adds the
            // empty 1-A-2 but still leaves out the stopped 1-A-3.
            Assert.Equal(new[] { "1-A-1", "1-A-2" }, m.GetIssueCribBins(drill, true).Select(b => b.CribBin).OrderBy(b => b));
            // The door is accessible because at least one bin behind it can be issued.
            Assert.True(m.IsDoorAccessible("1-A"));
            // A door is refused once any bin behind it may not be issued, even though 1-B-3 could
            // be.
            Assert.False(m.IsDoorAccessible("1-B")); // 1-B-1 may not be issued
            // A null bin is refused without throwing.
            Assert.False(m.IsDoorAccessible((STATION)null));
            // offline with StopLoginOnDisconnect nothing is listed
            using (new TempSettings().Set("StopLoginOnDisconnect", true))
            {
                // Offline with this setting both lists come back empty instead of showing local
                // stock.
                Assert.Empty(m.GetIssueScreenItems());
                Assert.Empty(m.GetIssueScreenBins());
            }
        }

        [Fact]
        public void OnlineWithCribSecurityOnlyWhatTheServerAllowsIsListed()
        {
            ATRLiteManager m = Kiosk.Start();
            Employee("E1");
            // The employee exists both locally and centrally, since the online checks read the
            // server.
            new CM.EMPLOYEE { Id = "E1", Name = "E1" }.Save();
            new CM.FunctionNames { FunctionId = 5, FunctionGrpName = "Transaction", FunctionName = "Issue Items" }.Save();
            // Kept so the test can delete it later and show that without an issue permission
            // nothing is listed.
            var permission = new CM.VEMPLOYEEPERMISSIONS { EmployeeID = "E1", FunctionID = 5, ScopeType = 0 }.Save();
            foreach (var s in new[] { "DRILL", "SAW", "TAP" })
            {
                Item(s);
                Bin("1-A-" + s, s, 5);
                // Only SAW gets an access code centrally, and E1 has none, so SAW is filtered out
                // online.
                new CM.INVENTRY { ItemNumber = s, AccessCode = s == "SAW" ? "A" : null }.Save();
                new CM.STATION { CribBin = "1-A-" + s, Crib = 1, Item = s, BinQuantity = 5 }.Save();
            }
            // A limit quantity of 0 for TAP leaves nothing that can be issued, so TAP is filtered
            // out.
            new ItemLimit { ItemNumber = "TAP", LimitQuantity = 0, LimitDays = 1 }.Save();
            m.CurrentEmployee = "E1";
            var settings = new TempSettings().Set("ATRTransSecurity", true).Set("CribSecurity", true);
            ATRLiteManager.Connected = true;
            // Called after going online and again in finally, so the lists asserted here are built
            // under these settings and are not carried into other tests.
            m.ClearCache();
            try
            {
                // Of the three items, SAW fails the access code and TAP the zero limit, leaving
                // DRILL.
                Assert.Equal(new[] { "DRILL" }, m.GetIssueScreenItems().Select(i => i.ItemNumber));
                Assert.Equal(new[] { "1-A-DRILL" }, m.GetIssueScreenBins().Select(b => b.CribBin));
                // no issue permission in any crib of the kiosk: nothing
                permission.Delete();
                permission.Save();
                Assert.Empty(m.GetIssueScreenItems());
                Assert.Empty(m.GetIssueScreenBins());
            }
            finally
            {
                ATRLiteManager.Connected = false;
                // The settings are disposed in finally rather than in a using block, so they are
                // put back even when an assert throws.
                settings.Dispose();
                m.ClearCache();
                m.Logout();
            }
        }

        // ---------- job 9: item details ----------

        [Fact]
        public void ItemDetailsGiveLinkedFilesDescriptionsAndSerials()
        {
            ATRLiteManager m = Kiosk.Start();
            // The callback sets the second alternate description before the item is saved.
            Inventry drill = Item("DRILL", i => i.AltLanguage2 = "Perceuse");
            Link("DRILL", "drill.jpg");
            Link("DRILL", "drill.txt");
            Link("KIT.DRILL", "kit.png");

            // The count covers only files linked to DRILL, not those of KIT.DRILL.
            Assert.Equal(2, m.CountLinkedFiles("DRILL", CM.LinkedFiles.TableTypes.Inventory));
            // With true, the key's own file comes first, followed by DRILL's .jpg; DRILL's .txt is
            // not expected in this list.
            Assert.Equal(new[] { "kit.png", "drill.jpg" }, m.GetLinkedFiles("KIT.DRILL", CM.LinkedFiles.TableTypes.Inventory, true));
            Assert.Equal(new[] { "drill.jpg", "drill.txt" }, m.GetLinkedFiles("DRILL", CM.LinkedFiles.TableTypes.Inventory, false).OrderBy(f => f));

            using (new TempSettings().Set("AltLang2", "fr"))
            {
                // "FR" matches the setting "fr", so the language comparison ignores case.
                Assert.Equal("Perceuse", AltDescriptionHelper.GetPreferredDescription(drill, "FR"));
                // A language that matches no alternate setting gives an empty string, not null.
                Assert.Equal("", AltDescriptionHelper.GetPreferredDescription(drill, "de"));
                Assert.Equal("", AltDescriptionHelper.GetPreferredDescription((Inventry)null, "fr"));
            }

            // A crib-2 bin for DRILL so the second serial can sit in a bin outside the kiosk's
            // crib.
            new CM.STATION { CribBin = "2-A-1", Crib = 2, Item = "DRILL" }.Save();
            new CM.ItemSerial { SerialID = "SN-100", ItemNumber = "DRILL", HomeCrib = 1 }.Save();
            new CM.ItemSerial { SerialID = "SN-101", ItemNumber = "DRILL", HomeCrib = 2, CribBin = "2-A-1" }.Save();
            new CM.ItemSerial { SerialID = "XX-100", ItemNumber = "DRILL", HomeCrib = 1 }.Save();
            // The search matches by prefix: XX-100 does not match, and SN-101, in crib 2, is not
            // returned.
            Assert.Equal(new[] { "SN-100" }, DataDownloader.SerialSearch("SN-1").Select(s => s.SerialID));
            using (new TempSettings().Set("MyCribs", new System.Collections.Specialized.StringCollection()))
            {
                // With no crib in the kiosk's list the search returns null rather than an empty
                // list.
                Assert.Null(DataDownloader.SerialSearch("SN"));
            }
        }

        // ---------- job 10: may the issue go ahead ----------

        [Fact]
        public void CanIssueRefusesWithTheReason()
        {
            ATRLiteManager m = Kiosk.Start();
            // The employee's access code "B" differs from SAW's "A", which gives the access-code
            // refusal below.
            Employee("E1", accessCode: "B");
            Item("DRILL");
            Item("GAUGE", i => i.Serialized = 1);
            Item("SAW", i => i.AccessCode = "A");
            Item("EMPTY");
            Bin("1-A-1", "DRILL", 5);
            Bin("1-A-2", "GAUGE", 1);
            Bin("1-A-3", "SAW", 4);
            Bin("1-A-4", "DRILL", 5, stopIssue: true);
            // The package size of 2 is larger than the 1 the bin holds, which gives the bin's
            // not-enough refusal below.
            Bin("1-A-5", "DRILL", 1, defaultQty: 2);
            m.CurrentEmployee = "E1";
            try
            {
                string msg;
                Assert.True(m.CanIssue(STATION.Get("1-A-1"), out msg));
                // A successful check still sets the message, to an empty string.
                Assert.Equal("", msg);
                Assert.False(m.CanIssue((Inventry)null, false, out msg));
                Assert.Equal(ATRMessage.No_Item_Selected, msg);
                // EMPTY has no bin, so it has no quantity at all.
                Assert.False(m.CanIssue(Inventry.Get("EMPTY"), false, out msg));
                Assert.Equal(ATRMessage.Not_Enough_Quantity_Available, msg);
                // Serialized items are refused while the kiosk is offline.
                Assert.False(m.CanIssue(Inventry.Get("GAUGE"), false, out msg));
                Assert.Equal(ATRMessage.Unable_to_issue_serialized_items_while_disconnected, msg);
                Assert.False(m.CanIssue(STATION.Get("1-A-3"), out msg));
                Assert.Equal(string.Format(ATRMessage.Employee_0_does_not_have_the_required_access_code_for_item_1, "E1", "SAW"), msg);
                Assert.False(m.CanIssue((STATION)null, out msg));
                Assert.Equal(ATRMessage.No_bin_selected, msg);
                Assert.False(m.CanIssue(STATION.Get("1-A-4"), out msg));
                Assert.Equal(ATRMessage.Issue_disabled_for_the_selected_bin, msg);
                Assert.False(m.CanIssue(STATION.Get("1-A-5"), out msg));
                Assert.Equal(ATRMessage.Not_enough_quantity_in_selected_bin, msg);
            }
            finally
            {
                m.Logout();
            }
        }

        [Fact]
        public void ItemLimitsCountPendingIssuesAndStopTheIssueUnlessOverridden()
        {
            ATRLiteManager m = Kiosk.Start();
            Employee("E1");
            Inventry drill = Item("DRILL");
            // The local bin holds 9; it has to be unchanged after the refused issue.
            Bin("1-A-1", "DRILL", 9);
            new CM.INVENTRY { ItemNumber = "DRILL", DefaultQty = 1 }.Save();
            new CM.STATION { CribBin = "1-A-1", Crib = 1, Item = "DRILL", BinQuantity = 9 }.Save();
            // Item limits are turned on by a central global setting.
            new GlobalSettings { Section = "Options", SettingKey = "EnableItemLimits", SettingValue = "True" }.Save();
            // E1 may take 3 of DRILL in 7 days.
            new ItemLimit { EmployeeID = "E1", ItemNumber = "DRILL", LimitQuantity = 3, LimitDays = 7 }.Save();
            // A pending local issue of 2 counts toward the limit although it has not been
            // uploaded.
            Trans("1-A-1", "DRILL", 2, "E1");
            m.CurrentEmployee = "E1";
            ATRLiteManager.Connected = true;
            int asked = 0;
            // The handler counts how often the override is asked for and declines each time.
            Func<ItemLimitOverride, string, bool> decline = (o, msg) => { asked++; return false; };
            m.ItemLimitOverrideRequested += decline;
            try
            {
                string msg;
                // 2 already pending plus 1 makes 3, exactly the limit, so the status is Clear.
                Assert.Equal(IssueBin.ItemLimitStatus.Clear, m.CheckItemLimits(drill, 1, out msg));
                // 2 pending plus 2 makes 4, over the limit of 3, and the message names the limit.
                Assert.Equal(IssueBin.ItemLimitStatus.LimitReached, m.CheckItemLimits(drill, 2, out msg));
                Assert.Contains("limit is 3", msg);

                bool hardwareError;
                // The issue over the limit asks for an override once; declined, it fails.
                Assert.False(m.Issue(STATION.Get("1-A-1"), drill, 2, out hardwareError));
                Assert.Equal(1, asked);
                Assert.Equal(9, STATION.Get("1-A-1").BinQuantity);
                // Only the seeded pending row exists, so the refused issue booked nothing.
                Assert.Single(AtrLiteTrans.GetReadOnlyList("", ""));
            }
            finally
            {
                // Removed in finally so later issues do not call this handler.
                m.ItemLimitOverrideRequested -= decline;
                ATRLiteManager.Connected = false;
                m.Logout();
            }
        }

        [Fact]
        public void OverTheRedFlagLimitPricedBinsAreNotOffered()
        {
            ATRLiteManager m = Kiosk.Start();
            Employee("E1");
            foreach (var s in new[] { "DRILL", "SAW" })
            {
                Item(s);
                Bin("1-A-" + s, s, 5);
            }
            STATION saw = STATION.Get("1-A-SAW");
            // The SAW bin gets an issue price; DRILL's bin has none and stays on offer.
            saw.IssuePrice = 5m;
            saw.Save();
            new CM.INVENTRY { ItemNumber = "SAW", Price = 5m }.Save();
            // E1 already took 3 SAW at 5 each, 15 in total, which is over the limit of 10 set
            // below.
            new CM.TRANS { TypeDescription = "ISSUE", IssuedTo = "E1", Item = "SAW", Quantity = 3, TransDate = DateTime.Now }.Save();
            new GlobalSettings { Section = "Options", SettingKey = "EnableRedFlagLimits", SettingValue = "True" }.Save();
            new GlobalSettings { Section = "Options", SettingKey = "RedFlagLimitAmount", SettingValue = "10" }.Save();
            m.CurrentEmployee = "E1";
            // The limit is turned on both centrally and in the kiosk's settings.
            var settings = new TempSettings().Set("EnableRedFlagLimits", true);
            ATRLiteManager.Connected = true;
            try
            {
                IssueManager issueManager;
                // The check fails with one broken rule that names the limit of 10.00.
                Assert.False(m.RedFlagLimitsOk(out issueManager));
                Assert.Contains("over the red flag limit of 10.00", issueManager.BrokenRulesCollection.Single().Description);
                // Over the limit, priced bins and their items drop out of the lists and unpriced
                // ones stay.
                Assert.Equal(new[] { "1-A-DRILL" }, m.GetIssueScreenBins().Select(b => b.CribBin));
                Assert.Equal(new[] { "DRILL" }, m.GetIssueScreenItems().Select(i => i.ItemNumber));
            }
            finally
            {
                ATRLiteManager.Connected = false;
                settings.Dispose();
                m.Logout();
            }
        }

        // ---------- job 11: issue from a bin (the first also checks job 39's current work order) ----------

        [Fact]
        public void IssueFromABinBooksTheTransactionAndLowersTheBin()
        {
            ATRLiteManager m = Kiosk.Start();
            Employee("E1");
            Inventry drill = Item("DRILL");
            Bin("1-A-1", "DRILL", 5);
            m.CurrentEmployee = "E1";
            // The work order number is written into the transaction, as the assert below shows.
            m.CurrentWO = new CM.WO { WONo = 7 };
            try
            {
                bool hardwareError;
                Assert.True(m.Issue(STATION.Get("1-A-1"), drill, 2, out hardwareError));
                Assert.False(hardwareError);
                AtrLiteTrans t = AtrLiteTrans.GetReadOnlyList("", "").Single();
                // Mode 0 marks a plain issue; crib 1 and work order 7 come from the bin and the
                // session.
                Assert.Equal(new object[] { "1-A-1", "DRILL", "E1", 2, (byte?)0, "ISSUE", 1, 7 },
                    new object[] { t.CribBin, t.Item, t.EmployeeID, t.Quantity, t.Mode, t.TypeDescription, t.Crib, t.WONo });
                // The bin drops from 5 to 3.
                Assert.Equal(3, STATION.Get("1-A-1").BinQuantity);
                Assert.Equal("1-A-1", m.MostRecentIssueBin);
            }
            finally
            {
                m.Logout();
            }
            // After logout the work order is null, so it does not carry over to the next employee.
            Assert.Null(m.CurrentWO); // the work order ends with the session
        }

        [Fact]
        public void IssueFromABinRefusesBadRequestsAndUndoesAFailedVend()
        {
            ATRLiteManager m = Kiosk.Start();
            Inventry drill = Item("DRILL");
            Bin("1-A-1", "DRILL", 5);
            Bin("2-A-1", "DRILL", 5);
            // With booking on hardware failure off, a failed vend must leave no transaction.
            using (new TempSettings().Set("BookOnHardwareFailure", false))
            {
                bool hardwareError;
                // A quantity of 0 is refused; the warning list asserted below has only the two
                // entries from the null-bin calls, so this call adds none.
                Assert.False(m.Issue(STATION.Get("1-A-1"), drill, 0, out hardwareError));
                bool notEnough;
                Assert.False(m.Issue(null, drill, out hardwareError, out notEnough));
                Assert.False(m.Issue(null, drill, 1, out hardwareError));
                Assert.Equal(new[] { ATRMessage.Selected_item_unavailable, ATRMessage.Selected_item_unavailable }, Kiosk.Warnings);
                // 6 is more than the 5 in the bin, so the issue is refused with an error instead
                // of a warning.
                Assert.False(m.Issue(STATION.Get("1-A-1"), drill, 6, out hardwareError));
                Assert.Equal(new[] { ATRMessage.The_selected_bin_does_not_have_enough_quantity_for_issue }, Kiosk.Errors);
                // crib 2 has no machine: the vend fails, the transaction goes and the quantity comes back
                Assert.False(m.Issue(STATION.Get("2-A-1"), drill, 1, out hardwareError));
                // The failed vend is reported through hardwareError.
                Assert.True(hardwareError);
                Assert.Empty(AtrLiteTrans.GetReadOnlyList("", ""));
                // Ordered by bin name, both bins are back at 5, so the failed vend's quantity was
                // returned.
                Assert.Equal(new int?[] { 5, 5 }, STATION.GetReadOnlyList("", "CRIBBIN").Select(b => b.BinQuantity));
            }
        }

        [Fact]
        public void AnExpiredLotOrAnIssueDelayAsksFirstAndCancelStopsTheIssue()
        {
            ATRLiteManager m = Kiosk.Start();
            Inventry drill = Item("DRILL");
            // One lot expired a day ago and the other expires a year from now; Save returns the
            // stored lot, whose LotNo is kept.
            int expired = new LocalLotNumber { LotItemNumber = "DRILL", LotNumberMember = "L-OLD", LotExpirationDate = DateTime.Today.AddDays(-1) }.Save().LotNo;
            int good = new LocalLotNumber { LotItemNumber = "DRILL", LotNumberMember = "L-NEW", LotExpirationDate = DateTime.Today.AddYears(1) }.Save().LotNo;
            STATION old = Bin("1-A-1", "DRILL", 5, lot: expired), fresh = Bin("1-A-2", "DRILL", 5, lot: good);
            // Received just now with a 60-minute issue delay, so the full 60 minutes remain.
            STATION delayed = Bin("1-A-3", "DRILL", 5, received: LocalDateTimeHelper.CurrentTime, delay: 60);
            var settings = new TempSettings().Set("IssueLotConfirmation", true);
            var warning = m.WarningMessage;
            // Every prompt is recorded and answered with Cancel.
            m.WarningMessage = (msg, buttons, timeout) => { Kiosk.Warnings.Add(msg); return System.Windows.Forms.DialogResult.Cancel; };
            try
            {
                bool hardwareError;
                // The expired lot prompts first, and Cancel stops the issue.
                Assert.False(m.Issue(old, drill, 1, out hardwareError));
                Assert.StartsWith("Lot L-OLD expired on", Kiosk.Warnings.Single());
                // The delay prompt comes next, and Cancel stops this issue as well.
                Assert.False(m.Issue(delayed, drill, 1, out hardwareError));
                Assert.Equal(string.Format(ATRMessage.Item_0_has_an_1_minutes_left_to_reach_its_issue_delay_time, "DRILL", 60), Kiosk.Warnings.Last());
                // The lot that has not expired still prompts and gets Cancel, yet the issue goes
                // ahead.
                Assert.True(m.Issue(fresh, drill, 1, out hardwareError));
                // Formatting with an empty date leaves only the text before the date to compare.
                Assert.StartsWith(string.Format(ATRMessage.Item_0_is_associated_to_Lot_1_which_expires_2, "DRILL", "L-NEW", ""), Kiosk.Warnings.Last());
                AtrLiteTrans t = AtrLiteTrans.GetReadOnlyList("", "").Single();
                // The transaction records the lot of the bin it came from.
                Assert.Equal(new object[] { "1-A-2", good }, new object[] { t.CribBin, t.LotNo });
            }
            finally
            {
                m.WarningMessage = warning;
                settings.Dispose();
            }
        }

        [Fact]
        public void SerializedIssueOfflineTakesAnAvailableLocalSerial()
        {
            ATRLiteManager m = Kiosk.Start();
            Employee("E1");
            Inventry gauge = Item("GAUGE", i => i.Serialized = 1);
            Bin("1-G-1", "GAUGE", 3);
            Serial("G1", 1);
            // A scrapped serial, never offered; it appears with status 5 in the final assert.
            Serial("G2", (int)CM.GaugeStatuses.Scrapped);
            Serial("G3", 1);
            Bin("2-G-1", "GAUGE", 1);
            Serial("G4", 1, "2-G-1");
            m.CurrentEmployee = "E1";
            // The chooser takes the last serial offered, which fixes the order of picks below.
            m.SerialIdChooser = list => list.Last().SerialID;
            try
            {
                bool hardwareError;
                // The first pick from G1 and G3 takes G3, the second takes G1, and the third finds
                // none.
                Assert.True(m.Issue(STATION.Get("1-G-1"), gauge, 1, out hardwareError));
                Assert.True(m.Issue(STATION.Get("1-G-1"), gauge, 1, out hardwareError));
                Assert.False(m.Issue(STATION.Get("1-G-1"), gauge, 1, out hardwareError));
                // Only the third issue produced an error.
                Assert.Equal(new[] { ATRMessage.No_serial_ids_available }, Kiosk.Errors);
                // crib 2 has no machine: the vend fails and its serial stays in
                using (new TempSettings().Set("BookOnHardwareFailure", false))
                    Assert.False(m.Issue(STATION.Get("2-G-1"), gauge, 1, out hardwareError));
                // The crib-2 issue fails on hardware and leaves G4 untouched.
                Assert.True(hardwareError);
                // Ordered by ID, the booked serials are G3, then G1.
                Assert.Equal(new[] { "G3", "G1" }, AtrLiteTrans.GetReadOnlyList("", "ID").Select(t => t.SerialID));
                // Issued serials get status 2 and the employee; the scrapped G2 and the unvended
                // G4 keep their status with no employee.
                Assert.Equal(new[] { "G1 2 E1", "G2 5 ", "G3 2 E1", "G4 1 " },
                    LocalSerial.GetReadOnlyList("", "SERIALID").Select(l => l.SerialID + " " + l.Status + " " + l.SerialIDEmployee));
                // Two successful issues lower the bin from 3 to 1.
                Assert.Equal(1, STATION.Get("1-G-1").BinQuantity);
            }
            finally
            {
                m.SerialIdChooser = null;
                m.Logout();
            }
        }

        [Fact]
        public void IssueOfAnItemMovesOnToTheNextBinAfterAFailedVend()
        {
            ATRLiteManager m = Kiosk.Start();
            Inventry drill = Item("DRILL");
            // 2-A-1 was received earlier, so it is tried first; its crib has no machine, so the
            // vend fails and the user is asked about the next location.
            Bin("2-A-1", "DRILL", 5, received: new DateTime(2020, 1, 1));
            Bin("1-A-1", "DRILL", 5, received: new DateTime(2021, 1, 1));
            using (new TempSettings().Set("BookOnHardwareFailure", false))
            {
                m.Issue(drill);
                Assert.Contains(ATRMessage.Would_you_like_to_vend_from_the_next_available_location, Kiosk.Warnings);
                Assert.Equal("1-A-1", AtrLiteTrans.GetReadOnlyList("", "").Single().CribBin);
                // The transaction and the one-piece drop are on 1-A-1, the second bin.
                Assert.Equal(4, STATION.Get("1-A-1").BinQuantity);
                // A null bin gives the unavailable warning instead of throwing.
                m.Issue((STATION)null);
                Assert.Equal(ATRMessage.Selected_item_unavailable, Kiosk.Warnings.Last());
            }
        }

        [Fact]
        public void ReworkedItemIsVendedFirstWhenSoSet()
        {
            ATRLiteManager m = Kiosk.Start();
            // Item type 1 with a reworked item number links DRILL to DRILL-R.
            Item("DRILL", i => { i.ItemType = 1; i.ReworkedItemNumber = "DRILL-R"; });
            Item("DRILL-R", i => i.ItemType = 1);
            Bin("1-A-1", "DRILL", 5);
            Bin("1-R-1", "DRILL-R", 5);
            // With this setting, the issue from the DRILL bin vends from the DRILL-R bin instead.
            using (new TempSettings().Set("VendReworkedFirst", true))
            {
                m.Issue(STATION.Get("1-A-1"));
            }
            // Without the setting, the same call vends DRILL from its own bin.
            m.Issue(STATION.Get("1-A-1"));
            Assert.Equal(new[] { "1-R-1 DRILL-R", "1-A-1 DRILL" }, AtrLiteTrans.GetReadOnlyList("", "ID").Select(t => t.CribBin + " " + t.Item));
        }

        [Fact]
        public void SerializedIssueOnlineTakesTheSerialTheServerHasIn()
        {
            ATRLiteManager m = Kiosk.Start();
            Employee("E1");
            new CM.EMPLOYEE { Id = "E1", Name = "E1" }.Save();
            Inventry gauge = Item("GAUGE", i => i.Serialized = 1);
            new CM.INVENTRY { ItemNumber = "GAUGE", Serialized = 1 }.Save();
            foreach (var bin in new[] { "1-G-1", "1-G-2" })
            {
                Bin(bin, "GAUGE", 1);
                new CM.STATION { CribBin = bin, Crib = 1, Item = "GAUGE", BinQuantity = 1 }.Save();
            }
            Serial("G1", 1);
            Serial("G2", 1, "1-G-2");
            // The server has G1 out with status 2, while the local copy still shows it in; online
            // the server wins.
            new CM.ItemSerial { SerialID = "G1", ItemNumber = "GAUGE", CribBin = "1-G-1", Status = 2 }.Save();
            new CM.ItemSerial { SerialID = "G2", ItemNumber = "GAUGE", CribBin = "1-G-2", Status = 1 }.Save();
            BinaryImage.SaveUserTableInfo(); // as the download keeps it
            m.CurrentEmployee = "E1";
            ATRLiteManager.Connected = true;
            try
            {
                // Only the bin whose serial the server shows as in is offered.
                Assert.Equal(new[] { "1-G-2" }, m.GetIssueCribBins(gauge, false).Select(b => b.CribBin));
                m.Issue(gauge);
                AtrLiteTrans t = AtrLiteTrans.GetReadOnlyList("", "").Single();
                Assert.Equal(new object[] { "1-G-2", "G2", "E1" }, new object[] { t.CribBin, t.SerialID, t.EmployeeID });
                // The local serial is marked out with status 2 after the issue.
                Assert.Equal(2, LocalSerial.Get("G2").Status);
                Assert.Empty(Kiosk.Errors);

                // crib 2 has no machine: the vend fails and its serial stays in
                Bin("2-G-1", "GAUGE", 1);
                // The crib-2 bin has a central copy too, so it can be chosen while online.
                new CM.STATION { CribBin = "2-G-1", Crib = 2, Item = "GAUGE", BinQuantity = 1 }.Save();
                Serial("G4", 1, "2-G-1");
                new CM.ItemSerial { SerialID = "G4", ItemNumber = "GAUGE", CribBin = "2-G-1", Status = 1 }.Save();
                bool hardwareError;
                using (new TempSettings().Set("BookOnHardwareFailure", false))
                    Assert.False(m.Issue(STATION.Get("2-G-1"), gauge, 1, out hardwareError));
                Assert.True(hardwareError);
                // The failed vend leaves G4 in, with status 1.
                Assert.Equal(1, LocalSerial.Get("G4").Status);

                // over the red flag limit each serial of a two-serial bin is refused: the issue fails
                Bin("1-G-3", "GAUGE", 2);
                // A bin with two serials, G5 and G6, each available.
                new CM.STATION { CribBin = "1-G-3", Crib = 1, Item = "GAUGE", BinQuantity = 2 }.Save();
                foreach (var serial in new[] { "G5", "G6" })
                {
                    Serial(serial, 1, "1-G-3");
                    new CM.ItemSerial { SerialID = serial, ItemNumber = "GAUGE", CribBin = "1-G-3", Status = 1 }.Save();
                }
                new CM.INVENTRY { ItemNumber = "SAW", Price = 5m }.Save();
                // 3 SAW at 5 each, 15, is over the limit of 10 set below.
                new CM.TRANS { TypeDescription = "ISSUE", IssuedTo = "E1", Item = "SAW", Quantity = 3, TransDate = DateTime.Now }.Save();
                new GlobalSettings { Section = "Options", SettingKey = "EnableRedFlagLimits", SettingValue = "True" }.Save();
                new GlobalSettings { Section = "Options", SettingKey = "RedFlagLimitAmount", SettingValue = "10" }.Save();
                // The chooser returns null when nothing is offered, instead of throwing.
                m.SerialIdChooser = list => list.Select(l => l.SerialID).LastOrDefault();
                Assert.False(m.Issue(STATION.Get("1-G-3"), gauge, 1, out hardwareError));
                // Only the earlier G2 transaction remains; the refused serial issue booked
                // nothing.
                Assert.Single(AtrLiteTrans.GetReadOnlyList("", ""));
            }
            finally
            {
                m.SerialIdChooser = null;
                ATRLiteManager.Connected = false;
                m.Logout();
            }
        }

        // ---------- job 12: tool bag, cart, kit ----------

        [Fact]
        public void ToolBagIsIssuedLargestPackageFirst()
        {
            ATRLiteManager m = Kiosk.Start();
            Item("DRILL");
            // 1-A-1 holds 4 in packages of 2; 1-A-2 holds 3 and has no package override.
            Bin("1-A-1", "DRILL", 4, defaultQty: 2);
            Bin("1-A-2", "DRILL", 3);
            ToolBag bag = new ToolBag { ToolBagNo = 7, EmployeeID = "E1" }.Save();
            new ToolBagDetail { ToolBagNo = 7, ItemNumber = "DRILL", Quantity = 2 }.Save();
            // The bag asks for DRILL twice, 2 and 3, 5 in total.
            new ToolBagDetail { ToolBagNo = 7, ItemNumber = "DRILL", Quantity = 3 }.Save();
            Item("TAP");
            Bin("1-T-1", "TAP", 4, defaultQty: 2);
            var events = new List<string>();
            // One entry is recorded for each begin and end event, naming the bin and the result.
            EventHandler<ATRLiteManager.MultiIssueEventargs> seen = (s, e) => events.Add(e.CribBin + (e.BeginIssue ? " begin" : " " + e.Successful));
            m.MultiIssueEvent += seen;
            try
            {
                m.IssueToolBag(bag);
                // 1-T-1's package is 2, so a request for 1 is less than one package and is
                // refused.
                m.IssueCribBins(new Dictionary<string, int> { { "1-T-1", 1 } }); // less than its package: nothing is issued
            }
            finally
            {
                m.MultiIssueEvent -= seen;
            }
            // Events come per bin, not per vend: one begin and one result each for 1-A-1 and
            // 1-A-2, and a failure for 1-T-1.
            Assert.Equal(new[] { "1-A-1 begin", "1-A-1 True", "1-A-2 begin", "1-A-2 True", "1-T-1 begin", "1-T-1 False" }, events);
            // The largest package goes first: 1-A-1 gives 2 and 2, taking 4 of the 5, and 1-A-2
            // gives the last 1.
            Assert.Equal(new[] { 2, 2, 1 }, AtrLiteTrans.GetReadOnlyList("", "ID").Select(t => t.Quantity ?? 0));
            // Ordered by bin name, 1-A-1 is now empty, 1-A-2 holds 2 and 1-T-1 still holds 4.
            Assert.Equal(new int?[] { 0, 2, 4 }, STATION.GetReadOnlyList("", "CRIBBIN").Select(b => b.BinQuantity));

            // 3 more DRILL is more than the 2 left in all bins, so the issue is refused with an
            // error.
            m.IssueItems(new Dictionary<string, int> { { "DRILL", 3 } });
            Assert.StartsWith(ATRMessage.The_selected_item_does_not_have_enough_quantity_for_issue, Kiosk.Errors.Single());
        }

        [Fact]
        public void KitBinInACartIssuesItsComponents()
        {
            ATRLiteManager m = Kiosk.Start();
            Item("KIT1", i => i.ItemType = (byte)CM.ItemTypes.Kit);
            Item("DRILL");
            Bin("1-K-1", "KIT1", 1);
            Bin("1-A-1", "DRILL", 5);
            new CM.KIT { KitNumber = "KIT1", ItemNumber = "DRILL", Quantity = 2 }.Save();
            // GHOST has no local item or bin, so this component cannot be vended.
            new CM.KIT { KitNumber = "KIT1", ItemNumber = "GHOST", Quantity = 1 }.Save();

            // A cart of bins with one kit bin; issuing it vends the kit's components.
            m.IssueShoppingCart(new ShoppingCart { CartType = ShoppingCartType.CribBins, ItemQtys = new Dictionary<string, int> { { "1-K-1", 1 } } });

            // two of the component, one package per vend
            Assert.Equal(new[] { "1-A-1 DRILL 1", "1-A-1 DRILL 1" }, AtrLiteTrans.GetReadOnlyList("", "ID").Select(t => t.CribBin + " " + t.Item + " " + t.Quantity));
            // Two vends of 1 each lower 1-A-1 from 5 to 3.
            Assert.Equal(3, STATION.Get("1-A-1").BinQuantity);
            // The kit bin itself keeps its quantity of 1.
            Assert.Equal(1, STATION.Get("1-K-1").BinQuantity);
            // The missing component produces a warning, and the other component is still issued.
            Assert.Equal(new[] { "Kit item GHOST is unavailable at this vending station" }, Kiosk.Warnings);
        }

        // ---------- job 13: bulk issue ----------

        [Fact]
        public void BulkIssueTakesTheBinDownToItsOrderPoint()
        {
            ATRLiteManager m = Kiosk.Start();
            Inventry drill = Item("DRILL");
            // The bin holds 10 with an order point of 4, so a bulk issue takes 6.
            Bin("1-A-1", "DRILL", 10, orderPoint: 4);
            // This bin is already under its order point, 3 against 4.
            Bin("1-A-2", "DRILL", 3, orderPoint: 4);

            Assert.True(m.BulkIssue(STATION.Get("1-A-1"), drill));
            AtrLiteTrans t = AtrLiteTrans.GetReadOnlyList("", "").Single();
            // A bulk issue is marked BULK, with the bulk mode, and waits for the server.
            Assert.Equal(new object[] { "1-A-1", "BULK", (byte?)LOGTRANSACTIONTYPE.BULK_ISSUE, (byte?)UpdateStatus.WaitingForCribMaster },
                new object[] { t.CribBin, t.TypeDescription, t.Mode, t.UpdateStatus });
            Assert.Equal(4, STATION.Get("1-A-1").BinQuantity);

            // A bin under its order point has nothing to take in bulk and gives an error.
            Assert.False(m.BulkIssue(STATION.Get("1-A-2"), drill));
            Assert.Equal(new[] { ATRMessage.The_selected_bin_does_not_have_enough_quantity_for_issue }, Kiosk.Errors);
            // A null bin gives a warning, as a plain issue does.
            Assert.False(m.BulkIssue(null, drill));
            Assert.Equal(new[] { ATRMessage.Selected_item_unavailable }, Kiosk.Warnings);
            Assert.Equal(3, STATION.Get("1-A-2").BinQuantity);

            // the upload (under the kiosk's default employee) leaves the quantity to the server, which issues its bin down to the order point
            new CM.EMPLOYEE { Id = "KIOSK", Name = "Kiosk" }.Save();
            // The server's bin holds 12, not the kiosk's 10, to show that the server computes the
            // amount.
            new CM.STATION { CribBin = "1-A-1", Crib = 1, Item = "DRILL", BinQuantity = 12, OrderPoint = 4 }.Save();
            using (new TempSettings().Set("DefaultEmployee", "KIOSK"))
                DataUploader.UploadPendingTransactions(false, null);
            // The server books 12 minus 4, 8 rather than the kiosk's 6, as a plain ISSUE and
            // leaves the bin at its order point of 4.
            CM.TRANS booked = CM.TRANS.GetAll().Cast<CM.TRANS>().Single();
            Assert.Equal(new object[] { "ISSUE", 8, 4 }, new object[] { booked.TypeDescription, booked.Quantity, CM.STATION.Get("1-A-1").BinQuantity });
        }

        // ---------- job 14: payment kiosk ----------

        [Fact]
        public void PaymentKioskChargesOnlyAnAuthorisedVend()
        {
            ATRLiteManager m = Kiosk.Start();
            Inventry drill = Item("DRILL");
            Bin("1-A-1", "DRILL", 5);
            Bin("2-A-1", "DRILL", 5);
            // The three payment delegates are kept so the finally block can put them back.
            var authorize = m.AuthorizePayment;
            var capture = m.CapturePayment;
            var cancel = m.VoidPayment;
            var calls = new List<string>();
            // Captured by the lambda below, so changing it switches later authorisations from
            // declined to accepted.
            CCAuthArgs.ApprovalStatus status = CCAuthArgs.ApprovalStatus.Declined;
            // Each authorisation records the quantity asked for and returns the current status.
            m.AuthorizePayment = ts => { calls.Add("auth " + ts.Single().Quantity); return new CCAuthArgs { Status = status }; };
            m.CapturePayment = a => { calls.Add("capture"); return true; };
            m.VoidPayment = a => calls.Add("void");
            // A machine error that throws, standing in for a vend that fails by exception.
            Func<string, string, System.Windows.Forms.MessageBoxButtons, Exception, bool> jam = (msg, details, buttons, ex) => throw new InvalidOperationException(msg);
            var settings = new TempSettings().Set("PaymentKiosk", true).Set("BookOnHardwareFailure", false);
            try
            {
                bool hardwareError;
                // A declined authorisation stops the issue before the vend, with no transaction
                // and no change to the bin.
                Assert.False(m.Issue(STATION.Get("1-A-1"), drill, 2, out hardwareError));
                Assert.Empty(AtrLiteTrans.GetReadOnlyList("", ""));
                Assert.Equal(5, STATION.Get("1-A-1").BinQuantity);

                status = CCAuthArgs.ApprovalStatus.Accepted;
                // Accepted, but crib 2 has no machine; the vend fails and the authorisation is
                // voided.
                Assert.False(m.Issue(STATION.Get("2-A-1"), drill, 1, out hardwareError));
                Assert.Empty(AtrLiteTrans.GetReadOnlyList("", ""));
                // a vend that throws is undone the same way
                MachineManager.GlobalManager.MachineError += jam;
                // A vend that throws is voided as well, and the bin stays at 5.
                Assert.False(m.Issue(STATION.Get("2-A-1"), drill, 1, out hardwareError));
                Assert.Empty(AtrLiteTrans.GetReadOnlyList("", ""));
                Assert.Equal(5, STATION.Get("2-A-1").BinQuantity);
                // An accepted authorisation and a working vend are captured; the bin drops from 5
                // to 3.
                Assert.True(m.Issue(STATION.Get("1-A-1"), drill, 2, out hardwareError));
                Assert.Equal(3, STATION.Get("1-A-1").BinQuantity);
                // The call order shows each authorisation closed by a void or a capture.
                Assert.Equal(new[] { "auth 2", "auth 1", "void", "auth 1", "void", "auth 2", "capture" }, calls);
                Assert.Single(AtrLiteTrans.GetReadOnlyList("", ""));
            }
            finally
            {
                // Unsubscribed in finally so no later vend meets this handler.
                MachineManager.GlobalManager.MachineError -= jam;
                settings.Dispose();
                m.AuthorizePayment = authorize;
                m.CapturePayment = capture;
                m.VoidPayment = cancel;
            }
        }

        [Fact]
        public void PaymentKioskUploadSendsOnlyApprovedTransactionsWithTheMaskedCard()
        {
            Kiosk.Start();
            new CM.INVENTRY { ItemNumber = "DRILL" }.Save();
            new CM.STATION { CribBin = "1-A-1", Crib = 1, Item = "DRILL", BinQuantity = 9 }.Save();
            new CM.EMPLOYEE { Id = "E1", Name = "E1" }.Save();
            CCUser card = new CCUser { CCName = "Ann", CCNumber = "4111111111111111", CCCardType = "VISA", CCExp = new DateTime(2030, 5, 1) }.Save();
            // The paid row carries a confirmation number, an accepted status and the card.
            AtrLiteTrans paid = Pending("1-A-1", 2);
            paid.ConfirmationNumber = "C1";
            paid.ApprovalStatus = (byte)CCAuthArgs.ApprovalStatus.Accepted;
            paid.CCUserNo = card.CCUserNo;
            paid = paid.Save();
            // This row has no approval, so it must not be sent.
            AtrLiteTrans unpaid = Pending("1-A-1", 1).Save();
            new CCBatchTrans { ATRLiteTransID = paid.Id, CCUserNo = card.CCUserNo, ReceiptEmailAddress = "ann@example.com" }.Save();
            new CCBatchTrans { ATRLiteTransID = unpaid.Id, CCUserNo = card.CCUserNo }.Save();
            var settings = new TempSettings().Set("PaymentKiosk", true);
            ATRLiteManager.Connected = true;
            try
            {
                DataUploader.UploadNonRfidPendingTransactions();
            }
            finally
            {
                ATRLiteManager.Connected = false;
                settings.Dispose();
            }
            // Only the paid quantity of 2 reaches the central transactions.
            Assert.Equal(new[] { 2 }, CM.TRANS.GetReadOnlyList("", "").Select(t => t.Quantity ?? 0));
            // The paid row moves to status 2; the unpaid row keeps the 1 the Pending helper gave
            // it.
            Assert.Equal(new byte?[] { 2, 1 }, AtrLiteTrans.GetReadOnlyList("", "ID").Select(t => t.UpdateStatus));
            // Ordered by ID, the first detail is the card line and the second the receipt line.
            var details = CM.TRANSDETAIL.GetReadOnlyList("", "ID").Select(d => d.TransComment).ToList();
            // The card number is masked to its last four digits and followed by the expiry month
            // and year.
            Assert.Equal("Ann ************1111 Exp: 5/2030", details[0]);
            Assert.StartsWith("Receipt to Ann <ann@example.com>", details[1]);
            Assert.Contains("card VISA ****1111", details[1]);
        }

        // ---------- job 15: pending (in-progress) list ----------

        [Fact]
        public void PendingListIsKeptInMemoryAndSavedForTheEmployee()
        {
            ATRLiteManager m = Kiosk.Start();
            int added = 0;
            // The counter shows how often the event fires: once per add call, 2 for the two calls
            // below.
            Action onAdded = () => added++;
            m.PendingTransactionAdded += onAdded;
            try
            {
                AtrLiteTrans one = Pending("1-A-1", 2), none = Pending("1-A-1", 0), tag = Pending("2-A-1", 1);
                tag.RFIDNo = 40;
                m.AddPendingTransaction(one);
                // one, already in the list, is not added a second time; the assert below expects
                // three entries.
                m.AddPendingTransaction(new List<AtrLiteTrans> { one, none, tag });
                Assert.Equal(new[] { one, none, tag }, m.GetPendingTransactionsInProgress());
                Assert.Equal(2, added);

                // No pending row has tag 41, so nothing is removed.
                Assert.False(m.RemoveRFIDIssue(41, 99));
                Assert.True(m.RemoveRFIDIssue(40, 99));
                m.AddPendingTransaction(tag);
                // tag, the only crib-2 row, is removed, leaving one and none.
                m.ClearPendingTransactions(2, false);
                Assert.Equal(new[] { one, none }, m.GetPendingTransactionsInProgress());

                // Saving empties the in-memory list.
                m.SavePendingTranses("E2");
                Assert.Empty(m.GetPendingTransactionsInProgress());
                // the zero row is dropped, the other saved under the given employee
                AtrLiteTrans saved = AtrLiteTrans.GetReadOnlyList("", "").Single();
                // The zero-quantity row is not saved; the other is saved under the given employee.
                Assert.Equal(new object[] { "E2", 2 }, new object[] { saved.EmployeeID, saved.Quantity });
            }
            finally
            {
                m.PendingTransactionAdded -= onAdded;
                // Cleared in finally so the next part and the next test start with an empty list.
                m.ClearPendingTransactions();
            }

            // a locker: the employee is asked how many packages, takes the items after the issue and says how many;
            // the issue waits in the list, seeded with the packages asked for, and logout books what he said
            IMachine locker = MachineManager.GlobalManager.AddMachine(Type.GetType("ValviVik.ATR.MachineManagement.Locker, Stubs"), 3);
            // 3 matches the crib of bin 3-A-1 seeded below, so issues from it go to this machine.
            var prompts = new List<string>();
            // The user's answer of 2 packages; with a package of 2 the pending row is seeded at 4.
            Func<string, int> askQuantity = prompt => { prompts.Add(prompt); return 2; };
            m.AskQuantity += askQuantity;
            Employee("E1");
            Inventry drill = Item("DRILL");
            Bin("3-A-1", "DRILL", 10, defaultQty: 2);
            m.CurrentEmployee = "E1";
            try
            {
                using (new TempSettings().Set("TakeScreenSeedQuantity", true))
                {
                    bool hardwareError, notEnough;
                    // The issue succeeds, and the bin prompt is shown once.
                    Assert.True(m.Issue(STATION.Get("3-A-1"), drill, out hardwareError, out notEnough));
                }
                // The prompt starts with the bin label and the bin name.
                Assert.StartsWith(Keywords.Bin + ": 3-A-1", prompts.Single());
                AtrLiteTrans taken = m.GetPendingTransactionsInProgress().Single();
                Assert.Equal(new object[] { "3-A-1", 4 }, new object[] { taken.CribBin, taken.Quantity });
                // Nothing is booked for crib 3 until logout.
                Assert.Empty(AtrLiteTrans.GetReadOnlyList("Crib = 3", ""));
                // The employee reports taking 3, and logout books that amount for E1.
                taken.Quantity = 3;
                m.Logout();
                AtrLiteTrans booked = AtrLiteTrans.GetReadOnlyList("Crib = 3", "").Single();
                Assert.Equal(new object[] { "3-A-1", "E1", 3 }, new object[] { booked.CribBin, booked.EmployeeID, booked.Quantity });
            }
            finally
            {
                m.AskQuantity -= askQuantity;
                // The locker is removed so later tests find no machine for crib 3.
                MachineManager.GlobalManager.Machines.Remove(locker);
                m.Logout();
                m.ClearPendingTransactions();
            }
        }

        // ---------- seeding ----------

        /// <summary>Sets settings of Settings.Default for a test and puts the old values back.</summary>
        private sealed class TempSettings : IDisposable
        {
            /// <summary>
            /// Only the first old value per name is kept, so calling Set twice still restores the
            /// value from before the test.
            /// </summary>
            private readonly Dictionary<string, object> _old = new Dictionary<string, object>();

            public TempSettings Set(string name, object value)
            {
                if (!_old.ContainsKey(name))
                    _old[name] = Settings.Default[name];
                // The indexer writes the in-memory value only; nothing here calls Save.
                Settings.Default[name] = value;
                return this;
            }

            public void Dispose()
            {
                // Writes back every value changed through Set.
                foreach (var old in _old)
                    Settings.Default[old.Key] = old.Value;
            }
        }

        private static Inventry Item(string number, Action<Inventry> with = null)
        {
            // Create gives a new local item; the callback can override any field before it is
            // saved, and Save returns the stored item.
            var item = Inventry.Create();
            item.ItemNumber = number;
            item.Description1 = number.ToLower();
            // Item type 0 by default; kits and reworked items set another type in their callback.
            item.ItemType = 0;
            with?.Invoke(item);
            return item.Save();
        }

        private static STATION Bin(string cribBin, string item, int qty, bool stopIssue = false, byte? binType = null,
            int? defaultQty = null, int? orderPoint = null, DateTime? received = null, int? delay = null, int? lot = null)
        {
            // The crib is the number before the first '-', so "2-G-1" gives crib 2; int.Parse
            // throws if that part is not a number.
            var bin = STATION.Create();
            bin.CribBin = cribBin;
            bin.Crib = int.Parse(cribBin.Split('-')[0]);
            bin.Item = item;
            bin.BinQuantity = qty;
            bin.StopIssue = stopIssue;
            bin.BinType = binType;
            // The default quantity is stored as the bin's own package size, used by the package
            // tests.
            bin.OverrideDefaultQty = defaultQty;
            bin.EffectiveOrderPoint = orderPoint;
            bin.DateLastReceipt = received;
            bin.DelayedIssueInterval = delay;
            bin.StationLotNo = lot;
            return bin.Save();
        }

        private static void Employee(string id, string accessCode = null)
        {
            // The full name is needed because the method named Employee hides the type inside this
            // class.
            var e = ValviVik.ATR.Data.Employee.Create();
            e.Id = id;
            e.Name = id;
            e.AccessCode = accessCode;
            e.Save();
        }

        /// <summary>
        /// Serials default to the GAUGE item and bin 1-G-1.
        /// </summary>
        private static void Serial(string id, int status, string cribBin = "1-G-1")
        {
            var serial = LocalSerial.Create();
            serial.SerialID = id;
            serial.ItemNumber = "GAUGE";
            serial.CribBin = cribBin;
            serial.Status = status;
            serial.Save();
        }

        private static void Link(string key, string file)
        {
            var link = LinkedFiles.Create();
            link.KeyName = key;
            link.FileName = file;
            // Links are always made to the inventory table.
            link.TableType = (int)CM.LinkedFiles.TableTypes.Inventory;
            link.Save();
        }

        private static AtrLiteTrans Pending(string cribBin, int qty)
        {
            // The crib comes from the bin name as in Bin; the row is not saved, so callers can
            // change it and then save or queue it.
            AtrLiteTrans t = AtrLiteTrans.Create(int.Parse(cribBin.Split('-')[0]));
            t.CribBin = cribBin;
            t.Item = "DRILL";
            t.EmployeeID = "E1";
            t.Quantity = qty;
            t.Mode = 0;
            // Status 1 marks a row not yet sent to the server.
            t.UpdateStatus = 1;
            t.TypeDescription = "ISSUE";
            t.TransTime = DateTime.Now;
            return t;
        }

        private static void Trans(string cribBin, string item, int qty, string employee)
        {
            // Starts from Pending's fields and changes item and employee before saving.
            AtrLiteTrans t = Pending(cribBin, qty);
            t.Item = item;
            t.EmployeeID = employee;
            t.Save();
        }
    }
}
