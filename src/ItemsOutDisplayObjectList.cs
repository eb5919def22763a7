/*
 * Produces the items-out display list and a yes/no check that any items are out. When connected it
 * queries VRFIDSTATUS; otherwise it scans the local RFID cache. Both paths first collect the
 * GaugeStatuses values enabled in settings: the check keeps options above zero, and the list keeps
 * zero and above. Both then skip available records that are still where they belong, and skip
 * items of inventory type 0 unless FODCrib is set. They keep rows whose serial status is null or
 * enabled. A failed connected call marks the manager disconnected and repeats the work from the
 * local cache.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using ValviVik.ATR.Data;
using Csla.WORMapper;
using ValviVik.ATR.BOL.Properties;
using ValviVik.CribMaster.Data;

namespace ValviVik.ATR.BOL
{
    [Serializable]
    [ForceLocal]
    public class ItemsOutDisplayObjectList : BindingList<ItemsOutDisplayObject>
    {
        /// <summary>
        /// Keys of the Metrics counters.
        /// </summary>
        const string IDLE = "Idle";
        const string INSESSION = "In Session";
        const string STARTUP = "Startup";

        /// <summary>
        /// Static, so counts are shared by every call; created on the first connected check and
        /// kept from then on.
        /// </summary>
        public static Dictionary<string, int> Metrics
        { get; set; }


        #region Factory Methods


        public static ItemsOutDisplayObjectList GetList(bool currentEmployeeOnly, bool allCribs)
        {
            return new ItemsOutDisplayObjectList(currentEmployeeOnly, allCribs);
        }

        public static bool ItemsOutExistInThisCrib()
        {
            bool returnVal = false;
            List<int> StatusesToInclude = new List<int>();
            Settings settings = Properties.Settings.Default;
            // Only statuses whose option is above 0 count here, whereas the list constructor
            // accepts 0. A status configured as 0 is therefore listed but never makes this check
            // return true.
            foreach (GaugeStatuses gs in Enum.GetValues(typeof(GaugeStatuses)))
            {
                if (gs != GaugeStatuses.NotAGhostGauge)
                {
                    if (settings.GetItemsOutOption(gs) > 0)
                    {
                        StatusesToInclude.Add((int)gs);
                    }
                }
            }

            // The query runs only while connected, with no employee in session and
            // LocalItemsOutOnly off; every other case uses the local cache.
            if (ATRLiteManager.Connected && string.IsNullOrEmpty(ATRLiteManager.Global.CurrentEmployee) && !Properties.Settings.Default.LocalItemsOutOnly)
            {
                try
                {
                    returnVal = ConnectedItemsOutExist(StatusesToInclude);
                }
                catch (Exception e)
                {
                    // Any query failure switches the manager to disconnected and answers from the
                    // local cache instead.
                    ATRLiteManager.SetDisconnected(e);
                    returnVal = DisconnectedItemsOutExist(StatusesToInclude);
                }
            }
            else
            {
                returnVal = DisconnectedItemsOutExist(StatusesToInclude);
            }
            return returnVal;
        }

        private static bool ConnectedItemsOutExist(List<int> statusesToInclude)
        {
            if (Metrics == null)
            {
                Metrics = new Dictionary<string,int>();
                Metrics.Add(IDLE, 0);
                Metrics.Add(INSESSION, 0);
                Metrics.Add(STARTUP, 0);
            }

            if (!string.IsNullOrEmpty(ATRLiteManager.Global.CurrentEmployee))
            {
                // Counts which client state the connected check ran in: an employee in session,
                // still initialising, or idle.
                Metrics[INSESSION]++;
            }
            else if (!ATRLiteManager.Global.Initialized)
            {
                Metrics[STARTUP]++;
            }
            else
            {
                Metrics[IDLE]++;
            }

            ATRLiteManager.Logger.DebugFormat("ITEMS OUT METRICS: Idle: {0} : In session: {1} : Startup: {2}", Metrics[IDLE], Metrics[INSESSION], Metrics[STARTUP]); 

            // The parenthesis opened here closes after the loop, and each enabled status adds one
            // "OR SERIALSTATUS =" term. With no enabled statuses, the clause is just SERIALSTATUS
            // IS NULL.
            var filter = new SQLFilterBuilder("SELECT COUNT(*) FROM VRFIDSTATUS WHERE (STATUS <> {0} OR LASTCRIB <> CRIB) AND (SERIALSTATUS IS NULL", (int)RFIDStatus.RFIDAvailable);
            foreach (int status in statusesToInclude)
            {
                filter.AppendFormat(" OR SERIALSTATUS = {0}", status);
            }
            filter.Append(")");

            // exclude inventory item 
            if (!Settings.Default.FODCrib)
            {
                // Keeps a row when it has no item number or when no INVENTRY row with that item
                // number has ITEMTYPE 0.
                filter.Append(" AND (vrfidstatus.ITEMNUMBER IS NULL OR (SELECT COUNT(*) FROM INVENTRY WHERE inventry.ITEMNUMBER = VRFIDSTATUS.ITEMNUMBER AND ITEMTYPE = 0) = 0)");
            }
                        
            // Restricts rows to those whose current crib or home crib is the client crib.
            filter.AppendFormat(" AND (CRIB = {0} OR HOMECRIB = {0})", ATRLiteManager.Global.ClientCrib);

            // display only bin with transaction with inventory items not serialized
            filter.Append(@" AND (CRIBBIN IS NULL OR EXISTS(SELECT * FROM STATION WHERE VRFIDSTATUS.CRIBBIN = STATION.CRIBBIN AND EXISTS (SELECT * FROM INVENTRY WHERE INVENTRY.ITEMNUMBER = STATION.ITEM AND (INVENTRY.SERIALIZED IS NULL OR INVENTRY.SERIALIZED <> 1))) 
                    OR EXISTS(SELECT * FROM ITEMSERIAL WHERE ITEMSERIAL.CRIBBIN = VRFIDSTATUS.CRIBBIN))");

            // True as soon as the count is at least one.
            return SQLCommandScalarParamsEx<int>.ExecuteScalar(filter.GetFilterString(), filter.Parameters) > 0; 
        }

        private static bool DisconnectedItemsOutExist(List<int> statusesToInclude)
        {
            // Without a global cache there is nothing to scan, so the result is false.
            if (LocalRFID.GlobalCache != null)
            {
                // Type 0 inventory is loaded once before the loop; item numbers are compared
                // case-insensitively.
                var invList = Inventry.GetReadOnlyList("itemtype = 0");
                foreach (LocalRFID rfid in LocalRFID.GlobalCache.GetList())
                {
                    // Skips an available record when it has no assigned crib or its last crib is
                    // its assigned crib.
                    if (rfid.Status == (short)RFIDStatus.RFIDAvailable &&
                        (!rfid.AssignedCrib.HasValue || rfid.AssignedCrib == rfid.LastCrib))
                    {
                        continue;
                    }
                    if (!Settings.Default.FODCrib && !string.IsNullOrEmpty(rfid.ItemNumber) && invList.Any(inv => String.Equals(inv.ItemNumber, rfid.ItemNumber, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        continue;
                    }
                    // A null serial status is kept; a set status must be in the enabled list.
                    if (rfid.SerialStatus.HasValue)
                    {
                        if (!statusesToInclude.Contains(rfid.SerialStatus.Value))
                        {
                            continue;
                        }
                    }
                    // Stops at the first record that passes every filter.
                    return true;
                }
            }
            return false;
        }
        #endregion Factory Methods

        private ItemsOutDisplayObjectList(bool currentEmpOnly, bool allCribs)
        {
            List<int> statusesToInclude = new List<int>();
            Settings settings = Properties.Settings.Default;
            foreach (GaugeStatuses gs in Enum.GetValues(typeof(GaugeStatuses)))
            {
                if (gs != GaugeStatuses.NotAGhostGauge)
                {
                    // Statuses with option 0 are included here, unlike in ItemsOutExistInThisCrib,
                    // which requires above 0.
                    if (settings.GetItemsOutOption(gs) >= 0)
                    {
                        statusesToInclude.Add((int)gs);
                    }
                }
            }
            // When disconnected, allCribs is not passed on, so the local path applies no crib
            // filter.
            if (ATRLiteManager.Connected)
            {
                ConnectedDataFetch(statusesToInclude, currentEmpOnly, allCribs);
            }
            else
            {
                DisconnectedDataFetch(statusesToInclude, currentEmpOnly);
            }
        }

        private void ConnectedDataFetch(List<int> statusesToInclude, bool currentEmpOnly, bool allCribs)
        {
            try
            {
                SQLFilterBuilder filter = new SQLFilterBuilder("(STATUS <> {0} OR LASTCRIB <> CRIB) AND (SERIALSTATUS IS NULL", (int)RFIDStatus.RFIDAvailable);
                foreach (int status in statusesToInclude)
                {
                    filter.AppendFormat(" OR SERIALSTATUS = {0}", status);
                }
                filter.Append(")");

                // exclude inventory item
                if (!Settings.Default.FODCrib)
                {
                    filter.Append(" AND (vrfidstatus.ITEMNUMBER IS NULL OR (SELECT COUNT(*) FROM INVENTRY WHERE inventry.ITEMNUMBER = VRFIDSTATUS.ITEMNUMBER AND ITEMTYPE = 0) = 0)");
                }

                if (currentEmpOnly)
                {
                    // Limits rows to the current employee, or the default employee when no one is
                    // in session.
                    filter.AppendFormat(" AND LASTEMPLOYEE = {0}", ATRLiteManager.Global.CurrentEmployeeOrDefault);
                }

                if (!allCribs)
                {
                    // Omitted when allCribs is true, so rows from every crib are returned.
                    filter.AppendFormat(" AND (CRIB = {0} OR HOMECRIB = {0})", ATRLiteManager.Global.ClientCrib);
                }
                filter.Append(@" AND (CRIBBIN IS NULL OR EXISTS(SELECT * FROM STATION WHERE VRFIDSTATUS.CRIBBIN = STATION.CRIBBIN AND EXISTS (SELECT * FROM INVENTRY WHERE INVENTRY.ITEMNUMBER = STATION.ITEM AND (INVENTRY.SERIALIZED IS NULL OR INVENTRY.SERIALIZED <> 1))) 
                    OR EXISTS(SELECT * FROM ITEMSERIAL WHERE ITEMSERIAL.CRIBBIN = VRFIDSTATUS.CRIBBIN))");

                // Rows are ordered by RFID, and each is wrapped through the VRFIDSTATUS
                // constructor.
                foreach (VRFIDSTATUS rfid in VRFIDSTATUS.GetReadOnlyList(filter.GetFilterString(), "RFID", filter.Parameters))
                {
                    ItemsOutDisplayObject display = new ItemsOutDisplayObject(rfid);
                    this.Add(display);
                }
            }
            catch (Exception e)
            {
                // Marks the manager disconnected and fills the list from the local cache instead.
                ATRLiteManager.SetDisconnected(e);
                DisconnectedDataFetch(statusesToInclude, currentEmpOnly);
            }
        }

        private void DisconnectedDataFetch(List<int> statusesToInclude, bool currentEmpOnly)
        {
            //	ADD GHOSTS FROM NEW TABLE
            var invList = Inventry.GetReadOnlyList("itemtype = 0");
            // Reads the cache held by ATRLiteRFID.GlobalManager, not LocalRFID.GlobalCache, which
            // the existence check uses.
            foreach (LocalRFID rfid in ATRLiteRFID.GlobalManager.LocalRFIDCache.GetList())
            {
                if (rfid.Status == (short)RFIDStatus.RFIDAvailable &&
                    (!rfid.AssignedCrib.HasValue || rfid.AssignedCrib == rfid.LastCrib))
                {
                    continue;
                }
                if (!Settings.Default.FODCrib && !string.IsNullOrEmpty(rfid.ItemNumber) && invList.Any(inv => String.Equals(inv.ItemNumber, rfid.ItemNumber, StringComparison.InvariantCultureIgnoreCase)))
                {
                    continue;
                }
                if (rfid.SerialStatus.HasValue)
                {
                    if (!statusesToInclude.Contains(rfid.SerialStatus.Value))
                    {
                        continue;
                    }
                }
                // With currentEmpOnly, keeps only records whose last employee matches the current
                // or default employee, ignoring case.
                if (!currentEmpOnly || string.Equals(rfid.LastEmployee, ATRLiteManager.Global.CurrentEmployeeOrDefault, StringComparison.InvariantCultureIgnoreCase)) 
                {
                    ItemsOutDisplayObject display = new ItemsOutDisplayObject(rfid);
                    this.Add(display);
                }
            }
        }
    }
}
