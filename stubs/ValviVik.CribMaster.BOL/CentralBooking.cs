// Stands in for the CribMaster server's transaction posting (ValviVik.CribMaster.BOL): books an issue, return or fill
// into the central tables (TRANS row, bin quantity, checkout and serial status) on the "Base" store.
using System;
using ValviVik.CribMaster.Data;
using ValviVik.CribMaster.Util;

namespace ValviVik.CribMaster.BOL
{
    internal static class CentralBooking
    {
        internal class Booking
        {
            public string TypeDescription;
            public string CribBin;
            public string Item;
            public string SerialID;
            public int Quantity;
            public DateTime? TransDate;
            public string EmployeeID;
            public string IssuedTo;
            public string TransReasonCode;
            public int? LotNo;
            public int? WONo;
            public string User1, User2, User3, User4, User5, User6;
            /// <summary>Change of the bin quantity in items (negative for an issue).</summary>
            public int BinChange;
            /// <summary>New ITEMSERIAL.STATUS of the serial, if any.</summary>
            public int? SerialStatus;
        }

        /// <summary>Writes the TRANS row and applies the booking to STATION, CHECKOUT and ITEMSERIAL; returns the TRANS number.</summary>
        internal static int Book(Booking b)
        {
            STATION station = string.IsNullOrEmpty(b.CribBin) ? null : STATION.Get(b.CribBin);
            TRANS trans = TRANS.Create();
            trans.TransDate = b.TransDate ?? DateTimeHelper.Now;
            trans.TypeDescription = b.TypeDescription;
            trans.CribBin = b.CribBin;
            trans.Crib = station == null ? (int?)null : station.Crib;
            trans.Item = b.Item ?? (station == null ? null : station.Item);
            trans.SerialID = b.SerialID;
            trans.Quantity = b.Quantity;
            trans.EmployeeID = b.EmployeeID;
            trans.IssuedTo = b.IssuedTo ?? b.EmployeeID;
            trans.TransReasonCode = b.TransReasonCode;
            trans.LotNo = b.LotNo;
            trans.WONo = b.WONo;
            trans.User1 = b.User1;
            trans.User2 = b.User2;
            trans.User3 = b.User3;
            trans.User4 = b.User4;
            trans.User5 = b.User5;
            trans.User6 = b.User6;
            trans = trans.Save();

            if (station != null && b.BinChange != 0)
            {
                station.BinQuantity = station.BinQuantity.GetValueOrDefault() + b.BinChange;
                if (b.BinChange > 0)
                    station.DateLastReceipt = trans.TransDate;
                station.Save();
            }
            if (!string.IsNullOrEmpty(b.SerialID) && b.SerialStatus.HasValue)
            {
                ItemSerial serial = ItemSerial.Get(b.SerialID);
                if (serial != null)
                {
                    serial.Status = b.SerialStatus;
                    serial.StatusDate = trans.TransDate;
                    serial.SerialIDEmployee = b.BinChange < 0 ? trans.IssuedTo : null;
                    if (b.BinChange < 0)
                        serial.DateLastIssue = trans.TransDate;
                    serial.Save();
                }
            }
            return trans.TransNumber;
        }

        /// <summary>Records an issue of a tool (not an expendable) as a CHECKOUT row.</summary>
        internal static void CheckOut(Booking b)
        {
            string item = b.Item ?? STATION.GetField<string>("ITEM", b.CribBin);
            if (INVENTRY.GetField<byte?>("ITEMTYPE", item).GetValueOrDefault() == (byte)ItemTypes.Expendable)
                return;
            CHECKOUT checkout = CHECKOUT.Create();
            checkout.CribBin = b.CribBin;
            checkout.Item = item;
            checkout.SerialID = b.SerialID;
            checkout.Employee = b.IssuedTo ?? b.EmployeeID;
            checkout.Quantity = b.Quantity;
            checkout.DateIssued = b.TransDate ?? DateTimeHelper.Now;
            checkout.DateDue = checkout.DateIssued.Value.AddDays(GlobalDueDays);
            checkout.LotNo = b.LotNo;
            checkout.User1 = b.User1;
            checkout.User2 = b.User2;
            checkout.User3 = b.User3;
            checkout.User4 = b.User4;
            checkout.User5 = b.User5;
            checkout.User6 = b.User6;
            checkout.Save();
        }

        /// <summary>Takes a returned quantity off a checkout; the row goes when nothing is left out.</summary>
        internal static void CheckIn(CHECKOUT checkout, int quantity)
        {
            if (checkout == null)
                return;
            checkout.Quantity = checkout.Quantity.GetValueOrDefault() - quantity;
            if (checkout.Quantity <= 0)
                checkout.Delete();
            checkout.Save();
        }

        /// <summary>The open checkout a return of this bin (or serial) by this employee books against.</summary>
        internal static CHECKOUT FindCheckOut(string cribBin, string serialId, string employee)
        {
            return string.IsNullOrEmpty(serialId)
                ? CHECKOUT.GetFirst("CRIBBIN = {0} AND EMPLOYEE = {1}", "DATEISSUED", cribBin, employee)
                : CHECKOUT.GetFirst("SERIALID = {0}", "DATEISSUED", serialId);
        }

        private static int GlobalDueDays
        {
            get { return Data.Util.GlobalSettingsCache.Get("Options", "CheckoutDueDays", 7); }
        }
    }
}
