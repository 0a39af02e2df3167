/*
 * Declares a disposable replicator for one collection URI and repository. SetupAsync, BindAsync
 * and UnBindAsync each return a CollectionPublisherStatus, while PushAsync returns a
 * ReplicationResult. The replicator also accepts a manifest, reports its ReplicatorState and can
 * be closed.
 */
using System;
using System.Threading.Tasks;

namespace DORLERIA.Replication
{
    public interface IReplicator : IDisposable
    {
        bool AllowCreate { get; set; }
        string CollectionURI { get; }
        IRepositoryLocator Repository { get; }

        Task<DORLERIA.Replication.Data.CollectionPublisherStatus> BindAsync();
        Task Close();
        DORLERIA.Replication.Data.ReplicatorState GetReplicatorState();
        Task<DORLERIA.Replication.Data.CollectionPublisherStatus> SetupAsync();
        Task<DORLERIA.Replication.Data.ReplicationResult> PushAsync();
        Task SetManifest(IPublicationManifest manifest);
        Task<DORLERIA.Replication.Data.CollectionPublisherStatus> UnBindAsync();
    }
}
