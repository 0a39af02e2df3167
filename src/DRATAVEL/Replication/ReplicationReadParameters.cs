using System;

namespace DRATAVEL.Replication
{
    /// <summary>
    /// Selects which records a replication read returns, by count, entity, key, RTS window and RID.
    /// </summary>
    public class ReplicationReadParameters
    {
        public int MaxCount;
        public ReplicationEntityKind EntityKind;
        public byte[] EntityKey;
        public DateTime RTSAfter;
        public DateTime RTSBefore;
        public int RID;
    }
}
