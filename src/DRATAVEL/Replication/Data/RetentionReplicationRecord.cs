/*
 * Data record linking an item key and integer kind to a policy key, with start and end times.
 */
using System;

namespace DRATAVEL.Replication.Data
{
    public class RetentionReplicationRecord : ReplicationRecord
    {
		public DateTime StartTime;

		public DateTime EndTime;

		public byte[] PolicyKey;

		public byte[] ItemKey;

		public int ItemKind;
	}
}
