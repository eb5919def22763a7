/*
 * Writes event log entries either straight to the server or to the local store, and records
 * stockouts. Log saves to the server only while connected and with batch upload off. Otherwise, or
 * after a non-SQL failure when LetTriggerCheckAccess is off, DisconnectedLog stores a local entry
 * stamped with the local time. LogStockout fills a configured template, passes the result to Log,
 * and optionally adds a record to the server events table.
 */
using System;
using ValviVik.CribMaster.Data;
using ValviVik.CribMaster.Util;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace ValviVik.ATR.BOL
{
    public static class EventLogger
    {
        /// <summary>
        /// Log a message to the local or remote event log
        /// </summary>
        /// <param name="msgFormat">Message format</param>
        /// <param name="logType">EventLogType</param>
        /// <param name="action">Action</param>
        /// <param name="key">Key</param>
        /// <param name="msgFormatParams">Array of parameters</param>
        /// <returns>True if successful, otherwise False</returns>
        public static bool Log(string msgFormat, EventLogTypes logType, string action, string key, params object[] msgFormatParams)
        {
            string errorMessage;
            // Discards the error text and returns only whether an entry was written.
            return Log(out errorMessage, msgFormat, logType, action, key, msgFormatParams);
        }

        /// <summary>
        /// Log a message to the local or remote event log
        /// </summary>
        /// <param name="errorMsg">Status string</param>
        /// <param name="msgFormat">Message format</param>
        /// <param name="logType">EventLogType</param>
        /// <param name="action">Action</param>
        /// <param name="key">Key</param>
        /// <param name="msgFormatParams">Array of parameters</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Log(out string errorMsg, string msgFormat, EventLogTypes logType, string action, string key, params object[] msgFormatParams)
        {
            errorMsg = string.Empty;
            bool logged = false;

            if (ATRLiteManager.Connected && !Properties.Settings.Default.BatchEventLogUpload)
            {
                try
                {
                    ValviVik.CribMaster.Data.EventLog ev;

                    ev = ValviVik.CribMaster.Data.EventLog.Create(msgFormat, logType, action, key, msgFormatParams);
                    // The entry is attributed to the current employee or to the manager's default.
                    ev.EventLogUserID = ATRLiteManager.Global.CurrentEmployeeOrDefault;
                    ev = ev.Save();
                    logged = true;
                }
                catch (Exception ex)
                {
                    // Only the innermost exception decides the path and supplies errorMsg.
                    Exception inner = ExceptionHelper.GetInnermostException(ex); // update: we ignore exceptions up the chain
                    errorMsg = ExceptionHelper.GetInnermostMessage(ex);

                    // A SQL error leaves the connection marked as up and the entry unwritten, so
                    // logged stays false; any other error marks the session disconnected.
                    if (!(inner is SqlException))
                    {
                        ATRLiteManager.SetDisconnected(ex);

                        if (!Properties.Settings.Default.LetTriggerCheckAccess)
                            logged = ValviVik.ATR.BOL.EventLogger.DisconnectedLog(msgFormat, logType, action, key, msgFormatParams);
                    }
                }
            }
            else
            {
                // In disconnected or batch-upload mode the entry is written locally.
                logged = ValviVik.ATR.BOL.EventLogger.DisconnectedLog(msgFormat, logType, action, key, msgFormatParams);
            }

            return logged;
        }

        private static bool DisconnectedLog(string msgFormat, EventLogTypes logType, string action, string key, object[] msgFormatParams)
        {
            Data.EventLog ev;

            // Passes the local current time explicitly. Returns true whenever Save returns, and an
            // exception from Save reaches the caller.
            ev = Data.EventLog.Create(LocalDateTimeHelper.CurrentTime, msgFormat, logType, action, key, msgFormatParams);
            ev.EventLogUserID = ATRLiteManager.Global.CurrentEmployeeOrDefault;
            ev = ev.Save();

            return true;
        }

        public static void LogStockout(object itemOrBin)
        {
            string partNumber; 
            string crib;
            string description;

            // Only Inventry and STATION inputs are logged; anything else returns without writing.
            if (itemOrBin is ValviVik.ATR.Data.Inventry)
            {
                // An Inventry has no crib bin, so crib stays empty and the client crib is used
                // below.
                var inventry = itemOrBin as ValviVik.ATR.Data.Inventry;

                partNumber = inventry.ItemNumber;
                crib = string.Empty;

                description = inventry.Description1;
            }
            else if (itemOrBin is ValviVik.ATR.Data.STATION)
            {
                var station = itemOrBin as ValviVik.ATR.Data.STATION;

                partNumber = station.Item;
                crib = station.CribBin;
                description = station.Description1;
            }
            else
            {
                return;
            }

            // If there is no crib number defined, use the current client crib
            int cribNumber = string.IsNullOrEmpty(crib) ? ATRLiteManager.Global.ClientCrib : MachineManagement.Utilities.CribOf(crib);

            if (!string.IsNullOrEmpty(Properties.Settings.Default.StoreStockoutsInEventLog))
            {
                // The template is upper-cased before substitution, so placeholders match in any
                // case. Its literal text is logged in capitals while the substituted values keep
                // their case: "Out: <itemnumber>" becomes "OUT: " followed by the item number.
                string data = Properties.Settings.Default.StoreStockoutsInEventLog.ToUpper();
                data = data.Replace("<ITEMNUMBER>", partNumber).
                            Replace("<EMPLOYEEID>", ATRLiteManager.Global.CurrentEmployee).
                            Replace("<DESCRIPTION1>", description).
                            Replace("<CRIBBIN>", crib).
                            Replace("<USER1>", ATRLiteManager.Global.CurrentUser1).
                            Replace("<USER2>", ATRLiteManager.Global.CurrentUser2).
                            Replace("<USER3>", ATRLiteManager.Global.CurrentUser3).
                            Replace("<USER4>", ATRLiteManager.Global.CurrentUser4).
                            Replace("<USER5>", ATRLiteManager.Global.CurrentUser5).
                            Replace("<USER6>", ATRLiteManager.Global.CurrentUser6);

                // The crib number becomes the key of the entry.
                Log(data, EventLogTypes.ItemManagement, "STOCKOUT", cribNumber.ToString());
            }

            // Store stockouts in events table
            if (Properties.Settings.Default.RecordStockouts && ATRLiteManager.Connected)
            {
                // This record is written only while connected; a failure marks the session
                // disconnected and is not retried.
                try
                {
                    CribMaster.Data.Events ev = CribMaster.Data.Events.Create();

                    ev.EventType = 1;
                    ev.EventDate = DateTimeHelper.Now;
                    ev.CribBin = crib;
                    ev.ItemNumber = partNumber;
                    // The description is prefixed with the out-of-stock resource text, and
                    // BonusKey holds the same crib number used as the event log key.
                    ev.Description = CribMaster.BOL.Properties.Resources.IDS_OUTOFSTOCK + description;
                    ev.BonusKey = cribNumber.ToString();

                    ev = ev.Save();
                }
                catch (Exception ex)
                {
                    ATRLiteManager.SetDisconnected(ex);
                }
            }
        }
    }
}
