/*
 * Reconciles the device's local lot number table with the server's lot numbers. The constructor
 * loads both lists, Mergable tells whether both loaded, and DoMerge drives the base merge engine,
 * which uses Compare and then the matched and unmatched hooks. Matched local records take the
 * server's info, local-only records are deleted, and server-only records are created and saved
 * locally. After the merge each local record is saved one by one, and each failure is logged and
 * counted without stopping the run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Csla;
using Csla.WORMapper;
using ValviVik.ATR.Data;
using ValviVik.CribMaster.Data;
using ValviVik.CribMaster.Util;

namespace ValviVik.ATR.BOL
{
    /// <summary>
    /// Class to handle downloading tables and other data to the local device
    /// </summary>
    public partial class DataDownloader
    {
        /// <summary>
        /// Class to handle the merging of the local lot number records with their matching serverside records
        /// </summary>
        internal partial class LotNumberMerger : ListMergeEngine<LocalLotNumber, LotNumber>
        {
            /// <summary>
            /// A failed server fetch marks the manager disconnected instead of throwing, so
            /// _rightList does not receive a fetched list and the object is still built; Mergable
            /// is how callers tell whether DoMerge can proceed.
            /// </summary>
            public LotNumberMerger(int? LotNumberNo = null)
            {
                _leftList = LocalLotNumber.GetEditableRootList("", "LotNo");
                try
                {
                    _rightList = FetchLotNumber(LotNumberNo);
                }
                catch (Exception e)
                {
                    ATRLiteManager.SetDisconnected(e);
                }
            }

            public bool Mergable
            {
                get { return (_rightList != null && _leftList != null); }
            }

            /// <summary>
            /// Items count as a match only when their LotNo values are equal; any difference yields
            /// -1.
            /// </summary>
            protected override int Compare(LocalLotNumber leftItem, LotNumber rightItem)
            {
                if (leftItem.LotNo != rightItem.LotNo)
                {
                    return -1;
                }
                return 0;
            }

            public override void DoMerge()
            {
                base.DoMerge();
                // Saves each local record separately, so a failing save is logged and added to
                // TaskError while the remaining records are still attempted.
                for (int i = 0; i < _leftList.Count; ++i)
                {
                    try
                    {
                        _leftList.SaveItem(i);
                    }
                    catch (Exception e)
                    {
                        ATRLiteManager.Logger.ErrorFormat(string.Format("This LotNumber record couldn't be saved: {0}\r\n{1}\r\n{2}", _leftList[i], e.Message, e.StackTrace), e);
                        Utilities.PerformanceManager.TaskError++;
                    }
                }
            }

            protected override IEnumerable<LocalLotNumber> GetLeftList()
            {
                return _leftList;
            }

            protected override IEnumerable<LotNumber> GetRightList()
            {
                return _rightList;
            }

            protected override AdvanceFlag MatchedItem(LocalLotNumber leftItem, LotNumber rightItem)
            {
                try
                {
                    LocalLotNumber.MatchInfo(leftItem, rightItem);
                }
                catch (Exception e)
                {
                    ATRLiteManager.Logger.Info("LotNumberMerger-{0}", e);
                    Utilities.PerformanceManager.TaskError++;
                }
                // Both sides advance even when copying the server info failed, so a bad pair is
                // passed over rather than retried.
                return AdvanceFlag.Both;
            }

            protected override AdvanceFlag UnmatchedLeftItem(LocalLotNumber leftItem)
            {
                leftItem.Delete();
                return base.UnmatchedLeftItem(leftItem);
            }

            protected override AdvanceFlag UnmatchedRightItem(LotNumber rightItem)
            {
                try
                {
                    // The new local record is saved here directly, on its own, rather than through
                    // the save loop in DoMerge.
                    var newitem = LocalLotNumber.Create(rightItem);
                    newitem = newitem.Save();
                }
                catch (Exception e)
                {
                    ATRLiteManager.Logger.ErrorFormat(string.Format("This LotNumber record couldn't be added: {0}\r\n{1}\r\n{2}", rightItem, e.Message, e.StackTrace), e);
                    Utilities.PerformanceManager.TaskError++;
                }
                return base.UnmatchedRightItem(rightItem);
            }

        }
    }
}
