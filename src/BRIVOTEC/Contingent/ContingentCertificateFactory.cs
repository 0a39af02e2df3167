/*
 * Issues contingent certificates for network addresses. The extension overload signs with the
 * node's instance key pair under its contingent name and registers the result in the node's
 * certificate store. The static overload only asks the security provider to create the
 * certificate.
 */
using BRIVOTEC.Consensus;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Security;
using BRIVOTEC.Security.Data;

namespace BRIVOTEC.Contingent
{
    public static class ContingentCertificateFactory
    {
        public static CubeNetCertificate Issue(this IConsensusNode node, NetworkAddress subject,
            CertificateDisposition disposition = CertificateDisposition.Active)
        {
            // The cast needs the concrete ConsensusNode to reach InstanceKeyPair; any other
            // IConsensusNode type throws InvalidCastException.
            var signer = ((ConsensusNode)node).InstanceKeyPair!;

            var certificate = Issue(node.NetworkSecurity, signer, subject, node.ContingentName,
                disposition);

            node.CS.RegisterCertificate(certificate);
            return certificate;
        }

        public static CubeNetCertificate Issue(ISecurityProvider netsec, CubeNetPublicKeyInfo signer,
            NetworkAddress subject, string contingent, 
            CertificateDisposition disposition = CertificateDisposition.Active)
        {
            return netsec.CreateCertificate(signer, (Subject)subject, disposition, contingent);
        }
    }
}
