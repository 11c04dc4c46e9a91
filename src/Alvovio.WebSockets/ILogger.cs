/*
 * Declares the logging contract the library writes through: one general Log call taking a LogType,
 * one shortcut per severity, an exception variant that defaults to Error, and Is flags that
 * callers can test before building a message.
 */
using System;

namespace Alvovio.WebSockets
{
    /// <summary>
    /// Each value is its own bit, so one LogType can hold a set of severities, such as Info |
    /// Warning | Error = 0x1C, as Severities returns.
    /// </summary>
    [Flags]
    public enum LogType
    {
        Debug = 0x01,
        Trace = 0x02,
        Info = 0x04,
        Warning = 0x08,
        Error = 0x10,
    }

    public interface ILogger
    {
        void Log(LogType logType, string message, string source = null);
        LogType Severities { get; }
        int SeverityLevel { get; }
        void LogDebug(string message, string source = null);
        void LogTrace(string message, string source = null);
        void LogInfo(string message, string source = null);
        void LogWarning(string message, string source = null);
        void LogError(string message, string source = null);
        void LogException(string message, Exception ex = null, string source = null, LogType logType = LogType.Error);
        bool IsError { get; }
        bool IsWarning { get; }
        bool IsInfo { get; }
        bool IsTrace { get; }
        bool IsDebug { get; }
    }
}
