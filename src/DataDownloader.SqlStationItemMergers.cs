/*
 * Reconciles local station and inventory records with rows read from a SQL server, where each
 * server row is an object array whose column positions come from the fStation or fItem maps.
 * SQLStationMerger loads both sides and sorts them by CribBin. The base ListMergeEngine then walks
 * the two lists together: matched rows are copied with MatchInfo, local-only stations are deleted,
 * and server-only rows become new stations that are saved at once. DoMerge finishes by saving each
 * local station one at a time. SQLItemMerger builds the INVENTRY queries, with or without change
 * tracking, and loads the item classes used in the configured cribs. A failed fetch calls
 * ATRLiteManager.SetDisconnected and leaves the server list null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Collections;


using System.Data.Common;

using ValviVik.ATR.Data;
using Csla;
using Csla.WORMapper;

using ValviVik.CribMaster.Util;
using System.Data;
using ValviVik.ATR.BOL.Properties;
using log4net;

namespace ValviVik.ATR.BOL
{
    public partial class DataDownloader
    {

        internal partial class SQLEmployeeMerger : ListMergeEngine<Employee, object[]>
        {
        }

        /// <summary>
        /// Merges server STATION rows into local STATION records keyed by CribBin. Mergable tells
        /// callers whether the server fetch succeeded.
        /// </summary>
        internal class SQLStationMerger : ListMergeEngine<STATION, object[]>
        {
            /// <summary>
            /// Local stations, ordered by CribBin for the merge and saved by index in DoMerge.
            /// </summary>
            private WORMapperEditableRootList<STATION> _leftList;
            /// <summary>
            /// Server rows, with column positions given by DataDownloader.fStation; null means the
            /// fetch failed.
            /// </summary>
            private IEnumerable<object[]> _rightList;
            /// <summary>
            /// Local transactions whose UPDATESTATUS is not Completed; MatchInfo nets them out of
            /// the server bin quantity.
            /// </summary>
            private WORMapperReadOnlyListBase<AtrLiteTrans> _currentTranses;
            /// <summary>
            /// Transactions still in progress in ATRLiteManager.Global, also netted out of the bin
            /// quantity.
            /// </summary>
            private IList<AtrLiteTrans> _pendingTranses;

            /// <summary>
            /// Full download for every station, using change tracking when it is enabled for
            /// STATION.
            /// </summary>
            public SQLStationMerger()
            {
                // Init runs before the fetch, so a column it adds to fStation already counts in
                // fStation.Count, which is used below as the index of the change-tracking key.
                Init();

                try
                {
                    _rightList = SQLFetchStations();

                    // With change tracking, the key column at index fStation.Count names each
                    // changed bin, and only those local stations are loaded. Rows whose first
                    // column is null are then dropped, so their local stations go unmatched and
                    // are deleted by the merge.
                    if (IsChangeTrackingEnabled("STATION"))
                    {
                        _leftList = WORMapperEditableRootList<STATION>.Get(
                            _rightList.Select(q => q[fStation.Count] as string), "CRIBBIN");
                        _rightList = _rightList.Where(q => q[0] != null);
                    }
                    else
                    {
                        _leftList = STATION.GetEditableRootList("","CRIBBIN");
                    }
                    GetItemPrices();
                }
                catch (Exception ex)
                {
                    // A null right list makes Mergable false, and the transaction lists below are
                    // skipped.
                    _rightList = null;
                    ATRLiteManager.SetDisconnected(ex);
                }

                // Transactions load only when the server returned rows. Otherwise they stay null,
                // and MatchInfo counts a null list as zero.
                if (_rightList != null && _rightList.Count() > 0)
                {
                    _currentTranses = AtrLiteTrans.GetReadOnlyList("UPDATESTATUS <> {0}", "CRIBBIN", (byte)ATRLiteData.UPDATESTATUS.Completed);

                    _pendingTranses = ATRLiteManager.Global.GetPendingTransactionsInProgress();
                }
            }

            /// <summary>
            /// Caches INVENTRY prices for items stocked in stations of the configured cribs that
            /// have no OverrideIssuePrice. MatchInfo uses them as the fallback issue price.
            /// </summary>
            private void GetItemPrices()
            {
                // The MyCribs values are joined as-is into the SQL IN list.
                string cribs = string.Join(",", Properties.Settings.Default.MyCribs.Cast<string>().ToArray());
                foreach (ValviVik.CribMaster.Data.INVENTRY item in ValviVik.CribMaster.Data.INVENTRY.GetReadOnlyList(string.Format(
                    "PRICE IS NOT NULL AND EXISTS(SELECT * FROM STATION WHERE crib IN ({0}) AND ITEM = ITEMNUMBER AND OVERRIDEISSUEPRICE IS NULL)", cribs)))
                {
                    // Dictionary.Add throws if an item number comes back twice. A null price is
                    // stored as 0.
                    _itemPrices.Add(item.ItemNumber, item.Price.GetValueOrDefault(0.0M));
                }
            }

            /// <summary>
            /// Filled by GetItemPrices, keyed by item number.
            /// </summary>
            private Dictionary<string, decimal> _itemPrices = new Dictionary<string, decimal>();

            /// <summary>
            /// Partial download for the given bins. For example, ["A1", "B'2"] gives the filter
            /// CRIBBIN IN ('A1','B''2'), because single quotes are doubled and a null entry becomes
            /// ''.
            /// </summary>
            public SQLStationMerger(List<string> cribBins)
            {
                Init();

                string cribfilter = string.Format(
                    "CRIBBIN IN ({0})",
                    "'" + string.Join("','", cribBins.Select(q => (q ?? string.Empty).Replace("'", "''")).ToArray()) + "'");

                // The local load is outside the try, so its errors reach the caller instead of
                // marking the manager disconnected.
                _leftList = STATION.GetEditableRootList(cribfilter, "CRIBBIN");

                try
                {
                    _rightList = SQLFetchStations(cribBins);
                }
                catch (Exception ex)
                {
                    _rightList = null;
                    ATRLiteManager.SetDisconnected(ex);
                }

                // Unlike the full constructor, transactions load even when the fetch failed, and
                // only for the requested bins.
                _currentTranses = AtrLiteTrans.GetReadOnlyList(cribfilter + " AND UPDATESTATUS <> {0}",
                    "CRIBBIN", (byte)ATRLiteData.UPDATESTATUS.Completed);

                _pendingTranses = ATRLiteManager.Global.GetPendingTransactionsInProgress();

                GetItemPrices();
            }

            /// <summary>
            /// Registers the AltBinDesc setting, upper-cased, as an extra fStation column at the
            /// next free index. It does this only when the name is new to fStation and
            /// DatabaseHelper.ResolveProperty returns a non-empty value for it on STATION.
            /// </summary>
            private void Init()
            {
                var name = Properties.Settings.Default.AltBinDesc;
                if (!String.IsNullOrEmpty(name))
                {
                    name = name.ToUpper();
                    if (!DataDownloader.fStation.ContainsKey(name))
                        if (!String.IsNullOrEmpty(DatabaseHelper.ResolveProperty("STATION", name)))
                            DataDownloader.fStation.Add(name, DataDownloader.fStation.Count);
                }
            }

            public bool Mergable
            {
                get { return _rightList != null; }
            }

            /// <summary>
            /// Case-insensitive comparison of the local CribBin with column 0 of the server row.
            /// </summary>
            protected override int Compare(STATION leftItem, object[] rightItem)
            {
                return string.Compare(leftItem.CribBin, DataDownloader.GetString(rightItem[0]), true);
            }

            protected override IEnumerable<STATION> GetLeftList()
            {
                return _leftList.OrderBy(q => q.CribBin);
            }

            protected override IEnumerable<object[]> GetRightList()
            {
                // Server rows are ordered by column 0, the same key that Compare reads.
                return _rightList.OrderBy(q => GetString(q[0]));
            }

            /// <summary>
            /// Copies server values onto the existing station and moves both cursors forward. The
            /// station is saved later, in DoMerge.
            /// </summary>
            protected override ListMergeEngine<STATION, object[]>.AdvanceFlag MatchedItem(STATION leftItem, object[] rightItem)
            {
                MatchInfo(rightItem, leftItem);
                Utilities.PerformanceManager.TaskUpdate += 1;
                return AdvanceFlag.BothAdvance;
            }

            /// <summary>
            /// Keeps the local weight only when both values exist, the local text is strictly
            /// longer, and the server text is a prefix of it. Example: local 1.2500 and server 1.25
            /// give "1.2500" and "1.25", so the local value is kept. Local 1.3 with server 1.25
            /// returns the server value, and so does a null on either side.
            /// </summary>
            private Decimal? GetBetterUnitWeight(Decimal? localWeight, Decimal? serverWeight)
            {
                if (!localWeight.HasValue || !serverWeight.HasValue)
                    return serverWeight;
                string localText = localWeight.ToString();
                string serverText = serverWeight.ToString();
                if (localText.Length == serverText.Length)
                    return serverWeight;
                if (serverText.Length > localText.Length)
                    return serverWeight;
                for (int i = 0; i < serverText.Length; ++i)
                    if (localText[i] != serverText[i])
                        return serverWeight;
                return localWeight;
            }

            /// <summary>
            /// The deletion is only marked here; it is written when DoMerge saves each item.
            /// </summary>
            protected override ListMergeEngine<STATION, object[]>.AdvanceFlag UnmatchedLeftItem(STATION leftItem)
            {
                leftItem.Delete();
                Utilities.PerformanceManager.TaskDelete += 1;
                return base.UnmatchedLeftItem(leftItem);
            }

            /// <summary>
            /// Builds a new station from a server-only row and saves it right away. A save failure
            /// is logged and counted, and the merge goes on.
            /// </summary>
            protected override ListMergeEngine<STATION, object[]>.AdvanceFlag UnmatchedRightItem(object[] rightItem)
            {
                STATION newStation = STATION.Create();
                newStation.CribBin = DataDownloader.GetString(rightItem[DataDownloader.fStation["CribBin"]]);

                MatchInfo(rightItem, newStation); // There is no CATCH because we need to cancel any additions due to an error

                try
                {
                    newStation.Save();
                    Utilities.PerformanceManager.TaskAdd += 1;
                }
                catch (Exception err)
                {
                    ATRLiteManager.Logger.Error(string.Format("Unable to save station {0} locally", newStation.CribBin), err);
                    Utilities.PerformanceManager.TaskError += 1;
                }

                return base.UnmatchedRightItem(rightItem);
            }

            /// <summary>
            /// Copies every mapped server column onto the station. BinQuantity is adjusted for open
            /// and in-progress transactions, and DateLastReceipt and UnitWeight keep local values
            /// in the cases shown below.
            /// </summary>
            private void MatchInfo(object[] rightItem, STATION leftItem)
            {
                leftItem.BinCapacity = DataDownloader.GetValueOrNull<int>(rightItem[DataDownloader.fStation["BinCapacity"]]);

                // Transactions match on an exact, case-sensitive CribBin. StockRequest quantities
                // count as positive, all other types count as negative, and a null quantity counts
                // as 1.
                var binCribTrans = _currentTranses == null ? 0 : _currentTranses.Where(o => !String.IsNullOrEmpty(o.CribBin) && o.CribBin.Equals(leftItem.CribBin)).Sum(t =>
                                (t.TransType != ValviVik.CribMaster.Data.RFIDTransType.StockRequest ? -(t.Quantity ?? 1) : (t.Quantity ?? 1)));

                var binCribPendingTrans = _pendingTranses == null ? 0 : _pendingTranses.Where(o => !String.IsNullOrEmpty(o.CribBin) && o.CribBin.Equals(leftItem.CribBin)).Sum(t =>
                                (t.TransType != ValviVik.CribMaster.Data.RFIDTransType.StockRequest ? -(t.Quantity ?? 1) : (t.Quantity ?? 1)));

                // Example: with server quantity 10, a StockRequest of 4 and an issue of 1 sum to
                // 3, so BinQuantity is 7. A sum of 12 would exceed 10, so the quantity is set to
                // 0.
                if (binCribTrans + binCribPendingTrans > DataDownloader.GetValue<int>(rightItem[DataDownloader.fStation["BinQuantity"]]))
                {
                    leftItem.BinQuantity = 0;
                }
                else
                {
                    leftItem.BinQuantity =
                        DataDownloader.GetValue<int>(rightItem[DataDownloader.fStation["BinQuantity"]])
                            - (binCribTrans + binCribPendingTrans);
                }
                leftItem.BinType = DataDownloader.GetValueOrNull<byte>(rightItem[DataDownloader.fStation["BinType"]]);
                // Comments are written only when the local or the server side has text, so two
                // empty values never trigger SetTrimmedComments.
                if (!string.IsNullOrEmpty(leftItem.Comments) || !string.IsNullOrEmpty(DataDownloader.GetString(rightItem[DataDownloader.fStation["Comments"]])))
                {
                    leftItem.SetTrimmedComments(DataDownloader.GetString(rightItem[DataDownloader.fStation["Comments"]]));
                }
                leftItem.Consignment = DataDownloader.GetValueOrNull<int>(rightItem[DataDownloader.fStation["Consignment"]]);
                leftItem.Item = DataDownloader.GetString(rightItem[DataDownloader.fStation["Item"]]);
                leftItem.OverrideDefaultQty = DataDownloader.GetValueOrNull<int>(rightItem[DataDownloader.fStation["OverrideDefaultQty"]]);
                leftItem.PrimaryCribBin = DataDownloader.GetString(rightItem[DataDownloader.fStation["PrimaryCribBin"]]);
                leftItem.StopIssue = DataDownloader.GetValueOrNull<bool>(rightItem[DataDownloader.fStation["StopIssue"]]);
                leftItem.StorageSpace = DataDownloader.GetValueOrNull<Int16>(rightItem[DataDownloader.fStation["StorageSpace"]]);

                // A receipt date already present locally is never replaced by the server value.
                if (!leftItem.DateLastReceipt.HasValue)
                    leftItem.DateLastReceipt = DataDownloader.GetValueOrNull<DateTime>(rightItem[DataDownloader.fStation["DateLastReceipt"]]);

                // The weight is updated only when either side has one; otherwise a null local
                // weight stays untouched.
                if (leftItem.UnitWeight.HasValue || DataDownloader.GetString(rightItem[DataDownloader.fStation["UnitWeight"]]) != null)
                {
                    ATRLiteManager.Logger.DebugFormat("Writing unit weight {0} to local cribbin {1}", DataDownloader.GetValueOrNull<Decimal>(rightItem[DataDownloader.fStation["UnitWeight"]]), leftItem.CribBin);
                    leftItem.UnitWeight = GetBetterUnitWeight(leftItem.UnitWeight, DataDownloader.GetValueOrNull<Decimal>(rightItem[DataDownloader.fStation["UnitWeight"]]));
                }
                leftItem.StationLotNo = DataDownloader.GetValueOrNull<int>(rightItem[DataDownloader.fStation["StationLotNo"]]);
                leftItem.Crib = DataDownloader.GetValue<int>(rightItem[DataDownloader.fStation["Crib"]]);

                // OverrideOrderPoint takes precedence, and OrderPoint is used only when the
                // override is null.
                leftItem.EffectiveOrderPoint = DataDownloader.GetValueOrNull<int>(rightItem[DataDownloader.fStation["OverrideOrderPoint"]]) ?? DataDownloader.GetValueOrNull<int>(rightItem[DataDownloader.fStation["OrderPoint"]]);
                // Price order: the server OverrideIssuePrice, then the cached INVENTRY price for
                // the item, then null.
                var price = DataDownloader.GetValueOrNull<Decimal>(rightItem[DataDownloader.fStation["OverrideIssuePrice"]]);
                if (!price.HasValue && !string.IsNullOrEmpty(leftItem.Item) && _itemPrices.ContainsKey(leftItem.Item))
                    price = _itemPrices[leftItem.Item];
                leftItem.IssuePrice = price;

                // Comparison of AltBinDesc column with FIELD name should be case insensitive
                var alt = (Settings.Default.AltBinDesc ?? string.Empty).ToUpper();
                // The key exists only when Init registered the AltBinDesc column.
                if (DataDownloader.fStation.ContainsKey(alt))
                {
                    leftItem.AltBinDescription = DataDownloader.GetString(rightItem[DataDownloader.fStation[alt]]);
                }
                leftItem.DelayedIssueInterval = DataDownloader.GetValueOrNull<int>(rightItem[DataDownloader.fStation["DelayedIssueInterval"]]);
            }

            /// <summary>
            /// Runs the base merge first, then saves each local station by index, including deleted
            /// ones. One failed save is logged and counted without stopping the loop.
            /// </summary>
            public override void DoMerge()
            {
                base.DoMerge();
                for (int i = 0; i < _leftList.Count; i++)
                {
                    try
                    {
                        // SaveItem can return null, in which case the list entry is used for the
                        // log message.
                        STATION saved = _leftList.SaveItem(i);
                        if (saved == null)
                            saved = _leftList[i];
                        ATRLiteManager.Logger.DebugFormat("Just saved station {0}", saved.CribBin);
                    }
                    catch (Exception err)
                    {
                        ATRLiteManager.Logger.ErrorFormat(string.Format("This station couldn't be saved: {0}\r\n{1}\r\n{2}", _leftList[i], err.Message, err.StackTrace), err);
                        Utilities.PerformanceManager.TaskError += 1;
                    }
                }
                // TaskCount is the number of local stations walked, including any that failed to
                // save.
                Utilities.PerformanceManager.TaskCount = _leftList.Count;
            }

        }

        internal partial class SQLItemMerger : ListMergeEngine<Inventry, object[]>
        {
            /// <summary>
            /// Local inventory records, loaded by item number.
            /// </summary>
            private WORMapperEditableRootList<Inventry> _leftList;
            /// <summary>
            /// Server INVENTRY rows, with column order from fItem; null means the fetch failed.
            /// </summary>
            private IEnumerable<object[]> _rightList;
            /// <summary>
            /// Item classes used by items stocked in stations of the configured cribs, loaded by
            /// InitMerger.
            /// </summary>
            private IList<ValviVik.CribMaster.Data.ITEMCLASS> _itemClasses;

            /// <summary>
            /// Builds the INVENTRY query for items stocked in the configured cribs. Columns are
            /// listed in fItem index order, so each row position matches its fItem value.
            /// </summary>
            public IEnumerable<object[]> SQLFetchItems()
            {
                string allFieldList = string.Join(",", DataDownloader.fItem.OrderBy(q => q.Value).Select(q => q.Key).ToArray());
                SQLFilterBuilder query = new SQLFilterBuilder();
                // The change-tracking query right-joins CHANGETABLE from the ChangeTrackingVersion
                // setting and appends CT.ITEMNUMBER at index fItem.Count. A row matches when no
                // column mask is recorded and the item is active, or when any fItem column is
                // flagged in the mask.
                if (IsChangeTrackingEnabled("INVENTRY"))
                {
                    query.Append(string.Format("SELECT INVENTRY.{0},CT.ITEMNUMBER FROM INVENTRY ", allFieldList));
                    query.Append(" RIGHT JOIN CHANGETABLE(CHANGES [dbo].INVENTRY, " +
                        Settings.Default.ChangeTrackingVersion + ") as CT ON INVENTRY.ITEMNUMBER=CT.ITEMNUMBER");
                    query.Append(" WHERE (SYS_CHANGE_COLUMNS IS NULL");
                    query.Append(" AND (INVENTRY.INACTIVEITEM = 0 or INVENTRY.INACTIVEITEM IS NULL)");
                    foreach (string f in DataDownloader.fItem.Keys)
                    {
                        query.AppendFormat(" OR CHANGE_TRACKING_IS_COLUMN_IN_MASK(COLUMNPROPERTY(OBJECT_ID({0}), {1}, 'ColumnId'), SYS_CHANGE_COLUMNS)=1",
                            "INVENTRY", f);
                    }
                    query.AppendFormat(") AND ");
                }
                else
                {
                    query.AppendFormat(string.Format("SELECT {0} FROM INVENTRY WHERE ", allFieldList));
                    query.Append("(INVENTRY.INACTIVEITEM = 0 or INVENTRY.INACTIVEITEM IS NULL) AND ");
                }
                StringBuilder sb = new StringBuilder();
                // Builds one placeholder per crib, such as {0},{1}, which AppendFormat fills with
                // the MyCribs values. MyCribs must not be empty, because Remove(-1, 1) would
                // throw.
                for (int i = 0; i < Properties.Settings.Default.MyCribs.Count; ++i)
                {
                    sb.Append("{" + i.ToString() + "},");
                }
                query.AppendFormat(
                    " EXISTS(SELECT ITEM" +
                    " FROM STATION WHERE (STATION.CRIB IN (" + sb.Remove(sb.Length - 1, 1).ToString() + ") AND STATION.ITEM = INVENTRY.ITEMNUMBER)) ",
                    Properties.Settings.Default.MyCribs.Cast<string>().ToArray()
                );

                query.AppendFormat(" ORDER BY INVENTRY.ITEMNUMBER");

                return SQLDataListParams.Execute(query);
            }

            /// <summary>
            /// Fetches only the given item numbers, with one placeholder per item. The list must
            /// not be empty for the same reason.
            /// </summary>
            public IEnumerable<object[]> SQLFetchItems(List<string> ItemNumbers)
            {
                string allFieldList = string.Join(",", DataDownloader.fItem.OrderBy(q => q.Value).Select(q => q.Key).ToArray());
                SQLFilterBuilder query = new SQLFilterBuilder();
                query.AppendFormat(string.Format("SELECT {0} FROM INVENTRY ", allFieldList));
                query.Append(" WHERE ");
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < ItemNumbers.Count; ++i)
                {
                    sb.Append("{" + i.ToString() + "},");
                }
                query.AppendFormat(" ITEMNUMBER IN ("+ sb.Remove(sb.Length -1, 1).ToString() + ") ", ItemNumbers.ToArray());
                query.AppendFormat(" ORDER BY ITEMNUMBER");


                return SQLDataListParams.Execute(query);
            }

            private string _altDescField = string.Empty;
            private Dictionary<int, string> _altLangs = new Dictionary<int, string>();

            /// <summary>
            /// Partial download for the given items. The local filter doubles single quotes, and a
            /// failure in either load marks the manager disconnected.
            /// </summary>
            public SQLItemMerger(List<string> ItemNumbers)
            {
                InitMerger();

                try
                {
                    _rightList = SQLFetchItems(ItemNumbers);

                    string itemfilter = string.Format("ITEMNUMBER IN ({0})", "'" + string.Join("','", ItemNumbers.Select(q => (q ?? string.Empty).Replace("'", "''")).ToArray()) + "'");
                    _leftList = Inventry.GetEditableRootList(itemfilter, "ITEMNUMBER");
                }
                catch (Exception ex)
                {
                    _rightList = null;
                    ATRLiteManager.SetDisconnected(ex);
                }
            }

            /// <summary>
            /// Full download, using change tracking when it is enabled for INVENTRY.
            /// </summary>
            public SQLItemMerger()
            {
                InitMerger();

                try
                {
                    _rightList = SQLFetchItems();

                    // Same pattern as the station merger: the key at index fItem.Count selects
                    // which local items load, and rows with a null first column are dropped so
                    // their local items go unmatched.
                    if (IsChangeTrackingEnabled("INVENTRY"))
                    {
                        _leftList = WORMapperEditableRootList<Inventry>.Get(
                            _rightList.Select(q => q[DataDownloader.fItem.Count] as string), "ITEMNUMBER");
                        _rightList = _rightList.Where(q => q[0] != null);
                    }
                    else
                    {
                        _leftList = Inventry.GetEditableRootList("", "ItemNumber");
                    }
                }
                catch (Exception ex)
                {
                    _rightList = null;
                    ATRLiteManager.SetDisconnected(ex);
                }
            }

            /// <summary>
            /// Passes the AltDescField and AltLang1 to AltLang4 settings with slots 0 to 4. It then
            /// loads the item classes in use in the configured cribs, which requires MyCribs to be
            /// non-empty.
            /// </summary>
            private void InitMerger()
            {
                var s = Settings.Default;
                AddLanguageToFieldList(s.AltDescField, 0);
                AddLanguageToFieldList(s.AltLang1, 1);
                AddLanguageToFieldList(s.AltLang2, 2);
                AddLanguageToFieldList(s.AltLang3, 3);
                AddLanguageToFieldList(s.AltLang4, 4);

                StringBuilder cribexpr = new StringBuilder();

                for (int i = 0; i < Properties.Settings.Default.MyCribs.Count; ++i)
                {
                    cribexpr.Append("{" + i.ToString() + "},");
                }

                _itemClasses = ValviVik.CribMaster.Data.ITEMCLASS.GetList(
                    "exists(select * from inventry where exists(select * from station where station.crib in ("
                        + cribexpr.Remove(cribexpr.Length - 1, 1).ToString()
                        + ") and station.item = inventry.itemnumber) and inventry.itemclass = itemclass.itemclass)",
                    "ITEMCLASS.ITEMCLASS", Properties.Settings.Default.MyCribs.Cast<string>().ToArray());
            }
        }
    }
}
