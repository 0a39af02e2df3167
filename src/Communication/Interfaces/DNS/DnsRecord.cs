/*
 * Base for DNS resource records, holding owner name, type, class, TTL and raw content bytes, with
 * the class defaulting to INET.
 */
namespace Communication.Interfaces.DNS
{
  public abstract class DnsRecord
  {
    public string Name;
    public DnsType Type;
    public DnsClass Class;
    public uint TTL;
    public byte[] ContentBytes;
    /// <summary>
    /// -1 means no content bytes were set, distinct from an empty array's 0.
    /// </summary>
    public int ContentLength => ContentBytes?.Length ?? -1;
    public DnsRecord() => Class = DnsClass.INET;
    public override string ToString() => GetType().Name;
  }
}
