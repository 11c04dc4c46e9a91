/*
 * Runs a WebSocket server on one port and site. Start creates a listening WebAgentSocket bound to
 * all IPv4 interfaces and then accepts connections on a background task. For each accepted socket,
 * a receiver is created through the receiver factory, the socket is stored under its Guid, and its
 * own ReceiveData loop begins. That loop passes one message stream after another to the receiver
 * until the connection ends, then removes the socket, closes it and calls Disconnected. Send and
 * Close find sockets by Guid under a lock on _sockets, and the traffic and connection counters are
 * changed only through Interlocked.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Alvovio.WebSockets.Server
{
    public class WebAgentSocketServer<T> : IDisposable, IAgentDataSender where T : WebAgentSocket
    {
        private readonly BufferPool _bufferPool;
        private readonly Int32 _maxConnections;
        private readonly IWebAgentSocketFactory<T> _wsFactory;
        private readonly IAgentDataReceiverFactory<T> _receiverFactory;
        private readonly Dictionary<Guid, T> _sockets = new Dictionary<Guid, T>();
        private Boolean _disposed;
        private WebAgentSocket _serverSocket;
        /// <summary>
        /// The 64-bit counters are written with Interlocked and read with Interlocked.Read, so
        /// reads are atomic even on 32-bit processes.
        /// </summary>
        private Int64 _closed;
        private Int64 _aborted;
        private Int64 _opened;
        private Int64 _receivedBytes;
        private Int64 _sentBytes;
        private Int64 _receivedPackets;
        private Int64 _sentPackets;

        /// <summary>
        /// Comes from the listening socket; it is zero before Start.
        /// </summary>
        public Int64 Accepted => _serverSocket?.WSAccepted ?? 0L;

        public Int64 Closed => System.Threading.Interlocked.Read(ref _closed);

        public Int64 Aborted => System.Threading.Interlocked.Read(ref _aborted);

        public Int64 Opened => System.Threading.Interlocked.Read(ref _opened);

        public Int32 Count => _sockets.Count;

        public Int64 InQueue => _serverSocket?.InQueue ?? 0L;

        public event Action OnStop;
        public event Action OnStart;
        public event Action<T> OnConnected;
        public event Action<T> OnDisconnected;

        public Int64 ReceivedPackets => System.Threading.Interlocked.Read(ref _receivedPackets);

        public Int64 SentPackets => System.Threading.Interlocked.Read(ref _sentPackets);

        public Int64 ReceivedBytes => System.Threading.Interlocked.Read(ref _receivedBytes);

        public Int64 SentBytes => System.Threading.Interlocked.Read(ref _sentBytes);

        /// <summary>
        /// CreateServer is the only path that sets _maxConnections. The public constructor leaves
        /// it at zero and uses a buffer pool size of 1000.
        /// </summary>
        public static WebAgentSocketServer<T> CreateServer(
            IWebAgentSocketFactory<T> wsFactory,
            IAgentDataReceiverFactory<T> receiverFactory,
            Int32 port, String site, Int32 maxConnections)
        {
            return new WebAgentSocketServer<T>(
                maxConnections, wsFactory, receiverFactory, port, site);
        }

        private WebAgentSocketServer(Int32 maxConnections,
            IWebAgentSocketFactory<T> wsFactory,
            IAgentDataReceiverFactory<T> receiverFactory,
            Int32 port, String site)
            : this(wsFactory, receiverFactory, port, site)
        {
            _maxConnections = maxConnections;
        }

        public WebAgentSocketServer(IWebAgentSocketFactory<T> wsFactory,
            IAgentDataReceiverFactory<T> receiverFactory,
            Int32 port, String site, Int32 initialBufferSize = 1000)
        {
            Port = port;
            Site = site;
            _bufferPool = new BufferPool(initialBufferSize);
            _wsFactory = wsFactory;
            _receiverFactory = receiverFactory;
        }

        public Int32 Port { get; }

        public String Site { get; }

        public Boolean Started { get; private set; }

        /// <summary>
        /// Setting _disposed ends every ReceiveData loop at its next check. Clearing Started ends
        /// the accept loop. OnStop is raised on every call.
        /// </summary>
        public void Dispose()
        {
            Started = false;
            _disposed = true;
            _serverSocket?.Close();
            OnStop?.Invoke();
        }

        /// <summary>
        /// The receiver is created before OnConnected is raised. If this throws, the accept loop
        /// closes the socket, and the socket is never registered.
        /// </summary>
        protected virtual async Task<IAgentDataReceiver> Connected(T agentSocket)
        {
            var receiver = await _receiverFactory.CreateReceiver(agentSocket, this);
            OnConnected?.Invoke(agentSocket);
            return receiver;
        }

        protected virtual async Task Disconnected(T agentSocket)
        {
            await _receiverFactory.RemoveReceiver(agentSocket);
            OnDisconnected?.Invoke(agentSocket);
        }

        public T GetSocket(Guid socketGuid)
        {
            lock (_sockets)
            {
                _sockets.TryGetValue(socketGuid, out var socket);
                return socket;
            }
        }

        /// <summary>
        /// The lookup holds the lock, but the send runs outside it, so a slow send does not block
        /// other lookups. The result is false for an unknown Guid, and true only when the whole
        /// buffer was sent.
        /// </summary>
        public async Task<bool> Send(Guid socketGuid, ArraySegment<byte> buffer)
        {
            T ws;
            lock (_sockets)
            {
                _sockets.TryGetValue(socketGuid, out ws);
            }
            if (ws != null)
            {
                var sent = await ws.SendAsync(buffer).ConfigureAwait(false);
                try
                {
                    return sent == buffer.Count;
                }
                finally
                {
                    // These run only after SendAsync returns without throwing, and they count the
                    // size of the buffer rather than the bytes reported as sent.
                    System.Threading.Interlocked.Add(ref _sentBytes, buffer.Count);
                    System.Threading.Interlocked.Increment(ref _sentPackets);
                }
            }
            return false;
        }

        /// <summary>
        /// An unknown Guid is ignored.
        /// </summary>
        public async Task Close(Guid socketGuid)
        {
            T ws;
            lock (_sockets)
            {
                _sockets.TryGetValue(socketGuid, out ws);
            }

            if (ws != null)
                await ws.CloseAsync();
        }

        /// <summary>
        /// Runs for the life of one connection: it reads messages, updates the counters, and always
        /// cleans up in the outer finally.
        /// </summary>
        private async Task ReceiveData(T agentSocket, IAgentDataReceiver receiver)
        {
            // A default segment has Count 0, so the finally releases a buffer only when GetBuff
            // succeeded.
            var buffer = new ArraySegment<byte>();
            try
            {
                try
                {
                    buffer = _bufferPool.GetBuff();
                    var producer = new DataProducer(agentSocket, buffer);
                    var stream = new AgentSocketStream(producer);

                    while (!_disposed && agentSocket.Connected)
                    {
                        try
                        {
                            try
                            {
                                await receiver.Receive(stream).ConfigureAwait(false);
                            }
                            catch (Exception e)
                            {
                                Logger.Default.LogException(
                                    $"Failed to receive packet from agent: {agentSocket}", e);
                            }
                            await stream.SeekToEnd().ConfigureAwait(false);
                        }
                        finally
                        {
                            // Any non-empty message counts as one packet, even if the receiver did
                            // not read it fully; an unread remainder is logged.
                            if (stream.Length > 0)
                            {
                                if (stream.Length != stream.Position)
                                    Logger.Default.LogException(
                                        $"Stream was not read completely, len={stream.Length}, pos={stream.Position}, agent={agentSocket}");
                                System.Threading.Interlocked.Increment(ref _receivedPackets);
                                System.Threading.Interlocked.Add(ref _receivedBytes, stream.Length);
                            }
                        }
                        // Both must be reset. Otherwise the producer, once it has seen an
                        // end-of-message, would keep returning null, and every later message would
                        // look empty.
                        producer.Reset();
                        stream.Reset();
                    }
                }
                catch (Exception e)
                {
                    Logger.Default.LogException(
                        $"Stop receiving data from agent[{agentSocket}]", e, null, LogType.Error);
                    await agentSocket.CloseLight().ConfigureAwait(false);
                    System.Threading.Interlocked.Increment(ref _aborted);
                }
            }
            finally
            {
                // The socket is removed first, so Send, Close and GetSocket stop finding it before
                // it is closed. Closed is counted for every connection that ends, aborted or not,
                // so Aborted is part of Closed.
                lock (_sockets)
                {
                    _sockets.Remove(agentSocket.SocketGuid);
                }
                if (buffer.Count > 0)
                    _bufferPool.ReleaseBuff(buffer);
                await agentSocket.CloseLight().ConfigureAwait(false);
                System.Threading.Interlocked.Increment(ref _closed);
                await Disconnected(agentSocket).ConfigureAwait(false);
            }
        }

        public void Stop()
        {
            try
            {
                // The lock and the Started check mean that only the first of several concurrent
                // Stop calls disposes the server and raises OnStop.
                lock (_serverSocket)
                {
                    if (Started)
                    {
                        Logger.Default.LogInfo(
                            $"Websocket server stoped at {this}");
                        Dispose();
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Default.LogException(
                    $"Exception during stop of websocket server: {this}", e);
            }
        }

        public void Start()
        {
            // On a restart, the previous listening socket is disposed before a new one replaces
            // it.
            _serverSocket?.Dispose();
            _serverSocket = new WebAgentSocket(_maxConnections);
            _serverSocket.Bind(new System.Net.IPEndPoint(System.Net.IPAddress.Any, Port));
            _serverSocket.Listen(Site, "+");
            Started = true;
            Logger.Default.LogInfo($"Websocket server started at {this}");
            OnStart?.Invoke();

            // Loops until the listening socket is no longer connected or Started is cleared, then
            // calls Stop.
            async Task AcceptingTask()
            {
                while (_serverSocket.Connected && Started)
                {
                    try
                    {
                        var agentSocket = await _serverSocket.AcceptAsync<T>(_wsFactory).ConfigureAwait(false);
                        if (agentSocket == null)
                            continue;

                        try
                        {
                            // The receiver is created and the socket registered before ReceiveData
                            // starts. This lets its Guid be found straight away, and it means the
                            // removal in ReceiveData cannot happen before the add.
                            var connection = await Connected(agentSocket).ConfigureAwait(false);
                            lock (_sockets)
                            {
                                _sockets.Add(agentSocket.SocketGuid, agentSocket);
                            }
                            // The receive loop is started and not awaited, so accepting continues
                            // while this connection is served.
                            _ = Task.Factory.StartNew(() => ReceiveData(agentSocket, connection),
                                System.Threading.CancellationToken.None,
                                TaskCreationOptions.PreferFairness,
                                TaskScheduler.Current);
                        } catch (Exception e)
                        {
                            // A socket that fails setup is closed, any error from closing is
                            // ignored, and it is not counted in Opened.
                            Logger.Default.LogException(
                                $"Exception during socket[{agentSocket}] initialization for server[{this}]", e);
                            try {
                                await agentSocket.CloseAsync();
                            } catch { }
                            continue;
                        }
                        if (Logger.Default.IsDebugSeverity(3))
                            Logger.Default.LogDebug($"Opened WS connection from: {agentSocket}, version={agentSocket.WebSocketContext.SecWebSocketVersion}, by={this}");
                        System.Threading.Interlocked.Increment(ref _opened);
                    }
                    catch (Exception e)
                    {
                        Logger.Default.LogException(
                            $"Exception during accepting socket for server: {this}", e);
                    }
                }
                Stop();
            }

            // Start returns as soon as the accept loop has been queued; accepting runs in the
            // background.
            Task.Run(() => AcceptingTask());
        }

        public override string ToString()
        {
            return $"wss://+:{Port}/{Site}";
        }
    }
}
