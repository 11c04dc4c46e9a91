/*
 * Steps AgentSocketStream through a ten-byte ASCII message taken from three sources: a byte array,
 * a MemoryStream read through a small buffer, and a DataProducer. The tests mix the stream's own
 * GetByte, GetBytes and ReadToEnd with Stream's Read, ReadAsync and BeginRead. They also check the
 * signals at the end of a message, serialization, and reuse of the stream for the next message of
 * a producer.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading.Tasks;
using Alvovio.WebSockets.Server;
using Xunit;

namespace Alvovio.WebSockets.Tests
{
    public class AgentSocketStreamTests
    {
        private static readonly byte[] Data = Encoding.ASCII.GetBytes("0123456789");

        [Fact]
        public async Task ReadsBytesByteByByteThenInPiecesThenToTheEnd()
        {
            var stream = new AgentSocketStream(Data);
            Assert.Equal((byte) '0', await stream.GetByte());
            var two = await stream.GetBytes(2);
            Assert.Equal("12", Encoding.ASCII.GetString(two.Array, two.Offset, two.Count));
            var buffer = new byte[3];
            Assert.Equal(3, stream.Read(buffer, 0, 3));
            Assert.Equal("345", Encoding.ASCII.GetString(buffer));
            var rest = await stream.ReadToEnd(true);
            Assert.Equal("6789", Encoding.ASCII.GetString(rest.Array, rest.Offset, rest.Count));
            // The reads share one position: 1 byte, then 2, then 3 leave "6789" for ReadToEnd,
            // which brings Position to 10.
            Assert.Equal(10, stream.Position);
            // Past the end, nothing throws: Read gives 0, GetByte gives 0 and GetBytes gives an
            // empty segment.
            Assert.Equal(0, stream.Read(buffer, 0, 3));
            Assert.Equal(0, await stream.GetByte());
            Assert.Equal(0, (await stream.GetBytes(5)).Count);
            Assert.True(stream.IsCompleted);
        }

        [Fact]
        public async Task ReadsAStreamThroughABufferSmallerThanTheMessage()
        {
            // With a 4-byte buffer the message arrives as 4, 4 and 2 bytes, yet Length must
            // already be 10, and one ReadAsync for 11 bytes at offset 1 must return all 10.
            var stream = new AgentSocketStream(new MemoryStream(Data), new byte[4]);
            Assert.Equal(10, stream.Length);
            var all = new byte[12];
            Assert.Equal(10, await stream.ReadAsync(all, 1, 11));
            Assert.Equal(Data, all.Skip(1).Take(10).ToArray());
        }

        [Fact]
        public async Task GetBytesAcrossSegmentsCopiesToANewArray()
        {
            var stream = new AgentSocketStream(new MemoryStream(Data), new byte[4]);
            await stream.GetByte();
            // After GetByte, only "123" is left of the segment "0123", so six bytes reach into
            // "4567"; the test expects them in a new 6-byte array rather than in a slice of the
            // buffer.
            var six = await stream.GetBytes(6);
            Assert.Equal("123456", Encoding.ASCII.GetString(six.Array, six.Offset, six.Count));
            Assert.Equal(6, six.Array.Length);
            // A negative count must fault with exactly Exception, since ThrowsAsync matches the
            // type exactly.
            await Assert.ThrowsAsync<Exception>(() => stream.GetBytes(-1));
        }

        [Fact]
        public async Task BeginReadCallsBackWithTheCountRead()
        {
            var stream = new AgentSocketStream(Data);
            var buffer = new byte[20];
            var done = new TaskCompletionSource<int>();
            // BeginRead asks for 18 bytes at offset 2 and must report the 10 that exist; the
            // five-second WhenAny keeps the test from hanging if the callback never runs.
            stream.BeginRead(buffer, 2, 18, ar => done.SetResult(stream.EndRead(ar)), "state");
            Assert.Same(done.Task, await Task.WhenAny(done.Task, Task.Delay(5000)));
            Assert.Equal(10, await done.Task);
            Assert.Equal(Data, buffer.Skip(2).Take(10).ToArray());
            var again = new AgentSocketStream(Data);
            Assert.Equal(10, again.EndRead(again.BeginRead(buffer, 0, 20, null, null)));
        }

        [Fact]
        public async Task WaitEndCompletesOnceSeekToEndHasDrainedTheMessage()
        {
            var stream = new AgentSocketStream(new MemoryStream(Data), new byte[3]);
            // WaitEnd must stay pending while nothing reads the message, and complete once
            // SeekToEnd has drained it through the 3-byte buffer.
            var waiting = stream.WaitEnd();
            await Task.Delay(100);
            Assert.False(waiting.IsCompleted);
            await stream.SeekToEnd();
            Assert.Same(waiting, await Task.WhenAny(waiting, Task.Delay(5000)));
            Assert.Equal(10, stream.Position);
            var late = new TaskCompletionSource<bool>();
            // An action registered with OnCompleted after the end is expected to run as well.
            stream.OnCompleted(() => late.SetResult(true));
            Assert.Same(late.Task, await Task.WhenAny(late.Task, Task.Delay(5000)));
        }

        [Fact]
        public async Task SerializesAsItsWholeContent()
        {
            var formatter = new BinaryFormatter();
            var memory = new MemoryStream();
            // The copy must read back all 10 bytes, so serialization carries the content and not
            // only the position.
            formatter.Serialize(memory, new AgentSocketStream(Data));
            memory.Position = 0;
            var copy = (AgentSocketStream) formatter.Deserialize(memory);
            Assert.Equal(Data, (await copy.ReadToEnd()).ToArray());
        }

        [Fact]
        public async Task ResetAndSetLengthReadTheNextMessageOfTheProducer()
        {
            var producer = new DataProducer(Data);
            var stream = new AgentSocketStream(producer);
            // Before SetLength, ReadToEnd on a producer-backed stream must fail; SeekToEnd drains
            // the message, both ends reset, and after SetLength(10) the same bytes read back
            // whole.
            await Assert.ThrowsAsync<Exception>(() => stream.ReadToEnd());
            await stream.SeekToEnd();
            producer.Reset();
            stream.Reset();
            stream.SetLength(10);
            Assert.Equal(Data, (await stream.ReadToEnd()).ToArray());
        }
    }
}
