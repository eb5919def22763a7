// Stands in for the CribMaster server's return manager (ValviVik.CribMaster.BOL.Managers.IssueManager): checks a return
// of a central CHECKOUT row and books it into the central tables (TRANS row, checkout, bin quantity, serial status).
using System;
using System.Collections.Generic;
using System.Linq;
using Csla.Validation;
using ValviVik.CribMaster.Data;
using ValviVik.CribMaster.Data.Util;
using ValviVik.CribMaster.Util;

namespace ValviVik.CribMaster.BOL.Managers.IssueManager
{
    public enum ReturnCodes
    {
        NormalReturnOfUsedItem,
        ExchangeForNewReturn,
        ScrapReturn,
        InRepairReturn,
        NoConfirmInRepairReturn,
        UnusableReturn,
        TransferReturn
    }

    public class ReturnManager : Csla.BusinessBase<ReturnManager>
    {
        private readonly List<ReturnBin> _returnList = new List<ReturnBin>();
        private string _employeeID;

        public static ReturnManager Create()
        {
            var manager = new ReturnManager();
            manager.ValidationRules.CheckRules();
            return manager;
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

        public string ScannedEmployeeID { get; set; }
        public string ItemNumber { get; set; }
        public string SerialID { get; set; }
        public string User1 { get; set; }
        public string User2 { get; set; }
        public string User3 { get; set; }
        public string User4 { get; set; }
        public string User5 { get; set; }
        public string User6 { get; set; }

        public IList<ReturnBin> ReturnList
        {
            get { return _returnList; }
        }

        /// <summary>The one checkout being returned; setting it makes it the whole return list.</summary>
        public ReturnBin SingleCheckOut
        {
            get { return _returnList.Count == 0 ? null : _returnList[0]; }
            set
            {
                _returnList.Clear();
                if (value != null)
                    _returnList.Add(value);
            }
        }

        protected override void AddBusinessRules()
        {
            ValidationRules.AddRule<ReturnManager>(EmployeeExists, "EmployeeID");
        }

        private static bool EmployeeExists(ReturnManager target, RuleArgs e)
        {
            e.Description = string.Format("Employee {0} does not exist.", target.EmployeeID);
            return string.IsNullOrEmpty(target.EmployeeID) || EMPLOYEE.Exists(target.EmployeeID);
        }

        public override bool IsValid
        {
            get { return base.IsValid && _returnList.TrueForAll(b => b.IsValid); }
        }

        public override ReturnManager Save()
        {
            ReturnManager saved = base.Save();
            foreach (ReturnBin returnBin in _returnList.Where(b => b.IsNew))
                returnBin.Book(this);
            return saved;
        }
    }

    public class ReturnBin : Csla.BusinessBase<ReturnBin>
    {
        private ReturnCodes _action;
        private string _transReasonCode;

        public ReturnBin(CHECKOUT checkout, int returnQty, ReturnCodes code)
        {
            CurrentCheckOut = checkout;
            Quantity = returnQty;
            _action = code;
            ValidationRules.CheckRules();
        }

        public CHECKOUT CurrentCheckOut { get; private set; }

        public int Quantity { get; private set; }

        public string ItemNumber
        {
            get { return CurrentCheckOut.Item; }
        }

        public ReturnCodes Action
        {
            get { return _action; }
            set
            {
                _action = value;
                ValidationRules.CheckRules("TransReasonCode");
            }
        }

        public int? LotNo { get; set; }

        public string TransReasonCode
        {
            get { return _transReasonCode; }
            set
            {
                _transReasonCode = value;
                ValidationRules.CheckRules("TransReasonCode");
            }
        }

        public string StatusChangeReasonCode { get; set; }

        public int Usage { get; set; }

        public bool RequiresCheckList
        {
            get { return INVENTRY.GetField<bool?>("USECHECKLIST", CurrentCheckOut.Item).GetValueOrDefault(); }
        }

        public bool CheckListComplete { get; set; }

        public TimeSpan CheckListTimespan { get; set; }

        protected override void AddBusinessRules()
        {
            ValidationRules.AddRule<ReturnBin>(BinQuantityCheck, "Quantity");
            ValidationRules.AddRule<ReturnBin>(ReasonCodeRequired, "TransReasonCode");
        }

        /// <summary>Description format: {0} returned, {1} checked out, {2} returned.</summary>
        private static bool BinQuantityCheck(ReturnBin target, RuleArgs e)
        {
            e.Severity = RuleSeverity.Warning;
            e.Description = "You are returning {0} but only {1} are checked out. Do you want to return {2}?";
            return target.Quantity <= target.CurrentCheckOut.Quantity.GetValueOrDefault();
        }

        /// <summary>Central settings Options/ReasonCode_RETN, ReasonCode_RETNUNUSABLE, ReasonCode_SCRPR ask for a reason code.</summary>
        private static bool ReasonCodeRequired(ReturnBin target, RuleArgs e)
        {
            string key = target.Action == ReturnCodes.ScrapReturn ? "ReasonCode_SCRPR"
                : target.Action == ReturnCodes.UnusableReturn ? "ReasonCode_RETNUNUSABLE" : "ReasonCode_RETN";
            e.Description = "A return reason code is required.";
            return !string.IsNullOrEmpty(target.TransReasonCode) || !GlobalSettingsCache.Get("Options", key, false);
        }

        internal void Book(ReturnManager manager)
        {
            CHECKOUT checkout = CHECKOUT.Get(CurrentCheckOut.Id);
            bool toBin = Action == ReturnCodes.NormalReturnOfUsedItem || Action == ReturnCodes.ExchangeForNewReturn || Action == ReturnCodes.TransferReturn;
            var booking = new CentralBooking.Booking
            {
                TypeDescription = Action == ReturnCodes.NormalReturnOfUsedItem ? "RTOPN" : Action == ReturnCodes.ScrapReturn ? "SCRPR"
                    : Action == ReturnCodes.ExchangeForNewReturn ? "RETNW" : "RETN",
                CribBin = CurrentCheckOut.CribBin,
                Item = CurrentCheckOut.Item,
                SerialID = CurrentCheckOut.SerialID,
                Quantity = Quantity,
                TransDate = DateTimeHelper.Now,
                EmployeeID = manager.EmployeeID,
                IssuedTo = CurrentCheckOut.Employee,
                TransReasonCode = TransReasonCode,
                LotNo = LotNo,
                User1 = manager.User1, User2 = manager.User2, User3 = manager.User3,
                User4 = manager.User4, User5 = manager.User5, User6 = manager.User6,
                BinChange = toBin ? Quantity : 0,
                SerialStatus = toBin ? (int)ItemSerial.SerialStatus.In
                    : Action == ReturnCodes.ScrapReturn ? (int)GaugeStatuses.Scrapped
                    : Action == ReturnCodes.UnusableReturn ? (int)GaugeStatuses.Unusable : (int)GaugeStatuses.InRepair
            };
            CentralBooking.Book(booking);
            CentralBooking.CheckIn(checkout, Quantity);
            MarkOld();
        }
    }
}
