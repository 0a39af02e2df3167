/*
 * Declares the read-only view of one mounted collection, extending ICollectionHost with author and
 * security contexts, the file-system projector and replication interfaces, the publication
 * manifest, the master repository, mount and caching status, and flags such as hidden, persistent,
 * inventory, mounting and delete-pending.
 */
using DORLERIA.Collections.Data;
using DORLERIA.FileSystems;
using DORLERIA.Interfaces;
using DORLERIA.Publications;
using DORLERIA.Repositories;
using Security.Context;
using DORLERIA.Streams;

namespace DORLERIA.Collections {
  public interface ICollectionManagerEntry : ICollectionHost {
    ISecurityContext Author { get; }
    CollectionCachingStatus CachingStatus { get; }
    IFileSystemProjector FS { get; }
    int ID { get; }
    bool IsHidden { get; }
    bool IsReplicationSupported { get; }
    bool IsPersistent { get; }
    bool IsInventory { get; }
    bool IsDefaultDocument { get; }
    bool IsDefaultApplication { get; }
    bool IsDeletePending { get; }
    bool IsMounting { get; }
    IPublicationManifest Manifest { get; }
    IRepositoryLocator MasterRepository { get; }
    string[] PresentationPath { get; }
    IFileSystemReplication Replication { get; }
    ISecurityContext Security { get; }
    CollectionMountStatus Status { get; }
    bool UseAggregation { get; }
  }
}
