// Stands in for a vending machine of the ATR machine-management layer: one crib whose bins open at once; no device I/O.
// Loaded by its assembly-qualified name "ValviVik.ATR.MachineManagement.VendingMachine, Stubs" (a crib's HardwareType).
using ValviVik.ATR.Hardware;

namespace ValviVik.ATR.MachineManagement
{
    [FriendlyName("Vending machine")]
    public class VendingMachine : IMachine, IHardwareInterface
    {
        public VendingMachine(int crib)
        {
            Crib = crib;
        }

        public int Crib { get; private set; }

        // The crib type this machine gives its crib (value assumed).
        public int CribType
        {
            get { return 1; }
        }

        public IHardwareInterface HardwareInterface
        {
            get { return this; }
        }

        public HardwareStatus QueryStatus(string cribBin)
        {
            return HardwareStatus.Green;
        }
    }
}
