using System;
using System.ComponentModel.DataAnnotations;
using Csla.WORMapper;
using CM = ValviVik.CribMaster.Data;

namespace ValviVik.ATR.Data
{
    /// <summary>An event logged at the kiosk (local table EVENTLOG), queued until the uploader sends it.</summary>
    public class EventLog : WORMapperBusinessBase<EventLog>
    {
        [Key]
        public int EventLogNo { get; set; }
        public DateTime? EventLogDate { get; set; }
        public string EventLogMessage { get; set; }
        public int? EventLogType { get; set; }
        public string EventLogAction { get; set; }
        public string EventLogKey { get; set; }
        public string EventLogUserID { get; set; }

        /// <summary>A new event with the formatted message; the caller sets the user and saves it.</summary>
        public static EventLog Create(DateTime when, string msgFormat, CM.EventLogTypes logType, string action, string key, params object[] msgParams)
        {
            EventLog log = Create();
            log.EventLogDate = when;
            log.EventLogMessage = msgParams == null || msgParams.Length == 0 ? msgFormat : string.Format(msgFormat, msgParams);
            log.EventLogType = (int)logType;
            log.EventLogAction = action;
            log.EventLogKey = key;
            return log;
        }
    }

    /// <summary>A login at the kiosk (local table LOGINHISTORY), queued until the uploader sends it.</summary>
    public class LoginHistory : WORMapperBusinessBase<LoginHistory>
    {
        [Key]
        public int Id { get; set; }
        public string EmployeeID { get; set; }
        public DateTime? LoginDate { get; set; }
        public byte? UpdateStatus { get; set; }
    }

    /// <summary>The card payment of a kiosk transaction (local table CCBATCHTRANS), linked by ATRLiteTransID.</summary>
    public class CCBatchTrans : WORMapperBusinessBase<CCBatchTrans>
    {
        [Key]
        public int Id { get; set; }
        public int? ATRLiteTransID { get; set; }
        public int? CCUserNo { get; set; }
        public string ReceiptEmailAddress { get; set; }
        public decimal? TotalPrice { get; set; }
    }

    /// <summary>A card holder who paid at the kiosk (local table CCUSER).</summary>
    public class CCUser : WORMapperBusinessBase<CCUser>
    {
        [Key]
        public int CCUserNo { get; set; }
        public string CCName { get; set; }
        public string CCNumber { get; set; }
        public string CCCardType { get; set; }
        public DateTime? CCExp { get; set; }
    }
}
