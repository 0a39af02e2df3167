/*
 * Declares the collection manager, which mounts collections by URI, opens them by path, and offers
 * per-path locking, stats and file streams over the mounted set. Paths are passed as sequences of
 * name segments, not single strings. Locking takes two steps: Lock returns an ILockWaiter for the
 * path, awaiting its GetHandle yields the handle, and Unlock and IsLockAcquired refer back to it
 * by token. It also holds default security, repository and document settings, the manifest cache
 * and message spooler, and raises CollectionChanged with namespace events.
 */
using DORLERIA.Changes;
using DORLERIA.Collections;
using DORLERIA.Collections.Data;
using DORLERIA.Database;
using DORLERIA.FileSystems;
using DORLERIA.Local;
using DORLERIA.Namespaces;
using DORLERIA.Notifications;
using DORLERIA.Replication;
using DORLERIA.Interfaces;
using DORLERIA.Manifest;
using DORLERIA.Repositories;
using DORLERIA.Security;
using DORLERIA.Streams;
using DORLERIA.Streams.Abstract;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using Security.Context;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Trace = System.Diagnostics.Trace;

namespace DORLERIA {
    public interface ICollectionManager : ICollectionManagerBase {
        global::Security.Context.ISecurityContext DefaultSecurity { get; set; }
        string[] DefaultDocument { get; }
        IRepositoryLocator DefaultRepository { get; set; }
        System.Collections.Generic.IEnumerable<ICollectionManagerEntry> Entries { get; }
        bool IsAutoLoginEnabled { get; set; }
        IManifestCache ManifestCache { get; }
        IMessageSpooler Messages { get; }
        IAONProtectionService Protection { get; set; }
        ITrustMonitor Trust { get; set; }

        event NamespaceEventHandler CollectionChanged;

        ILockWaiter Lock(System.Collections.Generic.IEnumerable<string> path, LockParameters parameters);
        void Unlock(System.Collections.Generic.IEnumerable<string> path, string token);
        void SetDeleted(System.Collections.Generic.IEnumerable<string> path);
        bool IsLockAcquired(string token);
        ILockEntry GetLockEntry(System.Collections.Generic.IEnumerable<string> path);
        System.Collections.Generic.IEnumerable<ILockEntry> GetLockEntries();
        System.Collections.Generic.IEnumerable<ICollectionManagerEntry> GetCollections();
        ICollectionManagerEntry OpenCollection(System.Collections.Generic.IEnumerable<string> path, bool ancestor = false);
        ICollectionManagerEntry OpenCollectionURI(string colluri);
        Task<ICollectionManagerEntry> Mount(string colluri, CollectionMountParameters parameters = null);
        Task<bool> UnMount(System.Collections.Generic.IEnumerable<string> path);
        Task<bool> UnMount(ICollectionManagerEntry entry);
        /// <summary>
        /// GetStats returns the Change for the path and, through the out parameter, the collection
        /// entry holding it; path defaults to null.
        /// </summary>
        Change GetStats(out ICollectionManagerEntry container, System.Collections.Generic.IEnumerable<string> path = null);
        Stream OpenRead(System.Collections.Generic.IEnumerable<string> path = null);
        /// <summary>
        /// OpenFile is asynchronous and takes optional FileOpenParameters, while OpenRead returns a
        /// Stream directly.
        /// </summary>
        Task<Stream> OpenFile(System.Collections.Generic.IEnumerable<string> path, FileOpenParameters parameters = null);
    }
}
