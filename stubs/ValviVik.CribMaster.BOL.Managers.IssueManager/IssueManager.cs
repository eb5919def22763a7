// Stands in for the CribMaster server's issue manager (ValviVik.CribMaster.BOL.Managers.IssueManager): who may issue
// what, read from the central tables of the "Base" store (bins, items, access codes, checkouts, transactions, limits);
// broken limits show as CSLA broken rules.
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Csla.Validation;
using Csla.WORMapper;
using ValviVik.CribMaster.Data;
using ValviVik.CribMaster.Data.Util;
using ValviVik.CribMaster.Util;

namespace ValviVik.CribMaster.BOL.Managers.IssueManager
{
    /// <summary>
    /// An issue limit (central table ITEMLIMIT): at most LimitQuantity of the item (or, with no ItemNumber, of the item class)
    /// per LimitDays for the employee (or, with no EmployeeID, for everybody). LimitQuantity 0 means "may not issue".
    /// </summary>
    public class ItemLimit : WORMapperBusinessBase<ItemLimit>
    {
        [Key]
        public int Id { get; set; }
        public string EmployeeID { get; set; }
        public string ItemNumber { get; set; }
        public string ItemClass { get; set; }
        public int LimitQuantity { get; set; }
        public int LimitDays { get; set; }
    }

    public class IssueManager : Csla.Structure.CSLACachableBusinessBase
    {
        public enum OverdueOptionType
        {
            Ignore = 0,
            Warn = 1,
            Prevent = 2
        }

        public enum FilterOptions
        {
            None
        }

        [Serializable]
        public class Criteria
        {
            public string EmployeeID { get; set; }
            public string User1 { get; set; }
            public string User2 { get; set; }
            public string User3 { get; set; }
            public string User4 { get; set; }
            public string User5 { get; set; }
            public string User6 { get; set; }
            public List<int> CribList { get; set; }
            public int? WONo { get; set; }

            public override bool Equals(object obj)
            {
                var other = obj as Criteria;
                return other != null && EmployeeID == other.EmployeeID && User1 == other.User1 && User2 == other.User2
                    && User3 == other.User3 && User4 == other.User4 && User5 == other.User5 && User6 == other.User6 && WONo == other.WONo
                    && (CribList ?? new List<int>()).SequenceEqual(other.CribList ?? new List<int>());
            }

            public override int GetHashCode()
            {
                return (EmployeeID ?? string.Empty).GetHashCode() ^ (CribList == null ? 0 : CribList.Count);
            }
        }

        private string _employeeID;
        private List<int> _cribList;

        protected IssueManager()
        {
        }

        public static IssueManager Create()
        {
            var manager = new IssueManager();
            manager.ValidationRules.CheckRules();
            return manager;
        }

        private void DataPortal_Fetch(Criteria criteria)
        {
            _employeeID = criteria.EmployeeID;
            User1 = criteria.User1;
            User2 = criteria.User2;
            User3 = criteria.User3;
            User4 = criteria.User4;
            User5 = criteria.User5;
            User6 = criteria.User6;
            WONo = criteria.WONo;
            _cribList = criteria.CribList;
            ValidationRules.CheckRules();
        }

        /// <summary>Central setting Options/OverdueOption: 0 ignore overdue checkouts, 1 warn, 2 prevent the issue.</summary>
        public static OverdueOptionType OverdueOption
        {
            get { return (OverdueOptionType)GlobalSettingsCache.Get("Options", "OverdueOption", 0); }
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

        public string User1 { get; set; }
        public string User2 { get; set; }
        public string User3 { get; set; }
        public string User4 { get; set; }
        public string User5 { get; set; }
        public string User6 { get; set; }
        public int? WONo { get; set; }

        protected override void AddBusinessRules()
        {
            ValidationRules.AddRule<IssueManager>(OverdueCheckoutItems, "EmployeeID");
            ValidationRules.AddRule<IssueManager>(RedFlagLimit, "EmployeeID");
        }

        private static bool OverdueCheckoutItems(IssueManager target, RuleArgs e)
        {
            OverdueOptionType option = OverdueOption;
            if (option == OverdueOptionType.Ignore || string.IsNullOrEmpty(target.EmployeeID))
                return true;
            int overdue = CHECKOUT.Count("EMPLOYEE = {0} AND DATEDUE < {1}", target.EmployeeID, DateTimeHelper.Now);
            e.Severity = option == OverdueOptionType.Warn ? RuleSeverity.Warning : RuleSeverity.Error;
            e.Description = string.Format("Employee {0} has {1} overdue item(s) checked out.", target.EmployeeID, overdue);
            return overdue == 0;
        }

        /// <summary>
        /// Central settings Options/EnableRedFlagLimits, RedFlagLimitAmount and RedFlagLimitDays: the value of the employee's
        /// issues over the last days may not pass the amount.
        /// </summary>
        private static bool RedFlagLimit(IssueManager target, RuleArgs e)
        {
            decimal limit = GlobalSettingsCache.Get("Options", "RedFlagLimitAmount", 0m);
            if (!GlobalSettingsCache.Get("Options", "EnableRedFlagLimits", false) || limit <= 0 || string.IsNullOrEmpty(target.EmployeeID))
                return true;
            int days = GlobalSettingsCache.Get("Options", "RedFlagLimitDays", 1);
            DateTime since = DateTimeHelper.Now.AddDays(-days);
            decimal value = TRANS.GetReadOnlyList(IssueBin.IssuesSince, "", target.EmployeeID, since)
                .Sum(t => t.Quantity.GetValueOrDefault() * INVENTRY.GetField<decimal?>("PRICE", t.Item).GetValueOrDefault());
            e.Description = string.Format("Employee {0} has issued {1:0.00} in the last {2} day(s), over the red flag limit of {3:0.00}.",
                target.EmployeeID, value, days, limit);
            return value <= limit;
        }

        /// <summary>
        /// The part of a WHERE clause over STATION joined to INVENTRY that keeps the bins this employee may issue from: the
        /// cribs asked for (with Options/ATRTransSecurity, only those with the "Transaction:Issue Items" permission), bins
        /// that are not stopped, items whose access code the employee has and that no ITEMLIMIT forbids.
        /// </summary>
        public SQLFilterBuilder GetBinItemFilter(FilterOptions options)
        {
            List<int> cribs = _cribList ?? new List<int> { ContextHelper.CurrentCrib };
            EMPLOYEE employee = string.IsNullOrEmpty(EmployeeID) ? null : EMPLOYEE.Get(EmployeeID);
            if (employee != null && GlobalSettingsCache.Get("Options", "ATRTransSecurity", false))
                cribs = cribs.Where(c => employee.HasPermission("Transaction:Issue Items", c)).ToList();

            var filter = new SQLFilterBuilder();
            filter.Append("STATION.CRIB IN (");
            if (cribs.Count == 0)
                filter.Append("NULL");
            for (int i = 0; i < cribs.Count; i++)
                filter.AppendFormat(i == 0 ? "{0}" : ",{0}", cribs[i]);
            filter.Append(") AND (STATION.BINTYPE IS NULL OR STATION.BINTYPE <> 1) AND (STATION.STOPISSUE IS NULL OR STATION.STOPISSUE = 0)");
            filter.AppendFormat(" AND (INVENTRY.ACCESSCODE IS NULL OR INVENTRY.ACCESSCODE = '' OR INVENTRY.ACCESSCODE = {0})",
                employee == null ? string.Empty : employee.AccessCode ?? string.Empty);
            filter.AppendFormat(" AND NOT EXISTS (SELECT * FROM ITEMLIMIT WHERE ITEMLIMIT.LIMITQUANTITY = 0"
                + " AND (ITEMLIMIT.EMPLOYEEID IS NULL OR ITEMLIMIT.EMPLOYEEID = {0})"
                + " AND (ITEMLIMIT.ITEMNUMBER = INVENTRY.ITEMNUMBER OR (ITEMLIMIT.ITEMNUMBER IS NULL AND ITEMLIMIT.ITEMCLASS = INVENTRY.ITEMCLASS)))",
                EmployeeID ?? string.Empty);
            return filter;
        }
    }
}
