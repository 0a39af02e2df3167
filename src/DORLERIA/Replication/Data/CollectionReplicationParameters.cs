/*
 * Fields handed to collection replication: repository locator, security context, service provider,
 * and the UseAggregation switch.
 */
using System;

namespace DORLERIA.Replication.Data
{
    public class CollectionReplicationParameters
    {
        public IRepositoryLocator Repository;
        public global::Security.Context.ISecurityContext Security;
        public IServiceProvider WSBUS;
        public bool UseAggregation;
    }
}
