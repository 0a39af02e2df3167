/*
 * Plain data record holding creator, creation time, format number, storage identifier bytes and
 * machine name.
 */
using System;

namespace DRATAVEL.Replication.Data
{
    public class BackupFileHeader : ReplicationRecord
    {
		public string CreatorID;

		public DateTime CreationTime;

		public int Format;

		public byte[] StorageIdentifier;

		public string MachineName;
    }
}
