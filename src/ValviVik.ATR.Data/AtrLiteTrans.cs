using System;
using System.ComponentModel.DataAnnotations;
using Csla.Validation;
using Csla.WORMapper;
using CM = ValviVik.CribMaster.Data;

namespace ValviVik.ATR.Data
{
    /// <summary>
    /// A transaction made at the kiosk (local table ATRLITETRANS), queued until the uploader sends it to the server.
    /// Mode holds the transaction type code, UpdateStatus the upload state.
    /// </summary>
    public class AtrLiteTrans : WORMapperBusinessBase<AtrLiteTrans>
    {
        public enum AtrLiteTransState : byte
        {
            Staged = 1,
            Sent = 2
        }

        public enum AtrLiteTransStale : byte
        {
            Stale = 1
        }

        /// <summary>Mode codes of transactions the RFID mergers make; apart from the RFIDTransType codes.</summary>
        public enum TransMode : byte
        {
            Offline = 100,
            harvested = 101
        }

        public enum TransStatus : byte
        {
            Pending = 1
        }

        private Inventry _item;

        /// <summary>Says whether a transaction of the type needs a reason code (set by the business layer).</summary>
        public static Func<CM.RFIDTransType, bool> ReasonCodeRequired { get; set; }

        [Key]
        public int Id { get; set; }
        public int? Crib { get; set; }
        public string CribBin { get; set; }
        public string EmployeeID { get; set; }
        public string Item { get; set; }
        public string SerialID { get; set; }
        public string IssuedTo { get; set; }
        [StringLength(255)]
        public string Message { get; set; }
        public string ReceiveBy { get; set; }
        public string ReferenceNumber { get; set; }
        public string TypeDescription { get; set; }
        public string User1 { get; set; }
        public string User2 { get; set; }
        public string User3 { get; set; }
        public string User4 { get; set; }
        public string User5 { get; set; }
        public string User6 { get; set; }
        public string AuthReferenceCode { get; set; }
        public string ConfirmationNumber { get; set; }
        public string StatusReasonCode { get; set; }
        public string TransReasonCode { get; set; }
        public byte? Mode { get; set; }
        public byte? UpdateStatus { get; set; }
        public byte? Stale { get; set; }
        public byte? ApprovalStatus { get; set; }
        public int? Quantity { get; set; }
        public int? RFIDNo { get; set; }
        /// <summary>The LocalRFIDNo of the tag while its server RFIDNo is not known.</summary>
        public int? OtherRfidNo { get; set; }
        public int? LotNo { get; set; }
        public int? WONo { get; set; }
        public int? CCUserNo { get; set; }
        public int? Received { get; set; }
        public DateTime? TransTime { get; set; }

        public CM.RFIDTransType TransType
        {
            get { return (CM.RFIDTransType)(Mode ?? 0); }
        }

        /// <summary>The signed quantity for item limits: issues count up, everything else down.</summary>
        public int NetQuantity
        {
            get { return TransType == CM.RFIDTransType.Issue ? (Quantity ?? 0) : -(Quantity ?? 0); }
        }

        public Inventry ItemObject
        {
            get { return Inventry.Lookup(ref _item, Item); }
        }

        public string ItemClass
        {
            get { return ItemObject == null ? null : ItemObject.ItemClass; }
        }

        /// <summary>The server's status row of the tag (read from the central store).</summary>
        public CM.VRFIDSTATUS RfidStatusRecord
        {
            get { return RFIDNo.HasValue ? CM.VRFIDSTATUS.GetFirst("RFIDNO = {0}", "", RFIDNo.Value) : null; }
        }

        public static AtrLiteTrans Create(int crib)
        {
            AtrLiteTrans trans = Create();
            trans.Crib = crib;
            return trans;
        }

        public static AtrLiteTrans NewAtrLiteTrans(UpdateStatusValues status)
        {
            AtrLiteTrans trans = Create();
            trans.UpdateStatus = (byte)status;
            return trans;
        }

        public void SetTrimmedMessage(string s)
        {
            Message = DataHelper.Trim(typeof(AtrLiteTrans), "Message", s);
        }

        /// <summary>
        /// Makes sure RFIDNo is known: a transaction of a tag known only locally (OtherRfidNo) takes the RFIDNo of the
        /// local tag, or of the server tag with the same number.
        /// </summary>
        public bool TryToFindRFIDNo()
        {
            if (!RFIDNo.HasValue && OtherRfidNo.HasValue)
            {
                LocalRFID tag = LocalRFID.Get(OtherRfidNo.Value);
                if (tag != null)
                {
                    RFIDNo = tag.RFIDNo ?? CM.RFID.GetFirst("RFID = {0}", "", tag.RFID)?.RFIDNo;
                }
            }
            return RFIDNo.HasValue;
        }

        /// <summary>Points the transaction at another tag.</summary>
        public void SwapRfid(LocalRFID other)
        {
            if (other.RFIDNo.HasValue)
            {
                RFIDNo = other.RFIDNo;
                OtherRfidNo = null;
            }
            else
            {
                RFIDNo = null;
                OtherRfidNo = other.LocalRFIDNo;
            }
        }

        /// <summary>Attaches an individual serial of a receive/take transaction.</summary>
        public void AddIndivItemSerials(CM.IndivItemSerial serial)
        {
            SerialID = serial.SerialNumber;
        }

        protected override void AddBusinessRules()
        {
            base.AddBusinessRules();
            ValidationRules.AddRule<AtrLiteTrans>(ReasonCodeGiven, "TransReasonCode");
        }

        private static bool ReasonCodeGiven(AtrLiteTrans trans, RuleArgs e)
        {
            Func<CM.RFIDTransType, bool> required = ReasonCodeRequired;
            if (required != null && string.IsNullOrEmpty(trans.TransReasonCode) && required(trans.TransType))
            {
                e.Description = string.Format("A reason code is required for a {0} transaction.", trans.TransType);
                return false;
            }
            return true;
        }
    }
}
