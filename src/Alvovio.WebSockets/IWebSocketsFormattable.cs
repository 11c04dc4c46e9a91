using System.Text;

namespace Alvovio.WebSockets
{
    /// <summary>
    /// Writes its own description to a string builder, see <see cref="WebSocketsFormattableExtensions.AppendVerbose"/>.
    /// </summary>
    public interface IWebSocketsFormattable
    {
        /// <summary>
        /// Returns a builder so that calls can be chained.
        /// </summary>
        StringBuilder ToString(StringBuilder sb, int verbosity = 1);
    }
}
