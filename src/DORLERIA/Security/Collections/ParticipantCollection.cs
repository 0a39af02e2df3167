/*
 * Tracks the participants of a sharing group, keyed by user name, and merges three sources into
 * one entry per name: security contexts from Add, group membership from Apply and cryptogram
 * search results from ApplySearchResult. Entries are never removed from the dictionary. Remove and
 * Apply only mark them to delete, which drops them from the access list and the cryptogram list
 * and keeps the collection's update pending. Every dictionary access locks _items, and GetEntries
 * hands out list snapshots so callers enumerate outside the lock.
 */
using DORLERIA.Changes;
using DORLERIA.Exceptions;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Security;
using DORLERIA.Security.Data;
using Common;
using Security.Context;
using System.Collections;

namespace DORLERIA.Security.Collections;

public class ParticipantCollection: IEnumerable<ICollectionParticipant>
{
    private class ParticipantEntry: ICollectionParticipant
    {
        public ISecurityContext Security { get; private set; }

        public ParticipantCryptogramInfo Cryptogram { get; private set; }

        public bool IsActive => !IsToDelete;

        public bool IsToDelete { get; private set; }

        /// <summary>
        /// An entry needs an update while it is marked to delete or has no cryptogram yet, as with
        /// a user just added by Apply.
        /// </summary>
        public bool IsUpdatePending => IsToDelete || Cryptogram is null;

        public SharingParticipant Participant { get; private set; }

        public string UserName { get; }

        public ParticipantEntry(string username) 
        {
            UserName = username;
        }

        /// <summary>
        /// Null throws ArgumentNullException before anything is stored, and a different context
        /// replaces the current one.
        /// </summary>
        public ParticipantEntry WithSecurity(ISecurityContext? security)
        {
            security = security ?? throw new ArgumentNullException(nameof(security));

            if (security is not null && !ReferenceEquals(security, Security))
               Security = security;

            return this;
        }

        public ParticipantEntry WithCryptogram(ParticipantCryptogramInfo info)
        {
            Cryptogram = info;

            return this;
        }

        public ParticipantEntry WithParticipant(SharingParticipant value)
        {
            Participant = value;

            return this;
        }

        public void SetToDelete()
        {
            IsToDelete = true;
        }
    }

    /// <summary>
    /// Keys use the default case-sensitive string comparer, so names that differ only in case get
    /// separate entries.
    /// </summary>
    private readonly Dictionary<string, ParticipantEntry> _items;

    public bool IsUpdatePending => GetIsUpdatePending();

    public ICertificateResolver Resolver { get; }

    public ParticipantCollection(ICertificateResolver resolver)
    {
        Resolver = resolver;

        _items = new();
    }

    public string ToDebugString()
    {
        lock (_items)
        {
            // Writes one line per entry. For example, "- (S P ) name" is an entry with security
            // and participant data, no cryptogram, and not marked to delete.
            return _items.Select(
                p => string.Format(
                    "- ({0}{1}{2}{3}) {4}",
                    p.Value.Security == null ? " " : "S",
                    p.Value.Cryptogram == null ? " " : "C",
                    p.Value.Participant == null ? " " : "P",
                    p.Value.IsToDelete ? "D" : " ",
                    p.Key)).ToSeparatorList("\n");
        }
    }

    public IEnumerator<ICollectionParticipant> GetEnumerator()
    {
        return GetEntries().GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEntries().GetEnumerator();
    }

    public void Add(ISecurityContext participant)
    {
        GetEntry(participant.UserName, createif: true)
            .WithSecurity(participant);
    }

    public void AddRange(IEnumerable<ISecurityContext> participants)
    {
        foreach (var participant in participants)
            Add(participant);
    }

    /// <summary>
    /// Unknown keys are ignored. Nothing in this class clears IsToDelete, so a marked entry stays
    /// excluded even if it is added again.
    /// </summary>
    public void Remove(string keyid)
    {
        lock (_items)
        {
            if (_items.TryGetValue(keyid, out var participant))
            {
                participant.SetToDelete();
            }
        }
    }

    public void Apply(SharingGroup sgroup, bool replace = true)
    {
        var tobeadded = new Dictionary<string, SharingParticipant>();

        foreach (var participant in sgroup.Participants)
        {
            // Duplicate user names in the group collapse here, and the last participant wins.
            tobeadded[participant.UserName] = participant;
        }

        lock (_items)
        {
            foreach (var kv in tobeadded)
            {
                GetEntry(kv.Key, createif: true)
                    .WithParticipant(kv.Value);
            }

            if (replace)
            {
                // Keys are copied to an array before any entry is marked. GetEntry takes the lock
                // on _items again, which does not block on the same thread.
                var others = _items.Keys.Where(k => !tobeadded.ContainsKey(k)).ToArray();

                foreach (var other in others)
                {
                    GetEntry(other, createif: false)?.SetToDelete();
                }
            }
        }
    }

    public PublicationACL GetAccessControl()
    {
        IEnumerable<PublicationACEntry> result;

        lock (_items)
        {
            // GetEntries materialises the active entries under the lock, while the projection to
            // read-permission entries runs later, when the result is enumerated, outside the lock.
            result = GetEntries(e => e.IsActive)
                .Select(GetACEntry);
        }

        return new PublicationACL(result);
    }

    internal void ApplySearchResult(IEnumerable<ParticipantCryptogramInfo> infos)
    {
        lock (_items)
        {
            foreach (var info in infos)
            {
                // Search results can create entries for names not yet in the group, with only a
                // cryptogram set.
                GetEntry(info.UserName, createif: true)
                    .WithCryptogram(info);
            }
        }
    }

    /// <summary>
    /// To send a "GroupKeys update," we need a list of all the cryptograms 
    /// for all the active participants.
    /// 
    /// The cryptogram files are wrapped inside a container. This method 
    /// returns a list of the containers.
    /// </summary>
    internal async Task<List<Change>> GetCryptogramFiles(Func<ISecurityContext, Change> cgfactory)
    {
        var result = new List<Change>();

        foreach (var item in GetEntries(e => e.IsActive))
        {
            var container = item.Cryptogram?.Container;

            if (container is not null)
            {
                // we've already retrieved this item's cryptogram container, so
                // we assume that we have the certificate as well.

                result.Add(container);
            }
            else
            {
                // A missing context is resolved once and stored on the entry, so later calls reuse
                // it. A failed lookup throws, and none of the changes gathered so far are
                // returned.
                if (item.Security is null)
                {
                    item.WithSecurity(await LookupCertificate(item.UserName));
                }

                result.Add(cgfactory.Invoke(item.Security));
            }
        }

        return result;
    }

    private ParticipantEntry? GetEntry(string username, bool createif)
    {
        ParticipantEntry? entry;

        lock (_items)
        {
            // Returns null only when the name is missing and createif is false.
            if (!_items.TryGetValue(username, out entry) & createif)
            {
                entry = new (username);

                _items.Add(username, entry);
            }
        }

        return entry;
    }

    private IEnumerable<ParticipantEntry> GetEntries(Func<ParticipantEntry, bool>? filter = null)
    {
        filter = filter ?? (p => true);

        lock (_items)
        {
            // ToList inside the lock gives callers a snapshot that later adds cannot invalidate.
            return _items.Values.Where(filter).ToList();
        }
    }

    private bool GetIsUpdatePending()
    {
        lock (_items)
        {
            return _items.Values.Any(e => e.IsUpdatePending);
        }
    }

    private PublicationACEntry GetACEntry(ParticipantEntry entry)
    {
        return new PublicationACEntry(entry.UserName, PublicationPermission.read);
    }

    private async Task<ISecurityContext> LookupCertificate(string username)
    {
        // A null resolver throws NotSupportedException, and an unresolved name throws
        // CertificateUnresolvedException carrying the resolver's error.
        if (Resolver == null)
            throw new NotSupportedException("E4527-13: certificate resolution was not supported.");

        var result = await Resolver.Lookup(username, null);

        if (result.Security == null)
            throw new CertificateUnresolvedException(
                "E4527-12: certificate " + username.Quote() + " was not resolved.", 
                result.Error);

        return result.Security;
    }
}

/// <summary>
/// Data for one participant's cryptogram. UserName selects the entry it is attached to, and
/// GetCryptogramFiles reuses a non-null Container as is.
/// </summary>
public class ParticipantCryptogramInfo
{
    public string        KeyIdentifier;
    public Change?       Cryptogram;
    public Change?       Container;
    public string        UserName;
}
