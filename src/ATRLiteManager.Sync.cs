/*
 * Runs the periodic synchronization between this machine's local data and the server, and tracks
 * whether the server is reachable. BeginTimedSync starts a one-second upload timer and a ping
 * timer. On each upload tick the elapsed time since the last full sync, download and upload is
 * compared with the configured intervals. That choice leads to a full sync on a background thread,
 * a plain upload, or nothing, and once a minute a net-stat check-in is considered. DoFullSync and
 * DoUpload share the CurrentlyDownloading flag, and Syncing subscribers add actions that run at
 * each stage. Every failure goes through SetDisconnected, which clears the static Connected flag;
 * the ping timer sets it again when the service answers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting.Messaging;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using Csla.WORMapper;
using log4net;
using ValviVik.ATR.Data;
using ValviVik.ATR.Hardware;
using ValviVik.ATR.MachineManagement.Hardware;
using ValviVik.ATR.BOL;
using ValviVik.CribMaster.BOL.Managers.IssueManager;
using ValviVik.CribMaster.Data;
using ValviVik.CribMaster.Data.Util;
using ValviVik.CribMaster.Util;
using ATRMessage = CommonResources.ATRMessage;
using Settings = ValviVik.ATR.BOL.Properties.Settings;
using Timer = System.Timers.Timer;
using BinaryImage = ValviVik.ATR.Data.BinaryImage;

namespace ValviVik.ATR.BOL
{
    public partial class ATRLiteManager : IComponent, IDisposable
    {
        /// <summary>
        /// Reads the crib record and derives the flip and max-rows options from its User1 and User2
        /// fields. Saves them into that crib's settings, then makes the crib type agree with the
        /// machine configured for the crib. Any exception, including one from parsing the default
        /// crib, is treated as a loss of connectivity.
        /// </summary>
        internal void TryGetExtraCribOptions(int cribNumber)
        {
            try
            {
                var c = Crib.Get(cribNumber);
                if (c != null)
                {
                    // Any non-zero User1 turns flip on; a null User1 counts as 0.
                    bool flip = ((c.User1 ?? 0) != 0);
                    int maxRows = 0;
                    // Only 5, 6 or 7 are accepted. With User2 = 6, maxRows becomes 6. With User2 =
                    // 4 or null, maxRows stays 0, and flip is then forced off below.
                    int cribMaxRows = (c.User2 ?? 0);
                    if (cribMaxRows >= 5 && cribMaxRows <= 7)
                        maxRows = cribMaxRows;

                    // when flip is set, MaxRows must be either 5, 6 or 7
                    if (flip && maxRows == 0) { flip = false; }

                    // When no per-crib settings object comes back, nothing is saved, but the crib
                    // type is still reconciled below.
                    var s = (Settings)Settings.Default.GetCribSettings(cribNumber, null);
                    if (s != null)
                    {
                        s.Flip = flip;
                        s.MaxRows = maxRows;
                        s.Save();
                    }

                    // Only the first machine assigned to this crib is used; with no machine the
                    // crib type is left untouched.
                    var m = MachineManager.GlobalManager.Machines.Where(m1 => m1.Crib == cribNumber).FirstOrDefault();
                    if (m != null)
                    {
                        // The first entry of MyCribs is taken as the default crib. An empty list
                        // or a non-numeric entry throws, and the outer catch handles it.
                        var defaultCrib = int.Parse(Settings.Default.MyCribs[0]);
                        // A machine of type 8 on a crib recorded as type 7 keeps type 7; otherwise
                        // the machine's type wins. For example, machine 8 and crib 3 gives 8.
                        var cribtype = m.CribType == 8 && c.CribType == 7 ? 7 : m.CribType;
                        // Updates when the type differs, when the default crib has a DeviceCrib
                        // set, or when another crib's DeviceCrib is not the default crib. For
                        // example, default 1, crib 2 and DeviceCrib null gives true through the
                        // nullable comparison.
                        if (cribtype != c.CribType ||
                            cribNumber == defaultCrib && c.DeviceCrib.HasValue ||
                            cribNumber != defaultCrib && defaultCrib != c.DeviceCrib)
                            Crib.SetCribType(cribNumber, cribtype, defaultCrib);
                    }
                }
                else
                    Global.OnActionMessage(string.Format(ATRMessage.Crib_0_does_not_exist_in_your_database, cribNumber));
            }
            catch (Exception e)
            {
                // Lookup and save errors are handled like network failures, so the manager
                // switches to disconnected mode instead of throwing to the caller.
                ATRLiteManager.SetDisconnected(e);
            }
        }

        /// <summary>
        /// Crib number 0 maps to the global settings; any other number maps to that crib's own
        /// settings object, which may be null.
        /// </summary>
        private System.Configuration.ApplicationSettingsBase GlobalManager_GetCribSettings(int arg)
        {
            if (arg == 0)
                return Settings.Default;
            return (Settings)Settings.Default.GetCribSettings(arg, null);
        }

        /// <summary>
        /// Works in two phases. First it downloads an update if none is ready yet, then it applies
        /// a ready update only when no employee is signed in. The two busy flags make a call that
        /// arrives during either phase return at once.
        /// </summary>
        public void CheckForUpgrades()
        {
            if (_downloadingUpdate || _upgrading)
                return;

            if (!UpgradeReady)
            {
                try
                {
                    Global.OnActionMessage(ATRMessage.Checking_for_application_updates);
                    // With no UpgradeChecker configured, the download phase is skipped silently.
                    if (Global.UpgradeChecker != null && Global.UpgradeChecker.UpdateRequired())
                    {
                        Global.OnActionMessage(ATRMessage.Downloading_Application_Updates);
                        _downloadingUpdate = true;
                        Global.UpgradeChecker.DownloadUpdate();
                    }
                    // Clears the status text set by the messages above.
                    OnActionMessage("");
                }
                catch (Exception e)
                {
                    Logger.Error(string.Format("Unable to download application updates: {0}", e.Message), e);
                }
                finally
                {
                    // Cleared whether the download succeeded or threw; whether phase two runs is
                    // decided by UpgradeReady alone.
                    _downloadingUpdate = false;
                }
            }

            // Never upgrades while someone is signed in, so a session in use is not interrupted.
            if (string.IsNullOrEmpty(CurrentEmployee) && UpgradeReady)
            {
                _upgrading = true;
                try
                {
                    Logger.Info("Attempting to upgrade the application");
                    // Copied to a local so a concurrent unsubscribe cannot null the field between
                    // the check and the call. With several subscribers, the multicast Invoke
                    // returns the last subscriber's answer.
                    var signal = _signalImminentUpgrade;
                    // No subscriber, or a false answer, means the upgrade is put off until a later
                    // call.
                    if (signal != null && signal.Invoke(10))
                        UpgradeApplication();
                }
                finally
                {
                    _upgrading = false;
                }
            }
            OnActionMessage("");
        }

        private Func<int, bool> _signalImminentUpgrade;
        /// <summary>
        /// Lock-free add and remove. Each loop builds a new combined delegate from the value it
        /// read. The compare-exchange publishes it only if no other thread changed the field in
        /// between, and otherwise retries with the newer value.
        /// </summary>
        public event Func<int, bool> SignalImminentUpgrade
        {
            add
            {
                Func<int, bool> expected;
                Func<int, bool> current = this._signalImminentUpgrade;
                do
                {
                    expected = current;
                    Func<int, bool> updated = (Func<int, bool>)Delegate.Combine(expected, value);
                    current = Interlocked.CompareExchange(ref this._signalImminentUpgrade, updated, expected);
                }
                while ((object)current != expected);
            }
            remove
            {
                Func<int, bool> expected;
                Func<int, bool> current = this._signalImminentUpgrade;
                do
                {
                    expected = current;
                    Func<int, bool> updated = (Func<int, bool>)Delegate.Remove(expected, value);
                    current = Interlocked.CompareExchange(ref this._signalImminentUpgrade, updated, expected);
                }
                while ((object)current != expected);
            }
        }

        /// <summary>
        /// Carries out the download phase of a full sync; when null, the download is skipped but
        /// upload and Complete still run.
        /// </summary>
        public DataSync SyncAgent { get; set; }

        /// <summary>
        /// Stopping and disposing the old timers first means repeated calls replace the timers
        /// instead of adding a second set.
        /// </summary>
        public void BeginTimedSync()
        {
            StopAllTimers();
            if (_timers == null)
            {
                _timers = new List<Timer>();
            }

            #region SYNC TIMERS
            // The Ping setting is in seconds; for example, 30 gives a 30000 ms timer.
            int pingInterval = Settings.Default.Ping * 1000;

            // Ticks every second; the real upload, download and full-sync intervals are tested
            // inside the handler against timestamps.
            Timer timerUpload = new Timer(1000);
            timerUpload.AutoReset = true;
            timerUpload.Elapsed += uploadTimer_Elapsed;

            // Must run before the timers start, because the first tick reads these intervals.
            LoadSyncIntervals();

            Timer timerPing = new Timer(pingInterval);
            timerPing.AutoReset = true;
            timerPing.Elapsed += pingElapsed;

            // Stamping all four times with now makes the first upload, download, full sync and
            // net-stat check wait a whole interval after start.
            _lastUpload = _lastDownload = _lastFullSync = _lastNetStatCheck = DateTime.Now;

            _timers.Add(timerUpload);
            _timers.Add(timerPing);

            foreach (Timer t in _timers)
            {
                t.Start();
            }

            #endregion
        }

        /// <summary>
        /// The upload and download intervals are in seconds, because the tick handler compares them
        /// with TotalSeconds. The full-sync setting is in minutes, so 15 becomes 900 seconds, and 0
        /// disables periodic full syncs when change tracking is off.
        /// </summary>
        internal void LoadSyncIntervals()
        {
            _uploadInterval = Settings.Default.UploadInterval;
            _downLoadInterval = Settings.Default.DownloadInterval;
            if (Settings.Default.ChangeTracking)
                _fullSyncInterval = Settings.Default.FullSyncInterval * 60;
            else
                _fullSyncInterval = 0;
        }

        /// <summary>
        /// System.Timers ticks run on pool threads and can overlap. The compare-exchange lets only
        /// one tick at a time do work, and any tick that finds the guard taken is simply dropped.
        /// </summary>
        private void uploadTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (Interlocked.CompareExchange(ref _uploadBusy, 1, 0) == 0)
            {
                try
                {
                    // Sync is skipped while the user has been idle past the adaptive limit or sync
                    // is suspended. The net-stat check below still runs.
                    if (!IsIdle && !SuspendSync)
                    {
                        bool bFull = false, bUpload = false;
                        // A due full sync takes priority. ChangeTrackingVersion is reset to 0 and
                        // saved before the sync starts, and only this path restarts the full-sync
                        // clock.
                        if (_fullSyncInterval > 0)
                        {
                            var ts = DateTime.Now - _lastFullSync;
                            if (ts.TotalSeconds >= _fullSyncInterval)
                            {
                                bFull = true;
                                Settings.Default.ChangeTrackingVersion = 0;
                                Settings.Default.Save();
                                _lastFullSync = DateTime.Now;
                            }
                        }

                        // A due download is carried out as a full sync too, because there is no
                        // download-only path.
                        if (!bFull && _downLoadInterval > 0)
                        {
                            var ts = DateTime.Now - _lastDownload;
                            if (ts.TotalSeconds >= _downLoadInterval)
                            {
                                bFull = true;
                            }
                        }

                        // An upload-only pass is chosen only when no full sync is due.
                        if (!bFull && _uploadInterval > 0)
                        {
                            var ts = DateTime.Now - _lastUpload;
                            if (ts.TotalSeconds >= _uploadInterval)
                            {
                                bUpload = true;
                            }
                        }

                        if (bFull)
                        {
                            // A full sync includes an upload, so both clocks restart. For example,
                            // with upload 60 and download 300, a full sync at second 300 also
                            // pushes the next upload to second 360.
                            _lastUpload = _lastDownload = DateTime.Now;
                            // Runs on its own thread, so this tick finishes and releases the
                            // guard; DoFullSync checks CurrentlyDownloading for itself.
                            DoFullSyncAsync();
                        }
                        else if (bUpload)
                        {
                            _lastUpload = DateTime.Now;
                            // Runs on the timer thread while the guard is held, so ticks that
                            // arrive during a long upload are dropped.
                            DoUpload();
                        }
                    }

                    // Checked about once a minute no matter whether sync was skipped for idleness
                    // or suspension.
                    if ((DateTime.Now - _lastNetStatCheck).TotalSeconds >= 60)
                    {
                        _lastNetStatCheck = DateTime.Now;
                        CheckForNetStatReportIn();
                    }
                }
                finally
                {
                    // Released in finally so an exception cannot block every later tick.
                    _uploadBusy = 0;
                }
            }
        }

        /// <summary>
        /// Uploads pending transactions only. CurrentlyDownloading doubles as the busy flag shared
        /// with DoFullSync, and setting it raises CurrentlyDownloadingStateChanged.
        /// </summary>
        private void DoUpload()
        {
            if (CurrentlyDownloading || SuspendSync)
                return;

            CurrentlyDownloading = true;
            EnforceUICulture();

            try
            {
                // May be null when no subscriber returned an action; it is passed on to the
                // uploader either way.
                Action customSyncers = OnSyncing(SyncState.PreUpload);

                Logger.Info("Attempting upload");

                DataUploader.UploadPendingTransactions(true, customSyncers);

                Logger.Info("Upload successful");
            }
            catch (Exception e)
            {
                Logger.Warn("Upload failed...running in disconnected mode");
                // A failed upload switches to disconnected mode; the busy flag is still cleared in
                // finally.
                ATRLiteManager.SetDisconnected(e);
            }
            finally
            {
                CurrentlyDownloading = false;
            }
        }

        private Action<bool> _currentlyDownloadingStateChanged;
        /// <summary>
        /// Same compare-exchange subscription loop as SignalImminentUpgrade.
        /// </summary>
        public event Action<bool> CurrentlyDownloadingStateChanged
        {
            add
            {
                Action<bool> expected;
                Action<bool> current = this._currentlyDownloadingStateChanged;
                do
                {
                    expected = current;
                    Action<bool> updated = (Action<bool>)Delegate.Combine(expected, value);
                    current = Interlocked.CompareExchange(ref this._currentlyDownloadingStateChanged, updated, expected);
                }
                while ((object)current != expected);
            }
            remove
            {
                Action<bool> expected;
                Action<bool> current = this._currentlyDownloadingStateChanged;
                do
                {
                    expected = current;
                    Action<bool> updated = (Action<bool>)Delegate.Remove(expected, value);
                    current = Interlocked.CompareExchange(ref this._currentlyDownloadingStateChanged, updated, expected);
                }
                while ((object)current != expected);
            }
        }

        /// <summary>
        /// Checked on each tick and at the start of each sync; a sync already running is not
        /// stopped by setting it.
        /// </summary>
        public bool SuspendSync { get; set; }
        /// <summary>
        /// The event fires only on a real change, on whatever thread changed the flag, usually a
        /// timer or sync thread.
        /// </summary>
        public bool CurrentlyDownloading
        {
            get { return _downloading; }
            set
            {
                if (_downloading != value)
                {
                    _downloading = value;
                    if (_currentlyDownloadingStateChanged != null)
                        _currentlyDownloadingStateChanged(value);
                }
            }
        }

        /// <summary>
        /// Each subscriber receives the manager and the stage, and may return an action that
        /// OnSyncing wraps for the sync to run.
        /// </summary>
        private Func<ATRLiteManager, SyncState, Action> _syncingHandlers;
        public event Func<ATRLiteManager, SyncState, Action> Syncing
        {
            add
            {
                Func<ATRLiteManager, SyncState, Action> expected;
                Func<ATRLiteManager, SyncState, Action> current = this._syncingHandlers;
                do
                {
                    expected = current;
                    Func<ATRLiteManager, SyncState, Action> updated = (Func<ATRLiteManager, SyncState, Action>)Delegate.Combine(expected, value);
                    current = Interlocked.CompareExchange(ref this._syncingHandlers, updated, expected);
                }
                while ((object)current != expected);
            }
            remove
            {
                Func<ATRLiteManager, SyncState, Action> expected;
                Func<ATRLiteManager, SyncState, Action> current = this._syncingHandlers;
                do
                {
                    expected = current;
                    Func<ATRLiteManager, SyncState, Action> updated = (Func<ATRLiteManager, SyncState, Action>)Delegate.Remove(expected, value);
                    current = Interlocked.CompareExchange(ref this._syncingHandlers, updated, expected);
                }
                while ((object)current != expected);
            }
        }

        /// <summary>
        /// Records user activity; the lock pairs with IsIdle so the DateTime is read and written as
        /// a whole.
        /// </summary>
        public void ResetIdleTime()
        {
            lock (_syncIdleTime)
            {
                _idleTime = DateTime.Now;
            }
        }

        /// <summary>
        /// AdaptiveSync is in minutes, and 0 or less disables idling. With AdaptiveSync = 5 and no
        /// activity for 6 minutes, this returns true and timed sync stops until ResetIdleTime is
        /// called.
        /// </summary>
        public bool IsIdle
        {
            get
            {
                lock (_syncIdleTime)
                {
                    return Settings.Default.AdaptiveSync > 0 && DateTime.Now.Subtract(_idleTime).TotalMinutes >= Settings.Default.AdaptiveSync;
                }
            }
        }

        /// <summary>
        /// Each call starts a new lowest-priority thread; marking it background keeps it from
        /// holding the process open at exit.
        /// </summary>
        public void DoFullSyncAsync()
        {
            new Thread(DoFullSync) { Priority = ThreadPriority.Lowest, IsBackground = true }.Start();
        }

        /// <summary>
        /// The order is upgrade check, server time, upload, download, Complete actions, then
        /// settings logging and a forced net-stat report. The busy flag is held from the start so a
        /// concurrent tick or call returns early.
        /// </summary>
        private void DoFullSync()
        {
            if (CurrentlyDownloading || SuspendSync)
                return;

            CurrentlyDownloading = true;
            EnforceUICulture();

            // Runs with CurrentlyDownloading already set, so no other sync starts while an upgrade
            // is being fetched.
            CheckForUpgrades();

            // A failure to read the server time marks the manager disconnected, but the upload and
            // download are still attempted.
            try
            {
                TRANS.InitDatabaseTimeSettings();
                LocalDateTimeHelper.CurrentTime = DateTimeHelper.Now;
            }
            catch (Exception e)
            {
                ATRLiteManager.SetDisconnected(e);
            }

            try
            {
                // Each stage's actions are gathered just before that stage, so subscribers see
                // PreUpload, PreDownload and Complete in that order.
                Action customSyncers = OnSyncing(SyncState.PreUpload);

                Logger.Info("Attempting upload");

                DataUploader.UploadPendingTransactions(true, customSyncers);

                Logger.Info("Upload successful");

                Action customDownload = OnSyncing(SyncState.PreDownload);

                Logger.Info("Attempting download");
                // With no SyncAgent, the PreDownload actions gathered above are never run.
                if (this.SyncAgent != null)
                    this.SyncAgent.Synchronize(customDownload);

                // Complete actions run only when upload and download both returned without
                // throwing.
                var customComplete = OnSyncing(SyncState.Complete);
                if (customComplete != null)
                    customComplete();
            }
            catch (WebException we)
            {
                Logger.Warn("Download failed...running in disconnected mode");
                ATRLiteManager.SetDisconnected(we);
                // After a ServerProtocolViolation the method returns once finally has run,
                // skipping the settings log and the forced net-stat report; other failures
                // continue to them.
                if (we.Status == WebExceptionStatus.ServerProtocolViolation)
                    return;
            }
            catch (Exception e)
            {
                Logger.Warn("Download failed...running in disconnected mode");
                ATRLiteManager.SetDisconnected(e);
            }
            finally
            {
                // Always clears the status text and the busy flag, including on the early return.
                OnActionMessage("");
                CurrentlyDownloading = false;
            }

            ATRLiteOptions.LogAllSettings();
            // Resets the report clock so the next once-a-minute check sends a report.
            ForceNetStatReportIn();
        }

        /// <summary>
        /// Invokes each Syncing subscriber separately and gathers the non-null actions they return.
        /// Those are wrapped into one action that runs them in order, logging and skipping any that
        /// throw. Returns null when nothing was gathered, so callers have to handle null.
        /// </summary>
        public Action OnSyncing(SyncState state)
        {
            // Local copy so a concurrent add or remove does not change the list being walked.
            var syncEvents = _syncingHandlers;

            List<Action> customSyncers = new List<Action>();
            if (syncEvents != null)
            {
                try // protect against a bad syncer event subscriber
                {
                    foreach (Delegate singleCast in syncEvents.GetInvocationList())
                    {
                        Func<ATRLiteManager, SyncState, Action> func = (Func<ATRLiteManager, SyncState, Action>)singleCast;
                        // A throwing subscriber is logged and skipped, and the rest are still
                        // asked.
                        try // this keeps a bad event handler from blowing up all the other event handlers
                        {
                            Action onSyncing = func.Invoke(this, state);
                            if (onSyncing != null)
                                customSyncers.Add(onSyncing);
                        }
                        catch (Exception e)
                        {
                            Logger.Error(string.Format("Syncing event error in state: {0}", state.ToString()), e);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(string.Format("Syncing event error in state: {0}", state.ToString()), ex);
                }
                finally
                {
                    OnActionMessage("");
                }
            }
            if (customSyncers.Count > 0)
            {
                // The closure captures the gathered list and the stage, and runs later, at the
                // point in the sync where the caller invokes it.
                return () =>
                {
                    foreach (var custom in customSyncers)
                    {
                        try
                        {
                            Logger.InfoFormat("Attempting custom syncer in state {1}: {0}", custom, state);
                            custom();
                        }

                        catch (Exception e)
                        {
                            Logger.ErrorFormat("Custom syncer failed in state {2}: {0}\r\n{1}", custom, e, state);
                        }
                    }
                };
            }

            return null;
        }

        #region ping

        /// <summary>
        /// When false, the service is pinged only while disconnected, so while connected a lost
        /// link is noticed only through failed sync calls.
        /// </summary>
        public bool PingWhenConnected { get; internal set; }

        /// <summary>
        /// Keeps this handler as its own stack frame. This matters because the Connected getter
        /// decides from its caller's method name whether to report the real state.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void pingElapsed(object sender, ElapsedEventArgs e)
        {
            if (!Connected || PingWhenConnected)
            {
                // A result of -1 or one above PingTimeout counts as a failure; for example,
                // timeout 2000 and result 2500 fails, and result 800 succeeds.
                var response = PingService(Settings.Default.PingTimeout);
                if (response == -1 || response > Settings.Default.PingTimeout)
                {
                    // Only the change from connected to disconnected is logged, so repeated failed
                    // pings do not flood the log.
                    if (Connected)
                    {
                        #region GOING DISCONNECTED

                        Logger.Warn("Running in disconnected mode");
                        ATRLiteManager.SetDisconnected(new Exception("Ping timed out"));

                        #endregion

                    }
                }
                else
                {
                    // active service
                    if (!Connected)
                    {
                        #region GOING CONNECTED

                        Logger.Info("Running in connected mode");
                        // The setter notifies the lightbars and the ConnectedStateChanged
                        // subscribers.
                        ATRLiteManager.Connected = true;

                        #endregion
                    }
                }
            }
        }

        #endregion

        #region Net Stat Reporting

        /// <summary>
        /// Setting the clock to MinValue makes the next check send a report right away. If a check
        /// is running at that moment, the force is skipped.
        /// </summary>
        public void ForceNetStatReportIn()
        {
            if (Interlocked.CompareExchange(ref _netStatBusy, 1, 0) == 0)
            {
                _lastNetStatReport = DateTime.MinValue;
                _netStatBusy = 0;
            }
        }

        /// <summary>
        /// Runs only while connected, and the compare-exchange keeps it from overlapping itself or
        /// a forced reset. The interval comes from the configured net-stat frequency.
        /// </summary>
        private void CheckForNetStatReportIn()
        {
            if (Connected && Interlocked.CompareExchange(ref _netStatBusy, 1, 0) == 0)
            {
                try
                {
                    int interval = 0;
                    switch (NetStatX.GetFrequencyType())
                    {
                        // Any frequency type not listed below gets here. The first report goes out
                        // at once; after that, every 10 minutes the pending check-ins are fetched
                        // and sent.
                        default:
                            if (_lastNetStatReport == DateTime.MinValue) // force first report
                            {
                                DataUploader.CheckInToNetStat();
                                _lastNetStatReport = DateTime.Now;
                                // Returning inside try still runs finally, so the busy flag is
                                // released.
                                return;
                            }
                            else
                            {
                                // otherwise we'll check for the 10 minute report-in
                                int count;
                                List<NetStatX.CheckInObject> checkins;
                                if ((DateTime.Now - _lastNetStatReport).TotalMinutes >= 10)
                                {
                                    checkins = DataUploader.GetNetStatCheckInList(out count);
                                    // After a report that had entries, one more check-in is sent
                                    // even if the next list is empty, and then reporting stops
                                    // until new entries appear.
                                    if (count > 0 || _bLastReportError)
                                    {
                                        DataUploader.CheckInToNetStat(checkins);
                                        _bLastReportError = count > 0;
                                        _lastNetStatReport = DateTime.Now;
                                    }
                                }
                                // If nothing was sent, the clock is not moved, so once 10 minutes
                                // have passed the list is fetched again on every minute check.
                                return;
                            }
                        case NetStatX.FrequencyType.AfterScan:
                            // After-scan reporting follows the upload interval, which is in
                            // seconds.
                            interval = Settings.Default.UploadInterval;
                            break;
                        case NetStatX.FrequencyType.EveryXMinute:
                            // The frequency interval is in minutes; 5 becomes 300 seconds.
                            interval = NetStatX.GetFrequencyInterval() * 60;
                            break;
                    }

                    // This runs about once a minute, so subtracting TIMER_FUZZ lets a report go
                    // slightly early rather than a whole minute late.
                    if (interval > 0 && (DateTime.Now - _lastNetStatReport).TotalSeconds >= (interval - TIMER_FUZZ))
                    {
                        DataUploader.CheckInToNetStat();
                        _lastNetStatReport = DateTime.Now;
                    }
                }
                catch (Exception ex)
                {
                    // A failed check-in marks the manager disconnected like any other network
                    // failure.
                    ATRLiteManager.SetDisconnected(ex);
                }
                finally
                {
                    _netStatBusy = 0;
                }
            }
        }

        #endregion

        /// <summary>
        /// Stops and disposes every timer and empties the list, which BeginTimedSync then reuses.
        /// </summary>
        private void StopAllTimers()
        {
            #region STOP ALL TIMERS

            if (_timers != null)
            {
                foreach (Timer t in _timers)
                {
                    t.Stop();
                    t.Dispose();
                }
                _timers.Clear();
            }

            #endregion
        }

        #region TYPE EQUIVALENCIES
        /// <summary>
        /// Builds a fresh map on each call from CribMaster data types to their ATR counterparts,
        /// which GetTypeEquivalence looks up.
        /// </summary>
        private void RegisterTypeEquivalence()
        {
            _equivalences = new Dictionary<Type, Type>();
            _equivalences.Add(typeof(ValviVik.CribMaster.Data.EMPLOYEE), typeof(ValviVik.ATR.Data.Employee));
            _equivalences.Add(typeof(ValviVik.CribMaster.Data.User1), typeof(ValviVik.ATR.Data.User1));
            _equivalences.Add(typeof(ValviVik.CribMaster.Data.User2), typeof(ValviVik.ATR.Data.User2));
            _equivalences.Add(typeof(ValviVik.CribMaster.Data.User3), typeof(ValviVik.ATR.Data.User3));
            _equivalences.Add(typeof(ValviVik.CribMaster.Data.User4), typeof(ValviVik.ATR.Data.User4));
            _equivalences.Add(typeof(ValviVik.CribMaster.Data.User5), typeof(ValviVik.ATR.Data.User5));
            _equivalences.Add(typeof(ValviVik.CribMaster.Data.User6), typeof(ValviVik.ATR.Data.User6));
            _equivalences.Add(typeof(ValviVik.CribMaster.Data.INVENTRY), typeof(ValviVik.ATR.Data.Inventry));
            _equivalences.Add(typeof(ValviVik.CribMaster.Data.STATION), typeof(ValviVik.ATR.Data.STATION));
        }

        /// <summary>
        /// Returns null for an unmapped type. RegisterTypeEquivalence must have run first, since
        /// the map is not created here.
        /// </summary>
        public Type GetTypeEquivalence(Type t)
        {
            if (_equivalences.ContainsKey(t))
                return _equivalences[t];
            return null;
        }
        #endregion

        /// <summary>
        /// Logs the current call stack, the exception and each inner exception, then clears
        /// Connected. When the innermost exception is a DataPortalAccessException, subscribers are
        /// notified only once per process. If there are no subscribers, that exception is thrown
        /// instead, and Connected is left unchanged.
        /// </summary>
        public static void SetDisconnected(Exception e)
        {
            #region OUTPUT EXCEPTION TO LOGS
            // The call site's stack, logged alongside the exception's own trace to show who
            // reported the failure.
            var st = new StackTrace();
            if (e != null)
            {
                Logger.Warn(string.Format("Going disconnected!\n{0}", st), e);
                var inner = e;
                while (inner.InnerException != null)
                {
                    inner = inner.InnerException;
                    Logger.Warn(string.Format("{0}\n{1}", inner.Message, inner.StackTrace));
                }
                var exception = ExceptionHelper.GetInnermostException(e);
                // The flag is static and is set only after a subscriber has actually run, so later
                // access errors only log.
                if (exception is DataPortalAccessException && !_alreadyShowedRegistrationForm)
                {
                    if (_dataPortalAccessExceptionReceived != null)
                    {
                        _dataPortalAccessExceptionReceived((DataPortalAccessException)exception);
                        _alreadyShowedRegistrationForm = true;
                    }
                    else
                        throw exception;
                }

            }
            else
            {
                Logger.Warn(string.Format("Going disconnected!\n{0}", st));
            }

            #endregion

            #region SET CONNECTED STATE

            // The setter ignores a value equal to the current one, so repeated failures notify
            // nobody again.
            Connected = false;

            #endregion

        }

        private static Action<DataPortalAccessException> _dataPortalAccessExceptionReceived;
        public static event Action<DataPortalAccessException> DataPortalAccessExceptionReceived
        {
            add
            {
                Action<DataPortalAccessException> expected;
                Action<DataPortalAccessException> current = ATRLiteManager._dataPortalAccessExceptionReceived;
                do {
                    expected = current;
                    Action<DataPortalAccessException> updated = (Action<DataPortalAccessException>)Delegate.Combine(expected, value);
                    current = Interlocked.CompareExchange(ref ATRLiteManager._dataPortalAccessExceptionReceived, updated, expected);
                } while ((object)current != expected);
            }
            remove
            {
                Action<DataPortalAccessException> expected;
                Action<DataPortalAccessException> current = ATRLiteManager._dataPortalAccessExceptionReceived;
                do {
                    expected = current;
                    Action<DataPortalAccessException> updated = (Action<DataPortalAccessException>)Delegate.Remove(expected, value);
                    current = Interlocked.CompareExchange(ref ATRLiteManager._dataPortalAccessExceptionReceived, updated, expected);
                } while ((object)current != expected);
            }
        }

        #region CHANGE CONNECTIVITY
        /// <summary>
        /// In eDrawer mode, only callers whose method name appears in _edrawerOnlineCallers,
        /// compared without regard to case, see the real state; others get false. In sync-only mode
        /// the whole stack trace is upper-cased and must contain one of _syncModeOnlineCallers, so
        /// an entry with lowercase letters can never match.
        /// </summary>
        public static bool Connected
        {
            get
            {
                if (Settings.Default.EDrawer)
                {
                    // Frame 1 is the method that read the property; JIT inlining can change which
                    // method that is.
                    var method = new StackFrame(1).GetMethod();
                    string caller = method.Name;

                    if (!_edrawerOnlineCallers.Any(q => caller.Equals(q, StringComparison.InvariantCultureIgnoreCase)))
                        return false;

                }
                else
                {
                    // check here if we want a remote machine to be kind of "off line"
                    // intent is to run while in edrawer, but have scans go to the remote sync machine
                    if (Settings.Default.SyncOnlyMode)
                    {
                        StackTrace st = new StackTrace();
                        string calstack = st.ToString().ToUpper();

                        if (!_syncModeOnlineCallers.Any(q => calstack.Contains(q)))
                        {
                            // The caller's name is worked out only for the debug log line.
                            StackFrame sf = st.GetFrame(1);
                            string caller = String.Format("{0}.{1}", 
                                sf.GetMethod().DeclaringType.Name,
                                sf.GetMethod().Name).ToUpper();

                            Logger.DebugFormat("SyncOnlyMode - Offline Override : {0}", caller);

                            return false;
                        }
                    }
                }
                return _connected;
            }
            // Only a real change has effect. The lightbars are told synchronously, then each
            // subscriber is started asynchronously so a slow handler cannot hold up the caller.
            set
            {
                if (_connected != value)
                {
                    _connected = value;
                    // Do not remove or change - this is used to debug issues and is confirmed to help quickly identify and fix problems
                    Logger.InfoFormat("CONNECTED CHANGING: CONNECTED = {0}", value.ToString());
                    // Null lightbar entries are skipped.
                    var lightbars = ATRLiteRFID.GetLightBars();
                    foreach (var lightbar in lightbars)
                    {
                        if (lightbar != null)
                            lightbar.ConnectivityChanged(_connected);
                    }


                    if (_connectedStateChanged != null)
                    {
                        // Each subscriber is started separately because BeginInvoke works only on
                        // a delegate with a single target.
                        foreach (Delegate subscriber in _connectedStateChanged.GetInvocationList())
                        {
                            var action = (Action<bool>)subscriber;
                            action.BeginInvoke(_connected, result =>
                            {
                                // This is the opportunity to harvest any exceptions that might have been thrown in the methods we
                                // invoked asynchronously.  This is important because this will be raised on an irrelevant worker thread
                                // while EndInvoke has to be called against the same instance that we called BeginInvoke on.
                                var ar = result as AsyncResult;
                                if (ar != null)
                                {
                                    var dlg = ar.AsyncDelegate as Action<bool>;
                                    if (dlg != null)
                                    {
                                        #region try to call dlg.EndInvoke and ignore any exceptions thrown
                                        // EndInvoke collects the subscriber's exception so it is
                                        // not left unobserved; the exception is then deliberately
                                        // discarded.
                                        try { dlg.EndInvoke(result); }
                                        catch { }
                                        #endregion
                                    }
                                }
                            }, null);

                        }
                    }
                }
            }
        }
        private static Action<bool> _connectedStateChanged;
        public static event Action<bool> ConnectedStateChanged
        {
            add
            {
                Action<bool> expected;
                Action<bool> current = ATRLiteManager._connectedStateChanged;
                do {
                    expected = current;
                    Action<bool> updated = (Action<bool>)Delegate.Combine(expected, value);
                    current = Interlocked.CompareExchange(ref ATRLiteManager._connectedStateChanged, updated, expected);
                } while ((object)current != expected);
            }
            remove
            {
                Action<bool> expected;
                Action<bool> current = ATRLiteManager._connectedStateChanged;
                do {
                    expected = current;
                    Action<bool> updated = (Action<bool>)Delegate.Remove(expected, value);
                    current = Interlocked.CompareExchange(ref ATRLiteManager._connectedStateChanged, updated, expected);
                } while ((object)current != expected);
            }
        }

        #endregion

        public bool SupplierLoggedIn { get; set; }
        /// <summary>
        /// Reads the user table list from BinaryImage on every call.
        /// </summary>
        public UserTableInfo GetUserTableInfo(int userNumber)
        {
            UserTableInfoList list = BinaryImage.GetUserTableInfo();
            return GetUserTableInfo(list, userNumber);
        }
        public UserTableInfo GetUserTableInfo(UserTableInfoList list, int userNumber)
        {
            if (list == null)
                return null;
            // Returns null for a null list or no match; two entries with the same table number
            // make SingleOrDefault throw.
            return list.Where(o => o.TableNumber == userNumber).SingleOrDefault();
        }

        /// <summary>
        /// Restricted when both transaction security and crib security are on, or when any user
        /// table is in use and marked as a restricted item.
        /// </summary>
        public bool IsUserRestricted()
        {
            if (Settings.Default.ATRTransSecurity && Settings.Default.CribSecurity)
                return true;
            UserTableInfoList infolist = BinaryImage.GetUserTableInfo();
            if (infolist.Count(q => q.IsUsed() == true && q.IsRestrictedItem == true) > 0)
                return true;
            return false;
        }

        /// <summary>
        /// Created on first use and then reused for the life of the manager.
        /// </summary>
        private ValviVik.CribMaster.BOL.Managers.IssueManager.IssueManager FilterIssueManager
        {
            get
            {
                if (_filterIssueManager == null)
                    _filterIssueManager = ValviVik.CribMaster.BOL.Managers.IssueManager.IssueManager.Create();
                return _filterIssueManager;
            }
        }

        /// <summary>
        /// Stages passed to Syncing subscribers; OnSyncing is called here only with PreUpload,
        /// PreDownload and Complete.
        /// </summary>
        public enum SyncState
        {
            None = 0,
            PreUpload,
            PreDownload,
            Complete,
            Error
        }
    }
}
