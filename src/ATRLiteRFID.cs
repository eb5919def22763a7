/*
 * Coordinates RFID tag activity for one crib station. It subscribes to each RFID machine's tag and
 * rescan events and turns tags that reappear after the initial harvest (whoops) into local status
 * changes and return or issue transactions. It also runs tag assignment, unassignment and
 * resynchronisation with the server. Tag state lives in the shared LocalRFID cache reached through
 * LocalRFIDCache, and transactions are queued on ATRLiteManager.Global unless StopTransaction is
 * set. InitializeRFID hooks the events and calls Initialize, which harvests tags for a countdown
 * before clearing _ignoreWhoops so later reads count as whoops; light bars are driven per crib
 * from items-out checks and unreconciled transaction modes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ValviVik.CribMaster.BOL.Util;
using ValviVik.CribMaster.Data;
using ValviVik.CribMaster.Data.Util;
using ValviVik.ATR.Data;
using ValviVik.ATR.Hardware;
using ValviVik.ATR.MachineManagement;
using ValviVik.ATR.MachineManagement.Hardware;
using Csla.Validation;
using Csla.WORMapper.Util;
using ValviVik.ATR.MachineManagement.MachineSpecificBL;
using STATION = ValviVik.ATR.Data.STATION;

namespace ValviVik.ATR.BOL {
    /// <summary>
    /// A singleton object that manages RFID interactions on a Crib Master
    /// ATR Lite system.
    /// </summary>
    public class ATRLiteRFID {

        /// <summary>
        /// Crib number stamped on status changes from issues, returns and regular whoops; copied
        /// from ClientCrib in Initialize, so it is zero until that runs.
        /// </summary>
        private int _myCrib;
        /// <summary>
        /// Backing field for StopTransaction; starts true, so no transactions are queued until
        /// Initialize clears it.
        /// </summary>
        private bool _noTrans = true;
        /// <summary>
        /// Lazily created by TagCapture and reset to null after every BeginTagAssignment, so each
        /// assignment starts from a fresh capture object.
        /// </summary>
        private RFIDTagCaptureObject _tagCapture;
        /// <summary>
        /// While true, whoops reads outside assign mode go to HandleFlushModeWhoops (status only,
        /// no transaction); Initialize clears it after the harvest countdown, and FlushAndResync
        /// sets it and clears it again in its finally block.
        /// </summary>
        private bool _ignoreWhoops = true;
        /// <summary>
        /// Backing field for AssignMode; changed only through the property so machine modes and
        /// rescan handlers stay in step with it.
        /// </summary>
        private bool _assignMode;
        /// <summary>
        /// Set by the first Initialize call before any work is done, so later calls return at once
        /// even if that first run failed part way.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Tag numbers that InvaderDetected skips when they are read coming In; filled for tags
        /// owned by another crib or unknown to the server, and cleared per tag when an
        /// owned-elsewhere tag is read going Out.
        /// </summary>
        private List<string> _ignoreList = new List<String>();

        #region Constructor and singleton handling

        /// <summary>
        /// Wires two static hooks on LocalRFID: ownership shuffling back into this class, and a
        /// lambda that reads the setting on each call rather than capturing it once.
        /// </summary>
        private ATRLiteRFID() {
            LocalRFID.RFIDShuffleTagOwnership = RFIDShuffleTagOwnership;
            LocalRFID.RfidReturnEmployeeTrumpsTag = () => {
                return Properties.Settings.Default.RfidReturnEmployeeTrumpsTag;
            };
        }

        /// <summary>
        /// The explicit static constructor keeps the runtime from initialising _instance early, so
        /// the singleton is built on the first GlobalManager access and exactly once.
        /// </summary>
        private class Creator {
            static Creator() { }
            internal static readonly ATRLiteRFID _instance = new ATRLiteRFID();
        }

        /// <summary>
        /// Gets a reference to the single, global ATRLiteRFID object
        /// </summary>
        public static ATRLiteRFID GlobalManager {
            get {
                return ATRLiteRFID.Creator._instance;
            }
        }
        #endregion

        #region RFID Hardware Event Handling

        /// <summary>
        /// If new RFID readers come online, make sure the event
        /// handing is initialized for them.
        /// </summary>
        public static void InitializeRFID() {
            // Removing before adding keeps one subscription per machine however often this runs,
            // so each tag read is handled once.
            foreach(IRFIDMachine rfidMachine in ValviVik.ATR.Hardware.MachineManager.GlobalManager.GetRfidMachines()) {
                rfidMachine.TagAdded -= new EventHandler<TagEventArgs>(m_TagAdded);
                rfidMachine.TagAdded += new EventHandler<TagEventArgs>(m_TagAdded);
                // Only machines that support rescans get the rescan handler, with the same
                // remove-then-add pattern.
                if(rfidMachine is IRfidRescan) {
                    ((IRfidRescan)rfidMachine).RescanResults -= ATRLiteRFID_RescanResults;
                    ((IRfidRescan)rfidMachine).RescanResults += ATRLiteRFID_RescanResults;
                }
            }
            // make sure the lights are turned on correctly
            IEnumerable<ILightBar> lightbars = GetLightBars();
            // GetLightBars must be assigned before this call, since it is invoked directly here.
            foreach(ILightBar lb in lightbars) {
                lb.ConnectivityChanged(ATRLiteManager.Connected);
            }
            // Initialize runs its body only once, so later calls of InitializeRFID only refresh
            // event wiring and light bars.
            ATRLiteRFID.GlobalManager.Initialize();
        }

        /// <summary>
        /// Handle the RF RESCAN results...
        /// Basically, the inactive tags are those whose active state
        /// could not be verified. We therefore want to assume they are checked in
        /// and disassociate them.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void ATRLiteRFID_RescanResults(object sender, RescanEventArgs e) {
            // all of the inactive tags are those known tags that were not 
            // detected
            // Only do something if there are actual inactive tags
            if(e.InactiveTags.Count() > 0) {
                // The caller's value is saved so it can be restored once the virtual issues are
                // saved below.
                bool noTrans = GlobalManager.StopTransaction;
                // make sure transactions are possible
                GlobalManager.StopTransaction = false;
                foreach(var inactive in e.InactiveTags) {
                    // create a "virtual scan" using the previous user
                    LocalRFID l = GlobalManager.LocalRFIDCache.ReadCache(inactive.TagNumber);
                    // Tags missing from the local cache are skipped; only cached tags become
                    // issues charged to the previous employee and previous user fields.
                    if(l != null) {
                        l = GlobalManager.CreateTagIssue(l,
                            ATRLiteManager.Global.PreviousEmployee,
                            ATRLiteManager.Global.PreviousUser1,
                            ATRLiteManager.Global.PreviousUser2,
                            ATRLiteManager.Global.PreviousUser3,
                            ATRLiteManager.Global.PreviousUser4,
                            ATRLiteManager.Global.PreviousUser5,
                            ATRLiteManager.Global.PreviousUser6);
                    }
                }
                // All issues queued above are saved together under the previous employee before
                // the flag is restored.
                ATRLiteManager.Global.SavePendingTranses(ATRLiteManager.Global.PreviousEmployee);
                GlobalManager.StopTransaction = noTrans;
                // OnSyncing returns a progress callback that the upload reports through.
                Action threadProgressReporter = ATRLiteManager.Global.OnSyncing(ATRLiteManager.SyncState.PreUpload);
                ATRLiteManager.Logger.Info("Attempting upload");
                DataUploader.UploadPendingTransactions(true, threadProgressReporter);
                ATRLiteManager.Logger.Info("Upload successful");
                // CheckItemsOut is called here only when the upload left the manager offline.
                if(!ATRLiteManager.Connected) {
                    GlobalManager.CheckItemsOut();
                }
                // Whoops is raised once for the whole batch, with a null tag.
                GlobalManager.OnWhoops(null);
            }
        }

        /// <summary>
        /// Acts only on whoops reads or reads during assign mode. Assign mode takes priority, then
        /// flush handling while _ignoreWhoops is set, else the regular path; e.g. a whoops read
        /// during FlushAndResync goes to HandleFlushModeWhoops and creates no transaction.
        /// </summary>
        private static void m_TagAdded(object sender, TagEventArgs e) {
            if(e.Whoops || GlobalManager.AssignMode) {
                if(GlobalManager.AssignMode) {
                    GlobalManager.HandleAssignModeWhoops(e.NewTag);
                } else if(GlobalManager._ignoreWhoops) {
                    GlobalManager.HandleFlushModeWhoops(e.NewTag);
                } else {
                    // not in assignment mode
                    bool save = GlobalManager.HandleRegularWhoops(e.NewTag);
                    // HandleRegularWhoops returns false only while a download is in progress, and
                    // then the machine is told to throw the tag away.
                    if(!save) {
                        e.ThrowAwayTag = true;
                    }
                }
            }
        }

        /// <summary>
        /// Marks a whoops tag In without creating a transaction, adding tags unknown to the cache
        /// first; used while _ignoreWhoops is set.
        /// </summary>
        private void HandleFlushModeWhoops(RFIDTagInfo tag) {
            LocalRFID l = LocalRFIDCache.ReadCache(tag.TagNumber);
            if(l == null) {
                l = LocalRFIDCache.AddNew(tag.TagNumber);
                l = LocalRFIDCache.WriteCache(l); // need to add to domestic list
            }
            // StatusChange may clear connected through its ref argument; the check below turns
            // that into a disconnect only if the manager still believes it is online.
            bool connected = ATRLiteManager.Connected;
            Exception x = null;
            if(l != null) {
                l.StatusChange(LocalRFID.RFIDStatus.In, 
                    ATRLiteManager.Global.CurrentEmployeeOrDefault,
                    ATRLiteManager.Global.ClientCrib,
                    null, LocalDateTimeHelper.CurrentTime,
                    ref connected, out x); // update status, don't save yet
                l = LocalRFIDCache.WriteCache(l);
            }
            if(!connected && ATRLiteManager.Connected) {
                ATRLiteManager.SetDisconnected(x);
            }
        }


        /// <summary>
        /// When true, CreateTagIssue and CreateTagReturn still update tag status and bin quantities
        /// but queue no transaction; callers needing transactions save it, clear it and restore it,
        /// as the rescan handler and HandleRegularWhoopsDirect do.
        /// </summary>
        public bool StopTransaction {
            get {
                return _noTrans;
            }
            set {
                ATRLiteManager.Logger.DebugFormat("Setting StopTransaction to {0}", value);
                _noTrans = value;
            }
        }

        /// <summary>
        /// Records an issue (tag Out) for a cached tag: builds an AtrLiteTrans from the tag, the
        /// given employee and user fields and the tag's station, marks the tag Out, writes it to
        /// the cache, queues the transaction unless StopTransaction is set, and lowers the
        /// station's bin quantity. Returns the cache's copy of the tag.
        /// </summary>
        internal LocalRFID CreateTagIssue(LocalRFID rfid, string employee, string user1, string user2, string user3, string user4, string user5, string user6) {
            // Writing first makes the working object the one stored in the cache under its RFID
            // key.
            rfid = LocalRFIDCache.WriteCache(rfid.RFID, rfid);

            // create the new transaction object
            AtrLiteTrans t = AtrLiteTrans.Create();
            // Tags with no effective bin leave Crib unset.
            if(!string.IsNullOrEmpty(rfid.EffectiveCribBin)) {
                t.Crib = ValviVik.ATR.MachineManagement.Utilities.CribOf(rfid.EffectiveCribBin);
            }
            // An empty employee falls back to the current or default employee, which
            // InvaderDetected relies on when it passes empty strings.
            t.EmployeeID = string.IsNullOrEmpty(employee) ? ATRLiteManager.Global.CurrentEmployeeOrDefault : employee;
            t.User1 = user1;
            t.User2 = user2;
            t.User3 = user3;
            t.User4 = user4;
            t.User5 = user5;
            t.User6 = user6;
            // Server-known tags carry RFIDNo; tags known only locally are linked through
            // OtherRfidNo instead.
            if(rfid.RFIDNo != null) {
                t.RFIDNo = rfid.RFIDNo;
            } else {
                t.OtherRfidNo = rfid.LocalRFIDNo;
            }
            t.Item = rfid.ItemNumber;
            t.CribBin = rfid.EffectiveCribBin;
            t.SerialID = rfid.SerialID;
            // The current work order number is recorded when one is active, otherwise null.
            t.WONo = (ATRLiteManager.Global.CurrentWO != null) ? (int?) ATRLiteManager.Global.CurrentWO.WONo : null;
            t.TransTime = LocalDateTimeHelper.CurrentTime;
            t.UpdateStatus = (byte) UpdateStatus.PROCESSING;
            t.Mode = (byte) RFIDTransType.Issue; // set initially as a regular issue
            // Station data supplies quantity and lot; without a station the quantity is 1 and
            // LotNo stays unset.
            STATION station = STATION.Get(rfid.EffectiveCribBin);
            bool isSerial = false;
            if(station != null) {
                isSerial = station.IsSerialized;
                t.Quantity = station.EffectiveDefaultQty;
                t.LotNo = station.StationLotNo;
            } else {
                t.Quantity = 1;
            }
            
            // update LocalRFID to reflect this transaction
            DateTime transTime = t.TransTime.Value;
            rfid.LastTransaction = transTime;
            bool online = ATRLiteManager.Connected;
            Exception x;
            // The transaction is passed along with the Out status; the crib recorded is _myCrib,
            // not the station's crib.
            rfid.StatusChange(LocalRFID.RFIDStatus.Out, t.EmployeeID, _myCrib, t, transTime, ref online, out x);
            // A serial ID on the tag marks it serialised even when the station is not.
            if(isSerial || !string.IsNullOrEmpty(rfid.SerialID)) {
                rfid.SerialStatus = (int) ValviVik.CribMaster.Data.ItemSerial.SerialStatus.Out;
            }
            // A server error from the status change switches the manager offline; the issue still
            // proceeds locally.
            if(x != null) {
                ATRLiteManager.SetDisconnected(x);
            }
            // Written again so the cache holds the Out status, LastTransaction and serial status
            // set above.
            rfid = LocalRFIDCache.WriteCache(rfid.RFID, rfid);

            // The tag state above is kept whether or not the transaction is queued.
            if(!StopTransaction) {
                ATRLiteManager.Global.AddPendingTransaction(t);
            }
            if(station != null) {
                // A missing bin quantity counts as zero: BinQuantity 4 with default quantity 1
                // becomes 3, and null becomes -1.
                station.BinQuantity = station.BinQuantity.GetValueOrDefault() - station.EffectiveDefaultQty;
                if(station.IsSavable) {
                    // Save errors are ignored here; the returned tag does not depend on them.
                    try {
                        station.Save();
                    } catch { }
                }
            }
            return rfid;
        }

        /// <summary>
        /// Records a return (tag In), mirroring CreateTagIssue: marks the tag In, queues a Return
        /// or FOD transaction and raises the station's bin quantity. With the SuppressReturns
        /// setting on, only the status changes and no transaction or quantity update occurs. A null
        /// tag is logged and null is returned.
        /// </summary>
        internal LocalRFID CreateTagReturn(LocalRFID rfid, string employee, bool blankUserFields) {
            if(rfid != null) {
                rfid = LocalRFIDCache.WriteCache(rfid.RFID, rfid);
                AtrLiteTrans t = null;
                DateTime transTime = LocalDateTimeHelper.CurrentTime;
                if(!Properties.Settings.Default.SuppressReturns) {
                    // create the new transaction object
                    t = AtrLiteTrans.Create();
                    if(!string.IsNullOrEmpty(rfid.EffectiveCribBin)) {
                        t.Crib = ValviVik.ATR.MachineManagement.Utilities.CribOf(rfid.EffectiveCribBin);
                    }
                    t.EmployeeID = string.IsNullOrEmpty(employee) ? ATRLiteManager.Global.CurrentEmployeeOrDefault : employee;
                    // With blankUserFields the user fields are empty strings; otherwise they come
                    // from the current session, unlike CreateTagIssue, which takes them as
                    // arguments.
                    t.User1 = blankUserFields ? string.Empty : ATRLiteManager.Global.CurrentUser1;
                    t.User2 = blankUserFields ? string.Empty : ATRLiteManager.Global.CurrentUser2;
                    t.User3 = blankUserFields ? string.Empty : ATRLiteManager.Global.CurrentUser3;
                    t.User4 = blankUserFields ? string.Empty : ATRLiteManager.Global.CurrentUser4;
                    t.User5 = blankUserFields ? string.Empty : ATRLiteManager.Global.CurrentUser5;
                    t.User6 = blankUserFields ? string.Empty : ATRLiteManager.Global.CurrentUser6;
                    t.TransTime = transTime;
                    t.UpdateStatus = (byte) UpdateStatus.PROCESSING;
                    if(rfid.RFIDNo != null) {
                        t.RFIDNo = rfid.RFIDNo;
                    } else {
                        t.OtherRfidNo = rfid.LocalRFIDNo;
                    }
                    t.Item = rfid.ItemNumber;
                    t.CribBin = rfid.EffectiveCribBin;
                    t.SerialID = rfid.SerialID;
                    t.WONo = (ATRLiteManager.Global.CurrentWO != null) ? (int?) ATRLiteManager.Global.CurrentWO.WONo : null;
                    Inventry i = null;
                    RFIDTransType transType = RFIDTransType.Return;
                    // The item is looked up only to choose the mode below.
                    if(!string.IsNullOrEmpty(rfid.ItemNumber)) {
                        i = Inventry.Get(rfid.ItemNumber);
                    }
                    if(i != null) {
                        // Expendable items are returned as FOD unless the FODCrib setting is on; a
                        // null ItemType counts as 0, and items not found stay Return.
                        if((i.ItemType ?? 0) == (int) ItemTypes.Expendable && !Properties.Settings.Default.FODCrib) {
                            transType = RFIDTransType.FOD;
                        }
                    }
                    t.Mode = (byte) transType; // return or FOD
                    STATION station = STATION.Get(rfid.EffectiveCribBin);
                    bool isSerial = false;
                    if(station != null) {
                        isSerial = station.IsSerialized;
                        t.Quantity = station.EffectiveDefaultQty;
                        t.LotNo = station.StationLotNo;
                    } else {
                        t.Quantity = 1;
                    }
                    // Unlike the issue path, the serial status is set before the status change.
                    if(isSerial || !string.IsNullOrEmpty(rfid.SerialID)) {
                        rfid.SerialStatus = (int) ValviVik.CribMaster.Data.ItemSerial.SerialStatus.In;
                    }
                    // LastTransaction moves only when a transaction was built, so suppressed
                    // returns keep the previous time.
                    rfid.LastTransaction = transTime;
                }
                
                bool online = ATRLiteManager.Connected;
                Exception x;
                // The status change always uses the current or default employee rather than the
                // employee argument, and t is null when returns are suppressed.
                rfid.StatusChange(LocalRFID.RFIDStatus.In, ATRLiteManager.Global.CurrentEmployeeOrDefault, _myCrib, t, transTime, ref online, out x);
                if(x != null) {
                    ATRLiteManager.SetDisconnected(x);
                }
                rfid = LocalRFIDCache.WriteCache(rfid.RFID, rfid);
                // Queued only when transactions are allowed and the transaction was built and is
                // savable.
                if(!StopTransaction && null != t && t.IsSavable) {
                    ATRLiteManager.Global.AddPendingTransaction(t);
                }
                if(null != t) {
                    // update the bin quantity
                    STATION s = STATION.Get(rfid.EffectiveCribBin);
                    if(null != s) {
                        s.BinQuantity = s.BinQuantity.GetValueOrDefault() + s.EffectiveDefaultQty;
                        if(s.IsSavable) {
                            try { s.Save(); } catch { }
                        }
                    }
                }
            } else {
                ATRLiteManager.Logger.Error("NULL RFID!");
            }
            return rfid;
        }

        /// <summary>
        /// Reads in assign mode change no status and create no transaction; Whoops subscribers are
        /// told of the tag.
        /// </summary>
        public void HandleAssignModeWhoops(RFIDTagInfo tag) {
            // we really don't have to do anything right now
            OnWhoops(tag);
        }
        #endregion

        #region RFID Tag Assignment
        /// <summary>
        /// Retrieve a singleton TagCapture object so it can be used in porgrams that bypass
        /// standard ATRLite assignment for whatever reason
        /// </summary>
        public RFIDTagCaptureObject TagCapture {
            // Created on first use after each assignment, since BeginTagAssignment resets the
            // field.
            get {
                if(_tagCapture == null) {
                    _tagCapture = TransactionableObject<RFIDTagCaptureObject>.Create();
                }
                return _tagCapture;
            }
        }

        /// <summary>
        /// Target of the assignment in progress; set by Assign and cleared when BeginTagAssignment
        /// finishes.
        /// </summary>
        public IAcceptRfidAssignment TagAssignee { get; internal set; }


        /// <summary>
        /// Assign a one or more RFID tags to the same item.
        /// </summary>
        /// <param name="selected">A Item or Station object to assign the RFID tags to.
        /// Currently-active RFID tags can be reassigned.</param>
        /// <param name="approval">
        /// A callback to run to confirm that user assignment can commence.
        /// </param>
        /// <returns>A collection of RFID tags that were successfully associated with the location.</returns>
        public static List<RFIDTagAssignment> Assign(IAcceptRfidAssignment selected, Func<bool> approval) {
            // Configures the shared capture object for the selected target before its rules are
            // checked.
            GlobalManager.TagCapture.SetCaptureType(selected);
            GlobalManager.TagAssignee = selected;
            // add lot number check here...if selected is lot tracked, load last known lot number for that item as a default value on the tag capture object
            if((selected is ValviVik.CribMaster.Data.INVENTRY && ((ValviVik.CribMaster.Data.INVENTRY) selected).TrackLotNumber) || 
                (selected is ValviVik.CribMaster.Data.STATION && ((ValviVik.CribMaster.Data.STATION) selected).InventoryItem != null 
                && ((ValviVik.CribMaster.Data.STATION) selected).InventoryItem.TrackLotNumber)) {
                // For lot-tracked items the last known lot is loaded (stations use their Item,
                // items their ItemNumber), and the rules are rechecked so the broken-rule list
                // reflects that lot.
                var lotnumber = ATRLiteManager.Global.GetLotNumber(selected is ValviVik.CribMaster.Data.STATION ? ((ValviVik.CribMaster.Data.STATION) selected).Item : ((ValviVik.CribMaster.Data.INVENTRY) selected).ItemNumber, null);
                if(lotnumber != null) {
                    GlobalManager.TagCapture.LotNo = lotnumber.LotNo;
                    GlobalManager.TagCapture.RecheckRules();
                }
            }

            // make sure the tag capture object "OK's" the assignment
            var ruleViolations = GlobalManager.TagCapture.BrokenRulesCollection.Where(rule => rule.Severity == RuleSeverity.Error);
            // Only the first error-severity rule is reported, and the call returns null without
            // assigning anything.
            foreach(BrokenRule br in ruleViolations) {
                string msg = string.Format(CommonResources.ATRMessage.Assigment_Error, 
                    selected.ToString() ,br.Description);
                ATRLiteManager.Global.OnWarningMessage(msg, MessageBoxButtons.OK);
                return null; // don't make any assignments
            }

            var warningViolations = GlobalManager.TagCapture.BrokenRulesCollection.Where(rule => rule.Severity == RuleSeverity.Warning);
            // Each warning is offered in turn; Cancel on any of them returns null, OK moves on to
            // the next.
            foreach(BrokenRule br in warningViolations)
            {
                string msg = string.Format(CommonResources.ATRMessage.Press_OK_to_continue_press_Cancel_to_cancel_assigment, br.Description);

                DialogResult result = ATRLiteManager.Global.OnWarningMessage(msg, MessageBoxButtons.OKCancel);
                if(result == DialogResult.Cancel)
                {
                    return null;
                }
            }

            // now, set up the assignment and validate the data
            GlobalManager.TagAssignmentApproval += approval;
            // The approval callback is attached only for this call and removed in finally, so it
            // cannot fire for a later assignment.
            try {
                return GlobalManager.BeginTagAssignment();
            } finally {
                GlobalManager.TagAssignmentApproval -= approval;
            }
        }

        /// <summary>
        /// Gets or sets a flag indicating whether the ATRLite manager is currently
        /// in the RFID-assignment mode
        /// </summary>
        public bool AssignMode { 
            get {
                return _assignMode;
            }
            set {
                // Setting the same value again does nothing, so the rescan handler is not detached
                // or reattached twice.
                if(_assignMode != value) {
                    _assignMode = value;
                    // Each machine is told the mode; rescan results are unhooked while assigning
                    // and rehooked when the mode ends, so rescans cannot create virtual issues
                    // during an assignment.
                    foreach(IRFIDMachine rfidMachine in ValviVik.ATR.Hardware.MachineManager.GlobalManager.GetRfidMachines()) {
                        rfidMachine.AssignMode = value; // enable delayed whoops for RFID machines
                        if(rfidMachine is IRfidRescan) {
                            ((IRfidRescan) rfidMachine).RescanResults -= ATRLiteRFID_RescanResults;
                            if(!value) { // reconnect if assignment is done!
                                ((IRfidRescan) rfidMachine).RescanResults += ATRLiteRFID_RescanResults;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs one assignment with the prepared TagCapture: enters assign mode, starts a passive
        /// issue on each RFID machine, asks for approval, then saves the capture and mirrors the
        /// tags into the local cache. Returns the assigned tags, or null when approval fails, the
        /// capture is invalid or saving throws. The finally block always leaves assign mode and
        /// clears the capture and assignee.
        /// </summary>
        public List<RFIDTagAssignment> BeginTagAssignment() {
            List<RFIDTagAssignment> tagsList = null;
            try {
                AssignMode = true;
                // there are a number of conditions which we are checking for before
                // allowing the assign to occur
                if(ValviVik.ATR.Hardware.MachineManager.GlobalManager.HaveRFIDMachine()) {
                    // If there's an RFID reader, fire up the passive issue machine
                    // so we can make sure to only collect a single RFID tag
                    foreach(IRFIDMachine rfidMachine in ValviVik.ATR.Hardware.MachineManager.GlobalManager.GetRfidMachines()) {
                        // m_EndIssue removes itself on the first EndIssue, so each subscription
                        // lasts for one issue.
                        rfidMachine.EndIssue += new Action<IPassiveIssue, IList<PassiveIssueObject>>(m_EndIssue);
                        rfidMachine.BeginIssue();
                    }
                }

                // Approval handlers run here while the machines are in assign mode.
                if(RequestTagAssignmentApproval()) {
                    if(TagCapture.IsValid) {
                        try {
                            // Save returns the stored object, which replaces the field so the
                            // lines below read the saved tags.
                            _tagCapture = TagCapture.Save();
                            SaveAssignedTagsLocally(_tagCapture); // make the local RFID table jive with the reality!
                            tagsList = TagCapture.Tags.ToList();
                            // Announces the tag count aloud through Speecher.
                            Speecher.Speak(string.Format(CommonResources.ATRMessage._0_tags_assigned, TagCapture.TagCount));
                        } catch(Exception ex) {
                            // Only error-severity broken rules are included in the message.
                            string brokenRules = TagCapture.BrokenRulesCollection.ToString(RuleSeverity.Error);
                            ATRLiteManager.Global.OnErrorMessage(CommonResources.ATRMessage.Unable_to_assign_tags, brokenRules, true, ex);
                        }
                    }
                }
            } finally {
                AssignMode = false;
                _tagCapture = null;
                TagAssignee = null;
            }
            return tagsList;
        }

        /// <summary>
        /// One-shot handler: detaches itself from the machine whose issue ended.
        /// </summary>
        private void m_EndIssue(IPassiveIssue machine, IList<PassiveIssueObject> issues) {
            machine.EndIssue -= new Action<IPassiveIssue, IList<PassiveIssueObject>>(m_EndIssue);
            // ignore the object list, we don't really care.
        }

        /// <summary>
        /// Copies each saved assignment's server RFID record into the local cache, marks the tag In
        /// for the client crib, and registers it with every machine that handles domestic tags.
        /// Runs only when no port is present or the capture type is RFID; assignments without an
        /// RFIDObject are skipped.
        /// </summary>
        private void SaveAssignedTagsLocally(RFIDTagCaptureObject tagCapture) {
            // if we're connected, this whole thing is moot, so don't bother..
            if(!MachineManager.GlobalManager.HavePort() || tagCapture.CaptureType == RFIDTagCaptureType.RFID) {
                foreach(RFIDTagAssignment rta in tagCapture.Tags) {
                    CribMaster.Data.RFID r = rta.RFIDObject;
                    if(r != null) {
                        // Existing cache entries are overwritten field by field; new tags are
                        // created first.
                        LocalRFID l = GlobalManager.LocalRFIDCache.ReadCache(rta.RFID);
                        if(l == null) {
                            l = GlobalManager.LocalRFIDCache.AddNew(rta.RFID);
                        }
                        l.RFIDNo = r.RFIDNo;
                        l.CribBin = r.CribBin;
                        l.EmployeeID = r.EmployeeID;
                        l.ItemNumber = r.ItemNumber;
                        l.SerialID = r.SerialID;
                        l.LotNo = r.LotNo;
                        // update the tag's status.
                        bool online = ATRLiteManager.Connected;
                        Exception x;
                        l.StatusChange(LocalRFID.RFIDStatus.In, ATRLiteManager.Global.CurrentEmployeeOrDefault, ATRLiteManager.Global.ClientCrib,
                            null, LocalDateTimeHelper.CurrentTime, ref online, out x); // update status, don't save yet
                        // A server failure during the status change marks the manager offline, but
                        // the tag is still written.
                        if(x != null) {
                            ATRLiteManager.SetDisconnected(x);
                        }
                        l = GlobalManager.LocalRFIDCache.WriteCache(l);
                        // tell the magnetic locks to add the tag to their wall recs
                        foreach(ValviVik.ATR.MachineManagement.Hardware.IHandleDomesticTags m in ValviVik.ATR.Hardware.MachineManager.GlobalManager.Machines.Where(m => m is ValviVik.ATR.MachineManagement.Hardware.IHandleDomesticTags).Select(m => m as ValviVik.ATR.MachineManagement.Hardware.IHandleDomesticTags)) {
                            m.AddToDomestic(rta.RFID);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns false when there is no capture or it has error rules, true when nobody
        /// subscribed to TagAssignmentApproval, and otherwise invokes the event; with several
        /// handlers, C# returns only the last handler's result.
        /// </summary>
        private bool RequestTagAssignmentApproval() {
            if(TagCapture == null || TagCapture.BrokenRulesCollection.ErrorCount > 0) {
                return false; // don't bother doing anything.
            }
            if(TagAssignmentApproval == null) {
                // there are no validation/approval handlers attached, so
                // go on with the assignment
                return true;
            }
            return TagAssignmentApproval();
        }


        /// <summary>
        /// Unassign the RFID tag(s) associated with a given station
        /// </summary>
        /// <param name="station">The station to unassign.</param>
        /// <returns>true if the tag has been unassigned.</returns>
        public bool Unassign(CribMaster.Data.STATION station) {
            // Looks up the first RFID record for the station's bin; null when none, which Unassign
            // reports as not assigned.
            string id = station.CribBin;
            CribMaster.Data.RFID rfid = CribMaster.Data.RFID.GetFirst("CRIBBIN = {0}", "RFID", new object[] { id });
            return Unassign(id, "CribBin", rfid);
        }

        /// <summary>
        /// Unassign the RFID tag(s) associated with a given serial number for Quality
        /// </summary>
        /// <param name="serial">The serial number object to unassign.</param>
        /// <returns>true if the tag has been unassigned.</returns>
        public bool Unassign(ItemSerial serial) {
            // Looks up the first RFID record for the serial ID; null when none.
            string id = serial.SerialID;
            CribMaster.Data.RFID rfid = CribMaster.Data.RFID.GetFirst("SERIALID = {0}", "RFID", new object[]{ id });
            return Unassign(id, "Serial ID", rfid);
        }

        /// <summary>
        /// Unassign an RFID tag associated with a given stationbin.
        /// </summary>
        /// <param name="id">The CribBin or SerialID of tagnumber to unassign</param>
        /// <param name="type"></param>
        /// <param name="rfid">The RFID object to remove assignment from.</param>
        /// <returns>True if the tag has been removed from a station</returns>
        public bool Unassign(string id, string type, 
            CribMaster.Data.RFID rfid) {
            // Defaults to Yes, so without a confirmation delegate a found tag is unassigned
            // directly.
            DialogResult result = DialogResult.Yes;
            string msg = UnassignMessage(id, type, rfid);
            // With a delegate and no tag, the user is told nothing is assigned and true is
            // returned; without a delegate and no tag, UnassignRfidTag(null) yields false.
            if(UnassignConfirmation != null) {
                if(rfid != null) {
                    result = UnassignConfirmation(msg, MessageBoxButtons.YesNo);
                } else {
                    UnassignConfirmation(msg, MessageBoxButtons.OK);
                    return true; // don't bother making any updates, since there's nothing to update.
                }
            }
            bool success = false;
            if(result == DialogResult.Yes) {
                // Answers other than Yes leave success false.
                success = UnassignRfidTag(rfid);
            }
            return success;
        }

        /// <summary>
        /// Unassign the given RFID tag from whatever it's currently assigned to.
        /// </summary>
        /// <param name="rfidNo">The RFID number of the tag to be unassigned</param>
        /// <returns>True if the tag assignment was successful</returns>
        public bool UnassignRfidTag(int rfidNo) {
            // An unknown number yields a null record and therefore false.
            CribMaster.Data.RFID rfid = CribMaster.Data.RFID.Get(rfidNo);
            return UnassignRfidTag(rfid);
        }

        /// <summary>
        /// Unassign the given RFID tag from whatever it's currently assigned to.
        /// </summary>
        /// <param name="rfid">The RFIDTag object to be unassigned</param>
        /// <returns>True if the tag assignment was successful</returns>
        public bool UnassignRfidTag(CribMaster.Data.RFID rfid) {
            bool success = false;
            if(rfid != null) {
                // The lot number is cleared along with the assignment before saving; a save error
                // is logged and reported as false.
                rfid.ClearAssignment();
                rfid.LotNo = null;
                try {
                    rfid = rfid.Save();
                    success = true;
                } catch(Exception ex) {
                    ATRLiteManager.Logger.Error("Unable to unassign RFID record", ex);
                    success = false;
                }
            }
            return success;
        }

        /// <summary>
        /// Builds the confirmation text: the tag and its target when a record exists, otherwise a
        /// not-assigned notice naming the type and id.
        /// </summary>
        private string UnassignMessage(string id, string type, CribMaster.Data.RFID rfid) {
            if(rfid != null) {
                return string.Format(CommonResources.ATRMessage.Tag_0_is_assigned_to_1_2_Are_you_sure_you_want_to_UNASSIGN_the_tag, rfid.RFIDMember, type, id);
            } else {
                return string.Format(CommonResources.ATRMessage._0_1_is_not_assigned_to_a_tag_Press_Ok_to_continue, type, id);
            }
        }

        /// <summary>
        /// Dispatches by runtime type to the serial or station overload; any other object,
        /// including null, returns false.
        /// </summary>
        public bool Unassign(object o) {
            if(o is ItemSerial) {
                return Unassign((ItemSerial) o);
            } else if(o is CribMaster.Data.STATION) {
                return Unassign((CribMaster.Data.STATION) o);
            }
            return false;
        }

        /// <summary>
        /// Optional prompt used by Unassign; when null, no question is asked.
        /// </summary>
        public Func<string, MessageBoxButtons, DialogResult> UnassignConfirmation { get; set; } 
        #endregion

        #region Whoops handling
        /// <summary>
        /// Consulted by RequestTagAssignmentApproval; Assign attaches its callback only for one
        /// assignment.
        /// </summary>
        public event Func<bool> TagAssignmentApproval;

        /// <summary>
        /// Retries HandleRegularWhoopsDirect when the innermost exception is an ORM persistence
        /// error. Trace: attempt 1 fails, count 1; attempt 2 fails, count 2; attempt 3 fails and 2
        /// is not below 2, so the exception is rethrown. At most three attempts are made, and any
        /// other exception is rethrown at once.
        /// </summary>
        public bool HandleRegularWhoops(RFIDTagInfo tag)
        {
            int initialRetries = 0;
            bool returnValue = false;
            while (initialRetries < 3)
            {
                try
                {
                    returnValue = HandleRegularWhoopsDirect(tag);
                }
                catch (Exception ex)
                {
                    // See if the exception is a Wilson ORM-based exception - and further, if it's a
                    // locking issue where we should retry the save...
                    Wilson.ORMapper.PersistenceException persEx = ValviVik.CribMaster.Util.ExceptionHelper.GetInnermostException(ex) as Wilson.ORMapper.PersistenceException;
                    if (persEx != null && initialRetries < 2)
                    {
                        ATRLiteManager.Logger.Info(string.Format("Retrying WHOOPS processing on {0}", tag), persEx);
                        initialRetries++;
                        continue;
                    }
                    else
                    {
                        throw;
                    }
                }
                // Reached only after a call that did not throw, ending the loop.
                break;
            }
            return returnValue;
        }

        /// <summary>
        /// Handles a whoops read after the initial harvest: makes sure the tag is cached and In,
        /// then, when RemoveRFIDIssue returns false, records a return charged to the tag's last
        /// employee with blank user fields. Returns false only while a download is in progress,
        /// which makes the caller discard the read.
        /// </summary>
        private bool HandleRegularWhoopsDirect(RFIDTagInfo tag) {
            // just a regular RFID event!
            bool save = true;
            if(ATRLiteManager.Global.CurrentlyDownloading) {
                return false;
            }
            LocalRFID rfid = LocalRFIDCache.ReadCache(tag.TagNumber);
            // With RFIDReportMyTagsOnly set, tags missing from the cache go to InvaderDetected
            // instead of being added, and Whoops is not raised for them.
            if(rfid == null && Properties.Settings.Default.RFIDReportMyTagsOnly) {
                GlobalManager.InvaderDetected(tag.TagNumber, LocalRFID.RFIDStatus.In);
                return true;
            }
            if(rfid == null) {
                rfid = LocalRFIDCache.AddNew(tag.TagNumber);
                rfid = LocalRFIDCache.WriteCache(rfid); // need to add to domestic list
            }
            // Tags already In keep their status; others are switched In under their last employee
            // without a transaction.
            if(rfid != null && rfid.GetStatus != LocalRFID.RFIDStatus.In) {
                bool connected = ATRLiteManager.Connected;
                Exception x = null;
                rfid.StatusChange(LocalRFID.RFIDStatus.In,
                    rfid.LastEmployee, _myCrib, null, LocalDateTimeHelper.CurrentTime,
                    ref connected, out x); // update status, don't save yet
                if(x != null) {
                    ATRLiteManager.SetDisconnected(x);
                }
                rfid = LocalRFIDCache.WriteCache(rfid); // need to add to domestic list
            }
            // When RemoveRFIDIssue returns false, a return is created with StopTransaction forced
            // false for that call and restored in finally even if it throws.
            if(!ATRLiteManager.Global.RemoveRFIDIssue(rfid.RFIDNo, rfid.LocalRFIDNo)) { // the RFID has two components: RFIDNo and LocalRFIDNo
                bool sav = StopTransaction;
                StopTransaction = false;
                try {
                    rfid = CreateTagReturn(rfid, rfid.LastEmployee, true);
                } finally {
                    StopTransaction = sav;
                }
                bool serialized = false;
                // Serialised means the tag has a serial ID or its station is serialized; the
                // cached serial status is then set In.
                if(!string.IsNullOrEmpty(rfid.EffectiveCribBin)) {
                    STATION station = STATION.Get(rfid.EffectiveCribBin);
                    if(station != null) {
                        serialized = station.IsSerialized;
                    }
                }
                if(!string.IsNullOrEmpty(rfid.SerialID) || serialized) {
                    rfid.SerialStatus = (int) ValviVik.CribMaster.Data.ItemSerial.SerialStatus.In;
                    rfid = LocalRFIDCache.WriteCache(rfid);
                }
            }
            OnWhoops(tag);
            return save;
        }

        /// <summary>
        /// This event is fired when a tag is read from a machine that was not
        /// initially discovered during a machine's tag harvest.
        /// </summary>
        public event Action<RFIDTagInfo> Whoops;

        /// <summary>
        /// Fire a whoops event to indicate that nobody is scrolling on the machine!
        /// </summary>
        public void OnWhoops(RFIDTagInfo tag) {
            // Logged at warning level even when nobody subscribed to Whoops.
            ATRLiteManager.Logger.WarnFormat("WHOOPS! {0}", tag); // make the logging more easily readable!
            if(Whoops != null) {
                Whoops(tag);
            }
        }
        #endregion

        #region Local RFID and initialization

        /// <summary>
        /// The cache of LocalRFID objects read from the local cache...
        /// </summary>
        public LocalRfidCache LocalRFIDCache {
            // Recreates and loads the shared cache when the static reference is null, so callers
            // always get a loaded cache.
            get {
                if(LocalRFID.GlobalCache == null) { //don't know how this happens but it happens
                    LocalRFID.GlobalCache = new LocalRfidCache();
                    LocalRFID.GlobalCache.LoadCache();
                }
                return LocalRFID.GlobalCache;
            }
        }

        /// <summary>
        /// Flush the reader and start it up again.
        /// </summary>
        public void Initialize() {
            if(_initialized) {
                return; // no reason to do this twice!
            }
            // Reads during the harvest go through flush handling, and transactions are allowed
            // until the last line sets StopTransaction again.
            _ignoreWhoops = true;
            StopTransaction = false;
            _myCrib = ATRLiteManager.Global.ClientCrib;
            _initialized = true;
            ATRLiteManager.Global.OnActionMessage(CommonResources.ATRMessage.Checking_for_Connection);
            try {
                ATRLiteManager.Global.OnActionMessage(CommonResources.ATRMessage.Merging_Domestic_Tag_List_to_Local_Table);
                // A failed merge marks the manager offline; harvesting still proceeds.
                ValviVik.ATR.BOL.DataSync.MergeDbStatusLocally(new DBLocalMerger());
            } catch(Exception ex) {
                ATRLiteManager.Logger.Error("Data Sync Error!");
                ATRLiteManager.SetDisconnected(ex);
            } finally {
                ATRLiteManager.Global.OnActionMessage("");
            }
            ATRLiteManager.Global.OnActionMessage(CommonResources.ATRMessage.Initializing_RFID_Reader);

            // initialize and start harvesting
            if(ValviVik.ATR.Hardware.MachineManager.GlobalManager.GetRfidMachines().All(m => m.TagReader.ReaderOk)) {
                // Countdown length in seconds: the first machine's Threshold, or 10 when it is 0
                // or there are no machines, then tripled. E.g. Threshold 5 gives 15 one-second
                // waits; no machines gives 30, since All is true on an empty sequence.
                int thresh = ValviVik.ATR.Hardware.MachineManager.GlobalManager.GetRfidMachines().Select(m => m.Threshold).FirstOrDefault();
                if(thresh == 0) {
                    thresh = 10;  // just a default if the epc harvester object fails
                }
                thresh *= 3;
                foreach(IRFIDMachine rfidMachine in ValviVik.ATR.Hardware.MachineManager.GlobalManager.GetRfidMachines()) {
                    rfidMachine.TagReader.StartHarvesting();
                }
                // wait for the tags to harvest
                for(int i = thresh; i > 0; i--) {
                    ATRLiteManager.Global.OnActionMessage(
                        String.Format(CommonResources.ATRMessage.Obtaining_Initial_Tag_Harvest_0_seconds, i));
                    System.Threading.Thread.Sleep(1000);
                }
                // tags added afterwards will be whoops
                foreach(IRFIDMachine rfidMachine in ValviVik.ATR.Hardware.MachineManager.GlobalManager.GetRfidMachines()) {
                    // From here new reads are whoops, and with _ignoreWhoops false they take the
                    // regular path.
                    rfidMachine.InitialHarvestTaken = true;
                }
                _ignoreWhoops = false;
                // reconcile the harvested tags with the local database
                ATRLiteManager.Global.OnActionMessage(CommonResources.ATRMessage.Reconciling_Harvested_Tags_with_Local_RFID_Table);

                // Readers are checked again because one may have failed during the wait; if so,
                // the harvest is not merged.
                if(ValviVik.ATR.Hardware.MachineManager.GlobalManager.GetRfidMachines().All(m => m.TagReader.ReaderOk)) {
                    DataSync.MergeHarvestListToLocalRfid();
                } else {
                    ATRLiteManager.Global.OnErrorMessage(CommonResources.ATRMessage.Unable_to_initialize_RFID_Reader_No_transactions_will_be_created, true);
                }
            } else {
                ATRLiteManager.Global.OnErrorMessage(CommonResources.ATRMessage.Unable_to_initialize_RFID_Reader, true);
            }

            // Only when online: push pending transactions, then refresh items and stations.
            if(ATRLiteManager.Connected) {
                ATRLiteManager.Global.OnActionMessage(CommonResources.ATRMessage.Final_Synchronization);
                DataUploader.UploadPendingTransactions(true, null);
                ATRLiteManager.Global.OnActionMessage(CommonResources.ATRMessage.Retrieving_Item_List);
                DataDownloader.GetItems();

                ATRLiteManager.Global.OnActionMessage(CommonResources.ATRMessage.Retrieving_Bin_List);
                DataDownloader.GetStations();
                
                ATRLiteManager.Global.OnActionMessage("");
            }
            // Leaves StopTransaction on; callers needing transactions clear it temporarily.
            StopTransaction = true;
        }

        /// <summary>
        /// Reconnects and resynchronises: pings the service, checks the license and device name,
        /// marks the manager connected, merges database and harvest state, refreshes items-out,
        /// uploads pending transactions and downloads items and stations. Errors in the sync are
        /// only logged. DoneSyncing is raised in finally after any sync attempt, but not when the
        /// ping or license checks return early.
        /// </summary>
        public void SyncRFID() {
            ATRLiteManager.Global.OnActionMessage(CommonResources.ATRMessage.Attempting_to_connect);
            double res = ATRLiteManager.Global.PingService(Properties.Settings.Default.PingTimeout);
            // A result of -1 from PingService is treated as a timeout.
            if(res == -1) {
                ATRLiteManager.SetDisconnected(new Exception("Ping timed out"));
                ATRLiteManager.Global.OnActionMessage("");
                return;
            }
            ATRLiteManager.Global.OnActionMessage("");
            if(!LicenseHelper.CheckLicense()) {
                return;
            }
            if(!LicenseHelper.VerifyCribDeviceComputerName()) {
                return;
            }
            // we must now be connected
            ATRLiteManager.Connected = true;
            try {
                ATRLiteManager.Global.OnActionMessage(CommonResources.ATRMessage.Merging_Domestic_Tag_List_to_Local_Table);
                DataSync.MergeDbStatusLocally(new DBLocalMerger());

                // reconcile the harvested tags with the local database
                ATRLiteManager.Global.OnActionMessage(CommonResources.ATRMessage.Reconciling_Harvested_Tags_with_Local_RFID_Table);
                // The harvest merge is skipped if any reader is not OK, while the rest of the sync
                // continues.
                if(ValviVik.ATR.Hardware.MachineManager.GlobalManager.GetRfidMachines().All(m => m.TagReader.ReaderOk)) {
                    DataSync.MergeHarvestListToLocalRfid();
                }
                // Items-out state is refreshed before the upload.
                CheckItemsOut();

                ATRLiteManager.Global.OnActionMessage(CommonResources.ATRMessage.Final_Synchronization);
                DataUploader.UploadPendingTransactions(true, null);
                ATRLiteManager.Global.OnActionMessage(CommonResources.ATRMessage.Retrieving_Item_List);
                DataDownloader.GetItems();

                ATRLiteManager.Global.OnActionMessage(CommonResources.ATRMessage.Retrieving_Bin_List);
                DataDownloader.GetStations();
            } catch(Exception ex) {
                ATRLiteManager.Logger.Error("RFID Sync error", ex);
            } finally {
                ATRLiteManager.Global.OnActionMessage("");
                if(DoneSyncing != null) {
                    DoneSyncing();
                }
            }
        }

        /// <summary>
        /// Refresh the local in-memory RFID cache
        /// </summary>
        public void RefreshLocalRfidCache() {
            // Reloads the shared cache in place.
            LocalRFIDCache.LoadCache(); 
        }

        /// <summary>
        /// Hook installed on LocalRFID: finds a tag from the client crib that is Out, has the
        /// donor's bin (case-insensitive) and was last held by employee, then moves the donor's
        /// last employee and transaction time onto it. E.g. if E1 holds tag B from bin X and donor
        /// A from bin X was last held by E2, B becomes E2's and the transaction is switched to B.
        /// No match means no change.
        /// </summary>
        private static void RFIDShuffleTagOwnership(LocalRFID donor, string employee, AtrLiteTrans trans) {
            LocalRFID otherTag = GlobalManager.LocalRFIDCache.LocateCacheEntry(r => r.LastCrib == ATRLiteManager.Global.ClientCrib
                && r.GetStatus == LocalRFID.RFIDStatus.Out && r.CribBin != null && r.CribBin.Equals(donor.CribBin, StringComparison.CurrentCultureIgnoreCase)
                && string.Equals(r.LastEmployee, employee, StringComparison.CurrentCultureIgnoreCase));
            if(null != otherTag) {
                string msg = string.Format("Shifting ownership of tag {0} from employee {1} to employee {2}",
                    otherTag.RFID, employee, donor.LastEmployee);
                ATRLiteManager.Logger.Info(msg);
                otherTag.LastTransaction = donor.LastTransaction;
                otherTag.LastEmployee = donor.LastEmployee;
                otherTag = GlobalManager.LocalRFIDCache.WriteCache(otherTag); // saving the transaction will upload the change
                if(trans != null) {
                    trans.SwapRfid(otherTag);
                }
            }
        }

        /// <summary>
        /// Runs FlushAndResync on a thread-pool thread; DoneSyncing is raised only from SyncRFID,
        /// so an early return raises nothing.
        /// </summary>
        public void FlushAndResyncAsync() {
            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(state => {
                FlushAndResync();
            }));
        }
        public event Action DoneSyncing;

        /// <summary>
        /// Rebuilds local tag state from scratch: uploads pending work, deletes and reloads the
        /// local RFID table, reharvests every reader with the tag handler detached, reattaches it
        /// and runs SyncRFID. CurrentlyDownloading stays set throughout, so regular whoops reads
        /// are discarded; it and _ignoreWhoops are reset in finally, including on the early return
        /// when offline.
        /// </summary>
        public void FlushAndResync() {
            try {
                ATRLiteManager.Global.CurrentlyDownloading = true;
                DataUploader.UploadPendingTransactions(false, null);
                // Offline after the upload means nothing is deleted.
                if(!ATRLiteManager.Connected) {
                    return;
                }
                _ignoreWhoops = true;
                ATRLiteManager.Global.OnActionMessage(CommonResources.ATRMessage.Clearing_Local_RFID_Cache);
                // delete all of the LocalRFID objects from the database
                LocalRFID.DeleteAllDirect("localrfidno is not null");
                LocalRFIDCache.ClearCache();
                LocalRFIDCache.LoadCache();

                // make sure tags can still get added after unwhoops
                foreach(IRFIDMachine rfidMachine in ValviVik.ATR.Hardware.MachineManager.GlobalManager.GetRfidMachines()) {
                    // Harvesting stops and the handler is detached so no read is processed against
                    // the cleared cache.
                    rfidMachine.TagReader.StopHarvesting();
                    rfidMachine.TagAdded -= new EventHandler<TagEventArgs>(m_TagAdded);
                }

                ATRLiteManager.Global.OnActionMessage(CommonResources.ATRMessage.Clearing_Local_RFID_Harvest_List);
                // initialize and start harvesting
                int thresh = 10;
                // The countdown uses the Threshold of the last machine in the loop, not tripled;
                // with no machines it stays 10.
                foreach(IRFIDMachine rfidMachine in ValviVik.ATR.Hardware.MachineManager.GlobalManager.GetRfidMachines()) {
                    rfidMachine.ClearCurrentTags();
                    // The light is turned on through the machine itself or its hardware interface,
                    // whichever implements ILightControl.
                    if(rfidMachine is ILightControl) {
                        ((ILightControl) rfidMachine).ControlLight(LightState.On);
                    } else if(rfidMachine.HardwareInterface is ILightControl) {
                        ((ILightControl) rfidMachine.HardwareInterface).ControlLight(LightState.On);
                    }
                    // Reads during the countdown count as initial harvest, not whoops.
                    rfidMachine.InitialHarvestTaken = false;
                    rfidMachine.TagReader.StartHarvesting();
                    thresh = rfidMachine.Threshold;
                }
                // wait for the tags to harvest
                for(int i = thresh; i > 0; i--) {
                    ATRLiteManager.Global.OnActionMessage(String.Format(CommonResources.ATRMessage.Obtaining_Initial_Tag_Harvest_0_seconds, i));
                    System.Threading.Thread.Sleep(1000);
                }
                // tags added afterwards will be whoops
                foreach(IRFIDMachine rfidMachine in ValviVik.ATR.Hardware.MachineManager.GlobalManager.GetRfidMachines()) {
                    rfidMachine.InitialHarvestTaken = true;
                    // Remove-then-add keeps a single subscription per machine.
                    rfidMachine.TagAdded -= new EventHandler<TagEventArgs>(m_TagAdded);
                    rfidMachine.TagAdded += new EventHandler<TagEventArgs>(m_TagAdded);
                }
                ATRLiteManager.Global.OnActionMessage(CommonResources.ATRMessage.Syncing_RFID_List);
                SyncRFID();
            } catch(Exception ex) {
                ATRLiteManager.Logger.Error("Error flushing and refreshing", ex);
                // tags must still get processed after a failed harvest
                foreach(IRFIDMachine rfidMachine in ValviVik.ATR.Hardware.MachineManager.GlobalManager.GetRfidMachines()) {
                    rfidMachine.TagAdded -= new EventHandler<TagEventArgs>(m_TagAdded);
                    rfidMachine.TagAdded += new EventHandler<TagEventArgs>(m_TagAdded);
                }
            } finally {
                _ignoreWhoops = false;
                ATRLiteManager.Global.CurrentlyDownloading = false;
            }
        }

        #endregion

        #region Lights

        /// <summary>
        /// Carries the items-out result to ItemsOut subscribers.
        /// </summary>
        public class ItemsOutEventArgs : EventArgs {
            public bool ItemsOutExist { get; set; }
        }

        /// <summary>
        /// Are there any items out in the field? This is set whenever the ItemsOut event is fired,
        /// and allows other forms to use this information without firing the event again or knowing when the
        /// ItemsOut event has been fired or not.
        /// </summary>
        public bool ItemsCurrentlyOut { get; set; }
        /// <summary>
        /// Uses the default check, which also refreshes the light bars.
        /// </summary>
        public void CheckItemsOut() {
            CheckItemsOut(ItemsOutExist);
        }
        /// <summary>
        /// The checker runs only when ItemsOut has subscribers, so without them neither
        /// ItemsCurrentlyOut nor the light bars are updated.
        /// </summary>
        public void CheckItemsOut(Func<bool> itemsOutChecker) {
            if(ItemsOut != null) {
                ItemsOutEventArgs args = new ItemsOutEventArgs();
                args.ItemsOutExist = itemsOutChecker();
                ItemsCurrentlyOut = args.ItemsOutExist;
                ItemsOut(this, args);
            }
        }

        public event EventHandler<ItemsOutEventArgs> ItemsOut;

        /// <summary>
        /// A static lock serialises checks so concurrent calls do not refresh the list and the
        /// light bars at once.
        /// </summary>
        private bool ItemsOutExist() {
            lock(_itemsoutexistLock) {
                bool itemsOutExist = ItemsOutDisplayObjectList.ItemsOutExistInThisCrib();  // Do an action list refresh here.  It's the only way we can guarantee freshness.
                DealWithLightBar(itemsOutExist);
                return itemsOutExist;
            }
        }

        /// <summary>
        /// Supplies all light bars; must be assigned before InitializeRFID or DealWithLightBar,
        /// which call it directly.
        /// </summary>
        public static Func<IEnumerable<ILightBar>> GetLightBars { get; set; }

        private static object _itemsoutexistLock = new object();

        /// <summary>
        /// Transaction Mode value that DealWithLightBar looks for among unreconciled transactions.
        /// </summary>
        private const byte UnusableReturnMode = 3;

        /// <summary>
        /// Groups light bars by crib and, per crib, shows all items in, items out, or items out
        /// with out-of-calibration serials, then sets the unusable-return indicator. Bars that are
        /// not IMachine go under the client crib; e.g. two bars on crib 5 plus one plain bar with
        /// client crib 1 give groups 5 (two bars) and 1 (one bar).
        /// </summary>
        internal static void DealWithLightBar(bool itemsOutExist) {
            IEnumerable<ILightBar> lightbars = GetLightBars();
            // for each number, we want to gather up the relevant lightbars and hand over the information
            Dictionary<int, List<ILightBar>> cribSpecificBars = new Dictionary<int, List<ILightBar>>();
            foreach(ILightBar lightbar in lightbars) {
                // figure out which lightbars go with which cribs...
                int crib = lightbar is IMachine ? ((IMachine) lightbar).Crib : ATRLiteManager.Global.ClientCrib; // default is client crib in case the crib information doesn't exist.
                if(!cribSpecificBars.ContainsKey(crib)) {
                    cribSpecificBars.Add(crib, new List<ILightBar>());
                }
                cribSpecificBars[crib].Add(lightbar);
            }
            foreach(KeyValuePair<int, List<ILightBar>> kvp in cribSpecificBars) {
                // for each crib, get the lights to turn on, and pass it off to the right lightbar(s)
                int crib = kvp.Key;
                if(itemsOutExist) {
                    bool calib = false;
                    // The calibration query runs only online; a failure marks the manager offline
                    // and leaves calib false, giving the plain items-out display.
                    if(ATRLiteManager.Connected) {
                        try {
                            calib = CribMaster.Data.ItemSerial.Count("STATUS = 2 AND (HOMECRIB = {0} OR EXISTS(SELECT * FROM STATION WHERE ITEMSERIAL.CRIBBIN = STATION.CRIBBIN AND STATION.CRIB = {0})) AND EXISTS(SELECT * FROM GAUGE WHERE GAUGE.SERIALID = ITEMSERIAL.SERIALID AND GAUGE.NEXTCERTIFYDATE < {1})",
                                new object[] { crib, DateTime.Now }) > 0;
                        } catch(Exception ex) {
                            ATRLiteManager.SetDisconnected(ex);
                        }
                    }
                    if(calib) {
                        foreach(ILightBar lightbar in kvp.Value) {
                            lightbar.ItemsOutAndOutOfCalibration();
                        }
                    } else {
                        foreach(ILightBar lightbar in kvp.Value) {
                            lightbar.ItemsOut();
                        }
                    }
                } else {
                    foreach(ILightBar lightbar in kvp.Value) {
                        lightbar.AllItemsIn();
                    }
                }
                // check for unserialized returns (including returns with unreconciled trans)
                Csla.WORMapper.WORMapperBusinessListBase<AtrLiteTrans> storedTranses = AtrLiteTrans.GetAll();
                // Stored and in-progress transactions are not filtered by crib, so this check
                // gives the same answer for every crib group.
                IList<AtrLiteTrans> pendingTranses = ATRLiteManager.Global.GetPendingTransactionsInProgress();
                // Any unreconciled transaction in either list with Mode equal to
                // UnusableReturnMode turns the indicator on.
                if(storedTranses.Any(t1 => t1.UpdateStatus != ((byte) UpdateStatus.RECONCILED) && 
                        t1.Mode == UnusableReturnMode) ||
                    pendingTranses.Any(t2 => t2.UpdateStatus != ((byte) UpdateStatus.RECONCILED) && t2.Mode == UnusableReturnMode)) {
                    foreach(ILightBar lightbar in kvp.Value) {
                        lightbar.UnusableReturned(true);
                    }
                } else {    // DO ANOTHER ONLINE CHECK
                    // When offline, the indicator is left as it was.
                    if (ATRLiteManager.Connected) {
                        try {
                            var serialRes = ItemSerial.GetReadOnlyList("STATUS = 11 AND (HOMECRIB = {0} OR EXISTS(SELECT * FROM STATION WHERE ITEMSERIAL.CRIBBIN = STATION.CRIBBIN AND STATION.CRIB = {0})) AND EXISTS(SELECT * FROM RFID WHERE ITEMSERIAL.SERIALID = RFID.SERIALID OR ITEMSERIAL.CRIBBIN = RFID.CRIBBIN)",
                                string.Empty, new object[] { crib });
                            // A serial counts only when a cached tag matching it by serial ID
                            // (case-insensitive) or by bin is currently In.
                            bool unserRet = serialRes.Any(u => {
                                // check to verify that the tag is currently in the machine
                                // (only an online check..)
                                var rfid = GlobalManager.LocalRFIDCache.LocateCacheEntry(r => string.
                                    Equals(r.SerialID, u.SerialID, StringComparison.CurrentCultureIgnoreCase) ||
                                    (u.CribBin != null && string.Equals(r.CribBin, u.CribBin)));
                                return rfid != null && rfid.GetStatus == LocalRFID.RFIDStatus.In;
                            });
                            foreach(ILightBar lightbar in kvp.Value) {
                                lightbar.UnusableReturned(unserRet);
                            }
                        } catch(Exception ex) {
                            ATRLiteManager.SetDisconnected(ex);
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Returns stations among the distinct non-empty bins of the statuses whose Quantity is
        /// zero or missing; null when statuses is null, there are no bins, the manager is offline
        /// or the query fails. The Where filter is deferred and runs when the result is enumerated.
        /// </summary>
        public IEnumerable<CribMaster.Data.STATION> GetZeroPlantQtyStations(ItemsOutDisplayObjectList statuses) {
            if(statuses == null) { return null; }
            // E.g. bins A, A, empty and B give A and B.
            var cribBins = statuses.Select(o => o.EffectiveCribBin).Where(cb => !string.IsNullOrEmpty(cb)).Distinct();
            if(ATRLiteManager.Connected && cribBins.Count() > 0) {
                IEnumerable<ValviVik.CribMaster.Data.STATION> zeroQtyStations = null;
                try {
                    zeroQtyStations = CribMaster.Data.STATION.GetReadOnlyList(cribBins).Where(s => s.Quantity.GetValueOrDefault(0) == 0);
                } catch(Exception ex) {
                    ATRLiteManager.SetDisconnected(ex);
                }
                return zeroQtyStations;
            }
            return null;
        }

        /// <summary>
        /// Returns transfers for the statuses' non-empty serial IDs whose TransferStatus is 1, or
        /// null when there are no serial IDs.
        /// </summary>
        public IEnumerable<CribMaster.Data.Transfers> GetOpenTransfers(IEnumerable<CribMaster.Data.VRFIDSTATUS> statuses) {
            var serialIds = statuses.Where(o => !string.IsNullOrEmpty(o.SERIALID)).Select(o => o.SERIALID);
            if(serialIds.Count() > 0) {
                var transfers = CribMaster.Data.Transfers.GetReadOnlyList(serialIds, "SERIALID");
                return transfers.Where(o => o.TransferStatus == 1);
            }
            return null;
        }


        /// <summary>
        /// Handles a read of a tag absent from the local cache. When the server status row places
        /// the tag in this crib (as CRIB or HOMECRIB), a local entry is created and, if its status
        /// differs, moved to the given status with a matching return or issue. Tags of other cribs
        /// are checked into last seen and ignored while In; tags unknown to the server are ignored.
        /// Any failure marks the manager offline.
        /// </summary>
        public void InvaderDetected(string tagNumber, LocalRFID.RFIDStatus status) {
            // Ignored tags are skipped only for In reads; an Out read still goes through and can
            // take a tag off the list.
            if(_ignoreList.Contains(tagNumber) && status == ValviVik.ATR.Data.LocalRFID.RFIDStatus.In) {
                return;
            }
            int rfidNo = TryToFindRfidNo(tagNumber);
            // we'll just create a LocalRFID...and hope we'll be in good shape.  
            try {
                int crib = ATRLiteManager.Global.ClientCrib;
                CribMaster.Data.VRFIDSTATUS v = CribMaster.Data.VRFIDSTATUS.GetFirst("RFID = {0}", "RFID", new object[] { tagNumber });
                // Null crib values are compared as -1.
                if(v != null && (v.CRIB.GetValueOrDefault(-1) == crib || v.HOMECRIB.GetValueOrDefault(-1) == crib)) {
                    LocalRFID rfid = GlobalManager.LocalRFIDCache.AddNew(tagNumber);
                    rfid.RFIDNo = rfidNo;
                    rfid.AssignedCrib = crib;
                    // The new entry's initial Status decides whether a status change and
                    // transaction are needed.
                    LocalRFID.RFIDStatus curr = (LocalRFID.RFIDStatus) rfid.Status.Value;
                    if(curr != status) {
                        // The status change uses the current employee, or the default employee
                        // when none is set.
                        string empl = !string.IsNullOrEmpty(ATRLiteManager.Global.CurrentEmployee) ? ATRLiteManager.Global.CurrentEmployee : ATRLiteManager.DefaultEmployee;
                        bool online = ATRLiteManager.Connected;
                        Exception x = null;
                        rfid.StatusChange(status, empl, ATRLiteManager.Global.ClientCrib, null, LocalDateTimeHelper.CurrentTime, ref online, out x);
                        if(x != null) {
                            ATRLiteManager.SetDisconnected(x);
                        }
                        // Passing an empty employee makes the return or issue fall back to the
                        // current or default employee.
                        if(status == ValviVik.ATR.Data.LocalRFID.RFIDStatus.In) {
                            rfid = CreateTagReturn(rfid, string.Empty, false);
                        } else if(status == ValviVik.ATR.Data.LocalRFID.RFIDStatus.Out) {
                            rfid = CreateTagIssue(rfid, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
                        }
                    }
                    // Written in every case, including when no status change was needed.
                    rfid = GlobalManager.LocalRFIDCache.WriteCache(rfid);
                } else if(v != null) {
                    if(status == LocalRFID.RFIDStatus.In) {
                        // A tag owned elsewhere and read In is recorded at this crib's last-seen
                        // location and added to the ignore list, so repeat In reads are skipped.
                        CheckIntoLastSeen(rfidNo, string.Format("TAG {0}", status));
                        _ignoreList.Add(tagNumber);
                    } else if(status == ValviVik.ATR.Data.LocalRFID.RFIDStatus.Out) {
                        _ignoreList.Remove(tagNumber);
                    }
                } else { // lets ignore it from now onwards
                    // Unknown tags go on the ignore list, which only suppresses later In reads.
                    _ignoreList.Add(tagNumber);
                }
            } catch(Exception ex) {
                ATRLiteManager.SetDisconnected(ex);
            }
        }

        /// <summary>
        /// Returns the server RFIDNo for the tag number, or -1 when the number is empty, not found
        /// or the lookup throws.
        /// </summary>
        private int TryToFindRfidNo(string tagNumber) {
            if(string.IsNullOrEmpty(tagNumber)) {
                return -1;
            }
            ValviVik.CribMaster.Data.RFID r = null;
            try {
                r = CribMaster.Data.RFID.GetFirst("RFID = {0}", "RFID", new object[] { tagNumber });
            } catch {
                r = null;
            }
            // its possible cribmasterserver doesn't have a record for the scanned tag..
            return (r != null) ? r.RFIDNo : -1;
        }


        /// <summary>
        /// Skips the -1 result of TryToFindRfidNo; otherwise the location is ATR plus the client
        /// crib, e.g. crib 12 gives ATR12.
        /// </summary>
        public static void CheckIntoLastSeen(int rfidNo, string notation) {
            if(rfidNo == -1) {
                return;
            }
            CribMaster.Data.RFID.CheckIntoLastSeen(rfidNo, string.Format("ATR{0}", ATRLiteManager.Global.ClientCrib), notation, ATRLiteManager.Global.ClientCrib);
        }
        #endregion

        #region Fix Serial Statuses

        /// <summary>
        /// Reconciles local tag status with server serial status for this crib's serialised tags
        /// that have no bin. It syncs and uploads first, then queries rows whose tag and serial
        /// statuses disagree. It creates a return when the local tag is In, or an issue when it is
        /// not In and the row's CRIB is this crib, both charged to the default employee with blank
        /// user fields.
        /// </summary>
        public void FixSerialStatuses() {
            OnFixMessage("Starting Serial Status Fixing");
            SyncRFID();  // get the items and bins and domestic tags
            DataUploader.UploadRfidTransactions(this);
            var statuses = CribMaster.Data.VRFIDSTATUS.GetReadOnlyList("(CRIB = {0} OR HOMECRIB = {0}) AND SERIALID IS NOT NULL AND CRIBBIN IS NULL AND STATUS IS NOT NULL AND SERIALSTATUS IS NOT NULL AND "+
                "((STATUS = 1 AND SERIALSTATUS <> 1) OR (STATUS <> 1 AND SERIALSTATUS = 1))", "RFID", new object[]{ATRLiteManager.Global.ClientCrib});
            foreach(CribMaster.Data.VRFIDSTATUS v in statuses) {
                string rfid = v.RFID;
                // Tags missing from the cache are added so the comparisons below have a Status to
                // read.
                LocalRFID l = GlobalManager.LocalRFIDCache.ReadCache(rfid);
                if(l == null) {
                    l = GlobalManager.LocalRFIDCache.AddNew(rfid);
                    l = LocalRFIDCache.WriteCache(l);
                }
                // if the status is IN, and the serialstatus is OUT, then we have a (phantom) return
                if(l.Status.GetValueOrDefault(0) == ((int) LocalRFID.RFIDStatus.In) && v.SERIALSTATUS.GetValueOrDefault() != ((int) ValviVik.CribMaster.Data.ItemSerial.SerialStatus.In)) {
                    l = CreateTagReturn(l, ATRLiteManager.DefaultEmployee, true);
                } else if(l.Status.GetValueOrDefault(0) != ((int) LocalRFID.RFIDStatus.In) && v.SERIALSTATUS.GetValueOrDefault() == ((int) ValviVik.CribMaster.Data.ItemSerial.SerialStatus.In)) {
                    if(v.CRIB.GetValueOrDefault(0) == ATRLiteManager.Global.ClientCrib) { // only fix if there's a non-ATRLite computer there...
                        l = CreateTagIssue(l, ATRLiteManager.DefaultEmployee, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// Progress messages from FixSerialStatuses; OnFixMessage also logs each one.
        /// </summary>
        public event Action<string> FixMessage;

        private void OnFixMessage(string msg) {
            ATRLiteManager.Logger.InfoFormat("Fix Msg: {0}", msg);
            if(FixMessage != null) {
                FixMessage(msg);
            }
        }
        #endregion

        /// <summary>
        /// Counts cache entries for this crib in two overlapping groups and returns the sum, so a
        /// tag matching both is counted twice. The first group needs a bin and a serial, an
        /// existing station, and either Status 0 or 2 or a LastCrib differing from AssignedCrib;
        /// the second needs a serial, SerialStatus other than 7, and the same crib condition.
        /// </summary>
        public int GetTagStatus() {
            int RFIDCrib = ATRLiteManager.Global.ClientCrib; 
            int fixinragecount = 0;
            int sortoutcount = 0;
            int count = 0;

            fixinragecount = GlobalManager.LocalRFIDCache.GetCacheContents(false).Where(r => !string.IsNullOrEmpty(r.CribBin) && !string.IsNullOrEmpty(r.SerialID)
                                &&  ((r.AssignedCrib == RFIDCrib  && (r.Status == 0 || r.Status == 2)) ||
                                (r.AssignedCrib == RFIDCrib  && r.AssignedCrib != r.LastCrib )))
                                .Where(r => STATION.Exists(r.CribBin)).Count();
            sortoutcount = GlobalManager.LocalRFIDCache.GetCacheContents(false).Where(r => !string.IsNullOrEmpty(r.SerialID) && r.SerialStatus != 7).Where
                            (r => ((r.AssignedCrib == RFIDCrib) && (r.Status == 0 || r.Status == 2)) || ((r.AssignedCrib == RFIDCrib && r.AssignedCrib != r.LastCrib))).Count();
            count = fixinragecount + sortoutcount;
            return count;
        }
    }
}
