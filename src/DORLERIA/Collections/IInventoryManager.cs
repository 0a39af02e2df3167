/*
 * Declares the manager for one inventory collection, exposing its collection entry and
 * per-inventory services: contacts, mount records, repository preferences, postings, publications,
 * dashboard and notifications. Mount returns a Task<int> and Close returns a Task, while Register,
 * Report, UnMounting and UnMounted are synchronous. It also extends IDisposable, so it must be
 * disposed when no longer needed.
 */
using DORLERIA.Collections.Inventory;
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
using DORLERIA.Notifications;
using Security.Context;
using System;
using System.Net;
using System.Security.Principal;
using System.Threading.Tasks;
using Common;
using Trace = System.Diagnostics.Trace;
using DORLERIA.FileSystems;
using DORLERIA.Changes;
using DORLERIA.Local;
using System.Security.AccessControl;
using DORLERIA.Collections.Abstract;
using DORLERIA.Publications.Data;
using DORLERIA.Collections.Data;
using DORLERIA;
using static System.Net.WebRequestMethods;
using DORLERIA.Database;

namespace DORLERIA.Collections {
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
    /// <summary>
    /// Report takes any ICollectionManagerEntry, not only this manager's own Entry.
    /// </summary>
    void Report(ICollectionManagerEntry centry);
    Task Close();
    void UnMounting();
    void UnMounted();
  }
}
