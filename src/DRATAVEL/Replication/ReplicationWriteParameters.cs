/*
 * Wraps the record list that FileReplicationContainer.Read returns from a backup file.
 */
using System.Collections.Generic;
using DRATAVEL.Replication.Data;

namespace DRATAVEL.Replication
{
    public class ReplicationWriteParameters
    {
		public List<ReplicationRecord> Records;
    }
}
