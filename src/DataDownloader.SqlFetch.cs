/*
 * Builds and runs the server queries that pull station, linked-file, serial, transaction-reason,
 * item, user-table and camera data for the cribs listed in Properties.Settings.Default.MyCribs,
 * and merges some of that data into local tables. Column lists come from the f* dictionaries
 * ordered by their values, so each returned object[] row follows that order. Crib filters are
 * built in one of two ways: as numbered placeholder lists filled by SQLFilterBuilder.AppendFormat,
 * or as numeric lists written straight into WORMapper conditions. Most fetchers return null when
 * no usable crib is configured. GetItems and GetItemsFromStation share _itemGetterObj, so their
 * item merges never run at the same time.
 */
using System;
using System.Collections.Generic;
using ATR = ValviVik.ATR;
using CM = ValviVik.CribMaster;
using BOLData = ValviVik.CribMaster.Data;
using ATRData = ValviVik.ATR.Data;
using System.Text;
using Csla.WORMapper;
using System.Linq;

namespace ValviVik.ATR.BOL
{
    public partial class DataDownloader
    {
        public static IEnumerable<object[]> SQLFetchStations(List<string> cribBins)
        {
            // No configured crib means no query at all, and callers receive null rather than an
            // empty sequence.
            if (Properties.Settings.Default.MyCribs == null || Properties.Settings.Default.MyCribs.Count == 0)
                return null;

            // Keys sorted by their dictionary value give the SELECT order, so column n of each row
            // is the key whose value ranks n-th.
            string cols = String.Join(",", fStation.OrderBy(q => q.Value).Select(q => q.Key).ToArray());

            StringBuilder sbCribs1 = new StringBuilder();
            // Builds one placeholder per crib; three cribs give "{0},{1},{2},", and the trailing
            // comma is cut before use.
            for (int i = 0; i < Properties.Settings.Default.MyCribs.Count; i++)
            {
                sbCribs1.Append("{" + i + "}" + ",");
            }
            StringBuilder sbCribBins = new StringBuilder();
            // Bin placeholders also start at {0}, because each AppendFormat call below receives
            // its own argument array.
            for (int i = 0; i < cribBins.Count; i++)
            {
                sbCribBins.Append("{" + i + "}" + ",");
            }

            SQLFilterBuilder sqlBuilder = new SQLFilterBuilder();
            sqlBuilder.Append(string.Format("SELECT {0} FROM STATION WHERE ", cols));
            sqlBuilder.AppendFormat(String.Format(" STATION.CRIB IN ({0}) ", sbCribs1.Remove(sbCribs1.Length - 1, 1).ToString()), Properties.Settings.Default.MyCribs.Cast<string>().ToArray());
            // Keeps stations whose BinType is null as well as any type other than 1, since a plain
            // "<> 1" would drop the nulls.
            sqlBuilder.Append(string.Format(" AND {0}", " (BinType IS NULL OR BinType <> 1) "));
            sqlBuilder.AppendFormat(String.Format(" AND CRIBBIN IN ({0}) ", sbCribBins.Remove(sbCribBins.Length - 1, 1).ToString()), cribBins.ToArray());
            sqlBuilder.Append(" ORDER BY STATION.CRIBBIN");

            return SQLDataListParams.Execute(sqlBuilder);
        }

        public static IEnumerable<object[]> SQLFetchLinkedFiles()
        {
            string cols = String.Join(",", fLinkedFiles.OrderBy(q => q.Value).Select(q => q.Key).ToArray());
            StringBuilder sbCribs1 = new StringBuilder();
            for (int i = 0; i < Properties.Settings.Default.MyCribs.Count; i++)
            {
                sbCribs1.Append("{" + i + "}" + ",");
            }
            // With no crib there is nothing to match linked files against, so null is returned
            // before any SQL is built.
            if (sbCribs1.Length == 0) return null;
            sbCribs1.Remove(sbCribs1.Length - 1, 1);

            SQLFilterBuilder sqlBuilder = new SQLFilterBuilder();

            bool changeTracking;
            // use changetracking
            if (changeTracking = IsChangeTrackingEnabled("LINKEDFILES"))
            {
                sqlBuilder.Append(string.Format("SELECT LINKEDFILES.{0},CT.ID FROM LINKEDFILES  ", cols));

                // The RIGHT JOIN keeps deleted rows, which appear with a null LINKEDFILES.ID but a
                // CT.ID, from the changes since the stored ChangeTrackingVersion.
                sqlBuilder.Append(string.Format(" RIGHT JOIN CHANGETABLE(CHANGES [dbo].LINKEDFILES, {0}) as CT ON LINKEDFILES.ID=CT.ID", Properties.Settings.Default.ChangeTrackingVersion));
                // A null SYS_CHANGE_COLUMNS marks a change that affects the whole row. Otherwise a
                // row passes only if one of the fLinkedFiles columns is in the change mask.
                sqlBuilder.Append(" WHERE (SYS_CHANGE_COLUMNS IS NULL");
                foreach (string colName in fLinkedFiles.Keys)
                    sqlBuilder.AppendFormat(" OR CHANGE_TRACKING_IS_COLUMN_IN_MASK(COLUMNPROPERTY(OBJECT_ID({0}), {1}, 'ColumnId'), SYS_CHANGE_COLUMNS)=1", "LINKEDFILES", colName);
                // Deleted rows bypass the crib filter, which they could not satisfy with null
                // columns. The parenthesis opened here is closed when changeTracking is checked
                // again.
                sqlBuilder.Append(") AND (LINKEDFILES.ID IS NULL OR ");

            }
            // not change tracking            
            else
            {
                sqlBuilder.Append(string.Format("SELECT {0} FROM LINKEDFILES WHERE ", cols));
            }


            if (!DatabaseHelper.GetProvider("Base").IsOracleProvider)
            {
                // Each file is matched by TABLETYPE: 0 keys on a station item, 11 keys on a
                // station bin, and 2 keys on a serial that lies in one of those bins or has one of
                // the cribs as its home crib.
                sqlBuilder.Append('(');
                sqlBuilder.AppendFormat(
                    String.Format("(TABLETYPE = 0 AND EXISTS(SELECT CRIBBIN FROM STATION WHERE STATION.CRIB IN ({0}) AND STATION.ITEM = LINKEDFILES.KEYNAME))",
                        sbCribs1.ToString()),
                    Properties.Settings.Default.MyCribs.Cast<string>().ToArray());
                sqlBuilder.Append(" OR ");
                sqlBuilder.AppendFormat(
                    String.Format("(TABLETYPE = 11 AND EXISTS(SELECT CRIBBIN FROM STATION WHERE STATION.CRIB IN ({0}) AND STATION.CRIBBIN = LINKEDFILES.KEYNAME))",
                        sbCribs1.ToString()),
                    Properties.Settings.Default.MyCribs.Cast<string>().ToArray());
                sqlBuilder.Append(" OR ");
                // {0} appears twice in this template, and both copies take the same crib list.
                sqlBuilder.AppendFormat(
                    String.Format("(TABLETYPE = 2 AND EXISTS(SELECT * FROM ITEMSERIAL WHERE (EXISTS(SELECT CRIBBIN FROM STATION WHERE STATION.CRIB IN ({0}) AND STATION.CRIBBIN = ITEMSERIAL.CRIBBIN) OR ITEMSERIAL.HOMECRIB IN ({0})) AND ITEMSERIAL.SERIALID = LINKEDFILES.KEYNAME))",
                        sbCribs1.ToString()),
                    Properties.Settings.Default.MyCribs.Cast<string>().ToArray());
                sqlBuilder.Append(")");
            }
            else
            {
                // This branch expresses the same matching as a union of ID subqueries. For type 2
                // it tests only ITEMSERIAL.HOMECRIB.
                sqlBuilder.Append("ID IN (");
                sqlBuilder.AppendFormat(
                    String.Format("(SELECT ID FROM LINKEDFILES T2 INNER JOIN STATION ON T2.KEYNAME=STATION.ITEM WHERE STATION.CRIB IN ({0}) AND T2.TABLETYPE=0)", sbCribs1.ToString()),
                    Properties.Settings.Default.MyCribs.Cast<string>().ToArray());
                sqlBuilder.Append(" UNION ALL ");
                sqlBuilder.AppendFormat(
                    String.Format("(SELECT ID FROM LINKEDFILES T3 INNER JOIN STATION ON T3.KEYNAME=STATION.CRIBBIN WHERE STATION.CRIB IN ({0}) AND T3.TABLETYPE=11)", sbCribs1.ToString()),
                    Properties.Settings.Default.MyCribs.Cast<string>().ToArray());
                sqlBuilder.Append(" UNION ALL ");
                sqlBuilder.AppendFormat(
                    String.Format("(SELECT ID FROM LINKEDFILES T3 INNER JOIN ITEMSERIAL ON T3.KEYNAME=ITEMSERIAL.SERIALID WHERE ITEMSERIAL.HOMECRIB IN ({0}) AND T3.TABLETYPE=2)", sbCribs1.ToString()),
                    Properties.Settings.Default.MyCribs.Cast<string>().ToArray());
                sqlBuilder.Append(")");
            }
            if (changeTracking)
            {
                sqlBuilder.Append(")");
            }

            // no thumbnail downloading anymore.
            sqlBuilder.AppendFormat("AND (LINKEDFILES.DESCRIPTION IS NULL OR LINKEDFILES.DESCRIPTION NOT LIKE {0})", "%thumbnail%");
            // Ordering by ID gives the caller a stable row order.
            sqlBuilder.Append(" ORDER BY LINKEDFILES.ID");

            return SQLDataListParams.Execute(sqlBuilder);
        }

        public static void MergeLocalSerialFromStation(ATRData.STATION station)
        {
            // Looks up every serial currently assigned to this station's bin on the server.
            SQLFilterBuilder sqlBuilder = new SQLFilterBuilder("SELECT SERIALID FROM ITEMSERIAL WHERE CRIBBIN = {0}", new object[] { station.CribBin });
            var result = SQLDataListParams.Execute(sqlBuilder);

            List<String> serialIDs = new List<string>(result.Select(s => s[0] as string));
            // If the bin holds no serials, no merger is created. A merger runs only when it
            // reports itself Mergable.
            if (serialIDs.Count > 0)
            {
                SQLItemSerialMerger sn_merger = new SQLItemSerialMerger(serialIDs);
                if (sn_merger.Mergable) sn_merger.DoMerge();
            }
        }
        public static IEnumerable<object[]> SQLFetchItemSerial()
        {
            string cols = String.Join(",", fLocalSerial.OrderBy(q => q.Value).Select(q => q.Key).ToArray());
            StringBuilder sbCribs1 = new StringBuilder();
            for (int i = 0; i < Properties.Settings.Default.MyCribs.Count; i++)
            {
                sbCribs1.Append("{" + i + "}" + ",");
            }
            if (sbCribs1.Length == 0) return null;

            SQLFilterBuilder sqlBuilder = new SQLFilterBuilder();
            // The LEFT JOIN keeps serials that have no Gauge row; their gauge columns come back
            // null.
            sqlBuilder.Append(string.Format("SELECT {0} FROM ItemSerial LEFT JOIN Gauge ON ItemSerial.SerialId=Gauge.SerialId WHERE (", cols));
            // A serial qualifies when its home crib is one of ours or when it sits in a bin
            // belonging to one of our cribs.
            sqlBuilder.AppendFormat(
                    String.Format("(HOMECRIB IN ({0}) OR EXISTS(SELECT * FROM STATION WHERE STATION.CRIBBIN = ITEMSERIAL.CRIBBIN AND STATION.CRIB IN ({0})))",
                          sbCribs1.Remove(sbCribs1.Length - 1, 1).ToString()),
                    Properties.Settings.Default.MyCribs.Cast<string>().ToArray());
            sqlBuilder.Append(")");
            sqlBuilder.Append(" ORDER BY ItemSerial.SerialID");

            return SQLDataListParams.Execute(sqlBuilder);
        }

        public static IEnumerable<object[]> SQLFetchItemSerial(List<string> serialIDs)
        {
            string cols = String.Join(",", fLocalSerial.OrderBy(q => q.Value).Select(q => q.Key).ToArray());

            StringBuilder sbCribs1 = new StringBuilder();
            for (int i = 0; i < Properties.Settings.Default.MyCribs.Count; i++)
            {
                sbCribs1.Append("{" + i + "}" + ",");
            }
            if (sbCribs1.Length > 0) sbCribs1 = sbCribs1.Remove(sbCribs1.Length - 1, 1);

            SQLFilterBuilder sqlBuilder = new SQLFilterBuilder();
            sqlBuilder.Append(string.Format("SELECT {0} FROM ItemSerial LEFT JOIN Gauge ON ItemSerial.SerialId=Gauge.SerialId WHERE ItemSerial.SERIALID IN (", cols));
            // Each ID gets its own "{0}," call with a single argument. The last comma is removed
            // from the builder before the list is closed.
            foreach (string serialId in serialIDs)
                sqlBuilder.AppendFormat("{0},", serialId);
            sqlBuilder.Remove(sqlBuilder.Length - 1, 1);
            sqlBuilder.Append(")");
            sqlBuilder.Append(" ORDER BY ItemSerial.SerialID");

            return SQLDataListParams.Execute(sqlBuilder);
        }

        public static IEnumerable<object[]> SQLFetchTransReason()
        {
            string cols = String.Join(",", fTransReason.OrderBy(q => q.Value).Select(q => q.Key).ToArray());

            SQLFilterBuilder sqlBuilder = new SQLFilterBuilder();
            // Reasons are not crib-specific, so the whole table is read.
            sqlBuilder.Append(string.Format("SELECT {0} FROM TransReason ", cols));
            sqlBuilder.Append(" ORDER BY TransReason.TransReasonCode");

            return SQLDataListParams.Execute(sqlBuilder);
        }


        public static WORMapperEditableRootList<BOLData.ItemSerial> FetchSerialIds()
        {
            StringBuilder sbCribs1 = new StringBuilder();
            // Non-numeric crib entries are skipped, and the numbers are written into the condition
            // text directly rather than as placeholders.
            foreach (string crib in Properties.Settings.Default.MyCribs)
            {
                int cribNo;
                if (!int.TryParse(crib, out cribNo)) continue;
                sbCribs1.Append(cribNo);
                sbCribs1.Append(",");
            }
            // Null is returned when no entry parses, for example when every crib is non-numeric.
            if (sbCribs1.Length == 0) return null;
            sbCribs1.Remove(sbCribs1.Length - 1, 1);

            // Only serials located in one of our stations' bins are selected here; home crib is
            // not considered.
            string cond = string.Format(
                    "EXISTS(SELECT CRIBBIN FROM STATION WHERE (STATION.CRIB IN ({0}) AND STATION.CRIBBIN = ITEMSERIAL.CRIBBIN))",
                          sbCribs1.ToString());
            return WORMapperBusinessBase<BOLData.ItemSerial>.GetEditableRootList(cond, "SerialId");

        }

        public static IList<BOLData.INVENTRY> FetchItems()
        {
            StringBuilder sbCribs1 = new StringBuilder();
            foreach (string crib in Properties.Settings.Default.MyCribs)
            {
                int cribNo;
                if (!int.TryParse(crib, out cribNo)) continue;
                sbCribs1.Append(cribNo);
                sbCribs1.Append(",");
            }
            if (sbCribs1.Length == 0) return null;
            sbCribs1.Remove(sbCribs1.Length - 1, 1);

            // Selects inventory items that are stocked in at least one station of our cribs,
            // sorted by ITEMNUMBER.
            string cond = string.Format(
                    "EXISTS(SELECT ITEM FROM STATION WHERE (STATION.CRIB IN ({0}) AND STATION.ITEM = INVENTRY.ITEMNUMBER))",
                          sbCribs1.ToString());

            return WORMapperBusinessBase<BOLData.INVENTRY>.GetEditableRootList(cond, "ITEMNUMBER");
        }

        public static void GetItems()
        {
            // Shares its lock with GetItemsFromStation, so a full item merge and a missing-item
            // merge cannot overlap.
            lock (_itemGetterObj)
            {
                SQLItemMerger merger;
                merger = new SQLItemMerger();
                if (merger.Mergable)
                    merger.DoMerge();
            }
        }

        /// <summary>
        /// Downloads the items referenced by stations that are missing locally.
        /// Using the Station table as indicator.
        /// </summary>
        public static void GetItemsFromStation()
        {
            // Runs only when the ChangeTracking setting is on.
            if (!Properties.Settings.Default.ChangeTracking)
                return;

            lock (_itemGetterObj)
            {
                // Compares local data only: station item numbers minus local inventory numbers.
                // Except also removes duplicates, so stations holding A, B, B and C with inventory
                // A give [B, C].
                var q_NeedUpdateItems = from s in ATRData.STATION.GetAll()
                                        where s.Item != null
                                        select s.Item;
                var items = ATRData.Inventry.GetAll().Select(q => q.ItemNumber);

                List<string> itemIds = q_NeedUpdateItems.Except(items).ToList();
                if (itemIds.Count > 0)
                {
                    SQLItemMerger merger = new SQLItemMerger(itemIds);
                    if (merger.Mergable)
                        merger.DoMerge();
                }
            }
        }

        public static void GetUserTables()
        {
            // The six user tables are merged one after another, each with its own query and its
            // own error handling.
            MergeUserTable<ATRData.User1>();
            MergeUserTable<ATRData.User2>();
            MergeUserTable<ATRData.User3>();
            MergeUserTable<ATRData.User4>();
            MergeUserTable<ATRData.User5>();
            MergeUserTable<ATRData.User6>();
        }

        public static void MergeUserTable<T>()
            where T : WORMapperBusinessBase<T>, ATRData.IUserData
        {
            string cols = String.Join(",", fUserTable.OrderBy(q => q.Value).Select(q => q.Key).ToArray());

            // The table name comes from the type name, so ATRData.User3 queries the User3 table.
            string userTable = typeof(T).Name;
            SQLFilterBuilder sqlBuilder = new SQLFilterBuilder();

            // use changetracking
            if (IsChangeTrackingEnabled(userTable))
            {
                // CT.ID is selected alongside the columns so deleted rows, whose columns are all
                // null, can still be identified.
                sqlBuilder.Append(string.Format("SELECT {1}.{0},CT.ID FROM {1} ", cols, userTable));
                sqlBuilder.Append(string.Format(" RIGHT JOIN CHANGETABLE(CHANGES [dbo].{1}, {0}) as CT ON {1}.ID=CT.ID ", Properties.Settings.Default.ChangeTrackingVersion, userTable));
                sqlBuilder.Append(" WHERE (SYS_CHANGE_COLUMNS IS NULL");
                foreach (string colName in fUserTable.Keys)
                    sqlBuilder.AppendFormat(" OR CHANGE_TRACKING_IS_COLUMN_IN_MASK(COLUMNPROPERTY(OBJECT_ID({0}), {1}, 'ColumnId'), SYS_CHANGE_COLUMNS)=1", userTable, colName);
                sqlBuilder.Append(") ");
            }
            // not change tracking
            else
            {
                // Without change tracking, inactive users are filtered out on the server.
                sqlBuilder.Append(string.Format("SELECT {0} FROM {1} WHERE (UserInactive is null OR UserInactive<>1) ", cols, userTable));
            }

            // rough filter of dapending on the Site
            if (Properties.Settings.Default.IsSiteFiltered())
                sqlBuilder.Append(string.Format("AND (UserSiteID is null OR UserSiteID IN('{0}'))", string.Join("','", SiteGroupSites().Select(s => s == null ? null : s.Replace("'", "''")).ToArray())));

            // sort by ID
            sqlBuilder.Append(string.Format(" ORDER BY {0}.ID", userTable));



            List<UserMergeWrapper> serverUsers = new List<UserMergeWrapper>();
            try
            {
                // A failed query marks the manager disconnected and returns before any local data
                // is changed.
                List<object[]> selecteds = SQLDataListParams.Execute(sqlBuilder);
                if (selecteds != null)
                {
                    serverUsers.AddRange(
                        selecteds.Select(x => new UserMergeWrapper(x))
                        );
                }


            }
            catch (Exception e)
            {
                ATRLiteManager.SetDisconnected(e);
                return;
            }

            WORMapperEditableRootList<T> localUsers;
            if (IsChangeTrackingEnabled(userTable))
            {
                // The merger receives the local rows for every changed ID, including deletions,
                // but only server rows that still exist and are active.
                localUsers = WORMapperEditableRootList<T>.Get(serverUsers.Select(q => q.CTId), "ID");
                serverUsers = serverUsers.Where(q => q.Id != null && !q.UserInactive).ToList();
            }
            else
                localUsers = WORMapperBusinessBase<T>.GetEditableRootList("ID IS NOT NULL", "ID");

            SQLUserMerger<T, UserMergeWrapper> merger = new SQLUserMerger<T, UserMergeWrapper>(localUsers, serverUsers);
            merger.DoMerge();
        }

        public static void GetUDFLengths()
        {
            int userDataLen;
            // Each user field length is the smaller of the server TRANS column and the local
            // AtrLiteTrans column, so a stored value fits both. For example, 50 and 30 give 30.
            userDataLen = DatabaseHelper.GetColumnSize(typeof(BOLData.TRANS), "User1");
            userDataLen = Math.Min(userDataLen, DatabaseHelper.GetColumnSize(typeof(ATRData.AtrLiteTrans), "User1"));
            ATRData.LocalSettings.Set(UDF1_FIELDSIZE, userDataLen);
            userDataLen = DatabaseHelper.GetColumnSize(typeof(BOLData.TRANS), "User2");
            userDataLen = Math.Min(userDataLen, DatabaseHelper.GetColumnSize(typeof(ATRData.AtrLiteTrans), "User2"));
            ATRData.LocalSettings.Set(UDF2_FIELDSIZE, userDataLen);
            userDataLen = DatabaseHelper.GetColumnSize(typeof(BOLData.TRANS), "User3");
            userDataLen = Math.Min(userDataLen, DatabaseHelper.GetColumnSize(typeof(ATRData.AtrLiteTrans), "User3"));
            ATRData.LocalSettings.Set(UDF3_FIELDSIZE, userDataLen);
            userDataLen = DatabaseHelper.GetColumnSize(typeof(BOLData.TRANS), "User4");
            userDataLen = Math.Min(userDataLen, DatabaseHelper.GetColumnSize(typeof(ATRData.AtrLiteTrans), "User4"));
            ATRData.LocalSettings.Set(UDF4_FIELDSIZE, userDataLen);
            userDataLen = DatabaseHelper.GetColumnSize(typeof(BOLData.TRANS), "User5");
            userDataLen = Math.Min(userDataLen, DatabaseHelper.GetColumnSize(typeof(ATRData.AtrLiteTrans), "User5"));
            ATRData.LocalSettings.Set(UDF5_FIELDSIZE, userDataLen);
            userDataLen = DatabaseHelper.GetColumnSize(typeof(BOLData.TRANS), "User6");
            userDataLen = Math.Min(userDataLen, DatabaseHelper.GetColumnSize(typeof(ATRData.AtrLiteTrans), "User6"));
            ATRData.LocalSettings.Set(UDF6_FIELDSIZE, userDataLen);
        }

        public static void GetCameras()
        {
            ATRData.BinaryImage.StoredDictionary localCams = new ATRData.BinaryImage.StoredDictionary();
            List<int> lCribs = new List<int>();
            foreach (string crib in Properties.Settings.Default.MyCribs)
            {
                // Every crib entry must be numeric here, because int.Parse throws on any other
                // value.
                lCribs.Add(int.Parse(crib));
            }
            {
                var l_cams = BOLData.CAMERA.GetReadOnlyList(lCribs, "CRIB");
                // Cameras are added only when CaptureImages is set. They are keyed by crib, so a
                // later camera for the same crib replaces an earlier one.
                if (Properties.Settings.Default.CaptureImages)
                {
                    foreach (BOLData.CAMERA cam in l_cams)
                        localCams[cam.Crib.ToString()] = cam;
                }
                // The dictionary is saved even when it is empty, for example when image capture is
                // off.
                localCams.Save(BOLData.BinaryImage.ImageSourceTypes.Camera, "", ATRData.BinaryImage.CameraStructName);
            }
        }

        public static WORMapperReadOnlyListBase<BOLData.STATION> FetchStations()
        {
            System.Collections.Specialized.StringCollection cribs = Properties.Settings.Default.MyCribs;

            // len counts only the cribs that parse as numbers; if none do, null is returned.
            int len = 0;
            StringBuilder sbCribs = new StringBuilder();
            foreach (string crib in cribs)
            {
                int cribNo;
                if (!int.TryParse(crib, out cribNo)) continue;
                sbCribs.AppendFormat("{0},", cribNo);
                len++;
            }
            if (len == 0) return null;
            sbCribs.Remove(sbCribs.Length - 1, 1);

            // Uses the same BinType rule as SQLFetchStations, but returns a read-only list ordered
            // by CRIBBIN.
            string cond = string.Format(
                 "STATION.CRIB IN ({0}) AND {1}",
                      sbCribs.ToString(), " (BinType IS NULL OR BinType <> 1) ");

            return WORMapperBusinessBase<BOLData.STATION>.GetReadOnlyList(cond, "CRIBBIN");

        }

        public static WORMapperEditableRootList<BOLData.STATION> FetchStationEditableRootList()
        {
            // Returns null when no crib is configured; otherwise the filter comes from
            // GetStationFilter and rows are ordered by CRIBBIN.
            if (Properties.Settings.Default.MyCribs == null || Properties.Settings.Default.MyCribs.Count == 0)
                return null;

            string condStation = GetStationFilter();
            return WORMapperBusinessBase<BOLData.STATION>.GetEditableRootList(condStation, "CRIBBIN");
        }

    }
}
