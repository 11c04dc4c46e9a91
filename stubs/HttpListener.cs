// Stand-in for the host part of System.Net.HttpListener that Windows gives (http.sys with web sockets).
// Mono's HttpListener serves no web sockets (IsWebSocketRequest is always false, AcceptWebSocketAsync
// throws NotImplementedException) and .NET's HttpListener on Linux has no HTTPS, so off Windows the
// library compiles this file in their place. It listens on each prefix's port, serves TLS with the
// certificate whose PFX path the environment variable ALVOVIO_WEBSOCKETS_CERT names, reads the request
// head and answers web-socket requests with the handshake of RFC 6455; the frames are the served
// package System.Net.WebSockets.WebSocketProtocol's. Only what the library and its tests use is here.

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace System.Net.WebSockets
{
    /// <summary>
    /// Read by WebAgentSocket.IsSupported, as Windows' own is: this stand-in serves web sockets.
    /// </summary>
    internal static class WebSocketProtocolComponent
    {
        private static bool IsSupported => true;
    }
}

namespace Alvovio.WebSockets
{
    public class HttpListener
    {
        private const string CertificateVariable = "ALVOVIO_WEBSOCKETS_CERT";

        private readonly Dictionary<int, TcpListener> _listeners = new Dictionary<int, TcpListener>();
        private readonly BlockingCollection<HttpListenerContext> _contexts = new BlockingCollection<HttpListenerContext>();
        private X509Certificate2 _certificate;

        public HttpListener()
        {
            Prefixes = new PrefixCollection(this);
        }

        /// <summary>
        /// Prefixes such as https://+:443/websockets/; one added after Start is served at once.
        /// </summary>
        public Collection<string> Prefixes { get; }

        public bool IsListening { get; private set; }

        public void Start()
        {
            var path = Environment.GetEnvironmentVariable(CertificateVariable);
            if (string.IsNullOrEmpty(path)) throw new InvalidOperationException("Set " + CertificateVariable + " to the PFX of the server's certificate");
            _certificate = new X509Certificate2(path);
            IsListening = true;
            foreach (var prefix in Prefixes) Listen(prefix);
        }

        public HttpListenerContext GetContext()
        {
            return _contexts.Take();
        }

        public void Close()
        {
            IsListening = false;
            lock (_listeners)
            {
                foreach (var listener in _listeners.Values) listener.Stop();
            }
            _contexts.CompleteAdding();
        }

        private static Match ParsePrefix(string prefix)
        {
            // A prefix without a trailing slash passes this pattern, although
            // System.Net.HttpListener rejects one with ArgumentException; the host is used only to
            // choose the bound address, and a name such as + binds all addresses.
            var match = Regex.Match(prefix, @"^https?://(?<host>.+):(?<port>\d+)(?<path>/.*)$");
            if (!match.Success) throw new ArgumentException("Prefix needs a host, a port and a path: " + prefix);
            return match;
        }

        private void Listen(string prefix)
        {
            var match = ParsePrefix(prefix);
            var port = int.Parse(match.Groups["port"].Value);
            TcpListener listener;
            lock (_listeners)
            {
                if (_listeners.ContainsKey(port)) return;
                listener = IPAddress.TryParse(match.Groups["host"].Value, out var address) ? new TcpListener(address, port) : TcpListener.Create(port);
                listener.Start();
                _listeners[port] = listener;
            }
            Task.Run(() => Accept(listener));
        }

        private async Task Accept(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch (Exception) when (IsListening)
                {
                    continue;
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Receive(client));
            }
        }

        private async Task Receive(TcpClient client)
        {
            try
            {
                var ssl = new SslStream(client.GetStream(), false);
                await ssl.AuthenticateAsServerAsync(_certificate, false, SslProtocols.Tls12, false).ConfigureAwait(false);
                var remote = (IPEndPoint) client.Client.RemoteEndPoint;
                if (remote.Address.IsIPv4MappedToIPv6) remote = new IPEndPoint(remote.Address.MapToIPv4(), remote.Port);
                var context = new HttpListenerContext(ssl, await HttpListenerRequest.Read(ssl, remote).ConfigureAwait(false));
                var port = ((IPEndPoint) client.Client.LocalEndPoint).Port;
                // Requests are routed by local port and path prefix alone, and the Host header is
                // never compared with the prefix's host as System.Net.HttpListener compares it.
                if (Prefixes.Select(ParsePrefix).Any(m => int.Parse(m.Groups["port"].Value) == port && context.Request.Path.StartsWith(m.Groups["path"].Value, StringComparison.OrdinalIgnoreCase)))
                {
                    _contexts.Add(context);
                    return;
                }
                context.Response.StatusCode = 404;
                context.Response.Close();
            }
            catch (Exception)
            {
                client.Close();
            }
        }

        private class PrefixCollection : Collection<string>
        {
            private readonly HttpListener _owner;

            public PrefixCollection(HttpListener owner)
            {
                _owner = owner;
            }

            protected override void InsertItem(int index, string item)
            {
                ParsePrefix(item);
                base.InsertItem(index, item);
                if (_owner.IsListening) _owner.Listen(item);
            }
        }
    }

    public class HttpListenerRequest
    {
        internal string RawUrl { get; private set; }
        internal string Path => RawUrl.Split('?')[0].TrimEnd('/') + "/";
        internal NameValueCollection Headers { get; } = new NameValueCollection(StringComparer.OrdinalIgnoreCase);

        public IPEndPoint RemoteEndPoint { get; private set; }

        public NameValueCollection QueryString => HttpUtility.ParseQueryString(RawUrl.Contains('?') ? RawUrl.Substring(RawUrl.IndexOf('?') + 1) : string.Empty);

        public bool IsSecureConnection => true;

        public bool IsWebSocketRequest => string.Equals(Headers["Upgrade"], "websocket", StringComparison.OrdinalIgnoreCase)
                                          && (Headers["Connection"] ?? string.Empty).IndexOf("Upgrade", StringComparison.OrdinalIgnoreCase) >= 0;

        internal static async Task<HttpListenerRequest> Read(Stream stream, IPEndPoint remote)
        {
            var requestLine = (await ReadLine(stream).ConfigureAwait(false)).Split(' ');
            if (requestLine.Length != 3) throw new IOException("Not an HTTP request");
            var request = new HttpListenerRequest { RawUrl = requestLine[1], RemoteEndPoint = remote };
            for (var line = await ReadLine(stream).ConfigureAwait(false); line.Length > 0; line = await ReadLine(stream).ConfigureAwait(false))
            {
                var colon = line.IndexOf(':');
                if (colon > 0) request.Headers.Add(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim());
            }
            return request;
        }

        /// <summary>
        /// Reads one line of the head byte by byte, so that nothing after the head is taken from the stream.
        /// </summary>
        private static async Task<string> ReadLine(Stream stream)
        {
            var line = new StringBuilder();
            var one = new byte[1];
            while (await stream.ReadAsync(one, 0, 1).ConfigureAwait(false) == 1)
            {
                if (one[0] == '\n') return line.ToString().TrimEnd('\r');
                line.Append((char) one[0]);
            }
            throw new IOException("Connection closed before the end of the request head");
        }
    }

    public class HttpListenerResponse
    {
        private readonly Stream _stream;

        internal HttpListenerResponse(Stream stream)
        {
            _stream = stream;
        }

        public int StatusCode { get; set; } = 200;

        public WebHeaderCollection Headers { get; } = new WebHeaderCollection();

        /// <summary>
        /// Answers the request with the status and headers set, and no body, then closes the connection.
        /// </summary>
        public void Close()
        {
            var head = new StringBuilder("HTTP/1.1 ").Append(StatusCode).Append(' ').Append(HttpWorkerRequest.GetStatusDescription(StatusCode)).Append("\r\n");
            foreach (string name in Headers) head.Append(name).Append(": ").Append(Headers[name]).Append("\r\n");
            var bytes = Encoding.ASCII.GetBytes(head.Append("Content-Length: 0\r\nConnection: close\r\n\r\n").ToString());
            try
            {
                _stream.Write(bytes, 0, bytes.Length);
            }
            finally
            {
                _stream.Dispose();
            }
        }
    }

    public class HttpListenerContext
    {
        private const string WebSocketGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        private readonly Stream _stream;

        internal HttpListenerContext(Stream stream, HttpListenerRequest request)
        {
            _stream = stream;
            Request = request;
            Response = new HttpListenerResponse(stream);
        }

        public HttpListenerRequest Request { get; }

        public HttpListenerResponse Response { get; }

        /// <summary>
        /// Answers the handshake on the caller's thread: a continuation run inside Mono's SslStream completion, where
        /// the library's accept loop then blocks, could not be aborted when the process ends.
        /// </summary>
        public Task<HttpListenerWebSocketContext> AcceptWebSocketAsync(string subProtocol, int receiveBufferSize, TimeSpan keepAliveInterval)
        {
            // receiveBufferSize goes unused, and subProtocol is not checked against the protocols
            // the client asked for, whereas System.Net.HttpListenerContext rejects a sub-protocol
            // the client did not request.
            if (!Request.IsWebSocketRequest) throw new WebSocketException(WebSocketError.NotAWebSocket);
            string accept;
            using (var sha1 = SHA1.Create())
                accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(Request.Headers["Sec-WebSocket-Key"] + WebSocketGuid)));
            var head = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n"
                                               + (subProtocol != null ? "Sec-WebSocket-Protocol: " + subProtocol + "\r\n" : null) + "\r\n");
            _stream.Write(head, 0, head.Length);
            // A keep-alive longer than a timer can wait (TimeSpan.MaxValue, say) means none.
            var keepAlive = keepAliveInterval.TotalMilliseconds < int.MaxValue ? keepAliveInterval : Timeout.InfiniteTimeSpan;
            return Task.FromResult(new HttpListenerWebSocketContext(Request, WebSocketProtocol.CreateFromStream(_stream, true, subProtocol, keepAlive)));
        }
    }

    public class HttpListenerWebSocketContext : WebSocketContext
    {
        private readonly HttpListenerRequest _request;

        internal HttpListenerWebSocketContext(HttpListenerRequest request, WebSocket webSocket)
        {
            _request = request;
            WebSocket = webSocket;
        }

        public override Uri RequestUri => new Uri("https://" + _request.Headers["Host"] + _request.RawUrl);
        public override NameValueCollection Headers => _request.Headers;
        public override string Origin => _request.Headers["Origin"];
        public override IEnumerable<string> SecWebSocketProtocols => (_request.Headers["Sec-WebSocket-Protocol"] ?? string.Empty).Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        public override string SecWebSocketVersion => _request.Headers["Sec-WebSocket-Version"];
        public override string SecWebSocketKey => _request.Headers["Sec-WebSocket-Key"];
        /// <summary>
        /// Always empty, because this stub never parses the request's Cookie header, unlike
        /// System.Net's context.
        /// </summary>
        public override CookieCollection CookieCollection { get; } = new CookieCollection();
        public override IPrincipal User => null;
        public override bool IsAuthenticated => false;
        public override bool IsLocal => IPAddress.IsLoopback(_request.RemoteEndPoint.Address);
        public override bool IsSecureConnection => true;
        public override WebSocket WebSocket { get; }
    }
}
