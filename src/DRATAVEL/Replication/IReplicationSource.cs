/*
 * Asynchronously reads the parameters for a replication write.
 */
using System.Threading.Tasks;


namespace DRATAVEL.Replication
{
    public interface IReplicationSource
    {
        Task<ReplicationWriteParameters> Read();
    }
}
