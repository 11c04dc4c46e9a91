using System;
using System.Net;
using System.Net.WebSockets;
using System.Threading.Tasks;

namespace Alvovio.WebSockets
{
    /// <summary>
    /// Creates the socket of each web socket that a listener accepts.
    /// </summary>
    public interface IWebAgentSocketFactory<T> where T : WebAgentSocket
    {
        /// <summary>
        /// WebAgentSocketServer keys each returned socket by its SocketGuid; a duplicate guid makes
        /// its Add throw, and that socket is closed.
        /// </summary>
        Task<T> CreateWebAgentSocket(Guid socketGuid, IPEndPoint remote, HttpListenerWebSocketContext wsCtx, HttpListenerContext httpCtx, WebAgentSocket acceptor);
    }
}
