namespace BRIVOTEC.Network.Logical.Data;

/// <summary>
/// Identifies the action that is taking place relative to the BindAction event raised by the network adapter
/// </summary>
public enum BindAction
{
    /// <summary>
    /// Action reported by the adapter for a bind event.
    /// </summary>
    Bind = 0,
    Unbind = 1,
    Connect = 2,
    Disconnect = 3,
    Publish = 4,
    Revoke = 5,
    RouteInsert = 6,
    RouteDelete = 7,
    BindRaw = 8
}
