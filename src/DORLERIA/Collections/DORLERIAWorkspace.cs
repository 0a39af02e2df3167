/*
 * Manages a user's workspace on top of the collection manager by lazily building an inventory
 * manager, mounting it automatically once a default repository and default security are set and
 * auto-mount is enabled, and serving inventory services through OnGetService. Mounts and unmounts
 * of persistent collections are written into a mount table inside the inventory collection.
 * Closing runs as queued events: a CloseEvent moves Ready to Closing, which starts a background
 * thread that raises WorkspaceClosed, disposes extensions and closes the inventory, then queues
 * CloseCompleteEvent. That handler rebuilds the lazy inventory and returns to Ready, or queues a
 * DisposeEvent when Dispose started the close.
 */
using System;
using System.Collections.Generic;
using System.IO;

using System.Threading;
using System.Threading.Tasks;

using DORLERIA.Collections.Inventory;
using DORLERIA.Collections.Data;
using DORLERIA.Interfaces;
using Common;
using Common.Stateful;
using DORLERIA.Publications;
using DORLERIA.Collections.Abstract;
using DORLERIA.Exceptions;
using DORLERIA.Messages;
using DORLERIA.Replication.Data;
using DORLERIA.FileSystems;
using DORLERIA.Repositories;
using Security.Context;
using DORLERIA.Notifications;
using System.Linq;

namespace DORLERIA.Collections
{
  /// <summary>
  /// Holds the top level DORLERIA identifier (AID)<br/>
  /// representing the user (owner of the closed database) and provides access to its contents.
  /// </summary>
  public class DORLERIAWorkspace : CollectionManager, IWorkspace, IWorkspaceServices
  {
    internal const int DefaultHomeSearchPriority = 999;
    internal static readonly string DefaultMountFileName = "mount-default.txt";
    internal static readonly string DefaultMountTableFileName = "@/mount/mount-table.xml";
    internal static readonly string DefaultRepositorySettingsFileName = "@/mount/repository-preferences.xml";
    internal static readonly string DefaultNotificationsFileName = "@/messages/notifications.xml";
    internal static readonly string DefaultPublicationStoreFileName = "@/messages/publications.xml";
    public string ApplicationHostURI { get; set; }
    /// <summary>
    /// True only when both DefaultRepository and DefaultSecurity are non-null; TryTriggerAutoMount
    /// checks it before mounting.
    /// </summary>
    public bool CanInventoryBeMounted => GetCanInventoryBeMounted();
    public string DefaultConnectionString { get; set; }
    public bool EnableAutoMount
    {
      get => _enableautomount;
      // The setter goes through SetEnableAutoMount, so switching auto-mount on can start a mount
      // at once.
      set => SetEnableAutoMount(value);
    }
    /// <summary>
    /// Task which completes when the inventory writer is ready.
    /// </summary>
    public Task<int> InventoryReady => _inventoryready.Task;
    /// <summary>
    /// True if the inventory collection is mounted, false otherwise.
    /// </summary>
    public bool IsInventoryMounted => Inventory.IsAvailable;
    /// <summary>
    /// True if the inventory is mounted and ready, false otherwise.
    /// </summary>
    public bool IsInventoryAvailable => _inventoryready.Task.IsCompleted;
    public IInventoryManager Inventory => _inventory.Value;
    /// <summary>
    /// Created once per workspace through the GetExtension cache, and dropped and disposed again
    /// when the workspace closes.
    /// </summary>
    public override IMessageSpooler Messages => this.GetExtension<IMessageSpooler>((c) => new MessageSpooler(c));
    public string Selector { get; set; }
    public string WorkspaceKey { get; set; }

    /// <summary>
    /// Event raised whenever the state of the inventory changes.
    /// </summary>
    public event InventoryStatusEventHandler InventoryStatusChanged;

    /// <summary>
    /// Event raised when the workspaces is closed.
    /// </summary>
    public event EventHandler WorkspaceClosed
    {
      // Adding and removing handlers goes through RegisterClosingListener, which serializes
      // changes under _privatelock.
      add => RegisterClosingListener(value, true);
      remove => RegisterClosingListener(value, false);
    }

    public DORLERIAWorkspace()
    {
      _extensions = new Dictionary<Type, object>();
      _inventoryready = new TaskCompletionSource<int>();
      _closewaiters = new Common.WaitableEventQueue<CloseEvent>();
      // Creates the first lazy inventory and a fresh ready source; the source made just above is
      // faulted by CleanupInventory and replaced.
      InvalidateInventory();
      // Event handlers are registered here so that queued close and inventory-ready events are
      // dispatched to this class.
      AddHandler<CloseEvent>(ProcessClose);
      AddHandler<CloseCompleteEvent>(ProcessCloseComplete);
      AddHandler<InventoryReadyEvent>(ProcessInventoryReady);
    }

    protected bool ShowMountTable => Verbose;

    private void CleanupInventory()
    {
      // The manager is disposed only if it was ever created, so cleanup never builds a manager
      // just to dispose it.
      if (_inventory?.IsValueCreated ?? false)
        _inventory.Value.Dispose();
      // Anyone still awaiting InventoryReady gets an ObjectDisposedException instead of waiting on
      // a source that is about to be replaced.
      if (_inventoryready != null
        && !_inventoryready.Task.IsCompleted)
        _inventoryready.TrySetException(new ObjectDisposedException("inventory"));
    }

    private void InvalidateInventory()
    {
      CleanupInventory();
      Trace(Verbose, "M4935-07: invalidating inventory ...");
      // A new Lazy means the next access builds a fresh InventoryManager using the Selector value
      // current at that time.
      _inventory = new Lazy<IInventoryManager>(ValidateInventory);
      _inventoryready = new TaskCompletionSource<int>();
    }

    private IInventoryManager ValidateInventory()
    {
      Trace(Verbose, "M4841-10: creating inventory manager ...", Common.Log.GetStackTrace());
      return new InventoryManager(this, Selector);
    }

    protected override void Dispose(bool disposing)
    {
      // WasDisposed makes ProcessCloseComplete queue a DisposeEvent instead of returning to Ready,
      // and routes waiters to _disposewaiters.
      WasDisposed = true;
      var e = QueueEvent(new CloseEvent());
      // The close is waited for only when IsProcessing is false; otherwise Dispose returns right
      // after queueing it.
      if (!IsProcessing)
        e.Wait();
    }

    /// <summary>
    /// Return a workspace URI using the specified user identification.
    /// </summary>
    /// <param name="security">Security context to be used.</param>
    /// <param name="selector">Optional instance specifier.</param>
    /// <returns>The built URI.</returns>
    public static string BuildWorkspaceURI(ISecurityContext security, string selector = null)
    {
      // A missing selector becomes "0", so a user's URI looks like "quasadex:workspace:name:0".
      selector = selector ?? ("0");
      return $"quasadex:workspace:{security.UserName}:{selector}";
    }

    /// <summary>
    /// Immediately mount the system inventory.
    /// </summary>
    public Task Mount()
    {
      return Inventory.Mount();
    }

    public async Task Register(Object argument)
    {
      var tasks = new List<Task>();
      // The inventory collection must be open before the argument is even checked; otherwise
      // InvalidOperationException is thrown.
      var cm = TryOpenInventoryProjector() ?? throw new InvalidOperationException("E4378-16: inventory unavailable.");
      switch(argument)
      {
        case ISecurityContext security:
          // Only an ISecurityContext is accepted; installation runs as a separate task, and its
          // exceptions surface through the await below.
          tasks.Add(Task.Factory.StartNew(() => { InstallToInventory(security); }));
          break;
        default:
          if (argument == null)
            throw new ArgumentException("E4378-15: registration argument was missing.");
          else
            throw new ArgumentException("E4378-15: registration argument [" + argument.GetType().FullName + "] was not accepted.");
      }
      await Task.WhenAll(tasks.ToArray());
    }

    private object _privatelock = new object();

    /// <summary>
    /// Caches one object per type T under a lock, and the factory runs inside that lock, so it runs
    /// at most once per type until the cache is cleared on close. Without a factory and without a
    /// cached value, the result is the cast of null.
    /// </summary>
    public T GetExtension<T>(Func<ICollectionManager, T> factory = null)
    {
      T rc;
      Object rd;
      var ti = typeof(T);
      lock (_extensions)
      {
        if ((!_extensions.TryGetValue(ti, out rd))
        && (factory != null))
        {
          rd = factory((ICollectionManager)this);
          _extensions.Add(ti, rd);
        }
        rc = (T)rd;
      }
      return rc;
    }

    T IWorkspaceServices.GetExtension<T>(Func<ICollectionManagerBase, T> factory)
      => GetExtension(c => factory(c));

    public Task Close()
    {
      // The returned task completes when the close waiters are released on re-entering Ready, or
      // at once if ProcessClose did not queue the event as a waiter.
      return QueueEvent(new CloseEvent()).Task;
    }

    /// <summary>
    /// Invoked when the security context for the collection is changed.
    /// </summary>
    protected override void OnDefaultSecurityChanged()
    {
      base.OnDefaultSecurityChanged();
      // Either precondition of auto-mount may have just become true, so the mount is attempted
      // again.
      TryTriggerAutoMount();
    }

    /// <summary>
    /// Invoked when the default repository changes.
    /// </summary>
    protected override void OnDefaultRepositoryChanged()
    {
      base.OnDefaultRepositoryChanged();
      TryTriggerAutoMount();
    }

    /// <summary>
    /// Invoked when a collection is completed.
    /// </summary>
    protected override void OnMountCompleted(ICollectionManagerEntry entry)
    {
      base.OnMountCompleted(entry);
      if (entry.IsInventory)
        Check(entry.FS != null, null);
      // Persistent collections are recorded in the mount table, except while the inventory itself
      // is mounting.
      if (entry.IsPersistent
      && !Inventory.IsMounting)
      {
        Trace(ShowMountTable, "W4350-10: collection mount persisting {0} ...", entry.FileName.Quote());
        var fs = TryOpenInventoryProjector();
        if (fs == null)
          Warning(true, "E4351-03: inventory collection was not found, ignored.");
        else
          MountTableUpdate(fs, entry);
      }
      if (entry.IsDefaultApplication)
      {
        // Only an application manifest queues activation of the default application; any other
        // manifest kind just logs a warning.
        if (entry.Manifest.Template == Manifest.ManifestKind.ApplicationManifest)
        {
          Trace(Verbose, "W4424-12: application {0} activate ...", entry.Manifest.DisplayName.Quote());
          QueueEvent(new ApplicationActivateEvent(entry.PresentationPath));
        }
        else
          Warning(true, "W4424-15: application manifest not available, application NOT enabled.");
      }
      // Entries are reported only if the inventory manager already exists, so a report never
      // creates it.
      if (!entry.IsInventory
      && _inventory.IsValueCreated
      && !entry.IsDefaultApplication)
        Inventory.Report(entry);
    }

    /// <summary>
    /// Invoked before a collection is unmounted.
    /// </summary>
    protected override void OnUnMountBefore(ICollectionManagerEntry entry)
    {
      base.OnUnMountBefore(entry);
    }

    /// <summary>
    /// Invoked when a collection is unmounted.
    /// </summary>
    protected override void OnUnMountCompleted(ICollectionManagerEntry entry)
    {
      base.OnUnMountCompleted(entry);
      // An inventory unmount invalidates the inventory; a persistent collection marked for
      // deletion is removed from the mount table instead.
      if (entry.IsInventory)
        OnInventoryUnMounted();
      else if (entry.IsPersistent
      && entry.IsDeletePending)
      {
        var fs = TryOpenInventoryProjector();
        if (fs != null)
        {
          Trace(ShowMountTable, "R4521-12: remove collection from mount-table ...");
          MountTableUpdate(fs, entry, true);
        }
      }
      // IsInventoryMounted reads Inventory, which builds a new manager if the old one was
      // invalidated.
      if (!entry.IsInventory
        && IsInventoryMounted)
      {
        Inventory.Report(entry);
      }
    }

    protected override void OnEnterState(StatefulObject.StateBase snew)
    {
      base.OnEnterState(snew);
      // Closing is tested before Ready because Closing derives from Ready. Close work runs on its
      // own thread so the event queue stays free to receive CloseCompleteEvent.
      if (snew is Closing)
      {
        new Thread(CloseWork).Start();
      }
      else if (snew is Ready)
      {
        // Entering Ready after a close releases every waiting CloseEvent with a null result.
        _closewaiters.Complete(null);
      }
    }

    private void ProcessInventoryReady(InventoryReadyEvent e)
    {
      OnInventoryMounted(e.Entry);
    }

    private void ProcessClose(CloseEvent e)
    {
      var wait = false;
      // Closing derives from Ready, so this branch is a plain Ready state: queue the waiter and
      // start closing. A close that arrives during Closing or Disposing only joins the waiters,
      // and an Initial workspace goes straight to Final.
      if (State is Ready
        && !(State is Closing)
        && !(State is Disposing))
      {
        wait = EnqueueClose(e);
        SetState(new Closing());
      }
      else if (State is Closing
        || State is Disposing)
      {
        wait = EnqueueClose(e);
      }
      else if (State is Initial)
      {
        SetState(new Final());
      }
      // When the event was not queued as a waiter, including in any other state, its task
      // completes immediately.
      if (!wait)
        e.Complete(null);
    }

    private void ProcessCloseComplete(CloseCompleteEvent e)
    {
      if (State is Closing)
      {
        // The inventory is rebuilt lazily and its status is set to Closed before the workspace
        // becomes usable again.
        InvalidateInventory();
        TriggerInventoryStatus(InventoryStatus.Closed);
        // To support the IDisposable case.
        if (WasDisposed)
          QueueEvent(new DisposeEvent());
        else
          SetState(new Ready());
      }
      else if (!(State is Initial))
        ReportUnhandledEvent(e);
    }

    private void CloseExtensions()
    {
      // Takes a snapshot and clears the cache under the lock, then disposes the extensions outside
      // it; a failing extension is logged and does not stop the others.
      var exts = new List<object>();
      lock (_extensions)
      {
        exts.AddRange(_extensions.Values);
        _extensions.Clear();
      }
      foreach (var e in exts)
        CloseExtensions(e);
    }

    private void CloseExtensions(object extension)
    {
      try
      {
        Trace(Verbose, "M4842-04: extension [{0}] closing ...", extension);
        if (extension is IDisposable i)
          i.Dispose();
        Trace(Verbose, "M4842-04: extension [{0}] closed.", extension);
      }
      catch (Exception x)
      {
        Warning(true, "W4605-03: extension [" + extension + "] failed to close: " + x.Message, x);
      }
    }

    /// <summary>
    /// Immediately install the specified security context (certificate) into the system inventroy.
    /// </summary>
    /// <param name="security">Credential to be installed.</param>
    private void InstallToInventory(ISecurityContext security)
    {
      var fs = TryOpenInventoryProjector();
      if (fs != null)
        new InventoryInstaller(fs).Register(security);
      else
        throw new NotSupportedException("E4496-24: inventory unavailable.");
    }

    private bool GetCanInventoryBeMounted()
    {
      return DefaultRepository != null
        && DefaultSecurity != null;
    }

    private void TryTriggerAutoMount()
    {
      // _automountattempted is set only here and never reset in this class, so at most one
      // auto-mount is attempted per workspace.
      if (CanInventoryBeMounted
      && EnableAutoMount
      && !_automountattempted)
      {
        _automountattempted = true;
        Trace(Verbose, "M4428-10: inventory attempting auto-mount ...");
        // The continuation only logs the result; a failed mount is not rethrown to anyone.
        Mount().ContinueWith((t) =>
        {
          Exception x = t.Exception;
          if (x != null)
          {
            x = x.PruneToSignificant();
            Warning(true, "W4428-10: inventory auto-mount failed: " + x.Message, x);
          }
          else
            Trace(Verbose, "W4428-10: inventory auto-mount completed.");
        });
      }
    }

    private void SetEnableAutoMount(bool value)
    {
      // Only an actual change of the value can trigger an auto-mount.
      if (_enableautomount != value)
      {
        _enableautomount = value;
        TryTriggerAutoMount();
      }
    }

    /// <summary>
    /// Event invoked when the inventory gets mounted.
    /// </summary>
    /// <param name="inventry">Entry of the mounted inventory collection.</param>
    private void OnInventoryMounted(ICollectionManagerEntry inventry)
    {
      Trace(Verbose, "M4441-11: inventory collection mounted.");
      // This completes InventoryReady, which makes IsInventoryAvailable true and enables the
      // services in OnGetService.
      _inventoryready.SetResult(0);
      TriggerInventoryStatus(InventoryStatus.Ready);
    }

    /// <summary>
    /// Event invoked when the inventory is about to be unmounted.
    /// </summary>
    /// <param name="inventry">Entry of the inventory collection.</param>
    private void OnInventoryUnMountBefore(ICollectionManagerEntry inventry)
    { }

    /// <summary>
    /// Event invoked when the inventory collection has been unmounted.
    /// </summary>
    private void OnInventoryUnMounted()
    {
      // The old manager is told first, then it is replaced together with its ready source, and
      // only then are listeners told it is closed.
      Inventory.UnMounted();
      Trace(Verbose, "R4525-12: inventory unmounted.");
      InvalidateInventory();
      TriggerInventoryStatus(InventoryStatus.Closed);
    }

    /// <summary>
    /// Invoke any inventory status trigger on this instance.
    /// </summary>
    /// <param name="scode">Status code.</param>
    private void TriggerInventoryStatus(InventoryStatus scode)
    {
      // Handlers run synchronously on the thread that changed the status.
      if (InventoryStatusChanged != null)
      {
        var e = new InventoryStatusEventArgs(scode);
        InventoryStatusChanged(this, e);
      }
    }

    /// <summary>
    /// Open inventory collection, if available.
    /// </summary>
    /// <returns>The opened collection, or NULL if no collection is available.</returns>
    internal IFileSystemProjector TryOpenInventoryProjector()
    {
      IFileSystemProjector rc = null;
      // "@" names the inventory collection, and the result is null when that collection is not
      // open.
      var ie = OpenCollection(new string[] { "@" }, false);
      if (ie != null)
        rc = ie.FS;
      return rc;
    }

    /// <summary>Close the inventory.</summary>
    private async Task CloseInventory()
    {
      Exception error = null;
      try
      {
        Trace(Verbose, "M4842-16: inventory closing ...");
        TriggerInventoryStatus(InventoryStatus.Closing);
        await Inventory.Close();
        Trace(Verbose, "M4842-16: inventory closed.");
      }
      catch (Exception x)
      {
        // Errors are logged and swallowed, so CloseWork still queues CloseCompleteEvent.
        error = x.PruneToSignificant();
        Warning(true, "W4842-17: inventory closing failed: " + error.Message, error);
      }
    }

    internal void SetInventoryMounted(InventoryManager inventory)
    {
      // Reports from a manager that has since been replaced by invalidation are ignored; only the
      // current one queues the ready event.
      if (_inventory.IsValueCreated
        && object.ReferenceEquals(_inventory.Value, inventory))
      {
        QueueEvent(new InventoryReadyEvent(inventory.Entry));
      }
    }

    protected override object OnGetService(Type stype)
    {
      object rc = null;
      // Inventory services are offered only once the inventory is ready; every other type, and
      // every type before that, falls through to the base.
      if (IsInventoryAvailable)
      {
        if (stype == typeof(IInventoryManager))
          rc = Inventory;
        else if (stype == typeof(IRepositoryPreferences))
          rc = Inventory.RepositoryPreferences;
        else if (stype == typeof(IMountManager))
          rc = Inventory.MountManager;
        else if (stype == typeof(IContactManager))
          rc = Inventory.ContactManager;
        else if (stype == typeof(IPostingManager))
          rc = Inventory.Postings;
        else if (stype == typeof(IDashboardManager))
          rc = Inventory.Dashboard;
        else if (stype == typeof(INotificationStore))
          rc = Inventory.Notifications;
        else if (stype == typeof(IPublicationManager))
          rc = Inventory.Publications;
      }
      rc = rc ?? base.OnGetService(stype);
      return rc;
    }

    private IRepositoryPreferences CreateRepositoryPreferencesManager()
    {
      IRepositoryPreferences rc;
      if (IsInventoryAvailable)
      {
        rc = new RepositoryPreferencesManager(new SynchronizedFileAccessor(this, DefaultRepositorySettingsFileName, LockDomain.Local));
        Trace(Verbose, "M4841-13: repository preferences manager created.");
      }
      else
        rc = null;
      return rc;
    }

    /// <summary>
    /// Because Closing derives from Ready, checks for "State is Ready" also match while closing.
    /// </summary>
    private class Closing : Ready
    { }

    protected class CloseEvent : WaitableEventTaskBase<int>
    { }

    protected class CloseCompleteEvent : EventBase
    {
      public Exception Error { get; }
      public CloseCompleteEvent(Exception error)
      {
        Error = error;
      }
    }

    protected class InventoryReadyEvent : EventBase
    {
      public ICollectionManagerEntry Entry { get; }
      public InventoryReadyEvent(ICollectionManagerEntry entry)
      {
        Entry = entry;
      }
    }

    protected void MountTableUpdate(IFileSystemProjector fs, ICollectionManagerEntry entry, bool remove = false)
    {
      var tableman = new MountTableSerializer();
      // The table lives in mount/mount-default.txt inside the inventory collection.
      var filepath = new[] { "mount", DefaultMountFileName }.ToPath();
      try
      {
        Trace(ShowMountTable, "M4376-11: mount-table write to {0} ...", (fs.CollectionName + '/' + filepath).Quote());
        using (var sf = fs.OpenFile(filepath, FileMode.OpenOrCreate, FileAccess.ReadWrite))
        {
          // The whole table is loaded, changed in memory, then rewritten. Truncating and rewinding
          // first stops leftover bytes from remaining when the new table is shorter. Any error is
          // only logged.
          var table = tableman.Load(sf);
          if (!remove)
            table.Insert(MountTableRecordFromEntry(entry));
          else
            table.Remove(entry.FileName);
          sf.SetLength(0);
          sf.Position = 0;
          tableman.Save(table, sf);
        }
        Trace(ShowMountTable, "M4376-11: mount-table write successful.");
      }
      catch (Exception e)
      {
        Warning(true, "M4376-13: mount-table write error: " + e.Message, e);
      }
    }

    protected MountTableRecord MountTableRecordFromEntry(ICollectionManagerEntry entry)
    {
      var rc = new MountTableRecord();
      rc.CollectionURI = entry.CollectionURI;
      rc.MountPath = entry.PresentationPath.ToRootedPath();
      var repl = entry.Replication;
      // Repositories are left unset for a collection without replication; otherwise they list each
      // publication's repository URI.
      if (repl != null)
      {
        var status = repl.GetReplicationStatus();
        rc.Repositories = status.Publications.Select((p) => p.RepositoryURI).ToList();
      }
      return rc;
    }

    private void RegisterClosingListener(EventHandler handler, bool add)
    {
      lock (_privatelock)
      {
        if (add)
          _closed += handler;
        else
          _closed -= handler;
      }
    }

    private void TriggerWorkspaceClosed()
    {
      EventHandler h;
      // The delegate is copied under the lock and invoked outside it, so handlers do not run while
      // the lock is held.
      lock (_privatelock)
        h = _closed;
      if (h != null)
        h(this, null);
    }

    private bool EnqueueClose(CloseEvent e)
    {
      var rc = false;
      // After Dispose, waiters go to the dispose queue instead of the close queue.
      if (WasDisposed)
        rc = _disposewaiters.Enqueue(e);
      else
        rc = _closewaiters.Enqueue(e);
      return rc;
    }

    /// <summary>
    /// Called by the background close thread to process the witable services and inventory resources.
    /// </summary>
    private void CloseWork()
    {
      Exception error = null;
      // Listeners are told first, then extensions and the inventory are closed; CloseCompleteEvent
      // is queued even after an error, so the state always leaves Closing.
      TriggerWorkspaceClosed();
      try
      {
        CloseExtensions();
        CloseInventory().Wait();
      }
      catch (Exception e)
      {
        error = e.PruneToSignificant();
      }
      QueueEvent(new CloseCompleteEvent(error));
    }
    private Lazy<IInventoryManager> _inventory;
    private TaskCompletionSource<int> _inventoryready;
    private Common.WaitableEventQueue<CloseEvent> _closewaiters;
    private bool _automountattempted;
    private bool _enableautomount;
    private Dictionary<Type, Object> _extensions;
    private EventHandler _closed;
  }
}
