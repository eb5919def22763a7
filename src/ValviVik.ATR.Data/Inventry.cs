/*
 * Holds the kiosk's local copy of a central item and builds it from that item. Create copies the
 * central fields and passes the text fields through the SetTrimmed setters so they fit their local
 * columns. It then reads the alternate description and the four alternate-language texts from
 * central custom fields named by the caller. Quantity and IsKitItem are computed on every read,
 * and Lookup lets bins and serials keep one loaded item while their item number stays the same.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Csla.WORMapper;
using CM = ValviVik.CribMaster.Data;

namespace ValviVik.ATR.Data
{
    /// <summary>
    /// An item of the kiosk (local table INVENTRY), downloaded from the central INVENTRY table.
    /// </summary>
    public class Inventry : WORMapperBusinessBase<Inventry>, IPrimaryDescription
    {
        [Key]
        public string ItemNumber { get; set; }
        [StringLength(100)]
        public string Description1 { get; set; }
        [StringLength(100)]
        public string Description2 { get; set; }
        [StringLength(255)]
        public string Comments { get; set; }
        public string AccessCode { get; set; }
        public string ItemClass { get; set; }
        public string ItemClassDesc { get; set; }
        public string ReworkedItemNumber { get; set; }
        public string MfrNumber { get; set; }
        public string Manufacturer { get; set; }
        public string UPCCode { get; set; }
        public string IssueUnitOfMeasure { get; set; }
        [StringLength(100)]
        public string AltDescription { get; set; }
        [StringLength(100)]
        public string AltLanguage1 { get; set; }
        [StringLength(100)]
        public string AltLanguage2 { get; set; }
        [StringLength(100)]
        public string AltLanguage3 { get; set; }
        [StringLength(100)]
        public string AltLanguage4 { get; set; }
        public int? DefaultQty { get; set; }
        public int? DelayedIssueInterval { get; set; }
        public byte? ItemFODControl { get; set; }
        public byte? ItemType { get; set; }
        public byte? Serialized { get; set; }
        public byte? UseCheckList { get; set; }
        public bool? TrackLotNumber { get; set; }

        /// <summary>The quantity available in the local bins of the item.</summary>
        public int? Quantity
        {
            get
            {
                int total = 0;
                // Queries the local bins on every read, and a bin with no quantity counts as 0:
                // bins holding 5, null and 3 give 8, and an item with no bins gives 0 rather than
                // null.
                foreach (STATION bin in STATION.GetReadOnlyList("ITEM = {0}", "", ItemNumber))
                {
                    total += bin.BinQuantity ?? 0;
                }
                return total;
            }
        }

        public bool IsKitItem
        {
            get { return GetItemType() == CM.ItemTypes.Kit; }
        }

        public string PrimaryDescription
        {
            get { return Description1; }
        }

        public CM.ItemTypes GetItemType()
        {
            // A missing ItemType is read as the item type numbered 0 instead of failing.
            return (CM.ItemTypes)(ItemType ?? 0);
        }

        public void SetTrimmedComment(string s)
        {
            // Each SetTrimmed setter passes its property's name as a string for DataHelper.Trim to
            // look up on Inventry, so renaming one of these properties means changing that string
            // too.
            Comments = TrimToFitDatabaseField(s, "Comments");
        }

        public void SetTrimmedDescription1(string s)
        {
            Description1 = TrimToFitDatabaseField(s, "Description1");
        }

        public void SetTrimmedDescription2(string s)
        {
            Description2 = TrimToFitDatabaseField(s, "Description2");
        }

        public void SetTrimmedAltDescription(string s)
        {
            AltDescription = TrimToFitDatabaseField(s, "AltDescription");
        }

        public void SetTrimmedItemClassDesc(string s)
        {
            ItemClassDesc = TrimToFitDatabaseField(s, "ItemClassDesc");
        }

        public void SetTrimmedManufacturer(string s)
        {
            Manufacturer = TrimToFitDatabaseField(s, "Manufacturer");
        }

        /// <summary>The value cut to the size of the column of the property.</summary>
        public static string TrimToFitDatabaseField(string value, string propertyName)
        {
            return DataHelper.Trim(typeof(Inventry), propertyName, value);
        }

        /// <summary>
        /// Stores in AltLanguage{langIndex} the custom field of the central item that altLangs names for that index, or
        /// clears it when no field is named.
        /// </summary>
        public static void SetAltLangField(Inventry target, CM.INVENTRY source, int langIndex, Dictionary<int, string> altLangs)
        {
            // value stays null when altLangs is null, has no entry for langIndex, or names an
            // empty field, and that null is what gets stored.
            string value = null;
            string field;
            if (altLangs != null && altLangs.TryGetValue(langIndex, out field) && !string.IsNullOrEmpty(field))
            {
                value = new CM.Util.CustomField(field, source).Value;
            }
            string propertyName = "AltLanguage" + langIndex;
            // The property is found by name, so langIndex has to form an existing property, 1 to
            // 4; for example 3 writes AltLanguage3, trimmed to that column. An error from reading
            // the custom field is not caught here and passes to the caller.
            typeof(Inventry).GetProperty(propertyName).SetValue(target, TrimToFitDatabaseField(value, propertyName), null);
        }

        /// <summary>The local item of that number, reusing <paramref name="cached"/> while it is that item; null for none.</summary>
        internal static Inventry Lookup(ref Inventry cached, string itemNumber)
        {
            // An empty item number returns null and leaves cached as it was.
            if (string.IsNullOrEmpty(itemNumber))
            {
                return null;
            }
            // Item numbers are compared ignoring case, so a cached ABC-1 is reused for abc-1. Any
            // other number reloads from the local table, and cached takes whatever Get returns.
            if (cached == null || !string.Equals(cached.ItemNumber, itemNumber, StringComparison.OrdinalIgnoreCase))
            {
                cached = Get(itemNumber);
            }
            return cached;
        }

        /// <summary>A new local item copied from the central item.</summary>
        public static Inventry Create(CM.INVENTRY source, string altDescField, Dictionary<int, string> altLangs)
        {
            // Create() builds an empty object that the lines below fill; nothing here saves it.
            Inventry item = Create();
            item.ItemNumber = source.ItemNumber;
            item.SetTrimmedComment(source.Comments);
            item.DefaultQty = source.DefaultQty;
            item.SetTrimmedDescription1(source.Description1);
            item.SetTrimmedDescription2(source.Description2);
            item.ItemFODControl = source.ItemFODControl;
            item.ItemType = source.ItemType;
            item.Serialized = source.Serialized;
            item.AccessCode = source.AccessCode;
            item.ItemClass = source.ItemClass;
            item.ReworkedItemNumber = source.ReworkedItemNumber;
            item.TrackLotNumber = source.TrackLotNumber;
            item.MfrNumber = source.MfrNumber;
            item.SetTrimmedManufacturer(source.Manufacturer);
            item.UPCCode = source.UPCCode;
            item.IssueUnitOfMeasure = source.IssueUnitOfMeasure;
            // A null or false UseChecklist on the central item is stored as 0 and true as 1, so
            // the local value is not null after this line.
            item.UseCheckList = (byte?)(source.UseChecklist == true ? 1 : 0);
            item.DelayedIssueInterval = source.DelayedIssueInterval;
            // The alternate description is read only when a custom field is named. A failure
            // reading it is logged and leaves AltDescription unset, and the item is still created.
            if (!string.IsNullOrEmpty(altDescField))
            {
                try
                {
                    item.SetTrimmedAltDescription(new CM.Util.CustomField(altDescField, source).Value);
                }
                catch (Exception ex)
                {
                    Logger.Log(string.Format("Custom field {0} of item {1} could not be read: {2}", altDescField, source.ItemNumber, ex.Message));
                }
            }
            for (int i = 1; i <= 4; i++)
            {
                SetAltLangField(item, source, i, altLangs);
            }
            return item;
        }
    }
}
