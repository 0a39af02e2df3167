/*
 * Base for DNS records carrying an IP address; ToString appends the address in parentheses, empty
 * when null.
 */
using System.Net;

namespace Communication.Interfaces.DNS.Abstract
{
  public abstract class DnsAddressRecord : DnsRecord
  {
    public IPAddress Address;
    public override string ToString() => base.ToString() + "(" + this.Address?.ToString() + ")";
  }
}
