/*
 * Decides whether a credential described by CredentialSelectionParameters belongs to a set. One
 * selector accepts every argument; the others compare a single field (certificate hash, key
 * identifier or qualified user name) against a value fixed at construction. IsMember has no side
 * effects beyond the first lazy key identifier computation.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Common;
using BRIVOTEC.Security.Data;

namespace BRIVOTEC.Security.Selectors
{
    /// <summary>
    /// A selector to select everything. Wildcard. Any valid certificate will be selected.
    /// </summary>
    class PublicCredentialSelector : ICredentialSelector
    {
        public bool AllowAnonymous { get; }
        public PublicCredentialSelector(bool allowanonymous = false)
        {
            this.AllowAnonymous = allowanonymous;
        }

        /// <summary>
        /// Returns true for every argument without reading it.
        /// </summary>
        public bool IsMember(CredentialSelectionParameters argument)
        {
            return true;
        }
    }

    class X509CertificateSelector : ICredentialSelector
    {
        public string CertHashString { get; }

        public X509CertificateSelector(string certhashstring)
        {
            this.CertHashString = certhashstring ?? throw new ArgumentNullException();
        }

        public bool IsMember(CredentialSelectionParameters argument)
        {
            // Uses a case-insensitive invariant comparison, so "AB12" matches "ab12"; a null
            // CertificateHash gives false.
            return this.CertHashString.Equals(argument.CertificateHash, StringComparison.InvariantCultureIgnoreCase);
        }
    }

    class KeyIdentifierCredentialSelector : ICredentialSelector
    {
        public string KeyIdentifier { get; }

        public KeyIdentifierCredentialSelector(string keyid)
        {
            this.KeyIdentifier = keyid;
        }

        public bool IsMember(CredentialSelectionParameters argument)
        {
            // Uses ordinal, case-sensitive equality, so two null identifiers also count as a
            // match.
            return this.KeyIdentifier == argument.KeyIdentifier;
        }
    }
    class UserNameCredentialSelector : ICredentialSelector
    {
        public string UserName { get; }
        public UserNameCredentialSelector(string username)
        {
            this.UserName = username;
        }

        public bool IsMember(CredentialSelectionParameters argument)
        {
            // The static comparer accepts null on either side and ignores case.
            return StringComparer.InvariantCultureIgnoreCase.Equals(this.UserName, argument.QualifiedName);
        }
    }

    class X509CredentialSelector : ICredentialSelector
    {
        public X509Certificate2 KeyCertificate { get; }
        
        public string KeyIdentifier => _keyid.Value;

        public X509CredentialSelector(X509Certificate2 cert)
        {
            this.KeyCertificate = cert;
            // Computed on first use and then cached, in the same Base32 form of GetKeyIdentifier
            // that X509CertificateKeyMap uses as its key.
            _keyid = new Lazy<string>(() => KeyCertificate.GetKeyIdentifier().ToBase32());
        }

        public bool IsMember(CredentialSelectionParameters argument)
        {
            return this.KeyIdentifier == argument.KeyIdentifier;
        }

        private readonly Lazy<string> _keyid;
    }
}
