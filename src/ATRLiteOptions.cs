/*
 * Routes the application's settings classes through one shared settings provider and records which
 * browsable options have changed. The Global instance picks the INI-file provider when the INI
 * file exists and ATRSettingsProvider otherwise. SyncSettings finds settings classes and registers
 * each one through AssignProvider, which binds the provider, reloads values and subscribes to
 * PropertyChanged. These include the BOL settings, per-crib settings, sync settings, and settings
 * types in machine and tag-reader assemblies. After registration, a change to a browsable property
 * writes an OptionChange keyed by option name and crib. Save, SaveToIni and SaveToOptionChange
 * then act on the whole registered list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using Data = ValviVik.ATR.Data;
using GlobalSettingsCache = ValviVik.CribMaster.Data.Util.GlobalSettingsCache;
using Hardware = ValviVik.ATR.Hardware;
using Properties = ValviVik.ATR.BOL.Properties;
using log4net.Appender;
using log4net;

namespace ValviVik.ATR.BOL
{
    /// <summary>
    /// Holds the registered settings objects and the provider they share. Most callers go through
    /// the static Global instance rather than creating their own.
    /// </summary>
    public class ATRLiteOptions
    {
        /// <summary>
        /// The name of the Settings class in ATRLite.exe
        /// </summary>		
        public const string SettingsAssemblyKeyName = "SettingsAssembly";
        public const string SettingsClassType = "SettingsClassType";
        /// <summary>
        /// Built during static initialization, so the INI-versus-ATRSettingsProvider choice in the
        /// constructor is made once, when the class is first used, and is not revisited if the INI
        /// file appears or disappears later.
        /// </summary>
        private static ATRLiteOptions _defaultInstance = new ATRLiteOptions();

        /// <summary>
        /// Global Singleton
        /// </summary>
        public static ATRLiteOptions Global
        {
            get
            {
                return _defaultInstance;
            }
        }

        /// <summary>
        /// Every settings object registered through AssignProvider, in registration order; the
        /// Contains checks keep each instance in it at most once.
        /// </summary>
        private List<ApplicationSettingsBase> _monitoredSettings = new List<ApplicationSettingsBase>();
        private SettingsProvider _provider;
        /// <summary>
        /// Stays null until the first GetSkippedAssemblyList call builds and caches it.
        /// </summary>
        private static List<string> _skipList = null;

        /// <summary>
        /// The provider chosen here is the one every later AssignProvider call binds to.
        /// </summary>
        public ATRLiteOptions()
        {
            /// if the ini file exists, load it up
            if (File.Exists(AtrIniSettingsProvider.IniFileName))
            {
                _provider = new AtrIniSettingsProvider();
            }
            else
            {
				_provider = new ATRSettingsProvider();
            }
        }

        public static void SyncSettings()
        {
            // Registration goes into the Global instance, so settings found here are what Global's
            // Save, Reload and SaveToOptionChange later act on.
            GetLoadedAssemblySettings();
        }

        public void Save()
        {
            // Each object saves through whatever provider was last assigned to it, normally the
            // shared one.
            foreach (ApplicationSettingsBase settings in _monitoredSettings)
            {
                settings.Save();
            }
        }

        public void SaveToIni()
        {
            AtrIniSettingsProvider provider = new AtrIniSettingsProvider();

            foreach (ApplicationSettingsBase settings in _monitoredSettings)
            {
                // An ApplicationSettingsBase loads its values lazily on first property access.
                // Reading one property here forces that load through the current provider before
                // the provider is replaced, so the Save below has values to write.
                if (settings.PropertyValues.Count == 0)
                {
                    SettingsProperty prop = settings.Properties.Cast<SettingsProperty>().FirstOrDefault();
                    if (prop != null)
                    {
                        object value = settings[prop.Name];
                    }
                }

                // Both the settings' provider collection and each property's own Provider are
                // switched, because a property's Provider decides where its value is saved.
                settings.Providers.Clear();
                settings.Providers.Add(provider);

                foreach (SettingsProperty prop in settings.Properties)
                {
                    prop.Provider = provider;
                }

                settings.Save();
            }

            // SaveToIni leaves the registered settings bound to the INI provider and raises the
            // shared restart flag.
            RequireRestart = true;
        }

        public void SaveToOptionChange()
        {
            foreach (ApplicationSettingsBase settings in _monitoredSettings)
            {
                // Only settings implementing ISettingsHelper can say which properties are
                // browsable and which crib type they belong to; all others are passed over.
                Hardware.ISettingsHelper optionsIface = settings as Hardware.ISettingsHelper;
                if (optionsIface != null)
                {
                    foreach (SettingsPropertyValue settingProperty in settings.PropertyValues)
                    {
                        if (optionsIface.IsBrowsable(settingProperty.Name))
                        {
                            // Only values that differ from their defaults produce an OptionChange
                            // row.
                            if (!ATRSettingsProvider.IsSameAsDefaultValue(settingProperty))
                            {
                                Data.OptionChange optionChange = Data.OptionChange.Create();
                                int? cribType = optionsIface.GetCribType();
                                optionChange.KeyName = GetKeyName(settingProperty.Name, cribType);

                                bool isDefault;
                                optionChange.Crib = GetCrib(settings, out isDefault);

                                try
                                {
                                    optionChange.Save();
                                }
                                catch (Exception ex)
                                {
                                    // A failed save is logged as a warning and the loop goes on
                                    // with the next property, so one bad row does not stop the
                                    // rest.
                                    ATRLiteManager.Logger.WarnFormat("Unable to save option change: {0} at \r\n{1}", ex.Message, ex.StackTrace);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Starts from the client's crib and overrides it when the settings' "SettingsKey" context
        /// entry parses as an integer. For example, "12" yields 12 with isDefault false, while
        /// "abc", an empty value or no entry yields ClientCrib with isDefault true.
        /// </summary>
        internal static int GetCrib(ApplicationSettingsBase settings, out bool isDefault)
        {
            int clientCrib = ATRLiteManager.Global.ClientCrib;
            if (settings.Context.ContainsKey("SettingsKey") && !string.IsNullOrEmpty(settings.Context["SettingsKey"].ToString()))
            {
                int cribKey;
                isDefault = !int.TryParse(settings.Context["SettingsKey"].ToString(), out cribKey);
                if (!isDefault)
                    clientCrib = cribKey;
            }
            else
            {
                isDefault = true;
            }

            Hardware.ISettingsHelper settingsHelper = settings as Hardware.ISettingsHelper;
            if (settingsHelper != null)
            {
                int? cribType = settingsHelper.GetCribType();
                if (cribType != null && !isDefault)
                {
                    return clientCrib;
                }
            }

            return clientCrib;
        }

        /// <summary>
        /// For example, option "Quantity" with crib type 3 becomes "Quantity:3", and with a null
        /// crib type stays "Quantity". Per-crib-type options therefore get distinct keys.
        /// </summary>
        internal static string GetKeyName(string optionName, int? cribType)
        {
            return cribType == null ? optionName : string.Format("{0}:{1}", optionName, cribType.Value);
        }

        public void Reload()
        {
            foreach (ApplicationSettingsBase settings in _monitoredSettings)
            {
                // Detaching first keeps the handler from being attached twice and keeps any
                // notifications raised during the reload from being recorded as option changes.
                settings.PropertyChanged -= settings_PropertyChanged;
                settings.Reload();
                settings.PropertyChanged += settings_PropertyChanged;
            }
        }

        /// <summary>
        /// Backed by a static flag on ATRSettingsProvider, so the value is shared by every
        /// ATRLiteOptions instance and provider.
        /// </summary>
        public bool RequireRestart
        {
            get
            {
                return ATRSettingsProvider.RequireRestart;
            }
            set
            {
                ATRSettingsProvider.RequireRestart = value;
            }
        }

        #region Members

        public IEnumerable<ApplicationSettingsBase> GetMonitoredSettings()
        {
            // Returns the live list rather than a copy, so callers see later registrations.
            return _monitoredSettings;
        }

        /// <summary>
        /// Binds the shared provider, registers the object once, and reloads it with the handler
        /// detached so values come from the new provider. Composite settings also have each
        /// component that is an ApplicationSettingsBase bound and registered the same way.
        /// </summary>
        public void AssignProvider(ApplicationSettingsBase settings)
        {
            AssignProvider(settings, _provider);

            if (!_monitoredSettings.Contains(settings))
            {
                _monitoredSettings.Add(settings);
                settings.PropertyChanged -= settings_PropertyChanged;
                // Reload discards any values read through the previous provider.
                settings.Reload();
                settings.PropertyChanged += settings_PropertyChanged;
            }

            if (settings is Hardware.ICompositeSettings)
            {
                Hardware.ICompositeSettings compositeOptions = settings as Hardware.ICompositeSettings;
                foreach (KeyValuePair<string, Hardware.ISettingsHelper> option in compositeOptions.CompositeSettings)
                {
                    ApplicationSettingsBase application = option.Value as ApplicationSettingsBase;
                    if (application != null)
                    {
                        AssignProvider(application, _provider);
                        if (!_monitoredSettings.Contains(application))
                        {
                            _monitoredSettings.Add(application);
                            application.PropertyChanged -= settings_PropertyChanged;
                            application.Reload();
                            application.PropertyChanged += settings_PropertyChanged;
                        }
                    }
                }
            }
        }

        internal void settings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A "SiteFiltering" change is not recorded while disconnected or while site filtering
            // is already enabled globally.
            if (string.Equals(e.PropertyName, "SiteFiltering") && (!ATRLiteManager.Connected || GlobalSettingsCache.EnableSiteFiltering))
            {
                return;
            }

            ApplicationSettingsBase setting = sender as ApplicationSettingsBase;
            Hardware.ISettingsHelper settingsHelper = setting as Hardware.ISettingsHelper;
            if (settingsHelper != null && settingsHelper.IsBrowsable(e.PropertyName))
            {
                int? cribType = settingsHelper.GetCribType();
                string keyName = GetKeyName(e.PropertyName, cribType);

                bool isDefault;
                int clientCrib = GetCrib(setting, out isDefault);

                // Inserts only when no row exists yet for this key and crib, so repeated changes
                // to one option leave a single row.
                if (Data.OptionChange.Count("KEYNAME = {0} AND CRIB = {1}", keyName, clientCrib) == 0)
                {
                    Data.OptionChange optionChange = Data.OptionChange.Create();
                    optionChange.KeyName = keyName;
                    optionChange.Crib = clientCrib;
                    optionChange.Save();
                }
            }
        }

        /// <summary>
        /// Binds the provider without registering or reloading the object.
        /// </summary>
        private void AssignProvider(ApplicationSettingsBase settings, SettingsProvider provider)
        {
            settings.Providers.Clear();
            settings.Providers.Add(provider);

            foreach (SettingsProperty prop in settings.Properties.OfType<SettingsProperty>())
            {
                prop.Provider = provider;
            }

            // SettingsContext is a Hashtable, whose Add throws on an existing key, so the assembly
            // is stored only on the first call for an object.
            if (!settings.Context.ContainsKey(SettingsAssemblyKeyName))
            {
                settings.Context.Add(SettingsAssemblyKeyName, settings.GetType().Assembly);
            }
        }

        private static void GetLoadedAssemblySettings()
        {
            ATRSettingsProvider atrProvider = new ATRSettingsProvider();

            List<ApplicationSettingsBase> foundSettings = new List<ApplicationSettingsBase>();
            ValviVik.ATR.BOL.Properties.Settings atrSettings = ValviVik.ATR.BOL.Properties.Settings.Default;

            Global.AssignProvider(atrSettings);
            List<int> machineCribs = new List<int>();
            // MyCribs entries that do not parse as integers are skipped; each valid crib gets its
            // own crib-specific settings registered.
            if (atrSettings.MyCribs != null)
            {
                foreach (string myCrib in atrSettings.MyCribs)
                {
                    int crib = -1;
                    if (int.TryParse(myCrib, out crib))
                    {
                        machineCribs.Add(crib);
                        ApplicationSettingsBase cribSettings = atrSettings.GetCribSettings(crib, null);
                        Global.AssignProvider(cribSettings);
                    }
                }
            }

            Global.AssignProvider(CMAppSync.SyncSettings.Default);

            List<Assembly> assemblies = new List<Assembly>();
            // One entry per configured crib/machine pair, so an assembly shared by several machine
            // types appears more than once.
            assemblies.AddRange(from c in CribMachinePair.GetListFromSettings()
                                select c.MachineType.Assembly);

            foreach (var a in assemblies)
            {
                if (a != null)
                {
                    Type[] assemblyTypes = null;
                    try
                    {
                        assemblyTypes = a.GetTypes();
                    }
                    catch (ReflectionTypeLoadException ex)
                    {
                        // When some types fail to load, the exception still carries the ones that
                        // did. The failed slots are null and are filtered out below.
                        assemblyTypes = ex.Types;
                    }
                    catch
                    {
                        // Any other failure skips the whole assembly.
                        continue;
                    }

                    foreach (Type t in assemblyTypes)
                    {
                        // Only types deriving from ApplicationSettingsBase are instantiated,
                        // through their parameterless constructors.
                        if (t != null && t.IsSubclassOf(typeof(ApplicationSettingsBase)) && t != typeof(ATRLiteOptions))
                        {
                            try
                            {
                                var settings = Activator.CreateInstance(t) as ApplicationSettingsBase;
                                if (settings == null)
                                {
                                    continue;
                                }

                                // Each pair whose machine type lives in this assembly gets its own
                                // crib-specific settings registered.
                                foreach (CribMachinePair pair in CribMachinePair.GetListFromSettings().Where(c => c.MachineType.Assembly == a))
                                {
                                    if (settings is Hardware.ICompositeSettings)
                                    {
                                        foreach (var compositeSetting in (settings as Hardware.ICompositeSettings).CompositeSettings)
                                        {
                                            Global.AssignProvider(compositeSetting.Value.GetCribSettings(pair.Crib, pair.MachineType));
                                        }
                                    }
                                    else if (settings is Hardware.ISettingsHelper)
                                    {
                                        // The instance is replaced by the crib-specific one. That
                                        // replacement is what gets registered and then tested for
                                        // a tag reader, and it is what later pairs in this loop
                                        // start from.
                                        settings = (settings as Hardware.ISettingsHelper).GetCribSettings(pair.Crib, pair.MachineType);
                                        Global.AssignProvider(settings);
                                    }

                                    if (settings is Hardware.ITagReaderSetting)
                                    {
                                        //If your machine has a taggreader, adopt the assembly that contains it.
                                        for (Type tagReaderType = Type.GetType(
                                            (settings as Hardware.ITagReaderSetting).TagReader, true, true); tagReaderType != null; tagReaderType = tagReaderType.BaseType)
                                        {
                                            Assembly assembly = tagReaderType.Assembly;

                                            foreach (Type type in assembly.GetTypes())
                                            {
                                                if (type.IsSubclassOf(typeof(ApplicationSettingsBase)) && type != typeof(ATRLiteOptions))
                                                {
                                                    ApplicationSettingsBase tagReaderSettings = Activator.CreateInstance(type) as ApplicationSettingsBase;
                                                    if (tagReaderSettings is Hardware.ISettingsHelper)
                                                    {
                                                        tagReaderSettings = (tagReaderSettings as Hardware.ISettingsHelper).GetDefaultSettings(null);
                                                        Global.AssignProvider(tagReaderSettings);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            catch
                            { }
                        }
                    }
                }
            }

            // Runs once all discovered settings are registered.
            LogAllSettings();
        }

        public static void LogAllSettings()
        {
            // Uses the same INI-file test as the constructor, so the log comes from the source the
            // provider reads.
            if (File.Exists(AtrIniSettingsProvider.IniFileName))
            {
                List<string> lines = new List<string>();
                Dictionary<string, string> allSettings = AtrIniSettingsProvider.GetAllSettingsFromFile(ref lines);
                ATRLiteManager.Logger.Info("Writing all non-default local settings:");
                foreach (KeyValuePair<string, string> setting in allSettings)
                {
                    ATRLiteManager.Logger.Info(string.Format("{0} : {1}", setting.Key, setting.Value));
                }
            }
            else
            {
                Collection<Data.LocalSettings> localSettings = Data.LocalSettings.GetAll();
                ATRLiteManager.Logger.Info("Writing all non-default local settings:");
                foreach (Data.LocalSettings setting in localSettings)
                {
                    ATRLiteManager.Logger.Info(string.Format("{0}", setting.ToString()));
                }
            }

            ATRLiteManager.Logger.Info("Writing all application settings:");
            // App.config appSettings are logged in both cases.
            foreach (string key in ConfigurationManager.AppSettings.AllKeys)
            {
                ATRLiteManager.Logger.Info(string.Format("AppSetting: {0} : {1}", key, ConfigurationManager.AppSettings[key]));
            }
        }

        /// <summary>
        /// Matching is by case-sensitive substring of the path. For example, "C:\\app\\log4net.dll"
        /// contains "log4net" and is skipped. When EDrawer is on, any path not containing
        /// "EDrawerHardware" is also skipped.
        /// </summary>
        public static bool Skip(string assemblyPathName)
        {
            List<string> skippedAssemblys = GetSkippedAssemblyList();

            foreach (string dllName in skippedAssemblys)
            {
                if (assemblyPathName.Contains(dllName))
                {
                    return true;
                }
            }

            if (Properties.Settings.Default.EDrawer && !assemblyPathName.Contains("EDrawerHardware"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Built once and cached. Whether "EDrawerHardware" is added depends on the EDrawer setting
        /// at that first call and is not revisited afterwards.
        /// </summary>
        public static List<string> GetSkippedAssemblyList()
        {
            if (_skipList == null)
            {
                _skipList = new List<string>();

                _skipList.Add("ATRLiteBOL");
                _skipList.Add("ATRLiteControls");
                _skipList.Add("ATRLiteData");
                _skipList.Add("Cassia");
                _skipList.Add("CMBOL");
                _skipList.Add("CMDATA");
                _skipList.Add("CMDiagnostics");
                _skipList.Add("CMUtil");
                _skipList.Add("CPPNativeProxy");
                _skipList.Add("Csla");
                _skipList.Add("log4net");
                _skipList.Add("Microsoft");
                _skipList.Add("ORMapper");
                _skipList.Add("DevExpress");
                _skipList.Add("Update");
                _skipList.Add("HIDSharp");
                _skipList.Add("Newtonsoft");
                _skipList.Add("SecureEntry.NETClient");

                if (!ValviVik.ATR.BOL.Properties.Settings.Default.EDrawer)
                {
                    _skipList.Add("EDrawerHardware");
                }
            }

            return _skipList;
        }

        /// <summary>
        /// Returns true only when RestrictColumnLayout is on and there is no current employee or
        /// the employee's AllowOptions is not 1.
        /// </summary>
        public static bool LockDownColumnLayouts()
        {
            bool restrictByPermission = Properties.Settings.Default.RestrictColumnLayout;
            if (restrictByPermission)
            {
                Data.Employee employee = ATRLiteManager.Global.FetchCurrentEmployee();
                if (employee != null && employee.AllowOptions == 1)
                {
                    return false;
                }

                return true;
            }

            return false;
        }
    }
    #endregion
}
