/*
 * Declares replication of a mounted collection against repositories. Push, pull and bind each come
 * in a blocking form and a Task-returning form, synchronization can be narrowed to a list of URIs,
 * and status calls report replication and publisher state. RepositoryBindings lists the bound
 * repositories next to the default one.
 */
using DORLERIA.Changes;
using DORLERIA.Collections;
using DORLERIA.Namespaces;
using DORLERIA.Repositories;
using DORLERIA.Security;
using DORLERIA.Streams.Abstract;
using Security.Context;
using DORLERIA.Replication.Data;
using System.Collections.Generic;
using System.Security.Cryptography;
using DORLERIA.Interfaces;
using DORLERIA.Replication;
using System.Threading.Tasks;
using DORLERIA.Streams;

namespace DORLERIA.FileSystems {
  public interface IFileSystemReplication {
    IRepositoryLocator DefaultRepository { get; }
    RepositoryLocatorList RepositoryBindings { get; }
    void Push(IRepositoryLocator repository);
    Task PushAsync(IRepositoryLocator repository);
    void Pull(IRepositoryLocator repository);
    Task PullAsync(IRepositoryLocator repository);
    CollectionReplicationStatus GetReplicationStatus();
    CollectionPublisherStatus BindToRepository(IRepositoryLocator repository, ReplicationBindParameters parameters = null);
    Task<CollectionPublisherStatus> BindToRepositoryAsync(IRepositoryLocator repository, ReplicationBindParameters parameters = null);
    void Synchronize(IEnumerable<string> uris = null);
    /// <summary>
    /// Only the async form takes allowcreate, which defaults to false; both forms default uris to
    /// null.
    /// </summary>
    Task SynchronizeAsync(IEnumerable<string> uris = null, bool allowcreate = false);
    Task Retransmit();
    void UnMount();
  }
}
