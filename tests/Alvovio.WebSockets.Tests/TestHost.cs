using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading;
using Xunit;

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
            // The lock keeps test classes running in parallel from installing twice.
            lock (Lines)
            {
                // Only the first call installs. If a default is already set, it stays and Lines is
                // left as it is.
                if (Logger.Default != null) return;
                // Above the minimum, the pool adds threads slowly, so listener threads parked on
                // blocking calls would delay other work.
                ThreadPool.SetMinThreads(100, 100);
                Logger.SetDefault(new Logger((type, message, source) => Lines.Enqueue(type + " " + source + ": " + message),
                    () => LogType.Debug | LogType.Trace | LogType.Info | LogType.Warning | LogType.Error, () => 3));
            }
        }

        /// <summary>
        /// Closes the client as agents do, with the accepted end receiving: a web socket's close waits for the peer's answer.
        /// The peer's receive ends with the close, or with nothing where it refuses the close status Empty as a protocol error.
        /// </summary>
        public static void CloseWhileReceiving(WebAgentSocket client, IAgentSocket accepted)
        {
            // The receive must be pending before Close, or the client's close would wait for an
            // answer nobody reads.
            var closing = ((WebAgentSocket) accepted).ReceiveAsync(new ArraySegment<byte>(new byte[10]));
            client.Close();
            // A Task is an IAsyncResult, so its handle bounds the wait at 10 seconds.
            Assert.True(((IAsyncResult) closing).AsyncWaitHandle.WaitOne(10000));
            Assert.True(closing.Result == null || closing.Result.MessageType == WebSocketMessageType.Close);
            Assert.False(client.Connected || accepted.Connected);
        }

        /// <summary>
        /// Ends an accept once its handle is signalled, so that a socket that never arrives fails the test instead of blocking it.
        /// </summary>
        public static IAgentSocket EndAcceptWhenDone(IAgentSocket acceptor)
        {
            var result = acceptor.BeginAccept(null, null);
            Assert.True(result.AsyncWaitHandle.WaitOne(10000));
            return acceptor.EndAccept(result);
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick an unused port. The listener is stopped at once so the
            // caller can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
