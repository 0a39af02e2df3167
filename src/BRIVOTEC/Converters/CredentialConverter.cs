/*
 * Converts network certificates to and from P5191 credentials. Export carries the subject's
 * encoded certificate or raw key object, plus the network name and one signature's timestamp and
 * verifier. Import rebuilds a certificate from those fields with a single signature and loads the
 * subject key through a security provider.
 */
using System.Security.Cryptography.X509Certificates;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Security;
using BRIVOTEC.Security.Data;
using Security.P5191;

namespace BRIVOTEC.Converters
{

    public static class CredentialConverter
    {
        public static IP5191Credential ExportToP5191(this CubeNetCertificate netcert)
        {
            var spk = netcert.Subject.PublicKey;
            object encodedcredential;
            // A key held as an X.509-encoded certificate exports the certificate; any other format
            // exports the key object.
            if (spk.Format != CubeNetKeyFormat.X509EncodedCertificate)
            { encodedcredential = spk.KeyObject; }
            else
            { encodedcredential = spk.KeyCertificate!; }

            // Only the first signature without a public key is carried over; a certificate with no
            // such signature cannot be exported.
            var signature = netcert.Signatures
                .Where(s => s.PublicKey == null)
                .FirstOrDefault();
            if (signature == null)
            {
                throw new ArgumentException("E5195-09: network certificate signature was missing.");
            }

            var attributes = new P5191CredentialAttributes();
            attributes.NetworkName = netcert.Subject.NetworkName;
            attributes.Timestamp = signature.TimeCreated;
            attributes.Verifier = signature.Verifier;

            return P5191Factory.CreateCredential(encodedcredential, attributes);
        }

        public static CubeNetCertificate ImportFromP5191(this IP5191Credential credential,
            ISecurityProvider? security = null)
        {
            var data = credential.Export();

            var name = data.Attributes.NetworkName;
            // Falls back to NetworkAddressManager.Security when no provider is passed.
            security = security ?? NetworkAddressManager.Security;


            Subject subject;
            switch (data.Format)
            {
                case P5191CredentialFormat.X509:
                    var cert = new X509Certificate2(data.EncodedCredential);
                    var spk = security.LoadPublicKey(cert);
                    subject = new Subject(name, spk);
                    break;
                case P5191CredentialFormat.PublicKey:
                    subject = new Subject(name, security.LoadPublicKey(
                        global::Common.X509.PublicKeySerializer.DecodePublicKey(data.EncodedCredential)));
                    break;
                // Credential formats other than X509 and PublicKey are rejected.
                default:
                    throw new NotSupportedException();
            }

            // The rebuilt signature sets only TimeCreated and Verifier, matching what export
            // carries in the attributes.
            var signature = new Signature
            {
                TimeCreated = data.Attributes.Timestamp,
                Verifier = data.Attributes.Verifier,
            };

            var netcert = new CubeNetCertificate
            {
                Subject = subject,
                Signatures = new[] { signature },
            };

            return netcert;
        }



    }
}
