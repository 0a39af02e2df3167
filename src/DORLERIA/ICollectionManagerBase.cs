using DORLERIA.Changes;
using DORLERIA.Namespaces;
using DORLERIA.Repositories;
using DORLERIA.Replication;
using DORLERIA.Streams;
using DORLERIA.Streams.Abstract;
using DORLERIA.Interfaces;
using DORLERIA.Replication.Abstract;
using DORLERIA.Replication.Data;
using DORLERIA.Security;
using Common;
using Security.Context;
using System.Security.Cryptography;
using DORLERIA.Collections;
using DORLERIA.Dashboard;
using DORLERIA.Database;
using DORLERIA.FileSystems;
using DORLERIA.Local;
using DORLERIA.Messages;
using DORLERIA.Messages.Abstract;
using DORLERIA.Notifications;
using DORLERIA.Collections.Abstract;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;

namespace DORLERIA {
  // The generic resource locater/interface that clients use to access data
  // Using this interface requires the processing of calls synchronously (so there is no blocking state)
  public interface ICollectionManagerBase : INamespaceIO, System.IDisposable, System.IServiceProvider {
    /// <summary>
    /// The base shared by the collection manager and the workspace: namespace IO together with
    /// disposal and service lookup.
    /// </summary>
    ICertificateManager Certificates { get; set; }
    IRepositoryMonitor Repositories { get; }
  }
}
