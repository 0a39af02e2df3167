/*
 * A read-only file-system projection of the publication cache. The empty path lists every cached
 * publication as a directory named by its base32 content key, and deeper paths resolve one
 * publication and walk into its content change set. Read is the core method. GetFiles, Stats and
 * OpenFile each build ReadOptions and take elements from its result, while every write operation
 * throws NotSupportedException. Content comes from blocking on each entry's lazily loaded change
 * set.
 */
using System.Diagnostics;
using DORLERIA.Changes;
using DORLERIA.Diagnostics;
using DORLERIA.Extensions;
using DORLERIA.FileSystems;
using DORLERIA.Interfaces;
using DORLERIA.Repositories;
using DORLERIA.Streams;
using DORLERIA.Streams.IO.Contexts;
using Common;

namespace DORLERIA.Publications;

public partial class PublicationCacheProjector : IFileSystemProjector, INamespaceIO
{
    public PublicationCacheProjector() { ID = ObjectIDFactory.Allocate(); }

    protected int ID { get; }

    public override string ToString()
    {
        return GetType().Name + "(" + ID + ")";
    }

    public bool Verbose => ClassTrace.IsTraceEnabled(typeof(PublicationCacheProjector));

    /// <summary>
    /// Under the Conditional attribute, calls and their argument evaluation are dropped from builds
    /// without DEBUG.
    /// </summary>
    [Conditional("DEBUG")]
    protected void Trace(bool condition, string message, params object?[] data)
    {
        if (condition)
        {
            Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
        }
    }

    public IRepositoryLocator? DefaultRepository => null;

    public IFileSystemProjector FS => this;
    string IFileSystemProjector.URI => "dorleria:search-results";

    public INamespaceIO IO => this;

    public string CollectionName => "search-results";

    public void CreateDirectory(string pathspec)
    {
        throw new NotSupportedException("E4544-05: publication cache does not allow writing.");
    }

    public void Delete(string pathspec)
    {
        throw new NotSupportedException("E4544-05: publication cache does not allow writing.");
    }

    /// <summary>
    /// The paths of the files directly below the path.
    /// </summary>
    public IEnumerable<string> GetFiles(string pathspec)
    {
        var path = PathBuilder.Parse(pathspec).ToArray();
        // Only file elements are kept, with each name appended to the parsed path. For example,
        // "a/b" containing file c yields a/b/c.
        return Read(new ReadOptions(pathspec)).Elements.Where(e => e.Kind == Template.@file).Select(e => path.Concat(new[] { e.Name }).ToPath()).ToList();
    }

    public Change? Stats(string pathspec)
    {
        Change? change = null;
        try
        {
            // Depth 0 with IncludeSelf returns just the addressed node. A missing publication or
            // missing content throws FileNotFoundException, which is turned into null here.
            change = Read(new ReadOptions(pathspec) { IncludeSelf = true, MaximumDepth = 0 }).Elements.FirstOrDefault();
        }
        catch (FileNotFoundException)
        {
        }

        return change;
    }

    /// <summary>
    /// The mode and access arguments are not used; the file is always opened from the read result.
    /// </summary>
    public Stream OpenFile(string pathspec, FileMode mode = FileMode.OpenOrCreate, FileAccess access = FileAccess.ReadWrite)
    {
        var cset = Read(new ReadOptions(pathspec) { IncludeSelf = true, MaximumDepth = 0 });

        Stream? rval;
        var sources = cset.GetBindingSource();
        var element = cset.Elements.FirstOrDefault();
        // Only a file element with stream content can be opened, using the bindings Read set. A
        // directory or a missing element throws FileNotFoundException.
        if (element is { Kind: Template.@file, Content: IStreamContent })
        {
            rval = element.OpenFile(sources!);
        }
        else
        {
            throw new FileNotFoundException("E4436-03: file " + pathspec.Quote() + " was not found.");
        }

        return rval;
    }

    public ChangeSet Write(ChangeSet cset, WriteOptions? options = null)
    {
        throw new NotSupportedException("E4543-15: writing search-results is not supported.");
    }

    public ChangeSet Read(ReadOptions? query = null)
    {
        query = query ?? new ReadOptions();
        // A null MaximumDepth means unlimited depth.
        var depth = query.MaximumDepth.GetValueOrDefault(int.MaxValue);

        IChangeContainer parent;
        var rval = ChangeSetFactory.CreateChangeSet();
        parent = rval;

        var path = query.Path;
        if (!path.Any())
        {
            if (query.IncludeSelf)
            {
                var element = ChangeSetFactory.Directory("~");
                parent.WithElement(element);
                parent = element;
                // The "~" wrapper uses up one level. With depth 1, the entries are listed at depth
                // 0, meaning one directory per publication with no children.
                depth--;
            }

            if (0 <= depth)
            {
                parent.WithElements(PublicationCache.GetEntries().SelectMany(p => ConvertToChange(p, includeself: true, depth: depth)));
            }
        }
        else
        {
            byte[] contentkey;
            // The first segment is the publication's base32 content key. An unknown key throws
            // FileNotFoundException.
            contentkey = Base32Encoding.GetBytes(path.First());
            var pentry = PublicationCache.Lookup(contentkey);
            if (pentry != null)
            {
                path = path.Skip(1).ToArray();
                // Only the single-publication branch sets a binding source. A root listing has
                // none, so files cannot be opened from it.
                rval.BindingSource = pentry.ContentRepositories.Locations.ToList();
                parent.WithElements(ConvertToChange(pentry, query.IncludeSelf, depth, path));
            }
            else
            {
                throw new FileNotFoundException("E4543-16: publication-entry " + contentkey.ToBase32() + " was not found.");
            }
        }

        return rval;
    }

    private IEnumerable<Change> ConvertToChange(PublicationEntry pentry, bool includeself, int depth, IEnumerable<string>? relpath = null)
    {
        // "$" is a temporary container, and only its children are returned.
        var result = ChangeSetFactory.Directory("$");
        IChangeContainer parent = result;

        if (relpath == null || !relpath.Any())
        {
            if (includeself)
            {
                var element = ChangeSetFactory.Directory(pentry.ContentKey.ToBase32()).WithChangeTime(pentry.Header.PublicationTime);
                parent.AddElement(element);
                parent = element;
                // When depth drops below zero here, nothing beneath the publication directory is
                // added.
                depth--;
            }

            if (0 <= depth)
            {
                // Result blocks until the content change set has loaded, and a failed load throws
                // at this point.
                var content = pentry.Content.ChangeSet.Result;
                parent.WithElements(content.CloneElements(depth));
            }
        }
        else
        {
            var content = pentry.Content.ChangeSet.Result;
            // The remaining path is resolved inside the publication content. With IncludeSelf, the
            // target itself is cloned; otherwise only its children are.
            var target = content.ExtractChange(relpath);
            if (target != null)
            {
                if (includeself)
                {
                    parent.AddElement(target.Clone(depth));
                }
                else
                {
                    parent.WithElements(target.CloneElements(depth));
                }
            }
            else
            {
                throw new FileNotFoundException("E4544-05: publication content " + $"{relpath.ToPath().Quote()} not found.");
            }
        }

        return result.Elements;
    }
}
