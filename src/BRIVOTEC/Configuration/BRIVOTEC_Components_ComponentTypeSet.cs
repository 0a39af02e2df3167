/*
 * Lists the socket proxy types and the user, authenticated client and authenticated service node
 * types in one static array.
 */
namespace BRIVOTEC.Configuration;

using BRIVOTEC.Components;
using BRIVOTEC.Components.SocketProxy;

public class BRIVOTEC_Components_ComponentTypeSet
{
    private static readonly Type[] _types =
    [
        typeof(SocketProxyForwarder),
        typeof(SocketProxyStub),
        typeof(UserNetworkNode),
        typeof(AuthenticatedClient),
        typeof(AuthenticatedService),
    ];
}
