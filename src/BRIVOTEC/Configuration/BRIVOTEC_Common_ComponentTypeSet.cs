/*
 * Gathers common diagnostics, exception, trace-flag and security types into one static type list.
 */
namespace BRIVOTEC.Configuration;
using Common;
using BRIVOTEC.Diagnostics;
using BRIVOTEC.Exceptions;
using BRIVOTEC.Network;
using BRIVOTEC.Security;

internal class BRIVOTEC_Common_ComponentTypeSet
{
    /// <summary>
    /// Entries are typeof references, so each listed type must exist in the imported namespaces for
    /// this file to compile.
    /// </summary>
    private static readonly Type[] _types =
    [
        typeof(DebugVerifier),
        typeof(ConsensusClientTraceFlag),
        typeof(CubeMifTraceFlag),
        typeof(ServiceResolutionException),
        typeof(ServicePublicationException),
        typeof(NetworkCertificateException),
        typeof(MessageKind),
        typeof(ConsensusStateTraceFlag),
        typeof(ContingentException),
        typeof(ManifestNotFoundException),
        typeof(CubeNetPublicKeyInfo),
    ];
}
