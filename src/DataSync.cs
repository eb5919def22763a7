/*
 * Synchronizes local data with the server: Synchronize updates RFID data when an RFID machine is
 * present and then runs the downloader, while the static helpers apply merge results to local RFID
 * records.
 */
using System.Linq;
using Csla;
using Csla.WORMapper;
using ValviVik.ATR.Data;
using ValviVik.ATR.Hardware;
using ValviVik.CribMaster.Data;
using ValviVik.CribMaster.Util;

namespace ValviVik.ATR.BOL
{
    /// <summary>
    /// Class providing services for syncronizing the local data with the database and devices
    /// </summary>
    public class DataSync
    {
        /// <summary>
        /// Matches transactions with no RFID number, or whose update status differs from {0} and
        /// whose local RFID has no assigned crib or no bin, item or serial.
        /// </summary>
        private static readonly string UnassignedTransFilter = string.Intern(
          "RFIDNO IS NULL OR (UPDATESTATUS <> {0} AND EXISTS(SELECT * FROM LOCALRFID WHERE LOCALRFID.RFIDNO = ATRLITETRANS.RFIDNO AND (ASSIGNEDCRIB IS NULL OR (CRIBBIN IS NULL AND ITEMNUMBER IS NULL AND SERIALID IS NULL))))");

        /// <summary>
        /// Method to synchronize local data with the database.
        /// </summary>
        /// <param name="customDownloader">Custom download action passed on to the downloader</param>
        public void Synchronize(System.Action customDownloader)
        {
            if (MachineManager.GlobalManager.HaveRFIDMachine())
            {
                ATRLiteRFID.GlobalManager.SyncRFID();
            }
            DataDownloader.Download(customDownloader);
        }

        public static void MergeDbStatusLocally(ListMergeEngine<LocalRFID, VRFIDSTATUS> merger)
        {
            merger.DoMerge();
            // After the merge, local RFID rows with no assignment of any kind are purged, and the
            // cache is reloaded only after that purge.
            LocalRFID.DeleteAllDirect(
                "CRIBBIN IS NULL AND ITEMNUMBER IS NULL AND SERIALID IS NULL AND EMPLOYEEID IS NULL");
            LocalRFID.GlobalCache.LoadCache(true);
            AtrLiteTrans.DeleteAllDirect(UnassignedTransFilter, new object[] { (byte)UpdateStatus.DidNotTryUpdate });
        }

        public static void MergeHarvestListToLocalRfid()
        {
            // All returns true when there are no RFID machines, so the merge runs in that case
            // too; any reader that is not OK skips it.
            if (MachineManager.GlobalManager.GetRfidMachines().All(m => m.TagReader.ReaderOk))
            {
                var harvestmerger = new HarvestLocalMerger();
                harvestmerger.DoMerge();
            }
        }
    }
}
