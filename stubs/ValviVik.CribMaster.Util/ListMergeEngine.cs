// Stands in for CribMaster's ListMergeEngine (ValviVik.CribMaster.Util): a sorted merge walk of two lists that hands
// matched and unmatched items to the subclass.
using System.Collections.Generic;
using System.Linq;

namespace ValviVik.CribMaster.Util
{
    public class ListMergeEngine<TLeft, TRight>
    {
        public enum AdvanceFlag
        {
            AdvanceLeft,
            AdvanceRight,
            Both,
            BOTH = Both,
            BothAdvance = Both,
            AdvanceBoth = Both,
            AdvanceBothLists = Both
        }

        /// <summary>Walks both lists in their given order: Compare == 0 goes to MatchedItem, &lt; 0 to UnmatchedLeftItem,
        /// &gt; 0 to UnmatchedRightItem, and the returned flag says which side(s) to advance; leftovers are unmatched.</summary>
        public virtual void DoMerge()
        {
            List<TLeft> left = (GetLeftList() ?? Enumerable.Empty<TLeft>()).ToList();
            List<TRight> right = (GetRightList() ?? Enumerable.Empty<TRight>()).ToList();
            int l = 0, r = 0;
            while (l < left.Count && r < right.Count)
            {
                int comparison = Compare(left[l], right[r]);
                AdvanceFlag flag = comparison == 0 ? MatchedItem(left[l], right[r])
                    : comparison < 0 ? UnmatchedLeftItem(left[l]) : UnmatchedRightItem(right[r]);
                if (flag != AdvanceFlag.AdvanceRight)
                    l++;
                if (flag != AdvanceFlag.AdvanceLeft)
                    r++;
            }
            for (; l < left.Count; l++)
                UnmatchedLeftItem(left[l]);
            for (; r < right.Count; r++)
                UnmatchedRightItem(right[r]);
        }

        protected virtual int Compare(TLeft leftItem, TRight rightItem)
        {
            return 0;
        }

        protected virtual IEnumerable<TLeft> GetLeftList()
        {
            return Enumerable.Empty<TLeft>();
        }

        protected virtual IEnumerable<TRight> GetRightList()
        {
            return Enumerable.Empty<TRight>();
        }

        protected virtual AdvanceFlag MatchedItem(TLeft leftItem, TRight rightItem)
        {
            return AdvanceFlag.Both;
        }

        protected virtual AdvanceFlag UnmatchedLeftItem(TLeft leftItem)
        {
            return AdvanceFlag.AdvanceLeft;
        }

        protected virtual AdvanceFlag UnmatchedRightItem(TRight rightItem)
        {
            return AdvanceFlag.AdvanceRight;
        }
    }
}
