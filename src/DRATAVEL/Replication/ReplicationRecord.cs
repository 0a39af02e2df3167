namespace DRATAVEL.Replication
{
    /// <summary>
    /// Root of every replication record type; ToDebugString tells them apart by their runtime type.
    /// </summary>
    public abstract class ReplicationRecord
    {
    }
}
