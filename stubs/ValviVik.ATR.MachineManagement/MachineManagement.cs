// Stands in for the ATR machine-management layer (ValviVik.ATR.MachineManagement): the machine interface, its
// hardware interface, the crib/bin utilities and the friendly-name attribute of machine types.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using ValviVik.ATR.Hardware;

namespace ValviVik.ATR.MachineManagement
{
    public interface IMachine
    {
        int Crib { get; }
        int CribType { get; }
        IHardwareInterface HardwareInterface { get; }
    }

    /// <summary>The device behind a machine.</summary>
    public interface IHardwareInterface
    {
        HardwareStatus QueryStatus(string cribBin);
    }

    public static class Utilities
    {
        /// <summary>Decides which assemblies are skipped when looking for machine types.</summary>
        public static Func<string, bool> Skip { get; set; }

        /// <summary>The crib of a CribBin such as "12-3-4".</summary>
        public static int CribOf(this string cribBin)
        {
            return int.Parse(cribBin.Split('-')[0]);
        }

        public static IEnumerable<SettingChoice> GetAvailableComPorts()
        {
            return SerialPort.GetPortNames().Select(p => new SettingChoice { Value = p, ValueDisplay = p }).ToList();
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class FriendlyNameAttribute : Attribute
    {
        public FriendlyNameAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }
}
