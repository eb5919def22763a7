// Stands in for CribMaster's global settings cache (ValviVik.CribMaster.Data.Util.GlobalSettingsCache): the
// central GLOBALSETTINGS table ("Base" store), one row per section and key, read through a cache (per database).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Configuration;
using Csla.WORMapper;

namespace ValviVik.CribMaster.Data.Util
{
    public class GlobalSettings : WORMapperBusinessBase<GlobalSettings>
    {
        [Key]
        public int Id { get; set; }
        public string Section { get; set; }
        public string SettingKey { get; set; }
        public string SettingValue { get; set; }
    }

    public static class GlobalSettingsCache
    {
        public class SettingsCache
        {
            private readonly Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            internal bool TryGet(string section, string key, out string value)
            {
                ConnectionStringSettings store = ConfigurationManager.ConnectionStrings["Base"];
                string name = (store == null ? string.Empty : store.ConnectionString) + "|" + section + "/" + key;
                lock (_values)
                {
                    if (_values.TryGetValue(name, out value)) return true;
                }
                // the settings are the first thing a session reads from the server: make its views ready
                CentralSchema.Ensure();
                GlobalSettings row = GlobalSettings.GetFirst("SECTION = {0} AND SETTINGKEY = {1}", "", section, key);
                if (row == null) return false;
                value = row.SettingValue;
                lock (_values)
                {
                    _values[name] = value;
                }
                return true;
            }

            public void ClearCache()
            {
                lock (_values)
                {
                    _values.Clear();
                }
            }
        }

        private static readonly SettingsCache _base = new SettingsCache();

        public static SettingsCache Base
        {
            get { return _base; }
        }

        public static T Get<T>(string section, string key, T defaultValue)
        {
            string value;
            if (!_base.TryGet(section, key, out value) || value == null) return defaultValue;
            if (typeof(T) == typeof(bool))
            {
                int number;
                if (int.TryParse(value, out number)) return (T)(object)(number != 0);
            }
            return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value);
        }

        public static bool EnableSiteFiltering
        {
            get { return Get("Options", "EnableSiteFiltering", false); }
        }

        public static bool CribSecurity
        {
            get { return Get("Options", "CribSecurity", false); }
        }
    }
}
