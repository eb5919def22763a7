using System;

namespace ValviVik.ATR.Data
{
    /// <summary>
    /// The data layer's diagnostics: raised as an event that the business layer writes to its log.
    /// </summary>
    public class Logger
    {
        public class LogEvent : EventArgs
        {
            public string Message { get; set; }
        }

        public static event EventHandler<LogEvent> LogMessage;

        internal static void Log(string message)
        {
            EventHandler<LogEvent> handler = LogMessage;
            if (handler != null)
            {
                handler(null, new LogEvent { Message = message });
            }
        }
    }
}
