/*
 * Default factory for the server. It builds a plain WebAgentSocket from the data gathered when a
 * connection is accepted and returns it as a Task that is already complete. A single shared
 * instance is created lazily through a thread-safe Lazy.
 */
using System.Net;
using System.Net.WebSockets;
using System.Threading.Tasks;

namespace Alvovio.WebSockets
{
    public class WebAgentSocketFactory : IWebAgentSocketFactory<WebAgentSocket>
    {        
        public static WebAgentSocketFactory Instance => _instance.Value;

        private static readonly System.Lazy<WebAgentSocketFactory> _instance =
            new System.Lazy<WebAgentSocketFactory>(() => new WebAgentSocketFactory());

        public Task<WebAgentSocket> CreateWebAgentSocket(
            System.Guid socketGuid,
            IPEndPoint remote,
            HttpListenerWebSocketContext wsCtx,
            HttpListenerContext httpCtx,
            WebAgentSocket acceptor)
        {
            // No asynchronous work is needed here, so Task.FromResult wraps the new socket
            // directly.
            return Task.FromResult(new WebAgentSocket(
                socketGuid, remote, wsCtx, httpCtx, acceptor));
        }
    }
}
