/*
 * Plain data record holding an anchor key, a content length and an RTS time.
 */
using System;

namespace DRATAVEL.Replication.Data
{
    public class AnchorReplicationRecord : ReplicationRecord
    {
        public byte[] AnchorKey;

		public long ContentLength;

		public DateTime RTS;
    }
}
