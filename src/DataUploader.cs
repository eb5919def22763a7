/*
 * Pushes data recorded offline on this device up to the central database and reports the device's
 * hardware status. UploadPendingTransactions is the entry point, and the _uploading flag lets only
 * one pass run at a time. A pass can first ping the server and check the license. It then purges
 * local transactions already confirmed, sends employee changes and card batch retries, and sends
 * transactions down a custom, RFID or non-RFID path. Options, login history, images and the event
 * log follow. Local rows track their progress in UpdateStatus: rows marked Updated on one pass are
 * deleted at the start of the next, and failed rows stay to be retried. A separate group of
 * methods builds per-machine status entries for NetStatX.CheckIn, including a .NET version string
 * read from the registry.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Threading;
using CommonResources;
using Csla.Validation;
using Csla.WORMapper;
using Csla.WORMapper.Util;
using Microsoft.Win32;
using ValviVik.ATR.Data;
using ValviVik.ATR.Hardware;
using ValviVik.ATR.MachineManagement.Hardware;
using ValviVik.CribMaster.BOL.ATR;
using ValviVik.CribMaster.BOL.Managers;
using ValviVik.CribMaster.Data;
using ValviVik.CribMaster.Data.Options;
using ValviVik.CribMaster.Util;
using ItemSerial = ValviVik.CribMaster.Data.ItemSerial;
using ValviVik.ATR.BOL.Properties;
using BOLResources = ValviVik.CribMaster.BOL.Properties.Resources;

namespace ValviVik.ATR.BOL {

  /// <summary>
  /// Transaction uploader
  /// </summary>
  public static class DataUploader {
    /// <summary>
    /// Raised through OnFreshUpload at the end of a pass in which every upload step finished
    /// without throwing.
    /// </summary>
    public static event Action FreshUpload;

    /// <summary>
    /// Calls each subscriber on its own through BeginInvoke, so a slow handler does not hold up the
    /// uploading thread. The callback does nothing and EndInvoke is never called, so a handler's
    /// result or exception is not seen here.
    /// </summary>
    public static void OnFreshUpload() {
      if (FreshUpload != null) {
        foreach (Action action in FreshUpload.GetInvocationList()) {
          action.BeginInvoke(delegate { return; }, null);
        }
      }
    }

    /// <summary>
    /// Builds the DeviceID stamped on every uploaded transaction set, for example client crib 12
    /// gives "ATR12".
    /// </summary>
    internal static String GetDeviceId() {
      return "ATR" + ATRLiteManager.Global.ClientCrib;
    }

    /// <summary>
    /// An notification event that is fired after pending transactions are uploaded to the server
    /// </summary>
    public static event Action<Int32, Int32, bool> UploadPendingTransactionsComplete;

    /// <summary>
    /// 0 means idle and 1 means a pass is running. It is set only through
    /// Interlocked.CompareExchange and is put back to 0 in the outer finally of
    /// UploadPendingTransactions.
    /// </summary>
    private static Int32 _uploading = 0;

    /// <summary>
    /// Uploads any transactions pending to the global crib master database
    /// </summary>
    public static void UploadPendingTransactions(bool doPreUpload, Action customUploader) {
      // Atomically moves the flag from 0 to 1. A call that overlaps a running pass sees 1 and
      // returns at once without doing anything, so it is neither queued nor retried.
      if (Interlocked.CompareExchange(ref _uploading, 1, 0) == 0) {
        try {
          // Without a port, pending transactions are saved locally through SavePendingTranses
          // before anything is sent.
          if (!MachineManager.GlobalManager.HavePort()) {
            ATRLiteManager.Global.SavePendingTranses(string.Empty);
          }

          // When doPreUpload is false, the ping and license checks are skipped and the upload
          // relies on the current connection state.
          if (doPreUpload) {
            ATRLiteManager.Global.OnActionMessage(ATRMessage.Attempting_to_connect);

            // The ping only happens when the manager is not yet marked connected or
            // PingWhenConnected asks for a ping every time.
            if (!ATRLiteManager.Connected || ATRLiteManager.Global.PingWhenConnected) {
              //Give up when the server does not answer the ping in time
              if (ATRLiteManager.Global.PingService(Settings.Default.PingTimeout) == -1) {
                // Records the disconnect and clears the status message before the early return.
                // The outer finally still puts _uploading back to 0.
                ATRLiteManager.SetDisconnected(new Exception("Ping timed out"));
                ATRLiteManager.Global.OnActionMessage("");
                ATRLiteManager.Logger.Warn("UNABLE TO CONNECT TO SERVER");
                return;
              }
            }

            // Clears the "attempting to connect" message once the ping has been answered.
            ATRLiteManager.Global.OnActionMessage("");

            //CMPBOL_4408 - The first check is to make sure there
            //is a license on this device for ATRLite that will allow for the use of it.  The
            //second check is to make sure that machine this license has been assigned to is correct
            if (!LicenseHelper.CheckLicense()) {
              //CMPBOL_734 - Only if we really check a license and it's not good.
              //This is an unlicensed installation, which should be considered different than an online
              //device that can't find the server...
              return;
            }

            // A second license check on the computer name. Failing it ends the pass silently, just
            // as the first check does.
            if (!LicenseHelper.VerifyCribDeviceComputerName()) {
              return;
            }

            // The device is marked connected only after the ping and both license checks have
            // passed.
            ATRLiteManager.Connected = true;
          }

          // Read once, before any upload. It chooses between the RFID and non-RFID transaction
          // paths below when no custom uploader is given.
          bool hasRfid = MachineManager.GlobalManager.HaveRFIDMachine();

          //Ok.  We are connected, now send our transactions...
          try {
            ATRLiteManager.Logger.Info("Deleting uploaded transactions");
            // Deletes rows confirmed as Updated by earlier passes before new ones are gathered. A
            // failure here is only logged, and the upload goes on.
            DeleteUploadedTransactions();
          } catch(Exception ex) {
            ATRLiteManager.Logger.Error("Unable to delete uploaded transactions: {0}", ex);
          }
          
          // Any exception from these steps marks the device disconnected and skips the steps after
          // it, including RefreshUploadTime and FreshUpload.
          try {
            if (Settings.Default.AllowOfflineEmployeeUpdate) {
              ATRLiteManager.Logger.Info("Attempting Employee Update upload");
              UploadEmployeeUpdates();
            }

            // Runs only for a payment kiosk with a retry callback set. It first drops card batch
            // rows whose local transaction no longer exists. It then hands the callback the batch
            // rows whose transaction still has no confirmation number.
            if (Settings.Default.PaymentKiosk && RetryBatchTrans != null) {
              CCBatchTrans.DeleteAllDirect("NOT EXISTS(SELECT * FROM ATRLITETRANS WHERE CCBATCHTRANS.ATRLITETRANSID = ATRLITETRANS.ID)");
              var ccTranses = CCBatchTrans.GetList("EXISTS(SELECT * FROM ATRLITETRANS WHERE CCBATCHTRANS.ATRLITETRANSID = ATRLITETRANS.ID AND ATRLITETRANS.CONFIRMATIONNUMBER IS NULL)");
              RetryBatchTrans(ccTranses);
            }

            // A custom uploader replaces both built-in transaction paths entirely.
            if (customUploader != null) {
              ATRLiteManager.Logger.Info("Attempting custom upload");
              customUploader();
            } else if (hasRfid) {
              ATRLiteManager.Logger.Info("Attempting rfid upload");
              UploadRfidTransactions(ATRLiteRFID.GlobalManager);
            } else {
              ATRLiteManager.Logger.Info("Attempting non-rfid upload");
              UploadNonRfidPendingTransactions();
            }

            // These run after the transactions, in this order. An exception in one skips the rest
            // through the catch below.
            UploadOptions();
            UploadEmployeeLoginHistory();
            UploadImages();
            UploadEventLog();

            // Reached only when every step above returned normally.
            ATRLiteManager.Global.RefreshUploadTime();
            OnFreshUpload();
          } catch (Exception ex) {
            ATRLiteManager.SetDisconnected(ex);
          } finally {
            ATRLiteManager.Global.OnActionMessage("");
          }
        } finally {
          // Releases the single-pass guard on every exit path, including the early returns.
          _uploading = 0;
        }
      }
    }

    /// <summary>
    /// Optional hook that resends unconfirmed card batch transactions. When it is null, the retry
    /// step is skipped.
    /// </summary>
    public static Action<IEnumerable<CCBatchTrans>> RetryBatchTrans { get; set; }

    /// <summary>
    /// Copies each local event log row to the central log, one at a time, and deletes the local row
    /// only after its central save returns. If a save throws, the row stays for the next pass. Only
    /// errors whose innermost exception is not a SqlException mark the device disconnected.
    /// </summary>
    private static void UploadEventLog() {
      var eventLogs = ValviVik.ATR.Data.EventLog.GetAll();

      ATRLiteManager.Logger.Info(string.Format("Attempting Event Log upload (Count:{0})", eventLogs.Count));

      if(eventLogs.Count > 0) {
        ATRLiteManager.Global.OnActionMessage(ATRMessage.Uploading_Event_Log);

        foreach (ValviVik.ATR.Data.EventLog eventLog in eventLogs) {
          bool deleted = false;

          try {
            // The local event type is converted to the central enum by numeric value.
            CribMaster.Data.EventLog newLog = CribMaster.Data.EventLog.Create(eventLog.EventLogMessage, (CribMaster.Data.EventLogTypes)eventLog.EventLogType, eventLog.EventLogAction, eventLog.EventLogKey, null);
            newLog.EventLogDate = eventLog.EventLogDate;
            newLog.EventLogUserID = eventLog.EventLogUserID;

            #region Handle foreign key validity

            // Checks whether the only broken rule is the foreign-key rule on EventLogUserID, which
            // means the user is unknown centrally.
            var ruleCollection = newLog.BrokenRulesCollection;

            var brokenRule = Csla.WORMapper.Validation.BrokenRulesAnalyzer.FindBrokenRule(ruleCollection
              , CribMaster.Data.EventLog.ValidationRules.ForeignKeyExists.ToString()
              , CribMaster.Data.EventLog.Properties.EventLogUserID.ToString());

            // In that case the rule text is put in front of the message and the user id is cleared
            // so the save can go through. For example, message "Door opened" becomes "Error: <rule
            // text>\nDoor opened" with an empty user. If other rules are broken too, the record is
            // saved as it is.
            if (ruleCollection.Count == 1 && brokenRule != null) {
              newLog.EventLogMessage = string.Format("Error: {0}\n{1}", brokenRule.Description, newLog.EventLogMessage);
              newLog.EventLogUserID = string.Empty;
            }

            #endregion

            newLog = newLog.Save();  //Save it on the server no matter what...
            // Set only after Save returns, so the finally deletes the local row only for records
            // the server accepted.
            deleted = true;
          } 
          catch (Exception e) {
            Exception innermost = ExceptionHelper.GetInnermostException(e);

            if(!(innermost is SqlException)) {  //Something like a comm issue, so leave the record so it will retry on the next upload
              ATRLiteManager.SetDisconnected(e);
            }
          } 
          finally {
            if (deleted) {
              // The local row is fetched again by its number, then deleted and saved, which
              // commits the delete.
              var localEvent = ValviVik.ATR.Data.EventLog.Get(eventLog.EventLogNo);

              localEvent.Delete();
              localEvent.Save();
            }
          }
        }
      }
    }
  
    /// <summary>
    /// Sends each local employee whose UpdateStatus is set and not Updated. The employee is created
    /// centrally if missing, and its fields are then copied over. The local row is marked Updated
    /// only when the central object comes back not dirty. Any exception is logged per employee, and
    /// the loop goes on with the next one.
    /// </summary>
    private static void UploadEmployeeUpdates() {
      ATRLiteManager.Global.OnActionMessage(ATRMessage.Uploading_Employee_Changes);

      var employees = Employee.GetList("(UpdateStatus IS NOT NULL AND UpdateStatus<>{0})", string.Empty, (byte)UpdateStatus.Updated);

      ATRLiteManager.Logger.Warn(string.Format("Uploading Employee Changes"));

      foreach (Employee em in employees) {
        try {
          CribMaster.Data.EMPLOYEE centralEmployee = CribMaster.Data.EMPLOYEE.Get(em.Id);
          
          //Create the employee on the server since it isn't there yet...
          if (centralEmployee == null) {
            // A new central employee gets the local id and one crib entry per value in MyCribs.
            // Each entry is parsed as Int16, so a non-numeric entry throws and skips this
            // employee.
            centralEmployee = CribMaster.Data.EMPLOYEE.Create();

            //Copy in required info...
            centralEmployee.Id = em.Id;

            //Add crib restriction - make sure to add at least once crib...pull from the device settings...
            foreach (string mycrib in Settings.Default.MyCribs) {
              centralEmployee.AddCrib(Int16.Parse(mycrib));
            }

            //Only do this when crib security is not being used in order to provide access for RFID transactions
            //but not other inventory control transactions...
            SiteProfile site = null;
            // The site profile is looked up only when a site id is available. Otherwise site stays
            // null and the first permission condition cannot hold.
            string siteId = DataDownloader.GetMySiteId();

            if (!string.IsNullOrEmpty(siteId)) {
              site = SiteProfile.Get(siteId);
            }

            // The "Issue Items" station permission is granted to newly created employees in two
            // cases. One is when crib security is off and the site uses crib access. The other is
            // when both crib security and ATR transaction security are on. Existing central
            // employees are not touched here.
            if ((!Settings.Default.CribSecurity && site != null && site.SiteCribAccessOption == (byte)SiteCribAccessOptions.CribAccess) || 
                (Settings.Default.CribSecurity && Settings.Default.ATRTransSecurity)) {
              CribMaster.Data.FunctionNames issueTrans = CribMaster.Data.FunctionNames.GetFirst("FunctionGrpName={0} AND FunctionName={1}", string.Empty, "Transaction", "Issue Items");
              
              if (issueTrans != null) {
                centralEmployee.AddExtPermission(issueTrans.FunctionId, CribMaster.Data.ExtSecurityType.Station);
              }
            }
          }

          centralEmployee.Name = em.Name;

          centralEmployee.BadgeNumber = em.BadgeNumber;
          centralEmployee.EmployeeFODControl = em.EmployeeFODControl;
          centralEmployee.EmployeePassword = em.Password;
          centralEmployee.Name = em.Name;
          centralEmployee.FirstName = em.FirstName;
          centralEmployee.LastName = em.LastName;
          centralEmployee.User1 = em.User1;
          centralEmployee.User2 = em.User2;
          centralEmployee.User3 = em.User3;
          centralEmployee.User4 = em.User4;
          centralEmployee.User5 = em.User5;
          centralEmployee.User6 = em.User6;
          centralEmployee.AccessCode = em.AccessCode;
          // EmployeeLocalID keeps the device's own id on the central record.
          centralEmployee.EmployeeLocalID = em.Id;
          centralEmployee.EmployeeSiteID = em.EmployeeSiteID;
          centralEmployee.DefaultLocale = em.DefaultLocale;
          centralEmployee.PasswordExpiration = em.PasswordExpiration;
          centralEmployee.Supervisor = em.Supervisor;
          centralEmployee.LoginDisabled = em.LoginDisabled;
          centralEmployee.EmployeeEMailAddress = em.EmployeeEMailAddress;
          centralEmployee.EmployeeInactive = em.EmployeeInactive;

          // An invalid employee is only logged. It stays dirty, so the local status is left as it
          // is and the employee is retried on the next pass.
          if (centralEmployee.IsValid) {
            centralEmployee = centralEmployee.Save();
          } else {
            ATRLiteManager.Logger.Error(string.Format("Unable to upload employee {0}\nBrokenRules:{1}", em.Id, centralEmployee.BrokenRulesCollection));
          }

          //If we are not dirty, the update was accepted
          if (!centralEmployee.IsDirty) {
            // The status change is made on a freshly fetched local row, not on the list item being
            // iterated.
            var localEmployee = Employee.Get(em.Id);

            if (localEmployee != null) {
              localEmployee.UpdateStatus = (byte)UpdateStatus.Updated;
              localEmployee.Save();
            }
          }
        } catch (Exception ex) {
          ATRLiteManager.Logger.Error(string.Format("Unable to upload employee {0}", em.Id), ex);
        }
      }
    }

    /// <summary>
    /// Sends login history rows that are not yet Updated, in date order and in batches. A
    /// LoginManager is created per batch, and each row is marked Updated after its event is logged.
    /// The whole list is saved at the end, so failed rows remain to be retried.
    /// </summary>
    public static void UploadEmployeeLoginHistory() {
      if (!LoginManager.IsLoginAuditingEnabled) { //Don't collect login history at all
        // With auditing off, every login row with an employee id is purged and nothing is
        // uploaded.
        LoginHistory.DeleteAllDirect("EMPLOYEEID IS NOT NULL");
        return;
      }

      LoginHistory.DeleteAllDirect("UpdateStatus = 2"); //updated - Don't save this record again.
      ATRLiteManager.Global.OnActionMessage(ATRMessage.Uploading_Employee_Login_History);

      var histories = LoginHistory.GetList("UpdateStatus IS NULL OR UpdateStatus<>{0}", "LoginDate", 
        (byte)UpdateStatus.Updated);

      //Faster to not lock the server application tables and just insert the records separately on the master server on the back  end
      foreach (var monthBatch in GetLoginHistoryInBatches(histories)) {
        // A new LoginManager is created for each non-empty batch.
        if (monthBatch.Count() > 0) {
          LoginManager manager = new LoginManager();

          foreach (LoginHistory historyRecord in monthBatch) {
            try {
              //We only log logins on the client side when authentiating against the local db, so this will never be for a crib
              manager.LogEvent(LoginType.Login, historyRecord.EmployeeID, historyRecord.LoginDate);
              historyRecord.UpdateStatus = (byte)UpdateStatus.Updated;
            }
            catch (Exception ex) { //If there was an error, might as well bail at this point...
              // The break leaves only the current batch. Later batches are still tried, and rows
              // that were not reached keep their old status.
              ATRLiteManager.SetDisconnected(ex);
              break;
            }
          }
        }
      }

      // Persists every Updated mark made above in one save.
      histories.Save();
    }

    /// <summary>
    /// Uploads pending transactions that carry no RFID number, in TransTime order, one transaction
    /// set per batch. Each row is marked Updated when it is added to a set, and that mark is then
    /// confirmed or reversed from the server's results. All status changes are saved together at
    /// the end. Afterwards the completion event is raised and, if anything was accepted,
    /// checked-out items may be refreshed.
    /// </summary>
    public static void UploadNonRfidPendingTransactions() {
      ATRLiteManager.Global.OnActionMessage(ATRMessage.Uploading_Pending_Transactions);

      var transactions = AtrLiteTrans.GetList(
        "(UpdateStatus IS NULL OR UpdateStatus<>{0}) AND RFIDNO IS NULL AND OTHERRFIDNO IS NULL", "TransTime", (byte)UpdateStatus.Updated);

      // In order for payment kiosk trans to get uploaded there is another part of the where filter
      var transactionsToUpload = Settings.Default.PaymentKiosk
        ? transactions.Where(
            t =>
            (!String.IsNullOrEmpty(t.ConfirmationNumber) && t.ApprovalStatus == 1)
            || CCBatchTrans.GetFirst("ATRLITETRANSID = {0}", "", t.Id) == null)
        : transactions;

      ATRLiteManager.Logger.Warn("Uploading pending transactions");

      var prepareItemsForUpload = ATRMessage.Preparing_0_pending_transactions_for_upload;
      // Counts down as rows are prepared, to drive the progress message.
      var prepareCount = transactionsToUpload.Count();
      int realCount = 0;
      int issues = 0;
      // Holds the batch id of the last set that saved, or 0 if none did.
      Int32 batchLogId = 0;

      foreach (IEnumerable<AtrLiteTrans> transBatch in GetTransesInBatches(transactionsToUpload)) {
        if (transBatch.Count() > 0) {
          // One transaction set per batch, stamped with this device's id.
          ATRTransactionSet transSet = ATRTransactionSet.Create();

          transSet.DeviceID = GetDeviceId();

          foreach (var trans in transBatch) {
            try {
              ATRTransaction atrTrans = ATRTransaction.Create();

              // The crib is worked out from the transaction's CribBin, not taken from the client
              // crib as on the RFID path.
              atrTrans.Crib = CribMaster.Data.STATION.CribOf(trans.CribBin);

              // An empty employee falls back to the default employee, and an empty IssuedTo falls
              // back to that same id.
              var employeeId = string.IsNullOrEmpty(trans.EmployeeID) ? ATRLiteManager.DefaultEmployee : trans.EmployeeID;
              atrTrans.EmployeeID = employeeId;
              atrTrans.IssuedTo = string.IsNullOrEmpty(trans.IssuedTo) ? employeeId : trans.IssuedTo;
              // The local id goes to the server as DeviceSequenceNo so that the server's results
              // can be matched back to local rows below.
              atrTrans.DeviceSequenceNo = trans.Id;
              // ResolveSerialId may also write the serial it finds back into the local
              // transaction.
              atrTrans.SerialID = ResolveSerialId(trans);
              // When CribBin is empty but a serial is known, the bin is read from that serial's
              // record.
              atrTrans.CribBin = string.IsNullOrEmpty(trans.CribBin) && !string.IsNullOrEmpty(trans.SerialID)
                ? ItemSerial.GetField<string>("CribBin", trans.SerialID)
                : trans.CribBin; //Make sure the CribBin is set...
              atrTrans.Quantity = trans.Quantity ?? 0;
              // A null TransTime makes this cast throw. The catch below then marks the row failed.
              atrTrans.TransDate = (DateTime)trans.TransTime;
              atrTrans.TransType = (ATRTransType)(int)trans.Mode;
              atrTrans.User1 = trans.User1;
              atrTrans.User2 = trans.User2;
              atrTrans.User3 = trans.User3;
              atrTrans.User4 = trans.User4;
              atrTrans.User5 = trans.User5;
              atrTrans.User6 = trans.User6;
              atrTrans.LotNo = ResolveLotNo(trans);
              atrTrans.WoNo = trans.WONo;
              atrTrans.TransReasonCode = trans.TransReasonCode;
              atrTrans.StatusChangeReasonCode = trans.StatusReasonCode;

              //Validate local data (which could change as stated in bugzilla #30903
              //when an expendable comes back from OnLoan)
              if (atrTrans.IsSavable) {
                transSet.TransactionList.Add(atrTrans);
                trans.UpdateStatus = (byte)UpdateStatus.Updated;
              } else {
                // A row that fails local validation is never sent. It keeps the broken-rule text
                // as its message.
                trans.UpdateStatus = (byte)UpdateStatus.UpdateFailed;
                trans.SetTrimmedMessage(atrTrans.BrokenRulesCollection.ToString());
                ATRLiteManager.Logger.Error(
                  string.Format("Transaction upload failed: Transaction: {0} : Error: {1}",
                                atrTrans, atrTrans.BrokenRulesCollection.ToString()));
              }
            } catch (Exception e) {
              ATRLiteManager.Logger.Error("Unable to upload transaction", e);
              trans.UpdateStatus = (byte)UpdateStatus.UpdateFailed;
              trans.SetTrimmedMessage(e.Message);
            }

            // Shows the count before decrementing it, so 10 rows display 10, 9, …, 1.
            ATRLiteManager.Global.OnActionMessage(string.Format(prepareItemsForUpload, prepareCount--));
          }

          ATRLiteManager.Global.OnActionMessage(ATRMessage.Uploading_transaction_set);

          try {
            // Only a non-empty set is sent. Save returns the server's copy carrying the
            // per-transaction results.
            if (transSet.TransactionList != null && transSet.TransactionList.Count > 0) {
              transSet = transSet.Save();
              batchLogId = transSet.TransactionBatchId ?? 0;
            }
          } catch (Exception ex) { //something bad on the server side?
            // A failed save marks every row in the batch failed, including any already failed
            // locally, so all of them are retried on the next pass.
            foreach (AtrLiteTrans trans in transBatch) //Lets just try again in the future...
            {
              trans.UpdateStatus = (byte)UpdateStatus.UpdateFailed;
              trans.SetTrimmedMessage(ex.Message);
            }

            ATRLiteManager.Logger.Error("TRANSACTION UPLOAD FAILED", ex);
          } finally {
            ATRLiteManager.Global.OnActionMessage("");

            //Update any serverside skipped items
            foreach (ATRTransaction serverTrans in transSet.TransactionList) {
              // Runs after both success and failure. Each server entry is matched to its local row
              // by DeviceSequenceNo.
              var itemTrans = transBatch.SingleOrDefault(o => o.Id == serverTrans.DeviceSequenceNo);

              if (itemTrans != null) {
                // A nonzero TransNumber or a nonzero BatchLogNo counts as accepted. Anything else
                // is treated as rejected, with the server's broken rules saved on the row.
                if ((serverTrans.TransNumber != null && serverTrans.TransNumber != 0) ||
                    (serverTrans.BatchLogNo != null && serverTrans.BatchLogNo != 0)) {
                  itemTrans.UpdateStatus = (byte)UpdateStatus.Updated;

                  // A detail record is written when the row has a message, or when it is a kiosk
                  // sale with a confirmation number. CreateTransDetail skips it if TransNumber is
                  // 0.
                  if (!string.IsNullOrEmpty(itemTrans.Message) ||
                      (Settings.Default.PaymentKiosk && !string.IsNullOrEmpty(itemTrans.ConfirmationNumber))) {
                    CreateTransDetail(serverTrans.TransNumber.GetValueOrDefault(0), itemTrans);
                  }

                  if (Settings.Default.PaymentKiosk &&
                      !string.IsNullOrEmpty(itemTrans.ConfirmationNumber)) {
                    CreateTransReceipt(serverTrans,
                      itemTrans,
                      CCBatchTrans.GetFirst("ATRLiteTransID = {0}", "", itemTrans.Id)
                      );
                  }

                  // realCount counts accepted Issue transactions, while issues counts every
                  // accepted transaction.
                  if (itemTrans.TransType == CribMaster.Data.RFIDTransType.Issue) {
                    realCount++;
                  }

                  issues++;
                }
                else {
                  ATRLiteManager.Logger.Error(
                    string.Format("Transaction upload failed: Trans# {0} : {1}",
                                  serverTrans, serverTrans.BrokenRulesCollection.ToString()));
                  itemTrans.UpdateStatus = (byte)UpdateStatus.UpdateFailed;
                  itemTrans.SetTrimmedMessage(serverTrans.BrokenRulesCollection.ToString());
                }
              }
            }
          }
        }
      }

      // Saves every status change from all batches in one call. Rows left as Updated are purged by
      // DeleteUploadedTransactions at the start of the next pass.
      transactions.Save();

      if (UploadPendingTransactionsComplete != null) {
        // Reports the accepted issue count and the last batch id, with true as the third argument.
        UploadPendingTransactionsComplete(realCount, batchLogId, true);
      }

      // Checked-out items are refreshed only when something was accepted and a machine supports
      // IShowCheckoutItems.
      if (issues > 0 && MachineManager.GlobalManager.HaveMachineInterfaceType(typeof(IShowCheckoutItems))) {
        ATRLiteRFID.GlobalManager.CheckItemsOut(ATRLiteManager.Global.CheckItemsOut);
      }
    }

    /// <summary>
    /// Sends each captured image to the central binary image table and adds a matching IMAGES
    /// reference. The local image is deleted only after both saves. Nothing here catches
    /// exceptions, so a failure ends the loop and passes up to UploadPendingTransactions. Images
    /// already sent have been deleted by then and are not sent again.
    /// </summary>
    public static void UploadImages()
    {
      if (!Settings.Default.CaptureImages)
      {
        // With image capture off, local captured images are discarded instead of uploaded.
        ValviVik.ATR.Data.BinaryImage.DeleteAllDirect("IMAGESOURCETYPE = {0}", ValviVik.ATR.Data.BinaryImage.ImageSourceTypes.Images);
        return;
      }

      ATRLiteManager.Global.OnActionMessage(ATRMessage.Uploading_images);

      var images = ValviVik.ATR.Data.BinaryImage.GetEditableRootList("IMAGESOURCETYPE = {0}",
                                                   "",
                                                   ValviVik.ATR.Data.BinaryImage.ImageSourceTypes.Images);

      foreach (ValviVik.ATR.Data.BinaryImage image in images)
      {
        CribMaster.Data.BinaryImage centralImage = CribMaster.Data.BinaryImage.Create();

        centralImage.DateCreated = image.DateCreated;
        centralImage.EmployeeID = image.EmployeeID;
        centralImage.FileExt = image.FileExt;
        centralImage.FileName = image.FileName;
        centralImage.ImageData = image.ImageData;
        centralImage.ImageDataCRC = image.ImageDateCRC;
        centralImage.ImageDescription = image.ImageDescription;
        centralImage.ImageSize = image.ImageSize;
        centralImage.ImageSourceType = image.ImageSourceType;
        centralImage.RetentionType = image.RetentionType;

        centralImage = centralImage.Save(); //Save it on the server no matter what...

        //Insert new central image reference to associate the images appropriately
        //since the image number links the tables
        var centralRef = CribMaster.Data.IMAGES.Create();
        centralRef.CameraID = image.ImageDescription;
        centralRef.CaptureDate = image.DateCreated;
        // Links the reference to the stored image by its new number. For example, number 57 with
        // file "cam.jpg" gives FileName "57 cam.jpg" and Sequence 57.
        centralRef.FileName = string.Format("{0} {1}", centralImage.BinaryImageNo, image.FileName);
        centralRef.Sequence = centralImage.BinaryImageNo;

        centralRef = centralRef.Save();

        // Delete followed by Save commits the removal of the local row.
        image.Delete();
        image.Save(); //The item was updated to reflect that all items are uploaded.
      }
    }

    /// <summary>
    /// Turns each recorded option change into a central OptionChange and sends them all in one
    /// save, then deletes every local change row. The value sent is the setting's current value,
    /// read from the monitored settings, not a value stored with the change. A failed save marks
    /// the device disconnected and keeps the local rows for the next pass.
    /// </summary>
    public static void UploadOptions() {
      var allChanges = ValviVik.ATR.Data.OptionChange.GetReadOnlyList(string.Empty, "CRIB, KEYNAME");

      if (allChanges.Count > 0) {
        ATRLiteManager.Logger.InfoFormat("Uploading {0} option changes:", allChanges.Count);
        OptionChangeUploader uploader = OptionChangeUploader.Create();

        foreach (ValviVik.ATR.Data.OptionChange change in allChanges) {
          // A KeyName is either "name" or "name:cribType". For example, "Foo:3" splits into
          // ["Foo", "3"] and gives crib type 3. Any other number of parts leaves the crib type
          // null. A non-numeric type makes Int32.Parse throw, which ends the whole step.
          string[] key = change.KeyName.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);

          int? cribType = null;

          if(key.Length == 2) {
            cribType = Int32.Parse(key[1]);
          }

          string optionName = key[0];
          // Crib 0 in a change row means the device's own client crib.
          int crib = change.Crib == 0 ? ATRLiteManager.Global.ClientCrib : change.Crib;
          object value;

          if (cribType == null) {
            // Untyped options come from the first settings helper that has no crib type and has a
            // property with exactly this name. The name match is case-sensitive. If no helper
            // matches, the value is null.
            value = ATRLiteOptions.Global.GetMonitoredSettings()
                .Where(s => s is ISettingsHelper)
                .Where(s => ((ISettingsHelper)s).GetCribType() == null)
                .Where(s => s.Properties.Cast<SettingsProperty>().Any(sp => string.Equals(sp.Name, optionName)))
                .Select(s => s[optionName])
                .FirstOrDefault();
          } else {
            bool isDef;

            // Typed options must also match the crib type, and the crib that GetCrib reports for
            // the settings object. The isDef output is not used.
            value = ATRLiteOptions.Global.GetMonitoredSettings()
                .Where(s => s is ISettingsHelper)
                .Where(s => ((ISettingsHelper)s).GetCribType() == cribType)
                .Where(s => ATRLiteOptions.GetCrib(s, out isDef) == crib)
                .Where(s => s.Properties.Cast<SettingsProperty>().Any(sp => string.Equals(sp.Name, optionName)))
                .Select(s => s[optionName])
                .FirstOrDefault();
          }

          CribMaster.Data.Options.OptionChange newChange = new CribMaster.Data.Options.OptionChange();

          newChange.Crib = crib;
          newChange.CribType = cribType;
          newChange.OptionName = optionName;
          newChange.Value = value;

          uploader.AddOptionChange(newChange);

          ATRLiteManager.Logger.InfoFormat("Option: {0} Crib: {1} Type: {2} Value: {3}",
            optionName, crib, cribType, value);
        }

        try {
          uploader.Save();

          // "1=1" matches every row, so all local changes are cleared once the upload has been
          // saved.
          ValviVik.ATR.Data.OptionChange.DeleteAllDirect("1=1");

          ATRLiteManager.Logger.InfoFormat("Upload of {0} changes complete", uploader.Changes.Count);
        }
        catch (Exception e) {
          ATRLiteManager.SetDisconnected(e);
        }
      }
    }
    
    /// <summary>
    /// Fills in a missing serial when the transaction has a CribBin, its item is serialized and
    /// exactly one serial is recorded for that bin. With zero or several serials, the original
    /// value is returned unchanged.
    /// </summary>
    private static String ResolveSerialId(AtrLiteTrans trans) {
      String serialID = trans.SerialID;
      
      if (string.IsNullOrEmpty(serialID) && !string.IsNullOrEmpty(trans.CribBin) &&
          /* We need a serial no.. */ trans.ItemObject != null) {
        if (trans.ItemObject.Serialized == 1) {
          var serials = ItemSerial.GetReadOnlyList("CRIBBIN = {0}", "SERIALID", trans.CribBin);

          if (serials.Count == 1) {
            serialID = serials[0].SerialID;
            trans.SerialID = serialID; //Keep the local transaction consistent with the resolved serial
          }
        }
      }
      return serialID;
    }
    
    /// <summary>
    /// Passes the local lot number through as it is.
    /// </summary>
    private static Int32? ResolveLotNo(AtrLiteTrans trans) {
      return trans.LotNo;
    }

    /// <summary>
    /// Builds the current status list and sends it.
    /// </summary>
    public static void CheckInToNetStat()
    {
      CheckInToNetStat(GetNetStatCheckInList());
    }

    /// <summary>
    /// Without a client machine, only an error message is raised and nothing is sent. Exceptions
    /// from CheckIn are swallowed.
    /// </summary>
    internal static void CheckInToNetStat(List<NetStatX.CheckInObject> statuses) {
      if (MachineManager.GlobalManager.ClientMachine == null) {
        ATRLiteManager.Global.OnErrorMessage(ATRMessage.No_client_machine_configured);
      }
      else {
        try {
          NetStatX.CheckIn(statuses);
        }
        catch {
          //Check-in failures are ignored
        }
      }
    }

    /// <summary>
    /// Same as the overload below, with the error count thrown away.
    /// </summary>
    internal static List<NetStatX.CheckInObject> GetNetStatCheckInList() {
      Int32 dummy;

      return GetNetStatCheckInList(out dummy);
    }

    /// <summary>
    /// Returns one check-in entry per machine, or an empty list when no client machine is
    /// configured. nErrorCount counts machines that are Black, Red or in an unlisted state. Yellow
    /// and NoCompatibleMachines are not counted.
    /// </summary>
    internal static List<NetStatX.CheckInObject> GetNetStatCheckInList(out Int32 nErrorCount) {
      nErrorCount = 0;

      // Every entry is reported under the client machine's crib alongside its own machine crib.
      int checkInCrib = MachineManager.GlobalManager.ClientMachine != null ? MachineManager.GlobalManager.ClientMachine.Crib : 0;
      List<NetStatX.CheckInObject> statuses = new List<NetStatX.CheckInObject>();

      if (MachineManager.GlobalManager.ClientMachine != null) {
        string osVersion = Environment.OSVersion.VersionString;

        //Send the operating system and the .NET version for statistical purposes
        string netVersion = GetNetVersionString();
        // For example ".NET v4.6.2 - OS: " followed by Environment.OSVersion.VersionString.
        string machineData = string.Format(".NET v{0} - OS: {1}", netVersion, osVersion);

        foreach (ValviVik.ATR.MachineManagement.IMachine machine in MachineManager.GlobalManager.Machines) {
          int crib = machine.Crib;

          // Stays Black if the hardware query throws.
          HardwareStatus status = HardwareStatus.Black;

          // While an employee is logged in, the machine is reported as Green without querying its
          // hardware.
          if(!string.IsNullOrEmpty(ATRLiteManager.Global.CurrentEmployee))
          {
            status = HardwareStatus.Green;
          }
          else {
            try {
              status = machine.HardwareInterface.QueryStatus(string.Empty);
            }
            catch (Exception) {
              //ignore...we are disconnected..
            }
          }

          string sStatus = string.Empty;

          //Map to colors here...
          switch (status) {
            case HardwareStatus.Black:
              sStatus = BOLResources.IDS_ATRSTATBLACK;
              nErrorCount++;
              break;
            case HardwareStatus.Red:
              sStatus = BOLResources.IDS_ATRSTATRED;
              nErrorCount++;
              break;
            case HardwareStatus.Yellow:
            case HardwareStatus.NoCompatibleMachines:
              sStatus = BOLResources.IDS_ATRSTATYELLOW;
              break;
            case HardwareStatus.Green:
              sStatus = BOLResources.IDS_ATRSTATGREEN;
              break;
            default:
              sStatus = BOLResources.IDS_ATRSTATYELLOW;
              nErrorCount++;
              break;
          }

          //Append the status text reason for the status color
          sStatus += status.ToString();

          NetStatX.CheckInObject co = new NetStatX.CheckInObject(crib, checkInCrib, sStatus);
          // The last upload time goes out as the sync date.
          co.LastSyncDate = ATRLiteManager.Global.LastUploadTime;
          co.MachineData = machineData;

          statuses.Add(co);
        }
      }

      return statuses;
    }

    /// <summary>
    /// Prefers the 4.5+ release mapping and falls back to scanning the NDP keys when that gives an
    /// empty string.
    /// </summary>
    private static String GetNetVersionString() {
      String versionNumber = Get45PlusFromRegistry();

      if (string.IsNullOrEmpty(versionNumber)) {
        versionNumber = GetVersionFromRegistry();
      }

      return versionNumber;
    }

    /// <summary>
    /// Opening the remote base key with an empty machine name reads the local machine's registry.
    /// Each NDP subkey that starts with "v" gives its Version value, or if it has none, the Version
    /// values of its own subkeys. The list is sorted as strings and the last entry is returned.
    /// </summary>
    private static string GetVersionFromRegistry() {
      using (RegistryKey ndpKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, "").OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\")) {
        var versionNames = new List<string>();

        foreach (var versionKeyName in ndpKey.GetSubKeyNames()) {
          if (versionKeyName.StartsWith("v")) {
            var versionKey = ndpKey.OpenSubKey(versionKeyName);
            var name = (string)versionKey.GetValue("Version", "");

            if (name != "") {
              versionNames.Add(name);
            }
            else {
              foreach (var subKeyName in versionKey.GetSubKeyNames()) {
                var subKey = versionKey.OpenSubKey(subKeyName);
                name = (string)subKey.GetValue("Version", "");

                if (name != "") {
                  versionNames.Add(name);
                }
              }
            }
          }
        }

        versionNames.Sort();

        return versionNames.Last();
      }
    }

    /// <summary>
    /// Reads the Release value under v4\Full. Returns an empty string when the key or value is
    /// absent.
    /// </summary>
    internal static string Get45PlusFromRegistry() {
      using (RegistryKey ndpKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\")) {
        if (ndpKey != null && ndpKey.GetValue("Release") != null) {
          return CheckFor45PlusVersion((int) ndpKey.GetValue("Release"));
        }

        return string.Empty;
      }
    }

    /// <summary>
    /// Thresholds are tested from the highest down, and the first one the key reaches wins. For
    /// example, 394802 gives "4.6.2", and 394253 falls through to "4.6". Anything below 378389
    /// gives an empty string.
    /// </summary>
    private static string CheckFor45PlusVersion(int releaseKey) {
      if (releaseKey >= 460798) {
        return "4.7 or later";
      }

      if (releaseKey >= 394802) {
        return "4.6.2";
      }

      if (releaseKey >= 394254) {
        return "4.6.1";
      }

      if (releaseKey >= 393295) {
        return "4.6";
      }

      if (releaseKey >= 379893) {
        return "4.5.2";
      }

      if (releaseKey >= 378675) {
        return "4.5.1";
      }

      if (releaseKey >= 378389) {
        return "4.5";
      }

      // This code should never execute. A non-null release key should mean
      // that 4.5 or later is installed.
      return string.Empty;
    }

    /// <summary>
    /// Sends one Black "Shutdown" entry per machine, without a sync date or machine data. Nothing
    /// is sent when there is no client machine or its crib is 0. Check-in errors are ignored.
    /// </summary>
    public static void CallHomeShutdown() {
      if (MachineManager.GlobalManager.ClientMachine == null || MachineManager.GlobalManager.ClientMachine.Crib == 0) { return; }

      int checkInCrib = MachineManager.GlobalManager.ClientMachine.Crib;
      List<NetStatX.CheckInObject> statuses = new List<NetStatX.CheckInObject>();

      foreach (ValviVik.ATR.MachineManagement.IMachine machine in MachineManager.GlobalManager.Machines) {
        int crib = machine.Crib;
        string sStatus = BOLResources.IDS_ATRSTATBLACK;

        sStatus += "Shutdown";

        statuses.Add(new NetStatX.CheckInObject(crib, checkInCrib, sStatus));
      }

      try {
        NetStatX.CheckIn(statuses);
      }
      catch {
        //Check-in failures are ignored
      }
    }

    /// <summary>
    /// Runs three stages in a fixed order: reconcile foreign tags, push tag status changes, then
    /// send pending RFID transactions. Checked-out items are refreshed when the combined count is
    /// above 0.
    /// </summary>
    public static void UploadRfidTransactions(ATRLiteRFID mgr) {
      ATRLiteManager.Global.OnActionMessage(ATRMessage.Reconciling_Foreign_Tags_in_Local_RFID_Table);

      //* Resolve any unhandled states that exist in the foreignTags collection.
      ForeignTagReconciliation(mgr);

      ATRLiteManager.Global.OnActionMessage(ATRMessage.Uploading_Tag_Status_Changes);

      // This is the number of tags queued for sending, not the number saved.
      Int32 nCountUpdates = UploadTagStatusValues(mgr);

      ATRLiteManager.Global.OnActionMessage(ATRMessage.Uploading_Pending_Transactions);

      // false means the server tags' statuses are not changed directly by the transaction upload.
      nCountUpdates += UploadPendingRfidTransactions(false);

      ATRLiteManager.Global.OnActionMessage(string.Empty);

      if (nCountUpdates > 0) {
        ATRLiteRFID.GlobalManager.CheckItemsOut();
      }
    }

    /// <summary>
    /// Sends the state of each cached local tag whose UpdateStatus is not 1, oldest status change
    /// first. Each tag is found on the server by RFIDNo, or by tag text when no number is known. A
    /// tag missing on the server is dropped from the cache and from the local table. The return
    /// value is the number of tags attempted.
    /// </summary>
    private static Int32 UploadTagStatusValues(ATRLiteRFID mgr) {
      var tags = new List<string>(((AutoLoadObjectCache<LocalRFID, string>) ATRLiteRFID.GlobalManager.LocalRFIDCache).GetCacheContents(false).Where(
        r => r.UpdateStatus == null || r.UpdateStatus != 1).OrderBy<LocalRFID, DateTime?>(r => r.LastStatusChange).Select(r => r.RFID));
      int count = 0;

      if (tags != null) {
        count = tags.Count;

        foreach (string tag in tags) {
          CribMaster.Data.RFID remoteTag;
          var localTag = ((ObjectCacheBase<LocalRFID, string>) ATRLiteRFID.GlobalManager.LocalRFIDCache).ReadCache(tag);

          if (localTag != null) { //Should be...

            if (localTag.RFIDNo != null)
            {
              remoteTag = CribMaster.Data.RFID.Get((int)localTag.RFIDNo);
            }
            else
            {
              remoteTag = CribMaster.Data.RFID.GetFirst("RFID={0}", "", localTag.RFID);
            }

            if (remoteTag != null) {
              // The server copy takes the local state when it has no last transaction, or when the
              // local transaction or status change is later. A lifted comparison with a null side
              // is false. For example, local 10:05 against server 10:00 copies the local state.
              if (remoteTag.LastTransaction == null ||
                  localTag.LastTransaction > remoteTag.LastTransaction ||
                  localTag.LastStatusChange > remoteTag.LastTransaction) {
                remoteTag.LastTransaction = localTag.LastTransaction;
                remoteTag.LastEmployee = localTag.LastEmployee;
                remoteTag.LastCrib = localTag.LastCrib;
                remoteTag.Status = localTag.Status;
              }

              // Item and serial patching and the stale marking happen even when the server state
              // was not overwritten.
              PatchRFIDRecord(remoteTag, localTag);
              DBLocalMerger.MarkTransesStaleForRfid(remoteTag);

              try {
                remoteTag = remoteTag.Save();
                // 1 marks a successful upload and 2 a failed one. The cache is written in both
                // cases, and only a status other than 1 is retried.
                localTag.UpdateStatus = 1;
              } catch (Exception ex) {
                localTag.UpdateStatus = 2;
                ATRLiteManager.Logger.Error(string.Format("Error uploading tag status for tag value {0}", localTag.RFID), ex);
              }

              // The cache's returned copy replaces the local reference.
              localTag = ((ObjectCacheBase<LocalRFID, string>)mgr.LocalRFIDCache).WriteCache(localTag.RFID, localTag);
            } else {
              //The tag does not exist on the server, so drop the local copy
              ((ObjectCacheBase<LocalRFID, string>) ATRLiteRFID.GlobalManager.LocalRFIDCache).RemoveKey(localTag.RFID);
              LocalRFID.DeleteAllDirect("RFID = {0}", tag);
            }
          }
        }
      }
      return count;
    }

    /// <summary>
    /// Copies the item number of the tag's bin onto both the server tag and the local tag. For a
    /// serialized bin with exactly one local serial, both get that serial. Otherwise both serials
    /// are cleared. A non-serialized bin leaves the serials alone, and an unknown bin changes
    /// nothing.
    /// </summary>
    private static void PatchRFIDRecord(RFID r, LocalRFID local)
    {
      if (r != null && !string.IsNullOrEmpty(r.CribBin))
      {
        var station = ValviVik.ATR.Data.STATION.Get(r.CribBin);
        
        if (station != null)
        {
          r.ItemNumber = station.Item;
          local.ItemNumber = station.Item;
          
          if(station.Serialized == 1)
          {
            var serializedStations = LocalSerial.GetReadOnlyList("CRIBBIN = {0}", "", station.CribBin);

            if (serializedStations != null && serializedStations.Count == 1)
            {
              r.SerialID = local.SerialID = serializedStations[0].SerialID;
              return;
            }
            r.SerialID = string.Empty;
            local.SerialID = string.Empty;
            }
        }
      }
    }

    /// <summary>
    /// Foreign tags are cached tags assigned to a crib other than this client's. They are fetched
    /// from the server in one list call. If that call fails, the device is marked disconnected and
    /// reconciliation is skipped, but the later RFID stages still run.
    /// </summary>
    private static void ForeignTagReconciliation(ATRLiteRFID mgr) {
      //* Reconcile foreign tags in the cache and the actual locations of those
      //foreign tags on the local table...

      var foreignTags = new List<string>(((AutoLoadObjectCache<LocalRFID, string>) mgr.LocalRFIDCache).GetCacheContents(false).Where(
        r => r.AssignedCrib != ATRLiteManager.Global.ClientCrib).Select(r => r.RFID));

      IList<RFID> rfids = null;

      try {
        rfids = RFID.GetReadOnlyList(foreignTags, "RFID");
      } catch (Exception e) {
        ATRLiteManager.SetDisconnected(e);
        return;
      }

      foreach (string tag in foreignTags) {
        // The server row is matched to the cached tag text without regard to case.
        RFID returnedTag = rfids.Where(r => string.Equals(r.RFIDMember, tag, StringComparison.CurrentCultureIgnoreCase)).FirstOrDefault();

        LocalRFID localTag = ((ObjectCacheBase<LocalRFID, string>) mgr.LocalRFIDCache).ReadCache(tag);

        if (localTag != null) {
          // A tag unknown to the server is created there with its last crib and employee, and its
          // new RFIDNo is copied back. This Save is not inside a try.
          if (returnedTag == null) {
            //There is no record in RFID - insert one...
            returnedTag = RFID.Create();
            returnedTag.LastCrib = localTag.LastCrib;
            returnedTag.LastEmployee = localTag.LastEmployee;
            returnedTag.RFIDMember = localTag.RFID;

            returnedTag = returnedTag.Save();
             
            //Patch up the local tag with the RFIDNO
            localTag.RFIDNo = returnedTag.RFIDNo;
          } else {
            // A known tag takes the server's number, bin, item, employee, lot and serial.
            localTag.RFIDNo = returnedTag.RFIDNo;
            localTag.CribBin = returnedTag.CribBin;
            localTag.ItemNumber = returnedTag.ItemNumber;
            localTag.EmployeeID = returnedTag.EmployeeID;
            localTag.LotNo = returnedTag.LotNo;
            localTag.SerialID = returnedTag.SerialID;
            localTag.LotNo = returnedTag.LotNo;
          }

          try {
            ((ObjectCacheBase<LocalRFID, string>) mgr.LocalRFIDCache).WriteCache(localTag.RFID, localTag);
          }
          catch (Csla.DataPortalException) {
            //Tag loaded after it's been moved to a local crib, the merger will catch it later
          }
        }
      }
    }

    ///<summary>
    ///Gets the pending transactions that carry an RFID tag
    ///</summary>
    private static WORMapperEditableRootList<ValviVik.ATR.Data.AtrLiteTrans> GetOpenRfidTranses() {
      // An editable root list is used so that each row can be saved on its own with SaveItem at
      // the end of the upload.
      return AtrLiteTrans.GetEditableRootList("(UpdateStatus IS NULL OR UpdateStatus<>{0}) AND (RFIDNO IS NOT NULL OR OTHERRFIDNO IS NOT NULL)",
        "TransTime", (byte)UpdateStatus.Updated);
    }

    /// <summary>
    /// Sends pending RFID transactions in batches, one RFIDTransactionSet each, and stops early
    /// once the manager reports it is disconnected. Rows can be dropped by the report-mine filter,
    /// batch-logged when they fail validation, or sent. Every row is saved separately at the end.
    /// The return value is the total number of entries in the sets that saved, and 0 is returned
    /// with no event when nothing is pending.
    /// </summary>
    public static Int32 UploadPendingRfidTransactions(bool changeTagStatuses) {
      List<string> checkForDuplicateExpendsables = null;

      // The duplicate list exists only when expendables are unassigned on issue. It lives for this
      // one call.
      if (Settings.Default.RFIDUnassignExpendableOnISSUE) {
        checkForDuplicateExpendsables = new List<string>();
      }

      var transactions = GetOpenRfidTranses();

      Int32 realCount = 0;

      if (transactions.Count == 0) {
        return 0; //Don't bother checking in with the server...
      }

      int prepareCount = transactions.Count;
      string deviceId = GetDeviceId();
      bool reportMine = Settings.Default.RFIDReportMyTagsOnly;
      // Parses MyCribs into crib numbers for the report-mine crib check below. A non-numeric entry
      // throws.
      List<int> thisSide = new List<int>(Settings.Default.MyCribs.Cast<string>()
        .Select(m => Int32.Parse(m))); //This allows for the items to be marked CUSTODIAL when assigned to
      //a different crib then they came from, i.e. Accountables...

      string prepareItemsForUpload = ATRMessage.Preparing_0_pending_transactions_for_upload;
      ATRLiteManager.Logger.Info("Transactions fetched...creating an RFIDTransactionSet");

      int issues = 0;
      Int32 batchLogId = 0;

      foreach (IEnumerable<AtrLiteTrans> transBatch in GetTransesInBatches(transactions)) {
        if (!ATRLiteManager.Connected) {
          break;
        }

        var rfidTransSet = RFIDTransactionSet.Create();

        rfidTransSet.DeviceID = GetDeviceId();

        foreach (AtrLiteTrans trans in transBatch) {
          if (!ATRLiteManager.Connected) {
            break;
          }

          try {
            // A row whose tag number cannot be found is marked failed and skipped.
            if (!trans.TryToFindRFIDNo()) {
              trans.UpdateStatus = (byte)UpdateStatus.UpdateFailed;
              continue;
            }

            // In report-mine mode, tags that are not this side's are dropped and their
            // transactions deleted.
            if (reportMine) {
              bool reportTag = true;
              bool isCribBinTag = false;
              bool isItemTag = false;
              CribMaster.Data.VRFIDSTATUS tagStatus = null;

              try {
                tagStatus = trans.RfidStatusRecord;

                if (tagStatus != null) {
                  // A bin tag has a CRIBBIN. An item tag has no bin and no serial but does have an
                  // item number. A serial tag is neither.
                  isCribBinTag = !string.IsNullOrEmpty(tagStatus.CRIBBIN);
                  isItemTag = !isCribBinTag && string.IsNullOrEmpty(tagStatus.SERIALID) &&
                              !string.IsNullOrEmpty(tagStatus.ITEMNUMBER);
                }
              } catch (Exception ex) {
                ATRLiteManager.SetDisconnected(ex);
                // The error is rethrown to the per-transaction catch, which logs it and moves on.
                throw;
              }

              if (tagStatus == null) {
                reportTag = false;
              } else {
                // Tags on expendable items (ItemType 0, checked locally first and then on the
                // server) are reported only once per call. A second transaction for the same tag
                // in this call is dropped and deleted.
                if (checkForDuplicateExpendsables != null) {
                  string expendableTag = string.Empty;

                  if (isCribBinTag) {
                    var localStation = ValviVik.ATR.Data.STATION.Get(tagStatus.CRIBBIN);

                    if (localStation != null) {
                      if (localStation.ItemType.GetValueOrDefault(0) == 0) {
                        expendableTag = tagStatus.RFID;
                      }
                    } else {
                      var serverStation = CribMaster.Data.STATION.Get(tagStatus.CRIBBIN);

                      if (serverStation != null && serverStation.ItemType.GetValueOrDefault(0) == 0) {
                        expendableTag = tagStatus.RFID;
                      }
                    }
                  } else if (isItemTag) {
                    var localItem = Inventry.Get(tagStatus.ITEMNUMBER);

                    if (localItem != null) {
                      if (localItem.ItemType.GetValueOrDefault(0) == 0) {
                        expendableTag = tagStatus.RFID;
                      }
                    } else {
                      var serverItem = CribMaster.Data.INVENTRY.Get(tagStatus.ITEMNUMBER);

                      if (serverItem.IsItemType(CribMaster.Data.ItemTypes.Expendable)) {
                        expendableTag = tagStatus.RFID;
                      }
                    }
                  }

                  if (!string.IsNullOrEmpty(expendableTag)) {
                    if (checkForDuplicateExpendsables.Contains(expendableTag)) {
                      reportTag = false;
                    } else {
                      checkForDuplicateExpendsables.Add(expendableTag);
                    }
                  }
                }

                if (reportTag && !isItemTag) {
                  // For non-item tags, the current crib is used, then the home crib, then 0. The
                  // tag is kept if that crib is one of MyCribs, or failing that if its home crib
                  // is. For example, with MyCribs {1,2}, CRIB 5 and HOMECRIB 1 is kept, while CRIB
                  // 5 and HOMECRIB 7 is dropped.
                  int tagCrib = tagStatus.CRIB ?? (tagStatus.HOMECRIB ?? 0);

                  if (tagCrib == 0 || !thisSide.Contains(tagCrib)) {
                    if (!thisSide.Contains(tagStatus.HOMECRIB ?? 0)) {
                      reportTag = false;
                    }
                  }
                }
              }

              if (!reportTag) {
                trans.UpdateStatus = (byte)UpdateStatus.UpdateFailed;
                // Delete only marks the row here. The SaveItem loop at the end commits it.
                trans.Delete();
                continue;
              }
            }

            var atrRFIDTrans = RFIDTransaction.Create();

            // RFID transactions are always booked to the client crib.
            atrRFIDTrans.Crib = ATRLiteManager.Global.ClientCrib;

            string employeeId = string.IsNullOrEmpty(trans.EmployeeID) ? ATRLiteManager.DefaultEmployee : trans.EmployeeID;

            atrRFIDTrans.EmployeeID = employeeId;

            atrRFIDTrans.User1 = trans.User1;
            atrRFIDTrans.User2 = trans.User2;
            atrRFIDTrans.User3 = trans.User3;
            atrRFIDTrans.User4 = trans.User4;
            atrRFIDTrans.User5 = trans.User5;
            atrRFIDTrans.User6 = trans.User6;

            atrRFIDTrans.RFIDNo = (int)trans.RFIDNo;
            // A missing TransTime falls back to the current local time.
            atrRFIDTrans.TransDate = trans.TransTime ?? LocalDateTimeHelper.CurrentTime;
            atrRFIDTrans.TransType = (RFIDTransType)(int)trans.Mode;
            atrRFIDTrans.DeviceID = deviceId;
            atrRFIDTrans.DeviceSequenceNo = trans.Id;
            atrRFIDTrans.IsStale = trans.Stale == 1;
            atrRFIDTrans.WoNo = trans.WONo;
            atrRFIDTrans.TransReasonCode = trans.TransReasonCode;

            if (atrRFIDTrans.IsSavable) {
              // Marks the row with the literal status 1 when it is added to the set. The results
              // below may later replace that status.
              trans.UpdateStatus = 1;
              rfidTransSet.TransactionList.Add(atrRFIDTrans);

              // When asked, the server tag's last transaction and status are updated at once:
              // status 2 for an Issue, 1 otherwise.
              if (changeTagStatuses) {
                var localTag = CribMaster.Data.RFID.Get((int)trans.RFIDNo);

                if (localTag != null) {
                  localTag.LastTransaction = trans.TransTime;
                  localTag.Status = (short)(trans.Mode == (byte)RFIDTransType.Issue ? 2 : 1);
                  localTag = localTag.Save();
                }
              }
            }
            else {
              // A row that fails validation is marked Updated and written to the batch log instead
              // of the set. If that throws, the mark becomes UpdateFailed.
              try {
                trans.UpdateStatus = (byte)UpdateStatus.Updated;

                atrRFIDTrans = atrRFIDTrans.WriteToBatchLog();
              }
              catch {
                var rules = atrRFIDTrans.BrokenRulesCollection.Where(o => o.Property.Equals("RFIDNo", StringComparison.CurrentCultureIgnoreCase)
                  || o.Property.StartsWith("RFIDNo", StringComparison.CurrentCultureIgnoreCase));

                // A broken rule on RFIDNo means the tag is unassigned or missing, so the local row
                // is deleted rather than retried.
                if (rules != null && rules.Count() > 0) {
                  //No tag, no biggy - delete the record...
                  ATRLiteManager.Logger.Warn("Deleting a locally stored transaction because the RFID tag associated with the transaction is unassigned or does not exist in the database");
                  trans.UpdateStatus = (byte)UpdateStatus.UpdateFailed;
                  trans.Delete();
                }
                else {
                  trans.UpdateStatus = (byte)UpdateStatus.UpdateFailed;
                  ATRLiteManager.Logger.Error(string.Format("Transaction upload failed: RFIDNo: {0}, CribBin: {2}, SerialId: {3}, Error: {1}",
                                                      atrRFIDTrans.RFIDNo, atrRFIDTrans.BrokenRulesCollection.ToString(), trans.CribBin, trans.SerialID));
                }
              }
            }
          }
          catch (Exception ex) {
            ATRLiteManager.Logger.Error("Unable to process transaction", ex);
          }

          ATRLiteManager.Global.OnActionMessage(string.Format(prepareItemsForUpload, prepareCount--));
        }

        bool updated = false;

        if (rfidTransSet.TransactionList.Count > 0) {
          ATRLiteManager.Logger.Info("Transaction set created, attempting to save");
          // Shows how many rows have been processed so far. For example, 50 pending with 30 left
          // to prepare shows 20.
          ATRLiteManager.Global.OnActionMessage(string.Format(ATRMessage.Uploading_transaction_set_0_total_transactions,
            transactions.Count - prepareCount));

          if (MachineManager.GlobalManager.HavePort()) {
            // With a port, the server is told to assume bin quantities.
            rfidTransSet.BinQuantityOption = CribMaster.BOL.ATR.BinQuantityOption.Assume;
          }

          try {
            rfidTransSet = rfidTransSet.Save();
            batchLogId = rfidTransSet.TransactionBatchId ?? 0;

            realCount += rfidTransSet.TransactionList.Count;

            updated = true;
          }
          catch (Exception ex) {
            ATRLiteManager.Logger.Error(string.Format("Unable to save Transaction Set...: {0}\r\n{1}", ex.Message, ex.StackTrace), ex);
            updated = false;
          }
        }

        //Update any skipped items in either case
        if (updated || rfidTransSet.TransactionList.Count == 0) {
          foreach (CribMaster.BOL.ATR.RFIDTransaction serverTrans in rfidTransSet.TransactionList) {
            var itemTrans = transBatch.SingleOrDefault(o => o.Id == serverTrans.DeviceSequenceNo);

            if (itemTrans != null) {
              // Accepted means a nonzero TransNumber or a nonzero BatchLogNo, the same test as on
              // the non-RFID path.
              if ((serverTrans.TransNumber != null && serverTrans.TransNumber != 0) ||
                (serverTrans.BatchLogNo != null && serverTrans.BatchLogNo != 0)) {
                itemTrans.UpdateStatus = (byte)UpdateStatus.Updated;

                if (!string.IsNullOrEmpty(itemTrans.Message)) {
                  CreateTransDetail(serverTrans.TransNumber.GetValueOrDefault(0), itemTrans);
                }

                // After an accepted Issue, when the setting is on, the tag is unassigned if its
                // item is expendable (ItemType 0). The item comes from the transaction, or from
                // the tag when the transaction has none.
                if ((itemTrans.RFIDNo ?? 0) != 0 &&
                  serverTrans.TransType == RFIDTransType.Issue &&
                  Settings.Default.RFIDUnassignExpendableOnISSUE) {
                  //* Ship out expendable item
                  CribMaster.Data.RFID fetchRfidTag = CribMaster.Data.RFID.Get(itemTrans.RFIDNo);
                  string itemNumber = itemTrans.Item;

                  if (string.IsNullOrEmpty(itemNumber)) {
                    itemNumber = fetchRfidTag.GetEffectiveItemNumber();
                  }

                  if (!string.IsNullOrEmpty(itemNumber) && Inventry.GetField<byte>("ItemType", itemNumber) == 0) {
                    ATRLiteRFID.GlobalManager.UnassignRfidTag(fetchRfidTag);
                  }
                }

                if (serverTrans.TransType == RFIDTransType.Issue) {
                  issues++;
                }
              }
              else {
                ATRLiteManager.Logger.Error(string.Format("Transaction upload failed: Transaction: {0} : Error: {1}", serverTrans, serverTrans.ErrorMessage));
                itemTrans.UpdateStatus = (byte)UpdateStatus.UpdateFailed;
              }
            }
          }
        }
        else {
          //Bug #26972:  The transaction set failed, so don't save the changes to the
          //items, so they all get reloaded
          foreach (AtrLiteTrans trans in transBatch) {
            trans.UpdateStatus = (byte)UpdateStatus.UpdateFailed;
          }
        }
      }

      // Each row is saved on its own, so one failing row is logged without blocking the rest.
      for (int i = 0; i < transactions.Count; i++) {
        try {
          transactions.SaveItem(i);
        }
        catch (Exception ex) {
          ATRLiteManager.Logger.Error("Error saving ATRLITETRANS", ex);
        }
      }

      if (UploadPendingTransactionsComplete != null) {
        // The third argument is true only when no port is present.
        UploadPendingTransactionsComplete(issues, batchLogId, !MachineManager.GlobalManager.HavePort());
      }

      return realCount; //Since we are returning the item that counts the real transactions...
    }

    /// <summary>
    /// Builds an emailed receipt for a kiosk card sale. The batch's receipt address is used, or the
    /// default address when it is empty. Nothing happens without a card batch row, an address or
    /// the card user. The receipt carries the card name, the last four card digits, card type,
    /// three tax types and rates, total, auth reference, and the transaction time (or now) along
    /// with the current time.
    /// </summary>
    public static void CreateTransReceipt(CribMaster.BOL.ATR.ATRTransaction transaction,
      ValviVik.ATR.Data.AtrLiteTrans localTrans, CCBatchTrans ccTrans) {
      if (ccTrans != null) {
        if (!string.IsNullOrEmpty(ccTrans.ReceiptEmailAddress) ||
          !string.IsNullOrEmpty(Settings.Default.DefaultEmailAddress)) {
          var emailAddress = string.IsNullOrEmpty(ccTrans.ReceiptEmailAddress)
                               ? Settings.Default.DefaultEmailAddress
                               : ccTrans.ReceiptEmailAddress;
          var ccUser = CCUser.Get(ccTrans.CCUserNo);
          if (ccUser != null) {
            // All three rates start at 0. TryParse uses the current culture and leaves a rate at 0
            // when its setting is not a valid number.
            double taxRate1, taxRate2, taxRate3 = 0;

            taxRate1 = taxRate2 = taxRate3;

            if (!string.IsNullOrEmpty(Settings.Default.TaxRate1))
              double.TryParse(Settings.Default.TaxRate1, out taxRate1);
            if (!string.IsNullOrEmpty(Settings.Default.TaxRate2))
              double.TryParse(Settings.Default.TaxRate2, out taxRate2);
            if (!string.IsNullOrEmpty(Settings.Default.TaxRate3))
              double.TryParse(Settings.Default.TaxRate3, out taxRate3);

            string lastFourDigits = string.Empty;
            string cardType = string.Empty;
            // Only the last four characters of the card number are passed on.
            if (!string.IsNullOrEmpty(ccUser.CCNumber))
              lastFourDigits = ccUser.CCNumber.Substring(ccUser.CCNumber.Length - 4);

            cardType = ccUser.CCCardType;

            transaction.CreateReceipt(ccUser.CCName,
                                      emailAddress,
                                      localTrans.TransTime.GetValueOrDefault(LocalDateTimeHelper.CurrentTime),
                                      LocalDateTimeHelper.CurrentTime,
                                      lastFourDigits,
                                      cardType,
                                      Settings.Default.Tax1Type,
                                      Settings.Default.Tax2Type,
                                      Settings.Default.Tax3Type,
                                      (decimal)taxRate1,
                                      (decimal)taxRate2,
                                      (decimal)taxRate3,
                                      ccTrans.TotalPrice,
                                      localTrans.AuthReferenceCode,
                                      true);
          }
        }
      }
    }

    /// <summary>
    /// Writes a TRANSDETAIL for an accepted transaction that has a server number. TransNo 0, as for
    /// a row that was only batch-logged, writes nothing. The comment is the transaction message
    /// plus, when a card user exists, its name, masked number and "Exp: M/YYYY" separated by
    /// spaces. Any failure marks the device disconnected.
    /// </summary>
    public static void CreateTransDetail(int transNo, AtrLiteTrans trans) {
      if (transNo == 0) {
        return;
      }

      try {
        var detail = TRANSDETAIL.Create();
        detail.TransNo = transNo;
        detail.TransDetailEmployeeID = trans.EmployeeID;
        detail.TransDetailDate = trans.TransTime;

        var transDetailText = new StringBuilder(trans.Message);

        if (trans.CCUserNo != null) {
          var ccUser = CCUser.Get(trans.CCUserNo);

          if (ccUser != null) {
            // A space separates the message from the card details only when there is a message.
            if (transDetailText.Length > 0) {
              transDetailText = transDetailText.Append(" ");
            }

            transDetailText = transDetailText.Append(string.Join(" ", new[] {
              ccUser.CCName,
              MaskCardNumber(ccUser.CCNumber),
              string.Format("Exp: {0}/{1}", ccUser.CCExp.Value.Month, ccUser.CCExp.Value.Year)
            }));
          }
        }

        detail.TransComment = transDetailText.ToString();
        detail.ConfirmationNumber = trans.ConfirmationNumber;

        detail.Save();
      }
      catch (Exception ex) {
        ATRLiteManager.SetDisconnected(ex);
      }
    }

    /// <summary>
    /// An empty or null number gives an empty string, and four or fewer characters become all
    /// stars. For example, "123" gives "***", and a 16-digit number gives 12 stars followed by its
    /// last four digits.
    /// </summary>
    private static string MaskCardNumber(string cardNumber) {
      if (string.IsNullOrEmpty(cardNumber)) {
        return string.Empty;
      }

      if (cardNumber.Length <= 4) {
        return new string('*', cardNumber.Length);
      }

      return new string('*', cardNumber.Length - 4) + cardNumber.Substring(cardNumber.Length - 4);
    }

    /// <summary>
    /// Deletes every local transaction already confirmed as Updated, on both RFID and non-RFID
    /// rows, directly in the database.
    /// </summary>
    public static void DeleteUploadedTransactions() {
      AtrLiteTrans.DeleteAllDirect("UpdateStatus={0}", (byte)UpdateStatus.Updated);
    }

    /// <summary>
    /// Splits the transactions into pages whose size comes from the BatchUpload setting, through
    /// Utilities.Paged.
    /// </summary>
    private static IEnumerable<IEnumerable<AtrLiteTrans>> GetTransesInBatches(IEnumerable<AtrLiteTrans> transes) {
      var batchCount = Settings.Default.BatchUpload;

      return Utilities.Paged(transes, batchCount);
    }

    /// <summary>
    /// Pages login history with the same BatchUpload size as the transactions.
    /// </summary>
    private static IEnumerable<IEnumerable<LoginHistory>> GetLoginHistoryInBatches(IEnumerable<LoginHistory> logins) {
      var batchCount = Settings.Default.BatchUpload;

      return Utilities.Paged(logins, batchCount);
    }
  }
}
