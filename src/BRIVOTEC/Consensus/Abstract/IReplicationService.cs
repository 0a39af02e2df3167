using BRIVOTEC.Consensus.Client.Operations;
using BRIVOTEC.Network;
using DRATAVEL.Replication;

namespace BRIVOTEC.Consensus.Abstract
{
    /// <summary>
    /// The GlobalOperation does not complete until it has been processed through a chain of messaging.
    /// 
    /// The operation must contain an observer instance that is seeking the suite completion. if the observer instance is
    /// within the scope of the node instance, it will become the notification mechanism for the node processing.
    /// 
    /// The replicator service instance called with the observer can establish the observer with the correct contexts,
    /// including context of any GlobalOperation execution being performed.
    /// 
    /// The node will send at least one message (request) to a predefined peer with the authority of the master node.
    /// 
    /// This request will insert a log of the request, along with caching of the observer instance, because the observer instance must serve also
    /// as the caller of the handle method, and which also performs self-concerning operation.
    /// 
    /// The resulting service request execution is dispatched to the request for which an operation is coupled with the request message.
    /// 
    /// The net result is an attachment of the pattern of an inversion of control, but in usage and setup there must be a direct
    /// correlation between the observer. The observer in turn must be the caller of the node for the notification to receive the
    /// callback, as well as the handling of the notification.
    /// 
    /// The generic replication observer and associated operations serve this context whenever one or more 'transientry' messages are
    /// needed and a transient message is required to be handled inside the context of the observer/operation route.
    /// 
    /// If there's no defined response, a log scope may be used to provide detail, because this will copy all of the
    /// messages that are sent to the log under a suitable prefix.
    /// 
    /// Multiple scopes may optionally be established as necessary to preserve information that is otherwise ephemeral.
    /// </summary>
    public interface IReplicationService
    {
        /// <summary>
        /// Records the request together with its observer, so that a matching response later
        /// reaches that observer through ReceiveMessage.
        /// </summary>
        void RegisterRequest(BRIVOTEC.Network.Message message, IReplicationObserver observer);

        /// <summary>
        /// A message was received that matches the criteria recorded for response messages in the replication observation
        /// operations that are registered.
        /// </summary>
        IEnumerable<BRIVOTEC.Network.Message> ReceiveMessage(BRIVOTEC.Network.Message request);

        /// <summary>
        /// Writer side of replication storage.
        /// </summary>
        IReplicationWriter GetReplicationWriter();
        /// <summary>
        /// Reader side of replication storage.
        /// </summary>
        IReplicationReader GetReplicationReader();
    }
}
