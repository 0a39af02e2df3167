namespace DRATAVEL.Replication
{
    /// <summary>
    /// Interface to a replication consumer service
    /// </summary>
	public interface IReplicationWriter
	{
        /// <summary>
        /// Applies replicated data to the local store.
        /// </summary>
        void Write(ReplicationWriteParameters p);
	}
}
