using System;
using System.Collections.Generic;
using DRATAVEL.Replication.Data;

namespace DRATAVEL.Replication
{
    /// <summary>
    /// Sumarizes the contents of a backup file
    /// </summary>
    public interface IStorageBackupFile
    {
        /// <summary>
        /// Collection of replication frames in this backup file
        /// </summary>
        IEnumerable<IReplicationFrame> Frames { get; }
        /// <summary>
        /// The header of the current frame
        /// </summary>
        ReplicationHeader Header { get; }
        /// <summary>
        /// Signals whether the frame is readable or not
        /// </summary>
        bool IsAvailable { get; }
        /// <summary>
        /// The last event time of the current frame
        /// </summary>
        DateTime LastRTS { get; }
    }
}
