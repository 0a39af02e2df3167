/*
 * Address record whose constructor fixes its Type to A.
 */
using Communication.Interfaces.DNS.Abstract;

namespace Communication.Interfaces.DNS.Records
{
  public class A : DnsAddressRecord
  {
    public A()
    {
      this.Type = DnsType.A;
    }
  }
}
