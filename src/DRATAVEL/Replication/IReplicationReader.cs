namespace DRATAVEL.Replication
{
    /// <summary>
    /// Interface to a replication content read service
    /// </summary>
    public interface IReplicationReader
    {
        /// <summary>
        /// Reads a batch of replication content according to the parameters.
        /// </summary>
        ReplicationReadResult ReplicationRead(ReplicationReadParameters parameters);
    }
}
