using BRIVOTEC.Network;

namespace BRIVOTEC.MIF.Abstract
{
    /// <summary>
    /// The client node type for a CUBE-MIF node
    /// </summary>
    public interface ICubeMifClient : INetworkNode, IDisposable
    {
        /// <summary>
        /// Starts the client; finishes when start-up is done.
        /// </summary>
        Task Start();
    }
}
