/*
 * Binds a collection URI to a database and a content repository, and reads and writes change sets
 * against them. A read runs a DORLERIADatabaseReader over a fresh connection and can wrap the
 * result under a synthetic root. A write runs in a fixed order: stamp time, origin and author on
 * the set; pin and store any stream content not yet in a repository; register the set and its
 * changes through DORLERIADatabaseWriter; then serialize the set to XML, store it and register it
 * as content too. Subclasses supply the connection and the outside content streams, and the
 * repository is created lazily through a virtual hook.
 */
using DORLERIA.Database.Abstract;
using DORLERIA.Database.Results;
using DORLERIA.Changes;
using DORLERIA.Content;
using DORLERIA.Content.Streams;
using DORLERIA.Diagnostics;
using DORLERIA.Extensions;
using DORLERIA.Interfaces;
using DORLERIA.Namespaces;
using DORLERIA.Serialization;
using Common;
using Common.Data;
using Security.Context;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Threading;

namespace DORLERIA.Database
{
  public abstract class DB4183Namespace
    : AONDBObject
    , DORLERIA.Security.INamespaceWithSecurity
    , INamespaceWithDatabase
    , INamespace
    , INamespaceIO
    , DORLERIA.Namespaces.INamespaceWithURI
    , DORLERIA.Namespaces.INamespaceWithLabel
    , DORLERIA.Namespaces.INamespaceWithRepository
  {
    /// <summary>
    /// Brackets one operation with Start and Stop progress events that share one OperationID; Start
    /// is raised in the constructor and Stop in Dispose.
    /// </summary>
    protected class ProgressReporter
      : IDisposable
    {
      public ProgressReporter(DB4183Namespace parent, string label)
      {
        Parent = parent;
        // Interlocked keeps IDs distinct across threads, and because the seed is static, IDs are
        // distinct across every namespace instance in the process.
        OperationID = Interlocked.Increment(ref _opidseed);
        Handler?.Invoke(Parent, ProgressReportEventArgs.Start(OperationID, label));
      }
      private static long _opidseed;

      public int ID { get; }
      public long OperationID { get; }
      /// <summary>
      /// The parent's event is read at each call, so a subscriber added after Start still receives
      /// Stop.
      /// </summary>
      public ProgressReportEventHandler Handler => Parent.Progress;

      private DB4183Namespace Parent { get; }

      public void Dispose()
      {
        Handler?.Invoke(Parent, ProgressReportEventArgs.Stop(OperationID));
      }
    }

    public DB4183Namespace(string uri)
    {
      URI = uri ?? throw new ArgumentNullException(nameof(uri));
      // Lazy defers the virtual ValidateRepository call until Repository is first used, so a
      // subclass override runs only after construction has finished.
      _repository = new Lazy<IStreamRepository>(ValidateRepository);
    }
    private readonly Lazy<IStreamRepository> _repository;

    #region Properties

    protected virtual bool ShowIO
    {
      get
      {
        return ClassTrace.IsTraceEnabled(typeof(AONDBIOTraceFlag));
      }
    }
    protected virtual bool ShowReadResult
    {
      get
      {
        return ClassTrace.IsTraceEnabled(typeof(AONDBReadTraceFlag));
      }
    }
    #endregion

    #region INamespace

    public event ProgressReportEventHandler Progress;

    public string Label
    {
      get
      {
        return "R4188-05:" + URI;
      }
    }

    public IStreamRepository Repository
    {
      get
      {
        return _repository.Value;
      }
    }

    object DORLERIA.Namespaces.INamespaceWithRepository.Repository
    {
      get
      {
        return Repository;
      }
    }

    public string URI { get; }
    #endregion

    #region IDataNamespaceSecurity
    public string UserName
    {
      get
      {
        // The base Security returns null, so this is "anonymous" unless a subclass supplies a
        // security context.
        return Security.GetUserName();
      }
    }
    public virtual ISecurityContext Security
    {
      get
      {
        return null;
      }
    }
    #endregion

    #region Internals/Privates

    protected void TraceChangeSetIO(ChangeSet cset, Exception error, string message)
    {
      if (ShowIO)
      {
        // Logs only when IO tracing is on; a non-null error raises the severity from pimp to
        // error.
        Log.Create(error != null ? LogSeverity.error : LogSeverity.pimp)
        .WithHeader("[{0,-30}] {1}", this, message)
        .WithData(cset.ToDebugString())
        .WithExceptionData(error)
        .WithFormattedData(new
        {
          cset.Author,
          cset.IsAggregate,
          cset.Repository,
          cset.Origin,
          cset.Source
        })
        .WithStackTrace()
        .Submit();
      }
    }
    protected virtual IStreamRepository ValidateRepository()
    {
      // Passing GetConnection as a delegate lets the repository get a new connection from the
      // subclass for each operation.
      return new AONDBCacheRepository(GetConnection);
    }
    #endregion

    #region Publics

    /// <summary>
    /// Obtain a database connection to the data source.
    /// </summary>
    public abstract IDbConnection GetConnection();

    /// <summary>
    /// Obtain an outside content stream.
    /// </summary>
    public abstract Stream GetContent(IStreamContent argument);

    #endregion

    #region Privates

    private DORLERIADatabaseWriter CreateWriter()
    {
      // A new writer is built on every call; Write sets its OriginalRepository afterwards.
      return new DORLERIADatabaseWriter()
      {
        UserName = UserName,
        DefaultRepository = Repository,
      };
    }
    #endregion

    #region Protecteds

    public RegistrationResult Setup()
    {
      var result = default(RegistrationResult);

      using (var db = new DbCommandContext(GetConnection(), true))
      {
        // Registers the URI as a collection under the current UserName.
        result = CreateWriter().SetupCollection(db, URI);
      }
      return result;
    }
    #endregion

    #region IDataSource

    public ChangeSet Read(ReadOptions query = null)
    {
      var cset = default(ChangeSet);

      // AdjustQuery may lower MaximumDepth on the ReadOptions it receives, and it is given the
      // instance constructed here from the argument.
      query = new ReadOptions(query);

      query = AdjustQuery(query, out bool includeroot, out bool rootonly);

      query = OnReadBefore(query);

      // With rootonly set, the database is not queried and cset stays null, so WithElements below
      // receives null.
      if (!rootonly)
      {
        using (var db = new DbCommandContext(GetConnection(), true))
        {
          cset = new DORLERIADatabaseReader()
            .WithRepositoryResolver(ResolveRepository)
            .Read(db, URI, query);
        }
      }
      if (includeroot)
      {
        // Wraps everything read under one root change named after CollectionName, or "$" when that
        // is null, so the collection itself appears as the top element.
        var root =
        ChangeSetFactory.Change(query.CollectionName ?? "$", new ChangeRadical(Template.root))
        .WithElements(cset?.Elements);

        cset = ChangeSetFactory.CreateChangeSet().WithElement(root);
      }

      cset = OnReadAfter(cset);

      Trace(ShowReadResult, "M4185-09: C-READ changeset read result:", cset.ToDebugString());

      return cset;
    }

    /// <summary>
    /// Links a change to its pinned original content until the stored replacement is known; Write
    /// unpins OriginalContent for every context in its finally block.
    /// </summary>
    protected class TransferContext
    {
      public TransferContext(Change change, IStreamContent originalcontent)
      {
        Change = change;
        OriginalContent = originalcontent ?? throw new ArgumentNullException();
      }
      public Change Change { get; }
      public IStreamContent OriginalContent { get; }
      public IStreamContent StoredContent { get; private set; }

      public void SetCompleted(IStreamContent storedcontent)
      {
        StoredContent = storedcontent;
        // Also attaches the stored content to the change, so the later database registration uses
        // the stored digest and locator.
        Change.WithContent(storedcontent);
      }
    }

    public ChangeSet Write(ChangeSet cset, WriteOptions options = null)
    {
      var transferlist = new List<TransferContext>();
      // Start is raised here, and Stop is raised in the finally block whatever the outcome.
      var progress = new ProgressReporter(this, "write");
      var exception = default(Exception);

      Trace(ShowIO, LogSeverity.pimp, "M4967-03: DORLERIA write change-set [" + cset.ID +
            "]" + (cset.IsAggregate ? " aggregate" : "") + " ...", cset.ToDebugString(), Log.GetStackTrace());

      try
      {
        var writer = CreateWriter();

        var origin =
        options?.Origin as IRepository;

        writer.OriginalRepository = origin;

        // Augment the change-set with the current time if it hasn't already been assigned.
        //
        cset = cset.ChangeTime == null ? cset.WithChangeTimeRightNow() : cset;

        // Update the changeset repository information to reflect the original source repository
        // if one was specified.
        //
        cset = cset.WithRepository(writer.OriginalRepository);

        var security = Security;

        // An explicit Author is kept; otherwise the security context's user name is used, when a
        // context exists.
        if (security != null && cset.Author == null)
        {
          cset = cset.WithAuthor(security.UserName);
        }

        // Prepare to write any content of the changeset ...
        //
        cset.Filter(e =>
        {
          // Each pending transfer is pinned and digested here, so the whole list is known before
          // anything is stored.
          var tc = TryTransferRequired(e.Change);
          if (tc != null)
          {
            transferlist.Add(tc);
          }
          // The callback returns true for every element; it only collects transfers.
          return true;
        }, false);

        // Store any content for which there is an immediate request to do so:
        //
        foreach (var tc in transferlist)
        {
          WriteContent(tc);
        }

        // Register the write operation using the storage database:
        // (This will obtain the ChangeSetID argument required for writing the file
        // StreamContent registration.)
        //
        using (var db = new DbCommandContext(GetConnection(), true))
        {
          // Besides registering the set, writer.Write sets cset.CollectionID and cset.UserContext
          // (the change-set ID), which WriteChangeSet needs, so this call must come first.
          cset = writer.Write(db, URI, cset);
        }

        // Finally, write the change-set itself to the repository.
        //
        WriteChangeSet(cset, writer.OriginalRepository);

        OnChangeSetInserted(cset);
      }
      catch (Exception error)
      {
        // Records the error for the trace in finally, then rethrows with the stack preserved.
        throw (exception = error).PreserveStackTrace();
      }
      finally
      {
        // Decouple the original content (if any), which was pinned for the write operation.
        //
        foreach (var tc in transferlist)
        {
          tc.OriginalContent.UnPin(this);
        }
        // Runs on success and on failure; the message includes the exception text when there was
        // one.
        TraceChangeSetIO(cset, exception, "M4264-16: DORLERIA write change-set [" + cset.ID +
                         "]" + (cset.IsAggregate ? " aggregate" : "") + (exception == null ? ":" : ": " + exception.Message));
        progress.Dispose();
      }
      return cset;
    }
    #endregion

    #region INamespaceDataIO Virtuals

    protected virtual object ResolveRepository(string uri)
    {
      var result = default(object);
      if (uri == null || uri == ".")
      {
        // Null and "." both select this namespace's own repository, matching
        // AONDBCacheRepository.Location.
        result = Repository;
      }
      else
      {
        throw new NotSupportedException("R4188-04: TODO: select repository by URI.");
      }
      return result;
    }
    #endregion

    #region IDatasource Virtuals

    protected virtual ReadOptions OnReadBefore(ReadOptions query)
    {
      return query;
    }
    protected virtual ChangeSet OnReadAfter(ChangeSet cset)
    {
      return cset;
    }
    protected virtual void OnChangeSetInserted(ChangeSet cset)
    {
    }
    #endregion

    private ReadOptions AdjustQuery(ReadOptions query, out bool includeroot, out bool rootonly)
    {
      Check(query.Path != null);

      rootonly = false;

      // Example: with Path empty, IncludeSelf true and MaximumDepth 2, includeroot is true and the
      // database read uses depth 1, because the synthetic root takes one level. MaximumDepth 0
      // sets rootonly, and a null MaximumDepth is left unchanged.
      includeroot = query.Path.Length == 0 && query.IncludeSelf;
      if (includeroot)
      {
        if (query.MaximumDepth != null)
        {
          if (0 < query.MaximumDepth.Value)
          {
            query.MaximumDepth = query.MaximumDepth.Value - 1;
          }
          else
          {
            rootonly = true;
          }
        }
      }
      return query;
    }
    private TransferContext TryTransferRequired(Change change)
    {
      var result = default(TransferContext);

      // Content counts as already stored only when it has both a SelectedRepository and a Source;
      // non-stream content needs no transfer.
      if (change.Content is IStreamContent sourcecontent && !IsAlreadyStored(sourcecontent))
      {
        sourcecontent.Pin(this);

        sourcecontent.CalculateDigest();

        result = new TransferContext(change, sourcecontent);
      }
      return result;
    }

    private bool IsAlreadyStored(IStreamContent sc)
    {
      return sc.SelectedRepository != null && sc.Source != null;
    }

    private void WriteContent(TransferContext tc)
    {
      var originalcontent = tc.OriginalContent;
      var selectedcontent = default(IStreamContent);

      Trace(ShowWrite, "M4928-11: DORLERIA database WRITE content [" + originalcontent + "] ...");

      // Aggregated content is reused as is; static content is copied into a new
      // StaticStreamContent; any other content is read through GetContent and Put into the
      // repository. In every case the result then gets Repository as its selected repository.
      if (originalcontent.IsAggregated)
      {
        selectedcontent = originalcontent;
      }
      else if (originalcontent is IStaticStreamContent sourcestatic)
      {
        // Obtain a new incarnation of the same content, with a new selected repository against
        // which to check whether the content is already present.
        //
        selectedcontent = new StaticStreamContent(sourcestatic);
      }
      else
      {
        // Use content callback registration to push the content into the repository:
        //
        selectedcontent = WriteDynamicContent(tc.OriginalContent);
      }
      selectedcontent.SetSelectedRepository(Repository);

      tc.SetCompleted(selectedcontent);
    }

    protected virtual IStreamContent WriteDynamicContent(IStreamContent argument)
    {
      var digest = default(byte[]);
      using (var content = GetContent(argument))
      {
        digest = Repository.Put(content);
      }
      // The locator is "d " followed by the base32 form of the digest returned by Put; the size
      // comes from the argument, not from the bytes written.
      return new StaticStreamContent(digest, argument.FileSize, "d " + digest.ToBase32(), false);
    }

    protected virtual void WriteChangeSet(ChangeSet cset, IRepository repository)
    {
      // A null repository means this namespace's own; a different one only triggers a warning
      // here.
      repository = repository ?? Repository;

      if (repository != Repository)
      {
        Warning(Verbose, "W5016-03: write change-set using non-default repository " + repository.Location.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + ":",
            new
            {
              Repository.Location,
              cset.Source,
              cset.Origin,
              cset.ID,
            }.ToDebugString(),
              Log.GetStackTrace()
            );
      }
      var csc = default(IStreamContent);
      using (var memory = new MemoryStream())
      {
        // The set is serialized as XML and stored like dynamic content, so the change set itself
        // is kept in the repository by digest.
        new XmlChangeSetSerializer().Write(cset, memory);

        var sc =
        new AdHocStreamContent(memory, false);

        csc =
        WriteDynamicContent(sc);
      }
      using (var db = new DbCommandContext(GetConnection(), true))
      {
        // Registered with repository ".", content class 1, and the collection and change-set IDs
        // that writer.Write placed on cset; a missing FileSize is registered as 0.
        CreateWriter()
        .RegisterContent(db,
                         csc.OriginalDigest,
                         csc.Source,
                         cset.CollectionID,
                         ".",
                         csc.FileSize ?? 0,
                         (int) cset.UserContext,
                         1 /* Cset */,
                         cset.IsAggregate
                        );
      }
    }
  }
}
