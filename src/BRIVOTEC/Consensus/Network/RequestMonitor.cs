/*
 * Tracks outgoing requests by their timestamp so that a later response can be matched back to its
 * handler. Registration and lookup share one dictionary under a lock, and a successful lookup
 * removes the entry, so each registration is handed out once.
 */
using System;
using System.Collections.Generic;
using BRIVOTEC.Network;

namespace BRIVOTEC.Consensus.Network
{
    internal class RequestMonitor
    {
        private readonly Dictionary<DateTime, PendingRequest> _reqmap;

        public NetworkConsensusNode Node { get; }

        public RequestMonitor(NetworkConsensusNode node)
        {
            Node = node;
            _reqmap = new Dictionary<DateTime, PendingRequest>();
        }

        public void RegisterRequest(Message message,ResponseHandler responsehandler)
        {
            lock(_reqmap)
            {
                // Indexer assignment replaces any earlier entry, so a second request with the same
                // timestamp overwrites the first one's handler.
                _reqmap[message.Timestamp] =
                    new PendingRequest(message,responsehandler);
            }
        }

        public PendingRequest TryGetPendingRequest(Message message)
        {
            PendingRequest pr;
            lock(_reqmap)
            {
                // The response is matched through its RequestTimestamp against the request's
                // Timestamp; on a miss, pr is left null and that is returned.
                if (_reqmap.TryGetValue(message.RequestTimestamp, out pr))
                    _reqmap.Remove(message.RequestTimestamp);
            }

            return pr;
        }
    }
}
