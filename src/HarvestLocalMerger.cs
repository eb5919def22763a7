using System;
using System.Collections.Generic;
using System.Linq;
using ValviVik.ATR.Data;
using ValviVik.ATR.Hardware;
using ValviVik.CribMaster.Util;

namespace ValviVik.ATR.BOL
{
	/// <summary>
	/// This class is derived from ListMergeEngine. It is designed to merge a list of RFIDTagInfos into a
	/// list of local tags and handle status changes that result from tags changing from Checked in to Harvested
	/// and vice-versa. Also can add new tag to local if a tag in RFIDTagInfo is not in the local cache.
	/// </summary>
	internal class HarvestLocalMerger : ListMergeEngine<LocalRFID, RFIDTagInfo>
	{
		private IEnumerable<LocalRFID> _leftList;
		private IList<RFIDTagInfo> _rightList;

		public HarvestLocalMerger()
		{
			// Both lists must be sorted in the order Compare uses, because the merge walks them in
			// step by tag number.
			_leftList = new List<LocalRFID>(ATRLiteRFID.GlobalManager.LocalRFIDCache.GetList(false).OrderBy(r => r.RFID));
			// Need tags in rfid machine caches in a list, only want to run the query once, need a list or array.  OrderBy returns IEnumerable
			_rightList = new List<RFIDTagInfo>(Hardware.MachineManager.GlobalManager.GetRfidMachines()
				.SelectMany(m => m.GetCurrentTags(), (m, t) => new {m, t})
				.OrderBy(a => a.t.TagNumber).Select(a => a.t));
		}

		/// <summary>
		/// Must agree with the OrderBy sorting in the constructor, or matches will be missed and
		/// reported as unmatched.
		/// </summary>
		protected override int Compare(LocalRFID leftItem, RFIDTagInfo rightItem)
		{
			return string.Compare(leftItem.RFID, rightItem.TagNumber);
		}

		protected override IEnumerable<LocalRFID> GetLeftList()
		{
			return _leftList;
		}

		protected override IEnumerable<RFIDTagInfo> GetRightList()
		{
			return _rightList;
		}

		protected override AdvanceFlag MatchedItem(LocalRFID leftItem, RFIDTagInfo rightItem)
		{
			try
			{
				var wasConnected = ATRLiteManager.Connected;
				Exception error = null;
				// A null status counts as 0 here. A local tag that is not checked in but is seen
				// by a reader becomes a return for its last employee.
				if ((short)LocalRFID.RFIDStatus.Checked_In != (leftItem.Status ?? 0))
				{
					//tag status change
					var previousStop = ATRLiteRFID.GlobalManager.StopTransaction;
					// StopTransaction is cleared so the return can go through. It is restored in
					// finally even if CreateTagReturn throws.
					ATRLiteRFID.GlobalManager.StopTransaction = false;
					try
					{
						leftItem = ATRLiteRFID.GlobalManager.CreateTagReturn(leftItem, leftItem.LastEmployee, true);
					}
					finally
					{
						ATRLiteRFID.GlobalManager.StopTransaction = previousStop;
					}
				}
				else if(!leftItem.Status.HasValue)
				{
					leftItem.StatusChange(LocalRFID.RFIDStatus.Checked_In, ATRLiteManager.DefaultEmployee, ATRLiteManager.Global.ClientCrib, null,
						LocalDateTimeHelper.CurrentTime, ref wasConnected, out error);
					if (error != null)
						ATRLiteManager.SetDisconnected(error);
				}
				// Every matched tag is written back to the cache, including those whose status did
				// not change.
				leftItem = ATRLiteRFID.GlobalManager.LocalRFIDCache.WriteCache(leftItem);
			}
			catch (Exception ex)
			{
				// Failures are logged per tag so the rest of the merge continues. Both sides still
				// advance.
				ATRLiteManager.Logger.Error(string.Format("HarvestLocalMerge failed for matched pair of tags: {0}", leftItem.RFID), ex);
			}
			return AdvanceFlag.Both;
		}
		protected override AdvanceFlag UnmatchedLeftItem(LocalRFID leftItem)
		{
			try
			{
				// A checked-in tag that no reader sees is marked Harvested. Tags with any other
				// status are left unchanged.
				if (leftItem != null && (short)LocalRFID.RFIDStatus.Checked_In == (leftItem.Status ?? 0))
				{
					//tag status change
					AtrLiteTrans trans = null;
					// A pending harvested transaction is recorded only before the manager is
					// initialized. Otherwise StatusChange receives a null transaction.
					if (!ATRLiteManager.Global.Initialized)
					{
						trans = global::Csla.WORMapper.WORMapperBusinessBase<AtrLiteTrans>.Create(); //No in store transaction needed
						trans.EmployeeID = ATRLiteManager.DefaultEmployee;
						trans.Mode = (byte)AtrLiteTrans.TransMode.harvested;
						trans.RFIDNo = leftItem.RFIDNo;
						trans.TransTime = LocalDateTimeHelper.CurrentTime;
						trans.UpdateStatus = (byte)AtrLiteTrans.TransStatus.Pending;
						trans.User1 = ATRLiteManager.Global.CurrentUser1;
						trans.User2 = ATRLiteManager.Global.CurrentUser2;
						trans.User3 = ATRLiteManager.Global.CurrentUser3;
						trans.User4 = ATRLiteManager.Global.CurrentUser4;
						trans.User5 = ATRLiteManager.Global.CurrentUser5;
						trans.User6 = ATRLiteManager.Global.CurrentUser6;
						trans = trans.Save();
						leftItem.LastTransaction = LocalDateTimeHelper.CurrentTime;
					}

					var wasConnected = ATRLiteManager.Connected;
					Exception error;
					leftItem.StatusChange(LocalRFID.RFIDStatus.Harvested, ATRLiteManager.DefaultEmployee, ATRLiteManager.Global.ClientCrib, trans,
						LocalDateTimeHelper.CurrentTime, ref wasConnected, out error);
					if (error != null)
						ATRLiteManager.SetDisconnected(error);
					leftItem = ATRLiteRFID.GlobalManager.LocalRFIDCache.WriteCache(leftItem);
				}
			}
			catch (Exception ex)
			{
				ATRLiteManager.Logger.Error(string.Format("HarvestLocalMerge failed for unmatched Local tag: {0}", leftItem.RFID), ex);
			}
			return base.UnmatchedLeftItem(leftItem);
		}

		protected override AdvanceFlag UnmatchedRightItem(RFIDTagInfo rightItem)
		{
			try
			{
				// With RFIDReportMyTagsOnly on, tags that are not in the local cache are ignored.
				// Otherwise they are added as checked in under the default employee.
				if (!Properties.Settings.Default.RFIDReportMyTagsOnly)//TagsOnly setting ignores tags read that are not in local.
				{
					LocalRFID newItem = ATRLiteRFID.GlobalManager.LocalRFIDCache.AddNew(rightItem.TagNumber);
					var wasConnected = ATRLiteManager.Connected;
					Exception error;
					newItem.StatusChange(LocalRFID.RFIDStatus.Checked_In, ATRLiteManager.DefaultEmployee, ATRLiteManager.Global.ClientCrib, null,
						LocalDateTimeHelper.CurrentTime, ref wasConnected, out error);
					if (error != null)
						ATRLiteManager.SetDisconnected(error);
					newItem = ATRLiteRFID.GlobalManager.LocalRFIDCache.WriteCache(newItem);
				}
			}
			catch (Exception ex)
			{
				ATRLiteManager.Logger.Error(string.Format("HarvestLocalMerge failed for unmatched harvested tag: {0}", rightItem.TagNumber), ex);
			}
			return base.UnmatchedRightItem(rightItem);
		}
	}
}
