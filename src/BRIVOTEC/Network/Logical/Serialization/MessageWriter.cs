/*
 * Writes public keys, subjects, signatures and certificates into a UTF-8 frame stream, in the
 * exact order that MessageReader reads them back. A bit in a flags byte, written just before them,
 * announces each optional field. The field itself follows only when its bit is set.
 */
using System.IO;
using System.Text;

using BRIVOTEC.Network.Physical.Serialization;
using BRIVOTEC.Security;
using BRIVOTEC.Security.Data;

namespace BRIVOTEC.Network.Logical.Serialization
{
    public class MessageWriter : NetworkFrameWriter
    {
        public MessageWriter(Stream output, bool leaveOpen = false) : base(output, Encoding.UTF8, leaveOpen)
        {
        }


        /// <summary>
        /// Writes a public key into the serialization stream.
        /// </summary>
        /// <param name="pkinfo">Public key to write.</param>
        public void WritePublicKey(CubeNetPublicKeyInfo pkinfo)
        {
            Write((byte)pkinfo.Format);         // Public key format
            WriteBuffer(pkinfo.Encoded);        // Raw key material
        }

        public void WriteSubject(Subject subject)
        {
            Write(subject.NetworkName);
            WritePublicKey(subject.PublicKey);
        }

        public void WriteSignature(Signature signature)
        {
            int flags = 0;

            WriteTimestamp(signature.TimeCreated);
            WriteBuffer(signature.Verifier);

            // Bit 0 marks an attached key and bit 1 a non-zero disposition. A signature with a key
            // and the default disposition writes flags 1 and leaves out the disposition entirely.
            flags |= signature.PublicKey != null ? 1 : 0;
            flags |= (signature.Disposition != 0) ? 2 : 0;

            Write((byte)flags);

            if ((1 & flags) != 0)
            {
                WritePublicKey(signature.PublicKey);
            }

            if ((2 & flags) != 0)
            {
                Write7BitEncodedInt((int)signature.Disposition);
            }
        }

        public void WriteCertificate(CubeNetCertificate certificate)
        {
            int rc, i;
            int flags = 0;
            Signature[] signatures;

            // A null signature array is written as a record count of 0, which MessageReader reads
            // back as an empty array rather than null.
            signatures = certificate.Signatures ?? new Signature[0];
            rc = signatures.Length;

            Write((byte)certificate.Disposition);
            WriteSubject(certificate.Subject);

            // Optional fields

            flags |= (certificate.ContingentRestriction != null) ? 1 : 0;
            Write((byte)flags);

            if ((1 & flags) != 0)
            {
                Write(certificate.ContingentRestriction);
            }


            // Signature list

            WriteRecordCount(rc);

            for (i = 0; i < rc; ++i)
            {
                WriteSignature(signatures[i]);
            }
        }
    }
}
