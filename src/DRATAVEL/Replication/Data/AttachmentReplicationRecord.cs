/*
 * Plain data record linking an anchor key to a content key, with content type and index, insert,
 * update and delete times, and content bytes.
 */
using System;

namespace DRATAVEL.Replication.Data
{
    public class AttachmentReplicationRecord : ReplicationRecord
    {
		public byte[] AnchorKey;

		public byte[] ContentKey;

		public string ContentType;

		public string ContentIndex;

		public DateTime InsertTime;

		public DateTime UpdateTime;

		public DateTime DeleteTime;

		public byte[] Content;
    }
}
