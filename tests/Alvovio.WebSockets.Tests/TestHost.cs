using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Alvovio.WebSockets.Tests
{
    /// <summary>
    /// What a caller of the library sets up first: Logger.Default (every severity, level 3, kept in memory),
    /// and pool threads enough for the listeners, each of which parks 2 x cores of them on blocking calls.
    /// </summary>
    internal static class TestHost
    {
        public static readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();

        public static void Install()
        {
            lock (Lines)
            {
                if (Logger.Default != null) return;
                ThreadPool.SetMinThreads(100, 100);
                Logger.SetDefault(new Logger((type, message, source) => Lines.Enqueue(type + " " + source + ": " + message),
                    () => LogType.Debug | LogType.Trace | LogType.Info | LogType.Warning | LogType.Error, () => 3));
            }
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
