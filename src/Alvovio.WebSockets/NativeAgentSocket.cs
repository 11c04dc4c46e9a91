/*
 * Wraps a System.Net.Sockets.Socket so that it can be used through the AgentSocket base type,
 * forwarding nearly every member directly to the native socket. Each wrapper is given a new Guid
 * when it is created. A socket made for connecting or listening has no acceptor. Each socket
 * returned by Accept or EndAccept is wrapped in a new instance whose acceptor is the listening
 * wrapper. After a successful Connect, accept, SendTo or Listen, the relevant endpoint is also
 * passed to the base class, so those calls do more than forward to the native socket.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Alvovio.WebSockets
{
    // ReSharper disable PossibleNullReferenceException
    public class NativeAgentSocket : AgentSocket
    {
        private readonly Socket _socket;

        /// <summary>
        /// Creates and owns a fresh native socket; the base is given a null acceptor because this
        /// instance was not produced by an accept.
        /// </summary>
        internal NativeAgentSocket(AddressFamily addressFamily, SocketType socketType,
            ProtocolType protocolType) : base(Guid.NewGuid(), null)
        {
            _socket = new Socket(addressFamily, socketType, protocolType);
        }

        /// <summary>
        /// Wraps a socket already returned by a native accept; acceptor is the listening wrapper
        /// that produced it.
        /// </summary>
        internal NativeAgentSocket(Socket socket, IAgentSocket acceptor) :
            base(Guid.NewGuid(), acceptor)
        {
            _socket = socket;
            // An accepted socket is already connected, so its remote endpoint can be passed to the
            // base class right away.
            AddSocket(_socket.RemoteEndPoint);
        }

        public override EndPoint RemoteEndPoint => _socket.RemoteEndPoint;

        public override EndPoint LocalEndPoint => _socket.LocalEndPoint;

        public override IntPtr Handle => _socket.Handle;

        public override bool Connected => _socket.Connected;

        public override bool Blocking
        {
            get => _socket.Blocking;
            set => _socket.Blocking = value;
        }

        public override int Available => _socket.Available;

        public override IAsyncResult BeginReceive(
            byte[] buffer,
            int offset,
            int size,
            SocketFlags socketFlags,
            AsyncCallback callback,
            object state)
        {
            return _socket.BeginReceive(buffer, offset, size, socketFlags, callback, state);
        }

        public override int Send(byte[] buffer, int offset, int size, SocketFlags socketFlags)
        {
            return _socket.Send(buffer, offset, size, socketFlags);
        }

        public override void Connect(EndPoint remoteEP)
        {
            _socket.Connect(remoteEP);
            // Socket.Connect throws on failure, so AddSocket is reached only for a connection that
            // succeeded.
            AddSocket(remoteEP);
        }

        public override void Close()
        {
            // The base class is closed first, and the native socket is closed after it.
            base.Close();
            _socket.Close();
        }

        public override void Shutdown(SocketShutdown how)
        {
            _socket.Shutdown(how);
        }

        public override IAsyncResult BeginAccept(
            AsyncCallback callback,
            object state)
        {
            return _socket.BeginAccept(callback, state);
        }

        public override IAgentSocket EndAccept(IAsyncResult asyncResult)
        {
            // Each completed asynchronous accept is wrapped in a new instance, with its own Guid
            // and this listener as acceptor, just as Accept does.
            return new NativeAgentSocket(_socket.EndAccept(asyncResult), this);
        }

        public override IAsyncResult BeginSend(byte[] buffer,
            int offset,
            int size,
            SocketFlags socketFlags,
            AsyncCallback callback,
            object state)
        {
            return _socket.BeginSend(buffer, offset, size, socketFlags, callback, state);
        }

        public override int EndSend(IAsyncResult asyncResult)
        {
            return _socket.EndSend(asyncResult);
        }

        public override int EndReceive(IAsyncResult asyncResult)
        {
            return _socket.EndReceive(asyncResult);
        }

        public override void Bind(EndPoint localEP)
        {
            _socket.Bind(localEP);
        }

        public override void Listen(int backlog)
        {
            _socket.Listen(backlog);
            // LocalEndPoint is read after Bind and the native Listen, so it holds the actual bound
            // endpoint, including an OS-chosen port when the socket was bound to port 0.
            Listen(_socket.LocalEndPoint);
        }

        public override IAgentSocket Accept()
        {
            // Blocks until a client connects, then wraps the result the same way EndAccept does.
            return new NativeAgentSocket(_socket.Accept(), this);
        }

        public override int SendTo(byte[] buffer, EndPoint remoteEP)
        {
            var result = _socket.SendTo(buffer, remoteEP);
            // SendTo throws on failure, so the destination is passed to the base class only after
            // a send that did not throw.
            AddSocket(remoteEP);
            return result;
        }

        public override void SetSocketOption(
            SocketOptionLevel optionLevel,
            SocketOptionName optionName,
            int optionValue)
        {
            _socket.SetSocketOption(optionLevel, optionName, optionValue);
        }

        public override int IOControl(IOControlCode ioControlCode,
            byte[] optionInValue, byte[] optionOutValue)
        {
            return _socket.IOControl(ioControlCode, optionInValue, optionOutValue);
        }

        public override bool Poll(int microSeconds, SelectMode mode)
        {
            return _socket.Poll(microSeconds, mode);
        }

        public override int Receive(byte[] buffer, int offset, int size,
            SocketFlags socketFlags)
        {
            return _socket.Receive(buffer, offset, size, socketFlags);
        }
    }
}
