/*
 * A static facade over StreamKeyManager that keeps one PublicationEntry per content key. Lookup
 * with a record attaches or creates the entry, adds the record to it, and raises EntryInvalidated
 * when AddRecord reports a change. The other lookups only query. The path-based overloads skip the
 * first segment and base32-decode the second one as the content key.
 */
using DORLERIA.Publications.Data;
using DORLERIA.Streams;
using DORLERIA.Streams.Caching;
using Common;

namespace DORLERIA.Publications;

public static class PublicationCache
{
    /// <summary>
    /// Raised with the changed PublicationEntry as sender and null event args.
    /// </summary>
    public static event EventHandler? EntryInvalidated;

    public static PublicationEntry Lookup(PublicationRecord argument)
    {
        var entry = StreamKeyManager.Attach(argument.ContentKey, CreatePublicationEntry);

        // The event fires only when AddRecord returns true, so adding a record that changes
        // nothing raises no event.
        if (entry.AddRecord(argument))
        {
            EntryInvalidated?.Invoke(entry, null);
        }

        return entry;
    }

    public static PublicationEntry? Lookup(byte[] contentkey)
    {
        return StreamKeyManager.Query<PublicationEntry>(contentkey);
    }

    public static PublicationEntry? Lookup(IEnumerable<string> path)
    {
        PublicationEntry? entry;
        // For a path such as ["~", key], only the key segment is decoded. A lookup that finds
        // nothing is logged as a warning and returns null.
        entry = Lookup(ExtractContentKey(out _, path));
        if (entry == null)
        {
            Log.CreateWarning().WithHeader("W4436-13: publication " + path.ToRootedPath().Quote() + " not found.").Submit();
        }

        return entry;
    }

    public static IEnumerable<PublicationEntry> GetEntries()
    {
        return StreamKeyManager.Instance.GetAttached<PublicationEntry>();
    }

    public static bool Discard(byte[] contentkey)
    {
        return StreamKeyManager.Instance.Detach<PublicationEntry>(contentkey);
    }

    public static bool Discard(IEnumerable<string> path)
    {
        byte[] contentkey;
        contentkey = ExtractContentKey(out _, path);
        return StreamKeyManager.Instance.Detach<PublicationEntry>(contentkey);
    }

    /// <summary>
    /// Entries are created on first attach, keyed by the stream key's digest.
    /// </summary>
    private static PublicationEntry CreatePublicationEntry(StreamKey k)
    {
        return new PublicationEntry(k.Digest);
    }

    private static byte[] ExtractContentKey(out string containername, IEnumerable<string> path)
    {
        containername = path.Skip(1).FirstOrDefault()!;
        return Base32Encoding.GetBytes(containername);
    }
}
