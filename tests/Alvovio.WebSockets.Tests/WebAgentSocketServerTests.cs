/*
 * Runs WebAgentSocketServer end to end on a free loopback port, with test receivers that store
 * each message and answer it with "re:" in front. One test follows an agent from connect, through
 * one request and reply, to a server-side close and stop, checking the events, counters and socket
 * lookup along the way. The other refuses the first agent's receiver and checks that this agent is
 * closed and not kept while a later agent is served. Waits are bounded by Within, so a missing
 * event fails the test instead of hanging it.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Tasks;
using Alvovio.WebSockets.Server;
using Xunit;

namespace Alvovio.WebSockets.Tests
{
    public class WebAgentSocketServerTests
    {
        /// <summary>
        /// A caller's receivers: each message is kept and answered with "re:" before it.
        /// </summary>
        private class ReplyingReceivers : IAgentDataReceiverFactory<WebAgentSocket>
        {
            /// <summary>
            /// Filled by the server's receive path and its remove call, and compared by the tests
            /// after the flow ends.
            /// </summary>
            public readonly ConcurrentQueue<string> Received = new ConcurrentQueue<string>();
            public readonly ConcurrentQueue<WebAgentSocket> Removed = new ConcurrentQueue<WebAgentSocket>();
            /// <summary>
            /// Read on each CreateReceiver call, so switching it off between connects affects only
            /// later agents.
            /// </summary>
            public bool Refuse;

            public Task<IAgentDataReceiver> CreateReceiver(WebAgentSocket agentSocket, IAgentDataSender sender)
            {
                if (Refuse) throw new InvalidOperationException("no receiver for " + agentSocket.SocketGuid);
                return Task.FromResult<IAgentDataReceiver>(new Receiver(this, agentSocket.SocketGuid, sender));
            }

            public Task RemoveReceiver(WebAgentSocket agentSocket)
            {
                Removed.Enqueue(agentSocket);
                return Task.CompletedTask;
            }

            private class Receiver : IAgentDataReceiver
            {
                private readonly ReplyingReceivers _owner;
                private readonly Guid _socketGuid;
                private readonly IAgentDataSender _sender;

                public Receiver(ReplyingReceivers owner, Guid socketGuid, IAgentDataSender sender)
                {
                    _owner = owner;
                    _socketGuid = socketGuid;
                    _sender = sender;
                }

                /// <summary>
                /// Reads the whole stream as one message and skips an empty one with no reply. The
                /// reply goes back through the sender under this socket's guid.
                /// </summary>
                public async Task Receive(AgentSocketStream stream)
                {
                    var text = await new StreamReader(stream).ReadToEndAsync();
                    if (text.Length == 0) return;
                    _owner.Received.Enqueue(text);
                    await _sender.Send(_socketGuid, new ArraySegment<byte>(Encoding.ASCII.GetBytes("re:" + text)));
                }
            }
        }

        private static async Task<T> Within<T>(Task<T> task)
        {
            // Fails the test unless the task finishes before a 10-second delay, then awaits it to
            // return the result or rethrow.
            Assert.Same(task, await Task.WhenAny(task, Task.Delay(10000)));
            return await task;
        }

        [Fact]
        public async Task ServesAnAgentFromConnectToClose()
        {
            TestHost.Install();
            var port = TestHost.FreePort();
            var receivers = new ReplyingReceivers();
            var server = WebAgentSocketServer<WebAgentSocket>.CreateServer(WebAgentSocketFactory.Instance, receivers, port, "agents", 10);
            var events = new ConcurrentQueue<string>();
            var connected = new TaskCompletionSource<WebAgentSocket>();
            var disconnected = new TaskCompletionSource<WebAgentSocket>();
            server.OnStart += () => events.Enqueue("start");
            server.OnStop += () => events.Enqueue("stop");
            server.OnConnected += socket => connected.TrySetResult(socket);
            server.OnDisconnected += socket => disconnected.TrySetResult(socket);
            server.Start();
            Assert.True(server.Started);

            var client = new WebAgentSocket();
            await client.ConnectAsync(new DnsEndPoint("localhost", port), "agents", null);
            var served = await Within(connected.Task);
            Assert.Equal(client.SocketGuid, served.SocketGuid);
            while (server.Opened == 0) await Task.Delay(10);
            // This lookup runs only after Opened leaves zero, which the loop above waits for.
            Assert.Same(served, server.GetSocket(client.SocketGuid));
            Assert.Equal(1, server.Count);
            Assert.Equal(1, server.Accepted);

            await client.SendAsync(Encoding.ASCII.GetBytes("ping"));
            var buffer = new byte[100];
            var reply = await Within(client.ReceiveAsync(new ArraySegment<byte>(buffer)));
            Assert.Equal("re:ping", Encoding.ASCII.GetString(buffer, 0, reply.Count));
            Assert.Equal(new[] { "ping" }, receivers.Received);

            // The receive is started before the server closes, so the client can answer the close
            // handshake; it ends with a Close message or with null.
            var closing = client.ReceiveAsync(new ArraySegment<byte>(buffer));
            await server.Close(client.SocketGuid);
            var closed = await Within(closing);
            Assert.True(closed == null || closed.MessageType == WebSocketMessageType.Close);
            Assert.Same(served, await Within(disconnected.Task));
            Assert.Equal(new[] { served }, receivers.Removed);
            Assert.Equal(1, server.Closed);
            // One packet of 7 bytes is the single "re:ping" reply, so the close is not counted in
            // these totals.
            Assert.Equal(1, server.SentPackets);
            Assert.Equal(7, server.SentBytes);
            Assert.Null(server.GetSocket(client.SocketGuid));
            // Once closed, the guid is gone from the lookup, and a send to it returns false
            // instead of throwing.
            Assert.False(await server.Send(client.SocketGuid, new ArraySegment<byte>(buffer)));

            server.Stop();
            Assert.False(server.Started);
            // Exactly one start and one stop are expected, in that order.
            Assert.Equal(new[] { "start", "stop" }, events);
        }

        [Fact]
        public async Task AgentWhoseReceiverCannotBeMadeIsClosedAndNotKept()
        {
            TestHost.Install();
            var port = TestHost.FreePort();
            var receivers = new ReplyingReceivers { Refuse = true };
            var server = WebAgentSocketServer<WebAgentSocket>.CreateServer(WebAgentSocketFactory.Instance, receivers, port, "agents", 10);
            server.Start();
            var refused = new WebAgentSocket();
            await refused.ConnectAsync(new DnsEndPoint("localhost", port), "agents", null);
            // CreateReceiver throws for this agent, so the server closes it; that arrives here as
            // a Close message or as null.
            var closed = await Within(refused.ReceiveAsync(new ArraySegment<byte>(new byte[10])));
            Assert.True(closed == null || closed.MessageType == WebSocketMessageType.Close);

            receivers.Refuse = false;
            var served = new WebAgentSocket();
            await served.ConnectAsync(new DnsEndPoint("localhost", port), "agents", null);
            while (server.GetSocket(served.SocketGuid) == null) await Task.Delay(10);
            // The lookup and count are read before the served agent is closed and the server
            // stopped, so only the served agent should appear in them.
            var kept = server.GetSocket(refused.SocketGuid);
            var count = server.Count;
            served.Close();
            server.Stop();
            Assert.Null(kept);
            Assert.Equal(1, count);
        }
    }
}
