/*
 * Resolves host names through the platform resolver, and hands MX and SRV queries to a standalone
 * resolver built when first needed. The standalone resolver is created once, from whatever
 * ServerAddress and ServerPort hold at that moment, so values set later do not reach it.
 */
using Common;
using Communication.Client.DNS.Exceptions;
using Communication.Interfaces;
using System;
using System.Collections.Generic;
using System.Net;

namespace Communication.Client.DNS
{
    [ObjectFactory(ObjectFactoryRanking.Default)]
    public class DefaultDnsResolver : IDnsResolver
    {
        /// <summary>
        /// CreateStandaloneResolver builds this the first time StandaloneResolver is read, so an
        /// instance used only for host lookups never creates one.
        /// </summary>
        private readonly Lazy<StandaloneDnsResolver> _standalone;

        /// <summary>
        /// IP address of the DNS server to contact
        /// </summary>
        public IPAddress ServerAddress
        {
            get;
            set;
        }

        /// <summary>
        /// Port number of the DNS server to contact
        /// </summary>
        public int ServerPort
        {
            get;
            set;
        }

        private IDnsResolver StandaloneResolver
        {
            get
            {
                return _standalone.Value;
            }
        }

        public DefaultDnsResolver()
        {
            _standalone = new Lazy<StandaloneDnsResolver>(CreateStandaloneResolver);
        }
        
        /// <summary>
        /// Any failure from the platform lookup, including an unknown name, surfaces as
        /// DnsNameResolutionException with the original exception kept as the inner exception.
        /// </summary>
        public IEnumerable<Object> GetHostAddresses(String hostname)
        {
            try
            {
                return Dns.GetHostAddresses(hostname);
            }
            catch(Exception e)
            {
                throw new DnsNameResolutionException("E2887-29: DNS default resolver failed to resolve " + hostname.Quote() + ".", e);
            }
        }

        // NOTE the default resolver (resolv.conf / getaddrinfo) does not support DNS specific request,
        // thus SRV and MX request are mapped on the standalone UdpIP resolver
        public IEnumerable<String> GetMailExchangerNames(String dnsdomain)
        {
            return this.StandaloneResolver.GetMailExchangerNames(dnsdomain);
        }

        public IEnumerable<DnsServiceRecord> GetServiceRecords(String domain, String servicename, String protocol)
        {
            return this.StandaloneResolver.GetServiceRecords(domain, servicename, protocol);
        }

        /// <summary>
        /// Copies only configured values: a null address or a zero port leaves the standalone
        /// resolver's own defaults in place.
        /// </summary>
        private StandaloneDnsResolver CreateStandaloneResolver()
        {
            var resolver = new StandaloneDnsResolver();
            if (this.ServerAddress != null)
            {
                resolver.ServerAddress = this.ServerAddress;
            }
            if (this.ServerPort != 0)
            {
                resolver.ServerPort = this.ServerPort;
            }
            return resolver;
        }
    }
}
