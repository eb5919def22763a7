/*
 * Gives code access to one user-defined table, described by a UserTableInfo, by calling static
 * methods by name (Get, GetFirst, GetReadOnlyList, Count) through reflection on a record type
 * resolved in the constructor. When that type cannot be resolved, the lookup methods return null,
 * 0 or an empty string instead of invoking anything. Static helpers read and write the per-table
 * current-user values kept on ATRLiteManager.Global. IsValueValid and GetAll can narrow results by
 * site and, when connected and the table is a dependent item, by a USERXREF cross-reference from
 * the current value of the table it depends on. GetAll combines the plain list with the
 * cross-referenced list through the nested merger.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ValviVik.ATR.Data;
using ValviVik.CribMaster.Data.Util;
using ValviVik.CribMaster.Util;

namespace ValviVik.ATR.BOL
{
    public class UserTableHelper
    {
        /// <summary>
        /// Table description; apart from the constructor, methods read its members without a null
        /// check, so an instance needs a non-null info.
        /// </summary>
        private UserTableInfo _info;
        /// <summary>
        /// Stays null when info or its TableObjectType is null; each public reflection method
        /// checks it before invoking.
        /// </summary>
        private Type _infoType;

        public UserTableHelper(UserTableInfo info)
        {
            _info = info;
            if (_info != null && _info.TableObjectType != null)
            {
                // The equivalent type receives the reflection calls; GetId accepts objects of
                // either this type or the declared one.
                _infoType = ATRLiteManager.Global.GetTypeEquivalence(_info.TableObjectType);
            }
        }

        /// <summary>
        /// Returns 0 for table entries and for tables not used in the current user table context;
        /// otherwise table numbers 1 to 6 read their UDFn_FIELDSIZE setting with 0 as default, so
        /// table 3 reads UDF3_FIELDSIZE, and any other number gives 0.
        /// </summary>
        public int GetMaxLength()
        {
            if (_info.IsTableEntry || !_info.IsUsed(ATRLiteManager.Global.CurrentUserTableContext))
            {
                return 0;
            }
            int limit = 0;
            switch (_info.TableNumber)
            {
                case 1:
                    limit = LocalSettings.GetSetting(DataDownloader.UDF1_FIELDSIZE, 0);
                    break;
                case 2:
                    limit = LocalSettings.GetSetting(DataDownloader.UDF2_FIELDSIZE, 0);
                    break;
                case 3:
                    limit = LocalSettings.GetSetting(DataDownloader.UDF3_FIELDSIZE, 0);
                    break;
                case 4:
                    limit = LocalSettings.GetSetting(DataDownloader.UDF4_FIELDSIZE, 0);
                    break;
                case 5:
                    limit = LocalSettings.GetSetting(DataDownloader.UDF5_FIELDSIZE, 0);
                    break;
                case 6:
                    limit = LocalSettings.GetSetting(DataDownloader.UDF6_FIELDSIZE, 0);
                    break;
                default:
                    break;
            }
            return limit;
        }

        /// <summary>
        /// Returns an empty string when the object's type matches neither type, or when it has no
        /// public instance property named Id (matched ignoring case). A non-string Id value becomes
        /// null through the as cast. A null argument throws at GetType.
        /// </summary>
        public string GetId(object userXObject)
        {
            Type objectType = userXObject.GetType();
            if (objectType != _infoType && objectType != _info.TableObjectType)
            {
                return string.Empty;
            }

            string id = string.Empty;
            System.Reflection.PropertyInfo prop = objectType.GetProperty("Id", System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (prop != null)
            {
                id = prop.GetValue(userXObject, null) as string;
            }
            return id;
        }

        /// <summary>
        /// A record not found by Get is invalid. Otherwise it must pass the optional site check
        /// and, when connected, the cross-reference check for dependent tables.
        /// </summary>
        public bool IsValueValid(string id, bool filterBySite)
        {
            bool rslt = true;
            IUserData user = Get(id) as IUserData;
            if (user != null)
            {
                if (filterBySite)
                {
                    string mySiteId = DataDownloader.GetMySiteId();
                    Employee employee = ATRLiteManager.Global.FetchCurrentEmployee();
                    // With no current employee the site check cannot be made, so the value is
                    // rejected.
                    if (employee == null)
                    {
                        return false;
                    }
                    string employeeSiteId = employee.EmployeeSiteID;
                    // The record's site must match this installation's site, the current
                    // employee's site or the configured parent site.
                    if (!string.Equals(user.UserSiteID, mySiteId) && !string.Equals(user.UserSiteID, employeeSiteId) && 
                            !string.Equals(user.UserSiteID, Properties.Settings.Default.MyParentSite))
                    {
                        rslt = false;
                        return rslt;
                    }
                }
                // A dependent table's value is valid only if a USERXREF row links the current
                // value of the from-table (slot GetFromIDType) to this id for this table's number.
                if (ATRLiteManager.Connected && _info.IsDependentItem)
                {
                    int type = _info.GetFromIDType;
                    string currentUser = GetCurrentUserValue(type);
                    int toType = _info.TableNumber;
                    try
                    {
                        var xref = ValviVik.CribMaster.Data.UserXRef.GetFirst("FROMID = {0} AND FROMIDTYPE={1} AND TOIDTYPE={2} AND userxref.toid = {3}",
                            string.Empty, currentUser, type, toType, id);

                        rslt = (xref != null);
                    }
                    catch (Exception e)
                    {
                        // The failure is passed to SetDisconnected and rslt keeps its earlier true
                        // value, so the value is accepted when the lookup fails.
                        ATRLiteManager.SetDisconnected(e);
                    }
                }
            }
            else
            {
                rslt = false;
            }
            return rslt;
        }

        /// <summary>
        /// Calls the type's public static GetFirst, inherited ones included, with where, sort and
        /// the whole args array as its three arguments; a result that is not IUserData comes back
        /// as null.
        /// </summary>
        public IUserData GetFirst(string where, string sort, params object[] args)
        {
            object rtn = null;
            if (_infoType != null)
            {
                rtn = _infoType.InvokeMember("GetFirst",
                    System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.FlattenHierarchy,
                    null, null, new object[] { where, sort, args });
            }
            return rtn as IUserData;
        }

        /// <summary>
        /// The Employee table is searched by EMPLOYEELOCALID and every other table by USERLOCALID,
        /// sorted by ID, returning the first match.
        /// </summary>
        public IUserData GetByLocalId(string id)
        {
            string predicate = string.Empty;
            if (!string.IsNullOrEmpty(_info.Table) && _info.Table.Equals("Employee"))
            {
                predicate = "EMPLOYEELOCALID = {0}";
            }
            else
            {
                predicate = "USERLOCALID = {0}";
            }

            return GetFirst(predicate, "ID", id);
        }

        /// <summary>
        /// Returns the raw object from the type's static Get(key); callers cast it to the interface
        /// they need.
        /// </summary>
        public object Get(object key)
        {
            object rtn = null;
            if (_infoType != null)
            {
                rtn = _infoType.InvokeMember("Get",
                    System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.FlattenHierarchy,
                    null, null, new object[] { key });
            }
            return rtn;
        }

        /// <summary>
        /// Returns null when no type was resolved. The site filter is added only when filterBySite
        /// is set and this installation has a site id; the employee site is null when there is no
        /// current employee.
        /// </summary>
        public IList GetAll(bool filterBySite, bool checkServerMode)
        {
            if (_infoType != null)
            {
                IList rslt = null;
                IList tempRslt;
                var filter = new Csla.WORMapper.SQLFilterBuilder();
                if (filterBySite)
                {
                    string mySiteId = DataDownloader.GetMySiteId();
                    if (!string.IsNullOrEmpty(mySiteId))
                    {
                        string employeeSiteId = ATRLiteManager.Global.FetchCurrentEmployee()?.EmployeeSiteID;
                        // Employee records keep their site in EMPLOYEESITEID; the other tables use
                        // USERSITEID.
                        if (_infoType == typeof(Employee))
                        {
                            filter.AppendFormat("(EMPLOYEESITEID = {0} OR EMPLOYEESITEID = {1} OR EMPLOYEESITEID = {2})",
                                mySiteId, employeeSiteId, Properties.Settings.Default.MyParentSite);
                        }
                        else
                        {
                            filter.AppendFormat("(USERSITEID = {0} OR USERSITEID = {1} OR USERSITEID = {2})",
                                mySiteId, employeeSiteId, Properties.Settings.Default.MyParentSite);
                        }
                    }
                }
                if (ATRLiteManager.Connected && _info.IsDependentItem)
                {
                    int type = _info.GetFromIDType;
                    string currentUser = GetCurrentUserValue(type);
                    int toType = _info.TableNumber;

                    // The site-filtered list has to be read before the Exists clause is appended
                    // below, because the same filter object is extended in place.
                    tempRslt = GetAll(filter);
                    try
                    {
                        // " AND " is added only when a site condition already exists, so the
                        // Exists clause can stand alone.
                        if (filter.Length > 0)
                        {
                            filter.Append(" AND ");
                        }
                        // The unqualified id in the subquery refers to the outer table's row,
                        // tying each row to its cross-reference.
                        filter.AppendFormat("Exists(SELECT TOID FROM USERXREF WHERE FROMID = {0} AND FROMIDTYPE={1} AND TOIDTYPE={2} AND userxref.toid = id)",
                            currentUser, type, toType);

                        IList merging = _info.GetList(filter.ToString(), "") as IList;
                        // If either list is null, rslt stays null and the method returns null.
                        if (merging != null && tempRslt != null)
                        {
                            UserTableHelperMerger merger = new UserTableHelperMerger(tempRslt, merging);
                            merger.DoMerge();
                            rslt = merger.TheList;
                        }
                    }
                    catch
                    {
                        // Any failure while building or reading the cross-referenced list falls
                        // back to the site-filtered list alone.
                        rslt = tempRslt;
                    }
                }
                else
                {
                    // The paged editable list is used when checkServerMode is set and either the
                    // manager is disconnected or ObjectListFactory recommends server mode for this
                    // type and filter; otherwise a read-only list is read.
                    if (checkServerMode && (!ATRLiteManager.Connected || CribMaster.BOL.Util.ObjectListFactory.ServerModeRecommended(_infoType, filter)))
                    {
                        tempRslt = CribMaster.BOL.Util.ObjectListFactory.GetPagedEditableRootList(_infoType,
                            filter.GetFilterString(), "ID", filter.Parameters);
                    }
                    else
                    {
                        tempRslt = GetAll(filter);
                    }
                    rslt = tempRslt;
                }
                return rslt;
            }
            return null;
        }

        /// <summary>
        /// Callers reach this only after checking _infoType; it passes the filter's text and the ID
        /// sort to the static GetReadOnlyList.
        /// </summary>
        private IList GetAll(Csla.WORMapper.SQLFilterBuilder filter)
        {
            return _infoType.InvokeMember("GetReadOnlyList",
                System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.FlattenHierarchy,
                null, null, new object[] { filter.ToString(), "ID" }) as IList;
        }

        /// <summary>
        /// Counts with an empty where and sort and a null argument array.
        /// </summary>
        public int CountAll()
        {
            return Count("", "", null);
        }

        /// <summary>
        /// The unboxing cast requires the invoked Count to return an int; with no resolved type the
        /// count is 0.
        /// </summary>
        public int Count(string where, string sort, params object[] args)
        {
            if (_infoType != null)
            {
                return (int)_infoType.InvokeMember("Count",
                    System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.FlattenHierarchy,
                    null, null, new object[] { where, sort, args });
            }
            return 0;
        }

        public string PrimaryDescription(string key)
        {
            return PrimaryDescription(key, false);
        }

        /// <summary>
        /// usePrimaryKey selects lookup by primary key through Get instead of by local id; an
        /// unresolved type, a missing record or one without IPrimaryDescription gives an empty
        /// string.
        /// </summary>
        public string PrimaryDescription(string key, bool usePrimaryKey)
        {
            if (_infoType != null)
            {
                IPrimaryDescription pd;
                if (usePrimaryKey)
                {
                    pd = Get(key) as IPrimaryDescription;
                }
                else
                {

                    pd = GetByLocalId(key) as IPrimaryDescription;
                }
                if (pd != null)
                {
                    return pd.PrimaryDescription;
                }
            }
            return "";
        }

        /// <summary>
        /// Only slots 1 to 6 are written; any other number is ignored.
        /// </summary>
        public static void AssignCurrentUserLocal(int user, string val)
        {
            switch (user)
            {
                case 1:
                    ATRLiteManager.Global.CurrentUserLocal1 = val;
                    break;
                case 2:
                    ATRLiteManager.Global.CurrentUserLocal2 = val;
                    break;
                case 3:
                    ATRLiteManager.Global.CurrentUserLocal3 = val;
                    break;
                case 4:
                    ATRLiteManager.Global.CurrentUserLocal4 = val;
                    break;
                case 5:
                    ATRLiteManager.Global.CurrentUserLocal5 = val;
                    break;
                case 6:
                    ATRLiteManager.Global.CurrentUserLocal6 = val;
                    break;
            }
        }

        /// <summary>
        /// Same slot numbering as AssignCurrentUserLocal, but for the cached values that
        /// GetCurrentUserValue reads.
        /// </summary>
        public static void AssignCurrentUser(int user, string val)
        {
            switch (user)
            {
                case 1:
                    ATRLiteManager.Global.CurrentUser1 = val;
                    break;
                case 2:
                    ATRLiteManager.Global.CurrentUser2 = val;
                    break;
                case 3:
                    ATRLiteManager.Global.CurrentUser3 = val;
                    break;
                case 4:
                    ATRLiteManager.Global.CurrentUser4 = val;
                    break;
                case 5:
                    ATRLiteManager.Global.CurrentUser5 = val;
                    break;
                case 6:
                    ATRLiteManager.Global.CurrentUser6 = val;
                    break;
            }
        }


        /// <summary>
        /// Gets the local value for the employee or user type
        /// </summary>
        /// <param name="user">the UserTableContext value in use</param>
        public static string GetCurrentUserLocalValue(int user)
        {
            // Numbers outside 1 to 7 return this empty string.
            string returnValue = string.Empty;
            switch (user)
            {
                case 1:
                    returnValue = ATRLiteManager.Global.CurrentUserLocal1;
                    break;
                case 2:
                    returnValue = ATRLiteManager.Global.CurrentUserLocal2;
                    break;
                case 3:
                    returnValue = ATRLiteManager.Global.CurrentUserLocal3;
                    break;
                case 4:
                    returnValue = ATRLiteManager.Global.CurrentUserLocal4;
                    break;
                case 5:
                    returnValue = ATRLiteManager.Global.CurrentUserLocal5;
                    break;
                case 6:
                    returnValue = ATRLiteManager.Global.CurrentUserLocal6;
                    break;
                // Slot 7 reads the current employee; neither assign method writes it.
                case 7:
                    returnValue = ATRLiteManager.Global.CurrentEmployee;
                    break;
            }
            return returnValue;
        }

        /// <summary>
        /// Gets the cached value for the employee or user type
        /// </summary>
        /// <param name="user">the UserTableContext value in use</param>
        public static string GetCurrentUserValue(int user)
        {
            // IsValueValid and GetAll use this value as the FROMID of the cross-reference; numbers
            // outside 1 to 7 give an empty string.
            string returnValue = string.Empty;
            switch (user)
            {
                case 1:
                    returnValue = ATRLiteManager.Global.CurrentUser1;
                    break;
                case 2:
                    returnValue = ATRLiteManager.Global.CurrentUser2;
                    break;
                case 3:
                    returnValue = ATRLiteManager.Global.CurrentUser3;
                    break;
                case 4:
                    returnValue = ATRLiteManager.Global.CurrentUser4;
                    break;
                case 5:
                    returnValue = ATRLiteManager.Global.CurrentUser5;
                    break;
                case 6:
                    returnValue = ATRLiteManager.Global.CurrentUser6;
                    break;
                case 7:
                    returnValue = ATRLiteManager.Global.CurrentEmployee;
                    break;
            }
            return returnValue;
        }

        /// <summary>
        /// Pairs the local list (left) with the cross-referenced list (right) by Id. Both sides are
        /// sorted with OrderBy on Id, which uses the same culture-sensitive string ordering as
        /// Compare, so the two orders agree.
        /// </summary>
        internal class UserTableHelperMerger : ListMergeEngine<IUserData, IUserTableData>
        {
            public UserTableHelperMerger(IList left, IList right)
            {
                // Starts empty and is filled only by MatchedItem while DoMerge runs.
                TheList = new List<IUserData>();
                _local = left;
                _bigDb = right;
            }

            IList _local;
            IList _bigDb;

            public List<IUserData> TheList { get; private set; }

            protected override int Compare(IUserData leftItem, IUserTableData rightItem)
            {
                return string.Compare(leftItem.Id, rightItem.Id);
            }

            protected override IEnumerable<IUserData> GetLeftList()
            {
                return _local.Cast<IUserData>().OrderBy(u => u.Id);
            }

            protected override IEnumerable<IUserTableData> GetRightList()
            {
                return _bigDb.Cast<IUserTableData>().OrderBy(u => u.Id);
            }

            /// <summary>
            /// The local item, not the cross-referenced one, goes into the result, and BOTH moves
            /// past the matched pair on each side.
            /// </summary>
            protected override UserTableHelperMerger.AdvanceFlag MatchedItem(IUserData leftItem, IUserTableData rightItem)
            {
                TheList.Add(leftItem);
                return AdvanceFlag.BOTH;
            }
        }
    }
}
