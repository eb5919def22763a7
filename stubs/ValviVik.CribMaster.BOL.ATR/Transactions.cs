// Stands in for the CribMaster server's upload objects for kiosk transactions (ValviVik.CribMaster.BOL.ATR): a set of
// ATR or RFID transactions whose Save() books each one into the central tables (TRANS rows) of the "Base" store.
using System;
using System.Collections.Generic;
using System.Linq;
using Csla.Validation;
using ValviVik.CribMaster.Data;
using ValviVik.CribMaster.Data.Util;
using ValviVik.CribMaster.Util;

namespace ValviVik.CribMaster.BOL.ATR
{
    /// <summary>
    /// The kiosk's transaction codes (the local ATRLITETRANS.MODE, shared with RFIDTransType): 0 issue, 1 return,
    /// 3 unusable (damaged) return; the other ATR return kinds from 10 on; 20 a bulk issue (the bin down to its order point).
    /// </summary>
    public enum ATRTransType
    {
        Issued = 0,
        Return = 1,
        Fill = 2,
        ATRDMG = 3,
        ATRRTN = 10,
        ATRSCP = 11,
        ATRREP = 12,
        ATRREPR = 13,
        ATRTURN = 14,
        BulkIssue = 20
    }

    public enum BinQuantityOption
    {
        /// <summary>Bin quantities are left as they are.</summary>
        Ignore,
        /// <summary>Bin quantities are assumed to change with each transaction.</summary>
        Assume
    }

    public class ATRTransaction : Csla.BusinessBase<ATRTransaction>
    {
        private string _cribBin;
        private string _employeeID;

        public static ATRTransaction Create()
        {
            var transaction = new ATRTransaction();
            transaction.ValidationRules.CheckRules();
            return transaction;
        }

        public int Crib { get; set; }

        public string CribBin
        {
            get { return _cribBin; }
            set
            {
                _cribBin = value;
                ValidationRules.CheckRules("CribBin");
            }
        }

        public string EmployeeID
        {
            get { return _employeeID; }
            set
            {
                _employeeID = value;
                ValidationRules.CheckRules("EmployeeID");
            }
        }

        public string IssuedTo { get; set; }
        public string SerialID { get; set; }
        public string User1 { get; set; }
        public string User2 { get; set; }
        public string User3 { get; set; }
        public string User4 { get; set; }
        public string User5 { get; set; }
        public string User6 { get; set; }
        public string TransReasonCode { get; set; }
        public string StatusChangeReasonCode { get; set; }
        public int Quantity { get; set; }
        public DateTime TransDate { get; set; }
        public ATRTransType TransType { get; set; }
        public int? LotNo { get; set; }
        public int? WoNo { get; set; }
        public int DeviceSequenceNo { get; set; }
        public int? TransNumber { get; private set; }
        public int? BatchLogNo { get; private set; }

        protected override void AddBusinessRules()
        {
            ValidationRules.AddRule<ATRTransaction>(BinExists, "CribBin");
            ValidationRules.AddRule<ATRTransaction>(EmployeeExists, "EmployeeID");
        }

        private static bool BinExists(ATRTransaction target, RuleArgs e)
        {
            e.Description = string.Format("Bin {0} does not exist.", target.CribBin);
            return !string.IsNullOrEmpty(target.CribBin) && STATION.Exists(target.CribBin);
        }

        private static bool EmployeeExists(ATRTransaction target, RuleArgs e)
        {
            e.Description = string.Format("Employee {0} does not exist.", target.EmployeeID);
            return !string.IsNullOrEmpty(target.EmployeeID) && EMPLOYEE.Exists(target.EmployeeID);
        }

        internal void Book()
        {
            if (TransType == ATRTransType.BulkIssue)
            {
                STATION bin = STATION.Get(CribBin);
                Quantity = Math.Max(0, bin.BinQuantity.GetValueOrDefault() - (bin.OverrideOrderPoint ?? bin.OrderPoint).GetValueOrDefault());
            }
            var booking = new CentralBooking.Booking
            {
                TypeDescription = TypeDescription(TransType),
                CribBin = CribBin,
                SerialID = SerialID,
                Quantity = Quantity,
                TransDate = TransDate,
                EmployeeID = EmployeeID,
                IssuedTo = IssuedTo,
                TransReasonCode = TransReasonCode,
                LotNo = LotNo,
                WONo = WoNo,
                User1 = User1, User2 = User2, User3 = User3, User4 = User4, User5 = User5, User6 = User6
            };
            switch (TransType)
            {
                case ATRTransType.Issued:
                case ATRTransType.BulkIssue:
                    booking.BinChange = -Quantity;
                    booking.SerialStatus = (int)ItemSerial.SerialStatus.Out;
                    break;
                case ATRTransType.Fill:
                case ATRTransType.Return:
                case ATRTransType.ATRRTN:
                case ATRTransType.ATRTURN:
                    booking.BinChange = Quantity;
                    booking.SerialStatus = (int)ItemSerial.SerialStatus.In;
                    break;
                case ATRTransType.ATRSCP:
                    booking.SerialStatus = (int)GaugeStatuses.Scrapped;
                    break;
                case ATRTransType.ATRREP:
                case ATRTransType.ATRREPR:
                    booking.SerialStatus = (int)GaugeStatuses.InRepair;
                    break;
                case ATRTransType.ATRDMG:
                    booking.SerialStatus = (int)GaugeStatuses.Unusable;
                    break;
            }
            TransNumber = CentralBooking.Book(booking);
            if (TransType == ATRTransType.Issued || TransType == ATRTransType.BulkIssue)
                CentralBooking.CheckOut(booking);
            else if (TransType != ATRTransType.Fill)
                CentralBooking.CheckIn(CentralBooking.FindCheckOut(CribBin, SerialID, IssuedTo ?? EmployeeID), Quantity);
            MarkOld();
        }

        internal static string TypeDescription(ATRTransType type)
        {
            switch (type)
            {
                case ATRTransType.Issued:
                case ATRTransType.BulkIssue: return "ISSUE";
                case ATRTransType.Fill: return "FILL";
                case ATRTransType.ATRRTN: return "RTOPN";
                case ATRTransType.ATRSCP: return "SCRPR";
                case ATRTransType.ATRTURN: return "RETNW";
                default: return "RETN";
            }
        }

        /// <summary>Writes the receipt of a card payment for this transaction as a TRANSDETAIL row of its TRANS row.</summary>
        public void CreateReceipt(string cardHolder, string emailAddress, DateTime transTime, DateTime printTime, string lastFourDigits,
            string cardType, string tax1Type, string tax2Type, string tax3Type, decimal taxRate1, decimal taxRate2, decimal taxRate3,
            decimal? totalPrice, string authReferenceCode, bool sendEmail)
        {
            TRANSDETAIL detail = TRANSDETAIL.Create();
            detail.TransNo = TransNumber.GetValueOrDefault();
            detail.TransDetailEmployeeID = EmployeeID;
            detail.TransDetailDate = printTime;
            detail.ConfirmationNumber = authReferenceCode;
            detail.TransComment = string.Format(
                "Receipt to {0} <{1}>: {2:g}, card {3} ****{4}, {5}: {6}%, {7}: {8}%, {9}: {10}%, total {11:0.00}{12}",
                cardHolder, emailAddress, transTime, cardType, lastFourDigits, tax1Type, taxRate1, tax2Type, taxRate2, tax3Type, taxRate3,
                totalPrice.GetValueOrDefault(), sendEmail ? ", to be e-mailed" : string.Empty);
            detail.Save();
        }

        public override string ToString()
        {
            return string.Format("{0} {1} x{2} {3}", TransType, CribBin, Quantity, EmployeeID);
        }
    }

    public class ATRTransactionSet : Csla.BusinessBase<ATRTransactionSet>
    {
        private readonly List<ATRTransaction> _transactionList = new List<ATRTransaction>();

        public static ATRTransactionSet Create()
        {
            return new ATRTransactionSet();
        }

        public string DeviceID { get; set; }

        public IList<ATRTransaction> TransactionList
        {
            get { return _transactionList; }
        }

        public int? TransactionBatchId { get; private set; }

        /// <summary>Books every valid transaction; the batch id is the first TRANS number written.</summary>
        public override ATRTransactionSet Save()
        {
            foreach (ATRTransaction transaction in _transactionList.Where(t => t.IsSavable))
            {
                transaction.Book();
                if (!TransactionBatchId.HasValue)
                    TransactionBatchId = transaction.TransNumber;
            }
            return base.Save();
        }
    }

    public class RFIDTransaction : Csla.BusinessBase<RFIDTransaction>
    {
        private int _rfidNo;

        public static RFIDTransaction Create()
        {
            var transaction = new RFIDTransaction();
            transaction.ValidationRules.CheckRules();
            return transaction;
        }

        public int Crib { get; set; }
        public string EmployeeID { get; set; }
        public string User1 { get; set; }
        public string User2 { get; set; }
        public string User3 { get; set; }
        public string User4 { get; set; }
        public string User5 { get; set; }
        public string User6 { get; set; }
        public string TransReasonCode { get; set; }
        public string DeviceID { get; set; }
        public DateTime TransDate { get; set; }
        public RFIDTransType TransType { get; set; }
        public int DeviceSequenceNo { get; set; }
        public bool IsStale { get; set; }
        public int? WoNo { get; set; }
        public int? TransNumber { get; private set; }
        public int? BatchLogNo { get; private set; }

        public int RFIDNo
        {
            get { return _rfidNo; }
            set
            {
                _rfidNo = value;
                ValidationRules.CheckRules("RFIDNo");
            }
        }

        public string ErrorMessage
        {
            get { return BrokenRulesCollection.ToString(); }
        }

        protected override void AddBusinessRules()
        {
            ValidationRules.AddRule<RFIDTransaction>(RFIDAssigned, "RFIDNo");
        }

        private static bool RFIDAssigned(RFIDTransaction target, RuleArgs e)
        {
            RFID rfid = RFID.Get(target.RFIDNo);
            e.Description = string.Format("RFID tag {0} does not exist or is not assigned.", target.RFIDNo);
            return rfid != null && !string.IsNullOrEmpty(rfid.GetEffectiveItemNumber());
        }

        /// <summary>Logs a transaction that can not be booked in the server's event log (needs an existing tag).</summary>
        public RFIDTransaction WriteToBatchLog()
        {
            if (BrokenRulesCollection.Any(r => r.Property == "RFIDNo"))
                throw new ValidationException(BrokenRulesCollection.ToString());
            EventLog log = EventLog.Create("RFID transaction {0} of tag {1} from {2} could not be booked: {3}", EventLogTypes.ATR, "RFID",
                DeviceID, new object[] { TransType, RFIDNo, DeviceID, BrokenRulesCollection.ToString() });
            log.EventLogUserID = EMPLOYEE.Exists(EmployeeID ?? string.Empty) ? EmployeeID : null;
            log = log.Save();
            BatchLogNo = log.EventLogNo;
            MarkOld();
            return this;
        }

        internal void Book(BinQuantityOption binQuantityOption)
        {
            RFID rfid = RFID.Get(RFIDNo);
            string cribBin = rfid.CribBin ?? (string.IsNullOrEmpty(rfid.SerialID) ? null : ItemSerial.GetField<string>("CRIBBIN", rfid.SerialID));
            bool issue = TransType == RFIDTransType.Issue;
            var booking = new CentralBooking.Booking
            {
                TypeDescription = issue ? "ISSUE" : TransType == RFIDTransType.FOD ? "FOD" : TransType == RFIDTransType.StockRequest ? "STKRQ" : "RETN",
                CribBin = cribBin,
                Item = rfid.GetEffectiveItemNumber(),
                SerialID = rfid.SerialID,
                Quantity = 1,
                TransDate = TransDate,
                EmployeeID = EmployeeID,
                TransReasonCode = TransReasonCode,
                LotNo = rfid.LotNo,
                WONo = WoNo,
                User1 = User1, User2 = User2, User3 = User3, User4 = User4, User5 = User5, User6 = User6,
                BinChange = binQuantityOption != BinQuantityOption.Assume ? 0
                    : issue ? -1 : TransType == RFIDTransType.Return || TransType == RFIDTransType.In ? 1 : 0,
                SerialStatus = issue ? (int)ItemSerial.SerialStatus.Out
                    : TransType == RFIDTransType.RtnUnusable ? (int)GaugeStatuses.Unusable : (int)ItemSerial.SerialStatus.In
            };
            TransNumber = CentralBooking.Book(booking);
            if (!IsStale)
            {
                rfid.Status = (short)(issue ? 2 : 1);
                rfid.LastTransaction = TransDate;
                rfid.LastEmployee = EmployeeID;
                rfid.LastCrib = Crib;
                rfid.Save();
            }
            MarkOld();
        }

        public override string ToString()
        {
            return string.Format("{0} tag {1} {2}", TransType, RFIDNo, EmployeeID);
        }
    }

    public class RFIDTransactionSet : TransactionableObject<RFIDTransactionSet>
    {
        private readonly List<RFIDTransaction> _transactionList = new List<RFIDTransaction>();

        protected override void DataPortal_Create()
        {
        }

        public string DeviceID { get; set; }

        public BinQuantityOption BinQuantityOption { get; set; }

        public IList<RFIDTransaction> TransactionList
        {
            get { return _transactionList; }
        }

        public int? TransactionBatchId { get; private set; }

        /// <summary>Books every valid transaction (each through its own saves, so no store transaction is held open).</summary>
        public override RFIDTransactionSet Save()
        {
            foreach (RFIDTransaction rfidTransaction in _transactionList.Where(t => t.IsSavable))
            {
                rfidTransaction.Book(BinQuantityOption);
                if (!TransactionBatchId.HasValue)
                    TransactionBatchId = rfidTransaction.TransNumber;
            }
            MarkOld();
            return this;
        }

        public void Save(out RFIDTransactionSet saved)
        {
            saved = Save();
        }
    }
}
