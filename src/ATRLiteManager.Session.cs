/*
 * Manages the employee session: it tracks and caches the current employee, and it saves the
 * in-memory pending transaction list to the local store. Each saved transaction is copied into
 * local checkout and serial records. It also handles logout, switches the thread culture to the
 * employee's language, and logs startup with the computed down time. It answers whether any items
 * are still out by checking pending, local and server data. Every change to _pendingTrans happens
 * under _pendingTransSyncer, and CheckItemsOut holds _itemsoutexistLock. Logout saves pending
 * transactions before ClearOutLoginValues runs, so the employee id is still set when the records
 * are written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ValviVik.ATR.Data;
using ValviVik.ATR.BOL.Properties;
using ValviVik.ATR.BOL;
using Csla.WORMapper;
using Csla;
using System.Diagnostics;
using CommonResources;
using ValviVik.CribMaster.BOL.Managers.IssueManager;
using ValviVik.CribMaster.BOL;
using CMAppSync;
using System.Windows.Forms;
using ValviVik.CribMaster.Data;
using System.IO;
using ValviVik.ATR.MachineManagement.Hardware;
using System.Collections;
using System.Globalization;
using System.Runtime.CompilerServices;
using ValviVik.CribMaster.Data.Util;
using ValviVik.CribMaster.Util;
using STATION = ValviVik.ATR.Data.STATION;


namespace ValviVik.ATR.BOL
{
    public partial class ATRLiteManager : System.ComponentModel.IComponent
    {
        /// <summary>
        /// Backing delegate for CurrentEmployeeValueChanged. It is invoked only from
        /// OnCurrentUserChanged.
        /// </summary>
        private Action<string> _currentEmployeeValueChanged;
        public event Action<String> CurrentEmployeeValueChanged
        {
            add { _currentEmployeeValueChanged += value; }
            remove { _currentEmployeeValueChanged -= value; }
        }

        /// <summary>
        /// Stamps val into User5 of every in-progress pending transaction whose User5 is empty or
        /// differs from val, ignoring case. For example, with val "A12", an entry holding "a12" is
        /// left as it is and an entry holding null becomes "A12". The lock keeps this from
        /// interleaving with the save methods, which use the same lock.
        /// </summary>
        private void SetPendingTransesToUser5(string val) {
            lock (_pendingTransSyncer)
            {
                var transesInProgress = Global.GetPendingTransactionsInProgress().Where(o=>string.IsNullOrEmpty(o.User5) || !o.User5.Equals(val, StringComparison.CurrentCultureIgnoreCase));
                foreach (var o in transesInProgress) {
                    o.User5 = val;
                }
            }
        }

        /// <summary>
        /// Same as SetPendingTransesToUser5, but for User6.
        /// </summary>
        private void SetPendingTransesToUser6(string val) {
            lock (_pendingTransSyncer)
            {
                var transesInProgress = Global.GetPendingTransactionsInProgress().Where(o=>string.IsNullOrEmpty(o.User6) || !o.User6.Equals(val, StringComparison.CurrentCultureIgnoreCase));
                foreach (var o in transesInProgress) {
                    o.User6 = val;
                }
            }
        }

        /// <summary>
        /// Returns a cached Employee and reloads it only when CurrentEmployee names a different id
        /// (compared ignoring case). An empty or null CurrentEmployee clears the cache and returns
        /// null.
        /// </summary>
        public Employee FetchCurrentEmployee() {
            if (string.IsNullOrEmpty(this.CurrentEmployee))
                this._currentEmp = null;
            else if (this._currentEmp == null)
                this._currentEmp = WORMapperBusinessBase<Employee>.Get(this.CurrentEmployee);
            else if (this._currentEmp != null && !this._currentEmp.Id.Equals(this.CurrentEmployee, StringComparison.CurrentCultureIgnoreCase))
                this._currentEmp = WORMapperBusinessBase<Employee>.Get(this.CurrentEmployee);
            else if (!this._currentEmp.Id.Equals(this.CurrentEmployee, StringComparison.CurrentCultureIgnoreCase))
                this._currentEmp = WORMapperBusinessBase<Employee>.Get(this.CurrentEmployee);
            return this._currentEmp;
        }

        /// <summary>
        /// For authenticating only, not a current employee!
        /// </summary>
        public Employee FetchEmployee(string employeeId) {
            // Kept in _authenticatedEmp, apart from _currentEmp, so an authentication lookup never
            // replaces the cached current employee.
            this._authenticatedEmp = WORMapperBusinessBase<Employee>.Get(employeeId);
            return this._authenticatedEmp;
        }

        /// <summary>
        /// Raises CurrentEmployeeValueChanged with newUser. With no subscribers it does nothing.
        /// </summary>
        public void OnCurrentUserChanged(string newUser) {
            if (_currentEmployeeValueChanged != null)
                _currentEmployeeValueChanged(newUser);
        }

        /// <summary>
        /// Saves each pending transaction that has an RFID number, another RFID number or a
        /// positive quantity. If employeeId is given, it first overwrites that transaction's
        /// EmployeeID. The list is then rebuilt from the failed saves only, so entries that fail
        /// all three tests are dropped without saving. For example, with three entries (one with no
        /// RFID and quantity 0, one that saves, one that throws), only the throwing entry remains
        /// afterwards. The idle timer is reset after the lock is released.
        /// </summary>
        public void SavePendingTranses(string employeeId) {
            Logger.Info("About to save pending transes");

            // The caller's stack is captured so the debug log shows which path triggered the save.
            StackTrace stackTrace = new StackTrace();

            Logger.DebugFormat("Stacktrace for saving pending transes:\r\n{0}", stackTrace.ToString());

            lock (_pendingTransSyncer)
            {
                var unsaved = new List<AtrLiteTrans>();
                if (_pendingTrans != null && _pendingTrans.Count > 0)
                {
                    for (int i = 0; i < _pendingTrans.Count; i++)
                    {
                        if (!(_pendingTrans[i].RFIDNo.HasValue || _pendingTrans[i].OtherRfidNo.HasValue ||
                            _pendingTrans[i].Quantity.GetValueOrDefault() > 0))
                        {
                            continue;
                        }

                        AtrLiteTrans transSave = null;

                        try
                        {
                            transSave = _pendingTrans[i];
                            if (!string.IsNullOrEmpty(employeeId) && !string.Equals(transSave.EmployeeID, employeeId, StringComparison.InvariantCultureIgnoreCase))
                            {
                                transSave.EmployeeID = employeeId;
                            }

                            // Save returns the stored instance. That returned object, not the list
                            // entry, is passed to AddToCheckOut, so the checkout row links to the
                            // saved transaction's Id.
                            transSave = transSave.Save();

                            AddToCheckOut(transSave);

                            Logger.InfoFormat("Saved transaction {0} locally", transSave);
                        } catch (Exception ex)
                        {
                            // When the failure came before transSave was assigned, the list entry
                            // is used for the log message. The entry kept for a retry is always
                            // the original list element.
                            if (transSave == null && _pendingTrans.Count >= i) 
                            {
                                transSave = _pendingTrans[i];
                            }
                            Logger.Error(string.Format("Unable to save transaction {0} locally", transSave), ex);
                            unsaved.Add(_pendingTrans[i]);
                        }
                    }
                }
                else
                {
                    Logger.Info("Null or empty pending transaction list...nothing saved");
                }
                // Clear followed by AddRange leaves only the entries whose save threw, in their
                // original order.
                _pendingTrans.Clear();
                _pendingTrans.AddRange(unsaved);
            }
            ResetIdleTime();
        }

        /// <summary>
        /// After a transaction is saved, mirrors it locally. When offline returns are allowed and
        /// the item is non-expendable or has FOD control above zero, it writes a CHECKOUT row that
        /// copies the employee, item, quantity, bin, time and all six user fields. For a serialized
        /// item it updates LocalSerial: Mode 0 gives status 2, any other mode gives 1. Failures are
        /// only logged, so the transaction stays saved even if this mirroring fails.
        /// </summary>
        private void AddToCheckOut(AtrLiteTrans t)
        {
            try
            {
                if (Settings.Default.AllowOfflineReturn)
                {
                    if (t.ItemObject.ItemType != (byte)ItemTypes.Expendable || t.ItemObject.ItemFODControl.GetValueOrDefault(0) > 0)
                    {
                        var checkout = ValviVik.ATR.Data.CHECKOUT.Create();
                        checkout.Employee = t.EmployeeID;
                        checkout.Item = t.Item;
                        checkout.Quantity = (short)t.Quantity;
                        checkout.DateIssued = t.TransTime;
                        checkout.CribBin = t.CribBin;
                        checkout.User1 = t.User1;
                        checkout.User2 = t.User2;
                        checkout.User3 = t.User3;
                        checkout.User4 = t.User4;
                        checkout.User5 = t.User5;
                        checkout.User6 = t.User6;
                        checkout.SerialID = t.SerialID;
                        // Links the checkout row back to the transaction it came from.
                        checkout.ATRLiteTransId = t.Id;
                        checkout = checkout.Save();
                        Logger.InfoFormat("Saved transaction {0} to local check out", t);
                    }
                }
                if (!String.IsNullOrEmpty(t.SerialID))
                {
                    LocalSerial ls = LocalSerial.Get(t.SerialID);
                    ls.Status = t.Mode == 0 ? 2 : 1;
                    ls.StatusDate = t.TransTime;
                    ls.DateLastIssue = t.TransTime;
                    ls.SerialIDEmployee = t.EmployeeID;
                    ls.Save();
                    Logger.InfoFormat("Updated Local Serial ID {0}", t.SerialID);
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("Checkout {0}", ex.Message);
            }
        }

        /// <summary>
        /// Saves only the pending transactions for one crib: those whose Crib matches, or whose
        /// CribBin maps to the crib through CribOf, and only those with a quantity above zero.
        /// Unlike the other overload, it does not rewrite EmployeeID. Entries that fail or do not
        /// match stay in the list, and only successful saves are removed.
        /// </summary>
        public void SavePendingTranses(int crib, string employeeId)
        {
            Logger.InfoFormat("About to save pending transes for crib {0}", crib);
            StackTrace stackTrace = new StackTrace();

            Logger.DebugFormat("Stacktrace for saving pending transes for crib {1}:\r\n{0}", stackTrace.ToString(),crib);
            lock (_pendingTransSyncer)
            {
                if (_pendingTrans != null)
                {
                    // The matches are copied into a new list because the loop removes items from
                    // _pendingTrans while it walks them.
                    var byCrib = new List<AtrLiteTrans>(_pendingTrans.Where(t=>t.Crib == crib || (!string.IsNullOrEmpty(t.CribBin) && MachineManagement.Utilities.CribOf(t.CribBin) == crib)).Where(t=>t.Quantity.GetValueOrDefault(0) > 0));
                    foreach (var pt in byCrib)
                    {
                        try
                        {
                            AtrLiteTrans ptSaved = pt.Save();
                            this._pendingTrans.Remove(pt);
                            AddToCheckOut(ptSaved);
                            Logger.InfoFormat("Saved transaction {0} locally", ptSaved);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(string.Format("Unable to save transaction {0} locally", pt), ex);
                        }
                    }
                }
                else
                {
                    Logger.Info("Null or empty pending transaction list...nothing saved");
                }
            }
            this.ResetIdleTime();
        }

        /// <summary>
        /// Ends the session. It resets the issue and red-flag state and saves pending transactions
        /// under the current employee. It records the session end time in slot 1 of
        /// _EmployeeSessionTime, then clears the login values. Without an RFID machine, _lastUpload
        /// is set to MinValue, and the CheckItemsOut callback is handed to the RFID manager only
        /// when a machine supports IShowCheckoutItems. With an RFID machine, items are checked out
        /// directly and _lastUpload is stamped with the current time.
        /// </summary>
        public void Logout() {
            MostRecentIssueBin = string.Empty;
            _currentIssueManager = null;
            RedFlagOverridden = false;
            OverRedFlagLimits = false;
            SuspendSync = false;
            Logger.InfoFormat("Employee {0} logging out", CurrentEmployee);
            // This must run before ClearOutLoginValues, which nulls CurrentEmployee.
            this.SavePendingTranses(CurrentEmployee);
            _EmployeeSessionTime[1] = LocalDateTimeHelper.CurrentTime;
            ClearOutLoginValues();
            if (!ValviVik.ATR.Hardware.MachineManager.GlobalManager.HaveRFIDMachine())   // remote machines require workstation to handle items checkout
            {
                _lastUpload = DateTime.MinValue;
                if (ValviVik.ATR.Hardware.MachineManager.GlobalManager.HaveMachineInterfaceType(typeof(IShowCheckoutItems)))
                {
                    ATRLiteRFID.GlobalManager.CheckItemsOut(CheckItemsOut);
                }
            }
            else
            {
                ATRLiteRFID.GlobalManager.CheckItemsOut();
                _lastUpload = DateTime.Now;
            }
        }

        /// <summary>
        /// Resets the employee, all six user values, the language, the work order and the supplier
        /// flag. The user table context goes back to Issue, and UserManager is logged out as well.
        /// </summary>
        public void ClearOutLoginValues()
        {
            this.CurrentEmployee = null;
            this.CurrentUser1 = null;
            this.CurrentUser2 = null;
            this.CurrentUser3 = null;
            this.CurrentUser4 = null;
            this.CurrentUser5 = null;
            this.CurrentUser6 = null;
            this.EmployeeLanguage = string.Empty;
            this.CurrentWO = null;
            this.CurrentUserTableContext = UserTableInfo.context.Issue;
            this.SupplierLoggedIn = false;
            UserManager.Global.Logout();
        }

        /// <summary>
        /// Backing delegate for OptionsRequired. If several handlers are attached, invoking the
        /// multicast Func returns the last handler's result.
        /// </summary>
        private Func<Settings> _optionsRequired;
        public event Func<Settings> OptionsRequired
        {
            add { _optionsRequired += value; }
            remove { _optionsRequired -= value; }
        }

        /// <summary>
        /// Uses the OptionsRequired provider when one is attached, otherwise Settings.Default.
        /// </summary>
        private Settings GetOptions() {
            if (this._optionsRequired != null)
                return this._optionsRequired();
            return Settings.Default;
        }

        internal Boolean Initialized { get; private set; }

        public ApplicationSync UpgradeChecker { get; private set; }

        public bool UpgradeReady { get { return _upgradeReady; } }

        /// <summary>
        /// True while an update is downloading, installing or ready to apply.
        /// </summary>
        public bool UpgradePending
        {
            get
            {
                return _downloadingUpdate || _upgrading || _upgradeReady;
            }
        }

        public void UpgradeApplication()
        {
            UpgradeChecker.RestartApplication();
        }

        /// <summary>
        /// Runs only when LetTriggerCheckAccess is set. It logs a DEVICE OPEN event that carries
        /// the employee's UDF values, and a false result from EventLogger.Log means access is
        /// refused. When warnOnFail is set, it shows the returned text cut before the first '!', or
        /// a disconnected message if the text is empty. For example, "Denied!code 5" is shown as
        /// "Denied". Returns true whenever the setting is off or the log call succeeds.
        /// </summary>
        public bool CheckTriggerAccess(bool warnOnFail)
        {
            if (Settings.Default.LetTriggerCheckAccess)
            {
                var accessMsg = string.Format("Crib {0}: Validate Employee {1} UDF Values ({2},{3},{4},{5},{6},{7})", Global.ClientCrib, Global.CurrentEmployee, Global.CurrentUser1, Global.CurrentUser2, Global.CurrentUser3, Global.CurrentUser4, Global.CurrentUser5, Global.CurrentUser6);
                string result;
                if (!EventLogger.Log(out result, accessMsg, ValviVik.CribMaster.Data.EventLogTypes.Message, "DEVICE OPEN", Global.ClientCrib.ToString()))
                {
                    if (warnOnFail)
                    {
                        if (string.IsNullOrEmpty(result))
                        {
                            result = ATRMessage.Unable_to_check_access_to_cabine_Machine_disconnected;
                        }
                        
                        var idx = result.IndexOf('!');
                        if (idx > -1)
                        {
                            result = result.Substring(0, idx);
                        }

                        Global.OnWarningMessage(result);
                    }
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Forwards machine event-log requests to EventLogger, casting the numeric type to
        /// EventLogTypes.
        /// </summary>
        void GlobalManager_EventLog(object sender, ValviVik.ATR.Hardware.MachineManager.EventLogEventArgs e)
        {
            EventLogger.Log(e.MsgFormat, (ValviVik.CribMaster.Data.EventLogTypes)e.EventLogType, e.Action, e.Key, e.MsgFormatParams);
        }

        /// <summary>
        /// Picks the employee's language, else the configured default, else the system default. A
        /// code of two letters or fewer is widened to a full culture. First it tries the doubled
        /// form, so "de" becomes "de-DE". Failing that, it takes the first culture name containing
        /// "xx-", and failing that it uses en-US. Both the UI and the formatting culture of the
        /// current thread are changed, and only when the name differs. Errors are logged rather
        /// than thrown.
        /// </summary>
        public void EnforceUICulture()
        {
            var newLanguage = (string.IsNullOrEmpty(Global.EmployeeLanguage) ? (string.IsNullOrEmpty(Properties.Settings.Default.DefaultLanguage) ? Global.SystemDefaultLanguage : Properties.Settings.Default.DefaultLanguage) : Global.EmployeeLanguage);

            try
            {
                if (!string.IsNullOrEmpty(newLanguage) && newLanguage.Length <= 2)
                {
                    // The culture list is loaded once and reused on later calls.
                    if (this.allCultures == null)
                    {
                        this.allCultures = CultureInfo.GetCultures(CultureTypes.AllCultures);
                    }
                    // derives a culture from a two letter language
                    var theCulture = this.allCultures.FirstOrDefault(q => q.Name.Equals(string.Format("{0}-{0}", newLanguage), StringComparison.InvariantCultureIgnoreCase));

                    if (theCulture != null)
                    {
                        newLanguage = theCulture.Name;
                    }
                    else
                    {
                        theCulture = this.allCultures.FirstOrDefault(q => q.Name.Contains(string.Format("{0}-", newLanguage)));
                        if (theCulture != null)
                        {
                            newLanguage = theCulture.Name;
                        }
                        else
                        {
                            newLanguage = "en-US"; //default culture
                        }
                    }
                }

                if (!string.IsNullOrEmpty(newLanguage) && !Thread.CurrentThread.CurrentUICulture.Name.Equals(newLanguage, StringComparison.InvariantCultureIgnoreCase))
                {
                    Logger.InfoFormat("Switching Language from {0} to {1}", Thread.CurrentThread.CurrentUICulture.Name, newLanguage);

                    Thread.CurrentThread.CurrentUICulture = new CultureInfo(newLanguage);
                    Thread.CurrentThread.CurrentCulture = new CultureInfo(newLanguage);
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("Failed to Switch Language from {0} to {1}" + " \n\r Exception {2} \n\rStackTrace:{3}", Thread.CurrentThread.CurrentUICulture.Name, newLanguage, ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Chooses the language like EnforceUICulture but uses this instance's
        /// SystemDefaultLanguage. It does not widen two-letter codes and changes only the UI
        /// culture. With no try/catch, an unknown name lets the CultureNotFoundException from the
        /// CultureInfo constructor reach the caller.
        /// </summary>
        public  void CurrentUICultureChanged()
        {
            var newLanguage = (string.IsNullOrEmpty(Global.EmployeeLanguage) ? 
                (string.IsNullOrEmpty(Properties.Settings.Default.DefaultLanguage) ? this.SystemDefaultLanguage : Properties.Settings.Default.DefaultLanguage)
                : Global.EmployeeLanguage);

            if (!string.IsNullOrEmpty(newLanguage) &&
                !Thread.CurrentThread.CurrentUICulture.Name.Equals(newLanguage, StringComparison.InvariantCultureIgnoreCase))
            {
                Logger.InfoFormat("Switching Language from {0} to {1}",
                    Thread.CurrentThread.CurrentUICulture.Name, newLanguage);

                Thread.CurrentThread.CurrentUICulture = new CultureInfo(newLanguage);
            }
        }

        /// <summary>
        /// True when every machine implements IRemote. As with LINQ All, an empty machine list also
        /// yields true.
        /// </summary>
        internal bool AllRemoteMachineTypes()
        {
            return ValviVik.ATR.Hardware.MachineManager.GlobalManager.Machines.All(m => m is IRemote);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void BirthAnnouncement()
        {
            // Logs the startup only while connected. It uses this crib's NetStatX row to report
            // how long the station was down, and any failure marks the connection as lost.
            if(Connected)
            {
                OnActionMessage(ATRMessage.Attempting_to_Log_Startup_in_EventLog);
                try
                {
                    DateTime now = DateTimeHelper.Now;
                    ValviVik.CribMaster.Data.NetStatX netstat = NetStatX.GetFirst("StationNumber={0}", "", ClientCrib);
                    if (netstat != null)
                    {
                        string days = string.Empty;
                        string hours = string.Empty;
                        string mins = string.Empty;
                        string sec = string.Empty;
                        // A missing LogTime uses now, which gives a zero span, so every down-time
                        // part stays empty.
                        DateTime lastlog = netstat.LogTime ?? now;
                        if (now < lastlog)
                        {
                            days = "Down Time Cannot Be Determined";
                        }
                        else
                        {
                            // Only the nonzero parts are included. For example, 1 day, 2 hours, 0
                            // minutes and 5 seconds produces " Days 1 Hours 2 Seconds 5".
                            TimeSpan time = now.Subtract(lastlog);
                            int t = time.Days;
                            if (t > 0)
                            {
                                days = string.Format(" Days {0}", t);
                            }
                            t = time.Hours;
                            if (t > 0)
                            {
                                hours = string.Format(" Hours {0}", t);
                            }
                            t = time.Minutes;
                            if (t > 0)
                            {
                                mins = string.Format(" Minutes {0}", t);
                            }
                            t = time.Seconds;
                            if (t > 0)
                            {
                                sec = string.Format(" Seconds {0}", t);
                            }
                        }
                        string message = string.Format("ATR Started, Crib {0}, Last Report {1:MMM dd yyyy HH:mm:ss}, Elapsed Down Time{2}{3}{4}{5}", ClientCrib, lastlog, days, hours, mins, sec);
                        EventLogger.Log(message, ValviVik.CribMaster.Data.EventLogTypes.Message, ValviVik.CribMaster.BOL.Properties.Resources.IDS_ATR, "ATR START");
                    }
                    else
                    {
                        string message = "ATR Started, Crib {0}, This is the initial report";
                        EventLogger.Log(message, ValviVik.CribMaster.Data.EventLogTypes.Message, ValviVik.CribMaster.BOL.Properties.Resources.IDS_ATR, "ATR Start", ClientCrib);
                    }
                }
                catch (Exception ex)
                {
                    SetDisconnected(ex);
                }
            }
        }

        private void LoadClientRegistration()
        {
            // Looks next to the executable for a file with the same base name and the extension
            // .RDC. For example, ATR.exe reads ATR.RDC from the startup folder, and the file's
            // text is stored in the CSLA client context under "RDC".
            string filepathname = Path.Combine(Application.StartupPath, Path.GetFileNameWithoutExtension(Application.ExecutablePath) + ".RDC");
            if (File.Exists(filepathname))
            {
                Csla.ApplicationContext.ClientContext["RDC"] = File.ReadAllText(filepathname);
            }
        }

        /// <summary>
        /// Logs that the current employee requested a redo on the most recent issue bin, then asks
        /// the machine manager to redo that bin.
        /// </summary>
        public void Redo() {
            string entry = string.Format(ValviVik.CribMaster.BOL.Properties.Resources.IDS_EMPLOYEESHITREDOONLOCATIONS, CurrentEmployee,MostRecentIssueBin);
            EventLogger.Log(entry, ValviVik.CribMaster.Data.EventLogTypes.Message, ValviVik.CribMaster.BOL.Properties.Resources.IDS_ATR, "");
            ValviVik.ATR.Hardware.MachineManager.GlobalManager.Redo(ATRLiteManager.Global.MostRecentIssueBin);
        }

        /// <summary>
        /// Reports the RFID manager's own flag and does no database checks.
        /// </summary>
        public bool ItemsOutExist()
        {
            return ATRLiteRFID.GlobalManager.ItemsCurrentlyOut;
        }

        /// <summary>
        /// Reports whether anything is still checked out, checking sources in order and stopping at
        /// the first hit. It first looks at pending issue-mode transactions or stored transactions
        /// with MODE 1 and UPDATESTATUS 1. While connected, it then queries server CHECKOUT rows,
        /// then serial items not checked in, each limited to the cribs in MyCribs. When not
        /// connected, it falls back to local CHECKOUT rows and local serials.
        /// </summary>
        public bool CheckItemsOut()
        {
            lock (_itemsoutexistLock)
            {
                bool rtn = false;
                if (this._pendingTrans.Any(t=>t.Mode==(byte)RFIDTransType.Issue) || WORMapperBusinessBase<AtrLiteTrans>.Count("MODE = 1 AND UPDATESTATUS = 1") > 0)
                {
                    rtn=true; 
                }
                else if ( Connected )
                {
                    try
                    {
                        SQLFilterBuilder builder = new SQLFilterBuilder();
                        // Builds the crib list one value at a time and removes the trailing comma
                        // afterwards. For MyCribs {"3","7"} this gives "...STATION.CRIB IN
                        // (3,7))".
                        builder.Append("EXISTS (SELECT * FROM STATION WHERE STATION.CRIBBIN = CHECKOUT.CRIBBIN AND STATION.CRIB IN (");
                        foreach (string s in Settings.Default.MyCribs)
                        {
                            builder.AppendFormat("{0},", int.Parse(s));
                        }
                        builder.Remove(builder.Length - 1, 1);
                        builder.Append("))");

                        rtn = WORMapperBusinessBase<ValviVik.CribMaster.Data.CHECKOUT>.Count(builder.GetFilterString(), builder.Parameters) > 0;
                        if (!rtn)
                        {
                            builder = new SQLFilterBuilder();
                            // A serial counts when its home crib is one of MyCribs or its bin
                            // belongs to a station in those cribs, and its status is not
                            // CheckedIn.
                            builder.Append("(HOMECRIB IN (");
                            foreach (string s in Settings.Default.MyCribs)
                            {
                                builder.AppendFormat("{0},", int.Parse(s));
                            }
                            builder.Remove(builder.Length - 1, 1);
                            builder.Append(")");
                            builder.Append(" OR EXISTS(SELECT * FROM STATION WHERE STATION.CRIBBIN = ITEMSERIAL.CRIBBIN AND STATION.CRIB IN (");
                            foreach (string s in Settings.Default.MyCribs)
                            {
                                builder.AppendFormat("{0},", int.Parse(s));
                            }
                            builder.Remove(builder.Length - 1, 1);
                            builder.Append(")))");
                            builder.AppendFormat(" AND STATUS<>{0}", (int)ItemSerialStatus.CheckedIn);
                            rtn = WORMapperBusinessBase<ItemSerial>.Count(builder.GetFilterString(), builder.Parameters) > 0;
                        }
                    }
                    catch (Exception ex)
                    {
                        SetDisconnected(ex);
                    }
                }
                // Reached whenever the connection is down at this point and nothing has been found
                // yet. That includes the case where the server query above failed and called
                // SetDisconnected.
                if (!Connected && !rtn)
                {
                    // An empty filter counts every local CHECKOUT row.
                    rtn = Csla.WORMapper.WORMapperBusinessBase<ValviVik.ATR.Data.CHECKOUT>.Count("", "") > 0;
                    if (!rtn)
                    {
                        SQLFilterBuilder builder = new SQLFilterBuilder();
                        builder.AppendFormat(" STATUS <> {0}", (int)ItemSerialStatus.CheckedIn);
                        rtn = Csla.WORMapper.WORMapperBusinessBase<ValviVik.ATR.Data.LocalSerial>.Count(builder.GetFilterString(), builder.Parameters) > 0;
                    }
                }
                return rtn;
            }
        }

        private void CheckRemoteContext()
        {
            if (Csla.ApplicationContext.ClientContext.Contains("RDC"))
            {
                Csla.ApplicationContext.ClientContext["RDCA"] = ValviVik.CribMaster.Util.Network.GetDefaultMACAddress();
            }
        }

        /// <summary>
        /// Adapts the machine error callback by showing the error and returning true only when the
        /// user answers OK.
        /// </summary>
        bool GlobalManager_MachineError(string message, string errorDetails, MessageBoxButtons buttons, Exception e)
        {
            return OnErrorMessage(message, errorDetails, false, e) == System.Windows.Forms.DialogResult.OK;
        }

        /// <summary>
        /// Loads every station and returns the bins whose Crib matches or whose bin maps to the
        /// crib through CribOf. The LINQ query is deferred, so the filter runs when the result is
        /// enumerated.
        /// </summary>
        public IEnumerable<string> GetCribBinsForCrib(int crib)
        {
            WORMapperBusinessListBase<STATION> stations = WORMapperBusinessBase<STATION>.GetAll();
            return (from o in stations where o.Crib == crib || MachineManagement.Utilities.CribOf(o.CribBin) == crib select o.CribBin);
        }

        /// <summary>
        /// Shows a progress message while settings sync, clears it afterwards, and uploads the
        /// global options only when uploadOptions is true.
        /// </summary>
        public void SyncSettings(bool uploadOptions)
        {
            Global.OnActionMessage(ATRMessage.Syncing_Application_Settings);
            ATRLiteOptions.SyncSettings();
            Global.OnActionMessage("");
            if (uploadOptions)
            {
                FirstTimeOptionsUpload();
    
            }
        }

        /// <summary>
        /// Saves the global options object through SaveToOptionChange.
        /// </summary>
        static void FirstTimeOptionsUpload()
        {
            ATRLiteOptions options = ATRLiteOptions.Global;
            options.SaveToOptionChange();
        }


        /// <summary>
        /// Upgrade checker errors are only logged; nothing is shown to the user.
        /// </summary>
        void UpgradeChecker_ErrorMessage(string message)
        {
            Logger.Error(message);
        }
    }
}
