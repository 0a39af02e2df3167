namespace DRATAVEL.Replication
{
    /// <summary>
    /// Common base for the header and trailer records that frame a run of replication records.
    /// </summary>
    public abstract class ReplicationFrameRecord : ReplicationRecord
    {
    }
}
