/*
 * Performs static certificate checks. CheckCertificate has the shape of the .NET remote
 * certificate validation callback; it wraps the TLS result into event arguments and passes them to
 * a replaceable handler, which defaults to the standalone validator. ValidateCertificate checks
 * the extended key usage and the name of a library certificate.
 */
using Common;
using Security.X509;
using Security.X509.Extensions;
using System;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Serialization.BER;
using Security.Interfaces;

namespace Security
{
       public static class CertificateManager
       {
        private static readonly X50XDefaultStandaloneValidation DefaultValidator;
        /// <summary>
        /// Public and writable, so callers can swap the handler; if it is set to null,
        /// CheckCertificate rejects every certificate because Accepted stays at its default of
        /// false.
        /// </summary>
        public static X50XValidationEventHandler ValidateCallback;
        
        static CertificateManager()
        {
            DefaultValidator = new X50XDefaultStandaloneValidation();
            ValidateCallback = DefaultValidator.ValidateCertificate;
        }
        
        public static bool CheckCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            bool accepted = false;
            // Certificates that are not X509Certificate2 are rejected without consulting the
            // handler.
            if (certificate is X509Certificate2 cert2)
            {
                X50XValidationEventArgs args = new X50XValidationEventArgs();
                args.PolicyErrors = errors;
                args.Native = cert2;
                args.Chain = chain;
                ValidateCallback?.Invoke(sender, args);
                accepted = args.Accepted;
            }
            return accepted;
        }
        
        public static bool ValidateCertificate(ICertificate certificate, ObjectIdentifier intent, string name)
        {
            bool accepted = true;
            // Both checks must pass; any certificate type other than X50XCertificate throws
            // instead of returning false.
            if (certificate is X50XCertificate c)
            {
                accepted &= ValidateEKU(c, intent);
                accepted &= ValidateName(c, name);
            }
            else
                throw new NotSupportedException("E3350-02: certificate manager argument [" + certificate + "] was not accepted.");
            return accepted;
        }
        private static bool ValidateEKU(X50XCertificate c, ObjectIdentifier intent)
        {
            bool accepted;
            // A certificate without an extended key usage extension is accepted for any intent;
            // one that has the extension must list the requested OID.
            if ((c.Extensions.OfType<ExtendedKeyUsageExtension>().FirstOrDefault()) is { } extesion)
                accepted = extesion.OIDs.Where(o => intent == o).Any();
            else
                accepted = true;
            return accepted;
        }
        private static bool ValidateName(X50XCertificate c, string name)
        {
            bool accepted;
            string cert = c.Name;
            // A name that fails host name validation must be a "*."-prefixed wildcard and is
            // matched as a pattern; any other invalid name throws, and a valid host name must
            // equal the requested name, ignoring case.
            if (!NameValidation.ValidateHostName(cert))
            {// this is a wildcard
                if (cert.StartsWith("*."))
                {
                    var wildcard = WildcardFactory.BuildWildcards(cert);
                    accepted = wildcard.IsMatch(name);
                }
                else
                    throw new ArgumentException("E2614-35: name " + cert.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " was not accepted.");
            }
            else
                accepted = cert.Equals(name, StringComparison.InvariantCultureIgnoreCase);
            return accepted;
        }
       }
}
