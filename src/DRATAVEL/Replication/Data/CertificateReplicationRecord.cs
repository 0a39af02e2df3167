/*
 * Adds no fields, so only its type tells it apart; ToDebugString prints just its label.
 */
namespace DRATAVEL.Replication.Data
{
    public class CertificateReplicationRecord : ReplicationRecord
    {
    }
}
