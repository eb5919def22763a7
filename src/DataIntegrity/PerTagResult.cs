/*
 * Turns one database RFID status row, or its absence, into a summary of what a harvested tag is
 * assigned to and where, for the integrity report.
 */
using CommonResources;
using ValviVik.ATR.Data;
using ValviVik.CribMaster.Data;
using static ValviVik.CribMaster.Data.RFID;

namespace ValviVik.ATR.BOL.DataIntegrity
{
    public class PerTagResult
    {
        public PerTagResult(VRFIDSTATUS status)
        {
            // A null status means the tag is not in the database; only Tag and ExistsInDatabase
            // are set, and the other properties keep their defaults.
            Tag = status != null ? status.RFID : null;
            if (status == null)
            {
                ExistsInDatabase = false;
                return;
            }

            ExistsInDatabase = true;
            // Assignment fields are tried in the order crib bin, serial, item, employee; for
            // example, an empty CRIBBIN with SERIALID "S1" and an ITEMNUMBER gives TagType Serial
            // and Assignment "S1".
            TagType = !string.IsNullOrEmpty(status.CRIBBIN) ? TagTypes.Crib : (!string.IsNullOrEmpty(status.SERIALID) ? TagTypes.Serial : (!string.IsNullOrEmpty(status.ITEMNUMBER) ? TagTypes.Item : (!string.IsNullOrEmpty(status.EMPLOYEEID) ? TagTypes.Operator : TagTypes.Unknown)));
            Assignment = !string.IsNullOrEmpty(status.CRIBBIN) ? status.CRIBBIN : (!string.IsNullOrEmpty(status.SERIALID) ? status.SERIALID : (!string.IsNullOrEmpty(status.ITEMNUMBER) ? status.ITEMNUMBER : (!string.IsNullOrEmpty(status.EMPLOYEEID) ? status.EMPLOYEEID : string.Empty)));
            // The crib falls back to HOMECRIB when CRIB is null, and the bin falls back to the
            // serial's crib bin when CRIBBIN is empty.
            AssignedCrib = status.CRIB ?? status.HOMECRIB;
            AssignedCribBin = (!string.IsNullOrEmpty(status.CRIBBIN)) ? status.CRIBBIN : status.SERIALIDCRIBBIN;
        }

        public string Tag { get; internal set; }
        public bool ExistsInDatabase { get; private set; }
        /// <summary>
        /// False when no crib is known at all.
        /// </summary>
        public bool AssignedToThisCabinet { get { return (AssignedCrib != null) ? AssignedCrib.Value == ATRLiteManager.Global.ClientCrib : false; } }
        public TagTypes TagType { get; private set; }
        public int? AssignedCrib { get; private set; }
        public string AssignedCribBin { get; private set; }
        public int Replies { get; internal set; }
        public string Assignment { get; private set; }

        public override string ToString()
        {
            if (!ExistsInDatabase)
            {
                return string.Format(CommonResources.ATRMessage.Tag_0_does_not_exist_in_the_database, Tag);
            }
            return string.Format(CommonResources.ATRMessage.Tag_0_assigned_to_1_2_in_Crib_3,
                Tag, TagType.ToString(), Assignment, AssignedCrib);
        }
    }
}
