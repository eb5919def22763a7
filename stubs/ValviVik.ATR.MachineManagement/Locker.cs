// Stands in for a locker of the ATR machine-management layer: one crib whose doors open at once, where the employee
// takes the items after the issue and says how many (a take-after-issue crib); no device I/O.
// Loaded by its assembly-qualified name "ValviVik.ATR.MachineManagement.Locker, Stubs" (a crib's HardwareType).
namespace ValviVik.ATR.MachineManagement
{
    [FriendlyName("Locker")]
    public class Locker : VendingMachine
    {
        public Locker(int crib)
            : base(crib)
        {
        }
    }
}
