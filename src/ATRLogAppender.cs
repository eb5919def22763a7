using System;
using log4net.Appender;
using log4net.Core;

namespace ValviVik.ATR.BOL
{
	public class ATRLogAppender : AppenderSkeleton
	{
        private static Action<string> gg;
        protected override void Append(LoggingEvent loggingEvent)
		{
            if (gg != null)
            {
                gg(RenderLoggingEvent(loggingEvent));
            }
        }

        public static event Action<string> LogEvent
        {
             add
             {
                 Action<string> g;
                 Action<string> gg_stack;
                 do
                 {
                     gg_stack = gg;
                     g = ((Action<string>)System.Delegate.Combine(gg_stack, value));
                 }
                 while (System.Threading.Interlocked.CompareExchange(ref gg, g, gg_stack) != gg_stack);
             }

            remove
            {
                Action<string> g;
                Action<string> g_stack;

                do
                {
                    g_stack = gg;
                    g = ((Action<string>)System.Delegate.Remove(g_stack, value));
                }
                while (System.Threading.Interlocked.CompareExchange(ref gg, g, g_stack) != g_stack);
            }
        }
    }
}
