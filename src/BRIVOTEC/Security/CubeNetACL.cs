/*
 * Holds an ordered collection of selector-to-permissions entries, optionally chained to a parent
 * list, and answers which permission names a credential holds. Adding and reading both lock the
 * entry collection. GetPermissions converts the credential once, collects the permissions of every
 * matching entry, then merges in the parent's answer.
 */
namespace BRIVOTEC.Security;

using BRIVOTEC.Security.Data;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// realization of access control list;
/// used by acl parser
/// </summary>
public class CubeNetACL
{
    private readonly CubeNetACL? _parent;
    /// <summary>
    /// Each read returns a copy taken under the lock, so enumerating it is unaffected by later
    /// AddEntry calls.
    /// </summary>
    public IEnumerable<IAccessControlEntry> Entries => GetEntries();
    public CubeNetACL() { }
    public CubeNetACL(CubeNetACL parent) { _parent = parent; }
    public void AddEntry(ICredentialSelector selector, params string[] groupnames)
    {
        lock (_entries)
        {
            _entries.Add(new(selector, groupnames));
        }
    }
    public IReadOnlyCollection<string> GetPermissions(object credential)
    {
        CredentialSelectionParameters selpar = CredentialSelectorFactory.GetSelectionParameters(credential);
        IEnumerable<string> list;
        lock (_entries)
        {
            // The match is materialized inside the lock, so it finishes before another thread can
            // add entries.
            list = [.. _entries.Where(e => e.Selector.IsMember(selpar)).SelectMany(e => e.Permissions)];
        }
        if (_parent != null)
        {
            // The lock is released before the parent is queried, so two lists are never locked at
            // once. Passing selpar makes the parent reuse the same parameters.
            list = list.Union(_parent.GetPermissions(selpar));
        }
        // The hash set removes repeats, so "read" granted by two entries, or by this list and its
        // parent, appears once.
        return list.ToHashSet();
    }
    private IEnumerable<IAccessControlEntry> GetEntries()
    {
        lock (_entries)
        {
            return [.. _entries];
        }
    }
    private class Entry : IAccessControlEntry
    {
        public ICredentialSelector Selector { get; }
        public string[] Permissions { get; }
        public Entry(ICredentialSelector selector, string[] groupnames)
        {
            Selector = selector;
            Permissions = groupnames;
        }
    }
    private readonly Common.Collections.OrderedSet<Entry> _entries = new();
}
