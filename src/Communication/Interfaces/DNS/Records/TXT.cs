/*
 * Text record holding a single decoded string Value; no Type is set here.
 */
namespace Communication.Interfaces.DNS.Records
{
  public class TXT : DnsRecord
  {
    public string Value;
  }
}
