using DORLERIA.Changes;
using DORLERIA.Local.Abstract;
using DORLERIA.Namespaces;
using DORLERIA.Repositories;
using DORLERIA.Replication;
using DORLERIA.Streams;
using DORLERIA.Streams.Abstract;
using DORLERIA.Keystore.Data;
using DORLERIA.Interfaces;
using DORLERIA.Replication.Abstract;
using DORLERIA.Replication.Data;
using DORLERIA.Security;
using Common;
using Security.Context;
using System.Security.Cryptography;
using DORLERIA.Changes.Basic;
using DORLERIA.Collections;
using DORLERIA.Collections.Internal;
using DORLERIA.Dashboard;
using DORLERIA.Database;
using DORLERIA.Database.Logic;
using DORLERIA.DataSource;
using DORLERIA.Database.Logic.Namespace;
using DORLERIA.Database.Logic.Rdbms;
using DORLERIA.FileSystems;
using DORLERIA.Keystore;
using DORLERIA.Local;
using Server;
using Server.RpcInterfaceModel;
using Server.UIModel.Database.Query;
using Server.UIModel.Database;
using Server.UIModel;
using Server.UIModel.Agency.Query;
using DORLERIA.Messages;
using DORLERIA.Messages.Abstract;
using DORLERIA.Notifications;
using DORLERIA.Collections.Abstract;
using DORLERIA.Publications;
using DORLERIA.Publications.Anchor;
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
