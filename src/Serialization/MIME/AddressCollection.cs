/*
 * Merges mail addresses into one entry per address string. Each entry keeps the latest non-null
 * display name and a set of flags. Add, AddRange and SetFlag all go through GetEntry, which
 * creates an entry the first time an address appears. WithFlag and enumeration hand the entries
 * back as MimeMailAddress values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Serialization.MIME
{
    /// <summary>
    /// Used to collect addresses
    /// </summary>
    public class AddressCollection : IEnumerable<MimeMailAddress>
    {
        /// <summary>
        /// Keyed by the address text with the default string comparer, so addresses that differ
        /// only in case become separate entries.
        /// </summary>
        private readonly Dictionary<string, Entry> _addresses;

        public int Count { get => _addresses.Count; }

        public AddressCollection()
        {
            _addresses = new Dictionary<string, Entry>();
        }

        /// <summary>Adds a recipient with any number of flags, flags can be used by the backend to do specialized things with the email. Duplicate flags are automatically filtered.</summary>
        public void Add(MimeMailAddress address, params object[] flags)
        {
            Entry entry = GetEntry(address.Address);

            // A null display name keeps the one stored earlier, while a non-null one replaces it,
            // so the last Add that supplies a name wins.
            entry.DisplayName = address.DisplayName ?? entry.DisplayName;

            foreach (object flag in flags)
                entry.Flags.Add(flag);
        }

        public void AddRange(IEnumerable<MimeMailAddress> addresses, params object[] flags)
        {
            foreach (MimeMailAddress address in addresses)
                Add(address, flags);
        }

        /// <summary>
        /// Creates an entry with no display name if the address has not been added yet.
        /// </summary>
        public void SetFlag(string name, object flag)
        {
            GetEntry(name).Flags.Add(flag);
        }

        public IEnumerable<MimeMailAddress> WithFlag(Func<ICollection<object>, bool> filter)
        {
            return _addresses.Values.Where(e => filter(e.Flags));
        }

        IEnumerator IEnumerable.GetEnumerator() => _addresses.Values.GetEnumerator();

        public IEnumerator<MimeMailAddress> GetEnumerator() => _addresses.Values.GetEnumerator();

        private Entry GetEntry(string name)
        {
            if (!_addresses.TryGetValue(name, out Entry entry))
            {
                entry = new Entry(name);
                _addresses.Add(name, entry);
            }
            return entry;
        }

        private class Entry : MimeMailAddress
        {
            public readonly HashSet<object> Flags;

            public Entry(string address)
            {
                Address = address;
                Flags = new HashSet<object>();
            }
        }
    }
}
