/*
 * Checks that a line logged through log4net reaches the static ATRLogAppender.LogEvent, formatted
 * by the appender's own layout. A separate repository named logview keeps the default log4net
 * setup untouched. The handler is removed in finally because a static event would otherwise keep
 * it for later tests.
 */
using System.Collections.Generic;
using log4net;
using log4net.Config;
using log4net.Layout;
using ValviVik.ATR.BOL;
using Xunit;

namespace ValviVik.ATR.BOL.Tests
{
    public class LogViewTests
    {
        [Fact]
        public void LogLineReachesTheLiveLogView()
        {
            var appender = new ATRLogAppender { Layout = new PatternLayout("%level %message") };
            appender.ActivateOptions();
            BasicConfigurator.Configure(LogManager.CreateRepository("logview"), appender);
            var seen = new List<string>();
            System.Action<string> view = seen.Add;
            ATRLogAppender.LogEvent += view;
            try
            {
                LogManager.GetLogger("logview", "Kiosk").Warn("door open");
            }
            finally
            {
                ATRLogAppender.LogEvent -= view;
            }
            Assert.Equal(new[] { "WARN door open" }, seen);
        }
    }
}
