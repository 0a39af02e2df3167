namespace BRIVOTEC.Network.Services.Resolver;

/// <summary>
/// Simple states for a service adapter
/// </summary>
public enum ServiceAdapterState
{
    /// <summary>
    /// Indicates the adapter is not yet publisher access
    /// </summary>
    Initial = 0,
    /// <summary>
    /// Indicates the service adapter is in promoted state
    /// </summary>
    Promoted = 1
}
