/*
 * Lists the element types the ECIC BER serializer registers; ECICBERSerializer wraps this set in
 * its shared type collection.
 */
#nullable enable

namespace Security.ECIC
{
    using System;
    using System.Collections.Generic;
    using BER=global::Serialization.BER;
    using Common;
    using Security.ECIC.Elements;
    using Security.Methods;
    using Security.Serialization;

    public class ECICNetworkTypeSet : ITypeSet
    {
        /// <summary>
        /// Yields lazily, so each enumeration restarts the sequence.
        /// </summary>
        public IEnumerable<Type> GetTypes()
        {
            yield return typeof(CertificateMethod);
            yield return typeof(ECICertificateMethod);

            // The abstract base is listed with each concrete constraint, since
            // ImplicitCertificate.Constraints holds them by this type.
            yield return typeof(Constraint);
            yield return typeof(ValidityPeriodConstraint);
            yield return typeof(ExternalConstraint);
            yield return typeof(NoticeConstraint);
            yield return typeof(LegacyFormatConstraint);
            yield return typeof(ServiceEndPointConstraint);
            yield return typeof(ClassConstraint);

            // CertificateBody wraps a method and the ImplicitCertificate chain.
            yield return typeof(ImplicitCertificate);
            yield return typeof(CertificateBody);

            yield return typeof(EcicP256Sha256CertificateMethod);
        }
    }
}
