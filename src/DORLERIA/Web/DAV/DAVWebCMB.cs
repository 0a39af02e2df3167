/*
 * Presents the collections of an ICollectionManager to a DAV server as a file-system binding,
 * rooted at an optional path prefix. GetSingle turns a path into an AONDAVObject that carries the
 * entry's stats, its owning collection and its kind flags. The other operations cast the DAV
 * object they receive back to that type through ValidateDAVObject before acting on it. Writes go
 * through the object's projector, either as change sets or as direct file streams. Reads go
 * through Collections.Read and converters that render directory listings, PROPFIND XML or lock
 * data, and locking is delegated to the collection manager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Xml;

using Common;

using DORLERIA.Changes;
using DORLERIA.Collections;
using DORLERIA.Content;
using DORLERIA.Converters;
using DORLERIA.Diagnostics;
using DORLERIA.Extensions;
using DORLERIA.Interfaces;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using DORLERIA.Publications.Transformations;
using DORLERIA.Repositories;
using DORLERIA.Streams;
using DORLERIA.Web.DAV.Converters;

using Communication.Interfaces;
using Communication.Interfaces.DAV;
using Communication.Server.DAV;
using Communication.Server.DAV.Data;

namespace DORLERIA.Web.DAV
{
  public class DAVWebCMB: IDAVFileSystemBinding2
  {
    protected ICollectionManager
      Collections
    {
      get;
    }

    /// <summary>
    /// These are the root segments, parsed once from the constructor's path, that TranslatePath
    /// puts in front of every path GetSingle resolves, so the full paths of objects include them.
    /// </summary>
    protected String[]
      CollectionPath
    {
      get;
    }

    public Action<IEnumerable<String>> OnChangeNotify
    {
      get { throw (new NotImplementedException()); }
      set { throw (new NotImplementedException()); }
    }

    public DAVWebCMB(ICollectionManager manager, String? path = null)
    {
      Collections = (manager ?? throw (new ArgumentNullException(nameof(manager))));
      CollectionPath = PathBuilder.Parse(path).ToArray();
      return;
    }

    protected Boolean ShowIO
    {
      // IO tracing follows the trace flag at run time, while ShowLocks and Verbose are fixed
      // values.
      get { return (ClassTrace.IsTraceEnabled(typeof(DORLERIAHostWebDAVIOTraceFlag))); }
    }

    protected Boolean ShowLocks
    {
      get { return(false); }
    }

    protected Boolean Verbose
    {
      get { return(true); }
    }

    /// <summary>
    /// Submits a debug entry only when condition is true, so callers pass a switch such as ShowIO
    /// instead of testing it themselves, and the data objects are attached to the entry.
    /// </summary>
    protected void Trace(Boolean condition, String message, params Object[] data)
    {
      if (condition)
      {
        ((Log.CreateDebug()).
         WithHeader("[{0,-30}] {1}", this, message).
         WithData(data)).
          Submit();
      }

      return;
    }

    protected void Warning(Boolean condition, String message, params Object[] data)
    {
      if (condition)
      {
        ((Log.CreateWarning()).
         WithHeader("[{0,-30}] {1}", this, message).
         WithData(data)).
          Submit();
      }

      return;
    }

    /// <summary>
    /// When condition is false this throws an ApplicationException, and the default message
    /// includes this instance through string concatenation.
    /// </summary>
    protected void Check(Boolean condition, String? message = null)
    {
      if (condition == false)
      {
        throw(new ApplicationException(message ?? ("M4263-08: DORLERIA check in [" + this + "].")));
      }

      return;
    }

    public Object GetService(Type serviceType)
    {
      throw (new NotImplementedException());
    }

    /// <summary>
    /// Reads the source's stats, gives them a new incarnation and name, rebases them under the
    /// destination's parent, and writes the result as a change set with one element through the
    /// source's projector.
    /// </summary>
    public void CopyMove(IDAVObject source, String[] destination, Boolean move)
    {
      ChangeSet
        cs;
      Change
        ch;

      AONDAVObject
        davs = ValidateDAVObject(source!);
      Check(davs.IsExisting);
      // The destination needs at least two segments. Its first segment is dropped, as the source's
      // first segment is, and its last segment is the new name, so ["r","a","b","x"] gives parent
      // ["a","b"] and name "x".
      Check(1 < destination.Length);
      String[]
        src = davs.Path.Skip(1).ToArray();
      String
        name = destination.Last();
      destination = destination.Skip(1).Take(destination.Length - 2).ToArray();

      ch = davs.Projector.IO.GetStats(src);
      Check(ch != null);
      Check(ch!.Kind.IsUserVisible());
      // The copy takes a new incarnation time from the unique time source rather than keeping the
      // source's.
      ch = ch.WithIncarnation(Common.UniqueTimeSource.GetUniqueTime());
      ch = ch.WithName(name);
      ch = ch.PrependPath(destination, Template.invalid);

      cs = ChangeSetFactory.
        CreateChangeSet().
        WithElement(ch);

      cs =  davs.Projector.IO.Write(cs);

      // A move is a copy plus a delete of the source, written after the copy: a writer may apply
      // the deletes of a change set before it copies the content.
      if (move)
      {
        Change
          ch2 = ChangeSetFactory.Change(src, Template.delete);
        davs.Projector.IO.Write(ChangeSetFactory.CreateChangeSet().WithElement(ch2));
      }

      // Only the change set returned by the copy's Write is traced, not the delete of a move.
      Trace(ShowIO,
        "W4329-11: DAV action " + (move ? "MOVE" : "COPY") + " change-set applied:",
        cs.ToDebugString());
      return;
    }

    /// <summary>
    /// Creates a directory through the projector, then resolves the path again, since info still
    /// describes an entry that did not exist.
    /// </summary>
    public IDAVObject CreateCollection(IDAVObject info)
    {
      AONDAVObject
        davo = ValidateDAVObject(info);

      if (info.IsExisting == false)
      {
        davo.Projector.CreateDirectory(davo.RelativePath.ToPath());
      }
      else
      {
        throw (new DAVException(403, "E4328-07: collection or file exists."));
      }

      // CollectionPath is skipped because GetSingle adds it again: with root ["docs"], the path
      // ["docs","a"] becomes ["a"] and is translated back to ["docs","a"].
      return(GetSingle(davo.Path.Skip(CollectionPath.Length)));
    }

    public IDAVObject CreateFile(IDAVObject info)
    {
      AONDAVObject
        davo = ValidateDAVObject(info);

      // The projector is checked before existence, so a location without one answers 403 whether
      // or not the name exists.
      if (davo.Projector == null)
      {
        throw (new DAVException(403, "E5260-14: collection not writeable."));
      }
      if (info.IsExisting == false)
      {
        String[]
          p = davo.RelativePath.ToArray();
        ChangeSet
          cs;

        // The new file is written with empty content, which every namespace can make a stream of.
        cs = ChangeSetFactory.
          CreateChangeSet().
          WithElement(ChangeSetFactory.File(p.ToPath(), new AdHocStreamContent(new MemoryStream(), owner: true)));

        cs = davo.Projector.IO.Write(cs);
      }
      else
      {
        throw (new DAVException(403, "E4328-07: collection or file exists."));
      }

      return(GetSingle(davo.Path.Skip(CollectionPath.Length)));
    }

    public void Delete(IDAVObject info)
    {
      AONDAVObject
        davo = ValidateDAVObject(info);

      // The delete goes through the projector first, and then the full path is marked as deleted
      // in the collection manager; without a projector nothing is changed and the call answers
      // 403.
      if (davo.Projector != null)
      {
        davo.Projector.Delete(davo.RelativePath.ToPath());
        Collections.SetDeleted(davo.Path);
      }
      else
      {
        throw (new DAVException(403, "E4324-05: unable to delete object."));
      }

      return;
    }

    /// <summary>
    /// Unwraps the target into a writable stream, keeps the HTTP response when one was given so the
    /// renderers can set its content type, and then dispatches on the object's kind.
    /// </summary>
    public void GetContent(IDAVObject o, Object to, DAVContentFormat format)
    {
      AONDAVObject
        davo = ValidateDAVObject(o);
      HttpResponseBase?
        response = null;
      Stream?
        destination = GetDestinationStream(to, ref response);

      Check(destination != null);
      Check(destination!.CanWrite == true);

      if (davo.IsCollection == true)
      {
        GetCollectionContent(davo, response, destination, format);
      }
      else if (davo.IsFile == true)
      {
        GetFileContent(davo, response, destination, format);
      }
      else if (davo.IsExisting == false)
      {
        throw (new FileNotFoundException("E4322-14: file not found."));
      }
      else
      {
        throw (new NotSupportedException("E4322-08: object could not be rendered."));
      }

      return;
    }

    /// <summary>
    /// Builds the DAV object for a path. GetStats supplies the collection and the stats, the
    /// relative path is what remains after the collection's presentation path, and the flags follow
    /// the kind of the stats.
    /// </summary>
    public IDAVObject GetSingle(IEnumerable<String> argpath, Boolean translate = false)
    {
      ICollectionManagerEntry?
        coll = null;
      String[]?
        pres = null;
      String[]
        path = (TranslatePath(argpath, translate));
      String?
        name = path.LastOrDefault(),
        type = GetContentType(name),
        hash = null;
      Change?
        stats = GetStats(out coll, path);
      Boolean
        ro = false,
        io = false,
        rgt = false,
        sch = false,
        fil = false,
        col = false;
      Int64?
        length = null;

      if (coll != null)
      {
        pres = path.Skip(coll.PresentationPath.Length).ToArray();
        ro = (coll.IsWritable == false);
      }
      else if ((1 < path.Length) && (path.FirstOrDefault() == "~"))
      {
        sch = true;
        ro = true;
      }
      else
      {
        ro = true;
      }

      // Missing stats fall into the delete case, which no branch matches, so a path that does not
      // exist leaves the file, collection and root flags all false.
      switch (stats?.Kind ?? Template.delete)
      {
        case Template.file:
          {
            fil = true;

            if (stats?.Content is IStreamContent sc)
            {
              // Size and ETag are set only when the content is stream content, and the ETag is the
              // base-32 form of the original digest; otherwise both stay null.
              length = sc.FileSize;
              hash = sc.OriginalDigest?.ToBase32();
            }
            break;
          }

        case Template.root:
          {
            // The root counts both as the root and as a collection.
            io = true;
            col = true;
            break;
          }

        case Template.directory:
          {
            col = true;
            break;
          }

        case Template.attribute:
          {
            break;
          }
      }

      return(new AONDAVObject
      {
        Path = path, Name = name, RelativePath = (pres ?? new String[] { }),
        ContentType = type, Collection = coll, Stats = stats,
        IsReadOnly = ro, IsRoot = io, IsSearchResult = sch, IsCollection = col, IsFile = fil,
        FileSize = length, ETag = hash,
      });
    }

    public IStreamBinding GetStreamBinding(IDAVObject info, Object lockhandle)
    {
      AONDAVObject
        davo = ValidateDAVObject(info);

      // The checks run in order: read-only first, then collection, then projector, so a read-only
      // collection reports read-only.
      if (davo.IsReadOnly)
      {
        throw (new DAVException(403, "E4324-03: object is read-only."));
      }
      else if (davo.IsCollection)
      {
        throw (new DAVException(403, "E4324-04: object is a collection."));
      }
      else if (davo.Projector == null)
      {
        throw (new DAVException(403, "E4324-05: projector unavailable."));
      }
      else
      {
        return(new StreamBinding(davo));
      }
    }

    /// <summary>
    /// Waits synchronously for the lock, five seconds by default. The manager gets no timeout here,
    /// so only tsk.Wait bounds the wait.
    /// </summary>
    public DAVLockToken Lock(IDAVObject info, DAVLockSpec spec, TimeSpan? timeout = null)
    {
      AONDAVObject
        davo= ValidateDAVObject(info);
      Boolean
        exclusive = (spec.Scope == DAVLockScope.exclusive);
      ILockWaiter
        lw = this.
          Collections.
          Lock(davo.Path, exclusive, spec.Owner, null);
      TimeSpan
        span = (timeout ?? TimeSpan.FromSeconds(5));
      ILockHandle
        lh;

      Trace(Verbose,
        "M4324-06: DAV-LOCK " + davo.Path.ToPath().Quote() +
        " waiting " + span + " ...",
        spec.ToDebugString());

      Task<ILockHandle>
        tsk = lw.GetHandle();

      // Wait returns false on a timeout without throwing, and IsCompleted then decides. A faulted
      // task makes Wait throw its AggregateException instead of reaching the 423 path.
      tsk.Wait(span);

      if (tsk.IsCompleted == false)
      {
        Trace(true, "M4324-06: DAV-LOCK timeout, cancel ...");
        // The waiter that is still pending is cancelled before 423 is thrown.
        lw.Cancel();
        throw (new DAVException(423, "E4330-17: lock acquisition timeout."));
      }

      lh = tsk.Result!;

      return (new DAVLockToken(spec, lh.Token, lh));
    }

    public async Task<DAVLockToken> LockAsync(IDAVObject info, DAVLockSpec spec, TimeSpan? timeout = null)
    {
      AONDAVObject
        davo = ValidateDAVObject(info);
      Boolean
        exclusive = (spec.Scope == DAVLockScope.exclusive);
      // Unlike Lock, this passes the timeout to the manager, and any failure of the wait, timeout
      // or otherwise, is turned into a 423 with the original error as inner exception.
      ILockWaiter
        lw = Collections.Lock(davo.Path, exclusive, spec.Owner, timeout);
      DAVLockToken
        tok;

      try
      {
        ILockHandle
          lh = await lw.GetHandle();
        tok = CreateLockToken(spec, lh);
      }
      catch (Exception ex)
      {
        throw (new DAVException(423, "E4331-10: lock acquisition timeout.", ex));
      }

      return(tok);
    }

    public void Unlock(IDAVObject info, String key)
    {
      AONDAVObject
        davo = ValidateDAVObject(info);

      Collections.Unlock(davo.Path, key);
      return;
    }

    public Object QueryLock(IDAVObject info, IDAVCondition c)
    {
      // The cast requires the condition to be a DAVCondition; any other implementation throws
      // InvalidCastException.
      DAVCondition
        cv = (DAVCondition)c;
      AONDAVObject
        davo = ValidateDAVObject(info);
      Boolean
        ok = true;

      // Every token in the condition must be held in the collection manager, and one unknown token
      // fails the whole condition; an empty token list counts as satisfied.
      foreach (String lt in c.GetLockTokens())
      {
        if (Collections.IsLockAcquired(lt) == false)
        {
          ok = false;
        }
      }

      if (ok == false)
      {
        Trace(true,
          "M4327-24: @QueryLock: " +
          davo.Path.ToPath().Quote() +
          " condition [" + cv + "] not satisfied:",
          cv!.ToDebugString(0),
          Log.GetStackTrace());
      }

      // The result is a boxed true on success and null otherwise.
      return((ok == true) ? true : null);
    }

    public Object? ReadMetadata(IDAVObject info, String newname)
    {
      throw (new NotImplementedException());
    }

    public void WriteMetadata(IEnumerable<String> destination,
      IEnumerable<Object> metadata)
    {
      throw (new NotImplementedException());
    }

    public DAVXmlDocument PropFind(IDAVObject info, DAVPropFindParameters argument)
    {
      AONDAVObject
        davo = ValidateDAVObject(info);
      ChangeSet
        cs;
      ReadOptions
        ro;

      Check(davo.IsExisting);
      // Reads the object and its descendants down to the requested depth as one change set and
      // converts it to XML based at the object's path.
      ro = new ReadOptions(davo.Path);
      ro.MaximumDepth = argument.Depth;
      ro.IncludeSelf = true;
      cs = Collections.Read(ro);

      return(new AONDAVChangeSetConverter4329().
        WithBaseURI(davo.Path).Convert(cs));
    }

    public DAVXmlDocument PropPatch(IDAVObject info, DAVPropPatchParameters argument)
    {
      AONDAVObject
        davo = ValidateDAVObject(info);
      DAVXmlDocument
        xdoc;
      System.Xml.XmlElement
        xroot, xml, xpropstat, xproplist, xprop;

      xdoc = new DAVXmlDocument();
      xroot = xdoc.Initialize("multistatus");

      xml = xdoc.CreateDAVElement(xroot, "response");
      // Each property that is set gets its own propstat in the single response, holding an element
      // with that property's name and namespace.
      foreach (DAVPropSet set in argument.Set)
      {
        xpropstat = xdoc.CreateDAVElement(xml, "propstat");
        xproplist = xdoc.CreateDAVElement(xpropstat, "prop");
        xprop = xdoc.CreateElement(set.Name, set.NamespaceURI);
        xproplist.AppendChild(xprop);
      }
      foreach (DAVPropRemove rem in argument.Remove)
      {
        throw (new NotImplementedException("E5261-06: DAV method PROPPATCH remove property was not supported."));
      }

      return(xdoc);
    }

    public DAVXmlDocument LockDiscovery(IDAVObject info,
      String? tokenaffected = null)
    {
      AONDAVObject
        davo = ValidateDAVObject(info);
      IEnumerable<ILockHandle>
        locks;
      ILockEntry?
        entry = Collections.GetLockEntry(davo.Path);

      // Without a lock entry, the converter receives an empty list of handles.
      if (entry != null)
      {
        locks = entry.QueryActive(tokenaffected);
      }
      else
      {
        locks = new ILockHandle[] { };
      }
      
      return(AONDAVLockDiscoveryConverter.Convert(locks));
    }

    /// <summary>
    /// Opens the file content from the repositories bound to it and streams it through the first
    /// content transformation the manifest assigns to the relative path, or through a plain copy
    /// when none is assigned.
    /// </summary>
    public virtual async Task<Int32> ReadContent(IDAVObject info, Stream destination)
    {
      AONDAVObject davo = ValidateDAVObject(info);

      if (! davo.IsFile)
      {
        throw (new DAVException(403, "E4339-01: object is not a file."));        
      }

      Check(davo.Stats != null, "E4543-10: missing file stats.");

      using (Stream source = DORLERIAStreamFactory.OpenFile(davo.Stats!, await this.GetRepositoryBindings(davo)))
      {
        IContentTransformation?
          transformation = null;
        TransformationRules?
          rules = davo.Collection?.Manifest?.Transformations;

        if (rules != null)
        {
          IContentTransformation?
            rule = rules.GetContentTransformations(davo.RelativePath).FirstOrDefault();

          if (rule != null)
          {
            transformation = rule;
          }
        }

        transformation ??= new CopyContent();

        DAVContentTransformationContext
          context = new DAVContentTransformationContext(davo);

        await transformation.Transform(context, source, destination);
      }

      return(0);
    }

    /// <summary>
    /// Objects with a collection use that collection's replication bindings. Search results look up
    /// the manifest entry under the first two path segments, such as ["~","x"]. Anything else, or a
    /// lookup that finds nothing, falls back to a new RepositoryLocatorList.
    /// </summary>
    private async Task<IRepositoryBindingSource> GetRepositoryBindings(AONDAVObject davo)
    {
      IRepositoryBindingSource?
        bindings = null;

      if (davo.Collection is ICollectionManagerEntry coll)
      {
        bindings = coll.Replication?.RepositoryBindings;
      }
      else if ((davo.IsSearchResult) &&
        (await this.Collections.ManifestCache.GetEntry(davo.Path.Take(2))) is IManifestEntry entry)
      {
        bindings = entry.GetContentRepositories();
      }

      bindings ??= new RepositoryLocatorList(true);
      return(bindings);
    }

    /// <summary>
    /// PROPFIND reads include the collection itself at depth 0 unless the request carries a depth.
    /// Directory listings read one level of children without the collection itself, and other
    /// formats keep the ReadOptions defaults.
    /// </summary>
    private ReadOptions GetCollectionReadOptions(String[] path, DAVContentFormat? format)
    {
      ReadOptions
        ro = new ReadOptions();

      ro.Path = path;

      if (format is DAVPropFindFormat dpff)
      {
        ro.IncludeSelf = true;
        ro.MaximumDepth = 0;

        if (dpff.Arguments is DAVPropRequest props)
        {
          ro.MaximumDepth = props.Depth;
        }
      }
      else if (format is DAVDirectoryListingFormat)
      {
        ro.MaximumDepth = 1;
      }

      return(ro);
    }

    private void GetCollectionContent(
      AONDAVObject davo,
      HttpResponseBase? response,
      Stream destination,
      DAVContentFormat format)
    {
      ChangeSet
        cs;
      ReadOptions
        ro = GetCollectionReadOptions(davo.Path, format);

      cs = Collections.Read(ro);
      Trace(ShowIO,
        "R4322-51: D-READ " + davo.Path.ToPath().Quote() + " format [" + format.GetType().Name + "]:",
        ro.ToDebugString(),
        cs.ToDebugString());

      // Listing and PROPFIND output set the content type on response without a null test, so these
      // formats need GetContent to have received an HttpResponseBase; other formats write nothing.
      if (format is DAVDirectoryListingFormat)
      {
        response!.ContentType = "text/html";
        new AONDAVDirectoryListingConverter().
          Convert(davo.Path, cs, destination);
      }
      else if (format is DAVPropFindFormat)
      {
        response!.ContentType = "application/xml";
        new AONDAVChangeSetConverter(davo).
          WithFormat(format).Convert(cs, destination);
      }

      return;
    }

    private void GetFileContent(AONDAVObject davo,
      HttpResponseBase? response,
      Stream destination,
      DAVContentFormat format)
    {
      Trace(false, "R4322-01: @GetContent " + davo.Path.ToPath().Quote() +
        " file format [" + format + "] ...");

      if (format is DAVPropFindFormat)
      {
        ChangeSet
          cs;
        ReadOptions
          ro = new ReadOptions(davo.Path);

        ro.IncludeSelf = true;
        ro.MaximumDepth = 0;
        cs = Collections.Read(ro);

        new AONDAVChangeSetConverter(davo).
          WithFormat(format).Convert(cs, destination);
      }
      else if (format is DAVLockDiscoveryFormat)
      {
        GetFileLockInformation(davo, destination);
      }
      else if (format is DAVDefaultFormat)
      {
        if (response != null)
        {
          response.ContentType = GetContentType(davo.Name);
        }
        // A top-level name of a built-in resource is served from the assembly, which matches the
        // stats GetStats creates for it; every other file is copied from the projector.
        if ((1 == davo.Path.Length) && BuiltInResourceMapper.IsResourceName(davo.Name))
        {
          String
            resname = BuiltInResourceMapper.TranslateResourceName(davo.Name);

          using (Stream source = GetType().Assembly.GetResourceStream(resname))
          {
            source.CopyTo(destination);
          }
        }
        else
        {
          using (Stream source = davo.Projector!.OpenFile(davo.RelativePath.ToPath(),
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite))
          {
            source.CopyTo(destination);
          }
        }
      }
      else
      {
        throw (new DAVException(403, "E4324-07: format was not supported."));
      }

      return;
    }

    private void GetFileLockInformation(AONDAVObject davo,
      Stream destination)
    {
      IEnumerable<ILockHandle> locks;
      ILockEntry?
        entry = Collections.GetLockEntry(davo.Path);
      AONDAVChangeSetConverter
        converter = new AONDAVChangeSetConverter(davo);

      // A path without a lock entry answers 403 here, while LockDiscovery answers with an empty
      // list.
      if (entry != null)
      {
        locks = entry.QueryActive(null);
        Trace(ShowLocks,
          "R4327-03: @GetFileLockInformation " + davo.Path.ToPath().Quote() +
          " found " + locks.Count().ToString() + " lock(s)");
        converter.ConvertLocks(destination, locks);
      }
      else
      {
        throw (new DAVException(403, "E4327-01: locking not supported."));
      }

      return;
    }

    protected virtual Change GetStats(out ICollectionManagerEntry? collection, String[]? path)
    {
      Change?
        stats = Collections.GetStats(out collection, path);

      // The built-in style sheet and logo that listings and error pages link to are served at the
      // top level from the resources of this assembly, unless the workspace holds that name.
      if ((stats == null) && (path?.Length == 1) && BuiltInResourceMapper.IsResourceName(path[0]))
      {
        stats = ChangeSetFactory.File(path[0], new AdHocStreamContent(
          GetType().Assembly.GetResourceStream(BuiltInResourceMapper.TranslateResourceName(path[0])), owner: true));
      }

      return(stats);
    }

    private String GetContentType(String filename)
    {
      return (ContentTypeConverter.GetContentType(filename));
    }

    private AONDAVObject ValidateDAVObject(IDAVObject o)
    {
      return((AONDAVObject)o);
    }

    /// <summary>
    /// Puts CollectionPath in front of the path. When translate is set and the result is empty, the
    /// manager's default document path replaces it if there is one: an empty root and an empty path
    /// give DefaultDocument, while a root of ["a"] never does.
    /// </summary>
    private String[] TranslatePath(IEnumerable<String>? path, Boolean translate = false)
    {
      path = (path ?? Enumerable.Empty<String>());
      String[]
        tpath = CollectionPath.Concat(path).ToArray();

      if ((translate == true) && (tpath.Length == 0))
      {
        String[]?
          docs = Collections.DefaultDocument;

        if (docs != null)
        {
          tpath = docs;
        }
      }

      return(tpath);
    }

    private DAVLockToken CreateLockToken(DAVLockSpec spec, ILockHandle lh)
    {
      return(new DAVLockToken(spec, lh.Token, lh));
    }

    /// <summary>
    /// Loops at most twice. An HttpResponseBase is recorded and replaced by its output stream,
    /// which the next pass accepts; if that output stream is null, the next pass throws
    /// ArgumentNullException.
    /// </summary>
    private Stream GetDestinationStream(Object to,
      ref HttpResponseBase? response)
    {
      Stream?
        str = null;

      while (str == null)
      {
        if (to is HttpResponseBase hrb)
        {
          response = hrb;
          to = hrb.OutputStream;
        }
        else if (to is Stream dest)
        {
          str = dest;
        }
        else if (to != null)
        {
          throw (new ArgumentException("E4321-02: DAV destination [" + to + "] was not supported."));
        }
        else
        {
          throw (new ArgumentNullException(nameof(to)));
        }
      }

      return(str);
    }

    private class DAVContentTransformationContext: ITransformationContext
    {
      public AONDAVObject
        DAVO
      {
        get;
      }

      public DAVContentTransformationContext(AONDAVObject davo)
      { 
        DAVO = davo;
      }

      /// <summary>
      /// Only "PresentationPath" is known, and it gives the owning collection's presentation path
      /// as a path string; any other name, or an object without a collection, gives null.
      /// </summary>
      public String? GetProperty(String propertyname)
      {
        String? value = null;

        if (propertyname == "PresentationPath")
        {
          value = DAVO.Collection?.PresentationPath?.ToPath();
        }

        return (value);
      }
    }

    private class StreamBinding : IStreamBinding
    {
      public AONDAVObject Info
      {
        get;
      }

      public StreamBinding(AONDAVObject info)
      {
        Info = info;
      }

      /// <summary>
      /// Copies the uploaded stream over the file that the projector opens at the object's relative
      /// path.
      /// </summary>
      public void Write(Stream source)
      {
        using (Stream
          target = Info.Projector!.OpenFile(
            Info.RelativePath.ToPath(),
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite))
        {
          source.CopyTo(target);
          // OpenOrCreate keeps the existing bytes, so the file is cut at the end of the written
          // data; otherwise an upload shorter than the old file would leave the old file's tail in
          // place.
          target.SetLength(target.Position);
        }
      }
    }
  }
}
