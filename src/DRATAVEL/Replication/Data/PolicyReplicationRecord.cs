/*
 * Plain data record for a policy: key, owner, storage group, creation and last-collected times,
 * and the BSUsed and BSPurchased counters.
 */
using System;

namespace DRATAVEL.Replication.Data
{
    public class PolicyReplicationRecord : ReplicationRecord
    {
		public byte[] PolicyKey;

		public string PolicyOwner;

		public string StorageGroup;

		public DateTime CreatedTime;

		public DateTime LastCollected;

		public long BSUsed;

		public long BSPurchased;
    }
}
