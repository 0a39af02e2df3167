/*
 * Base for DNS records carrying a name; ToString appends AliasName in parentheses.
 */
namespace Communication.Interfaces.DNS.Abstract
{
  public abstract class DnsNameRecord : DnsRecord
  {
    public string AliasName;
    public override string ToString() => base.ToString() + "(" + this.AliasName + ")";
  }
}
