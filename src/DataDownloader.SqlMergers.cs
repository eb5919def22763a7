/*
 * Brings locally stored tables into line with rows fetched from the server, with one merger class
 * per kind of data. Each class supplies a sorted local (left) list and a sorted fetched (right)
 * list, a Compare on their keys, and handlers for matched rows, local-only rows and fetched-only
 * rows, which the inherited DoMerge drives. Matched rows overwrite local fields and local-only
 * rows are deleted. Fetched-only rows are saved as new records, or for users collected and bulk
 * inserted. After the base merge, each override saves every left item and records counts in
 * Utilities.PerformanceManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

using Csla;
using Csla.WORMapper;
using log4net;

using ErikEJ.SqlCe;
using System.Configuration;

using Environment = System.Environment;


using ValviVik.CribMaster.Util;
using ValviVik.CribMaster.BOL.Util;
using ValviVik.CribMaster.Data;
using ValviVik.ATR.Data;
using WORMapper = Csla.WORMapper;
using LinkedFiles = ValviVik.ATR.Data.LinkedFiles;

namespace ValviVik.ATR.BOL
{
    public partial class DataDownloader
    {
        partial class SQLItemMerger : ListMergeEngine<Inventry, object[]>
        {
            /// <summary>
            /// Registers an optional column for the item merge. Language 0 is the alternate
            /// description, and its name is used as given. Any other number is mapped through
            /// Properties.Settings.AltLangUDFFieldName. The name is kept only if fItem already
            /// knows it or the INVENTRY table resolves it; otherwise it is blanked and nothing is
            /// recorded.
            /// </summary>
            private void AddLanguageToFieldList(string value, int languageNo)
            {
                // AltLanguageN field names start at index 1 in the configuration file.
                if (languageNo != 0) value = Properties.Settings.AltLangUDFFieldName(value);
                // Alternate description and Alternate language N fields must be in the
                //    metadata fItem dictionary and they must exist in the database tables
                //    before we save it in the _altLangs dictionary.
                if (!fItem.ContainsKey(value) &&
                    string.IsNullOrEmpty(DatabaseHelper.ResolveProperty("INVENTRY", value)))
                {
                    value = string.Empty;
                }

                // A kept field is stored for MatchInfo to read. It is appended to fItem at the
                // next index, fItem.Count, unless it is already present. For example, with 20
                // entries the new field gets index 20, so lookups such as fItem[_altDescField]
                // then resolve.
                if (!string.IsNullOrEmpty(value))
                {
                    switch (languageNo)
                    {
                        case 0:
                            _altDescField = value;
                            break;
                        default:
                            _altLangs[languageNo] = value;
                            break;
                    }
                    if (!fItem.ContainsKey(value))
                        fItem.Add(value, fItem.Count);
                }
            }

            /// <summary>
            /// True once a fetched list exists. DoMerge and GetRightList dereference _rightList, so
            /// callers should check this before merging.
            /// </summary>
            public bool Mergable { get { return (null != _rightList); } }

            /// <summary>
            /// Orders by item number using string.Compare. The right row's value is found through
            /// fItem rather than by a fixed position.
            /// </summary>
            protected override int Compare(Inventry leftItem, object[] rightItem)
            {
                // return by item number order
                return string.Compare(leftItem.ItemNumber, DataDownloader.GetString(rightItem[fItem["ItemNumber"]]));
            }

            protected override IEnumerable<Inventry> GetLeftList()
            {
                return _leftList.OrderBy(i => i.ItemNumber);
            }
            protected override IEnumerable<object[]> GetRightList()
            {
                // Sorts fetched rows by their first column, read as a string.
                return _rightList.OrderBy(i => DataDownloader.GetString(i[0]));
            }


            /// <summary>
            /// Copies every fetched column onto the existing local item. It advances both lists,
            /// because each key appears once on each side.
            /// </summary>
            protected override AdvanceFlag MatchedItem(Inventry leftItem, object[] rightItem)
            {
                MatchInfo(rightItem, leftItem);
                Utilities.PerformanceManager.TaskUpdate++;
                return AdvanceFlag.BothAdvance;
            }

            /// <summary>
            /// After the base merge has updated and marked items, every left item is saved by
            /// index, deletions included. There is no try/catch here, so one failing save stops the
            /// loop. TaskCount is then set to the size of the local list.
            /// </summary>
            public override void DoMerge()
            {
                base.DoMerge();

                for (int i = 0; i < _leftList.Count; ++i)
                {
                    _leftList.SaveItem(i);
                }
                Utilities.PerformanceManager.TaskCount = _leftList.Count;
            }

            /// <summary>
            /// A local item with no fetched counterpart is deleted and counted. The base handler
            /// still decides how the lists advance.
            /// </summary>
            protected override AdvanceFlag UnmatchedLeftItem(Inventry leftItem)
            {
                // it's OK to remove the item, because the master list doesn't have it anymore.
                leftItem.Delete();
                Utilities.PerformanceManager.TaskDelete++;
                return base.UnmatchedLeftItem(leftItem);
            }

            /// <summary>
            /// A fetched item with no local counterpart becomes a new Inventry, which is saved at
            /// once rather than added to _leftList. A failed save is logged with the item number
            /// and counted as an error, and the merge continues.
            /// </summary>
            protected override AdvanceFlag UnmatchedRightItem(object[] rightItem)
            {
                Inventry item = Inventry.Create();
                MatchInfo(rightItem, item);
                try
                {
                    item.Save();
                    Utilities.PerformanceManager.TaskAdd++;
                }
                catch (Exception ex)
                {
                    ATRLiteManager.Logger.Error(string.Format("Unable to save item {0} locally", item.ItemNumber), ex);
                    Utilities.PerformanceManager.TaskError++;
                }

                return base.UnmatchedRightItem(rightItem);
            }

            /// <summary>
            /// Maps each fetched column, located by name through fItem, onto the item. Description,
            /// comment, item class description, manufacturer and the alternate language fields go
            /// through trimming helpers that fit them to the database fields.
            /// </summary>
            private void MatchInfo(object[] src, Inventry target)
            {
                target.ItemNumber = DataDownloader.GetString(src[fItem["ItemNumber"]]);
                target.SetTrimmedComment(DataDownloader.GetString(src[fItem["Comments"]])); // Comments
                target.DefaultQty = DataDownloader.GetValueOrNull<int>(src[fItem["DefaultQty"]]);
                target.SetTrimmedDescription1(DataDownloader.GetString(src[fItem["Description1"]]));
                target.SetTrimmedDescription2(DataDownloader.GetString(src[fItem["Description2"]]));
                target.ItemFODControl = DataDownloader.GetValueOrNull<byte>(src[fItem["ItemFODControl"]]); 
                target.ItemType = DataDownloader.GetValueOrNull<byte>(src[fItem["ItemType"]]);
                target.Serialized = DataDownloader.GetValueOrNull<byte>(src[fItem["Serialized"]]);
                target.AccessCode = DataDownloader.GetString(src[fItem["AccessCode"]]);
                target.ItemClass = DataDownloader.GetString(src[fItem["ItemClass"]]);

                // Looks up the item class case-insensitively in _itemClasses. It uses that class's
                // description, or the class code itself when the description is empty. With no
                // match the result is null.
                var itemClassDesc = _itemClasses.Where(i => string.Equals(target.ItemClass, i.ItemClass, StringComparison.InvariantCultureIgnoreCase)).
                    Select(i => string.IsNullOrEmpty(i.ItemClassDescription) ? i.ItemClass : i.ItemClassDescription).FirstOrDefault();
                target.SetTrimmedItemClassDesc(itemClassDesc);
                target.ReworkedItemNumber = DataDownloader.GetString(src[fItem["ReworkedItemNumber"]]);
                target.TrackLotNumber = DataDownloader.GetValue<bool>(src[fItem["TrackLotNumber"]]);
                target.DelayedIssueInterval = DataDownloader.GetValueOrNull<int>(src[fItem["DelayedIssueInterval"]]);
                // When no alternate description field was registered, the value is cleared to
                // null. The AltLanguageN fields below are only written when registered, so on a
                // matched item they otherwise keep their old values.
                if (!String.IsNullOrEmpty(_altDescField))
                {
                    target.SetTrimmedAltDescription(DataDownloader.GetString(src[fItem[_altDescField]]));
                }
                else
                {
                    target.AltDescription = null;
                }
                if (_altLangs.ContainsKey(1))
                {
                    target.AltLanguage1 = Inventry.TrimToFitDatabaseField(DataDownloader.GetString(src[fItem[_altLangs[1]]]), "AltLanguage1"); // Default Language Override 1
                }
                if (_altLangs.ContainsKey(2))
                {
                    target.AltLanguage2 = Inventry.TrimToFitDatabaseField(DataDownloader.GetString(src[fItem[_altLangs[2]]]), "AltLanguage2"); // Default Language Override 2
                }
                if (_altLangs.ContainsKey(3))
                {
                    target.AltLanguage3 = Inventry.TrimToFitDatabaseField(DataDownloader.GetString(src[fItem[_altLangs[3]]]), "AltLanguage3"); // Default Language Override 3
                }
                if (_altLangs.ContainsKey(4))
                {
                    target.AltLanguage4 = Inventry.TrimToFitDatabaseField(DataDownloader.GetString(src[fItem[_altLangs[4]]]), "AltLanguage4"); // Default Language Override 4
                }
                target.MfrNumber = DataDownloader.GetString(src[fItem["MfrNumber"]]);
                target.SetTrimmedManufacturer(DataDownloader.GetString(src[fItem["Manufacturer"]])); // Manufacturer
                target.UPCCode = DataDownloader.GetString(src[fItem["UPCCode"]]); 
                target.IssueUnitOfMeasure = DataDownloader.GetString(src[fItem["IssueUnitOfMeasure"]]);
                // A null checklist flag counts as false, so null becomes 0, false becomes 0 and
                // true becomes 1.
                target.UseCheckList = (byte)((DataDownloader.GetValueOrNull<bool>(src[fItem["UseChecklist"]]) ?? false) ? 1 : 0);
            }
        }


        /// <summary>
        /// Merges user-type tables, where T is the local business object and V is a wrapper of
        /// fetched user data. Both are keyed by a string id. New users are gathered in _addList and
        /// written in one bulk copy at the end of DoMerge instead of being saved one by one.
        /// </summary>
        class SQLUserMerger<T, V> : ListMergeEngine<T, V> where T : WORMapper.WORMapperBusinessBase<T>, IUserData
                                                      where V : UserMergeWrapper, IUserData
        {
            Csla.WORMapper.WORMapperEditableRootList<T> _leftList = null;
            List<V> _rightList = null;
            List<T> _addList = null;

            /// <summary>
            /// Stores the two lists as given. Ownership of the local list stays with the caller,
            /// but DoMerge saves its items.
            /// </summary>
            public SQLUserMerger(Csla.WORMapper.WORMapperEditableRootList<T> leftList, List<V> rightList)
            {
                _leftList = leftList;
                _rightList = rightList;

                _addList = new List<T>();
            }

            /// <summary>
            /// Compares primary keys after upper-casing both, so ids that differ only in case count
            /// as a match. A null primary key or Id would throw here.
            /// </summary>
            protected override int Compare(T leftItem, V rightItem)
            {
                String leftId = (string)leftItem.GetPrimaryKeyValue();
                String rightId = rightItem.Id;
                return String.Compare(leftId.ToUpper(), rightId.ToUpper());
            }

            protected override IEnumerable<T> GetLeftList()
            {
                // Sorts local users by primary key converted with GetString, and fetched users by
                // Id.
                return _leftList.OrderBy(u => DataDownloader.GetString(u.GetPrimaryKeyValue()));
            }
            protected override IEnumerable<V> GetRightList()
            {
                return _rightList.OrderBy(u => u.Id);
            }

            /// <summary>
            /// Copies the name, local id and site id. When the fetched UserLocalID is empty, the
            /// user's Id is used instead.
            /// </summary>
            protected override AdvanceFlag MatchedItem(T leftItem, V rightItem)
            {
                leftItem.Name = rightItem.Name;
                leftItem.UserLocalID = !string.IsNullOrEmpty(rightItem.UserLocalID) ?  rightItem.UserLocalID : rightItem.Id;
                leftItem.UserSiteID = rightItem.UserSiteID;

                ++Utilities.PerformanceManager.TaskUpdate;
                return AdvanceFlag.BothAdvance;
            }

            /// <summary>
            /// First saves each existing local user. A failed save is counted as an error without
            /// logging, and the loop goes on.
            /// </summary>
            public override void DoMerge()
            {
                base.DoMerge();

                for (int i = 0; i < _leftList.Count; ++i)
                {
                    try
                    {
                        _leftList.SaveItem(i);
                    }
                    catch (Exception)
                    {
                        Utilities.PerformanceManager.TaskError++;
                    }
                }

                Utilities.PerformanceManager.TaskCount = _leftList.Count;

                //
                // Bulk insert new users
                //
                var bulkConfig = new ExeConfigurationFileMap();
                // Reads the "ATR" connection string from the mapped ATR.EXE.config file. This
                // happens before checking whether anything needs inserting.
                bulkConfig.ExeConfigFilename = "ATR.EXE.config";
                System.Configuration.Configuration configurationFile = ConfigurationManager.OpenMappedExeConfiguration(bulkConfig, ConfigurationUserLevel.None);
                var connectionStringItem = configurationFile.ConnectionStrings.ConnectionStrings["ATR"];
                // Inserts all new users in one SqlCeBulkCopy into the table named after the type
                // T. When no new users were found, no bulk copy is made.
                if (_addList.Count > 0)
                {
                    using (SqlCeBulkCopy bc = new SqlCeBulkCopy(connectionStringItem.ConnectionString))
                    {
                        bc.DestinationTableName = typeof(T).Name;
                        bc.WriteToServer(_addList);
                    }
                }
            }

            /// <summary>
            /// Builds a new T carrying the fetched Id. MatchedItem fills in the other fields.
            /// </summary>
            protected override AdvanceFlag UnmatchedRightItem(V rightItem)
            {
                Type type = typeof(T);
                T item = WORMapper.WORMapperBusinessBase<T>.Create();
                item.Id = rightItem.Id;

                MatchedItem(item, rightItem);

                if (item != null)
                {
                    try
                    {
                        // MatchedItem already added one to TaskUpdate. The decrement below undoes
                        // that, so each new user counts only as an add.
                        _addList.Add(item);

                        ++Utilities.PerformanceManager.TaskAdd;
                        --Utilities.PerformanceManager.TaskUpdate;
                    }
                    catch (Exception ex)
                    {
                        ATRLiteManager.Logger.Error(string.Format("Unable to save User field {0}:{1}", type.Name, rightItem.Id), ex);
                        ++Utilities.PerformanceManager.TaskError;
                    }
                }
    
                return base.UnmatchedRightItem(rightItem);
            }
        }

        /// <summary>
        /// Merges linked file records keyed by integer Id. File names may be replaced by paths of
        /// local copies, and supported images are fetched through LocalLinks.
        /// </summary>
        class SQLLinkedFilesMerger : ListMergeEngine<LinkedFiles, object[]>
        {
            Csla.WORMapper.WORMapperEditableRootList<LinkedFiles> _leftList = null;
            IEnumerable<object[]> _rightList = null;

            /// <summary>
            /// Fetches the server rows first. When change tracking is on for LINKEDFILES, the local
            /// list is loaded only for the ids in those rows, read from the column at position
            /// fLinkedFiles.Count. Rows whose first column is null are then dropped from the
            /// fetched side. Their local copies are left unmatched and get deleted. Without change
            /// tracking, every local row is loaded.
            /// </summary>
            public SQLLinkedFilesMerger()
            {
                try
                {
                    _rightList = DataDownloader.SQLFetchLinkedFiles();
                    if (DataDownloader.IsChangeTrackingEnabled("LINKEDFILES"))
                    {
                        _leftList = WORMapper.WORMapperEditableRootList<LinkedFiles>.Get(_rightList.Select(q => DataDownloader.GetValue<int>(q[fLinkedFiles.Count])), "ID");
                        _rightList = _rightList.Where(q => q[0] != null);
                    }
                    else
                    {
                        _leftList = WORMapper.WORMapperBusinessBase<LinkedFiles>.GetEditableRootList("", "ID");
                    }
                }
                catch (Exception e)
                {
                    // On any failure the manager is marked disconnected and the exception is
                    // swallowed. One or both lists stay null, which Mergable reports.
                    ATRLiteManager.SetDisconnected(e);
                }
            }

            public bool Mergable { get { return (null != _rightList && null != _leftList); } }

            /// <summary>
            /// Compares integer ids. The left side uses Id, and the right side uses the mapped "Id"
            /// column, while GetRightList sorts fetched rows by their first column as an int.
            /// </summary>
            protected override int Compare(LinkedFiles leftItem, object[] rightItem)
            {
                // return by LinkedFiles order
                return leftItem.Id.CompareTo(DataDownloader.GetValue<int>(rightItem[fLinkedFiles["Id"]]));
            }


            /// <summary>
            /// Saves every local record after the base merge. A failed save only increments
            /// TaskError.
            /// </summary>
            public override void DoMerge()
            {
                base.DoMerge();

                for (int i = 0; i < _leftList.Count; ++i)
                {
                    try
                    {
                        _leftList.SaveItem(i);
                    }
                    catch
                    {
                        Utilities.PerformanceManager.TaskError++;
                    }
                }
                Utilities.PerformanceManager.TaskCount = _leftList.Count;
            }

            protected override IEnumerable<LinkedFiles> GetLeftList()
            {
                return _leftList.OrderBy(l => l.Id);
            }
            protected override IEnumerable<object[]> GetRightList()
            {
                return _rightList.OrderBy(l => DataDownloader.GetValue<int>(l[0]));
            }

            /// <summary>
            /// Updates a matched record. FileName becomes the path of an existing local file when
            /// LocalFileExist finds one, otherwise the server name. For supported images, GetFile
            /// with true is tried first, falling back to LocalFileExist. Any exception is logged at
            /// Info level and counted as an error, yet the row is still counted as updated and both
            /// lists advance.
            /// </summary>
            protected override AdvanceFlag MatchedItem(LinkedFiles leftItem, object[] rightItem)
            {
                try
                {
                    leftItem.KeyName = DataDownloader.GetString(rightItem[fLinkedFiles["KeyName"]]);
                    string localFileName = LocalLinks.LocalFileExist(DataDownloader.GetString(rightItem[fLinkedFiles["FileName"]]));
                    leftItem.FileName = (string.IsNullOrEmpty(localFileName)) ? DataDownloader.GetString(rightItem[fLinkedFiles["FileName"]]) : localFileName;
                    leftItem.TableType = DataDownloader.GetValueOrNull<int>(rightItem[fLinkedFiles["TableType"]]);
                    if (ATRLiteManager.Global.IsSupportedImage(DataDownloader.GetString(rightItem[fLinkedFiles["FileName"]])))
                    {
                        leftItem.FileName = LocalLinks.GetFile(DataDownloader.GetString(rightItem[fLinkedFiles["FileName"]]), true);
                        if (string.IsNullOrEmpty(leftItem.FileName))
                        {
                            leftItem.FileName = LocalLinks.LocalFileExist(DataDownloader.GetString(rightItem[fLinkedFiles["FileName"]]));
                        }
                    }
                }
                catch (Exception e)
                {
                    ATRLiteManager.Logger.Info("LinkedFilesMerger-{0}", e);
                    Utilities.PerformanceManager.TaskError++;
                }
                Utilities.PerformanceManager.TaskUpdate++;
                return AdvanceFlag.BothAdvance;
            }

            protected override AdvanceFlag UnmatchedLeftItem(LinkedFiles leftItem)
            {
                // it's OK to remove the LinkedFiles, because the master list doesn't have it anymore.
                leftItem.Delete();
                Utilities.PerformanceManager.TaskDelete++;
                return base.UnmatchedLeftItem(leftItem);
            }

            /// <summary>
            /// Creates and saves a new record from a fetched row. For supported images, the file
            /// name comes from LocalLinks.GetFile, which is passed the current connection state.
            /// Any failure is logged and counted, and the merge continues.
            /// </summary>
            protected override AdvanceFlag UnmatchedRightItem(object[] rightItem)
            {
                try
                {
                    LinkedFiles item = LinkedFiles.Create();
                    item.Id = DataDownloader.GetValue<int>(rightItem[fLinkedFiles["Id"]]);
                    item.KeyName = DataDownloader.GetString(rightItem[fLinkedFiles["KeyName"]]);
                    item.FileName = DataDownloader.GetString(rightItem[fLinkedFiles["FileName"]]);
                    item.TableType = DataDownloader.GetValueOrNull<int>(rightItem[fLinkedFiles["TableType"]]);

                    if (ATRLiteManager.Global.IsSupportedImage(DataDownloader.GetString(rightItem[fLinkedFiles["FileName"]])))
                    {
                        item.FileName = LocalLinks.GetFile(DataDownloader.GetString(rightItem[fLinkedFiles["FileName"]]), ATRLiteManager.Connected);
                    }

                    item = item.Save();
                    Utilities.PerformanceManager.TaskAdd++;
                }
                catch (Exception e)
                {
                    ATRLiteManager.Logger.Info("LinkedFilesMerger-{0}", e);
                    Utilities.PerformanceManager.TaskError++;
                }

                return base.UnmatchedRightItem(rightItem);
            }

        }

        /// <summary>
        /// Merges serial number records keyed by the string SerialID. A list of ids can be given to
        /// limit the merge to those serials, or the whole table can be used.
        /// </summary>
        public class SQLItemSerialMerger : ListMergeEngine<LocalSerial, object[]>
        {
            Csla.WORMapper.WORMapperEditableRootList<LocalSerial> _leftList = null;
            IEnumerable<object[]> _rightList = null;

            /// <summary>
            /// Builds one numbered placeholder per id for the filter. For example, three ids give
            /// "{0},{1},{2}" and the filter "SERIALID IN ({0},{1},{2})" with the ids as parameters.
            /// The local list is loaded with that filter before the fetch.
            /// </summary>
            public SQLItemSerialMerger(List<string> serialIDs)
            {
                string paramPlaceHolders = String.Join(",", Enumerable.Range(0, serialIDs.Count).ToList().ConvertAll(i => "{" + i.ToString() + "}").ToArray());
                var filter = new WORMapper.SQLFilterBuilder(
                            string.Format("SERIALID IN ({0})", paramPlaceHolders), serialIDs.ToArray()
                            );
                _leftList = LocalSerial.GetEditableRootList(filter.GetFilterString(), "SERIALID", filter.Parameters);
                try
                {
                    // Unlike the other constructors, a fetch failure here marks the manager
                    // disconnected and then rethrows, so the caller sees the exception.
                    _rightList = DataDownloader.SQLFetchItemSerial(serialIDs);
                }
                catch (Exception e)
                {
                    ATRLiteManager.SetDisconnected(e);
                    throw;
                }
            }


            /// <summary>
            /// Loads the whole table, or, under change tracking for LocalSerial, only the serial
            /// ids found in the fetched rows at column fLocalSerial.Count. Fetched rows whose first
            /// column is null are then removed, so their local copies end up unmatched and are
            /// deleted. Failures only mark the manager disconnected, leaving Mergable false.
            /// </summary>
            public SQLItemSerialMerger()
            {
                try
                {
                    _rightList = DataDownloader.SQLFetchItemSerial();
                    if (DataDownloader.IsChangeTrackingEnabled("LocalSerial"))
                    {
                        _leftList = WORMapper.WORMapperEditableRootList<LocalSerial>.Get(_rightList.Select(q => DataDownloader.GetValue<int>(q[fLocalSerial.Count])), "ItemSerial.SerialID");
                        _rightList = _rightList.Where(q => q[0] != null);
                    }
                    else
                    {
                        _leftList = WORMapper.WORMapperBusinessBase<LocalSerial>.GetEditableRootList("", "SerialID");
                    }

                }
                catch (Exception e)
                {
                    ATRLiteManager.SetDisconnected(e);
                }
            }

            public bool Mergable { get { return (null != _rightList && null != _leftList); } }

            /// <summary>
            /// Compares SerialID with the fetched "ItemSerial.SerialID" column using string
            /// CompareTo. GetRightList sorts fetched rows by their first column as a string.
            /// </summary>
            protected override int Compare(LocalSerial leftItem, object[] rightItem)
            {
                // return by item number order
                return leftItem.SerialID.CompareTo(DataDownloader.GetString(rightItem[fLocalSerial["ItemSerial.SerialID"]]));
            }


            /// <summary>
            /// After the base merge, each local serial is saved by index. Failed saves are counted
            /// but not logged.
            /// </summary>
            public override void DoMerge()
            {
                base.DoMerge();

                for (int i = 0; i < _leftList.Count; ++i)
                {
                    try
                    {
                        _leftList.SaveItem(i);
                    }
                    catch
                    {
                        Utilities.PerformanceManager.TaskError++;
                    }
                }
                Utilities.PerformanceManager.TaskCount = _leftList.Count;
            }

            protected override IEnumerable<LocalSerial> GetLeftList()
            {
                return _leftList.OrderBy(l => l.SerialID);
            }
            protected override IEnumerable<object[]> GetRightList()
            {
                return _rightList.OrderBy(l => DataDownloader.GetString(l[0]));
            }

            /// <summary>
            /// Overwrites the local serial's fields from the fetched row. A mapping error is logged
            /// and counted, but the row is still counted as updated.
            /// </summary>
            protected override AdvanceFlag MatchedItem(LocalSerial leftItem, object[] rightItem)
            {
                try
                {
                    MatchInfo(rightItem, leftItem);
                }
                catch (Exception e)
                {
                    ATRLiteManager.Logger.Info("LocalSerialMerger-{0}", e);
                    Utilities.PerformanceManager.TaskError++;
                }
                Utilities.PerformanceManager.TaskUpdate++;
                return AdvanceFlag.BothAdvance;
            }

            protected override AdvanceFlag UnmatchedLeftItem(LocalSerial leftItem)
            {
                // it's OK to remove the item, because the master list doesn't have it anymore.
                leftItem.Delete();
                Utilities.PerformanceManager.TaskDelete++;
                return base.UnmatchedLeftItem(leftItem);
            }

            /// <summary>
            /// A fetched serial with no local copy is created with its SerialID set, filled in by
            /// MatchInfo and saved straight away. Errors are logged and counted.
            /// </summary>
            protected override AdvanceFlag UnmatchedRightItem(object[] rightItem)
            {
                try
                {
                    LocalSerial item = LocalSerial.Create();
                    item.SerialID = DataDownloader.GetString(rightItem[fLocalSerial["ItemSerial.SerialID"]]);

                    // Update this item Local prop
                    MatchInfo(rightItem, item);

                    item = item.Save();
                    Utilities.PerformanceManager.TaskAdd++;
                }
                catch (Exception e)
                {
                    ATRLiteManager.Logger.Info("LocalSerialMerger-{0}", e);
                    Utilities.PerformanceManager.TaskError++;
                }

                return base.UnmatchedRightItem(rightItem);
            }

            /// <summary>
            /// Copies each mapped column by name through fLocalSerial. Status and the date columns
            /// go through GetValueOrNull, so a missing value stays null.
            /// </summary>
            private void MatchInfo(object[] src, LocalSerial target)
            {
                target.ItemNumber = DataDownloader.GetString(src[fLocalSerial["ItemNumber"]]);
                target.CribBin = DataDownloader.GetString(src[fLocalSerial["CribBin"]]); 
                target.SerialNumber = DataDownloader.GetString(src[fLocalSerial["SerialNumber"]]); 
                target.Status = DataDownloader.GetValueOrNull<int>(src[fLocalSerial["Status"]]); 
                target.StatusDate = DataDownloader.GetValueOrNull<DateTime>(src[fLocalSerial["StatusDate"]]); 
                target.Comments = DataDownloader.GetString(src[fLocalSerial["Comments"]]);
                target.ExpirationDate = DataDownloader.GetValueOrNull<DateTime>(src[fLocalSerial["ExpirationDate"]]);
                target.DateLastCount = DataDownloader.GetValueOrNull<DateTime>(src[fLocalSerial["DateLastCount"]]);
                target.SerialIDEmployee = DataDownloader.GetString(src[fLocalSerial["SerialIDEmployee"]]);
                target.AltScanCode = DataDownloader.GetString(src[fLocalSerial["AltScanCode"]]);
                target.DateLastIssue = DataDownloader.GetValueOrNull<DateTime>(src[fLocalSerial["DateLastIssue"]]);
                target.NextCertifyDate = DataDownloader.GetValueOrNull<DateTime>(src[fLocalSerial["NextCertifyDate"]]);
            }

        }


        partial class SQLTransReasonMerger : ListMergeEngine<TransReason, object[]>
        {
            Csla.WORMapper.WORMapperEditableRootList<TransReason> _leftList = null;
            IEnumerable<object[]> _rightList = null;

            /// <summary>
            /// Follows the same pattern keyed by TransReasonCode. It fetches reasons, and with
            /// change tracking loads only local rows whose keys appear at column
            /// fTransReason.Count. It then drops fetched rows with a null first column. On failure
            /// it marks the manager disconnected and leaves the lists null.
            /// </summary>
            public SQLTransReasonMerger()
            {
                try
                {
                    _rightList = DataDownloader.SQLFetchTransReason();
                    if (DataDownloader.IsChangeTrackingEnabled("TransReason"))
                    {
                        _leftList = WORMapper.WORMapperEditableRootList<TransReason>.Get(_rightList.Select(q => DataDownloader.GetValue<int>(q[fTransReason.Count])), "TransReasonCode");
                        _rightList = _rightList.Where(q => q[0] != null);
                    }
                    else
                    {
                        _leftList = WORMapper.WORMapperBusinessBase<TransReason>.GetEditableRootList("", "TransReasonCode");
                    }
                }
                catch (Exception e)
                {
                    ATRLiteManager.SetDisconnected(e);
                }
            }
        }
    }
}
