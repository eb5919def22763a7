/*
 * Lists open checkouts for the cribs of the attached machines and carries out returns on them,
 * either through the online ReturnManager or, when offline or unlicensed, by writing a local
 * AtrLiteTrans record. GetCheckouts builds a SQL filter and wraps each checkout row in an
 * ATRReturnDisplayObject; the caller sets ReturnQty on that object and calls DoReturn, which hands
 * off to DoOfflineReturn when the license check fails. The online path fills the shared
 * ReturnManager through AddSingleReturn and then works on its first ReturnList entry. Reason codes
 * come from event callbacks the caller subscribes to, and kit inspection uses the static
 * KitVerification factory. After a successful return, the local station, checkout and serial
 * records are adjusted to match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ValviVik.ATR.Data;
using ValviVik.ATR.Hardware;
using ValviVik.ATR.MachineManagement;
using ValviVik.ATR.MachineManagement.Hardware;
using ValviVik.CribMaster.BOL;
using ValviVik.CribMaster.BOL.Managers.IssueManager;
using ValviVik.CribMaster.BOL.Managers.SerialItemManager;
using ValviVik.CribMaster.Data;
using ValviVik.CribMaster.Util;
using CMBOL = ValviVik.CribMaster.BOL;
using CMDATA = ValviVik.CribMaster.Data;


namespace ValviVik.ATR.BOL
{
    /// <summary>
    /// Wraps one ReturnManager per return session and supplies the UI callbacks it needs. The
    /// instance is passed into ATRReturnDisplayObject.DoReturn, which reaches _manager directly.
    /// </summary>
    public class ATRReturnManager
    {
        /// <summary>
        /// _manager is created only when a connection exists at construction. Otherwise it stays
        /// null, and AddSingleReturn, ChangeSingleReturnCode and the online DoReturn path would
        /// throw NullReferenceException, so an offline session must use DoOfflineReturn.
        /// </summary>
        public ATRReturnManager()
        {
            if (ATRLiteManager.Connected)
            {
                _manager = ReturnManager.Create();

                _manager.EmployeeID = ATRLiteManager.Global.CurrentEmployee;
            }
        }

        /// <summary>
        /// Replaced by the instance returned from Save after each successful online return, so
        /// callers must read it through Manager again rather than keep a copy.
        /// </summary>
        private ReturnManager _manager;

        public ReturnManager Manager
        {
            get { return _manager; }
        }

        /// <summary>
        /// Returns display rows for the checkouts whose bins belong to a crib served by one of the
        /// attached machines, ordered by DATEDUE. When OfflineReturn is true the rows come from the
        /// local ATR checkout table and containers are dropped. Otherwise they come from the
        /// CribMaster tables.
        /// </summary>
        public List<ATRReturnDisplayObject> GetCheckouts(bool OfflineReturn)
        {
            Csla.WORMapper.SQLFilterBuilder filter = new Csla.WORMapper.SQLFilterBuilder();

            // Restricts the list to the logged-in employee when someone is logged in and either
            // login is not required for returns or the employee lacks return-all permission. For
            // example, with login required and return-all access, the filter is off and every
            // checkout is shown.
            bool filterByEmployee = !string.IsNullOrEmpty(ATRLiteManager.Global.CurrentEmployee) &&
                    (!Properties.Settings.Default.RequireLoginForReturn || !PermissionChecker.HasReturnAllAccess());

            // When offline returns are allowed and there is no connection, the rule above is
            // replaced. The list is filtered only if the local employee record exists and its
            // AllowOptions is null or 0. With no local record, nothing is filtered by employee.
            if (Properties.Settings.Default.AllowOfflineReturn && !ATRLiteManager.Connected)
            {
                Employee emp = ATRLiteManager.Global.FetchCurrentEmployee();

                filterByEmployee = emp != null && (emp.AllowOptions ?? 0) == 0;
            }

            if (filterByEmployee)
            {
                // The trailing " AND " joins this condition to the EXISTS clause appended next.
                filter.AppendFormat("CHECKOUT.EMPLOYEE = {0} AND ", ATRLiteManager.Global.CurrentEmployee);
            }

            filter.Append("EXISTS (SELECT * FROM STATION WHERE STATION.CRIBBIN = CHECKOUT.CRIBBIN AND STATION.CRIB IN (");

            // Each machine's crib is followed by a comma, and the next step strips the last one.
            // For cribs 1 and 3 the clause ends "IN (1,3))". At least one machine is expected
            // here.
            MachineManager.GlobalManager.Machines.ForEach(delegate(IMachine machine) { filter.AppendFormat("{0},", machine.Crib); });

            filter.Remove(filter.Length - 1, 1);

            filter.Append("))");

            if (OfflineReturn)
            {
                // Local checkouts fetched with the same filter. Each is wrapped by the constructor
                // that reads descriptions and station data from local tables.
                List<ATRReturnDisplayObject> retObjs = new List<ATRReturnDisplayObject>(from o 
                                                                                            in ATR.Data.CHECKOUT.GetReadOnlyList(filter.GetFilterString(), "DATEDUE",
                                                                                                                                 filter.Parameters)
                                                                                        select new ATRReturnDisplayObject(o));

                if (retObjs != null)
                {
                    // Containers are removed only from the offline list.
                    retObjs = retObjs.Where(q => q.ItemType != CMDATA.ItemTypes.Container).ToList();
                }

                return retObjs;
            }
            else
            {
                // Online path: employees and stations are loaded in one query each, keyed by the
                // distinct IDs and bins in the checkouts. Each display object then resolves names
                // and default quantities in memory rather than querying once per row.
                var checkOuts = CMDATA.CHECKOUT.GetReadOnlyList(filter.GetFilterString(), "DATEDUE", filter.Parameters);

                var emps = CMDATA.EMPLOYEE.GetReadOnlyList(checkOuts.Select(c => c.Employee).Distinct(), "ID");

                var stations = CMDATA.STATION.GetReadOnlyList(checkOuts.Select(c => c.CribBin).Distinct(), "CRIBBIN");

                List<ATRReturnDisplayObject> retObjs = new List<ATRReturnDisplayObject>(from o
                                                                                            in checkOuts
                                                                                        select new ATRReturnDisplayObject(o, emps, stations));


                return retObjs;
            }

        }

        /// <summary>
        /// One return-list row with the values the UI shows and edits (ReturnQty). It also holds
        /// the return logic. Only the first constructor stores a CribMaster CHECKOUT in _checkout,
        /// which DoReturn and RequiresUsage read. The other two set CheckOutNo, which the offline
        /// bookkeeping uses to find the local checkout.
        /// </summary>
        public class ATRReturnDisplayObject
        {
            private CMDATA.CHECKOUT _checkout;

            /// <summary>
            /// Builds a row from an online CribMaster checkout, with employees and stations already
            /// loaded by GetCheckouts.
            /// </summary>
            public ATRReturnDisplayObject(CMDATA.CHECKOUT c, IEnumerable<CMDATA.EMPLOYEE> emps, IEnumerable<CMDATA.STATION> stations)
            {
                _checkout = c;

                CribBin = c.CribBin;
                Item = c.Item;
                SerialId = c.SerialID;
                Description1 = c.Description1;
                Description2 = c.Description2;


                // Employee IDs are matched case-insensitively. If no employee is found or the name
                // is empty, the name stored on the checkout is used instead.
                string empname = (from e in emps where string.Equals(e.Id, c.Employee, StringComparison.CurrentCultureIgnoreCase) select e.Name).FirstOrDefault();

                if (string.IsNullOrEmpty(empname))
                {
                    empname = c.EmployeeName;
                }

                Employee = empname;
                IssuedTo = c.Employee;
                // Reads ItemType.Value directly, so the checkout must carry an item type.
                ItemType = (CMDATA.ItemTypes)c.ItemType.Value;

                Serialized = c.Serialized == 1;

                // Bins are matched with the default ordinal, case-sensitive comparison, unlike the
                // employee match above.
                var currentStation = (from s in stations where string.Equals(s.CribBin, c.CribBin) select s).FirstOrDefault();

                // DefaultQty is the number of units in one UI step. A missing station counts as 1.
                if (currentStation != null)
                    DefaultQty = currentStation.EffectiveDefaultQty;
                else
                    DefaultQty = 1;

                // Quantities are shown in DefaultQty units, using integer division. A null
                // quantity counts as 1, and Math.Max keeps a zero or negative DefaultQty from
                // dividing by zero. For example, 12 units with DefaultQty 4 show as 3, and 10
                // units show as 2. Returns multiply back by DefaultQty, so 3 becomes 12.
                int uiCheckOutQty = (c.Quantity ?? 1) / Math.Max(DefaultQty, 1);
                CheckoutQty = ReturnQty = uiCheckOutQty;

                Crib = CMDATA.STATION.CribOf(c.CribBin);

                User1 = _checkout.User1;
                User2 = _checkout.User2;
                User3 = _checkout.User3;
                User4 = _checkout.User4;
                User5 = _checkout.User5;
                User6 = _checkout.User6;

                DateIssued = _checkout.DateIssued;

                // The alternate bin description is looked up in the local station only when the
                // AltBinDesc setting and the bin are both non-empty; otherwise it is blank.
                AltBinDescription = (string.IsNullOrEmpty(Properties.Settings.Default.AltBinDesc) || string.IsNullOrEmpty(CribBin)) ? "" :
                    Csla.WORMapper.WORMapperBusinessBase<ATR.Data.STATION>.GetField<string>("AltBinDescription",
                                                                             CribBin);
            }

            /// <summary>
            /// Builds a row from a local ATR checkout for offline returns. Descriptions, item type
            /// and serialized flag come from the linked inventory object, and the station comes
            /// from the local table.
            /// </summary>
            public ATRReturnDisplayObject(ATR.Data.CHECKOUT c)
            {
                CheckOutNo = c.CheckOutNo;

                CribBin = c.CribBin;
                Item = c.Item;
                SerialId = c.SerialID;
                Description1 = c.InventryObject.Description1;
                Description2 = c.InventryObject.Description2;
                IssuedTo = c.Employee;

                string empname = string.Empty;

                if (!string.IsNullOrEmpty(c.Employee))
                {
                    empname = Data.Employee.GetField<string>("Name", c.Employee);
                }

                // Falls back to the employee ID when there is no local name.
                Employee = !string.IsNullOrEmpty(empname) ? empname : c.Employee;

                ItemType = (CMDATA.ItemTypes)c.InventryObject.ItemType.Value;
                Serialized = c.InventryObject.Serialized == 1;

                ATR.Data.STATION currentStation = Csla.WORMapper.WORMapperBusinessBase<ATR.Data.STATION>.Get(CribBin);

                if (currentStation != null)
                    DefaultQty = currentStation.EffectiveDefaultQty;
                else
                    DefaultQty = 1;

                int uiCheckOutQty = (c.Quantity ?? 1) / Math.Max(DefaultQty, 1);
                CheckoutQty = ReturnQty = uiCheckOutQty;

                Crib = CMDATA.STATION.CribOf(c.CribBin);

                User1 = c.User1;
                User2 = c.User2;
                User3 = c.User3;
                User4 = c.User4;
                User5 = c.User5;
                User6 = c.User6;

                DateIssued = c.DateIssued;

                AltBinDescription = (string.IsNullOrEmpty(Properties.Settings.Default.AltBinDesc) || string.IsNullOrEmpty(CribBin)) ? "" :
                    Csla.WORMapper.WORMapperBusinessBase<ATR.Data.STATION>.GetField<string>("AltBinDescription",
                                                                             CribBin);
            }

            /// <summary>
            /// Builds a row for a locally known serial that has no checkout record. CheckOutNo is
            /// -1, so later bookkeeping relies on ResolveCheckOutRecord matching by serial.
            /// </summary>
            public ATRReturnDisplayObject(LocalSerial c)
            {
                CheckOutNo = -1;

                CribBin = c.CribBin;
                Item = c.ItemNumber;
                SerialId = c.SerialID;

                // Without an inventory object, the descriptions stay null and ItemType keeps the
                // enum's default value.
                if (c.InventryObject != null)
                {
                    Description1 = c.InventryObject.Description1;
                    Description2 = c.InventryObject.Description2;
                    ItemType = (CMDATA.ItemTypes)c.InventryObject.ItemType.Value;
                }

                string empname = string.Empty;

                if (!string.IsNullOrEmpty(c.SerialIDEmployee))
                {
                    empname = Data.Employee.GetField<string>("Name", c.SerialIDEmployee);
                }

                IssuedTo = c.SerialIDEmployee;
                Employee = !string.IsNullOrEmpty(empname) ? empname : c.SerialIDEmployee;


                Serialized = true;

                ATR.Data.STATION currentStation = Csla.WORMapper.WORMapperBusinessBase<ATR.Data.STATION>.Get(CribBin);

                if (currentStation != null)
                    DefaultQty = currentStation.EffectiveDefaultQty;
                else
                    DefaultQty = 1;

                // A serial counts as one unit, so the result is 1 when DefaultQty is 1 or less,
                // and 0 when DefaultQty is larger (for example 1 / 4 = 0).
                int uiCheckOutQty = (1) / Math.Max(DefaultQty, 1);
                CheckoutQty = ReturnQty = uiCheckOutQty;

                Crib = CMDATA.STATION.CribOf(c.CribBin);

                DateIssued = c.DateLastIssue;

                // Setting the status here stops the SerialStatus getter from querying for it.
                if (c.Status != null)
                    SerialStatus = (CMDATA.GaugeStatuses?)c.Status;

                AltBinDescription = (string.IsNullOrEmpty(Properties.Settings.Default.AltBinDesc) || string.IsNullOrEmpty(CribBin)) ? "" :
                    Csla.WORMapper.WORMapperBusinessBase<ATR.Data.STATION>.GetField<string>("AltBinDescription",
                                                                             CribBin);
            }


            /// <summary>
            /// Backing cache for SerialStatus. Null means not yet read.
            /// </summary>
            private GaugeStatuses? _serialStatus = null;
            public int CheckOutNo { get; private set; }
            public string CribBin { get; private set; }
            public string Item { get; private set; }
            public int CheckoutQty { get; private set; }
            public int ReturnQty { get; set; }
            public string SerialId { get; private set; }
            public string Description1 { get; private set; }
            public string Description2 { get; private set; }
            public string Employee { get; private set; }
            public string IssuedTo { get; private set; }
            public int DefaultQty { get; private set; }
            public CMDATA.ItemTypes ItemType { get; private set; }
            public bool Serialized { get; private set; }
            public int Crib { get; private set; }

            public string User1 { get; private set; }
            public string User2 { get; private set; }
            public string User3 { get; private set; }
            public string User4 { get; private set; }
            public string User5 { get; private set; }
            public string User6 { get; private set; }
            public DateTime? DateIssued { get; private set; }

            public string AltBinDescription { get; private set; }

            /// <summary>
            /// Loads the status on first read from ItemSerial when connected, or from LocalSerial
            /// otherwise, and caches it. Later reads do not reflect changes made elsewhere. With an
            /// empty SerialId it stays null.
            /// </summary>
            public GaugeStatuses? SerialStatus
            {
                get
                {
                    if (_serialStatus == null && !string.IsNullOrEmpty(SerialId))
                    {
                        int status = ATRLiteManager.Connected ? ItemSerial.GetField<int>("Status", SerialId)
                            : LocalSerial.GetField<int>("Status", SerialId);

                        _serialStatus = (GaugeStatuses)(status);
                    }

                    return _serialStatus;
                }

                private set
                {
                    _serialStatus = value;
                }
            }

            /// <summary>
            /// Chooses whether the machine is driven for this return, then runs the full return.
            /// Normal, exchange and unusable returns always drive it. Scrap and in-repair returns
            /// drive it only when their OpensBin settings are on, and any other code (such as
            /// NoConfirmInRepairReturn) does not.
            /// </summary>
            public bool DoReturn(ATRReturnManager manager, ReturnCodes code)
            {
                bool inspectKitItem = code == ReturnCodes.NormalReturnOfUsedItem
                    || code == ReturnCodes.ExchangeForNewReturn
                    || ((code == ReturnCodes.ScrapReturn) && Properties.Settings.Default.ScrapReturnOpensBin)
                    || ((code == ReturnCodes.InRepairReturn) && Properties.Settings.Default.InRepairReturnOpensBin)
                    || code == ReturnCodes.UnusableReturn;

                return DoReturn(manager, code, inspectKitItem);
            }

            /// <summary>
            /// Online return. It fills the manager, runs kit inspection, collects reason codes,
            /// usage and the checklist, and checks broken rules with prompts. Then it drives the
            /// machine if asked, saves with retries, and updates local records. Every exit restores
            /// the application role, and clears the employee if it was set here.
            /// </summary>
            public bool DoReturn(ATRReturnManager manager, ReturnCodes code, bool doSomeMachineStuff)
            {
                // Saved so every return path can put the role back after it is switched to ATRLite
                // below.
                ContextHelper.ApplicationRoleType previousRole = ContextHelper.ApplicationRole;

                // Without a valid license the whole return is done offline and nothing below runs.
                if (!LicenseHelper.CheckLicense())
                    return DoOfflineReturn(manager, code, doSomeMachineStuff);

                // When no one is logged in, the configured default employee is used for this
                // return only and cleared at each exit.
                bool setEmployeeId = string.IsNullOrEmpty(ATRLiteManager.Global.CurrentEmployee);

                if (setEmployeeId)
                    ATRLiteManager.Global.CurrentEmployee = Properties.Settings.Default.DefaultEmployee;

                ContextHelper.ApplicationRole = ContextHelper.ApplicationRoleType.ATRLite;

                bool retVal = false;

                // The quantity passed is in units, not UI steps: ReturnQty 3 with DefaultQty 4
                // returns 12.
                manager.AddSingleReturn(_checkout, code, ReturnQty * DefaultQty);

                // The single bin just added is read as the first ReturnList entry, which every
                // step below works on.
                ReturnBin returnBin = manager._manager.ReturnList[0];
                returnBin.LotNo = _checkout.LotNo;

                try
                {
                    // A failed kit inspection turns the return into UnusableReturn on both the bin
                    // and the local code. The reason-code, status-reason and local-status logic
                    // below then follow the changed code.
                    if (!InspectKit(_checkout.Item, _checkout.SerialID))
                    {
                        returnBin.Action = code = ReturnCodes.UnusableReturn;
                    }
                }
                catch (KitInspection.KitCancelException)
                {
                    if (setEmployeeId)
                        ATRLiteManager.Global.CurrentEmployee = null;
                    ContextHelper.ApplicationRole = previousRole;
                    return false;
                }

                // A reason is requested only when the bin has none yet. The setting used depends
                // on the code: normal uses ReturnReasonCodeRequired, unusable uses
                // RetUnusableReasonRequired, scrap uses RetScrapReasonRequired, and every other
                // code falls back to ReturnReasonCodeRequired.
                bool requireReturnReason = string.IsNullOrEmpty(returnBin.TransReasonCode) ? ((code == ReturnCodes.NormalReturnOfUsedItem)
                    ? Properties.Settings.Default.ReturnReasonCodeRequired
                    : (code == ReturnCodes.UnusableReturn)
                    ? Properties.Settings.Default.RetUnusableReasonRequired
                    : (code == ReturnCodes.ScrapReturn)
                    ? Properties.Settings.Default.RetScrapReasonRequired : Properties.Settings.Default.ReturnReasonCodeRequired) : false;

                // A status-change reason is asked for only on unusable returns, and only when the
                // RetSerialStatusUnusableFlag setting is on.
                bool requireStatusReason = Properties.Settings.Default.RetSerialStatusUnusableFlag && (code == ReturnCodes.UnusableReturn);

                // The getters are events; invoking one with several handlers yields the last
                // handler's value. With no subscriber, no code is set.
                if (requireStatusReason && manager.SerialStatusReasonCodeGetter != null)
                {
                    manager._manager.ReturnList[0].StatusChangeReasonCode = manager.SerialStatusReasonCodeGetter();
                }

                if (requireReturnReason && manager.ReasonCodeGetter != null)
                {
                    manager._manager.ReturnList[0].TransReasonCode = manager.ReasonCodeGetter();
                }

                // Items that track usage, or certain gauges (see RequiresUsage), need a usage
                // count. A result of -1 means the user cancelled, and the return is abandoned.
                if (RequiresUsage())
                {
                    string message = CMBOL.Properties.Resources.IDS_KEYUSAGE;
                    int keyUsage = ATRLiteManager.Global.AskUserQuantity(message);
                    if (keyUsage == -1)
                    {
                        if (setEmployeeId)
                            ATRLiteManager.Global.CurrentEmployee = null;
                        ContextHelper.ApplicationRole = previousRole;
                        return false;
                    }
                    manager._manager.ReturnList[0].Usage = keyUsage;
                }

                retVal = true;

                // Taken just before the checklist so the recorded span covers only the checklist.
                DateTime CheckListStart = DateTime.Now;

                if (manager._manager.ReturnList[0].RequiresCheckList)
                {
                    bool? result = ATRLiteManager.Global.VerifyChecklist(CMDATA.INVENTRY.Get(manager._manager.ReturnList[0].ItemNumber), 1);
                    // A null or false checklist result fails the return, though the rule checks
                    // below still run and may show messages.
                    if (!(result ?? false))
                    {
                        retVal = false;
                    }
                }

                if (retVal)
                {
                    // Marked complete whenever the return is still going ahead, including items
                    // that need no checklist.
                    manager._manager.ReturnList[0].CheckListComplete = true;

                    if (Properties.Settings.Default.RecordChecklistDuration && manager._manager.ReturnList[0].RequiresCheckList)
                    {
                        manager._manager.ReturnList[0].CheckListTimespan = DateTime.Now.Subtract(CheckListStart);

                    }
                }

                // The alarm may be a machine itself or a machine's hardware interface. The first
                // match wins, and with none the alarm pulses are skipped.
                IAlarm alarm = MachineManager.GlobalManager.Machines.FirstOrDefault(m => m is IAlarm) as IAlarm;

                if (alarm == null)
                    alarm = MachineManager.GlobalManager.Machines.Select(m => m.HardwareInterface).FirstOrDefault(m => m is IAlarm) as IAlarm;

                // Broken rules are checked in a fixed order: bin errors, bin warnings, manager
                // errors, then manager warnings. Only the first case that applies is reported.
                // Errors always fail the return, and warnings fail it unless the user confirms.
                if (manager._manager.ReturnList[0].BrokenRulesCollection.ErrorCount > 0)
                {
                    if (alarm != null)
                        alarm.PulseAlarm(1000);

                    ATRLiteManager.Global.OnErrorMessage(manager._manager.ReturnList[0].BrokenRulesCollection.ToString());
                    retVal = false;
                }
                else if (manager._manager.ReturnList[0].BrokenRulesCollection.WarningCount > 0)
                {
                    var rulebin = manager._manager.ReturnList[0];
                    var quantityCheck = rulebin.BrokenRulesCollection.GetFirstMessage("Quantity", Csla.Validation.RuleSeverity.Warning);

                    string message = manager._manager.ReturnList[0].BrokenRulesCollection.ToString(Csla.Validation.RuleSeverity.Warning);

                    if (alarm != null)
                        alarm.PulseAlarm(1000);

                    // A warning from the bin quantity check gets its own Yes/No prompt. The rule's
                    // description is filled with the return quantity, the current checkout
                    // quantity and the return quantity again.
                    if (quantityCheck != null && quantityCheck.RuleName.Equals("rule://BinQuantityCheck/Quantity", StringComparison.CurrentCultureIgnoreCase))
                    {
                        message = string.Format(quantityCheck.Description, rulebin.Quantity, rulebin.CurrentCheckOut.Quantity, rulebin.Quantity);

                        if (ATRLiteManager.Global.OnWarningMessage(message, MessageBoxButtons.YesNo) != DialogResult.Yes)
                        {
                            retVal = false;
                        }
                    }
                    else
                    {
                        if (ATRLiteManager.Global.OnWarningMessage(message, MessageBoxButtons.OKCancel) != DialogResult.OK)
                        {
                            retVal = false;
                        }
                    }
                }
                else if (manager._manager.BrokenRulesCollection.ErrorCount > 0)
                {
                    if (alarm != null)
                        alarm.PulseAlarm(1000);

                    ATRLiteManager.Global.OnErrorMessage(manager._manager.BrokenRulesCollection.ToString(Csla.Validation.RuleSeverity.Error));
                    retVal = false;
                }
                else if (manager._manager.BrokenRulesCollection.WarningCount > 0)
                {
                    if (alarm != null)
                        alarm.PulseAlarm(1000);

                    if (ATRLiteManager.Global.OnWarningMessage(manager._manager.BrokenRulesCollection.ToString(Csla.Validation.RuleSeverity.Warning), MessageBoxButtons.OKCancel) != DialogResult.OK)
                    {
                        retVal = false;
                    }
                }

                if (retVal)
                {
                    // The machine is driven before saving, so a failed machine return means
                    // nothing is saved.
                    retVal = !doSomeMachineStuff || MachineManager.GlobalManager.Return(_checkout.CribBin, ReturnQty * DefaultQty);

                    // IsValid is checked again because the steps above (usage, reason codes) may
                    // have changed the bin after the rule checks.
                    if (retVal && manager._manager.IsValid && manager._manager.ReturnList[0].IsValid)
                    {
                        // Only a PersistenceException is retried, up to three attempts; after the
                        // third failure the return fails. Any other exception is shown and stops
                        // at once.
                        int retryCount = 3;
                        while (retryCount > 0)
                        {
                            try
                            {
                                // Save returns a new manager, which replaces the old one for the
                                // caller.
                                manager._manager = manager._manager.Save();
                                retVal = true;
                                break;
                            }
                            catch (Wilson.ORMapper.PersistenceException)
                            {
                                retVal = false;
                                retryCount--;
                            }
                            catch (Exception ex)
                            {
                                ATRLiteManager.Global.OnErrorMessage(ExceptionHelper.GetInnermostMessage(ex));
                                retVal = false;
                                break;
                            }
                        }
                    }
                    else
                        retVal = false;

                    if (retVal)
                    {
                        if (doSomeMachineStuff)
                        {
                            // After a save, the server's bin quantity is copied into the local
                            // station along with the receipt time, so the offline cache matches.
                            CMDATA.STATION cmstation = _checkout.Station.Refresh();

                            ATR.Data.STATION station = Csla.WORMapper.WORMapperBusinessBase<ATR.Data.STATION>.Get(_checkout.CribBin);

                            if (station != null)
                            {
                                station.DateLastReceipt = LocalDateTimeHelper.CurrentTime;
                                station.BinQuantity = cmstation.BinQuantity;
                                station.Save();
                            }
                            // On this online path the local checkout and serial are adjusted only
                            // when the machine was driven.
                            UpdateOfflineRecord(_checkout.Id, _checkout.SerialID, code);
                        }
                    }
                }
                if (setEmployeeId)
                    ATRLiteManager.Global.CurrentEmployee = null;

                ContextHelper.ApplicationRole = previousRole;

                return retVal;
            }

            /// <summary>
            /// Returns true when the item needs no inspection or has no serial. Otherwise it builds
            /// an inspection through KitVerification, which must be assigned, and returns the
            /// result of saving it. KitCancelException is passed up to the caller.
            /// </summary>
            private bool InspectKit(string itemNumber, string serialId)
            {
                if (KitInspection.ItemNeedsInspection(itemNumber) && !string.IsNullOrEmpty(serialId))
                {
                    var results = ATRReturnManager.KitVerification(itemNumber, serialId);
                    return results.SaveInspection();
                }

                return true;
            }

            /// <summary>
            /// Offline counterpart of DoReturn's machine decision. Here in-repair returns never
            /// drive the machine.
            /// </summary>
            public bool DoOfflineReturn(ATRReturnManager manager, ReturnCodes code)
            {
                bool inspectKitItem = code == ReturnCodes.NormalReturnOfUsedItem
                    || code == ReturnCodes.ExchangeForNewReturn
                    || ((code == ReturnCodes.ScrapReturn) && Properties.Settings.Default.ScrapReturnOpensBin)
                    || code == ReturnCodes.UnusableReturn;

                return DoOfflineReturn(manager, code, inspectKitItem);
            }

            /// <summary>
            /// Offline return. It runs kit inspection and collects reason codes, drives the machine
            /// if asked, and writes an AtrLiteTrans record with retries. It then raises the local
            /// bin quantity and adjusts the local checkout and serial. No broken-rule checks or
            /// license switch run here.
            /// </summary>
            public bool DoOfflineReturn(ATRReturnManager manager, ReturnCodes code, bool doSomeMachineStuff)
            {
                bool retVal = false;

                try
                {
                    // Kit inspection runs only for rows built from an online checkout, since only
                    // those set _checkout.
                    if (_checkout != null)
                        if (!InspectKit(_checkout.Item, _checkout.SerialID))
                        {
                            code = ReturnCodes.UnusableReturn;
                        }
                }
                catch (KitInspection.KitCancelException)
                {
                    return false;
                }

                string reasonCode = string.Empty;
                string statusReasonCode = string.Empty;

                // reasonCode is always empty at this point, so the per-code setting alone decides
                // whether a reason is asked for.
                bool requireReturnReason = string.IsNullOrEmpty(reasonCode) ? ((code == ReturnCodes.NormalReturnOfUsedItem)
                    ? Properties.Settings.Default.ReturnReasonCodeRequired
                    : (code == ReturnCodes.UnusableReturn)
                    ? Properties.Settings.Default.RetUnusableReasonRequired
                    : (code == ReturnCodes.ScrapReturn)
                    ? Properties.Settings.Default.RetScrapReasonRequired : Properties.Settings.Default.ReturnReasonCodeRequired) : false;

                bool requireStatusReason = Properties.Settings.Default.RetSerialStatusUnusableFlag && (code == ReturnCodes.UnusableReturn);

                if (requireStatusReason && manager.SerialStatusReasonCodeGetter != null)
                {
                    statusReasonCode = manager.SerialStatusReasonCodeGetter();
                }

                if (requireReturnReason && manager.ReasonCodeGetter != null)
                {
                    reasonCode = manager.ReasonCodeGetter();
                }

                // Uses the row's own CribBin, since _checkout may be null here.
                retVal = !doSomeMachineStuff || MachineManager.GlobalManager.Return(this.CribBin, ReturnQty * DefaultQty);

                if (retVal)
                {
                    int retryCount = 3;

                    while (retryCount > 0)
                    {
                        try
                        {
                            // A fresh record is created on each attempt, so a failed save leaves
                            // no partly filled object to reuse.
                            var atrTrans = Csla.WORMapper.WORMapperBusinessBase<ATR.Data.AtrLiteTrans>.Create();

                            atrTrans.CribBin = CribBin;
                            atrTrans.EmployeeID = ATRLiteManager.Global.CurrentEmployee;
                            atrTrans.IssuedTo = IssuedTo;
                            atrTrans.Item = Item;
                            atrTrans.TransTime = LocalDateTimeHelper.CurrentTime;
                            atrTrans.TransReasonCode = reasonCode;
                            atrTrans.StatusReasonCode = statusReasonCode;

                            string TransTypeDescriptor;
                            CMBOL.ATR.ATRTransType tType;

                            // Maps the return code to the transaction mode and its type
                            // descriptor. Codes not listed fall through to the final branch.
                            if (code == ReturnCodes.NormalReturnOfUsedItem)
                            {
                                TransTypeDescriptor = "RTOPN";
                                tType = CMBOL.ATR.ATRTransType.ATRRTN;
                            }
                            else if (code == ReturnCodes.ScrapReturn)
                            {
                                TransTypeDescriptor = "SCRPR";
                                tType = CMBOL.ATR.ATRTransType.ATRSCP;
                            }
                            else if (code == ReturnCodes.InRepairReturn)
                            {
                                TransTypeDescriptor = "RETN";
                                tType = CMBOL.ATR.ATRTransType.ATRREP;

                            }
                            else if (code == ReturnCodes.NoConfirmInRepairReturn)
                            {
                                TransTypeDescriptor = "RETN";
                                tType = CMBOL.ATR.ATRTransType.ATRREPR;
                            }
                            else if (code == ReturnCodes.UnusableReturn)
                            {
                                TransTypeDescriptor = "RETN";
                                tType = CMBOL.ATR.ATRTransType.ATRDMG;
                            }
                            else
                            {
                                // In the fallback, exchanges and items of type Unused are recorded
                                // as ATRTURN/"RETNW"; anything else as a plain ATRRTN/"RETN".
                                bool isKey = ItemType == CMDATA.ItemTypes.Unused;
                                if (code == ReturnCodes.ExchangeForNewReturn || isKey)
                                {
                                    TransTypeDescriptor = "RETNW";
                                    tType = CMBOL.ATR.ATRTransType.ATRTURN;
                                }
                                else
                                {
                                    TransTypeDescriptor = "RETN";
                                    tType = CMBOL.ATR.ATRTransType.ATRRTN;
                                }
                            }

                            atrTrans.Mode = (byte)tType;
                            atrTrans.TypeDescription = TransTypeDescriptor;

                            // Stored in units, for example 3 steps of 4 gives 12.
                            atrTrans.Quantity = ReturnQty * DefaultQty;
                            // Marked PROCESSING.
                            atrTrans.UpdateStatus = (byte)UpdateStatus.PROCESSING;
                            // The user fields come from the current session, not from the checkout
                            // being returned.
                            atrTrans.User1 = ATRLiteManager.Global.CurrentUser1;
                            atrTrans.User2 = ATRLiteManager.Global.CurrentUser2;
                            atrTrans.User3 = ATRLiteManager.Global.CurrentUser3;
                            atrTrans.User4 = ATRLiteManager.Global.CurrentUser4;
                            atrTrans.User5 = ATRLiteManager.Global.CurrentUser5;
                            atrTrans.User6 = ATRLiteManager.Global.CurrentUser6;

                            atrTrans.SerialID = SerialId;

                            atrTrans.Save();

                            retVal = true;
                            break;

                        }
                        catch (Wilson.ORMapper.PersistenceException)
                        {
                            retVal = false;

                            retryCount--;
                        }
                        catch (Exception ex)
                        {
                            ATRLiteManager.Global.OnErrorMessage(ExceptionHelper.GetInnermostMessage(ex));
                            retVal = false;
                            break;
                        }

                    }

                }
                else
                    retVal = false;

                if (retVal)
                {
                    if (doSomeMachineStuff)
                    {
                        ATR.Data.STATION station = Csla.WORMapper.WORMapperBusinessBase<ATR.Data.STATION>.Get(CribBin);

                        if (station != null)
                        {
                            // BinQuantity.Value throws InvalidOperationException if the local
                            // quantity is null.
                            station.BinQuantity = station.BinQuantity.Value + (ReturnQty * DefaultQty);
                            station.Save();
                        }
                    }

                    // Unlike the online path, local records are adjusted even when the machine was
                    // not driven.
                    UpdateOfflineRecord(CheckOutNo, SerialId, code);
                }

                return retVal;

            }

            /// <summary>
            /// Brings the local checkout and serial in line after a return. A partial return
            /// reduces the checkout quantity, and a full return deletes it. The serial's status is
            /// then set according to the return code.
            /// </summary>
            private void UpdateOfflineRecord(int checkoutno, string serialid, ReturnCodes code)
            {
                // Fix up the checkout
                ATRLiteManager.Logger.InfoFormat("Adjusting/Removing Local Checkout record for {0}", checkoutno);

                // When the number does not find a record (for example -1 for a serial-only row),
                // ResolveCheckOutRecord searches by serial, bin, item and employee.
                ATR.Data.CHECKOUT coutobj = ATR.Data.CHECKOUT.Get(checkoutno) ?? ResolveCheckOutRecord();

                if (coutobj != null)
                {
                    // Reduce the quantity on a partial return
                    if (coutobj.Quantity > (ReturnQty * DefaultQty) && coutobj.Quantity != null)
                    {
                        coutobj.Quantity = (short?)(coutobj.Quantity - (ReturnQty * DefaultQty));
                    }
                    else
                        coutobj.Delete();

                    coutobj.Save();
                }

                if (!string.IsNullOrEmpty(serialid))
                {
                    ATRLiteManager.Logger.InfoFormat("Updating Serial Status {0}", serialid);

                    // Available is the default. The listed codes map to other statuses, with the
                    // no-confirm in-repair and in-repair codes written as the raw numbers 7 and
                    // 10.
                    int status = (int)GaugeStatuses.Available;
                    if (code == ReturnCodes.UnusableReturn)
                        status = (int)GaugeStatuses.Unusable;
                    else if (code == ReturnCodes.NoConfirmInRepairReturn)
                        status = 7;
                    else if (code == ReturnCodes.InRepairReturn)
                        status = 10;
                    else if (code == ReturnCodes.ScrapReturn)
                        status = (int)GaugeStatuses.Scrapped;
                    else if (code == ReturnCodes.TransferReturn)
                        status = (int)GaugeStatuses.Lost;

                    // The serial is looked up by the row's SerialId.
                    LocalSerial localSerial = LocalSerial.Get(SerialId);

                    if (localSerial != null)
                    {
                        localSerial.Status = status;
                        localSerial.StatusDate = LocalDateTimeHelper.CurrentTime;
                        // The employee on the local serial is cleared along with the status
                        // change.
                        localSerial.SerialIDEmployee = string.Empty;
                        localSerial.Save();
                    }
                }
            }

            /// <summary>
            /// Finds the local checkout for this row. It tries by checkout number first, then the
            /// first checkout with the same serial. For a row with no serial, it matches on bin and
            /// employee, then item and employee. Returns null when nothing matches.
            /// </summary>
            public ATR.Data.CHECKOUT ResolveCheckOutRecord()
            {
                ATR.Data.CHECKOUT coutobj = ATR.Data.CHECKOUT.Get(CheckOutNo);

                if (coutobj != null)
                    return coutobj;

                if (!string.IsNullOrEmpty(SerialId))
                {
                    coutobj = Data.CHECKOUT.GetFirst("SerialID={0}", string.Empty, SerialId);
                }
                else if (coutobj == null)
                {
                    // The bin and item lookups run only when at least one checkout exists for that
                    // bin, or failing that for that item.
                    var binCheckout = ATR.Data.CHECKOUT.GetFirst("CribBin={0}", string.Empty, CribBin);

                    if (binCheckout != null)
                    {
                        coutobj = ATR.Data.CHECKOUT.GetFirst("CribBin={0} AND Employee={1}", string.Empty, CribBin, IssuedTo);

                        if (coutobj == null)
                        {
                            coutobj = ATR.Data.CHECKOUT.GetFirst("Item={0} AND Employee={1}", string.Empty, Item, IssuedTo);
                        }
                    }

                    else if (ATR.Data.CHECKOUT.GetFirst("Item={0}", string.Empty, Item) != null)
                    {
                        coutobj = ATR.Data.CHECKOUT.GetFirst("Item={0} AND Employee={1}", string.Empty, Item, IssuedTo);
                    }
                }

                return coutobj;
            }

            /// <summary>
            /// True when the checkout tracks usage, or when its serial is a gauge whose certify
            /// interval is counted in Days with a positive interval. Always false for rows without
            /// an online checkout.
            /// </summary>
            public bool RequiresUsage()
            {
                bool requiresUsage = false;

                if (_checkout != null)
                {
                    if (_checkout.IsTrackUsage)
                    {
                        requiresUsage = true;
                    }
                    else if (!string.IsNullOrEmpty(_checkout.SerialID))
                    {
                        Gauge gauge = Gauge.Get(_checkout.SerialID);

                        if (gauge != null)
                        {
                            int? iCalIntervalType = null,
                                iCertIntervalType = null;

                            // The interval types are filled through the ref arguments, and only
                            // the certify interval is checked afterwards.
                            if (SerialItemManager.TypedGetCertifyIntervalType(gauge, gauge.InventryGauge,
                                                                                ref iCalIntervalType,
                                                                                ref iCertIntervalType) == ValviVik.CribMaster.Data.CertIntervalType.Days)
                            {
                                if (iCertIntervalType.GetValueOrDefault(0) > 0)
                                    requiresUsage = true;
                            }
                        }
                    }
                }

                return requiresUsage;
            }

            /// <summary>
            /// Marks the serial Lost through a StatusSetter, showing errors and asking about
            /// warnings the same way DoReturn does. After a successful save it deletes the first
            /// local checkout for that serial and sets the local serial to Lost with no employee.
            /// </summary>
            internal bool SetSerialStatusToLOST(ATRReturnManager manager)
            {
                bool retVal = true;

                string statusReasonCode = string.Empty;

                // A reason code is asked for only when the global Options/PromptForStatusRC8
                // setting is on (default false) and a handler is subscribed.
                if (CMDATA.Util.GlobalSettingsCache.Get("Options", "PromptForStatusRC8", false))
                    if (manager.LOSTSerialIdReasonCodeGetter != null)
                        statusReasonCode = manager.LOSTSerialIdReasonCodeGetter();

                StatusSetter statusSetter = StatusSetter.Create(SerialId, GaugeStatuses.Lost);

                statusSetter.StatusReasonCode = statusReasonCode;

                if (statusSetter.BrokenRulesCollection.ErrorCount > 0)
                {
                    ATRLiteManager.Global.OnErrorMessage(statusSetter.BrokenRulesCollection.ToString());
                    retVal = false;
                }
                else if (statusSetter.BrokenRulesCollection.WarningCount > 0)
                {
                    if (ATRLiteManager.Global.OnWarningMessage(statusSetter.BrokenRulesCollection.ToString(Csla.Validation.RuleSeverity.Warning),
                        MessageBoxButtons.OKCancel) != DialogResult.OK)
                    {
                        retVal = false;
                    }
                }

                // Local records change only after the server status change is saved.
                if (retVal && statusSetter.IsValid)
                {
                    statusSetter = statusSetter.Save();


                    ATRLiteManager.Logger.InfoFormat("Removing Local Checkout record for {0}", CheckOutNo);

                    var coutobj = ATR.Data.CHECKOUT.GetFirst("SerialId={0}", string.Empty, SerialId);
                    
                    if (coutobj != null)
                    {
                        coutobj.Delete();
                        coutobj.Save();
                    }

                    var localSerial = LocalSerial.Get(SerialId);

                    if (localSerial != null)
                    {
                        localSerial.Status = (int)GaugeStatuses.Lost;
                        localSerial.StatusDate = LocalDateTimeHelper.CurrentTime;
                        localSerial.SerialIDEmployee = string.Empty;

                        localSerial.Save();
                    }


                }

                return retVal;
            }
        }

        /// <summary>
        /// Loads one checkout into the manager as its single return. ReturnQty is in units. The
        /// current crib is switched to the checkout's crib while the ReturnBin is built, then set
        /// to the client crib, not back to whatever it was before.
        /// </summary>
        public void AddSingleReturn(CMDATA.CHECKOUT checkout, ReturnCodes code, int returnQty)
        {
            int crib = checkout.CribBin.CribOf();

            ContextHelper.CurrentCrib = crib;

            _manager.SingleCheckOut = new CMBOL.Managers.IssueManager.ReturnBin(checkout, returnQty, code);
            _manager.ItemNumber = checkout.Item;

            // With login required, the logged-in employee records the return; otherwise it is
            // recorded under the checkout's own employee. Both the employee and scanned employee
            // IDs get the same value.
            _manager.EmployeeID = _manager.ScannedEmployeeID =
                Properties.Settings.Default.RequireLoginForReturn ? ATRLiteManager.Global.CurrentEmployee : checkout.Employee;
            _manager.SerialID = checkout.SerialID;

            _manager.User1 = checkout.User1;
            _manager.User2 = checkout.User2;
            _manager.User3 = checkout.User3;
            _manager.User4 = checkout.User4;
            _manager.User5 = checkout.User5;
            _manager.User6 = checkout.User6;

            ContextHelper.CurrentCrib = ATRLiteManager.Global.ClientCrib;
        }

        /// <summary>
        /// Factory taking an item number and a serial ID. InspectKit calls it, so it must be
        /// assigned before any kit item is returned.
        /// </summary>
        public static Func<string, string, KitInspection> KitVerification { get; set; }

        /// <summary>
        /// Changes the action of the bin set by AddSingleReturn, which must have run first.
        /// </summary>
        public void ChangeSingleReturnCode(ReturnCodes code)
        {
            _manager.SingleCheckOut.Action = code;
        }

        /// <summary>
        /// Callback for Get user Reason Code.
        /// </summary>
        public event Func<string> ReasonCodeGetter;

        /// <summary>
        /// Asked for a status reason when a serial is marked Lost and the global prompt setting is
        /// on.
        /// </summary>
        public event Func<string> LOSTSerialIdReasonCodeGetter;

        /// <summary>
        /// Asked for a status-change reason on unusable returns when RetSerialStatusUnusableFlag is
        /// on.
        /// </summary>
        public event Func<string> SerialStatusReasonCodeGetter;
    }
}
