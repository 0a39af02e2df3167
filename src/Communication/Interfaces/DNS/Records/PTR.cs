/*
 * Internal name record; like CNAME and NS, it sets no Type of its own.
 */
using Communication.Interfaces.DNS.Abstract;

namespace Communication.Interfaces.DNS.Records
{
  internal class PTR : DnsNameRecord
  { }
}
