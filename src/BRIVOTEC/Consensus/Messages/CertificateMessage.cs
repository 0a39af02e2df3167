/*
 * Consensus message that carries an array of certificates and prints its sender, recipient and
 * certificate count.
 */
using BRIVOTEC.Consensus.Messages.Abstract;
using BRIVOTEC.Security.Data;

namespace BRIVOTEC.Consensus.Messages
{
    internal class CertificateMessage : ConsensusMessage
    {
        public const ushort TypeID = 0x52;

        public CubeNetCertificate[] Certificates;

        public override string ToString()
        {
            // When Certificates is null, the null-conditional yields null and the count prints as
            // an empty field.
            return GetType().Name + "(" + Sender.NetworkName + ","
                + Recipient.NetworkName + "," + Certificates?.Length + ")";
        }
    }
}
