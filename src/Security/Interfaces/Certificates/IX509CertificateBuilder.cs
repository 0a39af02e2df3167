/*
 * Factory-created builder for X509 certificates. Callers set the UPN, issuing authority, signature
 * algorithm, validity window, key container name and serial number, then call Create, which
 * returns an IX509Certificate.
 */
using System;
using Security.Methods;

namespace Security.Interfaces.Certificates {
    [Common.ObjectFactory]
    public interface IX509CertificateBuilder {
        string UPN { get; set; }

        IX509Certificate AuthorityCertificate { get; set; }

        IX509Certificate Certificate { get; }

        SignatureMethod Algorithm { get; set; }

        DateTime NotBefore { get; set; }

        DateTime NotAfter { get; set; }

        string KeyContainerName { get; set; }

        byte[] SerialNumber { get; set; }

        IX509Certificate Create();
    }
}
