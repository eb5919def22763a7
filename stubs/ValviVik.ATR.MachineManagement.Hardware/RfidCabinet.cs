// Stands in for an RFID cabinet of the ATR machine-management layer: its contents are a set of tags that the caller
// puts in and takes out, its reader harvests them at once. Loaded as "ValviVik.ATR.MachineManagement.Hardware.RfidCabinet, Stubs".
using System;
using System.Collections.Generic;
using System.Linq;
using ValviVik.ATR.Hardware;
using ValviVik.ATR.MachineManagement.MachineSpecificBL;

namespace ValviVik.ATR.MachineManagement.Hardware
{
    [FriendlyName("RFID cabinet")]
    public class RfidCabinet : IRFIDMachine, ITagReader, IHardwareInterface
    {
        private readonly HashSet<string> _inside = new HashSet<string>();
        private readonly Dictionary<string, RFIDTagInfo> _harvested = new Dictionary<string, RFIDTagInfo>();
        private readonly Dictionary<string, RFIDTagInfo> _takenOut = new Dictionary<string, RFIDTagInfo>();
        private readonly HashSet<string> _known = new HashSet<string>();
        private bool _harvesting;
        private bool _scanning;

        public RfidCabinet(int crib)
        {
            Crib = crib;
        }

        public event EventHandler<TagEventArgs> TagAdded;
        public event Action<IPassiveIssue, TimeSpan> Scan;
        public event Action<IPassiveIssue, IList<PassiveIssueObject>> EndIssue;

        public int Crib { get; private set; }

        // The crib type this machine gives its crib (value assumed).
        public int CribType
        {
            get { return 8; }
        }

        public IHardwareInterface HardwareInterface
        {
            get { return this; }
        }

        public ITagReader TagReader
        {
            get { return this; }
        }

        public bool ReaderOk
        {
            get { return true; }
        }

        public int Threshold
        {
            get { return 1; }
        }

        public bool AssignMode { get; set; }

        public bool InitialHarvestTaken { get; set; }

        public HardwareStatus QueryStatus(string cribBin)
        {
            return HardwareStatus.Green;
        }

        /// <summary>A tag is put into the cabinet; a harvesting reader reports it through TagAdded.</summary>
        public void PutIn(string tagNumber)
        {
            _inside.Add(tagNumber);
            if (_harvesting)
            {
                Harvest(tagNumber);
            }
        }

        /// <summary>A tag is taken out of the cabinet; the next scan (BeginIssue) reports it as gone out.</summary>
        public void TakeOut(string tagNumber)
        {
            RFIDTagInfo tag;
            _inside.Remove(tagNumber);
            _known.Remove(tagNumber);
            if (_harvested.TryGetValue(tagNumber, out tag))
            {
                _harvested.Remove(tagNumber);
                if (!tag.AddedSinceDoorClosed)
                {
                    tag.SeenSinceDoorClosed = false;
                    _takenOut[tagNumber] = tag;
                }
            }
        }

        public void StartHarvesting()
        {
            _harvesting = true;
            foreach (string tagNumber in _inside.Where(t => !_harvested.ContainsKey(t)).ToList())
            {
                Harvest(tagNumber);
            }
        }

        public void StopHarvesting()
        {
            _harvesting = false;
        }

        public void ClearCurrentTags()
        {
            _harvested.Clear();
            _takenOut.Clear();
        }

        /// <summary>The harvested tags; while scanning also the tags taken out since the door closed.</summary>
        public IEnumerable<RFIDTagInfo> GetCurrentTags()
        {
            return (_scanning ? _harvested.Values.Concat(_takenOut.Values) : _harvested.Values).ToList();
        }

        /// <summary>Scans the cabinet: raises Scan, then EndIssue with the tags gone out and come in since the last scan.</summary>
        public bool BeginIssue()
        {
            _scanning = true;
            if (Scan != null)
            {
                Scan(this, TimeSpan.Zero);
            }
            _scanning = false;
            List<PassiveIssueObject> changes = _takenOut.Keys.Select(t => new PassiveIssueObject { OtherId = t, Quantity = -1 })
                .Concat(_harvested.Values.Where(t => t.AddedSinceDoorClosed).Select(t => new PassiveIssueObject { OtherId = t.TagNumber, Quantity = 1 }))
                .ToList();
            _takenOut.Clear();
            foreach (RFIDTagInfo tag in _harvested.Values)
            {
                tag.AddedSinceDoorClosed = false;
            }
            if (EndIssue != null)
            {
                EndIssue(this, changes);
            }
            return true;
        }

        private void Harvest(string tagNumber)
        {
            RFIDTagInfo tag;
            if (_takenOut.TryGetValue(tagNumber, out tag))
            {
                // back before the scan: nothing changed
                _takenOut.Remove(tagNumber);
                tag.SeenSinceDoorClosed = true;
                _harvested[tagNumber] = tag;
                _known.Add(tagNumber);
                return;
            }
            // a tag the cabinet did not hold since the initial harvest is a "whoops"
            bool whoops = InitialHarvestTaken && !_known.Contains(tagNumber);
            tag = new RFIDTagInfo { TagNumber = tagNumber, UserData = string.Empty, Reply = 1, FirstSeen = DateTime.Now, SeenSinceDoorClosed = true, AddedSinceDoorClosed = whoops };
            _harvested[tagNumber] = tag;
            TagEventArgs e = new TagEventArgs { Whoops = whoops, NewTag = tag };
            if (TagAdded != null)
            {
                TagAdded(this, e);
            }
            if (e.ThrowAwayTag)
            {
                _harvested.Remove(tagNumber);
                return;
            }
            _known.Add(tagNumber);
            if (e.Whoops && TagAdded != null)
            {
                // the handler took the tag as returned
                tag.AddedSinceDoorClosed = false;
            }
        }
    }
}
