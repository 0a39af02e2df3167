using System;
using System.Net;

namespace BRIVOTEC.Network;

/// <summary>
/// Define the dedault network service endpoints for CUBE.NET
/// </summary>
public static class NetworkDefaults
{
    /// <summary>
    /// A new endpoint is built on every access, pointing at the IPv4 loopback.
    /// </summary>
    public static Int32 DefaultPortNumber => 19791;

    public static IPEndPoint DefaultHostEndPoint => new(IPAddress.Parse("127.0.0.1"), DefaultPortNumber);
}
