/*
 * Exposes an asynchronous producer of byte segments as a read-only, forward-only stream, where the
 * producer returning null marks the end. GetLastSegment is the core step: it pulls a new segment
 * only when the current one is used up and hands out slices of it without copying. ReadAsync,
 * GetBytes and the APM BeginRead path all build on that step. The stream is also its own awaiter,
 * so awaiting it completes once the end has been reached, and continuations queued before the end
 * run on the thread pool at that moment.
 */
using Alvovio.WebSockets.Server;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
// ReSharper disable StaticMemberInGenericType

namespace Alvovio.WebSockets
{
  /// <summary>
  /// Serializing reads whatever remains into one new array, and deserializing wraps that array in a
  /// fresh stream.
  /// </summary>
  [Serializable]
  public class AgentSocketStream : Stream, INotifyCompletion, ISerializable
  {

    /// <summary>
    /// A length of -1 means unknown. ReadToEnd refuses such a stream, and Length reports the value
    /// unchanged.
    /// </summary>
    public AgentSocketStream(IDataProducer source, long length = -1)
    {
      _source = source.GetData;
      _length = length;
    }

    public AgentSocketStream(byte[] data): this(new DataProducer(data), data.Length)
    {
    }

    /// <summary>
    /// The length is taken from source.Length when the stream is built, so a source that cannot
    /// report its length fails here.
    /// </summary>
    public AgentSocketStream(Stream source, byte[] buffer) : this(new DataProducer(source, buffer), source.Length)
    {
    }

    protected AgentSocketStream(SerializationInfo info, StreamingContext context) : this((byte[]) info.GetValue("data", typeof(byte[])))
    {
    }

    public override bool CanRead => true;

    public override bool CanSeek => false;

    public override bool CanWrite => false;

    public override long Length => _length;

    /// <summary>
    /// Zero both before the first segment is fetched and after the stream ends.
    /// </summary>
    private int RemainingCountInSegment => _curArr == null ? 0 : _curArr.Value.Count - _curOff;

    public override long Position {
      get {
        return _read;
      }
      set {
        throw new NotSupportedException();
      }
    }

    /// <summary>
    /// Empty buffer returned when the stream has ended
    /// </summary>
    private static readonly byte[] EmptyBuff = new byte[0];
    /// <summary>
    /// Called each time the current segment is used up, and it yields null once there is no more
    /// data.
    /// </summary>
    private readonly Func <Task <ArraySegment<byte>?>> _source;
    /// <summary>
    /// Awaiters registered before the end. The list is guarded by locking on itself.
    /// </summary>
    private readonly ICollection <Action> _continuations = new List <Action>();
    private ArraySegment<byte>? _curArr;
    private int _curOff;
    private bool _end;
    private long _length;
    private long _read;

    public async Task WaitEnd()
    {
      await this;
    }

    /// <summary>
    /// Consumes and discards every remaining segment until the producer signals the end.
    /// </summary>
    public async Task SeekToEnd()
    {
      while (!_end) await GetLastSegment(int.MaxValue).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads exactly the bytes the declared length says are left; for example, Length 100 with
    /// Position 30 asks GetBytes for 70.
    /// </summary>
    public async Task<ArraySegment<byte>> ReadToEnd(bool newArr = false)
    {
      if (Length < 0) throw new Exception("Length must be positive");
      return await GetBytes((int) (Length - Position), newArr).ConfigureAwait(false);
    }

    /// <summary>
    /// Checks for stream finished.
    /// </summary>
    private void CheckForEnd()
    {
      // Only a null segment from the producer ends the stream. The end flag is set before the
      // queued awaiters are released, so they see IsCompleted as true.
      if (_curArr == null)
      {
        _end = true;
        RunContinuation();
        _curOff = 0;
        _curArr = null;
      }
    }

    /// <summary>
    /// Load next array if the current segment is exhausted
    /// </summary>
    /// <returns></returns>
    private async Task InitLastSegment()
    {
      // Fetches only when nothing is left in the current segment, so repeated calls do not skip
      // data.
      if (!_end && RemainingCountInSegment == 0)
      {
        _curOff = 0;
        _curArr = await _source().ConfigureAwait(false);
      }
      CheckForEnd();
    }

    /// <summary>
    /// Returns a view into the producer's own array, capped at count. For example, a 10-byte
    /// segment with 4 bytes already read and count 100 yields 6 bytes starting at Offset+4. The
    /// finally block advances the offsets after the slice has been built from the old values.
    /// </summary>
    public async Task<Nullable <ArraySegment <byte>>> GetLastSegment(int count)
    {
      await InitLastSegment().ConfigureAwait(false);
      if (_end) return null;
      int remCount = RemainingCountInSegment;
      count = remCount > count ? count : remCount;
      try
      {
        return new ArraySegment <byte>(_curArr.Value.Array, _curArr.Value.Offset + _curOff, count);
      }
      finally
      {
        _curOff += count;
        _read += count;
        CheckForEnd();
      }
    }

    /// <summary>
    /// Is load all buffers to the buffer and return buffer and count copied
    /// </summary>
    /// <param name="buffer">buffer where data will be copied</param>
    /// <param name="offset">offset where data will be copied</param>
    /// <param name="count">maximal count of data</param>
    /// <param name="cancellationToken">not used</param>
    /// <returns>Task which return count of forwarding data</returns>
    public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
      // Loops across segments until count bytes are copied or the end is hit. For example,
      // segments of 5 and 10 bytes with count 8 copy 5 bytes and then 3, leaving 7 for the next
      // read.
      int read = 0;
      while (read < count)
      {
        Nullable<ArraySegment <byte>> seg = await GetLastSegment(count - read).ConfigureAwait(false);
        if (seg == null)
        {
          break;
        }
        Array.Copy(seg.Value.Array, seg.Value.Offset, buffer, read + offset, seg.Value.Count);
        read += seg.Value.Count;
      }
      return read;
    }

    /// <summary>
    /// Is it not asynchronous
    /// </summary>
    /// <param name="buffer">buffer where data will be copied</param>
    /// <param name="offset">offset where data will be copied</param>
    /// <param name="count">maximal count of data</param>
    /// <returns>count of forwarding data</returns>
    public override int Read(byte[] buffer, int offset, int count)
    {
      // Blocks the calling thread until ReadAsync finishes.
      if (_end) return 0;
      return ReadAsync(buffer, offset, count, CancellationToken.None).Result;
    }

    /// <summary>
    /// AgentSocketStreamResult is Asynchronous result which contain ManualResetEvent which is set
    /// at finished time. Then IsCompleted returns true 
    /// </summary>
    private class AgentSocketStreamResult : IAsyncResult
    {
      /// <summary>
      /// The event starts unsignalled and is set by BeginReadImpl only after Size has been stored.
      /// </summary>
      public AgentSocketStreamResult(object state, ArraySegment <byte> seg)
      {
        AsyncState = state;
        CompleteEvent = new ManualResetEvent(false);
        Buffer = seg;
      }

      public ArraySegment <byte> Buffer { get; }
      public int Size { get; set; }

      public ManualResetEvent CompleteEvent { get; }

      /// <summary>
      /// Polls the event with a zero timeout, so it never blocks.
      /// </summary>
      public bool IsCompleted => CompleteEvent.WaitOne(0);

      public WaitHandle AsyncWaitHandle => CompleteEvent;
      public object AsyncState { get; }

      /// <summary>
      /// Always false
      /// </summary>
      public bool CompletedSynchronously => false;
    }
    /// <summary>
    /// Returns 0 once the stream has ended, so a caller must check IsCompleted to tell that apart
    /// from a real zero byte.
    /// </summary>
    public async Task<byte> GetByte()
    {
      await InitLastSegment().ConfigureAwait(false);
      if (_end) return 0;
      ArraySegment <byte>? res = await GetLastSegment(1).ConfigureAwait(false);
      return res.Value.Array[res.Value.Offset];
    }
    /// <summary>
    /// Without newArr, and when the current segment already holds count bytes, it returns a slice
    /// of the producer's array with no copy. Otherwise it allocates count bytes and fills them, and
    /// the returned Count can be smaller if the end comes first.
    /// </summary>
    public async Task<ArraySegment <byte>> GetBytes(int count, bool newArr = false)
    {
      if (count < 0) throw new Exception("Count must be positive");
      await InitLastSegment().ConfigureAwait(false);
      if (_end) return new ArraySegment <byte>(EmptyBuff, 0, 0);
      if (!newArr && RemainingCountInSegment >= count)
        return (await GetLastSegment(count).ConfigureAwait(false)).Value;
      byte[] buff = new byte[count];
      int size = await ReadAsync(buff, 0, count).ConfigureAwait(false);
      return new ArraySegment <byte>(buff, 0, size);
    }

    /// <summary>
    /// Return value in completed state
    /// </summary>
    /// <param name="info"></param>
    /// <param name="context"></param>
    public void GetObjectData(SerializationInfo info, StreamingContext context)
    {
      // Consumes the stream. newArr forces a private copy, so the stored array does not alias the
      // producer's buffer.
      info.AddValue("data", ReadToEnd(true).Result.Array);
    }

    /// <summary>
    /// Sets the position back to 0 and the length to unknown, keeping the same producer and any
    /// queued awaiters. The next read calls the producer again.
    /// </summary>
    public void Reset()
    {
      _curArr = null;
      _end = false;
      _curOff = 0;
      _read = 0;
      _length = -1;
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
      throw new NotSupportedException();
    }

    public override void Flush()
    {
      throw new NotSupportedException();
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
      throw new NotSupportedException();
    }

    public override void SetLength(long value)
    {
      // Also sets the position back to 0, so Position counts from the new length's start.
      _length = value;
      _read = 0;
    }

    /// <summary>
    /// Checking _end and adding under the same lock as RunContinuation ensures a continuation is
    /// either run right away or picked up when the end arrives.
    /// </summary>
    public void OnCompleted(Action continuation)
    {
      lock (_continuations)
      {
        if (_end) Task.Run(continuation);
        else _continuations.Add(continuation);
      }
    }

    /// <summary>
    /// Each continuation is posted to the thread pool rather than run inline, and the list is
    /// emptied so none runs twice.
    /// </summary>
    public void RunContinuation()
    {
      lock (_continuations)
      {
        foreach (Action continuation in _continuations)
          Task.Run(continuation);
        _continuations.Clear();
      }
    }

    public bool IsCompleted => _end;

    /// <summary>
    /// Returning this lets code write "await stream" with IsCompleted, OnCompleted and GetResult
    /// below. The await produces no value.
    /// </summary>
    public AgentSocketStream GetAwaiter()
    {
      return this;
    }

    public void GetResult()
    {
    }

    /// <summary>
    /// Returns the result object at once and does the read on a task scheduled with the current
    /// scheduler.
    /// </summary>
    public override System.IAsyncResult BeginRead(byte[] buffer, int offset, int count, System.AsyncCallback callback, object state)
    {
      var seg = new ArraySegment <byte>(buffer, offset, count);
      var asyncRes = new AgentSocketStreamResult(state, seg);
      Task.Factory.StartNew(() => { BeginReadImpl(asyncRes, callback); }, CancellationToken.None, TaskCreationOptions.PreferFairness, TaskScheduler.Current);
      return asyncRes;
    }

    /// <summary>
    /// Size is stored and the event set before the callback runs, so an EndRead call made inside
    /// the callback returns without waiting.
    /// </summary>
    private async void BeginReadImpl(AgentSocketStreamResult asyncRes, System.AsyncCallback callback)
    {
      ArraySegment <byte> buff = asyncRes.Buffer;
      int res = await base.ReadAsync(buff.Array, buff.Offset, buff.Count).ConfigureAwait(false);
      asyncRes.Size = res;
      asyncRes.CompleteEvent.Set();
      callback?.Invoke(asyncRes);
    }

    /// <summary>
    /// Waits for completion, then disposes the event, so EndRead can be called only once per
    /// result. An IAsyncResult from elsewhere gives 0.
    /// </summary>
    public override int EndRead(System.IAsyncResult asyncResult)
    {
      var asyncRes = asyncResult as AgentSocketStreamResult;
      if (asyncRes != null)
      {
        asyncRes.CompleteEvent.WaitOne();
        asyncRes.CompleteEvent.Dispose();
        return asyncRes.Size;
      }
      return 0;
    }
  }
}
