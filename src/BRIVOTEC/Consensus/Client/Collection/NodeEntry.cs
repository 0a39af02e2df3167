using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical.Data;

namespace BRIVOTEC.Consensus.Client.Collection
    {
    /// <summary>
    /// This class is a cache of state about a node.
    ///
    /// The assumed primary usage of this class is a component (or collection)
    /// of <see cref="ClientContext"/> instances.
    ///
    /// Every <see cref="NetworkAddress"/> that is known to the <see cref="ClientContext"/>
    /// network map (<see cref="ClientContext.Nodes"/>) has an associated mutable
    /// <see cref="NodeEntry"/> instance that the client system utilizes to cache
    /// information about the node (this address), mainly SEP instances.
    /// </summary>
    internal class NodeEntry
        {
        /// <summary>
        /// Returns the address of this node.
        /// </summary>
        public NetworkAddress Address { get; }

        /// <summary>
        /// Returns the service endpoint for this node.
        /// </summary>
        public ServiceEndpointDescriptor SEP { get; private set; }

        /// <summary>
        /// Creates a new <see cref="NodeEntry"/> for this address.
        /// </summary>
        public NodeEntry(NetworkAddress address)
            {
            this.Address = address;
            }

        /// <summary>
        /// Assigns the service endpoint to this node cache.
        /// </summary>
        public NodeEntry WithEndpoint(ServiceEndpointDescriptor sep)
            {
            this.SEP = sep;
            return this;
            }
        }
    }
