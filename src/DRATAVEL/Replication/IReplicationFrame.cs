using System;
using DRATAVEL.Replication.Data;

namespace DRATAVEL.Replication
{
    /// <summary>
    /// Common interface to replication frames
    /// </summary>
    public interface IReplicationFrame
    {
        /// <summary>
        /// The header of the frame
        /// </summary>
        ReplicationHeader Header { get; }
        /// <summary>
        /// Frame time window: events after AfterRTS, up to LastRTS.
        /// </summary>
        DateTime AfterRTS { get; }
        DateTime LastRTS { get; }
        /// <summary>
        /// The orign of the frames; the domain repository name
        /// </summary>
        string Origin { get; }
    }
}
