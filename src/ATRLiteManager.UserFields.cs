/*
 * Builds the lists of inventory items and station bins that the issue screen may show, holds the
 * six employee user-field values with their descriptions, and keeps a locked list of pending
 * transactions. The item and bin lists both choose a crib list, either from a permission check or
 * from the MyCribs setting, and for restricted users pass it to GetIssueManagerFilteredBins. That
 * method caches its STATION query result, keyed by the issue criteria and by the SQL filter built
 * from them. Setting a CurrentUserN value pushes it onto pending transactions and refreshes its
 * description. GetAndApplyFetchOncePackage feeds a fetched employee into
 * GetEmployeeDefaultUserValues, which fills the current and local user fields.
 */
using log4net;
using log4net.Appender;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using ValviVik.ATR.BOL.Properties;
using ValviVik.ATR.Data;
using static ValviVik.ATR.Hardware.MachineManager;
using ValviVik.ATR.MachineManagement.MachineSpecificBL;
using ValviVik.CribMaster.BOL.Managers.IssueManager;
using ValviVik.CribMaster.Data;
using ValviVik.CribMaster.Data.Machines.Remote;
using ValviVik.CribMaster.Data.Util;
using Csla;
using Csla.WORMapper;

namespace ValviVik.ATR.BOL
{
    public partial class ATRLiteManager : IComponent
    {
        /// <summary>
        /// Returns rows of [CRIBBIN, ITEM] for stations whose item passes the issue manager's bin
        /// filter. The filter is built for the given cribs, the current employee, the six user
        /// values and the current work order. The last criteria, the last filter and the last
        /// result are cached, so repeated calls with the same inputs run no query.
        /// </summary>
        IEnumerable<object[]> GetIssueManagerFilteredBins(IEnumerable<int> cribs)
        {
            // The lock keeps the three cache fields consistent: they are compared and replaced by
            // one caller at a time.
            lock (_lockIssueFilteredBins)
            {
                // A null or empty crib list returns a new empty list. It neither queries nor
                // touches the cache.
                if (cribs == null || cribs.Count() == 0)
                    return new List<object[]>();

                IssueManager.Criteria criteria = new IssueManager.Criteria();
                criteria.EmployeeID = CurrentEmployee;
                criteria.User1 = CurrentUser1;
                criteria.User2 = CurrentUser2;
                criteria.User3 = CurrentUser3;
                criteria.User4 = CurrentUser4;
                criteria.User5 = CurrentUser5;
                criteria.User6 = CurrentUser6;
                criteria.CribList = new List<int>(cribs);
                // With no current work order the criteria carry a null WONo.
                criteria.WONo = CurrentWO == null ? null : (int?)CurrentWO.WONo;

                // First cache check: when Criteria.Equals matches the stored criteria, both the
                // DataPortal fetch and the SQL query are skipped.
                if (criteria.Equals(_filterCriteria) && _cachedStationFilteredList != null)
                    return _cachedStationFilteredList;
                IssueManager manager = Csla.DataPortal.Fetch<IssueManager>(criteria);
                // The criteria are stored only after the fetch returns, so a failed fetch leaves
                // the previous criteria in place.
                _filterCriteria = criteria;

                SQLFilterBuilder filter = manager.GetBinItemFilter(IssueManager.FilterOptions.None);
                // Second cache check: different criteria can still produce a filter equal to the
                // last one. In that case the cached rows are reused and only the fetch has been
                // paid for.
                if (_filterIssue != null && _filterIssue.Equals(filter) && _cachedStationFilteredList != null)
                    return _cachedStationFilteredList;

                // Column 0 is CRIBBIN and column 1 is ITEM, and callers index the rows by these
                // positions. The filter's values go in as parameters, not into the SQL text.
                List<object[]> list = SQLDataListParams.Execute("SELECT STATION.CRIBBIN, STATION.ITEM FROM STATION INNER JOIN INVENTRY ON STATION.Item = INVENTRY.ItemNumber WHERE " + filter.GetFilterString(), filter.Parameters);
                // Filter and rows are recorded only after the query returns.
                _filterIssue = filter;
                _cachedStationFilteredList = list;

                return list;
            }
        }

        /// <summary>
        /// Runs ItemQuantityCommand with an empty dictionary and returns what the command returns,
        /// presumably totals keyed by item.
        /// </summary>
        public Dictionary<string, int> GetItemTotals()
        {
            return ItemQuantityCommand.Execute(new Dictionary<string, int>());
        }

        /// <summary>
        /// Returns the inventory items shown on the issue screen. An item must pass a crit test on
        /// its item number and the red-flag price rule below.
        /// </summary>
        public IEnumerable<Inventry> GetIssueScreenItems()
        {
            // Accepts every item until a restriction or a disconnect narrows it.
            Func<string, bool> crit = i => true;

            if (Connected)
            {
                try
                {
                    List<int> myCribs = new List<int>();

                    // Crib security applies only when ATRTransSecurity and CribSecurity are both
                    // on and MyCribs is not empty.
                    bool bAllCribsSecurity = false;
                    try
                    {
                        bAllCribsSecurity = Settings.Default.ATRTransSecurity && Settings.Default.CribSecurity && Settings.Default.MyCribs.Count > 0;
                    }
                    catch (Exception ex)
                    {
                        // If reading the settings throws, the manager is marked disconnected. Crib
                        // security then follows StopLoginOnDisconnect.
                        SetDisconnected(ex);
                        bAllCribsSecurity = Settings.Default.StopLoginOnDisconnect;
                    }

                    if (bAllCribsSecurity)
                    {
                        // Replaces the crib list with the cribs for which the permission check
                        // passes for issuing items.
                        myCribs = PermissionChecker.CheckAllCribsPermissions("Transaction:Issue Items");
                    }
                    else if (myCribs.Count == 0)
                    { // only use default my cribs if we have no permissions to check
                        // Parses each MyCribs entry as an int. A non-numeric entry makes int.Parse
                        // throw, and the outer catch handles that like a disconnect.
                        if (Connected || !Settings.Default.StopLoginOnDisconnect)
                        {
                            myCribs = new List<int>(Settings.Default.MyCribs.Cast<string>().Select(c => int.Parse(c)));
                        }
                    }

                    // Only restricted users are narrowed to the filtered bins. Everyone else keeps
                    // the accept-all test.
                    if (IsUserRestricted())
                    {
                        var binList = GetIssueManagerFilteredBins(myCribs);
                        // Matches item numbers against column 1 of the cached rows. The Select and
                        // Distinct run again for every item tested. For example, rows
                        // ("1-A1","DRILL") and ("1-A2","DRILL") admit only "DRILL".
                        crit = i => binList.Select(o => o[1] as string).Distinct().Contains(i);
                    }
                }
                catch (Exception e)
                {
                    // Any failure in the crib, permission or filter steps marks the manager
                    // disconnected. With StopLoginOnDisconnect on, no item is shown. Otherwise
                    // crit is still accept-all, because it is only replaced after the filtered
                    // list has been obtained.
                    SetDisconnected(e);
                    if (Settings.Default.StopLoginOnDisconnect)
                        crit = i => false;
                }
            }
            else if (Settings.Default.StopLoginOnDisconnect)
                crit = i => false;

            IEnumerable<ValviVik.ATR.Data.STATION> bins = null;

            // Loads only when red-flag limits are enabled: the bins whose issue price is null or
            // 0, with the 0 passed as parameter {0}. bins stays null otherwise, which disables the
            // price rule below.
            if (Settings.Default.EnableRedFlagLimits)
                bins = WORMapperBusinessBase<Data.STATION>.GetReadOnlyList("issueprice is null or issueprice = {0}", "CRIBBIN", new object[] { 0 });

            // The inventory list is fetched now, but the Where clauses run when the result is
            // enumerated, so OverRedFlagLimits and RedFlagOverridden are read at that time. For
            // example, when over limits and not overridden, an item stocked only in bins priced 5
            // is dropped.
            return from o in Inventry.GetEditableRootList("").Where(o => crit(o.ItemNumber))
                   where bins == null
                         || !OverRedFlagLimits
                         || RedFlagOverridden
                         || bins.Any(b => b.Item == o.ItemNumber)
                   select o;
        }

        /// <summary>
        /// Logs out and returns true when StopLoginOnDisconnect is on and the connection is down.
        /// Otherwise it does nothing and returns false.
        /// </summary>
        private bool CheckStopLoginOnDisconnectLogout()
        {
            if (Settings.Default.StopLoginOnDisconnect && !Connected)
            {
                Logout();

                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the bins shown on the issue screen, using the same crib and restriction steps as
        /// GetIssueScreenItems but testing bin ids. The permission check and the MyCribs parsing
        /// run outside any try here, so their exceptions reach the caller.
        /// </summary>
        public IEnumerable<Data.STATION> GetIssueScreenBins()
        {
            List<int> myCribs = new List<int>();

            bool bAllCribsSecurity = false;
            try
            {
                if (Connected)
                {
                    bAllCribsSecurity = Settings.Default.ATRTransSecurity && Settings.Default.CribSecurity && Settings.Default.MyCribs.Count > 0;
                }
                else
                {
                    // When offline, crib security follows StopLoginOnDisconnect. With that setting
                    // on, the permission check still runs while disconnected.
                    bAllCribsSecurity = Settings.Default.StopLoginOnDisconnect;
                }
            }
            catch (Exception e)
            {
                SetDisconnected(e);
                bAllCribsSecurity = Settings.Default.StopLoginOnDisconnect;
            }

            if (bAllCribsSecurity)
            {
                myCribs = PermissionChecker.CheckAllCribsPermissions("Transaction:Issue Items");
            }
            else if (myCribs.Count == 0)
            { // only use default my cribs if we have no permissions to check
                if (Connected || !Settings.Default.StopLoginOnDisconnect)
                {
                    myCribs = new List<int>(Settings.Default.MyCribs.Cast<string>().Select(c => int.Parse(c)));
                }
            }

            Func<string, bool> crit = i => true;
            if (Connected)
            {
                try
                {
                    if (IsUserRestricted())
                    {
                        var binList = GetIssueManagerFilteredBins(myCribs);
                        // Matches bin ids against column 0 of the cached rows, the CRIBBIN column.
                        crit = i => binList.Select(o => o[0] as string).Distinct().Contains(i);
                    }
                }
                catch (Exception e)
                {
                    SetDisconnected(e);
                    if (Settings.Default.StopLoginOnDisconnect)
                        crit = i => false;
                }
            }
            else if (Settings.Default.StopLoginOnDisconnect)
                crit = i => false;

            // Keeps only stations that have an item, pass crit, and do not have BinType 1 (a null
            // type is kept). A bin is also dropped when the crib's machine excludes it. Unlike the
            // item list, the price rule here does not depend on EnableRedFlagLimits: when over
            // limits and not overridden, only bins with a null or zero issue price remain.
            return from o in Data.STATION.GetEditableRootList("ITEM IS NOT NULL").Where(o => crit(o.CribBin))
                   where o.BinType == null || o.BinType.Value != 1
                   let m = GlobalManager.Machines.Where(m => m.Crib == o.Crib
                            && m is IExcludeBins).FirstOrDefault() as IExcludeBins
                   where m == null || !m.Exclude(o.CribBin)
                   where !OverRedFlagLimits
                         || RedFlagOverridden
                         || o.IssuePrice.GetValueOrDefault(0.0M) == 0.0M
                   select o;
        }

        /// <summary>
        /// Looks up key in user table number friendlyUserTable (1 to 6 here) and returns its
        /// primary description.
        /// </summary>
        private string GetUserField(string key, int friendlyUserTable)
        {
            ValviVik.CribMaster.Data.Util.UserTableInfo info = GetUserTableInfo(friendlyUserTable);
            UserTableHelper helper = new UserTableHelper(info);
            return helper.PrimaryDescription(key);
        }

        /// <summary>
        /// The comparison ignores case under the current culture, so changing "abc" to "ABC" is a
        /// no-op that keeps the old casing and description. Null or empty clears User1Desc; any
        /// other value looks it up. This setter writes the same User1Desc as CurrentUser1, so
        /// whichever is set last wins.
        /// </summary>
        public string CurrentUserLocal1 { get { return _userLocal1; }
                set
                {
                    if (!String.Equals(_userLocal1, value, StringComparison.CurrentCultureIgnoreCase))
                    {
                        _userLocal1 = value;
                        if (String.IsNullOrEmpty(value))
                            User1Desc = "";
                        else
                            User1Desc = GetUserField(value, 1);
                    }
                }
        }
        /// <summary>
        /// Same pattern as CurrentUserLocal1, here for table 2 and User2Desc. The setters for 3 to
        /// 6 follow it with their own table number and description.
        /// </summary>
        public string CurrentUserLocal2 {
            get
            {
                return _userLocal2;
            }
            set
            {
                if (!String.Equals(_userLocal2, value, StringComparison.CurrentCultureIgnoreCase))
                {
                    _userLocal2 = value;
                    if (String.IsNullOrEmpty(value))
                        User2Desc = "";
                    else
                        User2Desc = GetUserField(value, 2);
                }
            }
        }
        public string CurrentUserLocal3 {
            get
            {
                return _userLocal3;
            }
            set
            {
                if (!String.Equals(_userLocal3, value, StringComparison.CurrentCultureIgnoreCase))
                {
                    _userLocal3 = value;
                    if (String.IsNullOrEmpty(value))
                        User3Desc = "";
                    else
                        User3Desc = GetUserField(value, 3);
                }
            }
        }
        public string CurrentUserLocal4 {
            get
            {
                return _userLocal4;
            }
            set
            {
                if (!String.Equals(_userLocal4, value, StringComparison.CurrentCultureIgnoreCase))
                {
                    _userLocal4 = value;
                    if (String.IsNullOrEmpty(value))
                        User4Desc = "";
                    else
                        User4Desc = GetUserField(value, 4);
                }
            }
        }
        public string CurrentUserLocal5 {
            get
            {
                return _userLocal5;
            }
            set
            {
                if (!String.Equals(_userLocal5, value, StringComparison.CurrentCultureIgnoreCase))
                {
                    _userLocal5 = value;
                    if (String.IsNullOrEmpty(value))
                        User5Desc = "";
                    else
                        User5Desc = GetUserField(value, 5);
                }
            }
        }
        public string CurrentUserLocal6 {
            get
            {
                return _userLocal6;
            }
            set
            {
                if (!String.Equals(_userLocal6, value, StringComparison.CurrentCultureIgnoreCase))
                {
                    _userLocal6 = value;
                    if (String.IsNullOrEmpty(value))
                        User6Desc = "";
                    else
                        User6Desc = GetUserField(value, 6);
                }
            }
        }

        /// <summary>
        /// With no current employee the getter returns DefaultUser1 and ignores _user1. The setter
        /// compares against _user1, not against the getter's result. A non-empty value is pushed
        /// onto pending transactions; clearing the value leaves them unchanged.
        /// </summary>
        public string CurrentUser1 { 
            get {
                if (String.IsNullOrEmpty(CurrentEmployee))
                    return DefaultUser1;
                return _user1;
            }
            set {
                if (!String.Equals(_user1, value, StringComparison.CurrentCultureIgnoreCase))
                {
                    _user1 = value;
                    // Pending transactions are updated before the description lookup, so if
                    // GetUserField throws, the field and the transactions have already changed.
                    if (!String.IsNullOrEmpty(value))
                        SetPendingTransesToUser1(_user1);

                    if (String.IsNullOrEmpty(value))
                        User1Desc = "";
                    else
                        User1Desc = GetUserField(value, 1);
                }
            }
        }
        /// <summary>
        /// Written by both the CurrentUser1 and the CurrentUserLocal1 setters.
        /// </summary>
        public string User1Desc { get; set; }
        /// <summary>
        /// CurrentUser2 through CurrentUser6 repeat the CurrentUser1 pattern, each with its own
        /// default, pending-transaction update, table number and description.
        /// </summary>
        public string CurrentUser2 {
            get
            {
                if (String.IsNullOrEmpty(CurrentEmployee))
                    return DefaultUser2;
                return _user2;
            }
            set
            {
                if (!String.Equals(_user2, value, StringComparison.CurrentCultureIgnoreCase))
                {
                    _user2 = value;
                    if (!String.IsNullOrEmpty(value))
                        SetPendingTransesToUser2(_user2);

                    if (String.IsNullOrEmpty(value))
                        User2Desc = "";
                    else
                        User2Desc = GetUserField(value, 2);
                }
            }
        }
        public string User2Desc { get; set; }
        public string CurrentUser3 {
            get
            {
                if (String.IsNullOrEmpty(CurrentEmployee))
                    return DefaultUser3;
                return _user3;
            }
            set
            {
                if (!String.Equals(_user3, value, StringComparison.CurrentCultureIgnoreCase))
                {
                    _user3 = value;
                    if (!String.IsNullOrEmpty(value))
                        SetPendingTransesToUser3(_user3);

                    if (String.IsNullOrEmpty(value))
                        User3Desc = "";
                    else
                        User3Desc = GetUserField(value, 3);
                }
            }
        }
        public string User3Desc { get; set; }
        public string CurrentUser4 {
            get
            {
                if (String.IsNullOrEmpty(CurrentEmployee))
                    return DefaultUser4;
                return _user4;
            }
            set
            {
                if (!String.Equals(_user4, value, StringComparison.CurrentCultureIgnoreCase))
                {
                    _user4 = value;
                    if (!String.IsNullOrEmpty(value))
                        SetPendingTransesToUser4(_user4);

                    if (String.IsNullOrEmpty(value))
                        User4Desc = "";
                    else
                        User4Desc = GetUserField(value, 4);
                }
            }
        }
        public string User4Desc { get; set; }
        public string CurrentUser5 {
            get
            {
                if (String.IsNullOrEmpty(CurrentEmployee))
                    return DefaultUser5;
                return _user5;
            }
            set
            {
                if (!String.Equals(_user5, value, StringComparison.CurrentCultureIgnoreCase))
                {
                    _user5 = value;
                    if (!String.IsNullOrEmpty(value))
                        SetPendingTransesToUser5(_user5);

                    if (String.IsNullOrEmpty(value))
                        User5Desc = "";
                    else
                        User5Desc = GetUserField(value, 5);
                }
            }
        }
        public string User5Desc { get; set; }
        public string CurrentUser6 {
            get
            {
                if (String.IsNullOrEmpty(CurrentEmployee))
                    return DefaultUser6;
                return _user6;
            }
            set
            {
                if (!String.Equals(_user6, value, StringComparison.CurrentCultureIgnoreCase))
                {
                    _user6 = value;
                    if (!String.IsNullOrEmpty(value))
                        SetPendingTransesToUser6(_user6);

                    if (String.IsNullOrEmpty(value))
                        User6Desc = "";
                    else
                        User6Desc = GetUserField(value, 6);
                }
            }
        }
        public string User6Desc { get; set; }

        /// <summary>
        /// Fetches the employee package only when connected and given a non-empty id. Otherwise
        /// bigEmp stays null and every user field is cleared below.
        /// </summary>
        public void GetAndApplyFetchOncePackage(string employeeId)
        {
            EMPLOYEE bigEmp = null;
            if (Connected && !String.IsNullOrEmpty(employeeId))
            {
                bigEmp = FetchEmployeeOnceCommand.Execute(employeeId);

                if (bigEmp != null && Settings.Default.AllowToolbags)
                {
                    // Toolbag matching is queued on the thread pool and not awaited, so this
                    // method returns, and applies the user values, before the matching finishes. A
                    // failure there only marks the manager disconnected.
                    ThreadPool.QueueUserWorkItem((state) =>
                    {
                        try
                        {
                            foreach (ValviVik.CribMaster.Data.ToolBag toolbag in bigEmp.Toolbag)
                            {
                                Data.ToolBag.MatchRecord(toolbag);
                                foreach (ValviVik.CribMaster.Data.ToolBagDetail detail in toolbag.ToolBagDetailList)
                                {
                                    Data.ToolBagDetail.MatchRecord(detail);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            SetDisconnected(e);
                        }
                    });
                }
            }

            GetEmployeeDefaultUserValues(bigEmp);
        }

        /// <summary>
        /// With a null employee, the six current and six local user values are cleared, which also
        /// blanks their descriptions. Otherwise the fetched values are written to the current
        /// employee record and saved. Current values are then set from that record, falling back to
        /// table defaults, and local values are derived from them.
        /// </summary>
        public void GetEmployeeDefaultUserValues(EMPLOYEE bigEmp)
        {
            if (bigEmp == null)
            {
                CurrentUser1 = null;
                CurrentUser2 = null;
                CurrentUser3 = null;
                CurrentUser4 = null;
                CurrentUser5 = null;
                CurrentUser6 = null;
                CurrentUserLocal1 = null;
                CurrentUserLocal2 = null;
                CurrentUserLocal3 = null;
                CurrentUserLocal4 = null;
                CurrentUserLocal5 = null;
                CurrentUserLocal6 = null;
                return;
            }
            Employee employee = FetchCurrentEmployee();

            Logger.DebugFormat("Getting employee default user values:\r\n{0}", new System.Diagnostics.StackTrace());

            try {
                employee.User1 = bigEmp.User1;
                employee.User2 = bigEmp.User2;
                employee.User3 = bigEmp.User3;
                employee.User4 = bigEmp.User4;
                employee.User5 = bigEmp.User5;
                employee.User6 = bigEmp.User6;

                // On success the saved object replaces employee. If Save throws, employee keeps
                // the copied values unsaved and they are still used below.
                employee = employee.Save();
            } catch (Exception e) {
                SetDisconnected(e);
            }

            // An empty value falls back to the table's DefaultValue. Each assignment goes through
            // the CurrentUserN setter, which updates pending transactions and the description.
            CurrentUser1 = String.IsNullOrEmpty(employee.User1) ? GetUserTableInfo(1).DefaultValue : employee.User1;
            CurrentUser2 = String.IsNullOrEmpty(employee.User2) ? GetUserTableInfo(2).DefaultValue : employee.User2;
            CurrentUser3 = String.IsNullOrEmpty(employee.User3) ? GetUserTableInfo(3).DefaultValue : employee.User3;
            CurrentUser4 = String.IsNullOrEmpty(employee.User4) ? GetUserTableInfo(4).DefaultValue : employee.User4;
            CurrentUser5 = String.IsNullOrEmpty(employee.User5) ? GetUserTableInfo(5).DefaultValue : employee.User5;
            CurrentUser6 = String.IsNullOrEmpty(employee.User6) ? GetUserTableInfo(6).DefaultValue : employee.User6;

            ValviVik.CribMaster.Data.Util.UserTableInfoList list = ValviVik.ATR.Data.BinaryImage.GetUserTableInfo();
            // Each of fields 1 to 6 starts from its current value. For a table-entry field, the
            // row with that ID supplies its UserLocalID instead. For example, a current value "17"
            // whose row has UserLocalID "DEPT-A" assigns "DEPT-A". With no matching row, or for a
            // non-table field, the current value is assigned unchanged.
            for (int i = 1; i <= 6; i++)
            {
                string current = UserTableHelper.GetCurrentUserValue(i);

                ValviVik.CribMaster.Data.Util.UserTableInfo info = GetUserTableInfo(list, i);
                if (info != null && info.IsTableEntry)
                {
                    UserTableHelper helper = new UserTableHelper(info);
                    IUserData first = helper.GetFirst("ID = {0}", "", new object[] { current });
                    if (first != null)
                        current = first.UserLocalID;
                }
                UserTableHelper.AssignCurrentUserLocal(i, current);
            }
        }

        /// <summary>
        /// Does not alter the Current User properties, but updates the 'Authenticated user' properties
        /// </summary>
        public void GetAuthenticatedEmployeeDefaultUserValues(string employeeId)
        {
            // An empty id clears the six authenticated values. Otherwise they are copied straight
            // from the fetched employee, with no defaults and no description lookup.
            if (String.IsNullOrEmpty(employeeId))
            {
                AuthenticatedUser1 = null;
                AuthenticatedUser2 = null;
                AuthenticatedUser3 = null;
                AuthenticatedUser4 = null;
                AuthenticatedUser5 = null;
                AuthenticatedUser6 = null;
                return;
            }
            Employee employee = FetchEmployee(employeeId);

            Logger.DebugFormat("Getting employee {0} user values:\r\n{1}", employeeId, new System.Diagnostics.StackTrace());

            AuthenticatedUser1 = employee.User1;
            AuthenticatedUser2 = employee.User2;
            AuthenticatedUser3 = employee.User3;
            AuthenticatedUser4 = employee.User4;
            AuthenticatedUser5 = employee.User5;
            AuthenticatedUser6 = employee.User6;
        }

        /// <summary>
        /// Returns the list field itself, without taking _pendingTransSyncer.
        /// </summary>
        public IList<AtrLiteTrans> GetPendingTransactionsInProgress()
        {
            return _pendingTrans;
        }

        /// <summary>
        /// Monitor.Enter with lockTaken means Exit runs only if the lock was actually acquired,
        /// even when Enter is interrupted.
        /// </summary>
        public void ClearPendingTransactions()
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(_pendingTransSyncer, ref lockTaken);
                Logger.DebugFormat("Clearing pending transactions at\r\n{0}", new StackTrace());
                _pendingTrans.Clear();
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(_pendingTransSyncer);
            }
        }

        /// <summary>
        /// Removes transactions whose bin belongs to crib. When includeAllRfidTrans is set, it also
        /// removes every transaction with either RFID number, whatever its crib.
        /// </summary>
        public void ClearPendingTransactions(int crib, bool includeAllRfidTrans)
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(_pendingTransSyncer, ref lockTaken);
                Logger.DebugFormat("Clearing pending transactions for crib {0} at\r\n{1}", crib, new StackTrace());

                // Matches are copied into a new list first, so the removal loop does not enumerate
                // the collection it removes from.
                var matches = new List<AtrLiteTrans>(from o in _pendingTrans
                                               where (!String.IsNullOrEmpty(o.CribBin) 
                                                            && ValviVik.ATR.MachineManagement.Utilities.CribOf(o.CribBin) == crib)
                                                    || (includeAllRfidTrans 
                                                            && (o.RFIDNo != null || o.OtherRfidNo != null))
                                               select o);
                foreach (var m in matches)
                {
                    _pendingTrans.Remove(m);
                }
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(_pendingTransSyncer);
            }
        }
        /// <summary>
        /// Adds t unless the list already contains it by its Equals. Logging and OnTransactionAdded
        /// run after the lock is released, and they run even when a duplicate was skipped.
        /// </summary>
        public void AddPendingTransaction(AtrLiteTrans t)
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(_pendingTransSyncer, ref lockTaken);
                if (!_pendingTrans.Contains(t))
                    _pendingTrans.Add(t);
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(_pendingTransSyncer);
            }

            Logger.InfoFormat("Pending Transaction Added: {0}", t);
            Logger.DebugFormat("Pending transaction added at: {0}", new StackTrace().ToString());
            OnTransactionAdded();
        }

        /// <summary>
        /// Adds each entry not already present, logging each one. OnTransactionAdded is raised
        /// once, after the lock is released.
        /// </summary>
        public void AddPendingTransaction(List<AtrLiteTrans> transToBeAdded)
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(_pendingTransSyncer, ref lockTaken);
                Logger.InfoFormat("Adding Pending List Transaction: {0}", (transToBeAdded == null ? 0 : transToBeAdded.Count));
                Logger.DebugFormat("Adding Pending List Transaction: {0}", new StackTrace().ToString());
                foreach (AtrLiteTrans t in transToBeAdded)
                {
                    if (!_pendingTrans.Contains(t))
                    {
                        _pendingTrans.Add(t);
                        Logger.InfoFormat("Pending Transaction Added: {0}", t);
                    }
                }
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(_pendingTransSyncer);
            }
            OnTransactionAdded();
        }

        /// <summary>
        /// Returns true only if t was found and removed.
        /// </summary>
        public bool RemovePendingTransaction(AtrLiteTrans t)
        {
            bool lockTaken = false;
            bool val;
            try
            {
                Monitor.Enter(_pendingTransSyncer, ref lockTaken);
                val = _pendingTrans.Remove(t);
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(_pendingTransSyncer);
            }
            return val;
        }

        /// <summary>
        /// Removes the most recently added pending issue that matches either the server RFID number
        /// (only when rfidNo is not null) or the local number held in OtherRfidNo. Non-issue modes
        /// and null modes never match. The returns inside try still release the lock through
        /// finally.
        /// </summary>
        public bool RemoveRFIDIssue(int? rfidNo, int localRfidNo)
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(_pendingTransSyncer, ref lockTaken);
                var match = _pendingTrans.LastOrDefault(
                    t => (
                            ((rfidNo != null && t.RFIDNo != null && t.RFIDNo == rfidNo) || 
                                (t.OtherRfidNo != null && t.OtherRfidNo == localRfidNo)) 
                                && t.Mode != null && t.Mode.Value == (byte)RFIDTransType.Issue)
                        );
                if (match == null)
                    return false;
                return _pendingTrans.Remove(match);
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(_pendingTransSyncer);
            }
        }

        /// <summary>
        /// Returns true only when every station with an item survives GetIssueScreenBins. For
        /// example, 40 stations with items but 38 visible bins gives false.
        /// </summary>
        public bool IsCribAccessible()
        {
            IEnumerable<Data.STATION> bins = GetIssueScreenBins();
            int count = Data.STATION.Count("ITEM IS NOT NULL");

            return count == bins.Count();
        }
    }
}
