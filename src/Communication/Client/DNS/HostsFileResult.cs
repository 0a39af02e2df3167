using System.Net;

namespace Communication.Client.DNS;

/// <summary>
/// HOSTS file lookup result.
/// </summary>
public class HostsFileResult : IPHostEntry
{
    /// <summary>
    /// Only code in this assembly can create results.
    /// </summary>
    internal HostsFileResult() {}

    /// <summary>
    /// Indicates that the source entry was found.
    /// </summary>
    public bool WasMapped { get; internal set; }
}
