// Stands in for the central CribMaster transaction, checkout, transfer, image, event and heartbeat tables
// (ValviVik.CribMaster.Data): TRANS, TRANSDETAIL, CHECKOUT, TRANSFERS, TRANSFERREQUEST, WO, BINARYIMAGE, IMAGES,
// CAMERA, EVENTLOG, EVENTS and NETSTATX on the "Base" store.
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using Csla.Validation;
using Csla.WORMapper;
using ValviVik.CribMaster.Util;

namespace ValviVik.CribMaster.Data
{
    public enum RFIDTransType
    {
        Issue = 0,
        Return = 1,
        RtnUnusable = 3,
        FOD = 4,
        In = 5,
        StockRequest = 6
    }

    public enum EventLogTypes
    {
        Normal = 0,
        Message = 1,
        ATR = 2,
        ItemManagement = 3
    }

    public class TRANS : WORMapperBusinessBase<TRANS>
    {
        [Key]
        public int TransNumber { get; set; }
        public DateTime? TransDate { get; set; }
        public string TypeDescription { get; set; }
        public int? Crib { get; set; }
        public string CribBin { get; set; }
        public string Item { get; set; }
        public string SerialID { get; set; }
        public int? Quantity { get; set; }
        public string IssuedTo { get; set; }
        public string EmployeeID { get; set; }
        public string TransReasonCode { get; set; }
        public int? LotNo { get; set; }
        public int? WONo { get; set; }
        public string User1 { get; set; }
        public string User2 { get; set; }
        public string User3 { get; set; }
        public string User4 { get; set; }
        public string User5 { get; set; }
        public string User6 { get; set; }

        /// <summary>Reads the database server's clock, so that DateTimeHelper.Now gives server time.</summary>
        public static void InitDatabaseTimeSettings()
        {
            DateTime local = DateTime.Now;
            List<object[]> rows = SQLDataListParams.Execute("SELECT strftime('%Y-%m-%d %H:%M:%S', 'now', 'localtime')");
            DateTime server = DateTime.ParseExact((string)rows[0][0], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            DateTimeHelper.DatabaseOffset = TimeSpan.FromSeconds(Math.Round((server - local).TotalSeconds));
        }
    }

    public class TRANSDETAIL : WORMapperBusinessBase<TRANSDETAIL>
    {
        [Key]
        public int Id { get; set; }
        public int TransNo { get; set; }
        public string TransDetailEmployeeID { get; set; }
        public DateTime? TransDetailDate { get; set; }
        public string TransComment { get; set; }
        public string ConfirmationNumber { get; set; }
    }

    /// <summary>An item out: Quantity of Item from CribBin issued to Employee.</summary>
    public class CHECKOUT : WORMapperBusinessBase<CHECKOUT>
    {
        [Key]
        public int Id { get; set; }
        public string CribBin { get; set; }
        public string Item { get; set; }
        public string SerialID { get; set; }
        public string Employee { get; set; }
        public int? Quantity { get; set; }
        public DateTime? DateIssued { get; set; }
        public DateTime? DateDue { get; set; }
        public int? LotNo { get; set; }
        public bool IsTrackUsage { get; set; }
        public string User1 { get; set; }
        public string User2 { get; set; }
        public string User3 { get; set; }
        public string User4 { get; set; }
        public string User5 { get; set; }
        public string User6 { get; set; }

        public string Description1
        {
            get { return INVENTRY.GetField<string>("DESCRIPTION1", Item); }
        }

        public string Description2
        {
            get { return INVENTRY.GetField<string>("DESCRIPTION2", Item); }
        }

        public byte? ItemType
        {
            get { return INVENTRY.GetField<byte?>("ITEMTYPE", Item); }
        }

        public byte? Serialized
        {
            get { return INVENTRY.GetField<byte?>("SERIALIZED", Item); }
        }

        public string EmployeeName
        {
            get { return EMPLOYEE.GetField<string>("NAME", Employee); }
        }

        public STATION Station
        {
            get { return STATION.Get(CribBin); }
        }
    }

    /// <summary>A transfer of a serial between cribs; TransferStatus 1 = open.</summary>
    public class Transfers : WORMapperBusinessBase<Transfers>
    {
        [Key]
        public int Id { get; set; }
        public string SerialID { get; set; }
        public int TransferStatus { get; set; }
        public int? CribFrom { get; set; }
        public string CribBinFrom { get; set; }
        public int? CribTo { get; set; }
        public string CribBinTo { get; set; }
        public int? Quantity { get; set; }
        public DateTime? TransferDate { get; set; }
    }

    /// <summary>A requested transfer of a serial to crib CribTo, waiting to be carried out.</summary>
    public class TransferRequest : WORMapperBusinessBase<TransferRequest>
    {
        [Key]
        public int Id { get; set; }
        public string SerialID { get; set; }
        public int CribTo { get; set; }
        public string CribBinTo { get; set; }
        public int Quantity { get; set; }
        public int TsfQuantity { get; set; }
    }

    public class TransferRequestList : List<TransferRequest>
    {
        public static TransferRequestList GetList(string where, string sort, params object[] args)
        {
            TransferRequestList list = new TransferRequestList();
            list.AddRange(TransferRequest.GetEditableRootList(where, sort, args));
            return list;
        }
    }

    public class WO : WORMapperBusinessBase<WO>
    {
        [Key]
        public int WONo { get; set; }
        public string Description { get; set; }
    }

    public class BinaryImage : WORMapperBusinessBase<BinaryImage>
    {
        public enum ImageSourceTypes
        {
            Camera = 10
        }

        [Key]
        public int BinaryImageNo { get; set; }
        public DateTime? DateCreated { get; set; }
        public string EmployeeID { get; set; }
        public string FileExt { get; set; }
        public string FileName { get; set; }
        public byte[] ImageData { get; set; }
        public int? ImageDataCRC { get; set; }
        public string ImageDescription { get; set; }
        public int? ImageSize { get; set; }
        public int? ImageSourceType { get; set; }
        public int? RetentionType { get; set; }
    }

    public class IMAGES : WORMapperBusinessBase<IMAGES>
    {
        [Key]
        public int Id { get; set; }
        public string CameraID { get; set; }
        public DateTime? CaptureDate { get; set; }
        public string FileName { get; set; }
        public int Sequence { get; set; }
    }

    public class CAMERA : WORMapperBusinessBase<CAMERA>
    {
        [Key]
        public string CameraID { get; set; }
        public int Crib { get; set; }
        public string ImageURL { get; set; }
        public string UserName { get; set; }
        public string CameraPassword { get; set; }
    }

    public class EventLog : WORMapperBusinessBase<EventLog>
    {
        /// <summary>Names of the properties, as the broken rules name them.</summary>
        public enum Properties
        {
            EventLogUserID
        }

        /// <summary>Names of the validation rules.</summary>
        public new enum ValidationRules
        {
            ForeignKeyExists
        }

        [Key]
        public int EventLogNo { get; set; }
        public DateTime? EventLogDate { get; set; }
        public int? EventLogType { get; set; }
        public string EventLogMessage { get; set; }
        public string EventLogAction { get; set; }
        public string EventLogKey { get; set; }
        public string EventLogUserID { get; set; }

        public static EventLog Create(string msgFormat, EventLogTypes type, string action, string key, object[] msgFormatParams)
        {
            EventLog log = Create();
            log.EventLogDate = DateTimeHelper.Now;
            log.EventLogType = (int)type;
            log.EventLogMessage = msgFormatParams == null || msgFormatParams.Length == 0 ? msgFormat : string.Format(msgFormat, msgFormatParams);
            log.EventLogAction = action;
            log.EventLogKey = key;
            return log;
        }

        protected override void AddBusinessRules()
        {
            base.AddBusinessRules();
            base.ValidationRules.AddRule<EventLog>(ForeignKeyExists, Properties.EventLogUserID.ToString());
        }

        /// <summary>A user id must name an employee.</summary>
        private static bool ForeignKeyExists(EventLog target, RuleArgs e)
        {
            if (string.IsNullOrEmpty(target.EventLogUserID) || EMPLOYEE.Exists(target.EventLogUserID)) return true;
            e.Description = string.Format("Employee {0} does not exist.", target.EventLogUserID);
            return false;
        }
    }

    public class Events : WORMapperBusinessBase<Events>
    {
        [Key]
        public int Id { get; set; }
        public int EventType { get; set; }
        public DateTime EventDate { get; set; }
        public string CribBin { get; set; }
        public string ItemNumber { get; set; }
        public string Description { get; set; }
        public string BonusKey { get; set; }
    }

    /// <summary>The devices' heartbeat: one row per station (crib) with its last check-in.</summary>
    public class NetStatX : WORMapperBusinessBase<NetStatX>
    {
        public enum FrequencyType
        {
            AfterScan = 1,
            EveryXMinute = 2
        }

        public class CheckInObject
        {
            public CheckInObject(int crib, int checkInCrib, string status)
            {
                Crib = crib;
                CheckInCrib = checkInCrib;
                Status = status;
            }

            public int Crib { get; private set; }
            public int CheckInCrib { get; private set; }
            public string Status { get; private set; }
            public DateTime? LastSyncDate { get; set; }
            public string MachineData { get; set; }
        }

        [Key]
        public int Id { get; set; }
        public int StationNumber { get; set; }
        public int? CheckInCrib { get; set; }
        public string Status { get; set; }
        public DateTime? LogTime { get; set; }
        public DateTime? LastSyncDate { get; set; }
        public string MachineData { get; set; }

        public static void CheckIn(List<CheckInObject> statuses)
        {
            foreach (CheckInObject checkIn in statuses)
            {
                NetStatX row = GetFirst("STATIONNUMBER = {0}", "", checkIn.Crib);
                if (row == null)
                {
                    row = Create();
                    row.StationNumber = checkIn.Crib;
                }
                row.CheckInCrib = checkIn.CheckInCrib;
                row.Status = checkIn.Status;
                row.LogTime = DateTimeHelper.Now;
                row.LastSyncDate = checkIn.LastSyncDate;
                row.MachineData = checkIn.MachineData;
                row.Save();
            }
        }

        public static FrequencyType GetFrequencyType()
        {
            return (FrequencyType)Util.GlobalSettingsCache.Get("NetStat", "FrequencyType", 0);
        }

        public static int GetFrequencyInterval()
        {
            return Util.GlobalSettingsCache.Get("NetStat", "FrequencyInterval", 10);
        }
    }
}
