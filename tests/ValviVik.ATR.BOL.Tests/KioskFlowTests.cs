/*
 * Runs one kiosk issue end to end against the fresh stores that Kiosk.Start sets up. Central rows
 * are seeded first. The download steps copy employees, items and bins into the local store. An
 * employee then logs in, and the issue lowers the local bin and queues a local transaction with
 * update status 1. The upload copies that transaction to the central TRANS table and marks the
 * local row 2.
 */
using ValviVik.ATR.Data;
using Xunit;
using Central = ValviVik.CribMaster.Data;
using STATION = ValviVik.ATR.Data.STATION;

namespace ValviVik.ATR.BOL.Tests
{
    /// <summary>The example kiosk's flow at its core: download, login, issue, upload, as the kiosk UI calls them.</summary>
    public class KioskFlowTests
    {
        [Fact]
        public void IssueByALoggedInEmployeeReachesTheCentralStoreOnUpload()
        {
            // Start must run before the seed, because Start points both connection strings at new
            // SQLite files; seeding first would write into the previous test's store.
            ATRLiteManager manager = Kiosk.Start();
            SeedCentral();
            try
            {
                // online as after a good ping; the data comes in through the download steps behind the licence check
                Assert.NotEqual(-1d, manager.PingService(Properties.Settings.Default.PingTimeout));
                // The ping result is only checked here; Connected is set by hand because
                // Kiosk.Start left it false.
                ATRLiteManager.Connected = true;
                DataDownloader.GetEmployees();
                DataDownloader.GetItems();
                DataDownloader.GetStations();
                BinaryImage.SaveUserTableInfo();

                // E100 is valid only because the employee download brought in the central row
                // seeded with crib 1 access.
                Assert.True(ATRLiteManager.GetEngine().IsEmployeeValid("E100"));
                manager.CurrentEmployee = "E100";
                Assert.Equal("E100", manager.CurrentEmployee);

                bool hardwareError;
                // Issuing 2 from the bin seeded with 20 leaves 18 locally, and the queued
                // transaction starts with update status 1.
                Assert.True(manager.Issue(STATION.Get("1-A1"), Inventry.Get("DRILL-6MM"), 2, out hardwareError));
                Assert.False(hardwareError);
                Assert.Equal(18, STATION.Get("1-A1").BinQuantity);
                AtrLiteTrans local = Assert.Single(AtrLiteTrans.GetAll());
                Assert.Equal(new object[] { "ISSUE", "DRILL-6MM", "1-A1", 2, "E100", (byte)1 },
                    new object[] { local.TypeDescription, local.Item, local.CribBin, local.Quantity, local.EmployeeID, local.UpdateStatus });

                // After the upload, the same local row must read status 2, and exactly one central
                // TRANS row must carry the employee under IssuedTo.
                DataUploader.UploadPendingTransactions(false, null);

                Assert.Equal((byte)2, AtrLiteTrans.Get(local.Id).UpdateStatus);
                Central.TRANS central = Assert.Single(Central.TRANS.GetAll());
                Assert.Equal(new object[] { "ISSUE", "DRILL-6MM", "1-A1", 2, "E100" },
                    new object[] { central.TypeDescription, central.Item, central.CribBin, central.Quantity, central.IssuedTo });
                // The central bin also goes from 20 to 18, so the upload applies the issue to the
                // central stock as well as logging it.
                Assert.Equal(18, Central.STATION.Get("1-A1").BinQuantity);
                Assert.Empty(Kiosk.Errors);
            }
            finally
            {
                // Logout and the reset of the static Connected flag run even when an assertion
                // fails, since ATRLiteManager.Global is shared by every test in the run.
                manager.Logout();
                ATRLiteManager.Connected = false;
            }
        }

        /// <summary>The central rows as the CribMaster server holds them: crib 1, an employee with access to it, an item and its bin.</summary>
        private static void SeedCentral()
        {
            Central.Crib crib = Central.Crib.Create();
            crib.CRIB = 1;
            crib.Save();

            Central.EMPLOYEE employee = Central.EMPLOYEE.Create();
            employee.Id = "E100";
            employee.BadgeNumber = "E100";
            employee.Name = "Moss, Ada";
            // Save returns the saved employee, and AddCrib is called on that object to give E100
            // its crib 1 link.
            employee.Save().AddCrib(1);

            Central.INVENTRY item = Central.INVENTRY.Create();
            item.ItemNumber = "DRILL-6MM";
            item.Description1 = "Drill 6 mm";
            item.ItemType = 0;
            item.Save();

            Central.STATION bin = Central.STATION.Create();
            bin.CribBin = "1-A1";
            bin.Crib = 1;
            bin.Item = "DRILL-6MM";
            bin.BinQuantity = 20;
            bin.Save();
        }
    }
}
