/*
 * Reconciles local records with server data for transaction reasons, employees, inventory items,
 * users and stations. Each merger subclasses ListMergeEngine and supplies two sequences through
 * GetLeftList and GetRightList, a Compare on the shared key, and handlers for a matched pair, a
 * local record with no server counterpart, and a server record with no local one. Matched handlers
 * copy server fields onto the local object, unmatched local records get Delete, and new server
 * records are created and saved at once. The DoMerge overrides run the base merge first and then
 * save the local list item by item, while PerformanceManager counters tally updates, adds, deletes
 * and errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ValviVik.ATR.Data;
using Csla.WORMapper;
using ValviVik.CribMaster.Data;
using System.Data;
using ValviVik.CribMaster.Data.Util;
using ValviVik.CribMaster.Util;
using CommonResources;
using ValviVik.ATR.BOL.Properties;
using static ValviVik.ATR.BOL.Utilities;
using STATION = ValviVik.ATR.Data.STATION;

namespace ValviVik.ATR.BOL
{
    public partial class DataDownloader
    {
        internal partial class SQLTransReasonMerger : ListMergeEngine<TransReason, object[]>
        {
            /// <summary>
            /// True only when both the server rows and the local list were loaded, so a failed
            /// fetch on either side leaves the merge unusable.
            /// </summary>
            public bool Mergable
            {
                get
                {
                    return _rightList != null && _leftList != null;
                }
            }

            /// <summary>
            /// Compares the local code with the code column of the server row, found through the
            /// fTransReason column index, using the string's default CompareTo.
            /// </summary>
            protected override int Compare(TransReason leftItem, object[] rightItem)
            {
                return leftItem.TransReasonCode.CompareTo(GetString(rightItem[fTransReason["TransReasonCode"]]));
            }

            /// <summary>
            /// Runs the base merge and then passes every index of the local list to SaveItem,
            /// including items that UnmatchedLeftItem marked with Delete. A failed save adds one to
            /// TaskError and the loop goes on to the next item.
            /// </summary>
            public override void DoMerge()
            {
                base.DoMerge();
                for (int i = 0; i < _leftList.Count; i++)
                {
                    try
                    {
                        _leftList.SaveItem(i);
                    }
                    catch
                    {
                        PerformanceManager.TaskError++;
                    }
                }
                // TaskCount is the size of the local list, so reasons created in
                // UnmatchedRightItem are not included.
                PerformanceManager.TaskCount = _leftList.Count;
            }

            /// <summary>
            /// Local reasons are ordered by TransReasonCode, the key that Compare uses.
            /// </summary>
            protected override IEnumerable<TransReason> GetLeftList()
            {
                return _leftList.OrderBy(l => l.TransReasonCode);
            }

            protected override IEnumerable<object[]> GetRightList()
            {
                // Server rows are ordered by their first column, read as a string.
                return _rightList.OrderBy(l => GetString(l[0]));
            }

            /// <summary>
            /// Only the description is copied, because the code is the match key. TaskUpdate is
            /// incremented even when the copy fails and TaskError was also incremented.
            /// </summary>
            protected override AdvanceFlag MatchedItem(TransReason leftItem, object[] rightItem)
            {
                try
                {
                    leftItem.TransReasonDescription = GetString(rightItem[fTransReason["TransReasonDescription"]]);
                }
                catch (Exception ex)
                {
                    ATRLiteManager.Logger.Info("TransReasonMerger-{0}", ex);
                    PerformanceManager.TaskError++;
                }
                PerformanceManager.TaskUpdate += 1;
                return AdvanceFlag.Both;
            }

            /// <summary>
            /// Marks the reason for deletion but does not save it; DoMerge's save loop later passes
            /// its index to SaveItem.
            /// </summary>
            protected override AdvanceFlag UnmatchedLeftItem(TransReason leftItem)
            {
                leftItem.Delete();
                PerformanceManager.TaskDelete++;
                return base.UnmatchedLeftItem(leftItem);
            }

            /// <summary>
            /// Builds and saves a new local reason straight from the server row. It is never added
            /// to _leftList, so DoMerge does not save it again. An exception while building or
            /// saving is logged at Info level and counted in TaskError.
            /// </summary>
            protected override AdvanceFlag UnmatchedRightItem(object[] rightItem)
            {
                try
                {
                    TransReason transReason = TransReason.Create();
                    transReason.TransReasonCode = GetString(rightItem[fTransReason["TransReasonCode"]]);
                    transReason.TransReasonDescription = GetString(rightItem[fTransReason["TransReasonDescription"]]);
                    transReason = transReason.Save();
                    PerformanceManager.TaskAdd++;
                }
                catch (Exception ex)
                {
                    ATRLiteManager.Logger.Info("TransReasonMerger-{0}", ex);
                    PerformanceManager.TaskError += 1;
                }
                return base.UnmatchedRightItem(rightItem);
            }
        }

        /// <summary>
        /// Merges the records tied to one employee key, taken from the constructor argument,
        /// against what FetchEmployees returns for that key.
        /// </summary>
        internal class EmployeeMerger : ListMergeEngine<Employee, EMPLOYEE>
        {
            /// <summary>
            /// Running count of records handled, used only to post a progress message every 100
            /// records. DoMerge resets it before its save pass.
            /// </summary>
            private int _merging = 0;

            private WORMapperEditableRootList<Employee> _leftList;
            private IEnumerable<EMPLOYEE> _rightList;
            private List<SecurityOptionsFetcher.SecurityOptions> _empSecurityList;
            private IList<EmployeeCrib> _empCribList;
            private List<SecurityOptionsFetcher.SecurityOptions> _empIssueList;
            private bool _cribSecurity;

            /// <summary>
            /// Loads the employee-crib list and, only when both CribSecurity and ATRTransSecurity
            /// are on, the issue security list. The local list holds employees whose Id, badge
            /// number or local id equals the given value, ordered by Id.
            /// </summary>
            public EmployeeMerger(string Id)
            {
                _cribSecurity = Settings.Default.CribSecurity;
                _empCribList = WORMapperBusinessBase<EmployeeCrib>.GetReadOnlyList("ID = {0}", "", Id);
                if (Settings.Default.CribSecurity && Settings.Default.ATRTransSecurity)
                {
                    _empIssueList = SecurityOptionsFetcher.FetchEmpSecurityList("Transaction", "Issue Items");
                }
                _leftList = WORMapperBusinessBase<Employee>.GetEditableRootList("Id = {0} OR BADGENUMBER = {0} OR EMPLOYEELOCALID = {0}", "Id", Id);
                _rightList = FetchEmployees(Id);
            }

            public bool Mergable
            {
                // Only the server side is checked, because _leftList is always assigned in the
                // constructor.
                get { return _rightList != null; }
            }

            /// <summary>
            /// Matches on Id with the string's default CompareTo, and both lists are ordered by Id
            /// to agree with it.
            /// </summary>
            protected override int Compare(Employee leftItem, EMPLOYEE rightItem)
            {
                return leftItem.Id.CompareTo(rightItem.Id);
            }

            protected override IEnumerable<Employee> GetLeftList()
            {
                return _leftList.OrderBy(e => e.Id);
            }

            protected override IEnumerable<EMPLOYEE> GetRightList()
            {
                return _rightList.OrderBy(e => e.Id);
            }

            /// <summary>
            /// Employee.MatchInfo copies the server record onto the local one, and every call
            /// counts as an update whether or not a field changed.
            /// </summary>
            protected override AdvanceFlag MatchedItem(Employee leftItem, EMPLOYEE rightItem)
            {
                //matching employee record exists in the canister            
                Employee.MatchInfo(rightItem, leftItem);
                PerformanceManager.TaskUpdate += 1;

                _merging++;
                if (_merging % 100 == 0)
                {
                    ATRLiteManager.Global.OnActionMessage(string.Format(ATRMessage.Merging_Employees_0_, _merging));
                }
                return AdvanceFlag.Both;
            }

            /// <summary>
            /// Only marks the employee deleted; the save happens in DoMerge, where the item is
            /// dirty.
            /// </summary>
            protected override AdvanceFlag UnmatchedLeftItem(Employee leftItem)
            {
                //cannister has an item that corporate does not
                //Delete the item
                leftItem.Delete();
                _merging++;
                if (_merging % 100 == 0)
                {
                    ATRLiteManager.Global.OnActionMessage(string.Format(ATRMessage.Merging_Employees_0_,_merging));
                }
                PerformanceManager.TaskDelete++;
                return base.UnmatchedLeftItem(leftItem);
            }

            /// <summary>
            /// Reuses MatchedItem to copy the server fields onto the new employee, then takes back
            /// the TaskUpdate it added so the record counts only as an add. For example, with
            /// TaskUpdate at 5, MatchedItem raises it to 6, this step returns it to 5, and a
            /// successful save raises TaskAdd. If the save throws, TaskUpdate stays at 5 and
            /// TaskError goes up instead. MatchedItem also advances _merging.
            /// </summary>
            protected override AdvanceFlag UnmatchedRightItem(EMPLOYEE rightItem)
            {
                //corporate has an item that the canister does not
                //Add this item
                Employee emp = Employee.Create(rightItem);
                this.MatchedItem(emp, rightItem);
                try
                {
                    PerformanceManager.TaskUpdate -= 1;
                    emp.Save();
                    PerformanceManager.TaskAdd++;
                }
                catch (Exception ex)
                {
                    ATRLiteManager.Logger.Error(string.Format("Unable to save employee {0} locally", emp.Id), ex);
                    PerformanceManager.TaskError++;
                }
                return base.UnmatchedRightItem(rightItem);
            }

            /// <summary>
            /// Saves only items whose IsDirty flag is set, which includes the ones marked with
            /// Delete. Progress restarts from 1, so a list of 250 posts messages at 100 and 200.
            /// RefreshDefaultEmployee runs after all saves.
            /// </summary>
            public override void DoMerge()
            {
                base.DoMerge();
                _merging = 0;
                //Save all of the added and updated employees
                for (int i = 0; i < _leftList.Count; i++)
                {
                    _merging++;
                    if (_merging % 100 == 0)
                    {
                        ATRLiteManager.Global.OnActionMessage(string.Format(ATRMessage.Merging_Employees_0_, _merging));
                    }
                    if (_leftList[i].IsDirty)
                    {
                        _leftList.SaveItem(i);
                    }
                }

                PerformanceManager.TaskCount = _leftList.Count;
                ATRLiteManager.RefreshDefaultEmployee();
            }
        }

        /// <summary>
        /// Merges the full local inventry table with the server item list by ItemNumber. It also
        /// maintains an alternate description and up to four alternate-language fields.
        /// </summary>
        internal class ItemMerger : ListMergeEngine<Inventry, INVENTRY>
        {

            private WORMapperEditableRootList<Inventry> _leftList;
            private IEnumerable<INVENTRY> _rightList;
            /// <summary>
            /// Name of the server custom field used as the alternate description. Empty means no
            /// alternate description is kept. MatchedItem also empties it after a failed read.
            /// </summary>
            private string _altDescField = "";
            /// <summary>
            /// Maps language slot 1 to 4 to its UDF field name. Slots with no language configured
            /// have no entry.
            /// </summary>
            private Dictionary<int, string> _altLangs = new Dictionary<int, string>();
            /// <summary>
            /// If FetchItems throws, the right list stays null so Mergable returns false, and the
            /// manager is marked disconnected. The local list is loaded before the fetch, so it
            /// exists either way.
            /// </summary>
            public ItemMerger()
            {
                _leftList = WORMapperBusinessBase<Inventry>.GetEditableRootList("", "ItemNumber");
                try
                {
                    _rightList = FetchItems();
                }
                catch (Exception ex)
                {
                    _rightList = null;
                    ATRLiteManager.SetDisconnected(ex);
                }
                Settings settings = Settings.Default;
                _altDescField = settings.AltDescField;
                if (!(string.IsNullOrEmpty(settings.AltLang1)))
                    _altLangs[1] = Settings.AltLangUDFFieldName(settings.AltLang1);
                if (!(string.IsNullOrEmpty(settings.AltLang2)))
                    _altLangs[2] = Settings.AltLangUDFFieldName(settings.AltLang2);
                if (!(string.IsNullOrEmpty(settings.AltLang3)))
                    _altLangs[3] = Settings.AltLangUDFFieldName(settings.AltLang3);
                if (!(string.IsNullOrEmpty(settings.AltLang4)))
                    _altLangs[4] = Settings.AltLangUDFFieldName(settings.AltLang4);
            }

            public bool Mergable
            {
                get { return _rightList != null; }
            }

            /// <summary>
            /// Uses string.Compare, which depends on culture like the default comparer behind the
            /// OrderBy calls below, so the sort order and the comparison agree.
            /// </summary>
            protected override int Compare(Inventry leftItem, INVENTRY rightItem)
            {
                return string.Compare(leftItem.ItemNumber, rightItem.ItemNumber);
            }

            protected override IEnumerable<Inventry> GetLeftList()
            {
                return _leftList.OrderBy(i => i.ItemNumber);
            }

            protected override IEnumerable<INVENTRY> GetRightList()
            {
                return _rightList.OrderBy(i => i.ItemNumber);
            }

            /// <summary>
            /// Copies the server fields onto the local item. Comment and description fields go
            /// through the SetTrimmed setters, and ItemType and Serialized are narrowed to bytes.
            /// </summary>
            protected override AdvanceFlag MatchedItem(Inventry leftItem, INVENTRY rightItem)
            {
                //matching item record exists in the canister
                leftItem.SetTrimmedComment(rightItem.Comments);
                leftItem.DefaultQty = rightItem.DefaultQty;
                leftItem.SetTrimmedDescription1(rightItem.Description1);
                leftItem.SetTrimmedDescription2(rightItem.Description2);
                leftItem.ItemFODControl = rightItem.ItemFODControl;
                leftItem.ItemType = (byte)rightItem.ItemType.Value;
                leftItem.Serialized = (byte?)rightItem.Serialized;
                leftItem.AccessCode = rightItem.AccessCode;
                leftItem.ItemClass = rightItem.ItemClass;
                leftItem.ReworkedItemNumber = rightItem.ReworkedItemNumber;
                leftItem.TrackLotNumber = rightItem.TrackLotNumber;

                // If reading the custom field throws, _altDescField is emptied. The current item
                // then gets an empty alternate description, and every later item in this merge
                // takes the else branch and gets null.
                if (!(string.IsNullOrEmpty(_altDescField)))
                {
                    CustomField field = null;
                    string desc = string.Empty;
                    try
                    {

                        field = new CustomField(_altDescField, rightItem);
                        if (field != null)
                        {
                            desc = field.Value;
                        }
                    }
                    catch
                    {
                        _altDescField = string.Empty;
                    }

                    leftItem.SetTrimmedAltDescription(desc);
                }
                else
                {
                    leftItem.AltDescription = null;
                }

                // Fills each alternate-language slot from _altLangs.
                Inventry.SetAltLangField(leftItem, rightItem, 1, _altLangs);
                Inventry.SetAltLangField(leftItem, rightItem, 2, _altLangs);
                Inventry.SetAltLangField(leftItem, rightItem, 3, _altLangs);
                Inventry.SetAltLangField(leftItem, rightItem, 4, _altLangs);

                // Only items that actually changed count as updates, unlike EmployeeMerger.
                if (leftItem.IsDirty)
                    PerformanceManager.TaskUpdate += 1;

                return AdvanceFlag.Both;
            }

            /// <summary>
            /// Passes every index to SaveItem, dirty or not, with no try/catch, so a save exception
            /// leaves DoMerge early and TaskCount is not set.
            /// </summary>
            public override void DoMerge()
            {
                base.DoMerge();
                for (int i = 0; i < _leftList.Count; i++)
                {
                    _leftList.SaveItem(i);
                }
                PerformanceManager.TaskCount = _leftList.Count;
            }

            protected override AdvanceFlag UnmatchedLeftItem(Inventry leftItem)
            {
                //cannister has an item that corporate does not
                //Delete the item
                leftItem.Delete();
                PerformanceManager.TaskDelete += 1;
                return base.UnmatchedLeftItem(leftItem);
            }

            /// <summary>
            /// The new item is built with the same alternate description field and language map
            /// that MatchedItem uses, then saved at once and not added to _leftList.
            /// </summary>
            protected override AdvanceFlag UnmatchedRightItem(INVENTRY rightItem)
            {
                //corporate has an item that the cannister does not
                //Add this item
                Inventry item = Inventry.Create(rightItem, _altDescField, _altLangs);
                try
                {
                    item.Save();
                    PerformanceManager.TaskAdd += 1;
                }
                catch (Exception ex)
                {
                    ATRLiteManager.Logger.Error(string.Format("Unable to save item {0} locally", item.ItemNumber), ex);
                    PerformanceManager.TaskError++;
                }
                return base.UnmatchedRightItem(rightItem);
            }
        }


        /// <summary>
        /// Read-only IUserData view over a raw row. The fixed positions are 0 Id, 1 Name, 2
        /// UserLocalID, 3 UserSiteID, 4 UserInactive and 5 CTId. Every setter throws
        /// NotSupportedException, and a row with fewer columns throws on the getter for a missing
        /// position.
        /// </summary>
        public class UserMergeWrapper : IUserData
        {
            private object[] _data = null;

            public UserMergeWrapper(object[] data)
            {
                _data = data;
            }

            #region IUserData Members

            public string Id
            {
                get
                {
                    return DataDownloader.GetString(_data[0]);
                }
                set
                {
                    throw new NotSupportedException();
                }
            }

            public string Name
            {
                get
                {
                    return DataDownloader.GetString(_data[1]);
                }
                set
                {
                    throw new NotSupportedException();
                }
            }

            public string UserLocalID
            {
                get
                {
                    return DataDownloader.GetString(_data[2]);
                }
                set
                {
                    throw new NotSupportedException();
                }
            }

            public string UserSiteID
            {
                get
                {
                    return DataDownloader.GetString(_data[3]);
                }
                set
                {
                    throw new NotSupportedException();
                }
            }

            #endregion

            public override string ToString()
            {
                return Id;
            }

            public bool UserInactive
            {
                get
                {
                    return DataDownloader.GetValue<bool>(_data[4]);
                }
                set
                {
                    throw new NotSupportedException();
                }
            }

            public string CTId
            {
                get
                {
                    return DataDownloader.GetString(_data[5]);
                }
                set
                {
                    throw new NotSupportedException();
                }
            }
        }
        /// <summary>
        /// Generic merger for user-like records on both sides, keyed by each record's primary key.
        /// </summary>
        internal class UserMerger<T, V> : ListMergeEngine<T, V>
            where T : WORMapperBusinessBase<T>, IUserData
            where V : WORMapperBusinessBase<V>, IUserTableData
        {
            private WORMapperEditableRootList<T> _leftList;
            private WORMapperReadOnlyListBase<V> _rightList;

            /// <summary>
            /// Keeps the lists as given. Unlike the other mergers, nothing here sorts them, so
            /// their order comes from the caller.
            /// </summary>
            public UserMerger(WORMapperEditableRootList<T> leftList,
                WORMapperReadOnlyListBase<V> rightList)
                : base()
            {
                _leftList = leftList;
                _rightList = rightList;
            }

            /// <summary>
            /// Compares the primary keys without regard to case by upper-casing both. The keys must
            /// be strings for the casts to succeed, and a null key fails at ToUpper.
            /// </summary>
            protected override int Compare(T leftItem, V rightItem)
            {
                string leftId = (string)leftItem.GetPrimaryKeyValue();
                string rightId = (string)rightItem.GetPrimaryKeyValue();
                return string.Compare(leftId.ToUpper(), rightId.ToUpper());
            }

            protected override IEnumerable<T> GetLeftList()
            {
                return _leftList;
            }

            protected override IEnumerable<V> GetRightList()
            {
                return _rightList;
            }

            /// <summary>
            /// A server user flagged inactive is passed to UnmatchedLeftItem, which is not
            /// overridden here, so the base class decides what happens to the local record and its
            /// flag is returned. A null UserInactive counts as active.
            /// </summary>
            protected override AdvanceFlag MatchedItem(T leftItem, V rightItem)
            {
                if (rightItem.UserInactive ?? false)
                {
                    return this.UnmatchedLeftItem(leftItem);
                }

                try
                {
                    leftItem.Name = rightItem.Name;
                    // An empty local id falls back to the server Id. For example, Id "U100" with
                    // UserLocalID "" gives "U100".
                    leftItem.UserLocalID = String.IsNullOrEmpty(rightItem.UserLocalID) ? rightItem.Id : rightItem.UserLocalID;
                    leftItem.UserSiteID = rightItem.UserSiteID;
                    PerformanceManager.TaskUpdate += 1;
                }
                catch (Exception)
                {
                    PerformanceManager.TaskError += 1;
                }

                return AdvanceFlag.Both;
            }

            /// <summary>
            /// Saves every item and counts each failed save in TaskError without stopping the loop.
            /// </summary>
            public override void DoMerge()
            {
                base.DoMerge();
                for (int i = 0; i < _leftList.Count; i++)
                {
                    try
                    {
                        _leftList.SaveItem(i); ;
                    }
                    catch (Exception)
                    {
                        PerformanceManager.TaskError += 1;
                    }
                }
                PerformanceManager.TaskCount = _leftList.Count;
            }
        }

        internal partial class StationMerger : ListMergeEngine<STATION, ValviVik.CribMaster.Data.STATION>
        {
            /// <summary>
            /// Local bin records, loaded for the whole table ordered by CRIBBIN.
            /// </summary>
            private WORMapperEditableRootList<STATION> _leftList;
            private IEnumerable<ValviVik.CribMaster.Data.STATION> _rightList;
            /// <summary>
            /// Local transactions not yet Completed. Their quantities are subtracted from the
            /// server bin quantity in MatchedItem.
            /// </summary>
            private WORMapperReadOnlyListBase<AtrLiteTrans> _currentTranses;
            /// <summary>
            /// Transactions the manager reports as pending and in progress, used alongside
            /// _currentTranses in MatchedItem.
            /// </summary>
            private IList<AtrLiteTrans> _pendingTranses;
            /// <summary>
            /// If FetchStations throws, the right list stays null and the manager is marked
            /// disconnected. The transaction lists are loaded either way.
            /// </summary>
            public StationMerger()
            {
                _leftList = WORMapperBusinessBase<STATION>.GetEditableRootList("", "CRIBBIN");
                try
                {
                    _rightList = FetchStations();
                }
                catch (Exception ex)
                {
                    _rightList = null;
                    ATRLiteManager.SetDisconnected(ex);
                }
                _currentTranses = WORMapperBusinessBase<AtrLiteTrans>.GetReadOnlyList(
                    "UPDATESTATUS <> {0}", "CRIBBIN",
                    (byte)ATRLiteData.UPDATESTATUS.Completed);
                _pendingTranses = ATRLiteManager.Global.GetPendingTransactionsInProgress();
            }

            public bool Mergable
            {
                get { return _rightList != null; }
            }

            /// <summary>
            /// Bins match by CribBin in the current culture with case ignored.
            /// </summary>
            protected override int Compare(STATION leftItem, ValviVik.CribMaster.Data.STATION rightItem)
            {
                return string.Compare(leftItem.CribBin, rightItem.CribBin,
                    StringComparison.CurrentCultureIgnoreCase);
            }

            /// <summary>
            /// The list is returned in the CRIBBIN order it was loaded in.
            /// </summary>
            protected override IEnumerable<STATION> GetLeftList()
            {
                return _leftList;
            }

            protected override IEnumerable<ValviVik.CribMaster.Data.STATION> GetRightList()
            {
                return _rightList;
            }

            /// <summary>
            /// Copies the server bin onto the local one, but reduces the quantity by activity the
            /// server has not yet seen.
            /// </summary>
            protected override AdvanceFlag MatchedItem(STATION leftItem, ValviVik.CribMaster.Data.STATION rightItem)
            {

                leftItem.BinCapacity = rightItem.BinCapacity;
                // For each transaction set, only entries whose CribBin is non-empty and equals
                // this bin exactly, case included, are summed. Issues add their quantity and every
                // other type subtracts it, and a missing quantity counts as 1. An empty or null
                // set contributes 0.
                int sumCribQuantity =
                       ((_currentTranses == null || _currentTranses.Count == 0 || !_currentTranses.Any(tr => !(string.IsNullOrEmpty(tr.CribBin) || !tr.CribBin.Equals(rightItem.CribBin))))
                       ? 0 : _currentTranses.Where(o => !(string.IsNullOrEmpty(o.CribBin) || !o.CribBin.Equals(rightItem.CribBin)))
                            .Sum(t => (t.TransType != RFIDTransType.Issue) ? -(t.Quantity ?? 1) : (t.Quantity ?? 1)))
                     + ((_pendingTranses == null || _pendingTranses.Count == 0 || !_pendingTranses.Any(tr => !(string.IsNullOrEmpty(tr.CribBin) || !tr.CribBin.Equals(rightItem.CribBin)))) ? 0
                     : _pendingTranses.Where(o => !(string.IsNullOrEmpty(o.CribBin) || !o.CribBin.Equals(rightItem.CribBin)))
                            .Sum(t => (t.TransType != RFIDTransType.Issue) ? -(t.Quantity ?? 1) : (t.Quantity ?? 1)));
                // The local quantity is the server quantity minus that sum, floored at zero. For
                // example, server 10 with unsynced issues of 3 and 3 and one non-issue of 1 gives
                // a sum of 5 and a local quantity of 5. A sum of 12 gives 0.
                if (sumCribQuantity > rightItem.BinQuantity)
                    leftItem.BinQuantity = 0;
                else
                    leftItem.BinQuantity = rightItem.BinQuantity - sumCribQuantity;
                leftItem.BinType = rightItem.BinType;
                // When both comments are null or empty, the local comment is left untouched.
                if (!string.IsNullOrEmpty(leftItem.Comments) || !string.IsNullOrEmpty(rightItem.Comments))
                    leftItem.SetTrimmedComments(rightItem.Comments);
                leftItem.Consignment = rightItem.Consignment;
                leftItem.Item = rightItem.Item;
                leftItem.OverrideDefaultQty = rightItem.OverrideDefaultQty;
                leftItem.PrimaryCribBin = rightItem.PrimaryCribBin;
                leftItem.StopIssue = rightItem.StopIssue;
                leftItem.StorageSpace = rightItem.StorageSpace;
                leftItem.DateLastReceipt = rightItem.DateLastReceipt;
                // Unit weight is written only when at least one side has a value, and
                // GetBetterUnitWeight chooses between them.
                if (leftItem.UnitWeight.HasValue || rightItem.UnitWeight.HasValue)
                {
                    ATRLiteManager.Logger.DebugFormat("Writing unit weight {0} to local cribbin {1}", rightItem.UnitWeight, leftItem.CribBin);
                    leftItem.UnitWeight = GetBetterUnitWeight(leftItem.UnitWeight, rightItem.UnitWeight);
                }
                leftItem.StationLotNo = rightItem.StationLotNo;

                // Only changed bins count as updates.
                if (leftItem.IsDirty)
                    PerformanceManager.TaskUpdate += 1;
                return AdvanceFlag.Both;
            }

            /// <summary>
            /// Keeps the local weight only when both have values, the local text is longer, and the
            /// server text is an exact prefix of it. For example, local 1.2534 with server 1.25
            /// keeps 1.2534, while local 1.2634 differs at the fourth character and server 1.25 is
            /// returned. Equal lengths, a longer server text or any null return the server value.
            /// </summary>
            private decimal? GetBetterUnitWeight(decimal? localWeight, decimal? serverWeight)
            {
                if ((!localWeight.HasValue) || (!serverWeight.HasValue))
                    return serverWeight;
                string localText = localWeight.ToString();
                string serverText = serverWeight.ToString();
                if ((localText.Length == serverText.Length) || (serverText.Length > localText.Length))
                    return serverWeight;
                for (int i = 0; i < serverText.Length; i++)
                {
                    if (localText[i] != serverText[i])
                    {
                        return serverWeight;
                    }
                }
                return localWeight;
            }

            /// <summary>
            /// Marks the local bin deleted without saving it here.
            /// </summary>
            protected override AdvanceFlag UnmatchedLeftItem(STATION leftItem)
            {
                //cannister has an item that corporate does not
                //Delete the item
                leftItem.Delete();
                PerformanceManager.TaskDelete += 1;
                return base.UnmatchedLeftItem(leftItem);
            }

            /// <summary>
            /// Creates a local bin from the server record and saves it at once. A failed save is
            /// logged with the bin name and counted in TaskError.
            /// </summary>
            protected override AdvanceFlag UnmatchedRightItem(ValviVik.CribMaster.Data.STATION rightItem)
            {
                //corporate has an item that the cannister does not
                //Add this item
                STATION station = STATION.Create(rightItem);
                try
                {
                    station.Save();
                    PerformanceManager.TaskAdd += 1;
                }
                catch (Exception ex)
                {
                    ATRLiteManager.Logger.Error(string.Format("Unable to save station {0} locally", station.CribBin), ex);
                    PerformanceManager.TaskError++;
                }
                return base.UnmatchedRightItem(rightItem);
            }
        }
    }
}
