using System;

namespace BRIVOTEC.Security.Data;

/// <summary>
/// Token is valid from CreationTime for TTL seconds, e.g. TTL 3600 means one hour after creation.
/// </summary>
public class AccessTokenInfo
{
    /// <summary>
    /// Defines a byte stream ot authenticate access
    /// </summary>
    public Byte[] AccessToken;

    /// <summary>
    /// Lifetime of access token in seconds
    /// </summary>
    public Int32 TTL;

    /// <summary>
    /// Creation time of access token
    /// </summary>
    public DateTime CreationTime;
}
