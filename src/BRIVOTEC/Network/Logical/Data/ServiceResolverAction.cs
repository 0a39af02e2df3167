namespace BRIVOTEC.Network.Logical.Data;

/// <summary>
/// The action code that is used in a service status message that contributes to the form of a discovery message or
/// service status inquiry.
/// </summary>
public enum ServiceResolverAction
{
    /// <summary>
    /// Indicates the request is one for service lookup
    /// </summary>
    Lookup = 0x00,

    /// <summary>
    /// Indicates the request is one for service publication
    /// </summary>
    Publication = 0x01,

    /// <summary>
    /// Indicates the to revoke a service publication in place
    /// </summary>
    Revoke = 0x02
}
