using System;
using System.Threading.Tasks;

namespace Alvovio.WebSockets.Server
{
    /// <summary>
    /// Creates the receiver of each agent connected to a <see cref="WebAgentSocketServer{T}"/>; implemented by the library's caller.
    /// </summary>
    public interface IAgentDataReceiverFactory<T> where T : WebAgentSocket
    {
        /// <summary>
        /// Called once per accepted agent, before the server registers it. If this throws, the
        /// agent is closed and never registered.
        /// </summary>
        Task<IAgentDataReceiver> CreateReceiver(T agentSocket, IAgentDataSender sender);
        /// <summary>
        /// Called when the agent's receive loop ends, after it has been unregistered and closed.
        /// </summary>
        Task RemoveReceiver(T agentSocket);
    }

    /// <summary>
    /// Gets each message of one agent.
    /// </summary>
    public interface IAgentDataReceiver
    {
        /// <summary>
        /// Called once per message. Whatever the receiver leaves unread is skipped by the server.
        /// </summary>
        Task Receive(AgentSocketStream stream);
    }

    /// <summary>
    /// Sends to, and closes, the agents of a server by their socket guid.
    /// </summary>
    public interface IAgentDataSender
    {
        /// <summary>
        /// False when the guid is not registered or fewer bytes than buffer.Count were sent.
        /// </summary>
        Task<bool> Send(Guid socketGuid, ArraySegment<byte> buffer);
        Task Close(Guid socketGuid);
    }
}
