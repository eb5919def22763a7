using System;
using System.ComponentModel.DataAnnotations;
using Csla.WORMapper;
using CM = ValviVik.CribMaster.Data;

namespace ValviVik.ATR.Data
{
    /// <summary>
    /// An item out (local table CHECKOUT), downloaded from the central CHECKOUT table or written by an offline issue,
    /// so that returns work offline.
    /// </summary>
    public class CHECKOUT : WORMapperBusinessBase<CHECKOUT>
    {
        private Inventry _item;

        /// <summary>The checkout number; null while the row is not stored.</summary>
        [Key]
        public int? Id { get; set; }
        public string CribBin { get; set; }
        public string Item { get; set; }
        public string SerialID { get; set; }
        /// <summary>The id of the employee who has the item.</summary>
        public string Employee { get; set; }
        public string User1 { get; set; }
        public string User2 { get; set; }
        public string User3 { get; set; }
        public string User4 { get; set; }
        public string User5 { get; set; }
        public string User6 { get; set; }
        public short? Quantity { get; set; }
        public DateTime? DateIssued { get; set; }
        public DateTime? DateDue { get; set; }
        public int? ATRLiteTransId { get; set; }

        public int CheckOutNo
        {
            get { return Id ?? 0; }
        }

        public Inventry InventryObject
        {
            get { return Inventry.Lookup(ref _item, Item); }
        }

        public static CHECKOUT Create(CM.CHECKOUT source)
        {
            CHECKOUT checkout = Create();
            checkout.Id = source.Id;
            MatchInfo(checkout, source);
            return checkout;
        }

        public static void MatchInfo(CHECKOUT target, CM.CHECKOUT source)
        {
            target.CribBin = source.CribBin;
            target.Item = source.Item;
            target.SerialID = source.SerialID;
            target.Employee = source.Employee;
            target.User1 = source.User1;
            target.User2 = source.User2;
            target.User3 = source.User3;
            target.User4 = source.User4;
            target.User5 = source.User5;
            target.User6 = source.User6;
            target.Quantity = (short?)source.Quantity;
            target.DateIssued = source.DateIssued;
            target.DateDue = source.DateDue;
        }
    }
}
