/*
 * Frame record held in ReplicationReadResult.Trailer, carrying RID, LastRTS and an IsEffective
 * flag.
 */
using System;

namespace DRATAVEL.Replication.Data
{
    public class ReplicationTrailer : ReplicationFrameRecord
    {
        public int RID;

        public DateTime LastRTS;

        public bool IsEffective;
    }
}
