using BRIVOTEC.Network.Logical.Data;

namespace BRIVOTEC.Network;

/// <summary>
/// The sync public APi for a newtork aadapter
/// </summary>
public interface INetworkAdapterAsync : INetworkAdapter
{
    /// <summary>
    /// Asynchronously binds an object to a binder instance from the port 
    /// </summary>
    Task BindAsync(object argument, BindAction action = BindAction.Bind);
}
