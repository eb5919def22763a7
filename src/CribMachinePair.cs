using System;
using System.ComponentModel;
using ValviVik.ATR.MachineManagement;

namespace ValviVik.ATR.BOL
{
    public class CribMachinePair
    {
        public event Action<CribMachinePair> CribValueChanged;

        private Int32 _crib;
        public Int32 Crib
        {
            get { return _crib; }
            set
            {
                if (_crib != value)
                {
                    _crib = value;
                    OnCribChanged();
                }
            }
        }

        public Int32 StationAddress { get; set; }

        private Type _machineType;
        private string _friendlyName;
        public Type MachineType
        {
            get { return _machineType; }
            set
            {
                _machineType = value;
                _friendlyName = GetFriendlyName();
            }
        }
        public string Name
        {
            get { return _friendlyName; }
        }

        private string GetFriendlyName()
        {
            if (_machineType != null)
            {
                object[] friends = _machineType.GetCustomAttributes(typeof(FriendlyNameAttribute), true);
                foreach (var friend in friends)
                {
                    FriendlyNameAttribute f = (FriendlyNameAttribute)friend;
                    return f.Name;
                }

                return _machineType.Name;
            }
            return String.Empty;
        }


        public static BindingList<CribMachinePair> GetListFromSettings()
        {
            BindingList<CribMachinePair> list = new BindingList<CribMachinePair>();
            System.Collections.Specialized.StringCollection scCribs = Properties.Settings.Default.MyCribs;
            if (scCribs == null)
            {
                ATRLiteManager.Logger.Warn("No cribs specified in settings");
                return list;
            }
            foreach (string x in scCribs)
            {
                ATRLiteManager.Logger.Info("Creating crib settings");
                Int32 crib = Int32.Parse(x);
                Properties.Settings s = (Properties.Settings)Properties.Settings.Default.GetCribSettings(crib, null);
                CribMachinePair c = new CribMachinePair();
                c.Crib = crib;
                if (!String.IsNullOrEmpty(s.HardwareType))
                    c.MachineType = Type.GetType(s.HardwareType);
                c.StationAddress = s.StationAddress;
                list.Add(c);
            }
            return list;
        }
        private void OnCribChanged()
        {
            if (CribValueChanged != null)
                CribValueChanged(this);
        }
    }
}
