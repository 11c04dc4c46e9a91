/*
 * Exercises WebAgentSocket as both listener and client on loopback. The tests cover blocking,
 * Begin/End and task-based accept, send and receive, and accepting through a custom factory. They
 * also cover a listener's cap on accepted sockets, the certificate callback that a connect changes
 * and then restores, an additional URL, and an idle timeout on an accepted socket. Each test first
 * makes sure TestHost has installed the default logger and pool threads. Most tests end by closing
 * the client while the accepted end receives, then closing the listener.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Alvovio.WebSockets.Tests
{
    public class WebAgentSocketTests
    {
        public WebAgentSocketTests()
        {
            TestHost.Install();
        }

        /// <summary>
        /// Binds to every address on a free port and listens. A listener passed in, such as one
        /// with a cap, is used instead of a new one.
        /// </summary>
        private static (WebAgentSocket listener, int port) Listen(WebAgentSocket listener = null)
        {
            var port = TestHost.FreePort();
            listener = listener ?? new WebAgentSocket();
            listener.Bind(new IPEndPoint(IPAddress.Any, port));
            listener.Listen(10);
            return (listener, port);
        }

        private static WebAgentSocket Connect(int port)
        {
            var client = new WebAgentSocket();
            client.Connect(new DnsEndPoint("localhost", port));
            return client;
        }

        private static async Task<string> ReceiveText(WebAgentSocket socket)
        {
            var buffer = new byte[100];
            var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer));
            return Encoding.ASCII.GetString(buffer, 0, result.Count);
        }

        [Fact]
        public void ListenerAcceptsAClientAndBothSendAndReceive()
        {
            var (listener, port) = Listen();
            var client = Connect(port);
            // The accepted socket carries the client's guid, which ties the two ends together.
            var accepted = (WebAgentSocket) listener.Accept();
            Assert.Equal(client.SocketGuid, accepted.SocketGuid);
            Assert.True(accepted.Connected);
            Assert.Equal(5, client.Send(Encoding.ASCII.GetBytes("hello")));
            var buffer = new byte[10];
            Assert.Equal(5, accepted.Receive(buffer, 0, 10, SocketFlags.None));
            // Offset 1 and count 3 send "bye" out of "xbye".
            Assert.Equal(3, accepted.Send(Encoding.ASCII.GetBytes("xbye"), 1, 3, SocketFlags.None));
            Assert.Equal(3, client.Receive(buffer, 0, 10, SocketFlags.None));
            // The buffer still holds "hello" from the first receive, and the 3-byte reply
            // overwrites its first three bytes, giving "byelo".
            Assert.Equal("byelo", Encoding.ASCII.GetString(buffer, 0, 5));
            Assert.Equal(1, listener.WSAccepted);
            Assert.Equal(0, listener.InQueue);
            TestHost.CloseWhileReceiving(client, accepted);
            // After the close handshake the client refuses further sends.
            Assert.ThrowsAny<Exception>(() => client.Send(Encoding.ASCII.GetBytes("late")));
            listener.Close();
            Assert.False(listener.Connected);
        }

        [Fact]
        public void AcceptSendAndReceiveByBeginAndEnd()
        {
            var (listener, port) = Listen();
            // The accept is begun before the client connects, and the state object comes back as
            // AsyncState.
            var acceptResult = listener.BeginAccept(null, "accept");
            var client = Connect(port);
            Assert.True(acceptResult.AsyncWaitHandle.WaitOne(10000));
            Assert.Equal("accept", acceptResult.AsyncState);
            var accepted = listener.EndAccept(acceptResult);
            var data = Encoding.ASCII.GetBytes("..abc");
            var sendResult = client.BeginSend(data, 2, 3, SocketFlags.None, null, null);
            Assert.True(sendResult.AsyncWaitHandle.WaitOne(10000));
            Assert.Equal(3, client.EndSend(sendResult));
            var buffer = new byte[8];
            // Receiving into offset 4 of an 8-byte buffer fills bytes 4 to 6 with "abc", and the
            // result reports the end of the message.
            var receiveResult = accepted.BeginReceive(buffer, 4, 4, SocketFlags.None, null, null);
            Assert.True(receiveResult.AsyncWaitHandle.WaitOne(10000));
            Assert.True(((WebAgentSocket.IWebAgentSocketAsyncResult) receiveResult).EndOfMessage);
            Assert.Equal(3, accepted.EndReceive(receiveResult));
            Assert.Equal("abc", Encoding.ASCII.GetString(buffer, 4, 3));
            Assert.Equal(3, client.EndSend(client.BeginSend(data, 2, 3, SocketFlags.None, null, null)));
            // Asking for 2 bytes of the second 3-byte message returns "ab" at 0 and 1. That leaves
            // "c" for the next receive, which writes it at offset 2. Byte 3 is never written, so
            // the buffer reads "abc\0abc".
            Assert.Equal(2, accepted.EndReceive(accepted.BeginReceive(buffer, 0, 2, SocketFlags.None, null, null)));
            Assert.Equal(1, accepted.Receive(buffer, 2, 6, SocketFlags.None));
            Assert.Equal("abc\0abc", Encoding.ASCII.GetString(buffer, 0, 7));
            TestHost.CloseWhileReceiving(client, accepted);
            listener.Close();
        }

        /// <summary>
        /// A WebAgentSocket subclass that only passes its arguments on, so AcceptAsync can be shown
        /// returning the factory's own type with a chosen timeout.
        /// </summary>
        private class TaggedSocket : WebAgentSocket
        {
            public TaggedSocket(Guid socketGuid, IPEndPoint remote, WebSocketContext context, HttpListenerContext httpContext, IAgentSocket acceptor, TimeSpan timeout = default)
                : base(socketGuid, remote, context, httpContext, acceptor, timeout)
            {
            }
        }

        private class TaggedFactory : IWebAgentSocketFactory<TaggedSocket>
        {
            public TimeSpan Timeout { get; set; }

            /// <summary>
            /// Called by the listener for each accepted web socket. It forwards the factory's
            /// Timeout, which is zero unless set, to the new socket.
            /// </summary>
            public Task<TaggedSocket> CreateWebAgentSocket(Guid socketGuid, IPEndPoint remote, HttpListenerWebSocketContext wsCtx, HttpListenerContext httpCtx, WebAgentSocket acceptor)
            {
                return Task.FromResult(new TaggedSocket(socketGuid, remote, wsCtx, httpCtx, acceptor, Timeout));
            }
        }

        [Fact]
        public async Task AcceptAsyncThroughAFactoryThenTalkAndCloseAsync()
        {
            var (listener, port) = Listen();
            var accepting = listener.AcceptAsync(new TaggedFactory());
            var client = new WebAgentSocket();
            await client.ConnectAsync(new IPEndPoint(IPAddress.Loopback, port), "websockets/" + port, null);
            var accepted = await accepting;
            // 13 is the Sec-WebSocket-Version of RFC 6455, read from the accepted handshake.
            Assert.Equal("13", accepted.WebSocketContext.SecWebSocketVersion);
            Assert.Equal(IPAddress.Loopback, ((IPEndPoint) accepted.RemoteEndPoint).Address);
            Assert.Equal(4, await client.SendAsync(Encoding.ASCII.GetBytes("ping")));
            Assert.Equal("ping", await ReceiveText(accepted));
            await accepted.SendAsync(new ArraySegment<byte>(Encoding.ASCII.GetBytes("pong")));
            Assert.Equal("pong", await ReceiveText(client));
            Assert.Equal(1, listener.WSAccepted);
            Assert.Contains("peer=127.0.0.1:", accepted.ToString());
            Assert.Contains("local=0.0.0.0:" + port + ", acceptor", accepted.ToString());

            TestHost.CloseWhileReceiving(client, accepted);
            listener.Close();
        }

        [Fact]
        public void ConnectFailsWhereNothingListens()
        {
            Assert.ThrowsAny<Exception>(() => Connect(TestHost.FreePort()));
        }

        [Fact]
        public async Task ListenerWithAMaximumRefusesTheClientPastItUntilOneCloses()
        {
            // A listener made with 1 holds one accepted socket at a time, so the second client is
            // expected to read 0 bytes instead of being accepted.
            var (listener, port) = Listen(new WebAgentSocket(1));
            var first = Connect(port);
            var accepted = listener.Accept();
            var second = Connect(port);
            var buffer = new byte[10];
            Assert.Equal(0, second.Receive(buffer, 0, 10, SocketFlags.None));
            Assert.Equal(1, listener.WSAccepted);
            second.Close();
            TestHost.CloseWhileReceiving(first, accepted);
            // Once the first accepted socket is closed, the third client is accepted and
            // WSAccepted reaches 2.
            var third = Connect(port);
            TestHost.CloseWhileReceiving(third, listener.Accept());
            Assert.Equal(2, listener.WSAccepted);
            listener.Close();
        }

        [Fact]
        public async Task ConnectsPutTheCallersCertificateCheckBackAndRefuseANameMismatch()
        {
            // These plain TCP listeners accept connections but never answer, so each ConnectAsync
            // stays pending until its peer is closed.
            var stalled = new[] { new TcpListener(IPAddress.Loopback, 0), new TcpListener(IPAddress.Loopback, 0) };
            foreach (var stall in stalled) stall.Start();
            var skipping = new WebAgentSocket().ConnectAsync(stalled[0].LocalEndpoint, "agents", null, skipCertErrors: true);
            var skippingPeer = await stalled[0].AcceptTcpClientAsync();
            var checking = new WebAgentSocket().ConnectAsync(stalled[1].LocalEndpoint, "agents", null);
            var checkingPeer = await stalled[1].AcceptTcpClientAsync();
            var certificate = new X509Certificate2(Environment.GetEnvironmentVariable("ALVOVIO_WEBSOCKETS_CERT"));
            // While both connects are pending, the process-wide callback rejects a name mismatch,
            // even though one of the connects asked to skip certificate errors.
            Assert.False(ServicePointManager.ServerCertificateValidationCallback(null, certificate, null, SslPolicyErrors.RemoteCertificateNameMismatch));
            skippingPeer.Close();
            await Assert.ThrowsAnyAsync<Exception>(() => skipping);
            checkingPeer.Close();
            await Assert.ThrowsAnyAsync<Exception>(() => checking);
            var left = ServicePointManager.ServerCertificateValidationCallback;
            // After both connects fail, the callback left behind is either none or one that still
            // rejects, so neither connect leaves certificate errors skipped.
            Assert.True(left == null || !left(null, certificate, null, SslPolicyErrors.RemoteCertificateNotAvailable));
            foreach (var stall in stalled) stall.Stop();
        }

        [Fact]
        public async Task AdditionalUrlIsServedToo()
        {
            var listener = new WebAgentSocket();
            // Adding a URL before the listener is bound throws.
            Assert.Throws<Exception>(() => listener.AddAditionalUrl("https://+:1/other"));
            Listen(listener);
            var otherPort = TestHost.FreePort();
            // The extra URL has its own free port and the path "other", and a client connecting
            // there is accepted by the same AcceptAsync.
            listener.AddAditionalUrl("https://+:" + otherPort + "/other");
            var accepting = listener.AcceptAsync();
            var client = new WebAgentSocket();
            await client.ConnectAsync(new DnsEndPoint("localhost", otherPort), "other", null);
            var accepted = await accepting;
            Assert.Equal(client.SocketGuid, accepted.SocketGuid);
            TestHost.CloseWhileReceiving(client, accepted);
            // A path the listener does not serve makes the connect fail.
            await Assert.ThrowsAnyAsync<Exception>(() => new WebAgentSocket().ConnectAsync(new DnsEndPoint("localhost", otherPort), "unknown", null));
            listener.Close();
        }

        [Fact]
        public async Task SocketMadeWithATimeoutIsDroppedWhenIdle()
        {
            var (listener, port) = Listen();
            // The factory hands a 1-second timeout to the accepted socket.
            var accepting = listener.AcceptAsync(new TaggedFactory { Timeout = TimeSpan.FromSeconds(1) });
            var client = Connect(port);
            var accepted = await accepting;
            var receiving = accepted.ReceiveAsync(new ArraySegment<byte>(new byte[10]));
            // After 300 ms the idle receive is still pending. Within the next 5 seconds the
            // timeout ends it, and the socket is no longer connected.
            await Task.Delay(300);
            Assert.False(receiving.IsCompleted);
            Assert.Same(receiving, await Task.WhenAny(receiving, Task.Delay(5000)));
            Assert.False(accepted.Connected);
            client.Close();
            listener.Close();
        }
    }
}
