/*
 * DNS response message whose Flags start with only the 0x8000 response bit set.
 */
namespace Communication.Interfaces.DNS
{
  public class DnsResponse : DnsMessage
  {
    public bool Truncated;
    public DnsResponse()
    {
      this.Flags = 0x8000;
    }
  }
}
