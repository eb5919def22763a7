using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ValviVik.ATR.BOL;
using ValviVik.ATR.BOL.Properties;
using ValviVik.ATR.Hardware;
using ValviVik.ATR.MachineManagement.Hardware;
using Microsoft.Win32;
using Xunit;
using CM = ValviVik.CribMaster.Data;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValviVik.ATR.BOL.Tests
{
    /// <summary>
    /// The caller's part for the tests: fresh local and central stores for each test, one vending crib (1),
    /// the UI callbacks collected into lists, and the library started once per test run.
    /// </summary>
    public static class Kiosk
    {
        /// <summary>
        /// The machine type given to crib 1, as "type, assembly", so the type must load from the
        /// Stubs assembly.
        /// </summary>
        public const string VendingMachine = "ValviVik.ATR.MachineManagement.VendingMachine, Stubs";
        /// <summary>
        /// These are filled by the error and warning callbacks set in Start and cleared on every
        /// Start, so a test sees only its own messages.
        /// </summary>
        public static readonly List<string> Errors = new List<string>();
        public static readonly List<string> Warnings = new List<string>();
        /// <summary>
        /// This is true once the one-time setup has run; the global manager and its callbacks then
        /// stay for the rest of the run.
        /// </summary>
        private static bool _started;

        /// <summary>What the library's start wrote to the central event log.</summary>
        public static string StartupReport { get; private set; }

        /// <summary>
        /// Every call gives the test new empty local and central stores; the callbacks, crib
        /// settings and Initialize run only on the first call.
        /// </summary>
        public static ATRLiteManager Start()
        {
            // no library timer runs into a test: a settings save after a sync interval changed (an options download, say)
            // restarts the sync timers, which would upload and ping in the middle of later tests
            if (_started)
            {
                StopSync(ATRLiteManager.Global);
                // With the flag cleared, the next settings save does not restart the timers just
                // stopped.
                typeof(Settings).GetField("_requireTimerRestart", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Settings.Default, false);
            }
            // A new folder per call, so no test reads rows that another test left behind.
            string folder = Path.Combine(Path.GetTempPath(), "atr-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            PointStore("ATR", Path.Combine(folder, "ATRLite.db"));
            PointStore("Base", Path.Combine(folder, "CribMaster.db"));
            // the employee merge reads the local store from the kiosk program's config, ATR.EXE.config
            File.WriteAllText("ATR.EXE.config", string.Format("<?xml version=\"1.0\"?><configuration><connectionStrings><add name=\"ATR\" connectionString=\"{0}\" /></connectionStrings></configuration>",
                ConfigurationManager.ConnectionStrings["ATR"].ConnectionString));
            Errors.Clear();
            Warnings.Clear();
            ATRLiteManager manager = ATRLiteManager.Global;
            if (!_started)
            {
                // This is set before the setup, so if the setup throws, later tests do not run it
                // again.
                _started = true;
                // what the .NET Framework 4.8 installer records and Mono's registry lacks; the NetStat check-in reads it
                using (RegistryKey framework = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                    framework.SetValue("Release", 528040);
                // The light bars are looked up at each call, so cabinets that a test adds or
                // removes are seen.
                ATRLiteRFID.GetLightBars = () => MachineManager.GlobalManager.Machines.OfType<ILightBar>();
                ATRLiteManager.DataPortalAccessExceptionReceived += e => Errors.Add(e.Message);
                manager.ErrorMessage = (msg, details, buttons, timeout) => { Errors.Add(msg); return DialogResult.OK; };
                manager.WarningMessage = (msg, buttons, timeout) => { Warnings.Add(msg); return DialogResult.OK; };
                // settings live in the local store: bring them in, then set the crib and its machine
                manager.SyncSettings(false);
                // Crib 1 is the only crib this kiosk has.
                Settings crib = (Settings)Settings.Default.GetCribSettings(1, null);
                ATRLiteOptions.Global.AssignProvider(crib);
                crib.HardwareType = VendingMachine;
                crib.Save();
                // MyCribs holds crib numbers as strings.
                Settings.Default.MyCribs = new StringCollection { "1" };
                Settings.Default.Save();
                manager.Initialize();
                // the start went online and sent its report to the central event log; the tests begin offline
                StartupReport = CM.EventLog.GetFirst("", "EventLogNo")?.EventLogMessage;
                ATRLiteManager.Connected = false;
            }
            return manager;
        }

        /// <summary>Stops the library's sync timers and waits until an upload or sync that they started has ended.</summary>
        public static void StopSync(ATRLiteManager manager)
        {
            typeof(ATRLiteManager).GetMethod("StopAllTimers", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(manager, null);
            FieldInfo uploadBusy = typeof(ATRLiteManager).GetField("_uploadBusy", BindingFlags.Instance | BindingFlags.NonPublic);
            // Waits at most 60000 ms; a sync still busy then fails the test rather than running
            // into the next one.
            Assert.True(SpinWait.SpinUntil(() => (int)uploadBusy.GetValue(manager) == 0 && !manager.CurrentlyDownloading, 60000));
        }

        /// <summary>Points a connection string of the app config at a new SQLite file.</summary>
        private static void PointStore(string name, string file)
        {
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[name];
            // Loaded config elements are read-only; clearing the private flag allows the change in
            // memory, and the config file on disk stays as it is.
            typeof(ConfigurationElement).GetField("readOnly", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(settings, false);
            settings.ConnectionString = "Data Source=" + file;
        }
    }
}
