/*
 * Frame record held in ReplicationReadResult.Header, carrying storage key, RID, two flags,
 * AfterRTS and LastRTS, frame content length and checksum, and a header-record count.
 */
using System;

namespace DRATAVEL.Replication.Data
{
    public class ReplicationHeader : ReplicationFrameRecord
    {
        public byte[] StorageKey;

        public int RID;

        public bool IsEffective;

        public bool IsFirstHeader;

        public DateTime AfterRTS;

        public long FrameContentLength;

        public DateTime LastRTS;

        public byte[] FrameContentChecksum;

        public int NumberOfHeaderRecords;
    }
}
