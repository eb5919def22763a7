/*
 * Builds one read-only display row for an item that is out, from either a locally cached LocalRFID
 * record or a VRFIDSTATUS view row. Both constructors copy the same fields and resolve an
 * effective crib bin. They turn the nullable serial status into a GaugeStatuses name and, when the
 * AltBinDesc setting is non-empty and a bin is known, read that bin's alternate description from
 * STATION. Ghost then reads the items-out option configured for the row's status.
 */
using System;
using Csla.WORMapper;
using ValviVik.ATR.Data;
using ValviVik.ATR.BOL.Properties;
using ValviVik.CribMaster.Data;
using STATION = ValviVik.ATR.Data.STATION;

namespace ValviVik.ATR.BOL
{
    /// <summary>
    /// This is returned in the ItemsOutDisplayObjectList
    /// </summary>
    [Serializable]
    public class ItemsOutDisplayObject
    {
        #region Internal Constructors

        /// <summary>
        /// This is made internal on purpose.  This class should not be instantiated on its own.
        /// </summary>
        internal ItemsOutDisplayObject(LocalRFID rfid)
        {
            RFID = rfid.RFID;
            RfidNo = rfid.RFIDNo;
            
            EffectiveCribBin = rfid.EffectiveCribBin;

            ItemNumber = rfid.ItemNumber;
            Description1 = rfid.Description1;
            Description2 = rfid.Description2;
            SerialID = rfid.SerialID;

            LastTransaction = rfid.LastTransaction;            
            LastCrib = rfid.LastCrib;
            // Crib is taken from the client's own crib, not from the record; the VRFIDSTATUS
            // constructor reads CRIB from the row instead.
            Crib = ATRLiteManager.Global.ClientCrib;
            HomeCrib = rfid.AssignedCrib;
            SerialStatus = rfid.SerialStatus;
            // A null status gives an empty description; a number with no matching GaugeStatuses
            // member prints as the number itself, as Enum.ToString does.
            SerialStatusDesc = rfid.SerialStatus.HasValue ? ((GaugeStatuses)rfid.SerialStatus.Value).ToString() : string.Empty;
            Employee = rfid.LastEmployee;
            LastEmployeeName = rfid.LastEmployeeName;

            // Yields an empty string when AltBinDesc is unset or no bin was resolved; otherwise
            // reads the AltBinDescription field of the STATION record keyed by the bin.
            AltBinDescription = string.IsNullOrEmpty(Settings.Default.AltBinDesc) || string.IsNullOrEmpty(EffectiveCribBin) ? "" : STATION.GetField<string>("AltBinDescription", EffectiveCribBin);
        }

        /// <summary>
        /// This is made internal on purpose.  This class should not be instantiated on its own.
        /// </summary>
        internal ItemsOutDisplayObject(VRFIDSTATUS rfid)
        {            
            RFID = rfid.RFID;
            RfidNo = rfid.RFIDNO;

            // Bin priority is the row's CRIBBIN, then SERIALIDCRIBBIN, then the cached LocalRFID's
            // EffectiveCribBin when the row has an item number and the cache holds this RFID. If
            // none applies, EffectiveCribBin stays null and AltBinDescription becomes empty.
            if (!string.IsNullOrEmpty(rfid.CRIBBIN))
                EffectiveCribBin = rfid.CRIBBIN;
            else if (!string.IsNullOrEmpty(rfid.SERIALIDCRIBBIN))
                EffectiveCribBin = rfid.SERIALIDCRIBBIN;
            else if (!string.IsNullOrEmpty(rfid.ITEMNUMBER) && LocalRFID.GlobalCache.ReadCache(rfid.RFID) != null)
                EffectiveCribBin = LocalRFID.GlobalCache.ReadCache(rfid.RFID).EffectiveCribBin;

            ItemNumber = rfid.ITEMNUMBER;
            Description1 = rfid.DESCRIPTION1;
            Description2 = rfid.DESCRIPTION2;
            SerialID = rfid.SERIALID;

            LastTransaction = rfid.LASTTRANSACTION;
            LastCrib = rfid.LASTCRIB;
            Crib = rfid.CRIB;
            HomeCrib = rfid.HOMECRIB;
            SerialStatus = rfid.SERIALSTATUS;
            SerialStatusDesc = rfid.SERIALSTATUS.HasValue ? ((GaugeStatuses)rfid.SERIALSTATUS.Value).ToString() : string.Empty;
            LastEmployeeName = rfid.LASTEMPLOYEENAME;
            Employee = rfid.LASTEMPLOYEE;

            AltBinDescription = string.IsNullOrEmpty(Settings.Default.AltBinDesc) || string.IsNullOrEmpty(EffectiveCribBin) ? "" : STATION.GetField<string>("AltBinDescription", EffectiveCribBin);
        }

        #endregion Internal Constructors

        #region Public Properties

        public int? RfidNo { get; private set; }
        public string RFID { get; private set; }

        /// <summary>
        /// This is either the serial id crib bin, or the crib bin of the item's most recent transaction
        /// </summary>
        public string EffectiveCribBin { get; private set; }

        public string Employee { get; private set; }
        public string LastEmployeeName { get; private set; }

        #region RFID

        public string ItemNumber { get; private set; }
        public string Description1 { get; private set; }
        public string Description2 { get; private set; }
        public string SerialID { get; private set; }

        #endregion RFID

        #region Ghost Gauge

        public DateTime? LastTransaction { get; private set; }
        public int? LastCrib { get; private set; }
        public int? Crib { get; private set; }
        public int? HomeCrib { get; private set; }
        public int? SerialStatus { get; private set; }
        public string SerialStatusDesc { get; private set; }

        // Include the description of the alternate cribbin.
        public string AltBinDescription { get; private set; }

        #endregion Ghost Gauge

        public bool Ghost()
        {
            // A null status is passed as -1 cast to GaugeStatuses. The method returns true when
            // the option for that status is 0 or below, so an option of 1 makes it false.
            return Settings.Default.GetItemsOutOption((GaugeStatuses)SerialStatus.GetValueOrDefault(-1)) <= 0;
        }
        #endregion Public Properties
    }
}
