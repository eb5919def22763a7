using System.Globalization;
using CMAppSync;
using ValviVik.ATR.Hardware;

namespace ValviVik.ATR.BOL
{
    public partial class ATRLiteManager
    {
        /// <summary>
        /// Starts the back end once the UI callbacks are wired: the system language, client registration, settings, the
        /// machines of the configured cribs with their handlers, the updater, the connection, the startup report, RFID;
        /// then lets the sync run.
        /// </summary>
        public void Initialize()
        {
            SystemDefaultLanguage = CultureInfo.InstalledUICulture.TwoLetterISOLanguageName;
            LoadClientRegistration();
            CheckRemoteContext();
            SyncSettings(false);

            // Handlers are attached before any machine is added, so events and crib or station
            // lookups raised while machines are being added already reach this manager.
            MachineManager manager = MachineManager.GlobalManager;
            manager.EventLog += GlobalManager_EventLog;
            manager.MachineError += GlobalManager_MachineError;
            manager.GetCribSettings += GlobalManager_GetCribSettings;
            manager.GetStationAddress += GetStationAddress;
            foreach (CribMachinePair pair in CribMachinePair.GetListFromSettings())
            {
                // Cribs without a configured machine type are skipped and get no machine.
                if (pair.MachineType != null)
                    manager.AddMachine(pair.MachineType, pair.Crib);
            }

            UpgradeChecker = new ApplicationSync();
            UpgradeChecker.ErrorMessage += UpgradeChecker_ErrorMessage;
            UpgradeChecker.UpdaterReady += UpdaterReady;
            UpgradeChecker.Logging += UpgradeChecker_Logging;
            UpgradeChecker.LoggingExtended += UpgradeChecker_LoggingExtended;

            // online when the server answers in time (PingService gives -1 otherwise): the startup report is sent only then
            if (PingService(Properties.Settings.Default.PingTimeout) != -1)
                Connected = true;
            if (Properties.Settings.Default.LogStartup)
                BirthAnnouncement();
            // This must follow the machine loop, because it asks the machines just added whether
            // any of them uses RFID.
            if (manager.HaveRFIDMachine())
                ATRLiteRFID.InitializeRFID();

            // This is set only after every step above has returned, so an exception in any step
            // leaves it false.
            Initialized = true;
            CurrentlyDownloading = false;
        }
    }
}
