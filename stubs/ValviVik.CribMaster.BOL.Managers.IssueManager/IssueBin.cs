// Stands in for the CribMaster server's issue of one bin (ValviVik.CribMaster.BOL.Managers.IssueManager): the serials
// issuable from a central bin, the employee's item limits (central ITEMLIMIT and TRANS rows) and the limit override.
using System;
using System.Collections.Generic;
using System.Linq;
using Csla.Validation;
using ValviVik.CribMaster.Data;
using ValviVik.CribMaster.Util;

namespace ValviVik.CribMaster.BOL.Managers.IssueManager
{
    public enum IssueBinFlags
    {
        Normal
    }

    public enum Actions
    {
        None
    }

    public class IssueBin : Csla.BusinessBase<IssueBin>
    {
        public enum ItemLimitStatus
        {
            Clear,
            LimitReached,
            CraftCodeAccessFailure
        }

        /// <summary>The TRANS rows of the issues to employee {0} since {1}; more conditions may follow with " AND ".</summary>
        internal const string IssuesSince = "ISSUEDTO = {0} AND TYPEDESCRIPTION = 'ISSUE' AND TRANSDATE >= {1}";

        private string _serialID;

        public static IssueBin Create()
        {
            return new IssueBin();
        }

        internal STATION Station { get; private set; }

        internal string EmployeeID { get; private set; }

        public ItemLimitOverride ItemLimitOverride { get; private set; }

        /// <summary>Takes the bin and quantity to issue; when the current employee's item limit is reached, offers an override.</summary>
        public void Initialize(STATION station, int quantity, IssueBinFlags flags, Actions action)
        {
            Station = station;
            if (string.IsNullOrEmpty(EmployeeID) && EMPLOYEE.CurrentUserIDProvider != null)
                EmployeeID = EMPLOYEE.CurrentUserIDProvider();
            string message;
            ItemLimitOverride = !string.IsNullOrEmpty(EmployeeID)
                && CheckItemLimitsStatus(station.Item, EmployeeID, quantity, 0, 0, this, out message) == ItemLimitStatus.LimitReached
                ? ItemLimitOverride.Create(this) : null;
            ValidationRules.CheckRules();
        }

        /// <summary>The serials in the bin that are checked in.</summary>
        public IEnumerable<ItemSerial> AvailableSerialIDList
        {
            get { return ItemSerial.GetReadOnlyList("CRIBBIN = {0} AND STATUS = {1}", "SERIALID", Station.CribBin, (int)ItemSerial.SerialStatus.In); }
        }

        public string SerialID
        {
            get { return _serialID; }
            set
            {
                _serialID = value;
                ValidationRules.CheckRules("SerialID");
            }
        }

        protected override void AddBusinessRules()
        {
            ValidationRules.AddRule<IssueBin>(SerialAvailable, "SerialID");
        }

        private static bool SerialAvailable(IssueBin target, RuleArgs e)
        {
            e.Description = string.Format("Serial {0} is not available in bin {1}.", target.SerialID, target.Station == null ? null : target.Station.CribBin);
            return string.IsNullOrEmpty(target.SerialID) || target.Station == null
                || target.AvailableSerialIDList.Any(s => string.Equals(s.SerialID, target.SerialID, StringComparison.OrdinalIgnoreCase));
        }

        public static ItemLimitStatus CheckItemLimitsStatus(string item, string employee, int quantity, IssueBin issueBin, ref string message)
        {
            return CheckItemLimitsStatus(item, employee, quantity, 0, 0, issueBin, out message);
        }

        /// <summary>
        /// Compares the quantity asked for, plus what is pending on the kiosk, plus what the employee was issued within each
        /// limit's period, with the employee's ITEMLIMIT rows for the item and for its item class.
        /// </summary>
        public static ItemLimitStatus CheckItemLimitsStatus(string item, string employee, int quantity, int pendingItemQty, int pendingGroupQty,
            IssueBin issueBin, out string failMessage)
        {
            failMessage = string.Empty;
            string itemClass = INVENTRY.GetField<string>("ITEMCLASS", item);
            var limits = ItemLimit.GetReadOnlyList("(EMPLOYEEID IS NULL OR EMPLOYEEID = {0}) AND (ITEMNUMBER = {1} OR (ITEMNUMBER IS NULL AND ITEMCLASS = {2}))",
                "", employee, item, itemClass ?? string.Empty);
            foreach (ItemLimit limit in limits)
            {
                bool forItem = !string.IsNullOrEmpty(limit.ItemNumber);
                if (limit.LimitQuantity == 0)
                {
                    failMessage = string.Format("Employee {0} may not issue {1} {2}.", employee, forItem ? "item" : "items of class", forItem ? item : itemClass);
                    return ItemLimitStatus.CraftCodeAccessFailure;
                }
                DateTime since = DateTimeHelper.Now.AddDays(-limit.LimitDays);
                string scope = forItem ? " AND ITEM = {2}"
                    : " AND EXISTS (SELECT * FROM INVENTRY WHERE INVENTRY.ITEMNUMBER = TRANS.ITEM AND INVENTRY.ITEMCLASS = {2})";
                int issued = TRANS.GetReadOnlyList(IssuesSince + scope, "", employee, since, forItem ? item : itemClass)
                    .Sum(t => t.Quantity.GetValueOrDefault());
                int total = issued + (forItem ? pendingItemQty : pendingGroupQty) + quantity;
                if (total > limit.LimitQuantity)
                {
                    failMessage = string.Format("Employee {0} would have {1} of {2} {3} within {4} day(s); the limit is {5}.",
                        employee, total, forItem ? "item" : "item class", forItem ? item : itemClass, limit.LimitDays, limit.LimitQuantity);
                    return ItemLimitStatus.LimitReached;
                }
            }
            return ItemLimitStatus.Clear;
        }
    }

    /// <summary>A supervisor's approval to issue past an item limit, asked of the user interface.</summary>
    public class ItemLimitOverride
    {
        public static ItemLimitOverride Create(IssueBin issueBin)
        {
            var limitOverride = new ItemLimitOverride();
            limitOverride.Initialize(issueBin);
            return limitOverride;
        }

        public string IssueToEmployee { get; set; }

        public void Initialize(IssueBin issueBin)
        {
            IssueToEmployee = issueBin.EmployeeID;
        }
    }
}
