/*
 * Reads public keys, subjects, signatures and certificates from a UTF-8 frame stream, in the same
 * field order that MessageWriter emits them. ReadCertificate drives the others: it reads a
 * subject, which reads a public key, and then a counted list of signatures, each of which may
 * carry its own key. A flags byte read just before the optional fields decides whether they are
 * present. The reader must therefore consume exactly the bytes the writer produced, or every later
 * field shifts.
 */
using System.IO;
using System.Text;

using BRIVOTEC.Network.Physical.Serialization;
using BRIVOTEC.Security;
using BRIVOTEC.Security.Data;

namespace BRIVOTEC.Network.Logical.Serialization
{
    /// <summary>
    /// Represents a byte-oriented serialization stream to pull
    /// multiple data types out of an I/O stream for network serialization.
    /// </summary>
    public class MessageReader : NetworkFrameReader
    {
        public MessageReader(Stream input, bool leaveOpen = false) : base(input, Encoding.UTF8, leaveOpen)
        {
        }


        /// <summary>
        /// Reads the public key from the current stream.
        /// </summary>
        /// <returns>It returns the public key read.</returns>
        public CubeNetPublicKeyInfo ReadPublicKey()
        {
            // The format byte comes before the key buffer, matching the order used by
            // WritePublicKey.
            CubeNetKeyFormat alg = (CubeNetKeyFormat)ReadByte();
            return new RawPublicKeyInfo(ReadBuffer(), alg);
        }

        public Subject ReadSubject()
        {
            string networkname = ReadString();
            CubeNetPublicKeyInfo publickey = ReadPublicKey();

            return new Subject(networkname, publickey);
        }

        public Signature ReadSignature()
        {
            int flags;
            Signature signature = new Signature();

            signature.TimeCreated = ReadTimestamp();
            signature.Verifier = ReadBuffer();

            flags = ReadByte();

            // Bit 0 of the flags signals an embedded public key and bit 1 a non-zero disposition.
            // For example, flags 3 reads both, while flags 0 leaves PublicKey and Disposition at
            // their defaults.
            if ((1 & flags) != 0)
            {
                signature.PublicKey = ReadPublicKey();
            }

            if ((2 & flags) != 0)
            {
                signature.Disposition = (CertificateDisposition)Read7BitEncodedInt();
            }

            return signature;
        }

        public CubeNetCertificate ReadCertificate()
        {
            int rc, i;
            int flags;
            CubeNetCertificate certificate = new CubeNetCertificate();

            certificate.Disposition = (CertificateDisposition)ReadByte();
            certificate.Subject = ReadSubject();
            
            flags = ReadByte();

            // Fields

            if ((1 & flags) != 0)
            {
                certificate.ContingentRestriction = ReadString();
            }

            // Signatures

            rc = ReadRecordCount();

            // When the record count is 0, the certificate gets an empty array rather than null.
            Signature[] signatures = new Signature[rc];

            for (i = 0; i < rc; ++i) 
            {
                signatures[i] = ReadSignature();
            }

            certificate.Signatures = signatures;
            return certificate;
        }
    }
}
