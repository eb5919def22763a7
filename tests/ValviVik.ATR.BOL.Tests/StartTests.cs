/*
 * Checks that starting the kiosk gives an initialized manager that is not downloading, a single
 * configured machine in crib 1, and the expected startup report text.
 */
using System.Linq;
using ValviVik.ATR.Hardware;
using Xunit;

namespace ValviVik.ATR.BOL.Tests
{
    public class StartTests
    {
        [Fact]
        public void InitializeBuildsTheConfiguredMachinesAndLetsSyncRun()
        {
            ATRLiteManager manager = Kiosk.Start();
            Assert.True(manager.Initialized);
            Assert.False(manager.CurrentlyDownloading);
            Assert.Equal(1, MachineManager.GlobalManager.ClientMachine.Crib);
            Assert.Single(MachineManager.GlobalManager.Machines);
            Assert.Equal("ATR Started, Crib 1, This is the initial report", Kiosk.StartupReport);
        }
    }
}
