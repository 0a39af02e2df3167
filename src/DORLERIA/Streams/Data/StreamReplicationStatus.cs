/*
 * Field container for a stream's replication record: replication time, content class and key,
 * source, locator, and change-set identifier, time and author.
 */
using System;

namespace DORLERIA.Streams.Data
{
    public class StreamReplicationStatus
    {
        public DateTime ReplicationTimestamp;
        public int ContentClass;
        public byte[] ContentKey;
        public string Source;
        public IStreamLocator Locator;
        public string ChangeSetIdentifier;
        public DateTime ChangeSetTime;
        public string Author;
        public StreamReplicationStatus() { }
    }
}
