/*
 * Holds the process-wide default logger, which SetDefault replaces, and a helper that tells
 * whether a debug message of a given severity should be written.
 */
using System;
using System.Runtime.CompilerServices;

namespace Alvovio.WebSockets
{
  public static class WebSocketLoggerExtensions
  {
    /// <summary>
    /// True only when debug is on and severity is at or below the logger's level. For example, at
    /// level 2 a severity-3 check, such as AgentSocket's open and close messages, returns false.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [System.Runtime.TargetedPatchingOptOut("Performance critical")]
    public static bool IsDebugSeverity(this ILogger me, int severity = 1) => severity <= me.SeverityLevel && me.IsDebug;
  }

  public class Logger : LoggerBase
  {
    public const string LogCategory = "Persistent.WebSockets";
    public Logger(Action <LogType, string, string> log, Func <LogType> getSeverity = null, string defaultSource = null): base(log, getSeverity, defaultSource)
    {
    }

    public Logger(Action <LogType, string, string> log, Func <LogType> getSeverity = null, Func <int> getSeverityLevel = null, string defaultSource = null): base(log, getSeverity, getSeverityLevel, defaultSource)
    {
    }

    /// <summary>
    /// Null until SetDefault is called.
    /// </summary>
    public static ILogger Default { get; private set; }

    public static void SetDefault(ILogger logger)
    {
      Default = logger;
    }
  }
}
