/*
 * Lists security types: the security provider, timestamp, security and access token factories,
 * public key info, ticket serializer, certificate key map, authentication protocol host, access
 * ticket and credential parameters.
 */
namespace BRIVOTEC.Configuration;
using BRIVOTEC.Security;
using BRIVOTEC.Security.Data;

internal class BRIVOTEC_Security_ComponentTypeSet
{
    private static readonly Type[] _types =
    [
        typeof(ISecurityProvider),
        typeof(TimestampFactory),
        typeof(CubeNetSecurityFactory),
        typeof(CubeNetSecurityExtensions),
        typeof(RawPublicKeyInfo),
        typeof(AccessTicketSerializer),
        typeof(X509CertificateKeyMap),
        typeof(IAuthenticationProtocolHost),
        typeof(IContingentAccessTicket),
        typeof(AccessTokenFactory),
        typeof(CubeCredentialParameters),
    ];
}
