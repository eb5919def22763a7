// Stands in for the CribMaster server's RFID discovery (ValviVik.CribMaster.BOL.ATR): checks tags read in a drawer
// against the central items, serials and bins, then assigns them in the central RFID table.
using System;
using System.Collections.Generic;
using System.Linq;
using ValviVik.CribMaster.Data;

namespace ValviVik.CribMaster.BOL.ATR
{
    public class RFIDDiscovery
    {
        public enum BinCreationOption
        {
            UseExistingBins,
            CreateBins
        }

        public class TagInfo
        {
            public string EPC { get; set; }
            public string PartNumber { get; set; }
            public string SerialId { get; set; }
        }

        public class VerificationEventArgs : EventArgs
        {
            public TagInfo Tag { get; internal set; }
            public int Crib { get; internal set; }
            public string CribBin { get; internal set; }
            public bool IsValid { get; internal set; }
        }

        public event EventHandler<VerificationEventArgs> VerificationEvent;

        /// <summary>Checks each tag: its item (and serial) must exist, and a bin of the item in the crib must exist or be creatable.</summary>
        public IEnumerable<VerificationEventArgs> VerifyTagList(IEnumerable<TagInfo> tags, int crib, string drawerLabel, BinCreationOption option)
        {
            var results = new List<VerificationEventArgs>();
            foreach (TagInfo tag in tags)
            {
                var result = new VerificationEventArgs { Tag = tag, Crib = crib, IsValid = true };
                ItemSerial serial = string.IsNullOrEmpty(tag.SerialId) ? null : ItemSerial.Get(tag.SerialId);
                STATION bin = STATION.GetFirst("CRIB = {0} AND ITEM = {1}", "CRIBBIN", crib, tag.PartNumber);
                if (!INVENTRY.Exists(tag.PartNumber) || !string.IsNullOrEmpty(tag.SerialId)
                    && (serial == null || !string.Equals(serial.ItemNumber, tag.PartNumber, StringComparison.OrdinalIgnoreCase)))
                    result.IsValid = false;
                else if (bin != null)
                    result.CribBin = bin.CribBin;
                else if (option == BinCreationOption.CreateBins)
                    result.CribBin = string.Format("{0}-{1}-{2}", crib, drawerLabel, tag.PartNumber);
                else
                    result.IsValid = false;
                results.Add(result);
                if (VerificationEvent != null)
                    VerificationEvent(this, result);
            }
            return results;
        }

        /// <summary>Creates the bins asked for and assigns each valid tag to its serial, or to its bin (counting it in).</summary>
        public void ProcessTagList(List<VerificationEventArgs> results)
        {
            foreach (VerificationEventArgs result in results.Where(r => r.IsValid))
            {
                STATION bin = STATION.Get(result.CribBin);
                if (bin == null)
                {
                    bin = STATION.Create();
                    bin.CribBin = result.CribBin;
                    bin.Crib = result.Crib;
                    bin.Item = result.Tag.PartNumber;
                    bin.BinQuantity = 0;
                }
                RFID rfid = RFID.GetFirst("RFID = {0}", "", result.Tag.EPC) ?? RFID.Create();
                rfid.RFIDMember = result.Tag.EPC;
                rfid.ClearAssignment();
                rfid.Status = (short)RFIDStatus.RFIDAvailable;
                rfid.LastCrib = result.Crib;
                if (string.IsNullOrEmpty(result.Tag.SerialId))
                {
                    rfid.CribBin = bin.CribBin;
                    bin.BinQuantity = bin.BinQuantity.GetValueOrDefault() + 1;
                }
                else
                {
                    rfid.SerialID = result.Tag.SerialId;
                    ItemSerial serial = ItemSerial.Get(result.Tag.SerialId);
                    serial.CribBin = bin.CribBin;
                    serial.Save();
                }
                bin.Save();
                rfid.Save();
            }
        }
    }
}
