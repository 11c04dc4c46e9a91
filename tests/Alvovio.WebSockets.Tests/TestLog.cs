using System.Collections.Concurrent;

namespace Alvovio.WebSockets.Tests
{
    /// <summary>
    /// Logger.Default for the tests, as a caller of the library sets it: every severity, level 3, kept in memory.
    /// </summary>
    internal static class TestLog
    {
        public static readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();

        public static void Install()
        {
            lock (Lines)
            {
                if (Logger.Default == null)
                    Logger.SetDefault(new Logger((type, message, source) => Lines.Enqueue(type + " " + source + ": " + message),
                        () => LogType.Debug | LogType.Trace | LogType.Info | LogType.Warning | LogType.Error, () => 3));
            }
        }
    }
}
