/*
 * Tests for the kiosk's administrative side: how kiosk-wide and per-crib settings are stored by
 * the database and INI providers, how option changes travel to and from the central server, the
 * licence and crib claim, camera capture and image upload, event logging, bin count and adjust,
 * the receiving list and transaction history. Every test begins with Kiosk.Start(), and some use
 * the manager it returns. Tests change shared static state such as Settings.Default,
 * ATRLiteManager.Connected and the manager's callbacks, and put it back in finally blocks. The
 * Local alias reads the kiosk's own tables and CM the central ones, so assertions compare what
 * each side holds.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using ValviVik.ATR.BOL.Properties;
using ValviVik.CribMaster.BOL.Properties;
using Xunit;
using CM = ValviVik.CribMaster.Data;
using Local = ValviVik.ATR.Data;

namespace ValviVik.ATR.BOL.Tests
{
    /// <summary>Jobs 33-39: settings, option sync, licence, camera, event log, bin count/adjust, receiving and history.</summary>
    public class AdminTests
    {
        /// <summary>
        /// Prefix of the keys asserted in the local settings table: a kiosk-wide setting is stored
        /// as Asm + "_Ping", and a crib setting gets the crib number appended, as in Asm +
        /// "_SkipIssue_1" for crib 1.
        /// </summary>
        private const string Asm = "ValviVik.ATR.BOL";

        // ---- job 33: settings ----

        [Fact]
        public void SettingsAreStoredPerCribInTheLocalDatabaseAndDefaultsDeleteTheRow()
        {
            Kiosk.Start();
            // Taken before the try so the finally block can reset the same crib-1 object;
            // GetCribSettings returns it untyped, hence the cast.
            var crib = (Settings)Settings.Default.GetCribSettings(1, null);
            try
            {
                // Ping is kiosk-wide and SkipIssue belongs to crib 1; the asserts after the single
                // Settings.Default.Save() expect rows for both, so saving the default object also
                // stores the crib object's change.
                Settings.Default.Ping = 45;
                crib.SkipIssue = true;
                Settings.Default.Save();
                Assert.Equal(45, Local.LocalSettings.Get(Asm + "_Ping").Int);
                Assert.Equal(1, Local.LocalSettings.Get(Asm + "_SkipIssue_1").Int);
                // The static reader sees the stored crib-1 value, as the per-crib row asserted
                // just above holds it.
                Assert.True(Settings.GetSkipIssue(1));

                // a second crib-1 settings object loads what was stored
                var loaded = new Settings("1");
                // The provider is attached by hand so this object reads the same local rows
                // without joining the settings that the kiosk watches.
                UseProvider(loaded, new ATRSettingsProvider());
                Assert.True(loaded.SkipIssue);
                // 30 is the value the finally block puts back and expects to delete the row with,
                // so it is the default; the crib-scoped object looks only at crib-suffixed keys
                // and does not pick up the kiosk's 45.
                Assert.Equal(30, loaded.Ping); // stored for the kiosk, not for crib 1

                // a cleared list is stored cleared
                loaded.MyCribs = new System.Collections.Specialized.StringCollection { "1" };
                // Saving a one-entry list first ensures a row exists, so the next save has to
                // overwrite it with the empty state.
                loaded.Save();
                loaded.MyCribs = new System.Collections.Specialized.StringCollection();
                loaded.Save();
                // Reload discards in-memory values and reads through the provider again; the null
                // that follows shows an empty collection comes back as null, not as an empty list.
                loaded.Reload();
                Assert.Null(loaded.MyCribs);

                // a machine's settings of other types are stored and loaded too
                var machine = new MachineSettings();
                UseProvider(machine, new ATRSettingsProvider());
                // Color and byte are types the kiosk's own settings lack, so this checks that the
                // provider converts them both ways.
                machine.Tint = Color.Red;
                machine.Level = 3;
                machine.Save();
                machine.Reload();
                // Comparing boxed arrays checks the values and the exact types together, so a
                // Level read back as an int rather than a byte would fail.
                Assert.Equal(new object[] { Color.Red, (byte)3 }, new object[] { machine.Tint, machine.Level });
            }
            finally
            {
                // Writing the defaults back and saving is expected to remove the rows, which the
                // two asserts after the finally block check; they run only when the try body
                // passed.
                Settings.Default.Ping = 30;
                crib.SkipIssue = false;
                Settings.Default.Save();
            }
            Assert.Null(Local.LocalSettings.Get(Asm + "_Ping"));
            Assert.Null(Local.LocalSettings.Get(Asm + "_SkipIssue_1"));
        }

        [Fact]
        public void IniFileKeepsItsCommentsAndNamesTimeoutScreenTimeout()
        {
            Kiosk.Start();
            string ini = AtrIniSettingsProvider.IniFileName;
            // The lines cover a comment starting with '/', a line with no '=', an empty value,
            // spaces around '=', and ScreenTimeout, the file's name for the Timeout property.
            File.WriteAllLines(ini, new[] { "/ kiosk 7", "no setting here", "HogScreen=", "MyCribs = 1", "ScreenTimeout = 45", "Ping = 20" });
            try
            {
                var settings = new Settings();
                UseProvider(settings, new AtrIniSettingsProvider());
                // Timeout is read from the ScreenTimeout line, so the name mapping applies on
                // read.
                Assert.Equal(45, settings.Timeout);
                Assert.Equal(20, settings.Ping);

                settings.Ping = 25;
                settings.Save();
                string[] lines = File.ReadAllLines(ini);
                // Lines the provider does not own are rewritten unchanged and in their original
                // order at the head of the file.
                Assert.Equal(new[] { "/ kiosk 7", "no setting here", "HogScreen=" }, lines.Take(3));
                // The changed value is written back in the file's own "name = value" spacing.
                Assert.Contains("Ping = 25", lines);
                Assert.Contains("ScreenTimeout = 45", lines);
                // The mapping also applies on write: Timeout is kept under ScreenTimeout and never
                // added under its property name.
                Assert.DoesNotContain(lines, l => l.StartsWith("Timeout"));
                // Saving through the INI provider updates the local database row as well as the
                // file.
                Assert.Equal(25, Local.LocalSettings.Get(Asm + "_Ping").Int); // written to the database as well

                // a crib that is not in the file's crib list keeps its own number
                var crib2 = new Settings("2");
                // The file's MyCribs line lists only crib 1, so crib 2's values have to survive
                // under their own crib number through save and reload.
                UseProvider(crib2, new AtrIniSettingsProvider());
                crib2.SkipIssue = true;
                crib2.Save();
                crib2.Reload();
                Assert.True(crib2.SkipIssue);
            }
            finally
            {
                // The file is removed so later tests do not load its values.
                File.Delete(ini);
            }
        }

        // ---- job 34: options with the central server ----

        [Fact]
        public void LocalOptionChangeIsQueuedOnceAndUploadedToTheCrib()
        {
            Kiosk.Start();
            try
            {
                // Three changes to one option end as false; the next assert expects a single
                // queued row, so repeated changes to the same key collapse into one entry holding
                // the latest value.
                Settings.Default.AllowCount = false;
                Settings.Default.AllowCount = true;
                Settings.Default.AllowCount = false;
                Settings.Default.SiteFiltering = true; // offline: not a local change to send
                // An empty filter with ordering by ID lists every queued change; SiteFiltering is
                // absent from it.
                Assert.Equal(new[] { "AllowCount" }, Local.OptionChange.GetReadOnlyList("", "ID").Select(o => o.KeyName));
                Assert.Equal(1, Local.OptionChange.GetReadOnlyList("", "ID")[0].Crib);

                // The upload turns each queued row into a central crib option, here crib 1 with
                // AllowCount 0 for false, and empties the queue, as the two asserts below check.
                DataUploader.UploadOptions();
                var sent = CM.Options.CribOption.GetReadOnlyList("", "ID").Single();
                Assert.Equal(new object[] { 1, "AllowCount", 0 }, new object[] { sent.Crib, sent.OptionKey, sent.IntValue });
                Assert.Equal(0, Local.OptionChange.Count(""));
            }
            finally
            {
                // The first value was true and SiteFiltering false, so both are put back for the
                // other tests.
                Settings.Default.AllowCount = true;
                Settings.Default.SiteFiltering = false;
            }
        }

        [Fact]
        public void DownloadAppliesTheCribsCentralOptionsAndDefaultsTheRest()
        {
            Kiosk.Start();
            // Every property is copied so Restore can put them all back after the download changes
            // several at once.
            var saved = Snapshot(Settings.Default);
            try
            {
                // This option gets no central row, so the download has to reset it to its empty
                // default.
                Settings.Default.TransactionMessage = "Take care";
                new CM.Options.CribOption { Crib = 1, OptionKey = "AllowCount", IntValue = 0 }.Save();
                new CM.Options.CribOption { Crib = 1, OptionKey = "Ping", IntValue = 40 }.Save();

                // The queue size is taken before the download so the later assert can show that
                // options applied from the server are not queued for upload.
                int queued = Local.OptionChange.Count("");
                DataDownloader.GetOptions();
                Assert.False(Settings.Default.AllowCount);
                Assert.Equal(40, Settings.Default.Ping);
                Assert.Equal("", Settings.Default.TransactionMessage); // no central value: back to the default
                Assert.Equal(queued, Local.OptionChange.Count("")); // applied options are not sent back
            }
            finally
            {
                // Restore writes only values that differ, so setters are not run without need; the
                // option-sync test above shows a setter can queue an option change.
                Restore(Settings.Default, saved);
            }
        }

        // ---- job 35: licence ----

        [Fact]
        public void LicenceIsRefusedAndTheCribIsClaimedForThisComputer()
        {
            Kiosk.Start();
            // The licence check fails here without adding an error.
            Assert.False(LicenseHelper.CheckLicense());
            Assert.Empty(Kiosk.Errors);

            Exception e;
            // With no central crib row there is nothing to claim, so the check fails even before
            // any computer name is compared.
            Assert.False(LicenseHelper.VerifyCribDeviceComputerName(out e)); // no crib row to claim
            new CM.Crib { CRIB = 1 }.Save();
            Assert.True(LicenseHelper.VerifyCribDeviceComputerName(out e));
            // A successful check writes this computer's name into the crib row.
            Assert.Equal(Environment.MachineName, CM.Crib.Get(1).DeviceComputerName);

            CM.Crib other = CM.Crib.Get(1);
            // A crib row already claimed by another computer is set up to make the next check
            // fail.
            other.DeviceComputerName = "OTHER-PC";
            other.Save();
            // The kiosk is set online so the test can show the failed check switching it offline.
            ATRLiteManager.Connected = true;
            try
            {
                Assert.False(LicenseHelper.VerifyCribDeviceComputerName());
                // A failed name check while online drops the kiosk to disconnected mode and warns
                // with the message asserted next.
                Assert.False(ATRLiteManager.Connected);
                Assert.Equal(new[] { CommonResources.ATRMessage.Cannot_verify_the_machine_name_for_this_crib_running_in_disconnected_mode }, Kiosk.Warnings);
            }
            finally
            {
                // Reset in finally so later tests start offline even if an assert failed.
                ATRLiteManager.Connected = false;
            }
        }

        [Fact]
        public void TurningOffLicenceExpiryNoticeAsksTheUser()
        {
            ATRLiteManager manager = Kiosk.Start();
            // The original prompt delegate is kept so the finally block can put it back.
            var warning = manager.WarningMessage;
            // The substitute records the message and answers No, standing in for the user refusing
            // the change.
            manager.WarningMessage = (msg, buttons, timeout) => { Kiosk.Warnings.Add(msg); return DialogResult.No; };
            try
            {
                Settings.Default.NotifyOnLicenseExpiry = false;
                // Because the answer was No, the option keeps its earlier value of true.
                Assert.True(Settings.Default.NotifyOnLicenseExpiry);
                Assert.Equal(new[] { CommonResources.ATRMessage.You_are_changing_the_NotifyOnLicenseExpiry_option_to_false_Are_you_sure }, Kiosk.Warnings);
            }
            finally
            {
                manager.WarningMessage = warning;
                Settings.Default.NotifyOnLicenseExpiry = true;
            }
        }

        // ---- job 36: camera ----

        [Fact]
        public void CameraImagesAreCapturedStoredAndUploaded()
        {
            Kiosk.Start();
            // Capture is switched on before the camera is downloaded; the next test shows that
            // with capture off no camera is kept for the crib.
            Settings.Default.CaptureImages = true;
            using (var camera = new FakeCamera())
            {
                try
                {
                    // A central camera row for crib 1 whose image address is the fake camera's
                    // loopback URL.
                    new CM.CAMERA { CameraID = "CAM1", Crib = 1, ImageURL = camera.Url, UserName = "u", CameraPassword = "p" }.Save();
                    DataDownloader.GetCameras();
                    // The label passed here becomes part of the stored file name, giving "CAM1
                    // ISSUE.JPG" from camera id, a space, the label and ".JPG".
                    CameraManager.Global.StartImageCapture("ISSUE");
                    // Capture runs in the background, so the test polls every 50 ms for up to
                    // 30000 ms (30 seconds) until a local image of source type 0 appears.
                    Assert.True(SpinWait.SpinUntil(() => { Thread.Sleep(50); return Local.BinaryImage.Count("IMAGESOURCETYPE = 0") > 0; }, 30000)); // the first capture of a process can take seconds on Mono
                    CameraManager.Global.StopImageCapture();
                    // Ordering by BINARYIMAGENO returns the earliest capture, since capture may
                    // add more than one image before it is stopped.
                    Local.BinaryImage image = Local.BinaryImage.GetFirst("IMAGESOURCETYPE = 0", "BINARYIMAGENO");
                    Assert.Equal("CAM1 ISSUE.JPG", image.FileName);
                    Assert.Equal("CAM1", image.ImageDescription);
                    // 0xFF 0xD8 is the JPEG start-of-image marker, so the stored bytes are the
                    // fake camera's JPEG.
                    Assert.Equal(new byte[] { 0xFF, 0xD8 }, image.ImageData.Take(2));

                    // The count is read after capture stops so it can be compared with the central
                    // count after the upload.
                    int local = Local.BinaryImage.Count("IMAGESOURCETYPE = 0");
                    DataUploader.UploadImages();
                    // The upload moves the images: none of source type 0 remain locally and the
                    // central table holds the same number.
                    Assert.Equal(0, Local.BinaryImage.Count("IMAGESOURCETYPE = 0"));
                    Assert.Equal(local, CM.BinaryImage.Count(""));
                    Assert.Equal("CAM1", CM.IMAGES.GetFirst("", "ID").CameraID);

                    // stored central objects keep their dates and nullable numbers
                    new Local.BinaryImage.StoredDictionary { ["1"] = new CM.IMAGES { CameraID = "CAM1", CaptureDate = new DateTime(2024, 5, 6) } }.Save(-1, "", "Images");
                    // The stored dictionary is written and read back, and the capture date of the
                    // central IMAGES object has to come back unchanged.
                    Assert.Equal(new DateTime(2024, 5, 6), ((CM.IMAGES)Local.BinaryImage.StoredDictionary.Load("Images")["1"]).CaptureDate);
                }
                finally
                {
                    // Stopping again in finally ends capture even when an assert threw before the
                    // first stop.
                    CameraManager.Global.StopImageCapture();
                    Settings.Default.CaptureImages = false;
                }
            }
        }

        [Fact]
        public void CameraIsNotUsedWhenCaptureIsOffOrTheCribHasNoneAndOldImagesArePurged()
        {
            Kiosk.Start();
            using (var camera = new FakeCamera())
            {
                // No user name or password, unlike the previous test; the capture below still
                // works with only the address.
                var cam = new CM.CAMERA { CameraID = "CAM1", Crib = 1, ImageURL = camera.Url };
                cam.Save();
                Settings.Default.CaptureImages = true;
                try
                {
                    DataDownloader.GetCameras();
                    // Turning capture off before the start and the second download gives two
                    // separate reasons for the camera not to be contacted.
                    Settings.Default.CaptureImages = false;
                    CameraManager.Global.StartImageCapture("ISSUE"); // capture off
                    DataDownloader.GetCameras(); // capture off: no camera kept for the crib
                    Settings.Default.CaptureImages = true;
                    CameraManager.Global.StartImageCapture("ISSUE"); // no camera
                    // The pause gives any background capture time to reach the fake camera;
                    // Requests was reset after the warm-up, so 0 means neither start call fetched
                    // an image.
                    Thread.Sleep(300);
                    Assert.Equal(0, camera.Requests);

                    // With a limit of one image, capturing A and then B keeps only B, the newer
                    // one.
                    Settings.Default.ImageStorageLimit = 1;
                    CameraManager.Global.CapturePicture(cam, "A");
                    CameraManager.Global.CapturePicture(cam, "B");
                    CameraManager.Global.CapturePicture(new CM.CAMERA { CameraID = "CAM2", Crib = 1 }, "C"); // no address: nothing captured
                    // A was purged by the limit and C was never stored because its camera has no
                    // address, leaving only B.
                    Assert.Equal(new[] { "CAM1 B.JPG" }, Local.BinaryImage.GetReadOnlyList("IMAGESOURCETYPE = 0", "").Select(i => i.FileName));
                }
                finally
                {
                    CameraManager.Global.StopImageCapture();
                    Settings.Default.CaptureImages = false;
                    // Put back to 1000 so later tests keep more than one image.
                    Settings.Default.ImageStorageLimit = 1000;
                }
            }
        }

        // ---- job 37: event log ----

        [Fact]
        public void EventsGoToTheLocalLogOfflineAndToTheServerOnline()
        {
            Kiosk.Start();
            // Arguments after the type are the action and the key, then values for the format, so
            // "Door {0} opened" with "A" gives "Door A opened"; offline the entry goes to the
            // local log.
            Assert.True(EventLogger.Log("Door {0} opened", CM.EventLogTypes.ATR, "DOOR", "1", "A"));
            // The type is stored as 2 for CM.EventLogTypes.ATR, as the assert below expects.
            Local.EventLog local = Local.EventLog.GetFirst("", "");
            Assert.Equal(new object[] { "Door A opened", 2, "DOOR", "1" },
                new object[] { local.EventLogMessage, local.EventLogType, local.EventLogAction, local.EventLogKey });

            // Online, the next entry goes straight to the central log.
            ATRLiteManager.Connected = true;
            try
            {
                Assert.True(EventLogger.Log("Door {0} closed", CM.EventLogTypes.ATR, "DOOR", "1", "A"));
                Assert.Equal("Door A closed", CM.EventLog.GetFirst("", "").EventLogMessage);

                // With batching on, entries go to the local log even while online: after this call
                // the local log holds 2 rows and the central log still 1.
                Settings.Default.BatchEventLogUpload = true;
                Assert.True(EventLogger.Log("Batched", CM.EventLogTypes.ATR, "DOOR", "1"));
                Assert.Equal(2, Local.EventLog.Count(""));
                Assert.Equal(1, CM.EventLog.Count(""));
            }
            finally
            {
                Settings.Default.BatchEventLogUpload = false;
                ATRLiteManager.Connected = false;
            }
        }

        [Fact]
        public void StockoutFillsTheTemplateAndRecordsAnEvent()
        {
            Kiosk.Start();
            // Placeholders in angle brackets are replaced from the bin and item; the expected "OUT
            // OF DRILL IN 1-A1: Drill 5mm" shows the template text and item number in capitals
            // while the description keeps its case.
            Settings.Default.StoreStockoutsInEventLog = "Out of <ITEMNUMBER> in <CRIBBIN>: <DESCRIPTION1>";
            Settings.Default.RecordStockouts = true;
            ATRLiteManager.Connected = true;
            try
            {
                new Local.Inventry { ItemNumber = "DRILL", Description1 = "Drill 5mm" }.Save();
                // Save returns the stored bin, which is passed to LogStockout below.
                var bin = new Local.STATION { CribBin = "1-A1", Crib = 1, Item = "DRILL" }.Save();
                EventLogger.LogStockout("DRILL"); // neither item nor bin: ignored
                EventLogger.LogStockout(bin);

                // Single fails if the call with the plain string had logged anything, so it also
                // checks that call added nothing.
                CM.EventLog logged = CM.EventLog.GetReadOnlyList("", "").Single();
                Assert.Equal(new object[] { "OUT OF DRILL IN 1-A1: Drill 5mm", "STOCKOUT", "1" },
                    new object[] { logged.EventLogMessage, logged.EventLogAction, logged.EventLogKey });
                CM.Events ev = CM.Events.GetReadOnlyList("", "").Single();
                // Besides the log entry, a central event of type 1 is written with the bin, the
                // item, the out-of-stock text followed by the description, and the crib number as
                // its key.
                Assert.Equal(new object[] { 1, "1-A1", "DRILL", Resources.IDS_OUTOFSTOCK + "Drill 5mm", "1" },
                    new object[] { ev.EventType, ev.CribBin, ev.ItemNumber, ev.Description, ev.BonusKey });
            }
            finally
            {
                ATRLiteManager.Connected = false;
                Settings.Default.StoreStockoutsInEventLog = "";
                Settings.Default.RecordStockouts = false;
            }
        }

        // ---- job 38: count / adjust ----

        [Fact]
        public void CountingABinSetsTheNewQuantityCentrallyAndMarksTheReceipt()
        {
            ATRLiteManager manager = Kiosk.Start();
            // The bin holds 5 both locally and centrally before the count.
            CM.STATION bin = SeedBin(5, false);
            // The callback plays the employee counting 8 pieces; returning true lets the
            // adjustment go ahead.
            manager.GetBinAdjustmentInfo = (adjust, changer) => { changer.NewBinQuantity = 8; return true; };
            try
            {
                Assert.True(manager.AdjustQuantity(bin, false));
                // The central bin takes the counted quantity of 8.
                Assert.Equal(8, CM.STATION.Get("1-A1").BinQuantity);
                CM.TRANS count = CM.TRANS.GetReadOnlyList("", "").Single();
                // The COUNT transaction records the difference, not the new total: 8 counted minus
                // 5 held gives 3.
                Assert.Equal(new object[] { "COUNT", 3, "1-A1" }, new object[] { count.TypeDescription, count.Quantity, count.CribBin });
                // The local bin also gets its receipt date set by the count.
                Assert.NotNull(Local.STATION.Get("1-A1").DateLastReceipt);
            }
            finally
            {
                // Cleared so later tests do not use this test's callback.
                manager.GetBinAdjustmentInfo = null;
            }
        }

        [Fact]
        public void AdjustIsRefusedForAnInvalidQuantityAndALotInAFullBin()
        {
            ATRLiteManager manager = Kiosk.Start();
            CM.STATION bin = SeedBin(5, true);
            // The lambda reads this variable when it runs, so changing it later changes the
            // quantity the next adjustment gets; it starts at -1, an invalid count.
            int newQuantity = -1;
            manager.GetBinAdjustmentInfo = (adjust, changer) => { changer.NewBinQuantity = newQuantity; return true; };
            // The lot is inactive and the item tracks lot numbers because SeedBin was called with
            // true.
            var lot = new CM.LotNumber { Lotnumber = "L1", LotItemNumber = "DRILL", LotInactive = true }.Save();
            // A central option that turns on lot activation, so an inactive lot is offered for
            // activation instead of being refused outright.
            new CM.Util.GlobalSettings { Section = "Options", SettingKey = "LotActivation", SettingValue = "1" }.Save();
            manager.GetLotNumber = (item, current) => lot;
            try
            {
                Assert.False(manager.AdjustQuantity(bin, true));
                // Only the text before the first '{' is compared, since the real message has
                // details filled in after it.
                Assert.Single(Kiosk.Errors, m => m.StartsWith(CommonResources.ATRMessage.Unable_to_adjust_quantity_0_.Split('{')[0]));

                Settings.Default.CribBinLotNoProcess = true;
                // A valid count now, so the refusal that follows comes from the lot rule and not
                // the quantity.
                newQuantity = 3;
                // the lot is inactive: agreeing to activate it does not make the refused assignment pass
                Assert.False(manager.AdjustQuantity(CM.STATION.Get("1-A1"), true));
                // The bin still holds 5, so it is not empty and cannot take a lot number.
                Assert.Equal(new[] { string.Format(Resources.IDS_BIN_0_MUSTBEEMPTYTOASSIGNLOTNUMBER, "1-A1") }, Kiosk.Warnings);
                // Neither refused adjustment changed the central bin or booked a transaction.
                Assert.Equal(5, CM.STATION.Get("1-A1").BinQuantity);
                Assert.Equal(0, CM.TRANS.Count(""));
            }
            finally
            {
                Settings.Default.CribBinLotNoProcess = false;
                manager.GetBinAdjustmentInfo = null;
                manager.GetLotNumber = null;
            }
        }

        // ---- job 39: receiving, history (the current work order is checked with the bin issue in IssueTests) ----

        [Fact]
        public void ReceivingListHoldsTheKiosksBinsWithRoom()
        {
            Kiosk.Start();
            // Of the four bins only 1-A1 qualifies: 1-A2 is full at 10 of 10, 1-A3 has no item,
            // and 2-A1 is in crib 2, which is not among the kiosk's cribs.
            new CM.STATION { CribBin = "1-A1", Crib = 1, Item = "DRILL", BinQuantity = 2, BinCapacity = 10 }.Save();
            new CM.STATION { CribBin = "1-A2", Crib = 1, Item = "DRILL", BinQuantity = 10, BinCapacity = 10 }.Save();
            new CM.STATION { CribBin = "1-A3", Crib = 1, BinQuantity = 0, BinCapacity = 10 }.Save();
            new CM.STATION { CribBin = "2-A1", Crib = 2, Item = "DRILL", BinQuantity = 0, BinCapacity = 10 }.Save();
            var cribs = Settings.Default.MyCribs;
            // "X" cannot be read as a crib number; the next assert shows it is skipped rather than
            // failing the list.
            Settings.Default.MyCribs = new System.Collections.Specialized.StringCollection { "1", "X" }; // X is no crib number
            try
            {
                Assert.Equal(new[] { "1-A1" }, ATRLiteManager.GetReceiveList().Select(s => s.CribBin));
                Settings.Default.MyCribs = new System.Collections.Specialized.StringCollection { "X" };
                // With no valid crib number left the list is empty.
                Assert.Empty(ATRLiteManager.GetReceiveList());
            }
            finally
            {
                // Put back so other tests keep the kiosk's crib list.
                Settings.Default.MyCribs = cribs;
            }
        }

        [Fact]
        public void HistoryShowsTheEmployeesTransactions()
        {
            ATRLiteManager manager = Kiosk.Start();
            // All rows share one timestamp, apart from the one dated ten days earlier.
            DateTime now = DateTime.Now;
            AddTrans("ISSUE", "E1", 1, now);
            AddTrans("RETN", "E1", 1, now);
            AddTrans("ISSUE", "E1", 2, now);
            // This row belongs to another employee and never appears in E1's history.
            AddTrans("ISSUE", "E2", 1, now);
            AddTrans("ISSUE", "E1", 1, now.AddDays(-10));
            // With no current employee there is no history at all: null, not an empty list.
            Assert.Null(manager.GetTransactionHistory(null, true, false));

            new Local.Employee { Id = "E1", Name = "Ann" }.Save();
            manager.CurrentEmployee = "E1";
            try
            {
                Assert.Equal(2, manager.GetTransactionHistory(null, true, false).Count);
                Assert.Equal(3, manager.GetTransactionHistory(null, false, false).Count);
                Assert.Equal(3, manager.GetTransactionHistory(null, true, true).Count);
                // A start date one day back leaves one of the two rows counted with the same
                // flags, so the ten-day-old row is among those two and the date filters it out.
                Assert.Single(manager.GetTransactionHistory(now.AddDays(-1), true, false));
            }
            finally
            {
                // Logging out clears the session so the next test starts without an employee.
                manager.Logout();
            }
        }

        // ---- helpers ----

        private static CM.STATION SeedBin(int quantity, bool trackLot)
        {
            // The item is stored centrally with or without lot tracking, which the adjust test
            // needs.
            new CM.INVENTRY { ItemNumber = "DRILL", Description1 = "Drill", TrackLotNumber = trackLot }.Save();
            new Local.STATION { CribBin = "1-A1", Crib = 1, Item = "DRILL", BinQuantity = quantity }.Save();
            // The bin is seeded locally and centrally with the same quantity; the central copy,
            // with capacity 10, is returned for the manager to adjust.
            return new CM.STATION { CribBin = "1-A1", Crib = 1, Item = "DRILL", BinQuantity = quantity, BinCapacity = 10 }.Save();
        }

        private static void AddTrans(string type, string employee, int crib, DateTime when)
        {
            // The bin name is built from the crib, so crib 2 gives "2-A1".
            new CM.TRANS { TypeDescription = type, IssuedTo = employee, Crib = crib, CribBin = crib + "-A1", Item = "DRILL", Quantity = 1, TransDate = when }.Save();
        }

        /// <summary>Settings of a machine, with types the kiosk's own settings do not have.</summary>
        private sealed class MachineSettings : ApplicationSettingsBase
        {
            /// <summary>
            /// Defaults are given as strings and converted to the property type by the settings
            /// framework, here "Black" to a Color.
            /// </summary>
            [UserScopedSetting, DefaultSettingValue("Black")]
            public Color Tint { get { return (Color)this["Tint"]; } set { this["Tint"] = value; } }

            [UserScopedSetting, DefaultSettingValue("1")]
            public byte Level { get { return (byte)this["Level"]; } set { this["Level"] = value; } }
        }

        /// <summary>Gives a settings object the provider, as ATRLiteOptions does, without adding it to the monitored ones.</summary>
        private static void UseProvider(ApplicationSettingsBase settings, SettingsProvider provider)
        {
            // Clearing first leaves this provider as the only one for the object.
            settings.Providers.Clear();
            settings.Providers.Add(provider);
            // ApplicationSettingsBase picks the provider per property, so each property has to
            // point at the new one.
            foreach (SettingsProperty property in settings.Properties)
                property.Provider = provider;
            // The context travels with each call to the provider, so it receives the settings
            // class's assembly under the key ATRLiteOptions uses.
            settings.Context[ATRLiteOptions.SettingsAssemblyKeyName] = settings.GetType().Assembly;
        }

        private static Dictionary<string, object> Snapshot(ApplicationSettingsBase settings)
        {
            // Reading each property through the indexer loads its current value, so the snapshot
            // holds values and not just names.
            return settings.Properties.Cast<SettingsProperty>().ToDictionary(p => p.Name, p => settings[p.Name]);
        }

        private static void Restore(ApplicationSettingsBase settings, Dictionary<string, object> saved)
        {
            // Equals handles null on either side, so a null stored value is compared without
            // throwing.
            foreach (KeyValuePair<string, object> pair in saved)
                if (!Equals(settings[pair.Key], pair.Value))
                    settings[pair.Key] = pair.Value;
        }

        /// <summary>A camera: serves a small JPEG at Url from 127.0.0.1 and counts the requests.</summary>
        private sealed class FakeCamera : IDisposable
        {
            /// <summary>
            /// Serves every request with the same JPEG until Dispose closes it.
            /// </summary>
            private readonly HttpListener _listener = new HttpListener();
            private readonly byte[] _jpeg;
            /// <summary>
            /// Public field so Serve can increment it with Interlocked while the test thread reads
            /// it.
            /// </summary>
            public int Requests;
            public string Url { get; }

            public FakeCamera()
            {
                // A 4 by 4 bitmap is encoded once; every request gets these bytes.
                using (var bitmap = new Bitmap(4, 4))
                using (var stream = new MemoryStream())
                {
                    bitmap.Save(stream, ImageFormat.Jpeg);
                    _jpeg = stream.ToArray();
                }
                // Binding a TCP listener to port 0 lets the system choose a free port; it is
                // stopped and the number reused for the HTTP listener.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                // The prefix must end with '/'; the listener then answers any path under it,
                // including snap.jpg.
                _listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
                _listener.Start();
                Url = string.Format("http://127.0.0.1:{0}/snap.jpg", port);
                // A background thread does not keep the process alive if Dispose is never reached.
                new Thread(Serve) { IsBackground = true }.Start();
                // warm up the process's HTTP client (its first request can take seconds on Mono)
                using (WebRequest.Create(Url).GetResponse()) { }
                // Reset so the warm-up request is not counted; the second camera test expects 0
                // requests.
                Requests = 0;
            }

            private void Serve()
            {
                try
                {
                    // GetContext blocks between requests; once Dispose closes the listener it
                    // throws, the catch ends the loop, and the thread exits.
                    while (_listener.IsListening)
                    {
                        HttpListenerContext context = _listener.GetContext();
                        // Interlocked keeps the count correct while the test thread reads it.
                        Interlocked.Increment(ref Requests);
                        context.Response.ContentType = "image/jpeg";
                        context.Response.OutputStream.Write(_jpeg, 0, _jpeg.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception)
                {
                    // listener closed
                }
            }

            public void Dispose()
            {
                // Closing the listener stops the serving thread through the exception GetContext
                // throws.
                _listener.Close();
            }
        }
    }
}
