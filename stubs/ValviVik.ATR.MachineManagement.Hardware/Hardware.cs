// Stands in for the RFID and device interfaces of the ATR machine-management layer
// (ValviVik.ATR.MachineManagement.Hardware): RFID machines, their tag reader and events, light bars, alarms.
using System;
using System.Collections.Generic;
using ValviVik.ATR.Hardware;
using ValviVik.ATR.MachineManagement.MachineSpecificBL;

namespace ValviVik.ATR.MachineManagement.Hardware
{
    public interface IHandleDomesticTags
    {
        void FlushDomestic();
        void AddToDomestic(string tag);
    }

    /// <summary>Marks a machine whose items out the workstation shows.</summary>
    public interface IShowCheckoutItems
    {
    }

    /// <summary>Marks a remote machine.</summary>
    public interface IRemote
    {
    }

    /// <summary>The tag harvester of an RFID machine.</summary>
    public interface ITagReader
    {
        bool ReaderOk { get; }
        void StartHarvesting();
        void StopHarvesting();
    }

    public class TagEventArgs : EventArgs
    {
        /// <summary>True when the tag was seen after the initial harvest.</summary>
        public bool Whoops { get; set; }
        public RFIDTagInfo NewTag { get; set; }
        /// <summary>Set by the handler: the machine forgets the tag so that it is reported again later.</summary>
        public bool ThrowAwayTag { get; set; }
    }

    public class RescanEventArgs : EventArgs
    {
        public IEnumerable<RFIDTagInfo> InactiveTags { get; set; }
    }

    public interface IRFIDMachine : IPassiveIssue
    {
        event EventHandler<TagEventArgs> TagAdded;
        bool AssignMode { get; set; }
        ITagReader TagReader { get; }
        /// <summary>Seconds a harvest takes.</summary>
        int Threshold { get; }
        bool InitialHarvestTaken { get; set; }
        void ClearCurrentTags();
        IEnumerable<RFIDTagInfo> GetCurrentTags();
    }

    public interface IRfidRescan
    {
        event EventHandler<RescanEventArgs> RescanResults;
    }

    public enum LightState { On }

    public interface ILightControl
    {
        void ControlLight(LightState state);
    }

    public interface ILightBar
    {
        void ConnectivityChanged(bool connected);
        void ItemsOut();
        void ItemsOutAndOutOfCalibration();
        void AllItemsIn();
        void UnusableReturned(bool unusable);
    }

    public interface IAlarm
    {
        void PulseAlarm(int milliseconds);
    }
}
