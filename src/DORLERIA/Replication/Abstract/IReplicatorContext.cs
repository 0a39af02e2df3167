/*
 * Declares what a replicator needs to know about one collection: its key and URI, whether it is
 * public, a CPK flag, its repository, a security context and a service provider. It can also
 * register a protection key set and look a key up by identifier.
 */
using System;

namespace DORLERIA.Replication.Abstract
{
    public interface IReplicatorContext
    {
        byte[] CollectionKey { get; }
        string CollectionURI { get; }
        bool IsCPKAvailable { get; }
        bool IsPublic { get; }
        IRepositoryLocator Repository { get; }
        global::Security.Context.ISecurityContext Security { get; }
        IServiceProvider WSBUS { get; }

        void RegisterCPK(DORLERIA.Security.Data.CollectionProtectionKeySet keyset);
        DORLERIA.Security.ICollectionProtectionKey LookupCPK(string keyid);
    }
}
