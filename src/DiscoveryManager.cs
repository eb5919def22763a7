/*
 * Runs an RFID discovery pass on the first machine that supports discovery. When its report
 * arrives, each tag's encoded user data becomes a part number and serial, the list is verified
 * against the client crib, and VerificationComplete is raised. DiscoveryProcessing then acts on
 * those results and raises ProcessingComplete. DrawerLabel and CreationOption are read when the
 * report is handled, so they must be set before discovery starts. The tags and results are kept in
 * fields between the two steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValviVik.ATR.Hardware;
using ValviVik.ATR.MachineManagement.Hardware;
using ValviVik.ATR.Hardware.Hardware;
using ValviVik.CribMaster.BOL.ATR;
using ValviVik.ATR.Data;

namespace ValviVik.ATR.BOL
{
    public class DiscoveryManager
    {
        public DiscoveryManager()
        {
            // The field initializer has already created _discovery, so it can be subscribed to
            // here; the handler does nothing.
            _discovery.VerificationEvent += new EventHandler<RFIDDiscovery.VerificationEventArgs>(_discovery_VerificationEvent);
        }

        private void _discovery_VerificationEvent(object sender, RFIDDiscovery.VerificationEventArgs e)
        {
        }

        public static bool ShouldPromptForDiscoveryMode()
        {
            // True only when a discovery-capable machine type is present and no local RFID row has
            // a LocalRfidNo yet.
            return
                MachineManager.GlobalManager.HaveMachineInterfaceType("IRFIDDiscover") &&
                Data.LocalRFID.Count("LocalRfidNo IS NOT NULL") == 0;
        }

        public void DiscoveryVerification()
        {
            Hardware.Hardware.IRFIDDiscover machine = MachineManager.GlobalManager.Machines.Where(
                    o => o is Hardware.Hardware.IRFIDDiscover).FirstOrDefault() as Hardware.Hardware.IRFIDDiscover;

            if (machine != null)
            {
                machine.DiscoveryReport += new EventHandler<DiscoveryEventArgs>(machine_DiscoveryReportVerification);
                machine.StartDiscovery();
            }
        }

        public void DiscoveryProcessing()
        {
            // Returns without raising ProcessingComplete if no discovery report has been handled
            // yet.
            if (_rawTagData == null || _verificationResults == null)
                return;

            try
            {
                _discovery.ProcessTagList(_verificationResults);
            }
            catch (Exception ex) // Just catch whatever errors we can...
            {
                ATRLiteManager.Global.OnErrorMessage(ex.Message, ex);
            }
            finally
            {
                // Runs whether or not processing threw, so listeners learn that the pass ended
                // even after an error.
                OnProcessingComplete();
            }
        }

        private List<RFIDTagInfo> _rawTagData;

        private List<RFIDDiscovery.VerificationEventArgs> _verificationResults;

        #region Discovery Events

        public event EventHandler<DiscoveryVerificationComplete> ProcessingComplete;

        private void OnProcessingComplete()
        {
            if (ProcessingComplete != null)
                ProcessingComplete(this, new DiscoveryVerificationComplete(() => _verificationResults)); 
        }

        public event EventHandler<DiscoveryVerificationComplete> VerificationComplete;

        public class DiscoveryVerificationComplete : EventArgs
        {
            public DiscoveryVerificationComplete(Func<IEnumerable<RFIDDiscovery.VerificationEventArgs>> func)
            {
                GetResults = func;
            }

            public Func<IEnumerable<RFIDDiscovery.VerificationEventArgs>> GetResults { get; private set; }
        }

        #endregion

        #region Events

        void machine_DiscoveryReportVerification(object sender, Hardware.Hardware.DiscoveryEventArgs e)
        {
            var machine = sender as Hardware.Hardware.IRFIDDiscover;

            if (machine != null)
            {
                // Unsubscribes at once so each DiscoveryVerification call handles one report; a
                // new delegate for the same method and target removes the earlier one.
                machine.DiscoveryReport -= new EventHandler<Hardware.Hardware.DiscoveryEventArgs>(machine_DiscoveryReportVerification);

                _rawTagData = new List<RFIDTagInfo>(e.Tags);

                var separator = new char[] { TagData.EncodingSeparator, '\0' };

                // Tags whose user data splits into nothing are dropped. The first token is the
                // part number, the second is the serial, and any further tokens are ignored. A
                // part, a separator, a serial and trailing NULs give that part and serial, while
                // data of only NULs gives no tag.
                var infolist = from o in _rawTagData
                               let userData = o.UserData.Split(separator, StringSplitOptions.RemoveEmptyEntries)
                               where userData.Length > 0
                               let partNumber = userData[0]
                               let serialNumber = userData.Length > 1 ? userData[1] : string.Empty
                               select new RFIDDiscovery.TagInfo { EPC = o.TagNumber, PartNumber = partNumber, SerialId = serialNumber };

                _verificationResults = new List<RFIDDiscovery.VerificationEventArgs>(_discovery.VerifyTagList(infolist, ATRLiteManager.Global.ClientCrib, DrawerLabel, CreationOption));

                DiscoveryVerificationComplete args = new DiscoveryVerificationComplete(() => _verificationResults);
                if (VerificationComplete != null)
                    VerificationComplete(this, args);
            }
        }

        #endregion

        #region Properties

        public string DrawerLabel { get; set; }
        public RFIDDiscovery.BinCreationOption CreationOption { get; set; }

        #endregion

        private RFIDDiscovery _discovery = new RFIDDiscovery();
    }
}
