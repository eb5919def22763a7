// Stands in for the CribMaster server's receiving (ValviVik.CribMaster.BOL.Managers.Receiving): the central bins that
// can take a receipt (below their capacity), in the current crib or in all cribs.
using System.Collections.Generic;
using ValviVik.CribMaster.Data;

namespace ValviVik.CribMaster.BOL.Managers.Receiving
{
    public class ReceiveSelector
    {
        public static ReceiveSelector Create()
        {
            return new ReceiveSelector();
        }

        public bool AllCribs { get; set; }

        /// <summary>A STATION filter: bins with room left, in ContextHelper.CurrentCrib unless AllCribs.</summary>
        public string GetReceiveFilter()
        {
            string filter = "(BINCAPACITY IS NULL OR BINQUANTITY IS NULL OR BINQUANTITY < BINCAPACITY)";
            return AllCribs ? filter : string.Format("{0} AND CRIB = {1}", filter, ContextHelper.CurrentCrib);
        }
    }

    public class ReceiveOneItemList : List<STATION>
    {
        public static ReceiveOneItemList GetList(string filter)
        {
            var list = new ReceiveOneItemList();
            list.AddRange(STATION.GetReadOnlyList(filter, "CRIBBIN"));
            return list;
        }
    }
}
