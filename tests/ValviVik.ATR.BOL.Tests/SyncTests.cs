/*
 * Exercises the kiosk's sync layer against the central store that SeedCentral fills: queued local
 * issues are uploaded and marked, server rows are merged into the local store, the background sync
 * raises its stages, and the NetStat, upgrade, diagnostics, password and permission rules are
 * checked. Each test begins with Kiosk.Start and then drives static helpers such as DataUploader,
 * DataDownloader and PermissionChecker. Shared static state such as Settings.Default values,
 * ATRLiteManager.Connected, the logged-in employee and cached private fields is changed inside try
 * blocks and restored in finally blocks, so later tests do not inherit it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using CMAppSync;
using ValviVik.ATR.BOL.Properties;
using ValviVik.ATR.Data;
using Xunit;
using CM = ValviVik.CribMaster.Data;

namespace ValviVik.ATR.BOL.Tests
{
    /// <summary>Jobs 26-32: upload, download, timed sync, NetStat, upgrade/diagnostics, password change, permissions.</summary>
    public class SyncTests
    {
        // ---- job 26: upload pending transactions ----

        [Fact]
        public void UploadBooksQueuedIssuesOnTheServerAndMarksEachRow()
        {
            Kiosk.Start();
            SeedCentral();
            // One issue is against the seeded bin and one is against a bin that SeedCentral never
            // creates, so a single upload produces both a success and a failure.
            AtrLiteTrans good = QueueIssue("1-A1", 2);
            AtrLiteTrans unknownBin = QueueIssue("1-Z9", 1);

            // Passing false leaves off the pre-upload step that the next test turns on, and null
            // means there is no custom action.
            DataUploader.UploadPendingTransactions(false, null);

            // Single holds because only the good row becomes a server TRANS and the unknown-bin
            // row creates none.
            CM.TRANS trans = CM.TRANS.GetAll().Cast<CM.TRANS>().Single();
            Assert.Equal(new object[] { "ISSUE", "1-A1", 2, "E1" }, new object[] { trans.TypeDescription, trans.CribBin, trans.Quantity, trans.EmployeeID });
            // Stock drops from the seeded 10 by the issued 2, which leaves 8.
            Assert.Equal(8, CM.STATION.Get("1-A1").BinQuantity);
            // UpdateStatus is stored as a byte, so the enum is cast before comparing.
            Assert.Equal((byte)UpdateStatus.Updated, AtrLiteTrans.Get(good.Id).UpdateStatus);
            AtrLiteTrans failed = AtrLiteTrans.Get(unknownBin.Id);
            Assert.Equal((byte)UpdateStatus.UpdateFailed, failed.UpdateStatus);
            // Contains is used rather than Equal because the stored message may carry more text
            // around the server's reason.
            Assert.Contains("Bin 1-Z9 does not exist.", failed.Message);

            // the next upload first deletes the rows the server has; the failed row stays for another try
            DataUploader.UploadPendingTransactions(false, null);
            Assert.Null(AtrLiteTrans.Get(good.Id));
            Assert.NotNull(AtrLiteTrans.Get(unknownBin.Id));
            // There is still one TRANS, so the failed row is not booked on the second run either.
            Assert.Single(CM.TRANS.GetAll());

            // expendables unassigned on issue: a tag in two queued RFID issues is reported once
            new CM.STATION { CribBin = "1-X1", Crib = 1, Item = "X1", BinQuantity = 5 }.Save();
            // Save returns the saved row, and its RFIDNo is the tag number that both queued issues
            // point to.
            int tag = new CM.RFID { Rfid = "T1", CribBin = "1-X1", Status = 1 }.Save().RFIDNo;
            Inventry expendable = Inventry.Create();
            expendable.ItemNumber = "X1";
            expendable.ItemType = 0;
            expendable.Save();
            // This is the local STATION copy of the bin, distinct from CM.STATION on the central
            // side.
            new Data.STATION { CribBin = "1-X1", Crib = 1, Item = "X1" }.Save();
            // Two queued issues carry the same tag, so a per-row count would give 2 while a
            // per-tag count gives 1.
            for (int i = 0; i < 2; i++)
            {
                AtrLiteTrans rfidIssue = QueueIssue("1-X1", 1);
                rfidIssue.Item = "X1";
                rfidIssue.RFIDNo = tag;
                rfidIssue.Save();
            }
            // The unassign setting is turned on and the manager is marked online only for this
            // upload, and both are reset in finally so that other tests run offline with the
            // setting off.
            Settings.Default.RFIDUnassignExpendableOnISSUE = true;
            ATRLiteManager.Connected = true;
            try
            {
                // The result counts the reported tags: two queued issues share one distinct tag,
                // which gives 1.
                Assert.Equal(1, DataUploader.UploadPendingRfidTransactions(false));
            }
            finally
            {
                ATRLiteManager.Connected = false;
                Settings.Default.RFIDUnassignExpendableOnISSUE = false;
            }
        }

        [Fact]
        public void UploadWithPreUploadStopsAtTheLicenceCheckAndUploadsNothing()
        {
            Kiosk.Start();
            SeedCentral();
            AtrLiteTrans queued = QueueIssue("1-A1", 1);
            // This stays false if the upload returns before it reaches the custom action.
            bool customRan = false;

            // Passing true turns on the pre-upload step, and the test expects the upload to halt
            // at the licence check before the callback is called.
            DataUploader.UploadPendingTransactions(true, () => customRan = true);

            Assert.False(customRan);
            Assert.False(ATRLiteManager.Connected);
            Assert.Empty(CM.TRANS.GetAll());
            // UpdateStatus is still null rather than UpdateFailed, so the queued row was never
            // attempted and will be sent later.
            Assert.Null(AtrLiteTrans.Get(queued.Id).UpdateStatus);
            // no RFID rows: nothing to send, the server is not asked
            Assert.Equal(0, DataUploader.UploadPendingRfidTransactions(true));
        }

        // ---- job 27: download server data ----

        [Fact]
        public void DownloadStopsAtTheLicenceCheckEvenWhenOnline()
        {
            Kiosk.Start();
            SeedCentral();
            bool customRan = false;
            // Forcing the manager online means the stop can only come from the licence check and
            // not from being offline.
            ATRLiteManager.Connected = true;
            try
            {
                DataDownloader.Download(() => customRan = true);
                Assert.False(customRan);
                // Neither the seeded employee nor the seeded item reached the local store.
                Assert.Null(Employee.Get("E1"));
                Assert.Null(Inventry.Get("I1"));
                // The licence stop leaves the connection state as it was.
                Assert.True(ATRLiteManager.Connected);
            }
            finally
            {
                ATRLiteManager.Connected = false;
            }
        }

        [Fact]
        public void DownloadStepsMergeServerRowsIntoTheLocalStore()
        {
            Kiosk.Start();
            SeedCentral();
            // An inactive server employee, which GetEmployees is expected to leave out of the
            // local store.
            new CM.EMPLOYEE { Id = "E2", Name = "Gone", EmployeeInactive = 1 }.Save();

            // When the steps are called one by one they merge data, even though Download as a
            // whole stops at the licence check above.
            DataDownloader.GetEmployees();
            DataDownloader.GetItems();
            DataDownloader.GetStations();

            Assert.Equal("Ann Smith", Employee.Get("E1").Name);
            Assert.Null(Employee.Get("E2"));
            Assert.Equal("Drill", Inventry.Get("I1").Description1);
            // The local bin takes the seeded server quantity of 10.
            Assert.Equal(10, Data.STATION.Get("1-A1").BinQuantity);

            // a later merge takes the server's changes, also with no alternate bin description set
            CM.STATION bin = CM.STATION.Get("1-A1");
            // Lowering the server stock to 4 means the next merge must overwrite the local 10.
            bin.BinQuantity = 4;
            bin.Save();
            // Both settings are saved first so that the finally blocks below can restore them.
            string altBinDesc = Settings.Default.AltBinDesc, site = Settings.Default.MySiteId;
            Settings.Default.AltBinDesc = null;
            // The setting is restored in finally, so a GetStations exception cannot leave it null
            // for other tests.
            try { DataDownloader.GetStations(); } finally { Settings.Default.AltBinDesc = altBinDesc; }
            Assert.Equal(4, Data.STATION.Get("1-A1").BinQuantity);

            // one tool bag of the kiosk's site, fetched by its number
            Settings.Default.MySiteId = "S1";
            new CM.SiteProfile { SiteID = "S1" }.Save();
            // Save returns the row with its ToolBagNo, which is then used to fetch the bag back.
            int bag = new CM.ToolBag { Description = "Kit" }.Save().ToolBagNo;
            new CM.ToolBagDetail { ToolBagNo = bag, ItemNumber = "I1" }.Save();
            try { Assert.Equal("Kit", DataDownloader.FetchToolBag(bag).Single().Description); }
            finally
            {
                Settings.Default.MySiteId = site;
                // A cached static field is cleared by reflection so that the next test does not
                // reuse site-group data built for S1.
                typeof(DataDownloader).GetField("_mySiteGroupSites", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            }
        }

        // ---- job 28: timed background sync ----

        [Fact]
        public void FullSyncRunsItsStagesAndSkipsWhileSuspended()
        {
            ATRLiteManager manager = Kiosk.Start();
            // This list is filled from the sync thread, so each add is done under a lock.
            var states = new List<ATRLiteManager.SyncState>();
            bool completeRan = false;
            // This is set when downloading turns back to false, which marks the end of the sync
            // run.
            var done = new ManualResetEventSlim();
            // The handler records each stage and returns an action that is non-null only for
            // Complete, so completeRan shows that the returned action was run.
            Func<ATRLiteManager, ATRLiteManager.SyncState, Action> syncing = (m, state) =>
            {
                lock (states) states.Add(state);
                return state == ATRLiteManager.SyncState.Complete ? () => completeRan = true : (Action)null;
            };
            Action<bool> downloading = busy => { if (!busy) done.Set(); };
            manager.Syncing += syncing;
            try
            {
                // While SuspendSync is set, the call must raise no stage; the 200 ms pause gives a
                // started thread time to show up in states.
                manager.SuspendSync = true;
                manager.DoFullSyncAsync();
                Thread.Sleep(200);
                Assert.Empty(states);

                manager.SuspendSync = false;
                // The handler is attached only after the suspended run, so that run cannot set
                // done.
                manager.CurrentlyDownloadingStateChanged += downloading;
                manager.DoFullSyncAsync();
                // The ten-second cap keeps a hung sync from blocking the test run.
                Assert.True(done.Wait(10000));
                Thread.Sleep(100); // the sync thread still logs the settings and asks for a NetStat report
                // One full sync is expected to raise exactly these three stages, in this order.
                Assert.Equal("PreUpload,PreDownload,Complete", string.Join(",", states));
                Assert.True(completeRan);
                Assert.False(manager.CurrentlyDownloading);
            }
            finally
            {
                // These are reset even when an assertion fails, so later tests can sync with no
                // stray handlers.
                manager.SuspendSync = false;
                manager.Syncing -= syncing;
                manager.CurrentlyDownloadingStateChanged -= downloading;
            }
        }

        [Fact]
        public void TimedSyncUploadsOnItsInterval()
        {
            ATRLiteManager manager = Kiosk.Start();
            var uploading = new ManualResetEventSlim();
            Func<ATRLiteManager, ATRLiteManager.SyncState, Action> syncing = (m, state) =>
            {
                // Only the start of an upload matters here, so every other stage is ignored.
                if (state == ATRLiteManager.SyncState.PreUpload) uploading.Set();
                return null;
            };
            manager.Syncing += syncing;
            // An interval of 1 lets the first timed upload come due within the 5000 ms wait below.
            Settings.Default.UploadInterval = 1;
            try
            {
                manager.BeginTimedSync();
                Assert.True(uploading.Wait(5000));
            }
            finally
            {
                // StopSync ends the timed sync before the interval is put back to 60.
                Kiosk.StopSync(manager);
                manager.Syncing -= syncing;
                Settings.Default.UploadInterval = 60;
            }
        }

        // ---- job 29: NetStat heartbeat ----

        [Fact]
        public void CheckInReportsEachMachinesStatusWithTheRuntime()
        {
            Kiosk.Start();
            DataUploader.CheckInToNetStat();
            // There is one NetStatX row, for the single configured machine.
            CM.NetStatX row = CM.NetStatX.GetAll().Cast<CM.NetStatX>().Single();
            // Station 1 checks in for crib 1, which matches the machine that Kiosk.Start sets up.
            Assert.Equal(new object[] { 1, 1 }, new object[] { row.StationNumber, row.CheckInCrib });
            // EndsWith is used because the status text has more before the colour.
            Assert.EndsWith("Green", row.Status);
            // MachineData starts with the runtime label, and the OS details follow it.
            Assert.StartsWith(".NET v4.7 or later - OS:", row.MachineData);
        }

        // ---- job 30: upgrade and diagnostics ----

        [Fact]
        public void UpgradeIsStagedAndRestartWaitsForLogoutAndTheUi()
        {
            ATRLiteManager manager = Kiosk.Start();
            // A uniquely named temp folder serves as the update source, so runs never share files.
            string source = Path.Combine(Path.GetTempPath(), "atr-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(source);
            File.WriteAllText(Path.Combine(source, "NewTool.txt"), "v2");
            // Staged files land in an Update folder beside the sync assembly, and finally deletes
            // that folder.
            string staged = Path.Combine(Path.GetDirectoryName(typeof(ApplicationSync).Assembly.Location), "Update");
            var asked = new List<int>();
            // This records the seconds passed with each imminent-upgrade signal.
            Func<int, bool> signal = seconds => { asked.Add(seconds); return false; };
            manager.SignalImminentUpgrade += signal;
            SyncSettings.Default.ProgramUpdateURL = source;
            try
            {
                // With an employee logged in, the upgrade is staged but no restart signal is
                // raised.
                manager.CurrentEmployee = "E1";
                manager.CheckForUpgrades();
                Assert.True(manager.UpgradeReady);
                Assert.Empty(asked);

                manager.Logout();
                manager.CheckForUpgrades();
                // After logout, the next check raises exactly one signal of 10 seconds.
                Assert.Equal(new[] { 10 }, asked);
            }
            finally
            {
                manager.Logout();
                manager.SignalImminentUpgrade -= signal;
                SyncSettings.Default.ProgramUpdateURL = string.Empty;
                // The staged flag is cleared through its private field so that later tests do not
                // see UpgradeReady set.
                typeof(ATRLiteManager).GetField("_upgradeReady", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(manager, false);
                if (Directory.Exists(staged)) Directory.Delete(staged, true);
            }
        }

        [Fact]
        public void DiagnosticsWithoutTheirFolderReportAnError()
        {
            Kiosk.Start();
            // Precondition: there is no Diagnostics folder beside the executable, so OpenUtilities
            // must take its error path.
            Assert.False(Directory.Exists(Path.Combine(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath), "Diagnostics")));
            DiagnosticUtilitiesMgr.OpenUtilities();
            // Exactly one error is expected, the missing-folder message.
            Assert.Equal(new[] { CommonResources.ATRMessage.Diagnostics_folder_nonexist }, Kiosk.Errors);
        }

        // ---- job 31: change a password ----

        [Fact]
        public void PasswordChangeIsValidOnlyWhenTheNewPasswordIsConfirmedAndFitsTheLimits()
        {
            Kiosk.Start();
            PasswordChanger changer = PasswordChanger.Create();
            changer.UserID = "E1";
            changer.OldPasswd = "oldpass";
            // The minimum length of 4 is set here, and the maximum of 32 is checked further down.
            changer.MinPasswordLength = 4;
            changer.NewPasswd = "secret";
            changer.VerificationPasswd = "secret";
            // The password is valid because it differs from the old one, is confirmed, and its 6
            // characters lie within 4 to 32.
            Assert.True(changer.IsValid);

            // The confirmation differs in case and has an extra digit, so the match rule breaks.
            changer.VerificationPasswd = "secreT2";
            Assert.False(changer.IsValid);
            Assert.Contains("The new passwords do not match.", changer.BrokenRulesCollection.ToString());

            // The new password now equals OldPasswd, so the rule that it must differ breaks.
            changer.NewPasswd = "oldpass";
            changer.VerificationPasswd = "oldpass";
            Assert.Contains("The new password must be different from the old password.", changer.BrokenRulesCollection.ToString());

            // This is 3 characters, one under the minimum of 4.
            changer.NewPasswd = "abc";
            changer.VerificationPasswd = "abc";
            Assert.Contains("The password must be at least 4 characters long.", changer.BrokenRulesCollection.ToString());

            // This is 33 characters, one over the limit of 32.
            changer.NewPasswd = new string('x', 33);
            changer.VerificationPasswd = changer.NewPasswd;
            Assert.Contains("The password must be at most 32 characters long.", changer.BrokenRulesCollection.ToString());

            // when the old password is verified, it must be the employee's own
            Employee employee = Employee.Create();
            employee.Id = "E1";
            employee.EmployeePassword = "oldpass";
            employee.Save();
            // The new password goes back to one that passes every other rule, so only the
            // old-password rule can fail.
            changer.NewPasswd = changer.VerificationPasswd = "secret";
            changer.VerifyOldPassword = true;
            changer.OldPasswd = "wrong";
            Assert.Contains("The old password does not match.", changer.BrokenRulesCollection.ToString());
            changer.OldPasswd = "oldpass";
            // The changer is valid again once OldPasswd matches the stored employee password.
            Assert.True(changer.IsValid);
        }

        // ---- job 32: check permissions ----

        [Fact]
        public void PermissionsComeFromTheServerRowsOfTheLoggedInEmployee()
        {
            ATRLiteManager manager = Kiosk.Start();
            SeedCentral();
            // Only Return All Items is granted below; ATR Options exists but is never given to E1.
            int returnAll = AddFunction("TouchScreen", "Return All Items");
            AddFunction("Misc", "ATR Options");
            CM.EMPLOYEE employee = CM.EMPLOYEE.Get("E1");
            employee.AddExtPermission(returnAll, (CM.ExtSecurityType)0);
            // E1 gets crib 1 only, so vending for crib 2 is refused while online.
            employee.AddCrib(1);
            manager.CurrentEmployee = "E1";
            ATRLiteManager.Connected = true;
            try
            {
                Assert.True(PermissionChecker.HasReturnAllAccess());
                // In a comma list, one granted function is enough, and here that is Return All
                // Items.
                Assert.True(PermissionChecker.CheckPermissions("Misc:ATR Options,TouchScreen:Return All Items"));
                // Joined with plus, every function must be granted, and ATR Options is not, so the
                // result is false.
                Assert.False(PermissionChecker.CheckPermissions("Misc:ATR Options+TouchScreen:Return All Items"));
                // The result lists the cribs where the function is granted: crib 1 for Return All
                // Items, and none for ATR Options.
                Assert.Equal(new[] { 1 }, PermissionChecker.CheckAllCribsPermissions("TouchScreen:Return All Items"));
                Assert.Empty(PermissionChecker.CheckAllCribsPermissions("Misc:ATR Options"));
                Assert.True(PermissionChecker.HasVendingAccess(1));
                Assert.False(PermissionChecker.HasVendingAccess(2));

                // offline: no permission, vending only as StopLoginOnDisconnect allows
                ATRLiteManager.Connected = false;
                Assert.False(PermissionChecker.HasReturnAllAccess());
                Assert.True(PermissionChecker.HasVendingAccess(2));

                // online with nobody logged in: no permission
                ATRLiteManager.Connected = true;
                // E1 is logged out while the manager is still online.
                manager.Logout();
                Assert.False(PermissionChecker.HasReturnAllAccess());
            }
            finally
            {
                // Going offline and logging out here keeps later tests from starting online with
                // E1 logged in.
                ATRLiteManager.Connected = false;
                manager.Logout();
            }
        }

        // ---- seeding ----

        /// <summary>Central rows: employee E1, item I1 and its bin 1-A1 (10 in stock) in crib 1.</summary>
        private static void SeedCentral()
        {
            new CM.Crib { CRIB = 1 }.Save();
            new CM.EMPLOYEE { Id = "E1", Name = "Ann Smith" }.Save();
            new CM.INVENTRY { ItemNumber = "I1", Description1 = "Drill" }.Save();
            new CM.STATION { CribBin = "1-A1", Crib = 1, Item = "I1", BinQuantity = 10 }.Save();
        }

        /// <summary>A local issue transaction of E1 waiting for upload, as the issue screen queues it.</summary>
        private static AtrLiteTrans QueueIssue(string cribBin, int quantity)
        {
            AtrLiteTrans trans = AtrLiteTrans.Create(1);
            trans.CribBin = cribBin;
            trans.Item = "I1";
            trans.EmployeeID = "E1";
            trans.Quantity = quantity;
            trans.Mode = 0;
            trans.TransTime = DateTime.Now;
            return trans.Save();
        }

        private static int AddFunction(string group, string name)
        {
            // This returns the id of the saved function row, which is then used to grant the
            // permission.
            CM.FunctionNames function = CM.FunctionNames.Create();
            function.FunctionGrpName = group;
            function.FunctionName = name;
            return function.Save().FunctionId;
        }
    }
}
