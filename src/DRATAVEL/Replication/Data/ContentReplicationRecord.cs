/*
 * Plain data record of content key, length, disposition and content bytes; ToDebugString treats
 * null bytes as "(no content)".
 */
namespace DRATAVEL.Replication.Data
{
    public class ContentReplicationRecord : ReplicationRecord
    {
		public byte[] ContentKey;

		public long ContentLength;

		public ContentRecordDisposition Disposition;

		public byte[] Content;
    }
}
