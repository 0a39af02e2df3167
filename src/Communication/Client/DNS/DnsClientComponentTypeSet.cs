/*
 * Lists the DNS resolver, factory and serialization types that this client component contributes,
 * and hands them out through the ITypeSet interface as one fixed array.
 */
using System;
using System.Collections.Generic;
using Communication.Interfaces.DNS;
using Communication.Interfaces.DNS.Serialization;

namespace Communication.Client.DNS
{
    class DnsClientComponentTypeSet : Common.ITypeSet
    {
        private static readonly Type[] _types = new Type[]
        {
            typeof(DefaultDnsResolver),
            typeof(StandaloneDnsResolver),
            typeof(RedundantDnsResolver),
            typeof(DnsResolverFactory),

            typeof(DnsSerializer),
            typeof(DnsType),
            typeof(DnsRecordTypeSet),
        };

        /// <summary>
        /// Returns the same shared static array on every call.
        /// </summary>
        public IEnumerable<Type> GetTypes()
        {
            return _types;
        }

    }
}
