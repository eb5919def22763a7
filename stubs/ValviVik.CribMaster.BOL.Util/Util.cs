// Stands in for the CribMaster server's BOL utilities (ValviVik.CribMaster.BOL.Util): RFID tag capture (assigning tags
// to an item, bin or serial in the central RFID table) and the list factory for large lookup tables.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Csla.Validation;
using Csla.WORMapper;
using ValviVik.CribMaster.Data;
using ValviVik.CribMaster.Data.Util;

namespace ValviVik.CribMaster.BOL.Util
{
    /// <summary>An object (item, bin or serial) RFID tags can be assigned to.</summary>
    public interface IAcceptRfidAssignment
    {
    }

    public enum RFIDTagCaptureType
    {
        RFID,
        Item,
        Station,
        Serial
    }

    public class RFIDTagAssignment
    {
        public RFIDTagAssignment(string rfid)
        {
            RFID = rfid;
        }

        public string RFID { get; private set; }

        public RFID RFIDObject { get; internal set; }
    }

    /// <summary>Collects tags and, on Save(), assigns them in the central RFID table to the capture object.</summary>
    public class RFIDTagCaptureObject : TransactionableObject<RFIDTagCaptureObject>
    {
        private readonly List<RFIDTagAssignment> _tags = new List<RFIDTagAssignment>();
        private object _target;
        private int? _lotNo;

        protected override void DataPortal_Create()
        {
        }

        public RFIDTagCaptureType CaptureType { get; private set; }

        public IEnumerable<RFIDTagAssignment> Tags
        {
            get { return _tags; }
        }

        public int TagCount
        {
            get { return _tags.Count; }
        }

        public int? LotNo
        {
            get { return _lotNo; }
            set
            {
                _lotNo = value;
                ValidationRules.CheckRules("LotNo");
            }
        }

        public void SetCaptureType(object selected)
        {
            _target = selected;
            CaptureType = selected is INVENTRY ? RFIDTagCaptureType.Item
                : selected is STATION ? RFIDTagCaptureType.Station
                : selected is ItemSerial ? RFIDTagCaptureType.Serial : RFIDTagCaptureType.RFID;
            RecheckRules();
        }

        public void AddTag(string epc)
        {
            if (_tags.Any(t => t.RFID == epc))
                return;
            _tags.Add(new RFIDTagAssignment(epc));
            MarkDirty();
            ValidationRules.CheckRules("Tags");
        }

        public void RecheckRules()
        {
            ValidationRules.CheckRules();
        }

        protected override void AddBusinessRules()
        {
            ValidationRules.AddRule<RFIDTagCaptureObject>(LotNumberGiven, "LotNo");
            ValidationRules.AddRule<RFIDTagCaptureObject>(TagsFree, "Tags");
        }

        private string TargetItemNumber
        {
            get
            {
                var item = _target as INVENTRY;
                var station = _target as STATION;
                var serial = _target as ItemSerial;
                return item != null ? item.ItemNumber : station != null ? station.Item : serial != null ? serial.ItemNumber : null;
            }
        }

        private static bool LotNumberGiven(RFIDTagCaptureObject target, RuleArgs e)
        {
            string itemNumber = target.TargetItemNumber;
            e.Severity = RuleSeverity.Warning;
            e.Description = string.Format("Item {0} is lot tracked but no lot number is given.", itemNumber);
            return target.LotNo.HasValue || string.IsNullOrEmpty(itemNumber) || !INVENTRY.GetField<bool>("TRACKLOTNUMBER", itemNumber);
        }

        private static bool TagsFree(RFIDTagCaptureObject target, RuleArgs e)
        {
            var assigned = target._tags.Select(t => RFID.GetFirst("RFID = {0}", "", t.RFID))
                .Where(r => r != null && !string.IsNullOrEmpty(r.GetEffectiveItemNumber())).ToList();
            e.Severity = RuleSeverity.Warning;
            e.Description = string.Format("Tag(s) {0} are assigned already and will be reassigned.", string.Join(", ", assigned.Select(r => r.RFIDMember)));
            return assigned.Count == 0;
        }

        /// <summary>Assigns every tag (each through its own save, so no store transaction is held open).</summary>
        public override RFIDTagCaptureObject Save()
        {
            if (!IsValid)
                throw new ValidationException(BrokenRulesCollection.ToString());
            foreach (RFIDTagAssignment tag in _tags)
            {
                RFID rfid = RFID.GetFirst("RFID = {0}", "", tag.RFID);
                if (rfid == null)
                {
                    rfid = RFID.Create();
                    rfid.RFIDMember = tag.RFID;
                }
                rfid.ClearAssignment();
                switch (CaptureType)
                {
                    case RFIDTagCaptureType.Item:
                        rfid.ItemNumber = ((INVENTRY)_target).ItemNumber;
                        break;
                    case RFIDTagCaptureType.Station:
                        rfid.CribBin = ((STATION)_target).CribBin;
                        break;
                    case RFIDTagCaptureType.Serial:
                        rfid.SerialID = ((ItemSerial)_target).SerialID;
                        break;
                }
                rfid.LotNo = LotNo;
                rfid.Status = (short)RFIDStatus.RFIDAvailable;
                tag.RFIDObject = rfid.Save();
            }
            MarkOld();
            return this;
        }
    }

    /// <summary>Lists of a lookup table (a WORMapperBusinessBase type) read on the central store.</summary>
    public static class ObjectListFactory
    {
        private const int ServerModeRowCount = 1000;
        private const BindingFlags StaticMember = BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy;

        /// <summary>True when the filter matches so many rows that they should be paged from the server.</summary>
        public static bool ServerModeRecommended(Type type, SQLFilterBuilder filter)
        {
            object count = type.InvokeMember("Count", StaticMember, null, null, new object[] { filter.GetFilterString(), filter.Parameters });
            return (int)count > ServerModeRowCount;
        }

        public static IList GetPagedEditableRootList(Type type, string where, string sort, object[] parameters)
        {
            return type.InvokeMember("GetEditableRootList", StaticMember, null, null, new object[] { where, sort, parameters }) as IList;
        }
    }
}
