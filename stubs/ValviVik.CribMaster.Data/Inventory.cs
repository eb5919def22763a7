// Stands in for the central CribMaster item and bin tables (ValviVik.CribMaster.Data): INVENTRY, STATION, ITEMCLASS,
// KIT, LOTNUMBER and ITEMINVENTORY on the "Base" store, and the older item/serial number objects.
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Csla.WORMapper;
using ValviVik.CribMaster.BOL.Util;

namespace ValviVik.CribMaster.Data
{
    public enum ItemTypes
    {
        Expendable = 0,
        Unused = 1,
        Kit = 2,
        Container = 3
    }

    public class INVENTRY : WORMapperBusinessBase<INVENTRY>, IAcceptRfidAssignment
    {
        [Key]
        public string ItemNumber { get; set; }
        public string Description1 { get; set; }
        public string Description2 { get; set; }
        public int? DefaultQty { get; set; }
        public byte? ItemType { get; set; }
        public byte? Serialized { get; set; }
        public byte? ItemFODControl { get; set; }
        public string Comments { get; set; }
        public bool TrackLotNumber { get; set; }
        public string AccessCode { get; set; }
        public string ItemClass { get; set; }
        public string ReworkedItemNumber { get; set; }
        public string MfrNumber { get; set; }
        public string Manufacturer { get; set; }
        public decimal? Price { get; set; }
        public string UPCCode { get; set; }
        public string IssueUnitOfMeasure { get; set; }
        public bool? UseChecklist { get; set; }
        public int? DelayedIssueInterval { get; set; }
        public byte? InactiveItem { get; set; }

        public ItemTypes GetItemType()
        {
            return (ItemTypes)ItemType.GetValueOrDefault();
        }

        public bool IsItemType(ItemTypes type)
        {
            return GetItemType() == type;
        }

        public override string ToString()
        {
            return ItemNumber;
        }
    }

    public class STATION : WORMapperBusinessBase<STATION>, IAcceptRfidAssignment
    {
        [Key]
        public string CribBin { get; set; }
        public int Crib { get; set; }
        public string Item { get; set; }
        public string PrimaryCribBin { get; set; }
        public string Comments { get; set; }
        public int? BinQuantity { get; set; }
        public int? BinCapacity { get; set; }
        public byte? BinType { get; set; }
        public int? Consignment { get; set; }
        public int? OverrideDefaultQty { get; set; }
        public bool? StopIssue { get; set; }
        public short? StorageSpace { get; set; }
        public DateTime? DateLastReceipt { get; set; }
        public decimal? UnitWeight { get; set; }
        public int? StationLotNo { get; set; }
        public int? OrderPoint { get; set; }
        public int? OverrideOrderPoint { get; set; }
        public decimal? OverrideIssuePrice { get; set; }
        public int? DelayedIssueInterval { get; set; }
        public string AltBinDescription { get; set; }
        /// <summary>The bin's plant quantity.</summary>
        public int? Quantity { get; set; }

        /// <summary>The pending bin count change that Save() applies (set by the bin quantity changer).</summary>
        [NotMapped]
        public ValviVik.CribMaster.BOL.BinQuantityChanger BinQuantityChanger { get; set; }

        public INVENTRY InventoryItem
        {
            get { return string.IsNullOrEmpty(Item) ? null : INVENTRY.Get(Item); }
        }

        public byte? ItemType
        {
            get
            {
                INVENTRY item = InventoryItem;
                return item == null ? null : item.ItemType;
            }
        }

        public bool IsTrackLotNumber
        {
            get
            {
                INVENTRY item = InventoryItem;
                return item != null && item.TrackLotNumber;
            }
        }

        public int EffectiveDefaultQty
        {
            get
            {
                if (OverrideDefaultQty.HasValue) return OverrideDefaultQty.Value;
                INVENTRY item = InventoryItem;
                return item == null ? 1 : item.DefaultQty.GetValueOrDefault(1);
            }
        }

        public IEnumerable<ItemSerial> SerialIDCollection
        {
            get { return ItemSerial.GetReadOnlyList("CRIBBIN = {0}", "SERIALID", CribBin); }
        }

        public static int CribOf(string cribBin)
        {
            return GetField<int>("CRIB", cribBin);
        }

        /// <summary>Applies the pending bin count change (TRANS row, new quantity and lot), then stores the bin.</summary>
        public override STATION Save()
        {
            if (BinQuantityChanger != null)
            {
                BinQuantityChanger.Apply(this);
                BinQuantityChanger = null;
            }
            return base.Save();
        }

        public override string ToString()
        {
            return CribBin;
        }
    }

    public class ITEMCLASS : WORMapperBusinessBase<ITEMCLASS>
    {
        [Key]
        public string ItemClass { get; set; }
        public string ItemClassDescription { get; set; }
        public byte? ItemRestrictionOption { get; set; }
    }

    /// <summary>Kit bill of material: one line per component ItemNumber of kit KitNumber.</summary>
    public class KIT : WORMapperBusinessBase<KIT>
    {
        [Key]
        public int Id { get; set; }
        public string KitNumber { get; set; }
        public string ItemNumber { get; set; }
        public string Description1 { get; set; }
        public int? Quantity { get; set; }

        public bool IsSerialized
        {
            get { return INVENTRY.GetField<byte?>("SERIALIZED", ItemNumber) == 1; }
        }
    }

    public class LotNumber : WORMapperBusinessBase<LotNumber>
    {
        [Key]
        public int LotNo { get; set; }
        /// <summary>The lot's number text: column LOTNUMBER (the class name keeps the property from being called LotNumber).</summary>
        public string Lotnumber { get; set; }
        public string LotItemNumber { get; set; }
        public DateTime? LotExpirationDate { get; set; }
        public bool? LotInactive { get; set; }

        [NotMapped]
        public string LotNumberMember
        {
            get { return Lotnumber; }
            set { Lotnumber = value; }
        }
    }

    /// <summary>Quantities per item and crib.</summary>
    public class ItemInventory : WORMapperBusinessBase<ItemInventory>
    {
        [Key]
        public int Id { get; set; }
        public string ItemNumber { get; set; }
        public int Crib { get; set; }
        public int? Quantity { get; set; }
    }

    /// <summary>An item with the number of its serials (read from INVENTRY and ITEMSERIAL).</summary>
    public class ItemNumber
    {
        public string ItemNo { get; private set; }
        public int SerialNo { get; private set; }

        public static IEnumerable<ItemNumber> GetList()
        {
            return INVENTRY.GetReadOnlyList("", "ITEMNUMBER")
                .Select(i => new ItemNumber { ItemNo = i.ItemNumber, SerialNo = ItemSerial.Count("ITEMNUMBER = {0}", i.ItemNumber) })
                .ToList();
        }
    }

    /// <summary>A serial of an item (read from ITEMSERIAL).</summary>
    public class SerialNumber
    {
        public string SerialNo { get; private set; }

        public static IList<SerialNumber> GetListByItem(string itemNumber)
        {
            return ItemSerial.GetReadOnlyList("ITEMNUMBER = {0}", "SERIALID", itemNumber)
                .Select(s => new SerialNumber { SerialNo = s.SerialID })
                .ToList();
        }
    }

    /// <summary>One individual serial carried by a transaction.</summary>
    public class IndivItemSerial
    {
        public string SerialNumber { get; set; }

        public static IndivItemSerial NewIndivItemSerial()
        {
            return new IndivItemSerial();
        }
    }
}
