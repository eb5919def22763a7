/*
 * Pairs a crib number with a station address and a machine type, and gives a display name for that
 * type. Changing Crib to a different value raises CribValueChanged. GetListFromSettings builds one
 * pair for each crib listed in the application settings, reading each crib's hardware type and
 * station address.
 */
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
                // Setting the same value again raises no event.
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
                // The name is computed once here, so Name stays null until MachineType has been
                // assigned.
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
                // Inherited attributes count too. The loop returns the first FriendlyNameAttribute
                // found, and the type's own Name is used only when there is none.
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


        /// <summary>
        /// With no MyCribs setting, it logs a warning and returns an empty list.
        /// </summary>
        public static BindingList<CribMachinePair> GetListFromSettings()
        {
            BindingList<CribMachinePair> list = new BindingList<CribMachinePair>();
            System.Collections.Specialized.StringCollection scCribs = Properties.Settings.Default.MyCribs;
            if (scCribs == null)
            {
                ATRLiteManager.Logger.Warn("No cribs specified in settings");
                return list;
            }
            foreach (string myCrib in scCribs)
            {
                ATRLiteManager.Logger.Info("Creating crib settings");
                // A non-numeric crib entry makes Int32.Parse throw, so no list is returned.
                Int32 crib = Int32.Parse(myCrib);
                Properties.Settings cribSettings = (Properties.Settings)Properties.Settings.Default.GetCribSettings(crib, null);
                CribMachinePair pair = new CribMachinePair();
                // The event has no subscribers yet, so this assignment notifies nobody.
                pair.Crib = crib;
                if (!String.IsNullOrEmpty(cribSettings.HardwareType))
                    pair.MachineType = Type.GetType(cribSettings.HardwareType);
                pair.StationAddress = cribSettings.StationAddress;
                list.Add(pair);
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
