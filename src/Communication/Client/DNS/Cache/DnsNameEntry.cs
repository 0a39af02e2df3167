using System;
using System.Collections.Generic;
using System.Linq;
using Communication.Interfaces;
using Communication.Interfaces.DNS;

namespace Communication.Client.DNS.Cache
{
    /// <summary>
    /// The cached items of one DNS name: records, each kept for its time to live, and not-found
    /// marks. Not thread-safe: DnsCache locks.
    /// </summary>
    internal class DnsNameEntry : IDnsNameEntry
    {
        private readonly List<DnsCacheItem> _items = new List<DnsCacheItem>();

        /// <summary>
        /// The key holds the labels last first, so "www.example.org" is org, example, www.
        /// </summary>
        public DnsNameEntry(IEnumerable<string> key)
        {
            Name = string.Join(".", key.Reverse());
        }

        public string Name { get; }

        public IEnumerable<object> Items => _items;

        /// <summary>
        /// Takes a DnsRecord or a DnsNotFoundItem.
        /// </summary>
        public void AddItem(object item)
        {
            _items.Add(item is DnsRecord record ? new DnsRecordItem(record) : (DnsCacheItem)item);
        }

        public void Expire()
        {
            var now = DateTime.UtcNow;
            _items.RemoveAll(i => i.Expires <= now);
        }

        public override string ToString() => GetType().Name + "(" + Name + ")";
    }

    internal abstract class DnsCacheItem
    {
        public DateTime Expires { get; protected set; }
    }

    /// <summary>
    /// A record, kept for its time to live.
    /// </summary>
    internal class DnsRecordItem : DnsCacheItem
    {
        public DnsRecord Record { get; }

        public DnsRecordItem(DnsRecord record)
        {
            Record = record;
            Expires = DateTime.UtcNow.AddSeconds(record.TTL);
        }

        public override string ToString() => GetType().Name + "(" + Record + ")";
    }

    /// <summary>
    /// The server knew no record of the name for this type and class; kept for
    /// NegativeTimeToLive seconds.
    /// </summary>
    internal class DnsNotFoundItem : DnsCacheItem
    {
        public static double NegativeTimeToLive = 60.0;

        public DnsType Type { get; }

        public DnsClass Class { get; }

        public DnsNotFoundItem(DnsType type, DnsClass cls)
        {
            Type = type;
            Class = cls;
            Expires = DateTime.UtcNow.AddSeconds(NegativeTimeToLive);
        }
    }
}
