/*
 * Builds the lists behind the take screen: the linked file names for a key, and the transactions
 * to offer. GetRelatedFiles queries linked-file records by key and table type, optionally only
 * image extensions, and keeps names that are web pages or executables or that exist on disk. A
 * query error is logged and yields an empty sequence. LocalSerialChecker creates new zero-quantity
 * transactions for after-issue stations, then appends the transactions already pending. Both
 * methods are iterators, so none of their work runs until a caller enumerates them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using log4net;
using ValviVik.ATR.Data;
using static ValviVik.CribMaster.Data.LinkedFiles;
using Csla.WORMapper;
using Csla;
using ValviVik.CribMaster.BOL;
using STATION = ValviVik.ATR.Data.STATION;
using LinkedFiles = ValviVik.ATR.Data.LinkedFiles;

namespace ValviVik.ATR.BOL
{
    public partial class ATRLiteManager : IComponent
    {
        #region Private Methods

        private IEnumerable<string> GetRelatedFiles(string keyName, TableTypes tableType, bool imagesOnly)
        {
            IEnumerable<string> fileNames = null;
            try
            {
                // The doubled braces survive formatting as a {0} placeholder for the keyName
                // parameter, while the table type is inlined; for table type 3 this gives "KEYNAME
                // = {0} AND TABLETYPE = 3".
                string fileCriteria = String.Format("KEYNAME = {{0}} AND TABLETYPE = {0}", (int)tableType);
                if (imagesOnly)
                {
                    var imgBuilder = new StringBuilder(fileCriteria);
                    imgBuilder.Append(" AND (");
                    imgBuilder.Append("FILENAME LIKE '%.JPG' OR FILENAME LIKE '%.BMP' OR FILENAME LIKE '%.JPEG' OR FILENAME LIKE '%.PNG' OR FILENAME LIKE '%.GIF' OR FILENAME LIKE '%.TIF')");
                    fileCriteria = imgBuilder.ToString();
                }
                // Web page and executable names pass without a disk check, and any other name only
                // if File.Exists finds it. The Where and Select are lazy, so this filtering runs
                // when the loop below enumerates the results.
                fileNames = LinkedFiles.GetReadOnlyList(fileCriteria, "KEYNAME", keyName).Select(o => new { o, o.FileName})
                    .Where(a => !string.IsNullOrEmpty(a.FileName) && (a.FileName.EndsWith("html", StringComparison.CurrentCultureIgnoreCase) || a.FileName.EndsWith("aspx", StringComparison.CurrentCultureIgnoreCase) || a.FileName.EndsWith("htm", StringComparison.CurrentCultureIgnoreCase) || a.FileName.EndsWith("exe", StringComparison.CurrentCultureIgnoreCase) || System.IO.File.Exists(a.FileName))).Select(a => a.FileName);
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to get related files", ex);
            }
            // fileNames is still null only when the query threw, so the caller gets an empty
            // sequence.
            if (fileNames == null) yield break;
            foreach (string fileName in fileNames) yield return fileName;
        }
        /// <summary>
        /// Yields one new transaction per eligible station or free serial, followed by every
        /// pending transaction.
        /// </summary>
        private IEnumerable<AtrLiteTrans> LocalSerialChecker()
        {
            AtrLiteTrans transaction;
            // Fetched once and used twice: to skip serials that already have a pending
            // transaction, and as the tail of the output.
            var pending = Global.GetPendingTransactionsInProgress();

            // When the shopping-list setting is on, no new transactions are built and only the
            // pending ones are returned.
            if (!Properties.Settings.Default.TakeScreenShoppingList)
            {
                // Only after-issue stations whose TriggerPoint equals 0x1000 generate
                // transactions.
                var generateCribStations =
                   from s in Global.TakeAfterIssue()
                   where s.TriggerPoint == 0x1000
                   select s;

                foreach (STATION station in generateCribStations)
                {
                    #region non-serialized handling
                    if (!station.IsSerialized)
                    {
                        // A non-serialized station gets exactly one transaction, with no SerialID.
                        transaction = AtrLiteTrans.Create(station.Crib);
                        transaction.CribBin = station.CribBin;
                        transaction.EmployeeID = Global.CurrentEmployee;
                        transaction.Item = station.Item;
                        transaction.TransTime = LocalDateTimeHelper.CurrentTime;
                        transaction.Mode = 0;
                        transaction.Quantity = 0;
                        transaction.UpdateStatus = 1;
                        transaction.User1 = Global.CurrentUser1;
                        transaction.User2 = Global.CurrentUser2;
                        transaction.User3 = Global.CurrentUser3;
                        transaction.User4 = Global.CurrentUser4;
                        transaction.User5 = Global.CurrentUser5;
                        transaction.User6 = Global.CurrentUser6;
                        // WONo is left null when no work order is current.
                        transaction.WONo = CurrentWO != null ? (int?)CurrentWO.WONo : null;
                        transaction.LotNo = station.StationLotNo;

                        yield return transaction;

                        // Skips the serialized handling below, which would otherwise build further
                        // transactions for the same station.
                        continue;
                    }
                    #endregion
                    #region serialized handling
                    // Takes the bin's serials with status 1, sorted by SERIALID, and drops any
                    // whose SerialID exactly equals that of a pending transaction. Pending entries
                    // with an empty SerialID never exclude a serial. With serials A, B and C and B
                    // pending, only A and C are yielded.
                    var serials = from serial in LocalSerial.GetList(
                        criteria: "CRIBBIN = {0} AND STATUS = {1}", sorting: "SERIALID",
                        parameters: new object[] { station.CribBin, 1 })
                                  where !pending.Any(
                            p => !string.IsNullOrEmpty(p.SerialID) && string.Equals(p.SerialID, serial.SerialID)) select serial;

                    foreach (LocalSerial l in serials)
                    {
                        // Each free serial gets its own transaction, with the same fields as the
                        // non-serialized case plus its SerialID.
                        transaction = AtrLiteTrans.Create(station.Crib);
                        transaction.CribBin = station.CribBin;
                        transaction.EmployeeID = Global.CurrentEmployee;
                        transaction.Item = station.Item;
                        transaction.TransTime = LocalDateTimeHelper.CurrentTime;
                        transaction.Mode = 0;
                        transaction.Quantity = 0;
                        transaction.UpdateStatus = 1;
                        transaction.User1 = Global.CurrentUser1;
                        transaction.User2 = Global.CurrentUser2;
                        transaction.User3 = Global.CurrentUser3;
                        transaction.User4 = Global.CurrentUser4;
                        transaction.User5 = Global.CurrentUser5;
                        transaction.User6 = Global.CurrentUser6;
                        transaction.WONo = CurrentWO != null ? (int?)CurrentWO.WONo : null;
                        transaction.LotNo = station.StationLotNo;
                        transaction.SerialID = l.SerialID;

                        yield return transaction;
                    }
                    #endregion                     
                }
            }
            // Pending transactions are appended after the new ones, whatever the shopping-list
            // setting.
            foreach (AtrLiteTrans trans in pending) yield return trans;
        }
        #endregion
    }
}
