/*
 * Presents one listening socket that accepts connections from both a native socket and a WebSocket
 * listener, returning whichever connection arrives first. Bind, Listen, Shutdown, Close and
 * Dispose go to both, the web listener first, while Blocking, Handle and LocalEndPoint come from
 * the native socket alone. Each side keeps at most one pending accept task in a field. The side
 * that loses a race keeps its task, so the next accept reuses it instead of starting another.
 * BeginAccept runs the same race on a task and completes a private IAsyncResult that EndAccept
 * waits on.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;

namespace Alvovio.WebSockets
{
    [UsedImplicitly]
    public class MixedServerAgentSocket: IAgentSocket
    {
        #region implementation
        private readonly NativeAgentSocket _nativeSocket;

        private readonly WebAgentSocket _webSocket;

        /// <summary>
        /// Null when no accept is pending on that side. Set when an accept starts, and cleared once
        /// its result is taken.
        /// </summary>
        private Task<IAgentSocket> _nativeSocketAccept;
        private Task<WebAgentSocket> _webSocketAccept;

        public MixedServerAgentSocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType)
        {
            _nativeSocket = new NativeAgentSocket(addressFamily, socketType, protocolType);
            _webSocket = new WebAgentSocket(null, AgentSocket.Port.Value);
        }

        /// <summary>
        /// Completed only by the private BeginAccept. The event is set before the callback runs, so
        /// calling EndAccept inside the callback returns at once.
        /// </summary>
        private class AsyncResult : System.IAsyncResult
        {
            public AsyncResult(object asyncState)
            {
                AsyncState = asyncState;
                CompleteEvent = new ManualResetEvent(false);
            }

            public IAgentSocket Socket { get; set; }

            public ManualResetEvent CompleteEvent { get; }

            /// <summary>
            /// Polls the event without waiting. Once EndAccept has disposed the event, this throws
            /// ObjectDisposedException.
            /// </summary>
            public bool IsCompleted => AsyncWaitHandle.WaitOne(0);

            public WaitHandle AsyncWaitHandle => CompleteEvent;

            public object AsyncState { get; }

            public bool CompletedSynchronously => false;
        }

        public IAgentSocket Accept()
        {
            // Blocks the caller until either side accepts. A failure surfaces from Result wrapped
            // in an AggregateException.
            return AcceptImpl().Result;
        }

        private async Task<IAgentSocket> AcceptImpl()
        {
            // Starts a new web accept only if none is still pending from an earlier race.
            if (_webSocketAccept == null)
                _webSocketAccept = _webSocket.AcceptAsync(CancellationToken.None);

            if (_nativeSocketAccept == null)
                _nativeSocketAccept = Task.Factory.StartNew(() => {
                    // We need to return w/i 1-2sec, but accept is blocked forever, so that Accept should be called on seprate thread (eventually via IOCompetion port)
                    return _nativeSocket.Accept();
                }, CancellationToken.None, TaskCreationOptions.PreferFairness, TaskScheduler.Current);
            // The first task to finish wins. The other task stays stored and is awaited again on
            // the next call.
            var ts = await Task.WhenAny(_webSocketAccept, _nativeSocketAccept);
            IAgentSocket res;
            if (ts == _webSocketAccept)
            {
                var socket = _webSocketAccept;
                // The field is cleared before Result is read, so even if the accept failed or
                // returned null, the next call starts a fresh one.
                _webSocketAccept = null;
                // The task has already completed, so Result does not block, but it rethrows a
                // fault as an AggregateException.
                res = socket.Result;
                if (res == null)
                    throw new Exception("Cannot Accept web scocket");
            }
            else
            {
                var socket = _nativeSocketAccept;
                _nativeSocketAccept = null;
                res = socket.Result;
            }
            return res;
        }

        private async Task BeginAccept(AsyncResult asyncRes, AsyncCallback callback)
        {
            IAgentSocket res = null;
            try
            {
                res = await AcceptImpl().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // On failure, res stays null and completion still proceeds, so EndAccept then
                // returns null.
                Logger.Default.LogException("Exception occured during accept", e, "MixedServerAgentSocket");
            }

            try
            {
                if (asyncRes != null)
                {
                    // Stores the socket before setting the event so that a waiter in EndAccept
                    // sees it.
                    asyncRes.Socket = res;
                    asyncRes.CompleteEvent.Set();
                    callback?.Invoke(asyncRes);
                }
            }
            catch (Exception e)
            {
                Logger.Default.LogException("Complete handler failed to execute", e, "MixedServerAgentSocket");
            }
        }

        #endregion

        public IAsyncResult BeginAccept(AsyncCallback callback, object state)
        {
            AsyncResult res = new AsyncResult(state);
            // Returns at once while the accept runs on a task. The inner task is discarded because
            // it logs its own errors.
            Task.Factory.StartNew(() => {
                _ = BeginAccept(res, callback);
            }, CancellationToken.None, TaskCreationOptions.PreferFairness, TaskScheduler.Current);
            return res;
        }

        public IAgentSocket EndAccept(IAsyncResult asyncResult)
        {
            if (asyncResult is AsyncResult r)
            {
                // Waits for completion and then disposes the event, so each result can be ended
                // only once.
                r.CompleteEvent.WaitOne();
                r.CompleteEvent.Dispose();
                return r.Socket;
            }
            // A result not created by BeginAccept yields null instead of an exception.
            return null;
        }

        public void Bind(EndPoint localEP)
        {
            // Both listeners receive the same endpoint.
            _webSocket.Bind(localEP);
            _nativeSocket.Bind(localEP);
        }

        public void Close()
        {
            _webSocket.Close();
            _nativeSocket.Close();
        }

        public void Dispose()
        {
            _webSocket.Dispose();
            _nativeSocket.Dispose();
        }

        public void Listen(int backlog)
        {
            _webSocket.Listen(backlog);
            _nativeSocket.Listen(backlog);
        }

        public void Shutdown(SocketShutdown how)
        {
            _webSocket.Shutdown(how);
            _nativeSocket.Shutdown(how);
        }

        public bool Blocking
        {
            get { return _nativeSocket.Blocking; }
            set { _nativeSocket.Blocking = value; }
        }
        
        public IntPtr Handle => _nativeSocket.Handle;

        public bool ClientSocket => false;
        #region Not Implemented / not Needed IAgentSocket implementation

        public int Available
        {
            get { throw new NotSupportedException(); }
        }

        public Guid SocketGuid
        {
            get { throw new NotSupportedException();}
        }

        public bool Connected
        {
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Returns null instead of throwing, unlike the neighbouring members.
        /// </summary>
        public EndPoint RemoteEndPoint
        {
            get { return null; }
        }

        public EndPoint LocalEndPoint
        {
            get { return _nativeSocket.LocalEndPoint; }
        }

        public int EndSend(IAsyncResult asyncResult)
        {
            throw new NotSupportedException();
        }

        public IAsyncResult BeginSend(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state)
        {
            throw new NotSupportedException();
        }

        public int SendTo(byte[] buffer, EndPoint remoteEP)
        {
            throw new NotSupportedException();
        }

        public void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, int optionValue)
        {
            throw new NotSupportedException();
        }

        public int IOControl(IOControlCode ioControlCode, byte[] optionInValue, byte[] optionOutValue)
        {
            throw new NotSupportedException();
        }

        public bool Poll(int microSeconds, SelectMode mode)
        {
            throw new NotSupportedException();
        }

        public int Receive(byte[] buffer, int offset, int size, SocketFlags socketFlags)
        {
            throw new NotSupportedException();
        }

        public IAsyncResult BeginReceive(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state)
        {
            throw new NotSupportedException();
        }

        public int Send(byte[] buffer, int offset, int size, SocketFlags socketFlags)
        {
            throw new NotSupportedException();
        }

        public void Connect(EndPoint remoteEP)
        {
            throw new NotSupportedException();
        }

        public int EndReceive(IAsyncResult asyncResult)
        {
            throw new NotSupportedException();
        }
        #endregion
    }
}
