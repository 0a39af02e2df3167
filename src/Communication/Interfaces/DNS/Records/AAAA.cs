/*
 * Address record whose constructor fixes its Type to AAAA.
 */
using Communication.Interfaces.DNS.Abstract;

namespace Communication.Interfaces.DNS.Records
{
  public class AAAA : DnsAddressRecord
  {
    public AAAA()
    {
      this.Type = DnsType.AAAA;
    }
  }
}
