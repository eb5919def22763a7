// Stands in for the CribMaster server's managers (ValviVik.CribMaster.BOL.Managers): licence, kit bills of material,
// transfers of serials between bins and login auditing, working on the central tables of the "Base" store.
using System;
using System.Collections.Generic;
using System.Linq;
using ValviVik.CribMaster.Data;
using ValviVik.CribMaster.Data.Util;
using ValviVik.CribMaster.Util;

namespace ValviVik.CribMaster.BOL.Managers
{
    /// <summary>The licence check. This stand-in holds no licence: CheckLicensing() always refuses.</summary>
    public sealed class CMLicenseManager
    {
        private DateTime _initialized = DateTime.MinValue;

        public void Initialize()
        {
            _initialized = DateTime.Now;
        }

        public bool IsStale
        {
            get { return DateTime.Now - _initialized > TimeSpan.FromHours(1); }
        }

        public bool CheckLicensing()
        {
            return false;
        }
    }

    public class KitManager
    {
        /// <summary>The complete bill of material of a kit serial (sub-kits expanded) from the central KIT table.</summary>
        public class KitBOM
        {
            public class Component
            {
                public string KitNumber { get; set; }
                public string ItemNumber { get; set; }
                internal int Quantity { get; set; }
                public int GoodQty { get; set; }
            }

            private readonly List<Component> _components = new List<Component>();

            private ItemSerial KitSerial { get; set; }

            public IEnumerable<Component> Components
            {
                get { return _components; }
            }

            public static KitBOM GetCompleteBOM(ItemSerial kitSerial)
            {
                var bom = new KitBOM { KitSerial = kitSerial };
                bom.AddComponents(kitSerial.ItemNumber);
                return bom;
            }

            private void AddComponents(string kitNumber)
            {
                foreach (KIT line in KIT.GetReadOnlyList("KITNUMBER = {0}", "ITEMNUMBER", kitNumber))
                {
                    int quantity = line.Quantity.GetValueOrDefault(1);
                    _components.Add(new Component { KitNumber = kitNumber, ItemNumber = line.ItemNumber, Quantity = quantity, GoodQty = quantity });
                    if (INVENTRY.GetField<byte?>("ITEMTYPE", line.ItemNumber) == (byte)ItemTypes.Kit && line.ItemNumber != kitNumber)
                        AddComponents(line.ItemNumber);
                }
            }

            /// <summary>
            /// An unverified kit: each missing component is recorded as a KITSHORT transaction and the kit is requested back
            /// to its home crib for refilling.
            /// </summary>
            public void GenerateTransfers(bool verified)
            {
                if (verified)
                    return;
                string cribBin = KitSerial.CribBin;
                foreach (Component component in _components.Where(c => c.GoodQty < c.Quantity))
                {
                    CentralBooking.Book(new CentralBooking.Booking
                    {
                        TypeDescription = "KITSHORT",
                        CribBin = cribBin,
                        Item = component.ItemNumber,
                        SerialID = KitSerial.SerialID,
                        Quantity = component.Quantity - component.GoodQty
                    });
                }
                TransferRequest request = TransferRequest.Create();
                request.SerialID = KitSerial.SerialID;
                request.CribTo = KitSerial.HomeCrib ?? (string.IsNullOrEmpty(cribBin) ? 0 : STATION.CribOf(cribBin));
                request.Quantity = 1;
                request.Save();
            }
        }
    }

    internal static class SerialTransfer
    {
        /// <summary>Moves a serial to another bin: ITEMSERIAL row, a closed TRANSFERS row and a TRANSFER transaction.</summary>
        internal static void Move(string serialId, string cribBinFrom, string cribBinTo, int? cribTo, int quantity)
        {
            ItemSerial serial = ItemSerial.Get(serialId);
            if (serial == null)
                throw new InvalidOperationException(string.Format("Serial {0} does not exist.", serialId));
            cribBinFrom = cribBinFrom ?? serial.CribBin;
            if (!string.IsNullOrEmpty(cribBinTo))
                serial.CribBin = cribBinTo;
            serial.Status = (int)ItemSerial.SerialStatus.In;
            serial.StatusDate = DateTimeHelper.Now;
            serial.Save();

            Transfers transfer = Transfers.Create();
            transfer.SerialID = serialId;
            transfer.TransferStatus = 2;
            transfer.CribBinFrom = cribBinFrom;
            transfer.CribFrom = string.IsNullOrEmpty(cribBinFrom) ? (int?)null : STATION.CribOf(cribBinFrom);
            transfer.CribBinTo = serial.CribBin;
            transfer.CribTo = cribTo ?? (string.IsNullOrEmpty(serial.CribBin) ? (int?)null : STATION.CribOf(serial.CribBin));
            transfer.Quantity = quantity;
            transfer.TransferDate = DateTimeHelper.Now;
            transfer.Save();

            CentralBooking.Book(new CentralBooking.Booking
            {
                TypeDescription = "TRANSFER",
                CribBin = serial.CribBin,
                Item = serial.ItemNumber,
                SerialID = serialId,
                Quantity = quantity
            });
        }
    }

    /// <summary>Carries out transfer requests.</summary>
    public class TransferManager
    {
        private readonly List<TransferRequest> _requests = new List<TransferRequest>();

        public static TransferManager Create()
        {
            return new TransferManager();
        }

        public void AddTransfer(TransferRequest request)
        {
            _requests.Add(request);
        }

        public void Save()
        {
            foreach (TransferRequest request in _requests)
            {
                SerialTransfer.Move(request.SerialID, null, request.CribBinTo, request.CribTo, request.TsfQuantity);
                request.Delete();
                request.Save();
            }
            _requests.Clear();
        }
    }

    /// <summary>Transfers one serial to another bin at once.</summary>
    public class TransferBuilder
    {
        public static TransferBuilder Create()
        {
            return new TransferBuilder();
        }

        public string SerialId { get; set; }
        public string CribBinFrom { get; set; }
        public string CribBinTo { get; set; }

        public void TransferNow()
        {
            SerialTransfer.Move(SerialId, CribBinFrom, CribBinTo, null, 1);
        }
    }

    public enum LoginType
    {
        Login
    }

    /// <summary>Login auditing into the central EVENTLOG table (central setting Options/LoginAuditing).</summary>
    public class LoginManager
    {
        public static bool IsLoginAuditingEnabled
        {
            get { return GlobalSettingsCache.Get("Options", "LoginAuditing", false); }
        }

        public void LogEvent(LoginType type, string employeeId, DateTime? loginDate)
        {
            EventLog log = EventLog.Create("{0} of employee {1}", EventLogTypes.Normal, type.ToString(), employeeId, new object[] { type, employeeId });
            log.EventLogDate = loginDate ?? DateTimeHelper.Now;
            log.EventLogUserID = EMPLOYEE.Exists(employeeId ?? string.Empty) ? employeeId : null;
            log.Save();
        }
    }
}
