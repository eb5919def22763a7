/*
 * Exercises the kiosk manager's session work against seeded local and central rows: shutdown, UI
 * message callbacks, ping and connected state, employee checks by the offline and connected
 * engines, login and logout with pending transactions, automatic employee creation, and user-field
 * values. Each test gets the shared manager from Kiosk.Start() and seeds rows through the private
 * helpers at the end of the class. Global settings, static state and callbacks are changed only
 * inside try blocks whose finally puts them back, because the manager, ATRLiteManager.Connected
 * and MachineManager.GlobalManager outlive a single test. Pending rows added through PendingIssue
 * stay on ATRLiteManager.Global until ClearPendingTransactions and ClearOutLoginValues run.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Csla.WORMapper;
using ValviVik.ATR.BOL.Properties;
using ValviVik.ATR.Data;
using ValviVik.ATR.Hardware;
using ValviVik.CribMaster.Data.Util;
using Xunit;
using CM = ValviVik.CribMaster.Data;

namespace ValviVik.ATR.BOL.Tests
{
    /// <summary>Jobs 1-7: start-up and shutdown, UI callbacks, connectivity, authentication, session, new employees, user fields.</summary>
    public class SessionTests
    {
        // ---- job 1: start up and shut down ----

        /// <summary>
        /// Dispose of the global manager is called for real; afterwards the test gives the machine manager its crib-1 machine
        /// back (the only state Dispose takes away that later tests need), so the singleton stays usable.
        /// </summary>
        [Fact]
        public void ShutdownChecksInLogsTheCloseReleasesTheMachinesAndRaisesDisposed()
        {
            ATRLiteManager manager = Kiosk.Start();
            int disposed = 0;
            EventHandler onDisposed = (s, e) => disposed++;
            manager.Disposed += onDisposed;
            // Turned on so the shutdown writes the "ATR Closed" event log row checked below; the
            // finally turns it off again so later disposals log nothing.
            Settings.Default.LogShutdown = true;
            try
            {
                manager.Dispose();

                // The check-in row for station 1 must carry the shutdown status after Dispose.
                CM.NetStatX checkIn = CM.NetStatX.GetFirst("STATIONNUMBER = {0}", "", 1);
                Assert.Equal("BlackShutdown", checkIn.Status);
                // Single() also asserts that exactly one event log row exists.
                EventLog closed = EventLog.GetReadOnlyList("", "EventLogNo").Single();
                Assert.StartsWith("ATR Closed,  Crib 1,", closed.EventLogMessage);
                // Dispose empties the machine list, which is what the finally block repairs.
                Assert.Empty(MachineManager.GlobalManager.Machines);
                Assert.Equal(1, disposed);
            }
            finally
            {
                Settings.Default.LogShutdown = false;
                manager.Disposed -= onDisposed;
                // The machine type is resolved from its name, and the machine is re-added only
                // when none is present, so a second crib-1 machine is never added.
                if (MachineManager.GlobalManager.ClientMachine == null)
                    MachineManager.GlobalManager.AddMachine(Type.GetType(Kiosk.VendingMachine), 1);
            }
        }

        [Fact]
        public void NoCribsInTheSettingsGiveNoMachinePairs()
        {
            Kiosk.Start();
            var cribs = Settings.Default.MyCribs;
            // With MyCribs null the list is expected to come back empty rather than throw; the
            // original value is restored afterwards.
            Settings.Default.MyCribs = null;
            try
            {
                Assert.Empty(CribMachinePair.GetListFromSettings());
            }
            finally
            {
                Settings.Default.MyCribs = cribs;
            }
        }

        // ---- job 2: UI callbacks ----

        [Fact]
        public void MessagesReachTheWiredCallbacksAndGiveBackTheUsersAnswer()
        {
            ATRLiteManager manager = Kiosk.Start();
            // The current callbacks are kept so the finally block can hand the shared manager back
            // as it was.
            var errorCallback = manager.ErrorMessage;
            var warningCallback = manager.WarningMessage;
            var seen = new List<string>();
            Action<string> onAction = seen.Add;
            manager.ActionMessage += onAction;
            try
            {
                // Each callback records its arguments with a prefix and returns a different
                // DialogResult, so the asserts can tell which callback produced which answer. The
                // inner exception passed below is not among the recorded values.
                manager.ErrorMessage = (msg, details, buttons, timeout) => { seen.Add("E:" + msg + "/" + details); return DialogResult.Retry; };
                manager.WarningMessage = (msg, buttons, timeout) => { seen.Add("W:" + msg + "/" + buttons); return DialogResult.Cancel; };

                Assert.Equal(DialogResult.Retry, manager.OnErrorMessage("Bin jammed", "motor", new InvalidOperationException("inner")));
                // No buttons are passed here, and the recorded "OKCancel" shows the buttons the
                // warning uses by default.
                Assert.Equal(DialogResult.Cancel, manager.OnWarningMessage("Low stock"));
                // ActionMessage is an event rather than a callback property, so it returns nothing
                // and is unsubscribed in the finally block.
                manager.OnActionMessage("Downloading");
                Assert.Equal(new[] { "E:Bin jammed/motor", "W:Low stock/OKCancel", "Downloading" }, seen);

                // nothing wired: no exception, the answer is None
                manager.ErrorMessage = null;
                manager.WarningMessage = null;
                // With both callbacks null, OnErrorMessage and OnWarningMessage are expected to
                // return None instead of throwing.
                Assert.Equal(DialogResult.None, manager.OnErrorMessage("Bin jammed"));
                Assert.Equal(DialogResult.None, manager.OnWarningMessage("Low stock", MessageBoxButtons.OK));
            }
            finally
            {
                manager.ErrorMessage = errorCallback;
                manager.WarningMessage = warningCallback;
                manager.ActionMessage -= onAction;
            }
        }

        [Fact]
        public void BrokenRulesShowTheErrorOrAskAboutTheWarning()
        {
            ATRLiteManager manager = Kiosk.Start();
            // Both flags are set, so after Check both rules are broken: one with Error severity,
            // one with Warning severity.
            var request = new LimitedRequest { Over = true, Near = true };
            request.Check();

            // While an error is broken, OnWarningOrError returns false and reports only the error;
            // the warning is not shown at all.
            Assert.False(manager.OnWarningOrError(request));
            Assert.Equal(new[] { "Over the limit" }, Kiosk.Errors);
            Assert.Empty(Kiosk.Warnings);

            // an ignored rule is dropped: only the warning is left, and the user's OK lets it pass
            Assert.True(manager.OnWarningOrError(request, "rule://OverLimit/Quantity"));
            Assert.Equal(new[] { "Near the limit" }, Kiosk.Warnings);
            // In CSLA, broken rules of Warning severity do not make an object invalid, so IsValid
            // stays true with Near still set.
            Assert.True(request.IsValid);
        }

        /// <summary>A server object with an error rule and a warning rule, as IssueManager or ReturnBin report them.</summary>
        private class LimitedRequest : Csla.BusinessBase<LimitedRequest>
        {
            /// <summary>
            /// Plain auto-properties do not trigger validation, so the flags are set first and
            /// Check runs the rules afterwards.
            /// </summary>
            public bool Over { get; set; }
            public bool Near { get; set; }

            public void Check()
            {
                // CheckRules runs every rule, because nothing here calls PropertyHasChanged to
                // check rules property by property.
                ValidationRules.CheckRules();
            }

            protected override void AddBusinessRules()
            {
                // Both rules are attached to the name "Quantity" although the class has no such
                // property; the name only has to match the rule name passed to OnWarningOrError.
                ValidationRules.AddRule<LimitedRequest>(OverLimit, "Quantity");
                ValidationRules.AddRule<LimitedRequest>(NearLimit, "Quantity");
            }

            private static bool OverLimit(LimitedRequest target, Csla.Validation.RuleArgs e)
            {
                e.Description = "Over the limit";
                e.Severity = Csla.Validation.RuleSeverity.Error;
                // A rule that returns false is broken, so Over = true breaks the error rule and
                // Near = true breaks the warning rule below.
                return !target.Over;
            }

            private static bool NearLimit(LimitedRequest target, Csla.Validation.RuleArgs e)
            {
                e.Description = "Near the limit";
                e.Severity = Csla.Validation.RuleSeverity.Warning;
                return !target.Near;
            }
        }

        // ---- job 3: connectivity ----

        [Fact]
        public void ASuccessfulPingTakesTheKioskOnlineAndADisconnectTakesItOffline()
        {
            ATRLiteManager manager = Kiosk.Start();
            var changes = new List<bool>();
            // The state-change event is waited on with an AutoResetEvent and the list is locked,
            // so notifications raised on another thread are still seen; each Set is consumed by
            // one WaitOne.
            var changed = new AutoResetEvent(false);
            Action<bool> onChange = c => { lock (changes) changes.Add(c); changed.Set(); };
            ATRLiteManager.ConnectedStateChanged += onChange;
            try
            {
                // PingService returns the round trip, which must lie between 0 and the timeout it
                // was given.
                double roundTrip = manager.PingService(Settings.Default.PingTimeout);
                Assert.InRange(roundTrip, 0, Settings.Default.PingTimeout);

                // Setting Connected to true must raise ConnectedStateChanged with true within two
                // seconds.
                ATRLiteManager.Connected = true;
                Assert.True(changed.WaitOne(2000));
                Assert.True(ATRLiteManager.Connected);

                // SetDisconnected takes the error that caused the disconnect and must raise the
                // change with false.
                ATRLiteManager.SetDisconnected(new Exception("Ping timed out"));
                Assert.True(changed.WaitOne(2000));
                Assert.False(ATRLiteManager.Connected);
                // Exactly two notifications are expected, in order: online, then offline.
                lock (changes) Assert.Equal(new[] { true, false }, changes);
            }
            finally
            {
                ATRLiteManager.ConnectedStateChanged -= onChange;
                // Later tests rely on starting offline, since they set Connected to true
                // explicitly when they need it.
                ATRLiteManager.Connected = false;
            }
        }

        [Fact]
        public void AnUnreachableServerPingsMinusOneAndAccessRefusalsReachTheUi()
        {
            ATRLiteManager manager = Kiosk.Start();
            // The base store is pointed at a directory that does not exist so the ping cannot
            // reach it; the previous connection string is restored in the finally block.
            string baseStore = PointBase("Data Source=/nonexistent-atr-dir/CribMaster.db");
            try
            {
                // A failed ping returns -1 rather than a time; 300 is the timeout passed in.
                Assert.Equal(-1, manager.PingService(300));
            }
            finally
            {
                PointBase(baseStore);
            }

            // a refused data-portal access goes to the registered handler instead of being thrown
            typeof(ATRLiteManager).GetField("_alreadyShowedRegistrationForm", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
            // Connected is set to true first so the disconnect below is a real change of state.
            ATRLiteManager.Connected = true;
            // The access refusal is the inner exception; its message is expected among the errors
            // shown by the test's UI, and the kiosk must still go offline.
            ATRLiteManager.SetDisconnected(new Exception("fetch failed", new DataPortalAccessException("Client not registered")));
            Assert.Contains("Client not registered", Kiosk.Errors);
            Assert.False(ATRLiteManager.Connected);

            // an e-drawer kiosk reads as offline outside the start-up and sync callers
            Settings.Default.EDrawer = true;
            try
            {
                ATRLiteManager.Connected = true;
                Assert.False(ATRLiteManager.Connected);
            }
            finally
            {
                Settings.Default.EDrawer = false;
                // Connected is set to false after EDrawer is cleared, so that the true assigned
                // above does not reach later tests.
                ATRLiteManager.Connected = false;
            }
        }

        // ---- job 4: authenticate an employee ----

        [Fact]
        public void TheEngineKnowsLocalEmployeesByIdOrBadge()
        {
            Kiosk.Start();
            LocalEmployee("E1", "B77", null);

            // GetEngine is the engine used while offline; the later test contrasts it with
            // ConnectedEngine.
            ITransactionEngine engine = ATRLiteManager.GetEngine();

            Assert.True(engine.IsEmployeeValid("E1"));
            // The lookup accepts either the employee id or the badge number.
            Assert.True(engine.IsEmployeeValid("B77"));
            Assert.False(engine.IsEmployeeValid("E2"));
        }

        [Fact]
        public void PasswordsAreCheckedAgainstTheLocalEmployee()
        {
            Kiosk.Start();
            LocalEmployee("E1", "B1", "Secret");
            LocalEmployee("E2", "B2", null);
            ITransactionEngine engine = ATRLiteManager.GetEngine();

            // The password comparison is case-sensitive, and it works the same when the employee
            // is named by badge.
            Assert.True(engine.IsEmployeeValid("E1", "Secret"));
            Assert.False(engine.IsEmployeeValid("E1", "SECRET"));
            Assert.True(engine.IsEmployeeValid("B1", "Secret"));
            Assert.False(engine.IsEmployeeValid("B1", "wrong"));
            Assert.False(engine.IsEmployeeValid("E1", "wrong"));
            // An empty password does not match a stored one, and an unknown employee fails
            // whatever the password.
            Assert.False(engine.IsEmployeeValid("E1", ""));
            // For an employee with no stored password only the empty string passes; "x" is
            // refused.
            Assert.True(engine.IsEmployeeValid("E2", ""));
            Assert.False(engine.IsEmployeeValid("E2", "x"));
            Assert.False(engine.IsEmployeeValid("E3", "Secret"));
        }

        [Fact]
        public void TheConnectedEngineAsksTheServerAndRefusesInactiveUserValues()
        {
            Kiosk.Start();
            CentralEmployee("C1", null);
            LocalEmployee("E1", "B1", null);
            CentralUser1("CC1", false);
            CentralUser1("CC2", true);
            ITransactionEngine online = new ConnectedEngine();

            // C1 exists only centrally and E1 only locally, so the connected engine accepts C1 and
            // refuses E1.
            Assert.True(online.IsEmployeeValid("C1"));
            Assert.False(online.IsEmployeeValid("E1"));
            Assert.True(online.IsValidUser1("CC1"));
            // CC2 exists but is inactive and CC3 does not exist; both are refused.
            Assert.False(online.IsValidUser1("CC2"));
            Assert.False(online.IsValidUser1("CC3"));
            // The connected engine does not check passwords at all; it throws instead of
            // answering.
            Assert.Throws<NotSupportedException>(() => online.IsEmployeeValid("C1", "pw"));
            // offline, only the local user table counts
            Assert.False(ATRLiteManager.GetEngine().IsValidUser1("CC1"));
        }

        // ---- job 5: log in and out ----

        [Fact]
        public void LogoutSavesThePendingIssuesUnderTheLoggedInEmployee()
        {
            ATRLiteManager manager = Kiosk.Start();
            LocalEmployee("E1", "B1", null);
            var events = new List<string>();
            Action<string> onChanged = events.Add;
            manager.CurrentEmployeeValueChanged += onChanged;
            // Four pending rows cover the cases: quantity 2, quantity 0, quantity 0 with an RFID
            // tag, and a return (Mode 1) without a reason code.
            AtrLiteTrans taken = PendingIssue("1-A1", 2);
            PendingIssue("1-A2", 0);
            PendingIssue("1-A3", 0).RFIDNo = 5;
            AtrLiteTrans noReason = PendingIssue("1-A4", 1);
            noReason.Mode = 1; // a return without the reason code the settings ask for: it cannot be stored
            // Requiring a reason code is what makes the Mode 1 row impossible to store.
            Settings.Default.ReturnReasonCodeRequired = true;
            try
            {
                // Setting CurrentEmployee logs in: the change event gets "id - name logged in",
                // and rows already pending are given the employee's id.
                manager.CurrentEmployee = "E1";
                Assert.Equal("E1 - Name E1 logged in", events.Single());
                Assert.Equal("E1", taken.EmployeeID);
                Assert.Equal("E1", manager.FetchCurrentEmployee().Id);

                // Logout stores the pending rows under E1.
                manager.Logout();

                // a row with nothing taken is dropped unless it carries a tag
                var saved = AtrLiteTrans.GetReadOnlyList("", "CribBin").Select(t => t.CribBin + ":" + t.Quantity + ":" + t.EmployeeID);
                // Rows are read back in CribBin order and formatted bin:quantity:employee; 1-A2 is
                // missing because it took nothing and had no tag.
                Assert.Equal(new[] { "1-A1:2:E1", "1-A3:0:E1" }, saved);
                // what could not be stored stays pending, also when the crib's pending rows are saved
                Assert.Same(noReason, Assert.Single(manager.GetPendingTransactionsInProgress()));
                // Saving crib 1's pending rows for E1 leaves the unstorable return pending as
                // before.
                manager.SavePendingTranses(1, "E1");
                Assert.Same(noReason, Assert.Single(manager.GetPendingTransactionsInProgress()));
                // After logout the current employee is null, the previous one is kept, and the
                // last change event carries an empty string.
                Assert.Null(manager.CurrentEmployee);
                Assert.Equal("E1", manager.PreviousEmployee);
                Assert.Equal(string.Empty, events.Last());
            }
            finally
            {
                Settings.Default.ReturnReasonCodeRequired = false;
                manager.CurrentEmployeeValueChanged -= onChanged;
                // The unstorable return is still pending, so it is cleared here together with the
                // login values.
                manager.ClearPendingTransactions();
                manager.ClearOutLoginValues();
            }
        }

        [Fact]
        public void LoginSwitchesToTheEmployeesLanguage()
        {
            ATRLiteManager manager = Kiosk.Start();
            // The employee's locale is the neutral "fr"; it is saved again so the login reads it.
            Employee french = LocalEmployee("E1", "B1", null);
            french.DefaultLocale = "fr";
            french.Save();
            var languages = new List<string>();
            Action<string> onLanguage = languages.Add;
            manager.CurrentEmployeeLanguageChanged += onLanguage;
            var culture = Thread.CurrentThread.CurrentCulture;
            var uiCulture = Thread.CurrentThread.CurrentUICulture;
            try
            {
                manager.CurrentEmployee = "E1";
                // The neutral "fr" becomes the specific culture fr-FR for both the UI and
                // formatting culture, while the language event gets "fr" as stored.
                Assert.Equal("fr-FR", Thread.CurrentThread.CurrentUICulture.Name);
                Assert.Equal("fr-FR", Thread.CurrentThread.CurrentCulture.Name);
                Assert.Equal(new[] { "fr" }, languages);
                // after logout the system's language is back for the next employee, who names none
                manager.Logout();
                // Only "not fr-FR" is checked, because the system language depends on the machine
                // running the test.
                Assert.NotEqual("fr-FR", Thread.CurrentThread.CurrentUICulture.Name);
            }
            finally
            {
                manager.CurrentEmployeeLanguageChanged -= onLanguage;
                manager.ClearOutLoginValues();
                // The thread cultures are restored in any case, so a failed assert does not leave
                // later tests in French.
                Thread.CurrentThread.CurrentCulture = culture;
                Thread.CurrentThread.CurrentUICulture = uiCulture;
            }
        }

        [Fact]
        public void WithOfflineReturnsLogoutBooksTheToolAsCheckedOutAndItsSerialAsIssued()
        {
            ATRLiteManager manager = Kiosk.Start();
            LocalEmployee("E1", "B1", null);
            // T1 has item type 1 and C1 type 0; only T1's issue is expected to produce a CHECKOUT
            // row.
            LocalItem("T1", 1);
            LocalItem("C1", 0);
            // The serial starts at status 1 and must end at 2, owned by the employee.
            new LocalSerial { SerialID = "S1", ItemNumber = "T1", Status = 1 }.Save();
            // Allowing offline returns is what makes logout book the checkout and the serial.
            Settings.Default.AllowOfflineReturn = true;
            try
            {
                // The employee logs in before these rows are added, so the rows are created while
                // E1 is current.
                manager.CurrentEmployee = "E1";
                AtrLiteTrans tool = PendingIssue("1-A1", 1, "T1");
                tool.SerialID = "S1";
                PendingIssue("1-A2", 3, "C1");

                manager.Logout();

                // Single() also asserts that the quantity-3 issue of C1 made no checkout row.
                CHECKOUT checkout = CHECKOUT.GetReadOnlyList("", "CribBin").Single();
                AtrLiteTrans saved = AtrLiteTrans.GetFirst("ITEM = {0}", "", "T1");
                // The checkout must name the employee, item, serial and quantity (a short) and
                // point at the stored transaction by its Id.
                Assert.Equal(new object[] { "E1", "T1", "S1", (short)1, saved.Id },
                    new object[] { checkout.Employee, checkout.Item, checkout.SerialID, checkout.Quantity, checkout.ATRLiteTransId });
                LocalSerial serial = LocalSerial.Get("S1");
                // The serial's status moves to 2 and it is given to the employee.
                Assert.Equal(2, serial.Status);
                Assert.Equal("E1", serial.SerialIDEmployee);
            }
            finally
            {
                Settings.Default.AllowOfflineReturn = false;
                manager.ClearPendingTransactions();
                manager.ClearOutLoginValues();
            }
        }

        // ---- job 6: create an employee for an unknown badge ----

        [Fact]
        public void AnUnknownBadgeBecomesTheNextAutoEmployeeOnlyWhenOnline()
        {
            Kiosk.Start();
            // With AUTO00000007 already on the server, the next created id is expected to be
            // AUTO00000008.
            CentralEmployee("AUTO00000007", null);

            // Offline, no employee is created: the result is null and the seeded row is still the
            // only central employee.
            Assert.Null(EmployeeCreator.CreateEmployee("B900"));
            Assert.Single(CM.EMPLOYEE.GetReadOnlyList("", "Id"));

            ATRLiteManager.Connected = true;
            try
            {
                Employee local = EmployeeCreator.CreateEmployee("B900");

                // The local employee gets the new id and keeps the scanned badge.
                Assert.Equal(new[] { "AUTO00000008", "B900" }, new[] { local.Id, local.BadgeNumber });
                CM.EMPLOYEE central = CM.EMPLOYEE.Get("AUTO00000008");
                // The central row gets the badge and TEMP for both names, and is linked to crib 1.
                Assert.Equal(new[] { "B900", "TEMP", "TEMP" }, new[] { central.BadgeNumber, central.FirstName, central.LastName });
                Assert.Equal(1, CM.EmployeeCrib.Count("EMPLOYEEID = {0} AND CRIB = {1}", "AUTO00000008", 1));
                // Creating the employee must not take the kiosk offline.
                Assert.True(ATRLiteManager.Connected);
            }
            finally
            {
                ATRLiteManager.Connected = false;
            }
        }

        // ---- job 7: user-field values ----

        [Fact]
        public void AnOnlineLoginTakesTheEmployeesUserValuesWhichThenTagPendingIssues()
        {
            ATRLiteManager manager = Kiosk.Start();
            DefineUser1Table();
            // Local user values with descriptions and no site; CC2 is used later to change the
            // value.
            LocalUser1("CC1", "Assembly", null);
            LocalUser1("CC2", "Paint shop", null);
            // Only the central employee has a User1 value; the local copy has none until an online
            // login brings it over.
            CentralEmployee("E1", "CC1");
            LocalEmployee("E1", "B1", null);
            ATRLiteManager.Connected = true;
            try
            {
                manager.CurrentEmployee = "E1";
                // After login the User1 value, its description from the local table and the local
                // User1 value are all CC1's.
                Assert.Equal(new[] { "CC1", "Assembly", "CC1" }, new[] { manager.CurrentUser1, manager.User1Desc, manager.CurrentUserLocal1 });
                // The login also writes the value into the local employee row.
                Assert.Equal("CC1", Employee.Get("E1").User1);

                AtrLiteTrans pending = PendingIssue("1-A1", 1);
                // Changing CurrentUser1 rewrites User1 on rows already pending and updates the
                // description.
                manager.CurrentUser1 = "CC2";
                Assert.Equal("CC2", pending.User1);
                Assert.Equal("Paint shop", manager.User1Desc);
            }
            finally
            {
                ATRLiteManager.Connected = false;
                manager.ClearPendingTransactions();
                manager.ClearOutLoginValues();
            }
        }

        [Fact]
        public void UserValuesMustExistAndBelongToTheSite()
        {
            ATRLiteManager manager = Kiosk.Start();
            DefineUser1Table();
            // The kiosk's site is SITE-1, so CC9 belongs to another site.
            Settings.Default.MySiteId = "SITE-1";
            LocalUser1("CC1", "Assembly", "SITE-1");
            LocalUser1("CC9", "Elsewhere", "FAR-SITE");
            LocalEmployee("E1", "B1", null);
            // The helper is built from the table info for user field 1.
            var helper = new UserTableHelper(manager.GetUserTableInfo(1));
            try
            {
                // With true as the first argument only values of the kiosk's site are listed, so
                // CC9 is left out.
                Assert.Equal(new[] { "CC1" }, helper.GetAll(true, false).Cast<User1>().Select(u => u.Id));
                manager.CurrentEmployee = "E1";
                // The second argument turns the site check on: CC9 fails with it and passes
                // without it, while NOPE fails because it does not exist.
                Assert.True(helper.IsValueValid("CC1", true));
                Assert.False(helper.IsValueValid("CC9", true));
                Assert.True(helper.IsValueValid("CC9", false));
                Assert.False(helper.IsValueValid("NOPE", false));
                // online, the list filtered by site is fetched with the site values written into the filter
                ATRLiteManager.Connected = true;
                // Online, the same site-filtered list is expected.
                Assert.Equal(new[] { "CC1" }, helper.GetAll(true, false).Cast<User1>().Select(u => u.Id));
            }
            finally
            {
                ATRLiteManager.Connected = false;
                Settings.Default.MySiteId = "";
                manager.ClearOutLoginValues();
            }
            // a free-text field is as long as the download said
            LocalSettings.Set(DataDownloader.UDF2_FIELDSIZE, 12);
            // User2 is free text, so its maximum length is the downloaded field size, 12; the
            // User1 lookup reports 0.
            Assert.Equal(12, new UserTableHelper(manager.GetUserTableInfo(2)).GetMaxLength());
            Assert.Equal(0, helper.GetMaxLength());
        }

        [Fact]
        public void WithNobodyLoggedInTheDefaultEmployeesValuesOrTheTableDefaultsApply()
        {
            ATRLiteManager manager = Kiosk.Start();
            DefineUser1Table();
            // A table default for User2; the table info is saved again after adding it.
            Setting("User2", "DefaultValue", "GENERAL");
            BinaryImage.SaveUserTableInfo();
            // The default employee carries CC1 as User1 but no User2.
            Employee kiosk = LocalEmployee("KIOSK", "K", null);
            kiosk.User1 = "CC1";
            kiosk.Save();
            Settings.Default.DefaultEmployee = "KIOSK";
            try
            {
                // RefreshDefaultEmployee is called after the setting changes so the manager picks
                // it up; the finally calls it again after clearing the setting.
                ATRLiteManager.RefreshDefaultEmployee();
                Assert.Equal("KIOSK", manager.CurrentEmployeeOrDefault);
                // With nobody logged in, User1 comes from the default employee and User2 from the
                // table default.
                Assert.Equal(new[] { "CC1", "GENERAL" }, new[] { manager.CurrentUser1, manager.CurrentUser2 });
            }
            finally
            {
                Settings.Default.DefaultEmployee = "";
                ATRLiteManager.RefreshDefaultEmployee();
            }
            // Without a default employee, User1 reads as an empty string, not null.
            Assert.Equal(string.Empty, manager.CurrentUser1);
        }

        // ---- seeding ----

        private static Employee LocalEmployee(string id, string badge, string password)
        {
            // EmployeeLocalID is set equal to Id, and the name "Name " + id is what the login
            // message shows; the saved object is returned because CSLA's Save returns a new
            // instance that callers must keep using.
            Employee employee = Employee.Create();
            employee.Id = id;
            employee.BadgeNumber = badge;
            employee.EmployeeLocalID = id;
            employee.Name = "Name " + id;
            employee.EmployeePassword = password;
            return employee.Save();
        }

        private static void CentralEmployee(string id, string user1)
        {
            // A central employee with no badge; user1 may be null.
            CM.EMPLOYEE employee = CM.EMPLOYEE.Create();
            employee.Id = id;
            employee.Name = "Name " + id;
            employee.User1 = user1;
            employee.Save();
        }

        private static void CentralUser1(string id, bool inactive)
        {
            // A central user value; inactive marks it as refused by the connected engine.
            CM.User1 user = CM.User1.Create();
            user.Id = id;
            user.UserInactive = inactive;
            user.Save();
        }

        private static void LocalUser1(string id, string name, string site)
        {
            User1 user = User1.Create();
            // The local id is the same as the Id.
            user.Id = user.UserLocalID = id;
            user.Name = name;
            user.UserSiteID = site;
            user.Save();
        }

        /// <summary>User1 is a lookup in table USER1, User2 free text, both used at issue and per unit, as the download keeps them.</summary>
        private static void DefineUser1Table()
        {
            // The user-field settings are written as rows first, then stored with
            // SaveUserTableInfo.
            Setting("User1", "Table", "User1");
            Setting("User1", "UsedIn", "Issue,Unit");
            Setting("User2", "UsedIn", "Issue,Unit");
            BinaryImage.SaveUserTableInfo();
        }

        private static void Setting(string section, string key, string value)
        {
            // Each call writes one settings row for a section and key.
            GlobalSettings setting = GlobalSettings.Create();
            setting.Section = section;
            setting.SettingKey = key;
            setting.SettingValue = value;
            setting.Save();
        }

        private static void LocalItem(string item, byte itemType)
        {
            // ItemType is a byte; the tests use 1 and 0.
            Inventry inventry = Inventry.Create();
            inventry.ItemNumber = item;
            inventry.ItemType = itemType;
            inventry.Save();
        }

        private static AtrLiteTrans PendingIssue(string cribBin, int quantity, string item = "I1")
        {
            // Every row is a crib-1 issue (Mode 0) timed now; the same object is added to the
            // global manager's pending list and returned, so tests that change it afterwards
            // change the pending row itself.
            AtrLiteTrans trans = AtrLiteTrans.Create();
            trans.Crib = 1;
            trans.CribBin = cribBin;
            trans.Item = item;
            trans.Quantity = quantity;
            trans.Mode = 0;
            trans.TypeDescription = "ISSUE";
            trans.TransTime = DateTime.Now;
            ATRLiteManager.Global.AddPendingTransaction(trans);
            return trans;
        }

        /// <summary>Points the "Base" connection string elsewhere; gives back the previous one.</summary>
        private static string PointBase(string connectionString)
        {
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings["Base"];
            // Connection strings read from configuration are read-only, so the private readOnly
            // flag is cleared by reflection before ConnectionString is assigned.
            typeof(ConfigurationElement).GetField("readOnly", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(settings, false);
            string previous = settings.ConnectionString;
            settings.ConnectionString = connectionString;
            return previous;
        }
    }
}
