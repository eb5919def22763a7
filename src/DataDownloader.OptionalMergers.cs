/*
 * Reconciles local records with records fetched from a remote source, one nested merger class per
 * record type inside DataDownloader. Each merger loads its local "left" list when it is built,
 * then fetches the remote "right" list. If the fetch throws, the manager is marked disconnected
 * and the right list stays null, which Mergable reports as false. DoMerge first runs the base
 * ListMergeEngine merge, which uses the class's Compare, MatchedItem and Unmatched overrides. It
 * then saves every left item one index at a time. A failed save is logged where the class logs and
 * is counted in Utilities.PerformanceManager without stopping the loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.IO;

using Csla.WORMapper;

using ValviVik.CribMaster.Data;
using ValviVik.CribMaster.Util;
using ValviVik.CribMaster.BOL.Util;

namespace ValviVik.ATR.BOL
{
	using ValviVik.ATR.Data;

	public partial class DataDownloader
	{
		#region Station
		internal partial class StationMerger : ListMergeEngine<STATION, ValviVik.CribMaster.Data.STATION>
		{
			/// <summary>
			/// Runs the base merge, then saves each station in _leftList (which comes from the base
			/// or partial class). Saving happens per index, so one station that fails to save does
			/// not block the ones after it.
			/// </summary>
			public override void DoMerge()
			{
				base.DoMerge();

                for (var index = 0; index < _leftList.Count; index++)
                {
                    try
                    {
						var savedItem = _leftList.SaveItem(index);

                        // Workaround if saveitem fails
                        if (savedItem == null)
                            savedItem = _leftList[index];
                        // savedItem has fallen back to the in-list station when SaveItem returned
                        // null, so CribBin is read from whichever object is available.
                        ATRLiteManager.Logger.DebugFormat("Just saved station {0}", savedItem.CribBin);
                    }
                    catch (Exception ex)
					{
                        // The failing station, message and stack trace are logged together, and
                        // TaskError is bumped; the loop then moves on to the next index.
                        ATRLiteManager.Logger.ErrorFormat(string.Format("This station couldn't be saved: {0}\r\n{1}\r\n{2}", _leftList[index], ex.Message, ex.StackTrace), ex);
						Utilities.PerformanceManager.TaskError++;
                    }
                }

				// TaskCount is set after the loop to the full list length, so it includes stations
				// whose save failed.
				Utilities.PerformanceManager.TaskCount = _leftList.Count;
			}
		}
		#endregion

		#region LinkedFiles

		internal class LinkedFilesMerger : ListMergeEngine<LinkedFiles, ValviVik.CribMaster.Data.LinkedFiles>
		{
			/// <summary>
			/// Local LinkedFiles records. MatchedItem edits them in place and UnmatchedLeftItem
			/// marks them; both kinds of change are only persisted by the save loop in DoMerge.
			/// </summary>
			Csla.WORMapper.WORMapperEditableRootList<ValviVik.ATR.Data.LinkedFiles> _leftList;
			/// <summary>
			/// Remote records. This stays null when the fetch in the constructor throws.
			/// </summary>
			IEnumerable<ValviVik.CribMaster.Data.LinkedFiles> _rightList;

			/// <summary>
			/// The local list is loaded before the remote fetch. A fetch exception is not rethrown,
			/// so construction succeeds even when offline; callers need Mergable to tell whether a
			/// merge is possible.
			/// </summary>
			public LinkedFilesMerger()
			{
				_leftList = Csla.WORMapper.WORMapperBusinessBase<LinkedFiles>.GetEditableRootList("", "ID");
				try
				{
					_rightList = FetchLinkedFiles();
				}
				catch (Exception ex)
				{
					ATRLiteManager.SetDisconnected(ex);
				}
			}

			/// <summary>
			/// True only when both lists were obtained; a failed remote fetch leaves _rightList
			/// null and makes this false.
			/// </summary>
			public bool Mergable { get { return _rightList != null && _leftList != null; } }

			/// <summary>
			/// Orders a pair by Id, so a negative result means the local record comes first. For
			/// example, left Id 3 against right Id 5 gives a negative value, and left 5 against
			/// right 5 gives 0, which is a match.
			/// </summary>
			protected override int Compare(LinkedFiles leftItem, ValviVik.CribMaster.Data.LinkedFiles rightItem)
			{
				return leftItem.Id.CompareTo(rightItem.Id);
			}

			/// <summary>
			/// Runs the base merge, then saves each local record by index. Here a failed save is
			/// counted in TaskError but not logged.
			/// </summary>
			public override void DoMerge()
			{
				base.DoMerge();

				for (var index = 0; index < _leftList.Count; index++ )
				{
					try
					{
						_leftList.SaveItem(index);
					}
					catch
					{
						Utilities.PerformanceManager.TaskError++;
					}
				}

				// Counts every local record, whether or not its save succeeded.
				Utilities.PerformanceManager.TaskCount = _leftList.Count;
			}


			/// <summary>
			/// Sorted by Id so that the local sequence follows the same order Compare uses.
			/// </summary>
			protected override IEnumerable<LinkedFiles> GetLeftList()
			{
				return _leftList.OrderBy(l => l.Id);
			}

			/// <summary>
			/// Sorted by Id to line up with GetLeftList for the pairwise comparison.
			/// </summary>
			protected override IEnumerable<ValviVik.CribMaster.Data.LinkedFiles> GetRightList()
			{
				return _rightList.OrderBy(l => l.Id);
			}

			/// <summary>
			/// Copies KeyName and TableType from the remote record. FileName becomes the local path
			/// when LocalFileExist returns one, and otherwise the remote name. Supported images are
			/// then replaced by the result of GetFile for the current connection state; if that is
			/// empty, the local-then-remote choice is made again. Any exception is logged at Info
			/// and counted. TaskUpdate is incremented even after an error, and both lists advance.
			/// </summary>
			protected override AdvanceFlag MatchedItem(LinkedFiles leftItem, ValviVik.CribMaster.Data.LinkedFiles rightItem)
			{
                try
                {
                    leftItem.KeyName = rightItem.KeyName;
                    string localFile = LocalLinks.LocalFileExist(rightItem.FileName);
                    leftItem.FileName = string.IsNullOrEmpty(localFile) ? rightItem.FileName : localFile;
                    leftItem.TableType = rightItem.TableType;
                    if (ATRLiteManager.Global.IsSupportedImage(rightItem.FileName))
                    {
                        leftItem.FileName = LocalLinks.GetFile(rightItem.FileName, ATRLiteManager.Connected);
                        if (String.IsNullOrEmpty(leftItem.FileName))
                        {
                            localFile = LocalLinks.LocalFileExist(rightItem.FileName);
                            leftItem.FileName = string.IsNullOrEmpty(localFile) ? rightItem.FileName : localFile;
                        }
                    }
                }
                catch (Exception ex)
                {
                    ATRLiteManager.Logger.Info("LinkedFilesMerger-{0}", ex);
                    Utilities.PerformanceManager.TaskError++;
                }
                Utilities.PerformanceManager.TaskUpdate++;
                return ListMergeEngine<LinkedFiles, ValviVik.CribMaster.Data.LinkedFiles>.AdvanceFlag.Both;
            }

			/// <summary>
			/// Calls Delete on a local record with no remote counterpart and counts it in
			/// TaskDelete; the base result decides how the lists advance.
			/// </summary>
			protected override AdvanceFlag UnmatchedLeftItem(LinkedFiles leftItem)
			{
				leftItem.Delete();
				Utilities.PerformanceManager.TaskDelete++;
				return base.UnmatchedLeftItem(leftItem);
			}

			/// <summary>
			/// Builds a new local record from the remote fields and saves it at once, because it is
			/// not part of _leftList and DoMerge will not save it. For images, the GetFile result
			/// is used, falling back to the remote FileName when empty; unlike MatchedItem, no
			/// local-file lookup is made. TaskAdd is only reached after Save returns, so a failed
			/// save counts as an error alone.
			/// </summary>
			protected override AdvanceFlag UnmatchedRightItem(ValviVik.CribMaster.Data.LinkedFiles rightItem)
			{
                try
                {
                    var item = ValviVik.ATR.Data.LinkedFiles.Create();
                    item.Id = rightItem.Id;
                    item.KeyName = rightItem.KeyName;
                    item.FileName = rightItem.FileName;
                    item.TableType = rightItem.TableType;
                    if (ATRLiteManager.Global.IsSupportedImage(rightItem.FileName))
                    {
                        item.FileName = LocalLinks.GetFile(rightItem.FileName, ATRLiteManager.Connected);
                        if (String.IsNullOrEmpty(item.FileName))
                            item.FileName = rightItem.FileName;
                    }
                    item = item.Save();
                    Utilities.PerformanceManager.TaskAdd++;
                }
                catch (Exception)
                {
                    Utilities.PerformanceManager.TaskError++;
                }
                return base.UnmatchedRightItem(rightItem);
			}
		}
		#endregion

		#region Wo
		/// <summary>
		/// Pairs local STATION records with remote WO records and adds only a Mergable flag to the
		/// base engine.
		/// </summary>
		internal class WoMerger : ListMergeEngine<STATION, ValviVik.CribMaster.Data.WO>
		{
            public bool Mergable { get; private set; }
        }
		#endregion

        #region ToolCheckout
        /// <summary>
        /// Merges local CHECKOUT records with remote ones. Both lists are handed to the base engine
        /// in the order they were loaded or fetched, and field copying is delegated to
        /// CHECKOUT.MatchInfo. Unlike LinkedFilesMerger, this class updates no task counters other
        /// than TaskError.
        /// </summary>
        internal class CHECKOUTMerger : ListMergeEngine<CHECKOUT, ValviVik.CribMaster.Data.CHECKOUT>
		{
			Csla.WORMapper.WORMapperEditableRootList<ValviVik.ATR.Data.CHECKOUT> _leftList;
            IEnumerable<ValviVik.CribMaster.Data.CHECKOUT> _rightList;

			/// <summary>
			/// Loads the local list, then fetches the remote list. A fetch exception marks the
			/// manager disconnected and leaves _rightList null.
			/// </summary>
			public CHECKOUTMerger()
			{
				_leftList = Csla.WORMapper.WORMapperBusinessBase<CHECKOUT>.GetEditableRootList("", "ID");
				try
				{
					_rightList = FetchCHECKOUT();
				}
				catch (Exception ex)
				{
					ATRLiteManager.SetDisconnected(ex);
				}
			}

			public bool Mergable { get { return _rightList != null && _leftList != null; } }

			/// <summary>
			/// A local record without an Id sorts before any remote record. Otherwise the Id values
			/// are compared: left 4 against right 9 gives a negative value, and 9 against 9 gives
			/// 0.
			/// </summary>
			protected override int Compare(CHECKOUT leftItem, ValviVik.CribMaster.Data.CHECKOUT rightItem)
			{
                if (!leftItem.Id.HasValue)
                    return -1;
				return leftItem.Id.Value.CompareTo(rightItem.Id);
			}

            /// <summary>
            /// Saves each local record after the base merge, logging and counting any failed save.
            /// TaskCount is not set here.
            /// </summary>
            public override void DoMerge()
			{
                base.DoMerge();

                for (var index = 0; index < _leftList.Count; index++ )
                {
					try
					{
						_leftList.SaveItem(index);
                    }
					catch (Exception ex)
					{
                        ATRLiteManager.Logger.ErrorFormat(string.Format("This checkout record couldn't be saved: {0}\r\n{1}\r\n{2}", _leftList[index], ex.Message, ex.StackTrace), ex);
						Utilities.PerformanceManager.TaskError++;
					}
				}
			}

            protected override IEnumerable<CHECKOUT> GetLeftList()
			{
				return _leftList;
			}

            protected override IEnumerable<ValviVik.CribMaster.Data.CHECKOUT> GetRightList()
			{
				return _rightList;
			}

            /// <summary>
            /// MatchInfo copies data from the remote record onto the local one. A failure is logged
            /// at Info and counted, and both lists advance regardless.
            /// </summary>
            protected override AdvanceFlag MatchedItem(CHECKOUT leftItem, ValviVik.CribMaster.Data.CHECKOUT rightItem)
			{
				try
				{
                    ValviVik.ATR.Data.CHECKOUT.MatchInfo(leftItem, rightItem);
				}
				catch (Exception ex)
				{
                    ATRLiteManager.Logger.Info("CHECKOUTMerger-{0}", ex);
                    Utilities.PerformanceManager.TaskError++;
				}
                return ListMergeEngine<CHECKOUT,  ValviVik.CribMaster.Data.CHECKOUT>.AdvanceFlag.Both;
			}

            /// <summary>
            /// Marks the local checkout with Delete; the save loop in DoMerge runs over _leftList
            /// after the base merge.
            /// </summary>
            protected override AdvanceFlag UnmatchedLeftItem(CHECKOUT leftItem)
			{
				leftItem.Delete();
				return base.UnmatchedLeftItem(leftItem);
			}

            /// <summary>
            /// Creates a local checkout from the remote record and saves it immediately. If this
            /// fails, the remote record is logged with the error and counted.
            /// </summary>
            protected override AdvanceFlag UnmatchedRightItem(ValviVik.CribMaster.Data.CHECKOUT rightItem)
			{
				try
				{
                    var item = ValviVik.ATR.Data.CHECKOUT.Create(rightItem);
					item = item.Save();
                }
				catch (Exception ex)
				{
                    ATRLiteManager.Logger.ErrorFormat(string.Format("This checkout record couldn't be added: {0}\r\n{1}\r\n{2}", rightItem, ex.Message, ex.StackTrace), ex);
					Utilities.PerformanceManager.TaskError++;

				}
                return base.UnmatchedRightItem(rightItem);
			}
		}
        #endregion

        #region ToolBag
        /// <summary>
        /// Merges local ToolBag records with remote ones, with records identified by ToolBagNo. The
        /// optional constructor argument is passed to the remote fetch.
        /// </summary>
        internal class ToolBagMerger : ListMergeEngine<ToolBag, ValviVik.CribMaster.Data.ToolBag>
		{
			Csla.WORMapper.WORMapperEditableRootList<ValviVik.ATR.Data.ToolBag> _leftList;
            IEnumerable<ValviVik.CribMaster.Data.ToolBag> _rightList;

            /// <summary>
            /// ToolBagNo defaults to null and is forwarded unchanged to FetchToolBag. The local
            /// list is always loaded without that argument.
            /// </summary>
            public ToolBagMerger(int? ToolBagNo = null)
			{
                _leftList = Csla.WORMapper.WORMapperBusinessBase<ToolBag>.GetEditableRootList("", "ToolBagNo");
				try
				{
					_rightList = FetchToolBag(ToolBagNo);
				}
				catch (Exception ex)
				{
					ATRLiteManager.SetDisconnected(ex);
				}
			}

			public bool Mergable { get { return _rightList != null && _leftList != null; } }

            /// <summary>
            /// Tests only whether the ToolBagNo values are equal: the result is 0 when they are
            /// equal and -1 otherwise.
            /// </summary>
            protected override int Compare(ToolBag leftItem, ValviVik.CribMaster.Data.ToolBag rightItem)
			{
                if (leftItem.ToolBagNo != rightItem.ToolBagNo)
					return -1;
					
				return 0;
			}

            /// <summary>
            /// Saves each local ToolBag after the base merge; a failed save is logged with the
            /// record and counted, and the loop continues.
            /// </summary>
            public override void DoMerge()
			{
                base.DoMerge();

                for (var index = 0; index < _leftList.Count; index++)
                {
					try
					{
						_leftList.SaveItem(index);
					}
					catch (Exception ex)
					{
                        ATRLiteManager.Logger.ErrorFormat(string.Format("This ToolBag record couldn't be saved: {0}\r\n{1}\r\n{2}", _leftList[index], ex.Message, ex.StackTrace), ex);
						Utilities.PerformanceManager.TaskError++;
					}
				}
			}

            protected override IEnumerable<ToolBag> GetLeftList()
			{
				return _leftList;
			}

            protected override IEnumerable<ValviVik.CribMaster.Data.ToolBag> GetRightList()
			{
				return _rightList;
			}

            /// <summary>
            /// Field copying is delegated to ToolBag.MatchInfo. Errors are logged at Info and
            /// counted, and both lists advance.
            /// </summary>
            protected override AdvanceFlag MatchedItem(ToolBag leftItem, ValviVik.CribMaster.Data.ToolBag rightItem)
			{
				try
				{
                    ValviVik.ATR.Data.ToolBag.MatchInfo(leftItem, rightItem);
				}
				catch (Exception ex)
				{
                    ATRLiteManager.Logger.Info("ToolBagMerger-{0}", ex);
                    Utilities.PerformanceManager.TaskError++;
				}
                return ListMergeEngine<ToolBag, ValviVik.CribMaster.Data.ToolBag>.AdvanceFlag.Both;
			}

            protected override AdvanceFlag UnmatchedLeftItem(ToolBag leftItem)
			{
				leftItem.Delete();
				return base.UnmatchedLeftItem(leftItem);
			}

            /// <summary>
            /// New remote tool bags are created locally through ToolBag.Create and saved
            /// immediately rather than through the DoMerge save loop.
            /// </summary>
            protected override AdvanceFlag UnmatchedRightItem(ValviVik.CribMaster.Data.ToolBag rightItem)
			{
				try
				{
                    var item = ValviVik.ATR.Data.ToolBag.Create(rightItem);
					item = item.Save();
                }
				catch (Exception ex)
				{
                    ATRLiteManager.Logger.ErrorFormat(string.Format("This ToolBag record couldn't be added: {0}\r\n{1}\r\n{2}", rightItem, ex.Message, ex.StackTrace), ex);
					Utilities.PerformanceManager.TaskError++;

				}
				return base.UnmatchedRightItem(rightItem);
			}
		}
        #endregion

        #region ToolBagDetail
        /// <summary>
        /// Merges ToolBagDetail records, with records identified by ToolBagDetailNo, using the same
        /// load, compare, create and save pattern as ToolBagMerger.
        /// </summary>
        internal class ToolBagDetailMerger : ListMergeEngine<ToolBagDetail, ValviVik.CribMaster.Data.ToolBagDetail>
		{
			Csla.WORMapper.WORMapperEditableRootList<ValviVik.ATR.Data.ToolBagDetail> _leftList;
            IEnumerable<ValviVik.CribMaster.Data.ToolBagDetail> _rightList;

            public ToolBagDetailMerger()
			{
                _leftList = Csla.WORMapper.WORMapperBusinessBase<ToolBagDetail>.GetEditableRootList("", "ToolBagDetailNo");
				try
				{
					_rightList = FetchToolBagDetail();
				}
				catch (Exception ex)
				{
					ATRLiteManager.SetDisconnected(ex);
				}
			}

			public bool Mergable { get { return _rightList != null && _leftList != null; } }

            /// <summary>
            /// The result is 0 when the ToolBagDetailNo values are equal and -1 otherwise.
            /// </summary>
            protected override int Compare(ToolBagDetail leftItem, ValviVik.CribMaster.Data.ToolBagDetail rightItem)
			{
                if (leftItem.ToolBagDetailNo != rightItem.ToolBagDetailNo)
					return -1;
					
				return 0;
			}

            public override void DoMerge()
			{
                base.DoMerge();

                for (var index = 0; index < _leftList.Count; index++)
                {
					try
					{
						_leftList.SaveItem(index);
					}
					catch (Exception ex)
					{
                        ATRLiteManager.Logger.ErrorFormat(string.Format("This ToolBagDetail record couldn't be saved: {0}\r\n{1}\r\n{2}", _leftList[index], ex.Message, ex.StackTrace), ex);
						Utilities.PerformanceManager.TaskError++;
					}
				}
			}

            protected override IEnumerable<ToolBagDetail> GetLeftList()
			{
				return _leftList;
			}

            protected override IEnumerable<ValviVik.CribMaster.Data.ToolBagDetail> GetRightList()
			{
				return _rightList;
			}

            /// <summary>
            /// ToolBagDetail.MatchInfo does the field copying. Any error is logged at Info and
            /// counted, and both lists advance.
            /// </summary>
            protected override AdvanceFlag MatchedItem(ToolBagDetail leftItem, ValviVik.CribMaster.Data.ToolBagDetail rightItem)
			{
				try
				{
                    ValviVik.ATR.Data.ToolBagDetail.MatchInfo(leftItem, rightItem);
				}
				catch (Exception ex)
				{
                    ATRLiteManager.Logger.Info("ToolBagDetailMerger-{0}", ex);
                    Utilities.PerformanceManager.TaskError++;
				}
                return ListMergeEngine<ToolBagDetail, ValviVik.CribMaster.Data.ToolBagDetail>.AdvanceFlag.Both;
			}

            protected override AdvanceFlag UnmatchedLeftItem(ToolBagDetail leftItem)
			{
				leftItem.Delete();
				return base.UnmatchedLeftItem(leftItem);
			}

            /// <summary>
            /// Creates and saves a local detail record for a remote record that has no local match.
            /// On failure, the remote record is logged and counted.
            /// </summary>
            protected override AdvanceFlag UnmatchedRightItem(ValviVik.CribMaster.Data.ToolBagDetail rightItem)
			{
				try
				{
                    var item = ValviVik.ATR.Data.ToolBagDetail.Create(rightItem);
					item = item.Save();
                }
				catch (Exception ex)
				{
                    ATRLiteManager.Logger.ErrorFormat(string.Format("This ToolBagDetail record couldn't be added: {0}\r\n{1}\r\n{2}", rightItem, ex.Message, ex.StackTrace), ex);
					Utilities.PerformanceManager.TaskError++;

				}
				return base.UnmatchedRightItem(rightItem);
			}
		}
        #endregion

        #region Keyword
        /// <summary>
        /// Merges Keyword records, with records identified by KeywordNo, following the same pattern
        /// as the other mergers.
        /// </summary>
        internal class KeywordMerger : ListMergeEngine<Keyword, ValviVik.CribMaster.Data.Keyword>
		{
			Csla.WORMapper.WORMapperEditableRootList<ValviVik.ATR.Data.Keyword> _leftList;
            IEnumerable<ValviVik.CribMaster.Data.Keyword> _rightList;

            public KeywordMerger()
			{
                _leftList = Csla.WORMapper.WORMapperBusinessBase<Keyword>.GetEditableRootList("", "KeywordNo");
				try
				{
					_rightList = FetchKeywords();
				}
				catch (Exception ex)
				{
					ATRLiteManager.SetDisconnected(ex);
				}
			}

			public bool Mergable { get { return _rightList != null && _leftList != null; } }

            /// <summary>
            /// The result is 0 when the KeywordNo values are equal and 1 otherwise; note that this
            /// is the opposite sign from the ToolBag comparers.
            /// </summary>
            protected override int Compare(Keyword leftItem, ValviVik.CribMaster.Data.Keyword rightItem)
			{
                if (leftItem.KeywordNo != rightItem.KeywordNo)
                    return 1;
					
				return 0;
			}

            public override void DoMerge()
			{
                base.DoMerge();

                for (var index = 0; index < _leftList.Count; index++)
                {
					try
					{
						_leftList.SaveItem(index);
					}
					catch (Exception ex)
					{
                        ATRLiteManager.Logger.ErrorFormat(string.Format("Keyword record couldn't be saved: {0}\r\n{1}\r\n{2}", _leftList[index], ex.Message, ex.StackTrace), ex);
						Utilities.PerformanceManager.TaskError++;
					}
				}
			}

            protected override IEnumerable<Keyword> GetLeftList()
			{
				return _leftList;
			}

            protected override IEnumerable<ValviVik.CribMaster.Data.Keyword> GetRightList()
			{
				return _rightList;
			}

            /// <summary>
            /// Keyword.MatchInfo copies the remote data onto the local record. Errors are logged at
            /// Info and counted, and both lists advance.
            /// </summary>
            protected override AdvanceFlag MatchedItem(Keyword leftItem, ValviVik.CribMaster.Data.Keyword rightItem)
			{
				try
				{
                    ValviVik.ATR.Data.Keyword.MatchInfo(leftItem, rightItem);
				}
				catch (Exception ex)
				{
                    ATRLiteManager.Logger.Info("KeywordMerger-{0}", ex);
                    Utilities.PerformanceManager.TaskError++;
				}
                return ListMergeEngine<Keyword, ValviVik.CribMaster.Data.Keyword>.AdvanceFlag.Both;
			}

            protected override AdvanceFlag UnmatchedLeftItem(Keyword leftItem)
			{
				leftItem.Delete();
				return base.UnmatchedLeftItem(leftItem);
			}

            /// <summary>
            /// A remote keyword without a local match is created through Keyword.Create and saved
            /// right away.
            /// </summary>
            protected override AdvanceFlag UnmatchedRightItem(ValviVik.CribMaster.Data.Keyword rightItem)
			{
				try
				{
                    var item = ValviVik.ATR.Data.Keyword.Create(rightItem);
					item = item.Save();
                }
				catch (Exception ex)
				{
                    ATRLiteManager.Logger.ErrorFormat(string.Format("Keyword record couldn't be added: {0}\r\n{1}\r\n{2}", rightItem, ex.Message, ex.StackTrace), ex);
					Utilities.PerformanceManager.TaskError++;

				}
				return base.UnmatchedRightItem(rightItem);
			}
		}
        #endregion

        #region LinkedKeyword
        /// <summary>
        /// Merges LinkedKeyword records, with records identified by LinkedKeywordNo, using the same
        /// constructor, save loop and hooks as KeywordMerger.
        /// </summary>
        internal class LinkedKeywordMerger : ListMergeEngine<LinkedKeyword, ValviVik.CribMaster.Data.LinkedKeyword>
		{
			Csla.WORMapper.WORMapperEditableRootList<ValviVik.ATR.Data.LinkedKeyword> _leftList;
            IEnumerable<ValviVik.CribMaster.Data.LinkedKeyword> _rightList;

            public LinkedKeywordMerger()
			{
                _leftList = Csla.WORMapper.WORMapperBusinessBase<LinkedKeyword>.GetEditableRootList("", "LinkedKeywordNo");
				try
				{
					_rightList = FetchLinkedKeywords();
				}
				catch (Exception ex)
				{
					ATRLiteManager.SetDisconnected(ex);
				}
			}

			public bool Mergable { get { return _rightList != null && _leftList != null; } }

            /// <summary>
            /// The result is 0 when the LinkedKeywordNo values are equal and 1 otherwise.
            /// </summary>
            protected override int Compare(LinkedKeyword leftItem, ValviVik.CribMaster.Data.LinkedKeyword rightItem)
			{
                if (leftItem.LinkedKeywordNo != rightItem.LinkedKeywordNo)
                    return 1;

                return 0;
			}

            public override void DoMerge()
			{
                base.DoMerge();

                for (var index = 0; index < _leftList.Count; index++)
                {
					try
					{
						_leftList.SaveItem(index);
					}
					catch (Exception ex)
					{
                        ATRLiteManager.Logger.ErrorFormat(string.Format("LinkedKeyword record couldn't be saved: {0}\r\n{1}\r\n{2}", _leftList[index], ex.Message, ex.StackTrace), ex);
						Utilities.PerformanceManager.TaskError++;
					}
				}
			}

            protected override IEnumerable<LinkedKeyword> GetLeftList()
			{
				return _leftList;
			}

            protected override IEnumerable<ValviVik.CribMaster.Data.LinkedKeyword> GetRightList()
			{
				return _rightList;
			}

            /// <summary>
            /// LinkedKeyword.MatchInfo performs the update. Any exception is logged at Info and
            /// counted, and both lists advance.
            /// </summary>
            protected override AdvanceFlag MatchedItem(LinkedKeyword leftItem, ValviVik.CribMaster.Data.LinkedKeyword rightItem)
			{
				try
				{
                    ValviVik.ATR.Data.LinkedKeyword.MatchInfo(leftItem, rightItem);
				}
				catch (Exception ex)
				{
                    ATRLiteManager.Logger.Info("LinkedKeyword-{0}", ex);
                    Utilities.PerformanceManager.TaskError++;
				}
                return ListMergeEngine<LinkedKeyword, ValviVik.CribMaster.Data.LinkedKeyword>.AdvanceFlag.Both;
			}

            protected override AdvanceFlag UnmatchedLeftItem(LinkedKeyword leftItem)
			{
				leftItem.Delete();
				return base.UnmatchedLeftItem(leftItem);
			}

            /// <summary>
            /// Builds the local record from the remote one through LinkedKeyword.Create and saves
            /// it immediately. A failure is logged and counted.
            /// </summary>
            protected override AdvanceFlag UnmatchedRightItem(ValviVik.CribMaster.Data.LinkedKeyword rightItem)
			{
				try
				{
                    var item = ValviVik.ATR.Data.LinkedKeyword.Create(rightItem);
					item = item.Save();
                }
				catch (Exception ex)
				{
                    ATRLiteManager.Logger.ErrorFormat(string.Format("Keyword record couldn't be added: {0}\r\n{1}\r\n{2}", rightItem, ex.Message, ex.StackTrace), ex);
					Utilities.PerformanceManager.TaskError++;

				}
				return base.UnmatchedRightItem(rightItem);
			}
		}
        #endregion

        #region LotNumber
        internal partial class LotNumberMerger : ListMergeEngine<LocalLotNumber, ValviVik.CribMaster.Data.LotNumber>
		{
			/// <summary>
			/// Local LocalLotNumber records, paired with the remote LotNumber records held in
			/// _rightList.
			/// </summary>
			Csla.WORMapper.WORMapperEditableRootList<ValviVik.ATR.Data.LocalLotNumber> _leftList;
            IEnumerable<ValviVik.CribMaster.Data.LotNumber> _rightList;
		}
        #endregion
    }
}
