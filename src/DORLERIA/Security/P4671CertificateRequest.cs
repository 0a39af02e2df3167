using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

using Common;

using DORLERIA.Security.Abstract;

namespace DORLERIA.Security
{
    /// <summary>
    /// Certificate request record for DIGID P4671 certificate authority client.
    /// </summary>
    public class P4671CertificateRequest : Common.Stateful.StatefulObject
    {
        //  Requesting user presented access token.
        //  - The credentials with CN name must exist and match the user requested CN.
        //  - For service names the user must have registered service repository.
        //
        public string AccessToken { get; set; } = null;

        public RSA PrivateKey { get; set; } = null;

        public Uri Location { get; set; } = null;

        public string UserName { get; set; } = null;

        //  Extensions for the certificate request.
        //
        public List<X509Extension> Extensions { get; } =
            new List<X509Extension>();

        //  Service names to be included in the certificate request.
        //
        public Common.Collections.OrderedSet<string> ServiceNames { get; }

        public P4671CertificateRequest()
        {
            ServiceNames = new Common.Collections.OrderedSet<string>();
        }

        private void CheckArgument(bool condition, string message) 
        {
            if (!condition) throw new ApplicationException(message ?? "E4990-03: argument missing.");
        }

        //  Appends extension to the certificate extensions collection.
        //
        public P4671CertificateRequest WithExtension(X509Extension argument)
        {
            Extensions.Add(argument);
            return this;
        }

        //  Appends repository location extension to the certificate extensions collection.
        //
        public P4671CertificateRequest WithRepository(string repository)
        {
            // Append the repository extension only if the value is not empty.
            //
            if (repository != null) Extensions.Add(
                    DigidCertificateRequestAttribute.CreateRepositoryLocations(new[] { repository }));
            return this;
        }

        //  Appends service names extension to the certificate extensions collection.
        //
        public P4671CertificateRequest WithServiceNames(params string[] names)
        {
            // Append the service names extension only if the value is not empty.
            //
            if (names != null) ServiceNames.AddRange(names);
            return this;
        }

        //  Build the certificate signing request and relays the request to the certificate authority.
        //  The response is chained with the matching certificates from the credential store.
        //
        public async Task<X509Certificate2Collection> Execute()
        {
            // The key signs the request and is later attached to the issued certificate, so it is
            // checked before anything is built or sent.
            RSA privatekey = PrivateKey;

            CheckArgument(privatekey != null, "E4990-04: private key argument required.");

            // UserName is concatenated without escaping; a null name gives "CN=" and characters
            // such as commas or plus signs change how the name is parsed.
            X500DistinguishedName subject = new X500DistinguishedName("CN=" + UserName,
                X500DistinguishedNameFlags.UseUTF8Encoding);

            var req = new CertificateRequest(subject,
                privatekey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

            // The service names extension is added only when at least one name is present, and it
            // goes in before the caller's extensions.
            if (ServiceNames.Any())
                // P4671: section 2.1.3.2(b), set service names as a certificate extensions
                //
                req.CertificateExtensions.Add(
                    DigidCertificateRequestAttribute.CreateServiceNames(ServiceNames.ToArray()));

            //  Append the extensions.
            //
            foreach (var extension in Extensions)
                req.CertificateExtensions.Add(extension);

            // Request certificate
            //
            using (var client = new P4671AuthorityClient())
            {
                // Set access token on the client.
                //
                client.AccessToken = AccessToken;

                client.AccessToken = AccessToken; // Transfer the access token to the client.
                client.Location = Location; // Set the client location.

                Trace(true, $"M4680-08: certificate request at " +
                    $" {Location.ToString().Quote()} ...");

                // The authority's response is trusted only after chain validation, which also
                // reorders it so the leaf comes first.
                var certcol = await client.RequestCertificate(req);
                certcol = ValidateCertificateIssued(certcol, subject);

                // Set the RSA private key on the issue certificate.
                //
                var certificate = certcol.Cast<X509Certificate2>().First();

                // The leaf must carry exactly the requested subject; comparing formatted strings
                // means that any difference in encoding or attribute order also fails.
                if (certificate.Subject != subject.Format(false))
                    throw new ApplicationException(
                        $"E4680-26: certificate subject mismatch: expected {subject.Format(false)}, " +
                        $"got {certificate.Subject.Quote()}.");

                // CopyWithPrivateKey returns a new instance, so it has to be written back into the
                // collection for the caller to receive the key-bearing certificate.
                certificate = certificate.CopyWithPrivateKey(privatekey);
                certcol[0] = certificate;
                return certcol;
            }
        }

        private X509Certificate2Collection ValidateCertificateIssued(
            X509Certificate2Collection certcol, X500DistinguishedName subject)
        {
            // Validate the issued certificate chain ...
            //
            IChainValidator validator = new PfxChainValidator(PfxRootCertificates.Instance, certcol);
            // The chain is built against the PfxRootCertificates roots, with the received
            // collection available as extra certificates; a false result aborts before any subject
            // check.
            if (!validator.Build())
                throw new ApplicationException("E5058-05: certificate chain validation failed.");

            //  Check that the issued certificate matches the expected subject.
            //
            var chain = validator.CertificateChain;
            // The validator's chain starts with the end-entity certificate, which is why First()
            // is taken as the issued one.
            var cert = chain.First();
            var expected = subject.Format(false);

            // THIS CANNOT HAPPEN (tm)
            //
            var result = new X509Certificate2Collection(chain);
            // On a mismatch both the received collection and the built chain are logged before the
            // throw, so the warning holds the data needed for diagnosis.
            if (cert.Subject != expected)
            {
                Log.CreateWarning().WithHeader(
                    $"E4812-08: certificate subject mismatch: expected " +
                    $"{expected.Quote()}, got {cert.Subject.Quote()}:")
                    .WithData(certcol.ToDebugString())
                    .WithData(result.ToDebugString())
                    .Submit();

                throw new ApplicationException("E4812-08: certificate subject mismatch.");
            }

            Trace(true, $"M4707-13: credential certificate list: " +
                chain.Select(c => c.Subject).ToSeparatorList(" <- "));

            return result;

        } // ValidateCertificateIssued
    }
}
