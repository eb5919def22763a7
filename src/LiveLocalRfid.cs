/*
 * Presents one RFID tag read as a single object that merges the stored LocalRFID record with live
 * reader data in TagInfo. A null record marks a foreign tag. Its properties then fall back to
 * fixed values ("FOREIGN" bin, empty strings, Foreign status, Unknown tag type) or to TagInfo's
 * first-seen time. RFID and LiveReadCount prefer TagInfo whenever it is set, even for a known tag,
 * and otherwise use the stored record.
 */
using System;
using ValviVik.ATR.Data;
using ValviVik.ATR.Hardware;
using ValviVik.CribMaster.Data;

namespace ValviVik.ATR.BOL
{
    using RFIDTagTypes = RFID.TagTypes;

    public class LiveLocalRfid
    {
        public LiveLocalRfid(LocalRFID rfid)
        {
            _localRfid = rfid;
        }

        /// <summary>
        /// A tag counts as foreign exactly when no stored record was supplied.
        /// </summary>
        public bool IsForeign { get { return _localRfid == null; } }

        public string RFID
        {
            get
            {
                // The live tag number takes priority. Without live data, a known tag uses its
                // stored RFID and a foreign tag yields an empty string.
                if (TagInfo == null)
                {
                    if (_localRfid == null) return string.Empty;
                    return _localRfid.RFID;
                }

                return TagInfo.TagNumber;
            }
        }

        public int? AssignedCrib
        {
            get
            {
                if (_localRfid == null) return null;
                return _localRfid.AssignedCrib;
            }
        }

        public string CribBin
        {
            get 
            {
                if (_localRfid != null) return _localRfid.EffectiveCribBin;
                return "FOREIGN";
            }
        }

        public string ItemNumber 
        { 
            get 
            {
                if (_localRfid != null) return _localRfid.ItemNumber;
                return string.Empty;
            }
        }

        public string SerialID 
        { 
            get
            {
                if (_localRfid != null) return _localRfid.SerialID;
                return string.Empty;
            }
        }

        public DateTime? LastTransaction
        {
            get 
            {
                if (_localRfid != null) return _localRfid.LastTransaction;
                // A foreign tag has no stored history, so the time the reader first saw it stands
                // in for the last transaction.
                return TagInfo.FirstSeen;
            }
        }

        public LocalRFID.RFIDStatus GetStatus
        {
            get 
            {
                if (_localRfid != null) return _localRfid.GetStatus;
                return LocalRFID.RFIDStatus.Foreign;
            }
        }

        public RFID.TagTypes TagType
        {
            get
            {
                if (_localRfid != null) return _localRfid.TagType;
                return RFIDTagTypes.Unknown;
            }
        }

        public string LastEmployeeName
        {
            get 
            {
                if (_localRfid != null) return _localRfid.LastEmployeeName;
                return string.Empty;
            }
        }

        public DateTime? LastStatusChange
        {
            get
            {
                if (_localRfid != null) return _localRfid.LastStatusChange;
                // As with LastTransaction, a foreign tag reports its first-seen time as its last
                // status change.
                return TagInfo.FirstSeen;
            }
        }

        /// <summary>
        /// This is assigned from outside after construction. While it is null, RFID and
        /// LiveReadCount fall back to the stored record.
        /// </summary>
        public RFIDTagInfo TagInfo { get; set; }
        public int LiveReadCount
        {
            get
            {
                // Without live data, the stored read count is used, and a null count becomes 0.
                if (TagInfo == null)
                {
                    return _localRfid.ReadCount.GetValueOrDefault(0);
                }

                return TagInfo.Reply;
            }
        }

        LocalRFID _localRfid;
    }
}
