/*
 * Keeps the set of mounted collections and presents them as one path namespace: a tree maps
 * presentation paths to collection entries, and a dictionary keyed by normalized collection URI
 * owns each entry. Reads, writes, stats, file opens and locks resolve a path to the entry mounted
 * along it and hand that entry's file system the remaining segments. Mounting, unmounting,
 * manifest reads, application activation and disposal are queued as events and run by the stateful
 * base class, moving the manager through Initial, Ready, Disposing and Final. Mount work is
 * chained as acquire, publish into the tree, then queue a completion event. Services such as
 * protection, certificates, trust, manifest cache and repository monitor are created lazily on
 * first access and can only be replaced before that.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;

using DORLERIA.Changes;
using DORLERIA.Collections.Abstract;
using DORLERIA.Collections.Data;
using DORLERIA.Collections.Entries;
using DORLERIA.Diagnostics;
using DORLERIA.Exceptions;
using DORLERIA.Extensions;
using DORLERIA.FileSystems;
using DORLERIA.Interfaces;
using DORLERIA.Manifest;
using DORLERIA.Namespaces;
using DORLERIA.Publications;
using DORLERIA.Replication;
using DORLERIA.Repositories;
using DORLERIA.Security;
using DORLERIA.Security.Data;
using DORLERIA.Streams;
using DORLERIA.Validation;

using Security.Context;

using Common;
using Common.Stateful;

using HtmlAgilityPack;

#pragma warning disable CA1416

namespace DORLERIA.Collections.Abstract {
/// <summary>
/// Three locks guard the shared state: the tree object for `_tree`, the dictionary object for
/// `_collections`, and `_notifylock` for the change-notification delegate.
/// </summary>
public abstract class CollectionManager : StatefulObject, ICollectionFactoryParameters, ICollectionManagerClients, IGroupSecurityFactory, ICollectionPresenter, ICollectionFactory, IServiceProvider, ICollectionManager, ICollectionManagerBase, INamespaceIO, IDisposable, ICryptogramHandler, IManifestSource {
  /// <summary>
  /// Maps presentation paths to entries. A node whose value is null is a virtual folder: a listing
  /// synthesizes a folder for it, and ProjectorHide leaves one behind.
  /// </summary>
  private  readonly Tree<CollectionEntry> _tree;
  /// <summary>
  /// Keyed by the normalized URI string produced in GetEntry, so one entry instance exists per key;
  /// ProcessUnMountCompleted removes a key only when it still maps to the same instance.
  /// </summary>
  private  readonly Dictionary<string,CollectionEntry> _collections;

  /// <summary>
  /// Guards only the add/remove of `_notifyhandlers` and the snapshot taken in TriggerChangeNotify.
  /// </summary>
  private readonly object _notifylock = new object();

  /// <summary>
  /// Holds DisposeEvents that arrive while disposing; they are completed together in OnEnterFinal.
  /// </summary>
  protected     readonly WaitableEventQueue<WaitableEvent> _disposewaiters;
  private   readonly Lazy<IAONProtectionService> _protection;
  /// <summary>
  /// Picked up by ValidateProtection only if set before `_protection` is first evaluated;
  /// SetProtection throws after that.
  /// </summary>
  private IAONProtectionService? _customprotection;
  private       ICertificateManager? _givencertificatemanager;
  private   readonly Lazy<ICertificateManager> _certificatemanager;
  private   readonly Lazy<IManifestCache> _manifestcache;
  private        IRepositoryLocator? _defaultrepository;
  private  ISecurityContext? _defaultsecurity;
  private   readonly Lazy<ITrustMonitor> _trust; 
  private ITrustMonitor? _giventrust; 
  /// <summary>
  /// Set when a mounted entry reports IsDefaultDocument, or from the manifest's main content in
  /// ApplicationInstall.
  /// </summary>
  private        string[]? _defaultdocument;
  private   readonly Lazy<IRepositoryMonitor> _repositorymonitor;

  /// <summary>
  /// Multicast delegate behind the CollectionChanged event; it is read through a snapshot so
  /// handlers run outside the lock.
  /// </summary>
  private NamespaceEventHandler? _notifyhandlers;

  /// <summary>
  /// Each trace switch is re-read from ClassTrace on every access, so enabling a flag takes effect
  /// without rebuilding the manager.
  /// </summary>
  protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(DORLERIAWorkspaceVerboseTraceFlag));
  protected override bool ShowState => ClassTrace.IsTraceEnabled(typeof(DORLERIAWorkspaceStateTraceFlag)); 
  protected override bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(DORLERIAWorkspaceEventsTraceFlag)); 

  protected bool ShowValidation => Verbose; 

  protected bool ShowMount  => ClassTrace.IsTraceEnabled(typeof(DORLERIAWorkspaceMountTraceFlag)); 
  protected bool ShowIO  => ClassTrace.IsTraceEnabled(typeof(DORLERIAWorkspaceIOTraceFlag)); 
  protected bool ShowChangeNotify  => ClassTrace.IsTraceEnabled(typeof(DORLERIAWorkspaceChangeNotifyTraceFlag)); 
  protected bool ShowSecurity  => ClassTrace.IsTraceEnabled(typeof(DORLERIASecurityTraceFlag)); 

  /// <summary>
  /// The lazy fields are built with factory methods, so nothing is created until first use. This
  /// lets the Set* methods swap in custom services up to that point. Reading Certificates also
  /// evaluates Protection, because the default certificate manager is built from it.
  /// </summary>
  public CollectionManager() {
    _tree = new Tree<CollectionEntry>();
    _collections = new();
    _disposewaiters = new WaitableEventQueue<WaitableEvent>();

    _manifestcache = new(ValidateManifestCache);
    _certificatemanager = new(ValidateCertificateManager);
    _repositorymonitor = new(ValidateRepositoryMonitor); 
    _protection = new(ValidateProtection); 
    _trust = new(ValidateTrust); 
    LM = new LockManager(this); 

    // True by default
    IsAutoLoginEnabled = true;

    // Registered with false here; OnEnterFinal makes the matching call with true.
    DORLERIACryptogramCache.RegisterHandler(this, false);

    // Each queued event type is paired with one handler, which the base class runs during event
    // processing.
    AddHandler<MountEvent>(ProcessMount);
    AddHandler<MountCompletedEvent>(ProcessMountCompleted);
    AddHandler<DefaultSecurityEvent>(ProcessDefaultSecurity);
    AddHandler<MountTableInstallEvent>(ProcessMountTableInstall);
    AddHandler<ApplicationActivateEvent>(ProcessApplicationActivate);
    AddHandler<UnMountCompletedEvent>(ProcessUnMountCompleted);
    AddHandler<DisposeCompletedEvent>(ProcessDisposeCompleted);
    AddHandler<ManifestReadEvent>(ProcessManifestRead);
    AddHandler<NotifyChangeEvent>(ProcessNotifyChange);
    AddHandler<DisposeEvent>(ProcessDispose);
  }

  /// <summary>
  /// Throws ApplicationException with the given message, or with a generic one when the message is
  /// null.
  /// </summary>
  protected void Check(bool condition, string? message = null) {
    if (!condition) {
      throw new ApplicationException(message ?? $"M4337-58: collection manager check.");
    }
  }

  /// <summary>
  /// Traces at error severity only when the condition is true; it does not throw.
  /// </summary>
  protected void Error(bool condition, string message, params object[] data) {
    Trace(condition, LogSeverity.error, message, data);
  }  

  /// <summary>
  /// Falls back to PfxProtectionService when no custom service was set before first access.
  /// </summary>
  protected virtual IAONProtectionService ValidateProtection() {
    var protection = _customprotection ?? new PfxProtectionService(); 
    Trace(ShowValidation, $"M4504-07: using protection-service [{protection}].");
    return protection;
  }

  /// <summary>
  /// Building the default manager reads Protection, which fixes the protection service from then
  /// on.
  /// </summary>
  private ICertificateManager ValidateCertificateManager() { 
    var value = _givencertificatemanager ?? new DORLERIACertificateManager(Protection); 
    Trace(ShowValidation, $"M4504-05: using certificate-manager [{value}].");
    return value;
  }

  /// <summary>
  /// The manager itself is registered as a manifest source, and a publication-cache source is
  /// registered with the path array ["~"].
  /// </summary>
  private IManifestCache ValidateManifestCache() {
    var manifestcache = new DORLERIAManifestCache(this); 
    manifestcache.RegisterSource(this);
    manifestcache.RegisterSource(new PublicationCacheManifestSource(manifestcache), new[] { "~" });
    Trace(ShowValidation, $"M4504-06: using manifest-cache [{manifestcache}].");
    return manifestcache;
  }

  private ITrustMonitor ValidateTrust() {
    return _giventrust ?? new DORLERIATrustMonitor(this);
  }

  private IRepositoryMonitor ValidateRepositoryMonitor() {
    return  new RepositoryMonitor(this);
  }

  /// <summary>
  /// Only checked when repositories are given; every one must be remote. An empty list passes,
  /// because All over no items is true.
  /// </summary>
  private void CheckMountParameters(CollectionMountParameters? p) { 
    if (p is not null && p.Repositories is not null) {
      Check(p.Repositories.All(RepositoryUriValidator.IsRemoteRepository), "E4530-01: remote repository required."); 
    } 
  }

////////////////////
// I/O

  protected override void Dispose(bool disposing) {
    // Marked disposed before the event is queued. Outside event processing the call blocks until
    // DisposeEvent completes. Inside event processing it only queues, so the current handler does
    // not wait on an event that sits behind it.
    WasDisposed = true; 
    if (!IsProcessing) {
      QueueEvent(new DisposeEvent()).Wait();
    }
    else {
      QueueEvent(new DisposeEvent());
    }
  }

  /// <summary>
  /// OnGetService gets first say. Otherwise the manager returns itself for any type it can be
  /// assigned to, such as ICollectionManager, and null for anything else.
  /// </summary>
  public object? GetService(Type stype) {
    return OnGetService(stype) ?? ((stype.IsAssignableFrom(GetType())) ? this : null); 
  }

  /// <summary>
  /// Only IRepositoryMonitor is mapped, to the lazily created Repositories monitor.
  /// </summary>
  protected virtual object? OnGetService(Type stype) {
    return (stype == typeof(IRepositoryMonitor)) ? Repositories : null; 
  }

  /// <summary>
  /// Null repository or actor falls back to DefaultRepository and DefaultSecurity as they are at
  /// call time.
  /// </summary>
  public IGroupSecurityMapper GetGroupMapper(string groupuri, IRepositoryLocator? repository = null, ISecurityContext? actor = null) {
    return new DORLERIAGroupSecurityMapper(this, groupuri, repository ?? DefaultRepository, actor ?? DefaultSecurity);
  }
 
  /// <summary>
  /// Mounts a collection URI into this manager, using the specified mount options.  The function
  /// returns a reference to the collection, which can then be accessed directly through its
  /// own interfaces, although all collections are available through the unified manager interface,
  /// too.
  /// </summary>
  public Task<ICollectionManagerEntry> Mount(string colluri, CollectionMountParameters? parameters = null) {
    // Parameters are checked before queuing, so a local repository throws here. The returned task
    // completes only after MountCompletedEvent has been processed.
    CheckMountParameters(parameters);
    return QueueEvent(new MountEvent(colluri, parameters)).Task;
  }

  public Task<MountTableResult[]> Mount(MountTable[] tables) {
    return QueueEvent(new MountTableInstallEvent(tables)).Task;
  }

  /// <summary>
  /// The tree is copied under its lock, so callers enumerate a snapshot without holding it.
  /// </summary>
  public IEnumerable<ICollectionManagerEntry> GetCollections(  ) {
    lock (_tree) {
      return _tree.All(null).ToList();
    }
  }

  /// <summary>
  /// Takes the deepest tree node along the path and passes the remaining segments to that node's
  /// entry. Example: with an entry at [a,b], the path [a,b,c] leaves [c] for the entry's file
  /// system. A virtual node reached with no remainder yields a synthesized root change. A virtual
  /// node with a remainder, or no node at all, yields null.
  /// </summary>
  public Change? GetStats(out ICollectionManagerEntry? container, IEnumerable<string>? path = null) {
    Change? result = null; 
    path = path ?? Array.Empty<string>(); 
    container = null; 
    TreeResult<CollectionEntry>? tresult;
    lock (_tree) {
      tresult =  _tree.GetResultsAlong(path).LastOrDefault();
    }
    if (tresult is not null) {
      path = path.Skip(tresult.Path.Length);
      if ((container = tresult.Value) is {} entry) {
        if (entry.FS is {} fs) {
          result = fs.IO.GetStats(path);
        }
        else if (entry is SingleFileCollectionEntry single) {
          // A single-file entry answers with the first element of its change set, whatever
          // remainder is left.
          result = single.GetChangeSet().Elements.First(); 
        }
        else if (entry is ResourceAssemblyCollectionEntry resassy) {
          result = resassy.GetStats(path);
        }
        else {
          throw new NotSupportedException($"E4339-18: container [{container}] did not have a file-system.");
        }
      }
      else if (path.Count() == 0) {
        // Named after the last node segment, or "$" when the node is the tree root with an empty
        // path.
        result = ChangeSetFactory.Change((path = new string[] { tresult.Path.LastOrDefault() ?? "$" }), Template.root); 
      }
    }
    return result;
  }

  /// <summary>
  /// Returns a stream to the content of a managed document.
  /// </summary>
  public System.IO.Stream OpenRead(IEnumerable<string>? path = null) {
    // Blocks on the task and uses default open parameters, so a missing file throws rather than
    // being created.
    return OpenFile(path, null).Result;
  }

  /// <summary>
  /// A missing or non-visible object is allowed only when the mode creates a new file and a
  /// collection owns the path. An existing object must be able to hold content. The open itself
  /// runs synchronously; the task comes back already completed.
  /// </summary>
  public Task<System.IO.Stream> OpenFile(IEnumerable<string>? path, FileOpenParameters? parameters = null) {
    parameters = parameters ?? new FileOpenParameters(); 
    var stats = GetStats(out var managedcontainer, path);
    if (!(stats?.Kind.IsUserVisible() ?? false)) {
      if (!parameters.Mode.ShouldCreateNewFile()) {
        throw new FileNotFoundException($"E4344-12: file not found.");
      }
      else if (managedcontainer is null) { 
        throw new DirectoryNotFoundException($"E4613-04: collection unavailable."); 
      }
    }
    else if (!stats.Kind.CanHaveContent()) { 
      throw new FileNotFoundException($"E4344-13: object has no content.");
    }

    // Strips the container's presentation prefix. Example: container at [docs] and path
    // [docs,a.txt] leaves the single segment a.txt for the entry's file system.
    var presentationpath = Common.StringExtensions.ToPath(path!.Skip(managedcontainer!.PresentationPath.Length));
    this.Trace(ShowIO, $"M4607-11: open file {Common.StringExtensions.Quote(path!.ToRootedPath())} ...", parameters.ToDebugString());

    return Task.FromResult(managedcontainer!.FS!.OpenFile(presentationpath, parameters.Mode, parameters.Access)); 
  }

  /// <summary>
  /// Looks up without creating, so an unmounted URI returns null.
  /// </summary>
  public ICollectionManagerEntry? OpenCollectionURI(string colluri) {
    return GetEntry(colluri); 
  }

  /// <summary>
  /// With ancestor set, returns the deepest non-virtual entry along the path, which is the nearest
  /// enclosing collection. Otherwise it returns the exact node's value, which is null for a virtual
  /// node.
  /// </summary>
  public ICollectionManagerEntry? OpenCollection(IEnumerable<string> path, bool ancestor = false) {
    lock (_tree) {
      return ancestor ? _tree.AllAlong(path).Select(t=>t.Value).OfType<CollectionEntry>().LastOrDefault() : _tree.Get(path); 
    }
  }

  public Task<bool> UnMount(string filename) {
    return UnMount(PathBuilder.Parse(filename));
  }

  /// <summary>
  /// The node is removed from the tree under the lock, so new lookups stop resolving to it. The
  /// entry's own unmount is awaited after the lock is released. A path with no entry returns false.
  /// </summary>
  public async Task<bool> UnMount(IEnumerable<string> path) {
    var result = false; 
    CollectionEntry? entry = null; 
    lock (_tree) {
      var test = _tree.Get(path);
      if (test is not null) {
        entry = test; 
        Trace(Verbose, $"M4521-09: unmount {StringExtensions.Quote(test.FileName)} ...");
        _tree.Remove(test.PresentationPath);
        result = true;
      } 
    }
    if (result) {
      // The overload it calls returns true in every case, so any path that had an entry reports
      // true.
      result = await UnMount(entry!); 
    }
    return result;
  }

  // This function operates in two parts.  
  // The first part, which always runs synchronously, takes out all active unique references to
  // the entry.  
  // The second part, which runs in parallel, asynchrously for each instance, unmounts the
  // collection instance in the background. 
  public async Task<bool> UnMount(ICollectionManagerEntry argument) {
    // Entries no longer in `_collections` are skipped, but true is still returned. The
    // continuation queues UnMountCompletedEvent, whose handler removes the entry from the tree and
    // the dictionary.
    if (argument is CollectionEntry entry && IsValidEntry(entry)) { 
      OnUnMountBefore(entry);
      // Remove any direct references to disk-based collections, leaving
      // remaining work to deferred event handling. 
      await entry.UnMount()
        .ContinueWith(t => CollectionUnMounted(t, entry)); 
    }

    return true;
  }

  /// <summary>
  /// Every entry uses the manager-wide default security context as it stands at call time.
  /// </summary>
  ISecurityContext? ICollectionFactory.GetDefaultSecurityContext(CollectionEntry entry) {
    return DefaultSecurity;
  }

  /// <summary>
  /// A new CollectionFactory is made per call; the file system comes from it, not from a cached
  /// instance.
  /// </summary>
  IFileSystemProjector ICollectionFactory.CreateFileSystem(CollectionEntry entry) {
    return new CollectionFactory(this).CreateFileSystem(entry);
  }

  /// <summary>
  /// Invalidates the cached manifest under the entry's path. It then notifies listeners with the
  /// change set re-rooted at the entry's presentation path, so subscribers see manager-wide paths.
  /// The change set is only built if someone is listening.
  /// </summary>
  void ICollectionPresenter.NotifyChange(CollectionEntry entry, ChangeSet cset) {
    ManifestCache.Invalidate(entry.PresentationPath, true);
    TriggerChangeNotify(entry, NamespaceEventCode.Inserted, () => cset.PrependPath(entry.PresentationPath)); 
    QueueEvent(new NotifyChangeEvent(entry)); 
  }

////////////////////
// Reporting

  public event ClientStatusEventHandler? ClientStatusReported;

  /// <summary>
  /// Forwards a client status report to ClientStatusReported subscribers; with none, it is only
  /// traced.
  /// </summary>
  void ICollectionManagerClients.Dispatch(ClientStatusEventArgs args) {
    Trace(Verbose, $"M4579-02: collection manager client reported [{args.StatusCode}] ...");
    ClientStatusReported?.Invoke(this, args); 
  }

////////////////////
// Presenter I/O by splitting changesets 

  private class PartialWrite {
    public CollectionEntry? Entry;
    public ChangeSet? ChangeSet;
  }

  /// <summary>
  /// Walks the change set under the tree lock. An element whose path is exactly a mounted entry
  /// becomes that entry's change set, and its subtree is not walked further. A container on a
  /// virtual node with children is descended into. Anything else throws. Example: a write to [a,b]
  /// with an entry at [a,b] and a virtual [a] descends through a and hands b's elements to that
  /// entry.
  /// </summary>
  private List<PartialWrite> WriteSplit(ChangeSet cset) {
    var writes = new List<PartialWrite>(); 
    lock (_tree) {
      cset.Filter(f => {
        var subset = true; 
        if (_tree.Get(f.Path) is {} entry) {
          // A read-only target throws during the split, before any partial write is applied.
          Check(entry.IsWritable, $"E5015-04: collection {StringExtensions.Quote(entry.FileName!)} is read-only.");  
          var val = cset.CloneHeader().WithElements(f.Change.Elements);
          writes.Add(new PartialWrite() { Entry = entry, ChangeSet = val });
          subset = false;
        }
        else if (f.Change.Kind.IsContainer() && _tree.Children(f.Path).Any()) { 
          subset = true; // Only drill downwards, if a write is targeted to a virtual node  
        }
        else {
          throw new FileNotFoundException($"E4520-19: workspace did not find a writable destination for {StringExtensions.ToPath(f.Path).Quote()}.");
        }
        return subset;
      });
    }
    return writes; 
  }

  /// <summary>
  /// The entry writes relative paths; the result is re-rooted at the entry's presentation path so
  /// it matches the caller's paths.
  /// </summary>
  private ChangeSet WriteApply(PartialWrite write, WriteOptions? options) {
    var e = write.Entry!;  
    return e.FS!
      .IO.Write(write.ChangeSet!, options)
      .PrependPath(e.PresentationPath);
  }

  /// <summary>
  /// Partial writes run in order, one entry after another. If a later one throws, earlier ones stay
  /// applied. The result merges every entry's returned elements under the caller's header.
  /// </summary>
  public ChangeSet Write(ChangeSet cset, WriteOptions? options = null) {
    var arr =  WriteSplit(cset).Select(p=>WriteApply(p, options)).ToList();
    var retset = cset.CloneHeader().WithElements(arr.SelectMany(e=>e.Elements)); 
    Trace(ShowIO, $"M4520-18: change-set write result:", retset.ToDebugString()); 
    return retset; 
  }

////////////////////
// Reads

  public ChangeSet Read(ReadOptions? query = null) {
    query = query ?? new ReadOptions(); 
    Func<ChangeSet> read;
    lock (_tree) {
      if (_tree.GetResultsAlong(query.Path).Where(e=>e.Value is not null).FirstOrDefault() is {} success) {
        read = () => ReadCollectionEntry(success.Path, query, success.Value!); 
      }
      else if (_tree.AllResults(query.Path).Any()) {
        read = () => ReadCollectionListing(query.Path, query);
      } 
      else {
        read = () => ChangeSetFactory.CreateChangeSet(); 
      } 
    }
    var result = read();
    Trace(ShowIO,$"R4337-19: change-set read {StringExtensions.Quote(query.Path.ToRootedPath())}:", query.ToDebugString(), result.ToDebugString());
    return result;
  }

  /// <summary>
  /// Given a path, produce a change source
  /// </summary>
  async Task<ChangeSet?> IManifestSource.ReadChangeSet(string[] path) {
    // Sent through the event queue, so the read runs on event processing and waits for the lazy
    // Initial-to-Ready step.
    var options = new ReadOptions(path);
    // Collection entries *may* be nested, and this is a buggy aspect of the
    // design at this time, where we may return recursive two layers deep
    // as a partial read.  
    options.MaximumDepth = 1; 
    // The requested node comes back as well as its direct children.
    options.IncludeSelf = true; 
    return await QueueEvent(new ManifestReadEvent(options)).Task; 
  } 

  /// <summary>
  /// Reads synchronously through OpenRead and wraps the stream in a completed task.
  /// </summary>
  Task<Stream?> IManifestSource.ReadContent(IEnumerable<string> argument) {
    return Task.FromResult<Stream?>(OpenRead(argument)); 
  }

  IRepositoryBindingSource? IManifestSource.GetContentRepositories(IEnumerable<string> path) {
    // The repositories the collection holding the path is bound to.
    return OpenCollection(path, true)?.Replication?.RepositoryBindings;
  }

////////////////////
  // Workspace Properties

  public ICollectionManagerEntry? ActiveApplication { get; private set; }
  /// <summary>
  /// The setter throws once the certificate manager has been created.
  /// </summary>
  public ICertificateManager Certificates { get => _certificatemanager.Value; set => SetCertificateManager(value); }
  public ISecurityContext? DefaultSecurity { get => _defaultsecurity; set => SetDefaultSecurity(value); }
  /// <summary>
  /// Falls back to "anonymous" when there is no default security context.
  /// </summary>
  public string DefaultUserName => DefaultSecurity?.UserName ?? "anonymous";
  public string[]? DefaultDocument => _defaultdocument; 
  public string? DefaultContainerDirectory { get; set; }
  public IRepositoryLocator? DefaultRepository { get => _defaultrepository; set => SetDefaultRepository(value); }
  public IEnumerable<ICollectionManagerEntry> Entries => GetEntries();
  public bool IsAutoLoginEnabled { get; set; }
  internal    LockManager LM { get; }
  public IManifestCache ManifestCache => _manifestcache.Value;
  /// <summary>
  /// No spooler by default; derived classes may supply one.
  /// </summary>
  public virtual IMessageSpooler? Messages => null;
  public IAONProtectionService Protection { get => _protection.Value; set => SetProtection(value); }
  public IRepositoryMonitor Repositories => _repositorymonitor.Value;
  public ITrustMonitor Trust { get => _trust.Value; set=> SetTrust(value); }
  public bool WasDisposed { get; protected set; } = false; 

  /// <summary>
  /// Normalizes the URI and uses its string as the key. Both sides of the `&amp;` are evaluated, so
  /// the lookup always runs. A new entry is created and stored only when the key is missing and
  /// createif is true. Creating under the lock means concurrent mounts of the same URI get the same
  /// entry. A missing key with createif false returns null.
  /// </summary>
  private CollectionEntry? GetEntry(string argumenturi, bool createif = false) {
    var uri = CollectionUriValidator.NormalizeCollectionURI(argumenturi); 
    var key = uri.ToString(); 
    var result = default(CollectionEntry);
    lock (_collections) {
      if (!_collections.TryGetValue(key, out result) & createif) {
        result = new CollectionFactory(this).CreateCollectionEntry(this, uri);
        _collections.Add(key, result); 
      }
    }
    return result; 
  }

  /// <summary>
  /// Copies the values under the lock so callers do not enumerate the live dictionary.
  /// </summary>
  private IEnumerable<ICollectionManagerEntry> GetEntries() {
    lock (_collections) {
      return _collections.Values.ToList();
    }
  }

////////////////////
// Notify

  public event NamespaceEventHandler CollectionChanged {
    // Add and remove run under `_notifylock`, so they never race with the snapshot taken before
    // notifying.
    add { lock (_notifylock) { _notifyhandlers += value; } } 
    remove { lock (_notifylock) { _notifyhandlers -= value; } } 
  }

////////////////////
// State Handling

  protected class Ready : StateBase {}
  protected class Disposing : StateBase {}

  /// <summary>
  /// Result is set by MountComplete on success. The event is completed either in ProcessMount when
  /// setup fails, or in ProcessMountCompleted.
  /// </summary>
  protected class MountEvent : WaitableEventTask<ICollectionManagerEntry> { 
    public string CollectionURI { get; }
    public CollectionMountParameters? Parameters { get; }
    public MountEvent(string colluri, CollectionMountParameters? parameters) { 
      CollectionURI = colluri; 
      Parameters = parameters; 
    }
    public override string ToString() => GetType().Name; 
  }

  /// <summary>
  /// Carries the mount request together with any acquisition failure back into event processing.
  /// </summary>
  protected class MountCompletedEvent : EventBase { 
    public readonly MountEvent Trigger; 
    public readonly Exception? Exception; 
    public MountCompletedEvent(MountEvent e, Exception? exception) { 
      Trigger = e; 
      Exception = exception; 
    }
  }

  /// <summary>
  /// Queued once an entry's own unmount has run; its handler removes the entry from the tree and
  /// the dictionary.
  /// </summary>
  private class UnMountCompletedEvent : WaitableEventTaskBase<bool> {
    public CollectionEntry Entry { get; }
    public UnMountCompletedEvent(CollectionEntry entry, Exception? error) {
      Entry = entry;
    }
  }

  /// <summary>
  /// Queued by SetDefaultSecurity so OnDefaultSecurityChanged runs during event processing rather
  /// than on the caller's thread.
  /// </summary>
  protected class DefaultSecurityEvent : EventBase {}
  
  /// <summary>
  /// Its parameters are the mount tables; its result holds one MountTableResult per record.
  /// </summary>
  protected class MountTableInstallEvent : WaitableEventTaskBase<MountTable[], MountTableResult[]> {
    public MountTableInstallEvent(MountTable[] tables) : base(tables) {}
    public override string ToString() => GetType().Name; 
  }

  protected class ManifestReadEvent : WaitableEventTaskBase<ChangeSet> {
    public ReadOptions Options { get; }
    public ManifestReadEvent(ReadOptions options) {
      Options = options; 
    }
  }

  /// <summary>
  /// WorkspaceURI is used as a tree path, not parsed as a URI.
  /// </summary>
  protected class ApplicationActivateEvent : WaitableEventTask<int> {
    public string[] WorkspaceURI { get; }
    public ApplicationActivateEvent(string[] workspaceuri) {
      WorkspaceURI = workspaceuri; 
    }
  }

  /// <summary>
  /// Queued on every presenter change notification; its handler does nothing.
  /// </summary>
  private class NotifyChangeEvent : EventBase {
    public CollectionEntry Entry { get; }
    public NotifyChangeEvent(CollectionEntry entry) {
      Entry = entry;
    }
  }

  protected class DisposeEvent : WaitableEventBase {}
  protected class DisposeCompletedEvent : EventBase {}

  /// <summary>
  /// The base transition runs first; then Disposing starts cleanup and Final releases waiters.
  /// </summary>
  protected override void OnEnterState(StateBase snew) {
    base.OnEnterState(snew);
    if (snew is Disposing) {
      OnEnterDisposing(); 
    } 
    else if (snew is Final) {
      OnEnterFinal(); 
    }
  }

  /// <summary>
  /// Cleanup is started without waiting. DisposeCompletedEvent is queued when the cleanup task
  /// ends, whether it succeeded or faulted.
  /// </summary>
  protected virtual void OnEnterDisposing() {
    CleanupWork().ContinueWith(_ => QueueEvent(new DisposeCompletedEvent())); 
  }

  /// <summary>
  /// Completes every DisposeEvent held while disposing, which releases callers blocked in Dispose.
  /// </summary>
  protected virtual void OnEnterFinal() {
    DORLERIACryptogramCache.RegisterHandler(this, true);
    _disposewaiters.Complete();
  }

  /// <summary>
  /// Only the first mount or manifest read moves Initial to Ready; other states are left unchanged.
  /// </summary>
  private void InitializeIf() {
    if (State is Initial) {
      SetState(new Ready());
    }
  }

////////////////////
// Events processing

  private void ProcessDefaultSecurity(DefaultSecurityEvent e) {
    OnDefaultSecurityChanged();
  }

  /// <summary>
  /// On success the event is left open: AcquireAsync, then AcquireCompleted, then MountComplete,
  /// which queues MountCompletedEvent. A failure before the chain starts completes the event here,
  /// for example mounting while Disposing.
  /// </summary>
  private void ProcessMount(MountEvent e) {
    var handled = false; 
    Exception? error = null; 
    try {
      InitializeIf();
      if (State is Ready) {
        var entry = GetEntry(e.CollectionURI, true)!.WithParameters(e.Parameters);
        entry.AcquireAsync(true)
          .ContinueWith(t => AcquireCompleted(entry, t))
          .ContinueWith(t => MountComplete(entry, e, t.Exception)); 
        handled = true; 
      } 
      else {
        throw new InvalidOperationException($"E4337-03: cannot mount in state [{State}].");
      }
    }
    catch (Exception ix) {
      Warning(true, $"W4476-07: collection {e.CollectionURI.Quote()} mount operation failed:", ix);
      error = ix; 
    }
    if (!handled) {
      e.Complete(error); 
    }
  }

  /// <summary>
  /// Result is non-null only when MountComplete saw no exception. OnMountCompleted runs on a pool
  /// thread because it checks that it is not inside event processing. Its exception, if any,
  /// completes the mount task.
  /// </summary>
  private void ProcessMountCompleted(MountCompletedEvent e) {
    var result = e.Trigger.Result;
    if (result is not null) {
      if (result.IsDefaultDocument) { 
        Trace(true, $"U4361-01: using default-document {StringExtensions.ToRootedPath(result.PresentationPath).Quote()}.");
        SetDefaultDocument(result.PresentationPath);
      }
      Task.Factory.StartNew(() => OnMountCompleted(result)).ContinueWith(t => e.Trigger.Complete(t.Exception));
    } 
    else {
      // With no recorded exception, the throw expression raises ApplicationException inside this
      // handler instead of completing the trigger.
      e.Trigger.Complete(e.Exception ?? throw new ApplicationException($"E4578-03: unspecified error.")); 
    }
  }

  /// <summary>
  /// Returning at the first await frees event processing to handle the MountEvents queued by each
  /// record's Mount call.
  /// </summary>
  private async void ProcessMountTableInstall(MountTableInstallEvent e) {
    await MountTableInstallation(e);
  }

  /// <summary>
  /// Deactivates first, so ApplicationInstall's check that no application is active holds. A path
  /// with no entry leaves none active. Errors go to the event rather than escaping.
  /// </summary>
  private void ProcessApplicationActivate(ApplicationActivateEvent e) {
    Exception? error = null; 
    try {
      ApplicationDeactivate(); 
      if (OpenCollection(e.WorkspaceURI) is {} entry) {
        ApplicationInstall(entry); 
      }
    }
    catch (Exception ix) {
      error = ix;
    }
    e.Complete(error);     
  }

  /// <summary>
  /// Runs Read during event processing, after the lazy Initial-to-Ready step, and completes the
  /// event with the result or the error.
  /// </summary>
  private void ProcessManifestRead(ManifestReadEvent e) {
    Exception? error = null; 
    try {
      InitializeIf(); 
      e.Result = Read(e.Options); 
    }
    catch (Exception ix) {
      error = ix; 
    }
    e.Complete(error); 
  }

  private void ProcessNotifyChange(NotifyChangeEvent e) {
  }

  /// <summary>
  /// Removes the tree node again, because an unmount by entry leaves it in place. The dictionary
  /// key is removed only if it still holds this instance; a different instance is reported instead.
  /// Notification then runs off the event thread, and the entry is disposed afterwards.
  /// </summary>
  private void ProcessUnMountCompleted(UnMountCompletedEvent e) { 
    var entry = e.Entry;
    var collectionuri = entry.CollectionURI; 
    // Protect the marker from asynchronous resolution 
    lock (_tree) {
      _tree.Remove(entry.PresentationPath);
    }
    lock (_collections) {
      if (_collections.TryGetValue(collectionuri, out var test) && entry == test) {
        _collections.Remove(collectionuri);
      }
      else {
        ReportUnhandledEvent(e); 
      }
    }
    ManifestCache.Invalidate(entry.PresentationPath, true);
    Task.Factory.StartNew(() => OnUnMountCompleted(entry))
      .ContinueWith(t => CollectionUnload(t, entry));
  }

  /// <summary>
  /// Ready moves to Disposing, which starts cleanup. While disposing, the event is held in
  /// `_disposewaiters` and completed on Final; it completes at once only when Enqueue returns
  /// false. From any other state the manager goes straight to Final.
  /// </summary>
  private void ProcessDispose(DisposeEvent e) {
    var refuse = false; 
    if (State is Ready) {
      SetState(new Disposing());
    }
    if (State is Disposing) { // Should always be the case, here
      refuse = _disposewaiters.Enqueue(e); 
    }
    else {
      SetState(new Final()); // should not be the case
    }
    if (!refuse) {
      e.Complete(); 
    } 
  }

  /// <summary>
  /// Disposing moves to Final. In any other state the event is reported as unhandled.
  /// </summary>
  private void ProcessDisposeCompleted(DisposeCompletedEvent e) {
    if (State is Disposing) {
      SetState(new Final()); 
    }
    else {
      ReportUnhandledEvent(e); 
    } 
  }

  /// <summary>
  /// Acts only when the context differs from the current one. Registering with Certificates creates
  /// the certificate manager and protection service, so SetCertificateManager and SetProtection
  /// throw afterwards. A change event is queued for OnDefaultSecurityChanged.
  /// </summary>
  private void SetDefaultSecurity(ISecurityContext? security) {
    var old = _defaultsecurity;
    if (security != old) {
      if (old is not null) { 
        if (security is not null) {
          Trace(Verbose, $"W4428-08: changing security {old.UserName.Quote()} -> {security.UserName.Quote()} ...");
        }
        else {
          Trace(Verbose, $"M4946-04: closing security {old.UserName.Quote()} ...");
        }
      }
      if (security is not null) {
        Certificates?.RegisterContext(security);
        Trace(Verbose || ShowSecurity, LogSeverity.information, $"M4430-06: using security {security.UserName.Quote()}."); 
      }
      else {
        Trace(Verbose || ShowSecurity, LogSeverity.information, $"M4525-08: using anonymous security."); 
      }
      _defaultsecurity = security;
      QueueEvent(new DefaultSecurityEvent()); 
    }
  }

  protected virtual void OnDefaultSecurityChanged() {
  } 

  /// <summary>
  /// Does nothing when the value is unchanged. Clearing is always traced; setting is traced only
  /// under validation tracing.
  /// </summary>
  private void SetDefaultRepository(IRepositoryLocator? value) {
    if ((_defaultrepository != value)) {
      _defaultrepository = value;
      if (_defaultrepository is not null) {
        Trace(ShowValidation, $"M4813-17: using default repository {_defaultrepository.Location}.");
      }
      else {
        Trace(true, $"M4813-18: default repository cleared.");
      }
      OnDefaultRepositoryChanged();
    }
  }

  /// <summary>
  /// This function is called after the repository is changed.  The value can be set to null to disable
  /// inserting colections.
  /// </summary> 
  protected virtual void OnDefaultRepositoryChanged() {
  }


////////////////////
// Reading collection

  private ChangeSet ReadCollectionEntry(string[] path, ReadOptions query, CollectionEntry entry) {
    // Strips the mount prefix. Example: query [a,b,c] with an entry at [a] becomes [b,c] for the
    // entry.
    var roffset = new ReadOptions(query, query.Path.Skip(path.Count()));  
    var retval = entry.FS is {} fs ? fs.IO.Read(roffset) 
      : entry is SingleFileCollectionEntry single ? single.GetChangeSet() 
      : throw new NotSupportedException($"E4339-17: collection entry [{entry}] does not have a file-system.");
    return retval; 
  }

  /// <summary>
  /// Lists only the direct tree children of the path, never deeper, whatever MaximumDepth says.
  /// With IncludeSelf the children sit under a synthesized "$" root and one depth level is used up.
  /// So MaximumDepth 0 with IncludeSelf gives the root alone, while 0 without it still lists the
  /// children.
  /// </summary>
  private ChangeSet ReadCollectionListing(string[] path, ReadOptions query) {
    Change? startroot; 
    var cset = ChangeSetFactory.CreateChangeSet();
    IChangeContainer parent = cset;
    var maxdepth = query.MaximumDepth ?? int.MaxValue; 
    if (query.IncludeSelf) { 
      startroot = ChangeSetFactory.Directory("$").WithKind(Template.root);
      cset.AddElement(startroot); 
      parent = startroot; 
      maxdepth--; 
    }
    if (!(0 > maxdepth)) { // e.g. maxdepth attribute was zero            
      TreeResult<CollectionEntry>[] children;
      lock (_tree) {
        children = _tree.Children(path).ToArray();
      }
      foreach (var child in children) {
        // Mounted children carry the entry as user data and its user name as author; hidden
        // entries are left out.
        if (child.Value is not null) { 
          if (!child.Value!.IsHidden) { 
            var change = ChangeSetFactory.Directory(child.Path.Last()).WithAuthor(child.Value!.UserName).WithKind(Template.root); 
            change.UserData = child.Value; 
            parent.AddElement(change); 
          }
        }
        else { 
          // Synthesize node for virtual dir
          var change = ChangeSetFactory.Directory(child.Path.Last()).WithAuthor(DefaultUserName).WithKind(Template.root);
          // Marks a synthesized virtual folder so consumers can tell it from a mounted entry.
          change.UserData = "IntermediateFolder"; 
          parent.AddElement(change); 
        }
      }
    }
    return cset; 
  }

  /// <summary>
  /// Disposes the entry on the deferred worker whether or not the preceding task faulted.
  /// </summary>
  private void CollectionUnload(Task task, CollectionEntry entry) {
    DeferredCompletionWorker.Instance.QueueWork(() => {
      entry.Dispose(); 
    }); 
  }

  /// <summary>
  /// Snapshots all entries, calls the pre-unmount hook and hides each tree node, then starts every
  /// DisposeAsync in parallel. Any exception while doing so yields no tasks, so cleanup finishes
  /// without waiting.
  /// </summary>
  private IEnumerable<Task> UnMountCollections() {
    Task[] tasks;
    try {
      CollectionEntry[] entries;
      lock (_collections) {
        entries = _collections.Values.ToArray();
      }
      Trace(Verbose, $"M4375-24: unmount projections ...");
      foreach (var e in entries) {
        OnUnMountBefore(e);
        ProjectorHide(e);
      }
      Trace(Verbose, $"M4375-24: unmount collections ...");
      tasks = entries.Select( e => e.DisposeAsync() ).ToArray();
    }
    catch (Exception ix) {
      Warning(true,  $"E4375-23: unmounting failed.",ix);
      tasks = Array.Empty<Task>(); 
    }
    return tasks; 
  }

  /// <summary>
  /// The root path is refused. Re-showing the same entry does nothing. A different entry at the
  /// same path replaces the old one in the tree.
  /// </summary>
  private void ProjectorShow(CollectionEntry entry, string[] path) {
    Check(path.Length > 0); // Top level mapping not supported
    lock (_tree) {
      var existing = _tree.Get(path); 
      if (entry != existing) {
        if (existing is not null) {
          Warning(false, $"M4337-07: replacing {path.ToRootedPath().Quote()} [{existing}].");
        }
        _tree.Set(path, entry); // This is the commit point
        Trace(Verbose, $"M4337-08: mounted [{entry}] at {path.ToRootedPath().Quote()}."); 
      }
    }
  }

  /// <summary>
  /// Clears the node only if it still holds this entry, so a replacement mounted at the same path
  /// stays visible. The node is set to null, not removed, and stays as a virtual folder.
  /// </summary>
  private bool ProjectorHide(CollectionEntry entry) {
    var result = false; 
    var path = entry.PresentationPath;
    lock (_tree) {
      if (_tree.Get(path) == entry) {
        _tree.Set(path, null);
        result = true; 
      }
    }
    return result; 
  }

  private void SetDefaultDocument(IEnumerable<string> path) {
    _defaultdocument = path.ToArray();
    Trace(Verbose, $"M4424-19: using default document {DefaultDocument.ToRootedPath().Quote()}."); 
  }

  /// <summary>
  /// Creates the lock entry on demand; the returned waiter handles acquisition.
  /// </summary>
  public ILockWaiter Lock(IEnumerable<string> path, LockParameters parameters) {
    return LM.GetEntry(path, true)!.GetWaiter(parameters);  
  }

  /// <summary>
  /// Does not create an entry; an unknown path or token is silently ignored.
  /// </summary>
  public void Unlock(IEnumerable<string> path, string token) {
    var e = LM.GetEntry(path, false);
    e?.Release(token); 
  }

  public void SetDeleted(IEnumerable<string> path) {
    LM.SetDeleted(path); 
  }

  public ILockEntry? GetLockEntry(IEnumerable<string> path) {
    return LM.GetEntry(path, false);
  }

  public IEnumerable<ILockEntry> GetLockEntries() {
    return LM.GetAllEntries(); 
  }

  public bool IsLockAcquired(string token) {
    return LM.IsLockAcquired(token);   
  }

/////////////////////
// Signals and patterns for changes 

  /// <summary>
  /// Called after mounting is completed, when new data becomes accessible.
  /// </summary>
  protected virtual void OnMountCompleted(ICollectionManagerEntry entry) {
    Check(!IsProcessing); 
    var nodes = entry.PresentationPath; 
    for (int index = nodes.Length; 0 <= index; index--) { 
      ManifestCache.Invalidate(nodes.Take(index), false); 
    }
    TriggerChangeNotify(entry, NamespaceEventCode.CollectionMounted, null);
  }

  /// <summary>
  /// Called before unmounting is started, but after mounting is complete.
  /// </summary>
  protected virtual void OnUnMountBefore(ICollectionManagerEntry entry) {
  }

  /// <summary>
  /// Called after unmounting has been completed on the presenter and projection has been
  /// removed.  
  /// </summary>
  protected virtual void OnUnMountCompleted(ICollectionManagerEntry entry) {
    // Invalidates only the parent path. Example: [a,b] invalidates [a]. The entry's own subtree
    // was already invalidated in ProcessUnMountCompleted.
    Check(!IsProcessing); 
    ManifestCache.Invalidate(entry.PresentationPath.Reverse().Skip(1).Reverse(), false);
    TriggerChangeNotify(entry, NamespaceEventCode.CollectionUnMounted, null);
  }

/// <summary>
/// Applications invoke this function to signal a change in the state of the document manager. 
/// This function should be called after the completed awareness of that change from subscriptions
/// has been applied.  The meaning of the parameters is left to the applications to decide upon, 
/// beyond the fact that the presentation path is used to look up the applicable handler.  
/// </summary>
  protected void TriggerChangeNotify(ICollectionManagerEntry? entry, NamespaceEventCode code, Func<ChangeSet>? getcset = null) {
    // The delegate is snapshotted under the lock and invoked outside it, so handlers can subscribe
    // or unsubscribe without deadlock. With no handlers or no entry, nothing happens and the
    // change set is never built.
    NamespaceEventHandler? handler;
    lock (_notifylock) {
      handler = _notifyhandlers;
    }
    if (handler is not null && entry is not null) {
      NamespaceEventArgs args; 
      if (getcset is not null) { 
        var cset = getcset();
        args = new NamespaceEventArgs(code, cset, cset.GetCommonPrefixPath()); 
      } 
      else { 
        var presentation = PathBuilder.GetContainerPathElements(entry.PresentationPath, 1);
        args = new NamespaceEventArgs(code, presentation, (Change?)null, (AttributeName?)null);  
      }
      Trace(ShowChangeNotify, $"M4977-03: notify {entry.FileName.Quote()}:", args.GetNotificationPath().ToSeparatorList("\n"));
      handler(this, args);
    }
  }

/////////////////////
// Mounts and commits  

  private void MountComplete(CollectionEntry entry, MountEvent e, Exception? error) {
    // Result is set only on success; the completion event is always queued so final handling runs
    // during event processing.
    if (error is null) {
      e.Result = entry; 
    }
    QueueEvent(new MountCompletedEvent(e, error)); 
  }

  /// <summary>
  /// After pruning, FileNotFoundException and ProtectionKeyUnavailableException are rethrown
  /// unchanged so callers can catch them by type. Other failures are wrapped with the URI and
  /// master repository location. A throw here faults the continuation, and MountComplete receives
  /// it through t.Exception. Only a successful acquisition reaches the tree.
  /// </summary>
  private CollectionEntry AcquireCompleted(CollectionEntry entry, Task<IFileSystemProjector?> task) {
    if (task.Exception is Exception exception) {
      exception = exception.PruneToSignificant();
      if (exception is FileNotFoundException) { 
        throw exception.PreserveStackTrace(); 
      }
      else if (exception is ProtectionKeyUnavailableException) {
        throw exception.PreserveStackTrace(); // Language game to maintain forensic stack. 
      }
      throw new CollectionMountException($"E4401-01: DORLERIA collection {entry.CollectionURI.Quote()}" 
        + (((entry.MasterRepository is {} repo) ? $" at {repo.Location.Quote()}" : "")) 
        + " acquisition failed.", 
        exception);
    }
    // Mark the location of the document
    ProjectorShow(entry, entry.PresentationPath); 
    return entry; 
  }

/////////////////////

  private async Task MountTableInstallation(MountTableInstallEvent e) {
    // Records from all tables are flattened and mounted one at a time, in order. A record's
    // failure is kept in its own result and does not stop the rest. The event gets an empty array
    // only if the loop itself throws.
    Exception? error = null;
    MountTableResult[]? results = null;

    var interfaces = e.Parameters;
    var records = interfaces!.SelectMany(t=>t.Records).ToArray(); 
    var duration = System.Diagnostics.Stopwatch.StartNew();
    try {
      Trace(ShowMount,$"M4956-03: installing mount table with {records.Length} record(s) ...");
      var collected = new List<MountTableResult>();
      foreach (var record in records) { 
        collected.Add(await MountRecordInstallation(record)); 
      }
      results = collected.ToArray();
    }
    catch (Exception ix) {
      Warning(true, $"W4935-08: mount table installation error: {ix.Message}",ix);
      error = ix; 
    }
    Trace(ShowMount,$"M4956-04: installed mount table including {records.Length} record(s) in {duration.Elapsed.TotalSeconds.ToString("0.000")}s.");
    e.Result = results ?? Array.Empty<MountTableResult>(); 
    e.Complete(error); 
  }

  /// <summary>
  /// Mounts persistently under the current default security. A failure is pruned, logged and stored
  /// in the result instead of being thrown.
  /// </summary>
  private async Task<MountTableResult> MountRecordInstallation(MountTableRecord record) {
    Trace(Verbose, $"M4373-20: mount {record.MountPath.Quote()} install record:", record.ToDebugString()); 
    var result = new MountTableResult();
    result.CollectionURI = record.CollectionURI;
    try {
      var mountresult = await Mount(record.CollectionURI, new CollectionMountParameters() {
        MountPath = record.MountPath,
        Security = DefaultSecurity,
        Repositories = record.Repositories,
        IsPersistent = true 
      });  
      // The result reports the mounted entry's FileName, which is where the collection actually
      // ended up.
      result.MountPath = mountresult.FileName;  // This is what is important! 
    }
    catch (Exception cx) {
      cx = cx.PruneToSignificant();
      Error(true, $"W4351-09: mount {record.CollectionURI.Quote()} error:",cx); 
      result.Error = cx; 
    }
    return result; 
  }

/////////////////////

  private async Task CollectionUnMounted(Task task, CollectionEntry entry) {
    // Waits until the manager has processed the UnMountCompletedEvent, not just until it is
    // queued.
    Trace(Verbose, $"M4521-09: unmount collection {entry.FileName.Quote()} ...");
    await QueueEvent(new UnMountCompletedEvent(entry, task.Exception)).Task;
  }

  /// <summary>
  /// Compares entry instances, so a newer entry under the same URI does not count.
  /// </summary>
  private bool IsValidEntry(CollectionEntry entry) {
    lock (_collections) {
      return _collections.ContainsValue(entry); 
    }
  }

////////////////////

  /// <summary>
  /// This function's job is to unmount workspaces and such.
  /// </summary>
  private async Task CleanupWork() {
    Trace(Verbose, $"M4620-02: collecting object to dispose ...");
    var tasks = CleanupCollectTasks().ToArray();
    Trace(Verbose, $"M4620-02: cleanup wait for {tasks.Length} task(s) ...");
    await Task.WhenAll(tasks);
    Trace(Verbose, $"M4620-02: cleanup completed.");
  }

  /// <summary>
  /// Derived classes can add tasks to wait for during disposal, alongside or instead of the
  /// collection unmounts.
  /// </summary>
  protected virtual IEnumerable<Task> CleanupCollectTasks() {
    return UnMountCollections(); 
  }

////////////////////

  private void ApplicationInstall(ICollectionManagerEntry entry) {
    // Requires that no application is active and that the entry has a manifest. A main content URI
    // is appended to the entry's FileName and parsed into the default document path.
    Check(ActiveApplication is null);
    Check(entry.Manifest is not null);
    var manifest = entry.Manifest!; 
    var main = manifest.MainContentURI; 
    if (main is not null) { 
      SetDefaultDocument(PathBuilder.Parse(entry.FileName + "/" + main)); 
    }
    Trace(Verbose, $"M4424-16: application {manifest.DisplayName.Quote()} version {manifest.GetPropertyText("Version")} activated.", manifest.ToDebugString()); 
    ActiveApplication = entry; 
  }

  /// <summary>
  /// Clears the active application without touching the default document.
  /// </summary>
  private void ApplicationDeactivate() {
    if (ActiveApplication is not null) {
      ActiveApplication = null; 
    } 
  }

///////////////////////////////////
// Feedback 

  async Task<IPublicationProtection?> ICryptogramHandler.TryDecrypt(CryptogramSource source) {
    // Decryption is tried only with a default security context; without one the result is null and
    // a warning is traced. Pull is awaited before returning, and availability is reported in the
    // trace.
    var result = default(IPublicationProtection); 
    if (DefaultSecurity is not null) {
      result = DORLERIASecurityOperations.CreatePublicationProtection(DefaultSecurity); 
      await result.Pull(source);
    }
    Trace(result is null, result is null ? LogSeverity.warning : LogSeverity.debug, $"R5000-03: @TryDecrypt {source.ContentKey.To20String()} -> " 
      + ((result is not null && result.IsAvailable) ? "available" : "not available")); 
    return result; 
  }

///////////////////////////////////

  private void SetCertificateManager(ICertificateManager value) {
    // The replacement takes effect only before first access, since the lazy factory reads
    // `_givencertificatemanager` just once.
    if (_certificatemanager.IsValueCreated) {
      throw new InvalidOperationException($"E4504-04: certificate manager already created."); 
    }
    _givencertificatemanager = value; 
  }

  /// <summary>
  /// Same rule as for the certificate manager: the service can be replaced only before Protection
  /// is first read.
  /// </summary>
  private void SetProtection(IAONProtectionService value) {
    if (_protection.IsValueCreated) {
      throw new InvalidOperationException($"E4503-07: protection was already evaluated.");
    }
    _customprotection = value; 
  }

  /// <summary>
  /// Same rule for trust: the monitor can be replaced only before Trust is first read.
  /// </summary>
  private void SetTrust(ITrustMonitor value) {
    if (_trust.IsValueCreated) {
      throw new InvalidOperationException($"E4516-14: trust was already created.");
    }
    _giventrust = value;
  }

////////////////////

}


} // end of namespace 
