/*
 * Start-of-authority record fields; no Type is set here, and the formatter prints every field
 * except Minimum.
 */
namespace Communication.Interfaces.DNS.Records
{
  public class SOA : DnsRecord
  {
    public string DomainName;
    public string Maintainer;

    public uint Serial;
    public uint Refresh;
    public uint Retry;
    public uint Expire;
    public uint Minimum;
  }
}
