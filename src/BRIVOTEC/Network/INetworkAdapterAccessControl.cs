/*
 * Exposes the access control list held by a network adapter.
 */
using BRIVOTEC.Security;

namespace BRIVOTEC.Network
{
    public interface INetworkAdapterAccessControl
    {
        CubeNetACL ACL { get; }
    }
}
