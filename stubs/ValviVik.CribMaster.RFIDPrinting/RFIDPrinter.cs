// Stands in for CribMaster's RFID label printer (ValviVik.CribMaster.RFIDPrinting.RFIDPrinter): it makes new EPCs and
// "prints" tags by logging them; no printer I/O.
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;

namespace ValviVik.CribMaster.RFIDPrinting
{
    public static class RFIDPrinter
    {
        public enum RFIDDataType { Item, Station }

        /// <summary>New unique EPCs (96 bits, 24 hex digits) for tags to be printed.</summary>
        public static List<string> GetEPCs(int quantity)
        {
            return Enumerable.Range(0, quantity).Select(i => Guid.NewGuid().ToString("N").Substring(0, 24).ToUpperInvariant()).ToList();
        }

        public static void PrintTag(List<string> epcs, string item, string description, string printerName, RFIDDataType dataType,
                                    string reportName, int xOffset, int yOffset)
        {
            ILog log = LogManager.GetLogger(typeof(RFIDPrinter));
            foreach (string epc in epcs)
            {
                log.InfoFormat("Printing {0} tag {1} for {2} ({3}) on \"{4}\" with report \"{5}\" at {6},{7}",
                               dataType, epc, item, description, printerName, reportName, xOffset, yOffset);
            }
        }
    }
}
