/*
 * Sends one DNS request and returns the matching response synchronously.
 */
namespace Communication.Interfaces.DNS
{
    public interface IDnsResolverIO
    {
        DnsResponse Transact(DnsRequest request);
    }
}
