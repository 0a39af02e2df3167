using System.Collections.Generic;
using System.Threading.Tasks;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Network.Physical;

namespace BRIVOTEC.Consensus.Abstract
{
    /// <summary>
    /// The replication observer is an object that operates on-behalf of a requestor (peer node) for a consensus transacton
    /// </summary>
    /// <remarks>
    /// This object is active in nodes that have no authority over the consensus key, and as part of a consensus transaction operation.
    ///
    /// The replication observer registers with the <see cref="IReplicationService"/> with a response message that is needed to observe a response.
    /// The request message that prompted it is also sent to the <see cref="IReplicationService.RegisterRequest"/> and saved.in the observer
    /// When the observer messages comes in, the response message along with the instance of the observer are provided to <see cref="IReplicationService.ReceiveMessage"/>
    /// </remarks>
    public interface IReplicationObserver
    {
        /// <summary>
        /// Initializes the operation and provides the resulting value (if any), as well as the exception (if any).
        /// </summary>
        Task<ConsensusReplicationResult> Start();
        /// <summary>
        /// Received a response to a request message from the tracked operation
        /// </summary>
        IEnumerable<Message> ReceiveResponse(RelayMessage message);
        /// <summary>
        /// Takes a service status message for the tracked operation, for example a failure to route
        /// the request.
        /// </summary>
        void ReceiveServiceStatus(ServiceStatusMessage status);
    }
}
