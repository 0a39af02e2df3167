/*
 * Base class for replication tasks. It keeps the replicator context and exposes the repository
 * locator and security context through it. Verbose also turns on when the replication-task trace
 * flag is enabled. GetProtection looks up a collection protection key by id, throws if the key is
 * missing, and returns an AES protection keyed with it.
 */
using Common;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.Abstract;
using DORLERIA.Publications.Data;
using DORLERIA.Streams.IO;
using System;
using static Common.DigestFormatter;

namespace DORLERIA.Replication.Abstract
{
    public abstract class ReplicationTask<R> : RepositoryTask<R> where R : new()
    {
        protected IReplicatorContext RC { get; }
        protected IRepositoryLocator Repository => RC.Repository;
        protected global::Security.Context.ISecurityContext Security => RC.Security;

        protected ReplicationTask(IReplicatorContext context)
        {
            // A null context is rejected, so Repository and Security can always dereference RC.
            RC = context ?? throw new ArgumentNullException(nameof(context));
        }
        protected override bool Verbose { get { return base.Verbose || Common.ClassTrace.IsTraceEnabled(typeof(DORLERIA.Diagnostics.DORLERIAReplicationTaskTraceFlag)); } }

        protected global::Security.Interfaces.ISecurityProtocolProtection GetProtection(ref string keyid)
        {
            var       cpkobj = RC.LookupCPK(keyid);
            if (cpkobj == null)
            {
                // The key id goes through DigestFormatter.To20String before it is put into the
                // message.
                throw new DORLERIA.Exceptions.ProtectionKeyUnavailableException("E4707-14: collection protection key " + DigestFormatter.To20String(keyid) + " unavailable.");
            }
            var         prot = new global::Security.Protection.Aes3424Protection();
            prot.SetKey(cpkobj);
            // The caller's keyid is overwritten with the identifier the found key reports, so the
            // caller records the id that was actually applied.
            keyid = cpkobj.KeyIdentifier;
            return prot;
        }
    }
}
