using System;
using System.Threading.Tasks;

namespace Alvovio.WebSockets.Server
{
    /// <summary>
    /// Source of the segments of one message; null when the message has ended.
    /// </summary>
    public interface IDataProducer
    {
        Task<ArraySegment<byte>?> GetData();
    }
}
