/*
 * Holds the process-wide session state of a single shared manager: who is logged in or
 * authenticated, the default employee and user values for unassigned transactions, and the
 * callbacks for card payments, progress display and checklist checks. The private constructor
 * creates the sync agent, points the data layer's current-user provider back at CurrentEmployee,
 * forwards data-layer log events to log4net and installs do-nothing defaults for each callback,
 * which callers can replace through the public setters. Setting CurrentEmployee triggers a chain
 * of steps: on logout it saves the outgoing employee's values, on login it loads the employee and
 * language, and in both cases it notifies listeners, applies a fetch-once package and stamps
 * pending in-progress transactions. Every rewrite of pending transactions takes the
 * _pendingTransSyncer lock.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Csla;
using Csla.WORMapper;
using log4net;
using ValviVik.ATR.Data;
using ValviVik.CribMaster.BOL.Managers.IssueManager;
using ValviVik.CribMaster.Data;
using ValviVik.CribMaster.Data.Util;
using System.ComponentModel;
using System.Globalization;

namespace ValviVik.ATR.BOL
{
    public partial class ATRLiteManager : IComponent
    {

        /// <summary>
        /// Shared cache of the default employee, filled lazily by RefreshDefaultEmployee; if the
        /// lookup yields null it stays null, so each DefaultUserN read tries the lookup again.
        /// </summary>
        private static Employee _defaultEmployee = null;


        internal string SystemDefaultLanguage = string.Empty;

        /// <summary>
        /// Authentication values are kept apart from CurrentEmployee, which is stored on the
        /// Employee type, so authenticating does not by itself log anyone in.
        /// </summary>
        private string _authenticatedEmployee;
        private string _authenticatedEmployeeLocalId;
        private string _authenticatedUser1;
        private string _authenticatedUser2;
        private string _authenticatedUser3;
        private string _authenticatedUser4;
        private string _authenticatedUser5;
        private string _authenticatedUser6;
        /// <summary>
        /// Raised with the new culture name after the UI culture has been enforced; on logout the
        /// name is empty.
        /// </summary>
        public event Action<string> CurrentEmployeeLanguageChanged;

        #region internal members
        private bool _upgradeReady;
        private Employee _currentEmp;
        private Employee _authenticatedEmp;
        private bool _downloading = true;
        private object _syncIdleTime = new object();
        private DateTime _idleTime = DateTime.Now;
        private CultureInfo[] allCultures;
        private static object _itemsoutexistLock = new Object(); // Mutex
        private bool _downloadingUpdate;
        private bool _upgrading;
        public Action<int> AdditionalCribDelegate;
        private List<System.Timers.Timer> _timers = new List<System.Timers.Timer>();
        private readonly static int TIMER_FUZZ = 5;
        private int _uploadInterval;
        private int _downLoadInterval;
        private int _fullSyncInterval;
        public static readonly ILog Logger = LogManager.GetLogger(typeof(ATRLiteManager));
        /// <summary>
        /// Index 0 holds the session start and index 1 the last recorded time; both stay MinValue
        /// until a login writes index 0, and this code never writes index 1.
        /// </summary>
        private DateTime[] _EmployeeSessionTime = new DateTime[2] { DateTime.MinValue, DateTime.MinValue };
        private int _uploadBusy;
        private DateTime _lastUpload;
        private DateTime _lastDownload;
        private DateTime _lastFullSync;
        private DateTime _lastNetStatCheck;
        private DateTime _lastNetStatReport = DateTime.MinValue;
        private int _netStatBusy;
        private bool _bLastReportError;
        private Dictionary<Type, Type> _equivalences;
        private object _pingLocker = new object();

        #endregion

        #region Constructor

        private object _lockIssueFilteredBins = new object();


        /// <summary>
        /// private constructor
        /// </summary>
        private ATRLiteManager()
        {
            // The sync agent is created first, before the static hooks below are wired.
            SyncAgent = new DataSync();
            RegisterTypeEquivalence();
            CurrentUserTableContext = UserTableInfo.context.Unit;

            // The data layer gets the logged-in ID through idProvider, so anything reading
            // EMPLOYEE.CurrentUserIDProvider sees the same value as CurrentEmployee.
            EMPLOYEE.CurrentUserIDProvider = idProvider;
            // Each data-layer log event is written to log4net at Info level.
            Data.Logger.LogMessage += new EventHandler<Data.Logger.LogEvent>(Logger_LogMessage);
            MachineManagement.Utilities.Skip = ATRLiteOptions.Skip;
            // Transactions ask ReasonCodeRequired each time, so a change to the settings takes
            // effect without restarting.
            AtrLiteTrans.ReasonCodeRequired = ReasonCodeRequired;
            // These no-op defaults let callers invoke the delegates without null checks:
            // authorization returns null, void does nothing, capture reports success, the progress
            // bar calls do nothing and checklist verification returns false.
            AuthorizePayment = (t) => { return null; };
            VoidPayment = (t) => { };
            CapturePayment = (a) => { return true; };
            StartIndefiniteProgressBar = (msg) => { };
            StopeIndefiniteProgressBar = () => { };
            VerifyChecklist = (i, x) => { return false; };
        }

        /// <summary>
        /// Passed to EMPLOYEE.CurrentUserIDProvider; it reads the live CurrentEmployee on every
        /// call instead of holding a copy.
        /// </summary>
        private string idProvider()
        {
            return CurrentEmployee;
        }

        #endregion

        #region CC Payment
        /// <summary>
        /// Takes the transactions to be paid and returns the authorization data that VoidPayment
        /// and CapturePayment later receive; the default returns null.
        /// </summary>
        public Func<List<AtrLiteTrans>, CCAuthArgs> AuthorizePayment { get; set; }
        public Action<CCAuthArgs> VoidPayment { get; set; }
        public Func<CCAuthArgs, bool> CapturePayment { get; set; }
        public Action<string> StartIndefiniteProgressBar { get; set; }
        public Action StopeIndefiniteProgressBar { get; set; }


        #endregion CC payment

        #region ChecklistOption
        /// <summary>
        /// Receives an inventory item and an int and returns a nullable answer; the default always
        /// answers false.
        /// </summary>
        public Func<INVENTRY, int, bool?> VerifyChecklist { get; set; }

        #endregion ChecklistOption

        /// <summary>
        /// Returns true only when a Return and the ReturnReasonCodeRequired setting are both on, or
        /// when an RtnUnusable and the RetUnusableReasonRequired setting are both on. For example,
        /// a Return with only RetUnusableReasonRequired set gives false, and any other transaction
        /// type always gives false.
        /// </summary>
        private bool ReasonCodeRequired(RFIDTransType transType)
        {
            if (transType == RFIDTransType.Return && Properties.Settings.Default.ReturnReasonCodeRequired)
            {
                return true;
            }
            else if (transType == RFIDTransType.RtnUnusable && Properties.Settings.Default.RetUnusableReasonRequired)
            {
                return true;
            }
            return false;
        }

        private void Logger_LogMessage(object sender, Data.Logger.LogEvent e)
        {
            Logger.Info(e.Message);
        }

        #region Server.REG mechanism

        private static bool _alreadyShowedRegistrationForm = false;

        private static string[] _edrawerOnlineCallers = { "GLOBAL_SYNCING", "BIRTHANNOUNCEMENT", "LOG", "PINGELAPSED", "INITIALIZE", "DOWNLOAD", "BUILDADMINMODESTATETRANSITIONS" };
        private static string[] _syncModeOnlineCallers = { "ATRRETURNMANAGER", "EMPLOYEEINFO", "EMPLOYEEWIZARD", "EMPLOYEESEARCH", "ATRSETUPMODESCREEN", "ATRSETUPMODESCREEN", "ATRLITEMANAGER.INITIALIZE", "RETURNSCREEN.RETURNSCREEN", "TRANSACTIONSCREEN.GETDATA", "SHOWADMINSCREEN", "GRIDVIEW2_ROWCELLSTYLE", "CHECKFORNETSTATREPORTIN", "DATAUPLOADER.UPLOADPENDINGTRANSACTIONS", "MAINFORM.GLOBAL_SYNCING", "DATADOWNLOADER.DOWNLOAD", "ATRLITEMANAGER.BIRTHANNOUNCEMENT", "DATADOWNLOADER.GETMYSITEID", "ATRLITEMANAGER.PINGELAPSED" };

        static private bool _connected = false;

        #endregion Server.REG mechanism


        /// <summary>
        /// Runs once, before the type is first used, and loads the log4net configuration from the
        /// application configuration file.
        /// </summary>
        static ATRLiteManager()
        {
            log4net.Config.XmlConfigurator.Configure();
        }


        /// <summary>
        /// returns the singleton instance of the ATRLiteManager
        /// </summary>
        public static ATRLiteManager Global
        {

            // Every caller gets the one instance held by Creator; the constructor is private, so
            // no other instance can be made from outside.
            get
            {
                return Creator._instance;
            }
        }

        /// <summary>
        /// Reloads the cache from the DefaultEmployee setting; the result can be null when no
        /// employee matches, and the DefaultUserN getters then return an empty string.
        /// </summary>
        internal static void RefreshDefaultEmployee()
        {
            _defaultEmployee = WORMapperBusinessBase<Employee>.Get(DefaultEmployee);
        }

        #region DefaultUser Setting

        /// <summary>
        /// EmployeeID for unassigned transactions
        /// </summary>
        public static string DefaultEmployee
        {
            get
            {
                // Read from application settings on each access, so it is not cached with
                // _defaultEmployee.
                return Properties.Settings.Default.DefaultEmployee;
            }
        }

        /// <summary>
        /// User1 for unassigned transactions
        /// </summary>
        public static string DefaultUser1
        {
            get
            {
                // Resolution order: load the default employee if it is not cached; if it exists
                // and has a User1, return that; if it exists but User1 is empty, return the
                // default value from user table 1; if no employee is found, return an empty
                // string. So a default employee with a blank User1 gives the table default, not an
                // empty string.
                if (null == _defaultEmployee) { RefreshDefaultEmployee(); }

                if (null != _defaultEmployee)
                {
                    if (!string.IsNullOrEmpty(_defaultEmployee.User1))
                    {
                        return _defaultEmployee.User1;
                    }
                    else
                    {
                        return Global.GetUserTableInfo(1).DefaultValue;
                    }
                }
                else { return string.Empty; }
            }
        }

        /// <summary>
        /// User2 for unassigned transactions
        /// </summary>
        public static string DefaultUser2
        {
            get
            {
                // Same resolution as DefaultUser1, using User2 and user table 2.
                if (null == _defaultEmployee) { RefreshDefaultEmployee(); }

                if (null != _defaultEmployee)
                {
                    if (!string.IsNullOrEmpty(_defaultEmployee.User2))
                    {
                        return _defaultEmployee.User2;
                    }
                    else
                    {
                        return Global.GetUserTableInfo(2).DefaultValue;
                    }
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// User3 for unassigned transactions
        /// </summary>
        public static string DefaultUser3
        {
            get
            {
                // Same resolution as DefaultUser1, using User3 and user table 3.
                if (null == _defaultEmployee) { RefreshDefaultEmployee(); }


                if (null != _defaultEmployee)
                {
                    if (!string.IsNullOrEmpty(_defaultEmployee.User3))
                    {
                        return _defaultEmployee.User3;
                    }
                    else
                    {
                        return Global.GetUserTableInfo(3).DefaultValue;
                    }
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// User4 for unassigned transactions
        /// </summary>
        public static string DefaultUser4
        {
            get
            {
                // Same resolution as DefaultUser1, using User4 and user table 4.
                if (null == _defaultEmployee) { RefreshDefaultEmployee(); }


                if (null != _defaultEmployee)
                {
                    if (!string.IsNullOrEmpty(_defaultEmployee.User4))
                    {
                        return _defaultEmployee.User4;
                    }
                    else
                    {
                        return Global.GetUserTableInfo(4).DefaultValue;
                    }
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// User5 for unassigned transactions
        /// </summary>
        public static string DefaultUser5
        {
            get
            {
                // Same resolution as DefaultUser1, using User5 and user table 5.
                if (null == _defaultEmployee) { RefreshDefaultEmployee(); }


                if (null != _defaultEmployee)
                {
                    if (!string.IsNullOrEmpty(_defaultEmployee.User5))
                    {
                        return _defaultEmployee.User5;
                    }
                    else
                    {
                        return Global.GetUserTableInfo(5).DefaultValue;
                    }
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// User6 for unassigned transactions
        /// </summary>
        public static string DefaultUser6
        {
            get
            {
                // Same resolution as DefaultUser1, using User6 and user table 6.
                if (null == _defaultEmployee) { RefreshDefaultEmployee(); }


                if (null != _defaultEmployee)
                {
                    if (!string.IsNullOrEmpty(_defaultEmployee.User6))
                    {
                        return _defaultEmployee.User6;
                    }
                    else
                    {
                        return Global.GetUserTableInfo(6).DefaultValue;
                    }
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        #endregion DefaultUser Setting

        #region <<<<<< Authentication Info Cleanup >>>>>>
        /// <summary>
        /// Gets or sets the authenticated employee ID
        /// </summary>
        public string AuthenticatedEmployee
        {
            get { return _authenticatedEmployee; }
            set
            {
                // The only case skipped is when the old and new values are both non-empty and
                // equal by ordinal comparison; clearing always assigns. Only a non-empty value is
                // logged, so repeated logins with the same ID are logged once.
                if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(_authenticatedEmployee) || !string.Equals(_authenticatedEmployee, value))
                {
                    _authenticatedEmployee = value;
                    if (!string.IsNullOrEmpty(value))
                    {
                        Logger.InfoFormat("Employee authentication attempt: {0}", value);
                    }
                }
            }
        }
        /// <summary>
        /// Gets or sets the authenticated employee Local ID
        /// </summary>
        public string AuthenticatedEmployeeLocalId
        {
            get { return _authenticatedEmployeeLocalId; }
            set
            {
                // Uses the same skip-if-equal rule and the same logging as AuthenticatedEmployee,
                // but applied to the local ID.
                if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(_authenticatedEmployeeLocalId) || !string.Equals(_authenticatedEmployeeLocalId, value))
                {
                    _authenticatedEmployeeLocalId = value;
                    if (!string.IsNullOrEmpty(value))
                    {
                        Logger.InfoFormat("Employee authentication attempt: {0}", value);
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the authenticated employee activityCode1
        /// </summary>
        public string AuthenticatedUser1
        {
            // Plain storage: unlike CurrentEmployee, setting these neither logs nor changes
            // pending transactions.
            get { return _authenticatedUser1; }
            set { _authenticatedUser1 = value; }
        }
        /// <summary>
        /// Gets or sets the authenticated employee activityCode2
        /// </summary>
        public string AuthenticatedUser2
        {
            get { return _authenticatedUser2; }
            set { _authenticatedUser2 = value; }
        }
        /// <summary>
        /// Gets or sets the authenticated employee activityCode3
        /// </summary>
        public string AuthenticatedUser3
        {
            get { return _authenticatedUser3; }
            set { _authenticatedUser3 = value; }
        }
        /// <summary>
        /// Gets or sets the authenticated employee activityCode4
        /// </summary>
        public string AuthenticatedUser4
        {
            get { return _authenticatedUser4; }
            set { _authenticatedUser4 = value; }
        }
        /// <summary>
        /// Gets or sets the authenticated employee activityCode5
        /// </summary>
        public string AuthenticatedUser5
        {
            get { return _authenticatedUser5; }
            set { _authenticatedUser5 = value; }
        }
        /// <summary>
        /// Gets or sets the authenticated employee activityCode6
        /// </summary>
        public string AuthenticatedUser6
        {
            get { return _authenticatedUser6; }
            set { _authenticatedUser6 = value; }
        }
        /// <summary>
        /// Gets or sets the current Work Order for ATR Kitting Process
        /// </summary>
        public WO CurrentWO { get; set; }

        /// <summary>
        /// Gets or sets the current user table context 
        /// </summary>
        public UserTableInfo.context CurrentUserTableContext { get; set; }


        /// <summary>
        /// Gets current active employee ID or nonactive employee ID
        /// </summary>
        public string CurrentEmployeeOrDefault
        {
            get
            {
                // With the provider installed by the constructor, this returns the logged-in
                // employee ID, or the DefaultEmployee setting when nobody is logged in.
                string nonActiveEmp = EMPLOYEE.CurrentUserIDProvider();
                if (!string.IsNullOrEmpty(nonActiveEmp))
                {
                    return nonActiveEmp;
                }
                return DefaultEmployee;
            }
        }

        /// <summary>
        /// Employee ID for the logged in employee
        /// </summary>
        public string CurrentEmployee
        {
            get
            {
                // Backed by a value on the Employee type, so it is shared by everything that reads
                // Employee.CurrentEmployee.
                return Employee.CurrentEmployee;
            }
            set
            {
                // Setting the same non-empty ID again does nothing. Any empty value, or any value
                // set while nobody is logged in, runs the whole sequence below.
                if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(Employee.CurrentEmployee) || !Employee.CurrentEmployee.Equals(value))
                {
                    // Logout path, taken only when a logged-in ID is being cleared. The Previous*
                    // values are copied from the CurrentUser values while the old employee is
                    // still current.
                    if (string.IsNullOrEmpty(value) && !string.IsNullOrEmpty(Employee.CurrentEmployee))
                    {
                        PreviousEmployee = Employee.CurrentEmployee;
                        PreviousUser1 = CurrentUser1;
                        PreviousUser2 = CurrentUser2;
                        PreviousUser3 = CurrentUser3;
                        PreviousUser4 = CurrentUser4;
                        PreviousUser5 = CurrentUser5;
                        PreviousUser6 = CurrentUser6;
                        EmployeeLanguage = string.Empty;
                        _currentEmp = null;
                    }
                    else
                    {
                        // Login path, also taken when an empty value is set while nobody is logged
                        // in. The language falls back to the DefaultLanguage setting when no
                        // employee is found.
                        _currentEmp =  WORMapperBusinessBase<Employee>.Get(value);
                        EmployeeLanguage = _currentEmp != null ? _currentEmp.DefaultLocale : global::ValviVik.ATR.BOL.Properties.Settings.Default.DefaultLanguage;
                    }
                    // Listeners are notified before Employee.CurrentEmployee changes, so a handler
                    // that reads CurrentEmployee still sees the outgoing ID.
                    OnCurrentEmployeeLanguageChanged(EmployeeLanguage);
                    Employee.CurrentEmployee = value;
                    // Called for every change, with an empty ID on logout.
                    Global.GetAndApplyFetchOncePackage(Employee.CurrentEmployee);
                    if (!string.IsNullOrEmpty(value))
                    {
                        // Only a non-empty ID is stamped on the in-progress pending transactions;
                        // on logout they keep the last employee.
                        SetPendingTransesToEmployee(value);
                    }
                    // The login message is built only when an employee record was loaded, so a
                    // logout or an unknown ID passes an empty string to OnCurrentUserChanged and
                    // writes no log line.
                    string actStr = _currentEmp == null ? string.Empty : string.Format(CommonResources.ATRMessage.LOGGEDIN, _currentEmp.EmployeeLocalID, _currentEmp.Name);
                    OnCurrentUserChanged(actStr);
                    if (!string.IsNullOrEmpty(actStr))
                    {
                        Logger.InfoFormat("Employee login attempt: {0}", actStr);
                    }

                    if (!string.IsNullOrEmpty(value))
                    {
                        // Only the session start is written, and only on login; a logout leaves
                        // the last start time in place.
                        _EmployeeSessionTime[0] = LocalDateTimeHelper.CurrentTime;
                    }
                }
            }

        }

        private void OnCurrentEmployeeLanguageChanged(string newLanguage)
        {
            // The culture is applied before handlers run, so text they rebuild uses the new
            // language.
            EnforceUICulture();
            if( CurrentEmployeeLanguageChanged != null)
            {
                CurrentEmployeeLanguageChanged(newLanguage);
            }
        }

        /// <summary>
        /// Member [0]: start time of the session. Member [1]: last recorded time of the session.
        /// </summary>
        public DateTime[] EmployeeSessionTime
        {
            get { return _EmployeeSessionTime; }
            // Assignments are discarded; callers change the two times through the array returned
            // by the getter, which is the same array this object holds.
            private set { }
        }


        /// <summary>
        /// Gets the previous employee ID
        /// </summary>
        public string PreviousEmployee { get; private set; }
        /// <summary>
        /// Gets the User1 for previous employee
        /// </summary>
        public string PreviousUser1 { get; private set; }
        /// <summary>
        /// Gets the User2 for previous employee
        /// </summary>
        public string PreviousUser2 { get; private set; }
        /// <summary>
        /// Gets the User3 for previous employee
        /// </summary>
        public string PreviousUser3 { get; private set; }
        /// <summary>
        /// Gets the User4 for previous employee
        /// </summary>
        public string PreviousUser4 { get; private set; }
        /// <summary>
        /// Gets the User5 for previous employee
        /// </summary>
        public string PreviousUser5 { get; private set; }
        /// <summary>
        /// Gets the User6 for previous employee
        /// </summary>
        public string PreviousUser6 { get; private set; }
        /// <summary>
        /// Gets the Culture name of the active employee
        /// </summary>
        public string EmployeeLanguage { get; private set; }

        /// <summary>
        /// Ignores an empty ID. Under the pending lock, it rewrites EmployeeID on each in-progress
        /// transaction whose ID is empty or differs, compared case-insensitively with the current
        /// culture, so a transaction holding "e1" is left unchanged when the ID is "E1".
        /// </summary>
        private void SetPendingTransesToEmployee(string id)
        {
            if (!string.IsNullOrEmpty(id))
            {
                lock (_pendingTransSyncer)
                {
                    foreach (var trans in Global.GetPendingTransactionsInProgress().Where(o => string.IsNullOrEmpty(o.EmployeeID) || !o.EmployeeID.Equals(id, StringComparison.CurrentCultureIgnoreCase)))
                    {
                        trans.EmployeeID = id;
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the employee version there is no empty check, so an empty or null value also
        /// matches every transaction with a non-empty User1 and overwrites it. Matching is
        /// case-insensitive with the current culture.
        /// </summary>
        private void SetPendingTransesToUser1(string val)
        {
            lock (_pendingTransSyncer)
            {
                foreach (var trans in Global.GetPendingTransactionsInProgress().Where(o => string.IsNullOrEmpty(o.User1) || !o.User1.Equals(val, StringComparison.CurrentCultureIgnoreCase)))
                {
                    trans.User1 = val;
                }
            }
        }

        /// <summary>
        /// Same rule as SetPendingTransesToUser1, applied to User2.
        /// </summary>
        private void SetPendingTransesToUser2(string val)
        {
            lock (_pendingTransSyncer)
            {
                foreach (var trans in Global.GetPendingTransactionsInProgress().Where(o => string.IsNullOrEmpty(o.User2) || !o.User2.Equals(val, StringComparison.CurrentCultureIgnoreCase)))
                {
                    trans.User2 = val;
                }
            }
        }

        /// <summary>
        /// Same rule as SetPendingTransesToUser1, applied to User3.
        /// </summary>
        private void SetPendingTransesToUser3(string val)
        {
            lock (_pendingTransSyncer)
            {
                foreach (var trans in Global.GetPendingTransactionsInProgress().Where(o => string.IsNullOrEmpty(o.User3) || !o.User3.Equals(val, StringComparison.CurrentCultureIgnoreCase)))
                {
                    trans.User3 = val;
                }
            }
        }

        /// <summary>
        /// Same rule as SetPendingTransesToUser1, applied to User4.
        /// </summary>
        private void SetPendingTransesToUser4(string val)
        {
            lock (_pendingTransSyncer)
            {
                foreach (var trans in Global.GetPendingTransactionsInProgress().Where(o => string.IsNullOrEmpty(o.User4) || !o.User4.Equals(val, StringComparison.CurrentCultureIgnoreCase)))
                {
                    trans.User4 = val;
                }
            }
        }

        #endregion <<<<<< Authentication Info Cleanup >>>>>>

        //Filtering ----
        private IssueManager _filterIssueManager;
        private SQLFilterBuilder _filterIssue;
        private IssueManager.Criteria _filterCriteria;
        private List<object[]> _cachedStationFilteredList;

        private string _userLocal1;
        private string _userLocal2;
        private string _userLocal3;
        private string _userLocal4;
        private string _userLocal5;
        private string _userLocal6;

        private string _user1;
        private string _user2;
        private string _user3;
        private string _user4;
        private string _user5;
        private string _user6;

        private IssueManager _currentIssueManager;
        /// <summary>
        /// Lock that the SetPendingTranses methods hold while they enumerate and change the
        /// in-progress pending transactions.
        /// </summary>
        private object _pendingTransSyncer = new object();

        #region Pending Handling

        private List<AtrLiteTrans> _pendingTrans = new List<AtrLiteTrans>();
        private Nullable<DateTime> _lastUploadTime = null;

        #endregion Pending Handling
    }
}
