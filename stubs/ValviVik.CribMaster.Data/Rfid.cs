// Stands in for the central CribMaster RFID and serial tables (ValviVik.CribMaster.Data): RFID, ITEMSERIAL, GAUGE,
// INVENTRYGAUGE and the view VRFIDSTATUS on the "Base" store, with their status enums.
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Csla.WORMapper;

namespace ValviVik.CribMaster.Data
{
    /// <summary>RFID.STATUS: 1 = in (available at its last crib), 2 = out.</summary>
    public enum RFIDStatus : short
    {
        RFIDAvailable = 1
    }

    /// <summary>ITEMSERIAL.STATUS of a gauge or serialized item.</summary>
    public enum GaugeStatuses
    {
        NotAGhostGauge = 0,
        Available = 1,
        /// <summary>Issued (ItemSerial.SerialStatus.Out): listed so that the items-out list, which walks every status, shows it.</summary>
        CheckedOut = 2,
        InRepair = 3,
        InCalibration = 4,
        Scrapped = 5,
        Inactive = 6,
        Offsite = 7,
        Lost = 8,
        OutOfService = 9,
        InAssembly = 10,
        Unusable = 11,
        AssemblyCheckOut = 12,
        HomeCribIn = 13,
        HomeCribOut = 14,
        TransferInProgress = 15
    }

    public enum ItemSerialStatus
    {
        CheckedIn = 1
    }

    public enum CertIntervalType
    {
        Days = 1
    }

    public class RFID : WORMapperBusinessBase<RFID>
    {
        public enum TagTypes
        {
            Unknown,
            MyTag,
            Crib,
            Serial,
            Item,
            Operator
        }

        [Key]
        public int RFIDNo { get; set; }
        /// <summary>The tag number: column RFID (the class name keeps the property from being called RFID).</summary>
        public string Rfid { get; set; }
        public string CribBin { get; set; }
        public string ItemNumber { get; set; }
        public string SerialID { get; set; }
        public string EmployeeID { get; set; }
        public int? LotNo { get; set; }
        public short? Status { get; set; }
        public int? LastCrib { get; set; }
        public string LastEmployee { get; set; }
        public DateTime? LastTransaction { get; set; }
        public string LastSeenDevice { get; set; }
        public string Notation { get; set; }

        [NotMapped]
        public string RFIDMember
        {
            get { return Rfid; }
            set { Rfid = value; }
        }

        public void ClearAssignment()
        {
            CribBin = null;
            ItemNumber = null;
            SerialID = null;
            EmployeeID = null;
            LotNo = null;
        }

        /// <summary>The item the tag stands for: assigned directly, through its bin or through its serial.</summary>
        public string GetEffectiveItemNumber()
        {
            if (!string.IsNullOrEmpty(ItemNumber)) return ItemNumber;
            if (!string.IsNullOrEmpty(CribBin)) return STATION.GetField<string>("ITEM", CribBin);
            if (!string.IsNullOrEmpty(SerialID)) return ItemSerial.GetField<string>("ITEMNUMBER", SerialID);
            return null;
        }

        /// <summary>Marks the tag as in (returned) at the place it was last seen.</summary>
        public static void CheckIntoLastSeen(int rfidNo, string device, string notation, int crib)
        {
            RFID rfid = Get(rfidNo);
            if (rfid == null) return;
            rfid.Status = (short)RFIDStatus.RFIDAvailable;
            rfid.LastCrib = crib;
            rfid.LastSeenDevice = device;
            rfid.Notation = notation;
            rfid.LastTransaction = CribMaster.Util.DateTimeHelper.Now;
            rfid.Save();
        }
    }

    public class ItemSerial : WORMapperBusinessBase<ItemSerial>
    {
        public enum SerialStatus
        {
            In = 1,
            Out = 2
        }

        /// <summary>Changes the serial's status; the change is stored by the serial's Save().</summary>
        public class StatusSetter
        {
            private readonly ItemSerial _serial;

            internal StatusSetter(ItemSerial serial)
            {
                _serial = serial;
            }

            public GaugeStatuses Status
            {
                get { return (GaugeStatuses)_serial.Status.GetValueOrDefault(); }
                set
                {
                    _serial.Status = (int)value;
                    _serial.StatusDate = CribMaster.Util.DateTimeHelper.Now;
                }
            }
        }

        [Key]
        public string SerialID { get; set; }
        public string ItemNumber { get; set; }
        public string CribBin { get; set; }
        public string SerialNumber { get; set; }
        public int? Status { get; set; }
        public string Comments { get; set; }
        public DateTime? StatusDate { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public DateTime? DateLastCount { get; set; }
        public string SerialIDEmployee { get; set; }
        public string AltScanCode { get; set; }
        public DateTime? DateLastIssue { get; set; }
        public int? HomeCrib { get; set; }
        public string ParentID { get; set; }
        public byte? AssemblyStatus { get; set; }

        public Gauge Gauge
        {
            get { return Gauge.Get(SerialID); }
        }

        public StatusSetter GetStatusSetter()
        {
            return new StatusSetter(this);
        }

        public static bool AllowIssueInactiveGauge()
        {
            return Util.GlobalSettingsCache.Get("Options", "AllowIssueInactiveGauge", false);
        }
    }

    /// <summary>Calibration data of a serial (its columns must not repeat ITEMSERIAL's: the downloader joins both unqualified).</summary>
    public class Gauge : WORMapperBusinessBase<Gauge>
    {
        [Key]
        public string SerialID { get; set; }
        public DateTime? NextCertifyDate { get; set; }

        public InventryGauge InventryGauge
        {
            get { return InventryGauge.Get(ItemSerial.GetField<string>("ITEMNUMBER", SerialID)); }
        }
    }

    /// <summary>The gauge definition of an item: how its certification interval is counted.</summary>
    public class InventryGauge : WORMapperBusinessBase<InventryGauge>
    {
        [Key]
        public string ItemNumber { get; set; }
        public int? CalibrationIntervalType { get; set; }
        public int? CertifyIntervalType { get; set; }
    }

    /// <summary>
    /// The server's view of every tag with its assignment (CentralSchema creates the view on the "Base" store).
    /// </summary>
    public class VRFIDSTATUS : WORMapperBusinessBase<VRFIDSTATUS>
    {
        protected VRFIDSTATUS()
        {
            CentralSchema.Ensure();
        }

        public string RFID { get; set; }
        [Key]
        public int RFIDNO { get; set; }
        public short? STATUS { get; set; }
        public int? LASTCRIB { get; set; }
        public int? CRIB { get; set; }
        public int? HOMECRIB { get; set; }
        public string CRIBBIN { get; set; }
        public string SERIALID { get; set; }
        public int? SERIALSTATUS { get; set; }
        public string SERIALIDCRIBBIN { get; set; }
        public string ITEMNUMBER { get; set; }
        public string LASTEMPLOYEE { get; set; }
        public string EMPLOYEEID { get; set; }
        public DateTime? LASTTRANSACTION { get; set; }
        public string LASTEMPLOYEENAME { get; set; }
        public string DESCRIPTION1 { get; set; }
        public string DESCRIPTION2 { get; set; }

        public static new VRFIDSTATUS GetFirst(string where, string sort, params object[] args)
        {
            CentralSchema.Ensure();
            return WORMapperBusinessBase<VRFIDSTATUS>.GetFirst(where, sort, args);
        }

        public static new WORMapperReadOnlyListBase<VRFIDSTATUS> GetReadOnlyList(string where, string sort, params object[] args)
        {
            CentralSchema.Ensure();
            return WORMapperBusinessBase<VRFIDSTATUS>.GetReadOnlyList(where, sort, args);
        }

        /// <summary>The local RFIDStatus number for the tag: its server status (1 in, 2 out).</summary>
        public int BestGuessRFIDStatus()
        {
            return STATUS ?? (short)RFIDStatus.RFIDAvailable;
        }

        public override string ToString()
        {
            return string.Format("{0} ({1})", RFID, CRIBBIN ?? SERIALID ?? ITEMNUMBER ?? EMPLOYEEID);
        }
    }
}
