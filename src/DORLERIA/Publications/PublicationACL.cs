/*
 * Keeps a mutable, ordered list of access entries for a publication. WithEntry adds entries
 * fluently, while Normalize and Merge return new lists that are deduplicated and sorted.
 */
using Common;

namespace DORLERIA.Publications;

public class PublicationACL
{
    private readonly List<PublicationACEntry> _entries;

    public PublicationACL()
    {
        _entries = [];
    }

    public PublicationACL(IEnumerable<PublicationACEntry> entries)
    {
        // The input is copied, so later additions do not touch the source sequence.
        _entries = entries.ToList();
    }

    public IEnumerable<PublicationACEntry> Entries => _entries;

    public bool IsEmpty => 0 == _entries.Count;

    public string ToDebugString()
    {
        return _entries.Select(e => string.Format("- {0,-8} {1}", e.Permission, e.UPN)).ToSeparatorList("\n");
    }

    public PublicationACL WithEntry(PublicationACEntry entry)
    {
        _entries.Add(entry);
        return this;
    }

    public PublicationACL WithEntry(string upn, PublicationPermission permission)
    {
        WithEntry(new PublicationACEntry(upn, permission));
        return this;
    }

    public PublicationACL Normalize()
    {
        return new PublicationACL(Normalize(Entries));
    }

    public PublicationACL Merge(PublicationACL other)
    {
        return new PublicationACL(Normalize(Entries.Concat(other.Entries)));
    }

    public bool IsPermissionGranted(string upn, PublicationPermission permission)
    {
        // The check passes when any entry with exactly the same UPN (ordinal, case-sensitive) has
        // a permission value at or above the requested one.
        return _entries.Any(e => e.UPN == upn && permission <= e.Permission);
    }

    public static IEnumerable<PublicationACEntry> Normalize(IEnumerable<PublicationACEntry> entries)
    {
        // Entries are grouped by permission in ascending order, and each group keeps distinct,
        // sorted UPNs. For example, b/P, a/P, a/P becomes a/P, b/P. A user listed under two
        // permissions keeps both entries.
        return entries.GroupBy(e => e.Permission).OrderBy(e => e.Key).SelectMany(e => e.Select(u => u.UPN).Distinct().OrderBy(u => u).Select(u => new PublicationACEntry(u, e.Key)));
    }

    public string[] GetParticipantNames()
    {
        return _entries.Select(e => e.UPN).ToArray();
    }
}
