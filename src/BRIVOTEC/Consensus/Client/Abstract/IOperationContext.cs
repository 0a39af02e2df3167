using System;
using System.Linq;
using BRIVOTEC.Consensus.Client.Operations;
using BRIVOTEC.Consensus.Client.Operations.Abstract;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Physical;
using Newtonsoft.Json.Bson;

namespace BRIVOTEC.Consensus.Client.Abstract
{
    /// <summary>
    /// The context is provided to operation objects to facilitate the handling of operation
    /// pipelines. Typically, a pipeline retrieves the context from the active operation
    /// and then operation-specific functions can be dispatched onward as part of the
    /// pipeline execution.
    /// </summary>
    internal interface IOperationContext : IContingentClientNode
    {
        /// <summary>
        /// Local address of the operation pipeline.
        /// </summary>
        NetworkAddress Address { get; }
        /// <summary>
        /// True while an operation is being processed.
        /// </summary>
        bool IsProcessing { get; }
        QuotaManager QuotaManager { get; }

        /// <summary>
        /// Runs the action under the context's synchronisation, so operation state is not changed
        /// concurrently.
        /// </summary>
        void Synchronize(Action action);
        /// <summary>
        /// Chooses one of the given nodes as the target.
        /// </summary>
        NetworkAddress SelectNode(params NetworkAddress[] addresses);
        void Send(Operation operation, BRIVOTEC.Network.Message message);
        /// <summary>
        /// Marks the operation finished, so the pipeline can release it.
        /// </summary>
        void Done(Operation operation);
    }
}
