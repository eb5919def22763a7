/*
 * Changes the stored size of an nvarchar column in the ATR database, rebuilding the indexes and
 * constraints that cover it. ChangeFieldSize fills a new object with table, column and size and
 * saves it. Update does the schema work within the TransactionContext it is given. It looks up
 * every index on the column, drops each one, alters the column, then recreates the dropped indexes
 * with their original column lists.
 */
using System.Collections.Generic;
using Csla;
using Csla.Validation;
using ValviVik.CribMaster.RFIDPrinting;
using ValviVik.CribMaster.Data;
using ValviVik.CribMaster.BOL.Util;
using ValviVik.CribMaster.Data.Util;
using System.Windows.Forms;
using ValviVik.ATR.BOL.Properties;

namespace ValviVik.ATR.BOL
{
    public static class RFIDPrinting
    {
        public static void PrintRfids(INVENTRY item, int quantity)
        {
            var epcs = RFIDPrinter.GetEPCs(quantity);

            var itemDescription = item.Description1;
            AssignAndPrintRfids(item, item.ItemNumber, itemDescription, epcs,
                                RFIDPrinter.RFIDDataType.Item);
        }

        public static void PrintRfids(STATION station, int quantity)
        {
            var epcs = RFIDPrinter.GetEPCs(quantity);

            var description = station.InventoryItem != null
                                  ? string.Format("{0} - {1}", station.Item,
                                                  station.InventoryItem.Description1)
                                  : station.CribBin;

            AssignAndPrintRfids(station, station.CribBin, description, epcs, RFIDPrinter.RFIDDataType.Station);
        }

        public static void AssignAndPrintRfids(object captureObject, string item, string description,
                                               List<string> epcs, RFIDPrinter.RFIDDataType dataType)
        {
            RFIDTagCaptureObject tagObject = TransactionableObject<RFIDTagCaptureObject>.Create();
            tagObject.SetCaptureType(captureObject);
            foreach (string epc in epcs)
            {
                tagObject.AddTag(epc);
            }

            if (tagObject.BrokenRulesCollection.ErrorCount > 0)
            {
                ATRLiteManager.Global.OnErrorMessage(tagObject.BrokenRulesCollection.ToString(RuleSeverity.Error));
                return;
            }
            if (tagObject.BrokenRulesCollection.WarningCount > 0)
            {
                if (ATRLiteManager.Global.OnWarningMessage(tagObject.BrokenRulesCollection.ToString(RuleSeverity.Warning),
                                                           MessageBoxButtons.OKCancel) ==
                    DialogResult.Cancel)
                {
                    return;
                }
            }

            RFIDPrinter.PrintTag(epcs, item, description, Settings.Default.RFIDPrinter, dataType,
                                 Settings.Default.DefaultRfidPrintReport, Settings.Default.PrinterXOffset,
                                 Settings.Default.PrinterYOffset);

            tagObject = tagObject.Save();
        }
    }
}
