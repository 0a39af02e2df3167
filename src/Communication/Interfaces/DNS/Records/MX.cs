/*
 * Mail exchange record holding a priority and a server name; its constructor fixes Type to MX.
 */
namespace Communication.Interfaces.DNS.Records
{
  public class MX : DnsRecord
  {
    public ushort Priority;
    public string ServerName;
    public MX()
    {
      this.Type = DnsType.MX;
    }
  }
}
