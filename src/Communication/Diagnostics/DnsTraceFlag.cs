namespace Communication.Diagnostics
{
    /// <summary>
    /// Base marker type for DNS client tracing.
    /// </summary>
    public class DnsTraceFlag
    {
    }

    public class DnsManagerTraceFlag : DnsTraceFlag
    {
    }

    public class DnsResolverTraceFlag : DnsTraceFlag
    {
    }

    public class DnsResolverIOTraceFlag : DnsTraceFlag
    {
    }
}
