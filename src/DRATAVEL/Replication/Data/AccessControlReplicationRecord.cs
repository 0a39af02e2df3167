/*
 * Plain data record holding a user name, an integer privilege and a creation time.
 */
using System;

namespace DRATAVEL.Replication.Data
{
    public class AccessControlReplicationRecord : ReplicationRecord
    {
        public string UserName;

        public int Privilege;

        public DateTime CreatedTime;
    }
}
