/*
 * Hands out fixed 8192-byte segments: released segments are reused first, then slices are carved
 * from one array preallocated for MaxConnections. When both are used up it falls back to a fresh
 * array.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Alvovio.WebSockets
{
  public class BufferPool
  {
    private readonly byte[] _globalBuff;

    private readonly Stack <ArraySegment <byte>> _segments = new Stack <ArraySegment <byte>>();

    /// <summary>
    /// Size of receive buffer for WebSockets API
    /// </summary>
    public const int ReceiveBufferSize = 8192;
    /// <summary>
    /// Size of send buffer for WebSockets API
    /// </summary>
    public const int SendBufferSize = 8192;

    private int _nextOffset;


    public BufferPool(int maxConnection)
    {
      MaxConnections = maxConnection;
      _globalBuff = new byte[SendBufferSize*MaxConnections];
    }

    public int MaxConnections { get; }

    public int NextOffset => _nextOffset;

    private ArraySegment<byte> GetBuff(int off)
    {
      return new ArraySegment <byte>(_globalBuff, off, SendBufferSize);
    }

    public ArraySegment <byte> GetBuff()
    {
      // The Count check outside the lock is a quick path, and it is repeated inside the lock
      // before Pop.
      if (_segments.Count > 0)
      {
        lock (_segments)
        {
          if (_segments.Count > 0)
            return _segments.Pop();
        }
      }
      if (_globalBuff.Length > NextOffset)
      {
        // Interlocked.Add reserves a slice without a lock. For example, with MaxConnections 2 the
        // callers get offsets 0 and 8192, and a third gets 16384, which fails the check and
        // receives a new array.
        int off = Interlocked.Add(ref _nextOffset, SendBufferSize) - SendBufferSize;
        if (off < _globalBuff.Length)
          return GetBuff(off);
      }
      return new ArraySegment <byte>(new byte[SendBufferSize]);
    }

    public void ReleaseBuff(ArraySegment <byte> buff)
    {
      // Empty segments are dropped. Any other segment is pooled, including ones that were fresh
      // arrays.
      if (buff.Count == 0) return;
      lock (_segments)
      {
        _segments.Push(buff);
      }
    }
  }
}
