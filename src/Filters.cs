/*
 * Builds the SQL filter text that limits station lookups to the cribs of this terminal.
 */
using System.Text;

namespace ValviVik.ATR.BOL
{
    public static class Filters
    {
        /// <summary>
        /// Standard filter for station/inventry station lookups
        /// </summary>
        /// <returns></returns>
        public static string StationBinFilter()
        {
            return StationBinFilter(true, false, false);
        }

        public static string StationBinFilter(bool withoutTemps, bool showReturnOnlyCribs, bool applySupplier)
        {
            System.Text.StringBuilder filter = new System.Text.StringBuilder();
            bool any = false;

            // With no current employee the filter is empty.
            if (!string.IsNullOrEmpty(ATRLiteManager.Global.CurrentEmployee))
            {
                filter.Append("(");

                bool skipIssue;

                foreach (string myCrib in Properties.Settings.Default.MyCribs)
                {
                    skipIssue = Properties.Settings.GetSkipIssue(myCrib);

                    // Cribs marked skip-issue are left out unless return-only cribs are requested.
                    if (!skipIssue || showReturnOnlyCribs)
                    {
                        if (any)
                            filter.Append(" OR ");

                        filter.AppendFormat("(Crib = {0})", myCrib);
                        any = true;
                    }
                }
                filter.Append(")");

                // If no crib qualified, the "()" built so far is replaced by Crib=0.
                if (!any)
                    filter = new StringBuilder("Crib=0");

                if (withoutTemps)
                {
                    // For cribs 1 and 2 this gives "(((Crib = 1) OR (Crib = 2))) AND (BinType IS
                    // NULL OR BinType <> 1) ", which excludes bins whose type is 1.
                    string finalFilter = string.Format("({0}) AND (BinType IS NULL OR BinType <> 1) ", filter.ToString());
                    filter = new StringBuilder(finalFilter);
                }
            }

            return filter.ToString();
        }
    }
}
