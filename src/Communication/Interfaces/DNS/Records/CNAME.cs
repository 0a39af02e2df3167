/*
 * Name record carrying AliasName; unlike A, AAAA and MX, it sets no Type.
 */
using Communication.Interfaces.DNS.Abstract;

namespace Communication.Interfaces.DNS.Records
{
  public class CNAME : DnsNameRecord
  {
  }
}
