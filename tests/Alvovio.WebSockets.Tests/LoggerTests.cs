/*
 * Checks Logger through a sink that records each entry as "type|source|message": which severities
 * and debug levels it reports, which entries it writes or drops, what an exception report holds,
 * and that the library's own messages reach the logger installed by TestHost.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace Alvovio.WebSockets.Tests
{
    public class LoggerTests
    {
        private readonly List<string> _lines = new List<string>();

        /// <summary>
        /// Severities and level are fixed for each logger by the two delegates, and the last
        /// argument is the source used when a call passes none, as the expected lines show.
        /// </summary>
        private Logger Create(LogType severities, int level) =>
            new Logger((type, message, source) => _lines.Add(type + "|" + source + "|" + message), () => severities, () => level, "default-source");

        [Fact]
        public void LogsWithTheDefaultSourceAndFiltersExceptionsBySeverity()
        {
            var logger = Create(LogType.Info | LogType.Error, 0);
            logger.LogInfo("started");
            // Warning is not among the severities, yet this entry is still expected. The Debug
            // exception on the next line is expected to be dropped.
            logger.LogWarning("slow", "pool");
            logger.LogException("dropped", new Exception("x"), null, LogType.Debug);
            Assert.Equal(new[] { "Info|default-source|started", "Warning|pool|slow" }, _lines);
            Assert.True(logger.IsInfo && logger.IsError);
            Assert.False(logger.IsDebug || logger.IsTrace || logger.IsWarning);
        }

        [Fact]
        public void DebugSeverityNeedsDebugAndALevelAtLeastTheAskedOne()
        {
            // With level 2, asking for 2 or using the default argument passes and asking for 3
            // fails, so the check is level at least the asked one; an Error-only logger fails at
            // any level.
            Assert.True(Create(LogType.Debug, 2).IsDebugSeverity(2));
            Assert.True(Create(LogType.Debug, 2).IsDebugSeverity());
            Assert.False(Create(LogType.Debug, 2).IsDebugSeverity(3));
            Assert.False(Create(LogType.Error, 3).IsDebugSeverity(1));
        }

        [Fact]
        public void ExceptionReportHoldsMessageExceptionsAndWhereItWasLogged()
        {
            var logger = Create(LogType.Error, 0);
            // The expected text holds the outer and inner messages plus the inner exception's type
            // name, so the report follows the inner chain.
            logger.LogException("header text", new InvalidOperationException("outer", new ArgumentException("inner")), "src");
            logger.LogException("no exception");
            Assert.Equal(2, _lines.Count);
            Assert.StartsWith("Error|src|header text", _lines[0]);
            Assert.Contains("outer", _lines[0]);
            Assert.Contains("inner", _lines[0]);
            Assert.Contains("System.ArgumentException", _lines[0]);
            Assert.Contains("Exception logged from:", _lines[0]);
            Assert.StartsWith("Error|default-source|no exception", _lines[1]);
        }

        [Fact]
        public void DefaultLoggerGetsTheLibrarysMessages()
        {
            TestHost.Install();
            var socket = new WebAgentSocket(Guid.NewGuid());
            socket.Listen(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 1));
            socket.Dispose();
            // Listening on loopback port 1 and then disposing is expected to log the close at
            // Debug through Logger.Default, in the format TestHost writes.
            Assert.Contains(TestHost.Lines, line => line.StartsWith("Debug AgentSocket: Socket closed, local=127.0.0.1:1"));
        }
    }
}
