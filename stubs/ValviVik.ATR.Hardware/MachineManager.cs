// Stands in for the ATR hardware layer's machine manager (ValviVik.ATR.Hardware.MachineManager): it holds one
// stand-in machine per crib, handed to it by the library's start, and vends, returns and adjusts with no device I/O.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Windows.Forms;
using log4net;
using ValviVik.ATR.MachineManagement;
using ValviVik.ATR.MachineManagement.Hardware;
using ValviVik.ATR.MachineManagement.MachineSpecificBL;

namespace ValviVik.ATR.Hardware
{
    public enum HardwareStatus { Black, Red, Yellow, Green, NoCompatibleMachines }

    public enum IssueMode { Normal }

    public class MachineManager : IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(MachineManager));

        public static MachineManager GlobalManager { get; } = new MachineManager();

        public static void OnLogEvent(object sender, string message)
        {
            Log.Info(message);
        }

        public class EventLogEventArgs : EventArgs
        {
            public string MsgFormat { get; set; }
            public int EventLogType { get; set; }
            public string Action { get; set; }
            public string Key { get; set; }
            public object[] MsgFormatParams { get; set; }
        }

        public List<IMachine> Machines { get; } = new List<IMachine>();

        /// <summary>The machine of the first crib added.</summary>
        public IMachine ClientMachine { get; private set; }

        public IssueMode IssueMode { get; }

        /// <summary>
        /// Builds a machine of the given type (a stand-in type with a constructor taking the crib) for the crib and adds it.
        /// </summary>
        public IMachine AddMachine(Type machineType, int crib)
        {
            IMachine machine = (IMachine)Activator.CreateInstance(machineType, crib);
            Machines.Add(machine);
            if (ClientMachine == null)
            {
                ClientMachine = machine;
            }
            ApplicationSettingsBase settings = GetCribSettings?.Invoke(crib);
            Log.InfoFormat("Crib {0}: {1} ({2}) at station address {3}", crib, machineType.Name, settings?["HardwareType"], GetStationAddress?.Invoke(crib));
            return machine;
        }

        /// <summary>Raised for what the machines report to the central event log.</summary>
        public event EventHandler<EventLogEventArgs> EventLog;

        /// <summary>Asks the user about a machine error; true when the user answered OK.</summary>
        public event Func<string, string, MessageBoxButtons, Exception, bool> MachineError;

        /// <summary>Supplies the settings of a crib's machine.</summary>
        public event Func<int, ApplicationSettingsBase> GetCribSettings;

        /// <summary>Supplies the station address of a crib's machine.</summary>
        public event Func<int, int> GetStationAddress;

        public IEnumerable<IRFIDMachine> GetRfidMachines()
        {
            return Machines.OfType<IRFIDMachine>().ToList();
        }

        public IEnumerable<IHandleDomesticTags> GetDomesticTagHandlers()
        {
            return Machines.OfType<IHandleDomesticTags>().ToList();
        }

        public bool HaveRFIDMachine()
        {
            return Machines.Any(m => m is IRFIDMachine);
        }

        public bool HavePassiveIssueMachine()
        {
            return Machines.Any(m => m is IPassiveIssue);
        }

        // No stand-in machine is connected through a port.
        public bool HavePort()
        {
            return false;
        }

        public bool HaveDualPort()
        {
            return false;
        }

        public bool HaveMachineInterfaceType(Type interfaceType)
        {
            return Machines.Any(m => interfaceType.IsInstanceOfType(m));
        }

        public bool HaveMachineInterfaceType(string interfaceName)
        {
            return Machines.Any(m => m.GetType().GetInterface(interfaceName) != null);
        }

        public bool Issue(string cribBin, int quantity, int binQuantity)
        {
            return HasMachine(cribBin);
        }

        public bool Return(string cribBin, int quantity)
        {
            return HasMachine(cribBin);
        }

        public bool Adjust(string cribBin, int newBinQuantity)
        {
            return HasMachine(cribBin);
        }

        private bool HasMachine(string cribBin)
        {
            if (MachineOf(cribBin) != null)
                return true;
            MachineError?.Invoke(string.Format("No machine serves bin {0}", cribBin), "", MessageBoxButtons.OK, null);
            return false;
        }

        public HardwareStatus QueryStatus(string cribBin)
        {
            IMachine machine = MachineOf(cribBin);
            return machine == null ? HardwareStatus.NoCompatibleMachines : machine.HardwareInterface.QueryStatus(cribBin);
        }

        /// <summary>A locker's crib asks how many were taken; a vending machine vends a package at a time.</summary>
        public bool AskForIssueQuantity(string cribBin)
        {
            return MachineOf(cribBin) is Locker;
        }

        public bool CribIsTakeAfterIssue(string cribBin)
        {
            return MachineOf(cribBin) is Locker;
        }

        public void Redo(string cribBin)
        {
            EventLog?.Invoke(this, new EventLogEventArgs { MsgFormat = "Re-opening {0}", Action = "REDO", Key = cribBin, MsgFormatParams = new object[] { cribBin } });
        }

        public void Dispose()
        {
            Machines.Clear();
            ClientMachine = null;
        }

        private IMachine MachineOf(string cribBin)
        {
            int crib = cribBin.CribOf();
            return Machines.FirstOrDefault(m => m.Crib == crib);
        }
    }
}
