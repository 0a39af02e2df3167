/*
 * Resolves mail exchanger names for a domain, host addresses for a host name, and service records
 * by domain, service name and protocol.
 */
using System;
using System.Collections.Generic;
using Communication.Client.DNS;

namespace Communication.Interfaces
{
    public interface IDnsResolver
    {
        IEnumerable<String> GetMailExchangerNames(String dnsdomain);
        IEnumerable<Object> GetHostAddresses(String hostname);
        IEnumerable<DnsServiceRecord> GetServiceRecords(String domain, String servicename, String protocol);
    }
}
