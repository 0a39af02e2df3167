/*
 * Exposes the publication cache as a manifest source beneath one root segment. Each
 * IManifestSource call drops the first path segment and delegates to a PublicationCacheProjector
 * or to PublicationCache. The constructor subscribes to PublicationCache.EntryInvalidated, so when
 * an entry changes, the manifest cache drops that entry's path and every ancestor path.
 */
using DORLERIA.Changes;
using DORLERIA.Interfaces;
using DORLERIA.Manifest;
using DORLERIA.Streams;
using Common;
using Task = System.Threading.Tasks.Task;

namespace DORLERIA.Publications;

public class PublicationCacheManifestSource : IManifestSource
{
    public PublicationCacheManifestSource(IManifestCache cache)
    {
        Cache = cache ?? throw new ArgumentNullException(nameof(cache));
        Projector = new PublicationCacheProjector();
        PublicationCache.EntryInvalidated += OnPublicationCacheEntryInvalidated;
    }

    protected IManifestCache Cache { get; }
    protected PublicationCacheProjector Projector { get; }

    private void OnPublicationCacheEntryInvalidated(object? sender, EventArgs e)
    {
        if (sender is PublicationEntry pentry)
        {
            string[] path = ["~", pentry.ContentKey.ToBase32()];
            // With two segments, the loop runs for index 2, 1 and 0. It invalidates ["~", key],
            // then ["~"], then the empty path.
            for (int index = path.Length; 0 <= index; index--)
                Cache.Invalidate(path.Take(index), false);
        }
    }

    Task<ChangeSet?> IManifestSource.ReadChangeSet(string[] path)
    {
        // IncludeSelf with depth 1 returns the addressed node plus its direct children.
        var cacheQuery = new ReadOptions(path.Skip(1))
        {
            IncludeSelf = true,
            MaximumDepth = 1
        };
        return Task.FromResult(Projector.Read(cacheQuery));
    }

    Task<Stream?> IManifestSource.ReadContent(IEnumerable<string> path)
    {
        return Task.FromResult(Projector.OpenFile(path.Skip(1).ToPath(), FileMode.Open, FileAccess.Read));
    }

    IRepositoryBindingSource? IManifestSource.GetContentRepositories(IEnumerable<string> path)
    {
        IRepositoryBindingSource? repositories = null;
        var pentry = GetPublicationEntry(path);
        if (pentry != null)
        {
            repositories = pentry.ContentRepositories;
        }

        return repositories;
    }

    public PublicationEntry? GetPublicationEntry(IEnumerable<string> path)
    {
        PublicationEntry? p = null;
        var len = path.Count();
        // The lookup needs both the root and a key segment. A shorter path returns null without
        // logging anything.
        if (1 < len)
        {
            p = PublicationCache.Lookup(path);
        }

        return p;
    }
}
