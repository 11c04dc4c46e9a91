/*
 * Checks the library's small helpers: TimeoutChecker, the names of WebSocketActions, BufferPool,
 * the task and wait-handle extensions, the end-point readers and AppendVerbose. xunit builds a new
 * instance for each test, so the constructor runs TestHost.Install before every test. Apart from
 * that, the tests share no state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Alvovio.WebSockets.Tests
{
    public class HelperTests
    {
        public HelperTests()
        {
            TestHost.Install();
        }

        /// <summary>
        /// An end point that is neither an IPEndPoint nor a DnsEndPoint, used to reach the
        /// fallbacks -1 and the empty string.
        /// </summary>
        private class OtherEndPoint : EndPoint
        {
        }

        [Fact]
        public async Task TimeoutCheckerCancelsTheTokenAfterTheIdleTimeOnly()
        {
            // The token must still be live at 0.3 s and cancelled by 4.3 s, which brackets the 2
            // given, read as seconds.
            var token = new TimeoutChecker(2).GetToken();
            await Task.Delay(300);
            Assert.False(token.IsCancellationRequested);
            await Task.Delay(4000);
            Assert.True(token.IsCancellationRequested);
        }

        [Fact]
        public void WebSocketActionsNameTheWellKnownActions()
        {
            Assert.True(WebSocketActions.IsWellKnownAction(WebSocketActions.Health));
            Assert.Equal("'Health' (76a10813-b9af-401e-8109-c521ad076f68)", WebSocketActions.ToString(WebSocketActions.Health));
            var unknown = Guid.NewGuid();
            Assert.False(WebSocketActions.IsWellKnownAction(unknown));
            Assert.Equal(unknown.ToString(), WebSocketActions.ToString(unknown));
            // With false, an unknown guid gives null instead of its own text.
            Assert.Null(WebSocketActions.ToString(unknown, false));
        }

        [Fact]
        public void BufferPoolHandsOutItsBlockThenNewArraysAndReusesReleasedBuffers()
        {
            // A pool of 2 hands out two slices of one array, SendBufferSize apart, and answers a
            // third request with a separate array.
            var pool = new BufferPool(2);
            var first = pool.GetBuff();
            var second = pool.GetBuff();
            var extra = pool.GetBuff();
            Assert.Same(first.Array, second.Array);
            Assert.Equal(BufferPool.SendBufferSize, second.Offset);
            Assert.NotSame(first.Array, extra.Array);
            // Releasing a default segment must be harmless, and the released first slice is the
            // next one given out.
            pool.ReleaseBuff(new ArraySegment<byte>());
            pool.ReleaseBuff(first);
            Assert.Equal(first, pool.GetBuff());

            // Two tasks, started together by the barrier, take 2000 slices each from 4000. The
            // sorted offsets must be exactly 0, SendBufferSize, up to 3999 × SendBufferSize, so no
            // slice is given twice or skipped. Ten rounds raise the chance of hitting a race.
            for (var round = 0; round < 10; round++)
            {
                var shared = new BufferPool(4000);
                var gate = new Barrier(2);
                var takers = Enumerable.Range(0, 2).Select(_ => Task.Run(() =>
                {
                    gate.SignalAndWait();
                    return Enumerable.Range(0, 2000).Select(i => shared.GetBuff()).ToList();
                })).ToArray();
                var offsets = takers.SelectMany(taker => taker.Result).Select(b => b.Offset).OrderBy(o => o);
                Assert.Equal(Enumerable.Range(0, 4000).Select(i => i * BufferPool.SendBufferSize), offsets);
            }
        }

        [Fact]
        public async Task TaskExtensionsRunEveryItemAndAction()
        {
            Assert.True(TaskExtensions.Completed().IsCompleted);
            Assert.Equal(0, await TaskExtensions<int>.Completed());
            var seen = new ConcurrentBag<int>();
            // Every one of the 20 items must be run exactly once.
            await Enumerable.Range(1, 20).ForEachAsync(3, async i => { await Task.Yield(); seen.Add(i); });
            Assert.Equal(Enumerable.Range(1, 20), seen.OrderBy(i => i));
            var sum = 0;
            // The expected 44 is 4 + 4 × 10: each non-null action gets the argument 4 once, and
            // the null entry causes no failure.
            await new List<Action<int>> { i => Interlocked.Add(ref sum, i), null, i => Interlocked.Add(ref sum, i * 10) }.Execute(2, 4);
            Assert.Equal(44, sum);
        }

        [Fact]
        public async Task AsTaskCompletesWhenSignalledAndIsCancelledOnTimeout()
        {
            var handle = new ManualResetEvent(false);
            // The task stays pending until Set and then gives true.
            var waiting = handle.AsTask();
            Assert.False(waiting.IsCompleted);
            handle.Set();
            Assert.True(await waiting);
            // A handle that is never set, with a 50 ms timeout, must end cancelled; ThrowsAnyAsync
            // also accepts TaskCanceledException.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new ManualResetEvent(false).AsTask(TimeSpan.FromMilliseconds(50)));
        }

        [Fact]
        public void EndPointExtensionsReadIpAndDnsEndPoints()
        {
            Assert.Equal(8443, new IPEndPoint(IPAddress.Loopback, 8443).Port());
            Assert.Equal("127.0.0.1", new IPEndPoint(IPAddress.Loopback, 8443).Address());
            Assert.Equal(443, new DnsEndPoint("localhost", 443).Port());
            Assert.Equal("localhost", new DnsEndPoint("localhost", 443).Address());
            var other = new OtherEndPoint();
            Assert.Equal(-1, other.Port());
            Assert.Equal(string.Empty, other.Address());
        }

        [Fact]
        public void AppendVerboseDescribesEachKindOfValue()
        {
            var guid = Guid.NewGuid();
            // Traced against the expected string: null gives "(null)", arrays show their length,
            // an empty guid gives "0x0", four guids show three and then " ...", a short string is
            // quoted, a 50-character one shows only its length, a date is written in ISO 8601
            // without a fraction, and an int is written plainly.
            var sb = new StringBuilder()
                .AppendVerbose(null).Append(';')
                .AppendVerbose(new byte[7]).Append(';')
                .AppendVerbose(Guid.Empty).Append(';')
                .AppendVerbose(new[] { guid, guid, guid, guid }).Append(';')
                .AppendVerbose("short").Append(';')
                .AppendVerbose(new string('a', 50)).Append(';')
                .AppendVerbose(new DateTime(2026, 12, 11, 8, 30, 0)).Append(';')
                .AppendVerbose(42);
            Assert.Equal("(null);byte[7];0x0;guid[4]='" + guid + "," + guid + "," + guid + " ...';'short';string[50];2026-12-11T08:30:00;42", sb.ToString());
            // Before any connection, the description still carries the guid and the port given.
            var socket = new WebAgentSocket(guid, 8443);
            Assert.Equal("peer= (), sock-id=" + guid + ", httpPort=8443", socket.ToString());
        }
    }
}
