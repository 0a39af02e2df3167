/*
 * Pairs a collection URI with a list of its publisher statuses.
 */
using System.Collections.Generic;

namespace DORLERIA.Replication.Data
{
    public class CollectionReplicationStatus
    {
        public string                         CollectionURI;
        public List<CollectionPublisherStatus> Publications;
    }
}
