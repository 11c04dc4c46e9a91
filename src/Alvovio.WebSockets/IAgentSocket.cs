/*
 * Declares the socket contract shared by plain TCP and web socket agents. Its members follow the
 * shape of System.Net.Sockets.Socket, with blocking calls, Begin/End asynchronous pairs, options
 * and shutdown. Accept and EndAccept return IAgentSocket, so accepted connections stay behind this
 * interface.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Alvovio.WebSockets
{
  /// <summary>
  /// Socket of an agent: plain TCP, web socket, or both behind one server.
  /// </summary>
  public interface IAgentSocket : IDisposable
  {
    /// <summary>
    /// Identifies the socket, and the echo example uses it to address sends back to the same agent.
    /// </summary>
    Guid SocketGuid { get; }
    EndPoint RemoteEndPoint { get; }
    EndPoint LocalEndPoint { get; }
    bool Connected { get; }
    bool ClientSocket { get; }
    bool Blocking { get; set; }
    int Available { get; }
    IntPtr Handle { get; }
    void Bind(EndPoint localEP);
    void Listen(int backlog);
    IAgentSocket Accept();
    IAsyncResult BeginAccept(AsyncCallback callback, object state);
    IAgentSocket EndAccept(IAsyncResult asyncResult);
    void Connect(EndPoint remoteEP);
    int Send(byte[] buffer, int offset, int size, SocketFlags socketFlags);
    IAsyncResult BeginSend(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state);
    int EndSend(IAsyncResult asyncResult);
    int SendTo(byte[] buffer, EndPoint remoteEP);
    int Receive(byte[] buffer, int offset, int size, SocketFlags socketFlags);
    IAsyncResult BeginReceive(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state);
    int EndReceive(IAsyncResult asyncResult);
    void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, int optionValue);
    int IOControl(IOControlCode ioControlCode, byte[] optionInValue, byte[] optionOutValue);
    bool Poll(int microSeconds, SelectMode mode);
    void Shutdown(SocketShutdown how);
    void Close();
  }

  /// <summary>
  /// Declares no members, so any type can implement it.
  /// </summary>
  public interface IAgentSocketData
  {
  }
}
