/*
 * Holds the kiosk's local copy of a central bin and builds it from that bin. Item details such as
 * description, serial flag and type come from the bin's local item, which is loaded through
 * Inventry.Lookup and kept in _inventry while Item is unchanged. When that item is not local,
 * these details read as null. EffectiveDefaultQty and PackageQuantity turn the bin quantity into
 * whole vend packages.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Csla.WORMapper;
using CM = ValviVik.CribMaster.Data;

namespace ValviVik.ATR.Data
{
    /// <summary>
    /// A bin of the kiosk's cribs (local table STATION), downloaded from the central STATION table.
    /// </summary>
    public class STATION : WORMapperBusinessBase<STATION>, IPrimaryDescription
    {
        private Inventry _inventry;

        [Key]
        public string CribBin { get; set; }
        public int Crib { get; set; }
        public string Item { get; set; }
        [StringLength(255)]
        public string Comments { get; set; }
        public string PrimaryCribBin { get; set; }
        public string AltBinDescription { get; set; }
        public int? BinQuantity { get; set; }
        public int? BinCapacity { get; set; }
        public int? Consignment { get; set; }
        public int? OverrideDefaultQty { get; set; }
        public int? StationLotNo { get; set; }
        public int? DelayedIssueInterval { get; set; }
        public int? EffectiveOrderPoint { get; set; }
        public int? TriggerPoint { get; set; }
        public byte? BinType { get; set; }
        public bool? StopIssue { get; set; }
        public short? StorageSpace { get; set; }
        public DateTime? DateLastReceipt { get; set; }
        public decimal? UnitWeight { get; set; }
        public decimal? IssuePrice { get; set; }

        /// <summary>The local item the bin holds, or null when the item is not local.</summary>
        public Inventry InventryObject
        {
            get { return Inventry.Lookup(ref _inventry, Item); }
        }

        public string Description1
        {
            get { return InventryObject == null ? null : InventryObject.Description1; }
        }

        public byte? Serialized
        {
            get { return InventryObject == null ? null : InventryObject.Serialized; }
        }

        public byte? ItemType
        {
            get { return InventryObject == null ? null : InventryObject.ItemType; }
        }

        public bool IsSerialized
        {
            // Serialized 1 means serialized. A null value, including that of a bin whose item is
            // not local, counts as not serialized.
            get { return (Serialized ?? 0) == 1; }
        }

        public bool IsKitBin
        {
            get { return InventryObject != null && InventryObject.IsKitItem; }
        }

        /// <summary>The package size issued per vend; never 0.</summary>
        public int EffectiveDefaultQty
        {
            get
            {
                // The bin's override comes first, then the item's DefaultQty, then 1. Math.Max
                // raises 0 or negative values to 1, so PackageQuantity never divides by zero. For
                // example, an override of 0 gives 1, and no override with an item default of 6
                // gives 6.
                int qty = OverrideDefaultQty ?? (InventryObject == null ? null : InventryObject.DefaultQty) ?? 1;
                return Math.Max(1, qty);
            }
        }

        /// <summary>Whole packages left in the bin.</summary>
        public int PackageQuantity
        {
            // Integer division drops a partial package: 14 units with a package size of 6 give 2,
            // and a null BinQuantity gives 0.
            get { return (BinQuantity ?? 0) / EffectiveDefaultQty; }
        }

        /// <summary>The serials stored in this bin.</summary>
        public IEnumerable<LocalSerial> SerialIDCollection
        {
            // Queries the local serials on every read, ordered by SERIALID.
            get { return LocalSerial.GetList("CRIBBIN = {0}", "SERIALID", CribBin); }
        }

        public string PrimaryDescription
        {
            get { return Description1; }
        }

        public void SetTrimmedComments(string s)
        {
            // Passes the property name as a string, so it has to be kept in step with the Comments
            // property.
            Comments = DataHelper.Trim(typeof(STATION), "Comments", s);
        }

        /// <summary>A new local bin copied from the central bin.</summary>
        public static STATION Create(CM.STATION source)
        {
            // Create() only builds the object; nothing here saves it.
            STATION bin = Create();
            bin.CribBin = source.CribBin;
            bin.Crib = source.Crib;
            bin.BinCapacity = source.BinCapacity;
            bin.BinQuantity = source.BinQuantity;
            bin.BinType = source.BinType;
            bin.SetTrimmedComments(source.Comments);
            bin.Consignment = source.Consignment;
            bin.Item = source.Item;
            bin.OverrideDefaultQty = source.OverrideDefaultQty;
            bin.PrimaryCribBin = source.PrimaryCribBin;
            bin.StopIssue = source.StopIssue;
            bin.StorageSpace = source.StorageSpace;
            bin.DateLastReceipt = source.DateLastReceipt;
            bin.UnitWeight = source.UnitWeight;
            bin.StationLotNo = source.StationLotNo;
            // The central override order point wins over the central order point, and when both
            // are null the local value is null.
            bin.EffectiveOrderPoint = source.OverrideOrderPoint ?? source.OrderPoint;
            bin.DelayedIssueInterval = source.DelayedIssueInterval;
            // The override issue price wins. Otherwise the price of the central bin's item is
            // used, or null when that item is missing.
            bin.IssuePrice = source.OverrideIssuePrice ?? (source.InventoryItem == null ? null : source.InventoryItem.Price);
            bin.AltBinDescription = source.AltBinDescription;
            return bin;
        }
    }
}
