using System;
using System.Collections.Generic;
using DRATAVEL.Replication.Data;

namespace DRATAVEL.Replication
{
    /// <summary>
    /// One read batch: a header, the records, and a trailer, with the RID and RTS of the batch.
    /// </summary>
    public class ReplicationReadResult
    {
        public ReplicationHeader Header;

        public List<ReplicationRecord> Records;

        public ReplicationTrailer Trailer;

        public int RID;

        public DateTime RTS;
    }
}
