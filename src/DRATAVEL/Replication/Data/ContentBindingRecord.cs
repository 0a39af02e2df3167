/*
 * Plain data record pairing a machine name with a URI string; ToDebugString prints both.
 */
namespace DRATAVEL.Replication.Data
{
    public class ContentBindingRecord : ReplicationRecord
    {
		public string MachineName;

		public string URI;
    }
}
