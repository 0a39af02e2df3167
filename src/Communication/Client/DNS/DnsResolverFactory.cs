/*
 * CreateResolver returns a StandaloneDnsResolver when DnsManager is not forced to the platform
 * resolver and has an active server entry, and a DefaultDnsResolver otherwise; the other two
 * methods ignore that state.
 */
using Communication.Interfaces;

namespace Communication.Client.DNS
{
    internal class DnsResolverFactory : IDnsResolverFactory
    {
        public IDnsResolver CreateResolver()
        {
            if(DnsManager.UseStandaloneResolver)
            {
                return new StandaloneDnsResolver();
            }
            return new DefaultDnsResolver();
        }

        public IDnsResolver CreateStandaloneResolver()
        {
            return new StandaloneDnsResolver();
        }

        public IDnsResolver CreateRedundantResolver()
        {
            return new RedundantDnsResolver();
        }
    }
}
