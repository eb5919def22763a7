/*
 * Holds the per-user application settings for one default instance and for one keyed instance per
 * crib, and answers the per-property questions a property grid asks when editing them.
 * GetCribSettings creates crib instances on demand and caches them in a static dictionary. Save
 * and Upgrade on the default instance then cascade to the instance of every crib number listed in
 * MyCribs. SettingChangingEventHandler flags changes to the sync intervals on the default
 * instance, and changes to EnableDebugLogging on any instance; the next Save of the default
 * instance restarts the timed sync and rewrites the log4net thresholds in the config file.
 * IsBrowsable, GetCategory, GetChoices, IsReadOnly, IsMasked and IsVisibleCentrally all match on
 * property-name strings, so each property's indexer key must equal the names used in those tables,
 * and the browsable and category tables are built once from Default.EDrawer.
 */
using System;
using System.Configuration;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CommonResources;
using ValviVik.ATR;
using ValviVik.ATR.Hardware;
using ValviVik.ATR.MachineManagement;
using ValviVik.ATR.Data;
using ValviVik.CribMaster.Data;
using CMAppSync;
using System.Drawing.Printing;
using System.Xml;
using System.Reflection;
using log4net.Core;
using log4net.Repository.Hierarchy;
using System.Data;

namespace ValviVik.ATR.BOL.Properties
{


    // This class allows you to handle specific events on the settings class:
    //  The SettingChanging event is raised before a setting's value is changed.
    //  The PropertyChanged event is raised after a setting's value is changed.
    //  The SettingsLoaded event is raised after the setting values are loaded.
    //  The SettingsSaving event is raised before the setting values are saved.
    [global::System.Runtime.CompilerServices.CompilerGenerated()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "15.7.0.0")]
    public sealed class Settings : ApplicationSettingsBase, ISettingsHelper, IProvideSettingsChoices
    {

        /// <summary>
        /// Set by SettingChangingEventHandler when the default instance changes a name in
        /// requireTimerRestartList. SettingsSavingEventHandler consumes it on the next Save, calls
        /// BeginTimedSync once and clears it, so several interval changes before one Save cause a
        /// single restart.
        /// </summary>
        private bool _requireTimerRestart = false;
        /// <summary>
        /// Set when EnableDebugLogging is assigned on any instance, but only the default instance's
        /// Save reads it: that Save rewrites the log4net thresholds and clears the flag. On a crib
        /// instance the flag is set but never acted on.
        /// </summary>
        private bool _debugLoggingChanged = false;

        /// <summary>
        /// Filled lazily by BrowsableProperties and never rebuilt, so it reflects Default.EDrawer
        /// and Default.ChangeTracking as they were at the first IsBrowsable call.
        /// </summary>
        private static List<string> _browsables;
        /// <summary>
        /// This list and the next two are filled only by SetStyles, SetColorList and SetLanguages.
        /// Until those run, GetChoices returns null for SkinStyle, ItemGhostColor and the language
        /// settings.
        /// </summary>
        private static List<SettingChoice> _StyleList;
        private static List<SettingChoice> _colorList;
        private static List<SettingChoice> _LanguageList;
        /// <summary>
        /// Per-instance cache of the payment authorizer choices found by scanning the application
        /// folder. It is built on the first read of PaymentAuthorizationChoices and kept for the
        /// life of the instance.
        /// </summary>
        private List<SettingChoice> _authChoices;

        /// <summary>
        /// The shared instance, built with the parameterless constructor, which wires both event
        /// handlers. Synchronized marks the object for locked access and returns that same object,
        /// so the handlers can compare this with defaultInstance by reference.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        /// <summary>
        /// Setting names whose change on the default instance requires the timed sync to restart;
        /// they are matched case-insensitively against SettingName. Example: assigning
        /// Settings.Default.UploadInterval = 120 sets _requireTimerRestart, and the next Save calls
        /// BeginTimedSync.
        /// </summary>
        private static List<string> requireTimerRestartList = new List<string>() { "ChangeTracking", "DownloadInterval", "UploadInterval", "FullSyncInterval" };

        /// <summary>
        /// Maps a crib number to its Settings instance, each keyed by the crib number string.
        /// Entries are added only in GetCribSettings under _syncObject. GetSkipIssue and
        /// GetMachineType read the dictionary without that lock and see only cribs that have
        /// already been created.
        /// </summary>
        private static Dictionary<int, Settings> _cribSettings = new Dictionary<int, Settings>();
        /// <summary>
        /// IsVisibleCentrally returns true only for these names, using an exact, case-sensitive
        /// Contains. None of them appears in the browsable list, although all of them have a
        /// category in the non-EDrawer table.
        /// </summary>
        private static string[] _cmOnlyOptions = new string[] { "PaymentUrl", "PaymentUrlLogin", "PaymentUrlPassword", "PaymentUrlDomain", "PaymentAuthorization", "TokenizerUrl", "TokenizerClientId", "ZipCode", "MerchantId" };
        /// <summary>
        /// Built by GetPropertyCategories on first use from Default.EDrawer and never rebuilt; it
        /// stays null until then.
        /// </summary>
        private static Dictionary<string, string> _propertyCategories = null;
        /// <summary>
        /// IsReadOnly reports these names as read-only, matching them case-insensitively. Code can
        /// still assign them through the property setters.
        /// </summary>
        private static string[] _readOnly = new string[] { "MyCribs", "HardwareType", "CardReaderComport", "RFIDPrinter" };

        /// <summary>
        /// Returns the shared synchronized instance; crib-level values come from GetCribSettings
        /// instead.
        /// </summary>
        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        /// <summary>
        /// Each entry must parse as an int. Save and Upgrade on the default instance call int.Parse
        /// on every entry and throw FormatException otherwise, after the base save or upgrade has
        /// already run. With no DefaultSettingValue the value can be null, which both methods check
        /// first. Listed in _readOnly.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [SettingsDescription("A list of cribs used by this instance of ATR.  The first in the list is considered the Client crib.")]
        public StringCollection MyCribs
        {
            get { return ((StringCollection)(this["MyCribs"])); }
            set { this["MyCribs"] = value; }
        }

        /// <summary>
        /// GetMachineType passes this crib-level value to Type.GetType, so it has to be a type name
        /// that resolves from this process. It is read-only in the grid and in neither browsable
        /// list.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("")]
        [SettingsDescription("An assembly-qualified type, deriving from ValviVik.ATR.MachineManagement.IMachine.")]
        public string HardwareType
        {
            get { return ((string)(this["HardwareType"])); }
            set { this["HardwareType"] = value; }
        }

        /// <summary>
        /// Named in requireTimerRestartList, so changing it on the default instance restarts the
        /// timed sync at the next Save. Browsable in both modes, but only the non-EDrawer table
        /// gives it a category; in EDrawer mode GetCategory returns an empty string.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("60")]
        [SettingsDescription("The amount of time, in seconds, between transaction data uploads. Default = 60")]
        public int UploadInterval
        {
            get { return ((int)(this["UploadInterval"])); }
            set { this["UploadInterval"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode but absent from the category table, so GetCategory
        /// returns an empty string. Unlike the upload and download intervals, changing it does not
        /// flag a timed-sync restart.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("30")]
        [SettingsDescription("The amount of time, in seconds, at which ATR pings the web service. Default = 30")]
        public int Ping
        {
            get { return ((int)(this["Ping"])); }
            set { this["Ping"] = value; }
        }

        /// <summary>
        /// Read per crib by the static GetSkipIssue, which treats a crib with no created instance
        /// as if this were true. Browsable outside EDrawer mode, with no category.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If FALSE, both Issue and Return Transactions are allowed at this Crib. If TRUE, this Crib is a \"Return To Crib\" where only returns are permitted.  Default = FALSE")]
        public bool SkipIssue
        {
            get { return ((bool)(this["SkipIssue"])); }
            set { this["SkipIssue"] = value; }
        }

        /// <summary>
        /// Marked as the web-service URL special setting and has no DefaultSettingValue. Browsable
        /// in both modes; only the non-EDrawer table files it under Administrative Functions.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [SpecialSettingAttribute(SpecialSetting.WebServiceUrl)]
        [SettingsDescription("Enter a Web Service URL that will distribute software upgrades to this machine.")]
        public string WebServiceUrl
        {
            get { return ((string)(this["WebServiceUrl"])); }
            set { this["WebServiceUrl"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Administrative Functions; hidden in EDrawer mode.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("True")]
        [SettingsDescription("If TRUE, Count Mode is accessible for permitted users to cycle count. If FALSE, Count Mode is not accessible. Default = TRUE")]
        public bool AllowCount
        {
            get { return ((bool)(this["AllowCount"])); }
            set { this["AllowCount"] = value; }
        }

        /// <summary>
        /// Same handling as AllowCount: browsable only outside EDrawer mode, under Administrative
        /// Functions.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("True")]
        [SettingsDescription("If TRUE, Receive Mode is accessible for permitted users to receive product from purchase orders. If FALSE, Receive Mode is not accessible.  Default = TRUE ")]
        public bool AllowReceive
        {
            get { return ((bool)(this["AllowReceive"])); }
            set { this["AllowReceive"] = value; }
        }

        /// <summary>
        /// The settings system converts the default string into a Font when the value is first
        /// read. It is not in either browsable list, yet it has an EDrawer category. The first
        /// IsBrowsable call in EDrawer mode overwrites it with a 23.25pt font and saves it.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("Microsoft Sans Serif, 15.75pt, style=Italic")]
        [SettingsDescription("The font name and size for text within all grids and lists.")]
        public Font ListFont
        {
            get { return ((Font)(this["ListFont"])); }
            set { this["ListFont"] = value; }
        }

        /// <summary>
        /// Browsable in both modes and filed under Formatting in both category tables.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("20")]
        [SettingsDescription("The amount of time, in seconds, of inactivity that passes before ATR returns to the Login Screen. Default = 20")]
        public int Timeout
        {
            get { return ((int)(this["Timeout"])); }
            set { this["Timeout"] = value; }
        }

        /// <summary>
        /// Browsable in both modes, under Formatting in both tables; it works together with
        /// UsePassword.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("True")]
        [SettingsDescription(" If FALSE, and the UsePassword Option is TRUE, a badge scan alone is not sufficient for Employee authentication with passwords. Otherwise, a badge scan alone is sufficient for Employee authentication.  Default = TRUE")]
        public bool BadgeGoodAsPIN
        {
            get { return ((bool)(this["BadgeGoodAsPIN"])); }
            set { this["BadgeGoodAsPIN"] = value; }
        }

        /// <summary>
        /// Browsable in both modes, under Formatting; ShowLoginTextInput has an effect only while
        /// this is false.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("True")]
        [SettingsDescription("If TRUE, the Employee List will display on the Login Screen. If FALSE, the Login Screen displays \"Please Scan Your Badge\" and users must authenticate using a barcode scan, proximity scan, or magnetic swipe. Default = TRUE")]
        public bool ShowLoginList
        {
            get { return ((bool)(this["ShowLoginList"])); }
            set { this["ShowLoginList"] = value; }
        }

        /// <summary>
        /// Crib-level value; it appears in neither browsable list nor any category, so IsBrowsable
        /// is false for it.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("1")]
        [SettingsDescription("Crib-specific option; gives the hardware address of the crib/machine")]
        public int StationAddress
        {
            get { return ((int)(this["StationAddress"])); }
            set { this["StationAddress"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Formatting; BadgeGoodAsPIN qualifies how it
        /// applies.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("True")]
        [SettingsDescription("If TRUE, any password in the database is required for login. If FALSE, passwords are not required to login. Default = TRUE")]
        public bool UsePassword
        {
            get { return ((bool)(this["UsePassword"])); }
            set { this["UsePassword"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Formatting.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("True")]
        [SettingsDescription("If TRUE, the ATR window is always hogging the screen from other applications on that computer. If FALSE, the user can navigate between ATR and other applications. Default = TRUE")]
        public bool HogScreen
        {
            get { return ((bool)(this["HogScreen"])); }
            set { this["HogScreen"] = value; }
        }

        /// <summary>
        /// Not in either browsable list or category table, so it is hidden from the grid.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("Crib-specific setting relevant only to Toolboxes. Reverse drawer-numbering.")]
        public bool Flip
        {
            get { return ((bool)(this["Flip"])); }
            set { this["Flip"] = value; }
        }

        /// <summary>
        /// Crib-level integer that is hidden from the grid, since neither browsable list names it.
        /// Its default of 0 is parsed by the settings system.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("0")]
        [SettingsDescription("Crib-specific option only relevant to Toolboxes; maximum number of drawers in the machine.")]
        public int MaxRows
        {
            get { return ((int)(this["MaxRows"])); }
            set { this["MaxRows"] = value; }
        }

        /// <summary>
        /// IsSiteFiltered combines this local value with the global cache when connected, so
        /// setting this to false does not turn filtering off if the global setting enables it.
        /// Browsable outside EDrawer mode, under Formatting.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If FALSE, all relevant data will be downloaded. If TRUE, only Employee and User1-6 data associated with this Crib's SiteID will be displayed. Setting to TRUE is required for the Advantage Program. Default = FALSE")]
        public bool SiteFiltering
        {
            get { return ((bool)(this["SiteFiltering"])); }
            set { this["SiteFiltering"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Administrative Functions.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If FALSE, users can alter column layouts within grids and they will save for all other users. If TRUE, only permitted users can alter column layouts within grids, and they will save for all users. Permission is granted if the user has access to the ATR Options Page. Default = FALSE")]
        public bool RestrictColumnLayout
        {
            get { return ((bool)(this["RestrictColumnLayout"])); }
            set { this["RestrictColumnLayout"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode and filed under Passive Vending Machines.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If FALSE, RFID return transactions are booked to the user who originally checked out the item. If TRUE, the user that returns the item has the original issue transaction reassigned to them. Default = FALSE")]
        public bool RfidReturnEmployeeTrumpsTag
        {
            get { return ((bool)(this["RfidReturnEmployeeTrumpsTag"])); }
            set { this["RfidReturnEmployeeTrumpsTag"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Passive Vending Machines; SilentModeShowSummary
        /// and SilentModeAllowDetails depend on it.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If FALSE, Passive Vending Machines will display the RFID tag count down on the Scanning Screen and then display the Transaction Summary Screen. If TRUE, Passive Vending Machines will not display the RFID tag count down on the Scanning Screen or the Transaction Summary Screen. Default = FALSE")]
        public bool SilentMode
        {
            get { return ((bool)(this["SilentMode"])); }
            set { this["SilentMode"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode but not in the category table, so GetCategory returns an
        /// empty string.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("")]
        [SettingsDescription("Enter a URL to enable the Web Catalog Button. When the Web Catalog button is pressed, the URL will be accessible within ATR.")]
        public string CatalogUrl
        {
            get { return ((string)(this["CatalogUrl"])); }
            set { this["CatalogUrl"] = value; }
        }

        /// <summary>
        /// No description, and absent from both browsable lists and the category table.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("True")]
        public bool ReceivePartialDefaultQuantity
        {
            get { return ((bool)(this["ReceivePartialDefaultQuantity"])); }
            set { this["ReceivePartialDefaultQuantity"] = value; }
        }

        /// <summary>
        /// In the non-EDrawer browsable list but not in the category table.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool CribBinLotNoProcess
        {
            get { return ((bool)(this["CribBinLotNoProcess"])); }
            set { this["CribBinLotNoProcess"] = value; }
        }

        /// <summary>
        /// Not in either browsable list, but in the EDrawer category table under Formatting. The
        /// first IsBrowsable call in EDrawer mode overwrites it with a 17.25pt font and saves it.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("Microsoft Sans Serif, 14.25pt")]
        [SettingsDescription("The font name and size for text throughout the application, but not within the grids.")]
        public Font ApplicationFont
        {
            get { return ((Font)(this["ApplicationFont"])); }
            set { this["ApplicationFont"] = value; }
        }

        /// <summary>
        /// One of the few options browsable in both modes, under Administrative Functions in both
        /// category tables.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("True")]
        [SettingsDescription("If TRUE, Return Mode is accessible for permitted users to return issued items back to the vending machine. If FALSE, Return Mode is not accessible. Default = TRUE")]
        public bool AllowReturns
        {
            get { return ((bool)(this["AllowReturns"])); }
            set { this["AllowReturns"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Cost Centers Screen. The first IsBrowsable call in
        /// EDrawer mode forces it to false and saves it.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If FALSE, the Cost Centers Screen displays first if UDFs are required, otherwise only by pressing the Cost Centers Button. If TRUE, the Cost Centers Screen always displays prior to the Issue Mode Screen. Default = FALSE")]
        public bool CostCentersFirst
        {
            get { return ((bool)(this["CostCentersFirst"])); }
            set { this["CostCentersFirst"] = value; }
        }

        /// <summary>
        /// Browsable in both modes, under Administrative Functions in both tables; the value is
        /// free text because GetChoices returns null for it.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("")]
        [SettingsDescription("Enter a valid Employee ID, which is used If ATR is unable to identify the user for a transaction. If the Employee ID is invalid, these transactions will fail to upload to the main database. ")]
        public string DefaultEmployee
        {
            get { return ((string)(this["DefaultEmployee"])); }
            set { this["DefaultEmployee"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Passive Vending Machines.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("True")]
        [SettingsDescription("If TRUE, this cabinet will disregard RFID tags that are not assigned to either a CribBin within this Crib, a Serial ID that is assigned to a CribBin within this Crib, or to a Serial ID with this Home Crib. If FALSE, all visible RFID tags will be considered in this cabinet. Default = TRUE")]
        public bool RFIDReportMyTagsOnly
        {
            get { return ((bool)(this["RFIDReportMyTagsOnly"])); }
            set { this["RFIDReportMyTagsOnly"] = value; }
        }

        /// <summary>
        /// PassiveOpenOnAuthentication reports true only when this is set and a passive issue
        /// machine is present. Browsable in both modes, under Passive Vending Machines.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If FALSE, the user must press the Open Button to enter the crib. If TRUE, the crib is unlocked immediately after authentication.  Default = FALSE")]
        public bool OpenOnAuthentication
        {
            get { return ((bool)(this["OpenOnAuthentication"])); }
            set { this["OpenOnAuthentication"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Formatting.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If FALSE, the Issue Mode Screen displays a bin list. If TRUE, the Issue Mode Screen displays an item list, which incorporates quantity from all bins with that item in this crib. Default = FALSE")]
        public bool ListByItem
        {
            get { return ((bool)(this["ListByItem"])); }
            set { this["ListByItem"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Cost Centers Screen.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If FALSE, users are able to modify their default UDFs on the Cost Centers Screen. If TRUE, users are unable to change their default UDFs to other values. Default = FALSE")]
        public bool LockDefaultUDFs
        {
            get { return ((bool)(this["LockDefaultUDFs"])); }
            set { this["LockDefaultUDFs"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Formatting. The first IsBrowsable call in EDrawer
        /// mode forces it to false and saves it.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If FALSE, users can login and perform functions in Disconnected Mode. If TRUE, users cannot login when in Disconnected Mode. Default = FALSE")]
        public bool StopLoginOnDisconnect
        {
            get { return ((bool)(this["StopLoginOnDisconnect"])); }
            set { this["StopLoginOnDisconnect"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Administrative Functions.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("True")]
        [SettingsDescription("If TRUE, users can change their passwords. If FALSE, users cannot change their passwords.  Default = TRUE")]
        public bool AllowChangePin
        {
            get { return ((bool)(this["AllowChangePin"])); }
            set { this["AllowChangePin"] = value; }
        }

        /// <summary>
        /// Not in the EDrawer browsable list, yet it has an EDrawer category; the first IsBrowsable
        /// call in EDrawer mode forces it to true and saves it. Outside EDrawer mode it is
        /// browsable under Administrative Functions.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("True")]
        [SettingsDescription("If TRUE, Setup Mode is accessible for permitted users to do basic setup functions. If FALSE, Setup Mode is not accessible. Default = TRUE")]
        public bool AllowSetupMode
        {
            get { return ((bool)(this["AllowSetupMode"])); }
            set { this["AllowSetupMode"] = value; }
        }

        /// <summary>
        /// HideUser1 through HideUser6 are all browsable outside EDrawer mode and filed under Cost
        /// Centers Screen.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If FALSE, User 1 displays on the Cost Centers Screen. If TRUE, User 1 is hidden on the Cost Centers Screen. Default = FALSE")]
        public bool HideUser1
        {
            get { return ((bool)(this["HideUser1"])); }
            set { this["HideUser1"] = value; }
        }

        /// <summary>
        /// Same handling as HideUser1.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If FALSE, User 2 displays on the Cost Centers Screen. If TRUE, User 2 is hidden on the Cost Centers Screen. Default = FALSE")]
        public bool HideUser2
        {
            get { return ((bool)(this["HideUser2"])); }
            set { this["HideUser2"] = value; }
        }

        /// <summary>
        /// Same handling as HideUser1.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If FALSE, User 3 displays on the Cost Centers Screen. If TRUE, User 3 is hidden on the Cost Centers Screen. Default = FALSE")]
        public bool HideUser3
        {
            get { return ((bool)(this["HideUser3"])); }
            set { this["HideUser3"] = value; }
        }

        /// <summary>
        /// Same handling as HideUser1.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If FALSE, User 4 displays on the Cost Centers Screen. If TRUE, User 4 is hidden on the Cost Centers Screen. Default = FALSE")]
        public bool HideUser4
        {
            get { return ((bool)(this["HideUser4"])); }
            set { this["HideUser4"] = value; }
        }

        /// <summary>
        /// Same handling as HideUser1.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If FALSE, User 5 displays on the Cost Centers Screen. If TRUE, User 5 is hidden on the Cost Centers Screen. Default = FALSE")]
        public bool HideUser5
        {
            get { return ((bool)(this["HideUser5"])); }
            set { this["HideUser5"] = value; }
        }

        /// <summary>
        /// Same handling as HideUser1.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If FALSE, User 6 displays on the Cost Centers Screen. If TRUE, User 6 is hidden on the Cost Centers Screen. Default = FALSE")]
        public bool HideUser6
        {
            get { return ((bool)(this["HideUser6"])); }
            set { this["HideUser6"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Passive Vending Machines.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("True")]
        [SettingsDescription("If TRUE, the RFID Items Out Button is enabled on RFID Cabinets. Pressing this button will display the Items Out Screen, which is a listing of items issued from this cabinet that have not been returned. If FALSE, the RFID Items Out Button is hidden. Default = TRUE")]
        public bool ShowRFIDItemsOut
        {
            get { return ((bool)(this["ShowRFIDItemsOut"])); }
            set { this["ShowRFIDItemsOut"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Passive Vending Machines.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("True")]
        [SettingsDescription("If TRUE, the RFID Details Button is enabled on RFID Cabinets when no one is authenticated. Pressing this button will display a listing of RFID tags in this cabinet and details on each. If FALSE, the RFID Details Button is hidden. Default = TRUE")]
        public bool ShowRFIDDetails
        {
            get { return ((bool)(this["ShowRFIDDetails"])); }
            set { this["ShowRFIDDetails"] = value; }
        }

        /// <summary>
        /// Browsable in both modes, under Formatting in both category tables.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If FALSE, and the ShowLoginList Option is FALSE, the Login Screen will display \"Please Scan Your Badge\". If TRUE, and the ShowLoginList Option is FALSE, the user can login by entering their Employee ID and Password. If ShowLoginList is TRUE, this option is inapplicable. Default = FALSE.")]
        public bool ShowLoginTextInput
        {
            get { return ((bool)(this["ShowLoginTextInput"])); }
            set { this["ShowLoginTextInput"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Formatting.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If FALSE, the user is logged out after pressing the Logout Button, or the Timeout Option expires, whichever is first. If TRUE, the user is logged out upon issuing an item(s). Default =  FALSE")]
        public bool LogoutOnIssue
        {
            get { return ((bool)(this["LogoutOnIssue"])); }
            set { this["LogoutOnIssue"] = value; }
        }

        /// <summary>
        /// Named in requireTimerRestartList, so a change on the default instance restarts the timed
        /// sync at the next Save. Browsable in both modes, under Administrative Functions in both
        /// tables.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("3600")]
        [SettingsDescription("The amount of time, in seconds, between data downloads. Default = 3600")]
        public int DownloadInterval
        {
            get { return ((int)(this["DownloadInterval"])); }
            set { this["DownloadInterval"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Transaction History Screen; its description ties
        /// it to AllowTransHistory.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If FALSE, the Transaction History Screen will display after pressing the Transaction History Button (if the AllowTransHistory Option is TRUE). If TRUE, the Transaction History Screen will display first after logging in.  Default = FALSE")]
        public bool TransHistoryFirst
        {
            get { return ((bool)(this["TransHistoryFirst"])); }
            set { this["TransHistoryFirst"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Administrative Functions.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("True")]
        [SettingsDescription("If TRUE, the Transaction History Screen is accessible for users to view their transaction history. If FALSE, the Transaction History Screen is not accessible. Default = TRUE")]
        public bool AllowTransHistory
        {
            get { return ((bool)(this["AllowTransHistory"])); }
            set { this["AllowTransHistory"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Transaction History Screen.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If FALSE, the Transaction History Screen displays transactions by date. If TRUE, the Transaction History Screen groups transactions by Item Group. Default = FALSE")]
        public bool GroupTransByItemClass
        {
            get { return ((bool)(this["GroupTransByItemClass"])); }
            set { this["GroupTransByItemClass"] = value; }
        }

        /// <summary>
        /// Free text, because GetChoices returns null for it. Browsable outside EDrawer mode, under
        /// Transaction History Screen.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("")]
        [SettingsDescription("Enter a message to display every time a user leaves the Transaction History Screen. At the end of the message, the user will be prompted with Yes and No Buttons. Yes will display the next screen; No will log the user out.")]
        public string TransactionMessage
        {
            get { return ((string)(this["TransactionMessage"])); }
            set { this["TransactionMessage"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Formatting.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If FALSE, the Issue Button text displays \"Issue\". If TRUE, the Issue Button text displays \"Open\".  Default = FALSE")]
        public bool IssueButtonSaysOpen
        {
            get { return ((bool)(this["IssueButtonSaysOpen"])); }
            set { this["IssueButtonSaysOpen"] = value; }
        }

        /// <summary>
        /// Browsable in both modes, under Interactive Vending Machines in both tables.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("True")]
        [SettingsDescription("If TRUE, the Enter Item Quantities Screen will populate the quantity for the bin or item selected from the Issue Mode Screen. If FALSE, the Enter Item Quantities Screen will have 0 quantities for all bins or items in the list, regardless of the bin or item selected to arrive at that screen. Default = TRUE")]
        public bool TakeScreenSeedQuantity
        {
            get { return ((bool)(this["TakeScreenSeedQuantity"])); }
            set { this["TakeScreenSeedQuantity"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Interactive Vending Machines.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If FALSE, scanning a bin or item barcode will highlight the bin or item in the grid, then the user must explicitly press the Issue Button.. If TRUE, scanning a bin or item barcode will immediately issue the item without confirmation. Default = FALSE")]
        public bool RapidScanNoConfirm
        {
            get { return ((bool)(this["RapidScanNoConfirm"])); }
            set { this["RapidScanNoConfirm"] = value; }
        }

        /// <summary>
        /// Has a Formatting category but is in neither browsable list, so IsBrowsable returns false
        /// for it.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If FALSE, movement within a grid is done with the scroll bar or Page Up and Page Down Buttons. If TRUE, movement can also be done by scrolling through the grid with a finger, using a gentle swiping motion. Default = FALSE")]
        public bool DragScroll
        {
            get { return ((bool)(this["DragScroll"])); }
            set { this["DragScroll"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Passive Vending Machines.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If FALSE, this option is inapplicable and follows the SilentMode Option designation. If TRUE, and the SilentMode Option is TRUE, the Transaction Summary Screen will display in Silent Mode without pressing the Show Details Button.  Default = FALSE.")]
        public bool SilentModeShowSummary
        {
            get { return ((bool)(this["SilentModeShowSummary"])); }
            set { this["SilentModeShowSummary"] = value; }
        }

        /// <summary>
        /// Switching this off on the default instance raises a Yes/No warning in
        /// SettingChangingEventHandler, and answering No cancels the change. Browsable outside
        /// EDrawer mode, under Administrative Functions.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("True")]
        [SettingsDescription("If TRUE, license notifications will display on ATR after each unsuccessful license check. If FALSE, no notification will display regarding licenses, however, ATR will remain silently disconnected from the database. In either case, no transactions will be uploaded until the license is corrected. Default = TRUE")]
        public bool NotifyOnLicenseExpiry
        {
            get { return ((bool)(this["NotifyOnLicenseExpiry"])); }
            set { this["NotifyOnLicenseExpiry"] = value; }
        }

        /// <summary>
        /// Milliseconds, unlike Ping, which is in seconds. Browsable outside EDrawer mode, with no
        /// category.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("2000")]
        [SettingsDescription("The amount of time, in milliseconds, before the application's pings will time out. If the ping does not return in this amount of time, the application will go into disconnected mode. Default = 2000")]
        public int PingTimeout
        {
            get { return ((int)(this["PingTimeout"])); }
            set { this["PingTimeout"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, with no category.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("True")]
        [SettingsDescription("If TRUE, the application will query the database on pings. If FALSE, the application will only query the data portal on pings. Default = TRUE")]
        public bool PingReachesDb
        {
            get { return ((bool)(this["PingReachesDb"])); }
            set { this["PingReachesDb"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Administrative Functions.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("True")]
        [SettingsDescription("If TRUE, the Select PO and Reset PO Buttons on the Receive Screen are visible. If FALSE, the Select PO and Reset PO Buttons on the Receive Screen are hidden. Default = TRUE")]
        public bool ReceiveByPO
        {
            get { return ((bool)(this["ReceiveByPO"])); }
            set { this["ReceiveByPO"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Passive Vending Machines.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If FALSE, issuing expendable items from RFID cabinets maintains the RFID association. If TRUE, issuing expendable items from RFID cabinets unassigns the RFID tag seen. Default = FALSE")]
        public bool RFIDUnassignExpendableOnISSUE
        {
            get { return ((bool)(this["RFIDUnassignExpendableOnISSUE"])); }
            set { this["RFIDUnassignExpendableOnISSUE"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Interactive Vending Machines.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If FALSE, items are issued from the selected bin or item. If TRUE, items are issued from rework bins before new bins. Default = FALSE")]
        public bool VendReworkedFirst
        {
            get { return ((bool)(this["VendReworkedFirst"])); }
            set { this["VendReworkedFirst"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Formatting; FavoritesFirst depends on it.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("True")]
        [SettingsDescription("If TRUE, after authenticating the user will see the Favorites Button on the Issue Mode screen, which will display their top 10 issued items that are available in this crib. If FALSE, no Favorites Button will display. Default = TRUE")]
        public bool AllowFavorites
        {
            get { return ((bool)(this["AllowFavorites"])); }
            set { this["AllowFavorites"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Formatting.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("True")]
        [SettingsDescription("If TRUE, the Item Info Button will display any valid links. Valid links are 125KB or smaller and one of the following file types: BMP, DOC, GIF, HTML, JPG, PDF, PNG, RTF or XLS. If FALSE, the Item Info Button will not display. Default = TRUE.")]
        public bool AllowItemInfo
        {
            get { return ((bool)(this["AllowItemInfo"])); }
            set { this["AllowItemInfo"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Formatting; its description makes it depend on
        /// AllowCardView.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If FALSE, Grid View is the default view for the Issue Screen. If TRUE, Card View is the default view for the Issue Screen. If the AllowCardView option is FALSE, this option is inapplicable. Default = FALSE.")]
        public bool CardViewDefault
        {
            get { return ((bool)(this["CardViewDefault"])); }
            set { this["CardViewDefault"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Formatting.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If FALSE, Grid View is the default view for the Issue Screen. If TRUE, Carousel View is the default view for the Issue Screen. If the AllowCarouselView option is FALSE or the CardViewDefault option is TRUE, this option is inapplicable. Default = FALSE.")]
        public bool CarouselViewDefault
        {
            get { return ((bool)(this["CarouselViewDefault"])); }
            set { this["CarouselViewDefault"] = value; }
        }

        /// <summary>
        /// The view options from here through AllowGridView are browsable outside EDrawer mode and
        /// filed under Formatting.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If FALSE, Card View is not available to display. If TRUE, Card View is accessible and will display the first available image link on each card.  Default = FALSE.")]
        public bool AllowCardView
        {
            get { return ((bool)(this["AllowCardView"])); }
            set { this["AllowCardView"] = value; }
        }

        /// <summary>
        /// Same handling as AllowCardView.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If FALSE, Carousel View is not available to display. If TRUE, Carousel View is accessible and will display the first available image link on each card. Default = FALSE.")]
        public bool AllowCarouselView
        {
            get { return ((bool)(this["AllowCarouselView"])); }
            set { this["AllowCarouselView"] = value; }
        }

        /// <summary>
        /// Same handling as AllowCardView.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("True")]
        [SettingsDescription("If TRUE, Grid View is available to display. If FALSE, Grid View is not available to display. If the AllowCardView, AllowCarouseView and AllowGridView options are all FALSE, AllowGridView will display as if TRUE. Default = TRUE.")]
        public bool AllowGridView
        {
            get { return ((bool)(this["AllowGridView"])); }
            set { this["AllowGridView"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Formatting.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If FALSE, the Issue Mode Screen will display. If TRUE, the Issue Mode – Favorites Screen will display with the user’s filtered list. If the AllowFavorites option is FALSE, this option is inapplicable. Default = FALSE.")]
        public bool FavoritesFirst
        {
            get { return ((bool)(this["FavoritesFirst"])); }
            set { this["FavoritesFirst"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, but the category table has no entry for it.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If FALSE, no event log message will be written when ATR is closed. If TRUE, an event log message (ATR Closed, Crib [Crib], Escape Key Pressed) is written when ATR is closed (when the Escape Key is pressed or after an automatic or forced restart). Default = FALSE.")]
        public bool LogShutdown
        {
            get { return ((bool)(this["LogShutdown"])); }
            set { this["LogShutdown"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, with no category.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("True")]
        [SettingsDescription("If TRUE, an event log message (ATR Started, Crib [Crib], Last Reports [DateTime] Elapsed Down Time [TimeSpan]) will be written when ATR initializes in Connected Mode. If FALSE, no event log message will be written when ATR initializes in Connected Mode. Default = TRUE")]
        public bool LogStartup
        {
            get { return ((bool)(this["LogStartup"])); }
            set { this["LogStartup"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Passive Vending Machines.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If FALSE, no event log messages will be written when an Employee logs into ATR on a passive device. If TRUE, event log messages (Crib [Crib] enter employee [Employee Name] - No Transaction; Crib [Crib] Employee Enter [Employee Name]) will be written for passive devices when Employees enter the crib, or when they exit with no transaction. Default = FALSE.")]
        public bool RFIDLogEmployees
        {
            get { return ((bool)(this["RFIDLogEmployees"])); }
            set { this["RFIDLogEmployees"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Passive Vending Machines.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If FALSE, no event log message is written when an Employee unlocks a passive device. If TRUE, an event log message (Crib [Crib] Employee Unlock [Employee Name]) is written when an Employee unlocks a passive device. Default = FALSE.")]
        public bool RFIDLogUnlock
        {
            get { return ((bool)(this["RFIDLogUnlock"])); }
            set { this["RFIDLogUnlock"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Passive Vending Machines. The first IsBrowsable
        /// call in EDrawer mode forces it to false and saves it.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If FALSE, the system does not check the main database for a trigger for access into the cabinet.  If TRUE, the system does check the main database for a trigger to access the cabinet.  Default=FALSE")]
        public bool LetTriggerCheckAccess
        {
            get { return ((bool)(this["LetTriggerCheckAccess"])); }
            set { this["LetTriggerCheckAccess"] = value; }
        }

        /// <summary>
        /// Free text; an empty value means no event log message. Browsable outside EDrawer mode,
        /// under Interactive Vending Machines.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("")]
        [SettingsDescription("If blank, no event log message will be written. If text is entered, that text is written to the event log with the action \"Stockout\" anytime a user single-clicks a line on the Issue Mode Screen of an interactive device that has less than the default issue quantity available. ")]
        public string StoreStockoutsInEventLog
        {
            get { return ((string)(this["StoreStockoutsInEventLog"])); }
            set { this["StoreStockoutsInEventLog"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Interactive Vending Machines.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If FALSE, no record will be posted to the Events Table on stockouts. If TRUE, ATR will write to the Events Table when the Employee single clicks on a line item on the Issue Mode Screen that has less quantity than the default issue quantity. Default = FALSE")]
        public bool RecordStockouts
        {
            get { return ((bool)(this["RecordStockouts"])); }
            set { this["RecordStockouts"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Passive Vending Machines.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If FALSE, the Open Button will display on the Transaction Summary Screen and the Issue Mode Screen after the initial unlock. If TRUE, the Open Button will not display on the Transaction Summary Screen and the Issue Mode Screen after the initial unlock.  Default = FALSE")]
        public bool DisableOpenAfterIssue
        {
            get { return ((bool)(this["DisableOpenAfterIssue"])); }
            set { this["DisableOpenAfterIssue"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode but absent from the category table.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If FALSE, item restrictions are only honored for specific bins on Interactive Machines. If TRUE, and the Employee lacks access to at least one item in an RFID Device or behind one MultiStore door, then the employee is denied access to the entire RFID Crib or MultiStore door, respectively. Default = FALSE.")]
        public bool EnforceDoorRestrictions
        {
            get { return ((bool)(this["EnforceDoorRestrictions"])); }
            set { this["EnforceDoorRestrictions"] = value; }
        }

        /// <summary>
        /// Has a Formatting category in both tables but is browsable only outside EDrawer mode.
        /// Card-line choices refer to it by the value AltDescField.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("")]
        [SettingsDescription("If blank, no Alternate Description Column will display. If a valid INVENTRY (Item) Custom Field Name is entered, it will display on the Issue Mode, Return Mode, Transaction Summary and Transaction History Screens. Default = Blank. ")]
        public string AltDescField
        {
            get { return ((string)(this["AltDescField"])); }
            set { this["AltDescField"] = value; }
        }

        /// <summary>
        /// Browsable in both modes, under Interactive Vending Machines. A value of 0 makes
        /// TakeScreenBookOnTimeout inapplicable.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("0")]
        [SettingsDescription("If 0, the Enter Quantities Screen will not timeout. If a value is entered, in seconds, the Enter Quantities Screen will timeout in this many seconds. Default = 0")]
        public int TakeScreenTimeout
        {
            get { return ((int)(this["TakeScreenTimeout"])); }
            set { this["TakeScreenTimeout"] = value; }
        }

        /// <summary>
        /// Browsable in both modes, under Interactive Vending Machines in both tables.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If FALSE, the Enter Quantities Screen will not book transactions when this screen times out. If TRUE, the Enter Quantities Screen will book transactions when this screen times out. If the TakeScreenTimeout option is 0, this option is inapplicable. Default = FALSE")]
        public bool TakeScreenBookOnTimeout
        {
            get { return ((bool)(this["TakeScreenBookOnTimeout"])); }
            set { this["TakeScreenBookOnTimeout"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, with no category.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("50")]
        [SettingsDescription("The maximum number of transactions per batch that will be uploaded to the main database at Logout or on the Upload Interval.  Default = 50.")]
        public int BatchUpload
        {
            get { return ((int)(this["BatchUpload"])); }
            set { this["BatchUpload"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Passive Vending Machines.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If FALSE, items on the Items Out Screen with a zero plant quantity will display the Last Employee for that RFID tag. If TRUE, items on the Items Out Screen with a zero plant quantity will not display an Employee for that item. Default = FALSE. ")]
        public bool ItemsOutHideZPQName
        {
            get { return ((bool)(this["ItemsOutHideZPQName"])); }
            set { this["ItemsOutHideZPQName"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Passive Vending Machines.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If FALSE, the Items Out Screen will default to My Items Out when a user is authenticated. If TRUE, the Items Out Screen will default to My Items Out and All Cribs when a user is authenticated. Default = FALSE. ")]
        public bool ItemsOutAllCribsDefault
        {
            get { return ((bool)(this["ItemsOutAllCribsDefault"])); }
            set { this["ItemsOutAllCribsDefault"] = value; }
        }

        /// <summary>
        /// Free text; an empty value means no Notes Button. Browsable outside EDrawer mode, under
        /// Formatting.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("")]
        [SettingsDescription("If blank, no Notes Button will appear. If text is entered, a Notes Button will appear once a user is authenticated and when pressed the notes instructions will appear and the user can enter a note. This note will be posted to the event log with the Crib, Note and Employee ID. Default = blank. ")]
        public string NotesInstructions
        {
            get { return ((string)(this["NotesInstructions"])); }
            set { this["NotesInstructions"] = value; }
        }

        /// <summary>
        /// No description, and in neither browsable list nor the category table.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool RFIDUpdateLastSeenHistory
        {
            get { return ((bool)(this["RFIDUpdateLastSeenHistory"])); }
            set { this["RFIDUpdateLastSeenHistory"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Passive Vending Machines.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If False, Return Transactions display on the Transaction Summary Screen and are booked to the main database.  If True, no Return Transactions are displayed or booked to the main database.  Default = FALSE")]
        public bool SuppressReturns
        {
            get { return ((bool)(this["SuppressReturns"])); }
            set { this["SuppressReturns"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Formatting.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If TRUE, the grid is disabled and entries cannot be selected.  If FALSE, the grid is enabled and entries can be selected.  Default = FALSE.")]
        public bool DisableCostCenterGrid
        {
            get { return ((bool)(this["DisableCostCenterGrid"])); }
            set { this["DisableCostCenterGrid"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Formatting.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If TRUE, the Please Scan Your Badge Screen will display either in red or green in coordination with the Items Out Icon. If FALSE, the Please Scan Your Badge Screen will not be color coded.  Default = FALSE")]
        public bool HighVisibility
        {
            get { return ((bool)(this["HighVisibility"])); }
            set { this["HighVisibility"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, with no category.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If TRUE, a tooltip will display for any non-expendable tool to remind the user to return it before the checkout time limit. If FALSE, no tooltip is available. Default = FALSE")]
        public bool CheckoutTimeLimitReminder
        {
            get { return ((bool)(this["CheckoutTimeLimitReminder"])); }
            set { this["CheckoutTimeLimitReminder"] = value; }
        }

        /// <summary>
        /// In neither browsable list nor the category table.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("True")]
        public bool EnableSpeech
        {
            get { return ((bool)(this["EnableSpeech"])); }
            set { this["EnableSpeech"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Administrative Functions.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If False, the ReIssue button will not appear on the screen.  If True the ReIssue button will appear on the screen.  Default = False")]
        public bool AllowReissues
        {
            get { return ((bool)(this["AllowReissues"])); }
            set { this["AllowReissues"] = value; }
        }

        /// <summary>
        /// Not browsable and not categorized.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool ATRTransSecurity
        {
            get { return ((bool)(this["ATRTransSecurity"])); }
            set { this["ATRTransSecurity"] = value; }
        }

        /// <summary>
        /// Not browsable and not categorized.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool CribSecurity
        {
            get { return ((bool)(this["CribSecurity"])); }
            set { this["CribSecurity"] = value; }
        }

        /// <summary>
        /// GetChoices offers the names passed to SetStyles and returns null before SetStyles runs.
        /// The first IsBrowsable call in EDrawer mode overwrites this with a fixed skin name and
        /// saves it. Categorized under Formatting in both tables.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("London Liquid Sky")]
        [SettingsDescription("To change the ATR skin select from the drop down menu.  Default = London Liquid Sky")]
        public string SkinStyle
        {
            get { return ((string)(this["SkinStyle"])); }
            set { this["SkinStyle"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Formatting.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("True")]
        [SettingsDescription("If True, all checkout records for authenticated employee will show in the list.  If False, only this cribs checkout records for authenticated employee will show in the list.  Default = True ")]
        public bool ReissueAllCribsDefault
        {
            get { return ((bool)(this["ReissueAllCribsDefault"])); }
            set { this["ReissueAllCribsDefault"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Formatting.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If False, only employees from the current site will show in the list.  If True, then all employees from the group site id will show in the list.  Default = False")]
        public bool ShowAllSites
        {
            get { return ((bool)(this["ShowAllSites"])); }
            set { this["ShowAllSites"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, with no category.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If False a door will not open when a Serialized tool is returned unusable to an interactive vending machine.  If True, a door will open if a Serialized tool is returned unusable.  Default = False")]
        public bool ScrapReturnOpensBin
        {
            get { return ((bool)(this["ScrapReturnOpensBin"])); }
            set { this["ScrapReturnOpensBin"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, with no category.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription(", If FALSE the Scanning of a work order will not register on the ATR.  If TRUE, the scanning of a work order will display the user assigned to the work order.  NOTE: A labor record is required for this function to work correctly.  Default = FALSE")]
        public bool AllowWorkOrders
        {
            get { return ((bool)(this["AllowWorkOrders"])); }
            set { this["AllowWorkOrders"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, with no category.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription(", If FALSE the item list when scanning a work order will show all items in the vending unit.  If TRUE, the item list will be limited to only items on the work order.  Default = FALSE")]
        public bool LimitItemsForWorkOrder
        {
            get { return ((bool)(this["LimitItemsForWorkOrder"])); }
            set { this["LimitItemsForWorkOrder"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, with no category.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If FALSE, the user must scan the scan-code number for the amounts to fill out the receive screen.  If TRUE the user must scan the packing list number for the amounts to fill out on the receive screen.")]
        public bool ReceiveByASNPackingListNumber
        {
            get { return ((bool)(this["ReceiveByASNPackingListNumber"])); }
            set { this["ReceiveByASNPackingListNumber"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Passive Vending Machines.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("Tooltip - If FALSE, the print button will not be visible on the Items Out Screen.  If TRUE, the print button will be visible on the Items Out Screen.  Default=FALSE ")]
        public bool PrintItemsOut
        {
            get { return ((bool)(this["PrintItemsOut"])); }
            set { this["PrintItemsOut"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Passive Vending Machines.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If FALSE, no login credentials are required to print.  If TRUE, login credentials are required to print.  Default = FALSE ")]
        public bool PrintItemsOutRequiresCredentials
        {
            get { return ((bool)(this["PrintItemsOutRequiresCredentials"])); }
            set { this["PrintItemsOutRequiresCredentials"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, with no category.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If FALSE, employees with the Default Site ID will display in the login list. If TRUE, employees with the Default Site ID will not display in the login list.")]
        public bool HideEmployeeSiteDefault
        {
            get { return ((bool)(this["HideEmployeeSiteDefault"])); }
            set { this["HideEmployeeSiteDefault"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, with no category.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool PrintIssueReceipt
        {
            get { return ((bool)(this["PrintIssueReceipt"])); }
            set { this["PrintIssueReceipt"] = value; }
        }

        /// <summary>
        /// AltLang1 to AltLang4 match the ALTLANG prefix test in GetChoices, so they offer the
        /// SetLanguages list, including its none entry with an empty value. AltLangUDFFieldName
        /// turns a stored culture name into a field name.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("")]
        [SettingsDescription("Select the alternate languages supported at this ATR machine. ")]
        public string AltLang1
        {
            get { return ((string)(this["AltLang1"])); }
            set { this["AltLang1"] = value; }
        }

        /// <summary>
        /// Same handling as AltLang1.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("")]
        [SettingsDescription("Select the alternate languages supported at this ATR machine. ")]
        public string AltLang2
        {
            get { return ((string)(this["AltLang2"])); }
            set { this["AltLang2"] = value; }
        }

        /// <summary>
        /// Same handling as AltLang1.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("")]
        [SettingsDescription("Select the alternate languages supported at this ATR machine. ")]
        public string AltLang3
        {
            get { return ((string)(this["AltLang3"])); }
            set { this["AltLang3"] = value; }
        }

        /// <summary>
        /// Same handling as AltLang1.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("")]
        [SettingsDescription("Select the alternate languages supported at this ATR machine. ")]
        public string AltLang4
        {
            get { return ((string)(this["AltLang4"])); }
            set { this["AltLang4"] = value; }
        }

        /// <summary>
        /// Offers the same SetLanguages choices as the AltLang settings. It is categorized under
        /// Languages in both tables but browsable only outside EDrawer mode.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("")]
        [SettingsDescription("Select the default language used at this ATR machine.")]
        public string DefaultLanguage
        {
            get { return ((string)(this["DefaultLanguage"])); }
            set { this["DefaultLanguage"] = value; }
        }

        /// <summary>
        /// Not browsable and not categorized.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("True")]
        public bool AllowLimitOverride
        {
            get { return ((bool)(this["AllowLimitOverride"])); }
            set { this["AllowLimitOverride"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Camera.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("Set this option to True to enable the camera.  Default = FALSE")]
        public bool CaptureImages
        {
            get { return ((bool)(this["CaptureImages"])); }
            set { this["CaptureImages"] = value; }
        }

        /// <summary>
        /// Milliseconds between shots; browsable outside EDrawer mode, under Camera.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("500")]
        [SettingsDescription("The amount of time in milliseconds between shots from the camera.  Default = 500")]
        public int ImageCaptureInterval
        {
            get { return ((int)(this["ImageCaptureInterval"])); }
            set { this["ImageCaptureInterval"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Camera.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("1000")]
        [SettingsDescription("Imagestoragelimit - The maximum number of images that will be stored in the local database.  Default = 1000")]
        public int ImageStorageLimit
        {
            get { return ((int)(this["ImageStorageLimit"])); }
            set { this["ImageStorageLimit"] = value; }
        }

        /// <summary>
        /// Not browsable and not categorized.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool FODCrib
        {
            get { return ((bool)(this["FODCrib"])); }
            set { this["FODCrib"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Administrative Functions. The first IsBrowsable
        /// call in EDrawer mode forces it to true and saves it.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool AllowOfflineReturn
        {
            get { return ((bool)(this["AllowOfflineReturn"])); }
            set { this["AllowOfflineReturn"] = value; }
        }

        /// <summary>
        /// Categorized under Administrative Functions but in neither browsable list. EDrawer mode
        /// forces it to true on the first IsBrowsable call.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool AllowOfflineEmployeeUpdate
        {
            get { return ((bool)(this["AllowOfflineEmployeeUpdate"])); }
            set { this["AllowOfflineEmployeeUpdate"] = value; }
        }

        /// <summary>
        /// Not browsable and not categorized.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("60")]
        public int AdaptiveSync
        {
            get { return ((int)(this["AdaptiveSync"])); }
            set { this["AdaptiveSync"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, with no category.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("True")]
        [SettingsDescription("If TRUE, ATR will book transactions even if there appears to be a hardware failure. If FALSE, ATR will not book transactions if there appears to be a hardware failure. Default = TRUE. ")]
        public bool BookOnHardwareFailure
        {
            get { return ((bool)(this["BookOnHardwareFailure"])); }
            set { this["BookOnHardwareFailure"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, with no category.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("True")]
        [SettingsDescription("If TRUE, authentication is required to return items. If FALSE, the return button appears without authentication, and anyone can return any item checked out of this crib. Default = TRUE.")]
        public bool RequireLoginForReturn
        {
            get { return ((bool)(this["RequireLoginForReturn"])); }
            set { this["RequireLoginForReturn"] = value; }
        }

        /// <summary>
        /// Not browsable and not categorized, so it can be changed only from code.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("0")]
        public int ChangeTrackingVersion
        {
            get { return ((int)(this["ChangeTrackingVersion"])); }
            set { this["ChangeTrackingVersion"] = value; }
        }

        /// <summary>
        /// Offered in the grid only if ChangeTracking was true when the browsable list was first
        /// built. Named in requireTimerRestartList, so a change on the default instance restarts
        /// the timed sync at the next Save.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("1440")]
        public int FullSyncInterval
        {
            get { return ((int)(this["FullSyncInterval"])); }
            set { this["FullSyncInterval"] = value; }
        }

        /// <summary>
        /// Not browsable itself, but at the first IsBrowsable call it decides whether
        /// FullSyncInterval is offered. Also in requireTimerRestartList.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool ChangeTracking
        {
            get { return ((bool)(this["ChangeTracking"])); }
            set { this["ChangeTracking"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Administrative Functions.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool SyncOnlyMode
        {
            get { return ((bool)(this["SyncOnlyMode"])); }
            set { this["SyncOnlyMode"] = value; }
        }

        /// <summary>
        /// Any assignment sets _debugLoggingChanged. When the default instance next saves,
        /// SetLogFileOptions rewrites every log4net appender threshold to DEBUG or INFO.
        /// ReadLogFileOptions reads the file state back. Browsable under Log File Options.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool EnableDebugLogging
        {
            get { return ((bool)(this["EnableDebugLogging"])); }
            set { this["EnableDebugLogging"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Passive Vending Machines.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("True")]
        public bool AllowForeignButton
        {
            get { return ((bool)(this["AllowForeignButton"])); }
            set { this["AllowForeignButton"] = value; }
        }

        /// <summary>
        /// Not browsable and not categorized.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool EnableRedFlagLimits
        {
            get { return ((bool)(this["EnableRedFlagLimits"])); }
            set { this["EnableRedFlagLimits"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, with no category.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool HideBadgeNumber
        {
            get { return ((bool)(this["HideBadgeNumber"])); }
            set { this["HideBadgeNumber"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, with no category.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("500")]
        public int BarCodeDelay
        {
            get { return ((int)(this["BarCodeDelay"])); }
            set { this["BarCodeDelay"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, with no category.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool UnknownBadgeCreatesEmployee
        {
            get { return ((bool)(this["UnknownBadgeCreatesEmployee"])); }
            set { this["UnknownBadgeCreatesEmployee"] = value; }
        }

        /// <summary>
        /// GetChoices limits it to true or false through RedFlagLimitChoices, using an exact,
        /// case-sensitive name match. Browsable, with no category.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("True")]
        public bool RedFlagLimitSetting
        {
            get { return ((bool)(this["RedFlagLimitSetting"])); }
            set { this["RedFlagLimitSetting"] = value; }
        }

        /// <summary>
        /// Not browsable and not categorized.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool ReturnReasonCodeRequired
        {
            get { return ((bool)(this["ReturnReasonCodeRequired"])); }
            set { this["ReturnReasonCodeRequired"] = value; }
        }

        /// <summary>
        /// Not browsable and not categorized.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool RetUnusableReasonRequired
        {
            get { return ((bool)(this["RetUnusableReasonRequired"])); }
            set { this["RetUnusableReasonRequired"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Interactive Vending Machines.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool TakeScreenShoppingList
        {
            get { return ((bool)(this["TakeScreenShoppingList"])); }
            set { this["TakeScreenShoppingList"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Administrative Functions.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool AllowMultiReturns
        {
            get { return ((bool)(this["AllowMultiReturns"])); }
            set { this["AllowMultiReturns"] = value; }
        }

        /// <summary>
        /// Not browsable and not categorized.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool RetScrapReasonRequired
        {
            get { return ((bool)(this["RetScrapReasonRequired"])); }
            set { this["RetScrapReasonRequired"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Formatting.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool ShowLastLogin
        {
            get { return ((bool)(this["ShowLastLogin"])); }
            set { this["ShowLastLogin"] = value; }
        }

        /// <summary>
        /// Not browsable and not categorized.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool ShowOpenButtonOnReturn
        {
            get { return ((bool)(this["ShowOpenButtonOnReturn"])); }
            set { this["ShowOpenButtonOnReturn"] = value; }
        }

        /// <summary>
        /// Not browsable and not categorized.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool AllowReturnToLost
        {
            get { return ((bool)(this["AllowReturnToLost"])); }
            set { this["AllowReturnToLost"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Interactive Vending Machines.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool LogEmployeeEvent
        {
            get { return ((bool)(this["LogEmployeeEvent"])); }
            set { this["LogEmployeeEvent"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Interactive Vending Machines.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool ShowNonRFIDItemsOut
        {
            get { return ((bool)(this["ShowNonRFIDItemsOut"])); }
            set { this["ShowNonRFIDItemsOut"] = value; }
        }

        /// <summary>
        /// Not browsable and not categorized.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool ShowLostItems
        {
            get { return ((bool)(this["ShowLostItems"])); }
            set { this["ShowLostItems"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Interactive Vending Machines.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool TakeScreenConfirmOverIssue
        {
            get { return ((bool)(this["TakeScreenConfirmOverIssue"])); }
            set { this["TakeScreenConfirmOverIssue"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Formatting.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool ShowLastNote
        {
            get { return ((bool)(this["ShowLastNote"])); }
            set { this["ShowLastNote"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Formatting.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool ShowLastCount
        {
            get { return ((bool)(this["ShowLastCount"])); }
            set { this["ShowLastCount"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, with no category.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool LightBarOnBadgeScreen
        {
            get { return ((bool)(this["LightBarOnBadgeScreen"])); }
            set { this["LightBarOnBadgeScreen"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Formatting.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool ShowCabinetStatus
        {
            get { return ((bool)(this["ShowCabinetStatus"])); }
            set { this["ShowCabinetStatus"] = value; }
        }

        /// <summary>
        /// Stored as a color name string; GetChoices offers the names passed to SetColorList and
        /// returns null before it runs. Browsable under Formatting.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("LightGray")]
        public string ItemGhostColor
        {
            get { return ((string)(this["ItemGhostColor"])); }
            set { this["ItemGhostColor"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, with no category.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool BatchEventLogUpload
        {
            get { return ((bool)(this["BatchEventLogUpload"])); }
            set { this["BatchEventLogUpload"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, with no category.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("True")]
        public bool AllowFlushAndSync
        {
            get { return ((bool)(this["AllowFlushAndSync"])); }
            set { this["AllowFlushAndSync"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Formatting.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If TRUE, shows 'Group by Group' button on the Issue Screen, allowing grouping by item group. Default = FALSE")]
        public bool ShowGroupIssueButton
        {
            get { return ((bool)(this["ShowGroupIssueButton"])); }
            set { this["ShowGroupIssueButton"] = value; }
        }

        /// <summary>
        /// Not browsable and not categorized.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool RetSerialStatusUnusableFlag
        {
            get { return ((bool)(this["RetSerialStatusUnusableFlag"])); }
            set { this["RetSerialStatusUnusableFlag"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Passive Vending Machines.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("True")]
        public bool AllowEmployeeRFIDAssignment
        {
            get { return ((bool)(this["AllowEmployeeRFIDAssignment"])); }
            set { this["AllowEmployeeRFIDAssignment"] = value; }
        }

        /// <summary>
        /// This and the following Visibility settings take 1 for show, 0 for show ghosted and -1
        /// for don't show, from _itemsOutChoices. GetItemsOutOption returns this one for
        /// GaugeStatuses.Available.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("-1")]
        public int CheckedInVisibility
        {
            get { return ((int)(this["CheckedInVisibility"])); }
            set { this["CheckedInVisibility"] = value; }
        }

        /// <summary>
        /// Returned by GetItemsOutOption for GaugeStatuses.Inactive; the default -1 hides the item.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("-1")]
        public int InactiveVisibility
        {
            get { return ((int)(this["InactiveVisibility"])); }
            set { this["InactiveVisibility"] = value; }
        }

        /// <summary>
        /// Returned for GaugeStatuses.OutOfService.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("-1")]
        public int OutOfServiceVisibility
        {
            get { return ((int)(this["OutOfServiceVisibility"])); }
            set { this["OutOfServiceVisibility"] = value; }
        }

        /// <summary>
        /// Returned for GaugeStatuses.Scrapped.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("-1")]
        public int ScrappedVisibility
        {
            get { return ((int)(this["ScrappedVisibility"])); }
            set { this["ScrappedVisibility"] = value; }
        }

        /// <summary>
        /// Returned for GaugeStatuses.InAssembly.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("-1")]
        public int InAssemblyVisibility
        {
            get { return ((int)(this["InAssemblyVisibility"])); }
            set { this["InAssemblyVisibility"] = value; }
        }

        /// <summary>
        /// Returned for GaugeStatuses.InCalibration; its default of 0 shows such items ghosted
        /// rather than hiding them.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("0")]
        public int InCalibrationVisibility
        {
            get { return ((int)(this["InCalibrationVisibility"])); }
            set { this["InCalibrationVisibility"] = value; }
        }

        /// <summary>
        /// Returned for GaugeStatuses.Lost.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("-1")]
        public int LostVisibility
        {
            get { return ((int)(this["LostVisibility"])); }
            set { this["LostVisibility"] = value; }
        }

        /// <summary>
        /// Returned for GaugeStatuses.Offsite.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("-1")]
        public int OffsiteVisibility
        {
            get { return ((int)(this["OffsiteVisibility"])); }
            set { this["OffsiteVisibility"] = value; }
        }

        /// <summary>
        /// Returned for GaugeStatuses.InRepair; like InCalibrationVisibility it defaults to 0, show
        /// ghosted.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("0")]
        public int InRepairVisibility
        {
            get { return ((int)(this["InRepairVisibility"])); }
            set { this["InRepairVisibility"] = value; }
        }

        /// <summary>
        /// Returned for GaugeStatuses.Unusable.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("-1")]
        public int UnusableVisibility
        {
            get { return ((int)(this["UnusableVisibility"])); }
            set { this["UnusableVisibility"] = value; }
        }

        /// <summary>
        /// Returned for GaugeStatuses.AssemblyCheckOut.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("-1")]
        public int AssemblyCheckOutVisibility
        {
            get { return ((int)(this["AssemblyCheckOutVisibility"])); }
            set { this["AssemblyCheckOutVisibility"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Formatting.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool ShowCountIndicator
        {
            get { return ((bool)(this["ShowCountIndicator"])); }
            set { this["ShowCountIndicator"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Interactive Vending Machines.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool ForceTakeScreenQtyDialog
        {
            get { return ((bool)(this["ForceTakeScreenQtyDialog"])); }
            set { this["ForceTakeScreenQtyDialog"] = value; }
        }

        /// <summary>
        /// Not browsable and not categorized.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("DEFAULT")]
        public string MyParentSite
        {
            get { return ((string)(this["MyParentSite"])); }
            set { this["MyParentSite"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Payment Kiosk Options.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool PaymentKiosk
        {
            get { return ((bool)(this["PaymentKiosk"])); }
            set { this["PaymentKiosk"] = value; }
        }

        /// <summary>
        /// Stored as a string although the default is numeric, so consumers must parse it;
        /// GetChoices returns null, so the grid accepts any text.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("50")]
        public string MaxCCBatchSpend
        {
            get { return ((string)(this["MaxCCBatchSpend"])); }
            set { this["MaxCCBatchSpend"] = value; }
        }

        /// <summary>
        /// Tax rates are strings, so the grid accepts any text and consumers must parse them. Each
        /// rate is paired with the TaxNType setting of the same number.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("0.0")]
        public string TaxRate1
        {
            get { return ((string)(this["TaxRate1"])); }
            set { this["TaxRate1"] = value; }
        }

        /// <summary>
        /// Same handling as TaxRate1.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("0.0")]
        public string TaxRate2
        {
            get { return ((string)(this["TaxRate2"])); }
            set { this["TaxRate2"] = value; }
        }

        /// <summary>
        /// Same handling as TaxRate1.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("0.0")]
        public string TaxRate3
        {
            get { return ((string)(this["TaxRate3"])); }
            set { this["TaxRate3"] = value; }
        }

        /// <summary>
        /// Browsable under Payment Kiosk Options and offered as free text.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("")]
        public string Tax1Type
        {
            get { return ((string)(this["Tax1Type"])); }
            set { this["Tax1Type"] = value; }
        }

        /// <summary>
        /// Same handling as Tax1Type.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("")]
        public string Tax2Type
        {
            get { return ((string)(this["Tax2Type"])); }
            set { this["Tax2Type"] = value; }
        }

        /// <summary>
        /// Same handling as Tax1Type.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("")]
        public string Tax3Type
        {
            get { return ((string)(this["Tax3Type"])); }
            set { this["Tax3Type"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Payment Kiosk Options.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("$")]
        public string CurrencySymbol
        {
            get { return ((string)(this["CurrencySymbol"])); }
            set { this["CurrencySymbol"] = value; }
        }

        /// <summary>
        /// From here through MerchantId, apart from CardReaderComport, these payment values are not
        /// in the browsable list; IsVisibleCentrally returns true for them, and they are
        /// categorized under Payment Kiosk Options.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("")]
        public string PaymentUrl
        {
            get { return ((string)(this["PaymentUrl"])); }
            set { this["PaymentUrl"] = value; }
        }

        /// <summary>
        /// Same central-only handling as PaymentUrl.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("")]
        public string PaymentUrlLogin
        {
            get { return ((string)(this["PaymentUrlLogin"])); }
            set { this["PaymentUrlLogin"] = value; }
        }

        /// <summary>
        /// IsMasked returns true only for this name, and IsVisibleCentrally also reports it.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("")]
        public string PaymentUrlPassword
        {
            get { return ((string)(this["PaymentUrlPassword"])); }
            set { this["PaymentUrlPassword"] = value; }
        }

        /// <summary>
        /// Same central-only handling as PaymentUrl.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("")]
        public string PaymentUrlDomain
        {
            get { return ((string)(this["PaymentUrlDomain"])); }
            set { this["PaymentUrlDomain"] = value; }
        }

        /// <summary>
        /// Holds an assembly-qualified type name chosen from PaymentAuthorizationChoices, which
        /// lists the non-abstract types in the application folder that implement an interface named
        /// IPaymentAuthorizer.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("")]
        public string PaymentAuthorization
        {
            get { return ((string)(this["PaymentAuthorization"])); }
            set { this["PaymentAuthorization"] = value; }
        }

        /// <summary>
        /// Same central-only handling as PaymentUrl.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("")]
        public string TokenizerClientId
        {
            get { return ((string)(this["TokenizerClientId"])); }
            set { this["TokenizerClientId"] = value; }
        }

        /// <summary>
        /// Same central-only handling as PaymentUrl.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("")]
        public string TokenizerUrl
        {
            get { return ((string)(this["TokenizerUrl"])); }
            set { this["TokenizerUrl"] = value; }
        }

        /// <summary>
        /// Same central-only handling as PaymentUrl.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("")]
        public string ZipCode
        {
            get { return ((string)(this["ZipCode"])); }
            set { this["ZipCode"] = value; }
        }

        /// <summary>
        /// Read-only through _readOnly but browsable. GetChoices queries the available COM ports on
        /// every call.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("")]
        public string CardReaderComport
        {
            get { return ((string)(this["CardReaderComport"])); }
            set { this["CardReaderComport"] = value; }
        }

        /// <summary>
        /// Same central-only handling as PaymentUrl.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("")]
        public string MerchantId
        {
            get { return ((string)(this["MerchantId"])); }
            set { this["MerchantId"] = value; }
        }

        /// <summary>
        /// GetChoices restricts it to the two currency codes listed there.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("USD")]
        public string Currency
        {
            get { return ((string)(this["Currency"])); }
            set { this["Currency"] = value; }
        }

        /// <summary>
        /// Not browsable and not categorized.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("")]
        public string DefaultEmailAddress
        {
            get { return ((string)(this["DefaultEmailAddress"])); }
            set { this["DefaultEmailAddress"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, with no category.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool AllowLogoutWhileOpen
        {
            get { return ((bool)(this["AllowLogoutWhileOpen"])); }
            set { this["AllowLogoutWhileOpen"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Passive Vending Machines.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool LocalItemsOutOnly
        {
            get { return ((bool)(this["LocalItemsOutOnly"])); }
            set { this["LocalItemsOutOnly"] = value; }
        }

        /// <summary>
        /// Not browsable and not categorized.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("")]
        public string MySiteId
        {
            get { return ((string)(this["MySiteId"])); }
            set { this["MySiteId"] = value; }
        }

        /// <summary>
        /// Not browsable and not categorized.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool SiteDeactivated
        {
            get { return ((bool)(this["SiteDeactivated"])); }
            set { this["SiteDeactivated"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, with no category.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool AllowAdjustTempBins
        {
            get { return ((bool)(this["AllowAdjustTempBins"])); }
            set { this["AllowAdjustTempBins"] = value; }
        }

        /// <summary>
        /// Read-only through _readOnly and filed under RFID Printing. Its choices are a none entry
        /// with an empty value followed by each installed printer name.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("")]
        public string RFIDPrinter
        {
            get { return ((string)(this["RFIDPrinter"])); }
            set { this["RFIDPrinter"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Passive Vending Machines.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("True")]
        public bool SilentModeAllowDetails
        {
            get { return ((bool)(this["SilentModeAllowDetails"])); }
            set { this["SilentModeAllowDetails"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under RFID Printing.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("")]
        public string DefaultRfidPrintReport
        {
            get { return ((string)(this["DefaultRfidPrintReport"])); }
            set { this["DefaultRfidPrintReport"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Formatting.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool ReceiveScreenImages
        {
            get { return ((bool)(this["ReceiveScreenImages"])); }
            set { this["ReceiveScreenImages"] = value; }
        }

        /// <summary>
        /// Free text; empty means no confirmation dialog. Browsable under Passive Vending Machines.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("")]
        [SettingsDescription("If text is supplied, ATR will place this text in a yes/no dialog and require confirmation before unlocking the door/drawer of a passive issue device.")]
        public string UnlockPrompt
        {
            get { return ((string)(this["UnlockPrompt"])); }
            set { this["UnlockPrompt"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Formatting.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("When True, items or bins that are unavailable to the current user will be removed from the Issue screen.  When False (Default), the items will continue to display as ghosted.")]
        public bool HideRestrictedItems
        {
            get { return ((bool)(this["HideRestrictedItems"])); }
            set { this["HideRestrictedItems"] = value; }
        }

        /// <summary>
        /// GetChoices restricts it to 0, 2, 4, 8 or 12, with 0 meaning the card count is chosen
        /// automatically. Two card-line choices carry a display note limiting this to 4.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("0")]
        [SettingsDescription("Allows users to determine the number of cards that displays on the issue screen when in card view. Default = 0 (Typically 6 with 800x600 screen resolution). Max is limited by physical screen size, etc.")]
        public int NumberOfCards
        {
            get { return ((int)(this["NumberOfCards"])); }
            set { this["NumberOfCards"] = value; }
        }

        /// <summary>
        /// Free integer entry because GetChoices has no case for it; browsable under Formatting.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("10")]
        public int NumberOfFavorites
        {
            get { return ((int)(this["NumberOfFavorites"])); }
            set { this["NumberOfFavorites"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Formatting; the card-line choices refer to it by
        /// the value AltBinDesc.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("")]
        public string AltBinDesc
        {
            get { return ((string)(this["AltBinDesc"])); }
            set { this["AltBinDesc"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under RFID Printing, paired with PrinterYOffset.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("0")]
        public int PrinterXOffset
        {
            get { return ((int)(this["PrinterXOffset"])); }
            set { this["PrinterXOffset"] = value; }
        }

        /// <summary>
        /// Same handling as PrinterXOffset.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("0")]
        public int PrinterYOffset
        {
            get { return ((int)(this["PrinterYOffset"])); }
            set { this["PrinterYOffset"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Passive Vending Machines.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool WarnOnForeignTagReturn
        {
            get { return ((bool)(this["WarnOnForeignTagReturn"])); }
            set { this["WarnOnForeignTagReturn"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Administrative Functions.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool AllowToolbags
        {
            get { return ((bool)(this["AllowToolbags"])); }
            set { this["AllowToolbags"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Formatting.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool EnableSearchByKeyword
        {
            get { return ((bool)(this["EnableSearchByKeyword"])); }
            set { this["EnableSearchByKeyword"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Interactive Vending Machines.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool ShoppingCartIssue
        {
            get { return ((bool)(this["ShoppingCartIssue"])); }
            set { this["ShoppingCartIssue"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Formatting.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool DisableSuggestedToolbag
        {
            get { return ((bool)(this["DisableSuggestedToolbag"])); }
            set { this["DisableSuggestedToolbag"] = value; }
        }

        /// <summary>
        /// Not browsable and not categorized.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool ShowBinComments
        {
            get { return ((bool)(this["ShowBinComments"])); }
            set { this["ShowBinComments"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, with no category.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("When True, a pop up message will display confirming the current lot number being issued and the expiration date of that lot.  Default = False")]
        public bool IssueLotConfirmation
        {
            get { return ((bool)(this["IssueLotConfirmation"])); }
            set { this["IssueLotConfirmation"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, with no category.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool ForceKitInspection
        {
            get { return ((bool)(this["ForceKitInspection"])); }
            set { this["ForceKitInspection"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Formatting.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool EnableItemCrossReferenceLookup
        {
            get { return ((bool)(this["EnableItemCrossReferenceLookup"])); }
            set { this["EnableItemCrossReferenceLookup"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, with no category.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("When set to True, the time it took to complete the checklist will be recorded in  the transaction details. Default = False")]
        public bool RecordChecklistDuration
        {
            get { return ((bool)(this["RecordChecklistDuration"])); }
            set { this["RecordChecklistDuration"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, with no category.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool ChecklistAfterOpen
        {
            get { return ((bool)(this["ChecklistAfterOpen"])); }
            set { this["ChecklistAfterOpen"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, with no category.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        [SettingsDescription("If False a door will not open when an item is returned in repair to an interactive vending machine.  If True, a door will open if an item is returned in repair.  Default = False")]
        public bool InRepairReturnOpensBin
        {
            get { return ((bool)(this["InRepairReturnOpensBin"])); }
            set { this["InRepairReturnOpensBin"] = value; }
        }

        /// <summary>
        /// Not browsable and not categorized.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool AllowIssueInactiveGauge
        {
            get { return ((bool)(this["AllowIssueInactiveGauge"])); }
            set { this["AllowIssueInactiveGauge"] = value; }
        }

        /// <summary>
        /// Browsable outside EDrawer mode, under Administrative Functions.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("True")]
        [SettingsDescription("If TRUE, Will download the Linked Files during sync process.If False, Will not download Linked Files during sync process.  Default = True")]
        public bool DownloadLinkedFiles
        {
            get { return ((bool)(this["DownloadLinkedFiles"])); }
            set { this["DownloadLinkedFiles"] = value; }
        }

        /// <summary>
        /// Every CardLine setting takes one of the field names offered by the CardLine case in
        /// GetChoices, where None leaves the slot empty. All of them are filed under Card View
        /// Fields.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("Item")]
        [SettingsDescription("First field on the line immediately under the picture. Default = Item")]
        public string CardLine1Field1
        {
            get { return ((string)(this["CardLine1Field1"])); }
            set { this["CardLine1Field1"] = value; }
        }

        /// <summary>
        /// Same choices as CardLine1Field1.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("Qty")]
        [SettingsDescription("Second field on the line immediately under the picture. Default = Qty")]
        public string CardLine1Field2
        {
            get { return ((string)(this["CardLine1Field2"])); }
            set { this["CardLine1Field2"] = value; }
        }

        /// <summary>
        /// Same choices as CardLine1Field1.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("Description1")]
        [SettingsDescription("Second line under the picture. Default = Description1")]
        public string CardLine2
        {
            get { return ((string)(this["CardLine2"])); }
            set { this["CardLine2"] = value; }
        }

        /// <summary>
        /// Percent of the card height; GetChoices restricts it to 0, 25, 50 or 75, with 0 hiding
        /// the image.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("75")]
        [SettingsDescription("Determines the size of the image on the card (a smaller image will allow for more lines of text). Default = 75% of card")]
        public int CardImageSize
        {
            get { return ((int)(this["CardImageSize"])); }
            set { this["CardImageSize"] = value; }
        }

        /// <summary>
        /// Same choices as CardLine1Field1.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("Comments")]
        [SettingsDescription("Third line under the picture (depends on image size and amount of characters in CardLine2). Default = Comments")]
        public string CardLine3
        {
            get { return ((string)(this["CardLine3"])); }
            set { this["CardLine3"] = value; }
        }

        /// <summary>
        /// Same choices as CardLine1Field1.
        /// </summary>
        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("Description2")]
        [SettingsDescription("Fourth line under the picture (depends on images size, number of cards, and the amount of characters in CardLine2 and CardLine3). Default = Description2")]
        public string CardLine4
        {
            get { return ((string)(this["CardLine4"])); }
            set { this["CardLine4"] = value; }
        }

        /// <summary>
        /// Guards creation in GetCribSettings, so two threads asking for the same new crib cannot
        /// both add it; Dictionary.Add would throw on the second.
        /// </summary>
        private static object _syncObject = new object();

        /// <summary>
        /// Used for the default instance: it wires both handlers, so only instances built this way
        /// restart the timed sync when saved.
        /// </summary>
        public Settings()
        {
            this.SettingChanging += this.SettingChangingEventHandler;
            this.SettingsSaving += this.SettingsSavingEventHandler;
        }

        /// <summary>
        /// Creates a crib-level instance whose settings key is the crib number string, so each
        /// crib's values are stored apart from the default ones. Only SettingChanging is wired
        /// here, and that handler's license and timer checks apply to the default instance alone.
        /// </summary>
        public Settings(string crib)
            : base(crib)
        {
            Context["SettingsKey"] = crib; // Mono's ApplicationSettingsBase leaves the key out of the context the providers read
            this.SettingChanging += this.SettingChangingEventHandler;
        }

        /// <summary>
        /// Runs before each property setter stores its value; setting e.Cancel makes the base class
        /// drop the assignment. The three checks are independent, and the value is never compared
        /// with the old one, so reassigning the same value still prompts or sets a flag.
        /// </summary>
        private void SettingChangingEventHandler(object sender, System.Configuration.SettingChangingEventArgs e)
        {
            if (this == defaultInstance)
            {
                if ((!String.IsNullOrEmpty(e.SettingName)) && (e.SettingName.Equals("NotifyOnLicenseExpiry", StringComparison.CurrentCultureIgnoreCase)))
                {
                    // The cast relies on the value arriving as a bool, which holds when it comes
                    // through the typed property.
                    bool newValue = (bool)e.NewValue;
                    // Only a switch to false prompts; this includes assigning false when the
                    // option is already false.
                    if (!newValue)
                    {
                        string msg = ATRMessage.You_are_changing_the_NotifyOnLicenseExpiry_option_to_false_Are_you_sure;
                        // OnWarningMessage returns the user's answer, so the setter waits for it;
                        // No leaves the stored value unchanged.
                        if (ATRLiteManager.Global.OnWarningMessage(msg, MessageBoxButtons.YesNo) == DialogResult.No)
                        {
                            // cancel change
                            e.Cancel = true;
                        }
                    }
                }
            }

            // Checked on every instance, whatever the value; only the default instance's Save acts
            // on the flag.
            if (e.SettingName.Equals("EnableDebugLogging", StringComparison.CurrentCultureIgnoreCase))
            {
                // Since some properties in config file log4net must change, we need to set a flag so
                // the log4net properties can be updated when the Save function is called. 
                _debugLoggingChanged = true;
            }

            if (this == defaultInstance)
            {
                // Compares the name case-insensitively against each entry, so UploadInterval,
                // DownloadInterval, FullSyncInterval or ChangeTracking all qualify.
                if ((!String.IsNullOrEmpty(e.SettingName)) && (requireTimerRestartList.Any(q => e.SettingName.Equals(q.ToString(), StringComparison.CurrentCultureIgnoreCase))))
                {
                    _requireTimerRestart = true;
                }
            }

        }

        /// <summary>
        /// Combines the stored flag with a live check on the global machine manager, queried each
        /// time the property is read.
        /// </summary>
        public bool PassiveOpenOnAuthentication
        {
            get
            {
                return this.OpenOnAuthentication && MachineManager.GlobalManager.HavePassiveIssueMachine();
            }
        }

        /// <summary>
        /// Raised by the base Save before the values are written. It never sets Cancel, so saving
        /// always continues, and clearing the flag keeps later saves from restarting the sync
        /// again.
        /// </summary>
        private void SettingsSavingEventHandler(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_requireTimerRestart)
            {
                ATRLiteManager.Global.BeginTimedSync();
                _requireTimerRestart = false;
            }

        }

        // use this instead ApplicationSettingsBase.Upgrade()
        public override void Upgrade()
        {
            // Upgrades the default values first, then the synchronization settings, then each crib
            // listed in MyCribs; a crib instance upgrades only itself because it is not Default.
            base.Upgrade();
            if (this == Settings.Default)
            {
                CMAppSync.SyncSettings.Default.Upgrade();
                if (MyCribs != null && MyCribs.Count > 0)
                {
                    int crib;
                    Settings cribSetting;
                    foreach (string s in MyCribs)
                    {
                        // A non-numeric entry throws here, stops the loop and leaves the remaining
                        // cribs un-upgraded.
                        crib = int.Parse(s);
                        // Going through GetCribSettings creates and caches a crib instance that
                        // was not loaded yet; the null machine type is ignored.
                        cribSetting = (Settings)Settings.Default.GetCribSettings(crib, null);
                        cribSetting.Upgrade();
                    }
                }

            }
        }

        /// <summary>
        /// Returns true both when the crib's instance says skip and when no instance for the crib
        /// has been created yet. Example: GetSkipIssue(7) before any GetCribSettings(7) call
        /// returns true, whatever is stored for crib 7.
        /// </summary>
        public static bool GetSkipIssue(int crib)
        {
            Settings cribSetting = _cribSettings.ContainsKey(crib) ? _cribSettings[crib] : null;
            return (cribSetting == null || cribSetting.SkipIssue);
        }

        public static bool GetSkipIssue(string crib)
        {
            // int.Parse throws FormatException for a non-numeric string and ArgumentNullException
            // for null.
            int cribInt = int.Parse(crib);
            return BOL.Properties.Settings.GetSkipIssue(cribInt);
        }

        public static Type GetMachineType(int crib)
        {
            // Returns null for a crib with no cached instance; otherwise Type.GetType, which
            // returns null for a name it cannot find instead of throwing.
            Settings cribSetting = _cribSettings.ContainsKey(crib) ? _cribSettings[crib] : null;
            if (cribSetting != null)
            {
                return Type.GetType(cribSetting.HardwareType);
            }
            return null;
        }

        public static Type GetMachineType(string crib)
        {
            // Same parsing rules as the string overload of GetSkipIssue.
            int cribInt = int.Parse(crib);
            return GetMachineType(cribInt);
        }

        #region ISettingsHelper Members

        /// <summary>
        /// Ignores machineType and always returns the shared default instance.
        /// </summary>
        public ApplicationSettingsBase GetDefaultSettings(Type machineType)
        {
            return Default;
        }


        public ApplicationSettingsBase GetCribSettings(int crib, Type machineType)
        {
            // Creates the crib's instance on first request, then returns the cached object on
            // every later call; machineType is never consulted.
            lock (_syncObject)
            {
                if (!_cribSettings.ContainsKey(crib))
                {
                    // this will implicitly use the Application's .config file
                    Settings cribSetting = new Settings(crib.ToString());
                    _cribSettings.Add(crib, cribSetting);
                }
                return _cribSettings[crib];
            }
        }

        #endregion

        #region hide base class settings members

        /// <summary>
        /// Passes straight through to the base class, so behavior is the same as the base property.
        /// </summary>
        public override SettingsPropertyCollection Properties
        {
            get
            {
                return base.Properties;
            }
        }

        /// <summary>
        /// Also a pass-through to the base class.
        /// </summary>
        public override SettingsPropertyValueCollection PropertyValues
        {
            get
            {
                return base.PropertyValues;
            }
        }
        #endregion

        // use this instead of ApplicationSettingsBase.Save()
        public override void Save()
        {
            // Writes the default values first; this raises SettingsSaving and may restart the
            // timed sync. Each crib in MyCribs is saved next, and the log4net thresholds are
            // rewritten last if EnableDebugLogging changed.
            base.Save();
            if (this == Settings.Default)
            {
                if (MyCribs != null && MyCribs.Count > 0)
                {
                    int crib;
                    Settings cribSetting;
                    foreach (string s in MyCribs)
                    {
                        // A non-numeric entry throws here; the default values are already saved,
                        // but later cribs and the log file update are skipped.
                        crib = int.Parse(s);
                        cribSetting = (Settings)Settings.Default.GetCribSettings(crib, null);
                        // On a crib instance this override runs only the base save, because that
                        // instance is not Default.
                        cribSetting.Save();
                    }
                }
                // SetLogFileOptions catches and logs its own errors, so the flag is cleared even
                // when rewriting the file failed.
                if (_debugLoggingChanged)
                {
                    SetLogFileOptions(this.EnableDebugLogging);
                    _debugLoggingChanged = false;
                }
            }
        }

        #region show only options on the Admin Tool
        /// <summary>
        /// Used by the properties grid to decide which properties should appear. The idea is to trim the number of properties
        /// we want to maintain.
        /// </summary>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        public bool IsBrowsable(string propertyName)
        {
            // BrowsableProperties builds the list on its first call, so the first IsBrowsable call
            // in EDrawer mode also overwrites several default settings and saves them.
            // List.Contains makes the match case-sensitive.
            return (BrowsableProperties() != null && BrowsableProperties().Contains(propertyName));
        }

        /// <summary>
        /// Builds the browsable name list once and returns the cached list afterwards; a later
        /// change to EDrawer or ChangeTracking does not rebuild it.
        /// </summary>
        private static List<string> BrowsableProperties()
        {
            if (_browsables == null)
            {
                _browsables = new List<string>();
                // EDrawer mode offers a short list and pins several hidden options to fixed
                // values.
                if (Settings.Default.EDrawer)
                {
                    _browsables.Add("AllowReturns");
                    _browsables.Add("BadgeGoodAsPIN");
                    _browsables.Add("DefaultEmployee");
                    _browsables.Add("DownloadInterval");
                    _browsables.Add("OpenOnAuthentication");
                    _browsables.Add("ShowLoginList");
                    _browsables.Add("ShowLoginTextInput");
                    _browsables.Add("TakeScreenSeedQuantity");
                    _browsables.Add("Timeout");
                    _browsables.Add("UploadInterval");
                    _browsables.Add("WebServiceUrl");
                    _browsables.Add("TakeScreenTimeout");
                    _browsables.Add("TakeScreenBookOnTimeout");
                    // set all the properties to non-representative variables
                    Default.SkinStyle = "Sharp";
                    // Each assignment passes through SettingChangingEventHandler. Default.Save
                    // then writes them and saves every crib in MyCribs, so any IsBrowsable call
                    // can trigger a full save.
                    Default.StopLoginOnDisconnect = false;
                    Default.AllowSetupMode = true;
                    Default.AllowOfflineReturn = true;
                    Default.AllowOfflineEmployeeUpdate = true;
                    Default.CostCentersFirst = false;
                    Default.LetTriggerCheckAccess = false;
                    Default.ApplicationFont = new Font("Microsoft Sans Serif", (float)17.25);
                    Default.ListFont = new Font("Microsoft Sans Serif", (float)23.25);
                    Default.Save();
                }
                else
                {
                    _browsables.Add("AllowChangePin");
                    _browsables.Add("AllowCount");
                    _browsables.Add("AllowReceive");
                    _browsables.Add("AllowReturns");
                    _browsables.Add("AllowSetupMode");
                    _browsables.Add("AllowTransHistory");
                    _browsables.Add("BadgeGoodAsPIN");
                    _browsables.Add("CatalogUrl");
                    _browsables.Add("CostCentersFirst");
                    _browsables.Add("DefaultEmployee");
                    _browsables.Add("DownloadInterval");
                    _browsables.Add("GroupTransByItemClass");
                    _browsables.Add("HideUser1");
                    _browsables.Add("HideUser2");
                    _browsables.Add("HideUser3");
                    _browsables.Add("HideUser4");
                    _browsables.Add("HideUser5");
                    _browsables.Add("HideUser6");
                    _browsables.Add("HogScreen");
                    _browsables.Add("IssueButtonSaysOpen");
                    _browsables.Add("ListByItem");
                    _browsables.Add("LockDefaultUDFs");
                    _browsables.Add("LogoutOnIssue");
                    _browsables.Add("NotifyOnLicenseExpiry");
                    _browsables.Add("OpenOnAuthentication");
                    _browsables.Add("Ping");
                    _browsables.Add("PingReachesDb");
                    _browsables.Add("PingTimeout");
                    _browsables.Add("RapidScanNoConfirm");
                    _browsables.Add("ReceiveByPO");
                    _browsables.Add("RestrictColumnLayout");
                    _browsables.Add("RFIDReportMyTagsOnly");
                    _browsables.Add("RfidReturnEmployeeTrumpsTag");
                    _browsables.Add("RFIDUnassignExpendableOnISSUE");
                    _browsables.Add("ShowLoginList");
                    _browsables.Add("ShowLoginTextInput");
                    _browsables.Add("ShowRFIDDetails");
                    _browsables.Add("ShowRFIDItemsOut");
                    _browsables.Add("SilentMode");
                    _browsables.Add("SilentModeShowSummary");
                    _browsables.Add("SiteFiltering");
                    _browsables.Add("SkipIssue");
                    _browsables.Add("StopLoginOnDisconnect");
                    _browsables.Add("TakeScreenSeedQuantity");
                    _browsables.Add("Timeout");
                    _browsables.Add("TransactionMessage");
                    _browsables.Add("TransHistoryFirst");
                    _browsables.Add("UploadInterval");
                    _browsables.Add("UsePassword");
                    _browsables.Add("VendReworkedFirst");
                    _browsables.Add("WebServiceUrl");
                    _browsables.Add("AllowFavorites");
                    _browsables.Add("AllowItemInfo");
                    _browsables.Add("CardViewDefault");
                    _browsables.Add("CarouselViewDefault");
                    _browsables.Add("AllowCardView");
                    _browsables.Add("AllowCarouselView");
                    _browsables.Add("AllowGridView");
                    _browsables.Add("FavoritesFirst");
                    _browsables.Add("LogShutdown");
                    _browsables.Add("LogStartup");
                    _browsables.Add("RFIDLogEmployees");
                    _browsables.Add("RFIDLogUnlock");
                    _browsables.Add("LetTriggerCheckAccess");
                    _browsables.Add("StoreStockoutsInEventLog");
                    _browsables.Add("RecordStockouts");
                    _browsables.Add("DisableOpenAfterIssue");
                    _browsables.Add("EnforceDoorRestrictions");
                    _browsables.Add("AltDescField");
                    _browsables.Add("CribBinLotNoProcess");
                    _browsables.Add("AllowWorkOrders");
                    _browsables.Add("LimitItemsForWorkOrder");
                    _browsables.Add("TakeScreenTimeout");
                    _browsables.Add("TakeScreenBookOnTimeout");
                    _browsables.Add("BatchUpload");
                    _browsables.Add("ItemsOutHideZPQName");
                    _browsables.Add("ItemsOutAllCribsDefault");
                    _browsables.Add("NotesInstructions");
                    _browsables.Add("SuppressReturns");
                    _browsables.Add("DisableCostCenterGrid");
                    _browsables.Add("HighVisibility");
                    _browsables.Add("CheckoutTimeLimitReminder");
                    _browsables.Add("AllowReissues");
                    _browsables.Add("SkinStyle");
                    _browsables.Add("ReissueAllCribsDefault");
                    _browsables.Add("ShowAllSites");
                    _browsables.Add("ReceiveByASNPackingListNumber");
                    _browsables.Add("ScrapReturnOpensBin");
                    _browsables.Add("PrintItemsOut");
                    _browsables.Add("PrintItemsOutRequiresCredentials");
                    _browsables.Add("HideEmployeeSiteDefault");
                    _browsables.Add("DefaultLanguage");
                    _browsables.Add("AltLang1");
                    _browsables.Add("AltLang2");
                    _browsables.Add("AltLang3");
                    _browsables.Add("AltLang4");
                    _browsables.Add("PrintIssueReceipt");
                    _browsables.Add("CaptureImages");
                    _browsables.Add("ImageCaptureInterval");
                    _browsables.Add("ImageStorageLimit");
                    // conditional options - will be removed if conditions aren't met.
                    _browsables.Add("AllowOfflineReturn");
                    _browsables.Add("BookOnHardwareFailure");
                    _browsables.Add("RequireLoginForReturn");
                    // FullSyncInterval is offered only if ChangeTracking was already true when
                    // this list was first built.
                    if (Default.ChangeTracking)
                    {
                        _browsables.Add("FullSyncInterval");
                    }
                    _browsables.Add("SyncOnlyMode");
                    _browsables.Add("EnableDebugLogging");
                    _browsables.Add("AllowForeignButton");
                    _browsables.Add("HideBadgeNumber");
                    _browsables.Add("BarCodeDelay");
                    _browsables.Add("UnknownBadgeCreatesEmployee");
                    _browsables.Add("RedFlagLimitSetting");
                    _browsables.Add("TakeScreenShoppingList");
                    _browsables.Add("AllowMultiReturns");
                    _browsables.Add("TakeScreenConfirmOverIssue");
                    _browsables.Add("ShowLastLogin");
                    _browsables.Add("ShowLastCount");
                    _browsables.Add("ShowLastNote");
                    _browsables.Add("LightBarOnBadgeScreen");
                    _browsables.Add("ShowCabinetStatus");
                    _browsables.Add("ItemGhostColor");
                    _browsables.Add("AllowFlushAndSync");
                    _browsables.Add("LogEmployeeEvent");
                    _browsables.Add("BatchEventLogUpload");
                    _browsables.Add("ShowGroupIssueButton");
                    _browsables.Add("AllowEmployeeRFIDAssignment");
                    _browsables.Add("CheckedInVisibility");
                    _browsables.Add("InactiveVisibility");
                    _browsables.Add("OutOfServiceVisibility");
                    _browsables.Add("ScrappedVisibility");
                    _browsables.Add("InAssemblyVisibility");
                    _browsables.Add("InCalibrationVisibility");
                    _browsables.Add("LostVisibility");
                    _browsables.Add("OffsiteVisibility");
                    _browsables.Add("InRepairVisibility");
                    _browsables.Add("UnusableVisibility");
                    _browsables.Add("AssemblyCheckOutVisibility");
                    _browsables.Add("ShowCountIndicator");
                    _browsables.Add("ForceTakeScreenQtyDialog");
                    _browsables.Add("AllowLogoutWhileOpen");
                    _browsables.Add("PaymentKiosk");
                    _browsables.Add("CCBINRestriction");
                    _browsables.Add("BatchCCTransUploadInterval");
                    _browsables.Add("MaxCCBatchSpend");
                    _browsables.Add("TaxRate1");
                    _browsables.Add("Tax1Type");
                    _browsables.Add("TaxRate2");
                    _browsables.Add("Tax2Type");
                    _browsables.Add("TaxRate3");
                    _browsables.Add("Tax3Type");
                    _browsables.Add("CurrencySymbol");
                    _browsables.Add("Currency");
                    _browsables.Add("CardReaderComport");
                    _browsables.Add("LocalItemsOutOnly");
                    _browsables.Add("SilentModeAllowDetails");
                    _browsables.Add("AllowAdjustTempBins");
                    _browsables.Add("RFIDPrinter");
                    _browsables.Add("DefaultRfidPrintReport");
                    _browsables.Add("ReceiveScreenImages");
                    _browsables.Add("UnlockPrompt");
                    _browsables.Add("HideRestrictedItems");
                    _browsables.Add("NumberOfCards");
                    _browsables.Add("NumberOfFavorites");
                    _browsables.Add("AltBinDesc");
                    _browsables.Add("PrinterXOffset");
                    _browsables.Add("PrinterYOffset");
                    _browsables.Add("WarnOnForeignTagReturn");
                    _browsables.Add("AllowToolbags");
                    _browsables.Add("EnableSearchByKeyword");
                    _browsables.Add("ShoppingCartIssue");
                    _browsables.Add("DisableSuggestedToolbag");
                    _browsables.Add("IssueLotConfirmation");
                    _browsables.Add("ForceKitInspection");
                    _browsables.Add("EnableItemCrossReferenceLookup");
                    _browsables.Add("RecordChecklistDuration");
                    _browsables.Add("ChecklistAfterOpen");
                    _browsables.Add("ShowNonRFIDItemsOut");
                    _browsables.Add("InRepairReturnOpensBin");
                    _browsables.Add("DownloadLinkedFiles");
                    _browsables.Add("CardLine1Field1");
                    _browsables.Add("CardLine1Field2");
                    _browsables.Add("CardLine2");
                    _browsables.Add("CardLine3");
                    _browsables.Add("CardLine4");
                    _browsables.Add("CardImageSize");

                }
            }
            // Returns the cached list itself, so a caller that modifies it changes every later
            // IsBrowsable answer.
            return _browsables;
        }

        #endregion

        #region ILicenseInfoProvider Members

        /// <summary>
        /// Result of GaugeStatuses translates to the associated ATR Legacy setting option value
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        internal int GetItemsOutOption(GaugeStatuses status)
        {
            // Maps a gauge status to its visibility setting, whose values follow _itemsOutChoices.
            // Example: Lost returns LostVisibility, -1 by default, meaning don't show, while
            // InRepair returns 0 by default, meaning show ghosted. A status without a case returns
            // 1, meaning show.
            switch (status)
            {
                case GaugeStatuses.Available:
                    return CheckedInVisibility;
                case GaugeStatuses.InAssembly:
                    return InAssemblyVisibility;
                case GaugeStatuses.AssemblyCheckOut:
                    return AssemblyCheckOutVisibility;
                case GaugeStatuses.Inactive:
                    return InactiveVisibility;
                case GaugeStatuses.InCalibration:
                    return InCalibrationVisibility;
                case GaugeStatuses.InRepair:
                    return InRepairVisibility;
                case GaugeStatuses.Lost:
                    return LostVisibility;
                case GaugeStatuses.Offsite:
                    return OffsiteVisibility;
                case GaugeStatuses.OutOfService:
                    return OutOfServiceVisibility;
                case GaugeStatuses.Scrapped:
                    return ScrappedVisibility;
                case GaugeStatuses.Unusable:
                    return UnusableVisibility;
                default:
                    // if we don't know what it is, show it.
                    return 1;
            }
        }
        #endregion

        #region IProvideSettingsChoices

        /// <summary>
        /// Lists each category once, in the order Distinct first meets it while walking the table's
        /// values.
        /// </summary>
        public IEnumerable<string> GetAllCategories()
        {
            // Have to scope this since distinct will conflict
            return new List<String>(GetPropertyCategories().Select(o => o.Value).Distinct());
        }

        public string GetCategory(string propertyName)
        {
            // A name missing from the table, including browsable names without a category, yields
            // an empty string; lookup is case-sensitive.
            if (!GetPropertyCategories().ContainsKey(propertyName))
            {
                return string.Empty;
            }

            return GetPropertyCategories()[propertyName];
        }

        public bool IsVisibleCentrally(string propertyName)
        {
            // True only for the payment names in _cmOnlyOptions, using an exact, case-sensitive
            // match.
            return _cmOnlyOptions.Contains(propertyName);
        }

        private static Dictionary<string, string> GetPropertyCategories()
        {
            // Builds the name-to-category table on first use and reuses it afterwards.
            if (_propertyCategories == null)
            {
                _propertyCategories = new Dictionary<string, string>();

                // The EDrawer flag of the default instance at this first call picks the table for
                // the rest of the process.
                if (Settings.Default.EDrawer)
                {                    
                    //EDawer categories
                    _propertyCategories.Add("AllowReturns", "Administrative Functions");
                    // Dictionary.Add throws ArgumentException on a repeated name, so adding a name
                    // twice to either branch would make every category lookup fail.
                    _propertyCategories.Add("AllowSetupMode", "Administrative Functions");
                    _propertyCategories.Add("ApplicationFont", "Formatting");
                    _propertyCategories.Add("BadgeGoodAsPIN", "Formatting");
                    _propertyCategories.Add("DownloadInterval", "Administrative Functions");
                    _propertyCategories.Add("ListFont", "Formatting");
                    _propertyCategories.Add("OpenOnAuthentication", "Passive Vending Machines");
                    _propertyCategories.Add("ShowLoginList", "Formatting");
                    _propertyCategories.Add("ShowLoginTextInput", "Formatting");
                    _propertyCategories.Add("TakeScreenSeedQuantity", "Interactive Vending Machines");
                    _propertyCategories.Add("Timeout", "Formatting");
                    _propertyCategories.Add("DefaultEmployee", "Administrative Functions");
                    _propertyCategories.Add("TakeScreenTimeout", "Interactive Vending Machines");
                    _propertyCategories.Add("TakeScreenBookOnTimeout", "Interactive Vending Machines");
                    _propertyCategories.Add("AltDescField", "Formatting");
                    _propertyCategories.Add("SkinStyle", "Formatting");
                    _propertyCategories.Add("DefaultLanguage", "Languages");
                    _propertyCategories.Add("AltLang1", "Languages");
                    _propertyCategories.Add("AltLang2", "Languages");
                    _propertyCategories.Add("AltLang3", "Languages");
                    _propertyCategories.Add("AltLang4", "Languages");
                }
                else
                {
                    _propertyCategories = new Dictionary<string, string>();
                    //ATR categories
                    _propertyCategories.Add("AllowChangePin", "Administrative Functions");
                    _propertyCategories.Add("AllowCount", "Administrative Functions");
                    _propertyCategories.Add("AllowReceive", "Administrative Functions");
                    _propertyCategories.Add("AllowReturns", "Administrative Functions");
                    _propertyCategories.Add("AllowSetupMode", "Administrative Functions");
                    _propertyCategories.Add("AllowTransHistory", "Administrative Functions");
                    _propertyCategories.Add("AllowReissues", "Administrative Functions");
                    _propertyCategories.Add("AllowToolbags", "Administrative Functions");
                    _propertyCategories.Add("BadgeGoodAsPIN", "Formatting");
                    _propertyCategories.Add("CostCentersFirst", "Cost Centers Screen");
                    _propertyCategories.Add("DownloadInterval", "Administrative Functions");
                    _propertyCategories.Add("DragScroll", "Formatting");
                    _propertyCategories.Add("GroupTransByItemClass", "Transaction History Screen");
                    _propertyCategories.Add("HideUser1", "Cost Centers Screen");
                    _propertyCategories.Add("HideUser2", "Cost Centers Screen");
                    _propertyCategories.Add("HideUser3", "Cost Centers Screen");
                    _propertyCategories.Add("HideUser4", "Cost Centers Screen");
                    _propertyCategories.Add("HideUser5", "Cost Centers Screen");
                    _propertyCategories.Add("HideUser6", "Cost Centers Screen");
                    _propertyCategories.Add("HogScreen", "Formatting");
                    _propertyCategories.Add("IssueButtonSaysOpen", "Formatting");
                    _propertyCategories.Add("ListByItem", "Formatting");
                    _propertyCategories.Add("LockDefaultUDFs", "Cost Centers Screen");
                    _propertyCategories.Add("LogoutOnIssue", "Formatting");
                    _propertyCategories.Add("NotifyOnLicenseExpiry", "Administrative Functions");
                    _propertyCategories.Add("OpenOnAuthentication", "Passive Vending Machines");
                    _propertyCategories.Add("RapidScanNoConfirm", "Interactive Vending Machines");
                    _propertyCategories.Add("ReceiveByPO", "Administrative Functions");
                    _propertyCategories.Add("RestrictColumnLayout", "Administrative Functions");
                    _propertyCategories.Add("RFIDReportMyTagsOnly", "Passive Vending Machines");
                    _propertyCategories.Add("RfidReturnEmployeeTrumpsTag", "Passive Vending Machines");
                    _propertyCategories.Add("RFIDUnassignExpendableOnISSUE", "Passive Vending Machines");
                    _propertyCategories.Add("ShowLoginList", "Formatting");
                    _propertyCategories.Add("ShowLoginTextInput", "Formatting");
                    _propertyCategories.Add("ShowRFIDDetails", "Passive Vending Machines");
                    _propertyCategories.Add("ShowRFIDItemsOut", "Passive Vending Machines");
                    _propertyCategories.Add("SilentMode", "Passive Vending Machines");
                    _propertyCategories.Add("SilentModeShowSummary", "Passive Vending Machines");
                    _propertyCategories.Add("SilentModeAllowDetails", "Passive Vending Machines");
                    _propertyCategories.Add("SiteFiltering", "Formatting");
                    _propertyCategories.Add("StopLoginOnDisconnect", "Formatting");
                    _propertyCategories.Add("TakeScreenSeedQuantity", "Interactive Vending Machines");
                    _propertyCategories.Add("Timeout", "Formatting");
                    _propertyCategories.Add("TransactionMessage", "Transaction History Screen");
                    _propertyCategories.Add("TransHistoryFirst", "Transaction History Screen");
                    _propertyCategories.Add("UploadInterval", "Administrative Functions");
                    _propertyCategories.Add("UsePassword", "Formatting");
                    _propertyCategories.Add("VendReworkedFirst", "Interactive Vending Machines");
                    _propertyCategories.Add("WebServiceUrl", "Administrative Functions");
                    _propertyCategories.Add("AllowFavorites", "Formatting");
                    _propertyCategories.Add("DefaultEmployee", "Administrative Functions");
                    _propertyCategories.Add("AllowCardView", "Formatting");
                    _propertyCategories.Add("AllowGridView", "Formatting");
                    _propertyCategories.Add("AllowCarouselView", "Formatting");
                    _propertyCategories.Add("AllowItemInfo", "Formatting");
                    _propertyCategories.Add("CardViewDefault", "Formatting");
                    _propertyCategories.Add("CarouselViewDefault", "Formatting");
                    _propertyCategories.Add("FavoritesFirst", "Formatting");
                    _propertyCategories.Add("NotesInstructions", "Formatting");
                    _propertyCategories.Add("RFIDLogEmployees", "Passive Vending Machines");
                    _propertyCategories.Add("RFIDLogUnlock", "Passive Vending Machines");
                    _propertyCategories.Add("LetTriggerCheckAccess", "Passive Vending Machines");
                    _propertyCategories.Add("StoreStockoutsInEventLog", "Interactive Vending Machines");
                    _propertyCategories.Add("RecordStockouts", "Interactive Vending Machines");
                    _propertyCategories.Add("DisableOpenAfterIssue", "Passive Vending Machines");
                    _propertyCategories.Add("TakeScreenTimeout", "Interactive Vending Machines");
                    _propertyCategories.Add("TakeScreenBookOnTimeout", "Interactive Vending Machines");
                    _propertyCategories.Add("ItemsOutHideZPQName", "Passive Vending Machines");
                    _propertyCategories.Add("AltDescField", "Formatting");
                    _propertyCategories.Add("ItemsOutAllCribsDefault", "Passive Vending Machines");
                    _propertyCategories.Add("SuppressReturns", "Passive Vending Machines");
                    _propertyCategories.Add("DisableCostCenterGrid", "Formatting");
                    _propertyCategories.Add("HighVisibility", "Formatting");
                    _propertyCategories.Add("SkinStyle", "Formatting");
                    _propertyCategories.Add("ReissueAllCribsDefault", "Formatting");
                    _propertyCategories.Add("ShowAllSites", "Formatting");
                    _propertyCategories.Add("PrintItemsOut", "Passive Vending Machines");
                    _propertyCategories.Add("PrintItemsOutRequiresCredentials", "Passive Vending Machines");
                    _propertyCategories.Add("DefaultLanguage", "Languages");
                    _propertyCategories.Add("AltLang1", "Languages");
                    _propertyCategories.Add("AltLang2", "Languages");
                    _propertyCategories.Add("AltLang3", "Languages");
                    _propertyCategories.Add("AltLang4", "Languages");
                    _propertyCategories.Add("CaptureImages", "Camera");
                    _propertyCategories.Add("ImageCaptureInterval", "Camera");
                    _propertyCategories.Add("ImageStorageLimit", "Camera");
                    _propertyCategories.Add("AllowOfflineEmployeeUpdate", "Administrative Functions");
                    _propertyCategories.Add("AllowOfflineReturn", "Administrative Functions");
                    _propertyCategories.Add("FullSyncInterval", "Administrative Functions");
                    _propertyCategories.Add("SyncOnlyMode", "Administrative Functions");
                    _propertyCategories.Add("EnableDebugLogging", "Log File Options");
                    _propertyCategories.Add("AllowForeignButton", "Passive Vending Machines");
                    _propertyCategories.Add("TakeScreenShoppingList", "Interactive Vending Machines");
                    _propertyCategories.Add("AllowMultiReturns", "Administrative Functions");
                    _propertyCategories.Add("TakeScreenConfirmOverIssue", "Interactive Vending Machines");
                    _propertyCategories.Add("ShowLastLogin", "Formatting");
                    _propertyCategories.Add("ShowLastCount", "Formatting");
                    _propertyCategories.Add("ShowLastNote", "Formatting");
                    _propertyCategories.Add("ShowCabinetStatus", "Formatting");
                    _propertyCategories.Add("ItemGhostColor", "Formatting");
                    _propertyCategories.Add("LogEmployeeEvent", "Interactive Vending Machines");
                    _propertyCategories.Add("ShowGroupIssueButton", "Formatting");
                    _propertyCategories.Add("AllowEmployeeRFIDAssignment", "Passive Vending Machines");
                    _propertyCategories.Add("CheckedInVisibility", "Items Out");
                    _propertyCategories.Add("InactiveVisibility", "Items Out");
                    _propertyCategories.Add("OutOfServiceVisibility", "Items Out");
                    _propertyCategories.Add("ScrappedVisibility", "Items Out");
                    _propertyCategories.Add("InAssemblyVisibility", "Items Out");
                    _propertyCategories.Add("InCalibrationVisibility", "Items Out");
                    _propertyCategories.Add("LostVisibility", "Items Out");
                    _propertyCategories.Add("OffsiteVisibility", "Items Out");
                    _propertyCategories.Add("InRepairVisibility", "Items Out");
                    _propertyCategories.Add("UnusableVisibility", "Items Out");
                    _propertyCategories.Add("AssemblyCheckOutVisibility", "Items Out");
                    _propertyCategories.Add("ShowCountIndicator", "Formatting");
                    _propertyCategories.Add("ForceTakeScreenQtyDialog", "Interactive Vending Machines");
                    _propertyCategories.Add("PaymentKiosk", "Payment Kiosk Options");
                    _propertyCategories.Add("CCBINRestriction", "Payment Kiosk Options");
                    _propertyCategories.Add("BatchCCTransUploadInterval", "Payment Kiosk Options");
                    _propertyCategories.Add("MaxCCBatchSpend", "Payment Kiosk Options");
                    _propertyCategories.Add("TaxRate1", "Payment Kiosk Options");
                    _propertyCategories.Add("Tax1Type", "Payment Kiosk Options");
                    _propertyCategories.Add("TaxRate2", "Payment Kiosk Options");
                    _propertyCategories.Add("Tax2Type", "Payment Kiosk Options");
                    _propertyCategories.Add("TaxRate3", "Payment Kiosk Options");
                    _propertyCategories.Add("Tax3Type", "Payment Kiosk Options");
                    _propertyCategories.Add("CurrencySymbol", "Payment Kiosk Options");
                    _propertyCategories.Add("PaymentUrl", "Payment Kiosk Options");
                    _propertyCategories.Add("PaymentUrlLogin", "Payment Kiosk Options");
                    _propertyCategories.Add("PaymentUrlPassword", "Payment Kiosk Options");
                    _propertyCategories.Add("PaymentUrlDomain", "Payment Kiosk Options");
                    _propertyCategories.Add("PaymentAuthorization", "Payment Kiosk Options");
                    _propertyCategories.Add("TokenizerClientId", "Payment Kiosk Options");
                    _propertyCategories.Add("TokenizerUrl", "Payment Kiosk Options");
                    _propertyCategories.Add("ZipCode", "Payment Kiosk Options");
                    _propertyCategories.Add("CardReaderComport", "Payment Kiosk Options");
                    _propertyCategories.Add("MerchantId", "Payment Kiosk Options");
                    _propertyCategories.Add("Currency", "Payment Kiosk Options");
                    _propertyCategories.Add("LocalItemsOutOnly", "Passive Vending Machines");
                    _propertyCategories.Add("ReceiveScreenImages", "Formatting");
                    _propertyCategories.Add("UnlockPrompt", "Passive Vending Machines");
                    _propertyCategories.Add("RFIDPrinter", "RFID Printing");
                    _propertyCategories.Add("DefaultRfidPrintReport", "RFID Printing");
                    _propertyCategories.Add("HideRestrictedItems", "Formatting");
                    _propertyCategories.Add("NumberOfCards", "Card View Fields");
                    _propertyCategories.Add("NumberOfFavorites", "Formatting");
                    _propertyCategories.Add("AltBinDesc", "Formatting");
                    _propertyCategories.Add("PrinterXOffset", "RFID Printing");
                    _propertyCategories.Add("PrinterYOffset", "RFID Printing");
                    _propertyCategories.Add("WarnOnForeignTagReturn", "Passive Vending Machines");
                    _propertyCategories.Add("EnableSearchByKeyword", "Formatting");
                    _propertyCategories.Add("DisableSuggestedToolbag", "Formatting");
                    _propertyCategories.Add("ShoppingCartIssue", "Interactive Vending Machines");
                    _propertyCategories.Add("EnableItemCrossReferenceLookup", "Formatting");
                    _propertyCategories.Add("ShowNonRFIDItemsOut", "Interactive Vending Machines");
                    _propertyCategories.Add("DownloadLinkedFiles", "Administrative Functions");
                    _propertyCategories.Add("CardLine1Field1", "Card View Fields");
                    _propertyCategories.Add("CardLine1Field2", "Card View Fields");
                    _propertyCategories.Add("CardLine2", "Card View Fields");
                    _propertyCategories.Add("CardLine3", "Card View Fields");
                    _propertyCategories.Add("CardLine4", "Card View Fields");
                    _propertyCategories.Add("CardImageSize", "Card View Fields");
                }
            }
            return _propertyCategories;
        }
        #endregion

        internal static String AltLangUDFFieldName(string settingsLang)
        {
            // Turns a culture name into a field name by upper-casing it and replacing hyphens with
            // underscores. Example: fr-CA gives UDFLNGFR_CA. A null argument throws.
            return String.Format("UDFLNG{0}", settingsLang.ToUpper().Replace('-','_'));
        }

        public static void SetStyles(List<string> SkinList)
        {
            // saved for later reuse
            _StyleList = new List<SettingChoice>();
            // Sorts the caller's list in place before copying it. Each call replaces the earlier
            // skin list, using each name as both value and display text.
            SkinList.Sort();
            SettingChoice sc;
            foreach (var s in SkinList)
            {
                sc = new SettingChoice();
                sc.Value = s;
                sc.ValueDisplay = s;
                _StyleList.Add(sc);
            }
        }

        public static void SetColorList(List<string> ColorList)
        {
            // saved for later reuse

            _colorList = new List<SettingChoice>();
            // Same scheme as SetStyles: the caller's list is sorted in place and the cached color
            // choices are replaced.
            ColorList.Sort();
            SettingChoice sc;
            foreach (var c in ColorList)
            {
                sc = new SettingChoice();
                sc.Value = c;
                sc.ValueDisplay = c;
                _colorList.Add(sc);
            }
        }

        public bool IsSiteFiltered()
        {
            // When connected, filtering is on if either the local setting or the global cache
            // enables it. Example: local false and global true give true. If reading the global
            // value throws, the manager is marked disconnected and only the local value counts.
            // While disconnected the global cache is not read at all.
            bool result;
            // if connected to main database give global setting first precedence
            if (ATRLiteManager.Connected)
            {
                try
                {
                    result = this.SiteFiltering || ValviVik.CribMaster.Data.Util.GlobalSettingsCache.EnableSiteFiltering;
                }
                catch (Exception e)
                {
                    ATRLiteManager.SetDisconnected(e);
                    result = this.SiteFiltering;
                }
            }
            else
            {
                // just default to local settings
                result = this.SiteFiltering;
            }
            return result;
        }

        public static void SetLanguages(List<System.Globalization.CultureInfo> LanguageList)
        {
            // saved for later reuse
            _LanguageList = new List<SettingChoice>();
            // Unlike the skin and color lists, the input order is kept. The leading none entry has
            // an empty value, which lets a language setting be cleared.
            _LanguageList.Add(new SettingChoice() { ValueDisplay = "<NONE>", Value = string.Empty });
            SettingChoice sc;
            foreach (var s in LanguageList)
            {
                sc = new SettingChoice();
                // The value is the culture name, the same form AltLangUDFFieldName takes.
                sc.Value = s.Name;
                sc.ValueDisplay = s.DisplayName;
                _LanguageList.Add(sc);
            }
        }

        /// <summary>
        /// Shared by every Visibility setting and by the meaning of GetItemsOutOption's result. The
        /// static array is returned as is, so all callers share the same SettingChoice objects.
        /// </summary>
        private readonly static SettingChoice[] _itemsOutChoices = new[]
        {
            new SettingChoice(){ValueDisplay = "Show", Value = 1},
            new SettingChoice(){ValueDisplay = "Show Ghosted", Value = 0},
            new SettingChoice(){ValueDisplay = "Don't Show", Value = -1}
        };

        /// <summary>
        /// Returns the choices for a property name, or null when the grid should use free entry or
        /// its own editor. The checks run in order. The skin, color and language tests ignore case,
        /// and the AltLang test is a prefix match. The CardLine and CardImageSize tests use a
        /// case-sensitive Contains, and the remaining names must match exactly.
        /// </summary>
        public IEnumerable<SettingChoice> GetChoices(string propertyName)
        {
            #region skin
            if (propertyName.Equals("SKINSTYLE", StringComparison.CurrentCultureIgnoreCase))
            {
                // Null until SetStyles has run.
                return _StyleList;
            }
            #endregion

            #region RFID ITEMS OUT COLOR
            if (propertyName.Equals("ITEMGHOSTCOLOR", StringComparison.CurrentCultureIgnoreCase))
            {
                // Null until SetColorList has run.
                return _colorList;
            }
            #endregion

            #region languages
            if (propertyName.Equals("DEFAULTLANGUAGE", StringComparison.CurrentCultureIgnoreCase)
                || (propertyName.ToUpper().StartsWith("ALTLANG", StringComparison.CurrentCultureIgnoreCase)))
            {
                // Null until SetLanguages has run.
                return _LanguageList;
            }
            #endregion

            #region RedFlagLimitSetting
            // Exact, case-sensitive match, unlike the checks above it.
            if (propertyName.Equals("RedFlagLimitSetting"))
            {
                return this.RedFlagLimitChoices;
            }
            #endregion

            #region ItemsOutVisibility
            if (propertyName.Equals("CheckedInVisibility")
                || propertyName.Equals("InactiveVisibility")
                || propertyName.Equals("OutOfServiceVisibility")
                || propertyName.Equals("ScrappedVisibility")
                || propertyName.Equals("InAssemblyVisibility")
                || propertyName.Equals("InCalibrationVisibility")
                || propertyName.Equals("LostVisibility")
                || propertyName.Equals("OffsiteVisibility")
                || propertyName.Equals("InRepairVisibility")
                || propertyName.Equals("UnusableVisibility")
                || propertyName.Equals("AssemblyCheckOutVisibility"))
            {
                return this.ItemsOutVisibilityChoices;
            }
            #endregion

            #region PaymentAuthorizationController

            if (propertyName.Equals("PaymentAuthorization"))
            {
                return this.PaymentAuthorizationChoices;
            }

            #endregion

            #region CardReaderComport
            if (propertyName.Equals("CardReaderComport"))
            {
                // Queried on every call, so ports that appear later show up without a restart.
                return MachineManagement.Utilities.GetAvailableComPorts();
            }
            #endregion

            #region Currency
            if (propertyName.Equals("Currency"))
            {
                return new SettingChoice[] {
                    new SettingChoice { Value = "USD", ValueDisplay = "USD" },
                    new SettingChoice { Value = "CAD", ValueDisplay = "CAD" }};
            }
            #endregion

            #region RFID Printer
            if (propertyName.Equals("RFIDPrinter"))
            {
                // The result is a lazy sequence: installed printers are enumerated only when the
                // caller iterates it, and again on each iteration.
                return this.PrinterChoices();
            }

            #endregion

            //
            // Leaving these next exceptions for now because the ATR 5.5, 6.4 & ATR 5.7 Settings Pages
            //  *DO NOT* use the SettingsConvert interface... even for new settings added after the interface
            //   was introduced, it **DOES NOT** reflect on the ISetting Interfaces in order to see if the
            //   object implements SettingsConvert... the settings page intentionally wraps each property
            //   down into a ValueSource and then a ValueDestination in order (I guess) to made the 
            //   "Advanced Settings" native for ATR.
            #region NumberOfCards
            if (propertyName.Equals("NumberOfCards", StringComparison.CurrentCultureIgnoreCase))
            {
                //if you switch items on/off here, then you'll need to change the localshadow logic as well 
                return new List<SettingChoice>() {
                                                    new SettingChoice(){Value = 0, ValueDisplay = "0 (Let ATR Decide)"},
                                                    new SettingChoice(){Value = 2, ValueDisplay = "2"},
                                                    new SettingChoice(){Value = 4, ValueDisplay = "4"},
                                                    new SettingChoice(){Value = 8, ValueDisplay = "8"},
                                                    new SettingChoice(){Value = 12, ValueDisplay = "12"}
                                                };
            }
            #endregion

            #region any of the CARD_LINE* options
            // Any property name containing CardLine matches. The slash values carry a display note
            // about the card count, which ties them to NumberOfCards.
            if (propertyName.Contains("CardLine"))
            {
                //if you switch items on/off here, then you'll need to change the localshadow logic as well 
                SettingChoice[] choices = new SettingChoice[] {
                                                 new SettingChoice(){Value = "None", ValueDisplay = "None"},
                                                 new SettingChoice(){Value = "Item", ValueDisplay = "Item"},
                                                 new SettingChoice(){Value = "Bin", ValueDisplay = "Bin"},
                                                 new SettingChoice(){Value = "Qty", ValueDisplay = "Qty"},
                                                 new SettingChoice(){Value = "Description1", ValueDisplay = "Description1"},
                                                 new SettingChoice(){Value = "Description2", ValueDisplay = "Description2"},
                                                 new SettingChoice(){Value = "Comments", ValueDisplay = "Comments"},
                                                 new SettingChoice(){Value = "BinComments", ValueDisplay = "BinComments"},
                                                 new SettingChoice(){Value = "AltDescField", ValueDisplay = "AltDescription"},
                                                 new SettingChoice(){Value = "AltBinDesc", ValueDisplay = "AltBinDescription"},
                                                 new SettingChoice(){Value = "ItemGroup", ValueDisplay = "ItemGroup"},
                                                 new SettingChoice(){Value = "MfrNumber", ValueDisplay = "MfrNumber"},
                                                 new SettingChoice(){Value = "Manufacturer", ValueDisplay = "Manufacturer"},
                                                 new SettingChoice(){Value = "Item/Bin", ValueDisplay = "Item/Bin (max.NumOfCards=4)"},
                                                 new SettingChoice(){Value = "Bin/Item", ValueDisplay = "Bin/Item (max.NumOfCards=4)"}
                                             };
                return choices;
            }
            #endregion

            #region CardImageSize
            // Uses Contains like the CardLine check, so a longer name containing CardImageSize
            // would also match.
            if (propertyName.Contains("CardImageSize"))
            {
                return new SettingChoice[] {
                                                new SettingChoice(){Value = 0, ValueDisplay = "Hide image"},
                                                new SettingChoice(){Value = 25, ValueDisplay = "25% of card"},
                                                new SettingChoice(){Value = 50, ValueDisplay = "50% of card"},
                                                new SettingChoice(){Value = 75, ValueDisplay = "75% of card (Default)"},
                };
            }
            #endregion

            // in all other cases... colors and fonts are handled with special editor
            return null;
        }

        private IEnumerable<SettingChoice> PrinterChoices()
        {
            // The leading none entry stores an empty string, so clearing the printer is always
            // possible even with no printers installed.
            yield return new SettingChoice() { Value = string.Empty, ValueDisplay = "<NONE>" };
            foreach (var p in PrinterSettings.InstalledPrinters)
            {
                // InstalledPrinters yields printer names as strings, so the same object serves as
                // the value and, after the cast, as the display text.
                yield return new SettingChoice() { ValueDisplay = (string)p, Value = p };
            }
        }

        private List<SettingChoice> PaymentAuthorizationChoices
        {
            get
            {
                // Scans every DLL in the application base directory once per instance. It lists
                // each non-abstract type that implements an interface named IPaymentAuthorizer,
                // storing the type's assembly-qualified name as the value.
                if (_authChoices == null)
                {
                    var choiceList = new List<SettingChoice>();
                    string appDir = AppDomain.CurrentDomain.BaseDirectory;
                    var allAssemblies = System.IO.Directory.GetFiles(appDir, "*.dll");

                    // The skip predicate may be null; when it is set, any file it returns true for
                    // is never loaded.
                    Func<String, bool> askedToSkip = ATRLiteOptions.Skip;

                    foreach (string assemblyName in allAssemblies)
                    {
                        if (askedToSkip == null || !askedToSkip(assemblyName))
                        {
                            Assembly asm;
                            try
                            {
                                // Assembly.LoadFile loads the file into the current process; a
                                // file that is not a loadable assembly is skipped by the catch.
                                asm = Assembly.LoadFile(assemblyName);
                            }
                            catch
                            {
                                continue;
                            }

                            Type[] types = null;
                            try
                            {
                                // GetTypes throws ReflectionTypeLoadException if any type fails to
                                // load, and the catch then drops that whole assembly, including
                                // its loadable types.
                                types = asm.GetTypes();
                            }
                            catch
                            {
                                continue;
                            }
                            foreach (Type authorizerType in types)
                            {
                                // GetInterface matches the simple name case-sensitively;
                                // IsAbstract excludes both abstract classes and interfaces.
                                if ((authorizerType.GetInterface("IPaymentAuthorizer", false) != null)
                                    && (!authorizerType.IsAbstract))
                                {
                                    string friendlyName = null;
                                    // The first FriendlyNameAttribute supplies the display text;
                                    // with no attribute, or an empty name, the short type name is
                                    // shown.
                                    foreach (object attribute in authorizerType.GetCustomAttributes(typeof(FriendlyNameAttribute), false))
                                    {
                                        if (attribute is FriendlyNameAttribute)
                                        {
                                            friendlyName = (attribute as FriendlyNameAttribute).Name;
                                            break;
                                        }
                                    }
                                    SettingChoice choice = new SettingChoice();
                                    choice.ValueDisplay = string.IsNullOrEmpty(friendlyName) ? authorizerType.Name : friendlyName;
                                    choice.Value = authorizerType.AssemblyQualifiedName;
                                    choiceList.Add(choice);
                                }
                            }
                        }
                    }
                    // The list is cached even when empty, so DLLs added later show up only in a
                    // new instance.
                    _authChoices = choiceList;
                }
                return _authChoices;
            }
        }

        private List<SettingChoice> RedFlagLimitChoices
        {
            get
            {
                // Builds a new list on every call; true and false are the only values offered.
                return new List<SettingChoice>(
                    new SettingChoice[] {
                                            new SettingChoice { ValueDisplay = "Use CM Setting", Value = true },
                                            new SettingChoice { Value = false, ValueDisplay = "Disable" }});
            }
        }

        private IEnumerable<SettingChoice> ItemsOutVisibilityChoices
        {
            get
            {
                // Returns the shared static array, not a copy.
                return _itemsOutChoices;
            }
        }

        /// <summary>
        /// A plain property, not a persisted setting, so it is false on each start until code sets
        /// it. It must be set on Default before the first IsBrowsable or GetCategory call, because
        /// both tables are built once from its value.
        /// </summary>
        public bool EDrawer { get; set; }

        public static bool ReadLogFileOptions()
        {
            // Reports whether debug logging is on by reading ATR.exe.config from the executing
            // assembly's folder. It returns at the first threshold element found in any log4net
            // appender: true if its first attribute is DEBUG, false for anything else. Example:
            // appender A without a threshold, then appender B with threshold DEBUG, gives true.
            string executingPath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string configFile = "ATR.exe.config";
            if (!string.IsNullOrEmpty(executingPath))
            {
                try
                {
                    XmlDocument xmlDocument = new XmlDocument();
                    xmlDocument.Load(System.IO.Path.Combine(executingPath, configFile));
                    if (xmlDocument != null)
                    {
                        XmlNodeList nodeList = xmlDocument.SelectNodes("//log4net/appender");
                        if (nodeList != null && nodeList.Count > 0)
                        {
                            foreach (XmlNode appender in nodeList)
                            {
                                foreach (XmlNode child in appender.ChildNodes)
                                {
                                    if (child.Name == "threshold")
                                    {
                                        // Attributes[0] is the first attribute whatever its name;
                                        // a threshold with no attributes throws, and the catch
                                        // logs it and returns false.
                                        if (child.Attributes[0].Value == "DEBUG")
                                        {
                                            return true;
                                        }
                                        else
                                        {
                                            return false;
                                        }
                                    }
                                }
                            }

                        }
                    }
                }
                catch(Exception e)
                {
                    // Any load, parse or lookup failure is logged and yields false, the same
                    // answer as debug being off.
                    MachineManager.OnLogEvent(null, string.Format("Unable to read ATR10 settings file \"{0}\" --> {1}", configFile, e.Message));
                }
            }
            return false;
        }

        private static void SetLogFileOptions(bool debugEnabled)
        {
            // Sets every threshold element under every log4net appender to DEBUG or INFO and saves
            // the config file in place. Any failure is caught and logged, so the caller never sees
            // an exception.
            string executingPath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string configFile = "ATR.exe.config";
            if (!string.IsNullOrEmpty(executingPath))
            {
                try
                {
                    XmlDocument xmlDocument = new XmlDocument();
                    xmlDocument.Load(System.IO.Path.Combine(executingPath, configFile));
                    if (xmlDocument != null)
                    {
                        XmlNodeList nodeList = xmlDocument.SelectNodes("//log4net/appender");
                        if (nodeList != null && nodeList.Count > 0)
                        {
                            foreach (XmlNode appender in nodeList)
                            {
                                foreach (XmlNode child in appender.ChildNodes)
                                {
                                    if (child.Name == "threshold")
                                    {
                                        // Only the first attribute is replaced, and INFO is
                                        // written whenever debug is off, whatever level was there
                                        // before.
                                        child.Attributes[0].Value = debugEnabled ? "DEBUG" : "INFO";
                                    }
                                }
                            }

                            // The file is saved even when no appender had a threshold child,
                            // rewriting it with unchanged content.
                            xmlDocument.Save(System.IO.Path.Combine(executingPath, configFile));
                        }
                        else
                        {
                            // Raised when the file has no appenders; it is caught below and
                            // becomes a log entry.
                            throw new InvalidOperationException(string.Format("No log4net appenders could be found! Value \"{0}\" could not be set", debugEnabled ? "DEBUG" : "INFO"));
                        }
                    }

                }
                catch(Exception e)
                {
                    MachineManager.OnLogEvent(null, string.Format("Unable to save ATR10 settings file \"{0}\" --> {1}", configFile, e.Message));
                }
            }
        }


        /// <summary>
        /// Returns true if the property is one of the read-only settings
        /// </summary>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        public bool IsReadOnly(string propertyName)
        {
            // Case-insensitive match against _readOnly, so hardwaretype and HardwareType both
            // count.
            return _readOnly.Any(r => string.Equals(r, propertyName, StringComparison.InvariantCultureIgnoreCase));
        }



        public int? GetCribType()
        {
            // Always null; this class supplies no crib type.
            return null;
        }

        /// <summary>
        /// Returns true if the setting is a password to be passed to showpropertygrid and populates the
        /// CroppedEditor attribute value for obfuscating password as user types
        /// </summary>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        public bool IsMasked(string propertyName)
        {
            // Ordinal, case-sensitive comparison, so only the exact name PaymentUrlPassword is
            // masked.
            return ("PaymentUrlPassword" == propertyName);
        }
    }
}
