/*
 * DNS query message; the convenience constructor sets a single question and at most the
 * recursion-desired bit in Flags.
 */
using Communication.Interfaces.DNS.Query;

namespace Communication.Interfaces.DNS
{
  public class DnsRequest : DnsMessage
  {
    public DnsRequest()
    {
    }
    public DnsRequest(
      string name, 
      DnsType type = DnsType.A, 
      DnsClass cls = DnsClass.INET, 
      bool recurse = false)
    {
      // 0x0100 is the bit read back by RecurseDesired; bit 0x8000 stays clear, marking a query.
      this.Flags = (ushort)(recurse ? 0x0100 : 0);
      this.Questions = new[] { new Question(name, type, cls) };
    }
  }
}
