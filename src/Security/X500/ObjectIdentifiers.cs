/*
 * Holds parsed object identifiers for X.500 name attributes, X.509 certificate extensions,
 * extended key usages, signature and key algorithms, elliptic curves and the AES arc. Each is
 * created once when the class initializes, so code can use a shared instance instead of parsing
 * the string each time.
 */
namespace Security.X500
{
    using global::Serialization.BER;

    public static class ObjectIdentifiers
    {
        /// <summary>
        /// Attribute types under the 2.5.4 arc, as used in X.500 distinguished names. Email sits
        /// under the PKCS #9 arc instead.
        /// </summary>
        public static readonly ObjectIdentifier CommonNameAttribute =
            ObjectIdentifier.Parse("2.5.4.3");

        public static readonly ObjectIdentifier CountryAttribute =
            ObjectIdentifier.Parse("2.5.4.6");

        public static readonly ObjectIdentifier OrganizationAttribute =
            ObjectIdentifier.Parse("2.5.4.10");

        public static readonly ObjectIdentifier OrganizationUnitAttribute =
            ObjectIdentifier.Parse("2.5.4.11");

        public static readonly ObjectIdentifier EmailAttribute =
            ObjectIdentifier.Parse("1.2.840.113549.1.9.1");

        /// <summary>
        /// Certificate extension identifiers, all under the 2.5.29 arc.
        /// </summary>
        public static readonly ObjectIdentifier SubjectKeyIdentifierExtension =
            ObjectIdentifier.Parse("2.5.29.14");

        public static readonly ObjectIdentifier SubjectAlternativeNameExtension =
            ObjectIdentifier.Parse("2.5.29.17");

        public static readonly ObjectIdentifier KeyUsageExtension =
            ObjectIdentifier.Parse("2.5.29.15");

        public static readonly ObjectIdentifier BasicConstraintsExtension =
            ObjectIdentifier.Parse("2.5.29.19");

        public static readonly ObjectIdentifier CRLDistributionPointsExtension =
            ObjectIdentifier.Parse("2.5.29.31");

        public static readonly ObjectIdentifier AuthorityKeyIdentifierExtension =
            ObjectIdentifier.Parse("2.5.29.35");

        public static readonly ObjectIdentifier ExtendedKeyUsageExtension =
            ObjectIdentifier.Parse("2.5.29.37");

        /// <summary>
        ///     Retrieve the prefix of arc that must be used in Extended Key Usage Extension ('EKU').
        /// </summary>
        public static readonly ObjectIdentifier IdKpExtendedKeyUsageArc =
            ObjectIdentifier.Parse("1.3.6.1.5.5.7.3");

        /// <summary>
        /// Each extended key usage value is IdKpExtendedKeyUsageArc with one arc appended: .1 for
        /// server authentication and .2 for client authentication.
        /// </summary>
        public static readonly ObjectIdentifier EkuServerAuthentication =
            ObjectIdentifier.Parse("1.3.6.1.5.5.7.3.1");

        public static readonly ObjectIdentifier EkuClientAuthentication =
            ObjectIdentifier.Parse("1.3.6.1.5.5.7.3.2");

        /// <summary>
        /// The RSA key algorithm and the RSA signature algorithms share the PKCS #1 arc.
        /// </summary>
        public static readonly ObjectIdentifier RSA =
            ObjectIdentifier.Parse("1.2.840.113549.1.1.1");

        public static readonly ObjectIdentifier SHA1RSA =
            ObjectIdentifier.Parse("1 2 840 113549 1 1 5");

        public static readonly ObjectIdentifier SHA256RSA =
            ObjectIdentifier.Parse("1.2.840.113549.1.1.11");

        /// <summary>
        /// ECDSA with SHA-256, the signature counterpart of the EC key algorithm below.
        /// </summary>
        public static readonly ObjectIdentifier SHA256ECDSA =
            ObjectIdentifier.Parse("1.2.840.10045.4.3.2");

        /// <summary>
        ///     Reference to the ECC resource: http://www.oid-info.com/get/1.2.840.10045.2.1
        /// </summary>
        public static readonly ObjectIdentifier EC =
            ObjectIdentifier.Parse("1.2.840.10045.2.1");

        /// <summary>
        /// Named curves. Rfc5480Encoding and Rfc5915Encoding take a curve OID like these as their
        /// domain argument.
        /// </summary>
        public static readonly ObjectIdentifier ECPrime256v1 =
            ObjectIdentifier.Parse("1.2.840.10045.3.1.7");

        public static readonly ObjectIdentifier secp224r1 =
            ObjectIdentifier.Parse("1.3.132.0.33");

        /// <summary>
        /// Arc for AES algorithm identifiers, not a complete algorithm OID by itself.
        /// </summary>
        public static readonly ObjectIdentifier AES =
            ObjectIdentifier.Parse("2.16.840.1.101.3.4.1");
    }
}
