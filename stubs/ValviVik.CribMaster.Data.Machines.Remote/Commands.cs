// Stands in for CribMaster's remote machine commands (ValviVik.CribMaster.Data.Machines.Remote): one-call reads of
// the central "Base" store for a kiosk.
using System.Collections.Generic;

namespace ValviVik.CribMaster.Data.Machines.Remote
{
    /// <summary>Fetches an employee (with tool bags reachable through EMPLOYEE.Toolbag) in one call.</summary>
    public static class FetchEmployeeOnceCommand
    {
        public static EMPLOYEE Execute(string employeeId)
        {
            return EMPLOYEE.Get(employeeId);
        }
    }

    /// <summary>Total bin quantity per item over all bins; the items asked for, or every item when none is given.</summary>
    public static class ItemQuantityCommand
    {
        public static Dictionary<string, int> Execute(Dictionary<string, int> totals)
        {
            Dictionary<string, int> result = new Dictionary<string, int>();
            foreach (STATION bin in STATION.GetReadOnlyList("ITEM IS NOT NULL", "ITEM"))
            {
                if (totals.Count > 0 && !totals.ContainsKey(bin.Item)) continue;
                int total;
                result.TryGetValue(bin.Item, out total);
                result[bin.Item] = total + bin.BinQuantity.GetValueOrDefault();
            }
            return result;
        }
    }
}
