/*
 * Holds the kiosk's local serial numbers and lot numbers. A serial loads its item through
 * Inventry.Lookup and keeps it in _item while ItemNumber is unchanged. Its GetList copies the
 * read-only query results into a LocalSerialList. Lot numbers are created from a central lot and
 * refreshed through MatchInfo, which copies each field except the LotNo key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Csla.WORMapper;
using CM = ValviVik.CribMaster.Data;

namespace ValviVik.ATR.Data
{
    /// <summary>
    /// A serial number (gauge) of the kiosk's bins (local table LOCALSERIAL). Status 1 = in, 2 = out.
    /// </summary>
    public class LocalSerial : WORMapperBusinessBase<LocalSerial>
    {
        /// <summary>
        /// Holds the item last loaded by InventryObject; Lookup replaces it when ItemNumber
        /// differs, ignoring case.
        /// </summary>
        private Inventry _item;

        [Key]
        public string SerialID { get; set; }
        public string ItemNumber { get; set; }
        public string CribBin { get; set; }
        public string SerialNumber { get; set; }
        public string Comments { get; set; }
        public string AltScanCode { get; set; }
        public string SerialIDEmployee { get; set; }
        public int? Status { get; set; }
        public DateTime? StatusDate { get; set; }
        public DateTime? DateLastCount { get; set; }
        public DateTime? DateLastIssue { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public DateTime? NextCertifyDate { get; set; }

        public Inventry InventryObject
        {
            get { return Inventry.Lookup(ref _item, ItemNumber); }
        }

        public bool IsStatus(CM.GaugeStatuses status)
        {
            // Compares the stored number with the gauge status's number, so a null Status matches
            // no status.
            return Status == (int)status;
        }

        /// <summary>
        /// Hides the base GetList with new, so calls made through LocalSerial, such as a bin's
        /// SerialIDCollection, get a LocalSerialList filled from GetReadOnlyList.
        /// </summary>
        public new static LocalSerialList GetList(string criteria, string sorting, params object[] parameters)
        {
            LocalSerialList list = new LocalSerialList();
            list.AddRange(GetReadOnlyList(criteria, sorting, parameters));
            return list;
        }
    }

    /// <summary>A read list of local serials.</summary>
    public class LocalSerialList : List<LocalSerial>
    {
    }

    /// <summary>
    /// A lot number of the kiosk's items (local table LOCALLOTNUMBER), downloaded from the central LOTNUMBER table.
    /// </summary>
    public class LocalLotNumber : WORMapperBusinessBase<LocalLotNumber>
    {
        [Key]
        public int LotNo { get; set; }
        public string LotItemNumber { get; set; }
        /// <summary>The lot number text.</summary>
        public string LotNumberMember { get; set; }
        public DateTime? LotExpirationDate { get; set; }

        public static LocalLotNumber Create(CM.LotNumber source)
        {
            LocalLotNumber lot = Create();
            lot.LotNo = source.LotNo;
            MatchInfo(lot, source);
            return lot;
        }

        /// <summary>
        /// Create sets the key before calling this, so refreshing an existing lot changes only its
        /// item, text and expiration date.
        /// </summary>
        public static void MatchInfo(LocalLotNumber target, CM.LotNumber source)
        {
            target.LotItemNumber = source.LotItemNumber;
            target.LotNumberMember = source.LotNumberMember;
            target.LotExpirationDate = source.LotExpirationDate;
        }
    }
}
