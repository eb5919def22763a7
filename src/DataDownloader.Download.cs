/*
 * Refreshes this client's local data from the database under one lock, and provides the SQL
 * queries that select employees and stations for that refresh. Download stops early if the client
 * is disconnected, unlicensed or fails a ping. Otherwise it copies global settings into local
 * settings and reads the change-tracking version. It then runs a fixed order of fetch steps, some
 * gated by settings, followed by an optional custom step, raises FreshDownload and stores the new
 * version. The employee and station fetchers build filter text from the site, crib and security
 * settings. Any exception they catch marks the client disconnected and makes them return null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Text;
using Csla.WORMapper;
using ValviVik.CribMaster.Data;
using ValviVik.CribMaster.Data.Util;
using ValviVik.CribMaster.BOL.WxUser;
using ValviVik.ATR.MachineManagement.Hardware;

namespace ValviVik.ATR.BOL
{
    public partial class DataDownloader
    {
        #region Events

        /// <summary>
        /// Occurs when ATR downloads data without trying to merge it
        /// </summary>
        public static event Action FreshDownload;

        #endregion

        #region Event Raisers

        /// <summary>
        /// Raises the "FreshDownload" event
        /// Will auto-cascade down to any inheriting classes
        /// </summary>
        public static void OnFreshDownload()
        {
            // Each subscriber is started on its own through BeginInvoke with an empty callback, so
            // this method returns without waiting for any handler to finish.
            foreach (Action sub in FreshDownload.GetInvocationList())
            {
                sub.BeginInvoke(r => { }, null);
            }
        }

        #endregion

        /// <summary>
        /// The whole refresh holds _downloadLock, so two calls never interleave; each early return
        /// below leaves the lock through the lock statement. A customDownloader of null simply
        /// skips the custom step.
        /// </summary>
        public static void Download(Action customDownloader)
        {
            lock (_downloadLock)
            {
                

                // Checked before timing starts or any cache is touched, so a disconnected client
                // returns with its caches intact.
                if (!ATRLiteManager.Connected)
                    return;

                Utilities.PerformanceManager.Start("DATA DOWNLOAD");

                // These caches are cleared first, so the settings, employee and ATR lookups below
                // read fresh values from the database instead of values kept from the last
                // refresh.
                GlobalSettingsCache.Base.ClearCache();
                SecurityManager.Global.EmployeeCache.ClearCache();
                ATRLiteManager.Global.ClearCache();

                // PingWhenConnected is the inverse of the global PingOnlyDisconnected setting;
                // with that setting missing it defaults to true, so PingWhenConnected becomes
                // false and no ping is made.
                ATRLiteManager.Global.PingWhenConnected = !GlobalSettingsCache.Get("ATR", "PingOnlyDisconnected", true);

                Exception error = null;
                // Only a licensed client continues; an unlicensed one returns without downloading
                // anything.
                if (LicenseHelper.CheckLicense())
                {
                    //ATR licensed, go ahead with this thread ---------------------------------
                    //This is a bit of a just-in-case measure here.
                    //Killing the connection right here assures that later components will see
                    //the ATR as disconnected, even if ATRLiteManager.Connected was true
                    //at the beginning of Download()
                    if (ATRLiteManager.Global.PingWhenConnected && ATRLiteManager.Global.PingService(Properties.Settings.Default.PingTimeout) == -1d)
                    {
                        // A PingService result of -1 counts as a timeout; error is still null
                        // here, so the client is marked disconnected with a "Ping timed out"
                        // exception.
                        Exception ex = error == null ? new Exception("Ping timed out") : error;
                        ATRLiteManager.SetDisconnected(ex);
                        return;
                    }
                }
                else
                {// ATR not licensed, toss
                    return;
                }

                // The UI culture is applied to this thread's formatting culture before any data is
                // read or formatted.
                Thread.CurrentThread.CurrentCulture = CultureInfo.CurrentUICulture;

                
                // Reset to null before any fetch step, so the site-group sites are not carried
                // over from the previous refresh.
                _mySiteGroupSites = null;

                // CribSecurity and ATRTransSecurity are copied into local settings here because
                // FetchEmployees and SQLFetchEmployees read the local copies when they build their
                // filters.
                Properties.Settings.Default.ATRTransSecurity = ValviVik.CribMaster.Data.Util.GlobalSettingsCache.Get("Options", "ATRTransSecurity", false);
                Properties.Settings.Default.CribSecurity = ValviVik.CribMaster.Data.Util.GlobalSettingsCache.CribSecurity;

                 bool enableInterface = GlobalSettingsCache.Get("SQLCHANGETRACKING", "EnableInterface", false);
                    // The local flag is saved only when it differs from the global EnableInterface
                    // value, so an unchanged setting causes no write.
                    if (Properties.Settings.Default.ChangeTracking != enableInterface)
                    {
                        Properties.Settings.Default.ChangeTracking = enableInterface;
                        Properties.Settings.Default.Save();
                    }

                // currentVersion stays 0 when change tracking is off, and the check at the end
                // then skips storing it. It is read before any table is fetched, so changes
                // committed during this refresh fall after the stored version and are picked up
                // next time.
                int currentVersion = 0;
                if (Properties.Settings.Default.ChangeTracking)
                {
                    currentVersion = GetChangeTrackingVersion();
                    // A stored version above 0 means an earlier refresh recorded one, so only
                    // changes since then are fetched; 0 means a full sync. This branch only
                    // chooses the log message.
                    if (Properties.Settings.Default.ChangeTrackingVersion > 0)
                    {
                        ATRLiteManager.Logger.InfoFormat("Performing Incremental Sync - Current Change Tracking Version: {0} - Next Version: {1}"
                            , Properties.Settings.Default.ChangeTrackingVersion, currentVersion);
                    }
                    else
                    {
                        ATRLiteManager.Logger.InfoFormat("Performing Full Sync - Next Change Tracking Version: {0}"
                            , currentVersion);
                    }

                }

                //Updated on every sync
                foreach (MachineManagement.IMachine machine in Hardware.MachineManager.GlobalManager.Machines)
                {
                    // A machine whose crib is missing from the database is only reported as an
                    // error message; the refresh still continues.
                    if (ValviVik.CribMaster.Data.Crib.Get(machine.Crib) == null)
                        ATRLiteManager.Global.OnErrorMessage(
                            String.Format(CommonResources.ATRMessage.Crib_0_does_not_exist_in_your_database, machine.Crib));
                }

                // Each step below reports a status message and is wrapped in StartTask/StopTask,
                // so PerformanceManager times it under the given name; the steps run in the order
                // written.
                ATRLiteManager.Global.OnActionMessage(CommonResources.ATRMessage.Retrieving_Options);
                Utilities.PerformanceManager.StartTask("OPTIONS");
                GetOptions();
                Utilities.PerformanceManager.StopTask();
               

                ATRLiteManager.Global.OnActionMessage(CommonResources.ATRMessage.Retrieving_Employee_List);
                Utilities.PerformanceManager.StartTask("EMPLOYEE");
                GetEmployees();
                Utilities.PerformanceManager.StopTask();

                ATRLiteManager.Global.OnActionMessage(CommonResources.ATRMessage.Retrieving_Item_List);
                Utilities.PerformanceManager.StartTask("ITEMS");
                GetItems();          
                Utilities.PerformanceManager.StopTask();

                ATRLiteManager.Global.OnActionMessage(CommonResources.ATRMessage.Retrieving_Bin_List);
                Utilities.PerformanceManager.StartTask("STATIONS");
                GetStations();              
                Utilities.PerformanceManager.StopTask();

                Utilities.PerformanceManager.StartTask("ITEMSFROMSTATION");
                GetItemsFromStation();
                Utilities.PerformanceManager.StopTask();

                // On an EDrawer client, user tables and linked files are skipped entirely,
                // including the linked-files download even when DownloadLinkedFiles is set.
                if (!Properties.Settings.Default.EDrawer)
                {
                    ATRLiteManager.Global.OnActionMessage(CommonResources.ATRMessage.Retrieving_User_Table_Information);

                    Utilities.PerformanceManager.StartTask("USERTABLES");

                    // User table info is saved before the UDF lengths and user tables are fetched.
                    Data.BinaryImage.SaveUserTableInfo();
                    GetUDFLengths();
                    GetUserTables();

                    Utilities.PerformanceManager.StopTask();

                    if (Properties.Settings.Default.DownloadLinkedFiles)
                    {
                        ATRLiteManager.Global.OnActionMessage(CommonResources.ATRMessage.Retrieving_Linked_Files);

                        Utilities.PerformanceManager.StartTask("LINKEDFILES");

                        GetLinkedFiles();

                        Utilities.PerformanceManager.StopTask();
                    }
                }

                               

                ATRLiteManager.Global.OnActionMessage(CommonResources.ATRMessage.Refreshing_crib_options);
                Utilities.PerformanceManager.StartTask("CRIBOPTIONS");
                // Each MyCribs entry is parsed with int.Parse; a non-numeric entry throws
                // FormatException out of Download, and every later step is skipped.
                foreach (string s in Properties.Settings.Default.MyCribs)
                {
                    int crib = int.Parse(s);
                        ATRLiteManager.Global.TryGetExtraCribOptions(crib);
                }
                Utilities.PerformanceManager.StopTask();

                // Checkout records and transaction reason codes are fetched only when offline
                // returns are allowed.
                if (Properties.Settings.Default.AllowOfflineReturn)
                {
                    ATRLiteManager.Global.OnActionMessage(CommonResources.ATRMessage.Retrieving_Check_out_records);

                    Utilities.PerformanceManager.StartTask("CHECKOUT");

                    GetCHECKOUT();

                    Utilities.PerformanceManager.StopTask();

                    Utilities.PerformanceManager.StartTask("Reason Codes");

                    GetTransReason();

                    Utilities.PerformanceManager.StopTask();

                }

                // The returned flag is not used here; the call only saves the reason codes when
                // the flag is set.
                GetSerialStatusUnusableRC();

                ATRLiteManager.Global.OnActionMessage(CommonResources.ATRMessage.Retrieving_SerialId);
                Utilities.PerformanceManager.StartTask("ItemSerial");
                GetItemSerial();
                Utilities.PerformanceManager.StopTask();

                if (Properties.Settings.Default.AllowToolbags)
                {
                    ATRLiteManager.Global.OnActionMessage(CommonResources.ATRMessage.Retrieving_Toolbags);
                    Utilities.PerformanceManager.StartTask("ToolBag");
                    GetToolBag();
                    Utilities.PerformanceManager.StopTask();
                }

                if (Properties.Settings.Default.EnableSearchByKeyword)
                {
                    ATRLiteManager.Global.OnActionMessage(CommonResources.ATRMessage.Retrieving_Keywords);
                    Utilities.PerformanceManager.StartTask("Keywords");
                    GetKeywords();
                    Utilities.PerformanceManager.StopTask();
                }

                if (Properties.Settings.Default.IssueLotConfirmation)
                {
                    ATRLiteManager.Global.OnActionMessage(CommonResources.ATRMessage.Retrieving_Lot_Numbers);
                    Utilities.PerformanceManager.StartTask("LotNumber");
                    GetLotNumbers();
                    Utilities.PerformanceManager.StopTask();
                }

                ATRLiteManager.Logger.Info("Attempting Custom Download");
                // The custom step runs after every built-in fetch, so it can work with the data
                // they produced, and before the broadcast check and the FreshDownload event.
                if (customDownloader != null)
                {
                    customDownloader();
                }

                CheckBroadCastMessage(); ;

                // An empty action message clears the last status text that was shown.
                ATRLiteManager.Global.OnActionMessage("");

                Utilities.PerformanceManager.Stop();

                // Checked-out items are passed to RFID only when some machine implements
                // IShowCheckoutItems.
                if (Hardware.MachineManager.GlobalManager.HaveMachineInterfaceType(typeof(IShowCheckoutItems)))
                {
                    ATRLiteRFID.GlobalManager.CheckItemsOut(ATRLiteManager.Global.CheckItemsOut);
                }
                    
                    // Subscribers are told the refresh is done before the new version is saved.
                    OnFreshDownload();

                    
                    // The version is stored only after every earlier step has completed. If one of
                    // them throws, the old version is kept, and the next incremental sync covers
                    // the same range again.
                    if(currentVersion>0)
                    {
                        Properties.Settings.Default.ChangeTrackingVersion = currentVersion;
                        Properties.Settings.Default.Save();
                    }
            }
        }
        /// <summary>
        /// Saves the serial-status reason codes only when RetSerialStatusUnusableFlag is set, and
        /// returns that same flag, so the return value reports whether they were saved.
        /// </summary>
        public static bool GetSerialStatusUnusableRC()
        {
            if (Properties.Settings.Default.RetSerialStatusUnusableFlag)
            {

                Data.BinaryImage.SaveSerialStatusReasonCodes();

            }

            return Properties.Settings.Default.RetSerialStatusUnusableFlag;
        }
        public static string GetMySiteId()
        {
            return Properties.Settings.Default.MySiteId;
        }

        #region Employee

        /// <summary>
        /// empSyncObject serializes employee merges; the merge runs only when the merger reports
        /// itself Mergable.
        /// </summary>
        public static void GetEmployees()
        {
            lock (empSyncObject)
            {
                SQLEmployeeMerger data = new SQLEmployeeMerger("");
                if (data.Mergable)
                    data.DoMerge();
            }
        }
        #endregion Employee

        #region Generic Data Merger

        /// <summary>
        /// Returns active employees whose login is not disabled, ordered by ID, and narrowed by
        /// site group when the site is filtered. On any exception it marks the client disconnected
        /// and returns null, so callers must handle null.
        /// </summary>
        public static IList<EMPLOYEE> FetchEmployees()
        {
            IList<EMPLOYEE> list = null;

            StringBuilder builder = new StringBuilder(string.Empty);

            try
            {
                if (Properties.Settings.Default.IsSiteFiltered())
                {
                    //If cribsecurity is off, we aren't checking permissions for employees, so we need to consider cribbing
                    //when we download.
                    SiteProfile myProfile = SiteProfile.Get(GetMySiteId());
                    // The crib clause is added only when the site is filtered, crib security is
                    // off and the site profile uses CribAccess. Example: MyCribs "1","5" gives
                    // "(1,5)". An empty MyCribs leaves only "(", which is not trimmed, so the
                    // clause becomes "()".
                    if (Properties.Settings.Default.CribSecurity == false && myProfile != null)
                    {
                        if (myProfile.SiteCribAccessOption == (byte)SiteCribAccessOptions.CribAccess)
                        {
                            StringBuilder cribbingClause = new StringBuilder("(");

                            foreach (string s in Properties.Settings.Default.MyCribs)
                            {
                                // Each entry passes through int.Parse, so only integers are
                                // written into this SQL text.
                                cribbingClause.AppendFormat("{0},", int.Parse(s));
                            }
                            if (cribbingClause.Length > 1)
                                cribbingClause.Remove(cribbingClause.Length - 1, 1);
                            cribbingClause.Append(")");

                            builder.AppendFormat("EXISTS(SELECT * FROM EMPLOYEECRIB WHERE EMPLOYEE.ID = EMPLOYEECRIB.EMPLOYEEID AND EMPLOYEECRIB.CRIB IN {0}) AND ", cribbingClause);
                        }
                    }

					// string.Format turns {{0}} into a literal {0}, which GetReadOnlyList receives
					// together with MyParentSite as its argument. The employee's site must then be
					// in the site group or equal the parent site.
					list = EMPLOYEE.GetReadOnlyList(builder.ToString() +
                    string.Format("(EmployeeSiteId {0} OR EmployeeSiteId={{0}}) AND ", InSiteGroupFilter()) +
                    "(EMPLOYEEINACTIVE=0 OR EMPLOYEEINACTIVE IS NULL) AND (LOGINDISABLED=0 OR LOGINDISABLED IS NULL)",
                    "ID",
                    Properties.Settings.Default.MyParentSite);
                }
                else
                {
					list = EMPLOYEE.GetReadOnlyList(builder.ToString() +
                    "(EMPLOYEEINACTIVE=0 OR EMPLOYEEINACTIVE IS NULL) AND (LOGINDISABLED=0 OR LOGINDISABLED IS NULL)",
                    "ID");
                }
            }
            catch (Exception ex)
            {
                ATRLiteManager.SetDisconnected(ex);
                list = null;
            }

            return list;
        }

        /// <summary>
        /// Same filters as FetchEmployees, with an added match of id against ID, EMPLOYEELOCALID or
        /// BADGENUMBER. The id is placeholder {1} in the site-filtered branch, because {0} is the
        /// parent site there, and placeholder {0} in the other branch.
        /// </summary>
        public static IList<EMPLOYEE> FetchEmployees(string id)
        {
            IList<EMPLOYEE> list = null;

            StringBuilder builder = new StringBuilder(string.Empty);

            try
            {
                if (Properties.Settings.Default.IsSiteFiltered())
                {
                    //If cribsecurity is off, we aren't checking permissions for employees, so we need to consider cribbing
                    //when we download.
                    SiteProfile myProfile = SiteProfile.Get(GetMySiteId());
                    if (Properties.Settings.Default.CribSecurity == false && myProfile != null)
                    {
                        if (myProfile.SiteCribAccessOption == (byte)SiteCribAccessOptions.CribAccess)
                        {
                            StringBuilder cribbingClause = new StringBuilder("(");

                            foreach (string s in Properties.Settings.Default.MyCribs)
                            {
                                cribbingClause.AppendFormat("{0},", int.Parse(s));
                            }
                            if (cribbingClause.Length > 1)
                                cribbingClause.Remove(cribbingClause.Length - 1, 1);
                            cribbingClause.Append(")");

                            builder.AppendFormat("EXISTS(SELECT * FROM EMPLOYEECRIB WHERE EMPLOYEE.ID = EMPLOYEECRIB.EMPLOYEEID AND EMPLOYEECRIB.CRIB IN {0}) AND ", cribbingClause);
                        }
                    }
					list = EMPLOYEE.GetReadOnlyList(builder.ToString() +
									string.Format("(EmployeeSiteId {0} OR EmployeeSiteId={{0}}) AND ", InSiteGroupFilter()) +
									"(EMPLOYEEINACTIVE=0 OR EMPLOYEEINACTIVE IS NULL) AND (LOGINDISABLED=0 OR LOGINDISABLED IS NULL) AND (ID = {1} OR EMPLOYEELOCALID = {1} OR BADGENUMBER = {1})",
						"ID",
						Properties.Settings.Default.MyParentSite, id);
                }
                else
                {
					list = EMPLOYEE.GetReadOnlyList(builder.ToString() + "(EMPLOYEEINACTIVE=0 OR EMPLOYEEINACTIVE IS NULL) AND (LOGINDISABLED=0 OR LOGINDISABLED IS NULL)  AND (ID = {0} OR EMPLOYEELOCALID = {0} OR BADGENUMBER = {0})",
						"ID",
						id);
                }
            }
            catch (Exception ex)
            {
                // On failure the client is marked disconnected and null is returned, as in
                // FetchEmployees.
                ATRLiteManager.SetDisconnected(ex);
                list = null;
            }

            return list;
        }
        #endregion

        #region Employee SQL Data Merger

        /// <summary>
        /// Uses the SQLDataListParams to download and prepare data for merge.
        /// It's about 10X faster than the CSLA method, but requires the use of the EXECUTE
        /// permission for the SQL user associated with the connection when using SQL security.
        /// This does *not* require any special permissions beyond "read" when using Integrated Security.
        /// </summary>
        /// <returns></returns>
        public static IEnumerable<object[]> SQLFetchEmployees(string singleEmp, out IEnumerable<object[]> globalEmployees, out SQLFilterBuilder builder)
        {
            // Both out values are set before anything can throw. globalEmployees stays null unless
            // transaction security is on or the site is filtered.
            globalEmployees = null;
            IEnumerable<object[]> list = null;

            builder = BuildBuilder(singleEmp);

            try
            {
                //Another just to save time ...
                bool cribSecurity = Properties.Settings.Default.CribSecurity;

                // Transaction security counts only when crib security is also on, and cribAccess
                // only when crib security is off, so transSecurity and cribAccess are never both
                // true.
                bool transSecurity = cribSecurity && Properties.Settings.Default.ATRTransSecurity;

                SiteProfile myProfile = SiteProfile.Get(GetMySiteId());

                bool cribAccess = !cribSecurity && myProfile != null && myProfile.SiteCribAccessOption == (byte)SiteCribAccessOptions.CribAccess;

                // Under transaction security, global employees with a scope-0 permission are
                // fetched separately. The main query is limited to employees who may issue, return
                // or return all at ClientCrib, through a scope-1 permission or through a scope-0
                // permission with CRIBACCESSOPTION 1.
                if (transSecurity)
                {
                    globalEmployees = FetchGlobalEmployeesToMerge(builder, "AND (EXISTS (select * from VEmployeePermissions v2 \r\n                                        WHERE EMPLOYEE.ID = V2.EMPLOYEEID AND v2.SCOPETYPE = 0))");

                    //Transactions - Issue Items
                    int issueItems = FunctionNames.GetField<int>("FUNCTIONID", new string[] { "FUNCTIONGRPNAME", "FUNCTIONNAME" }, new string[] { "Transaction", "Issue Items" });
                    //Transactions - Return Items
                    int returnItems = FunctionNames.GetField<int>("FUNCTIONID", new string[] { "FUNCTIONGRPNAME", "FUNCTIONNAME" }, new string[] { "Transaction", "Return Items" });
                    //Touchscreen - Return All Items
                    int returnAllItems = FunctionNames.GetField<int>("FUNCTIONID", new string[] { "FUNCTIONGRPNAME", "FUNCTIONNAME" }, new string[] { "Touchscreen", "Return All Items" });

                    builder.AppendFormat(@"and exists (
                                        select * from VEmployeePermissions v1 inner join VEmployeeSiteCrib v2 on v1.EMPLOYEEID = v2.EMPLOYEEID 
                                        WHERE Crib = {0} AND EMPLOYEE.ID = V1.EMPLOYEEID AND 
                                        (v1.FUNCTIONID = {1} OR v1.FUNCTIONID = {2} OR v1.FUNCTIONID = {3})
                                        AND (v1.SCOPETYPE = 1 OR (v1.SCOPETYPE = 0 AND v2.CRIBACCESSOPTION = 1)))

                                        ", ATRLiteManager.Global.ClientCrib, issueItems, returnItems, returnAllItems);
                }
                else if (Properties.Settings.Default.IsSiteFiltered())
                {
                    // Global employees are fetched from a copy of the builder, before the site
                    // filter below narrows the main query, so they are not limited by site.
                    globalEmployees = FetchGlobalEmployeesToMerge(builder, null);

                    //need to get the downloaded employees to match the users sitegroup/site/etc
                    builder.Append("AND (");

                    // Parentheses are opened to match what the crib clause adds later. With crib
                    // security: "AND (((EmployeeSiteId IN ({0},{1})))" leaves one open, and it is
                    // closed after the OR crib clause. With cribAccess: "AND ((... )))" is
                    // balanced before the AND clause. With neither, one ")" is surplus, and the
                    // Remove further down drops it.
                    if (cribSecurity)
                        builder.Append("(");

                    if (cribSecurity || cribAccess)
                        builder.Append("("); //this is for (employee exists (and transactionsecurity off)

                    StringBuilder subBuilder = new StringBuilder();
                    for (int i = 0; i < SiteGroupSites().Count; i++)
                        subBuilder.Append("{" + i +"},");
                    // The inner Format puts the placeholder list "{0},{1},…" into the text, and
                    // AppendFormat then binds each SiteGroupSites value to its placeholder.
                    builder.AppendFormat(string.Format("EmployeeSiteId IN ({0})))", subBuilder.Remove(subBuilder.Length - 1, 1).ToString()), SiteGroupSites().ToArray());
                }


                // With crib security, an employee must have a nonzero SITEACCESSOPTION in
                // VEMPLOYEESITECRIB for one of MyCribs; with cribAccess, CRIBACCESSOPTION=1 in
                // EMPLOYEECRIB. With crib security on a filtered site, the crib test is ORed with
                // the site test, so either one is enough; otherwise it is ANDed.
                if ((transSecurity==false && cribSecurity) || cribAccess)
                {
                    string tablename = (transSecurity == false && cribSecurity) ? "VEMPLOYEESITECRIB" : "EMPLOYEECRIB";
                    string column = (transSecurity == false && cribSecurity) ? "SITEACCESSOPTION" : "CRIBACCESSOPTION";

                    string conditional = (transSecurity == false && cribSecurity && Properties.Settings.Default.IsSiteFiltered() == true) ? "OR" : "AND";
                    StringBuilder subBuilder = new StringBuilder();
                    for (int i = 0; i < Properties.Settings.Default.MyCribs.Count; i++)
                        subBuilder.Append("{" + i + "},");

                    if (cribAccess)
                        builder.AppendFormat(string.Format(" {3} (EXISTS (SELECT * FROM {1} WHERE {2}=1 AND EMPLOYEE.ID = {1}.EMPLOYEEID AND {1}.CRIB IN ({0})))", subBuilder.ToString().TrimEnd(','), tablename, column, conditional), Properties.Settings.Default.MyCribs.Cast<string>().ToArray());
                    else
                        builder.AppendFormat(string.Format(" {3} (EXISTS (SELECT * FROM {1} WHERE {2}<>0 AND EMPLOYEE.ID = {1}.EMPLOYEEID AND {1}.CRIB IN ({0})))", subBuilder.ToString().TrimEnd(','), tablename, column,conditional), Properties.Settings.Default.MyCribs.Cast<string>().ToArray());
                    

                    if (transSecurity == false && cribSecurity && Properties.Settings.Default.IsSiteFiltered() == true)
                        builder.Append(")"); //this finishes off the employee exists
                }
                else if(transSecurity == false)
                {
                    // Drops the last character: the surplus ")" from the site filter when the site
                    // is filtered, otherwise the trailing space left by the base query.
                    builder.Remove(builder.Length - 1, 1);
                }
                

                list = SQLDataListParams.Execute(builder); 

                // Union removes duplicates as judged by EmpComparer, so a global employee matched
                // by both queries is returned once.
                if (globalEmployees != null)
                    list = list.Union(globalEmployees, new EmpComparer());


            }
            catch (Exception ex)
            {
                // The list becomes null, while globalEmployees keeps whatever was fetched before
                // the failure.
                ATRLiteManager.SetDisconnected(ex);
                list = null;
            }

            return list;
        }

        /// <summary>
        /// Builds the base employee SELECT. Columns are ordered by their fEmployee values, so each
        /// position in a returned object[] follows that order.
        /// </summary>
        private static SQLFilterBuilder BuildBuilder(string singleEmp)
        {
            string tableName = "EMPLOYEE";
            SQLFilterBuilder builder = new SQLFilterBuilder();
            string selectList = string.Join(",", fEmployee.OrderBy(q => q.Value).Select(q => q.Key).ToArray());

            // The change-tracking form is used only for a full list, never for a single login
            // lookup. The right join returns one row per changed ID, with EMPLOYEE columns null
            // for rows that no longer exist, and CT.ID appended last.
            if (string.IsNullOrEmpty(singleEmp)
                    && IsChangeTrackingEnabled(tableName))
            {
                //grabs the current data joined to the changed rows only
                builder.Append(string.Format("SELECT {1}.{0},CT.ID FROM {1} ", selectList, tableName));
                
                builder.Append(string.Format(" RIGHT JOIN CHANGETABLE(CHANGES [dbo].{1}, {0}) as CT ON {1}.ID=CT.ID ", Properties.Settings.Default.ChangeTrackingVersion, tableName));
                // A row counts when SYS_CHANGE_COLUMNS is null or any downloaded column is in its
                // change mask, so changes to columns that are not downloaded are skipped. This
                // form has no inactive or disabled filter.
                builder.Append(" WHERE (SYS_CHANGE_COLUMNS IS NULL");
                foreach (string s in fEmployee.Keys)
                {
                    builder.AppendFormat(" OR CHANGE_TRACKING_IS_COLUMN_IN_MASK(COLUMNPROPERTY(OBJECT_ID({0}), {1}, 'ColumnId'), SYS_CHANGE_COLUMNS)=1", tableName, s);
                }
                builder.Append(") ");

            }
            else
            {
                builder.Append(string.Format("SELECT {0} FROM {1} WHERE (EMPLOYEEINACTIVE=0 OR EMPLOYEEINACTIVE IS NULL) AND (LOGINDISABLED=0 OR LOGINDISABLED IS NULL) ", selectList, tableName));
            }

            // singleEmp is bound as a parameter and checked against every identifier accepted at
            // login.
            if (!string.IsNullOrEmpty(singleEmp))
            {
                //singleEmp is the value that was entered for an attempted login, 
                //so this checks against all the possible inputs that can be used to autherticate (and autherticatequery)
                builder.AppendFormat(" AND (ID = {0} OR BADGENUMBER = {0} OR EMPLOYEELOCALID = {0}) ", singleEmp);
            }

            return builder;
        }

        /// <summary>
        /// Copies the caller's builder and adds the global access level (3) plus any extra clause,
        /// leaving the caller's builder unchanged. It must be called before the caller adds site or
        /// crib filters, or the global list would inherit them.
        /// </summary>
        private static IEnumerable<object[]> FetchGlobalEmployeesToMerge(SQLFilterBuilder builder, string additionalWhere)
        {
            SQLFilterBuilder globalBuilder = new SQLFilterBuilder(builder);

            globalBuilder.Append(" AND EMPLOYEEACCESSLEVEL = 3 ");  //global

            if (!string.IsNullOrEmpty(additionalWhere))
                globalBuilder.Append(additionalWhere);

            List<object[]> list = SQLDataListParams.Execute(globalBuilder);

            return list;
        }

        #endregion Employee SQL Data Merger

        #region Station SQL Data Merger

        /// <summary>
        /// Uses the SQLDataListParams to download and prepare data for merge.
        /// It's about 10X faster than the CSLA method, but requires the use of the EXECUTE
        /// permission for the SQL user associated with the connection when using SQL security.
        /// This does *not* require any special permissions beyond "read" when using Integrated Security.
        /// </summary>
        /// <returns></returns>
        public static IEnumerable<object[]> SQLFetchStations()
        {
            // Without any configured crib there is nothing to select, so null is returned instead
            // of a query.
            if (Properties.Settings.Default.MyCribs == null || Properties.Settings.Default.MyCribs.Count == 0)
                return null;

            // Columns are prefixed with STATION. so they do not clash with CHANGETABLE's columns,
            // and are ordered by their fStation values.
            string selectList = string.Join(",", fStation.OrderBy(q => q.Value).Select(q => string.Format("STATION.{0}", q.Key)).ToArray());

            StringBuilder sbCribs = new StringBuilder();
            for (int i = 0; i < Properties.Settings.Default.MyCribs.Count; i++)
                sbCribs.Append("{" + i + "},");

            SQLFilterBuilder builder = new SQLFilterBuilder();

            // The crib filter tests CT.CRIB rather than STATION.CRIB, so changed rows with no
            // matching STATION row after the right join still pass it.
            if (IsChangeTrackingEnabled("STATION"))
            {
                builder.Append(string.Format("SELECT {0},CT.CRIBBIN FROM STATION ", selectList));
                builder.Append(string.Format(" RIGHT JOIN CHANGETABLE(CHANGES [dbo].STATION, {0}) as CT ON STATION.CRIBBIN=CT.CRIBBIN ", Properties.Settings.Default.ChangeTrackingVersion));
                builder.Append(" WHERE (SYS_CHANGE_COLUMNS IS NULL");
                foreach (string s in fStation.Keys)
                {
                    builder.AppendFormat(" OR CHANGE_TRACKING_IS_COLUMN_IN_MASK(COLUMNPROPERTY(OBJECT_ID({0}), {1}, 'ColumnId'), SYS_CHANGE_COLUMNS)=1", "STATION", s);
                }
                builder.Append(") AND ");
                // The trailing comma is removed from "{0},{1},", and each MyCribs string is bound
                // to its placeholder; MyCribs has at least one entry here because of the early
                // return above.
                builder.AppendFormat(string.Format(" CT.CRIB IN ({0}) ", sbCribs.Remove(sbCribs.Length - 1, 1).ToString()), Properties.Settings.Default.MyCribs.Cast<string>().ToArray());
            }
            else
            {
                builder.Append(string.Format("SELECT {0} FROM STATION WHERE ", selectList));
                builder.AppendFormat(string.Format(" STATION.CRIB IN ({0}) ", sbCribs.Remove(sbCribs.Length - 1, 1).ToString()), Properties.Settings.Default.MyCribs.Cast<string>().ToArray());
            }

            // Unless temporary bins may be adjusted, bins of BinType 1 are excluded, while a null
            // BinType is kept.
            if (!Properties.Settings.Default.AllowAdjustTempBins)
            {
                builder.Append(string.Format(" AND {0}", " (BinType IS NULL OR BinType <> 1) "));
            }

            builder.Append(" ORDER BY STATION.CRIBBIN");

            List<object[]> list = SQLDataListParams.Execute(builder);

            return list;
        }
        #endregion Station SQL Data Merger
    }
}
