/*
 * Picks the crib bins an item should be issued from. For a serialized item with a live database
 * connection and interrogateDb set, GetIssueCribBins searches the configured cribs in order of
 * oldest receipt and keeps the first bin holding an issuable serial. Any error in that search, and
 * every other case, uses GetLocalIssueCribBins instead. The chosen bins are then filtered by stock
 * unless this is a kit issue, and passed to ReworkAlternate, which may put the reworked item's
 * bins first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ValviVik.ATR.Data;
using ValviVik.CribMaster.Data;
using ValviVik.ATR.BOL.Properties;
using System.Windows.Forms;
using log4net;
using ValviVik.CribMaster.BOL.Managers.IssueManager;
using ValviVik.CribMaster.BOL.Managers;
using ValviVik.CribMaster.BOL.Managers.SerialItemManager;
using System.Linq.Expressions;
using STATION = ValviVik.ATR.Data.STATION;
using Inventry = ValviVik.ATR.Data.Inventry;

namespace ValviVik.ATR.BOL
{
    public partial class ATRLiteManager : IDisposable
    {
        /// <summary>
        /// Being an iterator, none of this runs, including the database query, until the caller
        /// enumerates the result.
        /// </summary>
        public IEnumerable<STATION> GetIssueCribBins(Inventry inv, bool interrogateDb, bool kitIssue)
        {
            IList<STATION> cribBins = null;
            if (Connected && interrogateDb && inv.Serialized == 1)
            {
                try
                {
                    var cribs = new StringBuilder();
                    foreach (string crib in Settings.Default.MyCribs)
                    {
                        cribs.Append(crib);
                        cribs.Append(",");
                    }
                    // Drops the trailing comma; with an empty MyCribs list this Remove throws and
                    // control passes to the catch block.
                    cribs.Remove(cribs.Length - 1, 1);

                    // The doubled braces leave a literal {0} for GetReadOnlyList to fill with the
                    // item number, e.g. cribs A and B give "Crib in (A,B) AND Item = {0} ...".
                    var where = string.Format("Crib in ({0}) AND Item = {{0}} AND (StopIssue=0 OR StopIssue IS NULL)", cribs.ToString());
                    var cribMasterStations = ValviVik.CribMaster.Data.STATION.GetReadOnlyList(where, "DateLastReceipt ASC", inv.ItemNumber);

                    foreach (var cribMasterStation in cribMasterStations)
                    {
                        var station = STATION.Get(cribMasterStation.CribBin);
                        if (station == null)
                            continue;

                        // Outside kit issue, a bin whose quantity (null read as 0) is below its
                        // default quantity is skipped.
                        if (!kitIssue && (station.BinQuantity ?? 0) < station.EffectiveDefaultQty)
                            continue;

                        string msg = null;
                        // Takes the first serial with Status 1 whose gauge is absent or passes
                        // CanIssueGauge; the message is not used.
                        var serial = cribMasterStation.SerialIDCollection
                            .Where(o => (o.Status ?? 0) == 1 &&
                                        (o.Gauge == null ? true : SerialItemManager.CanIssueGauge(o.Gauge, out msg)))
                            .FirstOrDefault();

                        if (serial != null)
                        {
                            var binStations = STATION.GetReadOnlyList("CRIBBIN = {0}", "CRIBBIN", cribMasterStation.CribBin);
                            // Keeps only rows for the serial's bin, then stops searching; if no
                            // station has such a serial, cribBins stays null and nothing is
                            // yielded.
                            cribBins = new List<STATION>(binStations.Where(o => serial.CribBin.Equals(o.CribBin)));
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("Error getting cribbins:", ex);
                    // Marks the manager disconnected before the local fallback.
                    SetDisconnected(ex);
                    cribBins = new List<STATION>(GetLocalIssueCribBins(inv, kitIssue));
                }
            }
            else
            {
                cribBins = new List<STATION>(GetLocalIssueCribBins(inv, kitIssue));
            }

            if (cribBins != null)
            {
                // Kit issue keeps every bin; otherwise quantity must reach the default and exceed
                // zero, so default 0 with quantity 0 is dropped.
                foreach (var station in ReworkAlternate(
                    cribBins.Where(o => kitIssue ||
                                        (o.EffectiveDefaultQty <= (o.BinQuantity ?? 0) && (o.BinQuantity ?? 0) > 0)),
                    kitIssue))
                {
                    yield return station;
                }
            }
        }

        /// <summary>
        /// Yields the crib bins of the reworked item first when vending reworked items first is enabled,
        /// followed by the selected bins.
        /// </summary>
        IEnumerable<STATION> ReworkAlternate(IEnumerable<STATION> selectedBin, bool kitIssue)
        {
            // selectedBin is a deferred query, so this and the loop below each evaluate it.
            var selectedStation = selectedBin.FirstOrDefault();
            if (selectedStation != null)
            {
                var inventry = selectedStation.InventryObject;
                if (inventry != null &&
                    Settings.Default.VendReworkedFirst &&
                    inventry.ItemType == 1)
                {
                    var reworkedItemNumber = inventry.ReworkedItemNumber;
                    if (!string.IsNullOrEmpty(reworkedItemNumber))
                    {
                        var reworkedItem = Inventry.Get(reworkedItemNumber);
                        if (reworkedItem != null)
                        {
                            // Uses a two-argument GetIssueCribBins overload for the reworked item.
                            foreach (var alternateSation in GetIssueCribBins(reworkedItem, kitIssue))
                            {
                                yield return alternateSation;
                            }
                        }
                    }
                }
            }
            // The selected bins are yielded whether or not reworked bins came first.
            foreach (var alreadySelectedStation in selectedBin)
            {
                yield return alreadySelectedStation;
            }

        }

       
    }
}
