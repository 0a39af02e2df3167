/*
 * Holds a private static list of six record types: CNAME, A, AAAA, MX, NS and SOA.
 */
using System;
using Communication.Interfaces.DNS.Records;

namespace Communication.Interfaces.DNS
{
  internal class DnsRecordTypeSet
  {
    private static readonly Type[] _types =
      {
        typeof(CNAME), typeof(A), typeof(AAAA), typeof(MX), typeof(NS), typeof(SOA)
      };
  }
}
