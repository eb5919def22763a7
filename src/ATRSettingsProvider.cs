/*
 * Stores and loads application settings as LocalSettings records, one record per property, each
 * holding either an Int or a String value. Record keys are built by CreateKeyName from the
 * settings assembly name, the property name and the numeric SettingsKey taken from the context.
 * GetPropertyValues loads every record once, looks each property up case-insensitively and
 * converts the stored column back to the property type, or falls back to the property default.
 * SetPropertyValues writes the reverse way, deleting a record when the new value equals the
 * default. On reads, classes marked UsesRfidSettings get a one-time copy of their old
 * RFIDManagement_ keys, which is then recorded by a marker record.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text;
using Csla.WORMapper;
using ValviVik.ATR.Data;
using ValviVik.ATR.Hardware;
using ValviVik.CribMaster.Data.Util;
using System.Reflection;
using System.Collections.Specialized;
using ErikEJ.SqlCe;
using System.Drawing;
using System.ComponentModel;
using System.Collections;


namespace ValviVik.ATR.BOL
{
    /// <summary>
    /// The static helpers here (key naming, default values, default comparison) are also called by
    /// AtrIniSettingsProvider, so changing their output changes the key names and defaults in both
    /// stores.
    /// </summary>
    public class ATRSettingsProvider : SettingsProvider
    {
        #region SettingsProvider Members

        public override string Name
        {
            get { return "ATR Settings Provider"; }
        }

        public override void Initialize(string name, System.Collections.Specialized.NameValueCollection config)
        {
            base.Initialize(name, config);
        }

        public override string Description
        {
            get { return "This provider gets and sets settings in the local ATRLite.sdf compact database"; }
        }

        public override string ApplicationName
        {
            get { return "ATR"; }
            set { ; }
        }

        public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context,
                                                    SettingsPropertyCollection collection)
        {
            // A missing or non-numeric SettingsKey makes TryParse set key to 0, overwriting the -1
            // it starts with, and CreateKeyName then adds no suffix.
            var settingsKey = context["SettingsKey"] as string;
            var key = -1;
            int.TryParse(settingsKey, out key);

            var values = new SettingsPropertyValueCollection();
            Assembly appAsm = null;
            if (context.ContainsKey("SettingsAssembly"))
            {
                appAsm = context["SettingsAssembly"] as Assembly;
            }

            //convert app settings to local (one-time upgrade)
            var allSets = LocalSettings.GetAll();
            // The settings class type decides whether the RFID migration below runs for this call.
            Type type = null;
            if (context.ContainsKey("SettingsClassType"))
            {
                type = context["SettingsClassType"] as Type;
            }
            
            var run = false;
            string noRfidKey = string.Empty;
            if (type != null)
            {
                // The marker key is kept per settings assembly, for example RfidConverted_ATR, so
                // each assembly migrates once.
                noRfidKey = String.Format("{0}_{1}", NoRfidKey, type.Assembly.GetName().Name);
                // This match is case-sensitive, unlike the key lookups below, so the marker must
                // be saved with exactly this casing to be found again.
                run = !allSets.Any(l => l.KeyName.Equals(noRfidKey)) && ShouldTestForRfidManagementSettings(type);
            }


            foreach (SettingsProperty prop in collection)
            {
                var value = new SettingsPropertyValue(prop) { IsDirty = false };
                // The key uses the assembly prefix; for example assembly ATR, property Door and
                // key 2 give ATR_Door_2, and key 0 gives ATR_Door.
                var keyName = CreateKeyName(appAsm, prop.Name, key, true);
                object retVal = null;

                //if it requires rfid settings, do the upgrade on it
                if (run)
                {
                    // A null result means no old record was found, or it converted to null, and
                    // the normal lookup below still runs.
                    retVal = ConvertRfidManagementSetting(appAsm, key, prop, allSets);
                }

                if (retVal == null)
                {
                    // Matching ignores case and takes the first record found, so records differing
                    // only in case resolve to whichever GetAll returned first.
                    var setting = allSets.Where(o => o.KeyName.Equals(keyName, StringComparison.CurrentCultureIgnoreCase)).FirstOrDefault();
                    if (setting == null)
                    {
                        // A property without a stored record gets its declared default, so a
                        // record only has to exist for non-default values.
                        retVal = GetDefaultValue(prop);
                    }
                    else
                    {
                        retVal = ConvertToReturnCorrectPropertyType(setting, prop.PropertyType);
                    }
                }

                value.PropertyValue = retVal;

                values.Add(value);
            }

            // The marker is saved after the loop so every property in this call could migrate
            // first; later calls see the marker and skip the migration.
            if (run && !string.IsNullOrEmpty(noRfidKey))
            {
                var s = LocalSettings.Create();
                s.KeyName = noRfidKey;
                s.Save();
            }

            return values;
        }

        /// <summary>
        /// Builds a typed default from the property's DefaultValue string; ArrayList properties and
        /// any default that fails conversion come back as null.
        /// </summary>
        internal static object GetDefaultValue(SettingsProperty prop)
        {
            object defaultValue = null;

            if (prop.PropertyType == typeof(System.Collections.ArrayList))
            {
                //do nothing
            }
            else if (prop.Name == "EnableDebugLogging")
            {
                //handle debug logging differently
                //this will pull the value of it from the log file options
                return Properties.Settings.ReadLogFileOptions();
            }
            else if (prop.PropertyType == typeof(Font))
            {
                // A Font default is expected as name followed by size, for example "Arial, 12pt",
                // which parses to Arial at 12 points.
                var defaultVal = prop.DefaultValue as string;
                if (!string.IsNullOrEmpty(defaultVal))
                {
                    Font defaultFont = null;


                    string[] parts = defaultVal.Split(',');
                    if (parts.Length > 1)
                    {
                        string fontName = parts[0];
                        // The size is read invariantly after removing "pt"; an unparseable size or
                        // a size of 0 becomes 18.
                        float fontSize = 18;
                        if (!float.TryParse(parts[1].Trim().Replace("pt", ""), System.Globalization.NumberStyles.Any,
                                           System.Globalization.CultureInfo.InvariantCulture, out fontSize)
                            || fontSize == 0)
                        {
                            fontSize = 18;
                        }

                        defaultFont = new Font(fontName, fontSize);
                        defaultValue = defaultFont;
                    }
                }
            }
            else if (prop.PropertyType.Equals(typeof(Color)))
            {
                // The default string is taken as a known color name, so "Red" gives Color.Red.
                defaultValue = Color.FromName(prop.DefaultValue.ToString());
            }
            else
            {
                try
                {
                    // Convert.ChangeType parses the default string for simple types such as int or
                    // bool; any exception here gives a null default.
                    defaultValue = Convert.ChangeType(prop.DefaultValue, prop.PropertyType);
                }
                catch
                {
                    // default value is invalid, just return null
                }
            }

            return defaultValue;
        }

        /// <summary>
        /// Keys are built the same way as in GetPropertyValues, so a value written here is read
        /// back from the same record.
        /// </summary>
        public override void SetPropertyValues(SettingsContext context,
                                                SettingsPropertyValueCollection collection)
        {
            var settingsKey = context["SettingsKey"] as string;
            var key = 0;
            int.TryParse(settingsKey, out key);

            Assembly appAsm = null;
            if (context.ContainsKey("SettingsAssembly"))
            {
                appAsm = context["SettingsAssembly"] as Assembly;
            }

            // All records are loaded once and matched in memory for every property in the
            // collection.
            var allSets = LocalSettings.GetAll();


            foreach (SettingsPropertyValue val in collection)
            {
                var keyName = CreateKeyName(appAsm, val.Name, key, true);

                var setting = allSets.Where(o => o.KeyName.Equals(keyName, StringComparison.CurrentCultureIgnoreCase))
                    .FirstOrDefault();
                // Defaults are not stored: a value equal to its default removes any existing
                // record instead, and reads then fall back to the default.
                var isSameAsDefault = IsSameAsDefaultValue(val);
                if (isSameAsDefault)
                {
                    ////if value is the same as the default value, then just remove our setting custom setting values
                    if (setting != null)
                    {
                        // The refreshed instance returned by Refresh is the one deleted and saved,
                        // not the copy loaded by GetAll.
                        setting = setting.Refresh();
                        setting.Delete();
                        setting.Save();
                    }
                }
                else
                {
                    //set default is false or value was not the default
                    if (setting == null)
                    {
                        // A new record is only created for a non-default value with no existing
                        // record.
                        setting = LocalSettings.Create();
                        setting.KeyName = keyName;
                    }
                    else
                    {
                        setting = setting.Refresh();
                    }

                    // Only the Int or String column matching the value type is written; the other
                    // column keeps whatever the record already held.
                    setting = ConvertToSetValue(setting, val.PropertyValue);

                    // Save returns the instance to keep using, so the result replaces the local
                    // reference.
                    setting = setting.Save();
                }

            }
        }

        /// <summary>
        /// A crib key of 0 means no crib suffix; any other value, including negatives, is appended
        /// as text.
        /// </summary>
        internal static string CreateKeyName(Assembly assembly, string propertyName, int cribKey, bool includeAssembly)
        {
            if (cribKey == 0)
            {
                return CreateKeyName(assembly, propertyName, string.Empty, includeAssembly);
            }
            else
            {
                return CreateKeyName(assembly, propertyName, cribKey.ToString(), includeAssembly);
            }
        }

        internal static string CreateKeyName(Assembly assembly, string propertyName, string settingsKey, bool includeAssembly)
        {
            return CreateKeyName(assembly.GetName().Name, propertyName, settingsKey, includeAssembly);
        }

        /// <summary>
        /// With includeAssembly false the prefix is dropped, so Door with key 2 gives Door_2, the
        /// form the ini provider uses.
        /// </summary>
        internal static string CreateKeyName(string assemblyName, string propertyName, string settingsKey, bool includeAssembly)
        {
            var keyBuilder = new StringBuilder();

            if (includeAssembly)
            {
                keyBuilder.AppendFormat("{0}_", assemblyName);
            }

            keyBuilder.Append(propertyName);
            if (!string.IsNullOrEmpty(settingsKey))
            {
                keyBuilder.AppendFormat("_{0}", settingsKey);
            }

            return keyBuilder.ToString();
        }

        /// <summary>
        /// Serializes a value into the record: int, bool (as 1 or 0) and enums go to Int; string,
        /// Font, StringCollection, Color, byte, short and double go to String; any other type
        /// leaves the record unchanged.
        /// </summary>
        private LocalSettings ConvertToSetValue(LocalSettings setting, object theValue)
        {
            // A null value clears both columns so that neither an old number nor old text is read
            // back.
            if (theValue == null)
            {
                setting.Int = null;
                setting.String = string.Empty;
                return setting;
            }

            var propType = theValue.GetType();
            if (propType == typeof(int))
            {
                setting.Int = (int)theValue;
            }
            else if (propType == typeof(string))
            {
                setting.String = (string)theValue;
            }
            else if (propType == typeof(bool))
            {
                setting.Int = ((bool)theValue) ? 1 : 0;

            }
            else if (propType == typeof(Font))
            {
                // The Font type converter produces the string that
                // ConvertToReturnCorrectPropertyType later parses with the same converter.
                var converter = TypeDescriptor.GetConverter(typeof(Font));
                var font = (Font)theValue;
                setting.String = converter.ConvertToString(font);
            }
            else if (propType == typeof(StringCollection))
            {
                StringCollection strings = theValue as StringCollection;
                // An empty collection is stored as an empty string, which reads back as null.
                setting.String = string.Empty;
                if (strings != null && strings.Count > 0)
                {
                    var build = new StringBuilder();
                    for (int i = 0; i < strings.Count; i++)
                    {
                        // Items are joined with commas and read back by splitting on commas, so
                        // ["a","b"] becomes "a,b" and round-trips only items without commas.
                        build = build.AppendFormat("{0},", strings[i]);
                    }
                    // Drops the trailing comma left by the loop.
                    build = build.Remove(build.Length - 1, 1);
                    setting.String = build.ToString();
                }
            }
            else if (propType.IsEnum)
            {
                setting.Int = Convert.ToInt32(theValue);
            }
            else if (propType == typeof(Color) || propType == typeof(byte) || propType == typeof(short) || propType == typeof(double))
            {
                // Invariant strings keep, for example, a double's decimal point fixed regardless
                // of the current culture, matching ConvertFromInvariantString on read.
                setting.String = TypeDescriptor.GetConverter(propType).ConvertToInvariantString(theValue);
            }

            return setting;
        }

        /// <summary>
        /// Process-wide flag that stays true once set until something assigns RequireRestart false.
        /// </summary>
        private static bool _requireRestart = false;

        public static bool RequireRestart
        {
            get { return _requireRestart; }
            set { _requireRestart = value; }
        }

        /// <summary>
        /// Entries are upper case because CheckRequireRestart upper-cases the key before comparing.
        /// </summary>
        private static string[] _requireRestartList =
            {"BAUDRATE", "COMPORT", "CRIBCOMPORT", "TAGREADER", "IPADDRESS", "DOORLOCKPORT", "DOORSWITCHPORT",
             "FONT","STATION","HOGSCREEN","LIGHTCONTROL","WEBSERVICEURL",
             "DOORCLOSEDALARM","DOOROPENALARMDELAY","DOOROPENALARMDURATION",
             "DOOROPENALARMINTERVAL","MULTISTOREISSUEDOORPOPUP","ALTDESC","ALTLANG",
             "ENABLEDEBUGLOGGING", "DOOR", "TIMEOUT", "BARCODEDELAY", "LOCKERLIGHTSON",
             "CAROUSELLIGHTSON", "AUTOLOGOUT", "ALLOWEXIT", "ALLOWENTRY", "DUALPORT", "DAILYCALIBRATIONTIME", "MULTIISSUEMODE"};

        /// <summary>
        /// Substring matching on the upper-cased key: ATR_ComPort_2 becomes ATR_COMPORT_2, which
        /// contains COMPORT and sets the flag; any key containing DOOR also matches.
        /// </summary>
        public static void CheckRequireRestart(string keyName)
        {
            if (!string.IsNullOrEmpty(keyName))
            {
                var kn = keyName.ToUpper();
                if (_requireRestartList.Any(q => kn.Contains(q.ToString())))
                {
                    _requireRestart = true;
                }
            }
        }

        /// <summary>
        /// Reverses ConvertToSetValue: each supported type reads its column and any unsupported
        /// type returns null.
        /// </summary>
        internal static object ConvertToReturnCorrectPropertyType(ISettingsValue setting, Type propertyType)
        {
            Type retType = propertyType;
            object retval = null;

            if (retType == typeof(int))
            {
                if (setting.Int != null)
                {
                    retval = setting.Int.Value;
                }
            }
            else if (retType == typeof(string))
            {
                retval = setting.String;
            }
            else if (retType == typeof(bool))
            {
                // A null Int or any value other than 1 reads as false.
                retval = (setting.Int == 1) ? true : false;
            }
            else if (retType == typeof(Font))
            {
                var strRep = setting.String;

                if (!string.IsNullOrEmpty(strRep))
                {
                    var converter = TypeDescriptor.GetConverter(typeof(Font));

                    Font retFont = null;

                    try
                    {
                        // The converter's exceptions are swallowed so a bad string can still try
                        // the manual name and size parse below.
                        retFont = converter.ConvertFromString(strRep) as Font;
                    }
                    catch
                    {
                        //ignore this, default type converter behavior
                    }

                    if (retFont == null)
                    {
                        string[] parts = strRep.Split(',');
                        if (parts.Length > 1)
                        {
                            string fontName = parts[0];
                            float fontSize = 18;
                            // This parse uses the current culture, and a failed parse sets
                            // fontSize to 0 rather than keeping 18; if Font then throws, retFont
                            // stays null.
                            float.TryParse(parts[1].Trim().Replace("pt", ""), out fontSize);
                            try
                            {
                                retFont = new Font(fontName, fontSize);
                            }
                            catch
                            {
                                //ignore this, default type converter behavior
                            }
                        }
                    }

                    retval = retFont;
                }
            }
            else if (retType == typeof(StringCollection))
            {
                if (!string.IsNullOrEmpty(setting.String))
                {
                    var stringCollection = new StringCollection();
                    // Items are not trimmed and empty entries are kept, so "a,,b" gives three
                    // items with an empty middle one.
                    var strings = setting.String.Split(new char[] { ',' });
                    stringCollection.AddRange(strings);
                    retval = stringCollection;
                }
            }
            else if (retType.IsEnum)
            {
                if (setting.Int != null)
                {
                    // Enum.ToObject accepts any stored integer, including one with no named
                    // member.
                    retval = Enum.ToObject(retType, setting.Int.Value);
                }
            }
            else if (retType == typeof(Color) || retType == typeof(byte) || retType == typeof(short) || retType == typeof(double))
            {
                if (!string.IsNullOrEmpty(setting.String))
                {
                    // Parsing is invariant to match the write side; an unparseable string throws
                    // out of this method.
                    retval = TypeDescriptor.GetConverter(retType).ConvertFromInvariantString(setting.String);
                }
            }

            return retval;
        }

        /// <summary>
        /// Compares the current value with the default GetDefaultValue builds, which decides
        /// whether SetPropertyValues deletes or writes a record.
        /// </summary>
        internal static bool IsSameAsDefaultValue(SettingsPropertyValue value)
        {
            return IsSameValue(value.Property.PropertyType, value.PropertyValue, GetDefaultValue(value.Property));
        }

        internal static bool IsSameValue(Type propType, object propValue, object defaultVal)
        {
            // Two nulls are equal and one null is never equal to a value, so the casts below never
            // see null.
            if (defaultVal == null && propValue == null)
            {
                return true;
            }

            if (defaultVal == null && propValue != null)
            {
                return false;
            }

            if (defaultVal != null && propValue == null)
            {
                return false;
            }

            if (propType == typeof(bool))
            {
                bool defaultBool = (bool)defaultVal;
                bool propBool = (bool)propValue;
                return (defaultBool == propBool);
            }
            else if (propType == typeof(int) ||
                propType == typeof(byte) ||
                propType == typeof(Int16))
            {
                // int, byte and Int16 are compared as int, so a byte 5 equals an int default 5.
                int defaultInt = Convert.ToInt32(defaultVal);
                int propInt = Convert.ToInt32(propValue);
                return (defaultInt == propInt);
            }
            else
            {
                // All other types compare by ToString ignoring case, so a Font or Color matches
                // when their text forms match.
                string defaultValStr = defaultVal.ToString();
                string propValStr = propValue.ToString();
                return defaultValStr.Equals(propValStr, StringComparison.CurrentCultureIgnoreCase);
            }
        }

        internal static bool ShouldTestForRfidManagementSettings(Type t)
        {
            // Passing true includes attributes declared on base classes.
            foreach (var attr in t.GetCustomAttributes(true))
            {
                if (attr is UsesRfidSettings)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Prefix for the per-assembly marker record written once the RFID migration has run.
        /// </summary>
        internal static readonly string NoRfidKey = "RfidConverted";

        /// <summary>
        /// Reads a value from the old RFIDManagement_ key and copies it into the new assembly and
        /// crib key, returning the value so the caller uses it.
        /// </summary>
        private object ConvertRfidManagementSetting(Assembly assembly, int cribKey, SettingsProperty prop, IEnumerable<LocalSettings> localSettings)
        {
            var name = prop.Name;
            if (name.Equals("TAGREADER", StringComparison.CurrentCultureIgnoreCase))
            {
                // The old store named this setting READER, so TAGREADER looks up
                // RFIDManagement_READER.
                name = "READER";
            }

            // Old keys carry no crib suffix, so every crib copies from the same old record.
            var oldKeyName = CreateKeyName("RFIDManagement", name, string.Empty, true);
            var setting = localSettings.Where(s => s.KeyName.Equals(oldKeyName, StringComparison.CurrentCultureIgnoreCase))
                .FirstOrDefault();


            object retVal = null;

            if (setting != null)
            {
                retVal = ConvertToReturnCorrectPropertyType(setting, prop.PropertyType);

                var newKeyName = CreateKeyName(assembly, prop.Name, cribKey, true);

                // The new key is read directly instead of from the loaded list, so an existing
                // record is overwritten rather than duplicated.
                var newSett = LocalSettings.Get(newKeyName);
                if (newSett == null)
                {
                    newSett = LocalSettings.Create();
                    newSett.KeyName = newKeyName;
                }

                // The old record is left in place; only the new key is written.
                newSett = ConvertToSetValue(newSett, retVal);
                newSett.Save();
            }

            return retVal;
        }

        #endregion
    }
}
