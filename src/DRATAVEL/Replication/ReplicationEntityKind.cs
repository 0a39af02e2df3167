/*
 * Kinds of replicated entity; Catalog is zero and thus the default.
 */
namespace DRATAVEL.Replication
{
    public enum ReplicationEntityKind
    {
        Catalog = 0,
        Policy = 1,
        Anchor = 2
    }
}
