/*
 * DNS record classes; 0 marks INVALID, and value 2 has no member.
 */
namespace Communication.Interfaces.DNS
{
    public enum DnsClass
    {
        INVALID = 0,
        INET = 1,
        CHAOS = 3,
        HS = 4,
        NONE = 254,
        ANY = 255,
    }
}
