/*
 * Issues inventory from crib bins at a vending station, and also checks red-flag limits and door
 * access and routes errors, warnings and messages to UI callbacks and the log. The single-item
 * path gets the candidate bins and tries them in order. For each bin, Issue(STATION, Inventry,
 * out, out) chooses a quantity, either one package or a package count the user is asked for, and
 * sends it to the kit or the single-item issue. Tool bags and shopping carts go through IssueItems
 * or IssueCribBins, which split a required quantity across bins by package size and call
 * MultiIssue, raising MultiIssueEvent before and after each attempt. The UI is reached through
 * settable delegates and events; when the ErrorMessage or WarningMessage delegate is unset, the
 * dialog helpers only log and return DialogResult.None.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using CommonResources;
using Csla;
using ValviVik.ATR.BOL;
using ValviVik.ATR.Data;
using ValviVik.ATR.Hardware;
using ValviVik.ATR.MachineManagement.MachineSpecificBL;
using ValviVik.ATRLite.BOL;
using ValviVik.CribMaster.BOL.Managers.IssueManager;
using ValviVik.CribMaster.Data;
using IssueManager = ValviVik.CribMaster.BOL.Managers.IssueManager.IssueManager;
using Resources = ValviVik.CribMaster.BOL.Properties.Resources;
using STATION = ValviVik.ATR.Data.STATION;
using ToolBag = ValviVik.ATR.Data.ToolBag;
using ToolBagDetail = ValviVik.ATR.Data.ToolBagDetail;

namespace ValviVik.ATR.BOL {
    public partial class ATRLiteManager : System.ComponentModel.IComponent, IDisposable {

        /// <summary>
        /// When true, RedFlagLimitsOk returns true at once, without touching the issue manager or
        /// OverRedFlagLimits.
        /// </summary>
        internal bool RedFlagOverridden { get; set; }

        /// <summary>
        /// Rewritten by RedFlagLimitsOk only when the red-flag setting is on and the check is not
        /// overridden; otherwise it keeps its previous value.
        /// </summary>
        internal bool OverRedFlagLimits { get; set; }

        /// <summary>
        /// Returns true when the check is overridden, when EnableRedFlagLimits is off, or when the
        /// shared issue manager has no broken rule whose name contains "RedFlagLimit". issueMgr
        /// stays null in the first two cases; otherwise it receives whatever _currentIssueManager
        /// holds after the refresh.
        /// </summary>
        public bool RedFlagLimitsOk(out IssueManager issueMgr) {
            issueMgr = null;
            if (RedFlagOverridden) {
                return true;
            }

            if (Properties.Settings.Default.EnableRedFlagLimits) {
                if (Connected) {
                    try {
                        // The manager is created once and reused across calls. EmployeeID is set
                        // only at creation, while the six user fields below are copied again on
                        // every connected call.
                        if (_currentIssueManager == null) {
                            _currentIssueManager = IssueManager.Create();
                            _currentIssueManager.EmployeeID = CurrentEmployee;
                        }

                        _currentIssueManager.User1 = CurrentUser1;
                        _currentIssueManager.User2 = CurrentUser2;
                        _currentIssueManager.User3 = CurrentUser3;
                        _currentIssueManager.User4 = CurrentUser4;
                        _currentIssueManager.User5 = CurrentUser5;
                        _currentIssueManager.User6 = CurrentUser6;
                    } catch (Exception e) {
                        _currentIssueManager = null;
                        SetDisconnected(e);
                    }
                }

                // When not connected, the manager left by an earlier call, or null, is used as it
                // is.
                issueMgr = _currentIssueManager;

                // With no manager, the result depends only on StopLoginOnDisconnect: off passes,
                // on fails. With a manager, any broken rule whose name contains "RedFlagLimit"
                // fails the check.
                var withinRedFlagLimits = (_currentIssueManager == null && !Properties.Settings.Default.StopLoginOnDisconnect) ||
                    (_currentIssueManager != null &&
                     _currentIssueManager.BrokenRulesCollection.Where(br => br.RuleName.Contains("RedFlagLimit")).Count() == 0);

                OverRedFlagLimits = !withinRedFlagLimits;
                return withinRedFlagLimits;
            }

            return true;
        }

        /// <summary>
        /// The door is the first two dash-separated parts of CribBin, with empty parts dropped:
        /// "A-1-05" gives "A-1", and so does "A--1-05". CribBin must hold at least two non-empty
        /// parts, or indexing spl[1] throws.
        /// </summary>
        public bool IsDoorAccessible(STATION station) {

            if (station == null) {
                return false;
            }

            string[] spl = station.CribBin.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
            string door = spl[0] + '-' + spl[1];

            return IsDoorAccessible(door);
        }

        /// <summary>
        /// True only if the issue screen shows at least one bin on this door and every stocked bin
        /// on the door in the database is among those shown bins. The trailing dash in the prefix
        /// keeps door "A-1" from matching bins of "A-10".
        /// </summary>
        public bool IsDoorAccessible(string door) {
            string match = $"{door}-";
            IEnumerable<STATION> allowed = GetIssueScreenBins().Where(o => o.CribBin.StartsWith(match));

            if (allowed.Count() > 0) {
                // Single quotes are doubled for the SQL literal; door "A-1" gives the filter
                // CRIBBIN LIKE 'A-1-%' AND ITEM IS NOT NULL.
                var readOnly = STATION.GetReadOnlyList($"CRIBBIN LIKE '{match.Replace("'", "''")}%' AND ITEM IS NOT NULL");
                // One stocked bin that is absent from the shown list is enough to deny the whole
                // door.
                return !readOnly.Any(s1 => !allowed.Any(s2 => s1.CribBin.Equals(s2.CribBin)));
            }
            return false;
        }

        public Func<SynchronizationContext> SyncContextGetter { get; set; }

        private Action _pendingTransactionAdded;
        public event Action PendingTransactionAdded {
            add { _pendingTransactionAdded += value; }
            remove { if (_pendingTransactionAdded != null) { _pendingTransactionAdded -= value; } }
        }

        /// <summary>
        /// Subscribers run on the calling thread; with none attached, nothing happens.
        /// </summary>
        void OnTransactionAdded() {
            if (_pendingTransactionAdded != null) {
                _pendingTransactionAdded();
            }
        }

        /// <summary>
        /// Static, and returns a new DisconnectedEngine on every call whatever the current
        /// connection state.
        /// </summary>
        public static ITransactionEngine GetEngine() {
            return new DisconnectedEngine();
        }

        private Action<string> _actionMessage;
        public event Action<string> ActionMessage {
            add { _actionMessage += value; }
            remove { if (_actionMessage != null) { _actionMessage -= value; } }
        }

        /// <summary>
        /// Only non-empty text is logged, but subscribers also receive null or empty messages.
        /// </summary>
        public void OnActionMessage(string msg) {
            if (!string.IsNullOrEmpty(msg)) {
                Logger.Info(msg);
            }

            if (_actionMessage != null) {
                _actionMessage(msg);
            }
        }

        /// <summary>
        /// Receives the message, the details text, the buttons and a timeout flag, and returns the
        /// user's choice.
        /// </summary>
        public Func<string, string, MessageBoxButtons, bool, DialogResult> ErrorMessage { get; set; }

        /// <summary>
        /// Error-level broken rules are gathered first, with rulesToIgnore excluded. Then the first
        /// entry of each ignored rule name is removed from the collection itself, before IsValid is
        /// read. Returns false after showing the first error. Otherwise it returns true, unless a
        /// warning exists and the user does not press OK.
        /// </summary>
        public bool OnWarningOrError(Csla.Core.BusinessBase bo, params string[] rulesToIgnore) {
            string msg = string.Empty;

            var errors = Csla.WORMapper.Validation.BrokenRulesAnalyzer.GetBrokenRules(bo, Csla.Validation.RuleSeverity.Error, rulesToIgnore);

            foreach (string rti in rulesToIgnore) {
                var br = bo.BrokenRulesCollection.Where(b => string.Equals(b.RuleName, rti)).FirstOrDefault();
                if (br != null) {
                    var idx = bo.BrokenRulesCollection.IndexOf(br);
                    bo.BrokenRulesCollection.RemoveAtDirect(idx);
                }
            }

            bool isError = !bo.IsValid && errors.Count > 0;
            if (isError) {
                // If no error text can be taken from the object, the message falls back to its
                // type and ToString value.
                if (!Csla.WORMapper.Validation.BrokenRulesAnalyzer.GetFirstBrokenRule(bo, Csla.Validation.RuleSeverity.Error, out msg)) {
                    msg = string.Format(ATRMessage.Unknown_error_in_object_type_0_value_1, bo.GetType(), bo.ToString());
                }

                OnErrorMessage(msg);
                return false;
            }

            // No warning means true at once. With a warning and WarningMessage unset, the None
            // result is not OK, so the method returns false.
            return (!Csla.WORMapper.Validation.BrokenRulesAnalyzer.GetFirstBrokenRule(bo, Csla.Validation.RuleSeverity.Warning, out msg) || OnWarningMessage(msg, MessageBoxButtons.OKCancel) == DialogResult.OK);//can just issue or submit bo
        }

        /// <summary>
        /// The overloads without an Exception default timeout to true and end in the four-argument
        /// version below. Those taking an Exception end in the five-argument version; the (msg, e)
        /// overload passes timeout false.
        /// </summary>
        public DialogResult OnErrorMessage(string msg) {
            return OnErrorMessage(msg, timeout: true);
        }

        public DialogResult OnErrorMessage(string msg, bool timeout) {
            return OnErrorMessage(msg, string.Empty, timeout);
        }

        public DialogResult OnErrorMessage(string msg, string errorDetails, bool timeout) {
            return OnErrorMessage(msg, errorDetails, MessageBoxButtons.OK, timeout);
        }

        public DialogResult OnErrorMessage(string msg, Exception e) {
            return OnErrorMessage(msg, timeout: false, e: e);
        }

        public DialogResult OnErrorMessage(string msg, bool timeout, Exception e) {
            return OnErrorMessage(msg, string.Empty, timeout, e);
        }

        public DialogResult OnErrorMessage(string msg, string errorDetails, Exception e) {
            return OnErrorMessage(msg, errorDetails, true, e);
        }

        public DialogResult OnErrorMessage(string msg, string errorDetails, bool timeout, Exception e) {
            return OnErrorMessage(msg, errorDetails, MessageBoxButtons.OK, timeout, e);
        }

        /// <summary>
        /// The summary line uses the exception's message and stack, or the message itself and the
        /// current stack when e is null. The loop then logs each exception down the InnerException
        /// chain, starting again with e itself.
        /// </summary>
        public DialogResult OnErrorMessage(string msg, string errorDetails, MessageBoxButtons buttons, bool timeout, Exception e) {
            string emsg = e == null ? msg : e.Message;
            string stk = e == null ? new System.Diagnostics.StackTrace().ToString() : e.StackTrace;

            Logger.Error(string.Format("{0}:{1}\n{2}", msg, emsg, stk));

            while (e != null) {
                Logger.Error(string.Format("{0}:{1}\n{2}", msg, e.Message, e.StackTrace));
                e = e.InnerException;
            }

            // Only msg and errorDetails reach the UI; exception text is logged but not shown.
            return ErrorMessage == null ? DialogResult.None : ErrorMessage(msg, errorDetails, buttons, timeout);
        }

        public DialogResult OnErrorMessage(string msg, string errorDetails, MessageBoxButtons buttons, bool timeout) {
            Logger.Error(string.Format("{0}:\n{1}", msg, Environment.StackTrace));
            return ErrorMessage == null ? DialogResult.None : ErrorMessage(msg, errorDetails, buttons, timeout);
        }

        /// <summary>
        /// Receives the message, the buttons and a timeout flag; the short overloads below default
        /// to OKCancel and timeout true.
        /// </summary>
        public Func<string, MessageBoxButtons, bool, DialogResult> WarningMessage { get; set; }

        public DialogResult OnWarningMessage(string msg) {
            return OnWarningMessage(msg, MessageBoxButtons.OKCancel);
        }

        public DialogResult OnWarningMessage(string msg, MessageBoxButtons buttons) {
            return OnWarningMessage(msg, buttons, true);
        }

        /// <summary>
        /// Every warning is logged together with the caller's stack, whether or not a UI handler is
        /// set.
        /// </summary>
        public DialogResult OnWarningMessage(string msg, MessageBoxButtons buttons, bool timeout) {
            Logger.Warn(string.Format("{0}\r\n{1}", msg, new System.Diagnostics.StackTrace()));
            return WarningMessage == null ? DialogResult.None : WarningMessage(msg, buttons, timeout);
        }

        /// <summary>
        /// A failure in CallHomeShutdown is swallowed so that the rest of shutdown still runs.
        /// Connected-state subscribers are dropped before anything else can raise that event.
        /// </summary>
        public void Dispose() {
            try {
                DataUploader.CallHomeShutdown();
            } catch { }

            _connectedStateChanged = null;

            // Logged only when LogShutdown is on and at least one crib is configured; the first
            // crib is named.
            if (ValviVik.ATR.BOL.Properties.Settings.Default.LogShutdown && ValviVik.ATR.BOL.Properties.Settings.Default.MyCribs.Count > 0) {
                EventLogger.Log("ATR Closed,  Crib {0}, Escape Key Pressed Or Automatic Application Restart",
                    EventLogTypes.ATR, Resources.IDS_ATR, "ATR START", ValviVik.ATR.BOL.Properties.Settings.Default.MyCribs[0]);
            }

            if (_timers != null) {
                foreach (var timer in _timers) {
                    timer.Stop();
                    timer.Dispose();
                }
            }

            // Disposes the global machine manager shared by the whole process, after all timers
            // have been stopped.
            MachineManager.GlobalManager.Dispose();

            if (_disposedHandlers != null) {
                // Disposed handlers are raised last, after every other resource has been released.
                _disposedHandlers(this, new EventArgs());
            }
        }

        /// <summary>
        /// The candidate bins come from GetIssueCribBins, with the kit flag taken from the item,
        /// and are tried in the order returned.
        /// </summary>
        public void Issue(Inventry inv) {
            Logger.InfoFormat("Attempting issue of item {0}", inv.ItemNumber);
            var cribbins = GetIssueCribBins(inv, inv.IsKitItem);
            Issue(cribbins, inv);
        }

        /// <summary>
        /// Each bin is checked against the first IExcludeBins machine in its crib; with no such
        /// machine, no bin is excluded. An excluded bin is passed over unless it is the last one.
        /// Success ends the loop. A shortage moves silently to the next bin and reports an error
        /// only at the last bin. Any other failure stops, unless it was a hardware error and bins
        /// remain. For example, if bin B1 is short and B2 remains, B2 is tried without any prompt.
        /// </summary>
        private void Issue(IEnumerable<STATION> cribbins, Inventry inv) {
            bool allErrors = false;

            var listCribs = new Queue<STATION>(cribbins);

            while (listCribs.Count > 0) {
                var s = listCribs.Dequeue();
                var machine = MachineManager.GlobalManager.Machines.Where(m => m.Crib == s.Crib && m is IExcludeBins).FirstOrDefault() as IExcludeBins;
                var excludeBin = new Func<string, bool>((cb) => false);
                if (machine != null) {
                    excludeBin = machine.Exclude;
                }

                bool noQuantity = false;

                if (!excludeBin(s.CribBin) || listCribs.Count <= 0) {
                    if (!excludeBin(s.CribBin) && Issue(s, inv, out allErrors, out noQuantity)) {
                        return;
                    }

                    if (noQuantity) {//move on to next bin without informing user
                        if (listCribs.Count == 0 || excludeBin(s.CribBin)) {
                            OnErrorMessage(ATRMessage.The_selected_item_does_not_have_enough_quantity_for_issue);
                            return;
                        }
                    } else {//move on to next bin, no alternate for this item
                        if (!allErrors || listCribs.Count == 0) {
                            break;
                        }
                        // The next-location prompt appears only when the crib has no exclusion
                        // machine; with one, the loop moves on without asking.
                        if (machine == null) {
                            if (OnWarningMessage(ATRMessage.Would_you_like_to_vend_from_the_next_available_location, MessageBoxButtons.YesNo) == DialogResult.No) {
                                return;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads the item named by the bin, passes the one-bin list through ReworkAlternate with
        /// kitIssue false, and feeds the result to the fallback loop above.
        /// </summary>
        public void Issue(STATION cribBin) {

            if (cribBin == null) {
                OnWarningMessage(ATRMessage.Selected_item_unavailable, MessageBoxButtons.OK);
                return;
            }

            var item = Inventry.Get(cribBin.Item);
            Issue(ReworkAlternate(new List<STATION>(new[] { cribBin }), kitIssue: false), item);
        }

        /// <summary>
        /// The handler receives the prompt text and returns a package count, where -1 means cancel.
        /// With several subscribers, only the last one's return value is used.
        /// </summary>
        private Func<string, int> _askQuantity;
        public event Func<string, int> AskQuantity {
            add { _askQuantity += value; }
            remove { if (_askQuantity != null) { _askQuantity -= value; } }
        }

        /// <summary>
        /// Both out flags start false. A door refusal therefore reads to the fallback loop as a
        /// failure that is neither hardware nor quantity, and that loop stops.
        /// </summary>
        public bool Issue(STATION cribBin, Inventry inv, out bool hardwareError, out bool notEnoughQuantity) {
            notEnoughQuantity = false;
            hardwareError = false;

            if (cribBin == null) {
                OnWarningMessage(ATRMessage.Selected_item_unavailable, MessageBoxButtons.OK);
                return false;
            }

            if (Properties.Settings.Default.EnforceDoorRestrictions && !Global.IsDoorAccessible(cribBin)) {
                return false;
            }

            // The prompt is used only when a handler exists, the bin is not serialized (null
            // counts as 0), it is not a kit bin, it holds more than one whole package, and the
            // machine manager asks for that bin. With integer division, 25 on hand in packages of
            // 10 gives 2 and may prompt, while 15 gives 1 and does not.
            bool issueWholePackage = (_askQuantity != null && ((cribBin.Serialized ?? (byte)0) == 0) && !cribBin.IsKitBin && (((cribBin.BinQuantity ?? 0) / cribBin.EffectiveDefaultQty) > 1) && MachineManager.GlobalManager.AskForIssueQuantity(cribBin.CribBin));
            int numToIssue;
            if (!issueWholePackage) {
                // Without a prompt, one package is issued. A non-kit bin holding less than that,
                // with null counting as 0, sets notEnoughQuantity so that the caller moves to the
                // next bin.
                if (!cribBin.IsKitBin && cribBin.EffectiveDefaultQty > (cribBin.BinQuantity ?? 0)) {
                    notEnoughQuantity = true;
                    return false;
                }

                numToIssue = cribBin.EffectiveDefaultQty;
            } else {
                var msg = new StringBuilder();
                msg.AppendFormat("{0}: {1}\r\n{2} ", Keywords.Bin, cribBin.CribBin, cribBin.PackageQuantity);
                var showPackages = cribBin.EffectiveDefaultQty > 1;
                // The "packages" line and the package-size line appear only when a package holds
                // more than one unit.
                if (showPackages) {
                    msg.AppendFormat("{0}\r\n", Keywords.packages);
                }
                msg.AppendFormat("{0}\r\n", Keywords.remaining);
                if (showPackages) {
                    msg.AppendFormat("{0}={1}", Keywords.PackageQty, cribBin.EffectiveDefaultQty);
                }
                var packages = _askQuantity(msg.ToString());
                if (packages == -1) {
                    return false;
                }

                // The answer is converted to units, so 3 packages of 10 gives 30; the result is
                // not checked against the bin quantity here.
                numToIssue = packages * cribBin.EffectiveDefaultQty;
            }

            // A kit bin always reports success with hardwareError false, and each call gets a
            // fresh list of items already prompted.
            if (cribBin.IsKitBin) {
                List<string> itemsAlreadyPrompted = new List<string>();
                IssueKit(cribBin, inv, numToIssue, ref itemsAlreadyPrompted);

                return true;
            } else {
                return Issue(cribBin, inv, numToIssue, out hardwareError);
            }
        }

        /// <summary>
        /// Raised twice per MultiIssue call with the same args object: first with BeginIssue true,
        /// then with BeginIssue false and Successful set.
        /// </summary>
        private EventHandler<MultiIssueEventargs> _multiIssueEvent;
        public event EventHandler<MultiIssueEventargs> MultiIssueEvent {
            add { _multiIssueEvent += value; }
            remove { if (_multiIssueEvent != null) { _multiIssueEvent -= value; } }
        }

        /// <summary>
        /// Lines for the same item are summed, with a null quantity counting as 0, so lines for X
        /// of 2 and 3 become one request for 5.
        /// </summary>
        public void IssueToolBag(ToolBag tb) {
            Dictionary<string, int> itemQty = new Dictionary<string, int>();

            foreach (ToolBagDetail tbd in tb.ToolbagDetails) {
                if (itemQty.ContainsKey(tbd.ItemNumber)) {
                    itemQty[tbd.ItemNumber] += tbd.Quantity ?? 0;
                } else {
                    itemQty.Add(tbd.ItemNumber, tbd.Quantity ?? 0);
                }
            }

            IssueItems(itemQty);
        }

        public ShoppingCart CurrentCart { get; set; }

        public void IssueShoppingCart(ShoppingCart cart) {
            // Reference carts are keyed by item number; all other cart types are keyed by crib
            // bin.
            var issue = cart.CartType == ShoppingCartType.References ? new Action<Dictionary<string, int>>(IssueItems) : new Action<Dictionary<string, int>>(IssueCribBins);
            issue(cart.ItemQtys);
        }

        /// <summary>
        /// Keys that load no bin, bins without an inventory object, and quantities of 0 or less are
        /// skipped. The whole quantity goes to one MultiIssue call, and no shortage message is
        /// shown here.
        /// </summary>
        public void IssueCribBins(Dictionary<string, int> cribBinQuantities) {
            List<string> itemsAlreadyPrompted = new List<string>();
            foreach (var cbq in cribBinQuantities) {
                var cb = STATION.Get(cbq.Key);
                if (cb != null && cb.InventryObject != null && cbq.Value > 0) {
                    bool hardwareError = false;
                    bool enoughQuantity = false;
                    MultiIssue(cb.InventryObject, cb, cbq.Value, out hardwareError, out enoughQuantity, ref itemsAlreadyPrompted);
                }
            }
        }

        /// <summary>
        /// Candidate bins must be kit bins or hold positive stock, and must have a package size no
        /// larger than the quantity still needed. They are ordered by largest package first, then
        /// by fullest bin. OrderByDescending buffers the sequence on the first enumeration, so the
        /// filters see the starting requiredQty.
        /// </summary>
        public void IssueItems(Dictionary<string, int> itemQuantities) {
            List<string> itemsAlreadyPrompted = new List<string>();
            foreach (var iq in itemQuantities) {
                var inv = Inventry.Get(iq.Key);

                var requiredQty = iq.Value;
                if (inv != null && requiredQty > 0) {
                    var issueCribBins = GetIssueCribBins(inv, true).Where(s => { 
                        if(!s.IsKitBin) {
                            var q = s.BinQuantity;
                            return q > 0 && q.HasValue;
                        } else {
                            return true;
                        } }).Where(s => s.EffectiveDefaultQty <= requiredQty).OrderByDescending(s => s.EffectiveDefaultQty).ThenByDescending(s => (s.BinQuantity ?? 0));
                    foreach (var cb in issueCribBins) {
                        if (requiredQty <= 0) {
                            break;
                        }
                        var qtyN = cb.EffectiveDefaultQty;
                        // The bin gives whole packages only, capped at the need rounded down to
                        // whole packages. For example, with 25 needed and bin A holding 30 in
                        // packs of 10, 20 are issued. Bin B holding 3 in packs of 5 then yields 0
                        // and is skipped, and the remaining 5 triggers the shortage message below.
                        int packages = (((cb.BinQuantity ?? 0) / qtyN) * qtyN);
                        if (packages > requiredQty) {
                            packages = (requiredQty / qtyN) * qtyN;
                        }

                        var hardwareError = false;
                        var enoughQuantity = false;

                        // The need drops only when MultiIssue reports a removal; failed bins leave
                        // it unchanged for the next bin.
                        if (packages > 0 && MultiIssue(inv, cb, packages, out hardwareError, out enoughQuantity, ref itemsAlreadyPrompted)) {
                            requiredQty -= packages;
                        }
                    }

                    if (requiredQty > 0) {
                        var msg = new StringBuilder();
                        msg.AppendLine(ATRMessage.The_selected_item_does_not_have_enough_quantity_for_issue);
                        msg.AppendLine(string.Format(ATRMessage.Header_Item_Number, inv.ItemNumber));
                        msg.AppendLine(inv.Description1);
                        if (!string.IsNullOrEmpty(inv.Description2)) {
                            msg.AppendLine(inv.Description2);
                        }
                        OnErrorMessage(msg.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// The actual removal is handed to the IssueKit overload that reports hardware and quantity
        /// flags. The event is raised around it whether or not a handler is interested in both
        /// phases.
        /// </summary>
        private bool MultiIssue(Inventry inv, STATION cb, int quantity, out bool hardwareError, out bool enoughQuantity, ref List<string> itemsAlreadyPrompted) {
            bool removed = false;

            var args = new MultiIssueEventargs() { CribBin = cb.CribBin, ItemNumber = cb.Item, Quantity = quantity, BeginIssue = true };
            if (_multiIssueEvent != null) {
                _multiIssueEvent(this, args);
            }
            if (IssueKit(cb, inv, quantity, out hardwareError, out enoughQuantity, ref itemsAlreadyPrompted)) {
                args.BeginIssue = false;
                args.Successful = true;
                removed = true;
            } else {
                args.BeginIssue = false;
                args.Successful = false;
            }
            if (_multiIssueEvent != null) {
                _multiIssueEvent(this, args);
            }

            return removed;
        }

        private IEnumerable<KIT> KitItems(string kitItemNumber) {
            // The kit number is passed as a parameter instead of being written into the filter
            // text.
            return KIT.GetReadOnlyList("KITNUMBER = {0}", "ITEMNUMBER", new object[] { kitItemNumber });
        }

        /// <summary>
        /// Repeats once per unit. Each time, the kit's component rows are read again, and each
        /// component's required quantity is split across bins with the same package rules as
        /// IssueItems.
        /// </summary>
        private void IssueKit(STATION cribBin, Inventry inv, int quantity, ref List<string> itemsAlreadyPrompted) {
            foreach (var unit in Enumerable.Range(1, quantity)) {
                foreach (var k in KitItems(cribBin.Item)) {
                    var kitItem = Inventry.Get(k.ItemNumber);

                    if (kitItem != null) {

                        // Components with a null or zero quantity are skipped; a component missing
                        // from inventory gets the warning below instead.
                        int requiredQty = k.Quantity ?? 0;
                        if (requiredQty > 0) {
                            var issueCribBins = GetIssueCribBins(kitItem, true).Where(s => {
                                if (!s.IsKitBin) {
                                    var q = s.BinQuantity;
                                    return q > 0 && q.HasValue;
                                } else {
                                    return true;
                                }
                            }).Where(s => s.EffectiveDefaultQty <= requiredQty).OrderByDescending(s => s.EffectiveDefaultQty).ThenByDescending(s => (s.BinQuantity ?? 0));
                            foreach (var cb in issueCribBins) {
                                if (requiredQty <= 0) {
                                    break;
                                }
                                var qtyN = cb.EffectiveDefaultQty;
                                int packages = (((cb.BinQuantity ?? 0) / qtyN) * qtyN);
                                if (packages > requiredQty) {
                                    packages = (requiredQty / qtyN) * qtyN;
                                }

                                var hardwareError = false;
                                var enoughQuantity = false;

                                if (packages > 0 && IssueKit(cb, inv, packages, out hardwareError, out enoughQuantity, ref itemsAlreadyPrompted)) {
                                    requiredQty -= packages;
                                }
                            }
                            // A shortage is reported for each component on each unit, so a kit
                            // issued twice can show the same message twice.
                            if (requiredQty > 0) {
                                var msg = new StringBuilder();
                                msg.AppendLine(ATRMessage.The_selected_item_does_not_have_enough_quantity_for_issue);
                                msg.AppendLine(string.Format(ATRMessage.Header_Item_Number, k.ItemNumber));
                                msg.AppendLine(kitItem.Description1);
                                if (!string.IsNullOrEmpty(kitItem.Description2)) {
                                    msg.AppendLine(kitItem.Description2);
                                }
                                OnErrorMessage(msg.ToString());
                            }
                        }
                    } else {
                        OnWarningMessage($"Kit item {k.ItemNumber} is unavailable at this vending station");
                    }
                }
            }
        }
    }
}
