/*
 * Chooses between native, WebSocket and mixed socket implementations from registry settings that
 * are read once and cached, and tracks every open socket in a shared dictionary keyed by its GUID.
 * Subclasses do the actual I/O; this base class calls AddSocket to register a socket, and Close to
 * unregister it. A socket created by a listening socket holds that listener as its acceptor, and
 * the listener's accepted count goes up when the child registers and down when it closes. The
 * static factories pick the concrete class from the cached socket type.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Threading;
using Alvovio.WebSockets;
using System.Diagnostics;
using System.Net.Sockets;
using System.Collections.Generic;

#pragma warning disable 168
// ReSharper disable UseStringInterpolation
// ReSharper disable ArrangeThisQualifier
// ReSharper disable ExceptionNotDocumented
// ReSharper disable InconsistentNaming
// ReSharper disable ReferenceEqualsWithValueType

namespace Alvovio.WebSockets
{
  /// <summary>
  /// This class implements operation with socket.
  /// </summary>
  public abstract class AgentSocket : IAgentSocket, IDisposable, IAgentSocketData, IWebSocketsFormattable
  {
    /// <summary>
    /// The value is read on first use only. A missing value gives Native, a numeric value is cast
    /// straight to the enum (for example "3" gives Mixed), any other text gives WebSocket, and a
    /// registry error is traced and falls back to Native.
    /// </summary>
    internal static readonly Lazy <AgentSocketType> WebSocket = new Lazy <AgentSocketType>(
      ()=>
      {
        try
        {
          object socketType = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Brareza\eXpress\Notification Server", "WebSocket", null);
          if (socketType == null)
            return AgentSocketType.Native;
          int intSocketType;
          if (int.TryParse(socketType.ToString(), out intSocketType))
            return (AgentSocketType) intSocketType;
          else
            return AgentSocketType.WebSocket;
        }
        catch (Exception ex)
        {
          Trace.WriteLine("Cannot get access to registry: " + ex, "Common.WebSocket");
        }
        return AgentSocketType.Native;
      });

    internal static readonly Lazy <bool> EnableTrace = new Lazy <bool>(
      ()=>
      {
        try
        {
          // Tracing is on whenever the value exists, whatever it holds.
          return Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Brareza\eXpress\Notification Server", "WebSocketTrace", null) != null;
        }
        catch (Exception ex)
        {
          Trace.WriteLine("Cannot get access to registry: " + ex, "Common.WebSocketTrace");
        }
        return false;
      });

    internal static readonly Lazy <int> Port = new Lazy <int>(
      ()=>
      {
        try
        {
          int portNum;
          // A missing value comes back as the empty default, so TryParse fails and 443 is
          // returned. Appending "" turns a null into an empty string before parsing.
          if (Int32.TryParse(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Brareza\eXpress\Notification Server", "WebSocketPort", string.Empty) + "", out portNum)) return portNum;
        }
        catch (Exception ex)
        {
          Trace.WriteLine("Cannot get access to registry: " + ex, "Common.WebSocketPort");
        }
        return 443;
      });

    /// <summary>
    /// Used for client sockets by CreateSocket, while Port is used for server sockets. A missing or
    /// non-numeric value gives 443.
    /// </summary>
    internal static readonly Lazy <int> RemotePort = new Lazy <int>(
      () =>
      {
        try
        {
          int portNum;
          if (Int32.TryParse(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Brareza\eXpress\Notification Server", "WebSocketRemotePort", string.Empty) + "", out portNum)) return portNum;
        }
        catch (Exception ex)
        {
          Trace.WriteLine("Cannot get access to registry: " + ex, "Common.WebSocketRemotePort");
        }
        return 443;
      });

    /// <summary>
    /// Shared by every socket in the process. AddSocket and Close lock the dictionary itself, and
    /// other writers must take the same lock.
    /// </summary>
    public static Dictionary <Guid, IAgentSocket> Sockets = new Dictionary <Guid, IAgentSocket>();

    /// <summary>
    /// Flag values, so Mixed (3) is Native (1) combined with WebSocket (2).
    /// </summary>
    [Flags]
    public enum AgentSocketType
    {
      Native = 0x01,
      WebSocket = 0x02,
      Mixed = Native | WebSocket,
    }

    #region constructors ===========================
    /// <summary>
    /// acceptor is the listening socket that produced this one, or null for sockets created
    /// directly. Its accepted counter is only touched through AddSocket and Close.
    /// </summary>
    protected AgentSocket(Guid socketGuid, IAgentSocket acceptor = null)
    {
      _acceptor = acceptor;
      SocketGuid = socketGuid;
    }
    #endregion

    #region properties ==============================

    /// <summary>
    /// Return socketGuid
    /// </summary>
    public Guid SocketGuid { get; }

    private EndPoint _remoteAddress;
    private EndPoint _localAddress;
    private readonly IAgentSocket _acceptor;
    private bool _listenMode;
    private long _accepted;

    /// <summary>
    /// Return remote address of client socket. 
    /// </summary>
    public virtual EndPoint RemoteEndPoint => _remoteAddress;

    /// <summary>
    /// Return local address if it is server socket.
    /// </summary>
    public virtual EndPoint LocalEndPoint => _localAddress;
    #endregion

    #region methods  ===============================

    /// <summary>
    /// This method closes internal channel.
    /// </summary>
    public virtual void Close()
    {
      // Removes this socket from the shared dictionary and lowers the acceptor's count. The debug
      // line is written only when an entry was actually removed, so a repeated Close does not log
      // again.
      bool removed;
      lock (Sockets)
      {
        removed = Sockets.Remove(SocketGuid);
      }

      (_acceptor as AgentSocket)?.DecrementAccepted();

      if (removed && Logger.Default.IsDebugSeverity(3))
        Logger.Default.LogDebug("Socket closed, " + this + ", sockets count=" + Sockets.Count, "AgentSocket");
    }

    /// <summary>
    /// This method is implementation Dispose pattern see MSDN:
    /// http://msdn.microsoft.com/en-us/library/ms244737.aspx
    /// </summary>
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    public abstract IAsyncResult BeginReceive(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state);
    public abstract int Send(byte[] buffer, int offset, int size, SocketFlags socketFlags);
    public abstract void Shutdown(SocketShutdown how);
    public abstract IAsyncResult BeginAccept(AsyncCallback callback, object state);
    public abstract IAgentSocket EndAccept(IAsyncResult asyncResult);
    public abstract IAsyncResult BeginSend(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state);
    public abstract int EndSend(IAsyncResult asyncResult);
    public abstract bool Connected { get; }
    public abstract int EndReceive(IAsyncResult asyncResult);
    public abstract bool Blocking { get; set; }
    public abstract void Bind(EndPoint localEp);
    public abstract void Listen(int backlog);
    public abstract IAgentSocket Accept();
    public abstract int SendTo(byte[] buffer, EndPoint remoteEp);
    public abstract void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, int optionValue);
    public abstract int IOControl(IOControlCode ioControlCode, byte[] optionInValue, byte[] optionOutValue);
    public abstract bool Poll(int microSeconds, SelectMode mode);
    public abstract int Receive(byte[] buffer, int offset, int size, SocketFlags socketFlags);
    public abstract int Available { get; }
    public abstract IntPtr Handle { get; }
    public abstract void Connect(EndPoint remoteEp);

    /// <summary>
    /// True unless Listen(EndPoint) has been called on this instance.
    /// </summary>
    public bool ClientSocket { get { return !_listenMode; } }

    /// <summary>
    /// The number of sockets this listener has accepted that have registered and not yet closed. It
    /// is read atomically because children update it from other threads.
    /// </summary>
    protected long Accepted => Interlocked.Read(ref _accepted);

    /// <summary>
    /// This method is mandatory call to initialize listen socket
    /// </summary>
    /// <param name="localEp"></param>
    public void Listen(EndPoint localEp)
    {
      // Must be set before AddSocket, so that ToString and ClientSocket already treat the socket
      // as a listener when it is logged. A listener is registered with no remote address.
      _listenMode = true;
      AddSocket(null, localEp);
    }

    /// <summary>
    /// Stores both endpoints and registers the socket under SocketGuid, replacing any entry that
    /// has the same GUID. It then bumps the acceptor's count, so each call should be paired with
    /// one Close.
    /// </summary>
    protected void AddSocket(EndPoint remoteEp, EndPoint localEp = null)
    {
      _remoteAddress = remoteEp;
      _localAddress = localEp;
      lock (Sockets)
      {
        Sockets[SocketGuid] = this;
      }

      (_acceptor as AgentSocket)?.IncrementAccepted();
      if (Logger.Default.IsDebugSeverity(3))
        Logger.Default.LogDebug("Socket opened: " + this + ", total sockets=" + Sockets.Count, "AgentSocket");
    }

    public override string ToString()
    {
      return new StringBuilder().AppendVerbose(this).ToString();
    }

    /// <summary>
    /// A listener prints "local=&lt;addr&gt;, acceptor". Any other socket prints its peer, then in
    /// brackets the acceptor's own text (or its local address when there is no acceptor), then its
    /// GUID.
    /// </summary>
    public virtual StringBuilder ToString(StringBuilder sb, int verbosity = 1)
    {
      if (_listenMode)
        sb.Append("local=").Append(_localAddress).Append(", acceptor");
      else
        sb.Append("peer=").Append(_remoteAddress).Append(" (").Append((object) _acceptor ?? _localAddress).Append("), sock-id=").Append(SocketGuid);
      return sb;
    }

    // This method is implementation Dispose pattern.
    public virtual void Dispose(bool disposing)
    {
      // Exceptions from Close are swallowed, so neither Dispose nor the finalizer thread throws.
      try
      {
        Close();
      }
      catch
      {
      }
    }

    /// <summary>
    /// A socket that was never disposed is still removed from the shared dictionary here. While it
    /// is registered in that dictionary it stays reachable, so it is not collected.
    /// </summary>
    ~AgentSocket()
    {
      Dispose(false);
    }
    #endregion methods

    #region static

    public static IAgentSocket CreateSocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType)
    {
      // Both WebSocket and Mixed give a client WebAgentSocket aimed at RemotePort. The address
      // family, socket type and protocol only matter for the native socket.
      if (WebSocket.Value != AgentSocketType.Native)
      {
        return new WebAgentSocket(null, RemotePort.Value);
      }
      else
      {
        return new NativeAgentSocket(addressFamily, socketType, protocolType);
      }
    }
    public static IAgentSocket CreateServerSocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType)
    {
      // Mixed gives a MixedServerAgentSocket, WebSocket gives a WebAgentSocket on Port, and Native
      // gives a plain native socket.
      if (WebSocket.Value != AgentSocketType.Native)
      {
        if (WebSocket.Value == AgentSocketType.Mixed)
        {
          return new MixedServerAgentSocket(addressFamily, socketType, protocolType);
        }
        else
        {
          return new WebAgentSocket(null, Port.Value);
        }
      }
      else
      {
        return new NativeAgentSocket(addressFamily, socketType, protocolType);
      }
    }

    /// <summary>
    /// Called through the child's reference to its acceptor, so Interlocked keeps concurrent
    /// accepts and closes from losing counts.
    /// </summary>
    private long IncrementAccepted()
    {
      return Interlocked.Increment(ref _accepted);
    }

    private void DecrementAccepted()
    {
      Interlocked.Decrement(ref _accepted);
    }
    #endregion
  }
}
