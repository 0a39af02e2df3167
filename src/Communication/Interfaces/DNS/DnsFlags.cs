/*
 * DNS header flag bits; each value is a single power of two: 128, 256, 512.
 */
namespace Communication.Interfaces.DNS
{
    public enum DnsFlags
    {
        Truncation = 512,
        RecurseDesired = 256,
        RecurseAvailable = 128,
    }
}
