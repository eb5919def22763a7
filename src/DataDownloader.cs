/*
 * Keeps the shared lock objects, the column-position maps for row arrays fetched from the server,
 * and the static helpers that sync server data into the local store. SQLEmployeeMerger fetches
 * employee rows in its constructor, pairs them with local Employee records by Id through the merge
 * engine, and updates matched records. It deletes local records that have no server row and
 * bulk-inserts new ones at the end of DoMerge, setting AllowOptions from an option-permission list
 * it builds first. The other helpers read the broadcast message, search serials across the
 * configured cribs, and build a quoted site-group IN clause from a static cache. They also report
 * whether change tracking is on for a table and build a column-mask filter from a field map. Raw
 * column values are converted through GetString, GetValue and GetValueOrNull, which map null to
 * null or to the type's default.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using Csla.WORMapper;
using Wilson.ORMapper;
using System.Collections;
using ValviVik.ATR.Data;
using System.IO;
using ValviVik.CribMaster.Data;
using ErikEJ.SqlCe;
using System.Reflection;
using System.Linq;
using CommonResources;
using ValviVik.CribMaster.Util;
using ValviVik.CribMaster.Data.Util;
using static ValviVik.ATR.BOL.Utilities;
using WORMapper = Csla.WORMapper;


namespace ValviVik.ATR.BOL
{
	public partial class DataDownloader
	{
        #region Constants

        /// <summary>
        /// Key strings for the sizes of user fields 1 to 6; being static readonly rather than
        /// const, each use reads the field at run time.
        /// </summary>
        public static readonly string UDF1_FIELDSIZE = "USER_1_TRANS_SIZE";
        public static readonly string UDF2_FIELDSIZE = "USER_2_TRANS_SIZE";
        public static readonly string UDF3_FIELDSIZE = "USER_3_TRANS_SIZE";
        public static readonly string UDF4_FIELDSIZE = "USER_4_TRANS_SIZE";
        public static readonly string UDF5_FIELDSIZE = "USER_5_TRANS_SIZE";
        public static readonly string UDF6_FIELDSIZE = "USER_6_TRANS_SIZE";

        #endregion

        #region Data lock

        /// <summary>
        /// Static lock objects, so each one serializes its section across every caller in the
        /// process, not per instance.
        /// </summary>
        private static object _downloadLock = new object();
        private static object empSyncObject = new object();
        #endregion


        #region Field indexes

        /// <summary>
        /// Maps a column name to its position in each employee row array; MatchInfo and the
        /// constructor's filters index rows through it, so the positions must match the column
        /// order of the fetched rows.
        /// </summary>
        public static Dictionary<string, int> fEmployee = new Dictionary<string, int>
        {
            {"Id"                   , 0},
            {"BadgeNumber"          , 1},
            {"EmployeeFODControl"   , 2},
            {"EmployeePassword"     , 3},
            {"Name"                 , 4},
            {"User1"                , 5},
            {"User2"                , 6},
            {"User3"                , 7},
            {"User4"                , 8},
            {"User5"                , 9},
            {"User6"                , 10},
            {"AccessCode"           , 11},
            {"EmployeeLocalID"      , 12},
            {"EmployeeSiteID"       , 13},
            {"DefaultLocale"        , 14},
            {"PasswordExpiration"   , 15},
            {"Supervisor"           , 16},
            {"LoginDisabled"        , 17},
            {"EmployeeEMailAddress" , 18},
            {"EmployeeInactive"     , 19},
            {"EmployeeAccessLevel"  , 20}
        };

        /// <summary>
        /// Positions of station columns within a fetched station row array.
        /// </summary>
        public static Dictionary<string, int> fStation = new Dictionary<string, int>
		{
			{"CribBin"              , 0},
			{"BinCapacity"          , 1},
			{"BinQuantity"          , 2},
			{"BinType"              , 3},
			{"Comments"             , 4},
			{"Consignment"          , 5},
			{"Item"                 , 6},
			{"OverrideDefaultQty"   , 7},
			{"PrimaryCribBin"       , 8},
			{"StopIssue"            , 9},
			{"StorageSpace"         , 10},
			{"DateLastReceipt"      , 11},
			{"UnitWeight"           , 12},
			{"StationLotNo"         , 13},
            {"Crib"                 , 14},
            {"OrderPoint"           , 15},
            {"OverrideOrderPoint"   , 16},
            {"OverrideIssuePrice"   , 17},
            {"DelayedIssueInterval" , 18}

		};

        /// <summary>
        /// Positions of item columns within a fetched item row array.
        /// </summary>
        public static Dictionary<string, int> fItem = new Dictionary<string, int>
        {
            {"ItemNumber"           , 0},
            {"Description1"         , 1},
            {"Description2"         , 2},
            {"DefaultQty"           , 3},
            {"ItemType"             , 4},
            {"Serialized"           , 5},
            {"ItemFODControl"       , 6},
            {"Comments"             , 7},
            {"TrackLotNumber"       , 8},
            {"AccessCode"           , 9},
            {"ItemClass"            , 10},
            {"ReworkedItemNumber"	, 11},
            {"MfrNumber"            , 12},
            {"Manufacturer"         , 13},
            {"Price"                , 14},
            {"UPCCode"              , 15},
            {"IssueUnitOfMeasure"   , 16},
            {"UseChecklist"         , 17},
            {"DelayedIssueInterval" , 18}
        };

        /// <summary>
        /// Positions of linked-file columns within a fetched row array.
        /// </summary>
        public static Dictionary<string, int> fLinkedFiles = new Dictionary<string, int>
        {
            {"Id"           , 0},
            {"KeyName"      , 1},
            {"FileName"     , 2},
            {"TableType"    , 3}
        };

        /// <summary>
        /// Positions of serial columns within a fetched row; the first key is table-qualified, so
        /// lookups must use "ItemSerial.SerialID" exactly.
        /// </summary>
        public static Dictionary<string, int> fLocalSerial = new Dictionary<string, int>
		{
			{"ItemSerial.SerialID"   , 0},
			{"ItemNumber"           , 1},
			{"CribBin"              , 2},
			{"SerialNumber"         , 3},
			{"Status"               , 4},
			{"Comments"             , 5},
			{"StatusDate"           , 6},
			{"ExpirationDate"       , 7},
			{"DateLastCount"        , 8},
			{"SerialIDEmployee"     , 9},
			{"AltScanCode"          , 10},
            {"DateLastIssue"        , 11},
            {"NextCertifyDate"      , 12}
		};

        /// <summary>
        /// Positions of the transaction reason code and description in a fetched row.
        /// </summary>
        public static Dictionary<string, int> fTransReason = new Dictionary<string, int>
        {
            {"TransReasonCode"          , 0},
            {"TransReasonDescription"   , 1}
        };
        /// <summary>
        /// Static lock for item fetching.
        /// </summary>
        private static object _itemGetterObj = new object();


        /// <summary>
        /// Positions of user-table columns within a fetched row array.
        /// </summary>
        public static Dictionary<string, int> fUserTable = new Dictionary<string, int>
		{
			{"Id"               , 0},
			{"Name"             , 1},
			{"UserLocalID"      , 2},
			{"UserSiteID"       , 3},
			{"UserInactive"     , 4}
		};
        



		#endregion

		#region Object lock

        /// <summary>
        /// Static lock for station fetching.
        /// </summary>
        private static object _stationGetterLock = new object();
        #endregion

		#region Merge Employees

		#region SQL

        /// <summary>
        /// Treats two rows as equal when their first elements, the employee Id, match ignoring case
        /// under the current culture. GetHashCode uses the same comparer, so rows that compare
        /// equal also hash alike. A null first element in either row throws.
        /// </summary>
        private class EmpComparer : IEqualityComparer<object[]>
        {
            public bool Equals(object[] x, object[] y)
            {
                return string.Equals(x[0].ToString(), y[0].ToString(), StringComparison.CurrentCultureIgnoreCase);
            }

            public int GetHashCode(object[] obj)
            {
                return StringComparer.CurrentCultureIgnoreCase.GetHashCode(obj[0].ToString());
            }
        }


		internal partial class SQLEmployeeMerger : ListMergeEngine<Employee, object[]>
		{
          
            #region Fetching
            /// <summary>
            /// Running count of processed employees, used only to post a progress message on every
            /// hundredth one.
            /// </summary>
            int _merging;

            /// <summary>
            /// Ids whose AllowOptions is set to 1. It stays null when no server rows remain, which
            /// is harmless because MatchInfo only runs for server rows.
            /// </summary>
            List<string> _empsWithAtrOptionsPermission;
            /// <summary>
            /// Local employee records, the left side of the merge.
            /// </summary>
            WORMapper.WORMapperEditableRootList<Employee> _leftList;
            /// <summary>
            /// Server rows as object arrays, the right side of the merge; after filtering it is a
            /// lazy query, re-evaluated on each enumeration.
            /// </summary>
            IEnumerable<object[]> _rightList;
            /// <summary>
            /// New employees built from unmatched server rows, held back for one bulk insert in
            /// DoMerge.
            /// </summary>
            List<Employee> _addList;
            #endregion
            /// <summary>
            /// True once the fetch has produced a row sequence.
            /// </summary>
            public bool Mergable
            {
                get
                {
                    return _rightList != null;
                }
            }
			/// <summary>
			/// An empty singleEmp fetches the normal employee set; a value narrows the fetch to
			/// that employee and loads only the matching local records.
			/// </summary>
			public SQLEmployeeMerger(string singleEmp = "")
				: base()
			{
				_addList = new List<Employee>();

				//SQL Server

                {
                    IEnumerable<object[]> options;
                    SQLFilterBuilder empFilter;
                    // Besides the rows, the fetch returns option rows whose Ids are added to the
                    // permission list, and the filter it used, which is reused below.
                    _rightList = (SQLFetchEmployees(singleEmp, out options, out empFilter));

                    // When only some rows are fetched, the local list is loaded just for those
                    // Ids. Null-Id, login-disabled and inactive rows are filtered out only after
                    // that load, so their existing local records find no partner and are deleted
                    // as unmatched.
                    if (IsChangeTrackingEnabled("EMPLOYEE") || !string.IsNullOrEmpty(singleEmp))
                    {

                        _leftList = WORMapper.WORMapperEditableRootList<Employee>.Get(_rightList.Select(q => q[0] as string), "Id");
                        _rightList = _rightList
                            .Where(q => q[0] != null && !GetValue<bool>(q[fEmployee["LoginDisabled"]]) && GetValue<byte>(q[fEmployee["EmployeeInactive"]]) == 0);
                    }
                    else
                    {
                        // Without change tracking the whole local table is loaded, so any local
                        // employee absent from the fetched rows is deleted.
                        _leftList = WORMapper.WORMapperBusinessBase<Employee>.GetEditableRootList("", "Id");
                    }

                    // Count() enumerates the filtered sequence; with no rows, the permission list
                    // is not built.
                    if (_rightList.Count() > 0)
                    {
                        var mysite =  ValviVik.CribMaster.Data.SiteProfile.Get(DataDownloader.GetMySiteId());

                        // With crib security off and the site set to crib access, permission is
                        // decided in memory from the security entries instead of by a SQL filter.
                        if (!Properties.Settings.Default.CribSecurity && mysite != null && mysite.SiteCribAccessOption == (byte)SiteCribAccessOptions.CribAccess)
                        {

                            var EmployeeSecuritySettingsOptions = SecurityOptionsFetcher.FetchEmpSecurityList("Misc", "ATR Options");
                            var ECOptions = WORMapper.WORMapperBusinessBase<EmployeeCrib>.GetReadOnlyList("CRIB = {0} AND CribAccessOption = 1", "", ATRLiteManager.Global.ClientCrib);
                            
                            // Pairs each row that has a non-empty Id with the "Misc / ATR Options"
                            // security entries of the same EmpId, compared case-sensitively. It
                            // keeps rows whose access level has the WithDeclared flag, with a null
                            // level read as 0 and so having no flags, then keeps NoScope entries
                            // and takes each Id once.
                            _empsWithAtrOptionsPermission = new List<string>((from emp in _rightList
                                                                             where (!string.IsNullOrEmpty(GetString(emp[0])))

                                                                             from sl in EmployeeSecuritySettingsOptions
                                                                             where string.Equals(sl.EmpId, GetString(emp[0]))

                                                                             let ao = (EMPLOYEE.AccessOptions)(GetValueOrNull<byte>(emp[fEmployee["EmployeeAccessLevel"]]) ?? 0)
                                                                             where ao.HasFlag(EMPLOYEE.AccessOptions.WithDeclared)

                                                                             select sl).Where(sl => sl.Scope == SecurityScope.NoScope).Select(sl => sl.EmpId).Distinct());


                            return;
                        }
                        else
                        {
                            // Looks up the function id of "Misc / ATR Options" by its group and
                            // name, for use in the permission subqueries.
                            var functionID = WORMapper.WORMapperBusinessBase<FunctionNames>.GetField<int>("FUNCTIONID", new string[] { "FUNCTIONGRPNAME", "FUNCTIONNAME"}, "Misc", "ATR Options");

                            var empFromPermissions = new SQLFilterBuilder();
                            // Opens the exists( subquery; each format string below supplies its
                            // closing parenthesis.
                            empFromPermissions.Append("exists(");
                            if (!Properties.Settings.Default.CribSecurity)
                            {
                                // Without crib security, any permission row for this function with
                                // scope type 0 qualifies.
                                empFromPermissions.AppendFormat(@"select * from VEMPLOYEEPERMISSIONS WHERE EMPLOYEEID=ID AND FUNCTIONID = {0} AND SCOPETYPE = 0)", functionID);
                            }
                            else
                            {
                                // With crib security, the employee must be linked to the client
                                // crib and hold the permission either at scope 1, or at scope 0
                                // where that crib's site access option is 1.
                                empFromPermissions.AppendFormat(@"select * from VEmployeePermissions v1 inner join VEmployeeSiteCrib v2 on v1.EMPLOYEEID = v2.EMPLOYEEID 
                                        WHERE Crib = {0} AND EMPLOYEE.ID = V1.EMPLOYEEID AND v1.FUNCTIONID = {1}
                                        AND (v1.SCOPETYPE = 1 OR (v1.SCOPETYPE = 0 AND v2.SITEACCESSOPTION = 1)))

                                        ", ATRLiteManager.Global.ClientCrib, functionID);
                            }

                            // Builds "(permission exists) AND (fetch condition)", so only
                            // employees both permitted and covered by the current fetch are read;
                            // each fragment is appended with its own parameters.
                            var empFromPermissionsAndChanged = new SQLFilterBuilder();
                            empFromPermissionsAndChanged.Append("(");
                            empFromPermissionsAndChanged.AppendFormat(empFromPermissions.GetFilterString(), empFromPermissions.Parameters);
                            empFromPermissionsAndChanged.Append(") AND (");
                            var changedEmployeeFilter = empFilter.GetFilterString();
                            // Keeps only the text after the first "WHERE" of the fetch filter so
                            // it can be nested as a bare condition.
                            var i = changedEmployeeFilter.IndexOf("WHERE") + 5;

                            changedEmployeeFilter = changedEmployeeFilter.Substring(i);
                            empFromPermissionsAndChanged.AppendFormat(changedEmployeeFilter, empFilter.Parameters);
                            empFromPermissionsAndChanged.Append(")");
                            var empWithPermission = WORMapper.WORMapperBusinessBase<EMPLOYEE>.GetList(empFromPermissionsAndChanged.GetFilterString(), "ID", empFromPermissionsAndChanged.Parameters);
                            _empsWithAtrOptionsPermission = new List<string>(empWithPermission.Select(e => e.Id));

                            // Option-row Ids are merged in; Union drops duplicates.
                            if (options != null)
                            {
                                _empsWithAtrOptionsPermission = new List<string>(_empsWithAtrOptionsPermission.Union(options.Select(o => o[0].ToString())));
                            }
                        }
                    }
                }

			}


            /// <summary>
            /// Uses culture-sensitive string ordering, the same as the default comparer OrderBy
            /// uses below, so comparison results agree with the order of both sorted lists.
            /// </summary>
            protected override int Compare(Employee leftItem, object[] rightItem)
            {
                return leftItem.Id.CompareTo(GetString(rightItem[0]));
            }

            /// <summary>
            /// Sorted by Id so both sides come in the same key order as Compare.
            /// </summary>
            protected override IEnumerable<Employee> GetLeftList()
            {
                return _leftList.OrderBy(e => e.Id);
            }

            /// <summary>
            /// Server rows in the same Id order; a null Id sorts first.
            /// </summary>
            protected override IEnumerable<object[]> GetRightList()
            {
                return _rightList.OrderBy(e => GetString(e[0]));
            }

          

            /// <summary>
            /// A server row with a local partner overwrites the local fields, counts as an update,
            /// and moves both sides forward.
            /// </summary>
            protected override AdvanceFlag MatchedItem(Employee leftItem, object[] rightItem)
            {
                MatchInfo(rightItem, leftItem);

                PerformanceManager.TaskUpdate++;

                _merging++;

                if (_merging % 100 == 0)
                {
                    ATRLiteManager.Global.OnActionMessage(string.Format(ATRMessage.Merging_Employees_0_, _merging));
                }

                return AdvanceFlag.AdvanceBoth;
            }

            /// <summary>
            /// Copies every mapped column onto the target and also derives AllowOptions from the
            /// permission list.
            /// </summary>
            private void MatchInfo(object[] src, Employee target)
            {
                target.Id = GetString(src[fEmployee["Id"]]);
                target.BadgeNumber = GetString(src[fEmployee["BadgeNumber"]]);
                target.EmployeeFODControl = GetValueOrNull<byte>(src[fEmployee["EmployeeFODControl"]]);
                target.EmployeePassword = GetString(src[fEmployee["EmployeePassword"]]);
                target.Name = GetString(src[fEmployee["Name"]]);
                target.User1 = GetString(src[fEmployee["User1"]]);
                target.User2 = GetString(src[fEmployee["User2"]]);
                target.User3 = GetString(src[fEmployee["User3"]]);
                target.User4 = GetString(src[fEmployee["User4"]]);
                target.User5 = GetString(src[fEmployee["User5"]]);
                target.User6 = GetString(src[fEmployee["User6"]]);
                target.AccessCode = GetString(src[fEmployee["AccessCode"]]);
                // Falls back to the Id when the local id is null or empty; for example, Id "E17"
                // with local id "" gives "E17".
                target.EmployeeLocalID = src[fEmployee["EmployeeLocalID"]] == null
                    || string.IsNullOrEmpty(GetString(src[fEmployee["EmployeeLocalID"]]))
                        ? GetString(src[fEmployee["Id"]])
                        : GetString(src[fEmployee["EmployeeLocalID"]]);
                
                target.EmployeeSiteID = GetString(src[fEmployee["EmployeeSiteID"]]);
                target.DefaultLocale = GetString(src[fEmployee["DefaultLocale"]]);
                target.PasswordExpiration = GetValueOrNull<DateTime>(src[fEmployee["PasswordExpiration"]]);
                target.Supervisor = GetString(src[fEmployee["Supervisor"]]);
                target.LoginDisabled = GetValueOrNull<bool>(src[fEmployee["LoginDisabled"]]);
                target.EmployeeEMailAddress = GetString(src[fEmployee["EmployeeEMailAddress" ]]);
                target.EmployeeInactive = GetValueOrNull<byte>(src[fEmployee["EmployeeInactive"]]);
                target.AllowOptions = _empsWithAtrOptionsPermission.Contains(target.Id) ? (byte?)1 : (byte?)0;
                // A null access level is stored as 0.
                target.EmployeeAccessLevel = GetValueOrNull<byte>(src[fEmployee["EmployeeAccessLevel"]]) ?? 0;
            }

            /// <summary>
            /// A local employee with no server row is deleted; the progress count and delete tally
            /// are updated before the base class advances.
            /// </summary>
            protected override AdvanceFlag UnmatchedLeftItem(Employee leftItem)
            {
                //Always delete
                leftItem.Delete();

                _merging++;

                if (_merging % 100 == 0)
                {
                    ATRLiteManager.Global.OnActionMessage(string.Format(ATRMessage.Merging_Employees_0_, _merging));
                }
                PerformanceManager.TaskDelete++;
                return base.UnmatchedLeftItem(leftItem);
            }

            /// <summary>
            /// A server row with no local partner becomes a new Employee filled by MatchInfo and is
            /// queued in _addList rather than saved one at a time.
            /// </summary>
            protected override ListMergeEngine<Employee, object[]>.AdvanceFlag UnmatchedRightItem(object[] rightItem)
            {
                Employee item = WORMapper.WORMapperBusinessBase<Employee>.Create();
                MatchInfo(rightItem, item);
                PerformanceManager.TaskAdd++;
                _addList.Add(item);
                return base.UnmatchedRightItem(rightItem);
            }


            /// <summary>
            /// Runs the merge first so that matches, deletes and queued additions are all known
            /// before anything is written.
            /// </summary>
            public override void DoMerge()
            {
                base.DoMerge();

                // Resets the counter so the progress messages restart for the save pass.
                _merging = 0;

                //Delete or Update Current Employee List
                for (int i = 0; i < _leftList.Count; i++)
                {
                    _merging++;

                    if (_merging % 100 == 0)
                    {
                        ATRLiteManager.Global.OnActionMessage(string.Format(ATRMessage.Merging_Employees_0_, _merging));
                    }

                    // Each dirty record is saved by itself, so a failure is logged and counted as
                    // an error without stopping the remaining saves.
                    try
                    {
                        if (_leftList[i].IsDirty)
                        {
                            _leftList.SaveItem(i);

                        }
                    }
                    catch (Exception ex)
                    {
                        ATRLiteManager.Logger.ErrorFormat(string.Format("This employee couldn't be saved: {0}\r\n{1}\r\n{2}", _leftList[i], ex.Message, ex.StackTrace), ex);

                        PerformanceManager.TaskError++;
                    }
                }



                // Reads the "ATR" connection string from ATR.EXE.config, which the bulk copy needs
                // in place of the mapper's connection.
                var configFile = new ExeConfigurationFileMap();
                configFile.ExeConfigFilename = "ATR.EXE.config";
                var configManager = ConfigurationManager.OpenMappedExeConfiguration(configFile, ConfigurationUserLevel.None);
                var connection = configManager.ConnectionStrings.ConnectionStrings["ATR"];


                // The bulk copy is skipped when there are no new employees; otherwise all queued
                // additions go into the Employee table in one write.
                if (_addList.Count > 0)
                {
                    using (var cpy = new SqlCeBulkCopy(connection.ConnectionString))
                    {
                        cpy.DestinationTableName = "Employee";
                        cpy.WriteToServer(_addList);
                    }
                }

                // The count covers the local list after the merge, which does not include the
                // bulk-inserted additions.
                PerformanceManager.TaskCount=_leftList.Count;

                // Refreshes the default employee after the employee table has changed.
                ATRLiteManager.RefreshDefaultEmployee();
               
            }


          
        }
		#endregion

        #endregion


        #region Download Linked Files
        private static object _linkedFilesLocker = new object();
        #endregion

        #region Checkout

        private static object _woLock = new object();

        #endregion

        #region Get Checkout

        private static object _CHECKOUTLocker = new object();

        #endregion

        #region Get Toolbag

        private static object _ToolBagLocker = new object();

        #endregion

        #region Get Keywords

        private static object _KeywordLocker = new object();

        #endregion
        #region Get Lot Numbers

        private static object _LotNumberLocker = new object();

        #endregion

        #region Get Item Serial
        private static object _itemSerialLocker = new object();

        #region SQL

        #endregion

        #endregion

        #region Download Parents

        #region SQL
        #endregion

        #endregion

        #region Check BroadCast

        #region SQL
        /// <summary>
        /// Reads Options/BroadcastMsg, treating null as empty, and turns each CR and LF into a
        /// space so the message shows on one line; for example, "A\r\nB" becomes "A  B".
        /// </summary>
        public static void CheckBroadCastMessage()
        {
            string msg = GlobalSettingsCache.Get("Options", "BroadcastMsg", string.Empty);
            if (msg == null)
                msg = string.Empty;
            msg = msg.Replace("\r", " ").Replace("\n", " ");
            ATRLiteManager.Global.BroadcastMessage = msg;
        }



        #endregion

        #endregion

        #region Get transaction reasons

        private static object _transReasonLocker = new object();

        #region SQL

        #endregion

        #endregion

        #region Get SerialStatusReasonLocker

        private static object _serialStatusReasonLocker = new object();
        #endregion

        #region Serial search


        /// <summary>
        /// Returns null when no cribs are configured; otherwise it searches serial ids containing
        /// searchTerm whose home crib, or whose station's crib, is one of the configured cribs.
        /// </summary>
        public static IEditableRootList<ItemSerial> SerialSearch(String searchTerm)
        {
            var cribs = Properties.Settings.Default.MyCribs;
            int count = 0;
            StringBuilder str = new StringBuilder();
            foreach (string cribNumber in cribs)
            {
                // Cribs "1" and "5" give "1,5,"; the trailing comma is then removed to leave
                // "1,5", inserted unquoted into the IN lists.
                str.AppendFormat("{0},", cribNumber);
                count++;
            }

            if (count == 0)
                return null;

            str.Remove(str.Length - 1,1);

            // The doubled braces survive string.Format as {0}, which becomes the search parameter;
            // the LIKE term is wrapped on both sides, so "A12" matches anywhere in the id.
            const string cribQuery = "(HOMECRIB IN ({0}) OR EXISTS(SELECT * FROM STATION WHERE STATION.CRIBBIN = ITEMSERIAL.CRIBBIN AND STATION.CRIB IN ({0}))) AND SERIALID LIKE {{0}}";
            var sql_Filter = string.Format(cribQuery, str);
            return ItemSerial.GetEditableRootList(sql_Filter, "SERIALID", DatabaseHelper.LikeCharacter + searchTerm + DatabaseHelper.LikeCharacter);

        }

        #endregion

        #region Computed Columns
        /// <summary>
        /// Cached site list; it stays null until a lookup succeeds and is reset to null on failure,
        /// so a later call tries again.
        /// </summary>
        static List<string> _mySiteGroupSites = null;
        /// <summary>
        /// Builds the list with the parent site, if any, followed by either the own site when no
        /// group is set or every site sharing the group id. For example, parent "P" and group "G"
        /// holding "S1" and "S2" gives [P, S1, S2]. An empty own site id or a missing profile
        /// returns null.
        /// </summary>
        public static List<string> SiteGroupSites()
        {
            if (_mySiteGroupSites == null)
            {
                var mysiteid = GetMySiteId();
                if (!string.IsNullOrEmpty(mysiteid))
                {
                    try
                    {
                        //get my sitegroup
                        var mySite = ValviVik.CribMaster.Data.SiteProfile.Get(mysiteid);
                        if (mySite != null)
                        {
                            _mySiteGroupSites = new List<string>();
                            if (!string.IsNullOrEmpty(mySite.ParentSiteID))
                            {
                                _mySiteGroupSites.Add(mySite.ParentSiteID);
                            }
                            if (string.IsNullOrEmpty(mySite.SiteGroupID))
                            {
                                _mySiteGroupSites.Add(mySite.SiteID);
                            }
                            else
                            {
                                var groupSites = WORMapper.WORMapperBusinessBase<ValviVik.CribMaster.Data.SiteProfile>.GetList("SITEGROUPID = {0}", "", mySite.SiteGroupID);
                                foreach (ValviVik.CribMaster.Data.SiteProfile site in groupSites)
                                {
                                    _mySiteGroupSites.Add(site.SiteID);
                                }
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        _mySiteGroupSites = null;
                        // A lookup failure leaves the cache empty and marks the app disconnected.
                        ATRLiteManager.SetDisconnected(ex);
                    }
                }
            }
            return _mySiteGroupSites;
        }


        /// <summary>
        /// Throws when the site list is null or empty; otherwise it quotes each id and doubles
        /// embedded single quotes, so ["A", "O'B"] gives "IN ('A','O''B')".
        /// </summary>
        public static string InSiteGroupFilter()
        {
            List<string> sites = SiteGroupSites();
            if (sites == null || sites.Count == 0)
                throw new Exception(ATRMessage.No_Sites_Specified);

            StringBuilder sb = new StringBuilder("IN (");
            foreach (string site in sites)
                sb.AppendFormat("'{0}',", site == null ? site : site.Replace("'", "''"));
            sb.Remove(sb.Length - 1, 1);
            sb.Append(")");

            return sb.ToString();
        }

        #endregion

        #region Change Tracking

        /// <summary>
        /// Upper-cased names of change-tracked tables, loaded once and shared by all callers.
        /// </summary>
        static List<string> _changeTrackingTables = null;
        static object _ischangetrackinglock = new object();
        /// <summary>
        /// Null stays null; any other value is converted to a string by the mapper's type
        /// converter.
        /// </summary>
        static string GetString(object value)
        {
            if (value == null)
                return null;

            return (string)Wilson.ORMapper.QueryHelper.ChangeType(value, typeof(string));
        }

        /// <summary>
        /// Null becomes the type's default, such as false or 0.
        /// </summary>
        static T GetValue<T>(object value) where T : struct
        {
            if (value == null)
                return default(T);

            return (T)Wilson.ORMapper.QueryHelper.ChangeType(value, typeof(T));
        }

        /// <summary>
        /// Null stays null; any other value is converted to T.
        /// </summary>
        static T? GetValueOrNull<T>(object value) where T : struct
        {
            if (value == null)
                return null;

            return (T)Wilson.ORMapper.QueryHelper.ChangeType(value, typeof(T));
        }

        /// <summary>
        /// Returns false when the setting is off or the tracking version is 0. Otherwise it loads
        /// the tracked-table list once, and the lock makes a single caller do the load. A failed
        /// load leaves the cache null and returns false, so the next call retries. Table names are
        /// compared upper-cased.
        /// </summary>
        public static bool IsChangeTrackingEnabled(string table)
        {
            lock (_ischangetrackinglock)
            {
                bool result = false;

                if (!Properties.Settings.Default.ChangeTracking)
                    return result; //if the option is off, return false.

                if (Properties.Settings.Default.ChangeTrackingVersion == 0)
                    return result;

                if (_changeTrackingTables == null)
                {
                    try
                    {
                        _changeTrackingTables = new List<string>();
                        var data = WORMapper.SQLDataListParams.Execute("SELECT t.name FROM sys.change_tracking_tables tt join sys.tables t on t.object_id = tt.object_id");
                        _changeTrackingTables.AddRange(data.Select(q => (q[0] as string).ToUpper()));
                    }
                    catch
                    {
                        _changeTrackingTables = null;
                        return result;
                    }
                }

                result = _changeTrackingTables != null && _changeTrackingTables.Contains(table.ToUpper());

                return result;
            }
        }

        /// <summary>
        /// Returns 0 when the query fails.
        /// </summary>
        public static int GetChangeTrackingVersion()
        {
            int result = 0;
            try
            {
                result = SQLCommandScalarParamsEx<int>.ExecuteScalar("SELECT CHANGE_TRACKING_CURRENT_VERSION()");
            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// Selects a change row when SYS_CHANGE_COLUMNS is null or any listed column is in the
        /// change mask. The map's keys are used as column names, so fTransReason gives two OR terms
        /// after the null test.
        /// </summary>
        public static string TrackingChangingFilter(string table, Dictionary<string, int> fieldList)
		{
            StringBuilder trackingString = new StringBuilder();

			trackingString.Append(" SYS_CHANGE_COLUMNS IS NULL");

            foreach (var field in fieldList.Keys)
            {
                trackingString.Append(string.Format(" OR CHANGE_TRACKING_IS_COLUMN_IN_MASK(COLUMNPROPERTY(OBJECT_ID('{0}'), '{1}', 'ColumnId'), SYS_CHANGE_COLUMNS)=1", table, field));
            }

            return trackingString.ToString();
		}
		#endregion
	}
}
