/*
 * Hands out incoming bytes in chunks through GetData, using one of three sources chosen by the
 * constructor. With a plain byte array, the whole array is returned once. With a stream, reads
 * repeat until a read returns zero bytes. With a WebAgentSocket, frames are received until the end
 * of the message. Once done, GetData returns null until Reset is called, so the same producer can
 * be used again for the next message. Each returned segment points into the same shared buffer, so
 * a later call overwrites it.
 */
using System;
using System.Threading.Tasks;

namespace Alvovio.WebSockets.Server
{
    public class DataProducer : IDataProducer
    {
        private readonly WebAgentSocket _agentSocket;
        private readonly ArraySegment<byte> _buffer;
        private readonly System.IO.Stream _stream;
        private bool _completed;

        public DataProducer(WebAgentSocket agentSocket, ArraySegment<byte> buffer)
        {
            _agentSocket = agentSocket;
            _buffer = buffer;
        }

        public DataProducer(byte[] data)
        {
            _buffer = new ArraySegment<byte>(data, 0, data.Length);
        }

        public DataProducer(System.IO.Stream stream, byte[] buffer)
        {
            _stream = stream;
            _buffer = new ArraySegment<byte>(buffer, 0, buffer.Length);
        }

        public async Task<ArraySegment<byte>?> GetData()
        {
            // After the source has finished, GetData keeps returning null, which tells the reader
            // the message has ended.
            if (_completed)
                return null;

            int cnt;
            // The byte-array constructor leaves both sources null, so the whole array is returned
            // as one chunk and the producer then reports completion.
            if (_agentSocket == null && _stream == null)
            {
                _completed = true;
                cnt = _buffer.Count;
            }
            else if (_stream != null)
            {
                // A read of zero means the stream has ended. Any positive count is returned as a
                // partial chunk, and reading continues on the next call.
                var read = await _stream.ReadAsync(_buffer.Array, _buffer.Offset, _buffer.Count);
                if (read == 0)
                {
                    _completed = true;
                    return null;
                }
                cnt = read;
            }
            else
            {
                // A null result from the socket is treated as the end of input.
                var res = await _agentSocket.ReceiveAsync(_buffer).ConfigureAwait(false);
                if (res == null)
                {
                    _completed = true;
                    return null;
                }
                if (Logger.Default.IsDebugSeverity(3))
                    Logger.Default.LogDebug($"Received bytes: {res.Count} ({(res.EndOfMessage ? "eof" : "part")}/{res.MessageType}), {_agentSocket}");
                // When a message arrives in three frames, the first three calls return data and
                // the fourth returns null.
                _completed = res.EndOfMessage;
                cnt = res.Count;
            }

            // The data always begins at the start of the shared buffer; only the length changes
            // between calls.
            return new ArraySegment<byte>(_buffer.Array, _buffer.Offset, cnt);
        }

        public void Reset()
        {
            _completed = false;
        }
    }
}
