/*
 * Caches status lookups per node address for one viewer. GetEntry creates an entry on first
 * request while holding the dictionary's lock, so concurrent callers for the same address share
 * one entry. Each entry holds a Lazy task. The first read of Status runs a StatusOperation through
 * the viewer's Execute, and later reads return that same task. InvalidateStatus swaps in a fresh
 * Lazy, and it is called only from the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using DRATAVEL.Data;
using BRIVOTEC.Consensus.Client.Operations;
using BRIVOTEC.Network;

using Common;

namespace ELNEVAN.Monitoring
{   
    internal class NodeStatusCollection
    {
        public ContingentViewer Viewer { get;  }

        private Dictionary<NetworkAddress, NodeStatusEntry> _nodestatus;

        public NodeStatusCollection(ContingentViewer viewer)
        {
            Viewer = viewer;
            _nodestatus = new Dictionary<NetworkAddress, NodeStatusEntry>();
        }

        public NodeStatusEntry GetEntry(NetworkAddress address)
        {
            NodeStatusEntry entry;

            // The lock makes the lookup and insert atomic, so no two entries can be created for
            // the same address.
            lock (_nodestatus)
            {
                if (!_nodestatus.TryGetValue(address, out entry))
                    _nodestatus.Add(address, entry = new NodeStatusEntry(this, address));
                
                return entry;
            }
        }
    }

    internal class NodeStatusEntry
    {
        private Lazy<Task<StatusResponse>> _status;

        public NetworkAddress Address { get; }

        public NodeStatusCollection Parent { get; }

        /// <summary>
        /// Reading this starts the status query on first access only; every later read shares the
        /// same task and result.
        /// </summary>
        public Task<StatusResponse> Status => _status.Value;

        public NodeStatusEntry(NodeStatusCollection parent, NetworkAddress address)
        {
            Parent = parent;
            Address = address;
            InvalidateStatus();
        }

        private void InvalidateStatus()
        {
            _status = new Lazy<Task<StatusResponse>>(ValidateStatus);
        }

        private async Task<StatusResponse> ValidateStatus()
        {
            StatusOperation op = new StatusOperation { Destination = Address };
            await Parent.Viewer.Execute(op);

            // Yields the first response, or null if the operation returned none.
            return op.Responses.FirstOrDefault();
        }
    }
}
