using Communication.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Communication.Client.DNS.Cache;

namespace Communication.Client.DNS
{
    public class DnsCache
    {
        /// <summary>
        /// Also serves as the lock object for all access to the cache.
        /// </summary>
        private readonly Tree<DnsNameEntry> _entries = new Tree<DnsNameEntry>();

        public IEnumerable<IDnsNameEntry> Entries
        {
            get
            {
                lock(_entries)
                {
                    // Copies to a list inside the lock, so callers enumerate a snapshot instead of
                    // the live tree.
                    return _entries.All().ToList();
                }
            }
        }

        public void AddEntry(String name, Object item)
        {
            this.AddEntry(ConvertToRName(name), item);
        }

        public void AddEntry(IEnumerable<String> rname, Object item)
        {
            lock(_entries)
            {
                GetEntrySync(rname).AddItem(item);
            }
        }

        public IEnumerable<Object> LookupEntry(String name)
        {
            return LookupEntry(ConvertToRName(name));
        }

        public IEnumerable<Object> LookupEntry(IEnumerable<String> rname)
        {
            lock(_entries)
            {
                // A name that was never cached still gets an empty node created by GetEntrySync,
                // so the result is an empty array rather than null.
                return GetEntrySync(rname).Items.Select(ConvertItem).ToArray();
            }
        }

        /// <summary>
        /// This method will expire all items in the entry node and return it.
        /// This methods is not thread safe and should be wrapped in an appropriate locking construct.
        /// </summary>
        private DnsNameEntry GetEntrySync(IEnumerable<String> key)
        {
            DnsNameEntry result;
            
            result = _entries.Get(key);
            if(result == null)
            {
                result = new DnsNameEntry(key);
                _entries.Set(key, result);
            }
            result.Expire();
            return result;
        }

        private IEnumerable<String> ConvertToRName(String name)
        {
            // Empty labels are dropped, so "example.com." and "example.com" map to the same key:
            // com, example.
            return name.Split('.', StringSplitOptions.RemoveEmptyEntries).Reverse();
        }

        /// <summary>
        /// Unwraps a DnsRecordItem to its record; any other cached object is returned as stored.
        /// </summary>
        private Object ConvertItem(Object argument)
        {
            DnsRecordItem item;

            // extract the DNS record from the cache item
            if((item = argument as DnsRecordItem) != null)
            {
                return item.Record;
            }
            return argument;
        }
    }
}
