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

            if (!string.IsNullOrEmpty(ATRLiteManager.Global.CurrentEmployee))
            {
                filter.Append("(");

                bool settingsOverride;

                foreach (string craString in Properties.Settings.Default.MyCribs)
                {
                    settingsOverride = Properties.Settings.GetSkipIssue(craString);

                    if (!settingsOverride || showReturnOnlyCribs)
                    {
                        if (any)
                            filter.Append(" OR ");

                        filter.AppendFormat("(Crib = {0})", craString);
                        any = true;
                    }
                }
                filter.Append(")");

                if (!any)
                    filter = new StringBuilder("Crib=0");

                if (withoutTemps)
                {
                    string finalFilter = string.Format("({0}) AND (BinType IS NULL OR BinType <> 1) ", filter.ToString());
                    filter = new StringBuilder(finalFilter);
                }
            }

            return filter.ToString();
        }
    }
}
