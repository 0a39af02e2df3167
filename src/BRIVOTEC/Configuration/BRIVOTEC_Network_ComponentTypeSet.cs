/*
 * Lists the network layer's component types: local and internet adapters, service resolution and
 * dispatch, the component registry, network exceptions, address conversion and format, defaults
 * and manager, P4759 authentication, and the ACL parser with its extensions.
 */
namespace BRIVOTEC.Configuration;

using BRIVOTEC.Converters;
using BRIVOTEC.Infrastructure;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Exceptions;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Network.Services;
using BRIVOTEC.Network.Sockets;
using BRIVOTEC.Security;
using BRIVOTEC.Security.P4759;

internal class BRIVOTEC_Network_ComponentTypeSet
{
    /// <summary>
    /// P4759AuthClient and P4759AuthServer are listed here as well as in the consensus set.
    /// </summary>
    private static readonly Type[] _types =
    [
        typeof(NetworkAdapter),
        typeof(LocalNetworkAdapter),
        typeof(InternetNetworkAdapter),
        typeof(ServiceResolver),
        typeof(ServiceDispatcher),
        typeof(ComponentRegistry),
        typeof(ServiceNameException),
        typeof(TransmissionErrorException),
        typeof(ServiceStatusException),
        typeof(AuthenticationException),
        typeof(NetworkBroadcastNotAllowedException),
        typeof(NetworkAddressConverter),
        typeof(PublicBindingsUnavailableException),
        typeof(NetworkDefaults),
        typeof(NetworkManager),
        typeof(INetworkAdapterExtensions),
        typeof(P4759AuthClient),
        typeof(P4759AuthServer),
        typeof(INetworkManagementNode),
        typeof(NetworkAddressFormat),
        typeof(CubeNetACLParser),
        typeof(CubeNetACLExtensions),
    ];
}
