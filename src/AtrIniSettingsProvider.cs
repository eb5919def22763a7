/*
 * Keeps station settings in a key = value text file named ATR.ini beside the executable, and also
 * forwards every read and write to an ATRSettingsProvider held in _dbProvider. Each read parses
 * the whole file into a case-insensitive dictionary plus a list of comment lines, maps the numeric
 * settings key through the MyCribs list, and builds key names without the assembly prefix. Each
 * write parses the file again, updates the dictionary, rewrites the whole file with all comment
 * lines first and the settings after, then hands the same values to the database provider.
 * Defaults and key names come from the static helpers of ATRSettingsProvider.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace ValviVik.ATR.BOL
{
    public class AtrIniSettingsProvider : SettingsProvider
    {

        /// <summary>
        /// Rebuilt from the executable path on every access, so the file is always beside the
        /// running program regardless of the working directory.
        /// </summary>
        public static string IniFileName
        {
            get
            {
                var dir = Directory.GetParent(Application.ExecutablePath);
                return Path.Combine(dir.FullName, "ATR.ini");
            }
        }

        /// <summary>
        /// Assembly holding Properties.Settings; only its Timeout property is stored under the
        /// ScreenTimeout key.
        /// </summary>
        private static Assembly _defaultSettingsAssembly = typeof(Properties.Settings).Assembly;

        #region SettingsProvider Members
        
        public override string ApplicationName
        {
            get { return "ATR"; }
            set { ; }
        }

        public override string Name
        {
            get { return "ATR .ini Settings Provider"; }
        }

        internal static Dictionary<string,string> GetAllSettingsFromFile(ref List<string> comments)
        {
            // Keys ignore case, so lookups and ContainsKey in the callers ignore case as well.
            var settings = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
            ATRLiteManager.Logger.Info("Fetching Settings from INI file");
            // A missing file yields an empty dictionary, so every property reads its default.
            if (File.Exists(IniFileName))
            {
                var lines = File.ReadAllLines(IniFileName);
                foreach (var line in lines)
                {
                    // Every raw line of the file is written to the log.
                    ATRLiteManager.Logger.Info(line);
                    // Blank lines are neither settings nor comments, so a rewrite drops them.
                    if (!string.IsNullOrEmpty(line))
                    {
                        // Lines starting with / or with no = are kept as comments and are written
                        // back first on the next save.
                        if (line.StartsWith("/")
                            || !line.Contains('='))
                        {
                            //comment
                            comments.Add(line);
                        }
                        else
                        {
                            //setting
                            var parts = line.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                            // RemoveEmptyEntries means "Door=" yields one part and is kept as a
                            // comment, while "Url = a=b" keeps the full text after the first =,
                            // here "a=b"; a repeated key keeps its last value.
                            if (parts.Length >= 2)
                            {
                                //setting
                                settings[parts[0].Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
                            }
                            else
                            {
                                //not a valid setting line, add to comment list for later reserialization as comment
                                comments.Add(line);
                            }
                        }
                    }
                }
            }
            return settings;

        }

        /// <summary>
        /// Gets the index of the crib from the collection of strings, in case the crib list doesn't match up exactly mapping via simple ordinal
        /// We do this for actual codes that don't just map to a single crib (e.g. EZLoader carousel)
        /// </summary>
        /// <param name="crib"></param>
        /// <param name="rawFileSettings"></param>
        /// <returns></returns>
        private int GetCribIndex(int crib, Dictionary<string, string> rawFileSettings)
        {
            // The Contains test is case-sensitive while the equality test is not, so "mycribs"
            // matches only as the exact key.
            var key = rawFileSettings.Keys.Where(k => k.Contains("MyCribs") || string.Equals(k, "MyCribs", StringComparison.CurrentCultureIgnoreCase))
                .FirstOrDefault();

            if (!string.IsNullOrEmpty(key))
            {
                // The MyCribs value is parsed as a trimmed comma list, so "5, 7, 9" gives 5, 7 and
                // 9.
                var myCribs = ConvertToReturnCorrectPropertyType(rawFileSettings[key], typeof(StringCollection)) as StringCollection;
                if (myCribs != null)
                {
                    var index = myCribs.IndexOf(crib.ToString());
                    // Returns the 1-based position of the crib in MyCribs, so crib 7 maps to 2; a
                    // crib not in the list keeps its own number.
                    return index < 0 ? crib : index + 1;

                }
                else
                {
                    return crib;
                }
            }
            return crib;
        }

        public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context,
                                                    SettingsPropertyCollection collection)
        {
            
            //use db for general settings not related to the station today, first..
            _dbProvider.GetPropertyValues(context, collection);
            
            // The database provider's read runs before this line, including any RFID migration it
            // writes, while the values returned below come from the file alone.
            var settingsKey = context["SettingsKey"] as string;
            var key = -1;
            // A missing or non-numeric SettingsKey gives 0, which adds no suffix to the key names.
            int.TryParse(settingsKey, out key);

            var values = new SettingsPropertyValueCollection();
            Assembly appAsm = null;
            if (context.ContainsKey("SettingsAssembly"))
            {
                appAsm = context["SettingsAssembly"] as Assembly;
            }

            
            List<string> comments = new List<string>();
            var settings = GetAllSettingsFromFile(ref comments);

            // Key suffixes use the crib's MyCribs position, so the file holds Door_2 for crib 7
            // when MyCribs is 5, 7, 9.
            key = GetCribIndex(key, settings);



            foreach (SettingsProperty prop in collection)
            {
                var value = new SettingsPropertyValue(prop) { IsDirty = false };
                // The file keys have no assembly prefix, unlike database keys.
                var keyName = ATRSettingsProvider.CreateKeyName(appAsm, prop.Name, key, false);
                // The rename applies only with no crib suffix and only for the default settings
                // assembly, so other assemblies keep their own Timeout key.
                if (keyName.Equals("Timeout", StringComparison.InvariantCultureIgnoreCase) && 
                    appAsm.FullName.Equals(_defaultSettingsAssembly.FullName, StringComparison.InvariantCultureIgnoreCase))
                {
                    keyName = "ScreenTimeout";
                }
                object retVal = null;

                if (retVal == null)
                {
                    // The dictionary already ignores case; this scan returns the key as it appears
                    // in the file.
                    var foundKey = settings.Where(o => o.Key.Equals(keyName, StringComparison.CurrentCultureIgnoreCase))
                        .Select(o => o.Key).FirstOrDefault();
                    if (string.IsNullOrEmpty(foundKey))
                    {
                        retVal = ATRSettingsProvider.GetDefaultValue(prop);
                    }
                    else
                    {
                        // A non-numeric value for an int property makes int.Parse throw out of
                        // this read.
                        retVal = ConvertToReturnCorrectPropertyType(settings[foundKey], prop.PropertyType);
                    }
                }

                value.PropertyValue = retVal;

                values.Add(value);
            }

            return values;
        }

        /// <summary>
        /// Parses file text into int, string, bool, Font or StringCollection; any other property
        /// type, such as an enum or Color, comes back as null.
        /// </summary>
        private object ConvertToReturnCorrectPropertyType(string strValue, Type propertyType)
        {
            Type retType = propertyType;
            object retval = null;

            if (retType == typeof(int))
            {
                retval = int.Parse(strValue);
            }
            else if (retType == typeof(string))
            {
                retval = strValue;
            }
            else if (retType == typeof(bool))
            {
                var intVal = 0;
                var boolVal = false;
                // An integer reads as true only when it is 1; other text is tried as True or
                // False, and anything else gives null.
                if (int.TryParse(strValue, out intVal))
                {
                    retval = (intVal == 1) ? true : false;
                }
                else if (bool.TryParse(strValue, out boolVal))
                {
                    retval = boolVal;
                }
            }
            else if (retType == typeof(Font))
            {
                var strRep = strValue;

                if (!string.IsNullOrEmpty(strRep))
                {
                    var converter = System.ComponentModel.TypeDescriptor.GetConverter(typeof(Font));

                    // Exceptions from the Font converter are not caught here and leave this
                    // method.
                    Font retFont = converter.ConvertFromString(strRep) as Font;
                    if (retFont == null)
                    {
                        string[] parts = strRep.Split(',');
                        if (parts.Length > 1)
                        {
                            string fontName = parts[0];
                            float fontSize = 18;
                            // A failed size parse sets fontSize to 0, not 18.
                            float.TryParse(parts[1].Trim().Replace("pt", ""), out fontSize);
                            retFont = new Font(fontName, fontSize);
                        }
                    }

                    retval = retFont;
                }
            }
            else if (retType == typeof(StringCollection))
            {
                if (!string.IsNullOrEmpty(strValue))
                {
                    var stringCollection = new StringCollection();
                    // Empty entries are dropped and each item is trimmed, so "5, 7,,9" gives 5, 7
                    // and 9.
                    var strings = strValue.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var str in strings)
                    {
                        stringCollection.Add(str.Trim());
                    }
                    retval = stringCollection;
                }
            }

            return retval;
        }

        public override void SetPropertyValues(SettingsContext context,
                                                SettingsPropertyValueCollection collection)
        {
            var settingsKey = context["SettingsKey"] as string;
            var key = 0;
            // As in reads, a missing or non-numeric SettingsKey gives 0.
            int.TryParse(settingsKey, out key);

            Assembly appAsm = null;
            if (context.ContainsKey("SettingsAssembly"))
            {
                appAsm = context["SettingsAssembly"] as Assembly;
            }

            List<string> comments = new List<string>();
            var settings = GetAllSettingsFromFile(ref comments);

            // GetCribIndex returns 0 only when the key was already 0, so this guard keeps the same
            // mapping as in reads.
            var newKey = GetCribIndex(key, settings);
            if (newKey != 0)
            {
                key = newKey;
            }

            foreach (SettingsPropertyValue val in collection)
            {
                
                var keyName = ATRSettingsProvider.CreateKeyName(appAsm, val.Name, key, false);
                if (keyName.Equals("Timeout", StringComparison.InvariantCultureIgnoreCase) && 
                    appAsm.FullName.Equals(_defaultSettingsAssembly.FullName, StringComparison.InvariantCultureIgnoreCase))
                {
                    keyName = "ScreenTimeout";
                }

                // A missing key and a key with an empty value are both handled by the branch
                // below.
                var setting = settings.ContainsKey(keyName) ? settings[keyName] : null;
                
                var isSameAsDefault = ATRSettingsProvider.IsSameAsDefaultValue(val);
                // A missing or empty entry is only written when the new value differs from its
                // default, so defaults are never added to the file.
                if (string.IsNullOrEmpty(setting))
                {
                    if (!isSameAsDefault)
                    {
                        var stringVal = ConvertToSetValue(val.PropertyValue);

                        try
                        {
                            if (settings.ContainsKey(keyName))
                            {
                                settings[keyName] = stringVal;
                            }
                            else
                            {
                                settings.Add(keyName, stringVal);
                            }
                        }
                        catch
                        {
                            //seems sometimes just overwriting it still causes a dupPK type problem even though
                            //in theory the dictionary.Add should have thrown an exception...
                        }
                    }
                }
                else
                {

                    // An existing entry is updated even when the new value equals the default; it
                    // is not removed, unlike in the database provider.
                    var stringVal = ConvertToSetValue(val.PropertyValue);

                    // An unchanged string is not reassigned, though the whole file is still
                    // rewritten below.
                    if (!string.Equals(stringVal, setting))
                    {
                        settings[keyName] = stringVal;
                    }

                }
            }

            //write out changes
            var builder = new StringBuilder();
            // Every comment line is written before any setting, so comments that sat between
            // settings move to the top of the file.
            foreach (var comment in comments)
            {
                builder.AppendLine(comment);
            }

            foreach (var kvp in settings)
            {
                // Settings are written as key = value, which GetAllSettingsFromFile reads back
                // with the spaces trimmed.
                builder.AppendFormat("{0} = {1}", kvp.Key, kvp.Value);
                builder.AppendLine();
            }
            // Replaces the whole file with the rebuilt text.
            File.WriteAllText(IniFileName, builder.ToString());
            // The database write comes after the file write, so an exception while writing the
            // file skips it.
            _dbProvider.SetPropertyValues(context, collection);
        }

        /// <summary>
        /// Turns a value into file text; bool becomes True or False, which reads back through
        /// bool.TryParse.
        /// </summary>
        private string ConvertToSetValue(object theValue)
        {
            if (theValue == null)
            {
                return string.Empty;
            }

            var propType = theValue.GetType();
            if (propType == typeof(int))
            {
                return theValue.ToString();
            }
            else if (propType == typeof(string))
            {

                return (string)theValue;
            }
            else if (propType == typeof(bool))
            {
                return theValue.ToString();

            }
            else if (propType == typeof(Font))
            {
                var converter = System.ComponentModel.TypeDescriptor.GetConverter(typeof(Font));
                var font = (Font)theValue;
                // Font text comes from the same converter that parses it on read.
                return converter.ConvertToString(font);
            }
            else if (propType == typeof(StringCollection))
            {
                StringCollection strings = theValue as StringCollection;
                if (strings != null && strings.Count > 0)
                {
                    var build = new StringBuilder();
                    for (int i = 0; i < strings.Count; i++)
                    {
                        // Items are joined with commas and no spaces; reading back splits on
                        // commas and trims each item.
                        build = build.AppendFormat("{0},", strings[i]);
                    }
                    build = build.Remove(build.Length - 1, 1);
                    return build.ToString();
                }
            }

            return theValue.ToString();
        }
        #endregion


        /// <summary>
        /// Each ini provider instance has its own database provider, used for both reads and
        /// writes.
        /// </summary>
        ATRSettingsProvider _dbProvider = new ATRSettingsProvider();
    }
}
