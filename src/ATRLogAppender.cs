/*
 * Renders each log4net event to text and passes it to the handlers subscribed to the static
 * LogEvent. When nothing is subscribed, events are dropped. Because the handler field is static,
 * every appender instance feeds the same subscribers.
 */
using System;
using log4net.Appender;
using log4net.Core;

namespace ValviVik.ATR.BOL
{
	public class ATRLogAppender : AppenderSkeleton
	{
        private static Action<string> _logEvent;
        protected override void Append(LoggingEvent loggingEvent)
		{
            if (_logEvent != null)
            {
                _logEvent(RenderLoggingEvent(loggingEvent));
            }
        }

        public static event Action<string> LogEvent
        {
             add
             {
                 Action<string> updated;
                 Action<string> original;
                 do
                 {
                     // Lock-free subscribe: the combined delegate replaces the field only if no
                     // other thread changed it since it was read here, otherwise the loop retries.
                     original = _logEvent;
                     updated = ((Action<string>)System.Delegate.Combine(original, value));
                 }
                 while (System.Threading.Interlocked.CompareExchange(ref _logEvent, updated, original) != original);
             }

            remove
            {
                Action<string> updated;
                Action<string> original;

                do
                {
                    original = _logEvent;
                    // Removing the last handler leaves the field null, so Append stops forwarding.
                    updated = ((Action<string>)System.Delegate.Remove(original, value));
                }
                while (System.Threading.Interlocked.CompareExchange(ref _logEvent, updated, original) != original);
            }
        }
    }
}
