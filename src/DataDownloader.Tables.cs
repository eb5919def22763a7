/*
 * Pulls central CribMaster data down to this station, limited to the cribs listed in
 * Settings.Default.MyCribs. The Fetch methods build SQL filter text from that crib list (and, for
 * tool bags, the parent site) and return read-only lists. The Get methods each take their own
 * static lock, build a merger object and run DoMerge only when it reports Mergable. GetOptions
 * copies global and crib-level options into local settings, saves them, then reloads the dependent
 * option, label and sync-interval state in a fixed order. GetDomesticTags refreshes every domestic
 * tag handler from a single query.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Text;
using ValviVik.CribMaster.Data;
using ValviVik.ATR.BOL.Properties;
using log4net;
using System.Reflection;
using Csla;
using Csla.WORMapper;
using System.Configuration;
using ValviVik.ATR.Data;
using ValviVik.CribMaster.Data.Options;
using ValviVik.CribMaster.BOL;
using ValviVik.ATR.Hardware;
using LinkedFiles = ValviVik.CribMaster.Data.LinkedFiles;
using LinkedKeyword = ValviVik.CribMaster.Data.LinkedKeyword;
using ToolBag = ValviVik.CribMaster.Data.ToolBag;
using ToolBagDetail = ValviVik.CribMaster.Data.ToolBagDetail;

namespace ValviVik.ATR.BOL
{
    public partial class DataDownloader
    {
        /// <summary>
        /// Creates a filter based on the collection of cribs and the site id
        /// </summary>
        public static string GetStationFilter()
        {
            // Each crib string goes into the IN list unquoted. Example: MyCribs {"1","3"} yields
            // "STATION.CRIB IN (1,3) AND  (BinType IS NULL OR BinType <> 1) ".
            StringCollection mycribs = Settings.Default.MyCribs;
            StringBuilder scribs = new StringBuilder();

            foreach (string crib in mycribs)
            {
                scribs.AppendFormat("{0},", crib);
            }
            // Drops the trailing comma left by the loop. This needs at least one crib in MyCribs,
            // since on an empty builder the start index would be -1.
            scribs.Remove(scribs.Length - 1, 1);

            return string.Format("STATION.CRIB IN ({0}) AND {1}", scribs," (BinType IS NULL OR BinType <> 1) ");
        }
        public static void GetStations()
        {
            // The lock serializes station merges, so two callers never run DoMerge for this table
            // through this method at the same time. The Mergable check decides whether a merge
            // runs at all.
            lock (_stationGetterLock)
            {
                SQLStationMerger Merger = new SQLStationMerger();
                if (Merger.Mergable)
                {
                    Merger.DoMerge();
                }
            }
        }

        /// <summary>
        /// Returns linked-file rows tied to stations in my cribs, sorted by ID. Rows with TABLETYPE
        /// 0 match KEYNAME against STATION.ITEM, and rows with TABLETYPE 11 match it against
        /// STATION.CRIBBIN.
        /// </summary>
        public static WORMapperReadOnlyListBase<LinkedFiles> FetchLinkedFiles()
        {
            StringBuilder scribs = new StringBuilder();
            // Unlike GetStationFilter, the parentheses are part of scribs here, so the format
            // strings below write IN {0} without their own. With cribs "1","3" the value becomes
            // "(1,3)".
            scribs.Append(@"(");
            foreach (string crib in Settings.Default.MyCribs)
            {
                scribs.AppendFormat("{0},", crib);
            }
            // Removes the trailing comma before the closing parenthesis is appended.
            scribs.Remove(scribs.Length - 1, 1);
            scribs.Append(@")");

            StringBuilder filter = new StringBuilder();
                filter.AppendFormat(@"(TABLETYPE = 0 AND EXISTS(SELECT CRIBBIN FROM STATION WHERE STATION.CRIB IN {0} AND STATION.ITEM = LINKEDFILES.KEYNAME))", scribs);
                filter.Append(@" OR ");
                filter.AppendFormat(@"(TABLETYPE = 11 AND EXISTS(SELECT CRIBBIN FROM STATION WHERE STATION.CRIB IN {0} AND STATION.CRIBBIN = LINKEDFILES.KEYNAME))", scribs);
            return LinkedFiles.GetReadOnlyList(filter.ToString(), "ID");
        }

        public static void GetLinkedFiles()
        {
            // Only one linked-file merge runs at a time through this method, and only when the
            // merger reports Mergable.
            lock (_linkedFilesLocker)
            {
                SQLLinkedFilesMerger Merger = new SQLLinkedFilesMerger();
                if (Merger.Mergable)
                {
                    Merger.DoMerge();
                }
            }
        }

        /// <summary>
        /// Get list of WOs
        /// </summary>
        public static void GetWorkOrders()
        {
            // Work orders are merged only when AllowWorkOrders is set; otherwise the call returns
            // without taking the lock.
            if (Settings.Default.AllowWorkOrders)
            {
                lock (_woLock)
                {
                    WoMerger Merger = new WoMerger();
                    if (Merger.Mergable)
                    {
                        Merger.DoMerge();
                    }
                }
            }
        }

        #region CHECKOUT
        /// <summary>
        /// Returns checkouts whose bin lies in one of my cribs and whose item has an INVENTRY row
        /// with ITEMTYPE other than 0, sorted by ID.
        /// </summary>
        public static WORMapperReadOnlyListBase<ValviVik.CribMaster.Data.CHECKOUT> FetchCHECKOUT()
        {
            StringCollection cribs = Settings.Default.MyCribs;
            // cribCount lets the method return null for an empty crib list instead of reaching the
            // comma removal. This is the only fetch in this file with that check.
            int cribCount = 0;

            StringBuilder scribs = new StringBuilder();
            foreach (string crib in cribs)
            {
                scribs.AppendFormat("{0},", crib);
                cribCount++;
            }
            if (cribCount == 0)
                return null;

            scribs.Remove(scribs.Length - 1, 1);
            StringBuilder filter = new StringBuilder();
            // Example: cribs "2","5" give "... AND STATION.CRIB IN (2,5))".
            filter.Append(string.Format("EXISTS (SELECT * FROM STATION WHERE STATION.CRIBBIN = CHECKOUT.CRIBBIN AND STATION.CRIB IN ({0}))", scribs.ToString()));
            filter.Append(" AND EXISTS (SELECT * FROM INVENTRY WHERE INVENTRY.ITEMNUMBER = CHECKOUT.ITEM AND INVENTRY.ITEMTYPE <> 0)");
            return ValviVik.CribMaster.Data.CHECKOUT.GetReadOnlyList(filter.ToString(), "ID");
        }

        public static void GetCHECKOUT()
        {
            // Serializes checkout merges; DoMerge runs only when the merger reports Mergable.
            lock (_CHECKOUTLocker)
            {
                CHECKOUTMerger Merger = new CHECKOUTMerger();
                if (Merger.Mergable)
                {
                    Merger.DoMerge();
                }
            }
        }
        #endregion

        public static void GetOptions()
        {
            int encryptionOption;
            
            // The global OptionType value, or 0 when absent, is stored locally and also sets the
            // password manager's encryption mode. The int is cast straight to the EncryptionOption
            // enum.
            encryptionOption = ValviVik.CribMaster.Data.Util.GlobalSettingsCache.Get<int>("Database", "OptionType", 0);
            
            ValviVik.ATR.Data.LocalSettings.Set("EncryptionOption", encryptionOption);
            
            ATRPasswordManager.SetManagerEncryption((ValviVik.CPPNativeProxy.PasswordManagerBase.EncryptionOption)encryptionOption);
            // The client crib's record supplies the FOD flag and the site ID. When the record is
            // missing, both settings keep their previous values.
            Crib MyCrib = Crib.Get(ATRLiteManager.Global.ClientCrib);
            // FODCrib becomes true only when CribFODOption equals 4. A null option counts as 0 and
            // gives false.
            if(MyCrib != null)
                Settings.Default.FODCrib = MyCrib.CribFODOption.GetValueOrDefault() == 4;

            GetCameras();

            // IdleThreshold falls back to 60 when no global value exists. The reason-code flags
            // below default to false.
            Settings.Default.AdaptiveSync = ValviVik.CribMaster.Data.Util.GlobalSettingsCache.Get<int>("ATR", "IdleThreshold", 60);
            Settings.Default.ReturnReasonCodeRequired = ValviVik.CribMaster.Data.Util.GlobalSettingsCache.Get<bool>("Options", "ReasonCode_RETN", false);
            Settings.Default.RetUnusableReasonRequired = ValviVik.CribMaster.Data.Util.GlobalSettingsCache.Get<bool>("Options", "ReasonCode_RETNUNUSABLE", false);            
            Settings.Default.RetScrapReasonRequired = ValviVik.CribMaster.Data.Util.GlobalSettingsCache.Get<bool>("Options", "ReasonCode_SCRPR", false);
            Settings.Default.RetSerialStatusUnusableFlag = ValviVik.CribMaster.Data.Util.GlobalSettingsCache.Get<bool>("Options", "PromptForStatusRC11", false);
            // MySiteId is assigned before GetMySiteId is called on the next line.
            if (MyCrib != null)
                Settings.Default.MySiteId = MyCrib.SiteID;
            string nvSite = GetMySiteId();
            // The global flag is ORed with the current value, so site filtering enabled locally
            // stays enabled even when the global flag is off.
            Settings.Default.SiteFiltering = ValviVik.CribMaster.Data.Util.GlobalSettingsCache.EnableSiteFiltering || Settings.Default.SiteFiltering;

            SiteProfile mySite;
            // mySite is assigned inside the condition, so SiteProfile.Get runs only for a
            // non-empty site ID.
            if (!string.IsNullOrEmpty(nvSite) && (mySite = SiteProfile.Get(nvSite)) != null)
            {
                Settings.Default.SiteDeactivated = mySite.SiteInactive.GetValueOrDefault(false);
                // The parent site is the profile's ParentSiteID, or the site itself when that is
                // empty. For example, site "A" with an empty parent gives "A".
                Settings.Default.MyParentSite = mySite == null ? nvSite : string.IsNullOrEmpty(mySite.ParentSiteID) ? nvSite : mySite.ParentSiteID;
            }
            else
            {
                // Without a site ID or a profile, the site counts as active and the parent site is
                // cleared. FetchToolBag and FetchToolBagDetail then bind that empty value as the
                // SiteID parameter.
                Settings.Default.SiteDeactivated = false;
                Settings.Default.MyParentSite = string.Empty;
            }

            // Red-flag limits need both the global option and the local RedFlagLimitSetting to be
            // true.
            Settings.Default.EnableRedFlagLimits = ValviVik.CribMaster.Data.Util.GlobalSettingsCache.Get<bool>("Options", "EnableRedFlagLimits", false) && Settings.Default.RedFlagLimitSetting;
            Settings.Default.DefaultEmailAddress = ValviVik.CribMaster.Data.EMPLOYEE.GetField<string>("EmployeeEmailAddress", Settings.Default.DefaultEmployee);
            Settings.Default.AllowIssueInactiveGauge = ItemSerial.AllowIssueInactiveGauge();
            // The save happens before GetCribLevelOptions. That method reads MyCribs and
            // overwrites crib-level properties from the central options before doing its own save.
            Settings.Default.Save();
            GetCribLevelOptions();

            // Runs after the crib-level options are applied and saved. The label lookups and the
            // sync-interval load follow it.
            ATRLiteOptions.Global.Reload();
            GetAltLangCustomFields();
            GetAltBinDescCustomFields();
            ATRLiteManager.Global.LoadSyncIntervals();
        }

        /// <summary>
        /// Stores the STATION column label for the AltBinDesc column under AltBinDescLabel, falling
        /// back to the column name itself. When AltBinDesc is empty nothing is written, so an
        /// earlier label stays in local settings.
        /// </summary>
        private static void GetAltBinDescCustomFields()
        {
            //Alternate Bin Description Option, get label value if this is a custom field
            if (!string.IsNullOrEmpty(Settings.Default.AltBinDesc))
            {
                var customFieldManager = ValviVik.CribMaster.BOL.ContextHelper.CustomFieldManager;
                // The custom field manager is initialized only on first use.
                // GetAltLangCustomFields uses the same guard, so whichever of the two runs first
                // does the initialization.
                if (!customFieldManager.IsInitialized)
                    customFieldManager.Initialize(ValviVik.CribMaster.Data.SchemaCategory.Invalid);
                List<DataDictionary> dataDictionary = customFieldManager.GetFieldList("STATION");
                // string.Equals here is an ordinal, case-sensitive match, so the setting must
                // match ColumnName exactly.
                DataDictionary binDescOption = dataDictionary.Where(d => string.Equals(d.ColumnName, Settings.Default.AltBinDesc)).FirstOrDefault();
                if (binDescOption != null && !string.IsNullOrEmpty(binDescOption.ColumnLabel))
                    ValviVik.ATR.Data.LocalSettings.Set("AltBinDescLabel",binDescOption.ColumnLabel);
                else
                    ValviVik.ATR.Data.LocalSettings.Set("AltBinDescLabel", Settings.Default.AltBinDesc);
            }
        }

        /// <summary>
        /// Handles the alternate description field and each of the four alternate languages that is
        /// set. For each one it stores the INVENTRY custom-field label under its own LocalSettings
        /// key, or the field name when no label exists. Entries that are not set leave their keys
        /// as they were.
        /// </summary>
        private static void GetAltLangCustomFields()
        {
            //Check to see if any of the Alternate Languages are custom fields            
            var customFieldManager = ValviVik.CribMaster.BOL.ContextHelper.CustomFieldManager;
            if (!customFieldManager.IsInitialized)
                customFieldManager.Initialize(ValviVik.CribMaster.Data.SchemaCategory.Invalid);

            List<DataDictionary> dataDictionary = customFieldManager.GetFieldList("INVENTRY");
            if (!string.IsNullOrEmpty(Settings.Default.AltDescField))
            {
                // The description field name is looked up as it stands. The language entries below
                // first pass through AltLangUDFFieldName and fall back to that converted name
                // instead.
                DataDictionary altDescDic = CustomFieldManager.GetFieldEntry(dataDictionary, Settings.Default.AltDescField);
                if (altDescDic != null && !string.IsNullOrEmpty(altDescDic.ColumnLabel))
                    ValviVik.ATR.Data.LocalSettings.Set("AltDescLabel", altDescDic.ColumnLabel);
                else
                    ValviVik.ATR.Data.LocalSettings.Set("AltDescLabel", Settings.Default.AltDescField);
            }

            if (!string.IsNullOrEmpty(Settings.Default.AltLang1))
            {
                // The converted name, not the raw AltLang1 value, serves both as the lookup key
                // and as the fallback label.
                string fullAltLangName = Settings.AltLangUDFFieldName(Settings.Default.AltLang1);
                DataDictionary altLang1Dic = CustomFieldManager.GetFieldEntry(dataDictionary, fullAltLangName);
                if (altLang1Dic != null && !string.IsNullOrEmpty(altLang1Dic.ColumnLabel))
                    ValviVik.ATR.Data.LocalSettings.Set("AltLang1Label", altLang1Dic.ColumnLabel);
                else
                    ValviVik.ATR.Data.LocalSettings.Set("AltLang1Label", fullAltLangName);

            }
            if (!string.IsNullOrEmpty(Settings.Default.AltLang2))
            {
                string fullAltLangName = Settings.AltLangUDFFieldName(Settings.Default.AltLang2);

                DataDictionary altLang2Dic = CustomFieldManager.GetFieldEntry(dataDictionary, fullAltLangName);
                if (altLang2Dic != null && !string.IsNullOrEmpty(altLang2Dic.ColumnLabel))
                    ValviVik.ATR.Data.LocalSettings.Set("AltLang2Label", altLang2Dic.ColumnLabel);
                else
                    ValviVik.ATR.Data.LocalSettings.Set("AltLang2Label", fullAltLangName);

            }

            if (!string.IsNullOrEmpty(Settings.Default.AltLang3))
            {
                string fullAltLangName = Settings.AltLangUDFFieldName(Settings.Default.AltLang3);

                DataDictionary altLang3Dic = CustomFieldManager.GetFieldEntry(dataDictionary, fullAltLangName);
                if (altLang3Dic != null && !string.IsNullOrEmpty(altLang3Dic.ColumnLabel))
                    ValviVik.ATR.Data.LocalSettings.Set("AltLang3Label", altLang3Dic.ColumnLabel);
                else
                    ValviVik.ATR.Data.LocalSettings.Set("AltLang3Label", fullAltLangName);
            }

            if (!string.IsNullOrEmpty(Settings.Default.AltLang4))
            {
                string fullAltLangName = Settings.AltLangUDFFieldName(Settings.Default.AltLang4);

                DataDictionary altLang4Dic = CustomFieldManager.GetFieldEntry(dataDictionary, fullAltLangName);
                if (altLang4Dic != null && !string.IsNullOrEmpty(altLang4Dic.ColumnLabel))
                    ValviVik.ATR.Data.LocalSettings.Set("AltLang4Label", altLang4Dic.ColumnLabel);
                else
                    ValviVik.ATR.Data.LocalSettings.Set("AltLang4Label", fullAltLangName);

            }
           
        }

        /// <summary>
        /// Copies crib-level options from central storage into every monitored settings object. A
        /// property is written only when the central value, or the default if central has none,
        /// differs from the current one. Everything is then saved once and the elapsed time is
        /// logged.
        /// </summary>
        private static void GetCribLevelOptions()
        {
            DateTime startTime = DateTime.Now;
            IEnumerable<ApplicationSettingsBase> monitoredSettings = ATRLiteOptions.Global.GetMonitoredSettings();
            // Each crib string must parse as an int, or int.Parse throws before any setting is
            // changed.
            List<int> cribs = new List<int>(from c in Settings.Default.MyCribs.OfType<string>()
                                            select int.Parse(c));

            Dictionary<int, OptionValueListForDownLoad> cribOptionLookupTable = new Dictionary<int, OptionValueListForDownLoad>();
            // Options are fetched once per crib up front, so the loop below reads them from the
            // dictionary instead of querying for each setting. A duplicate crib in MyCribs would
            // make Add throw.
            foreach (int crib in cribs)
            {
                CribOptionsForDownload optCrib = CribOptionsForDownload.Get(crib);
                cribOptionLookupTable.Add(crib, optCrib.OptionValueList);
            }

            foreach (ApplicationSettingsBase curSetting in monitoredSettings)
            {
                // we need to disable the events while we are here because we don't want to save each setting chagne as it happens
                curSetting.PropertyChanged -= ATRLiteOptions.Global.settings_PropertyChanged;
                // The finally block re-attaches the handler even when a continue or an exception
                // leaves the body, so no settings object is left without its change handler.
                try
                {
                    // since the ATRLiteOptions.GetCrib method checks for isSynchronized, we check for IsSynchronized
                    // before we call GetCrib
                    bool isSynced;
                    // GetCrib also reports whether the setting is synchronized. curCrib must be
                    // one of MyCribs, because the dictionary indexer below throws
                    // KeyNotFoundException for any other key.
                    int curCrib = ATRLiteOptions.GetCrib(curSetting, out isSynced);
                    OptionValueListForDownLoad cribOptionList = cribOptionLookupTable[curCrib];

                    int? curCribType = null;
                    // Settings objects that don't implement ISettingsHelper pass through
                    // untouched; only their handler is detached and re-attached.
                    if (curSetting is ISettingsHelper)
                    {
                        // it's a settings instance that is associated with a crib
                        // so we need to get the option for each setting property and check against the current setting
                        if (curSetting is ValviVik.ATR.BOL.Properties.Settings && !isSynced)
                        {
                            // we don't sync with generic ATR settings if we aren't synced
                            continue;
                        }

                        // The crib type is passed into GetKeyName for every property of this
                        // settings object.
                        curCribType = ((ISettingsHelper)curSetting).GetCribType();
                        foreach (SettingsProperty curProp in curSetting.Properties)
                        {
                            // A property is skipped only when it is both hidden from browsing and
                            // not visible centrally. Either flag on its own keeps the property in
                            // the sync.
                            if (!((ISettingsHelper)curSetting).IsBrowsable(curProp.Name)
                                && !((ISettingsHelper)curSetting).IsVisibleCentrally(curProp.Name))
                            {
                                // we are going to skip any settings property that is flagged as not-browsable since we don't want
                                // to mess with instance, system or device level options
                                continue;
                            }
                            if (((ISettingsHelper)curSetting).IsReadOnly(curProp.Name))
                            {
                                continue;
                            }
                            string optionKeyName = ATRLiteOptions.GetKeyName(curProp.Name, curCribType);
                            // Keys are matched with an ordinal, case-sensitive comparison. If the
                            // list holds duplicates, the first match wins.
                            OptionValue optionValueToMatch = cribOptionList.FirstOrDefault(o => string.Equals(o.Key, optionKeyName));
                            // we may not have a match if CribMaster doesn't have an option for the particular crib
                            // or for that setting property.  In this case, we need to fall back to the default
                            object newSettingVal;
                            if (optionValueToMatch != null)
                            {
                                // since the actual option may be a completely diferent type than the setting property type, 
                                // so we need to convert to the correct type for comparison
                                newSettingVal = ATRSettingsProvider.ConvertToReturnCorrectPropertyType(optionValueToMatch, curProp.PropertyType);
                            }
                            else
                            {
                                // since we don't have an entry, we need to revert back to the default settings
                                // because applications might hold onto options until a reboot
                                newSettingVal = ATRSettingsProvider.GetDefaultValue(curProp);
                            }

                            // Comparing first means that unchanged properties are neither logged
                            // nor written.
                            if (!ATRSettingsProvider.IsSameValue(curProp.PropertyType, curSetting[curProp.Name], newSettingVal))
                            {
                                ATRLiteManager.Logger.InfoFormat("Applying central option: {0} Crib: {1} Type: {2} Value: {3}", curProp.Name, curCrib, curCribType, newSettingVal);
                                // the value has changed, so we need to apply it to the setting
                                curSetting[curProp.Name] = newSettingVal;
                            }
                        }
                    }
                }
                finally
                {
                    // we need to re-enable the events
                    // so that our event handler will catch when the user changes values
                    // in the GUI
                    curSetting.PropertyChanged += ATRLiteOptions.Global.settings_PropertyChanged;
                }
            }
            // One save covers all settings objects after every property has been updated.
            ATRLiteOptions.Global.Save();
            TimeSpan totalTime = DateTime.Now - startTime;
            ATRLiteManager.Logger.InfoFormat("Option download synchronization completed in {0:0.####} seconds",
                totalTime.TotalSeconds);
        }
        
        #region ToolBag & ToolBagDetail
        /// <summary>
        /// Returns tool bags with no EmployeeID that are visible to my parent site and hold at
        /// least one item stocked in my cribs. The result can be narrowed to one ToolBagNo and is
        /// sorted by ToolBagNo.
        /// </summary>
        public static WORMapperReadOnlyListBase<ToolBag> FetchToolBag(int? ToolBagNo)
        {
            Csla.WORMapper.SQLFilterBuilder filter = new SQLFilterBuilder();
            if (ToolBagNo != null)
            {
                // The bag number is written directly into the SQL text, not bound as a parameter.
                filter.AppendFormat("ToolBagNo={0}", ToolBagNo);
            }
            

            StringBuilder scribs = new StringBuilder();
            // Builds one numbered placeholder per crib. For example, two cribs give "{0},{1}",
            // which the crib array passed below fills in order.
            for (int i = 0; i < Settings.Default.MyCribs.Count; i++)
            {
                scribs.Append("{" + i.ToString() + "},");                
            }
            scribs.Remove(scribs.Length - 1, 1);

            

            // The doubled braces survive string.Format as a literal {0}, which the builder binds
            // to MyParentSite. The single {0} takes the text from InSiteGroupFilter, placed right
            // after SiteID. Bags with a null SiteID also match.
            filter.AppendWhereSQL("AND", string.Format("EmployeeID is null AND (SiteID is null OR SiteID={{0}} OR SiteID {0})", InSiteGroupFilter()), Settings.Default.MyParentSite);

            // The crib array supplies the values for the placeholders in scribs, so its count and
            // order match the loop above.
            filter.AppendWhereSQL("AND", string.Format("EXISTS (SELECT * FROM TOOLBAGDETAIL AS TBD INNER JOIN STATION ON STATION.ITEM=TBD.ITEMNUMBER WHERE TBD.ToolBagNo=TOOLBAG.ToolBagNo AND STATION.Crib IN ({0}))", scribs.ToString()), Settings.Default.MyCribs.Cast<string>().ToArray());

                return ToolBag.GetReadOnlyList(filter.ToString(),"ToolBagNo", filter.Parameters);
        }

        public static WORMapperReadOnlyListBase<ToolBagDetail> FetchToolBagDetail()
        {
            // Uses the same placeholder list as FetchToolBag. The first condition repeats the
            // bag's EmployeeID and site filter through an EXISTS on TOOLBAG. The crib check,
            // however, applies to each detail row's own item rather than to any item in the bag.
            StringBuilder scribs = new StringBuilder();
            {
                for (int i = 0; i < Settings.Default.MyCribs.Count; i++)
                {
                    scribs.Append("{" + i.ToString() + "},");
                }
            }
            {
                scribs.Remove(scribs.Length - 1, 1);
                Csla.WORMapper.SQLFilterBuilder filter = new SQLFilterBuilder();
                {                    
                  
                    filter.AppendWhereSQL("AND", string.Format("EXISTS (SELECT * FROM TOOLBAG WHERE TOOLBAG.ToolBagNo=TOOLBAGDETAIL.ToolBagNo AND EmployeeID is null AND (SiteID is null OR SiteID={{0}} OR SiteID {0}))", InSiteGroupFilter()), Settings.Default.MyParentSite);
                    filter.AppendWhereSQL("AND", string.Format("EXISTS (SELECT * FROM STATION WHERE STATION.ITEM=TOOLBAGDETAIL.ITEMNUMBER AND STATION.Crib IN ({0}))", scribs.ToString()), Settings.Default.MyCribs.Cast<string>().ToArray());

                    // Sorted by the bracketed, table-qualified detail number.
                    return ToolBagDetail.GetReadOnlyList(filter.ToString(), "[ToolBagDetail].[ToolBagDetailNo]", filter.Parameters);
                }
            }
        }

        public static void GetToolBag()
        {
            // Bags are merged before their details inside one lock, so this method never runs a
            // detail merge alongside another tool-bag merge.
            lock (_ToolBagLocker)
            {
                ToolBagMerger Merger = new ToolBagMerger(null);
                if (Merger.Mergable)
                {
                    Merger.DoMerge();
                }
                ToolBagDetailMerger MergerDetail = new ToolBagDetailMerger();
                if (MergerDetail.Mergable)
                {
                    MergerDetail.DoMerge();
                }
            }
        }
        #endregion

        #region Keyword
        /// <summary>
        /// Builds the comma-separated crib list again on every read, so it reflects the current
        /// MyCribs. For example, "1","3" gives "1,3". It needs at least one crib for the comma
        /// removal.
        /// </summary>
        static string CribsDelimited
        {
            get
            {
                StringBuilder scribs = new StringBuilder();
                foreach (string crib in Settings.Default.MyCribs)
                {
                    scribs.AppendFormat("{0},", crib);
                }
                scribs.Remove(scribs.Length - 1, 1);
                return scribs.ToString();
            }
        }
        public static WORMapperReadOnlyListBase<ValviVik.CribMaster.Data.Keyword> FetchKeywords()
        {
            SQLFilterBuilder filter = new SQLFilterBuilder();

            // Keeps keywords with OBJECTTYPE 0 that have a LINKEDKEYWORD row whose KEYNAME is an
            // item stocked in one of my cribs. The results are sorted by KeywordNo.
            string filterSql = string.Format("OBJECTTYPE=0 AND EXISTS(SELECT KEYWORDNO FROM LINKEDKEYWORD WHERE LINKEDKEYWORD.KEYWORDNO = KEYWORD.KEYWORDNO AND EXISTS(SELECT ITEM FROM STATION WHERE STATION.ITEM = LINKEDKEYWORD.KEYNAME AND STATION.CRIB IN({0})))", CribsDelimited);

            return ValviVik.CribMaster.Data.Keyword.GetReadOnlyList(filterSql, "KeywordNo");
        }

        public static WORMapperReadOnlyListBase<LinkedKeyword> FetchLinkedKeywords()
        {
            // Applies the same item-in-my-cribs test as FetchKeywords directly to LINKEDKEYWORD
            // rows.
            string filterSql = string.Format("EXISTS(SELECT ITEM FROM STATION WHERE STATION.ITEM = LINKEDKEYWORD.KEYNAME AND STATION.CRIB IN({0}))", CribsDelimited);
            return LinkedKeyword.GetReadOnlyList(filterSql, "LinkedKeywordNo");
        }

        public static void GetKeywords()
        {
            lock (_KeywordLocker)
            {
                // Keywords merge before their links. The local keyword cache is then created if
                // needed and reloaded, all under one lock, so the reload reflects both merges made
                // in this call.
                KeywordMerger Merger = new KeywordMerger();
                if (Merger.Mergable)
                {
                    Merger.DoMerge();
                }
                LinkedKeywordMerger MergerDetail = new LinkedKeywordMerger();
                if (MergerDetail.Mergable)
                {
                    MergerDetail.DoMerge();
                }
                //Load new cache
                if (ValviVik.ATR.Data.Keyword.GlobalCache == null)
                    ValviVik.ATR.Data.Keyword.GlobalCache = new ValviVik.ATR.Data.KeywordCache();
                ValviVik.ATR.Data.Keyword.GlobalCache.LoadCache(true);
            }
        }
        #endregion

        #region LotNo

        /// <summary>
        /// Returns lot numbers that have an expiration date and whose item has a station in my
        /// cribs with STATIONLOTNO set. The result can be narrowed to one LotNumberNo and is sorted
        /// by LotNo.
        /// </summary>
        public static WORMapperReadOnlyListBase<LotNumber> FetchLotNumber(int? LotNumberNo)
        {
            Csla.WORMapper.SQLFilterBuilder filter = new SQLFilterBuilder();
            if (LotNumberNo != null)
            {
                // The number is formatted into the SQL text, not bound.
                filter.AppendFormat("LotNumberNo={0}", LotNumberNo);
            }


            StringBuilder scribs = new StringBuilder();
            for (int i = 0; i < Settings.Default.MyCribs.Count; i++)
            {
                scribs.Append("{" + i.ToString() + "},");
            }
            scribs.Remove(scribs.Length - 1, 1);


            filter.AppendWhereSQL("AND", "LotExpirationDate is not null");

            // The subquery joins a second LotNumber alias to STATION on the item. A lot therefore
            // qualifies when any station for its item in my cribs has a lot number, not only a
            // station that holds this lot.
            filter.AppendWhereSQL("AND", string.Format("EXISTS (SELECT * FROM LotNumber AS LN INNER JOIN STATION ON STATION.ITEM=LN.LOTITEMNUMBER WHERE LN.LOTITEMNUMBER=LOTNUMBER.LOTITEMNUMBER AND STATION.STATIONLOTNO IS NOT NULL AND STATION.Crib IN ({0}))", scribs.ToString()), Settings.Default.MyCribs.Cast<string>().ToArray());

            return LotNumber.GetReadOnlyList(filter.ToString(), "LotNo", filter.Parameters);
        }

        public static void GetLotNumbers()
        {
            // Serializes lot-number merges; DoMerge runs only when Mergable is true.
            lock (_LotNumberLocker)
            {
                LotNumberMerger Merger = new LotNumberMerger(null);
                if (Merger.Mergable)
                {
                    Merger.DoMerge();
                }
            }
        }

        #endregion

        public static void GetItemSerial()
        {
            // Item-serial merges are serialized on their own lock.
            lock (_itemSerialLocker)
            {
                SQLItemSerialMerger Merger = new SQLItemSerialMerger();
                if (Merger.Mergable)
                {
                    Merger.DoMerge();
                }
            }
        }

        public static void GetTransReason()
        {
            // Transaction-reason merges are serialized on their own lock and skipped when the
            // merger isn't Mergable.
            lock (_transReasonLocker)
            {
                SQLTransReasonMerger Merger = new SQLTransReasonMerger();
                if (Merger.Mergable)
                {
                    Merger.DoMerge();
                }
            }
        }

        public static void GetSerialStatusReasons()
        {
            lock (_serialStatusReasonLocker)
            {
                SQLTransReasonMerger Merger = new SQLTransReasonMerger();
                if (Merger.Mergable)
                {
                    Merger.DoMerge();
                }
            }
        }

        /// <summary>
        /// Gets the list of domestic tag RFIDs and stores them to the local rfidstatus cache
        /// </summary>
        public static WORMapperReadOnlyListBase<VRFIDSTATUS> GetDomesticTags(int myCrib)
        {
            // myCrib fills all three placeholders, matching rows that are in that crib, have it as
            // home crib, or have a TRANSFERSTATUS 1 transfer of their serial to it. Rows must also
            // reference a bin, item or serial and carry a null or listed SERIALSTATUS. They must
            // either have no bin, have a bin stocking an item whose SERIALIZED flag isn't 1, or
            // have a bin holding an item serial. Results are sorted by RFID.
            var domTags = VRFIDSTATUS.GetReadOnlyList(@"(VRFIDSTATUS.Crib={0} OR VRFIDSTATUS.HomeCrib = {1} OR EXISTS(SELECT * FROM TRANSFERS WHERE TRANSFERSTATUS = 1 AND TRANSFERS.SERIALID IS NOT NULL AND TRANSFERS.SERIALID = VRFIDSTATUS.SERIALID AND TRANSFERS.CRIBTO = {2})) 
                    AND (VRFIDSTATUS.CRIBBIN IS NOT NULL OR VRFIDSTATUS.ITEMNUMBER IS NOT NULL OR VRFIDSTATUS.SERIALID IS NOT NULL)                    
                    AND (SERIALSTATUS IS NULL OR SERIALSTATUS IN (1,2,6,11,12))
                    AND (CRIBBIN IS NULL OR EXISTS(SELECT * FROM STATION WHERE VRFIDSTATUS.CRIBBIN = STATION.CRIBBIN AND EXISTS (SELECT * FROM INVENTRY WHERE INVENTRY.ITEMNUMBER = STATION.ITEM AND (INVENTRY.SERIALIZED IS NULL OR INVENTRY.SERIALIZED <> 1)))              
                    OR EXISTS(SELECT * FROM ITEMSERIAL WHERE ITEMSERIAL.CRIBBIN = VRFiDSTATUS.CRIBBIN))", "RFID", myCrib, myCrib, myCrib);

            // Every domestic tag handler is flushed and refilled from the single query result, so
            // all handlers end with the same RFID set. The Select is evaluated again for each
            // handler.
            foreach (var handler in ValviVik.ATR.Hardware.MachineManager.GlobalManager.GetDomesticTagHandlers())
            {
                handler.FlushDomestic();
                foreach (var tag in domTags.Select(o => o.RFID))
                {
                    handler.AddToDomestic(tag);
                }
            }

            // The same list that filled the handlers is returned to the caller.
            return domTags;
        }
    }
}
