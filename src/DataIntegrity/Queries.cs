/*
 * Checks the tags that the RFID readers can currently see against the database and streams a
 * readable report through ReportLine. RunQueries restarts harvesting on every RFID machine, waits,
 * gathers the harvested tags and turns each into a PerTagResult through GetTagResults. It then
 * reports totals and lists the crib bins in this cabinet's crib that have no tag assigned. Results
 * is shared static state that is cleared at the start of each run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using CommonResources;
using Csla.WORMapper;
using ValviVik.ATR.Data;
using ValviVik.ATR.Hardware;
using ValviVik.CribMaster.Data;
using static ValviVik.CribMaster.Data.RFID;
using STATION = ValviVik.CribMaster.Data.STATION;

namespace ValviVik.ATR.BOL.DataIntegrity
{
    /// <summary>
    /// Data integrity checks comparing harvested RFID tags with the database
    /// </summary>
    public class Queries
    {
        /// <summary>
        /// Receives each report line; RunQueries checks it before each raise, and most of the work
        /// is skipped when nothing is subscribed.
        /// </summary>
        public static event Action<string> ReportLine;

        /// <summary>
        /// Outcome of the queries
        /// </summary>
        public static List<PerTagResult> Results { get; private set; }

        static Queries()
        {
            Results = new List<PerTagResult>();
        }

        public static void RunQueries()
        {
            Results.Clear();
            // Clearing between stop and start makes the later tag lists hold only what was read
            // during this run.
            foreach (var machine in MachineManager.GlobalManager.GetRfidMachines())
            {
                machine.TagReader.StopHarvesting();
                machine.ClearCurrentTags();
                machine.TagReader.StartHarvesting();
            }
            // Waits up to ten seconds and reports one line per second; with no ReportLine
            // subscriber it stops after the first second, so harvesting is shorter.
            for (int count = 10; count > 0; count--)
            {
                Thread.Sleep(1000);
                if (ReportLine == null) break;
                ReportLine(string.Format(CommonResources.ATRMessage.Harvesting_0_seconds_1_total_tags,
                    count, MachineManager.GlobalManager.GetRfidMachines().Select(m => m.GetCurrentTags().Count()).Sum()));
            }

            List<RFIDTagInfo> harvested = new List<RFIDTagInfo>();
            foreach (var machine in MachineManager.GlobalManager.GetRfidMachines())
            {
                harvested.AddRange(machine.GetCurrentTags());
            }

            int totalrfids = 0;
            int noexist = 0;
            int assignedhere = 0;
            int noassign = 0;
            Dictionary<TagTypes, int> tagtypecount =
                new Dictionary<TagTypes, int>();
            var clientcrib = ATRLiteManager.Global.ClientCrib;
            // Per-tag results, the counters and Results are filled only while a listener is
            // attached; without one, every total stays zero.
            if (ReportLine != null)
            {
                foreach (var check in GetTagResults(harvested))
                {
                    Results.Add(check);
                    ++totalrfids;
                    if (!check.ExistsInDatabase)
                    {
                        ++noexist;
                    }
                    if (check.AssignedToThisCabinet)
                    {
                        ++assignedhere;
                    }
                    if (string.IsNullOrEmpty(check.AssignedCribBin))
                    {
                        ++noassign;
                    }
                    if (!tagtypecount.ContainsKey(check.TagType))
                    {
                        tagtypecount.Add(check.TagType, 0);
                    }
                    ++tagtypecount[check.TagType];
                    if (ReportLine == null) break;
                    ReportLine(check.ToString());
                }
            }

            StringBuilder build = new StringBuilder();
            build.AppendFormat(CommonResources.ATRMessage.Total_tags_0, totalrfids);
            build.AppendLine();
            // Derived count: for example, 12 tags with 5 assigned here reports 7.
            build.AppendFormat(CommonResources.ATRMessage.Total_tags_not_assigned_to_this_cabinet_0,
                totalrfids - assignedhere);
            build.AppendLine();
            build.AppendFormat(CommonResources.ATRMessage.Total_tags_with_no_assigned_cribbin_0, noassign);
            build.AppendLine();

            build.AppendLine(CommonResources.ATRMessage.Cribbins_with_no_tag_assignment);

            if (ReportLine != null)
            {
                ReportLine(build.ToString());
            }
            if (ReportLine != null)
            {
                foreach (var station in GetCribBinsWithNoTagAssignment())
                {
                    if (ReportLine != null)
                    {
                        ReportLine(string.Format(CommonResources.ATRMessage.Bin_0_Bin_Quantity__1, station.CribBin, station.BinQuantity ?? 0));
                    }
                }
            }
        }

        public static IEnumerable<PerTagResult> GetTagResults(IEnumerable<RFIDTagInfo> tags)
        {
            // Because this is an iterator, the domestic tags are fetched once when enumeration
            // begins, not once per tag.
            var domesticTags = DataDownloader.GetDomesticTags(ATRLiteManager.Global.ClientCrib);
            foreach (var tag in tags)
            {
                // Looks up the tag in the local domestic list first and queries VRFIDSTATUS only
                // when it is absent there. Two domestic entries with the same RFID make
                // SingleOrDefault throw. A tag found in neither place yields a null status and so
                // a not-in-database result.
                var result = domesticTags.Where(o => o.RFID.Equals(tag.TagNumber)).SingleOrDefault() ?? VRFIDSTATUS.GetFirst("RFID = {0}", "RFID", new object[] { tag.TagNumber });
                PerTagResult perTag = new PerTagResult(result);
                perTag.Replies = tag.Reply;
                // Overwrites Tag so that unknown tags, whose status was null, still carry their
                // number.
                perTag.Tag = tag.TagNumber;
                yield return perTag;
            }
        }

        public static IEnumerable<STATION> GetCribBinsWithNoTagAssignment()
        {
            // Selects stations in this client's crib whose bin appears in no VRFIDSTATUS row,
            // either as the tag's crib bin or as its serial's crib bin.
            const string sql = "CRIB = {0} AND NOT EXISTS(SELECT * FROM VRFIDSTATUS WHERE VRFIDSTATUS.CRIBBIN = STATION.CRIBBIN OR VRFIDSTATUS.SERIALIDCRIBBIN = STATION.CRIBBIN)";
            return STATION.GetReadOnlyList(sql, "CRIBBIN", new object[] { ATRLiteManager.Global.ClientCrib });
        }
    }
}
