using DORLERIA.Authentication;
using DORLERIA.Collections.Inventory;
using DORLERIA.CommandLine;
using DORLERIA.Configuration;
using DORLERIA.Interfaces;
using DORLERIA.Messages;
using DORLERIA.Publications;
using DORLERIA.Repositories;
using DORLERIA.Repositories.Data;
using DORLERIA.Replication;
using DORLERIA.Security;
using DORLERIA.Streams;
using DORLERIA.Streams.Abstract;
using DORLERIA.Collections;
using DORLERIA.Dashboard;
using DORLERIA.Logging;
using DORLERIA.Notifications;
using Security.Context;
using Server;
using Server.UIModel.Agency;
using System;
using System.Net;
using System.Security.Principal;
using System.Threading.Tasks;
using Common;
using Common.BEREncoding;
using Trace = System.Diagnostics.Trace;
using DORLERIA.Console;
using DORLERIA.FileSystems;
using DORLERIA.Changes;
using DORLERIA.CommandLine.Internal;
using DORLERIA.Local;
using DORLERIA.Local.Logic;
using DORLERIA.Threading;
using DORLERIA.Collections.Internal;
using System.Security.AccessControl;
using DORLERIA.Collections.Abstract;
using DORLERIA.Publications.Anchor;
using DORLERIA.Publications.Data;
using DORLERIA.Collections.Data;
using DORLERIA;
using static System.Net.WebRequestMethods;
using Server.RpcInterfaceModel;
using Server.UIModel;
using XSqlSerializer;
using DORLERIA.Database;
using DORLERIA.Database.Logic;
using DORLERIA.Streams.Database;

namespace DORLERIA.Collections {
  /// <summary>
  /// Owns the managers for contacts, mounts, postings, publications, dashboard and notifications of
  /// a single inventory collection.
  /// </summary>
  public interface IInventoryManager : IDisposable {
    IContactManager ContactManager { get; }
    ICollectionManagerEntry Entry { get; }
    bool IsMounting { get; }
    bool IsAvailable { get; }
    IMountManager MountManager { get; }
    IRepositoryPreferences RepositoryPreferences { get; }
    IPostingManager Postings { get; }
    IPublicationManager Publications { get; }
    IDashboardManager Dashboard { get; }
    INotificationStore Notifications { get; }
    Task<int> Mount();
    void Register(ISecurityContext security);
    void Report(ICollectionManagerEntry centry);
    Task Close();
    /// <summary>
    /// UnMounting is called before the unmount happens and UnMounted after it has finished.
    /// </summary>
    void UnMounting();
    void UnMounted();
  }
}
