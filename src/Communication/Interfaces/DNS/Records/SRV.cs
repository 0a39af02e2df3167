/*
 * Service record holding priority, weight, port and target; no Type is set here.
 */
namespace Communication.Interfaces.DNS.Records
{
  public class SRV : DnsRecord
  {
    public ushort Priority;
    public ushort Weight;
    public ushort Port;
    public string Target;
  }
}
