/*
 * Asynchronously writes a replication read result to a target.
 */
using System.Threading.Tasks;


namespace DRATAVEL.Replication
{
    public interface IReplicationTarget
    {
        Task Write(ReplicationReadResult repldata);
    }
}
