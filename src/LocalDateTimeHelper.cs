using System;

namespace ValviVik.ATR.BOL
{
    /// <summary>
    /// Used to support seeing the Device(s) in terms of the Server's time, when using a remote database.
    /// </summary>
    public static class LocalDateTimeHelper
    {
        static LocalDateTimeHelper()
        {
            // Zero offset until set, so CurrentTime equals local time.
            Offset = TimeSpan.Zero;
        }

        public static DateTime CurrentTime
        {
            get
            {
                return DateTime.Now.Subtract(Offset);
            }
            set
            {
                // Local 10:05 with server 10:00 gives an offset of 5 minutes.
                Offset = DateTime.Now.Subtract(value);
                
            }
        }

        static TimeSpan Offset { get; set; }

    }
}
