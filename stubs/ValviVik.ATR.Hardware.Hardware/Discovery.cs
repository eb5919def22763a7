// Stands in for the discovery interface of RFID machines (ValviVik.ATR.Hardware.Hardware): a machine that reports the
// tags it finds together with their user data.
using System;
using System.Collections.Generic;

namespace ValviVik.ATR.Hardware.Hardware
{
    public class DiscoveryEventArgs : EventArgs
    {
        public IEnumerable<RFIDTagInfo> Tags { get; set; }
    }

    public interface IRFIDDiscover
    {
        event EventHandler<DiscoveryEventArgs> DiscoveryReport;
        void StartDiscovery();
    }
}
