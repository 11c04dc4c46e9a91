/*
 * Checks how the registry setting under SubKey decides which kind of agent socket the library
 * creates for servers and for clients, and that the sockets created then exchange data and close.
 * Each test passes three values (the web-socket kind, its port and the remote port) and a static
 * check method to WithSetting. WithSetting writes the values, passes the expected results to the
 * new domain as named data and runs the check there, wrapped in RunCheck. The check methods read
 * that data back with Data<T>, so a check takes no parameters.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Xunit;

namespace Alvovio.WebSockets.Tests
{
    /// <summary>
    /// The library reads its setting once per AppDomain: each check runs in a domain of its own, with the
    /// setting's values set for it, and the values found are put back after.
    /// </summary>
    public class AgentSocketKindTests
    {
        private const string SubKey = @"SOFTWARE\Brareza\eXpress\Notification Server";
        /// <summary>
        /// WithSetting pairs values[i] with Names[i], so every values array gives the kind, the
        /// port and the remote port in that order.
        /// </summary>
        private static readonly string[] Names = { "WebSocket", "WebSocketPort", "WebSocketRemotePort" };

        /// <summary>
        /// Sets or removes one value, flushed at once: Mono writes its registry to disk only later otherwise.
        /// </summary>
        private static void SetValue(string name, object value)
        {
            // CreateSubKey also opens a key that exists, and DeleteValue with false does not throw
            // for a value that is absent, so a null can be written for any name.
            using (var key = Registry.LocalMachine.CreateSubKey(SubKey))
            {
                if (value != null) key.SetValue(name, value);
                else key.DeleteValue(name, false);
                key.Flush();
            }
        }

        private static void WithSetting(object[] values, CrossAppDomainDelegate check, params (string name, object value)[] data)
        {
            // created is the outermost of the three keys that is missing, or null when all of them
            // exist; deleting that one tree afterwards removes everything the test made and
            // nothing that was there before.
            var created = new[] { @"SOFTWARE\Brareza", @"SOFTWARE\Brareza\eXpress", SubKey }.FirstOrDefault(path =>
            {
                using (var key = Registry.LocalMachine.OpenSubKey(path)) return key == null;
            });
            // GetValue gives null both for an absent value and for an absent key, so restoring a
            // null saved[i] through SetValue deletes the value again.
            var saved = Names.Select(name => Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + SubKey, name, null)).ToArray();
            // The new domain reuses this domain's setup information, so it loads the same test and
            // library assemblies.
            var domain = AppDomain.CreateDomain("setting", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // The values are written before DoCallBack, so the first read of the setting
                // inside the domain finds them.
                for (var i = 0; i < Names.Length; i++) SetValue(Names[i], values[i]);
                foreach (var (name, value) in data) domain.SetData(name, value);
                domain.SetData("check", check);
                domain.DoCallBack(RunCheck);
            }
            finally
            {
                AppDomain.Unload(domain);
                if (created != null) Registry.LocalMachine.DeleteSubKeyTree(created);
                else for (var i = 0; i < Names.Length; i++) SetValue(Names[i], saved[i]);
            }
        }

        /// <summary>
        /// Runs the check inside the domain, handing its failure out as a plain exception: xunit's own cannot cross.
        /// </summary>
        private static void RunCheck()
        {
            try
            {
                Data<CrossAppDomainDelegate>("check")();
            }
            catch (Exception e)
            {
                // e.ToString() keeps the assertion's message and stack trace in the text that
                // crosses back.
                throw new Exception(e.ToString());
            }
        }

        /// <summary>
        /// A name that was never set gives null, and the cast then throws for a value type such as
        /// int.
        /// </summary>
        private static T Data<T>(string name) => (T) AppDomain.CurrentDomain.GetData(name);

        /// <summary>
        /// Keeps the type name plus the ", httpPort=N" part of ToString when it is present, for
        /// example "WebAgentSocket, httpPort=443", and drops the guid and the peer so that the
        /// expected strings stay fixed.
        /// </summary>
        private static string Describe(IAgentSocket socket) => socket.GetType().Name + Regex.Match(socket.ToString(), ", httpPort=\\d+").Value;

        /// <summary>
        /// The columns are the three registry values, then the expected server and client
        /// descriptions. Nulls give native sockets and "2" gives port 443 to both. The last row
        /// expects the server to take the int 7443 and the client, whose remote port "x" is not a
        /// number, to take 443.
        /// </summary>
        [Theory]
        [InlineData(null, null, null, "NativeAgentSocket", "NativeAgentSocket")]
        [InlineData("1", null, null, "NativeAgentSocket", "NativeAgentSocket")]
        [InlineData("2", null, null, "WebAgentSocket, httpPort=443", "WebAgentSocket, httpPort=443")]
        [InlineData("3", "8443", 9443, "MixedServerAgentSocket", "WebAgentSocket, httpPort=9443")]
        [InlineData("web", 7443, "x", "WebAgentSocket, httpPort=7443", "WebAgentSocket, httpPort=443")]
        public void TheSettingPicksTheKindOfSocket(object webSocket, object port, object remotePort, string server, string client)
        {
            WithSetting(new[] { webSocket, port, remotePort }, CheckKinds, ("server", server), ("client", client));
        }

        private static void CheckKinds()
        {
            // Neither socket is bound or connected: the test checks only the kind the factory
            // picks.
            using (var server = AgentSocket.CreateServerSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            using (var client = AgentSocket.CreateSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                Assert.Equal(Data<string>("server"), Describe(server));
                Assert.Equal(Data<string>("client"), Describe(client));
            }
        }

        /// <summary>
        /// Three bytes go from the client to the accepted socket, then six bytes go back; the test
        /// expects each to arrive whole in one Receive into a ten-byte buffer.
        /// </summary>
        private static void AssertTalks(IAgentSocket accepted, Func<byte[], int> clientSend, Func<byte[], int> clientReceive)
        {
            Assert.Equal(3, clientSend(Encoding.ASCII.GetBytes("ask")));
            var buffer = new byte[10];
            Assert.Equal(3, accepted.Receive(buffer, 0, 10, SocketFlags.None));
            Assert.Equal("ask", Encoding.ASCII.GetString(buffer, 0, 3));
            Assert.Equal(6, accepted.Send(Encoding.ASCII.GetBytes("answer"), 0, 6, SocketFlags.None));
            Assert.Equal(6, clientReceive(buffer));
            Assert.Equal("answer", Encoding.ASCII.GetString(buffer, 0, 6));
        }

        [Fact]
        public void MixedServerAcceptsPlainAndWebClientsOnOnePort()
        {
            // Both port values in the registry get one free port, and the listening end point gets
            // another, passed in as "port"; both clients connect to that end point.
            var webPort = TestHost.FreePort();
            WithSetting(new object[] { "3", webPort, webPort }, CheckMixed, ("port", TestHost.FreePort()));
        }

        private static void CheckMixed()
        {
            TestHost.Install();
            var endPoint = new IPEndPoint(IPAddress.Loopback, Data<int>("port"));
            var server = AgentSocket.CreateServerSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            server.Bind(endPoint);
            server.Listen(10);
            // The first pass accepts with Accept and the second through
            // TestHost.EndAcceptWhenDone, and each pass serves one plain client and one web
            // client.
            foreach (var byBeginAccept in new[] { false, true })
            {
                var plain = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                plain.Connect(endPoint);
                var web = (WebAgentSocket) AgentSocket.CreateSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                web.Connect(endPoint);
                for (var i = 0; i < 2; i++)
                {
                    // The two pending connections may be accepted in either order, so the test
                    // tells each accepted socket apart by its type rather than by the loop index.
                    var accepted = byBeginAccept ? TestHost.EndAcceptWhenDone(server) : server.Accept();
                    if (accepted is WebAgentSocket)
                    {
                        AssertTalks(accepted, data => web.Send(data), buffer => web.Receive(buffer, 0, buffer.Length, SocketFlags.None));
                        TestHost.CloseWhileReceiving(web, accepted);
                    }
                    else
                    {
                        // IsType also checks that any socket that is not a WebAgentSocket is
                        // exactly a NativeAgentSocket, and returns it typed.
                        AssertTalks(Assert.IsType<NativeAgentSocket>(accepted), plain.Send, plain.Receive);
                        plain.Close();
                        accepted.Close();
                    }
                }
            }
            server.Close();
        }

        [Fact]
        public void NativeSocketsConnectTalkAndCloseAndAreKnownWhileOpen()
        {
            WithSetting(new object[] { null, null, null }, CheckNative);
        }

        private static void CheckNative()
        {
            TestHost.Install();
            var server = AgentSocket.CreateServerSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            server.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            server.Listen(10);
            var client = AgentSocket.CreateSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            client.Connect(server.LocalEndPoint);
            var accepted = Assert.IsType<NativeAgentSocket>(server.Accept());
            AssertTalks(accepted, data => client.Send(data, 0, data.Length, SocketFlags.None), buffer => client.Receive(buffer, 0, buffer.Length, SocketFlags.None));
            // The Begin/End pairs repeat an exchange through the asynchronous-pattern methods;
            // with no callback, calling End at once waits for completion.
            Assert.Equal(3, client.EndSend(client.BeginSend(Encoding.ASCII.GetBytes("apm"), 0, 3, SocketFlags.None, null, null)));
            var buffer = new byte[10];
            Assert.Equal(3, accepted.EndReceive(accepted.BeginReceive(buffer, 0, 10, SocketFlags.None, null, null)));
            Assert.Equal("apm", Encoding.ASCII.GetString(buffer, 0, 3));

            var second = AgentSocket.CreateSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // The accept is started before the client connects, so it is already pending when the
            // client arrives.
            var accepting = server.BeginAccept(null, null);
            second.Connect(server.LocalEndPoint);
            var secondAccepted = server.EndAccept(accepting);
            Assert.Equal(second.LocalEndPoint, secondAccepted.RemoteEndPoint);
            // All five sockets, the listener included, must sit in AgentSocket.Sockets under their
            // SocketGuid while open and be gone after Close; each lookup holds the dictionary's
            // lock.
            var open = new[] { server, client, accepted, second, secondAccepted };
            lock (AgentSocket.Sockets) Assert.All(open, socket => Assert.Same(socket, AgentSocket.Sockets[socket.SocketGuid]));
            foreach (var socket in open) socket.Close();
            Assert.False(client.Connected || accepted.Connected);
            lock (AgentSocket.Sockets) Assert.All(open, socket => Assert.False(AgentSocket.Sockets.ContainsKey(socket.SocketGuid)));
        }
    }
}
