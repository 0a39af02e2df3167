/*
 * Fluent helpers that point a resolver at a given DNS server and return the same resolver instance
 * for chaining. A null address or endpoint leaves the resolver untouched. A resolver that does not
 * implement IDnsResolverSettings is rejected with NotSupportedException.
 */
using Communication.Interfaces;
using System;
using System.Net;

namespace Communication.Client.DNS
{
    public static class DnsResolverExtensions
    {
        public static IDnsResolver WithServerAddress(this IDnsResolver r, IPAddress ip)
        {
            if(ip != null)
            {
                if(r is IDnsResolverSettings settings)
                {
                    settings.ServerAddress = ip;
                }
                else
                {
                    throw new NotSupportedException("E2778-06: DNS resolver [" + r + "] does not support settings.");
                }
            }
            return r;
        }

        public static IDnsResolver WithServerEndPoint (this IDnsResolver resolver, IPEndPoint ep)
        {
            if(ep != null)
            {
                if(resolver is IDnsResolverSettings settings)
                {
                    settings.ServerAddress = ep.Address;
                    // The port is copied as given, so a port of 0 reaches the resolver unchanged;
                    // DnsManager.AddServerAddress replaces 0 with 53 before storing an endpoint.
                    settings.ServerPort = ep.Port;
                }
                else
                {
                    throw new NotSupportedException("E2778-07: DNS resolver [" + resolver + "] does not support settings.");
                }
            }
            return resolver;
        }
    }
}
