namespace Communication.Interfaces.DNS
{
    /// <summary>
    /// Values are the DNS wire record type codes (RFC 1035, RFC 3596, RFC 2782).
    /// </summary>
    public enum DnsType
    {
        A = 1,
        NS = 2,
        CNAME = 5,
        SOA = 6,
        PTR = 12,
        MX = 15,
        TXT = 16,
        AAAA = 28,
        SRV = 33,
    }
}
