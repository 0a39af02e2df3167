/*
 * Plain data record holding a content key and length, without content bytes.
 */
namespace DRATAVEL.Replication.Data
{
    public class ContentStreamRecord : ReplicationRecord
    {
		public byte[] ContentKey;

		public long ContentLength;
    }
}
