/*
 * Adapts a WebSocket connection to the AgentSocket socket-style API, working either as a client
 * that connects over wss or as a listener that accepts WebSockets through an HttpListener. Every
 * send, receive and accept goes through ExecuteCommunication, which runs a start step, stores any
 * error on a WebAgentSocketAsyncResult, runs a completion step that sets that result's event, and
 * then rethrows. The Begin/End methods and the blocking methods are thin wrappers over these
 * tasks. On the listening side, one loop per processor moves HTTP contexts into a queue and
 * another upgrades them into a second queue, and Accept calls take from that queue and build new
 * sockets through a factory. Sends are serialised by a gate and a waiter queue, so only one
 * SendAsync runs on the socket at a time.
 */
#region Usings

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Alvovio.WebSockets;


#endregion

namespace Alvovio.WebSockets
{
    public partial class WebAgentSocket : AgentSocket
    {

        /// <summary>
        /// Set by the accepting constructor or by a successful ConnectAsync, and cleared by
        /// CloseAsync after disposal; while null, send and receive throw ObjectDisposedException.
        /// </summary>
        private WebSocket _socket;
        /// <summary>
        /// When nonzero it overrides the port both in the connect URI and in the listen URL.
        /// </summary>
        private readonly int _httpPort;
        /// <summary>
        /// Set only by ListenImpl; while it is listening, Connected stays true, which keeps the
        /// accept loops running.
        /// </summary>
        private HttpListener _httpListener;
        /// <summary>
        /// Recorded by Bind; it is the listen port when _httpPort is zero and the number in the
        /// default "websockets/{port}" path.
        /// </summary>
        private int _localPort;
        private string _url;

        /// <summary>
        /// Reads a non-public static property of a type in the HttpListener assembly by reflection.
        /// A missing type or property, a non-bool value or any exception yields false, and Lazy
        /// computes this once per process.
        /// </summary>
        private static readonly Lazy<bool> IsSupportedInstance = new Lazy<bool>(() =>
        {
            try
            {
                var listenerAssembly = typeof(HttpListener).Assembly;
                var type = listenerAssembly?.GetType("System.Net.WebSockets.WebSocketProtocolComponent");
                var prop = type?.GetProperty("IsSupported", BindingFlags.Static | BindingFlags.NonPublic);
                if (prop?.GetValue(null) is bool res)
                {
                    return res;
                }
            }
            catch (Exception ex)
            {
                if (Logger.Default.IsTrace) Logger.Default.LogTrace("Cannot determine websocket support, ex:" + ex);
            }

            return false;
        });

        /// <summary>
        /// Checked by AcceptHTTPContexts, which answers WebSocket upgrade requests with a 500 and
        /// an error header when this is false.
        /// </summary>
        public static bool IsSupported { get { return IsSupportedInstance.Value; } }

        /// <summary>
        /// Wraps a WebSocket that a listener has already accepted; its parameters match what
        /// AcceptStart hands to the socket factory, and the remote endpoint is registered through
        /// AddSocket.
        /// </summary>
        public WebAgentSocket(Guid socketGuid, IPEndPoint remote, WebSocketContext context, HttpListenerContext httpContext, IAgentSocket acceptor, TimeSpan timeout = default)
            : base(socketGuid, acceptor)
        {
            WebSocketContext = context;
            HttpContext = httpContext;
            _socket = context.WebSocket;
            AddSocket(remote);
            InitTimeout(timeout);
        }


        /// <summary>
        /// Creates an unconnected socket, ready for ConnectAsync or for Bind and Listen.
        /// </summary>
        public WebAgentSocket(Guid? socketGuid = null, int httpPort = 0, TimeSpan timeout = default)
            : base(socketGuid ?? Guid.NewGuid())
        {
            _httpPort = httpPort;
            InitTimeout(timeout);
        }

        public WebAgentSocket(
           int maximumConnections,
           Guid? socketGuid = null,
            int httpPort = 0,
            TimeSpan timeout = default
        )
            : this(
                socketGuid,
                httpPort,
                timeout
            ) 
        {
            // Zero means no limit, because AcceptWebSocket queues a socket when MaximumAccepted is
            // 0 or Accepted is below it.
            MaximumAccepted = maximumConnections;
        }

        /// <summary>
        /// A default timeout creates no checker. Seconds are truncated, so 1.9 s becomes 1.
        /// </summary>
        private void InitTimeout(TimeSpan timeout)
        {
            if (timeout != default) _timeoutChecker = new TimeoutChecker((int)timeout.TotalSeconds);
        }


        #region Implementation of IAgentSocket

        public WebSocketContext WebSocketContext { get; }
        public HttpListenerContext HttpContext { get; }



        public override IntPtr Handle => IntPtr.Zero;


        /// <summary>
        /// True for an open WebSocket or a running listener. The listener half is what keeps
        /// AcceptHTTPContexts, AcceptWebSocket and AcceptStart looping.
        /// </summary>
        public override bool Connected => (_socket != null && _socket.State == WebSocketState.Open) || (_httpListener != null && _httpListener.IsListening);

        
        /// <summary>
        /// Blocks until SendComplete sets the event, then disposes it, so each async result can be
        /// ended once. A stored error is rethrown, and an IAsyncResult of any other type yields 0.
        /// </summary>
        public override int EndSend(IAsyncResult asyncResult)
        {
            if (asyncResult is WebAgentSocketAsyncResult asyncRes)
            {
                asyncRes.CompleteEvent.WaitOne();
                asyncRes.CompleteEvent.Dispose();
                if (asyncRes.Error != null) throw asyncRes.Error;
                return asyncRes.Size;
            }
            return 0;
        }

        public int Send(byte[] data)
        {
            // A null array fails here on data.Length, before any send starts.
            return Send(data, 0, data.Length, SocketFlags.None);
        }

        public Task<int> SendAsync(Byte[] data, CancellationToken cancelToken = default)
        {
            return BeginSendImpl(new ArraySegment<byte>(data, 0, data.Length), cancelToken);
        }

        public Task Send(ArraySegment<byte> data)
        {
            return SendAsync(data, CancellationToken.None);
        }

        public Task<int> SendAsync(ArraySegment<byte> data, CancellationToken cancelToken = default)
        {
            return BeginSendImpl(data, cancelToken);
        }



        public Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken cancelToken = default)
        {
            return BeginReceiveImpl(buffer, cancelToken);
        }

        /// <summary>
        /// ReceiveStart reads the frame, and ReceiveComplete copies it into the caller's buffer
        /// when BeginReceive used a separate array.
        /// </summary>
        private Task<WebSocketReceiveResult> BeginReceiveImpl(ArraySegment<byte> buffer, CancellationToken cancelToken, WebAgentSocketAsyncResult asyncRes = null, AsyncCallback callback = null)
        {
            return ExecuteCommunication(ReceiveStart, ReceiveComplete, buffer, asyncRes, callback, cancelToken);
        }


        /// <summary>
        /// When the async result's buffer differs from the caller's segment, res.Count bytes are
        /// copied from it to the caller's offset. For example, BeginReceive(buf, 10, 100) reads
        /// into a new 100-byte array, and a 40-byte frame is copied to buf[10..50]. The event is
        /// set even when res is null after a failure, so End* calls do not hang.
        /// </summary>
        void ReceiveComplete(WebSocketReceiveResult res, ArraySegment<byte> buffer, WebAgentSocketAsyncResult asyncRes, AsyncCallback callback)
        {
            if (asyncRes != null)
            {
                if (res != null)
                {
                    // ArraySegment inequality compares array, offset and count, so this holds only
                    // for the separate array that BeginReceive made.
                    if (asyncRes.Buffer != buffer && asyncRes.Buffer.Array != null && buffer.Array != null) Array.Copy(asyncRes.Buffer.Array, asyncRes.Buffer.Offset, buffer.Array, buffer.Offset, res.Count);
                    asyncRes.Size = res.Count;
                    asyncRes.EndOfMessage = res.EndOfMessage;
                }
                asyncRes.CompleteEvent.Set();
                callback?.Invoke(asyncRes);
            }
        }


        private async Task<WebSocketReceiveResult> ReceiveStart(ArraySegment<byte> buffer, WebAgentSocketAsyncResult asyncRes, CancellationToken cancelToken)
        {
            if (_socket == null) throw new ObjectDisposedException("Connection[" + this + "] is not opened for receive");
            // The async result's buffer takes priority over the segment parameter.
            var res = await _socket.ReceiveAsync(asyncRes?.Buffer ?? buffer, GetCancelToken(cancelToken)).ConfigureAwait(false);
            // A Close frame closes this side fully, but the close result is still returned to the
            // caller.
            if (res.MessageType == WebSocketMessageType.Close) await CloseAsync(cancelToken).ConfigureAwait(false) ;
            return res;
        }


        public override IAsyncResult BeginReceive(Byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state)
        {
            // When offset is above 0, a separate size-byte array is read into and later copied
            // back. At offset 0 the caller's array is wrapped directly with count size, and a size
            // of 0 there widens to the whole array because of the constructor's size rule.
            var asyncRes = offset > 0 ? new WebAgentSocketAsyncResult(state, size) : new WebAgentSocketAsyncResult(state, buffer, 0, size);
            // Returns at once. The outcome reaches the caller only through asyncRes.Size,
            // asyncRes.Error and the callback.
            Task.Factory.StartNew(() => BeginReceiveImpl(new ArraySegment<byte>(buffer, offset, size), CancellationToken.None, asyncRes, callback), CancellationToken.None, TaskCreationOptions.PreferFairness, TaskScheduler.Current);
            return asyncRes;
        }

        /// <summary>
        /// Works like EndSend: it waits, disposes the event, rethrows a stored error and returns
        /// the byte count.
        /// </summary>
        public override int EndReceive(IAsyncResult asyncResult)
        {
            if (asyncResult is WebAgentSocketAsyncResult asyncRes)
            {
                asyncRes.CompleteEvent.WaitOne();
                asyncRes.CompleteEvent.Dispose();
                if (asyncRes.Error != null) throw asyncRes.Error;
                return asyncRes.Size;
            }
            return 0;
        }

        public override int SendTo(byte[] buffer, EndPoint remoteEP)
        {
            // Connect throws when a WebSocket already exists, so only the first SendTo can succeed
            // on an instance.
            Connect(remoteEP);
            return Send(buffer);
        }


        /// <summary>
        /// Options are not applied to a WebSocket.
        /// </summary>
        public override void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, int optionValue)
        {

        }


        public override int IOControl(IOControlCode ioControlCode, byte[] optionInValue, byte[] optionOutValue)
        {
            return 0;
        }


        /// <summary>
        /// Always reports ready, whatever the mode.
        /// </summary>
        public override bool Poll(int microSeconds, SelectMode mode)
        {
            return true;
        }


        public override int Receive(byte[] buffer, int offset, int size, SocketFlags socketFlags)
        {
            // Blocks on Result, so failures surface wrapped in AggregateException. A null result,
            // which ExecuteCommunication returns when a WebSocketException hits a closing socket,
            // becomes 0.
            return BeginReceiveImpl(new ArraySegment<byte>(buffer, offset, size), CancellationToken.None).Result?.Count ?? 0;
        }


        public override int Send(byte[] buffer, int offset, int size, SocketFlags socketFlags)
        {
            // Blocks until the send gate and the send both finish. The return value is the segment
            // length.
            return BeginSendImpl(new ArraySegment<byte>(buffer, offset, size), CancellationToken.None).Result;
        }



        public async Task ConnectAsync(EndPoint remoteEP, string url, X509CertificateCollection clientCerts, TimeSpan keepAlive = default(TimeSpan), CancellationToken cancelToken = default(CancellationToken), bool skipCertErrors = false)
        {
            // One connection per instance: a second connect throws even after a failed close
            // leaves _socket set.
            if (_socket != null) throw new Exception("Socket is already connected, addr=" + RemoteEndPoint + ", newAddr=" + remoteEP);
            var socket = new ClientWebSocket();
            // A default keepAlive turns keep-alive pings off.
            socket.Options.KeepAliveInterval = keepAlive == default(TimeSpan) ? Timeout.InfiniteTimeSpan : keepAlive;
            if (clientCerts != null) socket.Options.ClientCertificates = clientCerts;
            socket.Options.SetBuffer(BufferPool.ReceiveBufferSize, BufferPool.SendBufferSize);
            socket.Options.SetRequestHeader("g", SocketGuid.ToString());
            var uri = new Uri("wss://" + remoteEP.Address() + ":" + (_httpPort != 0 ? _httpPort : (remoteEP.Port() == 0 ? RemotePort.Value : remoteEP.Port())) + "/" + url.Trim('/') + "/?g=" + SocketGuid);
            if (Logger.Default.IsDebugSeverity()) Logger.Default.LogDebug("Try connect to , " + uri + ", totalCount=" + Sockets.Count, nameof(AgentSocket));
            // The ServicePointManager callback is process-wide. The first of any concurrent
            // connects saves the caller's callback, and each connect installs its own lambda, so
            // the one in effect belongs to the latest connect. The lambda accepts no errors, any
            // errors when skipCertErrors is set, or chain errors alone when cert.Verify() passes.
            lock (CertificateCallbackLock)
            {
                if (_connecting++ == 0) _callerCertificateCallback = ServicePointManager.ServerCertificateValidationCallback;
                ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                {
                    if (errors == SslPolicyErrors.None || skipCertErrors) return true;
                    if (errors == SslPolicyErrors.RemoteCertificateChainErrors && certificate is X509Certificate2 cert) return cert.Verify();
                    return false;
                };
            }
            try
            {
                await socket.ConnectAsync(uri, GetCancelToken(cancelToken)).ConfigureAwait(false);
            }
            finally
            {
                // the caller's callback comes back only when the last of the concurrent connects is done
                lock (CertificateCallbackLock)
                {
                    if (--_connecting == 0) ServicePointManager.ServerCertificateValidationCallback = _callerCertificateCallback;
                }
            }

            // Assigned only after the handshake succeeds, so a failed connect leaves _socket null
            // and the instance can be connected again.
            _socket = socket;
            AddSocket(remoteEP);
        }

        public override void Connect(EndPoint remoteEP)
        {
            // The default path "websockets/{port}" matches the one Listen(int) builds on the
            // accepting side. A null endpoint gives port 0, and Wait wraps failures in
            // AggregateException.
            ConnectAsync(remoteEP, "websockets/" + (remoteEP?.Port() ?? 0), null, default(TimeSpan), default(CancellationToken), false).Wait();
        }

        /// <summary>
        /// A socket still in None, Connecting, Open or CloseReceived gets a close 60 seconds later
        /// instead of at once. DelayedClose is async void, so Task.Run finishes at its first await
        /// and CloseLight does not wait out the delay.
        /// </summary>
        public async Task CloseLight(CancellationToken cancelToken = default(CancellationToken))
        {
            WebSocket s = _socket;
            if (s != null)
            {
                if (s.State != WebSocketState.Closed && s.State != WebSocketState.CloseSent && s.State != WebSocketState.Aborted)
                {
                    Logger.Default.LogTrace("Websocket is still active for=" + RemoteEndPoint + " delayed closure will be performed.", nameof(WebAgentSocket));
                    await Task.Run(() => DelayedClose(), cancelToken);
                }
                else
                {
                    Logger.Default.LogTrace("Direct close addr=" + RemoteEndPoint, nameof(WebAgentSocket));
                    await CloseAsync(cancelToken).ConfigureAwait(false);
                }
                Logger.Default.LogTrace("Socket close initiation for addr=" + RemoteEndPoint + " processed.", nameof(WebAgentSocket));
            }
        }

        private void StopListen()
        {
            // On success the listener is nulled, so Connected turns false when no WebSocket is
            // open and the accept loops end at their next check; if Close throws, the field stays
            // set.
            var listener = _httpListener;
            if (listener != null)
            {
                try
                {
                    listener.Close();
                    _httpListener = null;
                }
                catch { } //ignore
            }
        }

        /// <summary>
        /// Exceptions are swallowed because an async void method has no task to report them on.
        /// </summary>
        async void DelayedClose()
        {
            try
            {
                var timeout = 60;
                await Task.Delay(timeout * 1000).ConfigureAwait(false);
                Logger.Default.LogTrace("Delay close addr=" + RemoteEndPoint, nameof(WebAgentSocket));
                await CloseAsync().ConfigureAwait(false);
            }
            catch { }
        }

        public async Task CloseAsync(CancellationToken cancelToken = default(CancellationToken))
        {
            // The base state is closed before the WebSocket handshake starts.
            base.Close();
            WebSocket s = _socket;
            if (s != null)
            {
                // The close handshake is skipped when one is already done, has been sent or the
                // socket was aborted; disposal still follows.
                if (s.State != WebSocketState.Closed && s.State != WebSocketState.CloseSent && s.State != WebSocketState.Aborted)
                {
                    if (Logger.Default.IsDebugSeverity()) Logger.Default.LogDebug("Try to close addr=" + RemoteEndPoint + ", state="+s.State, nameof(WebAgentSocket));
                    try
                    {
                        await s.CloseAsync(WebSocketCloseStatus.Empty, string.Empty, GetCancelToken(cancelToken)).ConfigureAwait(false);
                    }
                    catch
                    {
                        // If the full handshake fails, sending only the close frame is tried, and
                        // failures are ignored.
                        try
                        {
                            await s.CloseOutputAsync(WebSocketCloseStatus.Empty, string.Empty, GetCancelToken(cancelToken));
                        }
                        catch { } // ignore
                    }
                }

                try
                {
                    s.Dispose();
                    _socket = null;
                }
                catch {} // ignore
            }
            // Also stops a listener, so one call shuts down both roles; a second call finds
            // _socket null and only repeats StopListen.
            StopListen();
            Logger.Default.LogTrace("Socket closed for addr=" + RemoteEndPoint, nameof(WebAgentSocket));
        }

        public override void Close()
        {
            // Blocks on the async close; it is also what Shutdown calls for any direction.
            CloseAsync().Wait();
        }



        public override void Shutdown(SocketShutdown how)
        {
            Close();
        }
        #endregion

        #region Receive


        #endregion

        #region Send standard

        public override IAsyncResult BeginSend(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state)
        {
            var seg = new ArraySegment<byte>(buffer, offset, size);
            // The async result holds the caller's segment, so SendStart sends exactly that range.
            var asyncRes = new WebAgentSocketAsyncResult(state, seg);
            Task.Factory.StartNew(() => BeginSendImpl(seg, CancellationToken.None, asyncRes, callback), CancellationToken.None, TaskCreationOptions.PreferFairness, TaskScheduler.Current);
            return asyncRes;
        }

        private Task<int> BeginSendImpl(ArraySegment<byte> buffer, CancellationToken cancelToken, WebAgentSocketAsyncResult asyncRes = null, AsyncCallback callback = null)
        {
            return ExecuteCommunication(SendStart, SendComplete, buffer, asyncRes, callback, cancelToken);
        }


        /// <summary>
        /// Size is buffer.Count after a send and 0 after a failure, because ExecuteCommunication
        /// passes default(int) then.
        /// </summary>
        private void SendComplete(int res, ArraySegment<byte> buffer, WebAgentSocketAsyncResult asyncRes, AsyncCallback callback)
        {
            if (asyncRes != null)
            {
                asyncRes.Size = res;
                asyncRes.CompleteEvent.Set();
                callback?.Invoke(asyncRes);
            }
        }


        #endregion

        #region Sequential send


        /// <summary>
        /// True when no send holds the gate. A finishing send hands the gate straight to the next
        /// waiter without reopening it.
        /// </summary>
        private bool _sent = true;
        /// <summary>
        /// Pending senders in arrival order, guarded by locking on this queue.
        /// </summary>
        private readonly Queue<TaskCompletionSource<bool>> _waits = new Queue<TaskCompletionSource<bool>>();


        /// <summary>
        /// The first caller claims the gate and gets a finished task, and later callers get pending
        /// tasks that complete in FIFO order.
        /// </summary>
        private Task WaitSend()
        {
            lock (_waits)
            {
                if (_sent)
                {
                    _sent = false;
                    return Completed;
                }
                var res = new TaskCompletionSource<bool>();
                _waits.Enqueue(res);
                return res.Task;
            }
        }

        private void NotifyWaiters()
        {
            TaskCompletionSource<bool> item = null;
            lock (_waits)
            {
                if (_waits.Count > 0) item = _waits.Dequeue();
                else _sent = true;
            }
            // Completed outside the lock, so continuations of the next sender do not run while the
            // lock is held.
            item?.SetResult(true);
        }

        /// <summary>
        /// Sends the whole segment as one binary message with endOfMessage true and returns its
        /// length; sending 1000 bytes returns 1000. The finally releases the gate even when the
        /// send fails or is cancelled, otherwise every later send would wait forever.
        /// </summary>
        private async Task<int> SendStart(ArraySegment<byte> buffer, WebAgentSocketAsyncResult asyncRes, CancellationToken cancelToken)
        {
            if (_socket == null) throw new ObjectDisposedException("Connection[" + this + "] is not opened for send");
            await WaitSend();
            var res = buffer.Count;
            try
            {
                var buf = asyncRes?.Buffer ?? buffer;
                await _socket.SendAsync(buf, WebSocketMessageType.Binary, true, GetCancelToken(cancelToken)).ConfigureAwait(false);
            }
            finally
            {
                NotifyWaiters();
            }
            return res;
        }


        #endregion

        /// <summary>
        /// A WebSocketException on a socket that is closing, closed or aborted is not treated as an
        /// error: CloseLight runs and default(T) is returned, so Receive gives 0. Any other
        /// exception is stored on asyncRes and rethrown after complete has run. The completion step
        /// therefore always sets the event and calls the callback, even on failure.
        /// </summary>
        private async Task<T> ExecuteCommunication<T, TV>(Func<TV, WebAgentSocketAsyncResult, CancellationToken, Task<T>> action, Action<T, TV, WebAgentSocketAsyncResult, AsyncCallback> complete, TV state, WebAgentSocketAsyncResult asyncRes, AsyncCallback callback, CancellationToken cancelToken)
        {
            T res = default(T);
            Exception error = null;

            try
            {
                res = await action(state, asyncRes, cancelToken).ConfigureAwait(false);
            }
            catch (WebSocketException wex)
            {
                if (_socket != null && (_socket.State == WebSocketState.CloseReceived || _socket.State == WebSocketState.Closed || _socket.State == WebSocketState.CloseSent || _socket.State == WebSocketState.Aborted))
                {
                    if (_socket.State == WebSocketState.Aborted && Logger.Default.IsDebugSeverity()) Logger.Default.LogException("Connection was aborted, socket[" + this + "], action[" + action.Method.Name + "]", wex, nameof(WebAgentSocket), LogType.Debug);
                    await CloseLight(cancelToken).ConfigureAwait(false);
                }
                else if (wex.WebSocketErrorCode == WebSocketError.ConnectionClosedPrematurely)
                    Logger.Default.LogException("Connection was terminated, socket[" + this + "], action[" + action.Method.Name + "]", error = wex, nameof(WebAgentSocket), LogType.Error);
                else
                    Logger.Default.LogException("WebSocket exception, socket[" + this + "], action[" + action.Method.Name + "]", error = wex, nameof(WebAgentSocket), LogType.Error);
            }
            catch (Exception ex)
            {
                error = ex;
                var msg = "Unknown exception, socket[" + this + "], action[" + action.Method.Name + "]";

                // Failures while still connected are logged as errors, and those after
                // disconnection only at debug level 2.
                if (Connected) Logger.Default.LogException(msg, ex, nameof(WebAgentSocket), LogType.Error);
                else
                {
                    if (Logger.Default.IsDebugSeverity(2)) Logger.Default.LogException(msg, ex, nameof(WebAgentSocket), LogType.Debug);
                }
            }
            // Set before complete runs, so End* calls and callbacks see the error as soon as the
            // event fires.
            if (asyncRes != null) asyncRes.Error = error;
            try
            {
                complete(res, state, asyncRes, callback);
            }
            catch (Exception ex)
            {
                Logger.Default.LogException("Complete handler failed to execute, socket[" + this + "], action[" + action.Method.Name + "]", ex, nameof(WebAgentSocket), LogType.Error);
            }
            // Rethrows with the original stack trace instead of the trace of this frame.
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
            return res;
        }



        public override StringBuilder ToString(StringBuilder sb, int verbosity = 1)
        {
            // StringBuilder.Append(null) appends nothing, so each part appears only when a port or
            // socket is present.
            return base.ToString(sb, verbosity).Append(_httpPort != 0 ? ", httpPort=" + _httpPort : null).Append(_socket != null ? ", state=" + _socket.State : null);
        }

        #region Custom

        /// <summary>
        /// Stored only, with no effect on the WebSocket.
        /// </summary>
        public override bool Blocking { get; set; }


        /// <summary>
        /// This is 1 or 0 for open or not, never a byte count.
        /// </summary>
        public override int Available => _socket.State != WebSocketState.Open ? 0 : 1;


        public override void Bind(EndPoint localEP)
        {
            // Only the port is kept; the address is not used.
            _localPort = localEP.Port();
        }

        public override IAgentSocket Accept()
        {
            // Blocks on Result and uses the default socket factory.
            return BeginAcceptImpl(CancellationToken.None).Result;
        }


        public override void Listen(int backlog)
        {
            // The backlog is not used.
            Listen("websockets/" + _localPort);
        }


        public void Listen(string url, string ip = "+")
        {
            ListenImpl("https://" + ip + ":" + (_httpPort == 0 ? _localPort : _httpPort) + "/" + url);
        }


        public void AddAditionalUrl(string url)
        {
            if (_httpListener == null) throw new Exception("There is no opened listener.");
            // HttpListener prefixes must end in "/", so one is appended when missing.
            _httpListener.Prefixes.Add(url.EndsWith("/") ? url : (url + "/"));
            Logger.Default.LogInfo("Additional listening on " + url, nameof(WebAgentSocket));
        }

        private void ListenImpl(string url)
        {
            // One listener per instance; Listen calls throw until CloseAsync or StopListen clears
            // it.
            if (_httpListener != null) throw new Exception("There is already opened listener, " + _url);
            _url = url;
            _httpListener = new HttpListener();
            _httpListener.Prefixes.Add(_url.EndsWith("/") ? _url : (_url + "/"));
            _httpListener.Start();

            // Starts one HTTP loop and one upgrade loop per processor, for example 4 of each on 4
            // cores. They start after Start(), so Connected is already true when they first check
            // it.
            for (var i = 0; i < Environment.ProcessorCount; i++)
            {
                Task.Run(() => AcceptHTTPContexts());
                Task.Run(() => AcceptWebSocket());
            }


            Logger.Default.LogInfo("Listening on " + _url, nameof(WebAgentSocket));
            // Called only after the loops are running.
            Listen(new IPEndPoint(IPAddress.Any, _localPort));
        }


        public override IAsyncResult BeginAccept(AsyncCallback callback, object state)
        {
            var asyncRes = new WebAgentSocketAsyncResult(state);
            // The new socket is handed back through the result's InternalState, which EndAccept
            // reads.
            Task.Factory.StartNew(() => BeginAcceptImpl(CancellationToken.None, asyncRes, callback), CancellationToken.None, TaskCreationOptions.PreferFairness, TaskScheduler.Current);
            return asyncRes;
        }

        public Task<WebAgentSocket> AcceptAsync(CancellationToken cancelToken = default(CancellationToken))
        {
            return BeginAcceptImpl(WebAgentSocketFactory.Instance, cancelToken);
        }

        /// <summary>
        /// The factory decides which WebAgentSocket subclass each accepted connection becomes.
        /// </summary>
        public Task<T> AcceptAsync<T>(IWebAgentSocketFactory<T> socketFactory, CancellationToken cancelToken = default(CancellationToken)) where T: WebAgentSocket
        {
            return BeginAcceptImpl(socketFactory, cancelToken);
        }

        private Task<T> BeginAcceptImpl<T>(IWebAgentSocketFactory<T> socketFactory, CancellationToken cancelToken, WebAgentSocketAsyncResult asyncRes = null, AsyncCallback callback = null) where T : WebAgentSocket
        {
            return ExecuteCommunication(AcceptStart, AcceptComplete, socketFactory, asyncRes, callback, cancelToken);
        }

        private Task<WebAgentSocket> BeginAcceptImpl(CancellationToken cancelToken, WebAgentSocketAsyncResult asyncRes = null, AsyncCallback callback = null)
        {
            return ExecuteCommunication(AcceptStart, AcceptComplete, WebAgentSocketFactory.Instance, asyncRes, callback, cancelToken);
        }

        /// <summary>
        /// InternalState stays null when accepting failed, and EndAccept then rethrows the stored
        /// error.
        /// </summary>
        private void AcceptComplete(IAgentSocket webs, object e, WebAgentSocketAsyncResult asyncRes, AsyncCallback callback)
        {
            if (asyncRes != null)
            {
                asyncRes.InternalState = webs;
                asyncRes.CompleteEvent.Set();
                callback?.Invoke(asyncRes);
            }
        }


        /// <summary>
        /// Blocks on GetContext. Only upgrade requests over TLS on a supporting platform are queued
        /// for the upgrade loops, and every other request gets a 500 and is closed. Exceptions are
        /// logged and the loop goes on while Connected.
        /// </summary>
        void AcceptHTTPContexts()
        {
            while (Connected)
            {
                try
                {
                    var httpCtx = _httpListener.GetContext();

                    if (httpCtx.Request.IsWebSocketRequest && httpCtx.Request.IsSecureConnection)
                    {
                        if (!IsSupported)
                        {
                            // The unsupported case adds an error header and then falls through to
                            // the 500 below.
                            httpCtx.Response.Headers.Add("X-SMP-NSError", "8004200F");
                            if(Logger.Default.IsDebugSeverity(1)) Logger.Default.LogDebug("WebSockets are not supported by current platform, ws request from=" + httpCtx.Request.GetRemoteAddress(), nameof(WebAgentSocket));
                        }
                        else
                        {
                            lock (_http)
                            {
                                _http.Enqueue(httpCtx);
                            }
                            _httpAvailable.Set();
                            // Skips the 500 response, because the context is now owned by an
                            // AcceptWebSocket loop.
                            continue;
                        }
                    }
                    httpCtx.Response.StatusCode = 500;
                    httpCtx.Response.Close();
                }
                catch (Exception ex)
                {
                    Logger.Default.LogException("AcceptHTTPContexts caught exception for: " + this, ex, null, LogType.Warning);
                }
            }
        }

        /// <summary>
        /// HTTP contexts waiting to be upgraded, guarded by locking on the queue itself;
        /// _httpAvailable signals new entries.
        /// </summary>
        private readonly Queue<HttpListenerContext> _http = new Queue<HttpListenerContext>();
        /// <summary>
        /// Upgraded WebSockets waiting for an Accept call, with their HTTP contexts; _wsAvailable
        /// signals new entries.
        /// </summary>
        private readonly Queue<Tuple<HttpListenerContext, HttpListenerWebSocketContext>> _ws = new Queue<Tuple<HttpListenerContext, HttpListenerWebSocketContext>>();
        private readonly AutoResetEvent _httpAvailable = new AutoResetEvent(false);
        private readonly AutoResetEvent _wsAvailable = new AutoResetEvent(false);
        /// <summary>
        /// Counts WebSockets queued over this listener's lifetime, and nothing here decrements it.
        /// </summary>
        private long _wsAccepted;
        /// <summary>
        /// WebSockets currently in _ws; it rises in AcceptWebSocket and falls in GetAcceptedWS.
        /// </summary>
        private long _inQueue;
        private TimeoutChecker _timeoutChecker;

        public long WSAccepted => Interlocked.Read(ref _wsAccepted);

        public long MaximumAccepted { get;  }

        

        public long InQueue => Interlocked.Read(ref _inQueue);


        /// <summary>
        /// Upgrades each context from _http. Under the limit the WebSocket is queued for
        /// AcceptStart; over the limit it is disposed and the request gets a 500 with an error
        /// header. A failed upgrade gets the same response with a different code.
        /// </summary>
        async Task AcceptWebSocket()
        {
            while (Connected)
            {
                var ctx = GetHTTPCtx();
                try
                {
                    string errorCode;
                    try
                    {
                        // No subprotocol is chosen, and the keep-alive interval is set to
                        // TimeSpan.MaxValue.
                        var ws = await ctx.AcceptWebSocketAsync(null, BufferPool.ReceiveBufferSize, TimeSpan.MaxValue).ConfigureAwait(false);
                        if (MaximumAccepted == 0 || Accepted < MaximumAccepted)
                        {
                            lock (_ws)
                            {
                                _ws.Enqueue(new Tuple<HttpListenerContext, HttpListenerWebSocketContext>(ctx, ws));
                            }

                            _wsAvailable.Set();
                            Interlocked.Increment(ref _wsAccepted);
                            Interlocked.Increment(ref _inQueue);
                            continue;
                        }
                        if (Logger.Default.IsDebugSeverity(1)) Logger.Default.LogDebug("Websocket[" + ctx.Request.GetRemoteAddress() + "] cannot be accepted, because maximum limit was reached, [maximum accepted count="
                                                  + MaximumAccepted + "], [actual accepted count=" + Accepted + "]", "WebAgentSocket.AcceptWebSocket");
                        ws.WebSocket.Dispose();
                        errorCode = "0x80042011";
                    }
                    catch (Exception e)
                    {
                        if (Logger.Default.IsDebug)
                        {
                            Logger.Default.LogException("Incorrect websocket received, ws request from: " + ctx.Request.GetRemoteAddress(), e, "WebAgentSocket.AcceptWebSocket", LogType.Error);
                        }
                        errorCode = "0x8000FFFF";
                    }
                    ctx.Response.Headers.Add("X-SMP-NSError", errorCode);
                    ctx.Response.StatusCode = 500;
                    ctx.Response.Close();
                }
                catch (Exception ex)
                {
                    Logger.Default.LogException("AcceptWebSocket caught exception for: " + this, ex,null, LogType.Warning);
                }
            }
        }


        /// <summary>
        /// Blocks a pool thread on the auto-reset event. The count is checked before waiting
        /// because one signal can wake a single loop while several items are queued. WaitOne() with
        /// no timeout only returns true, so this loops until it dequeues a context.
        /// </summary>
        HttpListenerContext GetHTTPCtx()
        {
            while (_http.Count > 0 || _httpAvailable.WaitOne())
            {
                lock (_http)
                {
                    if (_http.Count > 0)
                    {
                        return _http.Dequeue();
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// Same pattern as GetHTTPCtx, but the wait on _wsAvailable is awaited, so no thread is
        /// held.
        /// </summary>
        async Task<Tuple<HttpListenerContext, HttpListenerWebSocketContext>> GetAcceptedWS()
        {
            while ( (_ws.Count > 0) || await _wsAvailable.AsTask().ConfigureAwait(false))
            {
                lock (_ws)
                {
                    if (_ws.Count > 0)
                    {
                        try
                        {
                            return _ws.Dequeue();
                        }
                        finally
                        {
                            // Runs only after a successful dequeue, keeping InQueue in step with
                            // the queue.
                            Interlocked.Decrement(ref _inQueue);
                        }
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// Loops until one queued WebSocket becomes a socket. The GUID comes from the "g" query
        /// value that ConnectAsync clients send, and a new GUID is made when it is absent. A
        /// malformed value makes the Guid constructor throw, and the request is failed and the next
        /// one tried. The cancellation token is not used.
        /// </summary>
        async Task<T> AcceptStart<T>(IWebAgentSocketFactory<T> socketFactory, WebAgentSocketAsyncResult asyncRes, CancellationToken _) where T: WebAgentSocket
        {
            if (_httpListener == null) throw new Exception("No opened listener, port=" + _localPort);
            while (Connected)
            {
                var ctx = await GetAcceptedWS().ConfigureAwait(false);
                try
                {
                    var g = ctx.Item1.Request.QueryString["g"];
                    var socketGuid = !string.IsNullOrEmpty(g) ? new Guid(g) : Guid.NewGuid();
                    return await socketFactory.CreateWebAgentSocket(socketGuid, ctx.Item1.Request.GetRemoteAddress(), ctx.Item2, ctx.Item1, this).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logger.Default.LogException("Exception was caught during WS accept", ex, null, LogType.Warning);
                    try
                    {
                        var errorCode = "0x8000FFFF";
                        var e = ex;
                        // Walks the inner-exception chain for a COMException and reports its code
                        // as hex, for example ErrorCode 255 gives "FF"; otherwise the fallback
                        // code stays.
                        while (e != null)
                        {
                            if (e is COMException cex)
                            {
                                errorCode = cex.ErrorCode.ToString("X");
                                break;
                            }
                            e = e.InnerException;
                        }
                        ctx.Item1.Response.Headers.Add("X-SMP-NSError", errorCode);
                        ctx.Item1.Response.StatusCode = 500;
                        ctx.Item1.Response.Close();
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }
            // Reached only when Connected turns false.
            throw new Exception("Socket was closed, port=" + _localPort);
        }


        public override IAgentSocket EndAccept(IAsyncResult asyncResult)
        {
            if (asyncResult is WebAgentSocketAsyncResult asyncRes)
            {
                asyncRes.CompleteEvent.WaitOne();
                asyncRes.CompleteEvent.Dispose();
                if (asyncRes.Error != null) throw asyncRes.Error;
                // Works like EndReceive, but returns the new socket stored by AcceptComplete.
                return asyncRes.InternalState as IAgentSocket;
            }
            return null;
        }

        /// <summary>
        /// A cancellable, not yet cancelled caller token is used as is. Otherwise the timeout
        /// checker's token is used when one exists. Without a checker, an already cancelled token
        /// becomes None, so it is ignored, and an uncancellable token is passed through.
        /// </summary>
        CancellationToken GetCancelToken(CancellationToken cancelToken)
        {
            if (cancelToken.IsCancellationRequested || !cancelToken.CanBeCanceled)
            {
                if (_timeoutChecker != null) return _timeoutChecker.GetToken();

                if (cancelToken.IsCancellationRequested) return CancellationToken.None;
            }
            return cancelToken;
        }

        #endregion

        /// <summary>
        /// The finished task that WaitSend returns to the caller that claims the send gate.
        /// </summary>
        private static readonly Task Completed = Task.FromResult(true);
        /// <summary>
        /// These three are static because the ServicePointManager callback they manage is shared by
        /// the whole process.
        /// </summary>
        private static readonly object CertificateCallbackLock = new object();
        private static int _connecting;
        private static RemoteCertificateValidationCallback _callerCertificateCallback;


        /// <summary>
        /// Its event is set once by a completion step and never reset. CompletedSynchronously is
        /// always false because every operation runs on a started task.
        /// </summary>
        class WebAgentSocketAsyncResult : IWebAgentSocketAsyncResult
        {
            public WebAgentSocketAsyncResult(Object asyncState)
            {
                AsyncState = asyncState;
                CompleteEvent = new ManualResetEvent(false);
            }


            /// <summary>
            /// Gives the receive a separate array of the requested size.
            /// </summary>
            public WebAgentSocketAsyncResult(Object asyncState, int size) : this(asyncState, new byte[size])
            {
            }


            public WebAgentSocketAsyncResult(Object asyncState, byte[] buffer, int offset = 0, int size = 0) : this(
                asyncState)
            {
                // A size of 0 means the whole array from offset, so a zero-length read cannot be
                // expressed through this constructor.
                Buffer = new ArraySegment<byte>(buffer, offset, size == 0 ? buffer.Length : size);
            }


            public WebAgentSocketAsyncResult(Object asyncState, ArraySegment<byte> buffer) : this(asyncState)
            {
                Buffer = buffer;
            }

            public int Size { get; set; }
            public ArraySegment<byte> Buffer { get; }
            public ManualResetEvent CompleteEvent { get; }
            /// <summary>
            /// Holds the accepted socket for accept operations and is unused by send and receive.
            /// </summary>
            public object InternalState { get; set; }
            public bool IsCompleted => AsyncWaitHandle.WaitOne(0);
            public WaitHandle AsyncWaitHandle => CompleteEvent;
            public Object AsyncState { get; }
            public Boolean CompletedSynchronously => false;
            public bool EndOfMessage { get; set; }
            public Exception Error { get; set; }
        }

        public interface IWebAgentSocketAsyncResult : IAsyncResult
        {
            /// <summary>
            /// Lets Begin/EndReceive callers see whether the last frame ended a message;
            /// ReceiveComplete sets it.
            /// </summary>
            bool EndOfMessage { get; }
        }

        public delegate void SocketReceive(byte[] data, int length);
    }

}
