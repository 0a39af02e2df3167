/*
 * Declares the certificate lookup and trust contracts. There is a cache searched by subject
 * distinguished name, an entry that holds a hash, a chain and a credential, a store that finds
 * issuers and checks for trusted roots, and a trust manager over root certificates with its own
 * cache.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace DORLERIA.Security.Abstract
{
    public interface ICertificateCache
    {
        IEnumerable<X509Certificate2> LookupBySubjectName(X500DistinguishedName dn);
        void AddToCache(IEnumerable<X509Certificate2> certs);
    }

    public interface ICertificateEntry
    {
        byte[] CertHash { get; }
        X509Certificate2[] Chain { get; }
        global::Security.Context.ISecurityContext Credential { get; }

        /// <summary>
        /// Takes a factory that turns the certificate chain into a security context, so the caller
        /// decides how the credential is built from the chain.
        /// </summary>
        global::Security.Context.ISecurityContext AssociateCredential(Func<X509Certificate2[], global::Security.Context.ISecurityContext> factory);
    }

    public interface ICertificateStore
    {
        IEnumerable<X509Certificate2> FindIssuers(X509Certificate2 cert);
        bool IsTrustedRoot(X509Certificate2 cert);
    }

    public interface ICertificateTrustManager
    {
        ICertificateCache Cache { get; }
        IEnumerable<X509Certificate2> RootCertificates { get; }

        IEnumerable<X509Certificate2> TryGetRootCertificate(X500DistinguishedName issuername);
        bool IsRootCertificate(X509Certificate2 cert);
    }
}
