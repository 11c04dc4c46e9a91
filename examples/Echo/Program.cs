/*
 * Runs an echo round trip in one process by starting a web agent socket server on the port in the
 * first argument, connecting one client to it and printing the reply to each later argument. For
 * each agent the server accepts, the receiver factory builds a receiver holding that socket's guid
 * and the shared sender, and the receiver sends every non-empty message back under that guid. The
 * server must be started before the client connects, and each word waits for its reply before the
 * next one is sent.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Alvovio.WebSockets;
using Alvovio.WebSockets.Server;

namespace Echo
{
    /// <summary>
    /// Serves agents over wss on the port given, connects one agent to it, sends each further argument and prints each reply.
    /// Usage: Echo.exe port word...
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            Logger.SetDefault(new Logger((type, message, source) => Console.WriteLine(type + " " + source + ": " + message),
                () => LogType.Info | LogType.Warning | LogType.Error, "Echo"));
            // With no arguments this throws IndexOutOfRangeException, and with a non-numeric first
            // argument int.Parse throws FormatException.
            var port = int.Parse(args[0]);
            var server = WebAgentSocketServer<WebAgentSocket>.CreateServer(WebAgentSocketFactory.Instance, new EchoReceiverFactory(), port, "echo", 10);
            server.Start();

            var client = new WebAgentSocket();
            // The same "echo" string is given here and to CreateServer.
            client.ConnectAsync(new DnsEndPoint("localhost", port), "echo", null).Wait();
            // One buffer is reused for every reply, so only the first received.Count bytes are
            // decoded each time.
            var buffer = new byte[BufferPool.ReceiveBufferSize];
            foreach (var word in args.Skip(1))
            {
                client.SendAsync(Encoding.UTF8.GetBytes(word)).Wait();
                var received = client.ReceiveAsync(new ArraySegment<byte>(buffer)).Result;
                Console.WriteLine("reply: " + Encoding.UTF8.GetString(buffer, 0, received.Count));
            }
            client.CloseAsync().Wait();
            server.Stop();
        }

        private class EchoReceiverFactory : IAgentDataReceiverFactory<WebAgentSocket>
        {
            public Task<IAgentDataReceiver> CreateReceiver(WebAgentSocket agentSocket, IAgentDataSender sender)
            {
                // The socket guid is captured so that replies go back to the agent that sent the
                // message.
                return Task.FromResult<IAgentDataReceiver>(new EchoReceiver(agentSocket.SocketGuid, sender));
            }

            /// <summary>
            /// Returns a completed task because the receiver holds nothing to release.
            /// </summary>
            public Task RemoveReceiver(WebAgentSocket agentSocket)
            {
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Sends each message back to the agent it came from.
        /// </summary>
        private class EchoReceiver : IAgentDataReceiver
        {
            private readonly Guid _socketGuid;
            private readonly IAgentDataSender _sender;

            public EchoReceiver(Guid socketGuid, IAgentDataSender sender)
            {
                _socketGuid = socketGuid;
                _sender = sender;
            }

            public async Task Receive(AgentSocketStream stream)
            {
                var message = new MemoryStream();
                await stream.CopyToAsync(message);
                // Empty messages get no reply.
                if (message.Length > 0)
                    await _sender.Send(_socketGuid, new ArraySegment<byte>(message.ToArray()));
            }
        }
    }
}
