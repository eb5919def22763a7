using System;
using System.ComponentModel.DataAnnotations;
using Csla.WORMapper;
using CM = ValviVik.CribMaster.Data;

namespace ValviVik.ATR.Data
{
    /// <summary>
    /// The kiosk's state of an RFID tag (local table LOCALRFID), keyed by LocalRFIDNo and cached by tag number (RFID).
    /// Status uses the server's RFID.STATUS numbering: 1 = in, 2 = out.
    /// </summary>
    public class LocalRFID : WORMapperBusinessBase<LocalRFID>
    {
        public enum RFIDStatus : short
        {
            In = 1,
            InCabinet = 1,
            Checked_In = 1,
            Out = 2,
            Replaced = 3,
            Harvested = 4,
            Foreign = 5,
            InvaderIn = 6,
            InvaderOut = 7
        }

        /// <summary>The process-wide cache of the tags.</summary>
        public static LocalRfidCache GlobalCache { get; set; }

        /// <summary>Gives another Out tag of the bin owned by an employee to the donor's owner (set by the business layer).</summary>
        public static Action<LocalRFID, string, AtrLiteTrans> RFIDShuffleTagOwnership { get; set; }

        /// <summary>Says whether the employee who returns a tag wins over the tag's owner (set by the business layer).</summary>
        public static Func<bool> RfidReturnEmployeeTrumpsTag { get; set; }

        [Key]
        public int LocalRFIDNo { get; set; }
        public string RFID { get; set; }
        public int? RFIDNo { get; set; }
        public int? AssignedCrib { get; set; }
        public string CribBin { get; set; }
        public string SerialIdCribBin { get; set; }
        public string ItemNumber { get; set; }
        public string SerialID { get; set; }
        public string EmployeeID { get; set; }
        public string LastEmployee { get; set; }
        public int? LastCrib { get; set; }
        public int? LotNo { get; set; }
        public int? SerialStatus { get; set; }
        public short? Status { get; set; }
        public int? ReadCount { get; set; }
        public byte? UpdateStatus { get; set; }
        public DateTime? LastTransaction { get; set; }
        public DateTime? LastStatusChange { get; set; }

        /// <summary>The bin the tag stands for: its own bin, else the bin of its serial.</summary>
        public string EffectiveCribBin
        {
            get { return !string.IsNullOrEmpty(CribBin) ? CribBin : SerialIdCribBin; }
        }

        public RFIDStatus GetStatus
        {
            get { return (RFIDStatus)(Status ?? 0); }
        }

        /// <summary>MyTag when the tag is assigned to a crib and to a bin, item or serial.</summary>
        public ValviVik.CribMaster.Data.RFID.TagTypes TagType
        {
            get
            {
                bool assigned = !string.IsNullOrEmpty(CribBin) || !string.IsNullOrEmpty(ItemNumber) || !string.IsNullOrEmpty(SerialID);
                return AssignedCrib.HasValue && assigned
                    ? ValviVik.CribMaster.Data.RFID.TagTypes.MyTag
                    : ValviVik.CribMaster.Data.RFID.TagTypes.Unknown;
            }
        }

        public string LastEmployeeName
        {
            get { return string.IsNullOrEmpty(LastEmployee) ? null : Employee.GetField<string>("Name", LastEmployee); }
        }

        public string Description1
        {
            get { return ItemField("Description1"); }
        }

        public string Description2
        {
            get { return ItemField("Description2"); }
        }

        private string ItemField(string column)
        {
            string item = ItemNumber;
            if (string.IsNullOrEmpty(item) && !string.IsNullOrEmpty(SerialID))
            {
                item = LocalSerial.GetField<string>("ItemNumber", SerialID);
            }
            if (string.IsNullOrEmpty(item) && !string.IsNullOrEmpty(EffectiveCribBin))
            {
                item = STATION.GetField<string>("Item", EffectiveCribBin);
            }
            return string.IsNullOrEmpty(item) ? null : Inventry.GetField<string>(column, item);
        }

        /// <summary>
        /// Records a status change of the tag (the caller saves it, usually through the cache). When online, the
        /// server's RFID row gets the new status; a failure there sets online to false and returns the error.
        /// On a return by another employee than the owner, the ownership shuffle hook runs when the return employee
        /// trumps the tag.
        /// </summary>
        public void StatusChange(RFIDStatus status, string employee, int crib, AtrLiteTrans trans, DateTime when, ref bool online, out Exception error)
        {
            error = null;
            if (status == RFIDStatus.In && !string.IsNullOrEmpty(employee) && !string.IsNullOrEmpty(LastEmployee)
                && !string.Equals(employee, LastEmployee, StringComparison.OrdinalIgnoreCase)
                && RFIDShuffleTagOwnership != null && RfidReturnEmployeeTrumpsTag != null && RfidReturnEmployeeTrumpsTag())
            {
                RFIDShuffleTagOwnership(this, employee, trans);
            }
            Status = (short)status;
            LastStatusChange = when;
            LastEmployee = employee;
            LastCrib = crib;
            if (online && RFIDNo.HasValue)
            {
                try
                {
                    CM.RFID serverTag = CM.RFID.Get(RFIDNo.Value);
                    if (serverTag != null)
                    {
                        serverTag.Status = (short)status;
                        serverTag.LastCrib = crib;
                        serverTag.LastEmployee = employee;
                        serverTag.LastTransaction = when;
                        serverTag.Save();
                    }
                }
                catch (Exception ex)
                {
                    online = false;
                    error = ex;
                    Logger.Log(string.Format("Status of tag {0} could not be sent to the server: {1}", RFID, ex.Message));
                }
            }
        }
    }
}
